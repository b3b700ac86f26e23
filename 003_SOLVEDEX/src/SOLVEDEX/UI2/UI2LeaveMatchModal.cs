namespace SOLVEDEX.UI2
{
    /// <summary>Confirmation servie depuis la match room.</summary>
    public sealed class UI2LeaveMatchModal : UI2ConfirmModal
    {
        public const string CatalogName = "UI2LeaveMatchModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2LeaveMatchModal";
        public const string DepartTag = "UI2_QUITTER_PARTIE";

        // Échap n'abandonne pas : quitter un match passe par la confirmation.
        protected override bool EchapAbandonne { get { return false; } }

        public override void Init()
        {
            // The action is armed before base.Init runs, so confirmation is already wired when the
            // base modal initialises.
            ArmerLAction();
            base.Init();
        }

        /// <summary>Branche le départ réel sur la confirmation.</summary>
        public void ArmerLAction()
        {
            Preparer("ui2_quitter_titre", "ui2_quitter_message", Partir);
        }

        public static void Partir()
        {
            // L'autorité sur le départ reste au serveur.
            var parti = UI2GameBridge.QuitterLeMatchEnCours();
            UnityEngine.Debug.Log("[BBBUI2] UI2_QUITTER_PARTIE"
                + " decision=partir"
                + " session=" + (parti ? "quittee" : "non-quittee")
                + " note=le-sort-du-siege-appartient-au-serveur");
        }
    }
}
