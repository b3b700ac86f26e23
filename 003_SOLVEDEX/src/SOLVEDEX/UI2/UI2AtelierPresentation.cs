using System;
using System.Globalization;
using System.Text;

using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Vocabulaire et décisions de l'Atelier, sans scène ni réseau.
    ///
    /// Chaque phase du contrat distant est un *mode* de présentation : le
    /// gabarit, les boutons et l'écran cible ne viennent jamais d'un catalogue
    /// de phases, mais d'un choix fait à l'affichage du dossier.
    ///
    /// Rien ici n'invente. `nomDuTier`, `revoque` et la cause de l'issue
    /// viennent du serveur ; ce qui reste est déduit de champs servis, avec
    /// une valeur de repli quand le serveur ne les a pas envoyés.
    /// </summary>
    public static class UI2AtelierPresentation
    {
        public const string Tag = "UI2_ATELIER";

        /// <summary>
        /// Reminder window in hours, shared by EcheanceProche and the time-of-day rule in Date.
        /// </summary>
        public const double HeuresDeRappel = 48.0;

        /// <summary>Longueur maximale d'un nom proposé à partir de l'idée du joueur.</summary>
        public const int LongueurDuNom = 24;

        // Glyphes Phosphor déjà livrés avec le menu Atelier.
        public const string GlypheAtelier = "Arche";
        public const string GlypheDossier = "FolderSimple";
        public const string GlypheDessins = "Files";
        public const string GlyphePret = "Sparkle";
        public const string GlypheEnvoi = "PaperPlaneTilt";
        public const string GlypheAccord = "CheckEpais";
        public const string GlypheAvis = "TroisD";
        public const string GlypheRefus = "X";
        public const string GlypheHistoire = "Clock";
        public const string GlypheRenommer = "PencilSimple";
        public const string GlypheJeton = "Ticket";
        public const string GlypheBrouillon = "NotePencil";
        public const string GlypheEnCours = "Hourglass";
        public const string GlypheTerminees = "CheckSquare";
        public const string GlypheCreature = "PawPrint";
        public const string GlypheObjet = "Cube";
        public const string GlypheAide = "BookOpen";
        public const string GlypheEchec = "Wrench";
        public const string GlypheIdeeRefusee = "FileX";
        public const string GlypheTourner = "ArrowsClockwise";
        public const string GlypheAgrandir = "MagnifyingGlass";
        public const string GlypheComparer = "ArrowsLeftRight";
        public const string GlypheVueSeule = "Eye";
        public const string GlypheEquiper = "CoatHanger";
        public const string GlypheEcheance = "CalendarBlank";
        public const string GlyphePause = "Pause";
        public const string GlypheRetour = "CaretLeft";
        public const string GlypheOuvrir = "CaretRight";
        public const string GlypheNouvelle = "PlusNu";
        public const string GlypheReprendre = "Play";
        public const string GlypheSupprimer = "Trash";
        public const string GlypheChapeaux = "ChapeauHautDeForme";
        public const string GlypheLunettes = "LunettesRondes";
        public const string GlypheChaussures = "Sneaker";
        public const string GlypheCadeau = "Gift";

        // Etats de rendu du dossier distant, tels que le joueur les lit :
        // un joueur ne voit jamais les mots nus d'un état.
        public const string EtatEnAttente        = "ui2_at_etat_en_attente";
        public const string EtatDessinsFile      = "ui2_at_etat_dessins_file";
        public const string EtatDessinsPreparation = "ui2_at_etat_dessins_preparation";
        public const string EtatChoix            = "ui2_at_etat_choix";
        public const string EtatSculptureFile    = "ui2_at_etat_sculpture_file";
        public const string EtatSculpture        = "ui2_at_etat_sculpture";
        public const string EtatVerification     = "ui2_at_etat_verification";
        public const string EtatAvis             = "ui2_at_etat_avis";
        public const string EtatFinalisation     = "ui2_at_etat_finalisation";
        public const string EtatExamen           = "ui2_at_etat_examen";
        public const string EtatPrete            = "ui2_at_etat_prete";
        public const string EtatLivree           = "ui2_at_etat_livree";
        public const string EtatAnnulee          = "ui2_at_etat_annulee";
        public const string EtatEchec            = "ui2_at_etat_echec";
        public const string EtatRefusee          = "ui2_at_etat_refusee";
        public const string EtatChoixExpire      = "ui2_at_etat_choix_expire";
        public const string EtatAvisExpire       = "ui2_at_etat_avis_expire";
        public const string EtatRetiree          = "ui2_at_etat_retiree";
        public const string EtatCadeau           = "ui2_at_etat_cadeau";
        public const string EtatInconnu          = "ui2_at_etat_inconnu";
        public const string EtatEnvoiEnCours     = "ui2_at_envoi_en_cours";

        // --- mode d'affichage --------------------------------------------

        /// <summary>
        /// Les façons dont un dossier est montré : son gabarit et ses boutons.
        /// </summary>
        public enum Presentation
        {
            Suivi,
            Dessins,
            Avis,
            Revelation,
            Issue,
            /// <summary>Statue offerte : elle ne revient dans aucun comptage.</summary>
            Cadeau,
        }

        /// <summary>
        /// L'écran d'où l'on est entré dans l'Atelier, vers lequel le retour ramène.
        /// </summary>
        public enum Origine
        {
            Accueil,
            Collection,
            Creatures,
            Courrier,
            Galerie,
            Boutique,
            Passe,
            Profil,
            Amis,
            Reglages,
            /// <summary>Un autre menu empilé : le panneau n'en connaît pas le nom.</summary>
            Autre,
        }

        /// <summary>
        /// La chance dépensée pour ce dossier, telle que le garde le serveur.
        /// </summary>
        public enum Jeton
        {
            /// <summary>Pas encore de dossier servi : nulle chance. Normal pendant l'envoi.</summary>
            Aucun,
            /// <summary>Chance gardée par la demande en cours.</summary>
            Reserve,
            /// <summary>Chance consommée.</summary>
            Utilise,
            /// <summary>Chance rendue au joueur.</summary>
            Rendu,
            /// <summary>Dossier refermé là où le serveur garde encore la chance.</summary>
            RestitutionEnAttente,
        }

        /// <summary>
        /// Cause d'un terme non livré. `refusee` et `avis_expire` viennent de
        /// champs distincts de l'état : les confondre dirait au joueur qu'il
        /// s'est lui-même trop pressé alors qu'il avait refusé l'aperçu.
        /// </summary>
        public enum Issue
        {
            Annulee,
            Refusee,
            ChoixExpire,
            AvisExpire,
            Echec,
            Retiree,
        }

        /// <summary>
        /// Suite proposée quand un envoi est refusé.
        /// </summary>
        public enum SuiteDuRefus
        {
            Modifier,
            Compte,
            Attendre,
            Verifier,
            MiseAJour,
        }

        // -----------------------------------------------------------------

        /// <summary>
        /// Le mode de présentation d'un dossier, d'après sa phase servie.
        ///
        /// Un dossier non servi, ou dont la phase est inconnue, tombe dans
        /// <see cref="Presentation.Suivi"/>.
        /// </summary>
        public static Presentation PresentationDe(UI2Creation.Dossier dossier)
        {
            // This is also the mode shown while sending, before any snapshot arrives.
            if (dossier == null || !dossier.instantane.servi) return Presentation.Suivi;

            UI2CreationContrat.Instantane i = dossier.instantane;
            // Gift origin is tested before revocation and moderation, so a gifted statue that was
            // revoked still shows as Cadeau. TermeDEtat tests in the same order, and
            // GlypheDeVignette follows this method.
            if (i.origine == UI2CreationContrat.Origine.CadeauDuStudio)
                return Presentation.Cadeau;

            // Revocation or moderation removal outranks any phase, including Prete and the waiting
            // phases.
            if (i.revoque || dossier.retireeParLaModeration) return Presentation.Issue;

            // Cancelled, expired and failed phases share the Issue layout; IssueDe tells them
            // apart.
            switch (i.phase)
            {
                case UI2CreationContrat.Phase.Prete:             return Presentation.Revelation;
                case UI2CreationContrat.Phase.Echec:
                case UI2CreationContrat.Phase.Annulee:
                case UI2CreationContrat.Phase.Expiree:           return Presentation.Issue;
                case UI2CreationContrat.Phase.AttenteDuChoix:    return Presentation.Dessins;
                case UI2CreationContrat.Phase.AttenteDeLAvis:    return Presentation.Avis;
                default:                                         return Presentation.Suivi;
            }
        }

        /// <summary>
        /// Quelle issue un dossier terminé montre. À appeler seulement quand la
        /// phase est terminale.
        /// </summary>
        public static Issue IssueDe(UI2Creation.Dossier dossier)
        {
            // Expects a non-null dossier, since instantane is read with no null check.
            // TermesDeLIssue passes its dossier straight through, so the same precondition holds
            // there.
            UI2CreationContrat.Instantane i = dossier.instantane;
            if (i.revoque || dossier.retireeParLaModeration) return Issue.Retiree;

            switch (i.phase)
            {
                case UI2CreationContrat.Phase.Annulee: return Issue.Annulee;
                case UI2CreationContrat.Phase.Expiree: return Issue.ChoixExpire;
                default:
                    // The default branch covers Echec and any phase not listed. A refusal, whether
                    // it comes from the failure reason or from the owner's decision, is tested
                    // before the unanswered-review reason, so a dossier carrying both reads as
                    // Refusee.
                    if (i.motifDEchec == UI2CreationContrat.MotifDEchec.RefuseeParLeJoueur ||
                        i.decision == UI2CreationContrat.DecisionDuProprietaire.Refusee)
                        return Issue.Refusee;
                    if (i.motifDEchec == UI2CreationContrat.MotifDEchec.AvisSansReponse)
                        return Issue.AvisExpire;
                    return Issue.Echec;
            }
        }

        /// <summary>
        /// L'état que montre un dossier, dérivé de sa phase et de sa décision
        /// serveur.
        /// </summary>
        public static string TermeDEtat(UI2Creation.Dossier dossier)
        {
            if (dossier == null) return EtatInconnu;

            if (!dossier.instantane.servi)
                // Une reprise en cours se dit comme un envoi : au joueur, les
                // deux sont la même attente.
                return (dossier.repriseEnCours || dossier.ActionEnVol)
                    ? EtatEnvoiEnCours
                    : EtatEnAttente;

            UI2CreationContrat.Instantane i = dossier.instantane;
            if (i.origine == UI2CreationContrat.Origine.CadeauDuStudio)
                return EtatCadeau;
            if (i.revoque || dossier.retireeParLaModeration)
                return EtatRetiree;

            switch (i.phase)
            {
                // Admise uses the same waiting key as an unsent, idle dossier.
                case UI2CreationContrat.Phase.Admise:                 return EtatEnAttente;
                case UI2CreationContrat.Phase.PlanchesEnFile:         return EtatDessinsFile;
                case UI2CreationContrat.Phase.PlanchesEnCours:        return EtatDessinsPreparation;
                case UI2CreationContrat.Phase.AttenteDuChoix:         return EtatChoix;
                case UI2CreationContrat.Phase.ModeleEnFile:           return EtatSculptureFile;
                case UI2CreationContrat.Phase.ModeleEnCours:          return EtatSculpture;
                case UI2CreationContrat.Phase.Verification:
                    // In Verification, an accepted owner decision reads as finalising. Any other
                    // decision, including none, reads as verifying.
                    return i.decision == UI2CreationContrat.DecisionDuProprietaire.Acceptee
                        ? EtatFinalisation
                        : EtatVerification;
                case UI2CreationContrat.Phase.AttenteDeLAvis:         return EtatAvis;
                case UI2CreationContrat.Phase.Examen:                 return EtatExamen;
                case UI2CreationContrat.Phase.Prete:
                    // A ready figure shows as ready until it is discovered, then as delivered.
                    return EstNonDecouverte(dossier)
                        ? EtatPrete : EtatLivree;
                case UI2CreationContrat.Phase.Annulee:                return EtatAnnulee;
                case UI2CreationContrat.Phase.Expiree:                return EtatChoixExpire;
                case UI2CreationContrat.Phase.Echec:
                    // Revocation was handled above and the phase is Echec, so IssueDe can only
                    // give Refusee, AvisExpire or Echec here.
                    switch (IssueDe(dossier))
                    {
                        case Issue.Refusee:    return EtatRefusee;
                        case Issue.AvisExpire: return EtatAvisExpire;
                        default:               return EtatEchec;
                    }
                default:                                              return EtatInconnu;
            }
        }

        /// <summary>
        /// La raison d'une attente, dite comme un état entre deux réponses.
        /// Vide quand le serveur n'a rien dans l'intervalle.
        /// </summary>
        public static string TermeDAttente(UI2CreationContrat.RaisonDAttente raison)
        {
            switch (raison)
            {
                case UI2CreationContrat.RaisonDAttente.Aucune:            return string.Empty;
                case UI2CreationContrat.RaisonDAttente.AtelierEteint:     return "ui2_at_fabrication_pause";
                case UI2CreationContrat.RaisonDAttente.QuotaFournisseur:  return "ui2_at_attente_ressource";
                case UI2CreationContrat.RaisonDAttente.AuthFournisseur:   return "ui2_at_attente_connexion";
                case UI2CreationContrat.RaisonDAttente.Capacite:          return "ui2_at_attente_capacite";
                case UI2CreationContrat.RaisonDAttente.IssueFournisseurInconnue:
                    return "ui2_at_attente_resultat";
                case UI2CreationContrat.RaisonDAttente.ModerationEnCours: return "ui2_at_attente_moderation";
                // An unknown reason gives the unknown-state key, not an empty string, so it stays
                // distinct from Aucune.
                default:                                                  return EtatInconnu;
            }
        }

        /// <summary>
        /// Le motif *servi* devient un terme joueur ; un motif inconnu a sa
        /// propre clé.
        /// </summary>
        public static string TermeDuMotif(UI2CreationContrat.MotifDEchec motif)
        {
            switch (motif)
            {
                case UI2CreationContrat.MotifDEchec.VisageInutilisable: return "ui2_at_motif_visage";
                case UI2CreationContrat.MotifDEchec.RefusDUnJuge:       return "ui2_at_motif_juge";
                case UI2CreationContrat.MotifDEchec.PanneTechnique:     return "ui2_at_motif_technique";
                case UI2CreationContrat.MotifDEchec.ManifesteInvalide:  return "ui2_at_motif_manifeste";
                case UI2CreationContrat.MotifDEchec.ContratInvalide:    return "ui2_at_motif_contrat";
                case UI2CreationContrat.MotifDEchec.FuiteConfidentielle: return "ui2_at_motif_confidentialite";
                case UI2CreationContrat.MotifDEchec.VerdictAbsent:      return "ui2_at_motif_verdict";
                case UI2CreationContrat.MotifDEchec.ConflitDePromotion: return "ui2_at_motif_conflit";
                case UI2CreationContrat.MotifDEchec.FichiersPerdus:     return "ui2_at_motif_fichiers";
                case UI2CreationContrat.MotifDEchec.PieceInvalide:      return "ui2_at_motif_piece";
                case UI2CreationContrat.MotifDEchec.EmplacementDePieceInvalide: return "ui2_at_motif_emplacement";
                case UI2CreationContrat.MotifDEchec.RenduRefuse:        return "ui2_at_motif_rendu";
                case UI2CreationContrat.MotifDEchec.PlanchesNonPubliables: return "ui2_at_motif_planches";
                case UI2CreationContrat.MotifDEchec.EcheanceDeFabrication: return "ui2_at_motif_echeance_fabrication";
                case UI2CreationContrat.MotifDEchec.EcheanceDExamen:    return "ui2_at_motif_echeance_examen";
                case UI2CreationContrat.MotifDEchec.ImageRefuseeParLa3D: return "ui2_at_motif_image";
                case UI2CreationContrat.MotifDEchec.RefuseeParLeJoueur: return "ui2_at_motif_refusee";
                case UI2CreationContrat.MotifDEchec.AvisSansReponse:    return "ui2_at_motif_avis_expire";
                default:                                                return "ui2_at_motif_inconnu";
            }
        }

        /// <summary>Le titre et la ligne de motif d'une issue, pour la carte d'un dossier clos. Le titre — « Refusée », « Choix expiré »… —
        /// porte la phase elle-même ; la ligne dit pourquoi il n'y a pas de
        /// résultat, jamais le code du serveur.</summary>
        public static void TermesDeLIssue(UI2Creation.Dossier dossier, out string titre, out string phrase)
        {
            // Needs a non-null dossier, because it is passed straight to IssueDe.
            switch (IssueDe(dossier))
            {
                case Issue.Annulee:
                    titre  = EtatAnnulee;
                    phrase = "ui2_at_demande_close";
                    break;

                case Issue.ChoixExpire:
                    titre  = EtatChoixExpire;
                    phrase = "ui2_at_plus_de_dessin";
                    break;

                case Issue.Refusee:
                    titre  = EtatRefusee;
                    phrase = "ui2_at_consequence_refus";
                    break;

                case Issue.AvisExpire:
                    titre  = EtatAvisExpire;
                    // The unanswered-review issue reuses the motif key as its sentence.
                    phrase = "ui2_at_motif_avis_expire";
                    break;

                case Issue.Retiree:
                    titre  = EtatRetiree;
                    phrase = "ui2_at_plus_disponible";
                    break;

                // Only a plain failure reads its line from the served reason; every other issue
                // uses a fixed sentence.
                default:
                    titre  = EtatEchec;
                    phrase = TermeDuMotif(dossier.instantane.motifDEchec);
                    break;
            }
        }

        /// <summary>
        /// <c>true</c> tant qu'un dossier prêt n'a pas encore été découvert
        /// par le joueur.
        /// </summary>
        public static bool EstNonDecouverte(UI2Creation.Dossier dossier)
        {
            if (dossier == null || !dossier.instantane.servi) return false;
            if (dossier.instantane.phase != UI2CreationContrat.Phase.Prete) return false;
            if (dossier.instantane.revoque || dossier.retireeParLaModeration) return false;
            UI2CreationContrat.BlocAtelier a = dossier.instantane.blocAtelier;
            // Undiscovered means the served atelier block reports a discovery mark below 4. An
            // unserved block counts as discovered.
            return a.servi && a.marques.decouverte < 4;
        }

        /// <summary>
        /// Le joueur est-il attendu ? Au choix d'un dessin, à l'accord d'un
        /// aperçu, ou devant un dossier prêt qu'il n'a pas encore découvert.
        /// </summary>
        public static bool EstATonTour(UI2Creation.Dossier dossier)
        {
            if (dossier == null || !dossier.instantane.servi) return false;

            UI2CreationContrat.Instantane i = dossier.instantane;
            if (i.revoque || dossier.retireeParLaModeration) return false;

            if (i.phase == UI2CreationContrat.Phase.AttenteDuChoix) return true;

            // Waiting for review is the player's turn only while the server offers the approve
            // action. Without that action the dossier counts as in progress.
            if (i.phase == UI2CreationContrat.Phase.AttenteDeLAvis
                && i.ActionOuverte("approve"))
                return true;

            return EstNonDecouverte(dossier);
        }

        /// <summary>Le dossier est clos côté joueur : rien de plus à lui faire.</summary>
        public static bool EstTerminee(UI2Creation.Dossier dossier)
        {
            if (dossier == null || !dossier.instantane.servi) return false;
            // Revocation and moderation close a dossier whatever its phase.
            return UI2CreationContrat.PhaseTerminale(dossier.instantane.phase)
                || dossier.instantane.revoque
                || dossier.retireeParLaModeration;
        }

        /// <summary>
        /// Le dossier travaille sans attendre de joueur. Distinct de
        /// <see cref="EstATonTour"/>.
        /// </summary>
        public static bool EstEnCours(UI2Creation.Dossier dossier)
        {
            if (dossier == null) return false;

            // Pendant l'envoi : déjà visible comme vivant, sans attendre le serveur.
            if (!dossier.instantane.servi) return dossier.repriseEnCours || dossier.ActionEnVol;

            // In progress is whatever is neither closed nor waiting on the player.
            return !EstTerminee(dossier) && !EstATonTour(dossier);
        }

        /// <summary>
        /// L'échéance à rappeler, si le dossier en a une : celle du choix d'un
        /// dessin, ou celle de l'avis sur l'aperçu (<paramref name="avis"/>).
        /// </summary>
        public static bool EcheanceDeDecision(UI2Creation.Dossier dossier, out DateTime echeanceUtc, out bool avis)
        {
            echeanceUtc = default(DateTime);
            avis        = false;
            if (dossier == null || !dossier.instantane.servi) return false;

            UI2CreationContrat.Instantane i = dossier.instantane;

            // The choice phase uses only the dossier-wide deadline, and only when the server sent
            // one.
            if (i.phase == UI2CreationContrat.Phase.AttenteDuChoix && i.echeanceServie)
            {
                echeanceUtc = i.echeance;
                return true;
            }

            if (i.phase == UI2CreationContrat.Phase.AttenteDeLAvis)
            {
                // avis becomes true on entering the review phase even when no deadline is found,
                // so it can be true while the method returns false.
                avis = true;
                // The approval's own deadline wins over the dossier-wide one.
                if (i.accord.servi && i.accord.echeanceServie)
                {
                    echeanceUtc = i.accord.echeance;
                    return true;
                }
                if (i.echeanceServie)
                {
                    echeanceUtc = i.echeance;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// L'échéance est-elle assez proche pour la rappeler ?
        /// </summary>
        public static bool EcheanceProche(DateTime echeanceUtc, DateTime maintenantUtc)
        {
            // A deadline already past gives a negative span and counts as near too. Both arguments
            // should share the same DateTimeKind, because nothing is converted here. Example: 47.5
            // h ahead gives true, 49 h ahead gives false, 3 h late gives true.
            return (echeanceUtc - maintenantUtc).TotalHours <= HeuresDeRappel;
        }

        // --- jeton ---------------------------------------------------------

        /// <summary>
        /// Le jeton que la création a gardé pour ce dossier. Le serveur, jamais
        /// le client, en décide : le panneau se contente de le dire.
        /// </summary>
        public static Jeton JetonDe(UI2Creation.Dossier dossier)
        {
            if (dossier == null || !dossier.instantane.servi) return Jeton.Aucun;

            // Revoked and moderated dossiers take the same early return as gifts below and show no
            // token.
            UI2CreationContrat.Instantane i = dossier.instantane;

            // La statue offerte ne consomme rien : rien à lui montrer.
            if (i.origine == UI2CreationContrat.Origine.CadeauDuStudio
                || i.revoque || dossier.retireeParLaModeration)
                return Jeton.Aucun;

            switch (i.reservation.etat)
            {
                case UI2CreationContrat.EtatDeReservation.Debitee:  return Jeton.Utilise;
                case UI2CreationContrat.EtatDeReservation.Liberee:  return Jeton.Rendu;

                // Encore réservée sur un dossier clos : la restitution est attendue.
                case UI2CreationContrat.EtatDeReservation.Reservee:
                    // Only Echec, Annulee and Expiree count as closed here. A reservation still
                    // held in any other phase, Prete included, reads as Reserve.
                    return (i.phase == UI2CreationContrat.Phase.Echec
                            || i.phase == UI2CreationContrat.Phase.Annulee
                            || i.phase == UI2CreationContrat.Phase.Expiree)
                        ? Jeton.RestitutionEnAttente : Jeton.Reserve;

                default:
                    // An unrecognised reservation state reads as a pending refund on a terminal
                    // phase and as nothing otherwise.
                    return UI2CreationContrat.PhaseTerminale(i.phase)
                        ? Jeton.RestitutionEnAttente : Jeton.Aucun;
            }
        }

        public static string TermeDuJeton(Jeton jeton)
        {
            switch (jeton)
            {
                case Jeton.Reserve: return "ui2_at_jeton_reserve";
                case Jeton.Utilise: return "ui2_at_jeton_utilise";
                case Jeton.Rendu:   return "ui2_at_jeton_rendu";

                case Jeton.RestitutionEnAttente: return "ui2_at_restitution_attente";

                // Aucun gives an empty string, so the caller can hide the token line.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Le tier est nommé par le serveur (« Bronze »…). Le libellé de repli
        /// vient du palier local.
        /// </summary>
        public static string NomDuPalier(UI2Creation.Dossier dossier)
        {
            string nom = dossier != null && dossier.instantane.servi
                ? dossier.instantane.nomDuTier
                : string.Empty;

            // An unserved dossier, or an empty served name, falls back to the local palier.
            if (string.IsNullOrEmpty(nom) && dossier != null)
                nom = NomDuPalierLocal(dossier.Palier);

            // The result is always upper-cased with the invariant culture, so a served "Bronze"
            // prints as "BRONZE". A null dossier gives an empty string.
            return (nom ?? string.Empty).ToUpperInvariant();
        }

        /// <summary>Le nom d'un palier tel que la boutique le dit, repli hors serveur compris.</summary>
        public static string NomDuPalierLocal(UI2Creation.Palier palier)
        {
            switch (palier)
            {
                // NomsDeTierServis needs at least three entries. Every palier other than Bronze
                // and Argent maps to the third one.
                case UI2Creation.Palier.Bronze: return UI2CreationContrat.NomsDeTierServis[0];
                case UI2Creation.Palier.Argent: return UI2CreationContrat.NomsDeTierServis[1];
                default:                        return UI2CreationContrat.NomsDeTierServis[2];
            }
        }

        // Mots de liaison : un nom qui s'achève dessus ferait orphelin.
        // Français et anglais.
        private static readonly string[] MotsDeLiaison =
        {
            "de", "du", "des", "d", "la", "le", "les", "l", "un", "une",
            "à", "a", "au", "aux", "avec", "et", "en", "pour", "sur", "dans", "par", "sans",
            "of", "the", "an", "with", "and", "in", "for", "on", "to", "by"
        };

        /// <summary>
        /// Fetched once and only read for month names in Date.
        /// </summary>
        private static readonly CultureInfo Francais = CultureInfo.GetCultureInfo("fr-FR");
        private static readonly CultureInfo Anglais  = CultureInfo.GetCultureInfo("en-GB");

        /// <summary>
        /// Un nom tiré de l'idée du joueur, qui tient dans
        /// <see cref="LongueurDuNom"/> caractères. Vide s'il n'y a pas d'idée.
        /// </summary>
        /// <remarks>
        /// S'arrête sur un *mot entier*, jamais au milieu de l'un, sauf quand
        /// le premier mot est à lui seul trop long.
        /// </remarks>
        public static string NomPropose(string idee)
        {
            // A null or blank idea gives an empty name, which makes TitreDuDossier move on to the
            // default label.
            string source = (idee ?? string.Empty).Trim();
            if (source.Length == 0) return string.Empty;

            // source is non-empty after Trim and the split characters are all whitespace, so mots
            // always has at least one entry and mots[0] below exists.
            string[] mots = source.Split(new char[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            int total   = 0;
            int longueur = 0;

            int i;
            for (i = 0; i < mots.Length; i++)
            {
                // La ponctuation qui colle au mot est coupée d'abord.
                string mot = mots[i].Trim('.', ',', ';', ':', '!', '?', '"', '«', '»', '(', ')');
                // A word made only of punctuation ends the scan instead of being skipped, so words
                // after it are dropped even when they would fit.
                if (mot.Length == 0) break;

                // Each word after the first costs one space plus its length. Example with a limit
                // of 24: "Un dragon de feu rouge vif" adds 2, 7, 3, 4 and 6 to reach 22. "vif"
                // would bring it to 26, so the scan stops there.
                int ajout = (total == 0 ? 0 : 1) + mot.Length;
                if (longueur + ajout > LongueurDuNom) break;

                // Kept words are packed into the front of mots in place. total never exceeds i, so
                // no unread word is overwritten.
                mots[total] = mot;
                longueur   += ajout;
                total++;
            }

            if (total == 0)
            {
                // Un mot unique trop long se coupe net : c'est le seul cas où
                // couper *dans* un mot est le moins mauvais des choix.
                string mot = mots[0].Trim('.', ',', ';', ':', '!', '?', '"');
                // Reached when the first word alone is too long, or holds only punctuation. A
                // 30-letter word keeps its first 24 letters. The liaison trim below is not applied
                // on this path.
                return Capitale(mot.Length > LongueurDuNom ? mot.Substring(0, LongueurDuNom) : mot);
            }

            // Jamais orphelin : « Boire de », « Lancer les », « Gueule d' »…
            while (total > 1 && EstUnMotDeLiaison(mots[total - 1])) total--;

            StringBuilder sortie = new StringBuilder(LongueurDuNom);
            for (int m = 0; m < total; m++)
            {
                if (m > 0) sortie.Append(' ');
                sortie.Append(mots[m]);
            }
            return Capitale(sortie.ToString());
        }

        private static bool EstUnMotDeLiaison(string mot)
        {
            // Case is ignored, and a trailing straight or curly apostrophe is dropped, so "D'" and
            // "l’" match "d" and "l".
            string m = (mot ?? string.Empty).ToLowerInvariant().TrimEnd('\'', '’');
            for (int k = 0; k < MotsDeLiaison.Length; k++)
                if (string.Equals(m, MotsDeLiaison[k], StringComparison.Ordinal)) return true;
            return false;
        }

        private static string Capitale(string texte)
        {
            if (string.IsNullOrEmpty(texte)) return string.Empty;
            // Only the first character is upper-cased. The rest keeps the player's casing.
            return char.ToUpperInvariant(texte[0]) + texte.Substring(1);
        }

        /// <summary>
        /// Le titre affiché, par ordre de priorité : le nom d'une statue
        /// offerte, le nom privé servi, le nom privé posé localement, le nom
        /// proposé à partir de l'idée, sinon le libellé par défaut.
        /// </summary>
        public static string TitreDuDossier(UI2Creation.Dossier dossier, string languageCode)
        {
            if (dossier != null)
            {
                // La statue offerte, uniquement si le serveur sert son résultat.
                if (dossier.instantane.servi
                    && dossier.instantane.origine == UI2CreationContrat.Origine.CadeauDuStudio
                    && dossier.instantane.resultat.servi)
                {
                    string nom = UI2Resultat.NomDansMesVues(
                        dossier.instantane.resultat.Identifiant);

                    // An empty name from the player's views falls through to the private names
                    // instead of showing a blank title.
                    if (!string.IsNullOrEmpty(nom))
                        return nom;
                }

                // The served private name wins over the one set locally.
                if (dossier.instantane.servi
                    && !string.IsNullOrEmpty(dossier.instantane.nomPrive))
                    return dossier.instantane.nomPrive;

                if (!string.IsNullOrEmpty(dossier.nomPrive)) return dossier.nomPrive;

                string propose = NomPropose(dossier.voeu);
                if (propose.Length > 0) return propose;
            }

            // Also reached for a null dossier.
            return UI2Strings.Resolve(
                "ui2_at_nom_par_defaut",
                languageCode,
                "My idea");
        }

        /// <summary>L'échéance telle qu'elle se lit, dans la langue du joueur.</summary>
        public static string Date(DateTime echeanceUtc, string languageCode, DateTime maintenantLocal)
        {
            // Local and Unspecified values are taken as already local; only Utc is converted.
            DateTime local = echeanceUtc.Kind == DateTimeKind.Utc ? echeanceUtc.ToLocalTime() : echeanceUtc;
            bool     fr    = UI2Strings.IsFrenchLanguageCode(languageCode);
            CultureInfo culture = fr ? Francais : Anglais;

            // Day number, then the month name from the chosen culture. The year is appended only
            // when it differs from the year of maintenantLocal.
            string date = local.Day.ToString(CultureInfo.InvariantCulture) + " "
                + culture.DateTimeFormat.GetMonthName(local.Month);

            if (local.Year != maintenantLocal.Year)
                date += " " + local.Year.ToString(CultureInfo.InvariantCulture);

            // maintenantLocal must be local time, because it is compared with the converted
            // deadline. The time of day is added from 24 h in the past up to 48 h ahead. For
            // example, 30 h ahead shows "at 14:05", while 60 h ahead shows only the day.
            double heures = (local - maintenantLocal).TotalHours;
            if (heures <= HeuresDeRappel && heures > -24.0)
            {
                string heure = local.ToString("HH:mm", CultureInfo.InvariantCulture);
                date += fr ? " à " + heure : " at " + heure;
            }
            return date;
        }

        // --- refus d'envoi --------------------------------------------------

        /// <summary>
        /// Le code d'un envoi refusé, dit comme une phrase du jeu, avec la
        /// suite à proposer. <paramref name="certain"/> est faux quand l'envoi
        /// a peut-être abouti malgré tout.
        /// </summary>
        public static string TermeDuRefusDEnvoi(string code, out SuiteDuRefus suite, out bool certain)
        {
            // Every code that does not set these keeps a certain refusal with Modifier as the next
            // step.
            certain = true;
            suite = SuiteDuRefus.Modifier;

            // A null code takes the same path as an unknown one.
            switch (code ?? string.Empty)
            {
                case "creation_prompt_refused":
                    return "ui2_at_refus_idee";

                case "creation_prompt_invalid":
                    return "ui2_at_refus_texte";

                case "account_required":
                case "creation_verified_account_required":
                    suite = SuiteDuRefus.Compte;
                    return "ui2_at_refus_compte";

                case "account_banned":
                case "account_suspended":
                case "account_deletion_pending":
                    suite = SuiteDuRefus.Compte;
                    return "ui2_at_refus_compte_bloque";

                case "creation_insufficient_balance":
                    return "ui2_at_solde_insuffisant";

                case "creation_active_reservation_limit_reached":
                    return "ui2_at_deux_reservations";

                case "creation_workshop_unavailable":
                    suite = SuiteDuRefus.Attendre;
                    return "ui2_at_attente_capacite";

                case "creation_premoderation_rate_limit":
                    suite = SuiteDuRefus.Attendre;
                    return "ui2_at_refus_rafale";

                case "creation_moderation_unavailable":
                case "creation_admission_failed":
                    suite = SuiteDuRefus.Attendre;
                    return "ui2_at_refus_envoi_indisponible";

                case "idempotency_conflict":
                    // Conflit de clé : l'envoi a peut-être pris. Ne pas dire
                    // « refusé », ni pousser à une dépense de plus.
                    suite = SuiteDuRefus.Verifier;
                    certain = false;
                    return "ui2_at_refus_a_verifier";

                case "creation_private_name_invalid":
                    return "ui2_at_refus_nom";

                case "creation_kind_unsupported":
                case "creation_slot_unsupported":
                case "creation_tier_unsupported":
                    return "ui2_at_refus_choix";

                case "creation_client_upgrade_required":
                    suite = SuiteDuRefus.MiseAJour;
                    return "ui2_at_refus_mise_a_jour";

                // --- le brouillon est-il recevable par la fabrication ? ---
                case "creation_draft_submission_pending":
                    suite = SuiteDuRefus.Verifier;
                    certain = false;
                    return EtatEnvoiEnCours;

                case "creation_draft_not_found":
                    return "ui2_at_brouillon_absent";

                case "creation_draft_expired":
                    return "ui2_at_brouillon_echu";

                case "creation_draft_revision_conflict":
                case "creation_draft_conflict_open":
                    return "ui2_at_deux_versions";

                case "creation_draft_rate_limited":
                    suite = SuiteDuRefus.Attendre;
                    return "ui2_at_envoi_differe";

                // Unknown codes never surface the server's word. They read as a technical refusal
                // with Attendre.
                default:
                    suite = SuiteDuRefus.Attendre;
                    return "ui2_at_refus_technique";
            }
        }

        /// <summary>
        /// Pourquoi la porte de l'Atelier tient fermée, d'après la raison
        /// servie. Une raison inconnue ne parle de droits fermés que si
        /// <paramref name="droitsFermes"/> le dit.
        /// </summary>
        public static string TermeDeLaPorte(string raison, bool droitsFermes)
        {
            switch (raison ?? string.Empty)
            {
                // A null or empty reason means the door is not closed and gives no message.
                case "":
                    return string.Empty;

                case "account_required":
                case "creation_verified_account_required":
                    return "ui2_at_refus_compte";

                case "account_banned":
                case "account_suspended":
                case "account_deletion_pending":
                    return "ui2_at_refus_compte_bloque";

                case "worker_offline":
                    return "ui2_at_envois_fermes_pause";

                case "capacity":
                    return "ui2_at_attente_capacite";

                case "provider_auth":
                case "provider_quota":
                    return "ui2_at_refus_envoi_indisponible";

                case "creation_client_upgrade_required":
                    return "ui2_at_refus_mise_a_jour";

                default:
                    // Ne pas dire que les droits sont fermés quand ils ne le sont pas.
                    if (!droitsFermes)
                        return "ui2_at_refus_envoi_indisponible";
                    return "ui2_at_atelier_ferme";
            }
        }

        /// <summary>
        /// La raison d'une attente servie, dite comme un motif d'écran quand
        /// l'atelier est indisponible.
        /// </summary>
        public static string TermeDeLAtelierIndisponible(string attenteServie)
        {
            switch (attenteServie ?? string.Empty)
            {
                case "worker_offline": return "ui2_at_fabrication_pause";
                case "provider_auth":  return "ui2_at_refus_envoi_indisponible";
                // Every other value, including empty, null and provider_quota, reads as a capacity
                // wait.
                default:                return "ui2_at_attente_capacite";
            }
        }

        /// <summary>
        /// Le rejet d'une commande sur dossier (aperçu, relance, proposition,
        /// accord, refus, annulation) dit comme une phrase du jeu. Mêmes
        /// principes que <see cref="TermeDuRefusDEnvoi"/> : un code inconnu
        /// tombe sur une phrase sûre, jamais sur le mot du serveur — ni sur
        /// rien qui laisserait croire que le geste a abouti.
        /// </summary>
        public static string TermeDuRefusDeCommande(string code)
        {
            switch (code ?? string.Empty)
            {
                // --- « le dossier a bougé sous ton pied » ---
                case "creation_revision_conflict":
                case "creation_source_phase_conflict":
                case "creation_transition_invalid":
                case "creation_terminal_conflict":
                    return "ui2_at_refus_dossier_change";

                // --- annuler hors d'une phase ouverte ---
                case "creation_cancellation_unavailable":
                    return "ui2_at_refus_annulation";

                // --- le choix ne peut pas (ou plus) aller à ce dessin ---
                case "creation_reroll_exhausted":
                case "creation_already_selected":
                case "creation_candidate_not_eligible":
                case "creation_candidate_immutable":
                    return "ui2_at_refus_choix";

                // --- l'échéance d'un aperçu est passée ou plus servie ---
                case "creation_approval_expired":
                case "creation_approval_unavailable":
                    return "ui2_at_refus_echeance";

                // --- la 3D a bougé entre l'aperçu et l'accord ---
                case "creation_approval_package_mismatch":
                    return "ui2_at_refus_3d_changee";

                // --- dossier introuvable ---
                case "creation_not_found":
                    return "ui2_at_refus_dossier_absent";

                case "creation_private_name_invalid":
                    return "ui2_at_refus_nom";

                case "creation_client_upgrade_required":
                    return "ui2_at_refus_mise_a_jour";

                default:
                    return "ui2_at_refus_technique";
            }
        }

        /// <summary>Le retour vise l'écran d'où l'on est entré, jamais une origine fixe.</summary>
        public static Origine OrigineDuMenuCourant()
        {
            UI2MenuBase sommet = UI2Menus.SommetQuiReste();
            string nom = sommet != null ? sommet.ScreenName : string.Empty;

            // Matching is on exact ScreenName strings, so a screen whose name changes falls
            // through to Autre.
            if (nom == "UI2CollectionScreen") return Origine.Collection;
            if (nom == "UI2PageDesCreatures") return Origine.Creatures;
            if (nom == "UI2MailboxScreen")    return Origine.Courrier;
            if (nom == "UI2GalleryScreen")    return Origine.Galerie;
            if (nom == "UI2BoutiqueScreen")   return Origine.Boutique;
            if (nom == "UI2PassScreen")       return Origine.Passe;
            if (nom == "UI2PageDuProfil")     return Origine.Profil;
            if (nom == "UI2SocialScreen")     return Origine.Amis;
            if (nom == "UI2SettingsScreen")   return Origine.Reglages;
            // No menu left on the stack, or UI2EcrinScreen, leads back to Accueil.
            if (nom.Length == 0 || nom == "UI2EcrinScreen") return Origine.Accueil;

            return Origine.Autre;
        }

        /// <summary>Le libellé du bouton de retour vers l'origine.</summary>
        public static string TermeDOrigine(Origine origine)
        {
            switch (origine)
            {
                case Origine.Collection: return "ui2_at_retour_collection";
                case Origine.Creatures:  return "ui2_at_retour_creatures";
                case Origine.Courrier:   return "ui2_at_retour_courrier";
                case Origine.Galerie:    return "ui2_at_retour_galerie";
                case Origine.Boutique:   return "ui2_at_retour_boutique";
                case Origine.Passe:      return "ui2_at_retour_passe";
                case Origine.Profil:     return "ui2_at_retour_profil";
                case Origine.Amis:       return "ui2_at_retour_amis";
                case Origine.Reglages:   return "ui2_at_retour_reglages";
                case Origine.Autre:      return "ui2_at_retour";
                // Accueil and any value outside the enum share the home label.
                default:                 return "ui2_at_retour_accueil";
            }
        }

        // --- genre et emplacement -------------------------------------------

        /// <summary>Le type de création, nommé comme le contrat le nomme.</summary>
        public static string TermeDuGenre(bool creature)
        {
            return creature ? "ui2_at_creature" : "ui2_at_objet";
        }

        public static string TermeDeLEmplacement(UI2CreationContrat.Emplacement emplacement)
        {
            switch (emplacement)
            {
                case UI2CreationContrat.Emplacement.Chapeaux:  return "ui2_at_chapeaux";
                case UI2CreationContrat.Emplacement.Lunettes:  return "ui2_at_lunettes";
                case UI2CreationContrat.Emplacement.Chaussures: return "ui2_at_chaussures";
                // Any slot not listed gives an empty key.
                default:                                        return string.Empty;
            }
        }

        // --- phrase de file -----------------------------------------------

        /// <summary>
        /// La phrase de position dans la file, pour un dossier en file.
        /// Vide pour tout autre état.
        /// </summary>
        /// <param name="position">Nombre de créations avant la tienne ; négatif si inconnu.</param>
        /// <param name="ancienne">Position servie par un appel précédent et
        /// que le serveur ne redit pas à cet appel-ci.</param>
        public static string PhraseDeFile(UI2Creation.Dossier dossier, int position, bool ancienne, string languageCode)
        {
            if (dossier == null || !dossier.instantane.servi) return string.Empty;

            // Only queued phases get a position sentence; every other phase gives an empty string.
            if (!UI2CreationContrat.PhaseEnFile(dossier.instantane.phase)) return string.Empty;

            // An unknown position still says the dossier is queued, without a number.
            if (position < 0)
                return UI2Strings.Resolve("ui2_at_file", languageCode, "Queued");

            string n = position.ToString(CultureInfo.InvariantCulture);

            // A stale position is tested before the singular case, so a stale 1 uses the stale
            // sentence. A fresh 0 takes the plural form.
            if (ancienne)
                return UI2Strings.Format("ui2_at_file_ancienne", languageCode, "Last known position: {0} ahead of you", n);

            if (position == 1)
                return UI2Strings.Resolve("ui2_at_file_avant_un", languageCode, "1 creation ahead of yours");

            return UI2Strings.Format("ui2_at_file_avant", languageCode, "{0} creations ahead of yours", n);
        }

        /// <summary>Le glyphe de la vignette, dérivé du seul mode de présentation : un dossier
        /// de plus n'est jamais un glyphe de plus dans ce fichier.</summary>
        public static string GlypheDeVignette(UI2Creation.Dossier dossier)
        {
            switch (PresentationDe(dossier))
            {
                // A ready figure that was already discovered falls back to the plain folder glyph.
                case Presentation.Revelation: return EstNonDecouverte(dossier) ? GlyphePret : GlypheDossier;
                case Presentation.Dessins:    return GlypheDessins;
                case Presentation.Avis:       return GlypheAvis;
                // Only a plain failure gets the wrench. Refused, expired, cancelled and withdrawn
                // dossiers share the folder glyph. Issue mode implies a non-null, served dossier,
                // so IssueDe can be called here.
                case Presentation.Issue:      return IssueDe(dossier) == Issue.Echec ? GlypheEchec : GlypheDossier;
                case Presentation.Cadeau:     return GlypheCadeau;
                // A dossier not yet served shows the sending glyph. A null one, and every served
                // phase that maps to Suivi, shows the hourglass.
                default:                      return dossier == null || dossier.instantane.servi ? GlypheEnCours : GlypheEnvoi;
            }
        }
    }
}
