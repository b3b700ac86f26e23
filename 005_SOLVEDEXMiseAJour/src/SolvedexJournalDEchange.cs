using System;
using System.Collections.Generic;
using System.Text;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Le journal d'un échange de coquille sous Windows (<c>Depannage/maj/echange-en-cours.txt</c>,
    /// renommé <c>echange-abandonne.txt</c> quand l'échange est abandonné), de la même forme que
    /// le journal du Mac : une ligne d'en-tête, puis des lignes <c>clé=valeur</c>
    /// (<c>shell_id</c>, <c>ancien_shell_id</c>, <c>archive</c>…) et une ligne
    /// <c>deplacement=&lt;de&gt;|&lt;vers&gt;</c> par fichier déplacé.
    /// </summary>
    public static class SolvedexJournalDEchange
    {
        public const string Entete = "solvedex-shell-swap-journal-v1";
        public const string CleDeplacement = "deplacement";

        public static bool TryLire(byte[] octets, out Dictionary<string, string> valeurs, out List<SolvedexDeplacement> deplacements)
        {
            valeurs = null;
            deplacements = null;
            if (octets == null)
            {
                return false;
            }
            string texte;
            try
            {
                texte = new UTF8Encoding(false, true).GetString(octets);
            }
            catch (ArgumentException)
            {
                return false;
            }
            string[] lignes = texte.Split('\n');
            if (lignes.Length < 2 || !string.Equals(lignes[0].TrimEnd('\r'), Entete, StringComparison.Ordinal))
            {
                return false;
            }
            var lues = new Dictionary<string, string>(StringComparer.Ordinal);
            var gestes = new List<SolvedexDeplacement>();
            for (int i = 1; i < lignes.Length; i++)
            {
                string ligne = lignes[i].TrimEnd('\r');
                int egal = ligne.IndexOf('=');
                if (egal <= 0)
                {
                    continue;
                }
                string cle = ligne.Substring(0, egal);
                string valeur = ligne.Substring(egal + 1);
                if (cle == CleDeplacement)
                {
                    int barre = valeur.IndexOf('|');
                    string de = barre > 0 ? valeur.Substring(0, barre) : null;
                    string vers = barre > 0 ? valeur.Substring(barre + 1) : null;
                    // A move that would leave the game folder makes the whole journal unreadable.
                    if (de == null || SolvedexCheminDeCoquille.Joindre("r", de) == null
                        || SolvedexCheminDeCoquille.Joindre("r", vers) == null)
                    {
                        return false;
                    }
                    gestes.Add(new SolvedexDeplacement(de, vers));
                    continue;
                }
                lues[cle] = valeur;
            }
            valeurs = lues;
            deplacements = gestes;
            return true;
        }
    }
}
