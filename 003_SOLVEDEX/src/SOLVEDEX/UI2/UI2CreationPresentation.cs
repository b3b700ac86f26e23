/*
 * Turns the creation model's state into localized text for the creation screen. Texte resolves a
 * key in the current language and fills it with arguments. Solde and SoldeNomme build balance
 * lines on top of it, picking a singular or plural key for each count. RaisonDeSaisie runs a fixed
 * chain of checks and returns the first matching key, or an empty string when input is open.
 * TermeDeRaison maps backend reason codes onto those same keys, logs any non-empty code it does
 * not know, and falls back to a generic refusal.
 */
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2CreationPresentation
    {
        public const string TermeAtelierEnPause = "ui2_cux_atelier_en_pause";
        /// <summary>
        /// The template is resolved for the current language code with an empty string as the
        /// fallback. The arguments are then formatted with the current culture, so numbers follow
        /// the player's locale. A template whose placeholders exceed the arguments makes
        /// string.Format throw.
        /// </summary>
        public static string Texte(string terme, params object[] arguments)
        {
            string modele =
                UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty);
            return string.Format(
                CultureInfo.CurrentCulture, modele, arguments);
        }

        /// <summary>
        /// Reads the available and reserved token counts for the given tier and delegates the
        /// wording to SoldeNomme.
        /// </summary>
        public static string Solde(UI2Creation.Palier palier, bool compact = false)
        {
            return SoldeNomme(
                UI2Creation.JetonsDisponibles(palier),
                UI2Creation.JetonsReserves(palier), compact);
        }

        public static string SoldeNomme(
            int disponibles, int reserves, bool compact = false)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            // Each count picks its own key independently. For example, 1 available and 3 reserved
            // can give the singular available key next to the plural reserved key, depending on
            // what AuSingulier says for the language.
            string disponible = Texte(
                UI2Strings.AuSingulier(disponibles, langue)
                    ? "ui2_u1_disponible_un" : "ui2_u1_disponible_n",
                disponibles);
            string reserve = Texte(
                UI2Strings.AuSingulier(reserves, langue)
                    ? "ui2_u1_reserve_un" : "ui2_u1_reserve_n",
                reserves);
            // Both templates receive the available text as argument 0 and the reserved text as
            // argument 1; compact only switches which template key is used.
            return Texte(
                compact ? "ui2_u1_solde_lignes" : "ui2_u1_solde_ligne",
                disponible, reserve);
        }

        /// <summary>
        /// True when the workshop state is EnPause or the precise closure reason equals the listed
        /// worker code. RaisonDeSaisie consults it only when the gate already refuses.
        /// </summary>
        public static bool AtelierEnPause()
        {
            return UI2Creation.EtatDeLAtelier
                       == UI2CreationContrat.EtatDAtelier.EnPause
                   || UI2Creation.RaisonPreciseDeFermeture
                       == "preflight_worker_stale";
        }

        /// <summary>
        /// Returns the first dossier, in the model's order, whose snapshot is not yet served and
        /// which has an action in flight or a resume underway. Returns null when there is none.
        /// </summary>
        public static UI2Creation.Dossier AdmissionEnAttente()
        {
            foreach (UI2Creation.Dossier dossier in UI2Creation.Dossiers)
            {
                if (!dossier.instantane.servi && (dossier.ActionEnVol || dossier.repriseEnCours))
                {
                    return dossier;
                }
            }
            return null;
        }

        /// <summary>
        /// Ordre unique des raisons de fermeture de la saisie. Il sépare le
        /// refus durable de l'état encore inconnu et place la fermeture du
        /// compte en tête, puisque le backend refuse alors aussi les lectures.
        /// </summary>
        public static string RaisonDeSaisie(
            UI2Creation.Sujet sujet, bool verifierVoeu = true)
        {
            // A pending admission outranks every other reason, so the player sees the verification
            // key instead of a refusal while a submission is still unresolved.
            if (AdmissionEnAttente() != null)
            {
                return "ui2_u1_verification";
            }
            string porte = UI2Creation.RefusDeLaPorte();
            // The pause key replaces the gate's own reason only when the gate is closed. A paused
            // workshop with an open gate falls through to the later checks.
            if (!string.IsNullOrEmpty(porte) && AtelierEnPause())
            {
                return TermeAtelierEnPause;
            }
            if (!string.IsNullOrEmpty(porte))
            {
                return TermeDeRaison(porte);
            }
            // Rights that are not served yet, or a model that is still loading, show the loading
            // key before any error or rule-based refusal is considered.
            if (!UI2Creation.Droits.servis
                || UI2Creation.Etat == UI2Creation.EtatDuModele.Chargement)
            {
                return "ui2_u1_chargement";
            }
            if (UI2Creation.Etat == UI2Creation.EtatDuModele.ErreurRecuperable)
            {
                return "ui2_u1_hors_ligne";
            }
            if (UI2Creation.Etat == UI2Creation.EtatDuModele.Indisponible)
            {
                return TermeDeRaison(UI2Creation.RaisonDIndisponibilite);
            }
            // The slot check applies only to the accessory subject; other subjects skip it.
            if (sujet == UI2Creation.Sujet.Accessoire
                && !UI2Creation.EmplacementOuvert(UI2Creation.CategorieAccessoire))
            {
                return "ui2_u1_slot_ferme";
            }
            // The maximum wish length comes from the chosen tier. Zero or less means the tier
            // cannot take a wish at all.
            int maximum = UI2Creation.LongueurMaximaleDuVoeu(UI2Creation.PalierChoisi);
            if (maximum <= 0)
            {
                return "ui2_u1_grade_indisponible";
            }
            // Two or more active dossiers already block a new one.
            if (UI2Creation.DossiersActifs >= 2)
            {
                return "ui2_u1_deux_actives";
            }
            if (!UI2Creation.PeutPayer(UI2Creation.PalierChoisi))
            {
                return "ui2_u1_solde_insuffisant";
            }
            // With verifierVoeu false, both wish checks are skipped, so a caller can ask whether
            // everything except the wish is ready. For example, a 130-character wish with a
            // maximum of 120 returns the long-wish key only when verifierVoeu is true.
            if (verifierVoeu && UI2Creation.Voeu.Length > maximum)
            {
                return "ui2_u1_voeu_long";
            }
            if (verifierVoeu && !UI2Creation.VoeuSoumettable)
            {
                return "ui2_u1_voeu_vide";
            }
            return string.Empty;
        }

        /// <summary>
        /// True only for these two gate codes. Any other refusal, or an open gate, gives false.
        /// </summary>
        public static bool CompteAVerifier
        {
            get
            {
                string porte = UI2Creation.RefusDeLaPorte();
                return porte == "creation_verified_account_required"
                    || porte == "account_required";
            }
        }

        /// <summary>
        /// These four codes are the wish refusals. TermeDeRaison maps them to the content,
        /// unreadable or moderation-unavailable keys.
        /// </summary>
        public static bool EstUnRefusDeVoeu(string code)
        {
            return code == "wish_rejected"
                || code == "creation_prompt_refused"
                || code == "creation_prompt_invalid"
                || code == "creation_moderation_unavailable";
        }

        /// <summary>
        /// Code backend à terme de langue. Les remarques privées du modérateur
        /// ne traversent jamais l'interface joueur.
        /// </summary>
        public static string TermeDeRaison(string code)
        {
            // Several backend codes share one key, such as both balance codes giving the
            // insufficient-balance key. A null code matches no case, reaches default, and returns
            // the unknown-refusal key without being logged.
            switch (code)
            {
                case "creation_verified_account_required": return "ui2_u1_compte_requis";
                case "insufficient_funds":
                case "creation_insufficient_balance": return "ui2_u1_solde_insuffisant";
                case "creation_active_reservation_limit_reached": return "ui2_u1_deux_actives";
                case "creation_slot_unsupported": return "ui2_u1_slot_ferme";
                case "creation_tier_unsupported": return "ui2_u1_grade_indisponible";
                case "creation_prompt_invalid": return "ui2_u1_refus_illisible";
                case "wish_rejected":
                case "creation_prompt_refused": return "ui2_u1_refus_contenu";
                case "creation_moderation_unavailable": return "ui2_u1_controle_indisponible";
                case "creation_private_name_invalid": return "ui2_u1_nom_invalide";
                case "creation_reroll_exhausted": return "ui2_u1_reroll_epuise";
                case "creation_already_selected":
                case "creation_candidate_immutable": return "ui2_u1_deja_choisi";
                case "creation_candidate_not_eligible": return "ui2_u1_candidat_indisponible";
                case "creation_cancellation_unavailable": return "ui2_u1_annulation_fermee";
                case "creation_source_phase_conflict":
                case "creation_transition_invalid": return "ui2_u1_actualisee";
                case "creation_revision_conflict":
                case "creation_revision_invalid": return "ui2_u1_actualisee";
                case "creation_not_found": return "ui2_u1_introuvable";
                case "creation_client_upgrade_required": return "ui2_u1_mise_a_jour";
                case "creation_premoderation_rate_limit": return "ui2_u1_trop_de_demandes";
                case "forge_unavailable":
                case "creation_workshop_unavailable":
                case "creation_admission_failed": return "ui2_u1_atelier_indisponible";
                case "content_not_delivered": return "ui2_u1_publication_non_livree";
                case "content_moderation_pending": return "ui2_u1_publication_en_examen";
                case "content_revoked": return "ui2_u1_publication_retiree";
                case "content_publication_cooldown": return "ui2_u1_publication_trop_souvent";
                case "exposure_provider_missing":
                case "image_moderation_provider_missing":
                case "text_moderation_inert":
                    return "ui2_u1_atelier_pas_encore_ouvert";
                case "capacity":
                case "creation_spend_cap_reached":
                    return "ui2_u1_atelier_plein";
                case "creation_disabled":
                case "worker_offline":
                case "provider_auth":
                case "provider_quota":
                    return "ui2_u1_atelier_indisponible";
                case "account_banned": return "ui2_u1_compte_banni";
                case "account_suspended": return "ui2_u1_compte_suspendu";
                case "account_deletion_pending": return "ui2_u1_compte_en_suppression";
                case "account_required": return "ui2_u1_compte_requis";
                case "offline":
                case "network_unavailable":
                    return "ui2_u1_hors_ligne";
                default: return TermeDUnCodeInconnu(code);
            }
        }

        /// <summary>
        /// Code absent du référentiel livré. Le joueur reçoit un refus générique
        /// et le relevé technique conserve la valeur exacte reçue.
        /// </summary>
        private static string TermeDUnCodeInconnu(string code)
        {
            // Only a non-empty unknown code is recorded, under the field name reason_code. Null or
            // empty codes yield the generic key silently.
            if (!string.IsNullOrEmpty(code))
            {
                UI2LectureStricte.JournaliserUneValeurInconnue(
                    "reason_code", code);
            }
            return "ui2_u1_refus_inconnu";
        }

        /// <summary>
        /// Only two codes get their own advice key. Every other code, null included, gets the
        /// content advice.
        /// </summary>
        public static string Conseil(string code)
        {
            switch (code)
            {
                case "creation_prompt_invalid": return "ui2_u1_conseil_illisible";
                case "creation_moderation_unavailable": return "ui2_u1_conseil_reessayer";
                default: return "ui2_u1_conseil_contenu";
            }
        }

        public static string TermeDuSlot(string categorie)
        {
            // The category is first resolved to a slot. Any category outside the three handled
            // slots gets the closed-slot key.
            switch (UI2CreationContrat.EmplacementDeLaCategorie(categorie))
            {
                case UI2CreationContrat.Emplacement.Chapeaux: return "ui2_u1_slot_chapeau";
                case UI2CreationContrat.Emplacement.Lunettes: return "ui2_u1_slot_lunettes";
                case UI2CreationContrat.Emplacement.Chaussures: return "ui2_u1_slot_chaussures";
                default: return "ui2_u1_slot_ferme";
            }
        }

        /// <summary>
        /// The index wraps around the list. For example, index 4 gives 4 % 3 = 1, which is the
        /// second example key.
        /// </summary>
        public static string Exemple(int index)
        {
            return Texte(Exemples[index % Exemples.Length]);
        }

        /// <summary>
        /// The order of these keys is the order Exemple cycles through.
        /// </summary>
        public static readonly string[] Exemples = new string[]
        {
            "ui2_u1_exemple_theiere",
            "ui2_u1_exemple_tortue",
            "ui2_u1_exemple_pangolin"
        };
    }
}
