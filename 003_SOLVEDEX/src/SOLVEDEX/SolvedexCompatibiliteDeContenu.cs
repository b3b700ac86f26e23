/*
 * Decides whether a content release manifest can run on this client. It returns null when nothing
 * objects, or a French reason string for the first check that fails. The checks run in a fixed
 * order: exact protocol match, then a strict numeric form for the embedded shell version, then the
 * inclusive minimum bound, then the optional inclusive maximum bound. EstUneCoquille defines the
 * accepted major.minor.patch form, and Comparer orders two such versions segment by segment as
 * numbers.
 */
using System;
using System.Globalization;

namespace SOLVEDEX
{
    public static class SolvedexCompatibiliteDeContenu
    {
        /// <summary>
        /// Judges against the running build's Application.version and the protocol number compiled
        /// into this client.
        /// </summary>
        public static string JugerPourCeClient(ContentReleaseManifest manifeste)
        {
            return Juger(manifeste, UnityEngine.Application.version, 35);
        }

        /// <summary>
        /// Null means compatible; a null manifest or a manifest without its shell section also
        /// returns null, so no reason is given in those cases.
        /// </summary>
        public static string Juger(
            ContentReleaseManifest manifeste, string coquilleEmbarquee, int protocoleEmbarque)
        {
            if (manifeste == null || manifeste.coquille == null)
            {
                return null;
            }

            ContentReleaseManifest.CoquilleDeLaRelease coquille = manifeste.coquille;
            // Protocols must be equal, with no range: content at protocol 34 against a client at
            // 35 returns the mismatch message.
            if (coquille.protocolVersion != protocoleEmbarque)
            {
                return "protocole du contenu " + coquille.protocolVersion.ToString(CultureInfo.InvariantCulture) +
                    ", protocole de cette coquille " + protocoleEmbarque.ToString(CultureInfo.InvariantCulture);
            }

            // Checked before the bounds because Comparer throws ArgumentException on a malformed
            // version; returning a reason here keeps Juger from throwing when Application.version
            // has another form, such as "1.2".
            if (!EstUneCoquille(coquilleEmbarquee))
            {
                return "coquille embarquée `" + (coquilleEmbarquee ?? "(nulle)") +
                    "` hors de la forme majeur.mineur.patch : sa compatibilité ne se juge pas";
            }

            // The minimum is inclusive: client 1.4.0 against minimum 1.4.0 compares as 0 and
            // passes, while 1.3.9 compares as -1 and is refused.
            if (Comparer(coquilleEmbarquee, coquille.compatibleShellMin) < 0)
            {
                return "coquille " + coquilleEmbarquee + " sous compatible_shell_min " + coquille.compatibleShellMin;
            }

            // A null maximum means no upper bound; a client equal to the maximum passes.
            if (coquille.compatibleShellMax != null &&
                Comparer(coquilleEmbarquee, coquille.compatibleShellMax) > 0)
            {
                return "coquille " + coquilleEmbarquee + " au-dessus de compatible_shell_max " + coquille.compatibleShellMax;
            }

            return null;
        }

        /// <summary>
        /// Accepts exactly three dot-separated segments of 1 to 9 ASCII digits each. "1.2.3" and
        /// "01.0.0" pass; "1.2", "1..3", "1.2.3-b" and null fail.
        /// </summary>
        public static bool EstUneCoquille(string valeur)
        {
            if (string.IsNullOrEmpty(valeur))
            {
                return false;
            }

            string[] segments = valeur.Split('.');
            if (segments.Length != 3)
            {
                return false;
            }

            for (int i = 0; i < segments.Length; i++)
            {
                string s = segments[i];
                // The nine-digit cap keeps every segment below int.MaxValue (999999999 <
                // 2147483647), so int.Parse in Comparer cannot overflow.
                if (s.Length == 0 || s.Length > 9)
                {
                    return false;
                }
                for (int j = 0; j < s.Length; j++)
                {
                    // A range test on chars admits only '0' to '9', unlike char.IsDigit, which
                    // also accepts other Unicode decimal digits.
                    if (s[j] < '0' || s[j] > '9')
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns -1, 0 or 1 by comparing the three segments as integers, left to right. "1.10.0"
        /// against "1.9.0" gives 1 because 10 &gt; 9, where a string comparison would rank it
        /// lower; "1.02.0" equals "1.2.0".
        /// </summary>
        public static int Comparer(string a, string b)
        {
            if (!EstUneCoquille(a) || !EstUneCoquille(b))
            {
                throw new ArgumentException("Coquilles hors de la forme majeur.mineur.patch : `" + a + "`, `" + b + "`.");
            }

            string[] segA = a.Split('.');
            string[] segB = b.Split('.');

            for (int i = 0; i < 3; i++)
            {
                // NumberStyles.None allows digits only, with no sign or whitespace, which matches
                // what EstUneCoquille already enforced.
                int va = int.Parse(segA[i], NumberStyles.None, CultureInfo.InvariantCulture);
                int vb = int.Parse(segB[i], NumberStyles.None, CultureInfo.InvariantCulture);
                if (va != vb)
                {
                    return va < vb ? -1 : 1;
                }
            }

            return 0;
        }
    }
}
