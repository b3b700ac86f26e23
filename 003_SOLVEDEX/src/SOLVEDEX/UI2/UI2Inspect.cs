using System;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le compte regardé par le menu inspect, partagé entre la fiche et son
    /// intérieur. Statique, pour ne pas dépendre de la durée de vie d'un
    /// objet du panneau.
    /// </summary>
    public static class UI2Inspect
    {
        /// <summary>Étiquette des traces du compte regardé.</summary>
        public const string RegardeTag = "UI2_INSPECT_REGARDE";

        private static System.Nullable<UI2Social.Ami> regarde;

        /// <summary>
        /// Le compte regardé s'il y en a un ; à défaut le dernier
        /// interlocuteur du chat.
        /// </summary>
        public static System.Nullable<UI2Social.Ami> Regarde
        {
            // An explicitly viewed account always wins. The chat partner is used only when none is
            // set.
            get { return regarde ?? UI2Social.Interlocuteur; }
        }

        public static void Regarder(UI2Social.Ami ami)
        {
            regarde = ami;
            UnityEngine.Debug.Log("[BBBUI2] " + RegardeTag + " compte=" + ami.accountId + " pseudo=" + ami.displayName);
        }

        /// <summary>Met à jour la marque d'anonymat du compte regardé, s'il s'agit bien de ce compte.</summary>
        public static void NoterLaMarque(string accountId, bool anonymise)
        {
            // Nothing happens with no viewed account, an empty id, a different account (ordinal
            // comparison) or an unchanged mark, so no log line is written.
            if (!regarde.HasValue || string.IsNullOrEmpty(accountId)
                || !string.Equals(regarde.Value.accountId, accountId, StringComparison.Ordinal)
                || regarde.Value.anonymise == anonymise) return;
            // Nullable only holds value types, so Ami is copied, changed and stored back. Changing
            // regarde.Value in place would not persist.
            UI2Social.Ami mis = regarde.Value;
            mis.anonymise = anonymise;
            regarde = mis;
            UnityEngine.Debug.Log("[BBBUI2] " + RegardeTag + " compte=" + accountId + " anonymise=" + anonymise);
        }

        /// <summary>Oublie le compte regardé.</summary>
        public static void OublierLeCompte()
        {
            // After this, Regarde falls back to the chat partner again.
            regarde = null;
        }

        public static void ResetForTests()
        {
            OublierLeCompte();
        }
    }
}
