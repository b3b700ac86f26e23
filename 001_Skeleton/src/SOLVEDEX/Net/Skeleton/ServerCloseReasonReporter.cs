/*
 * Sends one closing report for the hosted match to the online endpoint and returns whether the
 * server accepted it, without ever throwing to the caller. ReportOnce maps the reason to a code
 * and lets only the first caller through an interlocked flag. It records that reason and calls
 * Deposer, while later callers only log. Deposer reads the attestation environment or its test
 * override and builds the body from a copy of the secret, which it then wipes. It posts to
 * "/server/match-closing" on a worker task and blocks the calling thread for at most
 * WaitMilliseconds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Ultime dépôt HTTP de STATE=Closing.
    /// Il est borné et fail-open : la fermeture Unity continue toujours.
    /// </summary>
    public static class ServerCloseReasonReporter
    {
        public const double HttpTimeoutSeconds = 2.0;
        /// <summary>
        /// Kept 500 ms above the 2 s HTTP timeout so a transport that honours its timeout normally
        /// answers before this wait gives up.
        /// </summary>
        public const int WaitMilliseconds = 2500;
        public const int ResponseCapBytes = 4096;

        /// <summary>
        /// 0 until the first mapped reason claims it, then 1; nothing in this class resets it.
        /// </summary>
        private static int reported;
        private static ServerCloseReason reportedReason;
        internal static ISeatAppearanceTransportV27 transportForTests;
        internal static Func<HostedAttestationEnvironment> environmentForTests;

        public static bool HasReported { get { return Volatile.Read(ref reported) != 0; } }
        public static ServerCloseReason ReportedReason { get { return reportedReason; } }

        public static bool ReportOnce(ServerCloseReason reason)
        {
            string code = ServerCloseReasonCodes.Code(reason);
            // An unmapped reason returns before the flag is claimed, so a later valid reason can
            // still report.
            if (code == null) return false;
            if (Interlocked.CompareExchange(ref reported, 1, 0) != 0)
            {
                Debug.Log("[SOLVEDEXNet] SERVER_CLOSING_ALREADY_DECIDED reason=" + code +
                    " first=" + ServerCloseReasonCodes.Label(reportedReason));
                return false;
            }
            reportedReason = reason;
            Debug.Log("[SOLVEDEXNet] SERVER_CLOSING reason=" + code);
            // The flag stays set even when the deposit throws, so a failed report is never
            // retried.
            try { return Deposer(code); }
            catch (Exception ex)
            {
                Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORT_SKIPPED reason=" + code +
                    " cause=" + ex.GetType().Name);
                return false;
            }
        }

        private static bool Deposer(string code)
        {
            HostedAttestationEnvironment env = environmentForTests != null
                ? environmentForTests()
                : HostedAttestationEnvironment.Current;
            if (env == null || !env.IsArmed || env.OnlineEndpoint == null)
            {
                Debug.Log("[SOLVEDEXNet] SERVER_CLOSING_REPORT_SKIPPED reason=" + code +
                    " cause=attestation-non-armee");
                return false;
            }

            Uri cible;
            byte[] body;
            byte[] secret = null;
            string refusal;
            try
            {
                // Wiped in the finally block even if TryCreateBody throws, which leaves no copy of
                // the secret behind.
                secret = env.CopyAttestationSecretUtf8();
                if (!ServerMatchClosingCanonicalizer.TryCreateBody(secret, env.HostedMatchId,
                    code, DateTimeOffset.UtcNow, out body, out refusal))
                {
                    Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORT_SKIPPED reason=" + code +
                        " cause=" + refusal);
                    return false;
                }
            }
            finally
            {
                if (secret != null) Array.Clear(secret, 0, secret.Length);
            }

            if (!Uri.TryCreate(env.OnlineEndpoint.AbsoluteUri.TrimEnd('/') + "/server/match-closing",
                UriKind.Absolute, out cible))
            {
                Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORT_SKIPPED reason=" + code +
                    " cause=cible-invalide");
                return false;
            }

            ISeatAppearanceTransportV27 transport = transportForTests ??
                new SeatAppearanceHttpTransportV27();
            TimeSpan delai = TimeSpan.FromSeconds(HttpTimeoutSeconds);
            Stopwatch chrono = Stopwatch.StartNew();
            Task<SeatAppearanceHttpReponseV27> poste = Task.Run(() =>
                transport.PosterAsync(cible, body, delai, ResponseCapBytes));
            // On timeout the post keeps running in the background and its result is ignored; false
            // is returned at once.
            if (!poste.Wait(WaitMilliseconds))
            {
                Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORTED reason=" + code +
                    " resultat=delai-depasse ms=" + chrono.ElapsedMilliseconds);
                return false;
            }

            // Reached only when the task finished; a faulted task makes Wait throw, and ReportOnce
            // turns that into false.
            SeatAppearanceHttpReponseV27 r = poste.Result;
            if (r.Transport)
            {
                Debug.LogWarning("[SOLVEDEXNet] SERVER_CLOSING_REPORTED reason=" + code +
                    " resultat=" + (r.Raison ?? "transport") + " ms=" + chrono.ElapsedMilliseconds);
                return false;
            }
            // Any other status, redirects included, is logged as a warning and reported as not
            // accepted.
            bool accepte = r.Statut == 200 || r.Statut == 201;
            string message = "[SOLVEDEXNet] SERVER_CLOSING_REPORTED reason=" + code +
                " statut=" + r.Statut + " ms=" + chrono.ElapsedMilliseconds;
            if (accepte) Debug.Log(message); else Debug.LogWarning(message);
            return accepte;
        }
    }
}
