using System;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le profil d'interface de l'appareil — compact ou régulier — décidé d'après la taille
    /// physique de l'écran.
    /// </summary>
    public static class UI2Appareil
    {
        /// <summary>
        /// La variable d'environnement qui force le profil: elle permet de capturer les deux
        /// profils depuis un même appareil.
        /// </summary>
        public const string VariableDeForcage = "SOLVEDEX_UI2_PROFIL";

        public const string ProfilTag = "UI2_PROFIL";

        public enum Profil
        {
            Regulier = 0,
            Compact = 1,
        }

        private const float MillimetresParPouce = 25.4f;

        /// <summary>
        /// Vrai une fois le profil de l'appareil décidé.
        /// </summary>
        private static bool decide;

        /// <summary>
        /// Le profil décidé, calculé au premier accès seulement.
        /// </summary>
        private static Profil courant;

        /// <summary>
        /// Vrai quand un essai force le profil.
        /// </summary>
        private static bool forceParBanc;

        /// <summary>
        /// Le profil forcé par l'essai.
        /// </summary>
        private static Profil profilDuBanc;

        /// <summary>
        /// Le profil de l'appareil, décidé une fois — sauf pendant un essai, qui peut le forcer.
        /// </summary>
        public static Profil Courant
        {
            get
            {
                // A forced profile wins without touching the cached decision, so clearing it
                // restores the device's own profile.
                if (forceParBanc)
                {
                    return profilDuBanc;
                }
                if (!decide)
                {
                    courant = DeciderSurLAppareil();
                    decide = true;
                }
                return courant;
            }
        }

        public static bool EstCompact
        {
            get { return Courant == Profil.Compact; }
        }

        /// <summary>
        /// La décision, sans appareil: hors plateforme mobile toujours régulier; sur mobile,
        /// compact quand le petit côté de l'écran fait moins de 100 mm.
        /// </summary>
        public static Profil Decider(bool plateformeMobile, float dpi, int largeurPx, int hauteurPx)
        {
            if (!plateformeMobile)
            {
                return Profil.Regulier;
            }
            // Example: 1080 px at 420 dpi gives 1080 / 420 × 25.4 ≈ 65.3 mm, which is compact.
            return PetitCoteMm(dpi, largeurPx, hauteurPx) < 100f
                ? Profil.Compact
                : Profil.Regulier;
        }

        /// <summary>
        /// Le petit côté de l'écran en millimètres. Sans mesure plausible, une valeur par défaut
        /// de 68 mm.
        /// </summary>
        public static float PetitCoteMm(float dpi, int largeurPx, int hauteurPx)
        {
            if (largeurPx <= 0 || hauteurPx <= 0 || !DensitePlausible(dpi))
            {
                // 68 mm is below the 100 mm threshold, so a mobile device without a plausible
                // measurement comes out compact.
                return 68f;
            }
            // The short side is used, so the result does not depend on screen orientation.
            return Mathf.Min(largeurPx, hauteurPx) / dpi * MillimetresParPouce;
        }

        /// <summary>
        /// Une densité rapportée hors de 60 à 1000 points par pouce n'est pas prise au sérieux.
        /// </summary>
        public static bool DensitePlausible(float dpi)
        {
            return dpi >= 60f && dpi <= 1000f;
        }

        /// <summary>
        /// Le forçage lu. Une valeur inconnue est <b>ignorée</b>, pas prise silencieusement pour
        /// l'un des deux profils.
        /// </summary>
        public static bool LireLeForcage(string valeur, out Profil profil)
        {
            profil = Profil.Regulier;
            if (string.IsNullOrEmpty(valeur))
            {
                return false;
            }

            // Input is trimmed and lowercased first, so " Compact " and "PC" are both accepted.
            switch (valeur.Trim().ToLowerInvariant())
            {
                case "compact":
                case "telephone":
                case "téléphone":
                    profil = Profil.Compact;
                    return true;
                case "regulier":
                case "régulier":
                case "pc":
                    profil = Profil.Regulier;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Pose ou rend le forçage: rendu, le profil est de nouveau décidé sur l'appareil.
        /// </summary>
        public static void Forcer(Profil? profil)
        {
            forceParBanc = profil.HasValue;
            profilDuBanc = profil ?? Profil.Regulier;
            if (!profil.HasValue)
            {
                // Clearing the force also makes the next read decide again from the device.
                decide = false;
            }
        }

        private static Profil DeciderSurLAppareil()
        {
            var mobile = UnityEngine.Device.Application.isMobilePlatform;
            var dpi = UnityEngine.Device.Screen.dpi;
            var pixelsLargeur = UnityEngine.Device.Screen.width;
            var pixelsHauteur = UnityEngine.Device.Screen.height;

            Profil decision;
            string source;
            if (LireLeForcage(UI2Dev.ReadGuardedEnvironmentVariable(VariableDeForcage), out decision))
            {
                source = "force";
            }
            else
            {
                decision = Decider(mobile, dpi, pixelsLargeur, pixelsHauteur);
                source = "appareil";
            }

            // The decision is logged only on mobile or when forced, where the profile can actually
            // differ from regular.
            if (mobile || source == "force")
            {
                Debug.Log("[BBBUI2] UI2_PROFIL profil=" + decision + " source=" + source
                    + " mobile=" + (mobile ? 1 : 0)
                    + " dpi=" + dpi.ToString("0.#", CultureInfo.InvariantCulture)
                    + " ecran=" + pixelsLargeur + "x" + pixelsHauteur
                    + " petitCoteMm=" + PetitCoteMm(dpi, pixelsLargeur, pixelsHauteur).ToString("0.0", CultureInfo.InvariantCulture));
            }
            return decision;
        }
    }
}
