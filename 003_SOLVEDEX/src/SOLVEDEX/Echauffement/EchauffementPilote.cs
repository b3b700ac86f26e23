/*
 * Drives a warm-up match from Update: it watches the game state, decides when the session ends,
 * freezes bots during the guided steps, feeds each frame's observation of the human player into
 * EchauffementDeroule and keeps the on-screen help in step with it. Each frame MettreAJour tests
 * its exit conditions in a fixed order (already exited, a match quit elsewhere, a requested
 * abandon, loading stuck too long, the 300-second cap), then freezes bots, prepares the help over
 * two frames, observes and refreshes the help. Actions are found by comparing the human's counters
 * with a snapshot taken the frame before. Every exit goes through Sortir, which runs once and
 * reports to EchauffementLocal under the launch token; FinDeManche freezes the result and exits
 * after the scoreboard.
 */
using System.Collections;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using Rewired;
using UnityEngine;

namespace SOLVEDEX.Echauffement
{
    internal sealed class EchauffementPilote : MonoBehaviour
    {
        internal static readonly Unity.Profiling.ProfilerMarker MarqueurDuPilote =
            new Unity.Profiling.ProfilerMarker("SOLVEDEX.Echauffement.Pilote");

        internal static readonly Unity.Profiling.ProfilerMarker MarqueurDeLaPreparation =
            new Unity.Profiling.ProfilerMarker("SOLVEDEX.Echauffement.Preparation");

        internal static readonly Unity.Profiling.ProfilerMarker MarqueurDuMenu =
            new Unity.Profiling.ProfilerMarker("SOLVEDEX.Echauffement.Menu");

        /// <summary>
        /// If the game state stays Loading for more than 45 seconds in a row, the session ends as
        /// abandoned.
        /// </summary>
        private const float ChargementBloqueSecondes = 45f;
        /// <summary>
        /// A requested abandon takes effect once play has started; before that, only after 60
        /// seconds since Demarrer.
        /// </summary>
        private const float AbandonAuChargementSecondes = 60f;
        private const int ActionPause = 6;
        private const int ActionRetourUI = 19;
        private const float AffichageDuPouvoirSecondes = 5f;

        /// <summary>
        /// Launch token passed to every EchauffementLocal call, so each report is tied to this
        /// launch.
        /// </summary>
        private int jeton;
        private float debut;
        /// <summary>
        /// UIManager.DernierQuitMatchImage as it was at Demarrer; any later change means a match
        /// quit happened after this session started.
        /// </summary>
        private int imageDuDernierQuitMatch;
        private bool partieDemarree;
        private bool abandonDemande;
        private bool sortie;
        /// <summary>
        /// Set by FinDeManche; Sortir then reports a finished session with gagneFige, whatever
        /// arguments it receives.
        /// </summary>
        private bool finaleFigee;
        private bool gagneFige;
        private EchauffementMenuProvisoire menu;
        private EchauffementAides aides;
        private bool aidesPrechauffees;
        /// <summary>
        /// True while the help on screen matches the current mode; set to false to force the next
        /// redraw.
        /// </summary>
        private bool aideAJour;
        /// <summary>
        /// -1 means the game is not currently loading; otherwise the time loading began.
        /// </summary>
        private float chargementDepuis = -1f;
        private readonly EchauffementAppuiDeReprise appuiDeReprise =
            new EchauffementAppuiDeReprise();
        private readonly EchauffementDeroule deroule = new EchauffementDeroule();
        private readonly Dictionary<PlayerAI, BotEnPause> botsEnPause =
            new Dictionary<PlayerAI, BotEnPause>();
        /// <summary>
        /// -1 when no power-up hint is pending; otherwise the realtime at which it stops.
        /// </summary>
        private float pouvoirMontreJusqua = -1f;
        /// <summary>
        /// int.MinValue acts as a value no score will match, so the score line is redrawn the next
        /// time it is needed.
        /// </summary>
        private int pointsMontres = int.MinValue;
        /// <summary>
        /// The player the snapshot fields below belong to, together with that player's counters and
        /// state as of the last Memoriser.
        /// </summary>
        private Player observe;
        private Vector2 dernierePosition;
        private int derniersLancers;
        private int derniersDashes;
        private int derniersRattrapes;
        private int derniersPouvoirs;
        private int derniersDisques;
        private bool frappaitDeja;

        internal const float DelaiDuDisqueRendu = 0.25f;

        /// <summary>
        /// Reads false as soon as an exit has started, even if the guided steps were not finished.
        /// </summary>
        internal bool EnEtapesGuidees
        {
            get { return !sortie && deroule.EnEtapesGuidees; }
        }

        internal int EtapesAtteintes
        {
            get { return deroule.Reussies; }
        }

        internal void Demarrer(int jetonDuLancement)
        {
            jeton = jetonDuLancement;
            // Reference time for the 60 s abandon delay, the 300 s cap and the seconds sent with
            // step telemetry.
            debut = Time.realtimeSinceStartup;
            imageDuDernierQuitMatch = UIManager.DernierQuitMatchImage;
        }

        /// <summary>
        /// Two-step setup: the first call outside Loading only prewarms UI2AidesDeTouche and
        /// returns false; the next call creates the help, and later calls return true at once.
        /// Example: frame N prewarms and MettreAJour returns early, frame N+1 creates the help and
        /// observation begins.
        /// </summary>
        internal bool PreparerLesAides(GameManager.GameState etat)
        {
            if (aides != null) return true;
            if (etat == GameManager.GameState.Loading) return false;
            using (MarqueurDeLaPreparation.Auto())
            {
                if (!aidesPrechauffees)
                {
                    UI2AidesDeTouche.Prechauffer();
                    aidesPrechauffees = true;
                    Debug.Log("[Echauffement] AIDES prechauffees etat=" + etat);
                    return false;
                }
                aides = EchauffementAides.Creer(transform);
                Debug.Log("[Echauffement] AIDES creees etat=" + etat);
            }
            return true;
        }

        internal void DemanderLAbandon()
        {
            abandonDemande = true;
        }

        internal void AnnulerLeLancement()
        {
            sortie = true;
        }

        private void Update()
        {
            using (MarqueurDuPilote.Auto()) MettreAJour();
        }

        private void MettreAJour()
        {
            // After an exit the object stays alive as long as EchauffementLocal.ObserverLaSortie
            // returns true for this token, and is destroyed on the first frame it returns false.
            if (sortie)
            {
                if (!EchauffementLocal.ObserverLaSortie(jeton)) Destroy(gameObject);
                return;
            }
            if (!Singleton<GameManager>.InstanceExists) return;

            Rewired.Player reprise = ReInput.players.GetPlayer(0);
            // Fed every frame with whether pause or UI-back is held; OuvrirLeMenu reads the result
            // through OuvertureRetenue.
            appuiDeReprise.Observer(reprise != null && (reprise.GetButton(ActionPause)
                || reprise.GetButton(ActionRetourUI)));

            GameManager jeu = Singleton<GameManager>.Instance;
            // Runs before any exit check, so bots that lack a seat level get the easy one even on
            // the frame the session ends.
            PoserLeNiveauDesBots(jeu);

            if (UIManager.DernierQuitMatchImage != imageDuDernierQuitMatch)
            {
                // quitDejaFait is true because the match quit has already happened.
                Sortir(EchauffementFin.Abandonne, false, true);
                return;
            }
            // Latches: once Playing has been seen, later loading does not clear it.
            if (jeu.gameState == GameManager.GameState.Playing) partieDemarree = true;

            float maintenant = Time.realtimeSinceStartup;
            if (abandonDemande
                && (partieDemarree || maintenant - debut > AbandonAuChargementSecondes))
            {
                Sortir(EchauffementFin.Abandonne);
                return;
            }
            if (jeu.gameState == GameManager.GameState.Loading)
            {
                if (chargementDepuis < 0f) chargementDepuis = maintenant;
                else if (maintenant - chargementDepuis > ChargementBloqueSecondes)
                {
                    Debug.LogWarning("[Echauffement] CHARGEMENT_BLOQUE action=sortie");
                    Sortir(EchauffementFin.Abandonne);
                    return;
                }
            }
            else chargementDepuis = -1f;
            // Hard cap of 300 seconds since Demarrer: the session ends as finished, won if the
            // human is among the match winners at that moment.
            if (maintenant - debut > 300f)
            {
                bool gagneAuPlafond = HumainGagne(jeu);
                Debug.Log("[Echauffement] PLAFOND_DE_DUREE action=fin gagne="
                    + (gagneAuPlafond ? 1 : 0));
                Sortir(EchauffementFin.Fini, gagneAuPlafond);
                return;
            }

            // Runs every frame during the guided steps, so bots that appear later are frozen too;
            // bots already frozen are skipped.
            if (deroule.EnEtapesGuidees) MettreLesBotsEnPause(jeu);

            // Nothing is observed until the help exists.
            if (!PreparerLesAides(jeu.gameState)) return;
            Observer(jeu);
            MettreLAideAJour(jeu);
        }

        /// <summary>
        /// The first frame with a new human, and every frame outside Playing, only take a snapshot,
        /// so counters that rose before or between rounds are not counted as actions.
        /// </summary>
        private void Observer(GameManager jeu)
        {
            Player humain = Humain(jeu);
            if (humain == null)
            {
                observe = null;
                return;
            }
            if (humain != observe)
            {
                observe = humain;
                Memoriser(humain);
                return;
            }
            if (jeu.gameState != GameManager.GameState.Playing)
            {
                Memoriser(humain);
                return;
            }

            PlayerMetadata meta = humain.metadata;
            Vector2 position = humain.transform.position;
            bool frappe = humain.IsAttacking;
            // Each flag compares now with the snapshot: Throws going from 3 to 4 sets ALance;
            // ARattrape is also set when the player held no disc last frame and holds one now;
            // AFrappe is set only on the frame IsAttacking turns true.
            EchauffementObservation observation = new EchauffementObservation
            {
                Deplacement = Vector2.Distance(position, dernierePosition),
                ALance = meta.Throws > derniersLancers,
                ARattrape = meta.DiscsCaught > derniersRattrapes
                    || derniersDisques == 0 && humain.HasDiscs > 0,
                AFonce = meta.Dashes > derniersDashes,
                AFrappe = frappe && !frappaitDeja,
                ARamasseUnPouvoir = meta.PowerupsCollected > derniersPouvoirs
            };
            Memoriser(humain);

            bool etaitEnEtapes = deroule.EnEtapesGuidees;
            EchauffementEtape etape;
            int rang;
            bool pouvoirAAfficher;
            int rangDuPouvoir;
            // The returned issue and out values describe the current step; a power-up hint can be
            // reported on the same frame as a step result.
            EchauffementIssue issue = deroule.Avancer(observation, Time.deltaTime,
                out etape, out rang, out pouvoirAAfficher, out rangDuPouvoir);
            // The power-up hint is shown for 5 seconds, and aideAJour is cleared so
            // MettreLAideAJour draws it.
            if (pouvoirAAfficher)
            {
                MesurerLEtape(EchauffementEtape.Pouvoir, rangDuPouvoir);
                pouvoirMontreJusqua = Time.realtimeSinceStartup + AffichageDuPouvoirSecondes;
                aideAJour = false;
            }
            // Telemetry is sent only on success, while the log, the help refresh and the disc
            // check run for any issue other than Rien.
            if (issue == EchauffementIssue.Reussie) MesurerLEtape(etape, rang);
            if (issue != EchauffementIssue.Rien)
            {
                Debug.Log("[Echauffement] ETAPE " + EchauffementDeroule.Identifiant(etape)
                    + " issue=" + issue + " rang=" + rang);
                aideAJour = false;

                if (EchauffementDeroule.DoitRendreLeDisque(etape, deroule.Courante,
                    humain.HasDiscs, humain.pendingDiscs)) RendreLeDisque(humain);
            }
            // Bots are woken on the single frame the guided steps end.
            if (etaitEnEtapes && !deroule.EnEtapesGuidees)
            {
                ReveillerLesBots();
                Debug.Log("[Echauffement] MANCHE bots=actifs");
            }
        }

        private void Memoriser(Player humain)
        {
            PlayerMetadata meta = humain.metadata;
            dernierePosition = humain.transform.position;
            derniersLancers = meta.Throws;
            derniersDashes = meta.Dashes;
            derniersRattrapes = meta.DiscsCaught;
            derniersPouvoirs = meta.PowerupsCollected;
            derniersDisques = humain.HasDiscs;
            frappaitDeja = humain.IsAttacking;
        }

        private void MesurerLEtape(EchauffementEtape etape, int rang)
        {
            // Seconds since Demarrer; id and rang are captured so the lambda handed to
            // UI2TelemetrieAccroches reports this step's values.
            double secondes = Time.realtimeSinceStartup - debut;
            string id = EchauffementDeroule.Identifiant(etape);
            UI2TelemetrieAccroches.Echauffement("warmup_step",
                () => UI2Telemetrie.WarmupStep(id, rang, secondes));
        }

        /// <summary>
        /// Three modes in priority order: the power-up hint while its timer runs, the current
        /// guided step, then the score line. Each hint mode resets pointsMontres so the score is
        /// redrawn when score mode returns.
        /// </summary>
        private void MettreLAideAJour(GameManager jeu)
        {
            if (aides == null) return;
            // The help is hidden outside Playing or while the menu is open, and everything is
            // reset so it is redrawn on return.
            if (jeu.gameState != GameManager.GameState.Playing || menu != null)
            {
                aides.Cacher();
                aideAJour = false;
                pointsMontres = int.MinValue;
                return;
            }
            string langue = UI2Strings.CurrentLanguageCode();
            if (Time.realtimeSinceStartup < pouvoirMontreJusqua)
            {
                if (aideAJour) return;
                pointsMontres = int.MinValue;
                AideDeCommande aide = Calculer(EchauffementEtape.Pouvoir);
                aides.Montrer(aide, UI2Strings.Resolve(aide.TermeDuTexte, langue, "POWER"));
                aideAJour = true;
                return;
            }
            // Runs on the first frame after the power-up timer expires, so the step help replaces
            // the power-up hint.
            if (pouvoirMontreJusqua >= 0f)
            {
                pouvoirMontreJusqua = -1f;
                aideAJour = false;
            }
            if (deroule.EnEtapesGuidees)
            {
                if (aideAJour) return;
                pointsMontres = int.MinValue;
                AideDeCommande aide = Calculer(deroule.Courante);
                aides.Montrer(aide, UI2Strings.Resolve(aide.TermeDuTexte, langue,
                    EchauffementDeroule.Identifiant(aide.Etape)));
                aideAJour = true;
                return;
            }

            // Cleared so that a return to a hint mode redraws its help.
            aideAJour = false;
            Player humain = Humain(jeu);
            int points = 0;
            MatchScore score;
            if (humain != null && jeu.matchScores != null
                && jeu.matchScores.TryGetValue(jeu.GetRowID(humain), out score)
                && score != null)
            {
                // Net points come from PointsNets over points, suicides and team kills; the text
                // is redrawn only when that value changes, for example from 2 to 3, shown against
                // the match score goal.
                points = EchauffementDeroule.PointsNets(score.Points, score.Suicides,
                    score.TeamKills);
            }
            if (points == pointsMontres) return;
            pointsMontres = points;
            aides.MontrerTexte(UI2Strings.Format(AideDeCommande.TermeDe(EchauffementEtape.Manche),
                langue, "1 elimination = 1 point · {0}/{1}", points.ToString(),
                Singleton<SettingsManager>.Instance.matchScoreGoal.ToString()));
        }

        private static AideDeCommande Calculer(EchauffementEtape etape)
        {
            // Each key the help needs is resolved through UI2TableDesAides with null as the second
            // argument.
            return AideDeCommande.Calculer(etape, cle => UI2TableDesAides.Resoudre(cle, null));
        }

        private static void PoserLeNiveauDesBots(GameManager jeu)
        {
            if (jeu.players == null) return;
            for (int i = 0; i < jeu.players.Count; i++)
            {
                Player joueur = jeu.players[i];
                if (joueur == null || joueur.playerType != PlayerType.Bot) continue;
                PlayerAI cerveau = joueur.GetComponent<PlayerAI>();
                // Only bots whose AI has no seat level yet get the easy level.
                if (cerveau != null && !cerveau.HasSeatLevel)
                    cerveau.SetSeatLevel(SettingsManager.BotDifficulty.easy);
            }
        }

        /// <summary>
        /// Records whether the AI, the state machine runner and the input were enabled before
        /// disabling them, so ReveillerLesBots restores those states instead of enabling
        /// everything.
        /// </summary>
        private void MettreLesBotsEnPause(GameManager jeu)
        {
            if (jeu.players == null) return;
            for (int i = 0; i < jeu.players.Count; i++)
            {
                Player joueur = jeu.players[i];
                if (joueur == null || joueur.playerType != PlayerType.Bot) continue;
                PlayerAI cerveau = joueur.GetComponent<PlayerAI>();
                if (cerveau == null || botsEnPause.ContainsKey(cerveau)) continue;

                BotEnPause gele = new BotEnPause
                {
                    Cerveau = cerveau,
                    Automate = joueur.GetComponent<MonsterLove.StateMachine.StateMachineRunner>(),
                    Entrees = joueur.GetComponent<PlayerInput>(),
                    CerveauActif = cerveau.enabled
                };
                gele.AutomateActif = gele.Automate != null && gele.Automate.enabled;
                gele.EntreesActives = gele.Entrees != null && gele.Entrees.enabled;
                botsEnPause.Add(cerveau, gele);

                cerveau.StopAllCoroutines();
                cerveau.enabled = false;
                if (gele.Automate != null)
                {
                    gele.Automate.StopAllCoroutines();
                    gele.Automate.enabled = false;
                }
                if (gele.Entrees != null)
                {
                    gele.Entrees.StopAllCoroutines();
                    gele.Entrees.CancelLocalInputForOwnershipLoss();
                    gele.Entrees.ClearIndependentAim();
                    gele.Entrees.inputIsEnabled = false;
                    gele.Entrees.enabled = false;
                }
                // Clearing move input and velocity stops a frozen bot from drifting with its last
                // motion.
                joueur.inputMove = Vector2.zero;
                joueur.velocity = Vector2.zero;
            }
        }

        /// <summary>
        /// Restores each recorded enabled state, but sets inputIsEnabled to true in every case;
        /// bots that are dead when woken have their AI re-initialized.
        /// </summary>
        private void ReveillerLesBots()
        {
            foreach (BotEnPause gele in botsEnPause.Values)
            {
                if (gele.Automate != null) gele.Automate.enabled = gele.AutomateActif;
                if (gele.Entrees != null)
                {
                    gele.Entrees.inputIsEnabled = true;
                    gele.Entrees.enabled = gele.EntreesActives;
                }
                if (gele.Cerveau != null)
                {
                    gele.Cerveau.enabled = gele.CerveauActif;
                    Player joueur = gele.Cerveau.GetComponent<Player>();
                    if (joueur != null && joueur.actorState == Player.ActorState.Dead)
                        gele.Cerveau.Init();
                }
            }
            // Cleared so a later pause takes a fresh snapshot of each bot.
            botsEnPause.Clear();
        }

        internal static Player Humain(GameManager jeu)
        {
            if (jeu == null || jeu.players == null) return null;
            // The first human in the player list; null when there is none.
            return jeu.players.Find(p => p != null && p.playerType == PlayerType.Human);
        }

        internal static bool HumainGagne(GameManager jeu)
        {
            Player humain = Humain(jeu);
            return humain != null && jeu.matchWinners != null
                && jeu.matchWinners.Contains(jeu.GetRowID(humain));
        }

        /// <summary>
        /// Walks thrown discs from last to first, skipping null, golden and mini discs, and
        /// explodes each one after the 0.25 s delay; when none were exploded, one disc is respawned
        /// after the same delay.
        /// </summary>
        private static void RendreLeDisque(Player humain)
        {
            int detruits = 0;
            for (int i = humain.thrownDiscs.Count - 1; i >= 0; i--)
            {
                Disc disque = humain.thrownDiscs[i];
                if (disque == null || disque.IsGoldenDisc || disque.isMiniDisc) continue;
                disque.Explode(DelaiDuDisqueRendu);
                detruits++;
            }
            if (detruits == 0) humain.RespawnDisc(DelaiDuDisqueRendu, 1);
            Debug.Log("[Echauffement] DISQUE_RENDU etape=melee lances=" + detruits);
        }

        /// <summary>
        /// Only the first call counts; later calls, or calls after an exit, do nothing.
        /// </summary>
        internal void FinDeManche(GameManager jeu)
        {
            if (sortie || finaleFigee) return;
            finaleFigee = true;
            gagneFige = HumainGagne(jeu);
            Debug.Log("[Echauffement] FIN_DE_MANCHE vainqueurs="
                + jeu.matchWinners.Count
                + " gagne=" + (gagneFige ? 1 : 0));
            StartCoroutine(SortirApresLeTableau());
        }

        /// <summary>
        /// Waits one frame at a time while TableauRetenu, given whether the between-round score is
        /// open and the time spent waiting, returns true, and stops waiting if an exit started
        /// meanwhile.
        /// </summary>
        private IEnumerator SortirApresLeTableau()
        {
            float debutDuTableau = Time.realtimeSinceStartup;
            while (!sortie && EchauffementDeroule.TableauRetenu(
                UI2ScoreIntermanche.EstOuvert,
                Time.realtimeSinceStartup - debutDuTableau)) yield return null;
            Sortir(EchauffementFin.Fini, gagneFige);
        }

        /// <summary>
        /// Returns true on every path. The menu opens only during Playing or a transition, and not
        /// after an exit, while a menu is open, or while appuiDeReprise holds opening back.
        /// </summary>
        internal bool OuvrirLeMenu()
        {
            if (sortie || menu != null || appuiDeReprise.OuvertureRetenue) return true;
            GameManager jeu = Singleton<GameManager>.Instance;
            switch (jeu.gameState)
            {
                case GameManager.GameState.Playing:
                case GameManager.GameState.TransitionIn:
                case GameManager.GameState.TransitionOut:
                    break;
                default:
                    return true;
            }
            using (MarqueurDuMenu.Auto())
            {
                Singleton<AudioManager>.Instance.SetMusicFilter(1f);
                jeu.Pause();
                Singleton<CameraFX>.Instance.Blur();
                // Resume goes to Reprendre and quit ends the session as abandoned through Sortir.
                menu = EchauffementMenuProvisoire.Ouvrir(transform, Reprendre,
                    () => Sortir(EchauffementFin.Abandonne));
                if (aides != null) aides.Cacher();
            }
            return true;
        }

        /// <summary>
        /// Tells appuiDeReprise about the resume before closing, then unpauses through UIManager.
        /// </summary>
        private void Reprendre()
        {
            if (menu == null) return;
            appuiDeReprise.Reprendre();
            FermerLeMenu();
            Singleton<UIManager>.Instance.Unpause();
        }

        private void FermerLeMenu()
        {
            if (menu == null) return;
            menu.Fermer();
            menu = null;
        }

        /// <summary>
        /// Runs once; a result frozen by FinDeManche overrides fin and gagne. Order: close the
        /// menu, hide the help, wake the bots, send the final Manche telemetry when finished, then
        /// announce with the steps passed, the current step id and the reached count plus one.
        /// </summary>
        private void Sortir(EchauffementFin fin, bool gagne = false,
            bool quitDejaFait = false)
        {
            if (sortie) return;
            sortie = true;
            if (finaleFigee)
            {
                fin = EchauffementFin.Fini;
                gagne = gagneFige;
            }

            FermerLeMenu();
            if (aides != null) aides.Cacher();
            ReveillerLesBots();
            if (fin == EchauffementFin.Fini) MesurerLEtape(EchauffementEtape.Manche,
                deroule.ConclureLaManche());
            string dernierId = EchauffementDeroule.Identifiant(deroule.Courante);
            int dernierRang = deroule.Atteintes + 1;
            EchauffementLocal.AnnoncerLaSortie(jeton, fin, gagne, deroule.Reussies, dernierId,
                dernierRang, quitDejaFait);
        }

        internal static void Demonter()
        {
            if (Singleton<UIManager>.InstanceExists) Singleton<UIManager>.Instance.QuitMatch();
        }

        /// <summary>
        /// If destroyed before any exit, the menu is still closed and the bots woken so none stay
        /// frozen; PiloteDetruit is called in every case.
        /// </summary>
        private void OnDestroy()
        {
            if (!sortie)
            {
                FermerLeMenu();
                ReveillerLesBots();
            }
            EchauffementLocal.PiloteDetruit(jeton, deroule.Reussies,
                EchauffementDeroule.Identifiant(deroule.Courante), deroule.Atteintes + 1);
        }

        /// <summary>
        /// A frozen bot's components and whether each one was enabled before it was frozen.
        /// </summary>
        private sealed class BotEnPause
        {
            public PlayerAI Cerveau;
            public MonoBehaviour Automate;
            public PlayerInput Entrees;
            public bool CerveauActif;
            public bool AutomateActif;
            public bool EntreesActives;
        }
    }
}
