using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SOLVEDEX.Online;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;
using Requete = Solvedex.Tests.UI2Demarrage.ServeurDeBouclage.Requete;

namespace Solvedex.Tests.UI2Demarrage
{
    /// <summary>The UI2 backend client as the boot attaches it, against a backend on 127.0.0.1 (SOLVEDEX_ONLINE_URL).</summary>
    public abstract class BancDuBackend : IDisposable
    {
        protected const string Compte = "solvedex_000000000000000000000000001";
        protected const string JetonInvite = "jeton-invite-0123456789abcdefghijkl";
        protected readonly string dossier = Path.Combine(Path.GetTempPath(), "t7-backend-" + Guid.NewGuid().ToString("N"));
        private readonly string adresseAvant = Environment.GetEnvironmentVariable("SOLVEDEX_ONLINE_URL");
        protected ServeurDeBouclage serveur;
        protected GameObject hote;

        protected BancDuBackend()
        {
            Directory.CreateDirectory(dossier);
            UI2CompteAppareil.DeclarerLaRacinePourLesBancs(dossier);
        }

        public virtual void Dispose()
        {
            if (hote != null) UnityEngine.Object.DestroyImmediate(hote);
            serveur?.Dispose();
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", adresseAvant);
            UI2CompteAppareil.DeclarerLaRacinePourLesBancs(null);
            Directory.Delete(dossier, true);
        }

        protected static void TournerJusqua(Func<bool> fini)
        {
            var montre = Stopwatch.StartNew();
            while (!fini() && montre.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoopDriver.RunFrame();
                System.Threading.Thread.Sleep(5);
            }
        }

        protected bool Recu(string route) => serveur.Recues.Any(r => r.Route == route);

        /// <summary>Starts the client and runs frames until its boot has read the capabilities.</summary>
        protected UI2BackendClient Demarrer(Func<Requete, (int, string)> routes)
        {
            serveur = new ServeurDeBouclage(routes);
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", serveur.Adresse);
            hote = new GameObject("UI2BackendClientTest");
            UI2BackendClient client = hote.AddComponent<UI2BackendClient>();
            TournerJusqua(() => Recu("/capabilities") && !client.OperationEnCours);
            return client;
        }

        protected static void GarderLaSessionInvitee() =>
            File.WriteAllText(UI2CompteAppareil.CheminSessionInvitee,
                "{\"account_id\":\"" + Compte + "\",\"device_token\":\"" + JetonInvite + "\"}");

        protected static Func<Requete, (int, string)> EnInvite(string capacites, Func<Requete, (int, string)> autres = null) => r =>
            r.Route == "/auth/guest"
                ? (200, "{\"access_token\":\"acces-1\",\"refresh_token\":\"renouv-1\",\"account_id\":\"" + Compte
                        + "\",\"account_type\":\"guest\",\"device_token\":\"" + JetonInvite + "\"}")
                : r.Route == "/capabilities" ? (200, capacites)
                : autres != null ? autres(r) : (404, null);

        protected static (int, string) Moi(Requete r) =>
            (200, "{\"solvedex_id\":\"" + Compte + "\",\"display_name\":\"Lea\",\"account_type\":\"guest\"}");

        internal const string CalendrierActif =
            "{\"active\":true,\"status\":\"active\",\"program_id\":\"retour_1\",\"server_time\":\"2026-12-13T10:00:00Z\","
            + "\"triggered_at\":\"2026-12-12T10:00:00Z\",\"expires_at\":\"2026-12-20T10:00:00Z\",\"next_claim_at\":\"2026-12-13T10:00:00Z\","
            + "\"claimed_rewards\":0,\"next_reward_index\":1,\"rewards\":["
            + "{\"reward_index\":1,\"soft\":50,\"bonus_boards\":0,\"cosmetic_item_id\":null,\"claimed\":false,\"claimable\":true},"
            + "{\"reward_index\":2,\"soft\":80,\"bonus_boards\":1,\"cosmetic_item_id\":null,\"claimed\":false,\"claimable\":false}]}";
    }
}
