using UnityEngine;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>Modale compacte de démonstration de la fabrique UI2. Elle porte un titre, un message et un nombre variable de boutons.</summary>
    public sealed class UI2ModaleDeDemonstration : UI2MenuBase
    {
        /// <summary>
        /// Title text of the demonstration dialog.
        /// </summary>
        public TextMeshProUGUI titre;
        public TextMeshProUGUI message;
        /// <summary>
        /// Any number of buttons; the array may be empty.
        /// </summary>
        public UI2ButtonStyle[] boutons;
    }
}
