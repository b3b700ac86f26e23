using SOLVEDEX.Net.Transport;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Everything the lobby hands to the gameplay runtime: the transport owner with its live
    /// connections, the frozen roster and the match settings. The taker owns the transport.
    /// </summary>
    public sealed class PlayableOnlineLease
    {
        private readonly BotSeatProfile[] personaProfiles;

        internal PlayableOnlineLease(
            UtpDriverOwner transport,
            bool isServer,
            int localSlot,
            NetworkConnection[] connections,
            PlayableOnlineCustomGameSnapshot customGame,
            PlayableOnlineParticipantRoster participantRoster,
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
            byte aiSeatMask,
            MatchTuningV28 matchTuning,
            PlayableOnlineRejoinFoundations rejoinFoundations,
            byte personaSeatMask,
            BotSeatProfile[] personaProfiles)
        {
            Transport = transport;
            IsServer = isServer;
            LocalSlot = localSlot;
            Connections = connections;
            CustomGame = customGame;
            ParticipantRoster = participantRoster;
            EmptyShutdownPolicy = emptyShutdownPolicy;
            AiSeatMask = aiSeatMask;
            MatchTuning = matchTuning ?? MatchTuningV28.Base;
            RejoinFoundations = rejoinFoundations;
            PersonaSeatMask = personaSeatMask;
            this.personaProfiles = personaProfiles;
        }

        public UtpDriverOwner Transport { get; }
        public bool IsServer { get; }
        /// <summary>The client's own seat; -1 on the server.</summary>
        public int LocalSlot { get; }
        /// <summary>
        /// On the server one entry per seat (default for AI seats); on a client the single
        /// connection to the server.
        /// </summary>
        public NetworkConnection[] Connections { get; }
        public PlayableOnlineCustomGameSnapshot CustomGame { get; }
        public PlayableOnlineParticipantRoster ParticipantRoster { get; }
        public DedicatedServerEmptyShutdownPolicy EmptyShutdownPolicy { get; }
        public byte AiSeatMask { get; }
        public MatchTuningV28 MatchTuning { get; }
        public PlayableOnlineRejoinFoundations RejoinFoundations { get; }
        public byte PersonaSeatMask { get; }
        public bool IsRejoin { get; }
        public RejoinAcceptedV28 RejoinAccepted { get; }

        public int ActorCount
        {
            get { return CustomGame == null ? 0 : CustomGame.ActorCount; }
        }

        public BotSeatProfile PersonaProfile(int slot)
        {
            if (personaProfiles == null || slot < 0 || slot >= personaProfiles.Length)
            {
                return default(BotSeatProfile);
            }
            return personaProfiles[slot];
        }
    }
}
