using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Reads the player's notification settings for each toast category.
    /// </summary>
    public static class UI2PreferencesDeNotification
    {
        /// <summary>
        /// Categories the player can switch off, in the order of the settings tab.
        /// </summary>
        public static readonly UI2CategorieDeToast[] Reglables =
        {
            UI2CategorieDeToast.Social,
            UI2CategorieDeToast.Recompenses,
            UI2CategorieDeToast.Retour,
            UI2CategorieDeToast.Creations,
            UI2CategorieDeToast.Systeme,
        };

        /// <summary>
        /// Settings field of a category; null for categories that cannot be switched off.
        /// </summary>
        public static string ChampDe(UI2CategorieDeToast categorie)
        {
            // These names match the GameOptions fields that Lire reads for each category.
            switch (categorie)
            {
                case UI2CategorieDeToast.Social: return "notificationsSocial";
                case UI2CategorieDeToast.Recompenses: return "notificationsRewards";
                case UI2CategorieDeToast.Retour: return "notificationsReturnBonus";
                case UI2CategorieDeToast.Creations: return "notificationsCreations";
                case UI2CategorieDeToast.Systeme: return "notificationsSystem";
                default: return null;
            }
        }

        /// <summary>
        /// A GameOptions that cannot be reached on the current frame shows every
        /// toast.
        /// </summary>
        public static bool Allumee(UI2CategorieDeToast categorie)
        {
            // Geste toasts always show and skip the settings lookup.
            if (categorie == UI2CategorieDeToast.Geste)
            {
                return true;
            }
            GameOptions options = null;
            try
            {
                // A throwing lookup is treated like missing options: the toast shows.
                options = Options();
            }
            catch (Exception)
            {
            }
            return options == null || Lire(options, categorie);
        }

        /// <summary>
        /// Reads the category's flag from the given options; categories outside
        /// the five settings stay permitted.
        /// </summary>
        public static bool Lire(GameOptions options, UI2CategorieDeToast categorie)
        {
            switch (categorie)
            {
                case UI2CategorieDeToast.Social: return options.notificationsSocial;
                case UI2CategorieDeToast.Recompenses: return options.notificationsRewards;
                case UI2CategorieDeToast.Retour: return options.notificationsReturnBonus;
                case UI2CategorieDeToast.Creations: return options.notificationsCreations;
                case UI2CategorieDeToast.Systeme: return options.notificationsSystem;
                // Any category outside the five switches is always shown.
                default: return true;
            }
        }

        static GameOptions Options()
        {
            // Checked before Instance, so options are not read while no settings manager exists.
            if (!Singleton<SettingsManager>.InstanceExists)
            {
                return null;
            }
            return Singleton<SettingsManager>.Instance.GameOptions;
        }
    }
}
