using System;
using System.IO;
using System.Linq;
using SOLVEDEX.Online;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    /// <summary>Feedback, bot-training consent and the return calendar.</summary>
    [Collection("Environment")]
    public sealed class UI2BackendReglagesTests : BancDuBackend
    {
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
    }
}
