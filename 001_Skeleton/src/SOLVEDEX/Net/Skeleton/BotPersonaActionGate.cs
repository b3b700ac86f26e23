using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>The persona's private state the pure gate reads, already resolved at the seam.</summary>
    public readonly struct BotSeatGateState
    {
        public BotSeatGateState(bool persona, bool hesitating, bool rescue, bool refusesContact)
        {
            Persona = persona;
            Hesitating = hesitating;
            Rescue = rescue;
            RefusesContact = refusesContact;
        }

        public bool Persona { get; }

        /// <summary>The API-owned hesitation flag: everything but the rescue set is withheld.</summary>
        public bool Hesitating { get; }

        /// <summary>
        /// Counter-rescue under way: attacks still letter-withheld-able, but the free press,
        /// dash and teleport bits pass the gate so the bot's own rule can fire the save.
        /// </summary>
        public bool Rescue { get; }

        /// <summary>Monster-only refusal of the striking contact bits.</summary>
        public bool RefusesContact { get; }
    }

    /// <summary>
    /// One tick's composite-built bits, the exact shape the seam's routing reads from the
    /// debug composers (ShadowInputSeam.FrameFor): the edge/held move pairs and the free
    /// sub-frame values both ways, including the AttackStrikes composition.
    /// </summary>
    public struct BotSeatInputFrame
    {
        public bool Attack;
        public bool AttackStrikes;
        public bool ThrowEdge;
        public bool ThrowBlocked;
        public bool ThrowHeld;
        public bool Dash;
        public bool AttackRetry;
        public bool ThrowRetry;
        public bool DashRetry;

        public bool HasNewPress
        {
            get { return Attack || ThrowEdge || Dash; }
        }
    }

    /// <summary>
    /// One tick's gate verdict: the edited frame and memory plus what the gate did with the
    /// bot's request - the withheld set is the ground truth of a refused press (the press
    /// itself is gone, so no bit states remain to tell it that it happened).
    /// </summary>
    public struct BotSeatGateVerdict
    {
        public BotSeatInputFrame Frame;
        public BotSeatGateMemory Memory;

        /// <summary>The bits the model asked for (the shadow value: what heuristic+ changes).</summary>
        public BotSeatActions Requested;

        /// <summary>The bits the gate refused this tick.</summary>
        public BotSeatActions Withheld;

        public bool DropAttackRetries;
        public bool DropThrowRetries;
        public bool DropDashRetries;
        public bool AttackPressWithheld;
        public bool DashPressWithheld;

        /// <summary>Tension rule: charged past the stream and not firing - the throw is deferred.</summary>
        public bool ReleaseDeferredNow;

        /// <summary>Tension rule: the release owed from an earlier withheld release is re-emitted (an edge).</summary>
        public bool ReleaseReemitted;

        /// <summary>True iff the gate changed anything this tick.</summary>
        public bool ChangesInputs
        {
            get
            {
                return Withheld != BotSeatActions.None || ReleaseReemitted ||
                    DropAttackRetries || DropThrowRetries || DropDashRetries;
            }
        }
    }

    /// <summary>
    /// The personality's action gate, pure: the hesitation gate that filters the composed
    /// mouse/keyboard frame, the monster contact-morality clamp, and the tension rule for
    /// charged throw releases - no clock, no random, no global read. Which seat answers at
    /// all and the private state it reads are resolved at the seam.
    /// </summary>
    public static class BotPersonaActionGate
    {
        /// <summary>The hesitation rescue set: bits that pass even while hesitating.</summary>
        public const BotSeatActions RescueActions =
            BotSeatActions.FreePress | BotSeatActions.Dash | BotSeatActions.Teleport;

        /// <summary>Perceibly slower than the frozen 0.35 base: hesitation is felt without being frozen.</summary>
        public const float HesitationMoveScale = 0.2f;

        /// <summary>What "immediately" means: the rescue look-ahead, in seconds.</summary>
        public const float RescueLookaheadSeconds = 0.3f;

        /// <summary>The rescue look-ahead in shipped bot steps, at the decision site.</summary>
        public const int RescueLookaheadSteps = 3;

        /// <summary>
        /// Last-resort flee lane search depth, metres down the bot's own move ray: the horizon a
        /// flee step samples before it commits.
        /// </summary>
        public const float FleeLaneHorizon = 3f;

        /// <summary>The last-resort sweep: angular step, and how many steps each way from the heading.</summary>
        private const float FleeDeviationStepDegrees = 20f;
        private const int FleeDeviationSteps = 6;

        /// <summary>
        /// The last-resort flee detour: the smallest signed deviation from the move candidate up to
        /// 120 degrees whose ray the lane probe accepts, +side first at every angular step, 0 when the
        /// straight heading is itself clear, NaN when no probed lane is clear (the caller keeps the
        /// detected escape).
        /// </summary>
        public static float SafeFleeRotation(Func<float, bool> isRotationSafe, int preferredSide)
        {
            if (isRotationSafe(0f))
            {
                return 0f;
            }

            float side = preferredSide < 0 ? -1f : 1f;
            for (int step = 1; step <= FleeDeviationSteps; step++)
            {
                float degrees = FleeDeviationStepDegrees * step;
                if (isRotationSafe(side * degrees))
                {
                    return side * degrees;
                }

                if (isRotationSafe(-side * degrees))
                {
                    return -side * degrees;
                }
            }

            return float.NaN;
        }

        /// <summary>
        /// First waist, one bit: which requested action bits the state withholds this tick - the
        /// hesitation set everything but the rescue bits, then the contact bits when refusing.
        /// Mouse/keyboard composition makes the gate per button, not per action list.
        /// </summary>
        public static BotSeatActions Withheld(BotSeatActions requested, in BotSeatGateState state)
        {
            if (!state.Persona || requested == BotSeatActions.None)
            {
                return BotSeatActions.None;
            }

            BotSeatActions withheld = BotSeatActions.None;
            if (state.Hesitating)
            {
                // While hesitating, rescue keeps only the free press, dash and teleport bits;
                // without rescue every requested bit is withheld.
                withheld |= state.Rescue
                    ? requested & ~RescueActions
                    : requested;
            }

            if (state.RefusesContact)
            {
                // Refusal adds melee even when not hesitating, so a refusing seat still holds back
                // strikes during a rescue.
                withheld |= requested & BotSeatActions.Melee;
            }

            return withheld;
        }

        /// <summary>True iff the action passes the state now (the old one-bit question).</summary>
        public static bool Allows(BotSeatActions action, in BotSeatGateState state)
        {
            // The whole action set passes only if none of its bits is withheld.
            return Withheld(action, in state) == BotSeatActions.None;
        }

        /// <summary>
        /// Second waist: the movement scale while hesitating - the frozen 0.35 base scaled down to 0.2
        /// and inside the Lua [0,1] range, so atoms and intent see one move = 0.2 line. Rescue keeps
        /// full move.
        /// </summary>
        public static float MoveScale(in BotSeatGateState state)
        {
            // Rescue gives back full movement, so a hesitating seat can still get away at full
            // speed.
            return state.Persona && state.Hesitating && !state.Rescue
                ? HesitationMoveScale
                : 1f;
        }

        /// <summary>
        /// Shadow-probe predicate: a hesitating persona's request carries a rescue bit.
        /// </summary>
        public static bool NeedsRescue(BotSeatActions requested, bool persona, bool hesitating)
        {
            return persona && hesitating && (requested & RescueActions) != BotSeatActions.None;
        }

        /// <summary>
        /// Whether the throw gate will emit `release` for this frame (a tension release owed this
        /// tick, or a deferred one re-emitted): the BotCore keep-the-commit counts that emission
        /// as a press - throwing over the button seat's own edge would drop every frame.
        /// </summary>
        public static bool WillReemitRelease(
            in BotSeatInputFrame frame,
            in BotSeatGateMemory memory,
            bool hesitating)
        {
            // This matches the re-emit test in Apply: an owed release, no hesitation, no fresh
            // edge, and the throw still held and not blocked.
            return memory.ReleaseDeferred && !hesitating && !frame.ThrowEdge
                && frame.ThrowHeld && !frame.ThrowBlocked;
        }

        /// <summary>
        /// Whether the state owes the monster's contact decision an answer this tick: a striking
        /// attack revival the button seat did NOT press this tick (the human letting go between
        /// retargeted presses) on a live edge arriving as a revival (the 0.1 s retry), unless the
        /// deferred release will publish an edge. A player reads nothing from a strike that was
        /// not decided - contact logic prices the new press, never the revival.
        /// </summary>
        public static bool NeedsContactDecision(
            in BotSeatInputFrame frame,
            in BotSeatGateMemory memory,
            bool persona,
            bool hesitating)
        {
            // Only a strike of a persona that is not hesitating needs a contact decision; free
            // presses and hesitation withholding skip it.
            if (!persona || hesitating || !frame.AttackStrikes)
            {
                return false;
            }

            if (frame.Attack)
            {
                return true; // a fresh press is decided on its own edge
            }

            if (!frame.AttackRetry)
            {
                return false;
            }

            // HasNewPress only reads Attack, ThrowEdge and Dash, so a throw or dash edge on the
            // same tick counts as a new press and defers the decision.
            BotSeatInputFrame withoutEdges = frame;
            if (withoutEdges.HasNewPress)
            {
                return false;
            }

            // A release re-emitted this tick would publish an edge, so the revival does not get
            // its own decision.
            return !WillReemitRelease(in frame, in memory, hesitating);
        }

        /// <summary>
        /// The request the state derives from the composed frame and its private memory: contact
        /// bits folded by the mouse line the way the functions the gate edits decide them - a
        /// tapped throw fires on its own edge, a charge that will release fires on the release
        /// edge - and the derived charge-start bits the hold markers know. The single frame-side
        /// derivation; the persona seam runs it before editing and again after.
        /// </summary>
        public static BotSeatActions Requested(in BotSeatInputFrame frame, in BotSeatGateMemory memory)
        {
            BotSeatActions requested = BotSeatActions.None;
            // The same attack button means melee when it strikes and a free press otherwise, so
            // hesitation rescue and refusal each see the right bit.
            BotSeatActions contact = frame.AttackStrikes
                ? BotSeatActions.Melee
                : BotSeatActions.FreePress;
            if (frame.Attack || frame.AttackRetry)
            {
                requested |= contact;
            }

            if (frame.ThrowEdge && !frame.ThrowBlocked)
            {
                // An edge during a hold is the release of a charge; without a hold it is a tapped
                // throw.
                requested |= memory.HoldInProgress
                    ? BotSeatActions.ChargeRelease
                    : BotSeatActions.Throw;
            }
            else if (memory.ReleaseDeferred && frame.ThrowEdge == false &&
                frame.ThrowHeld && !frame.ThrowBlocked)
            {
                requested |= BotSeatActions.ChargeRelease;
            }

            // A charge start is a hold that begins now, or a fresh edge while a hold is already
            // running.
            if (frame.ThrowHeld && !frame.ThrowBlocked &&
                (!memory.HoldInProgress || frame.ThrowEdge))
            {
                requested |= BotSeatActions.ChargeStart;
            }

            if (frame.ThrowRetry)
            {
                requested |= BotSeatActions.Throw;
            }

            if (frame.Dash || frame.DashRetry)
            {
                requested |= BotSeatActions.Dash;
            }

            return requested;
        }

        public static BotSeatGateVerdict Apply(
            in BotSeatInputFrame frame,
            in BotSeatGateMemory memory,
            in BotSeatGateState state)
        {
            var verdict = new BotSeatGateVerdict { Frame = frame, Memory = memory };

            if (!state.Persona)
            {
                return verdict;
            }

            BotSeatInputFrame editedFrame = frame;
            BotSeatGateMemory editedMemory = memory;

            // Tension rule, completed one tick late: a release withheld earlier is owed as an
            // edge the moment the gate opens - exactly once, and dropped when the charge was
            // handled differently. Checked before this tick's own withholding, like the deferral
            // below it.
            if (editedMemory.ReleaseDeferred)
            {
                // A fresh edge, a let-go or a block means the charge went another way; re-emitting
                // then would fire a stale throw.
                if (editedFrame.ThrowEdge || !editedFrame.ThrowHeld || editedFrame.ThrowBlocked)
                {
                    editedMemory.ReleaseDeferred = false; // charge handled differently; owe nothing stale
                }
                else if (Allows(BotSeatActions.ChargeRelease, in state))
                {
                    editedFrame.ThrowEdge = true;
                    // Clearing the held bit turns the re-emit into a clean release edge and not a
                    // hold that goes on.
                    editedFrame.ThrowHeld = false;
                    editedMemory.ReleaseDeferred = false;
                    verdict.ReleaseReemitted = true;
                }
            }

            BotSeatActions requested = Requested(in editedFrame, in editedMemory);
            BotSeatActions withheld = Withheld(requested, in state);
            verdict.Requested = requested;
            verdict.Withheld = withheld;

            BotSeatActions contact = editedFrame.AttackStrikes ? BotSeatActions.Melee : BotSeatActions.FreePress;
            // Both the edge and the retry are removed, so a withheld strike cannot come back
            // through the retry path.
            if ((withheld & contact) != BotSeatActions.None)
            {
                if (editedFrame.Attack)
                {
                    editedFrame.Attack = false;
                    verdict.AttackPressWithheld = true;
                }

                if (editedFrame.AttackRetry)
                {
                    editedFrame.AttackRetry = false;
                    verdict.DropAttackRetries = true;
                }
            }

            if (editedFrame.ThrowEdge && !editedFrame.ThrowBlocked)
            {
                if (editedMemory.HoldInProgress)
                {
                    // Only a withheld release is deferred; a release let through fires as usual.
                    if ((withheld & BotSeatActions.ChargeRelease) != BotSeatActions.None)
                    {
                        // Tension rule: demote the release edge to a held-keep so the charge
                        // rides past the stream instead of firing a tap-weak throw; one owed
                        // edge is re-emitted the tick the gate opens (above), so the human
                        // releases once enough time has passed.
                        editedFrame.ThrowEdge = false;
                        editedFrame.ThrowHeld = true;
                        editedMemory.ReleaseDeferred = true;
                        verdict.ReleaseDeferredNow = true;
                    }
                }
                else if ((withheld & BotSeatActions.Throw) != BotSeatActions.None)
                {
                    // A withheld tap loses its edge with no owed memory, so it is never re-emitted
                    // later.
                    editedFrame.ThrowEdge = false;
                }
            }

            // The held bit stays while a release is owed, or the deferral would lose the charge it
            // keeps.
            if ((withheld & BotSeatActions.ChargeStart) != BotSeatActions.None && !editedMemory.ReleaseDeferred)
            {
                editedFrame.ThrowHeld = false;
            }

            if (editedFrame.ThrowRetry && (withheld & BotSeatActions.Throw) != BotSeatActions.None)
            {
                editedFrame.ThrowRetry = false;
                verdict.DropThrowRetries = true;
            }

            if ((withheld & BotSeatActions.Dash) != BotSeatActions.None)
            {
                if (editedFrame.Dash)
                {
                    editedFrame.Dash = false;
                    verdict.DashPressWithheld = true;
                }

                if (editedFrame.DashRetry)
                {
                    editedFrame.DashRetry = false;
                    verdict.DropDashRetries = true;
                }
            }

            verdict.Frame = editedFrame;
            verdict.Memory = editedMemory;
            return verdict;
        }

        /// <summary>
        /// The pre-parse post-process, memory only: commit the tick's hold state for the next
        /// tick, so the derivation keeps reading the state the model's charge saw - a tap never
        /// becomes a hold because the gate edited the fire edge away mid-tick.
        /// </summary>
        public static void AfterConsumption(
            ref BotSeatGateMemory memory,
            bool throwHeld,
            bool throwBlocked)
        {
            // Call this after the frame is consumed, with its held and blocked bits, so next
            // tick's Requested tells a tap from a release.
            memory.HoldInProgress = throwHeld && !throwBlocked;
        }
    }

    /// <summary>
    /// The gate's load-bearing evidence: the per-mechanism counters that turn the rescue proof
    /// from logging into data, and the seat phase log's gate clause. Always-on instrumentation:
    /// the single, low-volume per-seat account of what hesitating/refusing persona seats gave up.
    /// </summary>
    public sealed class BotSeatGateCounters
    {
        public int MeleesWithheldByHesitation { get; private set; }

        public int MeleesWithheldByRefusal { get; private set; }

        public int FreePressesWithheld { get; private set; }

        public int ThrowsWithheld { get; private set; }

        public int ChargeStartsWithheld { get; private set; }

        public int ReleasesDeferred { get; private set; }

        public int ReleasesReemitted { get; private set; }

        public int DashesWithheld { get; private set; }

        public int TeleportsWithheld { get; private set; }

        /// <summary>Rescue happenings: rescue bits that passed the gate, and explicit passes.</summary>
        public int RescuePasses { get; private set; }

        /// <summary>A flee step that left the straight heading for a safe lane (the motion-deadlock root cause made counted).</summary>
        public int FleeDetours { get; private set; }

        /// <summary>A flee step that found no safe lane this tick (the deadlock path: the step is entered blind).</summary>
        public int FleeWithoutSafeLane { get; private set; }

        public void NoteFleeStep(bool detoured)
        {
            if (detoured)
            {
                FleeDetours++;
            }
            else
            {
                FleeWithoutSafeLane++;
            }
        }

        public void Note(in BotSeatGateVerdict verdict, in BotSeatGateState state)
        {
            if (!state.Persona)
            {
                return;
            }

            BotSeatActions withheld = verdict.Withheld;
            if ((withheld & BotSeatActions.Melee) != BotSeatActions.None)
            {
                // Melee withheld while not hesitating can only come from refusal, so the two
                // counts never overlap.
                if (state.Hesitating)
                {
                    MeleesWithheldByHesitation++;
                }
                else
                {
                    MeleesWithheldByRefusal++;
                }
            }

            if ((withheld & BotSeatActions.FreePress) != BotSeatActions.None)
            {
                FreePressesWithheld++;
            }

            if ((withheld & BotSeatActions.Throw) != BotSeatActions.None)
            {
                ThrowsWithheld++;
            }

            if ((withheld & BotSeatActions.ChargeStart) != BotSeatActions.None)
            {
                ChargeStartsWithheld++;
            }

            if (verdict.ReleaseDeferredNow)
            {
                ReleasesDeferred++;
            }

            if (verdict.ReleaseReemitted)
            {
                ReleasesReemitted++;
            }

            if ((withheld & BotSeatActions.Dash) != BotSeatActions.None)
            {
                DashesWithheld++;
            }

            // A pass counts only when at least one requested rescue bit actually got through the
            // gate.
            if (state.Hesitating && state.Rescue &&
                (verdict.Requested & BotPersonaActionGate.RescueActions & ~withheld) != BotSeatActions.None)
            {
                RescuePasses++;
            }
        }

        /// <summary>Teleport arrives with the evasion slot and the cross-boundary joint above seat_has_goal.</summary>
        public void NoteTeleport(bool withheld, bool rescuePass)
        {
            if (withheld)
            {
                TeleportsWithheld++;
            }
            else if (rescuePass)
            {
                RescuePasses++;
            }
        }
    }
}
