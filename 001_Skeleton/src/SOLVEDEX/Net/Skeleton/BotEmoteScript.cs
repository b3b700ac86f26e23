using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The script owning a seat's emotes: it observes the pulse's round facts momentarily and
    /// decides, per charter EMO-3, which moments carry a script - a kill (0.12, a touch of
    /// swagger), a round won (0.28, the victory lap), a defeat (0.08, "gg"), a long lull (0.006
    /// per watch). Every emitted emote is a CHOICE owned here, through the private stream; hesitation
    /// and refusal (the gate) NEVER invent one - they consume their own draws and move nothing.
    /// Emoting does not withhold firing: this script touches no action bit.
    /// </summary>
    /// <remarks>
    /// Only a decided moment is delayed: the seat waits 0.45..1.6 s after a kill (0.35..1.3 after a
    /// round won), 1.0..3.0 s after a defeat (so the match's "gg" lands after the match, not over
    /// it), or 0.2..1.2 s into a lull - and the emote plays only if the seat is then montrable
    /// (alive, in play, not in a client context) and the gap allows, dropping silently otherwise.
    /// Rolls happen at event time and at the lull check only, so the cost is a handful of draws per
    /// game per seat: the seed fixes every draw and its outcome to the tick (charter EMO-4).
    /// </remarks>
    public sealed class BotEmoteScript
    {
        /// <summary>The tick rate the charter's waits are expressed against.</summary>
        public const int TicksPerSecond = 60;

        /// <summary>EMO-3 nominal chances, scaled by emoteFactor and capped at MaximumChance.</summary>
        public const float KillChance = 0.12f;
        public const float RoundWonChance = 0.28f;
        public const float DefeatChance = 0.08f;

        /// <summary>No scripted emote's chance may exceed this (charter EMO-1).</summary>
        public const float MaximumChance = 0.8f;

        /// <summary>Natural cadence: at least this gap between two emotes, and at most two per round.</summary>
        public const float MinimumGapSeconds = 7.0f;
        public const int MaximumPerRound = 2;

        /// <summary>EMO-5 favorite: the seat's one habitual slot, preferred most (not always) of the time.</summary>
        public const float FavoriteSlotChance = 0.6f;

        /// <summary>The window a moment waits to be montrable before it is dropped.</summary>
        public const float WindowSeconds = 2.5f;

        /// <summary>The human delays, in seconds, during which the seat must stay montrable.</summary>
        public const float KillMinimumDelaySeconds = 0.45f;
        public const float KillMaximumDelaySeconds = 1.6f;
        public const float RoundWonMinimumDelaySeconds = 0.35f;
        public const float RoundWonMaximumDelaySeconds = 1.3f;
        public const float DefeatMinimumDelaySeconds = 1.0f;
        public const float DefeatMaximumDelaySeconds = 3.0f;

        /// <summary>The wheel's slots; EMO-5 preferred subsets options are 8 (Emotes::options).</summary>
        public const int WheelSlots = 8;

        /// <summary>EMO-3 lull: 0.006 per 4 s watch after 8 s calm.</summary>
        public const float LullChancePerCheck = 0.006f;
        public const float LullCheckSeconds = 4.0f;
        public const float LullMinimumCalmSeconds = 8.0f;
        public const float LullMinimumDelaySeconds = 0.2f;
        public const float LullMaximumDelaySeconds = 1.2f;

        /// <summary>The radius of lan_circular_arena_v1, to the unit (charter EMO-3 meters).</summary>
        public const float CalmRadius = 12.0f;

        private readonly BotPrivateRandom random;
        private readonly uint gapTicks;
        private readonly uint lullCalmTicks;
        private readonly uint lullCheckTicks;

        private uint calmSinceTick;
        private uint nextLullCheckTick;
        private bool initialized;
        private bool previousPlaying;
        private bool previousAlive;
        private int previousKills;
        private bool roundWonNoted;
        private bool opponentSeenThisRound;
        private int emotesThisRound;

        private BotEmoteMoment pending;
        private bool pendingArmed;
        private uint dueTick;
        private uint expiryTick;
        private bool hasPlayed;
        private uint lastPlayedTick;
        private int favoriteSlot = -1;

        public BotEmoteScript(float emoteFactor, uint seed)
        {
            // A negative or zero factor becomes 0, so ChanceFor gives 0 and Moment returns before
            // it takes any draw.
            EmoteFactor = emoteFactor > 0.0f ? emoteFactor : 0.0f;
            // Stream index 10 keeps the emote draws apart from the error streams (6 to 9) and the
            // style stream (11) built on the same seed.
            random = new BotPrivateRandom(seed, 10ul);
            // The waits are turned into ticks once here, for example 7 s at 60 ticks per second is
            // 420 ticks.
            gapTicks = Ticks(MinimumGapSeconds);
            lullCalmTicks = Ticks(LullMinimumCalmSeconds);
            lullCheckTicks = Ticks(LullCheckSeconds);
        }

        /// <summary>ERR 1.0 emote factor: a negative value is treated as 0 (emotes off).</summary>
        public float EmoteFactor { get; }

        /// <summary>The nominal chance, already scaled and capped.</summary>
        public float ChanceFor(BotEmoteMoment moment)
        {
            float nominal;
            switch (moment)
            {
                case BotEmoteMoment.Kill:
                    nominal = KillChance;
                    break;
                case BotEmoteMoment.RoundWon:
                    nominal = RoundWonChance;
                    break;
                case BotEmoteMoment.Defeat:
                    nominal = DefeatChance;
                    break;
                case BotEmoteMoment.Lull:
                    nominal = LullChancePerCheck;
                    break;
                default:
                    return 0.0f;
            }

            // Example: a round won at factor 3.0 gives 0.84, which the cap cuts to 0.8.
            float scaled = nominal * EmoteFactor;
            return scaled > MaximumChance ? MaximumChance : scaled;
        }

        /// <summary>Moments observed: every natural moment noted, rolled or not.</summary>
        public int Moments { get; private set; }

        /// <summary>Moments that rolled past the chance and armed a pending delay.</summary>
        public int Decided { get; private set; }

        /// <summary>Decided moments that found the seat montrable and played.</summary>
        public int Played { get; private set; }

        /// <summary>Decided moments dropped when due: window lapsed or no wheel slot occupied.</summary>
        public int Expired { get; private set; }

        /// <summary>The moment a delay is pending for, or none.</summary>
        public BotEmoteMoment Pending => pending;

        /// <summary>Whether the pending moment's delay is scheduled (a defeat arms once the seat is back in play).</summary>
        public bool PendingArmed => pendingArmed;

        /// <summary>The pending moment's due tick (meaningful only while PendingArmed).</summary>
        public uint DueTick => dueTick;

        /// <summary>The seat's favorite slot, or -1 before the first use (for the probe).</summary>
        public int FavoriteSlot => favoriteSlot;

        /// <summary>
        /// Observe the momentary round facts. The first observation records the baseline without
        /// rolling, so a round joined mid-flight does not mis-fire a phantom kill or defeat.
        /// </summary>
        public void Observe(uint tick, in BotEmoteObservation observation)
        {
            if (!initialized)
            {
                initialized = true;
                // The round already counts as having an opponent seen if one is standing at join
                // time, so a later empty arena still reads as a win.
                opponentSeenThisRound = observation.Playing && observation.OpponentStanding;
                calmSinceTick = tick;
                nextLullCheckTick = tick;
                Remember(observation);
                return;
            }

            // Kills only count while the seat is alive, so a kill credited at the moment of death
            // does not also script a swagger.
            bool killNoted = observation.Alive && observation.KillsThisRound > previousKills;

            // A fresh round begins: forget the round's facts and any moment still pending.
            if (observation.Playing && !previousPlaying)
            {
                roundWonNoted = false;
                opponentSeenThisRound = false;
                emotesThisRound = 0;
                // A pending defeat lives on across the round change: it still has to arm once the
                // seat plays again.
                if (pending == BotEmoteMoment.Kill ||
                    pending == BotEmoteMoment.RoundWon ||
                    pending == BotEmoteMoment.Lull)
                {
                    Drop();
                }
            }

            // The seat just fell: a pending positive script is void.
            if (previousAlive && !observation.Alive)
            {
                if (pending == BotEmoteMoment.Kill ||
                    pending == BotEmoteMoment.RoundWon ||
                    pending == BotEmoteMoment.Lull)
                {
                    Drop();
                }

                // A death counts as a defeat only if the seat was or is in play, so a respawn
                // reset outside play makes no phantom "gg".
                if (observation.Playing || previousPlaying)
                {
                    Moment(tick, BotEmoteMoment.Defeat);
                }
            }

            if (killNoted)
            {
                Moment(tick, BotEmoteMoment.Kill);
            }

            if (observation.Playing && observation.OpponentStanding)
            {
                opponentSeenThisRound = true;
            }

            // Round won needs an opponent seen earlier this round, so a round that starts with
            // nobody standing can never count as won.
            if (observation.Playing && observation.Alive &&
                !observation.OpponentStanding && opponentSeenThisRound && !roundWonNoted)
            {
                roundWonNoted = true;
                Moment(tick, BotEmoteMoment.RoundWon);
            }

            // A defeat's delay counts in the seat's own time: a pending defeat arms
            // when the seat is back to play, so the loss "gg" lands after the loss
            // rather than over the kill cam.
            if (pending == BotEmoteMoment.Defeat && !pendingArmed && observation.Alive && observation.Playing)
            {
                Arm(tick, DefeatMinimumDelaySeconds, DefeatMaximumDelaySeconds);
            }

            // EMO-3 lull clock: the opponent is standing, the seat keeps its distance, and nothing
            // happens. A kill or a round just begun resets the clock.
            if (!observation.Playing || !observation.Alive || !observation.OpponentStanding ||
                observation.OpponentNear || killNoted || !previousPlaying)
            {
                calmSinceTick = tick;
            }
            else if (tick - calmSinceTick >= lullCalmTicks && BotTickSchedule.IsDue(tick, nextLullCheckTick))
            {
                nextLullCheckTick = tick + lullCheckTicks;
                Moment(tick, BotEmoteMoment.Lull);
            }

            Remember(observation);
        }

        /// <summary>
        /// Take the pending moment iff its delay elapsed: play when the seat is montrable and the
        /// cadence gap holds; drop it when the window lapsed or no wheel slot is occupied; while
        /// the seat is not montrable or the gap still holds, keep it pending.
        /// </summary>
        /// <returns>True and the chosen wheel slot, or false (slot = -1).</returns>
        public bool TryTakeDue(uint tick, bool montrable, byte occupiedSlots, out int slot)
        {
            slot = -1;
            if (pending == BotEmoteMoment.None || !pendingArmed || !BotTickSchedule.IsDue(tick, dueTick))
            {
                return false;
            }

            // The expiry is 2.5 s (150 ticks) after the due tick; once past it, or with an empty
            // wheel, the moment is counted expired and dropped.
            if (!BotTickSchedule.IsDue(expiryTick, tick) || occupiedSlots == 0)
            {
                Expired++;
                Drop();
                return false;
            }

            // A seat that cannot emote, or a gap still running, keeps the moment pending to try
            // again until expiry.
            if (!montrable || (hasPlayed && tick - lastPlayedTick < gapTicks))
            {
                return false;
            }

            slot = ChooseSlot(occupiedSlots);
            Drop();
            hasPlayed = true;
            lastPlayedTick = tick;
            emotesThisRound++;
            Played++;
            return true;
        }

        /// <summary>Seconds as whole ticks at TicksPerSecond.</summary>
        public static uint Ticks(float seconds)
        {
            // The step length is 1/60 s, so every wait here is counted in whole 60 Hz ticks.
            return BotTickSchedule.StepsFor(seconds, 1.0 / TicksPerSecond);
        }

        /// <summary>A natural moment: count it, roll the scaled chance, arm the personality's wait on a hit.</summary>
        private void Moment(uint tick, BotEmoteMoment moment)
        {
            Moments++;
            float chance = ChanceFor(moment);
            // A zero chance returns before any draw, so emotes turned off never move the stream.
            if (chance <= 0.0f)
            {
                return;
            }

            // Natural cadence holds every moment but a defeat: the per-round cap and the gap.
            if (moment != BotEmoteMoment.Defeat && (emotesThisRound >= MaximumPerRound ||
                (hasPlayed && tick - lastPlayedTick < gapTicks)))
            {
                return;
            }

            // Only a stronger moment may replace a pending one: a round won replaces a kill, and a
            // kill or round won replaces a lull.
            bool upgrade = moment == BotEmoteMoment.RoundWon && pending == BotEmoteMoment.Kill ||
                ((moment == BotEmoteMoment.Kill || moment == BotEmoteMoment.RoundWon) && pending == BotEmoteMoment.Lull);
            // A pending defeat is never replaced, and an equal moment never resets a delay already
            // running.
            if (pending != BotEmoteMoment.None && !upgrade)
            {
                return;
            }

            // The draw is only spent once every cadence and pending check has passed.
            if (random.Value() >= chance)
            {
                return; // nominal rate: the boxer trash-talks now and then
            }

            Decided++;
            pending = moment;
            pendingArmed = false;
            // A defeat is left unarmed here on purpose; Observe arms it when the seat is back
            // alive and playing.
            if (moment == BotEmoteMoment.Kill)
            {
                Arm(tick, KillMinimumDelaySeconds, KillMaximumDelaySeconds);
            }
            else if (moment == BotEmoteMoment.RoundWon)
            {
                Arm(tick, RoundWonMinimumDelaySeconds, RoundWonMaximumDelaySeconds);
            }
            else if (moment == BotEmoteMoment.Lull)
            {
                Arm(tick, LullMinimumDelaySeconds, LullMaximumDelaySeconds);
            }
        }

        private void Arm(uint tick, float minimumSeconds, float maximumSeconds)
        {
            pendingArmed = true;
            // This draw uses the same stream, so arming changes where the later decision and slot
            // draws fall.
            dueTick = tick + Ticks(random.Range(minimumSeconds, maximumSeconds));
            expiryTick = dueTick + Ticks(WindowSeconds);
        }

        /// <summary>
        /// The favorite - an occupied wheel slot picked at first use, kept while occupied - is the
        /// habit, preferred but not always; otherwise any occupied slot, counted in ascending
        /// bit order.
        /// </summary>
        private int ChooseSlot(byte occupiedSlots)
        {
            // The favorite is picked again only if it was never set or its slot is no longer
            // filled, which keeps one habitual slot across emotes.
            if (favoriteSlot < 0 || (occupiedSlots & 1 << favoriteSlot) == 0)
            {
                favoriteSlot = AnyOccupied(occupiedSlots);
            }

            // The favorite wins 60% of the time; otherwise a fresh uniform pick among filled
            // slots, which may land on the favorite again.
            return random.Value() < FavoriteSlotChance ? favoriteSlot : AnyOccupied(occupiedSlots);
        }

        private int AnyOccupied(byte occupiedSlots)
        {
            int occupied = 0;
            for (int bit = 0; bit < WheelSlots; bit++)
            {
                if ((occupiedSlots & (1 << bit)) != 0)
                {
                    occupied++;
                }
            }

            // TryTakeDue drops an empty wheel before this, so occupied is at least 1 and skip
            // picks the n-th set bit from the lowest up.
            int skip = random.Range(0, occupied);
            for (int bit = 0; bit < WheelSlots; bit++)
            {
                if ((occupiedSlots & (1 << bit)) == 0)
                {
                    continue;
                }

                if (skip == 0)
                {
                    return bit;
                }

                skip--;
            }

            // This is reached only with no filled bits in the low eight.
            return -1;
        }

        private void Drop()
        {
            pending = BotEmoteMoment.None;
            pendingArmed = false;
        }

        private void Remember(in BotEmoteObservation observation)
        {
            previousPlaying = observation.Playing;
            previousAlive = observation.Alive;
            previousKills = observation.KillsThisRound;
        }
    }
}
