/*
 * Static access points for wallet and ranked-season data, each backed by a provider installed at
 * runtime. Every read queries the provider again. Wallet data is used only if it passes Valide;
 * otherwise it falls back to demo values when stubs are enabled, or to an all-zero struct.
 */
namespace SOLVEDEX.UI2 {
    public static class UI2Portefeuille {
        public static IUI2PortefeuilleProvider Fournisseur { get; private set; }
        public static void Installer(IUI2PortefeuilleProvider fournisseur) => Fournisseur = fournisseur;
        /// <summary>
        /// This queries the provider again, so its answer can differ from a later read of Courant.
        /// </summary>
        public static bool SourceBackend => Fournisseur != null && Fournisseur.TryLirePortefeuille(out var value) && Valide(value);
        public static Donnees Courant {
            get {
                if (Fournisseur != null && Fournisseur.TryLirePortefeuille(out var value) && Valide(value)) return value;
                return UI2Stubs.DonneesPeuplees ? Demonstration : default;
            }
        }
        /// <summary>
        /// These values pass Valide: 3560 credits, all earned, and 680 tokens = 676 + 3 + 0 + 1 +
        /// 0.
        /// </summary>
        public static Donnees Demonstration => new() { baps = 12480, credits = 3560, creditsEarned = 3560, jetonsTotal = 680, legacyD = 676, beep = 3, boop = 1, bap = 0 };
        /// <summary>
        /// Rejects any negative field, reserves that exceed the held amount for their grade,
        /// credits not equal to purchased + bonus + earned, and a token total not equal to the sum
        /// of its five counts.
        /// </summary>
        public static bool Valide(Donnees value) {
            if (value.baps < 0 || value.credits < 0 || value.creditsPurchased < 0 || value.creditsBonus < 0 ||
                value.creditsEarned < 0 || value.jetonsTotal < 0 || value.legacyD < 0 || value.beep < 0 ||
                value.legacyB < 0 || value.boop < 0 || value.bap < 0) return false;
            if (value.beepReserves < 0 || value.boopReserves < 0 || value.bapReserves < 0 ||
                value.beepReserves > value.beep || value.boopReserves > value.boop || value.bapReserves > value.bap)
                return false;
            return value.credits == value.creditsPurchased + value.creditsBonus + value.creditsEarned
                && value.jetonsTotal == value.legacyD + value.beep + value.legacyB + value.boop + value.bap;
        }
        /// <summary>
        /// Index 1 maps to boop and 2 to bap; any other index, including 0 or out-of-range values,
        /// falls back to beep.
        /// </summary>
        public static int JetonsDuGrade(int index) {
            var value = Courant;
            return index switch { 1 => value.boop, 2 => value.bap, _ => value.beep };
        }
        /// <summary>
        /// Uses the same index mapping as JetonsDuGrade, applied to the reserved counts.
        /// </summary>
        public static int JetonsReservesDuGrade(int index) {
            var value = Courant;
            return index switch { 1 => value.boopReserves, 2 => value.bapReserves, _ => value.beepReserves };
        }
        /// <summary>
        /// Removing the provider makes later reads fall back to stub or zero data.
        /// </summary>
        public static void ResetForTests() => Fournisseur = null;
        public struct Donnees {
            public int baps, credits, creditsPurchased, creditsBonus, creditsEarned;
            public int jetonsTotal, legacyD, beep, legacyB, boop, bap;
            public int beepReserves, boopReserves, bapReserves;
        }
    }
    public static class UI2SaisonClassee {
        public static IUI2SaisonClasseeProvider Fournisseur { get; private set; }
        public static void Installer(IUI2SaisonClasseeProvider fournisseur) => Fournisseur = fournisseur;
        /// <summary>
        /// With no provider installed, this returns false and leaves the out value at its default.
        /// </summary>
        public static bool TryLire(out Donnees donnees) {
            donnees = default;
            return Fournisseur != null && Fournisseur.TryLireSaisonClassee(out donnees);
        }
        /// <summary>
        /// For example, "Gold" looks up "ui2_economie_rang_gold" and falls back to "GOLD"; an empty
        /// rank uses an empty key and an empty fallback.
        /// </summary>
        public static string NomProduitDuRang(string rang, string langue) =>
            UI2Strings.Resolve(string.IsNullOrEmpty(rang) ? string.Empty : "ui2_economie_rang_" + rang.ToLowerInvariant(),
                langue, string.IsNullOrEmpty(rang) ? string.Empty : rang.ToUpperInvariant());
        public static void ResetForTests() => Fournisseur = null;
        public struct Donnees {
            public string mode, saisonId, saisonPrecedenteId, rangCourant, rangMaximal, rangMaximalPrecedent;
            public string statutRecompenseRang, statutRecompensePosition, debutSaison, finSaison;
            public bool aUneSaisonCourante, eligible, aUneSaisonPrecedente, disqualifie;
            public int coteCourante, coteMaximale, matchsDuMode, matchsAgreges, matchsPourEligibilite;
            public int position, matchsPrecedents;
            public RecompenseProjetee recompenseProjetee;
        }
        public struct RecompenseProjetee {
            public string rang, nomProduit;
            public int baps, credits, jetonQuantite;
            public string jetonTier;
        }
    }
}
