using System.Collections;
using Refonte.Hermes;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

namespace SOLVEDEX.Net.Bootstrap
{
    /// <summary>
    /// Runs a skeleton process (lobby server or scripted lobby client) once NetBootstrap has
    /// decided the role, before any scene: it arms the hosted environment and, for a playable
    /// process, the gameplay handoff, resolves the cast catalogue, runs the lobby and quits with
    /// its exit code. A published handoff leaves the process to the gameplay runtime instead.
    /// The listener mounts the content store before its transport opens; a client waits the
    /// content barrier (ContentUpdateBoot's verdict) on a driver before its blocking lobby.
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
            if (decision.Config.TransportSide != ProcessTransportSide.Server)
            {
                GameObject driver = new GameObject("WalkingSkeletonClient");
                Object.DontDestroyOnLoad(driver);
                driver.AddComponent<ClientDriver>().decision = decision;
                return;
            }
            ContentUpdateServeur.MonterAvantLeTransport(true);
            string raison;
            if (!ContentUpdateBarriere.AutoriseLeTransport(out raison))
            {
                Debug.LogError("[SOLVEDEXNet] SKELETON_FAIL side=server reason=transport-refused raison=" + raison);
                Application.Quit(CatalogueUnavailableExitCode);
                return;
            }
            RunWithCatalogue(decision);
        }

        private static void RunWithCatalogue(ProcessBootstrapDecision decision)
        {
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
                return;
            }
            Application.Quit(exitCode);
        }

        /// <summary>Runs a skeleton client once the content barrier is crossed.</summary>
        public sealed class ClientDriver : MonoBehaviour
        {
            internal ProcessBootstrapDecision decision;

            private IEnumerator Start()
            {
                IEnumerator attente = ContentUpdateBarriere.Attendre(ContentUpdateBarriere.SiteDuDemarrage);
                if (attente != null)
                {
                    yield return attente;
                }
                RunWithCatalogue(decision);
            }
        }
    }
}
