/*
 * Opens URLs through Application.OpenURL only on an explicit set of platforms and logs every
 * attempt. Each log line carries the same tag and a refused or opened status.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// Ouvre les liens officiels par Application.OpenURL, seulement sur les plateformes qui le permettent.
    public static class UI2LiensOfficiels
    {
        public const string Discord = "https://discord.gg/exemple-communaute";
        public const string GesteTag = "UI2_LIEN_OUVERT";

        /// <summary>
        /// Only the platforms listed below return true; every other platform returns false.
        /// </summary>
        public static bool PeutOuvrirUnLien
        {
            get
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor:
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                    case RuntimePlatform.IPhonePlayer:
                    case RuntimePlatform.Android:
                    case RuntimePlatform.LinuxPlayer:
                    case RuntimePlatform.LinuxEditor:
                    case RuntimePlatform.WebGLPlayer:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// A null or empty URL or an unsupported platform logs a refusal and returns false without
        /// calling OpenURL. An empty URL is logged as "(vide)". True only means the request was
        /// handed to Application.OpenURL.
        /// </summary>
        public static bool Ouvrir(string url)
        {
            if (string.IsNullOrEmpty(url) || !PeutOuvrirUnLien)
            {
                Debug.LogWarning("[BBBUI2] " + GesteTag + " statut=refus url=" + (string.IsNullOrEmpty(url) ? "(vide)" : url) + " plateforme=" + Application.platform);
                return false;
            }
            Debug.Log("[BBBUI2] " + GesteTag + " statut=ouvert url=" + url);
            Application.OpenURL(url);
            return true;
        }
    }
}
