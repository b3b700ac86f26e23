using Refonte.Hermes;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

namespace SOLVEDEX.Net.Bootstrap
{
    /// <summary>
    /// Runs a skeleton process (lobby server or scripted lobby client) once NetBootstrap has
    /// decided the role, before any scene: it arms the hosted environment and, for a playable
    /// process, the gameplay handoff, resolves the cast catalogue, runs the lobby and quits with
    /// its exit code. A published handoff leaves the process to the gameplay runtime instead.
    /// </summary>
    public static class WalkingSkeletonStartup
    {
        /// <summary>Exit code when the cast catalogue cannot be resolved (EX_SOFTWARE).</summary>
        public const int CatalogueUnavailableExitCode = 70;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RunSkeletonRole()
        {
            ProcessBootstrapDecision decision = NetBootstrap.Decision;
            if (decision == null || decision.Config == null || !decision.Config.WalkingSkeleton)
            {
                return;
            }
            HostedAttestationEnvironment.InitializeCurrentProcess();
            if (decision.Config.PlayableOnline)
            {
                PlayableOnlineHandoff.Arm();
            }
            HermesCastCatalog catalog;
            int maximumCastIndex;
            byte[] fingerprint;
            if (!HermesCastOnlineContract.TryLoad(out catalog, out maximumCastIndex, out fingerprint))
            {
                Debug.LogError("[SOLVEDEXNet] SKELETON_FAIL side=boot reason=cast-catalogue-unavailable");
                Application.Quit(CatalogueUnavailableExitCode);
                return;
            }
            int exitCode = WalkingSkeletonProcess.Run(decision, maximumCastIndex, fingerprint);
            if (PlayableOnlineHandoff.IsPublished)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_HANDOFF_PENDING result=" + exitCode);
                PlayableOnlineHandoffStartup.Start();
                return;
            }
            Application.Quit(exitCode);
        }
    }
}
