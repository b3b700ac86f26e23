using System.Text;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Le plan que SolvedexMiseAJour.exe exécute : quelle version remplace laquelle, et quel
    /// exécutable relancer ensuite. Même forme que les états du Mac : une ligne d'en-tête puis
    /// des lignes <c>clé=valeur</c>.
    /// </summary>
    public sealed class SolvedexPlanDEchange
    {
        public const string Entete = "solvedex-shell-swap-plan-v1";

        public SolvedexPlanDEchange(string shellId, string ancienShellId, string executable)
        {
            ShellId = shellId;
            AncienShellId = ancienShellId;
            Executable = executable;
        }

        public string ShellId { get; private set; }
        public string AncienShellId { get; private set; }
        public string Executable { get; private set; }

        /// <summary>
        /// Vrai pour l'exécutable du jeu à la racine : un seul nom en <c>.exe</c>, sans séparateur,
        /// ni « . » ni « .. », ni caractère de contrôle, 255 octets au plus.
        /// </summary>
        public static bool EstUnExecutableALaRacine(string nom)
        {
            if (string.IsNullOrEmpty(nom) || nom == "." || nom == ".."
                || !nom.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                || Encoding.UTF8.GetByteCount(nom) > 255)
            {
                return false;
            }
            foreach (char c in nom)
            {
                if (c == '/' || c == '\\' || c == ':' || char.IsControl(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Le plan écrit ; une valeur qui porterait un saut de ligne changerait ce qui se relit,
        /// elle est refusée.
        /// </summary>
        public byte[] EnOctets()
        {
            string[] valeurs = { ShellId, AncienShellId, Executable };
            foreach (string valeur in valeurs)
            {
                if (string.IsNullOrEmpty(valeur) || valeur.IndexOf('\n') >= 0 || valeur.IndexOf('\r') >= 0)
                {
                    throw new System.InvalidOperationException("Plan d'échange incomplet ou hors forme.");
                }
            }
            var corps = new StringBuilder(Entete).Append('\n')
                .Append("shell_id=").Append(ShellId).Append('\n')
                .Append("ancien_shell_id=").Append(AncienShellId).Append('\n')
                .Append("executable=").Append(Executable).Append('\n');
            return new UTF8Encoding(false).GetBytes(corps.ToString());
        }
    }
}
