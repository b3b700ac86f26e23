namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// L'état POSIX d'un chemin, relevé sans le suivre : volume, mode, inode, instant de
    /// changement et taille.
    /// </summary>
    public struct SolvedexEtatMac
    {
        private const int MasqueDuType = 0xF000; // S_IFMT
        private const int TypeLien = 0xA000;     // S_IFLNK
        private const int TypeDossier = 0x4000;  // S_IFDIR

        public long Volume;
        public int Mode;
        public ulong Inode;
        public long ChangementSecondes;
        public long ChangementNanosecondes;
        public long Taille;

        public bool EstUnLien
        {
            get { return (Mode & MasqueDuType) == TypeLien; }
        }

        public bool EstUnDossier
        {
            get { return (Mode & MasqueDuType) == TypeDossier; }
        }

        /// <summary>
        /// Même entrée, inchangée : volume, inode, mode, taille et instant de changement égaux.
        /// </summary>
        public bool MemeIdentite(SolvedexEtatMac autre)
        {
            return Volume == autre.Volume
                   && Inode == autre.Inode
                   && Mode == autre.Mode
                   && Taille == autre.Taille
                   && ChangementSecondes == autre.ChangementSecondes
                   && ChangementNanosecondes == autre.ChangementNanosecondes;
        }
    }
}
