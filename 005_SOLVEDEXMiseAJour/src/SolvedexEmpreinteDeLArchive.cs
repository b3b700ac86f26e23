using System;
using System.IO;
using System.Security.Cryptography;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// L'empreinte de l'archive installée : le SHA-256 de son manifeste signé
    /// (<see cref="SolvedexCoquilleInstallee.NomDuManifeste"/> à la racine du jeu). Une autre
    /// archive installée par-dessus apporte un autre manifeste.
    /// </summary>
    public static class SolvedexEmpreinteDeLArchive
    {
        /// <summary>L'empreinte en hexadécimal minuscule ; null si le manifeste manque ou ne se lit pas.</summary>
        public static string Mesurer(string racine)
        {
            string manifeste = SolvedexCheminDeCoquille.Joindre(racine, SolvedexCoquilleInstallee.NomDuManifeste);
            if (manifeste == null)
            {
                return null;
            }
            byte[] octets = SolvedexFichierBorne.Lire(manifeste, SolvedexCoquilleInstallee.PlafondDuManifeste);
            if (octets == null)
            {
                return null;
            }
            using (SHA256 sha = SHA256.Create())
            {
                return SolvedexEmpreinte.Hex(sha.ComputeHash(octets));
            }
        }

        /// <summary>L'empreinte notée (<paramref name="signee"/>) comparée à celle mesurée maintenant.</summary>
        public static SolvedexChangementDArchive AChange(string signee, string mesuree)
        {
            if (!EstUneEmpreinte(signee) || !EstUneEmpreinte(mesuree))
            {
                return SolvedexChangementDArchive.Illisible;
            }
            return string.Equals(signee, mesuree, StringComparison.OrdinalIgnoreCase)
                ? SolvedexChangementDArchive.Meme
                : SolvedexChangementDArchive.Autre;
        }

        private static bool EstUneEmpreinte(string valeur)
        {
            if (valeur == null || valeur.Length != 64)
            {
                return false;
            }
            foreach (char c in valeur)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
