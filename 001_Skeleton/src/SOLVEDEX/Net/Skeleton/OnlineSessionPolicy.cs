namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Seat arithmetic shared by the lobby and the match: an online match seats 2 to 6 actors,
    /// packed from seat 0, one bit per seat.
    /// </summary>
    public static partial class OnlineSessionPolicy
    {
        public const int MinimumPlayerCount = 2;
        public const int MaximumPlayerCount = 6;

        public static bool IsSupportedPlayerCount(int actorCount)
        {
            return actorCount >= MinimumPlayerCount && actorCount <= MaximumPlayerCount;
        }

        /// <summary>Example: 3 gives 0b000111. Counts outside 0..6 give 0.</summary>
        public static byte OccupiedMaskForCount(int actorCount)
        {
            if (actorCount <= 0 || actorCount > MaximumPlayerCount)
            {
                return 0;
            }
            return (byte)((1 << actorCount) - 1);
        }

        public static int CountOccupiedSlots(byte occupiedMask)
        {
            int count = 0;
            for (int slot = 0; slot < MaximumPlayerCount; slot++)
            {
                if ((occupiedMask & (1 << slot)) != 0)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Two seats: each side sees exactly one remote actor.</summary>
        public static bool SupportsSingularRemoteActorModel(int actorCount)
        {
            return actorCount == MinimumPlayerCount;
        }

        /// <summary>A server peer's array index is its seat, and the seat lies in the roster.</summary>
        public static bool IsSlotIndexInvariant(int index, int slot, int actorCount)
        {
            return index == slot && slot >= 0 && slot < actorCount;
        }

        public static bool IsCausalActorMaskWithinRoster(int actorCount, uint causalActorMask)
        {
            return IsSupportedPlayerCount(actorCount) && (causalActorMask & ~(uint)OccupiedMaskForCount(actorCount)) == 0;
        }

        public static bool IsPlausibleRematchReadyMask(int actorCount, byte readyMask)
        {
            return IsSupportedPlayerCount(actorCount) && (readyMask & ~OccupiedMaskForCount(actorCount)) == 0;
        }

        /// <summary>At least one connected seat, and every connected seat reached.</summary>
        public static bool HaveAllConnectedSlotsReached(byte connectedMask, byte reachedMask)
        {
            return connectedMask != 0 && (connectedMask & ~reachedMask) == 0;
        }

        /// <summary>A seat becomes bot-controlled once: the seat must be in the roster and not yet in the mask.</summary>
        public static bool TryObserveUniqueBotControlledSlot(int actorCount, int slot, byte botControlledMask, out byte updated)
        {
            updated = botControlledMask;
            if (slot < 0 || slot >= actorCount || slot >= MaximumPlayerCount || (botControlledMask & (1 << slot)) != 0)
            {
                return false;
            }
            updated = (byte)(botControlledMask | (1 << slot));
            return true;
        }

        /// <summary>A seat is handed back only when the mask marks it bot-controlled.</summary>
        public static bool TryObserveSeatRestoredSlot(int actorCount, int slot, byte botControlledMask, out byte updated)
        {
            updated = botControlledMask;
            if (slot < 0 || slot >= actorCount || slot >= MaximumPlayerCount || (botControlledMask & (1 << slot)) == 0)
            {
                return false;
            }
            updated = (byte)(botControlledMask & ~(1 << slot));
            return true;
        }

        public static byte ArmBotSeatInit(int actorCount, int slot, byte pendingMask)
        {
            if (slot < 0 || slot >= actorCount || slot >= MaximumPlayerCount)
            {
                return pendingMask;
            }
            return (byte)(pendingMask | (1 << slot));
        }

        public static bool IsBotSeatInitPending(byte pendingMask, int slot)
        {
            return slot >= 0 && slot < MaximumPlayerCount && (pendingMask & (1 << slot)) != 0;
        }

        public static byte CompleteBotSeatInit(byte pendingMask, int slot)
        {
            if (slot < 0 || slot >= MaximumPlayerCount)
            {
                return pendingMask;
            }
            return (byte)(pendingMask & ~(1 << slot));
        }

        /// <summary>
        /// The peer-left broadcast waits while a lone human's crown is pending in an authoritative
        /// state, and no longer than the hold deadline.
        /// </summary>
        public static bool ShouldHoldPeerLeftForSurvivorCrown(
            bool peerLeftBroadcastPending,
            bool survivorCrownPending,
            bool authoritativeState,
            double nowSeconds,
            double holdDeadlineSeconds)
        {
            return peerLeftBroadcastPending && survivorCrownPending && authoritativeState
                   && nowSeconds < holdDeadlineSeconds;
        }
    }
}
