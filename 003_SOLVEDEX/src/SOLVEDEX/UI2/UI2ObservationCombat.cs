/*
 * Turns the online client's stream of combat snapshots and events into one-shot notices of the
 * local player's throw, recall, dash and melee actions, and exposes a read-only context of that
 * player's state for the UI. Snapshot, event, rearm and forget callbacks reach the static methods
 * through Observateur, which Brancher registers with OnlineCombatObservation. The owning
 * bootstrap, runtime, game manager and match identity sit in static fields shared by every call.
 * Suivi keeps per-seat state and watermarks: dash and recall are detected as changes between
 * snapshots, and throw and melee come from events. Each detected flag is passed on to
 * UI2ConseilsCombat by Publier, and observation counts as stale once the last snapshot is more
 * than 0.5 seconds old.
 */
namespace SOLVEDEX.UI2
{
    using System;
    using SOLVEDEX.Net.Attestation;
    using SOLVEDEX.Simulation.Motor;
    using UnityEngine;

    public static class UI2ObservationCombat
    {
        /// <summary>
        /// Bit flags, so one snapshot can report several actions at once; for example
        /// Foncer|Rappeler = 4|2 = 6, and Aucune (0) means nothing to publish.
        /// </summary>
        [Flags]
        internal enum Actions
        {
            Aucune = 0,
            Lancer = 1 << 0,
            Rappeler = 1 << 1,
            Foncer = 1 << 2,
            Frapper = 1 << 3
        }

        /// <summary>
        /// Maximum age in seconds of the last snapshot for observation to count as live;
        /// ContexteCourant and ObserverEvenement test it, and ObserverSnapshot rearms the tracker
        /// after a longer gap.
        /// </summary>
        private const double PeremptionSecondes = 0.5;

        /// <summary>
        /// Owning bootstrap: callbacks from any other source are ignored, except that
        /// ObserverSnapshot takes ownership and Reamorcer claims it when none is held.
        /// </summary>
        private static PlayableOnlineMatchBootstrap proprietaire;
        private static PlayableOnlineRuntime runtime;
        private static GameManager jeu;
        private static Suivi suivi = new Suivi();
        /// <summary>
        /// Cached hosted base and rematch epoch, kept so identitePartie is rebuilt only when one of
        /// them changes.
        /// </summary>
        private static string basePartie;
        private static string identitePartie;
        private static uint epoquePartie;
        /// <summary>
        /// NegativeInfinity makes every freshness test fail until the next snapshot arrives.
        /// </summary>
        private static double dernierePresentation = double.NegativeInfinity;
        private static readonly Observateur observateur = new Observateur();

        private static bool SessionActive
        {
            get
            {
                // True only while this bootstrap and runtime are still the live singletons and the
                // client is in a started playable online match that is neither in the rematch
                // lobby nor departing.
                if (proprietaire == null || runtime == null ||
                    !ReferenceEquals(proprietaire, PlayableOnlineMatchBootstrap.Instance) ||
                    !ReferenceEquals(runtime, PlayableOnlineRuntime.Instance) ||
                    !NetMode.PlayableOnline || !NetMode.IsClient || !runtime.MatchStarted ||
                    runtime.InRematchLobby || runtime.ClientDepartureRequested)
                    return false;
                // A rejoining client counts only once it has been seated, and the menu session
                // must also be in the Playing phase.
                if (runtime.IsRejoinClient && !runtime.RejoinSeated)
                    return false;
                return NetworkMenuSessionRuntime.Phase ==
                    NetworkMenuSessionRuntime.SessionPhase.Playing;
            }
        }

        public static Contexte ContexteCourant
        {
            get
            {
                // Active needs a live session, a primed tracker, a snapshot no older than 0.5 s
                // and a tracked seat that is not bot-controlled; a snapshot 0.6 s old makes the
                // whole context inactive.
                bool actif = SessionActive && suivi.Amorce &&
                    Time.realtimeSinceStartupAsDouble - dernierePresentation <=
                        PeremptionSecondes && (runtime.BotControlledMask & 1 << suivi.Siege) == 0;
                Player acteur = null;
                // The local actor is found by matching playerID to the tracked seat; it stays null
                // when inactive or when no player has that ID.
                if (actif && jeu != null)
                    for (int index = 0; index < jeu.players.Count; index++)
                        if (jeu.players[index] != null && jeu.players[index].playerID == suivi.Siege)
                        {
                            acteur = jeu.players[index];
                            break;
                        }
                Camera camera = actif && Singleton<Camera3D>.InstanceExists
                    ? Singleton<Camera3D>.Instance.gameCamera : null;
                // The GameManager Playing state is passed separately, so MancheJouable needs both
                // the scene state and the snapshot state to be Playing.
                return new Contexte(suivi, actif, jeu != null &&
                    jeu.gameState == GameManager.GameState.Playing, acteur, camera);
            }
        }

        public static bool CombatDansZone(Rect zonePixels, float margePixels)
        {
            Contexte contexte = ContexteCourant;
            // Answers true whenever the test cannot be made (inactive, or no camera), so callers
            // get false only when the bootstrap finds no combat inside the rect widened by the
            // margin.
            return !contexte.Actif || contexte.Camera == null ||
                proprietaire.CombatPresenteDansZone(zonePixels, margePixels, contexte.Camera);
        }

        internal static void ObserverSnapshot(PlayableOnlineMatchBootstrap source,
            PlayableOnlineRuntime reseau, GameManager partie, uint epoqueRevanche,
            in PlayableOnlineSnapshotFrame snapshot)
        {
            double maintenant = Time.realtimeSinceStartupAsDouble;
            // A new source discards all tracked state, while the same source returning after more
            // than 0.5 s of silence is rearmed at the snapshot's latest event id, so events from
            // the gap are not replayed.
            if (!ReferenceEquals(proprietaire, source))
            {
                suivi = new Suivi();
                proprietaire = source;
            }
            else if (maintenant - dernierePresentation > PeremptionSecondes)
                suivi.Reamorcer(snapshot.Match.LatestEventId);
            runtime = reseau;
            jeu = partie;
            dernierePresentation = maintenant;
            string baseHebergee = PlayableOnlineNetworkSummaryContext.HostedMatchBase;
            // The match identity is rebuilt only when the hosted base or the rematch epoch
            // changes; epoch+1 is the sequence number, so epoch 0 composes sequence 1.
            if (!string.Equals(basePartie, baseHebergee, StringComparison.Ordinal) ||
                epoquePartie != epoqueRevanche)
            {
                basePartie = baseHebergee;
                epoquePartie = epoqueRevanche;
                identitePartie = null;
                // The guard keeps the cast and the +1 within int range; otherwise the identity
                // stays null, and a null identity keeps the tracker from becoming active.
                if (epoqueRevanche < int.MaxValue)
                    HostedMatchIdSequence.TryCompose(basePartie, (int)epoqueRevanche + 1, out identitePartie);
            }
            bool matchmake = reseau != null && reseau.CustomGame != null &&
                reseau.CustomGame.Matchmade;
            // With no runtime, seat -1 and mask 255 are passed, which leaves HumainLocal false.
            Publier(suivi.ObserverSnapshot(in snapshot, identitePartie,
                reseau != null ? reseau.LocalSlot : -1, SessionActive, matchmake,
                reseau != null ? reseau.BotControlledMask : (byte)255));
        }

        internal static void ObserverEvenement(PlayableOnlineMatchBootstrap source,
            in PlayableOnlineEventFrame evt)
        {
            if (!ReferenceEquals(proprietaire, source))
                return;
            // Events count as active only while the last snapshot from this owner is still fresh.
            bool actif = SessionActive && Time.realtimeSinceStartupAsDouble -
                dernierePresentation <= PeremptionSecondes;
            Publier(suivi.ObserverEvenement(evt, actif,
                runtime != null ? runtime.BotControlledMask : (byte)255));
        }

        internal static void Reamorcer(PlayableOnlineMatchBootstrap source, uint ancre)
        {
            // The tracker is rearmed at the anchor, and the last snapshot is marked stale until a
            // new one arrives.
            if (proprietaire != null && !ReferenceEquals(proprietaire, source))
                return;
            proprietaire = source;
            suivi.Reamorcer(ancre);
            dernierePresentation = double.NegativeInfinity;
        }

        internal static void Oublier(PlayableOnlineMatchBootstrap source)
        {
            // All static state is cleared for the owning source, so the next ObserverSnapshot
            // starts from a fresh Suivi and recomputes the match identity.
            if (!ReferenceEquals(proprietaire, source))
                return;
            proprietaire = null;
            runtime = null;
            jeu = null;
            suivi = new Suivi();
            dernierePresentation = double.NegativeInfinity;
            identitePartie = null;
            basePartie = null;
            epoquePartie = 0;
        }

        internal static void Brancher()
        {
            OnlineCombatObservation.Register(observateur);
        }

        private static void Publier(Actions actions)
        {
            // Each set flag becomes one call with its string key; a combined value sends several
            // calls in the fixed order throw, recall, dash, melee.
            if ((actions & Actions.Lancer) != 0)
                UI2ConseilsCombat.ObserverAction("throw");
            if ((actions & Actions.Rappeler) != 0)
                UI2ConseilsCombat.ObserverAction("recall");
            if ((actions & Actions.Foncer) != 0)
                UI2ConseilsCombat.ObserverAction("dash");
            if ((actions & Actions.Frapper) != 0)
                UI2ConseilsCombat.ObserverAction("melee");
        }

        /// <summary>
        /// Read-only copy of the tracker's values taken when the context is built, so later Suivi
        /// updates do not change a context already handed out.
        /// </summary>
        public readonly struct Contexte
        {
            public readonly string PartieId;
            public readonly bool Actif;
            public readonly bool HumainLocal;
            public readonly bool MatchmakingNormal;
            public readonly bool MancheJouable;
            public readonly bool Vivant;
            public readonly bool DisqueEnMain;
            public readonly bool DisqueARappeler;
            public readonly bool DashDisponible;
            public readonly int Manche;
            public readonly Vector2 Position;
            public readonly Player Acteur;
            public readonly Camera Camera;
            internal Contexte(Suivi suivi, bool actif, bool jouable, Player acteur, Camera camera)
            {
                PartieId = suivi.PartieId;
                Actif = actif;
                HumainLocal = suivi.HumainLocal;
                MatchmakingNormal = suivi.MatchmakingNormal;
                // Playable only when active and both the scene's GameManager and the latest
                // snapshot report Playing.
                MancheJouable = actif && jouable && suivi.MancheJouable;
                // The snapshot and the live actor must both say alive, and a missing actor makes
                // this false.
                Vivant = suivi.Vivant && acteur != null &&
                          acteur.actorState == Actor.ActorState.Alive;
                DisqueEnMain = suivi.DisqueEnMain;
                DisqueARappeler = suivi.DisqueARappeler;
                DashDisponible = suivi.DashDisponible;
                Manche = suivi.Manche;
                Position = suivi.Position;
                Acteur = acteur;
                Camera = camera;
            }
        }

        /// <summary>
        /// Per-seat tracker: the properties mirror the latest accepted snapshot, and the private
        /// fields hold tick and event-id watermarks plus the previous dash and recall flags used
        /// for change detection.
        /// </summary>
        internal sealed class Suivi
        {
            internal int Siege { get; private set; } = -1;
            internal string PartieId { get; private set; }
            internal bool HumainLocal { get; private set; }
            internal bool MatchmakingNormal { get; private set; }
            internal bool MancheJouable { get; private set; }
            internal bool Vivant { get; private set; }
            internal bool DisqueEnMain { get; private set; }
            internal bool DisqueARappeler { get; private set; }
            internal bool DashDisponible { get; private set; }
            internal Vector2 Position { get; private set; }
            internal int Manche { get; private set; }
            internal bool Amorce { get; private set; }

            private uint dernierSnapshot;
            private uint dernierServeur;
            private uint tickAmorcage;
            /// <summary>
            /// Event ids at or below this floor are ignored; it rises through Reamorcer and
            /// unprimed snapshots and returns to zero only on a match or seat change.
            /// </summary>
            private uint plancherEvenement;
            private uint dernierEvenement;
            private bool dash;
            private bool rappel;

            internal void Reamorcer(uint ancre)
            {
                Amorce = false;
                MancheJouable = false;
                // The floor rises to the highest of the anchor, the old floor and the last seen
                // event; anchor 40, floor 30 and last 55 gives 55.
                plancherEvenement = Math.Max(ancre,
                    Math.Max(plancherEvenement, dernierEvenement));
                dernierEvenement = plancherEvenement;
                dash = rappel = false;
            }

            internal Actions ObserverSnapshot(in PlayableOnlineSnapshotFrame snapshot,
                string partie, int siege, bool clientActif, bool matchmade, byte bots)
            {
                if (!string.Equals(PartieId, partie, StringComparison.Ordinal) ||
                    Siege != siege)
                {
                    // Watermarks go back to zero only if a match or seat was tracked before, so an
                    // anchor set by Reamorcer before the first snapshot survives.
                    if (PartieId != null || Siege != -1)
                        dernierSnapshot = dernierServeur =
                            plancherEvenement = dernierEvenement = 0;
                    Reamorcer(0);
                    PartieId = partie;
                    Siege = siege;
                }
                // A snapshot must advance both the snapshot tick and the server tick; duplicate or
                // reordered frames change nothing and report no action.
                if (snapshot.SnapshotTick <= dernierSnapshot ||
                    snapshot.ServerTick <= dernierServeur)
                    return Actions.Aucune;

                bool trouve = false;
                PlayableOnlineActorFrame siegeActeur = default;
                // The seat's actor is looked up by slot; when it is absent, siegeActeur stays
                // default, so Position becomes zero and every actor-derived flag is false.
                if (snapshot.Actors != null)
                    for (int i = 0; i < snapshot.Actors.Length; i++)
                        if (snapshot.Actors[i].Slot == siege)
                        {
                            siegeActeur = snapshot.Actors[i];
                            trouve = true;
                            break;
                        }
                // Compared before Manche is overwritten, so a round change blocks action reporting
                // for this snapshot.
                bool nouvelleManche = Manche != snapshot.Match.RoundNumber;
                MatchmakingNormal = matchmade;
                // Seats outside 0..5 are never human; inside that range, the seat's bit in the bot
                // mask must be clear, so seat 2 with mask 0b0100 is a bot.
                HumainLocal = siege >= 0 && siege < 6 &&
                              (bots & 1 << siege) == 0;
                Manche = snapshot.Match.RoundNumber;
                MancheJouable = snapshot.Match.GameState ==
                                GameManager.GameState.Playing;
                Vivant = trouve && siegeActeur.ActorState == Actor.ActorState.Alive;
                Position = siegeActeur.Position;
                DisqueEnMain = trouve && siegeActeur.HeldDiscCount > 0;
                DisqueARappeler = false;
                // A recall is possible when any non-mini disc with a non-zero entity id belongs to
                // the seat.
                if (trouve && snapshot.Discs != null)
                    for (int i = 0; i < snapshot.Discs.Length; i++)
                        if (snapshot.Discs[i].EntityId != 0 &&
                            snapshot.Discs[i].OwnerSlot == siege &&
                            !snapshot.Discs[i].IsMiniDisc)
                        {
                            DisqueARappeler = true;
                            break;
                        }
                PlayerMotorState motor = snapshot.SelfMotorState;
                // Dash readiness combines the snapshot's actor flags with the local motor state,
                // and any blocking state makes it false.
                DashDisponible = Vivant && motor.canDash && !siegeActeur.IsDashing &&
                    !siegeActeur.IsStunned && !motor.isFrozen && !motor.isLunging &&
                    !motor.isShowingOff && !motor.isSpawningIn;

                // Reporting needs an active client, a matchmade game, a known match identity, and
                // a human local seat that is present, alive and in a playable round.
                bool actif = clientActif && matchmade && !string.IsNullOrEmpty(partie) &&
                    HumainLocal && trouve && MancheJouable && Vivant;
                bool dashActuel = siegeActeur.IsDashing;
                bool rappelActuel = siegeActeur.RetrieveCharge > 0 ||
                    snapshot.SelfActionState.retrieveCharge > 0f;
                var actions = Actions.Aucune;
                // Only changes since the previous primed snapshot count: dashing going from false
                // to true yields Foncer, and recall charge going from zero to positive yields
                // Rappeler.
                if (actif && Amorce && !nouvelleManche)
                {
                    if (!dash && dashActuel)
                        actions |= Actions.Foncer;
                    if (!rappel && rappelActuel)
                        actions |= Actions.Rappeler;
                }
                else
                {
                    // While unprimed or on a new round, the current server tick and latest event
                    // id become the baseline, so events already issued are not reported.
                    tickAmorcage = snapshot.ServerTick;
                    plancherEvenement = Math.Max(plancherEvenement,
                        snapshot.Match.LatestEventId);
                    dernierEvenement = Math.Max(dernierEvenement, plancherEvenement);
                }
                // Priming follows the active state, so the earliest snapshot able to report is the
                // one after an active snapshot in the same round.
                Amorce = actif;
                dash = dashActuel;
                rappel = rappelActuel;
                dernierSnapshot = snapshot.SnapshotTick;
                dernierServeur = snapshot.ServerTick;
                return actions;
            }

            internal Actions ObserverEvenement(PlayableOnlineEventFrame evt,
                bool clientActif, byte bots)
            {
                // An event must exceed both the floor and the last seen id, and each accepted id
                // becomes the new last, so one event is handled at most once.
                if (evt.EventId <= plancherEvenement || evt.EventId <= dernierEvenement)
                    return Actions.Aucune;
                dernierEvenement = evt.EventId;
                // Round starts, boundary shrink changes, and the tracked seat's death, respawn,
                // round end or match end rearm at this event, so the next snapshot re-baselines
                // before anything is reported.
                if (evt.Type == PlayableOnlineEventType.RoundStarted ||
                    evt.Type == PlayableOnlineEventType.LevelBoundaryShrinkStarted ||
                    evt.Type == PlayableOnlineEventType.LevelBoundaryShrinkStopped ||
                    (evt.SubjectSlot == Siege &&
                     (evt.Type == PlayableOnlineEventType.PlayerDied ||
                      evt.Type == PlayableOnlineEventType.PlayerRespawned ||
                      evt.Type == PlayableOnlineEventType.RoundEnded ||
                      evt.Type == PlayableOnlineEventType.MatchEnded)))
                {
                    Reamorcer(evt.EventId);
                    return Actions.Aucune;
                }
                // An inactive client, an unset seat or a bot-controlled seat drops priming, so the
                // next snapshot must re-baseline.
                if (!clientActif || Siege < 0 || (bots & 1 << Siege) != 0)
                {
                    Amorce = false;
                    return Actions.Aucune;
                }
                // The event must belong to the tracked seat and round, with a server tick after
                // the priming baseline and not before the latest snapshot; priming at tick 100
                // rejects an event at tick 100.
                if (!Amorce || !MatchmakingNormal || !HumainLocal || !MancheJouable ||
                    !Vivant || evt.SubjectSlot != Siege || evt.RoundNumber != Manche ||
                    evt.ServerTick <= tickAmorcage || evt.ServerTick < dernierServeur)
                    return Actions.Aucune;
                if (evt.Type == PlayableOnlineEventType.DiscThrown)
                    return Actions.Lancer;
                if (evt.Type == PlayableOnlineEventType.PlayerAttacked)
                    return Actions.Frapper;
                return Actions.Aucune;
            }
        }

        /// <summary>
        /// Adapter registered by Brancher that forwards each interface callback to the matching
        /// static method.
        /// </summary>
        private sealed class Observateur : IOnlineCombatObserver
        {
            public void ObserveCombatSnapshot(PlayableOnlineMatchBootstrap source,
                PlayableOnlineRuntime reseau, GameManager partie, uint epoqueRevanche,
                in PlayableOnlineSnapshotFrame snapshot)
            {
                ObserverSnapshot(source, reseau, partie, epoqueRevanche, in snapshot);
            }

            public void ObserveCombatEvent(PlayableOnlineMatchBootstrap source,
                in PlayableOnlineEventFrame evt)
            {
                ObserverEvenement(source, in evt);
            }

            public void RearmCombatObservation(PlayableOnlineMatchBootstrap source, uint ancre)
            {
                Reamorcer(source, ancre);
            }

            public void ForgetCombatObservation(PlayableOnlineMatchBootstrap source)
            {
                Oublier(source);
            }
        }
    }
}
