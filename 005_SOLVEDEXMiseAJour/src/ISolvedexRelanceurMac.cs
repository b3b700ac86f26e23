namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Ce qui relance le jeu macOS après l'échange et met fin au processus courant.
    /// </summary>
    public interface ISolvedexRelanceurMac
    {
        /// <summary>Le pid de ce processus.</summary>
        int Pid { get; }

        /// <summary>
        /// L'heure de départ de ce processus, sous la forme normalisée de ps -o lstart ;
        /// <c>null</c> si elle ne peut être relevée.
        /// </summary>
        string DepartDeCeProcessus();

        /// <summary>Lance le script de relance pour l'app, sur la poignée de la tentative.</summary>
        bool Lancer(string app, SolvedexPoigneeDeRelance poignee);

        /// <summary>Le script lancé tourne encore.</summary>
        bool ScriptVivant();

        /// <summary>Résout d'avance ce que la fin demandera ; faux s'il ne peut l'être.</summary>
        bool PreparerLaFin();

        /// <summary>
        /// Met fin au processus ; avec <paramref name="repetition"/>, le geste est seulement
        /// répété et le processus continue.
        /// </summary>
        bool Terminer(int code, bool repetition);
    }
}
