/*
 * Posts the fingerprint of this server's transport identity to "/server/match-transport" once per
 * process, without blocking the caller. EmettreSiArme checks that the environment is armed and has
 * an identity and endpoint, then claims the emitted flag. It builds the body from a copy of the
 * secret that is wiped afterwards and hands the post to a background task. Deposer tries up to
 * three times, stops on 200/201 or on a real 4xx, and always reports the outcome to the test
 * callback.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Preuve serveur : dépose l'empreinte de l'identité de transport servie par
    /// cette instance. Best-effort, jamais bloquant : le dépôt part en tâche de fond.
    /// </summary>
    public static class ServerTransportProofReporter
    {
        /// <summary>
        /// If the transport honours this timeout, the worst case is about three attempts of 2 s
        /// plus a 750 ms pause after each, roughly 8.25 s in the background.
        /// </summary>
        public const double HttpTimeoutSeconds = 2.0;
        public const int Attempts = 3;
        public const int PauseBetweenAttemptsMilliseconds = 750;
        public const int ResponseCapBytes = 4096;

        private static int emitted;
        internal static ISeatAppearanceTransportV27 transportForTests;
        internal static Func<HostedAttestationEnvironment> environmentForTests;
        internal static Action<bool> completedForTests;

        public static bool HasEmitted { get { return Volatile.Read(ref emitted) != 0; } }

        public static bool EmettreSiArme()
        {
            HostedAttestationEnvironment env = environmentForTests != null
                ? environmentForTests()
                : HostedAttestationEnvironment.Current;
            // Returns before the flag is claimed, so a call made once the environment is armed can
            // still emit.
            if (env == null || !env.IsArmed || !env.HasServerTransportIdentity ||
                env.OnlineEndpoint == null)
            {
                return false;
            }
            // Claimed before the body is built, so a refusal or exception below still uses up the
            // single emission.
            if (Interlocked.CompareExchange(ref emitted, 1, 0) != 0) return false;

            Uri cible;
            byte[] body;
            byte[] secret = null;
            try
            {
                secret = env.CopyAttestationSecretUtf8();
                string refusal;
                if (!ServerMatchTransportCanonicalizer.TryCreateBody(secret, env.HostedMatchId,
                    env.ServerIdentity.EmpreinteSha256, DateTimeOffset.UtcNow,
                    out body, out refusal))
                {
                    Debug.LogWarning("[SOLVEDEXMatch] TRANSPORT_PROOF_SKIPPED cause=" + refusal);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions from copying the secret or from the canonicalizer; the finally
                // still wipes the copy.
                Debug.LogWarning("[SOLVEDEXMatch] TRANSPORT_PROOF_SKIPPED cause=" + ex.GetType().Name);
                return false;
            }
            finally
            {
                if (secret != null) Array.Clear(secret, 0, secret.Length);
            }

            if (!Uri.TryCreate(env.OnlineEndpoint.AbsoluteUri.TrimEnd('/') +
                "/server/match-transport", UriKind.Absolute, out cible))
            {
                Debug.LogWarning("[SOLVEDEXMatch] TRANSPORT_PROOF_SKIPPED cause=cible-invalide");
                return false;
            }

            ISeatAppearanceTransportV27 transport = transportForTests ??
                new SeatAppearanceHttpTransportV27();
            // Read once here so the background run uses the callback present at launch.
            Action<bool> fin = completedForTests;
            // Fire-and-forget: true only means the deposit was queued, not that the server
            // accepted it.
            System.Threading.Tasks.Task.Run(() =>
            {
                Deposer(transport, cible, body, fin);
            });
            return true;
        }

        private static void Deposer(ISeatAppearanceTransportV27 transport, Uri cible,
            byte[] body, Action<bool> fin)
        {
            bool accepte = false;
            Stopwatch chrono = Stopwatch.StartNew();
            try
            {
                TimeSpan delai = TimeSpan.FromSeconds(HttpTimeoutSeconds);
                for (int essai = 1; essai <= Attempts; essai++)
                {
                    SeatAppearanceHttpReponseV27 r;
                    try
                    {
                        r = transport.PosterAsync(cible, body, delai, ResponseCapBytes)
                            .GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[SOLVEDEXMatch] TRANSPORT_PROOF essai=" + essai +
                            " resultat=" + ex.GetType().Name + " ms=" + chrono.ElapsedMilliseconds);
                        // A thrown post counts as a used attempt and is followed by the pause like
                        // any other failure.
                        Thread.Sleep(PauseBetweenAttemptsMilliseconds);
                        continue;
                    }
                    if (!r.Transport && (r.Statut == 200 || r.Statut == 201))
                    {
                        accepte = true;
                        Debug.Log("[SOLVEDEXMatch] TRANSPORT_PROOF statut=" + r.Statut +
                            " essai=" + essai + " ms=" + chrono.ElapsedMilliseconds);
                        return;
                    }
                    // Transport failures log the transport reason; HTTP failures log their status.
                    string cause = r.Transport ? (r.Raison ?? "transport")
                        : "statut=" + r.Statut;
                    Debug.LogWarning("[SOLVEDEXMatch] TRANSPORT_PROOF essai=" + essai + " resultat=" +
                        cause + " ms=" + chrono.ElapsedMilliseconds);
                    // Une réponse HTTP RÉELLE et un 4xx distinct sont définitifs : seule une
                    // indisponibilité transitoire justifie de reproposer le même scellé.
                    if (!r.Transport && r.Statut >= 400 && r.Statut < 500) return;
                    // Transport failures and non-4xx statuses such as 5xx reach this pause and
                    // retry; the pause also runs after the last attempt, which delays the
                    // callback.
                    Thread.Sleep(PauseBetweenAttemptsMilliseconds);
                }
            }
            finally
            {
                // Runs on every exit path, success, 4xx stop, exhausted attempts or an unexpected
                // exception, with true only after a 200/201.
                if (fin != null) fin(accepte);
            }
        }
    }
}
