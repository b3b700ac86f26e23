/*
 * Drives the client's attempts to rejoin a playable match as a state machine. Losses and
 * home-screen resumes enter through TakeLoss and BeginFromHome. The host's Tick runs deferred
 * teardown and end-of-session work, starts attempts once they are due, and cancels any stage that
 * runs too long. Each attempt requests a ticket (unless a kept ticket and tunnel can be reused, or
 * the target is inert), resolves the address, then connects; lobby callbacks then report
 * admission, seating or failure. Asynchronous replies carry the generation they started under and
 * are dropped once it has moved on. Failures go through Fail, which either reschedules with a
 * delay or calls Finish to mask the reference and end the session; change notifications are queued
 * by Raise and published only at the end of Tick.
 */
using System;
using System.Globalization;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Orchestre la campagne de reprise d'une fiche playable cote client.
    ///
    /// Etats : Idle -> Scheduled -> RequestingTicket -> ResolvingEndpoint -> Connecting
    ///         -> (Waiting, verrou local tenu) | Scheduled | Idle.
    /// Aucun nom UnityEngine ici : les effets (connexion, bus, DNS, cloture du runtime
    /// partage) traversent <see cref="IOnlineRejoinEffects"/>, ce qui maintient la
    /// machine directement testable.
    /// </summary>
    public sealed class OnlineRejoinSession
    {
        // Garde d'etapes lentes : au-dela, la tentative en cours est annulee et replanifiee.
        public const double StageSafetySeconds = 45.0;

        /// <summary>
        /// Every outside side effect goes through this object: clock, connection, ticket request,
        /// DNS and ending the shared runtime. The constructor refuses null.
        /// </summary>
        private readonly IOnlineRejoinEffects effects;

        /// <summary>
        /// Retry bookkeeping for one target. EnsureLoop rebuilds it when the target key changes. It
        /// stays null until the first EnsureLoop, which is why AttemptsStarted and FailedAttempts
        /// fall back to 0.
        /// </summary>
        private OnlineRejoinLoop loop;
        /// <summary>
        /// Key of the target the current loop was built for, compared ordinally in EnsureLoop.
        /// </summary>
        private string loopKey;
        /// <summary>
        /// Ephemeral join key owned by this session. It is released only through DisposeKey, which
        /// clears the field before disposing.
        /// </summary>
        private JoinEphemeralKey key;
        /// <summary>
        /// Set once a ticket has been issued for key's public key. A bound key is never sent with
        /// another ticket request: NeedsFreshKey and StartAttempt replace it first.
        /// </summary>
        private bool keyBound;
        /// <summary>
        /// Set by Raise and cleared by FlushChanged, so several changes within one Tick produce a
        /// single Changed call.
        /// </summary>
        private bool changePending;

        // Coordonnees du tunnel du billet courant, gardees pour reconnecter avec le
        // meme billet tant qu'il reste valide.
        private string ticketHost;
        /// <summary>
        /// A port of 0, together with a null ticketHost, means no tunnel is kept; the three ticket
        /// fields are always cleared together.
        /// </summary>
        private ushort ticketPort;
        private IdentiteDuServeurDePartie ticketIdentity;

        /// <summary>
        /// Incremented by every transition that must invalidate in-flight callbacks. For example,
        /// an attempt that captured 7 has its DNS reply ignored if Abandon has moved this to 8 in
        /// the meantime.
        /// </summary>
        private int generation;
        /// <summary>
        /// Set by a non-terminal TakeLoss and consumed by the next Tick, so TearDownLostSession
        /// runs outside the loss report itself; pendingLossReason carries the reason it receives.
        /// </summary>
        private bool teardownPending;
        private string pendingLossReason;
        /// <summary>
        /// A terminal loss defers EndSession to the next Tick; the outcome and decision to pass are
        /// stored in the two fields below.
        /// </summary>
        private bool endPending;
        private OnlineRejoinOutcome pendingEndOutcome;
        private OnlineRejoinDecision pendingEndDecision;
        /// <summary>
        /// Passed by reference to effects.JoinKeyPending, which may update it. It is reset whenever
        /// a campaign restarts or the key is thrown away.
        /// </summary>
        private bool joinKeyBackgroundRequested;
        /// <summary>
        /// NaN outside the timed stages. The StageSafetySeconds check in TickCampaign is skipped
        /// while it is NaN.
        /// </summary>
        private double stageStartedAtSeconds = double.NaN;

        public OnlineRejoinSession(IOnlineRejoinEffects effects)
        {
            this.effects = effects ?? throw new ArgumentNullException(nameof(effects));
        }

        public OnlineRejoinStage Stage { get; private set; } = OnlineRejoinStage.Idle;
        public OnlineRejoinOutcome LastOutcome { get; private set; } = OnlineRejoinOutcome.None;

        /// <summary>Cause technique courte de la derniere bascule, ou vide si aucune.</summary>
        public string Cause { get; private set; } = string.Empty;

        public OnlineRejoinTarget Target { get; private set; }
        public OnlineRejoinLoop Loop => loop;
        /// <summary>
        /// NaN means no attempt time is set. After a non-terminal loss it stays NaN until Tick has
        /// run the teardown and added the loop's delay.
        /// </summary>
        public double NextAttemptAtSeconds { get; private set; } = double.NaN;
        public int AttemptsStarted => loop != null ? loop.AttemptsStarted : 0;
        public int FailedAttempts => loop != null ? loop.FailedAttempts : 0;

        /// <summary>True tant que la session tient la partie en main : reprise, montage,
        /// fin de campagne en attente ou teardown differe d'une chute.</summary>
        public bool Active => Stage != OnlineRejoinStage.Idle || teardownPending || endPending;

        /// <summary>
        /// The four in-flight stages. Waiting is excluded: the server has admitted the client and
        /// the session is only waiting to be seated.
        /// </summary>
        public bool Reconnecting => Stage == OnlineRejoinStage.Scheduled
                                    || Stage == OnlineRejoinStage.RequestingTicket
                                    || Stage == OnlineRejoinStage.ResolvingEndpoint
                                    || Stage == OnlineRejoinStage.Connecting;

        public double SecondsUntilNextAttempt
        {
            get
            {
                // Returns 0 when no attempt is scheduled, and is clamped at 0 once overdue. With
                // NextAttemptAtSeconds 12.5: at 10 it returns 2.5, and at 13 it returns 0.
                if (Stage != OnlineRejoinStage.Scheduled || double.IsNaN(NextAttemptAtSeconds))
                {
                    return 0.0;
                }
                return Math.Max(0.0, NextAttemptAtSeconds - effects.NowSeconds);
            }
        }

        /// <summary>
        /// Raised at most once per Tick, from FlushChanged, never directly by the transitions.
        /// </summary>
        public event Action<OnlineRejoinSession> Changed;

        // ------------------------------------------------------------ entrees --

        /// <summary>La session a signale une chute : une chute terminale masque la reference
        /// et clot la campagne ; sinon une reconnexion est planifiee apres le teardown.</summary>
        public OnlineRejoinLossVerdict TakeLoss(OnlineRejoinTarget target, string reason, out OnlineRejoinDecision decision)
        {
            // Stays default on every path that returns before the loop classifies the loss.
            decision = default;
            // A terminal end is already queued; the new loss changes nothing and is reported as
            // Ended.
            if (endPending)
            {
                return OnlineRejoinLossVerdict.Ended;
            }
            // A loss reported while reconnecting, or before the previous teardown has run, is
            // absorbed. The campaign goes on and the loop does not observe a second loss.
            if (Reconnecting || teardownPending)
            {
                // Effet proprietaire du diagnostic :
                // [SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_ABSORBED
                // stage=<stage> reported=<token>
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_ABSORBED stage="
                                      + Label(Stage) + " reported=" + OnlineRejoinClientPolicy.ExtractLossToken(reason));
                return OnlineRejoinLossVerdict.Reconnect;
            }
            // While Waiting (admitted but not yet seated), the held Target takes precedence over
            // the caller's target, so the campaign keeps its own reference.
            OnlineRejoinTarget reprise = Stage == OnlineRejoinStage.Waiting && Target != null ? Target : target;
            // With no viable target the session state is left untouched and the caller handles the
            // loss itself.
            if (reprise == null || !reprise.IsViable)
            {
                return OnlineRejoinLossVerdict.NotHandled;
            }
            // Reuses the loop and its counters when the key matches; otherwise starts a fresh loop
            // and forgets the key and tunnel of the previous target.
            EnsureLoop(reprise);
            decision = loop.ObserveLoss(OnlineRejoinClientPolicy.ClassifySessionLoss(reason));
            Target = reprise;
            Cause = decision.Cause ?? string.Empty;
            // The generation bump and key disposal make any reply from an earlier attempt stale,
            // and force a new key for the next ticket.
            generation++;
            DisposeKey();
            joinKeyBackgroundRequested = false;

            // A terminal loss masks the reference, so BeginFromHome will refuse this target
            // afterwards.
            if (decision.IsTerminal)
            {
                // Effet proprietaire du diagnostic :
                // [SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_TERMINAL <decision>
                // masque=1 [mode=inerte | match=<id>]
                OnlineRejoinMatchMask.Mask(reprise.Key, decision.Cause);
                Stage = OnlineRejoinStage.Idle;
                NextAttemptAtSeconds = double.NaN;
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_TERMINAL " + decision.ToString()
                                      + " masque=1" + (reprise.Inert ? " mode=inerte" : " match=" + reprise.MatchId));
                // These two causes return NotHandled without setting endPending, so EndSession is
                // left to the caller rather than issued by Tick.
                if (string.Equals(decision.Cause, "session-terminale", StringComparison.Ordinal)
                    || string.Equals(decision.Cause, "fin-de-partie-vue", StringComparison.Ordinal))
                {
                    // Une fin de session ou de partie deja vue est laissee au flux normal
                    // de l'appelant.
                    LastOutcome = OnlineRejoinOutcome.Terminal;
                    Raise();
                    return OnlineRejoinLossVerdict.NotHandled;
                }
                // Mapping: cause voluntary-departure gives Departed, verdict TerminalUpdate gives
                // TerminalUpdate, and anything else gives Terminal.
                LastOutcome = string.Equals(decision.Cause, "voluntary-departure",
                                            StringComparison.Ordinal)
                    ? OnlineRejoinOutcome.Departed
                    : decision.Verdict == OnlineRejoinVerdict.TerminalUpdate
                        ? OnlineRejoinOutcome.TerminalUpdate
                        : OnlineRejoinOutcome.Terminal;
                // EndSession is not called here: the next TickCampaign issues it with the stored
                // outcome and decision.
                endPending = true;
                pendingEndOutcome = LastOutcome;
                pendingEndDecision = decision;
                Raise();
                return OnlineRejoinLossVerdict.Ended;
            }

            // Scheduled with a NaN time: the next Tick first runs the teardown and only then sets
            // the attempt time from loop.NextDelaySeconds.
            LastOutcome = OnlineRejoinOutcome.None;
            Stage = OnlineRejoinStage.Scheduled;
            NextAttemptAtSeconds = double.NaN;
            teardownPending = true;
            pendingLossReason = reason;
            // Effet proprietaire du diagnostic :
            // [SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_TAKEN <decision> [mode=inerte | match=<id>]
            // validation=<compteur>/2
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_LOSS_TAKEN " + decision.ToString()
                                  + (reprise.Inert ? " mode=inerte" : " match=" + reprise.MatchId)
                                  + " validation=" + loop.ValidationFailures + "/" + 2);
            Raise();
            return OnlineRejoinLossVerdict.Reconnect;
        }

        /// <summary>Reprend une fiche gardee depuis l'accueil. Refuse si une campagne est
        /// deja active, si la cible manque, est inerte ou si sa reference est masquee.</summary>
        public bool BeginFromHome(OnlineRejoinTarget target)
        {
            // TakeLoss accepts inert targets if they are viable, but a resume from home refuses
            // them.
            if (Active || target == null || target.Inert || OnlineRejoinMatchMask.IsMasked(target.Key))
            {
                return false;
            }
            EnsureLoop(target);
            // Unlike TakeLoss, which feeds the existing loop through ObserveLoss, a home resume
            // calls ResetCampaign before scheduling.
            loop.ResetCampaign();
            generation++;
            joinKeyBackgroundRequested = false;
            Target = target;
            LastOutcome = OnlineRejoinOutcome.None;
            Cause = "accueil";
            Stage = OnlineRejoinStage.Scheduled;
            // Due at once: no teardown is pending, so the next Tick finds now >=
            // NextAttemptAtSeconds and starts the attempt.
            NextAttemptAtSeconds = effects.NowSeconds;
            // Effet proprietaire du diagnostic :
            // [SOLVEDEXNet] PLAYABLE_REJOIN_FROM_HOME match=<id>.
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_FROM_HOME match=" + target.MatchId);
            Raise();
            return true;
        }

        /// <summary>Pompe du cycle hote : avance la campagne puis publie les changements.</summary>
        public void Tick()
        {
            // The campaign advances before the flush, so observers always see the state after this
            // step.
            TickCampaign(effects.NowSeconds);
            FlushChanged();
        }

        private void TickCampaign(double now)
        {
            // A deferred end takes the whole tick; neither teardown nor scheduling runs on the
            // same call.
            if (endPending)
            {
                endPending = false;
                effects.EndSession(pendingEndOutcome, pendingEndDecision);
                return;
            }
            // The teardown runs before any scheduling. If Stage is no longer Scheduled once
            // TearDownLostSession returns, the tick stops without setting an attempt time.
            if (teardownPending)
            {
                teardownPending = false;
                string reason = pendingLossReason;
                pendingLossReason = null;
                effects.TearDownLostSession(reason);
                if (Stage != OnlineRejoinStage.Scheduled)
                {
                    return;
                }
                // The delay counts from the teardown, not from the loss. With now = 100 and a
                // delay of 2, the attempt is due at 102.
                NextAttemptAtSeconds = now + loop.NextDelaySeconds();
                Raise();
            }
            switch (Stage)
            {
                case OnlineRejoinStage.Scheduled:
                    // Starts once the time is set and reached, unless a fresh key is needed and
                    // effects reports the key as still pending; the check then repeats every Tick.
                    // JoinKeyPending is only called when NeedsFreshKey is true.
                    if (!double.IsNaN(NextAttemptAtSeconds) && now >= NextAttemptAtSeconds
                        && !(NeedsFreshKey(now) && effects.JoinKeyPending(ref joinKeyBackgroundRequested)))
                    {
                        StartAttempt(now);
                    }
                    break;
                case OnlineRejoinStage.RequestingTicket:
                case OnlineRejoinStage.ResolvingEndpoint:
                case OnlineRejoinStage.Connecting:
                    // Stage timeout. A stage entered at 10 is cancelled at 55. The generation is
                    // bumped before CancelAttempt so that callbacks set off by the cancel are
                    // ignored; Fail then reschedules with a Retry whose cause names the stuck
                    // stage.
                    if (!double.IsNaN(stageStartedAtSeconds) && now - stageStartedAtSeconds >= StageSafetySeconds)
                    {
                        OnlineRejoinStage bloquee = Stage;
                        generation++;
                        effects.CancelAttempt();
                        Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry,
                            "delai-etape:" + Label(bloquee), 0.0, false));
                    }
                    break;
            }
        }

        /// <summary>Le lobby a signale l'echec durable d'une tentative.</summary>
        public void OnAttemptFailed(string failureReason, JoinAdmissionReason refusal)
        {
            // Passes ticketConsumed = false, so the kept key and tunnel stay available for reuse.
            OnAttemptFailed(failureReason, refusal, false);
        }

        /// <summary><paramref name="ticketConsumed"/> note que le billet a ete consomme :
        /// la cle et le tunnel gardes sont alors oublies.</summary>
        public void OnAttemptFailed(string failureReason, JoinAdmissionReason refusal, bool ticketConsumed)
        {
            // Only meaningful while Connecting; late or repeated reports in any other stage are
            // ignored.
            if (Stage != OnlineRejoinStage.Connecting)
            {
                return;
            }
            // A consumed ticket cannot be presented again, so the key and tunnel are forgotten and
            // the next attempt requests a new ticket.
            if (ticketConsumed)
            {
                loop.OnTicketConsumed();
                DisposeKey();
                ticketHost = null;
                ticketPort = 0;
                ticketIdentity = null;
            }
            Fail(OnlineRejoinClientPolicy.ClassifyLobbyFailure(failureReason, refusal));
        }

        /// <summary>Le serveur a envoye RejoinAccepted : verrou local tenu.</summary>
        public void OnAttemptAdmitted()
        {
            // Admission only counts while Connecting; a stale admission after a timeout or abandon
            // is ignored.
            if (Stage != OnlineRejoinStage.Connecting)
            {
                return;
            }
            // The ticket has served its purpose, so the key and tunnel are released. The
            // generation bump drops any callback still pending for this attempt.
            loop.OnAdmitted();
            DisposeKey();
            ticketHost = null;
            ticketPort = 0;
            ticketIdentity = null;
            generation++;
            // EnterStage starts the stage clock, but TickCampaign applies the StageSafetySeconds
            // guard only to the three in-flight stages, never to Waiting.
            EnterStage(OnlineRejoinStage.Waiting, effects.NowSeconds);
            Cause = "admis";
            // Effet proprietaire du diagnostic :
            // [SOLVEDEXNet] PLAYABLE_REJOIN_ADMITTED attempts=<n> [match=<id> | mode=inerte]
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_ADMITTED attempts=" + loop.AttemptsStarted
                                  + (Target != null && !Target.Inert ? " match=" + Target.MatchId : " mode=inerte"));
            Raise();
        }

        /// <summary>La reprise a quitte l'etat intermediaire : le montage est acquis.</summary>
        public void OnSeated()
        {
            // Seating only completes a campaign that was admitted; in any other stage the call is
            // ignored.
            if (Stage != OnlineRejoinStage.Waiting)
            {
                return;
            }
            // The campaign ends as Resumed. Target and the loop are kept, so a later loss while
            // Idle starts from the caller's target again.
            loop.OnResumed();
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            LastOutcome = OnlineRejoinOutcome.Resumed;
            Cause = "main-reprise";
            // Effet proprietaire du diagnostic :
            // [SOLVEDEXNet] PLAYABLE_REJOIN_RESUMED attempts=<n> validation=<compteur>
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_RESUMED attempts=" + loop.AttemptsStarted
                                  + " validation=" + loop.ValidationFailures);
            Raise();
        }

        /// <summary>Abandon utilisateur : annule la tentative en cours sans masquer la
        /// reference, puis clot la session.</summary>
        public bool Abandon(string cause)
        {
            // Returns false when nothing is held, so repeated calls do nothing.
            if (!Active)
            {
                return false;
            }
            // The generation bump comes before CancelAttempt so callbacks from the cancelled
            // attempt are dropped. Unlike CompleteDeparture, no reference is masked.
            generation++;
            DisposeKey();
            joinKeyBackgroundRequested = false;
            effects.CancelAttempt();
            teardownPending = false;
            pendingLossReason = null;
            endPending = false;
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            LastOutcome = OnlineRejoinOutcome.Abandoned;
            Cause = string.IsNullOrEmpty(cause) ? "abandon" : cause;
            // Effet proprietaire du diagnostic :
            // [SOLVEDEXNet] PLAYABLE_REJOIN_ABANDONED cause=<token> attempts=<n> masque=0
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_ABANDONED cause=" + Cause
                                  + " attempts=" + (loop == null ? 0 : loop.AttemptsStarted) + " masque=0");
            // The notification is only queued; it is published at the next Tick's flush, while
            // EndSession runs synchronously right after.
            Raise();
            effects.EndSession(OnlineRejoinOutcome.Abandoned,
                OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, Cause, 0.0, false));
        return true;
        }

        /// <summary>Le joueur a quitte volontairement la reprise : la tentative est annulee,
        /// la reference tenue (ou a defaut <paramref name="target"/>) est masquee et la
        /// session est close.</summary>
        public void CompleteDeparture(OnlineRejoinTarget target)
        {
            // Unlike Abandon, there is no Active check: the held Target, or else the argument, is
            // masked whenever one exists, and the session is ended immediately.
            OnlineRejoinTarget masquee = Target ?? target;
            generation++;
            DisposeKey();
            joinKeyBackgroundRequested = false;
            effects.CancelAttempt();
            teardownPending = false;
            pendingLossReason = null;
            endPending = false;
            if (masquee != null)
            {
                OnlineRejoinMatchMask.Mask(masquee.Key, "voluntary-departure");
            }
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            LastOutcome = OnlineRejoinOutcome.Departed;
            Cause = "voluntary-departure";
            // Effet proprietaire du diagnostic :
            // [SOLVEDEXNet] PLAYABLE_REJOIN_DEPARTED masque=<0|1> [match=<id>]
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_DEPARTED masque="
                                  + (masquee == null ? 0 : 1)
                                  + (masquee != null && !masquee.Inert ? " match=" + masquee.MatchId : string.Empty));
            Raise();
            effects.EndSession(OnlineRejoinOutcome.Departed,
                OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "voluntary-departure", 0.0, false));
        }

        /// <summary>Remet la session au repos sans clore le runtime ; la cause n'est notee
        /// que si une campagne etait active.</summary>
        public void Reset(string cause)
        {
            // Active is read before everything is cleared, so the cause, log line and notification
            // appear only if a campaign was running. No attempt is cancelled and EndSession is not
            // called.
            bool etait = Active;
            generation++;
            DisposeKey();
            joinKeyBackgroundRequested = false;
            teardownPending = false;
            pendingLossReason = null;
            endPending = false;
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            if (etait)
            {
                Cause = string.IsNullOrEmpty(cause) ? "session-fermee" : cause;
                // Effet proprietaire du diagnostic : [SOLVEDEXNet] PLAYABLE_REJOIN_RESET cause=<token>
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_RESET cause=" + Cause);
                Raise();
            }
        }

        // ------------------------------------------------------------ effets --

        private bool NeedsFreshKey(double now)
        {
            // Inert targets never use a key, and without a loop nothing can be judged.
            OnlineRejoinTarget reprise = Target;
            if (reprise == null || reprise.Inert || loop == null)
            {
                return false;
            }
            // Same reuse test as StartAttempt: a still-valid ticket with its key and a known
            // tunnel needs no new key.
            if (!loop.NeedsNewTicket(now) && key != null && !string.IsNullOrEmpty(ticketHost))
            {
                return false;
            }
            // Otherwise a key is needed when there is none, or when the current one is already
            // bound to an issued ticket. An unbound key left over from a failed request is reused
            // as is.
            return key == null || keyBound;
        }

        private void StartAttempt(double now)
        {
            // attemptGeneration is captured after the bump; every callback of this attempt
            // compares against it.
            loop.BeginAttempt();
            generation++;
            int attemptGeneration = generation;
            OnlineRejoinTarget reprise = Target;

            // An inert target connects to its own host and port, with no ticket and no key. The
            // null ticket also means no key lease is taken in OnEndpointResolved.
            if (reprise.Inert)
            {
                EnterStage(OnlineRejoinStage.ResolvingEndpoint, now);
                Raise();
                effects.ResolveEndpoint(reprise.Host, address =>
                    OnEndpointResolved(attemptGeneration, address, reprise.Port, null, null));
                return;
            }

            if (!loop.NeedsNewTicket(now) && key != null && !string.IsNullOrEmpty(ticketHost))
            {
                // Billet garde encore valide et tunnel connu : seule l'adresse est
                // resolue a nouveau.
                string ticket = loop.Ticket;
                ushort port = ticketPort;
                IdentiteDuServeurDePartie identite = ticketIdentity;
                EnterStage(OnlineRejoinStage.ResolvingEndpoint, now);
                Raise();
                effects.ResolveEndpoint(ticketHost, address =>
                    OnEndpointResolved(attemptGeneration, address, port, ticket, identite));
                return;
            }

            // From here a new ticket is needed: the kept one is dropped, and the key is replaced
            // if it is missing or already bound.
            loop.DiscardTicket();
            if (key == null || keyBound)
            {
                DisposeKey();
                JoinEphemeralKey generee;
                try
                {
                    generee = effects.CreateJoinKey();
                }
                catch (Exception exception)
                {
                    Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket,
                        "cle-impossible:" + exception.GetType().Name, 0.0, true));
                    return;
                }
                if (generee == null)
                {
                    Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket,
                        "cle-impossible", 0.0, true));
                    return;
                }
                key = generee;
            }
            string publicKey = key.PublicKeyBase64;
            EnterStage(OnlineRejoinStage.RequestingTicket, now);
            Raise();
            effects.RequestTicket(reprise.MatchId, publicKey, reply => OnTicketReply(attemptGeneration, reply));
        }

        private void OnTicketReply(int attemptGeneration, OnlineRejoinTicketReply reply)
        {
            // A stale reply, or one arriving after the stage moved on, is ignored.
            if (attemptGeneration != generation || Stage != OnlineRejoinStage.RequestingTicket)
            {
                return;
            }
            if (!reply.Success)
            {
                Fail(OnlineRejoinClientPolicy.ClassifyRejoinTicketFailure(
                    reply.Status, reply.ReasonCode, reply.RetryAfterSeconds));
                return;
            }
            // Coherence checks: the match id must equal the target's (ordinal comparison), ticket
            // and host must be non-empty, and the port must be non-zero. Any miss discards the
            // ticket and key through RetryWithNewTicket.
            if (Target == null || !string.Equals(reply.MatchId, Target.MatchId, StringComparison.Ordinal)
                || string.IsNullOrEmpty(reply.Ticket) || string.IsNullOrEmpty(reply.Host) || reply.Port == 0)
            {
                Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket, "billet-incoherent", 0.0, true));
                return;
            }
            // When the policy refuses the server's protocol version, its decision goes to Fail
            // before any connection is opened.
            if (OnlineRejoinClientPolicy.TryRefuseOtherProtocol(reply.ProtocolVersion, out OnlineRejoinDecision ecart))
            {
                // Version differente refusee avant toute connexion.
                UnityEngine.Debug.Log("[SOLVEDEXNet] REJOIN_TICKET_OTHER_PROTOCOL"
                                      + " match=" + reply.MatchId
                                      + " proto=" + reply.ProtocolVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                      + " client=" + OnlineRejoinClientPolicy.ClientProtocolVersion
                                      .ToString(System.Globalization.CultureInfo.InvariantCulture)
                                      + " action=terminal-sans-connexion");
                Fail(ecart);
                return;
            }
            double now = effects.NowSeconds;
            // Records the ticket with its TTL measured from now. Marking the key bound stops it
            // being sent with another ticket request.
            loop.OnTicketIssued(reply.Ticket, reply.TicketTtlSeconds, now);
            keyBound = true;
            ticketHost = reply.Host;
            ticketPort = reply.Port;
            ticketIdentity = reply.ServerIdentity;
            string ticket = reply.Ticket;
            ushort port = reply.Port;
            IdentiteDuServeurDePartie identite = reply.ServerIdentity;
            EnterStage(OnlineRejoinStage.ResolvingEndpoint, now);
            Raise();
            effects.ResolveEndpoint(ticketHost, address =>
                OnEndpointResolved(attemptGeneration, address, port, ticket, identite));
        }

        private void OnEndpointResolved(int attemptGeneration, string address, ushort port, string ticket, IdentiteDuServeurDePartie identite)
        {
            // Same staleness guard as for ticket replies.
            if (attemptGeneration != generation || Stage != OnlineRejoinStage.ResolvingEndpoint)
            {
                return;
            }
            // An empty address is treated as a network Retry; the ticket and tunnel are kept for
            // the next attempt.
            if (string.IsNullOrEmpty(address))
            {
                Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "reseau:adresse-introuvable", 0.0, false));
                return;
            }
            // A ticketed attempt takes its own lease on the key. A missing key, or one already
            // disposed (signalled by ObjectDisposedException), fails with RetryWithNewTicket.
            JoinEphemeralKey cleBail = null;
            if (ticket != null)
            {
                // Une tentative avec billet emporte un bail sur la cle liee.
                try
                {
                    cleBail = key != null ? key.Retain() : null;
                }
                catch (ObjectDisposedException)
                {
                    cleBail = null;
                }
                if (cleBail == null)
                {
                    Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket, "cle-liberee", 0.0, true));
                    return;
                }
            }
            // The stage is set to Connecting before BeginAttempt, so a synchronous OnAttemptFailed
            // or OnAttemptAdmitted from effects passes its stage guard.
            EnterStage(OnlineRejoinStage.Connecting, effects.NowSeconds);
            Raise();
            OnlineRejoinAttempt attente = new OnlineRejoinAttempt
            {
                Address = address,
                Port = port,
                Ticket = ticket,
                ServerIdentity = identite,
                KeyLease = cleBail,
                ExpectedSlot = Target.ExpectedSlot,
                ExpectedActorCount = Target.ExpectedActorCount,
            };
            bool tentee = effects.BeginAttempt(attente);
            // Fails only if the attempt was refused and no callback has already moved the state
            // on; the generation and stage checks detect such a callback.
            if (!tentee && attemptGeneration == generation && Stage == OnlineRejoinStage.Connecting)
            {
                // Tentative refusee localement avant tout envoi.
                Fail(OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "validation:tentative-refusee-localement", 0.0, true));
            }
        }

        private void Fail(OnlineRejoinDecision decision)
        {
            // The loop may turn the proposed decision into a different one; everything below acts
            // on the returned decision only.
            OnlineRejoinDecision final = loop.Observe(decision);
            Cause = final.Cause ?? string.Empty;
            generation++;
            if (final.IsTerminal)
            {
                Finish(final);
                return;
            }
            // RetryWithNewTicket drops the key and tunnel. A plain Retry keeps them, so the next
            // StartAttempt can reuse the ticket while the loop reports that no new ticket is
            // needed.
            if (final.Verdict == OnlineRejoinVerdict.RetryWithNewTicket)
            {
                DisposeKey();
                ticketHost = null;
                ticketPort = 0;
                ticketIdentity = null;
            }
            double delai = loop.NextDelaySeconds();
            Stage = OnlineRejoinStage.Scheduled;
            stageStartedAtSeconds = double.NaN;
            // With a delay of 1.5 and now = 20, the next attempt is due at 21.5; the log prints
            // the delay as 1.5 using invariant culture.
            NextAttemptAtSeconds = effects.NowSeconds + delai;
            // Effet proprietaire du diagnostic :
            // [SOLVEDEXNet] PLAYABLE_REJOIN_RETRY <decision> failed=<n> nextSeconds=<s>
            // billet=<neuf|garde>
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_RETRY " + final.ToString()
                                  + " failed=" + loop.FailedAttempts
                                  + " nextSeconds=" + delai.ToString("0.###", CultureInfo.InvariantCulture)
                                  + " billet=" + (loop.HasTicket ? "garde" : "neuf"));
            Raise();
        }

        private void Finish(OnlineRejoinDecision final)
        {
            // Unlike a terminal TakeLoss, which defers EndSession to Tick, this calls it at once,
            // after releasing the key and tunnel, cancelling and masking the reference.
            DisposeKey();
            ticketHost = null;
            ticketPort = 0;
            ticketIdentity = null;
            effects.CancelAttempt();
            if (Target != null)
            {
                OnlineRejoinMatchMask.Mask(Target.Key, final.Cause);
            }
            Stage = OnlineRejoinStage.Idle;
            stageStartedAtSeconds = double.NaN;
            NextAttemptAtSeconds = double.NaN;
            LastOutcome = final.Verdict == OnlineRejoinVerdict.TerminalUpdate
                ? OnlineRejoinOutcome.TerminalUpdate
                : OnlineRejoinOutcome.Terminal;
            // Effet proprietaire du diagnostic :
            // [SOLVEDEXNet] PLAYABLE_REJOIN_STOPPED <decision> attempts=<n> masque=1
            // [mode=inerte | match=<id>]
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_STOPPED " + final.ToString()
                                  + " attempts=" + loop.AttemptsStarted
                                  + " masque=1"
                                  + (Target != null && !Target.Inert ? " match=" + Target.MatchId : " mode=inerte"));
            Raise();
            effects.EndSession(LastOutcome, final);
        }

        // ------------------------------------------------------------ mecanique --

        private void EnsureLoop(OnlineRejoinTarget target)
        {
            // The same key keeps the loop and its ticket state. A different key drops the key and
            // tunnel bound to the old target and starts a new loop for the new target's inert
            // flag.
            if (loop != null && string.Equals(loopKey, target.Key, StringComparison.Ordinal))
            {
                return;
            }
            DisposeKey();
            ticketHost = null;
            ticketPort = 0;
            ticketIdentity = null;
            loop = new OnlineRejoinLoop(target.Inert);
            loopKey = target.Key;
        }

        private void EnterStage(OnlineRejoinStage stage, double now)
        {
            // Starts the safety clock for the new stage and clears any scheduled time, since the
            // stage is no longer Scheduled.
            Stage = stage;
            stageStartedAtSeconds = now;
            NextAttemptAtSeconds = double.NaN;
        }

        private void DisposeKey()
        {
            // The field and keyBound are cleared before Dispose, so key never refers to a disposed
            // object. Leases obtained through Retain are held by the attempts that took them.
            JoinEphemeralKey ancienne = key;
            key = null;
            keyBound = false;
            if (ancienne != null)
            {
                ancienne.Dispose();
            }
        }

        /// <summary>Coalesce les notifications : au plus une a la fois, differee a
        /// <see cref="FlushChanged"/>.</summary>
        private void Raise()
        {
            changePending = true;
        }

        /// <summary>Publie la notification en attente ; une exception d'un observateur
        /// est journalisee sans interrompre la campagne.</summary>
        private void FlushChanged()
        {
            if (!changePending)
            {
                return;
            }
            // The flag is cleared before the handler runs, so a Raise triggered from inside a
            // handler is kept for the next flush.
            changePending = false;
            // The delegate is copied once so that subscribers changing during the call do not
            // affect this invocation.
            Action<OnlineRejoinSession> handler = Changed;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(this);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogError("[SOLVEDEXNet] PLAYABLE_REJOIN_OBSERVER_THREW type="
                                           + exception.GetType().Name + " message=" + exception.Message);
            }
        }

        /// <summary>
        /// Short tokens used in log lines and in the delai-etape cause; unknown values map to
        /// inconnu.
        /// </summary>
        public static string Label(OnlineRejoinStage stage)
        {
            switch (stage)
            {
                case OnlineRejoinStage.Idle: return "repos";
                case OnlineRejoinStage.Scheduled: return "planifie";
                case OnlineRejoinStage.RequestingTicket: return "billet";
                case OnlineRejoinStage.ResolvingEndpoint: return "adresse";
                case OnlineRejoinStage.Connecting: return "poignee";
                case OnlineRejoinStage.Waiting: return "attente";
                default: return "inconnu";
            }
        }

        /// <summary>
        /// Outcome tokens for display or logs; unknown values map to inconnue.
        /// </summary>
        public static string Label(OnlineRejoinOutcome outcome)
        {
            switch (outcome)
            {
                case OnlineRejoinOutcome.None: return "aucune";
                case OnlineRejoinOutcome.Resumed: return "reprise";
                case OnlineRejoinOutcome.Terminal: return "terminale";
                case OnlineRejoinOutcome.TerminalUpdate: return "mise-a-jour";
                case OnlineRejoinOutcome.Abandoned: return "abandon";
                case OnlineRejoinOutcome.Departed: return "depart";
                default: return "inconnue";
            }
        }
    }
}
