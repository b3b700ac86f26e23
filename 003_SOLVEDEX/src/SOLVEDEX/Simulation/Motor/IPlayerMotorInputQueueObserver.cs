namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Suit la file d'entrées d'un siège côté serveur : chaque tick consommé, chaque famine et
    /// chaque tick jeté par la décrue.
    /// </summary>
    public interface IPlayerMotorInputQueueObserver
    {
        void ObserveMotorInputConsumed(uint tick, int queuedAfter);
        void ObserveMotorInputStarved(uint lastConsumedTick, long starvationCount);
        void ObserveMotorInputDropped(uint tick, long droppedCount);
    }
}
