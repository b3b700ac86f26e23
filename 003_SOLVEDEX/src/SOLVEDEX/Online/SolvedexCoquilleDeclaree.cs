using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// La coquille que le client déclare au backend : la version de l'application, seulement si
    /// elle a la forme du contrat (trois nombres séparés par des points) ; vide sinon, jamais une
    /// valeur inventée.
    /// </summary>
    public static class SolvedexCoquilleDeclaree
    {
        public static string ADeclarer
        {
            get
            {
                string coquille = (Application.version ?? string.Empty).Trim();
                return ALaFormeDuContrat(coquille) ? coquille : string.Empty;
            }
        }

        public static bool ALaFormeDuContrat(string coquille)
        {
            return SolvedexCompatibiliteDeContenu.EstUneCoquille(coquille);
        }
    }
}
