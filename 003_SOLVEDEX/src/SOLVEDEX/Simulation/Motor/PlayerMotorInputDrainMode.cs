namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Décrue d'une file motrice en avance sur sa cible. Bounded1 ramène la file à la profondeur
    /// d'amorçage dès le tick suivant; Windowed tolère un tick d'avance et ne décroît qu'après une
    /// fenêtre longue; DevelopmentUnbounded n'a pas de plafond de file et décroît après 30 ticks.
    /// </summary>
    public enum PlayerMotorInputDrainMode : byte
    {
        Bounded1,
        Windowed,
        DevelopmentUnbounded
    }
}
