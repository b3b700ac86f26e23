/*
 * Maps menu interface events to a feedback recipe of up to two sound event paths and a haptic
 * pulse, and plays it. Regle is the single table of recipes. Jouer plays the main sound, then the
 * accent, then requests the haptic, while Vibrer only requests the haptic.
 */
using CaldeVik.TouchControls;

namespace SOLVEDEX.UI2
{
    public static class UI2RetourDesMenus
    {
        public enum Evenement
        {
            Appui = 0,

            AppuiPrincipal = 1,

            Refus = 2,

            Achat = 3,

            Recompense = 4,

            PartieTrouvee = 5,

            VibrationAllumee = 6
        }

        public const string AccentPrincipal = "event:/ui/on";

        public const string SonDeRecompense = "event:/ui/progress_complete";

        public const string SonDAcquisition = "event:/ui/unlock_item";

        /// <summary>
        /// Only AppuiPrincipal adds an accent on top of the submit sound. PartieTrouvee and
        /// VibrationAllumee are haptic-only, and any unlisted value gives a result with no sound
        /// and no pulse.
        /// </summary>
        public static Retour Regle(Evenement evenement)
        {
            switch (evenement)
            {
                case Evenement.Appui:
                    return new Retour("event:/ui/submit", null, Impulsion.Aucune);
                case Evenement.AppuiPrincipal:
                    return new Retour("event:/ui/submit", AccentPrincipal, Impulsion.Aucune);
                case Evenement.Refus:
                    return new Retour("event:/ui/nope", null, Impulsion.Erreur);
                case Evenement.Achat:
                    return new Retour(SonDAcquisition, null, Impulsion.Succes);
                case Evenement.Recompense:
                    return new Retour(SonDeRecompense, null, Impulsion.Lourde);
                case Evenement.PartieTrouvee:
                    return new Retour(null, null, Impulsion.Succes);
                case Evenement.VibrationAllumee:
                    return new Retour(null, null, Impulsion.Selection);
                default:
                    return new Retour(null, null, Impulsion.Aucune);
            }
        }

        /// <summary>
        /// Only the Primaire variant gets the accented press; every other variant gets the plain
        /// one.
        /// </summary>
        public static Evenement EvenementDAppui(UI2ButtonStyle.Variant variante)
        {
            return variante == UI2ButtonStyle.Variant.Primaire ? Evenement.AppuiPrincipal : Evenement.Appui;
        }

        public static void Jouer(Evenement evenement)
        {
            Retour retour = Regle(evenement);
            JouerSon(retour.Son);
            JouerSon(retour.Accent);
            HaptiqueNatif.Demander(retour.Haptique);
        }

        /// <summary>
        /// Returns whatever HaptiqueNatif.Demander reports, and plays no sound.
        /// </summary>
        public static bool Vibrer(Evenement evenement)
        {
            return HaptiqueNatif.Demander(Regle(evenement).Haptique);
        }

        /// <summary>
        /// Null or empty paths are skipped, and nothing plays while no AudioManager singleton
        /// exists.
        /// </summary>
        private static void JouerSon(string evenement)
        {
            if (!string.IsNullOrEmpty(evenement) && Singleton<AudioManager>.InstanceExists)
            {
                UI2Sons.Jouer(evenement);
            }
        }

        public readonly struct Retour
        {
            public readonly string Son;

            public readonly string Accent;

            public readonly Impulsion Haptique;

            public Retour(string son, string accent, Impulsion haptique)
            {
                Son = son;
                Accent = accent;
                Haptique = haptique;
            }
        }
    }
}
