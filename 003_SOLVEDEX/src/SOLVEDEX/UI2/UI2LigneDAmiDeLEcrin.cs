using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    // Variante de la ligne d’ami pour la feuille « Amis » de l’Écrin, avec son bouton
    // « Inviter ».
    [DisallowMultipleComponent]
    public sealed class UI2LigneDAmiDeLEcrin : MonoBehaviour
    {
        public UI2ButtonStyle bouton;
        public Image portrait;
        public Sprite portraitRepli;
        public Color portraitTeinteRepli = Color.white;
        public TextMeshProUGUI pseudo;
        public TextMeshProUGUI statut;

        // Le bouton « Inviter à jouer », son mot et son entrée vivante.
        public UI2Surface inviter;
        public TextMeshProUGUI inviterMot;
        public UI2EntreeVivante vivante;
        [System.NonSerialized] public UI2Social.Ami ami;
        [System.NonSerialized] public string refus = string.Empty;
        [System.NonSerialized] public string presence = string.Empty;

        /// <summary>
        /// A row counts as filled only when its friend has an account id.
        /// </summary>
        public bool Posee { get { return !string.IsNullOrEmpty(ami.accountId); } }

        // Le nom de la ligne : le prénom du handle quand il se découpe, sinon le nom affiché.
        public string NomCourt()
        {
            string prenom;
            string etiquette;
            // A handle that does not split falls back to the display name; a null display name
            // gives an empty name.
            if (!string.IsNullOrEmpty(ami.handle) && UI2Handle.TryDecouper(ami.handle, out prenom, out etiquette))
                return UI2Handle.Neutraliser(prenom);
            return UI2Handle.Neutraliser(ami.displayName ?? string.Empty);
        }

        // Une invitation refusée grise le dessin à moitié et passe le mot à l’encre éteinte.
        public void PeindreInviter()
        {
            // Any non-empty refusal disables the look; an empty one restores it.
            bool actif = string.IsNullOrEmpty(refus);
            if (inviter != null)
            {
                Image dessinInviter = inviter.GetComponent<Image>();
                if (dessinInviter != null)
                {
                    Color c = dessinInviter.color;
                    c.a = actif ? 1f : 0.5f;
                    dessinInviter.color = c;
                }
            }
            if (inviterMot != null) inviterMot.color = actif ? UI2Clair.Encre : UI2Clair.EncreEteinte;
        }
    }
}
