using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le bandeau permanent « suppression en cours » et la garde d'enregistrement.
    ///
    /// Toutes les lectures passent par <c>UI2CompteAppareil.LireLaMarqueDeSuppression()</c>.
    ///
    /// Termes (les textes en dur servent de repli, sur le modèle des autres UI2) :
    ///   ui2_suppr_titre_bandeau / ui2_suppr_titre_bandeau_doute
    ///   ui2_suppr_enregistrer_titre / ui2_suppr_enregistrer_message /
    ///   ui2_suppr_enregistrer_message_doute
    ///   ui2_suppr_continuer / ui2_suppr_retour
    /// </summary>
    public static class UI2SuppressionEnCours
    {
        public const string Tag = "UI2_SUPPRESSION_EN_COURS";

        public const string TermeBandeau = "ui2_suppr_titre_bandeau";
        public const string TermeBandeauDoute = "ui2_suppr_titre_bandeau_doute";
        public const string TermeEnregistrerTitre = "ui2_suppr_enregistrer_titre";
        public const string TermeEnregistrerMessage = "ui2_suppr_enregistrer_message";
        public const string TermeEnregistrerMessageDoute = "ui2_suppr_enregistrer_message_doute";
        public const string TermeContinuer = "ui2_suppr_continuer";
        public const string TermeRetour = "ui2_suppr_retour";

        /// <summary>Vrai uniquement pendant le délai de grâce — lecture pure.</summary>
        public static bool MarqueVivante(out UI2CompteAppareil.MarqueDeSuppression marque)
        {
            // This only reads the stored mark and changes nothing, so the banner can call it as
            // often as it needs.
            marque = UI2CompteAppareil.LireLaMarqueDeSuppression();
            return marque.Vivante(DateTime.UtcNow);
        }

        /// <summary>Phrase du bandeau ; vide pour le cas normal (joueur jeune, sans marque).</summary>
        public static string PhraseDuBandeau(
            UI2CompteAppareil.MarqueDeSuppression marque,
            string langue)
        {
            // The date is read again here, so a mark that lapsed after MarqueVivante returns an
            // empty banner instead of a past date.
            if (!marque.Vivante(DateTime.UtcNow)) return string.Empty;

            // An unconfirmed mark has no trusted date, so the wording hedges and shows no day.
            if (!marque.Confirmee)
            {
                return UI2Strings.Resolve(
                    TermeBandeauDoute, langue,
                    "A deletion request may be in progress. Signing in will cancel it.");
            }

            return UI2Strings.Format(
                TermeBandeau, langue,
                "Deletion scheduled for {0}. Signing in will cancel it.",
                UI2Dates.JourLong(marque.EcheanceUtc, langue));
        }

        /// <summary>Phrase de la garde : « vous êtes sur le point de passer à un vrai compte. »</summary>
        public static string PhraseDeLEnregistrement(
            UI2CompteAppareil.MarqueDeSuppression marque,
            string langue)
        {
            // This does not check that the mark is live; callers reach it only after
            // MarqueVivante, as GarderSEnregistrer does.
            if (!marque.Confirmee)
            {
                return UI2Strings.Resolve(
                    TermeEnregistrerMessageDoute, langue,
                    "A deletion request may be in progress on your guest account. "
                    + "Signing up from this device will cancel it: you'll keep this account, "
                    + "with an email address and a password.");
            }

            return UI2Strings.Format(
                TermeEnregistrerMessage, langue,
                "Your guest account will be deleted on {0}. Signing up from this device "
                + "will cancel that deletion: you'll keep this account, with an email "
                + "address and a password.",
                UI2Dates.JourLong(marque.EcheanceUtc, langue));
        }

        public enum Garde { Libre, Demandee, Bloquee }

        /// <summary>
        /// Garde avant S-Enregistrer. <c>Libre</c> quand il n'y a pas de délai vivant (cas normal,
        /// aucun changement sans marque) ; <c>Demandee</c> quand la confirmation est ouverte ;
        /// <c>Bloquee</c> si la confirmation ne peut pas s'afficher —
        /// l'enregistrement est alors refusé plutôt qu'exécuté sans avoir pu expliquer.
        /// </summary>
        public static Garde GarderSEnregistrer(Action continuer)
        {
            // Without a live deletion mark, sign-up runs as before and never sees a prompt;
            // "continuer" is not called here in that case.
            if (!MarqueVivante(out UI2CompteAppareil.MarqueDeSuppression marque))
                return Garde.Libre;

            // The language is read at prompt time so the message matches the current UI language.
            string langue = UI2Strings.CurrentLanguageCode();
            string message = PhraseDeLEnregistrement(marque, langue);

            // When the modal opens, sign-up is left to "continuer" from the Continue button. This
            // method never calls it, so the caller must not sign up on Demandee.
            if (UI2ConfirmModal.DemanderAvecTexte(
                    TermeEnregistrerTitre, message, TermeContinuer, TermeRetour, continuer))
            {
                Debug.Log($"[BBBUI2] {Tag} s-enregistrer=confirmation-demandee doute={(marque.Confirmee ? 0 : 1)}");
                return Garde.Demandee;
            }

            // If the modal cannot be shown, sign-up is refused rather than run, so the pending
            // deletion is never cancelled without the player having been told.
            Debug.LogWarning(
                $"[BBBUI2] {Tag} s-enregistrer=bloque cause=confirmation-indisponible "
                + "consequence=aucune-session-laterale-donc-aucune-annulation-silencieuse");
            return Garde.Bloquee;
        }
    }
}
