using SOLVEDEX.Recompenses;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les visages que le portrait affiche : celui du compte, et celui de chaque siège de la table ouverte.
    /// </summary>
    public static class UI2Visages
    {
        /// <summary>La source injectée aux tests ; nulle, celle du compte sert.</summary>
        public static System.Func<string> SourceDuCompte;

        /// <summary>
        /// La clé du visage équipé du compte, ou nulle s'il n'y en a pas.
        /// </summary>
        public static string DuCompte
        {
            get
            {
                // La source injectée d'abord, sinon celle du compte.
                System.Func<string> source = SourceDuCompte;
                // An injected source replaces the account entirely, even when it returns null.
                string clee = source != null ? source() : CleServieAuCompte();
                // An empty key counts as no face, so callers only test for null.
                return string.IsNullOrEmpty(clee) ? null : clee;
            }
        }

        private static string CleServieAuCompte()
        {
            return UI2RecompensesDuCompte.CleDeContenu(UI2RecompensesDuCompte.Equipe.visage);
        }

        /// <summary>
        /// La clé du visage équipé du siège demandé dans la table ouverte ; nulle pour un siège
        /// négatif ou sans visage.
        /// </summary>
        public static string DuSiege(int siege)
        {
            // A negative seat has no equipment to read and gives no face.
            if (siege < 0)
            {
                return null;
            }

            string source = SourcesDEquipementVisible.De(siege).faceplate;
            // An empty faceplate key counts as no face, matching DuCompte.
            return string.IsNullOrEmpty(source) ? null : source;
        }
    }
}
