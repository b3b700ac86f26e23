namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Les gestes système de la mise à jour macOS. Chaque geste rend l'errno final : 0 s'il a
    /// abouti.
    /// </summary>
    public interface ISolvedexSystemeMac
    {
        /// <summary>Échange les deux entrées en un seul geste (renamex_np, RENAME_SWAP).</summary>
        int EchangerAtomiquement(string a, string b);

        int PoserLeMode(string chemin, int mode);

        /// <summary>Retire l'étiquette de quarantaine du chemin lui-même, sans suivre un lien.</summary>
        int RetirerLaQuarantaine(string chemin);

        /// <summary>L'état du chemin, sans le suivre (lstat).</summary>
        int EtatSansSuivre(string chemin, out SolvedexEtatMac etat);

        /// <summary>Retire l'entrée du chemin (unlink), sans suivre un lien.</summary>
        int RetirerLeLien(string chemin);
    }
}
