using SOLVEDEX.UI2;
using Xunit;
using Etape = SOLVEDEX.UI2.UI2ParcoursSocial.Etape;
using Issue = SOLVEDEX.UI2.UI2ParcoursSocial.Issue;

namespace Solvedex.Tests.UI2
{
    public sealed class UI2ParcoursSocialTests
    {
        // What a refusal of /auth/social/start, /status or /complete means: a named code first, then
        // the bare status, and a 401 only loses the flow once it was started.
        [Theory]
        [InlineData(Etape.Sonde, 401L, "oauth_state_expired", Issue.DelaiEcoule)]
        [InlineData(Etape.Sonde, 410L, "", Issue.DelaiEcoule)]
        [InlineData(Etape.Conclusion, 409L, "oauth_code_pending", Issue.CodePasEncoreArrive)]
        [InlineData(Etape.Sonde, 409L, "oauth_code_pending", Issue.Refus)]
        [InlineData(Etape.Conclusion, 409L, " social_email_requires_link ", Issue.AdresseDejaUtilisee)]
        [InlineData(Etape.Depart, 503L, "social_provider_unavailable", Issue.FournisseurMuet)]
        [InlineData(Etape.Depart, 401L, null, Issue.Refus)]
        [InlineData(Etape.Conclusion, 401L, null, Issue.FluxPerdu)]
        [InlineData(Etape.Conclusion, 401L, "reauthentication_required", Issue.Refus)]
        public void UnRefusDuParcoursSocialSeLitParSonCodeAvantSonStatut(Etape etape, long statut, string code, Issue attendue)
        {
            Assert.Equal(attendue, UI2ParcoursSocial.IssueDunRefus(etape, statut, code));
        }

        // The browser flow is polled every 2 s for a minute, then every 5 s; the server may only slow it.
        [Theory]
        [InlineData(0f, 0, 2f)]
        [InlineData(30f, 10, 10f)]
        [InlineData(59f, 1, 2f)]
        [InlineData(60f, 0, 5f)]
        [InlineData(90f, 1, 5f)]
        public void LaSondeDuNavigateurGardeSaCadence(float depuis, int servi, float attendue)
        {
            Assert.Equal(attendue, UI2ParcoursSocial.SecondesAvantLaProchaineSonde(depuis, servi));
        }

        // A link whose first completion comes back too early still asks the cession question when the
        // next completion answers that the address is held: the early call does not count.
        [Fact]
        public void UneConclusionTropTotNeSautePasLaQuestionDeCession()
        {
            var hote = new UnityEngine.GameObject("UI2SocialRoutine");
            UI2SocialRoutine routine = UI2SocialRoutine.Ouvrir(hote);
            UI2ParcoursSocial.SubstituerLaPlateformePourLesBancs(() => true);
            UI2ParcoursSocial.SubstituerLeNavigateurPourLesBancs(url => true);
            try
            {
                var reponses = new System.Collections.Generic.Queue<UI2ParcoursSocial.Verdict>();
                reponses.Enqueue(UI2ParcoursSocial.Verdict.De(Issue.CodePasEncoreArrive, "google"));
                reponses.Enqueue(UI2ParcoursSocial.Verdict.Refuse(
                    UI2Auth.Resultat.Refus(UI2Auth.Motif.Ok, 0, "social_email_held_unverified"), "google"));
                routine.Horloge = () => 10f;
                routine.TransportDuDepart = (f, i, fini) => fini(new UI2ParcoursSocial.Depart
                {
                    verdict = UI2ParcoursSocial.Verdict.De(Issue.Connecte, f),
                    url = "https://example.test/auth", etat = "etat", jeton = "jeton", secondesAvantEcheance = 900f
                });
                routine.TransportDeLaSonde = (f, e, j, fini) => fini(new UI2ParcoursSocial.ReponseDeSonde
                {
                    Servie = true, etat = UI2ParcoursSocial.EtatDuFlux.Pret
                });
                routine.TransportDeLaConclusion = (f, e, j, m, ceder, fini) => fini(reponses.Dequeue());

                // The screen takes the question as soon as it is asked.
                Assert.True(routine.LancerUneLiaison("google", "secret", v => { }, () =>
                {
                    if (routine.QuestionDeCessionPosee) routine.PrendreLaQuestionDeCession(null, null);
                }));
                routine.JAiFini();
                Assert.Equal(1, reponses.Count);
                routine.JAiFini();

                Assert.True(routine.QuestionDeCessionPrise);
            }
            finally
            {
                routine.ResetForTests();
                UI2ParcoursSocial.ResetForTests();
                UnityEngine.Object.DestroyImmediate(hote);
            }
        }

        // A link completion is replayed under one key per flow state, derived (SHA-256), never the state itself.
        [Fact]
        public void LaClefDeLiaisonDeriveDeLEtatDuFlux()
        {
            string clef = UI2ParcoursLiaison.ClefDIdempotence("etat-abc");
            Assert.Equal(clef, UI2ParcoursLiaison.ClefDIdempotence("  etat-abc "));
            Assert.NotEqual(clef, UI2ParcoursLiaison.ClefDIdempotence("etat-abd"));
            Assert.DoesNotContain("etat-abc", clef);
            Assert.Matches("[0-9a-f]{32}$", clef);
            Assert.Equal(string.Empty, UI2ParcoursLiaison.ClefDIdempotence("   "));
        }
    }
}
