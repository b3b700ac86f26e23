using SOLVEDEX;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.UI2;

namespace SOLVEDEX.Echauffement
{
    // Toutes les reponses au pourquoi du refus vivent ici, dans l'evaluateur
    // pur. La couche Unity ne fait que presenter le premier refus.
    public static class EchauffementGarde
    {
        /// <summary>
        /// Order decides which refusal is reported when several apply: a running warm-up wins over
        /// online play, then the queue, reconnection, and content last.
        /// </summary>
        public static EchauffementRefus Evaluer(EchauffementEtatDuPoste etat)
        {
            if (etat.EchauffementEnCours) return EchauffementRefus.DejaEnCours;
            // Any online sign refuses, even in local mode: a playable online game or an active
            // client is enough.
            if (!etat.ModeLocal || etat.PartieEnLigneJouable || etat.ClientActif)
            {
                return EchauffementRefus.PartieEnLigne;
            }
            if (etat.FileOuverte) return EchauffementRefus.FileOuverte;
            if (etat.ReconnexionEnAttente) return EchauffementRefus.ReconnexionEnAttente;
            if (!etat.ContenuPret) return EchauffementRefus.ContenuPasPret;
            return EchauffementRefus.Aucun;
        }
    }
}
