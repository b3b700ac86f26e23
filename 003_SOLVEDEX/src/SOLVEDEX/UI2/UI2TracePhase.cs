namespace SOLVEDEX.UI2
{
    /// <summary>Phase d'une trace d'affichage ; la valeur est l'indice de la phase dans la table Phases de UI2TraceAffichagePilote.</summary>
    public enum UI2TracePhase
    {
        PremiereImage = 8,
        Grille = 10,
    }
}
