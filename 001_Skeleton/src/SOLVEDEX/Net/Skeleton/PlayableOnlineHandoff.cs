using System;
using SOLVEDEX.Net.Transport;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The one place where the lobby hands its transport to the gameplay runtime of the same
    /// process. A process that plays online arms it at start; the lobby then publishes one lease
    /// (server or client), and the runtime takes it. Once published, the lease's owner belongs to
    /// the handoff and the lobby must not dispose it.
    /// </summary>
    public static class PlayableOnlineHandoff
    {
        private static readonly object Gate = new object();
        private static bool armed;
        private static PlayableOnlineLease published;
        private static UtpDriverOwner ownedTransport;
        private static UtpDriverOwner stagedOwner;
        private static PlayableOnlineRejoinFoundations stagedFoundations;
        private static MatchTuningV28 stagedMatchTuning;
        private static byte stagedPersonaSeatMask;
        private static BotSeatProfile[] stagedPersonaProfiles;

        public static bool IsArmed
        {
            get { lock (Gate) { return armed; } }
        }

        public static bool IsPublished
        {
            get { lock (Gate) { return published != null; } }
        }

        public static void Arm()
        {
            lock (Gate)
            {
                armed = true;
            }
        }

        /// <summary>True from the publication on, for the owner the lease carries.</summary>
        public static bool Owns(UtpDriverOwner owner)
        {
            lock (Gate)
            {
                return owner != null && ReferenceEquals(owner, ownedTransport);
            }
        }

        public static void StageServerRejoinFoundations(
            UtpDriverOwner owner,
            PlayableOnlineRejoinFoundations foundations,
            MatchTuningV28 matchTuning)
        {
            lock (Gate)
            {
                StageFor(owner);
                stagedFoundations = foundations;
                stagedMatchTuning = matchTuning;
            }
        }

        public static void StageServerPersonaSeats(UtpDriverOwner owner, byte personaSeatMask, BotSeatProfile[] profiles)
        {
            lock (Gate)
            {
                StageFor(owner);
                stagedPersonaSeatMask = personaSeatMask;
                stagedPersonaProfiles = profiles == null ? null : (BotSeatProfile[])profiles.Clone();
            }
        }

        /// <summary>
        /// Publishes the server lease and returns the number of human connections it borrows.
        /// </summary>
        public static int PublishServer(
            UtpDriverOwner owner,
            NetworkConnection[] connectionsBySlot,
            PlayableOnlineCustomGameSnapshot customGame,
            PlayableOnlineParticipantRoster participantRoster,
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
            byte aiSeatMask)
        {
            if (owner == null || connectionsBySlot == null || customGame == null)
            {
                throw new ArgumentNullException(owner == null ? nameof(owner)
                    : connectionsBySlot == null ? nameof(connectionsBySlot) : nameof(customGame));
            }
            if (connectionsBySlot.Length != customGame.ActorCount)
            {
                throw new ArgumentException("One connection entry per seat is required.", nameof(connectionsBySlot));
            }
            int borrowed = 0;
            for (int slot = 0; slot < connectionsBySlot.Length; slot++)
            {
                if ((aiSeatMask & (1 << slot)) == 0 && connectionsBySlot[slot].IsCreated)
                {
                    borrowed++;
                }
            }
            lock (Gate)
            {
                RequireArmedAndFree();
                bool staged = ReferenceEquals(stagedOwner, owner);
                published = new PlayableOnlineLease(
                    owner,
                    true,
                    -1,
                    (NetworkConnection[])connectionsBySlot.Clone(),
                    customGame,
                    participantRoster,
                    emptyShutdownPolicy,
                    aiSeatMask,
                    staged ? stagedMatchTuning : MatchTuningV28.Base,
                    staged ? stagedFoundations : null,
                    staged ? stagedPersonaSeatMask : (byte)0,
                    staged ? stagedPersonaProfiles : null);
                ownedTransport = owner;
                ClearStage();
            }
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_HANDOFF_PUBLISHED side=server roster=" + customGame.ActorCount
                + " borrowed=" + borrowed + " aiSeatMask=" + aiSeatMask);
            return borrowed;
        }

        /// <summary>
        /// Publishes the client lease over its one connection and returns 1, the number of
        /// connections it borrows.
        /// </summary>
        public static int PublishClient(
            UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            PlayableOnlineCustomGameSnapshot customGame,
            MatchTuningV28 matchTuning)
        {
            if (owner == null || customGame == null)
            {
                throw new ArgumentNullException(owner == null ? nameof(owner) : nameof(customGame));
            }
            if (!customGame.IsOccupied(slot))
            {
                throw new ArgumentOutOfRangeException(nameof(slot));
            }
            lock (Gate)
            {
                RequireArmedAndFree();
                published = new PlayableOnlineLease(
                    owner,
                    false,
                    slot,
                    new[] { connection },
                    customGame,
                    null,
                    null,
                    0,
                    matchTuning,
                    null,
                    0,
                    null);
                ownedTransport = owner;
            }
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_HANDOFF_PUBLISHED side=client slot=" + slot
                + " roster=" + customGame.ActorCount);
            return 1;
        }

        /// <summary>Gives the published lease to its taker, once.</summary>
        public static bool TryTake(out PlayableOnlineLease lease)
        {
            lock (Gate)
            {
                lease = published;
                if (lease == null)
                {
                    return false;
                }
                published = null;
                ownedTransport = null;
                return true;
            }
        }

        private static void StageFor(UtpDriverOwner owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }
            if (!ReferenceEquals(stagedOwner, owner))
            {
                ClearStage();
                stagedOwner = owner;
            }
        }

        private static void ClearStage()
        {
            stagedOwner = null;
            stagedFoundations = null;
            stagedMatchTuning = null;
            stagedPersonaSeatMask = 0;
            stagedPersonaProfiles = null;
        }

        private static void RequireArmedAndFree()
        {
            if (!armed)
            {
                throw new InvalidOperationException("The playable handoff is not armed.");
            }
            if (published != null || ownedTransport != null)
            {
                throw new InvalidOperationException("A playable lease is already published.");
            }
        }
    }
}
