/*
 * Picks between two glass-and-frame pairs from an environment variable each time the component is
 * enabled: when SOLVEDEX_UI2_W1_REGLAGES_INVERSE is exactly "1", the options pair is enabled and
 * the main pair disabled, and otherwise the reverse. Configurer only stores references, so its
 * choice takes effect at the next OnEnable.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Preuve isolée de la fonction « verre inversé », sans modifier les réglages de production.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public sealed class UI2SondeReglagesInverse : MonoBehaviour
    {
        public const string Environnement = "SOLVEDEX_UI2_W1_REGLAGES_INVERSE";

        [SerializeField] private UI2VerreRectEcran verrePrincipal;
        [SerializeField] private UI2CadreOuvert cadrePrincipal;
        [SerializeField] private UI2VitreInset verreOptions;
        [SerializeField] private UI2CadreOuvert cadreOptions;

        public bool VarianteInverseActive { get; private set; }

        public void Configurer(UI2VerreRectEcran principal, UI2CadreOuvert cadreDuPrincipal,
            UI2VitreInset options, UI2CadreOuvert cadreDesOptions)
        {
            verrePrincipal = principal;
            cadrePrincipal = cadreDuPrincipal;
            verreOptions = options;
            cadreOptions = cadreDesOptions;
        }

        private void OnEnable()
        {
            // The comparison is ordinal, so an unset value, "true" or " 1" all count as off.
            VarianteInverseActive = string.Equals(
                System.Environment.GetEnvironmentVariable(Environnement), "1",
                System.StringComparison.Ordinal);
            Activer(verrePrincipal, !VarianteInverseActive);
            Activer(cadrePrincipal, !VarianteInverseActive);
            Activer(verreOptions, VarianteInverseActive);
            Activer(cadreOptions, VarianteInverseActive);
        }

        private static void Activer(Behaviour composant, bool actif)
        {
            // Null references are skipped, and enabled is written only when it changes.
            if (composant != null && composant.enabled != actif) composant.enabled = actif;
        }
    }
}
