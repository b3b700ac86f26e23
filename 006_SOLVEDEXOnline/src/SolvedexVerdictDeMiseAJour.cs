namespace SOLVEDEX.Online
{
    /// <summary>Le verdict de la porte de mise à jour.</summary>
    public enum SolvedexVerdictDeMiseAJour
    {
        /// <summary>Rien à faire : la coquille suit la politique, ou aucune politique n'est reçue.</summary>
        AJour,
        /// <summary>Une coquille plus récente est servie ; la partie reste ouverte.</summary>
        Disponible,
        /// <summary>Cette coquille n'est plus acceptée : la mise à jour est obligatoire.</summary>
        Obsolete,
    }
}
