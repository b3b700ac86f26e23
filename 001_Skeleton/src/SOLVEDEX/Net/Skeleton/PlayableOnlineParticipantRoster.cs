using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The participants seated when a match was frozen, one entry per seat: the account of a
    /// person, the persona of a bot, or nothing for a seat nobody can attest. A roster with an
    /// unknown seat cannot attest the match result.
    /// </summary>
    public sealed class PlayableOnlineParticipantRoster
    {
        private readonly PlayableOnlineParticipant[] participants;

        private PlayableOnlineParticipantRoster(PlayableOnlineParticipant[] participants, bool attestable)
        {
            this.participants = participants;
            IsAttestable = attestable;
        }

        public int Count
        {
            get { return participants.Length; }
        }

        public bool IsAttestable { get; }

        /// <summary>Null for a seat nobody can attest.</summary>
        public PlayableOnlineParticipant Get(int seat)
        {
            return participants[seat];
        }

        /// <summary>
        /// With requiresAccountIds every seat must carry a distinct account id; otherwise a seat
        /// without an account stays unknown and the roster is not attestable.
        /// </summary>
        public static PlayableOnlineParticipantRoster Freeze(string[] occupancyPresentedAccounts, int actorCount, bool requiresAccountIds)
        {
            return Freeze(occupancyPresentedAccounts, new string[actorCount], actorCount, requiresAccountIds);
        }

        /// <summary>
        /// A matchmade roster with persona seats: each seat holds either an account or a persona
        /// id, never both and never neither.
        /// </summary>
        public static PlayableOnlineParticipantRoster Freeze(string[] accountIds, string[] personaIds, int actorCount)
        {
            return Freeze(accountIds, personaIds, actorCount, true);
        }

        private static PlayableOnlineParticipantRoster Freeze(
            string[] accountIds,
            string[] personaIds,
            int actorCount,
            bool everySeatKnown)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                throw new ArgumentOutOfRangeException(nameof(actorCount));
            }
            if (accountIds == null || personaIds == null || accountIds.Length != actorCount || personaIds.Length != actorCount)
            {
                throw new ArgumentException("One account and one persona entry per seat are required.");
            }
            PlayableOnlineParticipant[] frozen = new PlayableOnlineParticipant[actorCount];
            bool complete = true;
            for (int seat = 0; seat < actorCount; seat++)
            {
                bool human = !string.IsNullOrEmpty(accountIds[seat]);
                bool persona = !string.IsNullOrEmpty(personaIds[seat]);
                if (human && persona)
                {
                    throw new ArgumentException("Seat " + seat + " holds an account and a persona.");
                }
                if (!human && !persona)
                {
                    if (everySeatKnown)
                    {
                        throw new ArgumentException("Seat " + seat + " has no participant.");
                    }
                    complete = false;
                    continue;
                }
                for (int other = 0; other < seat; other++)
                {
                    if (frozen[other] != null
                        && string.Equals(frozen[other].ParticipantId, human ? accountIds[seat] : personaIds[seat], StringComparison.Ordinal))
                    {
                        throw new ArgumentException("Participant seated twice.");
                    }
                }
                frozen[seat] = human
                    ? new PlayableOnlineParticipant(accountIds[seat], PlayableOnlineParticipantType.Human)
                    : new PlayableOnlineParticipant(personaIds[seat], PlayableOnlineParticipantType.Bot);
            }
            return new PlayableOnlineParticipantRoster(frozen, complete);
        }

        /// <summary>A roster of the right size whose results can never be attested.</summary>
        public static PlayableOnlineParticipantRoster CreateUnattestableTotal(int actorCount)
        {
            if (actorCount < 0)
            {
                actorCount = 0;
            }
            return new PlayableOnlineParticipantRoster(new PlayableOnlineParticipant[actorCount], false);
        }

        /// <summary>Only a person can abandon, and only once.</summary>
        public bool TryMarkAbandoned(int seat)
        {
            PlayableOnlineParticipant participant = HumanAt(seat);
            if (participant == null || participant.Abandoned)
            {
                return false;
            }
            participant.Abandoned = true;
            return true;
        }

        /// <summary>A returning person is no longer counted as having abandoned.</summary>
        public bool TryClearAbandoned(int seat)
        {
            PlayableOnlineParticipant participant = HumanAt(seat);
            if (participant == null || !participant.Abandoned)
            {
                return false;
            }
            participant.Abandoned = false;
            return true;
        }

        /// <summary>Marks every person not yet marked; returns how many were marked now.</summary>
        public int MarkAllAccountsAbandoned()
        {
            int marked = 0;
            for (int seat = 0; seat < participants.Length; seat++)
            {
                if (TryMarkAbandoned(seat))
                {
                    marked++;
                }
            }
            return marked;
        }

        /// <summary>The same participants for the next match of the session, none abandoned.</summary>
        public PlayableOnlineParticipantRoster RefreezeForNextMatch()
        {
            PlayableOnlineParticipant[] next = new PlayableOnlineParticipant[participants.Length];
            for (int seat = 0; seat < participants.Length; seat++)
            {
                if (participants[seat] != null)
                {
                    next[seat] = new PlayableOnlineParticipant(participants[seat].ParticipantId, participants[seat].ParticipantType);
                }
            }
            return new PlayableOnlineParticipantRoster(next, IsAttestable);
        }

        private PlayableOnlineParticipant HumanAt(int seat)
        {
            if (seat < 0 || seat >= participants.Length)
            {
                return null;
            }
            PlayableOnlineParticipant participant = participants[seat];
            return participant != null && participant.ParticipantType == PlayableOnlineParticipantType.Human ? participant : null;
        }
    }
}
