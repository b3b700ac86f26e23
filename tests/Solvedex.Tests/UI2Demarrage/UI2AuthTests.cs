using SOLVEDEX.UI2;
using Xunit;
using Motif = SOLVEDEX.UI2.UI2Auth.Motif;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2AuthTests
    {
        // The account screen refuses before sending what the server would refuse: an implausible
        // address, a password without a letter and a digit or under ten characters, a pasted line break.
        [Theory]
        [InlineData(" lea@example.com ", "Motdepasse42", true, Motif.Ok)]
        [InlineData("lea", "Motdepasse42", false, Motif.Ok)]
        [InlineData("lea", "Motdepasse42", true, Motif.EmailInvalide)]
        [InlineData("lea@", "Motdepasse42", false, Motif.EmailInvalide)]
        [InlineData("lea@example.", "Motdepasse42", true, Motif.EmailInvalide)]
        [InlineData("lea@example.com", "motdepasse", true, Motif.MotDePasseTropFaible)]
        [InlineData("lea@example.com", "abc12345", true, Motif.MotDePasseTropFaible)]
        [InlineData("lea@example.com", "12345678😀a", true, Motif.Ok)]
        public void LaSaisieDuCompteSeValideAvantLEnvoi(string identifiant, string motDePasse, bool email, Motif attendu)
        {
            Assert.Equal(attendu, UI2Auth.ValiderLaSaisie(identifiant, motDePasse, email));
        }

        [Theory]
        [InlineData("Motdepasse42\n", Motif.MotDePasseAvecRetourALaLigne)]
        [InlineData("court1", Motif.MotDePasseTropFaible)]
        [InlineData("Motdepasse42", Motif.Ok)]
        public void UnNouveauMotDePasseColleAvecSonRetourEstRefuse(string motDePasse, Motif attendu)
        {
            Assert.Equal(attendu, UI2Auth.JugerUnNouveauMotDePasse(motDePasse));
        }
    }
}
