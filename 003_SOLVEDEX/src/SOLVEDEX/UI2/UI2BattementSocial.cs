using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le battement du canal social, pose UNE FOIS sur le GameObject du menu
    /// en ligne : ainsi le chat de salon tourne ensemble dans tous les ecrans
    /// et ne s'arrete pas quand le joueur change d'onglet.
    ///
    /// Le chat attend d'abord sa cadence et envoie son curseur
    /// d'acquittement quand il est demande. Les messages prives suivent
    /// cette forme sur leur liste de conversations puis sur le fil ouvert.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BattementSocial : MonoBehaviour
    {
        public const string Tag = "UI2_BATTEMENT_SOCIAL";

        static UI2BattementSocial courant;

        bool pollEnVol;

        /// <summary>Un seul acquittement du chat a la fois.</summary>
        bool acquittementEnVol;

        /// <summary>Un seul bail de contexte en vol a la fois.</summary>
        bool bailEnVol;

        /// <summary>Une seule lecture du roster en vol a la fois.</summary>
        bool rosterEnVol;

        /// <summary>Pose au verdict reussi d'un bail : le roster est a
        /// relire.</summary>
        bool rosterARelire;

        bool presenceEnVol;
        bool acquittementDemande;
        double prochainPoll;
        double pollPasAvant;
        double dernierDepartDuPoll = double.NegativeInfinity;

        /// <summary>Une relance pendant un poll en vol ne peut pas partir
        /// elle-meme : le poll finit, et si le marqueur tient encore, le
        /// poll suivant part sans attendre sa cadence.</summary>
        bool relanceApresLeVol;

        /// <summary>Jamais plus d'un poll du fil par seconde.</summary>
        public const double PlancherDuPoll = 1.05;

        // --- Messages prives ---------------------------------------------

        /// <summary>Un seul acquittement a la fois : le curseur est a un seul
        /// endroit cote serveur.</summary>
        bool acquittementPriveEnVol;
        bool acquittementPriveDemande;
        double prochaineCohorte;

        Action<Action<int, bool>> lanceurDeLaListePrivee;
        Action<Action<int, bool>> lanceurDuFilPrive;
        Func<double> cadenceServieDuFil;
        Func<double> horlogeDesMessagesPrives;
        Action<string, Action<int, bool>> lanceurDuCourrier;
        Func<double> horlogeDuCourrier;

        Action<Action<bool, int>> lanceurDesCreations;
        Func<double> horlogeDesCreations;

        // --- Le social en direct ------------------------------------------

        Action<string, Action<int, bool>> lanceurDuSocial;
        Func<double> horlogeDuSocial;

        /// <summary>Pose le battement sur l'objet des ecrans des qu'il existe.</summary>
        public static UI2BattementSocial Attach(GameObject hote)
        {
            if (hote == null)
            {
                return null;
            }

            UI2BattementSocial existant = hote.GetComponent<UI2BattementSocial>();
            if (existant != null)
            {
                return existant;
            }

            return hote.AddComponent<UI2BattementSocial>();
        }

        public static UI2BattementSocial Courant
        {
            get { return courant; }
        }

        /// <summary>Appele par l'action manuelle : demande un passage
        /// d'acquittement des le battement suivant, s'il y a un curseur.</summary>
        public static void DemanderUnAcquittement()
        {
            if (courant != null)
            {
                courant.acquittementDemande = true;
            }
        }

        /// <summary>Le meme acquittement, pour la partie privee du chat.</summary>
        public static void DemanderUnAcquittementPrive()
        {
            if (courant != null)
            {
                courant.acquittementPriveDemande = true;
            }
        }

        /// <summary>Demande un poll du fil prive sans attendre sa cadence.</summary>
        public static void RaccourcirLAttenteDuFilPrive()
        {
            UI2MessagesPrives.DemanderUnPollDuFilPrive();
        }

        /// <summary>L'action manuelle d'un ecran : faire partir un poll au
        /// plus vite, sans jamais le precipiter par-dessus un precedent.
        ///
        /// L'attente retenue est la plus longue des deux : jamais avant la
        /// limite servie par le serveur, jamais avant le plancher depuis le
        /// dernier depart. En cas de vol en cours, le depart est retenu pour
        /// apres son verdict, avec la meme borne.</summary>
        public static void RelancerLeChat()
        {
            if (courant != null)
            {
                // The relaunch is remembered only when a poll is in flight; the in-flight callback
                // then pulls prochainPoll forward with the same bound, because a second poll can
                // never start over the first.
                courant.relanceApresLeVol = courant.pollEnVol;
                // Example: pollPasAvant 12.0, last departure 10.5, so the deadline is max(12.0,
                // 11.55) = 12.0. With pollPasAvant 0 and last departure 10.5 it is 11.55.
                courant.prochainPoll = EcheanceDUneRelance(
                    courant.pollPasAvant,
                    courant.dernierDepartDuPoll);
            }
        }

        /// <summary>L'echeance d'un poll relance a l'instant : la plus
        /// longue de la limite servie par le serveur et du plancher de poll
        /// compte depuis le dernier depart.</summary>
        public static double EcheanceDUneRelance(double pollPasAvant, double dernierDepart)
        {
            // pollPasAvant is clamped at zero, so a cleared server limit never lowers the
            // deadline. A departure at negative infinity, meaning no poll yet, makes the floor
            // vanish and leaves only the server limit.
            return Math.Max(
                Math.Max(0d, pollPasAvant),
                dernierDepart + PlancherDuPoll);
        }

        void Awake()
        {
            // The last instance to wake becomes current; the static request methods touch only
            // this instance and do nothing while there is none.
            courant = this;
        }

        void OnDestroy()
        {
            // The reference is cleared only if it still points here, so destroying an older
            // instance does not detach a newer one that already took its place.
            if (courant == this)
            {
                courant = null;
            }
        }

        /// <summary>L'action manuelle de l'escouade : demander la relecture
        /// de l'escouade et de ses invitations.</summary>
        public static void RaccourcirLAttenteEscouade()
        {
            UI2SocialEnDirect.Demander("escouade");
            UI2SocialEnDirect.Demander("escouade-invitations");
        }

        /// <summary>L'action manuelle « Relire » : l'escouade maintenant.</summary>
        public static void RelireLEscouadeMaintenant()
        {
            UI2SocialEnDirect.Demander("escouade");
        }

        /// <summary>Suit l'escouade en file toutes les 5 s, tant qu'elle est
        /// affichee avec une file collective ouverte et que le canal temps
        /// reel ne couvre pas deja le sujet.</summary>
        void BattreLaCohorteDEscouade(double maintenant)
        {
            if (!UI2Escouade.Affichee || !UI2FileEscouade.UneFileCollectiveOuverte)
            {
                return;
            }

            // Canal actif : UI2CanalTempsReel tient ces ouvertures.
            if (UI2CanalTempsReel.CouvreLeSujet("party"))
            {
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null || maintenant < prochaineCohorte)
            {
                return;
            }

            // The five second deadline is set before the call, so a follow call that fails or
            // throws is not retried on every frame.
            prochaineCohorte = maintenant + 5d;
            client.SuivreLEscouadeEnFile();
        }

        void Update()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            // Real time since startup is used, not scaled game time, so pauses and timeScale
            // changes never stretch or freeze the social cadences.
            double maintenant = Time.realtimeSinceStartupAsDouble;
            // Presence goes first, so a state change seen this frame is sent before the other
            // polls start their calls.
            BattreLaPresence(maintenant);
            BattreLaCohorteDEscouade(maintenant);
            BattreLeChat(maintenant);
            BattreLesMessagesPrives(maintenant);
            BattreLeCourrier(maintenant);
            BattreLesCreations(maintenant);
            BattreLeSocialEnDirect(maintenant);
            BattreLeBailDeContexte(maintenant);
            BattreLeRosterDeContexte(maintenant);
            // Hors du bail : les invitations finissent d'expirer meme quand
            // le contexte ferme.
            UI2Invitations.Perimer(maintenant);
            // The invitations expire before the toast is placed, so a toast is never posted for an
            // invitation that is already dead on this frame.
            UI2Escouade.PerimerLesInvitations(maintenant);
            PoserLeToastDInvitation(maintenant);

            UI2RechercheVisible.Actualiser(transform);

            // Les notifications de l'activite sociale et des creations.
            UI2NotificationsSociales.Battre(maintenant);
            UI2NotificationsDeCreation.Battre(maintenant);
        }

        /// <summary>Un seul toast d'invitation a la fois, la plus recente
        /// d'abord, les invitations d'escouade comprises.</summary>
        void PoserLeToastDInvitation(double maintenant)
        {
            // One toast at a time: a toast still showing is kept or removed first, and only a free
            // slot gets the squad invitations first, then the most recent friend invitation.
            UI2ToastInvitation.Preparer();
            UI2ToastInvitation courant = UI2ToastInvitation.Courant;
            if (courant != null)
            {
                // Le toast reste tant que son invitation est encore
                // pendante et vivante ; sinon il est retire.
                bool restePorte;
                if (courant.EstEscouade)
                {
                    // A squad toast stays only while its invitation is in the received list and
                    // still alive. A missing invitation counts as expired.
                    restePorte = false;
                    foreach (UI2Escouade.Invitation e in UI2Escouade.InvitationsRecues)
                    {
                        if (e.invitation_id == courant.InvitationMontree && e.Vivante)
                        {
                            restePorte = true;
                            break;
                        }
                    }
                    // L'escouade coupee, le toast s'efface.
                    restePorte = restePorte && UI2Capabilities.IsAvailable("party");
                }
                else
                {
                    restePorte = false;
                    foreach (UI2Invitations.Invitation invitation in UI2Invitations.Pendantes)
                    {
                        // A friend invitation counts as alive only while its local deadline is
                        // strictly after now, so one that expires on this very frame drops the
                        // toast.
                        if (invitation.invitationId == courant.InvitationMontree
                            && invitation.echeanceLocale > maintenant)
                        {
                            restePorte = true;
                            break;
                        }
                    }
                    restePorte = restePorte && UI2Invitations.Ouvertes;
                }

                if (restePorte)
                {
                    UI2ToastInvitation.SuivreLePorteur();
                    return;
                }

                // After removal, the code falls through, so a toast may be replaced by the next
                // invitation in the same frame rather than leaving one empty frame.
                UI2ToastInvitation.Retirer();
            }

            // Sans hote pour le toast, rien a poser.
            if (UI2ToastInvitation.HoteDeLInvitation() == null)
            {
                return;
            }

            // LES INVITATIONS D'ESCOUADE D'ABORD, puis celles d'amitie.
            if (PoserLeToastDEscouade())
            {
                return;
            }

            UI2Invitations.Invitation plusRecente;
            if (UI2Invitations.Ouvertes
                && UI2Invitations.TryLaPlusRecente(maintenant, out plusRecente))
            {
                UI2ToastInvitation.Montrer(plusRecente, null);
            }
        }

        /// <summary>La premiere invitation d'escouade vivante, posee en
        /// toast ; le son ne joue que pour un toast nouveau.</summary>
        bool PoserLeToastDEscouade()
        {
            if (!UI2Capabilities.IsAvailable("party")
                || UI2ToastInvitation.HoteDeLInvitation() == null)
            {
                return false;
            }

            foreach (UI2Escouade.Invitation invitation in UI2Escouade.InvitationsRecues)
            {
                if (invitation != null && invitation.Vivante
                    && UI2ToastInvitation.MontrerLEscouade(invitation, null))
                {
                    // The sound plays only when NoterToast reports the invitation as new, so the
                    // toast shown again on each frame stays silent.
                    if (UI2Escouade.NoterToast(invitation.invitation_id))
                    {
                        UI2Sons.Notification();
                    }

                    return true;
                }
            }

            return false;
        }

        void BattreLeChat(double maintenant)
        {
            if (!UI2ChatSalon.DoitInterroger)
            {
                // Hors lobby : le chat se tait. On reviendra interroger a
                // frais, sur le curseur connu, des qu'un salon sera montre.
                prochainPoll = 0d;
                acquittementDemande = false;
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                return;
            }

            // An acknowledgement takes the whole beat: no poll leaves on the same frame, and the
            // request stays pending while no cursor is known.
            if (acquittementDemande
                && !acquittementEnVol
                && !string.IsNullOrEmpty(UI2ChatSalon.Curseur))
            {
                acquittementDemande = false;
                acquittementEnVol = true;
                client.AcquitterLeChatDeSalon(delegate(UI2VerdictSocial verdict)
                {
                    acquittementEnVol = false;
                });
                return;
            }

            if (pollEnVol || maintenant < prochainPoll)
            {
                return;
            }

            pollEnVol = true;
            // The departure is stamped at launch time, so the one second floor is measured between
            // departures and not from the moment a reply comes back.
            dernierDepartDuPoll = maintenant;
            client.InterrogerLeChatDeSalon(delegate(UI2VerdictSocial verdict)
            {
                pollEnVol = false;
                // Le maintenant est celui de la reception : l'attente doit
                // courir depuis la, pas depuis le lancement du vol.
                double maintenantReception = Time.realtimeSinceStartupAsDouble;
                if (!verdict.Reussi)
                {
                    UI2ChatSalon.NoterUnEchecDePoll(verdict.Raison);
                }
                // Example: RetryAfter 3 at reception 100.0 gives a next poll at 103.0 and
                // pollPasAvant 103.0. Without a RetryAfter, the local cadence applies and
                // pollPasAvant resets to 0.
                double cadence = verdict.RetryAfter > 0
                    ? verdict.RetryAfter
                    : UI2ChatSalon.Cadence;
                pollPasAvant = verdict.RetryAfter > 0
                    ? maintenantReception + verdict.RetryAfter
                    : 0d;
                prochainPoll = maintenantReception + cadence;

                // La relecture demandee est toujours consommee, pour que le
                // drapeau ne s'accumule pas.
                bool relectureDemandee = UI2ChatSalon.ConsommerLaRelecture();

                if (relanceApresLeVol || relectureDemandee)
                {
                    relanceApresLeVol = false;
                    // Min only pulls the poll forward; EcheanceDUneRelance still respects the
                    // server limit and the floor, so a relaunch never polls faster than the server
                    // allows.
                    prochainPoll = Math.Min(
                        prochainPoll,
                        EcheanceDUneRelance(pollPasAvant, dernierDepartDuPoll));
                }
            });
        }

        void BattreLesMessagesPrives(double maintenant)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                return;
            }

            // The delegates are built once and cached, so the per-frame calls allocate no new
            // delegate for each beat.
            if (lanceurDeLaListePrivee == null)
            {
                lanceurDeLaListePrivee = LancerLaListePrivee;
                lanceurDuFilPrive = LancerLeFilPrive;
                cadenceServieDuFil = CadenceServieDuFil;
                horlogeDesMessagesPrives = HorlogeReelle;
            }

            if (!UI2MessagesPrives.DoitLireLaListe)
            {
                // When the list is not on screen, the live state is disarmed and a pending
                // acknowledgement is dropped, so none goes out later for a view that was closed.
                UI2MessagesPrivesEnDirect.Desarmer();
                // Pas d'acquittement en attente hors de la vue.
                acquittementPriveDemande = false;
                return;
            }

            // Liste d'abord, puis le fil ouvert.
            UI2MessagesPrivesEnDirect.BattreLaListe(
                maintenant,
                lanceurDeLaListePrivee,
                horlogeDesMessagesPrives);

            if (!UI2MessagesPrives.DoitInterrogerLeFil)
            {
                // With no thread to poll, the thread is forgotten but the list keeps beating,
                // because the list does not depend on an open conversation.
                UI2MessagesPrivesEnDirect.OublierLeFil();
                acquittementPriveDemande = false;
                return;
            }

            // Un acquittement ne part qu'avec un curseur connu.
            if (acquittementPriveDemande
                && !acquittementPriveEnVol
                && !string.IsNullOrEmpty(UI2MessagesPrives.Curseur))
            {
                acquittementPriveDemande = false;
                acquittementPriveEnVol = true;
                client.AcquitterLeFilPrive(delegate(UI2VerdictSocial verdict)
                {
                    acquittementPriveEnVol = false;
                });
                return;
            }

            UI2MessagesPrivesEnDirect.BattreLeFil(
                maintenant,
                UI2MessagesPrives.ConversationOuverte,
                cadenceServieDuFil,
                lanceurDuFilPrive,
                horlogeDesMessagesPrives);
        }

        static double CadenceServieDuFil()
        {
            return UI2MessagesPrives.Cadence;
        }

        static void LancerLaListePrivee(Action<int, bool> fini)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                // With no client, the callback is still called, with a failure and no delay, so
                // the caller's in-flight state is always released.
                fini(0, false);
                return;
            }

            client.LireLesConversations(delegate(UI2VerdictSocial verdict)
            {
                fini(verdict.RetryAfter, verdict.Reussi);
            });
        }

        static void LancerLeFilPrive(Action<int, bool> fini)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                fini(0, false);
                return;
            }

            client.InterrogerLeFilPrive(delegate(UI2VerdictSocial verdict)
            {
                fini(verdict.RetryAfter, verdict.Reussi);
            });
        }

        void BattreLeCourrier(double maintenant)
        {
            if (lanceurDuCourrier == null)
            {
                lanceurDuCourrier = LancerUnGesteDuCourrier;
                horlogeDuCourrier = HorlogeReelle;
            }

            UI2BackendClient client = UI2BackendClient.Courant;

            // The mail beats even without a session, receiving false, so its own logic can decide
            // what to stop or keep.
            UI2CourrierEnDirect.Battre(
                maintenant,
                client != null && client.SessionVivante,
                lanceurDuCourrier,
                horlogeDuCourrier);
        }

        void BattreLesCreations(double maintenant)
        {
            if (lanceurDesCreations == null)
            {
                lanceurDesCreations = LancerLaRepriseDesCreations;
                horlogeDesCreations = HorlogeReelle;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            bool sessionVivante = client != null && client.SessionVivante;

            if (UI2CreationEnDirect.DoitLireLesDroits(maintenant, sessionVivante))
            {
                UI2Creation.LireLesDroits();
            }

            UI2CreationEnDirect.BattreLAtelier(maintenant, sessionVivante);

            UI2CreationEnDirect.Battre(
                maintenant,
                sessionVivante,
                lanceurDesCreations,
                horlogeDesCreations);
        }

        static void LancerLaRepriseDesCreations(Action<bool, int> fini)
        {
            UI2Creation.Reprendre(fini);
        }

        static double HorlogeReelle()
        {
            return Time.realtimeSinceStartupAsDouble;
        }

        static void LancerUnGesteDuCourrier(string geste, Action<int, bool> fini)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                fini(0, false);
                return;
            }

            Action<UI2VerdictSocial> recu = delegate(UI2VerdictSocial verdict)
            {
                // The measurement fires only for a successful re-read with dev mode on, and the
                // snapshot counts are appended only when a snapshot exists.
                if (verdict.Reussi
                    && string.Equals(verdict.Statut, "relu", StringComparison.Ordinal)
                    && UI2Dev.IsEnabled)
                {
                    UI2BackendSnapshot s = UI2Stubs.BackendSnapshot;
                    UI2CanalTempsReel.Mesurer(
                        "publie=courrier geste=" + geste
                        + (s != null
                           ? " total=" + s.MailboxTotal.ToString()
                             + " non_lus=" + s.MailboxUnread.ToString()
                             + " non_reclames=" + s.MailboxUnclaimed.ToString()
                           : string.Empty));
                }

                fini(verdict.RetryAfter, verdict.Reussi);
            };

            // Every path calls fini exactly once, including an unknown gesture and a throwing
            // launch, so the mail loop is never left waiting.
            try
            {
                if (string.Equals(geste, "resume", StringComparison.Ordinal))
                {
                    client.BattreLeCourrier(recu);
                }
                else if (string.Equals(geste, "relecture", StringComparison.Ordinal))
                {
                    client.RelireLeCourrier(recu);
                }
                else if (string.Equals(geste, "lecture", StringComparison.Ordinal))
                {
                    client.MarquerLeCourrierLu(UI2CourrierEnDirect.LotDeLectureEnVol, recu);
                }
                else
                {
                    fini(0, false);
                }
            }
            catch (Exception exception)
            {
                UI2CourrierEnDirect.Journaliser(
                    "geste=" + geste + " lancement=echec type="
                    + exception.GetType().Name);
                fini(0, false);
            }
        }

        /// <summary>Le social en direct a chaque battement, seulement sur
        /// une session vivante : le filet planifie, puis le battement des
        /// familles.</summary>
        void BattreLeSocialEnDirect(double maintenant)
        {
            if (lanceurDuSocial == null)
            {
                lanceurDuSocial = LancerUneRelectureSociale;
                horlogeDuSocial = HorlogeReelle;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null || !client.SessionVivante)
            {
                return;
            }

            UI2SocialEnDirect.PlanifierLeFilet(
                maintenant,
                UI2SocialScreen.VueEstMontree("friends")
                || UI2Amis.Sortantes.Count > 0);
            UI2SocialEnDirect.Battre(maintenant, lanceurDuSocial, horlogeDuSocial);
        }

        static void LancerUneRelectureSociale(string famille, Action<int, bool> fini)
        {
            // The generation is captured before the chain starts; each link of the composite read
            // checks it, so replies from an older session end the chain as a failure.
            int generation = UI2Stubs.GenerationDeSession;
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                fini(0, false);
                return;
            }

            try
            {
                if (string.Equals(famille, "amis-demandes-envoyees", StringComparison.Ordinal))
                {
                    client.LireLesDemandesDAmitie(true, delegate(UI2VerdictSocial verdict)
                    {
                        fini(verdict.RetryAfter, verdict.Reussi);
                    });
                    return;
                }

                if (string.Equals(famille, "escouade", StringComparison.Ordinal))
                {
                    client.LireEscouade(delegate(UI2VerdictSocial verdict)
                    {
                        fini(verdict.RetryAfter, verdict.Reussi);
                        // Une lecture reussie reprend le suivi des files.
                        if (verdict.Reussi)
                        {
                            UI2CanalTempsReel.SuivreLEscouadeEnFile();
                        }
                    });
                    return;
                }

                if (string.Equals(famille, "amis-presence", StringComparison.Ordinal))
                {
                    // La liste seule, sans les files de demandes.
                    client.LireLesAmis(delegate(UI2VerdictSocial verdict)
                    {
                        fini(verdict.RetryAfter, verdict.Reussi);
                    });
                    return;
                }

                if (string.Equals(famille, "amis-demandes-recues", StringComparison.Ordinal))
                {
                    client.LireLesDemandesDAmitie(false, delegate(UI2VerdictSocial verdict)
                    {
                        fini(verdict.RetryAfter, verdict.Reussi);
                    });
                    return;
                }

                if (string.Equals(famille, "amis", StringComparison.Ordinal))
                {
                    // Famille composite : amis, puis les deux files, la
                    // charge totale etant la plus longue des trois.
                    client.LireLesAmis(delegate(UI2VerdictSocial amis)
                    {
                        if (generation != UI2Stubs.GenerationDeSession)
                        {
                            fini(0, false);
                            return;
                        }
                        client.LireLesDemandesDAmitie(false, delegate(UI2VerdictSocial recues)
                        {
                            if (generation != UI2Stubs.GenerationDeSession)
                            {
                                fini(0, false);
                                return;
                            }
                            client.LireLesDemandesDAmitie(true, delegate(UI2VerdictSocial envoyees)
                            {
                                // Example: delays 2, 0 and 5 give 5; the family succeeds only if
                                // all three reads succeed.
                                fini(
                                    Math.Max(
                                        amis.RetryAfter,
                                        Math.Max(recues.RetryAfter, envoyees.RetryAfter)),
                                    amis.Reussi && recues.Reussi && envoyees.Reussi);
                            });
                        });
                    });
                    return;
                }

                if (string.Equals(famille, "escouade-invitations", StringComparison.Ordinal))
                {
                    client.LireInvitationsEscouade(delegate(UI2VerdictSocial verdict)
                    {
                        fini(verdict.RetryAfter, verdict.Reussi);
                    });
                    return;
                }

                if (string.Equals(famille, "invitations", StringComparison.Ordinal))
                {
                    client.LireLesInvitations(delegate(UI2VerdictSocial verdict)
                    {
                        fini(verdict.RetryAfter, verdict.Reussi);
                    });
                    return;
                }

                fini(0, false);
            }
            catch (Exception exception)
            {
                // Un lancement casse ne doit pas faire planter le battement :
                // seul le type d'exception est journalise.
                Debug.LogWarning(
                    "[BBBUI2] UI2_SOCIAL_DIRECT"
                    + " famille=" + famille + " lancement=echec type="
                    + exception.GetType().Name);
                fini(0, false);
            }
        }

        /// <summary>Le bail de contexte : dans un salon, il pose ou renouvelle
        /// la presence sur son code (autre salon, personnage change ou
        /// renouvellement du) ; hors salon, il oublie les sieges et quitte la
        /// presence encore vivante. Une seule action a la fois.</summary>
        void BattreLeBailDeContexte(double maintenant)
        {
            if (bailEnVol)
            {
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                return;
            }

            string codeDeSalon;
            bool salonMontre =
                SOLVEDEX.Online.SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(
                    UI2Stubs.CodeDeLobbyRuntime,
                    out codeDeSalon)
                && NetworkMenuSessionRuntime.Phase
                    == NetworkMenuSessionRuntime.SessionPhase.Lobby;
            if (!salonMontre)
            {
                // Outside a lobby, the code is emptied so the checks below compare the posed
                // presence against no lobby.
                codeDeSalon = string.Empty;
            }

            bool peutPoser = UI2PresenceDeContexte.PeutPoser(codeDeSalon, maintenant);
            bool memeSalon = string.Equals(
                UI2PresenceDeContexte.CodeDuSalon,
                codeDeSalon,
                StringComparison.Ordinal);

            if (!salonMontre)
            {
                // Seats are forgotten on every beat outside a lobby, even while a quit is in
                // flight.
                UI2SiegesDuSalon.Oublier();
                if (UI2PresenceDeContexte.Vivante)
                {
                    bailEnVol = true;
                    client.QuitterLaPresenceDeContexte(delegate(UI2VerdictSocial verdict)
                    {
                        bailEnVol = false;
                    });
                }

                return;
            }

            if (!UI2Capabilities.IsAvailable("chat_lobby"))
            {
                return;
            }

            if (!peutPoser)
            {
                return;
            }

            // A new lease is needed with no live presence or with a different lobby. The character
            // and the renewal are checked only when the presence is already posed here.
            bool aPoser = !UI2PresenceDeContexte.Vivante || !memeSalon;

            bool changementDuPersonnage = !aPoser
                && LaPresentationAChange(
                    PersonnagePresente(),
                    UI2PresenceDeContexte.Personnage);

            if (!aPoser && !changementDuPersonnage
                && !UI2PresenceDeContexte.DoitRenouveler(maintenant))
            {
                return;
            }

            bailEnVol = true;
            PoserLeBail(client, codeDeSalon);
        }

        void PoserLeBail(UI2BackendClient client, string code)
        {
            client.PoserLaPresenceDeContexte(
                code,
                PersonnagePresente(),
                delegate(UI2VerdictSocial verdict)
            {
                bailEnVol = false;
                UI2PresenceDeContexte.NoterLeVerdict(
                    code,
                    verdict,
                    Time.realtimeSinceStartupAsDouble);

                // Un bail pose : le roster est a relire.
                rosterARelire = verdict.Reussi;
            });
        }

        /// <summary>Le roster se lit une fois la presence vivante, quand une
        /// raison de relire se presente, une lecture a la fois.</summary>
        void BattreLeRosterDeContexte(double maintenant)
        {
            if (!UI2PresenceDeContexte.Vivante)
            {
                // Without a live presence, the served roster and any re-read mark are dropped, so
                // a later lease starts from an empty roster.
                if (UI2RosterDeContexte.Servi)
                {
                    UI2RosterDeContexte.Oublier();
                }

                rosterARelire = false;
                return;
            }

            if (rosterEnVol || !UI2RosterDeContexte.PretARelire(maintenant)
                || !UI2Capabilities.IsAvailable("loadout_sharing"))
            {
                return;
            }

            string signature = UI2RosterDeContexte.SignatureDesSieges();
            UI2RosterDeContexte.RaisonDeRelecture raison = UI2RosterDeContexte.RaisonDeRelire(
                maintenant,
                signature,
                rosterARelire,
                UI2SiegesDuSalon.UnCompteDuFilEstInconnuDuRoster(),
                UI2SiegesDuSalon.DAutresSontAssis);
            if (raison == UI2RosterDeContexte.RaisonDeRelecture.Aucune)
            {
                return;
            }

            // The mark is consumed before checking the client; if the client is missing, the
            // re-read is lost until another reason comes up.
            rosterARelire = false;
            rosterEnVol = true;

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                rosterEnVol = false;
                return;
            }

            if (raison == UI2RosterDeContexte.RaisonDeRelecture.CompteInconnu)
            {
                UI2RosterDeContexte.NoterUneRelectureRapide();
            }

            if (UI2RosterDeContexte.EstHative(raison))
            {
                UI2RosterDeContexte.NoterUneLectureHative(maintenant);
            }

            client.LireLeRosterDeContexte(delegate(UI2VerdictSocial verdict)
            {
                rosterEnVol = false;
                if (!verdict.Reussi)
                {
                    UI2RosterDeContexte.NoterLEchec(Time.realtimeSinceStartupAsDouble);
                    return;
                }

                PrechargerLesPersonnagesDuSalon();
            });
        }

        /// <summary>Les personnages des autres joueurs du roster, acquis
        /// s'ils sont admis ; le moi est saute. Ferme tant que les paquets
        /// de personnage ne sont pas ouverts.</summary>
        void PrechargerLesPersonnagesDuSalon()
        {
            if (!UI2PaquetsDePersonnage.Ouvert)
            {
                return;
            }

            if (UI2BackendClient.Courant == null)
            {
                return;
            }

            IList<UI2RosterDeContexte.Membre> membres =
                UI2RosterDeContexte.Membres;
            for (int i = 0; i < membres.Count; i++)
            {
                // The player's own entry is skipped; the others are acquired only if the seats
                // admit their package.
                if (membres[i].moi)
                {
                    continue;
                }

                UI2Loadout.PersonnageGenere personnage = UI2LoadoutsDAutrui.Personnage(
                    membres[i].solvedexId,
                    membres[i].displayName);
                if (UI2SiegesDuSalon.AdmettreLePaquet(personnage.characterId))
                {
                    UI2PaquetsDePersonnage.Acquerir(personnage);
                }
            }
        }

        /// <summary>Faux quand les personnages se valent, absence comprise.
        /// Comparaison ordinale : deux personnages differents ne sont pas le
        /// meme, et ni la casse ni la culture ne regardent.</summary>
        public static bool LaPresentationAChange(string voulue, string posee)
        {
            // A value that is not a generated character counts as empty, so two invalid values, or
            // an invalid value and an absent one, count as unchanged.
            string nouveau = UI2PersonnagesRuntime.EstUnPersonnageGenere(voulue)
                             ? voulue.Trim()
                             : string.Empty;
            string ancien = UI2PersonnagesRuntime.EstUnPersonnageGenere(posee)
                            ? posee.Trim()
                            : string.Empty;
            return !string.Equals(nouveau, ancien, StringComparison.Ordinal);
        }

        /// <summary>Le personnage selectionne dans le snapshot, vide s'il a
        /// ete refuse ou sans snapshot.</summary>
        public static string PersonnagePresente()
        {
            if (UI2PresenceDeContexte.PersonnageRefuse)
            {
                return string.Empty;
            }

            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // Null becomes empty, so callers always get a non-null string.
            return snapshot == null ? string.Empty : snapshot.SelectedCreature ?? string.Empty;
        }

        /// <summary>La presence du joueur : son etat et son detail partent
        /// quand la presence juge qu'il faut battre, une seule a la fois.</summary>
        void BattreLaPresence(double maintenant)
        {
            if (presenceEnVol)
            {
                return;
            }

            string etat = EtatDuJoueur();
            string detail = DetailDuJoueur(etat);

            UI2Presence.BornerLeReculEnEscouade(
                maintenant,
                UI2Presence.MembreDUneEscouade);

            if (!UI2Presence.DoitBattreMaintenant(maintenant, etat, detail))
            {
                return;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                return;
            }

            presenceEnVol = true;
            client.BattreLaPresence(
                etat,
                detail,
                UI2Presence.JoignableVoulu,
                delegate(UI2VerdictSocial verdict)
            {
                // No retry here: the next beat sends again only if presence judges a difference.
                presenceEnVol = false;
                // Echec ou succes : la prochaine difference suffit.
            });
        }

        /// <summary>in_match des que la machine de session tient un match,
        /// celui a rejoindre compris ; lobby dans un salon ; menu sinon.</summary>
        public static string EtatDuJoueur()
        {
            NetworkMenuSessionRuntime.SessionPhase phase = NetworkMenuSessionRuntime.Phase;
            OnlineRejoinCoordinator coord = OnlineRejoinCoordinator.Instance;
            // A rejoin that holds a match, or an active rejoin coordinator with an active client,
            // counts as in a match even before the phase becomes Playing.
            bool dansLeMatch = phase == NetworkMenuSessionRuntime.SessionPhase.Playing
                               || phase == NetworkMenuSessionRuntime.SessionPhase.Reconnecting
                               || NetworkMenuSessionRuntime.RejoinHoldsMatch
                               || (coord != null && coord.Active
                                   && NetworkMenuSessionRuntime.ClientActive);
            if (dansLeMatch)
            {
                return "in_match";
            }

            // A runtime lobby code alone is enough for lobby, even when the phase is not Lobby.
            if (phase == NetworkMenuSessionRuntime.SessionPhase.Lobby
                || !string.IsNullOrEmpty(UI2Stubs.CodeDeLobbyRuntime))
            {
                return "lobby";
            }

            return "menu";
        }

        /// <summary>Aucun detail n'est diffuse pour l'instant.</summary>
        public static string DetailDuJoueur(string etat)
        {
            return string.Empty;
        }
    }
}
