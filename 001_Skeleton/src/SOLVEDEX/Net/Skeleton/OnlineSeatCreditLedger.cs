namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Le crédit d'un siège qui a quitté puis est revenu : il revient après une manche complète
    /// jouée depuis le dernier retour, connectée du début à la fin. Une nouvelle interruption
    /// l'annule.
    /// </summary>
    public sealed class OnlineSeatCreditLedger
    {
        private readonly int seatCount;
        private byte returnedMask;
        private byte armedMask;

        public OnlineSeatCreditLedger(int seatCount)
        {
            this.seatCount = seatCount;
        }

        public void ObserveInterruption(int slot)
        {
            byte bit = Bit(slot);
            returnedMask = (byte)(returnedMask & ~bit);
            armedMask = (byte)(armedMask & ~bit);
        }

        /// <summary>The seat is back; its credit waits for the next complete round.</summary>
        public void ObserveReturned(int slot)
        {
            byte bit = Bit(slot);
            returnedMask = (byte)(returnedMask | bit);
            armedMask = (byte)(armedMask & ~bit);
        }

        /// <summary>A returned seat connected and playing when the round starts is counted for it.</summary>
        public void ObserveRoundStarted(byte connectedHumanMask, byte participatingMask)
        {
            armedMask = (byte)(returnedMask & connectedHumanMask & participatingMask);
        }

        /// <summary>The seats still connected at the end of a round they started get their credit back.</summary>
        public byte ObserveRoundEnded(byte connectedHumanMask)
        {
            byte restored = (byte)(armedMask & connectedHumanMask);
            returnedMask = (byte)(returnedMask & ~restored);
            armedMask = 0;
            return restored;
        }

        private byte Bit(int slot)
        {
            return slot >= 0 && slot < seatCount && slot < 8 ? (byte)(1 << slot) : (byte)0;
        }
    }
}
