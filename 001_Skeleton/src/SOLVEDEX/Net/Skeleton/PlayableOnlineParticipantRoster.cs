using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The accounts seated when a match was frozen, one entry per seat. A seat without an
    /// account (an AI seat, or a lobby without attestation) makes the roster unattestable.
    /// </summary>
    public sealed class PlayableOnlineParticipantRoster
    {
        private readonly string[] accounts;
        private readonly bool[] abandoned;

        private PlayableOnlineParticipantRoster(string[] accounts, bool attestable)
        {
            this.accounts = accounts;
            abandoned = new bool[accounts.Length];
            IsAttestable = attestable;
        }

        public int Count
        {
            get { return accounts.Length; }
        }

        public bool IsAttestable { get; }

        /// <summary>
        /// With requiresAccountIds every seat must carry a distinct account id; otherwise missing
        /// accounts are allowed and the roster is not attestable.
        /// </summary>
        public static PlayableOnlineParticipantRoster Freeze(string[] occupancyPresentedAccounts, int actorCount, bool requiresAccountIds)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                throw new ArgumentOutOfRangeException(nameof(actorCount));
            }
            if (occupancyPresentedAccounts == null || occupancyPresentedAccounts.Length != actorCount)
            {
                throw new ArgumentException("One account entry per seat is required.", nameof(occupancyPresentedAccounts));
            }
            string[] accounts = (string[])occupancyPresentedAccounts.Clone();
            bool complete = true;
            for (int seat = 0; seat < accounts.Length; seat++)
            {
                if (string.IsNullOrEmpty(accounts[seat]))
                {
                    if (requiresAccountIds)
                    {
                        throw new ArgumentException("Seat " + seat + " has no account.", nameof(occupancyPresentedAccounts));
                    }
                    accounts[seat] = null;
                    complete = false;
                    continue;
                }
                for (int other = 0; other < seat; other++)
                {
                    if (string.Equals(accounts[other], accounts[seat], StringComparison.Ordinal))
                    {
                        throw new ArgumentException("Account seated twice.", nameof(occupancyPresentedAccounts));
                    }
                }
            }
            return new PlayableOnlineParticipantRoster(accounts, complete && requiresAccountIds);
        }

        /// <summary>
        /// A matchmade roster with persona seats: each seat holds either an account or a persona
        /// id, never both and never neither. Persona seats carry no account, so the roster is not
        /// attestable as a whole.
        /// </summary>
        public static PlayableOnlineParticipantRoster Freeze(string[] accountIds, string[] personaIds, int actorCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                throw new ArgumentOutOfRangeException(nameof(actorCount));
            }
            if (accountIds == null || personaIds == null || accountIds.Length != actorCount || personaIds.Length != actorCount)
            {
                throw new ArgumentException("One account and one persona entry per seat are required.");
            }
            string[] accounts = new string[actorCount];
            for (int seat = 0; seat < actorCount; seat++)
            {
                bool human = !string.IsNullOrEmpty(accountIds[seat]);
                bool persona = !string.IsNullOrEmpty(personaIds[seat]);
                if (human == persona)
                {
                    throw new ArgumentException("Seat " + seat + " must hold an account or a persona.");
                }
                accounts[seat] = human ? accountIds[seat] : null;
            }
            Freeze(accounts, actorCount, false);
            return new PlayableOnlineParticipantRoster(accounts, false);
        }

        /// <summary>A roster of the right size whose results can never be attested.</summary>
        public static PlayableOnlineParticipantRoster CreateUnattestableTotal(int actorCount)
        {
            if (actorCount < 0)
            {
                actorCount = 0;
            }
            return new PlayableOnlineParticipantRoster(new string[actorCount], false);
        }

        public bool TryMarkAbandoned(int seat)
        {
            if (seat < 0 || seat >= abandoned.Length || abandoned[seat])
            {
                return false;
            }
            abandoned[seat] = true;
            return true;
        }
    }
}
