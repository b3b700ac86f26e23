using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'annonce de la suppression annulée.
    ///
    /// Le serveur signale <c>deletion_request_cancelled</c> quand une connexion a annulé une demande
    /// de suppression de compte encore en délai de grâce. Le client retire alors la marque de
    /// suppression locale du compte et lève un drapeau ; l'annonce est montrée une seule fois, puis le
    /// drapeau retombe.
    ///
    /// Sans annulation, une marque locale qui vise encore le compte de la session est retirée
    /// silencieusement.
    /// </summary>
    public static class UI2SuppressionAnnulee
    {
        /// <summary>
        /// Tag des traces struct : le drapeau dit, l'annonce se dit une fois.
        /// </summary>
        public const string Tag = "UI2_SUPPRESSION_ANNULEE";

        /// <summary>
        /// Terme du titre de l'annonce, servi par <c>UI2Strings</c>.
        /// </summary>
        public const string TermeTitre = "ui2_suppr_annulee_titre";

        /// <summary>Terme du message de l'annonce.</summary>
        public const string TermeMessage = "ui2_suppr_annulee_message";

        /// <summary>
        /// La feuille ne porte aucun code de raison — c'est un message, pas un code.
        /// </summary>
        public const string CodeDeRaison = "";

        private static bool declaree;

        /// <summary>
        /// Vrai depuis la session qui a signalé l'annulation jusqu'à ce que l'annonce soit montrée.
        /// </summary>
        public static bool Declaree
        {
            get { return declaree; }
        }

        /// <summary>
        /// Note une session reçue. Sur une annulation lue, retire la marque de suppression et lève le
        /// drapeau de l'annonce ; sinon retire seulement une marque qui viserait encore ce compte.
        /// </summary>
        public static void NoterUneSessionRecue(bool annulationLue, string site, string compteDeLaSession)
        {
            // Null and blank both become empty, which is treated as an unknown account.
            string compte = (compteDeLaSession ?? string.Empty).Trim();
            if (annulationLue)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " site=" + (site ?? "?")
                    + " deletion_request_cancelled=1 compte=" + (compte.Length == 0 ? "inconnu" : "servi")
                    + " consequence=marque-retiree-et-annonce-declaree");
                // Le compte de la session est connu : seule sa marque tombe.
                string ancienReliquat;
                // With a known account only that account's mark is removed; marks for other
                // accounts on the device stay.
                if (compte.Length > 0)
                {
                    UI2CompteAppareil.OublierLaMarqueDeSuppression(compte, out ancienReliquat);
                }
                else
                {
                    // Sans identifiant on ne peut pas désigner le compte : on lève
                    // donc TOUTES les marques.
                    UI2CompteAppareil.OublierToutesLesMarquesDeSuppression(out ancienReliquat);
                }
                // The flag is raised even if no mark existed, and it stays up until the notice is
                // actually shown.
                declaree = true;
                return;
            }
            // Without a cancellation, only a mark that still targets this session's account is
            // removed; otherwise nothing changes.
            if (!UI2CompteAppareil.LaMarqueViseLeCompte(compte))
            {
                return;
            }
            // Aucune annulation, mais une marque vise encore ce compte : elle est retirée.
            Debug.Log("[BBBUI2] " + Tag + " site=" + (site ?? "?")
                + " deletion_request_cancelled=0 compte=marque"
                + " consequence=marque-retiree-aucune-demande-en-attente-sur-ce-compte");
            string reliquat;
            UI2CompteAppareil.OublierLaMarqueDeSuppression(compte, out reliquat);
        }

        /// <summary>
        /// Montre la feuille si le drapeau attend et que le jeu tourne. Rend vrai seulement quand
        /// l'annonce a été posée ; le drapeau reste levé sinon.
        /// </summary>
        public static bool MontrerSiDeclaree()
        {
            if (!declaree || !Application.isPlaying)
            {
                return false;
            }
            // If the modal does not accept the notice, the flag stays raised so a later call tries
            // again.
            if (!UI2AlertModal.Annoncer(TermeTitre, TermeMessage, CodeDeRaison))
            {
                return false;
            }
            // The flag is cleared only after a successful display, which is what makes the notice
            // appear once.
            declaree = false;
            Debug.Log("[BBBUI2] " + Tag + " annonce=montree");
            return true;
        }

        /// <summary>
        /// Remet le drapeau à zéro pour les essais.
        /// </summary>
        public static void ResetForTests()
        {
            declaree = false;
        }

        /// <summary>
        /// Lève le drapeau à la main, pour les bancs.
        /// </summary>
        public static void DeclarerPourLesBancs()
        {
            declaree = true;
        }
    }
}
