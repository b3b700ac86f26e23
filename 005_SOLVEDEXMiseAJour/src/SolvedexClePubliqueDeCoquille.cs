using System;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// La clé publique qui signe les manifestes de la coquille. Une clé sans octets n'est pas
    /// utilisable : aucun manifeste ne se vérifie avec elle.
    /// </summary>
    public sealed class SolvedexClePubliqueDeCoquille
    {
        private readonly byte[] octets;

        public SolvedexClePubliqueDeCoquille(byte[] octets)
        {
            this.octets = octets == null ? new byte[0] : (byte[])octets.Clone();
        }

        public bool EstUtilisable => octets.Length > 0;

        /// <summary>Une copie des octets de la clé.</summary>
        public byte[] Octets => (byte[])octets.Clone();
    }
}
