using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>Relaie le survol et le focus clavier d'une case de vitrine vers la liste d'un écran.</summary>
    public sealed class UI2SurvolDeVitrine : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public bool actif = true;

        public event Action<UI2SurvolDeVitrine> Survole;
        public event Action<UI2SurvolDeVitrine> Quitte;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (actif && Survole != null) Survole(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Leaving is relayed even when inactive, so a hover started before it was deactivated
            // can still end.
            if (Quitte != null) Quitte(this);
        }
        // Sous un hub caché, le focus ne relaie rien.
        public void OnSelect(BaseEventData eventData) { if (UI2MenuBase.EstSousUnHubCache(this)) return; OnPointerEnter(null); }
        public void OnDeselect(BaseEventData eventData) { if (UI2MenuBase.EstSousUnHubCache(this)) return; OnPointerExit(null); }
    }

    /// <summary>Un taux entier: pour MONTANT crédits, on paie MONTANT×eurCentimes/credits centimes d'euro.</summary>
    public struct UI2TauxDAffichage
    {
        public int credits;
        public int eurCentimes;

        /// <summary>Le taux forcé par un outil ou un test hors scène de vente.</summary>
        public static UI2TauxDAffichage? TauxForcePourLesBancs;

        public UI2TauxDAffichage(int credits, int eurCentimes)
        {
            this.credits = credits;
            this.eurCentimes = eurCentimes;
        }

        public bool Valide
        {
            get { return credits > 0 && eurCentimes > 0; }
        }

        /// <summary>La contre-valeur en centimes, arrondie au plus proche; -1 hors de tout calcul utile.</summary>
        public long CentimesDe(long montantEnCredits)
        {
            // Adding credits/2 before dividing rounds to the nearest cent: 250 credits at 100
            // cents per 1000 credits gives (25000+500)/1000 = 25 cents.
            return !Valide || montantEnCredits < 0L ? -1L : (montantEnCredits * eurCentimes + credits / 2) / credits;
        }

        /// <summary>Le taux du moment, pour dire « combien pour quoi » devant chaque montant.</summary>
        public static UI2TauxDAffichage Courant
        {
            get
            {
                // The forced rate comes first, then the backend snapshot rate, then the offers
                // rate; if none is valid, the zero rate is invalid and makes CentimesDe return -1.
                if (TauxForcePourLesBancs.HasValue) return TauxForcePourLesBancs.Value;
                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
                if (snapshot != null && snapshot.TauxDAffichage.Valide) return snapshot.TauxDAffichage;
                UI2PaiementContrat.Offres offres = UI2Paiement.Offres;
                return offres != null && offres.taux.Valide ? offres.taux : default(UI2TauxDAffichage);
            }
        }

        /// <summary>Le montant en euros au format de la langue, à deux décimales.</summary>
        public static string Euros(long centimes, string langue)
        {
            if (centimes < 0L)
            {
                return string.Empty;
            }
            bool fr = UI2Strings.IsFrenchLanguageCode(langue);
            // Whole euros are capped at int.MaxValue before formatting, and cents always use two
            // digits: 1205 gives "12,05 €" in French and "€12.05" otherwise.
            string entier = UI2HubScreen.Nombre((int)Math.Min(int.MaxValue, centimes / 100L));
            string reste = (centimes % 100L).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            return fr ? entier + "," + reste + "\u00A0€" : "€" + entier + "." + reste;
        }

        /// <summary>« €1 = N credits » dans la langue: la base du taux.</summary>
        public string Base(string langue)
        {
            if (!Valide)
            {
                return string.Empty;
            }
            // Arrondi au crédit le plus proche.
            long parEuro = ((long)credits * 100L + eurCentimes / 2) / eurCentimes;
            return UI2Strings.Format("ui2_achat_base_du_taux", langue, "€1 = {0} credits", Nombre(parEuro, langue));
        }

        public static string Nombre(long valeur, string langue)
        {
            return UI2HubScreen.Nombre((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, valeur)));
        }

        public override string ToString()
        {
            return credits.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "/" + eurCentimes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
