namespace CaldeVik.TouchControls
{
    /// <summary>
    /// Geste tactile du coup de mêlée : orientable, le coup part au <b>relâchement</b> ;
    /// sinon, il part tant que le doigt tient.
    /// </summary>
    public sealed class GesteMeleeTactile
    {
        public const float TamponDAttaqueSecondes = 0.35f;

        public const float VerrouSecondes = 0.45f;

        bool _tenuAvant;

        /// <summary>Vrai quand le coup doit partir.</summary>
        public bool Attaque { get; private set; }

        /// <summary>
        /// Without aiming, the strike repeats on every frame the finger holds. With aiming, it
        /// fires only on the frame the finger lifts.
        /// </summary>
        public void Avancer(bool tenu, bool orientable)
        {
            // If the aiming mode changes mid-press, the next release still fires, because only the
            // previous held state is tracked.
            Attaque = orientable ? !tenu && _tenuAvant : tenu;
            _tenuAvant = tenu;
        }

        public void Annuler()
        {
            // Clearing the previous state means a press in progress during the cancel cannot
            // produce a release strike.
            _tenuAvant = false;
            Attaque = false;
        }
    }
}
