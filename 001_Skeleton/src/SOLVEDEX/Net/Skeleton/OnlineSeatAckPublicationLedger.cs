namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les ticks d'entrée publiés pour les sièges tenus par un bot : à chaque tick serveur
    /// observé, un siège de bot accuse et applique l'entrée de ce tick, ou celle de l'horloge de
    /// son faux profil. Zéro veut dire que rien n'a été publié pour le siège. Le retour d'un
    /// humain rend le siège au réseau et garde les derniers ticks publiés, d'où il reprend.
    /// </summary>
    public sealed class OnlineSeatAckPublicationLedger
    {
        private readonly uint[] ackedInputTicks;
        private readonly uint[] motorAppliedInputTicks;
        private readonly bool[] botControlled;
        private readonly PersonaInputClock[] personaClocks;

        public OnlineSeatAckPublicationLedger(int seatCount)
        {
            int count = seatCount > 0 ? seatCount : 0;
            ackedInputTicks = new uint[count];
            motorAppliedInputTicks = new uint[count];
            botControlled = new bool[count];
            personaClocks = new PersonaInputClock[count];
        }

        public int SeatCount => botControlled.Length;

        public uint PublishedAckedInputTick(int seat)
        {
            return seat >= 0 && seat < SeatCount ? ackedInputTicks[seat] : 0u;
        }

        public uint PublishedMotorAppliedInputTick(int seat)
        {
            return seat >= 0 && seat < SeatCount ? motorAppliedInputTicks[seat] : 0u;
        }

        public bool IsBotControlled(int seat)
        {
            return seat >= 0 && seat < SeatCount && botControlled[seat];
        }

        public void ObserveBotControlled(int seat)
        {
            if (seat >= 0 && seat < SeatCount)
            {
                botControlled[seat] = true;
            }
        }

        /// <summary>Le faux profil du siège publie désormais son propre tick d'entrée.</summary>
        public void UsePersonaInputClock(int seat, PersonaInputClock clock)
        {
            if (seat >= 0 && seat < SeatCount)
            {
                personaClocks[seat] = clock;
            }
        }

        public void ObserveHumanRestored(int seat)
        {
            if (seat >= 0 && seat < SeatCount)
            {
                botControlled[seat] = false;
                personaClocks[seat] = null;
            }
        }

        public void ObserveServerTick(uint serverTick)
        {
            for (int seat = 0; seat < SeatCount; seat++)
            {
                if (!botControlled[seat])
                {
                    continue;
                }
                PersonaInputClock clock = personaClocks[seat];
                uint input = clock != null ? clock.InputTickAt(serverTick) : serverTick;
                ackedInputTicks[seat] = input;
                motorAppliedInputTicks[seat] = input;
            }
        }
    }
}
