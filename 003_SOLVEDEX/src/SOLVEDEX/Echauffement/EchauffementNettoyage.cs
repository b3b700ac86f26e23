/*
 * Cleanup counts as finished only when all three conditions hold; DelaiMaxSecondes bounds the
 * wait.
 */
namespace SOLVEDEX.Echauffement
{
    public static class EchauffementNettoyage
    {
        public const float DelaiMaxSecondes = 60f;

        public static bool Termine(bool carteDechargee, bool joueursRetires, bool etatRendu)
        {
            return carteDechargee && joueursRetires && etatRendu;
        }
    }
}
