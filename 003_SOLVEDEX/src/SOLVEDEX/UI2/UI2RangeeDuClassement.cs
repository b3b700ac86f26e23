using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SOLVEDEX.Online;

namespace SOLVEDEX.UI2
{
    // Une rangée du classement Élo : position, joueur, palier, parties et points, avec
    // l'emblème du palier. Jamais le nom d'une espèce du jeu sous un pseudo de serveur.
    public sealed class UI2RangeeDuClassement : MonoBehaviour
    {
        public UI2ButtonStyle bouton;
        public CanvasGroup groupe;
        public Image creme;
        public Image barre;
        public TextMeshProUGUI position;
        public TextMeshProUGUI joueur;
        public TextMeshProUGUI palier;
        public TextMeshProUGUI parties;
        public TextMeshProUGUI points;
        public Image embleme;

        private string signature;

        public int Repeintes { get; private set; }
        public UI2BackendLeaderboardEntry Entree { get; private set; }
        public bool EstMoi { get; private set; }

        public void Montrer(bool visible)
        {
            UI2PageDuProfil.Montrer(groupe, visible);
        }

        // Une ligne ne se repeint que si ses textes changent.
        // placementFaits >= 0 : la rangée est la place pas encore tenue — la position vide et
        // la jauge des épreuves servies ; placementRequis le jalon du palier, zéro s'il n'est
        // pas servi.
        public void Peindre(UI2BackendLeaderboardEntry e, bool estMoi, string langue, UI2PageDuProfil page,
            int placementFaits, int placementRequis = 0)
        {
            Entree = e;
            EstMoi = estMoi;
            // A null entry is still recorded in Entree but leaves the previous texts and signature
            // untouched.
            if (e == null)
            {
                return;
            }

            // The signature covers every shown input plus language and the me flag, so a change of
            // any of them forces a repaint and nothing else does.
            string cle = e.Position + "|" + e.AccountId + "|" + e.DisplayName + "|" + e.Handle + "|"
                + e.TierKey + "|" + e.RatingPoints + "|" + e.GamesPlayed + "|" + estMoi + "|"
                + placementFaits + "/" + placementRequis + "|" + langue;
            if (string.Equals(cle, signature, System.StringComparison.Ordinal))
            {
                return;
            }

            signature = cle;
            // Counts real repaints only, so skipped calls can be told apart from painted ones.
            Repeintes++;
            bool placement = placementFaits >= 0;
            // During placement the rank cell is left blank, since the player holds no position
            // yet.
            UI2PageDuProfil.Ecrire(position, placement ? string.Empty : UI2PageDuProfil.Nombre(e.Position));

            // Le handle est du chrome quand il existe ; le nom d'affichage reste l'identité
            // visible — jamais le nom d'une espèce du jeu.
            string nom = string.IsNullOrEmpty(e.Handle)
                ? UI2Handle.Neutraliser(e.DisplayName ?? string.Empty)
                : UI2Handle.Riche(e.Handle, e.DisplayName, UI2Clair.EncreDouce);
            if (estMoi)
            {
                // The "you" tag is appended inside the name text with the accent colour written as
                // an RGB hex colour tag, so it follows the name in the same label.
                nom += "  <color=#" + ColorUtility.ToHtmlStringRGB(UI2Clair.EcrinHybride.Accent) + ">"
                    + UI2Strings.Resolve("ui2_v9_toi", langue, "you") + "</color>";
            }
            UI2PageDuProfil.Ecrire(joueur, nom);

            // Le nom du palier et son encre, ou la jauge de placement.
            int i = UI2PaliersDuClasse.Indice(e.TierKey);
            UI2PageDuProfil.Ecrire(palier, placement
                ? UI2Strings.Format("ui2_v9_placement", langue, "Placement · {0} / {1}",
                    UI2PageDuProfil.Nombre(placementFaits), UI2PageDuProfil.Nombre(placementRequis))
                : i >= 0 ? UI2PaliersDuClasse.Nom(e.TierKey, langue) : string.Empty);
            if (palier != null)
            {
                // An unknown tier or the placement gauge falls back to the plain ink, so a stale
                // tier colour never stays on the label.
                palier.color = i >= 0 && !placement ? UI2PaliersDuClasse.Encre(e.TierKey) : UI2Clair.Encre;
            }
            if (page != null)
            {
                // 36 is the drawn reference size, below the 48 cut-off, so the row always takes
                // the small emblem bank; a null key clears the emblem.
                page.PoserLEmbleme(embleme, i >= 0 ? e.TierKey : null, 36f, false);
            }

            UI2PageDuProfil.Ecrire(parties, UI2PageDuProfil.Nombre(e.GamesPlayed));
            UI2PageDuProfil.Ecrire(points, UI2PageDuProfil.Nombre(e.RatingPoints));

            // Enabled is only written when it differs, avoiding a redraw of the highlight on
            // unchanged rows.
            if (creme != null && creme.enabled != estMoi)
            {
                creme.enabled = estMoi;
            }

            if (barre != null && barre.enabled != estMoi)
            {
                barre.enabled = estMoi;
            }
        }
    }
}
