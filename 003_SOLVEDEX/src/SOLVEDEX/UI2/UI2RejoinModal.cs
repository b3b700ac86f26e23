/*
 * A confirm modal for rejoining: Init arms UI2Matchmaking.Rejoindre through Preparer, with two
 * null arguments, before base Init runs, and EchapAbandonne is forced to false.
 */
using SOLVEDEX.UI2;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public sealed class UI2RejoinModal : UI2ConfirmModal
    {
        public const string CatalogName = "UI2RejoinModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2RejoinModal";

        protected override bool EchapAbandonne => false;

        public override void Init()
        {
            ArmerLAction();
            base.Init();
        }

        public void ArmerLAction()
        {
            Preparer(null, null, UI2Matchmaking.Rejoindre);
        }
    }
}
