namespace SOLVEDEX.UI2
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Les mots et les signaux de l'atelier vu depuis la boutique.</summary>
    public static class UI2Atelier
    {
        public const string Tag = "UI2_ATELIER";

        public const string TermeDuTitreDAnnulation = "ui2_u3_annuler_titre";
        public const string TermeDuMessageDAnnulation = "ui2_u3_annuler_message";
        public const string TermeDeLaConfirmationDAnnulation = "ui2_u3_annuler_confirmer";
        public const string TermeDuRenoncementDAnnulation = "ui2_u3_annuler_renoncer";

        /// <summary>Le nombre de caractères visibles d'un voeu dans le nom de la création.</summary>
        public const int LongueurDuVoeuCourt = 32;

        public static string TermeDEtat(UI2Creation.EtatDeDossier etat)
        {
            switch (etat)
            {
                case UI2Creation.EtatDeDossier.Chargement: return "ui2_u3_etat_chargement";
                case UI2Creation.EtatDeDossier.PreparationDesPlanches: return "ui2_u3_etat_preparation";
                case UI2Creation.EtatDeDossier.AttenteDuChoix: return "ui2_u3_etat_choix";
                case UI2Creation.EtatDeDossier.Sculpture: return "ui2_u3_etat_sculpture";
                case UI2Creation.EtatDeDossier.Verification: return "ui2_u3_etat_verification";
                case UI2Creation.EtatDeDossier.Reprise: return "ui2_u3_etat_reprise";
                case UI2Creation.EtatDeDossier.AtelierIndisponible: return "ui2_u3_etat_indisponible";
                case UI2Creation.EtatDeDossier.Examen: return "ui2_u3_etat_examen";
                case UI2Creation.EtatDeDossier.Prete: return "ui2_u3_etat_prete";
                case UI2Creation.EtatDeDossier.Echec: return "ui2_u3_etat_echec";
                case UI2Creation.EtatDeDossier.Annulee: return "ui2_u3_etat_annulee";
                case UI2Creation.EtatDeDossier.Expiree: return "ui2_u3_etat_expiree";
                // L'état inconnu se dit comme du travail en cours ; rien ne reste vide.
                case UI2Creation.EtatDeDossier.Inconnu: return "ui2_u3_etat_traitement";
                case UI2Creation.EtatDeDossier.AttenteDeLAvis: return "ui2_fa_etat_avis";
            }

            // This is only reached for an enum value not listed above. The warning logs it and a
            // generic label is still returned.
            Debug.LogWarning("[BBBUI2] " + Tag + " etat inconnu=" + ((int)etat) + " consequence=libelle-generique");
            return "ui2_u3_etat_traitement";
        }

        public static string TermeDeCapsule(UI2Creation.EtatDeDossier etat)
        {
            if (etat == UI2Creation.EtatDeDossier.AttenteDeLAvis)
            {
                return "ui2_fa_capsule_avis";
            }
            // Only the choice and review states have a capsule wording of their own. All others
            // reuse the state label.
            return etat == UI2Creation.EtatDeDossier.AttenteDuChoix ? "ui2_u3_capsule_choix" : TermeDEtat(etat);
        }

        public static string PhraseDEtat(UI2Creation.EtatDeDossier etat)
        {
            switch (etat)
            {
                case UI2Creation.EtatDeDossier.Chargement: return "ui2_u3_phrase_chargement";
                case UI2Creation.EtatDeDossier.PreparationDesPlanches: return "ui2_u3_phrase_preparation";
                case UI2Creation.EtatDeDossier.AttenteDuChoix: return "ui2_u3_phrase_choix";
                case UI2Creation.EtatDeDossier.Sculpture: return "ui2_u3_phrase_sculpture";
                case UI2Creation.EtatDeDossier.Verification: return "ui2_u3_phrase_verification";
                case UI2Creation.EtatDeDossier.Reprise: return "ui2_u3_phrase_reprise";
                case UI2Creation.EtatDeDossier.AtelierIndisponible: return "ui2_u3_phrase_indisponible";
                case UI2Creation.EtatDeDossier.Examen: return "ui2_u3_phrase_examen";
                case UI2Creation.EtatDeDossier.Prete: return "ui2_u3_phrase_prete";
                case UI2Creation.EtatDeDossier.Echec: return "ui2_u3_phrase_echec";
                case UI2Creation.EtatDeDossier.Annulee: return "ui2_u3_phrase_annulee";
                case UI2Creation.EtatDeDossier.Expiree: return "ui2_u3_phrase_expiree";
                case UI2Creation.EtatDeDossier.AttenteDeLAvis: return "ui2_fa_phrase_avis";
            }

            return "ui2_u3_phrase_traitement";
        }

        public static string PhraseDeReassurance(UI2Creation.EtatDeDossier etat)
        {
            switch (etat)
            {
                case UI2Creation.EtatDeDossier.Reprise: return "ui2_u3_rassure_reprise";
                case UI2Creation.EtatDeDossier.Verification: return "ui2_u3_rassure_verification";
                case UI2Creation.EtatDeDossier.Examen: return "ui2_u3_rassure_examen";
                // Any state not listed here gets the "unavailable" reassurance.
                default: return "ui2_u3_rassure_indisponible";
            }
        }

        public static string GlypheDEtat(UI2Creation.EtatDeDossier etat)
        {
            switch (etat)
            {
                case UI2Creation.EtatDeDossier.AttenteDuChoix: return "Target";
                case UI2Creation.EtatDeDossier.AttenteDeLAvis: return "Target";
                case UI2Creation.EtatDeDossier.Sculpture: return "MagicWand";
                case UI2Creation.EtatDeDossier.PreparationDesPlanches: return "Sparkle";
                case UI2Creation.EtatDeDossier.Verification:
                case UI2Creation.EtatDeDossier.Examen: return "MagnifyingGlass";
                case UI2Creation.EtatDeDossier.Reprise: return "ArrowsClockwise";
                case UI2Creation.EtatDeDossier.AtelierIndisponible: return "Info";
                case UI2Creation.EtatDeDossier.Prete: return "CheckSimple";
                case UI2Creation.EtatDeDossier.Echec:
                case UI2Creation.EtatDeDossier.Annulee:
                case UI2Creation.EtatDeDossier.Expiree: return "WarningCircle";
            }

            // Chargement, Inconnu and unlisted values show the clock.
            return "Clock";
        }

        /// <summary>La couleur pâle de la pastille d'un état : primaire pour l'attente du joueur,
        /// un accent par famille d'état, la teinte neutre sinon.</summary>
        public static Color TeinteDEtat(UI2Creation.EtatDeDossier etat)
        {
            switch (etat)
            {
                case UI2Creation.EtatDeDossier.AttenteDuChoix:
                case UI2Creation.EtatDeDossier.AttenteDeLAvis:
                    return UI2Clair.PrimairePale;
                case UI2Creation.EtatDeDossier.PreparationDesPlanches:
                case UI2Creation.EtatDeDossier.Sculpture:
                    return UI2Clair.Accents.CyanPale;
                case UI2Creation.EtatDeDossier.Verification:
                case UI2Creation.EtatDeDossier.Examen:
                    return UI2Clair.Accents.LavandePale;
                case UI2Creation.EtatDeDossier.Reprise:
                case UI2Creation.EtatDeDossier.AtelierIndisponible:
                    return UI2Clair.Accents.OrangePale;
                case UI2Creation.EtatDeDossier.Prete:
                    return UI2Clair.Accents.MenthePale;
                case UI2Creation.EtatDeDossier.Echec:
                case UI2Creation.EtatDeDossier.Annulee:
                case UI2Creation.EtatDeDossier.Expiree:
                    return UI2Clair.Accents.CorailPale;
            }
            // States not listed, including loading and unknown, get the neutral tint.
            return UI2Clair.Teinte;
        }

        /// <summary>Le dossier attend un geste du joueur : un choix ou un avis.</summary>
        public static bool AttendLeJoueur(UI2Creation.EtatDeDossier etat)
        {
            return etat == UI2Creation.EtatDeDossier.AttenteDuChoix
                || etat == UI2Creation.EtatDeDossier.AttenteDeLAvis;
        }

        /// <summary>Le dossier attend l'avis du joueur.</summary>
        public static bool AttendLAccord(UI2Creation.EtatDeDossier etat)
        {
            return etat == UI2Creation.EtatDeDossier.AttenteDeLAvis;
        }

        /// <summary>Un état de fin de route : prête, échouée, annulée ou expirée.</summary>
        public static bool Terminal(UI2Creation.EtatDeDossier etat)
        {
            return etat == UI2Creation.EtatDeDossier.Prete
                || etat == UI2Creation.EtatDeDossier.Echec
                || etat == UI2Creation.EtatDeDossier.Annulee
                || etat == UI2Creation.EtatDeDossier.Expiree;
        }

        /// <summary>Le geste principal de chaque état ; aucun pendant le chargement.</summary>
        public static Geste GesteDe(UI2Creation.EtatDeDossier etat)
        {
            switch (etat)
            {
                case UI2Creation.EtatDeDossier.AttenteDuChoix: return Geste.Choisir;
                case UI2Creation.EtatDeDossier.AttenteDeLAvis: return Geste.Examiner;
                case UI2Creation.EtatDeDossier.Prete: return Geste.Voir;
                case UI2Creation.EtatDeDossier.Echec:
                case UI2Creation.EtatDeDossier.Annulee:
                case UI2Creation.EtatDeDossier.Expiree: return Geste.EnSavoirPlus;
                // Loading offers no gesture. States not listed (work in progress) fall back to
                // following the order.
                case UI2Creation.EtatDeDossier.Chargement: return Geste.Aucun;
            }

            return Geste.Suivre;
        }

        /// <summary>Le geste d'un dossier au complet : pendant l'examen, l'annulation prime
        /// quand l'instantané servi l'ouvre.</summary>
        public static Geste GesteDe(UI2Creation.Dossier dossier)
        {
            if (dossier == null)
            {
                return Geste.Aucun;
            }

            // During review, the cancel button only wins when the snapshot has been served and the
            // server has opened the "cancel" action. In every other case the per-state gesture
            // applies.
            if (dossier.Etat == UI2Creation.EtatDeDossier.Examen
                && dossier.instantane.servi
                && dossier.instantane.ActionOuverte("cancel"))
            {
                return Geste.Annuler;
            }

            return GesteDe(dossier.Etat);
        }

        public static string TermeDuGeste(Geste geste)
        {
            switch (geste)
            {
                case Geste.Choisir: return "ui2_u3_geste_choisir";
                case Geste.Suivre: return "ui2_u3_geste_suivre";
                case Geste.Voir: return "ui2_u3_geste_voir";
                case Geste.EnSavoirPlus: return "ui2_u3_geste_en_savoir_plus";
                case Geste.Annuler: return "ui2_u3_geste_annuler";
                case Geste.Examiner: return "ui2_fa_geste_examiner";
            }

            // An empty string for Aucun lets the caller hide the button.
            return string.Empty;
        }

        /// <summary>Demande confirmation avant d'abandonner le dossier. Faux si la modale de
        /// confirmation n'a pas pu s'ouvrir.</summary>
        public static bool DemanderLAnnulation(UI2Creation.Dossier dossier, string tag)
        {
            if (dossier == null)
            {
                return false;
            }
            // Returning false means the modal could not open, not that the player backed out. The
            // abandon only runs from the confirm callback.
            bool confirmee = UI2ConfirmModal.DemanderAvecLibelles(
                TermeDuTitreDAnnulation,
                TermeDuMessageDAnnulation,
                TermeDeLaConfirmationDAnnulation,
                TermeDuRenoncementDAnnulation,
                delegate { UI2Creation.AbandonnerLeDossier(dossier); });
            if (confirmee)
            {
                return true;
            }

            Debug.LogWarning("[BBBUI2] " + tag + " geste=annuler creation=" + dossier.Identifiant + " consequence=renonce-modale-de-confirmation-absente");
            return false;
        }

        public static string TermeDuJeton(UI2CreationContrat.EtatDeReservation etat)
        {
            switch (etat)
            {
                case UI2CreationContrat.EtatDeReservation.Debitee: return "ui2_u3_jeton_utilise";
                case UI2CreationContrat.EtatDeReservation.Liberee: return "ui2_u3_jeton_rendu";
                case UI2CreationContrat.EtatDeReservation.Inconnu: return "ui2_u3_jeton_inconnu";
            }

            // Any state not listed is described as reserved.
            return "ui2_u3_jeton_reserve";
        }

        /// <summary>La phrase sur le jeton. Un jeton débité dont le remboursement est servi
        /// parle du remboursement ; sinon, le mot du jeton suffit.</summary>
        public static string PhraseDArgent(UI2Creation.Dossier dossier)
        {
            if (dossier == null)
            {
                return string.Empty;
            }

            UI2CreationContrat.EtatDeReservation jeton = dossier.EtatDuJeton;

            // The refund wording needs both a served snapshot and a served refund. Without them, a
            // debited token keeps the plain "used" wording.
            if (dossier.instantane.servi
                && dossier.instantane.remboursementServi
                && jeton == UI2CreationContrat.EtatDeReservation.Debitee)
            {
                return "ui2_u3_argent_remboursement";
            }

            switch (jeton)
            {
                case UI2CreationContrat.EtatDeReservation.Liberee: return "ui2_u3_argent_rendu";
                case UI2CreationContrat.EtatDeReservation.Debitee: return "ui2_u3_argent_utilise";
                case UI2CreationContrat.EtatDeReservation.Inconnu: return "ui2_u3_argent_inconnu";
            }

            return "ui2_u3_argent_reserve";
        }

        public static Famille FamilleDe(UI2Creation.Dossier dossier)
        {
            if (dossier == null)
            {
                return Famille.Technique;
            }

            // A debited token comes first: once the order has been charged, the ApresLivraison
            // family applies even if the state is Examen or a failure reason is present.
            if (dossier.EtatDuJeton == UI2CreationContrat.EtatDeReservation.Debitee)
            {
                return Famille.ApresLivraison;
            }

            // Review is checked before the failure reason because MotifDe also reads a reason
            // while in Examen, and that case must stay in Revue.
            if (dossier.Etat == UI2Creation.EtatDeDossier.Examen)
            {
                return Famille.Revue;
            }

            UI2CreationContrat.MotifDEchec motif = MotifDe(dossier);
            // Reasons from the player's review (refused, or no answer) form their own family and
            // are checked before the content/technical split.
            if (EstUneFinDAvis(motif))
            {
                return Famille.Avis;
            }
            if (motif != UI2CreationContrat.MotifDEchec.Aucun)
            {
                return EstUnRefusDeContenu(motif) ? Famille.Contenu : Famille.Technique;
            }

            // Sans motif servi, le dernier refus reçu fait foi.
            return EstUnRefusDeContenu(dossier.dernierRefus) ? Famille.Contenu : Famille.Technique;
        }

        public static UI2BlocDeRefus.Ton TonDeLaFamille(Famille famille)
        {
            // A content refusal, or a failure after charging, gets the danger tone. Everything
            // else stays informational.
            return famille == Famille.Contenu || famille == Famille.ApresLivraison
                ? UI2BlocDeRefus.Ton.Danger
                : UI2BlocDeRefus.Ton.Information;
        }

        /// <summary>Les fins d'avis : refusé par le joueur ou resté sans réponse.</summary>
        public static bool EstUneFinDAvis(UI2CreationContrat.MotifDEchec motif)
        {
            return motif == UI2CreationContrat.MotifDEchec.RefuseeParLeJoueur
                || motif == UI2CreationContrat.MotifDEchec.AvisSansReponse;
        }

        /// <summary>Un code de refus qui porte sur le contenu demandé.</summary>
        public static bool EstUnRefusDeContenu(string code)
        {
            return code == "creation_prompt_refused"
                || code == "wish_rejected"
                || code == "creation_prompt_invalid";
        }

        public static string TermeDuTitreDePanne(Famille famille)
        {
            switch (famille)
            {
                case Famille.Contenu: return "ui2_u3_panne_titre_contenu";
                case Famille.Revue: return "ui2_u3_panne_titre_revue";
                case Famille.ApresLivraison: return "ui2_u3_panne_titre_livree";
                case Famille.Avis: return "ui2_fa_panne_titre_avis";
            }

            return "ui2_u3_panne_titre_technique";
        }

        /// <summary>Le motif de l'encadré selon la famille de la fin.</summary>
        public static string TermeDuMotif(Famille famille)
        {
            switch (famille)
            {
                case Famille.Contenu: return "ui2_u3_panne_motif_contenu";
                case Famille.Revue: return "ui2_u3_panne_motif_revue";
                case Famille.ApresLivraison: return "ui2_u3_panne_motif_livree";
                case Famille.Avis: return "ui2_fa_motif_refusee";
            }

            return "ui2_u3_panne_motif_technique";
        }

        /// <summary>L'étiquette de l'encadré ; après livraison, elle reste technique.</summary>
        public static string TermeDeLEtiquette(Famille famille)
        {
            switch (famille)
            {
                case Famille.Contenu: return "ui2_u3_panne_etiquette_contenu";
                case Famille.Revue: return "ui2_u3_panne_etiquette_revue";
                case Famille.Avis: return "ui2_fa_panne_etiquette_avis";
                default: return "ui2_u3_panne_etiquette_technique";
            }
        }

        /// <summary>Ce qui vient ensuite, juste sous le motif.</summary>
        public static string TermeDeLaSuite(Famille famille)
        {
            switch (famille)
            {
                case Famille.Contenu: return "ui2_u3_panne_suite_contenu";
                case Famille.Revue: return "ui2_u3_panne_suite_revue";
                case Famille.ApresLivraison: return "ui2_u3_panne_suite_livree";
                case Famille.Avis: return "ui2_fa_panne_suite_avis";
                default: return "ui2_u3_panne_suite_technique";
            }
        }

        /// <summary>Faux seulement pour la revue : le dossier y garde sa place.</summary>
        public static bool LibereUnePlace(Famille famille)
        {
            // Only review keeps the order's slot. Every other ending frees it.
            return famille != Famille.Revue;
        }

        /// <summary>La raison de la fin, lue dans l'instantané servi, pour un échec ou un examen.
        /// Sans instantané servi, aucune.</summary>
        public static UI2CreationContrat.MotifDEchec MotifDe(UI2Creation.Dossier dossier)
        {
            if (dossier == null || !dossier.instantane.servi)
            {
                return UI2CreationContrat.MotifDEchec.Aucun;
            }

            UI2Creation.EtatDeDossier etat = dossier.Etat;
            // Only Echec and Examen carry a reason. In any other state, a leftover reason in the
            // snapshot is ignored.
            return etat == UI2Creation.EtatDeDossier.Echec || etat == UI2Creation.EtatDeDossier.Examen
                ? dossier.instantane.motifDEchec
                : UI2CreationContrat.MotifDEchec.Aucun;
        }

        /// <summary>Le terme d'un motif d'échec ; vide quand il n'y en a pas.</summary>
        public static string TermeDuMotifDEchec(UI2CreationContrat.MotifDEchec motif)
        {
            switch (motif)
            {
                case UI2CreationContrat.MotifDEchec.Aucun: return string.Empty;
                case UI2CreationContrat.MotifDEchec.VisageInutilisable: return "ui2_u4b_motif_visage";
                case UI2CreationContrat.MotifDEchec.RefusDUnJuge: return "ui2_u4b_motif_juge";
                case UI2CreationContrat.MotifDEchec.PanneTechnique: return "ui2_u4b_motif_technique";
                case UI2CreationContrat.MotifDEchec.ManifesteInvalide: return "ui2_u4b_motif_manifeste";
                case UI2CreationContrat.MotifDEchec.ContratInvalide: return "ui2_u4b_motif_contrat";
                case UI2CreationContrat.MotifDEchec.FuiteConfidentielle: return "ui2_u4b_motif_confidentialite";
                case UI2CreationContrat.MotifDEchec.VerdictAbsent: return "ui2_u4b_motif_verdict";
                case UI2CreationContrat.MotifDEchec.ConflitDePromotion: return "ui2_u4b_motif_conflit";
                case UI2CreationContrat.MotifDEchec.FichiersPerdus: return "ui2_u4b_motif_fichiers";
                case UI2CreationContrat.MotifDEchec.PieceInvalide: return "ui2_u4b_motif_piece";
                case UI2CreationContrat.MotifDEchec.EmplacementDePieceInvalide: return "ui2_u4b_motif_emplacement";
                case UI2CreationContrat.MotifDEchec.RenduRefuse: return "ui2_u4b_motif_rendu";
                case UI2CreationContrat.MotifDEchec.PlanchesNonPubliables: return "ui2_u4b_motif_planches";
                case UI2CreationContrat.MotifDEchec.EcheanceDeFabrication: return "ui2_u4b_motif_echeance_fabrication";
                case UI2CreationContrat.MotifDEchec.EcheanceDExamen: return "ui2_u4b_motif_echeance_examen";
                case UI2CreationContrat.MotifDEchec.ImageRefuseeParLa3D: return "ui2_u4b_motif_image_3d";
                case UI2CreationContrat.MotifDEchec.RefuseeParLeJoueur: return "ui2_fa_motif_refusee";
                case UI2CreationContrat.MotifDEchec.AvisSansReponse: return "ui2_fa_motif_sans_reponse";
            }

            return "ui2_u4b_motif_inconnu";
        }

        /// <summary>Les motifs qui portent sur le contenu : rendu refusé, planches non publiables.</summary>
        public static bool EstUnRefusDeContenu(UI2CreationContrat.MotifDEchec motif)
        {
            // This overload works on the served reason. The string overload looks at refusal
            // codes.
            return motif == UI2CreationContrat.MotifDEchec.RenduRefuse
                || motif == UI2CreationContrat.MotifDEchec.PlanchesNonPubliables;
        }

        /// <summary>Le ton d'un motif : danger pour un refus de contenu, information sinon.</summary>
        public static UI2BlocDeRefus.Ton TonDuMotif(UI2CreationContrat.MotifDEchec motif)
        {
            return EstUnRefusDeContenu(motif)
                ? UI2BlocDeRefus.Ton.Danger
                : UI2BlocDeRefus.Ton.Information;
        }

        /// <summary>La raison de la fin suivie de la phrase d'argent ; vide sans motif.</summary>
        public static string LigneDeMotif(UI2Creation.Dossier dossier)
        {
            string terme = TermeDuMotifDEchec(MotifDe(dossier));
            // An empty term means there is no reason to show. In that case the money sentence is
            // left out too, so it never appears on its own.
            if (terme.Length == 0)
            {
                return string.Empty;
            }

            return UI2CreationPresentation.Texte(terme)
                + " " + UI2CreationPresentation.Texte(PhraseDArgent(dossier));
        }

        /// <summary>L'échéance servie, en heure locale, au format jour et mois de la langue courante.
        /// <para>Vide si l'instantané n'est pas servi ou ne porte pas d'échéance.</para></summary>
        public static string Echeance(UI2Creation.Dossier dossier)
        {
            if (dossier == null || !dossier.instantane.servi || !dossier.instantane.echeanceServie)
            {
                return string.Empty;
            }
            // Any language other than French is formatted with the en-US culture.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.GetCultureInfo(
                UI2Strings.CurrentLanguageCode() == "fr" ? "fr-FR" : "en-US");
            // Only a UTC date is converted to local time. A Local or Unspecified date is formatted
            // as it is.
            DateTime instant = dossier.instantane.echeance.Kind == DateTimeKind.Utc
                ? dossier.instantane.echeance.ToLocalTime()
                : dossier.instantane.echeance;
            return instant.ToString("d MMMM", culture);
        }

        /// <summary>La phrase qui dit l'échéance devant l'avis, le choix ou l'examen.
        /// <para>Vide sans échéance, ou si l'état ne la dit pas.</para></summary>
        public static string PhraseDEcheance(UI2Creation.Dossier dossier)
        {
            string date = Echeance(dossier);
            // Echeance already returns an empty string for a null dossier, so the null check after
            // it only guards the reads of Etat that follow.
            if (date.Length == 0 || dossier == null)
            {
                return string.Empty;
            }

            // AttendLAccord is tested before AttendLeJoueur because the latter also covers
            // AttenteDeLAvis. Swapping them would give the review deadline the choice wording.
            if (AttendLAccord(dossier.Etat))
            {
                return UI2CreationPresentation.Texte("ui2_fa_echeance_avis", date);
            }

            if (AttendLeJoueur(dossier.Etat))
            {
                return UI2CreationPresentation.Texte("ui2_u3_echeance_choix", date);
            }

            if (dossier.Etat == UI2Creation.EtatDeDossier.Examen)
            {
                // In review, the wording depends on whether the token has already been charged.
                return dossier.EtatDuJeton == UI2CreationContrat.EtatDeReservation.Debitee
                    ? UI2CreationPresentation.Texte("ui2_u4b_echeance_examen", date)
                    : UI2CreationPresentation.Texte("ui2_u4b_echeance_examen_sans_jeton", date);
            }
            return string.Empty;
        }

        /// <summary>Le nom sous lequel la création se présente : son nom privé, sinon le voeu
        /// cité, sinon le sujet.</summary>
        public static string LibelleDeLigne(UI2Creation.Dossier dossier)
        {
            if (dossier == null)
            {
                return string.Empty;
            }
            // This expects nomPrive and voeu to be non-null, since their Length is read directly.
            if (dossier.nomPrive.Length > 0)
            {
                return dossier.nomPrive;
            }
            if (dossier.voeu.Length > 0)
            {
                return UI2CreationPresentation.Texte("ui2_u3_voeu_cite", dossier.voeu);
            }
            return UI2CreationPresentation.Texte(dossier.Sujet == UI2Creation.Sujet.Accessoire
                ? "ui2_u3_sujet_accessoire"
                : "ui2_u3_sujet_creature");
        }

        /// <summary>La place du dossier dans la file de fabrication, ou son absence de place.
        /// <para>Aucune si l'instantané n'est pas servi, si le joueur est attendu, si l'état est
        /// terminal ou en examen.</para></summary>
        public static SituationDeFile Situation(
            UI2Creation.Dossier dossier, UI2Creation.EtatDeDossier etat, bool attendLeJoueur)
        {
            // Without a served snapshot, while the player is awaited, in a terminal state, or
            // during review, there is no queue position to show.
            if (dossier == null || !dossier.instantane.servi
                || attendLeJoueur || Terminal(etat)
                || etat == UI2Creation.EtatDeDossier.Examen)
            {
                return SituationDeFile.Aucune;
            }
            // A paused workshop takes priority over a place in the queue.
            if (UI2CreationPresentation.AtelierEnPause())
            {
                return SituationDeFile.EnPause;
            }
            // The order counts as queued only when its phase is a queue phase and nothing else is
            // making it wait.
            return UI2CreationContrat.PhaseEnFile(dossier.instantane.phase)
                && dossier.instantane.attente == UI2CreationContrat.RaisonDAttente.Aucune
                    ? SituationDeFile.EnFile
                    : SituationDeFile.Aucune;
        }

        /// <summary>Le nombre de planches reçues dans la série courante, trois au plus.</summary>
        public static int PlanchesPretes(UI2Creation.Dossier dossier)
        {
            if (dossier == null)
            {
                return 0;
            }

            UI2CreationContrat.Candidat[] candidats = dossier.instantane.SerieCourante.candidats;
            // A missing candidate list gives 0. Anything past three is not counted.
            return candidats == null ? 0 : Mathf.Clamp(candidats.Length, 0, 3);
        }

        /// <summary>Le voeu raccourci pour un nom qui doit rester lisible, espaces en bord écartés.
        /// <para>Au-delà de 32 caractères : trente et un caractères et une ellipse qui dit la coupe.</para></summary>
        public static string VoeuCourt(string voeu)
        {
            // A null wish is treated as empty, so the result is never null. A wish made only of
            // spaces becomes an empty string.
            string depare = (voeu ?? string.Empty).Trim();
            // Cutting at LongueurDuVoeuCourt - 1 leaves room for the ellipse, so the result never
            // goes over 32 characters. For example, a 40-character wish keeps its first 31
            // characters, trailing spaces are trimmed, and "…" is added. Text of exactly 32
            // characters is returned unchanged.
            return depare.Length > LongueurDuVoeuCourt
                ? depare.Substring(0, LongueurDuVoeuCourt - 1).TrimEnd() + "…"
                : depare;
        }

        /// <summary>La famille d'une fin.</summary>
        public enum Famille
        {
            Technique,
            Contenu,
            Revue,
            ApresLivraison,
            Avis,
        }

        public enum Geste
        {
            Aucun,
            Choisir,
            Suivre,
            Voir,
            EnSavoirPlus,
            Annuler,
            Examiner,
        }

        /// <summary>Ce que le dossier dit de sa place dans la file.</summary>
        public enum SituationDeFile
        {
            Aucune,
            EnFile,
            EnPause,
        }
    }

    /// <summary>Les exemples de l'atelier : un dessin, un nom et une demande par palier,
    /// créature ou objet, et la grille des limites de chaque palier.</summary>
    public static class UI2AtelierExemples
    {
        /// <summary>Le préfixe des noms d'images.</summary>
        public const string PrefixeDesImages = "UI2_Art_AtelierExemple";

        /// <summary>Le mot de chaque palier dans les noms d'images.</summary>
        public static string Mot(UI2Creation.Palier palier)
        {
            switch (palier)
            {
                case UI2Creation.Palier.Argent: return "Boop";
                case UI2Creation.Palier.Or: return "Bap";
                // Any palier other than Argent and Or, including an unknown one, uses the Beep
                // picture word.
                default: return "Beep";
            }
        }

        /// <summary>Le dessin du palier tenu — créature ou objet.</summary>
        public static string Image(UI2Creation.Palier palier, bool creature)
        {
            return PrefixeDesImages + Mot(palier) + (creature ? "Creature" : "Objet");
        }

        /// <summary>Tous les dessins : ceux des créatures, puis ceux des objets.</summary>
        public static string[] Images()
        {
            List<string> noms = new List<string>();
            // Creatures first, then objects. RangDeLImage depends on this order.
            foreach (bool creature in new[] { true, false })
            {
                for (int rang = 0; rang < UI2Creation.Paliers.Length; rang++)
                {
                    noms.Add(Image(UI2Creation.Paliers[rang], creature));
                }
            }
            return noms.ToArray();
        }

        /// <summary>Le rang dans <see cref="Images"/>.</summary>
        public static int RangDeLImage(UI2Creation.Palier palier, bool creature)
        {
            // The rank adds the palier's enum value straight onto the creature/object offset,
            // while Images() walks UI2Creation.Paliers in array order. The two agree only when
            // Paliers lists every palier in its enum order, starting at zero. If they drift apart,
            // a rank points at the wrong picture.
            return (creature ? 0 : UI2Creation.Paliers.Length) + (int)palier;
        }

        /// <summary>L'indice du palier dans les tables : 0 Beep, 1 Boop, 2 Bap.</summary>
        private static int Rang(UI2Creation.Palier palier)
        {
            switch (palier)
            {
                case UI2Creation.Palier.Argent: return 1;
                case UI2Creation.Palier.Or: return 2;
            }
            return 0;
        }

        private static readonly string[] NomsDesCreatures =
        {
            "ui2_at_ex_nom_beep_creature", "ui2_at_ex_nom_boop_creature", "ui2_at_ex_nom_bap_creature"
        };

        private static readonly string[] NomsDesObjets =
        {
            "ui2_at_ex_nom_beep_objet", "ui2_at_ex_nom_boop_objet", "ui2_at_ex_nom_bap_objet"
        };

        /// <summary>Le nom de l'exemple du palier tenu.</summary>
        public static string TermeDuNom(UI2Creation.Palier palier, bool creature)
        {
            // Rang maps any palier other than Argent and Or to 0, so an unknown palier falls back
            // to the Beep entry instead of indexing past the three-entry tables. These tables must
            // keep the order Beep, Boop, Bap.
            return (creature ? NomsDesCreatures : NomsDesObjets)[Rang(palier)];
        }

        private static readonly string[] DemandesDesCreatures =
        {
            "ui2_at_ex_demande_beep_creature", "ui2_at_ex_demande_boop_creature", "ui2_at_ex_demande_bap_creature"
        };

        private static readonly string[] DemandesDesObjets =
        {
            "ui2_at_ex_demande_beep_objet", "ui2_at_ex_demande_boop_objet", "ui2_at_ex_demande_bap_objet"
        };

        public static string TermeDeLaDemande(UI2Creation.Palier palier, bool creature)
        {
            return (creature ? DemandesDesCreatures : DemandesDesObjets)[Rang(palier)];
        }

        /// <summary>L'accroche du palier ; Boop et Bap ont la leur pour l'objet.</summary>
        public static string TermeDeLAccroche(UI2Creation.Palier palier, bool creature)
        {
            switch (palier)
            {
                case UI2Creation.Palier.Argent:
                    return creature ? "ui2_at_accroche_boop" : "ui2_at_accroche_boop_objet";
                case UI2Creation.Palier.Or:
                    return creature ? "ui2_at_accroche_bap" : "ui2_at_accroche_bap_objet";
            }

            return "ui2_at_accroche_beep";
        }

        /// <summary>Le chapeau et l'objet tenus : seulement au palier Or.</summary>
        public static bool ChapeauEtObjetTenus(UI2Creation.Palier palier)
        {
            return palier == UI2Creation.Palier.Or;
        }

        /// <summary>Les plafonds de repli de chaque palier : parties, traits, palette.</summary>
        public static UI2CreationContrat.RegleDeGrade RegleLocale(UI2Creation.Palier palier)
        {
            // Any palier other than Argent and Or gets the default limits.
            UI2CreationContrat.RegleDeGrade regle = default;
            regle.tier = UI2Creation.Lettre(palier);
            switch (palier)
            {
                case UI2Creation.Palier.Argent:
                    regle.parties = 2;
                    regle.partiesAuPlus = true;
                    regle.traits = 5;
                    regle.traitsAuPlus = true;
                    regle.palette = "standard";
                    break;
                case UI2Creation.Palier.Or:
                    regle.parties = 3;
                    regle.partiesAuPlus = true;
                    regle.traits = 6;
                    regle.traitsAuPlus = false;
                    regle.palette = "free";
                    break;
                default:
                    regle.parties = 1;
                    regle.partiesAuPlus = false;
                    regle.traits = 3;
                    regle.traitsAuPlus = true;
                    regle.palette = "monochrome_or_duotone";
                    break;
            }

            return regle;
        }

        /// <summary>Les chiffres à montrer : la règle servie pour ce compte, fusionnée sur la
        /// table de repli, ou la table de repli seule quand les droits ne sont pas servis.</summary>
        public static UI2CreationContrat.RegleDeGrade RegleMontree(UI2Creation.Palier palier)
        {
            UI2CreationContrat.RegleDeGrade repli = RegleLocale(palier);
            // The fallback table is shown alone until the account's rights are served. This way
            // the grid always has numbers, even before the service answers.
            return !UI2Creation.DroitsServisPourLeCompte
                ? repli
                : Fusionner(repli, UI2Creation.Droits.RegleDuTier(UI2Creation.Lettre(palier)));
        }

        /// <summary>Le service l'emporte champ par champ : un zéro ou une palette vide
        /// retombe sur le repli.</summary>
        public static UI2CreationContrat.RegleDeGrade Fusionner(
            UI2CreationContrat.RegleDeGrade repli, UI2CreationContrat.RegleDeGrade servie)
        {
            // A zero or negative served count means "not served" here, and the local value stays.
            // The count and its "au plus" flag are copied together so the number and its "max"
            // wording always come from the same source.
            if (servie.parties > 0)
            {
                repli.parties = servie.parties;
                repli.partiesAuPlus = servie.partiesAuPlus;
            }
            if (servie.traits > 0)
            {
                repli.traits = servie.traits;
                repli.traitsAuPlus = servie.traitsAuPlus;
            }
            if (!string.IsNullOrEmpty(servie.palette))
            {
                repli.palette = servie.palette;
            }
            return repli;
        }

        /// <summary>Les lignes de la grille du palier tenu : parties et traits pour la créature,
        /// détails pour l'objet, puis les couleurs, puis le chapeau et l'objet pour la créature.</summary>
        public static string[] Grille(
            UI2Creation.Palier palier, bool creature, string langue, string couleurDuLibelle = null)
        {
            UI2CreationContrat.RegleDeGrade regle = RegleMontree(palier);

            List<string> lignes = new List<string>();
            // The row order here must match CaseDeLaLigne and GlyphesDeLaGrille: parties, traits,
            // colours, then worn items for a creature. An object gets details, then colours.
            if (creature)
            {
                lignes.Add(Ligne("ui2_at_grille_parties", Compte(regle.parties, regle.partiesAuPlus, langue), langue, couleurDuLibelle));
                lignes.Add(Ligne("ui2_at_grille_traits", Compte(regle.traits, regle.traitsAuPlus, langue), langue, couleurDuLibelle));
            }
            else
            {
                lignes.Add(Ligne("ui2_at_grille_details", Compte(regle.parties, regle.partiesAuPlus, langue), langue, couleurDuLibelle));
            }
            lignes.Add(Ligne("ui2_at_grille_couleurs", UI2Strings.Resolve(TermeDesCouleurs(regle.palette), langue, string.Empty), langue, couleurDuLibelle));
            if (creature)
            {
                lignes.Add(Ligne("ui2_at_grille_tenus", UI2Strings.Resolve(
                    ChapeauEtObjetTenus(palier) ? "ui2_at_tenus_oui" : "ui2_at_tenus_non", langue, string.Empty), langue, couleurDuLibelle));
            }
            return lignes.ToArray();
        }

        /// <summary>L'aide sur les sources, selon que la passe est joignable ou non.</summary>
        public static string TermeDesSources(bool passeJoignable)
        {
            return passeJoignable ? "ui2_at_aide_sources" : "ui2_at_aide_sources_jeu";
        }

        /// <summary>Le terme de la palette : deux couleurs, libres, ou standard.</summary>
        public static string TermeDesCouleurs(string palette)
        {
            switch (palette)
            {
                case "monochrome_or_duotone": return "ui2_at_couleurs_deux";
                case "free": return "ui2_at_couleurs_libres";
                default: return "ui2_at_couleurs_standard";
            }
        }

        /// <summary>La case de glyphe d'une ligne de la grille : l'objet n'a pas la ligne des
        /// parties, ses lignes sont décalées d'une case.</summary>
        public static int CaseDeLaLigne(int ligne, bool creature)
        {
            // The object grid has no "parties" row, so its first row (details) takes glyph box 1
            // in GlyphesDeLaGrille. This lines up with the order of the rows Grille builds.
            return creature ? ligne : ligne + 1;
        }

        private static string Ligne(string terme, string valeur, string langue, string couleurDuLibelle)
        {
            string libelle = UI2Strings.Resolve(terme, langue, string.Empty);
            // Without a label colour the line stays plain text. With one, it uses Unity rich-text
            // tags, so the colour must be a value the color tag accepts.
            return string.IsNullOrEmpty(couleurDuLibelle)
                ? libelle + " " + valeur
                : "<color=" + couleurDuLibelle + ">" + libelle + "</color>  <b>" + valeur + "</b>";
        }

        private static string Compte(int valeur, bool auPlus, string langue)
        {
            string seul = valeur.ToString();
            // The fallback pattern "{0} max" is used when the term has no translation in the given
            // language.
            return auPlus
                ? UI2Strings.Format("ui2_at_grille_au_plus", langue, "{0} max", seul)
                : seul;
        }

        /// <summary>Les glyphes des cases de la grille.</summary>
        public static readonly string[] GlyphesDeLaGrille =
        {
            "SquaresFour", "Sparkle", "Palette", "ChapeauHautDeForme",
        };
    }
}
