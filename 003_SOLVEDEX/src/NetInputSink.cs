/*
 * Turns network commands for one seat into the per-frame fields of the `PlayerInput` on the same
 * GameObject. `ApplyCommand` checks a command without changing any state, then checks capacity,
 * and only then admits its explicit causal edges and up to three redundant input frames, oldest
 * first. Each admitted frame queues its move for its tick and refreshes the continuous aim,
 * throw-held and wave state. A frame with dash, attack or throw bits also becomes a causal edge in
 * a bounded pending queue. `FixedUpdate` consumes one queued move per physics step and latches the
 * oldest edge once the motor has reached its tick; the following `Update` writes that edge into
 * `PlayerInput` for one frame, and otherwise writes the continuous state. A static registry maps
 * seats to sinks, and `FailClosed`, `NeutralizeForPresencePause` and `SeedForHandback` reset the
 * queues for ownership changes.
 */
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

/// <summary>
/// Pont input réseau. Ce composant reste sur le même GameObject que PlayerInput. À chaque
/// Update, il injecte dans PlayerInput.inputXxx les actions reçues du réseau : aim, dash,
/// attack, throw et wave. Le mouvement est servi tick par tick en FixedUpdate.
///
/// DefaultExecutionOrder(-100) : ce composant s'exécute avant les scripts d'ordre par défaut.
///
/// Les inputs temporels, y compris Attack/Throw, passent par une file bornée. Le motor
/// et l'attaque réseau consomment donc le même historique.
/// </summary>
[DefaultExecutionOrder(-100)]
public class NetInputSink : MonoBehaviour
{
    /// <summary>
    /// A negative seat means unassigned: `Register` then leaves the registry untouched and
    /// `AttachInputObserver` installs a null observer.
    /// </summary>
    public int seatId = -1;

    /// <summary>
    /// File des vecteurs de mouvement désemballés, par tick — voir PlayerMotorInputConsumptionQueue.
    /// </summary>
    private readonly PlayerMotorInputConsumptionQueue motorMoveQueue =
        new PlayerMotorInputConsumptionQueue();

    /// <summary>
    /// Shared by all sinks and keyed by seat; a later `Register` for the same seat replaces the
    /// entry, and `Unregister` removes it only while it still points to this instance.
    /// </summary>
    private static Dictionary<int, NetInputSink> registry = new Dictionary<int, NetInputSink>();

    private PlayerInput playerInput;

    /// <summary>
    /// Continuous state taken from the newest applied frame and written into `PlayerInput` by
    /// `Update` whenever no edge is latched.
    /// </summary>
    private float aimX, aimY;
    private bool aimExplicit;
    /// <summary>
    /// Collects aim-change bits from non-causal frames until `Update` hands them out or the next
    /// admitted edge absorbs them.
    /// </summary>
    private bool aimChanged;
    private bool throwHeld;
    private bool wave;

    /// <summary>
    /// Bit layout of `InputFrame.buttons`: bits 1, 2 and 4 are one-shot causal actions (mask 7) and
    /// bits 8 to 64 are state flags. For example, buttons 66 is an attack edge that also carries
    /// aim-changed.
    /// </summary>
    private const byte DashButton = 1;
    private const byte AttackButton = 2;
    private const byte ThrowButton = 4;
    private const byte CausalButtonsMask = DashButton | AttackButton | ThrowButton;
    private const byte ThrowHeldButton = 8;
    private const byte WaveButton = 16;
    private const byte AimExplicitButton = 32;
    private const byte AimChangedButton = 64;

    /// <summary>
    /// Nombre maximal de fronts causaux en attente, front verrouillé compris.
    /// </summary>
    private const int MaxPendingEdges = 64;
    /// <summary>
    /// Dequantized copy of a causal frame; `Buttons` keeps only the causal bits, and the state
    /// flags are split into their own fields.
    /// </summary>
    private struct PendingEdgeFrame
    {
        public uint Tick;
        public float AimX;
        public float AimY;
        public byte Buttons;
        public bool AimExplicit;
        public bool AimChanged;
        public bool ThrowHeld;
        public bool Wave;
    }
    private readonly Queue<PendingEdgeFrame> pendingEdges = new Queue<PendingEdgeFrame>(MaxPendingEdges);
    private readonly PlayableOnlineCausalEdgeAdmission causalEdgeAdmission =
        new PlayableOnlineCausalEdgeAdmission();
    /// <summary>
    /// Set when `FixedUpdate` takes an edge off the pending queue, and consumed by the next
    /// `Update`. It still counts toward `MaxPendingEdges` through `PendingCausalEdgeCount`.
    /// </summary>
    private PendingEdgeFrame latchedEdge;
    private bool hasLatchedEdge;

    // Observability: last input frame tick applied for this seat.
    private uint lastAppliedInputTick;
    /// <summary>
    /// Separates "no frame applied yet" from a real `lastAppliedInputTick` of 0, so the first frame
    /// is never skipped as a duplicate.
    /// </summary>
    private bool hasAppliedInput;

    public uint LastAppliedInputTick { get { return lastAppliedInputTick; } }

    // Readiness of this seat's motor input gate, without exposing the consumption
    // queue itself: the last tick consumed by the motor, and whether a hole
    // appeared since the last acknowledged snapshot.
    public uint LastMotorAppliedInputTick { get { return motorMoveQueue.LastConsumedTick; } }
    public bool IsMotorInputPhaseAmbiguous { get { return motorMoveQueue.HoleSinceSnapshot; } }

    /// <summary>
    /// True only between the `FixedUpdate` that latched a dash edge and the `Update` that applies
    /// it.
    /// </summary>
    public bool HasLatchedDashEdgeAwaitingUpdate =>
        hasLatchedEdge && (latchedEdge.Buttons & DashButton) != 0;

    public bool HasLatchedAttackOrThrowEdgeAwaitingUpdate =>
        hasLatchedEdge && (latchedEdge.Buttons &
            (AttackButton | ThrowButton)) != 0;

    // Tick du dernier throw réseau appliqué à ce seat.
    private uint lastThrowInputTick;
    public uint LastThrowInputTick => lastThrowInputTick;

    private uint lastAttackInputTick;
    public uint LastAttackInputTick => lastAttackInputTick;
    /// <summary>
    /// Set when a throw edge enters the pending queue; `lastThrowInputTick` moves later, when
    /// `Update` actually applies it.
    /// </summary>
    private uint lastQueuedThrowInputTick;
    public uint LastQueuedThrowInputTick => lastQueuedThrowInputTick;
    public uint LastAcceptedCausalEdgeTick => causalEdgeAdmission.LastAcceptedTick;
    /// <summary>
    /// Counts the latched edge too, so the capacity check in `ApplyCommand` covers everything not
    /// yet written into `PlayerInput`.
    /// </summary>
    public int PendingCausalEdgeCount => pendingEdges.Count + (hasLatchedEdge ? 1 : 0);

    public void AcknowledgeMotorSnapshot() => motorMoveQueue.AcknowledgeSnapshot();

    public bool SetMotorInputPrimingDepth(int depth) =>
        motorMoveQueue.SetPrimingDepth(depth);

    public int MotorInputPrimingDepth => motorMoveQueue.CurrentPrimingDepth;

    public long MotorInputStarvationCount => motorMoveQueue.StarvationCount;

    /// <summary>
    /// Retrouve le NetInputSink d'un seat, ou null s'il n'est pas enregistré.
    /// </summary>
    public static NetInputSink ForSeat(int seatId) =>
        registry.TryGetValue(seatId, out NetInputSink s) ? s : null;

    /// <summary>
    /// Fournit l'observateur de la file motrice d'un seat; null sinon. Par délégué plutôt
    /// que par instance statique : RefreshInputObservers rejoue le lien après chaque
    /// (re)installation.
    /// </summary>
    public static System.Func<int, IPlayerMotorInputQueueObserver> InputObserverForSeat;

    /// <summary>
    /// Observateur de trace optionnel; retiré dès qu'il lève une exception.
    /// </summary>
    public static INetInputSinkTraceObserver TraceObserver;

    /// <summary>
    /// Lecture seule des variables continues d'un transfert tampon. Aucun effet
    /// de bord : ni consommation du tick consommable, ni dédup ; l'état reste celui
    /// avant l'appel.
    /// </summary>
    public void ReadTraceContinuousState(
		out int depth,
		out float continuousAimX,
		out float continuousAimY,
		out bool continuousAimExplicit,
		out bool continuousThrowHeld,
		out bool continuousWave,
		out bool closed)
	{
		// Only copies fields; the motor queue and the edge queues are not touched.
		depth = motorMoveQueue.Count;
		continuousAimX = aimX;
		continuousAimY = aimY;
		continuousAimExplicit = aimExplicit;
		continuousThrowHeld = throwHeld;
		continuousWave = wave;
		closed = failClosed;
	}

    /// <summary>Rejoue le lien d'observation après (re)installation vers les seats
    /// déjà montés.</summary>
    public static void RefreshInputObservers()
    {
        // Re-runs the provider for every registered seat, so an observer installed after seats
        // were mounted still reaches them.
        foreach (var kv in registry)
            if (kv.Value != null) kv.Value.AttachInputObserver();
    }

    private void AttachInputObserver()
    {
        var provider = InputObserverForSeat;
        // No observer when the seat is unassigned or no provider is installed.
        motorMoveQueue.Observer = seatId >= 0 && provider != null ? provider(seatId) : null;
    }

    /// <summary>
    /// Last freeze-release generation this sink has handled; `FixedUpdate` compares it with the
    /// ledger to detect a new release.
    /// </summary>
    private uint seenFreezeReleaseGeneration;

    private void Awake()
    {
        // If the component is missing, `Update` and `FixedUpdate` return at once, and `FailClosed`
        // clears only this sink's own state.
        playerInput = GetComponent<PlayerInput>();
        // An unset variable resolves to the default drain, so the warning only sees a set value;
        // the message tells an empty value apart from an invalid one.
        string drainSetting = System.Environment.GetEnvironmentVariable("SOLVEDEX_NET_INPUT_DRAIN");
        // The resolved mode is not applied here; `ServeMotorInput` combines it with the serving
        // mode later.
        if (!PlayableOnlineInputDrainPolicy.TryResolve(drainSetting, out nonPredictingDrainMode))
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_INPUT_DRAIN_REJECTED value="
                + (drainSetting.Length == 0 ? "empty" : "invalid")
                + " fallback=rapide");
        }
    }

    public SOLVEDEX.Simulation.Motor.PlayerMotorInputDrainMode MotorInputDrainMode => motorMoveQueue.DrainMode;

    public void ServeMotorInput(PlayableOnlineInputServing serving)
    {
        // Both the priming depth and the drain mode are recomputed from the serving mode on each
        // call; the drain mode also depends on the environment-selected mode from `Awake`.
        motorMoveQueue.SetPrimingDepth(PlayableOnlineInputPrimingPolicy.PrimingDepth(serving));
        motorMoveQueue.SetDrainMode(
            PlayableOnlineInputPrimingPolicy.DrainMode(serving, nonPredictingDrainMode));
    }

    private void OnEnable()
    {
        Register();
    }

    private void OnDisable()
    {
        Unregister();
    }

    /// <summary>
    /// Unregisters under the old seat before changing it, and clears `failClosed` so the new seat
    /// accepts commands. When the component is inactive, `OnEnable` does the registering later.
    /// </summary>
    public void SetSeat(int newSeatId)
    {
        Unregister();
        seatId = newSeatId;
        failClosed = false;
        if (isActiveAndEnabled) Register();
    }

    private void Register()
    {
        // Takes the current generation as already seen, so a freeze release that happened before
        // registration does not purge this sink's moves.
        seenFreezeReleaseGeneration = OnlineServerFreezeLedger.Shared.ReleaseGeneration;
        if (seatId >= 0) registry[seatId] = this;
        AttachInputObserver();
    }

    private void Unregister()
    {
        if (seatId >= 0 && registry.TryGetValue(seatId, out NetInputSink current) && current == this)
            registry.Remove(seatId);
    }

    private static void DropTraceObserver(INetInputSinkTraceObserver observer)
    {
        if (ReferenceEquals(TraceObserver, observer)) TraceObserver = null;
    }

    private void TraceFrameAccepted(uint tick, in NetProtocol.InputFrame frame, uint commandTick)
    {
        var observer = TraceObserver;
        if (observer == null) return;
        try
        {
            // The last argument is the frame's distance from the command tick: 0, 1 or 2 for
            // `input0`, `input1` or `input2`, wrapped to a byte.
            observer.OnInputFrameAccepted(seatId, tick, frame, unchecked((byte)(commandTick - tick)));
        }
        catch (System.Exception)
        {
            // Clears the static observer only if it is still this one, so a replacement installed
            // in the meantime survives.
            DropTraceObserver(observer);
        }
    }

    /// <summary>
    /// Reports a causal edge admitted into the pending queue.
    /// </summary>
    private void TraceCausalEdgeAdmitted(in PlayableOnlineCausalEdgeRecord record,
                                         byte origin,
                                         byte rank,
                                         uint commandTick)
    {
        var observer = TraceObserver;
        if (observer == null) return;
        try
        {
            observer.OnCausalEdgeAdmitted(seatId, record, origin, rank, commandTick);
        }
        catch (System.Exception)
        {
            DropTraceObserver(observer);
        }
    }

    private void TraceCommandApplied(NetInputCommandApplyDisposition disposition)
    {
        var observer = TraceObserver;
        if (observer == null) return;
        try { observer.OnCommandApplied(seatId, disposition); }
        catch (System.Exception) { DropTraceObserver(observer); }
    }

    /// <summary>
    /// The stages run in order: the fail-closed check, the structural checks, a preflight that
    /// changes no state, the capacity check, and then application. A rejection or backpressure in
    /// the first four stages leaves the sink unchanged.
    /// </summary>
    public NetInputCommandApplyResult ApplyCommand(in NetProtocol.Command cmd)
    {
        if (failClosed)
            return Result(NetInputCommandApplyDisposition.FailClosed, 0);

        // The explicit edge count must be between 0 and 64, and the array must hold at least that
        // many records.
        if (!NetProtocol.IsValidCommandInputCount(cmd.clientTick, cmd.inputCount)
            || cmd.causalEdgeCount < 0
            || cmd.causalEdgeCount > MaxPendingEdges
            || (cmd.causalEdgeCount > 0
                && (cmd.causalEdges == null || cmd.causalEdges.Length < cmd.causalEdgeCount)))
            return Result(NetInputCommandApplyDisposition.Rejected, 0);

        if (!TryPreflightCommand(in cmd, out int requiredCapacity))
            return Result(NetInputCommandApplyDisposition.Rejected, 0);

        // For example, 60 queued edges plus one latched edge is 61; a command needing 4 gives 65,
        // which is over 64, so the whole command is refused without applying anything.
        if (PendingCausalEdgeCount + requiredCapacity > MaxPendingEdges)
            return Result(NetInputCommandApplyDisposition.Backpressured, 0);

        // The admitted count is the growth of the pending queue, which covers edges from explicit
        // records and from frames.
        int pendingBefore = pendingEdges.Count;
        for (int i = 0; i < cmd.causalEdgeCount; i++)
        {
            // Explicit edges go first, with origin 1 and their index as rank. A frame carrying the
            // same tick later finds the edge already accepted and adds nothing.
            if (!TryApplyCausalEdge(in cmd.causalEdges[i], cmd.clientTick, 1, (byte)i))
                return Result(NetInputCommandApplyDisposition.Rejected, 0);
        }

        // Frames are applied oldest first: with `clientTick` 100 and `inputCount` 3, the ticks are
        // 98, 99 and 100. Ticks already applied by an earlier command are skipped, so the
        // redundant copies cost nothing.
        if (cmd.inputCount >= 3
            && !ApplyInputFrame(cmd.clientTick - 2u, in cmd.input2, cmd.clientTick))
            return Result(NetInputCommandApplyDisposition.Rejected, 0);
        if (cmd.inputCount >= 2
            && !ApplyInputFrame(cmd.clientTick - 1u, in cmd.input1, cmd.clientTick))
            return Result(NetInputCommandApplyDisposition.Rejected, 0);
        if (!ApplyInputFrame(cmd.clientTick, in cmd.input0, cmd.clientTick))
            return Result(NetInputCommandApplyDisposition.Rejected, 0);

        return Result(NetInputCommandApplyDisposition.Admitted, pendingEdges.Count - pendingBefore);
    }

    private NetInputCommandApplyResult Result(NetInputCommandApplyDisposition disposition,
                                              int causalEdgesAdmitted)
    {
        TraceCommandApplied(disposition);
        return new NetInputCommandApplyResult
        {
            Disposition = disposition,
            LastAppliedInputTick = lastAppliedInputTick,
            CausalEdgesAdmitted = causalEdgesAdmitted,
        };
    }

    private bool TryPreflightCommand(in NetProtocol.Command cmd, out int requiredCapacity)
    {
        // Only counts and compares; neither the admission watermark nor the queues change here.
        requiredCapacity = 0;
        uint acceptedWatermark = causalEdgeAdmission.LastAcceptedTick;
        uint previousEdgeTick = 0u;
        for (int i = 0; i < cmd.causalEdgeCount; i++)
        {
            PlayableOnlineCausalEdgeRecord edge = cmd.causalEdges[i];
            // Each edge is validated against the command tick and the previous edge's tick, which
            // constrains the order of the edge list.
            if (!PlayableOnlineCausalEdgeProtocol.IsValidAtCommand(in edge, cmd.clientTick, previousEdgeTick))
                return false;
            previousEdgeTick = edge.Tick;
            // Edges at or before the accepted watermark will be ignored as duplicates, so they
            // need no queue space.
            if (PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(edge.Tick, acceptedWatermark))
                requiredCapacity++;
        }

        if (cmd.inputCount >= 3
            && !TryPreflightFrame(cmd.clientTick - 2u, in cmd.input2, in cmd, acceptedWatermark))
            return false;
        if (cmd.inputCount >= 2
            && !TryPreflightFrame(cmd.clientTick - 1u, in cmd.input1, in cmd, acceptedWatermark))
            return false;
        return TryPreflightFrame(cmd.clientTick, in cmd.input0, in cmd, acceptedWatermark);
    }

    private static bool TryPreflightFrame(uint tick,
                                          in NetProtocol.InputFrame frame,
                                          in NetProtocol.Command cmd,
                                          uint acceptedWatermark)
    {
        // Tick 0 is treated as an absent frame, the same as in `ApplyInputFrame`.
        if (tick == 0u) return true;
        // Frames with no causal bits, or already covered by the watermark, need no matching edge.
        if ((byte)(frame.buttons & CausalButtonsMask) == 0
            || !PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(tick, acceptedWatermark))
            return true;

        // A new causal frame must be matched by an explicit edge with the same tick and identical
        // quantized move, aim and buttons; the first edge with that tick decides, and no match
        // rejects the whole command.
        for (int i = 0; i < cmd.causalEdgeCount; i++)
        {
            PlayableOnlineCausalEdgeRecord edge = cmd.causalEdges[i];
            if (edge.Tick == tick)
            {
                return edge.MoveX == frame.moveX
                    && edge.MoveY == frame.moveY
                    && edge.AimX == frame.aimX
                    && edge.AimY == frame.aimY
                    && edge.Buttons == frame.buttons;
            }
        }
        return false;
    }

    private bool ApplyInputFrame(uint tick, in NetProtocol.InputFrame frame, uint commandTick)
    {
        if (tick == 0u) return true;
        // Repeats of applied ticks return true, so redundant frames count as success, not
        // rejection.
        if (hasAppliedInput && tick <= lastAppliedInputTick) return true;

        byte causalButtons = (byte)(frame.buttons & CausalButtonsMask);
        if (causalButtons != 0)
        {
            PlayableOnlineCausalEdgeRecord edge = CausalEdgeFromFrame(tick, in frame);
            // Origin 0 marks an edge built from a frame; the rank is its distance from the command
            // tick.
            if (!TryApplyCausalEdge(in edge, commandTick, 0, unchecked((byte)(commandTick - tick))))
                return false;
        }

        // The applied watermark only moves once any causal edge in the frame has been admitted or
        // recognised as a duplicate.
        hasAppliedInput = true;
        lastAppliedInputTick = tick;
        TraceFrameAccepted(tick, in frame, commandTick);
        // The move is queued under its own tick, with a flag saying whether the frame also carried
        // a causal action.
        motorMoveQueue.Enqueue(tick,
            new Vector2(NetProtocol.DequantizeAxis(frame.moveX), NetProtocol.DequantizeAxis(frame.moveY)),
            causalButtons != 0);
        aimX = NetProtocol.DequantizeAxis(frame.aimX);
        aimY = NetProtocol.DequantizeAxis(frame.aimY);
        aimExplicit = (frame.buttons & AimExplicitButton) != 0;
        // On a causal frame the aim change travels inside the edge instead; on other frames it is
        // ORed in, so several frames between two `Update` calls do not lose it.
        if (causalButtons == 0)
            aimChanged |= (frame.buttons & AimChangedButton) != 0;
        throwHeld = (frame.buttons & ThrowHeldButton) != 0;
        wave = (frame.buttons & WaveButton) != 0;
        return true;
    }

    private static PlayableOnlineCausalEdgeRecord CausalEdgeFromFrame(uint tick, in NetProtocol.InputFrame frame)
    {
        return new PlayableOnlineCausalEdgeRecord
        {
            Tick = tick,
            MoveX = frame.moveX,
            MoveY = frame.moveY,
            AimX = frame.aimX,
            AimY = frame.aimY,
            Buttons = frame.buttons,
        };
    }

    private bool TryApplyCausalEdge(in PlayableOnlineCausalEdgeRecord record,
                                    uint commandTick,
                                    byte traceOrigin,
                                    byte traceRank)
    {
        // The order of checks matters: an invalid edge fails, a duplicate or older tick succeeds
        // without effect, a full queue fails, and a tick that `TryAccept` refuses is ignored as
        // success.
        if (!PlayableOnlineCausalEdgeProtocol.IsValidAtCommand(in record, commandTick, 0u))
            return false;
        if (causalEdgeAdmission.IsDuplicateOrOlder(record.Tick))
            return true;
        if (pendingEdges.Count >= MaxPendingEdges)
            return false;
        if (!causalEdgeAdmission.TryAccept(record.Tick))
            return true;

        byte causalButtons = (byte)(record.Buttons & CausalButtonsMask);
        // Aim changes collected from earlier non-causal frames are folded into this edge and then
        // cleared, so the edge delivers them.
        bool edgeAimChanged = aimChanged || (record.Buttons & AimChangedButton) != 0;
        pendingEdges.Enqueue(new PendingEdgeFrame
        {
            Tick = record.Tick,
            AimX = NetProtocol.DequantizeAxis(record.AimX),
            AimY = NetProtocol.DequantizeAxis(record.AimY),
            Buttons = causalButtons,
            AimExplicit = (record.Buttons & AimExplicitButton) != 0,
            AimChanged = edgeAimChanged,
            ThrowHeld = (record.Buttons & ThrowHeldButton) != 0,
            Wave = (record.Buttons & WaveButton) != 0,
        });
        aimChanged = false;
        if ((causalButtons & ThrowButton) != 0)
            lastQueuedThrowInputTick = record.Tick;
        TraceCausalEdgeAdmitted(in record, traceOrigin, traceRank, commandTick);
        return true;
    }

    /// <summary>
    /// Set by `FailClosed`; cleared only by `SetSeat` and `SeedForHandback`.
    /// </summary>
    private bool failClosed;
    private SOLVEDEX.Simulation.Motor.PlayerMotorInputDrainMode nonPredictingDrainMode;

    private void FixedUpdate()
    {
        if (playerInput == null || failClosed) return;
        if (!Singleton<GameManager>.InstanceExists) return;
        var gm = Singleton<GameManager>.Instance;
        // Motor consumption and edge latching happen only while playing or in the transition-in
        // state.
        if (gm.gameState != GameManager.GameState.Playing &&
            gm.gameState != GameManager.GameState.TransitionIn) return;

        bool purged = false;
        uint motorTick = 0;
        Vector2 motorMove = default;
        if (OnlineServerFreezeLedger.Shared.TryTakeRelease(
                ref seenFreezeReleaseGeneration))
        {
            // After a server freeze release, drop the movement frames queued before the
            // freeze and keep later inputs.
            purged = true;
            int purgedMoves = motorMoveQueue.Count;
            motorMoveQueue.Clear();
            OnlineServerFreezeLedger.Shared.NotePurgedMoves(purgedMoves);
            if (purgedMoves > 0)
                Debug.LogWarning(
                    $"[SOLVEDEXNet] PLAYABLE_SERVER_FREEZE_PURGE slot={seatId} purgedMoves={purgedMoves}"
                    + $" generation={seenFreezeReleaseGeneration}");
        }

        // At most one move is consumed per physics step. When nothing is consumed, this method
        // leaves `inputMove` as it was.
        bool consumed = motorMoveQueue.TryConsume(out motorTick, out motorMove);
        if (consumed)
        {
            // Each dequantized axis can reach full scale, so a diagonal such as (1, 1), of length
            // about 1.414, is scaled to about (0.707, 0.707).
            playerInput.inputMove = Vector2.ClampMagnitude(motorMove, 1f);
        }

        // Uses the queue's last consumed tick, so an edge can still latch on a step where nothing
        // new was consumed.
        uint consumedTick = motorMoveQueue.LastConsumedTick;
        bool armed = false;
        // At most one edge is latched per step, and only after the motor has consumed some tick
        // that has reached the edge. With the motor at tick 120, an edge at 118 latches, while an
        // edge at 121 waits.
        if (!hasLatchedEdge && consumedTick != 0 && pendingEdges.Count > 0
            && !IsTickAfter(pendingEdges.Peek().Tick, consumedTick))
        {
            latchedEdge = pendingEdges.Dequeue();
            hasLatchedEdge = true;
            armed = true;
        }

        var observer = TraceObserver;
        if (observer != null)
        {
            var step = new NetInputSinkTraceStep
            {
                Consumed = consumed,
                ConsumedTick = consumed ? motorTick : 0u,
                ConsumedMove = consumed ? motorMove : Vector2.zero,
                Purged = purged,
                Armed = armed,
                FrontTick = armed ? latchedEdge.Tick : 0u,
                FrontButtons = armed ? latchedEdge.Buttons : (byte)0,
                FrontAimX = armed ? latchedEdge.AimX : 0f,
                FrontAimY = armed ? latchedEdge.AimY : 0f,
                FrontAimExplicit = armed && latchedEdge.AimExplicit,
                FrontAimChanged = armed && latchedEdge.AimChanged,
                FrontThrowHeld = armed && latchedEdge.ThrowHeld,
                FrontWave = armed && latchedEdge.Wave,
                Depth = motorMoveQueue.Count,
                AimX = aimX,
                AimY = aimY,
                AimExplicit = aimExplicit,
                ThrowHeld = throwHeld,
                Wave = wave,
            };
            try { observer.OnFixedStep(seatId, in step); }
            catch (System.Exception) { DropTraceObserver(observer); }
        }
    }

    /// <summary>
    /// Wrap-aware comparison: the difference is read as a signed int. For example, left = 2 and
    /// right = `uint.MaxValue` - 1 gives 4, so 2 counts as after.
    /// </summary>
    private static bool IsTickAfter(uint left, uint right) =>
        unchecked((int)(left - right)) > 0;

    private void Update()
    {
        if (playerInput == null || !Singleton<GameManager>.InstanceExists)
        {
            return;
        }

        var gm = Singleton<GameManager>.Instance;
        // Outside play, or when closed, queued edges, moves and aim are dropped each frame;
        // `throwHeld` and `wave` keep their values.
        if (failClosed ||
            (gm.gameState != GameManager.GameState.Playing &&
             gm.gameState != GameManager.GameState.TransitionIn))
        {
            pendingEdges.Clear();
            hasLatchedEdge = false;
            motorMoveQueue.Clear();
            aimX = aimY = 0f;
            aimExplicit = false;
            aimChanged = false;
            playerInput.ClearIndependentAim();
            return;
        }

        // The latched edge is applied for this frame only; clearing the flag makes the next
        // `Update` fall back to the continuous state.
        if (hasLatchedEdge)
        {
            var edge = latchedEdge;
            hasLatchedEdge = false;
            playerInput.inputAim = new Vector2(edge.AimX, edge.AimY);
            playerInput.inputAimIsExplicit = edge.AimExplicit;
            playerInput.inputAimChanged = edge.AimChanged;
            playerInput.inputDash = (edge.Buttons & DashButton) != 0;
            playerInput.inputAttack = (edge.Buttons & AttackButton) != 0;
            // The causal tick is given only together with an attack.
            playerInput.inputAttackCausalTick = playerInput.inputAttack ? edge.Tick : 0;
            playerInput.inputThrow = (edge.Buttons & ThrowButton) != 0;
            playerInput.inputThrowHeld = edge.ThrowHeld;
            playerInput.inputWave = edge.Wave;
            if (playerInput.inputAttack) lastAttackInputTick = edge.Tick;
            if (playerInput.inputThrow) lastThrowInputTick = edge.Tick;
        }
        else
        {
            playerInput.inputAim = new Vector2(aimX, aimY);
            playerInput.inputAimIsExplicit = aimExplicit;
            playerInput.inputAimChanged = aimChanged;
            // L'edge d'aim est consomme pour sa frame.
            aimChanged = false;

            // One-shot actions are reset on every frame without an edge, so each admitted edge
            // fires in exactly one `Update`.
            playerInput.inputDash = false;
            playerInput.inputAttack = false;
            playerInput.inputAttackCausalTick = 0;
            playerInput.inputThrow = false;
            playerInput.inputThrowHeld = throwHeld;
            playerInput.inputWave = wave;
        }

        // Ceinture de securite : l'aim transmis ne depasse jamais l'unite.
        playerInput.inputAim = Vector2.ClampMagnitude(playerInput.inputAim, 1f);
    }

    /// <summary>
    /// Coupe l'autorité réseau du seat après perte de contrôle : vide les files et
    /// neutralise tous les inputs de PlayerInput jusqu'au prochain SetSeat ou SeedForHandback.
    /// </summary>
    public void FailClosed()
    {
        // After this, `ApplyCommand` answers `FailClosed`, and `Update` keeps clearing state until
        // `SetSeat` or `SeedForHandback`.
        motorMoveQueue.Clear();
        failClosed = true;
        aimX = aimY = 0f;
        aimExplicit = false;
        aimChanged = false;
        throwHeld = false;
        wave = false;
        pendingEdges.Clear();
        hasLatchedEdge = false;
        // The sink's own state is already cleared when `PlayerInput` is missing; only the
        // component writes are skipped.
        if (playerInput == null) return;
        playerInput.CancelLocalInputForOwnershipLoss();
        playerInput.inputMove = Vector2.zero;
        playerInput.ClearIndependentAim();
        playerInput.inputDash = false;
        playerInput.inputAttack = false;
        playerInput.inputAttackCausalTick = 0;
        playerInput.inputThrow = false;
        playerInput.inputThrowHeld = false;
        playerInput.inputWave = false;
    }

    /// <summary>
    /// Neutralise temporairement les commandes saisies d'un seat pendant une pause de
    /// présence. Contrairement à FailClosed, le seat reste ouvert aux commandes suivantes.
    /// </summary>
    public void NeutralizeForPresencePause()
    {
        // Performs the same clearing as `FailClosed` but leaves `failClosed` alone, so later
        // commands are still admitted.
        motorMoveQueue.Clear();
        aimX = aimY = 0f;
        aimExplicit = false;
        aimChanged = false;
        throwHeld = false;
        wave = false;
        pendingEdges.Clear();
        hasLatchedEdge = false;
        if (playerInput == null) return;
        playerInput.CancelLocalInputForOwnershipLoss();
        playerInput.inputMove = Vector2.zero;
        playerInput.ClearIndependentAim();
        playerInput.inputDash = false;
        playerInput.inputAttack = false;
        playerInput.inputAttackCausalTick = 0;
        playerInput.inputThrow = false;
        playerInput.inputThrowHeld = false;
        playerInput.inputWave = false;
    }

    /// <summary>
    /// Attache un même seat à une timeline fraîchement reconfirmée d'un backup chaud.
    /// Le prochain input utile doit donc être ackTick+1, pas un rewind du watermark hérité.
    /// </summary>
    public void SeedForHandback(uint ackTick, uint motorAppliedTick)
    {
        failClosed = false;
        pendingEdges.Clear();
        hasLatchedEdge = false;
        // With `ackTick` 500, frames at or before 500 are skipped by `ApplyInputFrame`, so 501 is
        // the first applied tick; `ackTick` 0 leaves the sink as if nothing had been applied.
        lastAppliedInputTick = ackTick;
        hasAppliedInput = ackTick != 0u;
        // Moves the edge watermark to the same tick, so edges at or before it count as duplicates.
        causalEdgeAdmission.Seed(ackTick);
        // The acknowledged tick counts as already applied: frames at or before it are ignored.
        motorMoveQueue.Seed(ackTick, motorAppliedTick);
        // The continuous aim, throw-held and wave state are not reset here; only the edge queues,
        // the watermarks and these tick counters are.
        lastThrowInputTick = 0;
        lastQueuedThrowInputTick = 0;
        lastAttackInputTick = 0;
    }

    /// <summary>
    /// Coupe durablement ce sink et le détruit avant la prise de contrôle du seat par un bot.
    /// </summary>
    public void ReleaseSeatForBotTakeover()
    {
        // `FailClosed` neutralizes `PlayerInput` first; disabling the component triggers
        // `OnDisable`, which unregisters the seat before the component is destroyed.
        FailClosed();
        enabled = false;
        UnityEngine.Object.Destroy(this);
    }
}
