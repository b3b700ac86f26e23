using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Le collecteur joue le même rôle visuel que UI2FeedbackCollecteur : une coquille minimale attachée au Setup, que UI2Setup crée et retient. Tout le travail vit dans UI2Telemetrie (pur, testable) ; ici il n'y a que le temps, l'envoi et la boucle de frames.
    public sealed class UI2TelemetrieCollecteur : MonoBehaviour
    {
        public const string Tag = "UI2_TELEMETRIE";
        public const double SecondesEntreDeuxFlush = 30.0;
        public const int EvenementsAvantFlush = 20;
        public const double SecondesEntreDeuxBattements = 60.0;
        public const double SecondesDePauseAvantNouvelleSession = 300.0;
        // Un retryAfter trop grand ne doit pas figer l'envoi : on le plafonne, comme tout ce qu'un serveur peut dicter côté client.
        public const double SecondesMaximumDeRetryAfter = 900.0;
        public const double SecondesDePremierBackoff = 30.0;
        public const double SecondesMaximumDeBackoff = 600.0;
        public const float SecondesDEnvoiALaFermeture = 2f;
        // Durée de session avant que l'échantillon de performance du menu soit pris.
        public const double SecondesAvantEchantillonDeMenu = 120.0;
        public const double SecondesEntreDeuxSauvegardes = 5.0;
        public enum Porte
        {
            Ouverte,
            Attente,
            Fermee,
        }

        private static UI2TelemetrieCollecteur courant;
        // L'indicateur de focus complète la pause d'Unity, qui ne dit pas tout (application adossée, alt-tab sous certaines plateformes) : sans focus ni pause, rien ne s'écoule.
        private bool aFocus = true;
        private UI2TelemetrieFile file;
        private DateTime debutDeSession;
        private DateTime dernierFlush;
        private DateTime dernierBattement;
        private DateTime prochainEssai;
        private DateTime debutDePause;
        private int echecsConsecutifs;
        private bool attendUneSession;
        private bool enVol;
        private bool sessionOuverte;
        private bool echantillonDeMenuEmis;
        private UI2EvenementTelemetrie departEnAttente;
        private bool sessionDemandee;
        private bool sauvegardeEnRetard;
        private DateTime derniereSauvegarde;
        private bool fermetureEnCours;
        private double frameCumul;
        private int frameCompte;
        private bool mesureLeMatch;
        private bool ouverteAvantLaPause;

        public UI2TelemetrieFile File
        {
            get { return file; }
        }

        public bool AttendUneSession
        {
            get { return attendUneSession; }
        }

        public bool SessionOuverte
        {
            get { return sessionOuverte; }
        }

        public DateTime ProchainEssai
        {
            get { return prochainEssai; }
        }

        public int EchecsConsecutifs
        {
            get { return echecsConsecutifs; }
        }

        public static UI2TelemetrieCollecteur Courant
        {
            get { return courant; }
        }

        // Liaison explicite, comme le portail et le fil d'avis : l'hôte attache, c'est lui qui retient.
        public static UI2TelemetrieCollecteur Attach(GameObject hote)
        {
            if (hote == null)
            {
                return courant;
            }

            UI2TelemetrieCollecteur existant = hote.GetComponent<UI2TelemetrieCollecteur>();
            if (existant == null)
            {
                existant = hote.AddComponent<UI2TelemetrieCollecteur>();
            }

            courant = existant;
            return existant;
        }

        private void Awake()
        {
            courant = this;
            Preparer();
        }

        public void Preparer(UI2TelemetrieFile fileExplicite = null)
        {
            // Without an explicit file, a new file is built with a null argument. A call to
            // Preparer replaces any file set up earlier.
            file = fileExplicite ?? new UI2TelemetrieFile(null);
            DateTime maintenant = UI2Telemetrie.Horloge();
            debutDeSession = maintenant;
            dernierFlush = maintenant;
            dernierBattement = maintenant;
            prochainEssai = maintenant;
            echecsConsecutifs = 0;
            attendUneSession = false;
            enVol = false;
            sessionOuverte = false;
            echantillonDeMenuEmis = false;
            departEnAttente = null;
            // State flags such as sessionDemandee, fermetureEnCours and mesureLeMatch are not
            // reset here.
            etatCourant = "menu";
        }

        // Pose l'état courant (menu, match…) porté par les battements.
        public void PoserLEtat(string etat)
        {
            etatCourant = UI2Telemetrie.NormaliserEnum(etat, UI2Telemetrie.EtatsDeBattement);
        }

        public string EtatCourant
        {
            get { return etatCourant; }
        }

        public void OuvrirLaSession(UI2EvenementTelemetrie debut)
        {
            if (file == null)
            {
                Preparer();
            }

            sessionDemandee = true;
            // Only the first start supplied is kept while the gate is waiting. Later calls neither
            // replace it nor move debutDeSession.
            if (departEnAttente == null)
            {
                departEnAttente = debut;
                debutDeSession = UI2Telemetrie.Horloge();
            }

            TenterDOuvrirLaSession();
        }

        // Ouvre la session si les consentements le permettent, sinon diffère. Appelée à l'ouverture demandée et à chaque pas de la boucle.
        private void TenterDOuvrirLaSession()
        {
            if (sessionOuverte || !sessionDemandee)
            {
                return;
            }

            Porte porte = EtatDeLaPorte();
            if (porte == Porte.Attente)
            {
                return;
            }
            if (porte == Porte.Fermee)
            {
                // A closed gate also drops the session request's pending start, and a later call
                // to OuvrirLaSession is needed to open anything.
                PurgerTout();
                return;
            }

            UI2EvenementTelemetrie debut = departEnAttente;
            if (debut == null)
            {
                debutDeSession = UI2Telemetrie.Horloge();
                debut = UI2TelemetrieContexte.SessionStart(false);
            }

            departEnAttente = null;
            // The file is loaded before the session opens, so that events left from an earlier run
            // are kept in the queue.
            file.ChargerSiNecessaire();
            file.OuvrirLaSession(UI2Telemetrie.SessionId, debutDeSession);
            sessionOuverte = true;
            // The heartbeat is counted from the opening and not from Preparer, so waiting time for
            // the gate is not counted.
            dernierBattement = UI2Telemetrie.Horloge();
            Enregistrer(debut);
        }

        public void CloreLaSession(string raison)
        {
            if (file == null || !sessionOuverte)
            {
                return;
            }

            DateTime fin = UI2Telemetrie.Horloge();
            // The duration runs from debutDeSession, which a resume after a long pause moves
            // forward.
            double duree = (fin - debutDeSession).TotalSeconds;
            Enregistrer(UI2Telemetrie.SessionEnd(raison, duree));
            file.CloreLaSession(UI2Telemetrie.SessionId);
            sessionOuverte = false;
            // Écriture immédiate : à l'arrêt d'Unity, l'écriture paresseuse peut n'être jamais servie.
            Persister(true);
        }

        // Point d'entrée du côté jeu. Volontairement statique : les postes d'accroche n'ont pas à garder une référence ni à savoir si le collecteur existe déjà. Sans collecteur attaché, l'appel retombe sans bruit.
        public static void Enregistrer(UI2EvenementTelemetrie evenement)
        {
            if (evenement == null)
            {
                return;
            }
            UI2TelemetrieCollecteur instance = courant;
            if (instance == null)
            {
                return;
            }
            try
            {
                instance.Poser(evenement);
            }
            catch (Exception exception)
            {
                // Une télémétrie ne fait jamais tomber l'accroche qui l'appelle.
                Debug.LogWarning("[BBBUI2] " + Tag + " accroche=avalee type=" + (evenement.type ?? "?") + " cause=" + exception.GetType().Name);
            }
        }

        private void Poser(UI2EvenementTelemetrie evenement)
        {
            if (evenement == null)
            {
                return;
            }
            if (file == null)
            {
                Preparer();
            }
            // La porte se vérifie aussi à l'écriture : un événement posé après un retrait du consentement n'atteint jamais le disque.
            Porte porte = EtatDeLaPorte();
            if (porte == Porte.Fermee)
            {
                // When the gate is closed, an event that arrives is never queued. Anything already
                // stored is purged with it.
                if (file.Compte > 0 || sessionOuverte)
                {
                    PurgerTout();
                }
                else
                {
                    departEnAttente = null;
                }
                return;
            }
            // Les compteurs déjà établis se posent sur le départ de session.
            UI2TelemetrieContexte.PorterLesReplisAuDepart(evenement);
            file.Ajouter(evenement);
            // Only match_ended and match_network force a write. Every other event goes through the
            // write delay and the match deferral.
            Persister(string.Equals(evenement.type, "match_ended", StringComparison.Ordinal) || string.Equals(evenement.type, "match_network", StringComparison.Ordinal));
            // Once EvenementsAvantFlush (20) events are queued, each new event attempts a send.
            // During shutdown this is skipped because Fermer sends its single batch itself.
            if (!fermetureEnCours && file.Compte >= EvenementsAvantFlush)
            {
                Flush();
            }
        }

        private string etatCourant = "menu";
        private readonly List<double> framesMs = new List<double>(4096);
        // Sans impératif, la sauvegarde est différée pendant un match ou avant l'échéance entre deux sauvegardes.
        private void Persister(bool imperatif)
        {
            if (file == null)
            {
                return;
            }
            // While the state is "match", a non-mandatory save is only marked as late. Update
            // retries it on each frame and it goes through once the state leaves "match".
            bool enSession = string.Equals(etatCourant, "match", StringComparison.Ordinal);
            if (!imperatif)
            {
                DateTime maintenantPersist = UI2Telemetrie.Horloge();
                // derniereSauvegarde starts at DateTime default, so the first non-mandatory save
                // outside a match is written straight away.
                if (enSession || (maintenantPersist - derniereSauvegarde).TotalSeconds < SecondesEntreDeuxSauvegardes)
                {
                    sauvegardeEnRetard = true;
                    return;
                }
            }
            sauvegardeEnRetard = false;
            derniereSauvegarde = UI2Telemetrie.Horloge();
            // Hors lecture, OnApplicationQuit ne laisse pas le temps d'une écriture asynchrone : elle y serait coupée au milieu.
            if (fermetureEnCours || !Application.isPlaying)
            {
                file.Sauver();
                return;
            }
            file.SauverEnFond();
        }

        // La donnée stockée s'efface avec le consentement.
        private void PurgerTout()
        {
            departEnAttente = null;
            sessionOuverte = false;
            sauvegardeEnRetard = false;
            if (file != null)
            {
                file.Purger();
            }
        }

        public bool SauvegardeEnRetard
        {
            get { return sauvegardeEnRetard; }
        }

        public int FramesMesurees
        {
            get { return framesMs.Count; }
        }

        public static Porte EtatDeLaPorte()
        {
            if (!UI2TelemetrieConsentement.Partage)
            {
                return Porte.Fermee;
            }

            switch (UI2Capabilities.GetState("telemetry"))
            {
                case UI2Capabilities.State.Available:
                    return Porte.Ouverte;
                case UI2Capabilities.State.Unavailable:
                    return Porte.Fermee;
                default:
                    return Porte.Attente;
            }
        }

        private void Update()
        {
            if (file == null)
            {
                return;
            }

            DateTime maintenant = UI2Telemetrie.Horloge();
            // La frame mesurée est celle qui a duré, donc celle du pas qui finit maintenant.
            MesurerLaFrame();
            Porte porte = EtatDeLaPorte();
            if (porte == Porte.Fermee)
            {
                // Sans consentement, rien n'est compté ni gardé, et ce qui attendait sur le disque disparaît.
                if (file.Compte > 0 || sessionOuverte)
                {
                    PurgerTout();
                }
                else
                {
                    departEnAttente = null;
                }
                return;
            }

            // This is retried on every frame, so a session requested while the gate was waiting
            // opens as soon as the capability becomes available.
            TenterDOuvrirLaSession();
            if (porte == Porte.Attente)
            {
                return;
            }

            // Le temps ne s'écoule qu'avec le focus.
            if (sessionOuverte && aFocus)
            {
                if ((maintenant - dernierBattement).TotalSeconds >= SecondesEntreDeuxBattements)
                {
                    // The recorded delta is the real elapsed time, not the 60 s target: a frame
                    // arriving at 61.4 s sends 61.
                    double vraiDelta = (maintenant - dernierBattement).TotalSeconds;
                    dernierBattement = maintenant;
                    Poser(UI2Telemetrie.Heartbeat(etatCourant, UI2Telemetrie.DernierEcran, Math.Round(vraiDelta)));
                }
            }

            EchantillonnerLeMenu(maintenant);

            if (sauvegardeEnRetard)
            {
                Persister(false);
            }

            if ((maintenant - dernierFlush).TotalSeconds >= SecondesEntreDeuxFlush)
            {
                Flush();
            }
        }

        private void OnApplicationFocus(bool focus)
        {
            aFocus = focus;
            if (focus)
            {
                // Un Alt-Tab bref ne compte pas dans le battement ; on repart du retour de focus.
                dernierBattement = UI2Telemetrie.Horloge();
            }
        }

        private void OnApplicationPause(bool pause)
        {
            if (file == null)
            {
                return;
            }
            DateTime maintenant = UI2Telemetrie.Horloge();
            if (pause)
            {
                debutDePause = maintenant;
                ouverteAvantLaPause = sessionOuverte;
                aFocus = false;
                if (EstMobile())
                {
                    // Mobile : pas d'autre occasion, le système peut tuer le processus.
                    CloreLaSession("pause");
                }
                // Bureau : fermer et rouvrir une session à chaque alt-tab polluerait le jeu de données.
                return;
            }
            aFocus = true;
            dernierBattement = maintenant;
            // The comparison uses the clock from the start of the pause, so a 5-minute pause (300
            // s) already opens a new session. On mobile the old session was already closed by
            // CloreLaSession("pause"), so only its reopening takes place here.
            if (ouverteAvantLaPause && (maintenant - debutDePause).TotalSeconds >= SecondesDePauseAvantNouvelleSession)
            {
                // Sur le bureau la session est restée ouverte pendant la pause : on la clôt en ordre plutôt que de laisser un session_start sans session_end.
                if (!EstMobile() && sessionOuverte)
                {
                    // The desktop session duration stops at the start of the pause, so the idle
                    // time is not counted in session_end.
                    double dureeAvant = (debutDePause - debutDeSession).TotalSeconds;
                    Enregistrer(UI2Telemetrie.SessionEnd("pause", Math.Max(0.0, dureeAvant)));
                    file.CloreLaSession(UI2Telemetrie.SessionId);
                    sessionOuverte = false;
                    file.Sauver();
                }
                UI2Telemetrie.NouvelleSession();
                debutDeSession = maintenant;
                file.OuvrirLaSession(UI2Telemetrie.SessionId, maintenant);
                sessionOuverte = true;
                // A new session re-arms the menu sample, which can then fire again 120 s after
                // this resume.
                echantillonDeMenuEmis = false;
                Poser(UI2TelemetrieContexte.SessionStart(false));
            }
            else if (!sessionOuverte && ouverteAvantLaPause)
            {
                // Pause courte : la session reprend en continuité, sous le même session_id.
                file.OuvrirLaSession(UI2Telemetrie.SessionId, debutDeSession);
                sessionOuverte = true;
            }
        }

        // Dernière occasion d'envoyer : un seul lot, par un envoi synchrone borné.
        private void OnApplicationQuit()
        {
            Fermer();
        }

        // Pour un arrêt qui ne passe pas toujours par le moteur ; vrai si la fermeture a eu lieu.
        public static bool FermerPourLaSortie()
        {
            UI2TelemetrieCollecteur instance = courant;
            return instance != null && instance.Fermer();
        }

        private bool Fermer()
        {
            // Shutdown runs only with the gate open, and at most once: fermetureEnCours is never
            // cleared.
            if (fermetureEnCours || file == null || EtatDeLaPorte() != Porte.Ouverte)
            {
                return false;
            }
            fermetureEnCours = true;
            CloreLaSession("quit");
            UI2BackendClient client = UI2BackendClient.Courant;
            // The session is closed and saved before this check, so events not sent stay on disk
            // for a later run.
            if (client == null || !client.ASessionJoueur || file.Compte == 0)
            {
                // Pas de session joueur à l'arrêt : les événements attendent une prochaine session.
                return true;
            }

            // Un seul lot, pas la boucle de Flush : l'arrêt d'Unity n'attend pas de lot suivant.
            string cle;
            List<UI2EvenementTelemetrie> lot = file.LotSuivant(out cle);
            if (lot.Count == 0)
            {
                return true;
            }
            string corps = UI2Telemetrie.SerialiserLeLot(cle, UI2Telemetrie.Horloge(), lot);
            // The synchronous send is bounded to SecondesDEnvoiALaFermeture (2 s). Only an
            // accepted batch is removed. Any other verdict leaves the file as it is, with no
            // backoff.
            UI2VerdictDeLotTelemetrie verdict = client.EnvoyerUnLotDeTelemetrieSynchrone(corps, SecondesDEnvoiALaFermeture);
            Debug.Log("[BBBUI2] " + Tag + " fermeture=lot-envoye evenements=" + lot.Count + " statut=" + verdict.statut);
            if (verdict.Accepte)
            {
                file.Retirer(Identifiants(lot));
                file.Sauver();
            }
            return true;
        }

        // Retourne vrai si une requête a été lancée. Un seul envoi en vol à la fois.
        public bool Flush()
        {
            // This returns false without sending when a send is already in flight, when the gate
            // is not open, when the file is empty, during the backoff wait, without a player
            // session, or when the batch is empty.
            if (file == null || enVol)
            {
                return false;
            }

            DateTime maintenant = UI2Telemetrie.Horloge();
            Porte porte = EtatDeLaPorte();
            if (porte == Porte.Fermee)
            {
                if (file.Compte > 0 || sessionOuverte)
                {
                    PurgerTout();
                }
                else
                {
                    departEnAttente = null;
                }
                return false;
            }
            if (porte == Porte.Attente)
            {
                return false;
            }
            if (file.Compte == 0)
            {
                return false;
            }
            // This holds back both the periodic flush and the one triggered by the event
            // threshold, until the backoff or the 429 wait runs out.
            if (maintenant < prochainEssai)
            {
                return false;
            }

            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null || !client.ASessionJoueur)
            {
                attendUneSession = true;
                return false;
            }

            attendUneSession = false;
            // dernierFlush moves only here, once a player session exists. Attempts turned away
            // earlier by the gate, the backoff delay or a missing session are retried on every
            // frame of Update.
            dernierFlush = maintenant;
            string cle;
            List<UI2EvenementTelemetrie> lot = file.LotSuivant(out cle);
            if (lot.Count == 0)
            {
                return false;
            }
            string corps = UI2Telemetrie.SerialiserLeLot(cle, maintenant, lot);
            // enVol is set only once a non-empty batch is about to go, and only Encaisser clears
            // it. If the client never calls back, Flush keeps returning false.
            enVol = true;
            client.EnvoyerUnLotDeTelemetrie(corps, delegate (UI2VerdictDeLotTelemetrie verdict)
            {
                Encaisser(verdict, lot);
            });
            return true;
        }

        // Décrit les refus nommés dans le tableau "rejected" du compte rendu, par type d'événement du lot.
        private static readonly Regex RefusDuLot = new Regex("\\{[^{}]*\\}");
        private static readonly Regex ChampDuRefus = new Regex("\"(event_id|reason)\"\\s*:\\s*\"([^\"]*)\"");
        internal static string DecrireLesRefus(string corps, List<UI2EvenementTelemetrie> lot)
        {
            if (string.IsNullOrEmpty(corps))
            {
                return null;
            }
            int cle = corps.IndexOf("\"rejected\"", StringComparison.Ordinal);
            if (cle < 0)
            {
                return null;
            }
            int debut = corps.IndexOf('[', cle);
            int fin = debut < 0 ? -1 : corps.IndexOf(']', debut);
            if (debut < 0 || fin < 0)
            {
                return null;
            }
            string refuses = corps.Substring(debut, fin - debut + 1);
            // Un objet par refus, avec ses champs event_id et reason.
            StringBuilder nommes = new StringBuilder();
            int comptes = 0;
            foreach (Match objet in RefusDuLot.Matches(refuses))
            {
                string idRefus = null;
                string raison = null;
                foreach (Match champ in ChampDuRefus.Matches(objet.Value))
                {
                    if (champ.Groups[1].Value == "event_id")
                    {
                        idRefus = champ.Groups[2].Value;
                    }
                    else
                    {
                        raison = champ.Groups[2].Value;
                    }
                }
                if (raison == null)
                {
                    continue;
                }
                string type = "?";
                if (lot != null && idRefus != null)
                {
                    for (int i = 0; i < lot.Count; i++)
                    {
                        if (lot[i] != null && lot[i].eventId == idRefus)
                        {
                            type = lot[i].type;
                            break;
                        }
                    }
                }
                if (comptes > 0)
                {
                    nommes.Append(',');
                }
                nommes.Append(type).Append(':').Append(raison);
                comptes++;
            }
            // Example: two refusals give "refuses=2 detail=type1:raison1,type2:raison2". With no
            // refusal carrying a reason, it returns null.
            return comptes > 0 ? "refuses=" + comptes + " detail=" + nommes : null;
        }

        private static void JournaliserLesRefus(string corps, List<UI2EvenementTelemetrie> lot)
        {
            try
            {
                string detail = DecrireLesRefus(corps, lot);
                if (detail != null)
                {
                    Debug.Log("[BBBUI2] " + Tag + " " + detail);
                }
            }
            catch (Exception)
            {
                // Diagnostic seulement : une lecture ratée ne laisse aucune trace.
            }
        }

        // Retour du client pour un lot envoyé.
        private void Encaisser(UI2VerdictDeLotTelemetrie verdict, List<UI2EvenementTelemetrie> lot)
        {
            // enVol is cleared before anything else, so the next Flush can start whatever the
            // verdict turns out to be.
            enVol = false;
            DateTime maintenant = UI2Telemetrie.Horloge();
            if (verdict.Accepte)
            {
                echecsConsecutifs = 0;
                prochainEssai = maintenant;
                // Only the ids of the batch that was sent are removed. Events queued while the
                // request was in flight stay in the file.
                int retires = file.Retirer(Identifiants(lot));
                Persister(false);
                Debug.Log("[BBBUI2] " + Tag + " lot=accepte statut=" + verdict.statut + " envoyes=" + lot.Count + " retires=" + retires + " reste=" + file.Compte);
                // Un lot accepté peut contenir des refus individuels : ils sont seulement journalisés.
                JournaliserLesRefus(verdict.corps, lot);
                return;
            }
            // On 401 the batch stays queued and prochainEssai is not moved. The next Flush retries
            // as soon as a player session exists again.
            if (verdict.statut == 401)
            {
                // Les événements attendent la prochaine session joueur.
                attendUneSession = true;
                Debug.Log("[BBBUI2] " + Tag + " lot=garde statut=401 consequence=attend-la-prochaine-connexion");
                return;
            }
            if (verdict.statut == 429)
            {
                // A positive retryAfter is capped at 900 s, so a server value of 3600 waits 900. A
                // zero or negative value falls back to the 30 s first step. A 429 leaves
                // echecsConsecutifs unchanged, so rate limiting never lengthens the exponential
                // backoff.
                double attente = verdict.retryAfter > 0 ? Math.Min(verdict.retryAfter, SecondesMaximumDeRetryAfter) : SecondesDePremierBackoff;
                prochainEssai = maintenant.AddSeconds(attente);
                Debug.Log("[BBBUI2] " + Tag + " lot=plafonne statut=429 retryAfter=" + verdict.retryAfter + " attente=" + attente + "s");
                return;
            }
            // A 400 drops the batch from the queue, unlike the other failures which keep it. Only
            // the first 120 characters of the body are logged.
            if (verdict.statut == 400)
            {
                int retires = file.Retirer(Identifiants(lot));
                Persister(false);
                // Le serveur a dit un non définitif : garder le lot ne servirait à rien.
                Debug.LogWarning("[BBBUI2] " + Tag + " lot=refuse-structurellement statut=400 jetes=" + retires + " corps=" + Extrait(verdict.corps));
                return;
            }
            echecsConsecutifs += 1;
            // Exponential backoff capped at SecondesMaximumDeBackoff: with a first step of 30 s,
            // failures 1, 2, 3, 4, 5 wait 30, 60, 120, 240, 480 s, and every later failure waits
            // 600 s. A single accepted batch resets the count to zero.
            double recul = Math.Min(SecondesDePremierBackoff * Math.Pow(2.0, echecsConsecutifs - 1), SecondesMaximumDeBackoff);
            prochainEssai = maintenant.AddSeconds(recul);
            Debug.Log("[BBBUI2] " + Tag + " lot=garde statut=" + verdict.statut + " transport=" + (verdict.erreurDeTransport ? 1 : 0) + " echecs=" + echecsConsecutifs + " recul=" + recul + "s");
        }

        private static List<string> Identifiants(List<UI2EvenementTelemetrie> lot)
        {
            List<string> id = new List<string>(lot.Count);
            for (int i = 0; i < lot.Count; i++)
            {
                id.Add(lot[i].eventId);
            }
            return id;
        }

        private static string Extrait(string corps)
        {
            string brut = corps ?? string.Empty;
            return brut.Length <= 120 ? brut : brut.Substring(0, 120);
        }

        // --- Mesure des frames ---

        // Mesurée sur le temps réel de la frame. Garde contre un temps nul et contre un saut de chargement de plus de dix secondes.
        private void MesurerLaFrame()
        {
            if (EtatDeLaPorte() != Porte.Ouverte)
            {
                if (framesMs.Count > 0)
                {
                    RemettreLaMesureAZero();
                }
                return;
            }
            if (!mesureLeMatch && echantillonDeMenuEmis)
            {
                // Entre deux matchs, une fois la fiche du menu émise, la mesure est arrêtée.
                return;
            }
            double delta = Time.unscaledDeltaTime * 1000.0;
            // A delta of zero, or above 10,000 ms (a load spike), counts neither in the average
            // nor in the percentile.
            if (delta <= 0.0 || delta > 10000.0)
            {
                return;
            }
            frameCumul += delta;
            frameCompte += 1;
            // Plafond du tampon ; le décompte continue au-delà.
            const int PlafondDuTampon = 216000;
            if (framesMs.Count < PlafondDuTampon)
            {
                framesMs.Add(delta);
            }
        }

        // La fiche du menu part après le délai de session ; elle est émise au plus une fois par session.
        private void EchantillonnerLeMenu(DateTime maintenant)
        {
            if (echantillonDeMenuEmis || mesureLeMatch || !sessionOuverte)
            {
                return;
            }
            if ((maintenant - debutDeSession).TotalSeconds < SecondesAvantEchantillonDeMenu)
            {
                return;
            }
            UI2EvenementTelemetrie echantillon = EchantillonCourant("menu", string.Empty);
            // With no frames counted, the sample is not marked as sent, and the next frame tries
            // again.
            if (echantillon == null)
            {
                return;
            }
            echantillonDeMenuEmis = true;
            // Poser runs before the reset, and the frame buffer is cleared even if the gate
            // rejects the event.
            Poser(echantillon);
            RemettreLaMesureAZero();
        }

        // Démarre la mesure d'un match sur un tampon vide.
        public void CommencerLaMesureDeMatch()
        {
            mesureLeMatch = true;
            RemettreLaMesureAZero();
        }

        // Rend la fiche du match mesuré, ou null si aucune mesure n'était en cours ou si aucune frame n'a été comptée.
        public UI2EvenementTelemetrie ClorreLaMesureDeMatch(string matchId)
        {
            if (!mesureLeMatch)
            {
                return null;
            }
            mesureLeMatch = false;
            UI2EvenementTelemetrie echantillon = EchantillonCourant("match", matchId);
            RemettreLaMesureAZero();
            return echantillon;
        }

        private UI2EvenementTelemetrie EchantillonCourant(string contexte, string matchId)
        {
            if (frameCompte == 0 || frameCumul <= 0.0)
            {
                return null;
            }
            double moyenne = frameCumul / frameCompte;
            double fps = moyenne > 0.0 ? 1000.0 / moyenne : 0.0;
            // The sort is done in place on the buffer, which is always cleared right after the
            // sample is taken.
            framesMs.Sort();
            double frameAuCentile = Centile(framesMs, 0.95);
            double fpsAuCentile = frameAuCentile > 0.0 ? 1000.0 / frameAuCentile : 0.0;
            double memoire = 0.0;
            try
            {
                // Allocated memory is shown in MiB (divided by 1,048,576). If reading it fails, 0
                // is reported.
                memoire = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / 1048576.0;
            }
            catch (Exception)
            {
                memoire = 0.0;
            }
            return UI2Telemetrie.PerfSample(Math.Round(fps, 1), Math.Round(fpsAuCentile, 1), Math.Round(frameAuCentile, 2), Math.Round(memoire, 1), UI2TelemetrieContexte.PalierDeQualite(), contexte, matchId);
        }

        private static double Centile(List<double> triees, double fraction)
        {
            if (triees.Count == 0)
            {
                return 0.0;
            }
            // Percentile index taken rounded down: for 100 frames, floor(0.95 × 99) = 94, so the
            // 95th value in ascending order, i.e. among the slowest.
            int index = (int)Math.Floor(fraction * (triees.Count - 1));
            if (index < 0)
            {
                index = 0;
            }
            if (index >= triees.Count)
            {
                index = triees.Count - 1;
            }
            return triees[index];
        }

        private void RemettreLaMesureAZero()
        {
            frameCumul = 0.0;
            frameCompte = 0;
            framesMs.Clear();
        }

        public static void ResetForTests()
        {
            courant = null;
        }

        public static void PoserLeCourantForTests(UI2TelemetrieCollecteur collecteur)
        {
            courant = collecteur;
        }

        public void EncaisserForTests(UI2VerdictDeLotTelemetrie verdict, List<UI2EvenementTelemetrie> lot)
        {
            Encaisser(verdict, lot);
        }

        public string CorpsDuProchainLotForTests()
        {
            string cle;
            List<UI2EvenementTelemetrie> lot = file.LotSuivant(out cle);
            return UI2Telemetrie.SerialiserLeLot(cle, UI2Telemetrie.Horloge(), lot);
        }

        public void ReculerLesJalonsForTests(double secondes)
        {
            dernierFlush = dernierFlush.AddSeconds(-secondes);
            dernierBattement = dernierBattement.AddSeconds(-secondes);
            debutDeSession = debutDeSession.AddSeconds(-secondes);
            prochainEssai = prochainEssai.AddSeconds(-secondes);
        }

        public void PoserLaPauseForTests(DateTime debut)
        {
            debutDePause = debut;
        }

        public void PomperLaBoucleForTests()
        {
            Update();
        }

        public void QuitterForTests()
        {
            OnApplicationQuit();
        }

        public void PoserLeFocusForTests(bool focus)
        {
            OnApplicationFocus(focus);
        }

        public void PauserForTests(bool pause)
        {
            OnApplicationPause(pause);
        }

        public IEnumerator RienForTests()
        {
            yield break;
        }

        public UI2TelemetrieCollecteur()
        {
        }

        /// <summary>
        /// A replaceable delegate: tests change it to simulate a mobile or desktop platform.
        /// </summary>
        public static Func<bool> EstMobile = () => Application.isMobilePlatform;
    }
}
