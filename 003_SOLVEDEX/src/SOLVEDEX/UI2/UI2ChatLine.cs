using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une ligne du fil de discussion du salon : l'auteur (son handle riche) et le corps du message.
    /// </summary>
    public sealed class UI2ChatLine : MonoBehaviour
    {
        public TextMeshProUGUI auteur;
        public TextMeshProUGUI corps;

        public void Montrer(string nomDeLAuteur, string texte)
        {
            if (auteur != null) auteur.text = nomDeLAuteur ?? string.Empty;
            if (corps != null) corps.text = texte ?? string.Empty;
        }

        /// <summary>Un message du salon : l'auteur par son handle (anonymisé s'il le faut), puis le corps.</summary>
        public void MontrerLobby(UI2ChatSalon.Message message)
        {
            Montrer(UI2Handle.Riche(message.authorHandle, message.authorName, UI2Clair.EncreDouce, message.auteurAnonymise),
                message.body);
        }
    }
}
