namespace CaldeVik.TouchControls {
    public sealed partial class ViseeTactile {
        /// <summary>
        /// La visée tactile du siège remplace la sélection de la souris ou du stick quand elle
        /// est explicite ; sinon la sélection reste.
        /// </summary>
        public static SemanticAimResult Choisir(SemanticAimResult selection, EtatDeViseeTactile tactile) {
            if (!tactile.Explicite) {
                return selection;
            }
            return new SemanticAimResult(SemanticAimSource.Touch, tactile.Direction, true);
        }
    }
}
