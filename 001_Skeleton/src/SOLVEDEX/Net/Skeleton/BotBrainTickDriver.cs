namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les cerveaux des sièges tenus par un bot côté serveur, un par siège, avancés au tick
    /// serveur dans l'ordre des sièges.
    /// </summary>
    public sealed class BotBrainTickDriver
    {
        private readonly IBotBrain[] brains;

        public BotBrainTickDriver(int seatCount)
        {
            brains = new IBotBrain[seatCount > 0 ? seatCount : 0];
        }

        public bool HasBrain(int slot)
        {
            return slot >= 0 && slot < brains.Length && brains[slot] != null;
        }

        public IBotBrain BrainAt(int slot)
        {
            return slot >= 0 && slot < brains.Length ? brains[slot] : null;
        }

        /// <summary>Le cerveau prend le siège avec son profil ; celui qui l'occupait est remplacé.</summary>
        public void Attach(int slot, IBotBrain brain, BotSeatProfile profile)
        {
            if (slot < 0 || slot >= brains.Length || brain == null)
            {
                return;
            }
            brain.Init(in profile, slot);
            brains[slot] = brain;
        }

        public void Detach(int slot)
        {
            if (slot >= 0 && slot < brains.Length)
            {
                brains[slot] = null;
            }
        }

        /// <summary>Avance chaque cerveau attaché d'un tick ; rend le nombre de cerveaux avancés.</summary>
        public int TickAll(uint serverTick)
        {
            int ticked = 0;
            for (int slot = 0; slot < brains.Length; slot++)
            {
                IBotBrain brain = brains[slot];
                if (brain == null)
                {
                    continue;
                }
                brain.Tick(serverTick);
                ticked++;
            }
            return ticked;
        }
    }
}
