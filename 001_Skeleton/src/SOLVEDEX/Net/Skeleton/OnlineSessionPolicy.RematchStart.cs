namespace SOLVEDEX.Net.Skeleton
{
    public static partial class OnlineSessionPolicy
    {
        /// <summary>
        /// Whether an armed rematch start may go out now. It goes when the epoch is still the one
        /// armed and every seat connected at arming, and only those, is connected and ready.
        /// Nobody connected waits; a changed epoch, a connected set that grew since arming, a
        /// ready mask naming a seat outside that set or a seat not ready yet hold the start for
        /// recomputation.
        /// </summary>
        public static OnlineRematchBarrierDecision ResolveRematchStartBarrier(
            byte connectedMask, byte readyMask, byte armedConnectedMask,
            uint pendingEpoch, uint currentEpoch)
        {
            if (pendingEpoch != currentEpoch) return OnlineRematchBarrierDecision.HoldEpochChanged;
            if (connectedMask == 0) return OnlineRematchBarrierDecision.NoRecipient;
            if ((connectedMask & ~armedConnectedMask) != 0)
                return OnlineRematchBarrierDecision.HoldConnectedGrewSinceArming;
            if ((readyMask & ~armedConnectedMask) != 0) return OnlineRematchBarrierDecision.HoldInvalidMask;
            if (!HaveAllConnectedSlotsReached(connectedMask, readyMask))
                return OnlineRematchBarrierDecision.HoldNotAllReady;
            return OnlineRematchBarrierDecision.Send;
        }
    }
}
