/*
 * Tracks where playback stands in a decoded replay, on a timeline of 60 ticks per second, for as
 * long as a short lease lasts. Each call that takes a clock value runs Advance first. Advance
 * turns the time since the last call into ticks, moves across round boundaries and stops on the
 * last tick of the final round. A time that is not finite, goes backwards, or reaches the lease
 * deadline revokes the clock for good and zeroes its position. Extend can move the deadline, but
 * never to more than 30 seconds past the given time.
 */
using System;

namespace SOLVEDEX.Replays
{
    public sealed class ReplayClock
    {
        private readonly ReplayRound[] rounds;
        private readonly int seats;
        private double leaseDeadline;
        private double lastNow;

        public double Tick { get; private set; }
        public double Speed { get; private set; } = 1.0;
        public bool Playing { get; private set; }
        public bool Unavailable { get; private set; }
        public int FollowedSeat { get; private set; }
        public int RoundIndex { get; private set; }
        public bool Ended { get; private set; }

        public double ElapsedSeconds
        {
            get
            {
                if (Unavailable)
                    return 0;
                double completed = 0;
                for (var i = 0; i < RoundIndex; i++)
                    completed += (double)rounds[i].LastTick - rounds[i].FirstTick + 1;
                // Once Ended is set, Tick rests on LastTick, so one more tick is added to count
                // that final tick. Example: rounds 100–159 and 200–259, with RoundIndex 1 and Tick
                // 230, give (60 + 30) / 60 = 1.5 seconds.
                return (completed + Tick - rounds[RoundIndex].FirstTick + (Ended ? 1 : 0)) / 60.0;
            }
        }

        public ReplayClock(ReplayPacket packet, double now, double leaseSeconds)
        {
            // The lease may last at most 30 seconds, the same limit Extend applies.
            if (packet == null || packet.IsDisposed || packet.Rounds.Length == 0 || !Finite(now) || !Finite(leaseSeconds) || leaseSeconds <= 0 || leaseSeconds > 30)
                throw new ArgumentException("replay_lease_invalid");
            rounds = packet.Rounds;
            seats = packet.SeatCount;
            lastNow = now;
            leaseDeadline = now + leaseSeconds;
            Tick = rounds[0].FirstTick;
            Playing = true;
        }

        public void Advance(double now)
        {
            if (Unavailable)
                return;
            if (!Finite(now) || now < lastNow || now >= leaseDeadline)
            {
                Revoke();
                return;
            }
            // Wall seconds become ticks at 60 per second, scaled by Speed, so 0.5 s at speed 2
            // gives 60 ticks. lastNow moves even while paused, so paused time is never played back
            // later.
            var remaining = (now - lastNow) * 60 * Speed;
            lastNow = now;
            while (Playing && !Ended && remaining > 0)
            {
                // The ticks left run up to LastTick + 1, the fractional position where the next
                // round would begin.
                var left = rounds[RoundIndex].LastTick + 1.0 - Tick;
                if (remaining < left)
                {
                    Tick += remaining;
                    return;
                }
                remaining -= left;
                if (RoundIndex + 1 == rounds.Length)
                {
                    // The position is clamped to the final tick rather than one past it, and
                    // ElapsedSeconds adds that tick back.
                    Tick = rounds[RoundIndex].LastTick;
                    Ended = true;
                    Playing = false;
                }
                else
                {
                    RoundIndex++;
                    Tick = rounds[RoundIndex].FirstTick;
                }
            }
        }

        public bool Extend(double now, double newDeadline)
        {
            Advance(now);
            // Advance runs first, so a call at or past the old deadline revokes the clock instead
            // of extending it.
            if (Unavailable || !Finite(newDeadline) || newDeadline <= now || newDeadline > now + 30)
                return false;
            leaseDeadline = newDeadline;
            return true;
        }

        public void SetPlaying(bool value, double now)
        {
            Advance(now);
            // A revoked or finished clock can never be set playing again.
            Playing = value && !Unavailable && !Ended;
        }

        public void SetSpeed(double value, double now)
        {
            if (value != 0.25 && value != 0.5 && value != 1 && value != 2)
                throw new ArgumentOutOfRangeException(nameof(value));
            Advance(now);
            Speed = value;
        }

        public void Follow(int seat)
        {
            if (seat < 0 || seat >= seats)
                throw new ArgumentOutOfRangeException(nameof(seat));
            FollowedSeat = seat;
        }

        public void Revoke()
        {
            Unavailable = true;
            Playing = false;
            Tick = 0;
            FollowedSeat = RoundIndex = 0;
        }

        public double LeaseRemaining(double now) => Unavailable ? 0 : Math.Max(0, leaseDeadline - now);

        private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }
}
