namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// L'horloge d'entrée d'un faux profil : le tick d'entrée qu'il publie suit le tick serveur
    /// avec un retard fixe tiré de sa graine, 2 à 5 ticks, comme l'accusé d'un humain. Il ne
    /// remonte jamais avant le tick où le profil a pris le siège.
    /// </summary>
    public sealed class PersonaInputClock
    {
        public const int RetardMinimalTicks = 2;
        public const int RetardMaximalTicks = 5;

        public PersonaInputClock(uint seed, uint startTick)
        {
            StartTick = startTick;
            // Stream 3 is used by no other draw on the persona's seed.
            DelayTicks = (uint)new BotPrivateRandom(seed, 3ul).Range(RetardMinimalTicks, RetardMaximalTicks + 1);
        }

        public uint StartTick { get; }

        public uint DelayTicks { get; }

        /// <summary>Le tick d'entrée publié à ce tick serveur.</summary>
        public uint InputTickAt(uint serverTick)
        {
            uint input = serverTick - DelayTicks;
            // Signed difference, so the comparison holds across uint wraparound.
            return (int)(input - StartTick) > 0 ? input : StartTick;
        }
    }
}
