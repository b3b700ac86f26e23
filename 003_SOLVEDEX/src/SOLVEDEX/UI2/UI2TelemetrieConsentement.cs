using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Interrupteur dédié, calqué sur l'interrupteur de feedback. La valeur vit dans le GameOptions du jeu, persistée par le même mécanisme que les autres réglages ; une préférence locale sert de repli quand les options du jeu ne sont pas disponibles. Désactivé, le jeu n'enregistre plus rien et n'envoie rien ; activé par défaut.
    public static class UI2TelemetrieConsentement
    {
        public const string Cle = "telemetryShareUsage";
        private const string ClePreference = "SOLVEDEX.UI2.Telemetrie.Partage";
        private static bool partage = true;
        private static bool lue;

        public static bool Partage
        {
            get
            {
                GameOptions options = OptionsDuJeu();
                if (options != null)
                {
                    // Once the game options are available they win over the local preference,
                    // which is only read when they are missing.
                    return options.telemetryShareUsage;
                }
                LireLaPreference();
                return partage;
            }
            set
            {
                // La préférence est lue d'abord, pour qu'une lecture tardive n'écrase pas la valeur posée ici.
                LireLaPreference();
                partage = value;
                GameOptions options = OptionsDuJeu();
                if (options != null)
                {
                    options.telemetryShareUsage = value;
                }
                try
                {
                    PlayerPrefs.SetInt(ClePreference, value ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch (System.Exception exception)
                {
                    Debug.LogWarning("[BBBUI2] " + UI2TelemetrieCollecteur.Tag + " consentement=non-persiste cause=" + exception.GetType().Name);
                }
            }
        }

        private static GameOptions OptionsDuJeu()
        {
            try
            {
                return Singleton<SettingsManager>.InstanceExists ? Singleton<SettingsManager>.Instance.GameOptions : null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private static void LireLaPreference()
        {
            if (lue)
            {
                return;
            }
            lue = true;
            try
            {
                // With no preference stored, or when reading it fails, sharing is on.
                partage = PlayerPrefs.GetInt(ClePreference, 1) != 0;
            }
            catch (System.Exception)
            {
                partage = true;
            }
        }

        public static void ResetForTests()
        {
            lue = false;
            partage = true;
        }

        public static void PoserForTests(bool valeur)
        {
            lue = true;
            partage = valeur;
        }
    }
}
