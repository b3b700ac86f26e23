/*
 * Fills one received friend-request row: the nickname label gets a string built from the request's
 * handle, display name and anonymised flag, the mention gets a localized sentence with an English
 * fallback, and the avatar is set through the shared friend-row helper; the accept and refuse
 * buttons are only held here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une demande recue dans le courrier du menu 2D : ici seulement la
    /// presentation de la ligne.
    /// </summary>
    public sealed class UI2LigneDemande : MonoBehaviour
    {
        public Image avatar;
        public Image camee;
        public TextMeshProUGUI pseudo;
        public TextMeshProUGUI mention;
        public UI2ButtonStyle boutonAccepter;
        public UI2ButtonStyle boutonRefuser;

        public void Montrer(UI2Amis.Demande demande, string langue)
        {
            if (pseudo != null)
            {
                // Rich text is switched on before the text is set, so markup in the built string
                // renders instead of showing as literal tags.
                pseudo.richText = true;
                pseudo.text = UI2Handle.Riche(demande.handle, demande.displayName,
                    UI2Clair.EncreDouce, demande.anonymise);
            }
            if (mention != null)
            {
                mention.text = UI2Strings.Resolve(
                    "ui2_courrier_veut_etre_ami", langue, "wants to be your friend");
            }
            // An empty string is passed, so every request row gets the same avatar call.
            UI2AmiLigne.PoserLAvatar(avatar, camee, string.Empty);
        }
    }
}
