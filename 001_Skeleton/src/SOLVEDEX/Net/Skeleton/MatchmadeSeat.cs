namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// One seat of a matchmade roster: the account seated there (or a persona bot), its team, its
    /// chosen creature and the loadout the backend served for it.
    /// </summary>
    public sealed class MatchmadeSeat
    {
        public MatchmadeSeat(
            string accountId,
            string displayName,
            int team,
            string creatureSlug,
            MatchmadeSeatLoadoutV26 loadout,
            string loadoutRefusalReason,
            bool hasAppearanceRef,
            string personaId,
            BotSeatProfile botProfile)
        {
            AccountId = accountId;
            DisplayName = displayName;
            Team = team;
            CreatureSlug = creatureSlug;
            Loadout = loadout;
            LoadoutRefusalReason = loadoutRefusalReason;
            HasAppearanceRef = hasAppearanceRef;
            PersonaId = personaId;
            BotProfile = botProfile;
        }

        public string AccountId { get; }
        public string DisplayName { get; }
        public int Team { get; }
        public string CreatureSlug { get; }
        public MatchmadeSeatLoadoutV26 Loadout { get; }
        /// <summary>Why the served loadout was refused; null when it was kept.</summary>
        public string LoadoutRefusalReason { get; }
        public bool HasAppearanceRef { get; }
        /// <summary>Set for a persona seat, which a server bot plays under a player's look.</summary>
        public string PersonaId { get; }
        public BotSeatProfile BotProfile { get; }

        public bool IsPersona
        {
            get { return !string.IsNullOrEmpty(PersonaId); }
        }

        public bool HasCreatureSlug
        {
            get { return !string.IsNullOrEmpty(CreatureSlug); }
        }
    }
}
