namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// A bot's button press on the server tick: pressed by the brain, held for exactly one input
    /// consumption, then let go.
    /// </summary>
    public struct BotButtonTickLatch
    {
        public bool Active { get; private set; }

        public void Press()
        {
            Active = true;
        }

        /// <summary>True when a press was held for this consumption; the caller then releases the button.</summary>
        public bool EndConsumption()
        {
            if (!Active)
            {
                return false;
            }
            Active = false;
            return true;
        }

        public void Clear()
        {
            Active = false;
        }
    }
}
