using System;
using System.Linq;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    /// <summary>The account screen's login through UI2Auth.</summary>
    [Collection("Environment")]
    public sealed class UI2BackendCompteTests : BancDuBackend
    {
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
    }
}
