/*
 * Runs the local warmup as a static state machine. Lancer checks the post through
 * EchauffementGarde, picks a roster, snapshots and replaces the match setup, then hands the match
 * to an EchauffementPilote tagged with the current jeton. The pilot reports back through
 * AnnoncerLaSortie, ObserverLaSortie and PiloteDetruit, and each of these drops a stale jeton.
 * Phases run Inactif, EnPartie, Sortie and back to Inactif once the cleanup postcondition holds. A
 * timeout or a lost pilot leads instead to NettoyageIncomplet, which OccupeLePoste releases later.
 * Outside effects go through EchauffementCoutures, and EchauffementMemoire persists the offered,
 * played and skipped flags as JSON.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.UI2;
using Rewired;
using UnityEngine;

namespace SOLVEDEX.Echauffement
{
    // Les coutures prennent la place du réel pour que les chemins d'abandon
    // puissent s'exercer sans scène.
    internal sealed class EchauffementCoutures
    {
        /// <summary>
        /// Postcondition and Horloge feed the phase decisions, and the other members carry side
        /// effects. Only SignalerLaGardeOuverte is invoked with a null check, so every other member
        /// must be set.
        /// </summary>
        public Func<bool> Postcondition;
        public Func<float> Horloge;
        public Action Demonter;
        public Action RendreLInstantane;
        public Action<EchauffementResultat, string, int> Mesurer;
        public Action Retenir;
        public Action RevenirAuMenu;
        public Action SignalerLaGardeOuverte;
    }

    public static class EchauffementLocal
    {
        /// <summary>
        /// Passed as the cause when the previous match result is forgotten at launch.
        /// </summary>
        public const string CauseDeLOubli = "echauffement";
        // La carte de l'echauffement, recherchee par chemin dans la liste des
        // niveaux.
        public const string CheminDeLaCarte =
            "Assets/SOLVEDEX_NewDA/TEST_BLENDER_JORDAN/Scenes/Rooftop/Courtyard.unity";
        /// <summary>
        /// Becomes matchScoreGoal through AppliquerLaConfiguration.
        /// </summary>
        public const int ScoreVise = 5;
        public const float PlafondSecondes = 300f;

        /// <summary>
        /// True only when play is running and there is at least one winner: (1, true) gives true,
        /// while (0, true) and (2, false) give false.
        /// </summary>
        public static bool FinirLaMancheUnique(int vainqueurs, bool enJeu)
        {
            return enJeu && vainqueurs > 0;
        }

        public static void OublierLaPartiePrecedente()
        {
            UI2Stubs.OublierLeResultatDeMatch(CauseDeLOubli);
        }

        static EchauffementPhase phase = EchauffementPhase.Inactif;
        /// <summary>
        /// Incremented on each launch once the snapshot is taken, and handed to the pilot;
        /// callbacks that carry an older value are dropped.
        /// </summary>
        static int jeton;
        /// <summary>
        /// Set at launch and cleared whenever the phase returns to Inactif. While it holds a
        /// captured snapshot, PostconditionReelle reports the state as not yet returned.
        /// </summary>
        static EchauffementInstantane instantaneEnAttente;
        static EchauffementOrigine origineCourante;
        static bool rejeuCourant;
        /// <summary>
        /// Horloge readings: the launch start gives the result duration, and the exit start times
        /// the cleanup wait.
        /// </summary>
        static float debutDuLancement;
        static float debutDeLaSortie;
        static event Action<EchauffementResultat> termine;
        /// <summary>
        /// Filled by AnnoncerLaSortie or PiloteDetruit and read by Conclure, so the announced
        /// result survives until cleanup ends.
        /// </summary>
        static EchauffementResultat resultatAnnonce;
        static string etapeEnCoursAnnoncee;
        static int rangEnCoursAnnonce;

        public static bool EnCours
        {
            // NettoyageIncomplet is not counted here, so Conclure still returns to the menu after
            // a timeout.
            get { return phase == EchauffementPhase.EnPartie || phase == EchauffementPhase.Sortie; }
        }

        internal static EchauffementPhase Phase
        {
            get { return phase; }
        }

        // Le poste reste pris pendant la partie et la sortie. En
        // NettoyageIncomplet, il se libère dès que la postcondition tient.
        internal static bool OccupeLePoste
        {
            get
            {
                // Reading this property can change state. In NettoyageIncomplet it retests the
                // postcondition, and once that holds it drops to Inactif, clears the snapshot and
                // signals the guard. EtatReelDuPoste reads it, so every PeutLancer or Lancer call
                // gives a stalled cleanup that chance.
                switch (phase)
                {
                    case EchauffementPhase.Inactif:
                        return false;
                    case EchauffementPhase.NettoyageIncomplet:
                        if (!coutures.Postcondition()) return true;
                        phase = EchauffementPhase.Inactif;
                        instantaneEnAttente = null;
                        Debug.Log("[Echauffement] NETTOYAGE_RATTRAPE");
                        coutures.SignalerLaGardeOuverte?.Invoke();
                        return false;
                    default:
                        return true;
                }
            }
        }

        // Carte déchargée, joueurs retirés, état rendu.
        internal static bool PostconditionReelle()
        {
            // All three conditions must hold; an absent or already restored snapshot counts as
            // state returned.
            return EchauffementNettoyage.Termine(
                CarteDechargee(), AucunJoueur(),
                instantaneEnAttente == null || !instantaneEnAttente.Capture);
        }

        internal static bool CarteDechargee()
        {
            // A loaded warmup scene means the map is not unloaded, whatever LevelManager says.
            // Otherwise a missing LevelManager or an empty currentScene counts as unloaded.
            if (CarteDeLEchauffementChargee()) return false;
            return !Singleton<LevelManager>.InstanceExists
                || string.IsNullOrEmpty(Singleton<LevelManager>.Instance.currentScene);
        }

        internal static bool AucunJoueur()
        {
            // A missing GameManager, a null player list and an empty list all count as no players.
            return !Singleton<GameManager>.InstanceExists
                || Singleton<GameManager>.Instance.players == null
                || Singleton<GameManager>.Instance.players.Count == 0;
        }

        internal static bool JoueursProteges
        {
            // True only during EnPartie, and only while the pilot reports guided steps.
            get { return phase == EchauffementPhase.EnPartie && pilote != null && pilote.EnEtapesGuidees; }
        }

        static EchauffementPilote pilote;
        static EchauffementMemoire.Etat memoire;

        internal static readonly Unity.Profiling.ProfilerMarker MarqueurDuRoster
            = new Unity.Profiling.ProfilerMarker("SOLVEDEX.Echauffement.Roster");

        /// <summary>
        /// The real seams are built once at type initialisation, and every effect below goes
        /// through this object.
        /// </summary>
        static EchauffementCoutures coutures = CouturesReelles();

        /// <summary>
        /// The custom accessors forward to the private event so that Conclure can walk its
        /// invocation list.
        /// </summary>
        public static event Action<EchauffementResultat> Termine
        {
            add { termine += value; }
            remove { termine -= value; }
        }

        static EchauffementMemoire.Etat Memoire
        {
            get
            {
                // Loaded once, on first use. Charger returns a fresh Etat on any failure, so this
                // is never null afterwards.
                if (memoire == null) memoire = EchauffementMemoire.Charger();
                return memoire;
            }
        }

        public static bool DejaPropose { get { return Memoire.dejaPropose; } }
        public static bool DejaJoue { get { return Memoire.dejaJoue; } }
        public static bool DejaPasse { get { return Memoire.dejaPasse; } }

        public static void SignalerProposition(EchauffementOrigine origine)
        {
            // The offered flag is saved before the telemetry event; Passer does the same with the
            // skipped flag.
            Memoire.dejaPropose = true;
            EchauffementMemoire.Sauver(Memoire);
            string id = EchauffementDeroule.Identifiant(origine);
            UI2TelemetrieAccroches.Echauffement(
                "warmup_offered", () => UI2Telemetrie.WarmupOffered(id));
        }

        public static void Passer(EchauffementOrigine origine)
        {
            Memoire.dejaPasse = true;
            EchauffementMemoire.Sauver(Memoire);
            string id = EchauffementDeroule.Identifiant(origine);
            UI2TelemetrieAccroches.Echauffement(
                "warmup_skipped", () => UI2Telemetrie.WarmupSkipped(id));
        }

        // Des faits du poste, jamais des choix du lanceur : chaque porte gardée
        // devient un état observable dans EchauffementEtatDuPoste.
        public static EchauffementRefus PeutLancer()
        {
            LevelAsset carte;
            return EchauffementGarde.Evaluer(EtatReelDuPoste(out carte));
        }

        public static EchauffementRefus Lancer(EchauffementOrigine origine)
        {
            LevelAsset carte;
            // This is the same evaluation as PeutLancer, but the map found by ContenuPret is kept
            // for the launch.
            EchauffementRefus refus = EchauffementGarde.Evaluer(EtatReelDuPoste(out carte));
            if (refus != EchauffementRefus.Aucun)
            {
                Debug.Log("[Echauffement] LANCEMENT_REFUSE refus=" + refus);
                return refus;
            }
            GameManager jeu = Singleton<GameManager>.Instance;
            UIManager ui = Singleton<UIManager>.Instance;
            SettingsManager reglages = Singleton<SettingsManager>.Instance;
            LevelManager niveaux = Singleton<LevelManager>.Instance;
            string raison;
            EchauffementRoster.Choix roster;
            using (MarqueurDuRoster.Auto())
            {
                // Roster resolution can still fail after the guard. A null choice is reported as
                // ContenuPasPret with its reason, and nothing has been changed at that point.
                roster = EchauffementRoster.Resoudre(
                    jeu, UI2Cosmetiques.CreatureDuJoueur, new System.Random(), out raison);
            }
            if (roster == null)
            {
                Debug.LogWarning("[Echauffement] LANCEMENT_REFUSE refus="
                    + EchauffementRefus.ContenuPasPret + " raison=" + raison);
                return EchauffementRefus.ContenuPasPret;
            }
            // Read before this run can set dejaJoue, so it reflects only earlier warmups that were
            // concluded with measurement.
            bool rejeu = Memoire.dejaJoue;
            Rewired.Player joueur = ReInput.players.GetPlayer(0);
            GameObject hote = null;
            try
            {
                // The snapshot is taken before any setting changes. If Capturer throws, phase and
                // jeton are untouched, and the rollback restores nothing because
                // instantaneEnAttente is still empty in Inactif.
                EchauffementInstantane instantane = EchauffementInstantane.Capturer(reglages, niveaux, joueur);
                // Demarrer hands this new value to the pilot, so it must change before the pilot
                // starts.
                jeton++;
                phase = EchauffementPhase.EnPartie;
                instantaneEnAttente = instantane;
                origineCourante = origine;
                rejeuCourant = rejeu;
                debutDuLancement = coutures.Horloge();

                instantane.AppliquerLaConfiguration(reglages, niveaux, carte, ScoreVise);
                EchauffementInstantane.ArmerLeClavier(joueur);
                NetRoster.Pending = Sieges(roster);
                // DontDestroyOnLoad keeps the pilot's host alive across the scene load that starts
                // the match.
                hote = new GameObject("EchauffementLocal");
                UnityEngine.Object.DontDestroyOnLoad(hote);
                pilote = hote.AddComponent<EchauffementPilote>();
                pilote.Demarrer(jeton);
                ui.StartCoroutine(ui.WaitForMatchStartThenClose(null, false));
            }
            catch (Exception e)
            {
                Debug.LogError("[Echauffement] LANCEMENT_ECHOUE action=restauration " + e);
                AnnulerLeLancement(hote);
                return EchauffementRefus.ContenuPasPret;
            }

            // L'écran Résultats garde le classement de la partie précédente
            // jusqu'à une nouvelle annonce : sans cet oubli, il afficherait un
            // match qu'on n'a pas joué.
            OublierLaPartiePrecedente();
            // Telemetry and the session signal run only after a launch has fully succeeded.
            string idOrigine = EchauffementDeroule.Identifiant(origine);
            UI2TelemetrieAccroches.Echauffement(
                "warmup_started", () => UI2Telemetrie.WarmupStarted(idOrigine, rejeu));
            UI2TelemetrieAccroches.EtatDEchauffement(true);
            ContentUpdateSession.SignalerEntreeEnPartie();
            Debug.Log("[Echauffement] LANCE origine=" + origine + " rejeu=" + (rejeu ? 1 : 0)
                + " carte=" + carte.path + " joueur=" + roster.IndexDuJoueur
                + " bots=" + roster.IndexDesBots[0] + "," + roster.IndexDesBots[1]);
            return EchauffementRefus.Aucun;
        }

        /// <summary>
        /// The snapshot is restored through the seam while instantaneEnAttente still points at it,
        /// and only then cleared, because RendreLInstantaneReel reads that field.
        /// </summary>
        internal static void AnnulerLeLancement(GameObject hote)
        {
            phase = EchauffementPhase.Inactif;
            if (pilote != null) pilote.AnnulerLeLancement();
            if (hote != null) UnityEngine.Object.Destroy(hote);
            pilote = null;
            coutures.RendreLInstantane();
            instantaneEnAttente = null;
        }

        public static void Abandonner()
        {
            // Does nothing outside EnPartie or without a pilot, so an abandon request during
            // Sortie is ignored.
            if (phase == EchauffementPhase.EnPartie && pilote != null) pilote.DemanderLAbandon();
        }

        // Faux si rien d'ouvrable : l'appelant retombe sur le comportement
        // d'avant.
        internal static bool PresenterLeMenuDePartie()
        {
            // Short-circuits to false when no warmup is running, no pilot exists, or the pilot has
            // nothing to open.
            return EnCours && pilote != null && pilote.OuvrirLeMenu();
        }

        internal static void SignalerFinDeManche(GameManager jeu)
        {
            if (phase == EchauffementPhase.EnPartie && pilote != null) pilote.FinDeManche(jeu);
        }

        internal static void AnnoncerLaSortie(
            int jetonDuPilote, EchauffementFin fin, bool gagne,
            int etapesReussies, string etapeEnCours, int rangEnCours,
            bool demontageDejaFait)
        {
            // Only the first announcement for the current launch counts; a second one finds the
            // phase already in Sortie and returns.
            if (jetonDuPilote != jeton || phase != EchauffementPhase.EnPartie) return;
            float maintenant = coutures.Horloge();
            // The duration is clock time since launch: a launch at 100.0 and an exit at 142.5 give
            // 42.5 seconds.
            resultatAnnonce = new EchauffementResultat(
                fin, gagne, etapesReussies, maintenant - debutDuLancement,
                origineCourante, rejeuCourant);
            etapeEnCoursAnnoncee = etapeEnCours;
            rangEnCoursAnnonce = rangEnCours;
            debutDeLaSortie = maintenant;
            phase = EchauffementPhase.Sortie;
            Debug.Log("[Echauffement] SORTIE fin=" + fin + " demontage="
                + (demontageDejaFait ? "deja-fait" : "quit-match"));
            // A throwing teardown is logged, and the snapshot is still restored in finally.
            // Concluding is left to ObserverLaSortie polling.
            try
            {
                if (!demontageDejaFait) coutures.Demonter();
            }
            catch (Exception e)
            {
                Debug.LogError("[Echauffement] DEMONTAGE_EN_ECHEC action=restauration " + e);
            }
            finally
            {
                coutures.RendreLInstantane();
            }
        }

        internal static bool ObserverLaSortie(int jetonDuPilote)
        {
            // Called repeatedly by the pilot. It returns true only while this launch is still in
            // Sortie, which means keep polling.
            if (jetonDuPilote != jeton || phase != EchauffementPhase.Sortie) return false;
            if (coutures.Postcondition())
            {
                phase = EchauffementPhase.Inactif;
                instantaneEnAttente = null;
                Conclure("confirme", true);
                coutures.SignalerLaGardeOuverte?.Invoke();
            }
            else if (coutures.Horloge() - debutDeLaSortie >= EchauffementNettoyage.DelaiMaxSecondes)
            {
                // With DelaiMaxSecondes at 60 and an exit at 200.0, the first poll at or after
                // 260.0 with the postcondition still false lands here. The snapshot stays
                // referenced so that OccupeLePoste can release the post later.
                phase = EchauffementPhase.NettoyageIncomplet;
                Debug.LogError("[Echauffement] NETTOYAGE_INCOMPLET cause=delai "
                    + "consequence=termine-leve-file-refusee-jusqu-a-P");
                Conclure("incomplet", true);
            }
            // After either transition this is false, which ends the polling.
            return jetonDuPilote == jeton && phase == EchauffementPhase.Sortie;
        }

        internal static void PiloteDetruit(
            int jetonDuPilote, int etapesReussies, string etapeEnCours, int rangEnCours)
        {
            // A pilot from an earlier launch is ignored, as is a destruction arriving after the
            // phase has left EnPartie and Sortie.
            if (jetonDuPilote != jeton) return;
            if (phase != EchauffementPhase.EnPartie && phase != EchauffementPhase.Sortie) return;
            // A pilot destroyed mid-match yields an unwon Abandonne with the elapsed time. One
            // destroyed during Sortie keeps the result that was already announced.
            if (phase == EchauffementPhase.EnPartie)
            {
                resultatAnnonce = new EchauffementResultat(
                    EchauffementFin.Abandonne, false, etapesReussies,
                    coutures.Horloge() - debutDuLancement, origineCourante, rejeuCourant);
                etapeEnCoursAnnoncee = etapeEnCours;
                rangEnCoursAnnonce = rangEnCours;
            }
            Debug.LogError("[Echauffement] NETTOYAGE_INCOMPLET cause=pilote-detruit phase="
                + phase + " consequence=termine-leve-file-refusee-jusqu-a-P");
            // This path always ends incomplete. The snapshot is restored, and Conclure runs
            // without measuring or remembering, so dejaJoue is left as it was and no completed or
            // abandoned event is sent.
            phase = EchauffementPhase.NettoyageIncomplet;
            coutures.RendreLInstantane();
            Conclure("pilote-detruit", false);
        }

        static void Conclure(string nettoyage, bool mesurerEtRetenir)
        {
            pilote = null;
            EchauffementResultat resultat = resultatAnnonce;
            if (mesurerEtRetenir)
            {
                coutures.Mesurer(resultat, etapeEnCoursAnnoncee, rangEnCoursAnnonce);
                coutures.Retenir();
            }
            Debug.Log("[Echauffement] TERMINE fin=" + resultat.Fin + " gagne=" + (resultat.Gagne ? 1 : 0)
                + " etapes=" + resultat.EtapesAtteintes + " duree=" + resultat.DureeSecondes.ToString("F1")
                + " nettoyage=" + nettoyage);
            // The delegate is copied before the loop, and each subscriber runs in its own try, so
            // one throwing subscriber neither stops the others nor escapes Conclure.
            Action<EchauffementResultat> abonnes = termine;
            if (abonnes != null)
            {
                foreach (Delegate abonne in abonnes.GetInvocationList())
                {
                    try { ((Action<EchauffementResultat>)abonne)(resultat); }
                    catch (Exception e)
                    {
                        Debug.LogError("[Echauffement] ABONNE_EN_ECHEC " + e);
                    }
                }
            }
            // Every caller moves the phase out of EnPartie and Sortie before Conclure, so this is
            // skipped only if a subscriber has started a new warmup in the meantime.
            if (!EnCours) coutures.RevenirAuMenu();
        }

        static EchauffementCoutures CouturesReelles()
        {
            return new EchauffementCoutures
            {
                Postcondition = PostconditionReelle,
                Horloge = () => Time.realtimeSinceStartup,
                Demonter = EchauffementPilote.Demonter,
                RendreLInstantane = RendreLInstantaneReel,
                Mesurer = MesurerReel,
                Retenir = RetenirReel,
                RevenirAuMenu = RevenirAuMenuReel,
                SignalerLaGardeOuverte = SOLVEDEX.UI2.UI2Matchmaking.SignalerUnChangementDOccupation,
            };
        }

        static void RendreLInstantaneReel()
        {
            // With nothing captured, or the snapshot already restored, there is nothing to do.
            // Missing managers are passed as null, and Restaurer skips them.
            if (instantaneEnAttente == null || !instantaneEnAttente.Capture) return;
            // Errors are logged rather than thrown, so rollback and exit carry on. If Restaurer
            // stops midway, Capture stays true and the postcondition keeps failing until the
            // timeout.
            try
            {
                instantaneEnAttente.Restaurer(
                    Singleton<SettingsManager>.InstanceExists ? Singleton<SettingsManager>.Instance : null,
                    Singleton<LevelManager>.InstanceExists ? Singleton<LevelManager>.Instance : null);
            }
            catch (Exception e) { Debug.LogError("[Echauffement] RESTAURATION_EN_ECHEC " + e); }
        }

        static void MesurerReel(EchauffementResultat resultat, string etapeEnCours, int rangEnCours)
        {
            // The fields are copied into locals so that the telemetry lambdas capture plain
            // values.
            double duree = resultat.DureeSecondes;
            bool gagne = resultat.Gagne;
            int etapes = resultat.EtapesAtteintes;
            // Any end other than Fini is reported as abandoned, with the step and rank in
            // progress.
            if (resultat.Fin == EchauffementFin.Fini)
            {
                UI2TelemetrieAccroches.Echauffement("warmup_completed",
                    () => UI2Telemetrie.WarmupCompleted(duree, gagne, etapes));
            }
            else
            {
                UI2TelemetrieAccroches.Echauffement("warmup_abandoned",
                    () => UI2Telemetrie.WarmupAbandoned(etapeEnCours, rangEnCours, duree));
            }
        }

        static void RetenirReel()
        {
            // Reached only through Conclure when measuring, so a destroyed pilot never marks the
            // warmup as played.
            Memoire.dejaJoue = true;
            EchauffementMemoire.Sauver(Memoire);
        }

        static void RevenirAuMenuReel()
        {
            UI2TelemetrieAccroches.EtatDEchauffement(false);
            ContentUpdateSession.SignalerRetourAuMenu();
        }

        // La scène est cherchée par chemin, puis par nom.
        internal static bool CarteDeLEchauffementChargee()
        {
            // The path lookup comes first. If that scene is not valid and loaded, the file name
            // without folder or extension is tried.
            UnityEngine.SceneManagement.Scene parChemin = UnityEngine.SceneManagement.SceneManager
                .GetSceneByPath(CheminDeLaCarte);
            if (parChemin.IsValid() && parChemin.isLoaded) return true;
            parChemin = UnityEngine.SceneManagement.SceneManager.GetSceneByName(
                System.IO.Path.GetFileNameWithoutExtension(CheminDeLaCarte));
            return parChemin.IsValid() && parChemin.isLoaded;
        }

        static List<NetRoster.Seat> Sieges(EchauffementRoster.Choix roster)
        {
            // Builds exactly three seats on team 0: the human as player and Rewired id 0, and the
            // two bots from roster.Bots as ids 1 and 2.
            var sieges = new List<NetRoster.Seat>(3);
            sieges.Add(new NetRoster.Seat
            {
                playerID = 0, team = 0, playerType = PlayerType.Human,
                rewiredID = 0, character = roster.Joueur,
            });
            for (int i = 0; i < 2; i++)
            {
                sieges.Add(new NetRoster.Seat
                {
                    playerID = i + 1, team = 0, playerType = PlayerType.Bot,
                    rewiredID = i + 1, character = roster.Bots[i],
                });
            }
            return sieges;
        }

        // L'état assemblé depuis les faits observés du poste.
        static EchauffementEtatDuPoste EtatReelDuPoste(out LevelAsset carte)
        {
            carte = null;
            // Reading OccupeLePoste here can itself release a stalled NettoyageIncomplet before
            // the guard sees the state.
            var etat = new EchauffementEtatDuPoste
            {
                EchauffementEnCours = OccupeLePoste,
                ModeLocal = NetMode.Current == NetMode.Mode.Local,
                PartieEnLigneJouable = NetMode.PlayableOnline,
                ClientActif = NetMode.IsClient || NetworkMenuSessionRuntime.ClientActive,
                FileOuverte = UI2Matchmaking.Courant != UI2Matchmaking.Etat.Inactif,
            };
            OnlineRejoinCoordinator rejoint = OnlineRejoinCoordinator.Instance;
            // A coordinator that is reconnecting, or in any stage other than Idle, counts as a
            // pending reconnection; no coordinator counts as none.
            etat.ReconnexionEnAttente = rejoint != null && (rejoint.Reconnecting || rejoint.Stage != OnlineRejoinStage.Idle);
            etat.ContenuPret = ContenuPret(out carte);
            return etat;
        }

        static bool ContenuPret(out LevelAsset carte)
        {
            carte = null;
            // Content is ready only once the update barrier has been passed and all four managers
            // exist.
            if (!ContentUpdateBarriere.Franchie
                || !Singleton<GameManager>.InstanceExists
                || !Singleton<UIManager>.InstanceExists
                || !Singleton<SettingsManager>.InstanceExists
                || !Singleton<LevelManager>.InstanceExists) return false;
            GameManager jeu = Singleton<GameManager>.Instance;
            // The game must be Frozen, with no players, and with a character array for which
            // HermesCastShells.OwnsArray holds.
            if (jeu.gameState != GameManager.GameState.Frozen
                || (jeu.players != null && jeu.players.Count > 0)
                || !Refonte.Hermes.HermesCastShells.OwnsArray(jeu.characters)) return false;
            List<LevelAsset> niveaux = Singleton<LevelManager>.Instance.levelAssets;
            if (niveaux == null) return false;
            // The first entry whose path equals CheminDeLaCarte is taken. carte can come back set
            // even when the scene is not chargeable, but the false result then makes the guard
            // refuse.
            for (int i = 0; i < niveaux.Count; i++)
            {
                if (niveaux[i] != null && niveaux[i].path == CheminDeLaCarte)
                {
                    carte = niveaux[i];
                    break;
                }
            }
            return carte != null && SolvedexChargeurDeCartes.Chargeable(CheminDeLaCarte);
        }
    }

    public static class EchauffementMemoire
    {
        /// <summary>
        /// Chemin places this file under SolvedexRacineDeDonnees.Racine.
        /// </summary>
        public const string NomDuFichier = "echauffement-local.json";

        [Serializable]
        public sealed class Etat
        {
            public bool dejaPropose;
            public bool dejaJoue;
            public bool dejaPasse;
        }

        public static Etat Lire(string texte)
        {
            // Blank text, unparsable JSON and a null parse all give a fresh Etat with every flag
            // false.
            if (string.IsNullOrWhiteSpace(texte)) return new Etat();
            try { return JsonUtility.FromJson<Etat>(texte) ?? new Etat(); }
            catch (Exception) { return new Etat(); }
        }

        public static string Ecrire(Etat etat)
        {
            // A null state is written as the default flags.
            return JsonUtility.ToJson(etat ?? new Etat());
        }

        public static string Chemin()
        {
            return System.IO.Path.Combine(SOLVEDEX.Online.SolvedexRacineDeDonnees.Racine, NomDuFichier);
        }

        public static Etat Charger()
        {
            try
            {
                string chemin = Chemin();
                // A missing file gives the default flags. Read errors are logged with their type
                // only and also give defaults, so loading never throws.
                return System.IO.File.Exists(chemin) ? Lire(System.IO.File.ReadAllText(chemin)) : new Etat();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Echauffement] MEMOIRE_ILLISIBLE consequence=rien-de-retenu " + e.GetType().Name);
                return new Etat();
            }
        }

        public static void Sauver(Etat etat)
        {
            try
            {
                string chemin = Chemin();
                string temporaire = chemin + ".tmp";
                // The text goes to a .tmp file first. The old file is then deleted because
                // File.Move does not overwrite. Any failure is logged and swallowed.
                System.IO.File.WriteAllText(temporaire, Ecrire(etat));
                if (System.IO.File.Exists(chemin)) System.IO.File.Delete(chemin);
                System.IO.File.Move(temporaire, chemin);
            }
            catch (Exception e) { Debug.LogWarning("[Echauffement] MEMOIRE_NON_ECRITE " + e.GetType().Name + " : " + e.Message); }
        }
    }
}
