using System;
using System.Collections.Generic;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Le manifeste signé d'une version de la coquille : sa version, ses fichiers, et les
    /// octets sur lesquels porte la signature.
    /// </summary>
    public sealed class SolvedexManifesteDeCoquille
    {
        private readonly byte[] octetsSignes;
        private readonly List<SolvedexFichierDeCoquille> fichiers;

        public SolvedexManifesteDeCoquille(string shellId, IEnumerable<SolvedexFichierDeCoquille> fichiers, byte[] octetsSignes)
        {
            ShellId = shellId;
            this.fichiers = new List<SolvedexFichierDeCoquille>(fichiers ?? new SolvedexFichierDeCoquille[0]);
            this.octetsSignes = octetsSignes;
        }

        public string ShellId { get; private set; }

        public IList<SolvedexFichierDeCoquille> Fichiers
        {
            get { return fichiers.AsReadOnly(); }
        }

        /// <summary>Une copie des octets signés, tels qu'ils sont écrits dans la préparation.</summary>
        public byte[] OctetsSignes()
        {
            return octetsSignes == null ? null : (byte[])octetsSignes.Clone();
        }

        /// <summary>Le fichier de ce chemin ; <c>null</c> si le manifeste ne le porte pas.</summary>
        public SolvedexFichierDeCoquille Trouver(string chemin)
        {
            foreach (SolvedexFichierDeCoquille fichier in fichiers)
            {
                if (string.Equals(fichier.Chemin, chemin, StringComparison.Ordinal))
                {
                    return fichier;
                }
            }
            return null;
        }
    }
}
