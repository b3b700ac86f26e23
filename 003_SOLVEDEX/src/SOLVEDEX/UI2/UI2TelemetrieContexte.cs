using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Le contexte appareil que le pur ne peut pas lire lui-même. Chaque champ borné ; l'absence est une chaîne vide ou 0, jamais une valeur inventée.
    public static class UI2TelemetrieContexte
    {
        // Marqueur d'appareil : la première exécution du jeu sur l'appareil le pose, dans les PlayerPrefs du jeu.
        private const string ClePremierLancement = "SOLVEDEX.UI2.Telemetrie.DejaLance";

        // Vrai une seule fois, puis faux : le drapeau est posé dès la première lecture.
        public static bool PremierLancement()
        {
            try
            {
                // If reading or writing the preference fails, the function returns false, so no
                // first launch is ever reported twice because of an error.
                bool premier = PlayerPrefs.GetInt(ClePremierLancement, 0) == 0;
                if (premier)
                {
                    PlayerPrefs.SetInt(ClePremierLancement, 1);
                    PlayerPrefs.Save();
                }
                return premier;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Le palier est pris sur le nom du niveau de qualité courant, borné ; à défaut, son numéro.
        public static string PalierDeQualite()
        {
            try
            {
                string[] paliers = QualitySettings.names;
                int niveau = QualitySettings.GetQualityLevel();
                if (paliers != null && niveau >= 0 && niveau < paliers.Length)
                {
                    return UI2Telemetrie.Borner(paliers[niveau], 128);
                }
                // If the names are missing or the index is outside the table, the level number is
                // returned as text.
                return niveau.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // L'événement de départ complet, champs de contexte compris. `premierLancement` est vrai au plus une fois par appareil, né de `PremierLancement()`.
        public static UI2EvenementTelemetrie SessionStart(bool premierLancement)
        {
            return UI2Telemetrie.SessionStart(
                UI2Feedback.PlateForme(),
                UI2Feedback.VersionDuClient(),
                Langue(),
                SansLever(delegate { return SystemInfo.operatingSystem; }),
                SansLever(delegate { return SystemInfo.deviceModel; }),
                SansLever(delegate { return SystemInfo.graphicsDeviceName; }),
                PalierDeQualite(),
                SansLeverEntier(delegate { return Screen.width; }),
                SansLeverEntier(delegate { return Screen.height; }),
                premierLancement);
        }

        // Seul l'événement session_start porte le compte des replis refusés au démarrage.
        public static void PorterLesReplisAuDepart(UI2EvenementTelemetrie depart)
        {
            if (depart == null || depart.type != "session_start")
            {
                return;
            }
            // Non-start events pass through unchanged. For the start event, the count is attached
            // at the moment it is written.
            UI2Telemetrie.PorterLesReplisRefuses(depart, ReplisRefusesAuDemarrage());
        }

        public static int ReplisRefusesAuDemarrage()
        {
            try
            {
                // This reads Chemin before taking the fallback count. Any exception gives 0, so it
                // never makes the start fail.
                _ = UI2CompteAppareil.Chemin;
                return SOLVEDEX.Online.SolvedexStockageDuCompte.PrendreLeCompteDesReplis();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // L'ouverture de l'application, avec le temps écoulé depuis le lancement.
        public static UI2EvenementTelemetrie AppOpen(bool premierLancement)
        {
            double depuisLeLancement = 0.0;
            try
            {
                // The seconds since launch are rounded to the hundredth, for example 12.3456 gives
                // 12.35. If reading fails, 0 is reported.
                depuisLeLancement = Math.Round(Time.realtimeSinceStartup, 2);
            }
            catch (Exception)
            {
                depuisLeLancement = 0.0;
            }
            return UI2Telemetrie.AppOpen(premierLancement, depuisLeLancement);
        }

        public static string Langue()
        {
            try
            {
                return UI2Telemetrie.Borner(UI2Strings.CurrentLanguageCode(), 128);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // Champs texte du départ : une lecture défaillante en chaîne vide, pas un échec de la session entière.
        private static string SansLever(Func<string> lecture)
        {
            try
            {
                return UI2Telemetrie.Borner(lecture(), 128);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static int SansLeverEntier(Func<int> lecture)
        {
            // Integer fields such as screen width and height fall back to 0 on failure, in line
            // with the rule of never inventing a value.
            try
            {
                return lecture();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // Rien à réinitialiser ; conservé pour la symétrie avec les autres points d'entrée des tests.
        public static void ResetForTests()
        {
        }
    }
}
