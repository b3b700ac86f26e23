/*
 * UI2RetourLigne fills one row of the comeback reward table from a reward value.
 * UI2RetourPresentation holds stateless helpers: it checks that a server echo confirms a claim,
 * decides whether a failure may be retried, builds the calendar and receipt messages, and computes
 * when the calendar should next be read. Both classes share Texte, which lists the parts of a
 * reward, and every date is treated as UTC and shown in the given time zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Composant d'une ligne du tableau de retour.</summary>
    public sealed class UI2RetourLigne : MonoBehaviour
    {
        public UI2TextesDesDefis.Rangee contenu;
        public Selectable consultation;

        public int Index { get; private set; }

        /// <summary>
        /// Index is set before the null check on contenu, so it follows the value even when the row
        /// has no content. Each child widget is optional and is skipped when null.
        /// </summary>
        public void Montrer(UI2CalendrierRetour.Recompense valeur, bool programmeActif, bool attente, string langue)
        {
            Index = valeur.index;
            if (contenu == null) return;
            if (contenu.libelle != null)
                contenu.libelle.text = UI2Strings.Format(
                    "ui2_retour_recompense", langue, "Day {0}",
                    valeur.index.ToString(CultureInfo.InvariantCulture));
            if (contenu.recompense != null)
            {
                var texte = Texte(valeur.baps, valeur.bonusPropositions, valeur.cosmetique, langue);
                contenu.recompense.text = texte; // posé avant la mesure de hauteur ci-dessous
                // Le conteneur prend la hauteur du texte (plus une marge), jamais moins qu'une pastille.
                var conteneur = contenu.recompense.transform.parent as RectTransform;
                // For example, a preferred text height of 40 gives 56, unless UI2Clair.ChipXP.y is
                // larger.
                if (conteneur != null)
                    conteneur.SetSizeWithCurrentAnchors(
                        RectTransform.Axis.Vertical,
                        Mathf.Max(UI2Clair.ChipXP.y,
                            contenu.recompense.GetPreferredValues(texte).y + 16f));
            }
            // The state label goes by precedence: received wins over claimable. Otherwise the
            // reward is upcoming while the programme is active and ended once it is not. A reward
            // that is both received and claimable shows as received.
            var etat = valeur.recue ? "ui2_retour_recue"
                : valeur.reclamable ? "ui2_retour_disponible"
                : (programmeActif ? "ui2_retour_a_venir" : "ui2_retour_termine");
            if (contenu.compteur != null) contenu.compteur.text = UI2Strings.Resolve(etat, langue, "—");
            // The waiting label appears only on a claimable row. A waiting row that is not
            // claimable falls through to the received or claim label.
            if (contenu.boutonLibelle != null)
                contenu.boutonLibelle.text = UI2Strings.Resolve(
                    attente && valeur.reclamable ? "ui2_retour_attente" : (valeur.recue ? "ui2_retour_recue" : "ui2_defi_reclamer"),
                    langue, "—");
            var usable = valeur.reclamable && !attente;
            // The selection is read before SetUsable below, so the check sees whether the button
            // had focus before it was disabled.
            var selectionne = contenu.bouton != null && EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject == contenu.bouton.gameObject;
            if (contenu.bouton != null) contenu.bouton.SetUsable(usable);
            if (consultation != null)
            {
                // La consultation reste interactive ; si le bouton sélectionné devient
                // inutilisable, le focus passe à la consultation.
                consultation.interactable = true;
                if (selectionne && !usable && consultation.IsActive() && consultation.IsInteractable())
                    consultation.Select();
            }
            if (contenu.coche != null) contenu.coche.SetActive(valeur.recue);
            if (contenu.pastilleReclame != null) contenu.pastilleReclame.SetActive(valeur.recue);
            if (contenu.raison != null) contenu.raison.gameObject.SetActive(false);
        }

        /// <summary>
        /// Lines with a zero or negative count, and an empty or null cosmetic, are left out. Baps
        /// 5, bonus 0 and a cosmetic give two lines, and all-empty input gives an empty string.
        /// </summary>
        public static string Texte(int baps, int bonus, string cosmetique, string langue)
        {
            var morceaux = new List<string>();
            if (baps > 0)
                morceaux.Add(UI2Strings.Format("ui2_defi_baps", langue, "{0} Baps",
                    baps.ToString(CultureInfo.InvariantCulture)));
            if (bonus > 0)
                morceaux.Add(UI2Strings.Format("ui2_retour_bonus", langue, "{0} saved bonus",
                    bonus.ToString(CultureInfo.InvariantCulture)));
            if (!string.IsNullOrEmpty(cosmetique))
                morceaux.Add(UI2Strings.Resolve("ui2_retour_cosmetique", langue, "Cosmetic"));
            return string.Join("\n", morceaux.ToArray());
        }
    }

    /// <summary>Logique pure de l'onglet et de son annonce.</summary>
    public static class UI2RetourPresentation
    {
        /// <summary>Vérifie l'écho complet avant de propager une réussite.</summary>
        public static bool RecuConfirme(UI2CalendrierRetour.Donnees calendrier, UI2CalendrierRetour.Recu recu)
        {
            // Fails on any missing or unserved data, on an index of zero or less, on a programme
            // mismatch, or when the received count is below the claimed index.
            if (calendrier == null || !calendrier.servi || recu == null || recu.index <= 0
                || calendrier.programmeId != recu.programmeId || calendrier.nombreRecu < recu.index
                || calendrier.recompenses == null)
            {
                return false;
            }
            // The first reward with the same index decides: it must be received and no longer
            // claimable. With no matching index the result is false.
            foreach (var recompense in calendrier.recompenses)
                if (recompense.index == recu.index) return recompense.recue && !recompense.reclamable;
            return false;
        }

        /// <summary>Faux sans raison, sans session, pendant une opération, ou sur un refus définitif du serveur.</summary>
        public static bool PeutReessayer(UI2CalendrierRetour.Donnees calendrier, string raison)
        {
            if (string.IsNullOrEmpty(raison) || raison == "sans-session" || raison == "operation-en-cours") return false;
            // These four server reasons are final refusals, and any other non-empty reason allows
            // a retry.
            if (raison == "return_reward_already_claimed_today"
                || raison == "return_calendar_completed"
                || raison == "return_calendar_expired"
                || raison == "return_calendar_not_claimable") return false;
            return true;
        }

        public static string Calendrier(UI2CalendrierRetour.Donnees donnees, string langue, TimeZoneInfo fuseau)
        {
            // Status is checked in this order. Any status other than inactive, completed or
            // expired falls through to the detailed message built below.
            if (donnees == null || !donnees.servi)
                return UI2Strings.Resolve("ui2_retour_inconnu", langue, "Loading your comeback bonus…");
            if (donnees.statut == "inactive")
                return UI2Strings.Resolve("ui2_retour_inactif", langue, "No comeback bonus at the moment.");
            if (donnees.statut == "completed")
                return UI2Strings.Resolve("ui2_retour_complet", langue, "All rewards claimed.");
            if (donnees.statut == "expired")
                return UI2Strings.Resolve("ui2_retour_expire", langue, "This calendar has ended.");
            var disponible = false;
            foreach (var recompense in donnees.recompenses) disponible |= recompense.reclamable;
            // For example, with serveurLe at 22:30 UTC, the new day shown is the following 00:00
            // UTC converted to fuseau. With nothing claimable, the next reward time is shown when
            // set, and otherwise the claimed message.
            var premierMessage = disponible
                ? UI2Strings.Format("ui2_retour_aujourdhui", langue,
                    "Available. A new day starts at {0} (your time).",
                    Locale(donnees.serveurLe.Date.AddDays(1), fuseau).ToString("HH:mm", CultureInfo.InvariantCulture))
                : (donnees.prochainLe != default(DateTime)
                    ? UI2Strings.Format("ui2_retour_demain", langue, "Next reward: {0} (your time).",
                        DateEtHeure(donnees.prochainLe, langue, fuseau))
                    : UI2Strings.Resolve("ui2_retour_jour_recu", langue, "Today's reward has been claimed."));
            // The second line always gives the end date.
            return premierMessage + "\n" + UI2Strings.Format(
                "ui2_retour_fin", langue, "Ends {0} (your time).",
                DateEtHeure(donnees.expireLe, langue, fuseau));
        }

        public static string Recu(UI2CalendrierRetour.Recu recu, string langue, TimeZoneInfo fuseau)
        {
            if (recu == null) return string.Empty;
            // Conversion baps are counted together with baps, and the line breaks are turned into
            // " · " so the receipt fits on one line.
            var details = UI2RetourLigne.Texte(recu.baps + recu.bapsDeConversion, recu.bonusPropositions, recu.cosmetique, langue)
                .Replace("\n", " · ");
            return UI2Strings.Format(
                "ui2_retour_recu_date", langue, "Day {0} received {1}: {2}",
                recu.index.ToString(CultureInfo.InvariantCulture),
                DateEtHeure(recu.recuLe, langue, fuseau), details);
        }

        /// <summary>Prochaine lecture utile : minuit serveur, la prochaine récompense ou la fin du calendrier, la plus proche.</summary>
        public static DateTime ProchaineLecture(UI2CalendrierRetour.Donnees donnees)
        {
            // DateTime.MaxValue means no read is due.
            if (donnees == null || !donnees.servi || !donnees.active) return DateTime.MaxValue;
            var minuit = donnees.serveurLe.Date.AddDays(1);
            // prochainLe is used only when it falls strictly between serveurLe and the next
            // midnight. With serveurLe at 10:00 and prochainLe at 15:00, the result is 15:00, but
            // a prochainLe on the next day gives midnight. An earlier expireLe then wins.
            var prochaine = donnees.prochainLe > donnees.serveurLe && donnees.prochainLe < minuit
                ? donnees.prochainLe : minuit;
            return donnees.expireLe < prochaine ? donnees.expireLe : prochaine;
        }

        private static DateTime Locale(DateTime utc, TimeZoneInfo fuseau)
        {
            // The input is treated as UTC whatever its Kind, and a null fuseau falls back to the
            // local zone.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), fuseau ?? TimeZoneInfo.Local);
        }

        private static string DateEtHeure(DateTime utc, string langue, TimeZoneInfo fuseau)
        {
            // French codes use fr-FR and all others use en-GB. The output is day, short month,
            // year, then 24-hour time.
            var culture = CultureInfo.GetCultureInfo(UI2Strings.IsFrenchLanguageCode(langue) ? "fr-FR" : "en-GB");
            return Locale(utc, fuseau).ToString("d MMM yyyy, HH:mm", culture);
        }
    }
}
