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
    [Collection("Environment")]
    public sealed class UI2BackendClientTests : IDisposable
    {
        private const string Compte = "solvedex_000000000000000000000000001";
        private const string JetonInvite = "jeton-invite-0123456789abcdefghijkl";
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t7-backend-" + Guid.NewGuid().ToString("N"));
        private readonly string adresseAvant = Environment.GetEnvironmentVariable("SOLVEDEX_ONLINE_URL");
        private ServeurDeBouclage serveur;
        private GameObject hote;

        public UI2BackendClientTests()
        {
            Directory.CreateDirectory(dossier);
            UI2CompteAppareil.DeclarerLaRacinePourLesBancs(dossier);
        }

        public void Dispose()
        {
            if (hote != null) UnityEngine.Object.DestroyImmediate(hote);
            serveur?.Dispose();
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", adresseAvant);
            UI2CompteAppareil.DeclarerLaRacinePourLesBancs(null);
            Directory.Delete(dossier, true);
        }

        private static void TournerJusqua(Func<bool> fini)
        {
            var montre = Stopwatch.StartNew();
            while (!fini() && montre.Elapsed < TimeSpan.FromSeconds(20))
            {
                PlayerLoopDriver.RunFrame();
                System.Threading.Thread.Sleep(5);
            }
        }

        private bool Recu(string route) => serveur.Recues.Any(r => r.Route == route);

        /// <summary>Starts the client and runs frames until its boot has read the capabilities.</summary>
        private UI2BackendClient Demarrer(Func<Requete, (int, string)> routes)
        {
            serveur = new ServeurDeBouclage(routes);
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", serveur.Adresse);
            hote = new GameObject("UI2BackendClientTest");
            UI2BackendClient client = hote.AddComponent<UI2BackendClient>();
            TournerJusqua(() => Recu("/capabilities") && !client.OperationEnCours);
            return client;
        }

        private static void GarderLaSessionInvitee() =>
            File.WriteAllText(UI2CompteAppareil.CheminSessionInvitee,
                "{\"account_id\":\"" + Compte + "\",\"device_token\":\"" + JetonInvite + "\"}");

        private static Func<Requete, (int, string)> EnInvite(string capacites, Func<Requete, (int, string)> autres = null) => r =>
            r.Route == "/auth/guest"
                ? (200, "{\"access_token\":\"acces-1\",\"refresh_token\":\"renouv-1\",\"account_id\":\"" + Compte
                        + "\",\"account_type\":\"guest\",\"device_token\":\"" + JetonInvite + "\"}")
                : r.Route == "/capabilities" ? (200, capacites)
                : autres != null ? autres(r) : (404, null);

        // Boot with a stored account session: the client renews it at /auth/refresh and keeps the
        // rotated token on disk; a definitive refusal forgets the session, a server fault keeps it.
        [Theory]
        [InlineData(200, "{\"access_token\":\"acces-2\",\"refresh_token\":\"renouv-2\"}", "renouv-2")]
        [InlineData(401, "{\"detail\":{\"reason_code\":\"auth_session_invalid\"}}", null)]
        [InlineData(503, "{\"detail\":\"down\"}", "renouv-1")]
        public void LeDemarrageReprendLaSessionEnregistreeParSonRefresh(int statut, string corps, string refreshApres)
        {
            Assert.True(UI2CompteAppareil.TryEnregistrerLaSession(Compte, "full", "renouv-1", out _));
            UI2BackendClient client = Demarrer(r => r.Route == "/auth/refresh" ? (statut, corps) : (404, null));

            var refresh = serveur.Recues.Single(r => r.Route == "/auth/refresh");
            Assert.Equal("POST", refresh.Methode);
            Assert.Contains("\"renouv-1\"", refresh.Corps);
            Assert.StartsWith("solvedex_", refresh.Appareil);
            Assert.Equal(statut == 200, client.SessionVivante);

            var etat = UI2CompteAppareil.LireLaSession(out string compte, out _, out string jeton, out _);
            if (refreshApres == null)
            {
                Assert.Equal(UI2CompteAppareil.EtatDeSession.Absente, etat);
                return;
            }
            Assert.Equal(UI2CompteAppareil.EtatDeSession.Lue, etat);
            Assert.Equal(Compte, compte);
            Assert.Equal(refreshApres, jeton);
        }

        // A device that kept a guest companion reopens its guest session at /auth/guest.
        [Fact]
        public void LeDemarrageRouvreLaSessionInviteeDeLAppareil()
        {
            GarderLaSessionInvitee();
            UI2BackendClient client = Demarrer(EnInvite("{\"auth\":true}"));

            Assert.Contains(JetonInvite, serveur.Recues.Single(r => r.Route == "/auth/guest").Corps);
            Assert.True(client.SessionVivante);
            Assert.Equal("guest", client.TypeDeCompte);
            Assert.Equal("Bearer acces-1", serveur.Recues.First(r => r.Route == "/capabilities").Autorisation);
        }

        // An unreadable session file is no sign-out: it goes to a sealed quarantine and the
        // device is not reopened as a guest behind the account's back.
        [Fact]
        public void UneSessionIllisibleAuDemarragePartEnQuarantaineSansRepliInvite()
        {
            Assert.True(UI2CompteAppareil.TryEnregistrerLaSession(Compte, "full", "renouv-1", out _));
            string scellee = File.ReadAllText(UI2CompteAppareil.CheminSession);
            File.WriteAllText(UI2CompteAppareil.CheminSession, scellee.Substring(0, scellee.Length / 2));
            GarderLaSessionInvitee();
            UI2BackendClient client = Demarrer(EnInvite("{\"auth\":true}"));

            Assert.DoesNotContain(serveur.Recues, r => r.Route.StartsWith("/auth/"));
            Assert.False(client.SessionVivante);
            Assert.False(File.Exists(UI2CompteAppareil.CheminSession));
            Assert.True(SolvedexCoffreLocal.EstUneEnveloppe(File.ReadAllText(UI2CompteAppareil.CheminSessionEnQuarantaine)));
        }

        // Served capabilities open Play's casual queue; Play posts the join with the client's key,
        // and the server's refusal ends the search with its own reason.
        [Fact]
        public void JouerEntreEnFileSelonLesCapacitesServiesEtRendLeRefusDuServeur()
        {
            GarderLaSessionInvitee();
            Demarrer(EnInvite("{\"auth\":true,\"casual_queue\":true,\"economy\":false}", r =>
                r.Route == "/queue/casual" ? (409, "{\"detail\":{\"reason_code\":\"queue_abandon_cooldown\"}}") : (404, null)));
            Assert.True(UI2Capabilities.IsAvailable("casual_queue"));
            Assert.False(UI2Capabilities.IsAvailable("shop"));

            Assert.True(UI2Matchmaking.Lancer());
            TournerJusqua(() => Recu("/queue/casual") && UI2Matchmaking.Courant == UI2Matchmaking.Etat.Inactif);

            var jointure = serveur.Recues.Single(r => r.Route == "/queue/casual");
            Assert.Contains("\"join_pubkey\"", jointure.Corps);
            Assert.Equal("Bearer acces-1", jointure.Autorisation);
            Assert.Equal("queue_abandon_cooldown", UI2Matchmaking.DerniereRaison);
        }

        // Feedback goes to /me/feedback with an idempotency key; the service's switch-off closes
        // the capability on the client, a rate limit is worth a retry.
        [Theory]
        [InlineData(201, "{\"feedback_id\":\"fb_1\"}", true, null, false, true)]
        [InlineData(403, "{\"detail\":{\"reason_code\":\"feedback_disabled\"}}", false, "feedback_disabled", false, false)]
        [InlineData(429, "{\"detail\":{\"reason_code\":\"feedback_rate_limited\"}}", false, "feedback_rate_limited", true, true)]
        public void UnAvisSeDeposeAuService(int statut, string corps, bool reussi, string raison, bool retentable, bool capaciteApres)
        {
            GarderLaSessionInvitee();
            Demarrer(EnInvite("{\"auth\":true,\"feedback_submit\":true}", r =>
                r.Route == "/me/feedback" ? (statut, corps) : (404, null)));

            UI2Feedback.Verdict? verdict = null;
            UI2Feedback.Deposer("bug", "Le disque traverse le mur", "UI2FeedbackScreen", v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            var depot = serveur.Recues.Single(r => r.Route == "/me/feedback");
            Assert.Contains("Le disque traverse le mur", depot.Corps);
            Assert.False(string.IsNullOrEmpty(depot.Idempotence));
            Assert.Equal(reussi, verdict.Value.reussi);
            Assert.Equal(raison, verdict.Value.raison);
            Assert.Equal(retentable, verdict.Value.retentable);
            Assert.Equal(capaciteApres, UI2Capabilities.IsAvailable(UI2Feedback.Capabilite));
        }

        // The account screen's login: /auth/login opens a full session whose refresh token is
        // kept on disk; the server's refusals are said by their cause.
        [Theory]
        [InlineData(200, "{\"access_token\":\"acces-9\",\"refresh_token\":\"renouv-9\"}", UI2Auth.Motif.Ok)]
        [InlineData(401, "{\"detail\":{\"reason_code\":\"invalid_credentials\"}}", UI2Auth.Motif.IdentifiantsRefuses)]
        [InlineData(403, "{\"detail\":{\"reason_code\":\"account_banned\"}}", UI2Auth.Motif.CompteSanctionne)]
        [InlineData(503, "{\"detail\":\"down\"}", UI2Auth.Motif.ServeurInjoignable)]
        public void LaConnexionParMotDePasseOuvreUneSessionDeCompte(int statut, string corps, UI2Auth.Motif motif)
        {
            UI2BackendClient client = Demarrer(r => r.Route == "/auth/login" ? (statut, corps) : (404, null));
            Assert.False(client.SessionVivante);

            UI2Auth.Resultat? resultat = null;
            Assert.True(UI2Auth.Connexion(" lea@example.com ", "Motdepasse-42", r => resultat = r));
            TournerJusqua(() => resultat != null && !client.OperationEnCours);

            Assert.Contains("\"lea@example.com\"", serveur.Recues.Single(r => r.Route == "/auth/login").Corps);
            Assert.Equal(motif, resultat.Value.motif);
            Assert.Equal(statut == 200, client.SessionVivante);
            bool lue = UI2CompteAppareil.TryLireLaSession(out _, out string type, out string jeton);
            Assert.Equal(statut == 200, lue);
            if (lue) Assert.Equal(("full", "renouv-9"), (type, jeton));
        }

        // The bot-training consent is read for the signed-in account during the boot, written by
        // the settings toggle to /me/bot-training, and its copy kept in the sealed local vault.
        [Fact]
        public void LeConsentementDEntrainementDesBotsSeLitSeBasculeEtSeGarde()
        {
            UI2EntrainementDesBots.ResetForTests();
            GarderLaSessionInvitee();
            Demarrer(EnInvite("{\"auth\":true}", r =>
                r.Route == "/me" ? (200, "{\"solvedex_id\":\"" + Compte + "\",\"display_name\":\"Lea\",\"account_type\":\"guest\"}")
                : r.Route == "/me/bot-training" && r.Methode == "GET"
                    ? (200, "{\"allowed\":null,\"basis\":null,\"text_version\":null,\"current_text_version\":1,\"default_allowed\":false}")
                : r.Route == "/me/bot-training"
                    ? (200, "{\"allowed\":true,\"basis\":\"toggle\",\"text_version\":1,\"current_text_version\":1}")
                : (404, null)));
            Assert.True(UI2EntrainementDesBots.Affichable);
            Assert.False(UI2EntrainementDesBots.ValeurAffichee);

            Assert.True(UI2EntrainementDesBots.Basculer(true));
            TournerJusqua(() => !UI2EntrainementDesBots.EcritureEnVol);

            Assert.Contains("\"allowed\":true", serveur.Recues.Single(r => r.Methode == "PUT").Corps);
            Assert.True(UI2EntrainementDesBots.ValeurAffichee);
            Assert.True(UI2EntrainementDesBots.TryChargerLaCopie(Compte, out var copie, out _));
            Assert.True(copie.Value.autorisee);
            Assert.True(SolvedexCoffreLocal.EstUneEnveloppe(File.ReadAllText(UI2EntrainementDesBots.CheminDuCoffre)));
        }

        private static (int, string) Moi(Requete r) =>
            (200, "{\"solvedex_id\":\"" + Compte + "\",\"display_name\":\"Lea\",\"account_type\":\"guest\"}");

        internal const string CalendrierActif =
            "{\"active\":true,\"status\":\"active\",\"program_id\":\"retour_1\",\"server_time\":\"2026-12-13T10:00:00Z\","
            + "\"triggered_at\":\"2026-12-12T10:00:00Z\",\"expires_at\":\"2026-12-20T10:00:00Z\",\"next_claim_at\":\"2026-12-13T10:00:00Z\","
            + "\"claimed_rewards\":0,\"next_reward_index\":1,\"rewards\":["
            + "{\"reward_index\":1,\"soft\":50,\"bonus_boards\":0,\"cosmetic_item_id\":null,\"claimed\":false,\"claimable\":true},"
            + "{\"reward_index\":2,\"soft\":80,\"bonus_boards\":1,\"cosmetic_item_id\":null,\"claimed\":false,\"claimable\":false}]}";

        // The return calendar is read with the account at boot; claiming the day posts once under
        // a key naming account, programme and day, and hands back the server's receipt.
        [Fact]
        public void LeCalendrierDeRetourSeLitEtSaJourneeSeReclame()
        {
            UI2CalendrierRetour.ResetForTests();
            GarderLaSessionInvitee();
            Demarrer(EnInvite("{\"auth\":true}", r =>
                r.Route == "/me" ? Moi(r)
                : r.Route == "/me/return-calendar" ? (200, CalendrierActif)
                : r.Route == "/me/return-calendar/claim"
                    ? (200, "{\"program_id\":\"retour_1\",\"reward_index\":1,\"soft\":50,\"bonus_boards\":0,\"idempotent_replay\":false,"
                          + "\"day\":\"2026-12-13\",\"claimed_at\":\"2026-12-13T10:00:05Z\",\"cosmetic\":null}")
                : (404, null)));
            Assert.True(UI2CalendrierRetour.Courant.servi);
            Assert.Equal(1, UI2CalendrierRetour.Courant.prochainIndex);

            UI2CalendrierRetour.Verdict? verdict = null;
            UI2CalendrierRetour.DemanderRecompense(1, v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            var reclamation = serveur.Recues.Single(r => r.Route == "/me/return-calendar/claim");
            Assert.Equal("return:" + Compte + ":retour_1:1", reclamation.Idempotence);
            Assert.True(verdict.Value.reussi);
            Assert.Equal(50, verdict.Value.recu.baps);
        }

        // Adding a friend by handle needs the social capability and the right served at
        // /me/capabilities; a refused right is said with its reason before anything is sent.
        [Theory]
        [InlineData("{\"social_friends\":{\"allowed\":true}}", true, "")]
        [InlineData("{\"social_friends\":{\"allowed\":false,\"reason\":\"account_restricted\"}}", false, "account_restricted")]
        public void UneDemandeDAmitieParHandleSuitLeDroitServi(string droit, bool envoyee, string raison)
        {
            UI2Amis.ResetLesGestesForTests();
            GarderLaSessionInvitee();
            UI2BackendClient client = Demarrer(EnInvite("{\"auth\":true,\"social_friends\":true}", r =>
                r.Route == "/me/capabilities" ? (200, droit)
                : r.Route.StartsWith("/me/friends/requests/by-handle/") ? (200, "{\"request_id\":\"rq_1\",\"status\":\"pending\"}")
                : (404, null)));

            UI2VerdictSocial? lu = null, verdict = null;
            client.LireLeDroitDAmitie(v => lu = v);
            TournerJusqua(() => lu.HasValue);
            client.DemanderUnAmiParHandle(" Lea#0042 ", v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            Assert.Equal(envoyee, verdict.Value.Reussi);
            Assert.Equal(raison, verdict.Value.Raison);
            var demande = serveur.Recues.SingleOrDefault(r => r.Route.StartsWith("/me/friends/requests/"));
            Assert.Equal(envoyee, demande != null);
            if (envoyee)
            {
                Assert.Equal(("PUT", "/me/friends/requests/by-handle/Lea#0042"), (demande.Methode, Uri.UnescapeDataString(demande.Route)));
                Assert.Equal("pending", verdict.Value.Statut);
            }
        }

        // With the realtime capability the channel opens the event stream with the session's
        // bearer; a topic is covered once the hello serves it and its own capability is open.
        [Fact]
        public void LeCanalTempsReelSOuvreEtCouvreLesSujetsDuHello()
        {
            GarderLaSessionInvitee();
            Demarrer(EnInvite("{\"auth\":true,\"realtime\":true,\"social_mailbox\":true}", r =>
                r.Route == "/realtime/events" ? (200, "event: hello\ndata: {\"topics\":[\"mailbox\",\"friends\"]}\n\n")
                : (404, null)));
            Assert.False(UI2CanalTempsReel.CouvreLeSujet("mailbox"));
            UI2CanalTempsReel.Attach(hote);
            TournerJusqua(() => UI2CanalTempsReel.CouvreLeSujet("mailbox"));

            Assert.Equal("Bearer acces-1", serveur.Recues.Single(r => r.Route == "/realtime/events").Autorisation);
            Assert.True(UI2CanalTempsReel.CouvreLeSujet("mailbox"));
            Assert.False(UI2CanalTempsReel.CouvreLeSujet("friends"));
            Assert.False(UI2CanalTempsReel.CouvreLeSujet("chat"));
        }

        // A deletion the player asked for (mark confirmed, not yet due) keeps the device from
        // reopening its guest session at boot; once due, the mark is purged and nothing is resumed.
        [Theory]
        [InlineData(7)]
        [InlineData(-1)]
        public void UneMarqueDeSuppressionEmpecheLaRepriseInvitee(int joursAvantEcheance)
        {
            GarderLaSessionInvitee();
            Assert.True(UI2CompteAppareil.TryPoserLaMarqueDeSuppressionEnDoute(Compte, out _));
            Assert.True(UI2CompteAppareil.TryConfirmerLaMarqueDeSuppression(Compte, DateTime.UtcNow.AddDays(joursAvantEcheance), out _));
            UI2BackendClient client = Demarrer(EnInvite("{\"auth\":true}"));

            Assert.DoesNotContain(serveur.Recues, r => r.Route == "/auth/guest");
            Assert.False(client.SessionVivante);
            Assert.Equal(joursAvantEcheance > 0, UI2CompteAppareil.LireLaMarqueDeSuppression().Existe);
        }
    }
}
