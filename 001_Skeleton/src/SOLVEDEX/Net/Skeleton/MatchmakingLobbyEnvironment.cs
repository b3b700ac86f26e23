using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The matchmade lobby this server process was started for: its roster and its presentation
    /// window. A process without matchmaking stays inert and runs a custom lobby; an invalid one
    /// refuses to boot.
    /// </summary>
    public sealed class MatchmakingLobbyEnvironment
    {
        /// <summary>
        /// The roster as JSON: {"team_count":N,"seats":[{"account_id","display_name","team",
        /// "creature","loadout":{"creature","hats","glasses","shoes","boomerangs","character_id",
        /// "package_sha256"},"persona":{...}}]}. The account is the join ticket's subject; a
        /// persona seat has no account; "creature", "loadout" and "persona" may be left out.
        /// </summary>
        public const string RosterName = "SOLVEDEX_MATCHMADE_ROSTER";
        /// <summary>The presentation window in whole seconds.</summary>
        public const string PresentationSecondsName = "SOLVEDEX_MATCHMADE_PRESENTATION_S";

        private const int MaximumEnvironmentValueLength = 8192;
        /// <summary>The matchmade lobby itself lasts 600 s at most.</summary>
        private const int MaximumPresentationSeconds = 600;
        private static readonly Regex AccountIdPattern =
            new Regex("^solvedex_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        private static readonly object CurrentGate = new object();

        private static readonly MatchmakingLobbyEnvironment Inert =
            new MatchmakingLobbyEnvironment(MatchmakingLobbyArmamentState.Inert, null, null, 0);

        private static MatchmakingLobbyEnvironment current = Inert;

        private MatchmakingLobbyEnvironment(
            MatchmakingLobbyArmamentState state,
            string failureReason,
            MatchmadeRoster roster,
            int presentationSeconds)
        {
            State = state;
            FailureReason = failureReason;
            Roster = roster;
            PresentationSeconds = presentationSeconds;
        }

        public static MatchmakingLobbyEnvironment Current
        {
            get { lock (CurrentGate) { return current; } }
        }

        /// <summary>Reads the process environment once and publishes it as Current.</summary>
        public static MatchmakingLobbyEnvironment InitializeCurrentProcess()
        {
            MatchmakingLobbyEnvironment captured = Load(Environment.GetEnvironmentVariable);
            lock (CurrentGate)
            {
                current = captured;
                return current;
            }
        }

        /// <summary>
        /// Inert when neither setting is present, armed when both are valid, invalid otherwise.
        /// The values are never logged, only the reason.
        /// </summary>
        public static MatchmakingLobbyEnvironment Load(Func<string, string> readEnvironment)
        {
            if (readEnvironment == null)
            {
                throw new ArgumentNullException(nameof(readEnvironment));
            }
            try
            {
                string rosterText = readEnvironment(RosterName);
                string secondsText = readEnvironment(PresentationSecondsName);
                bool hasRoster = !string.IsNullOrEmpty(rosterText);
                bool hasSeconds = !string.IsNullOrEmpty(secondsText);
                if (!hasRoster && !hasSeconds)
                {
                    return Inert;
                }
                if (!hasRoster || !hasSeconds)
                {
                    return Invalid("matchmade-environment-partial");
                }
                int seconds;
                if (secondsText.Length > 3
                    || !int.TryParse(secondsText, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
                    || seconds < 1 || seconds > MaximumPresentationSeconds)
                {
                    return Invalid("matchmade-presentation-invalid");
                }
                if (rosterText.Length > MaximumEnvironmentValueLength)
                {
                    return Invalid("matchmade-roster-unreadable");
                }
                string reason;
                MatchmadeRoster roster = ReadRoster(rosterText, out reason);
                return roster == null
                    ? Invalid(reason)
                    : new MatchmakingLobbyEnvironment(MatchmakingLobbyArmamentState.Armed, null, roster, seconds);
            }
            catch (Exception)
            {
                return Invalid("matchmade-environment-unreadable");
            }
        }

        private static MatchmadeRoster ReadRoster(string text, out string reason)
        {
            JObject root;
            try
            {
                using (JsonTextReader reader = new JsonTextReader(new StringReader(text)))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    root = JToken.ReadFrom(reader) as JObject;
                }
            }
            catch (JsonException)
            {
                root = null;
            }
            JArray seatsJson = root == null ? null : root["seats"] as JArray;
            JValue teamCountJson = root == null ? null : root["team_count"] as JValue;
            if (seatsJson == null || teamCountJson == null || teamCountJson.Type != JTokenType.Integer)
            {
                reason = "matchmade-roster-unreadable";
                return null;
            }
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(seatsJson.Count))
            {
                reason = "matchmade-roster-seat-count";
                return null;
            }
            long teamCount = (long)teamCountJson;
            if (teamCount != 0 && (teamCount < TeamRosterPolicy.MinimumTeamCount || teamCount > TeamRosterPolicy.MaximumTeamCount))
            {
                reason = "matchmade-roster-team-invalid";
                return null;
            }
            var seats = new MatchmadeSeat[seatsJson.Count];
            var accounts = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < seats.Length; index++)
            {
                JObject seat = seatsJson[index] as JObject;
                JObject persona = seat == null ? null : seat["persona"] as JObject;
                string accountId = seat == null ? null : Text(seat, "account_id");
                // A persona seat is played by the server and holds no account.
                if (persona == null
                    && (accountId == null || !AccountIdPattern.IsMatch(accountId) || !accounts.Add(accountId)))
                {
                    reason = "matchmade-roster-account-invalid";
                    return null;
                }
                BotSeatProfile profile = default(BotSeatProfile);
                if (persona != null && !TryReadPersona(persona, out profile))
                {
                    reason = "matchmade-roster-persona-invalid";
                    return null;
                }
                string displayName = Text(seat, "display_name");
                if (string.IsNullOrEmpty(displayName)
                    || Encoding.UTF8.GetByteCount(displayName) > MatchmadePresentationWireV25.MaximumNameBytes)
                {
                    reason = "matchmade-roster-name-invalid";
                    return null;
                }
                // Deathmatch seats are on team 0; in team mode every seat is on a team 1..N.
                JValue teamJson = seat["team"] as JValue;
                long team = teamJson != null && teamJson.Type == JTokenType.Integer ? (long)teamJson : -1;
                if (teamCount == 0 ? team != TeamRosterPolicy.NoTeam : team < TeamRosterPolicy.FirstTeam || team > teamCount)
                {
                    reason = "matchmade-roster-team-invalid";
                    return null;
                }
                MatchmadeSeatLoadoutV26 loadout = MatchmadeSeatLoadoutV26.Absent;
                JToken loadoutJson = seat["loadout"];
                if (loadoutJson != null && loadoutJson.Type != JTokenType.Null)
                {
                    JObject served = loadoutJson as JObject;
                    if (served == null)
                    {
                        reason = "matchmade-roster-loadout-invalid";
                        return null;
                    }
                    loadout = new MatchmadeSeatLoadoutV26
                    {
                        Servi = true,
                        CreatureSlug = Text(served, "creature"),
                        Hats = Text(served, "hats"),
                        Glasses = Text(served, "glasses"),
                        Shoes = Text(served, "shoes"),
                        Boomerangs = Text(served, "boomerangs"),
                        CharacterId = Text(served, "character_id"),
                        PackageSha256 = Text(served, "package_sha256"),
                    };
                }
                seats[index] = new MatchmadeSeat(
                    persona == null ? accountId : null, displayName, (int)team, Text(seat, "creature"), loadout,
                    null, false, persona == null ? null : Text(persona, "id"), profile);
            }
            reason = null;
            return new MatchmadeRoster(seats, (int)teamCount);
        }

        /// <summary>
        /// A persona: {"id","brain","level","style","react","aim","err","emote","seed"}, the
        /// tokens as BotSeatProfile writes them, the dials 0..3000.
        /// </summary>
        private static bool TryReadPersona(JObject persona, out BotSeatProfile profile)
        {
            profile = default(BotSeatProfile);
            BotSeatBrain brain;
            BotSeatLevel level;
            BotSeatStyle style;
            int[] dials = new int[4];
            string[] dialNames = { "react", "aim", "err", "emote" };
            JValue seed = persona["seed"] as JValue;
            if (string.IsNullOrEmpty(Text(persona, "id"))
                || !TryToken(Text(persona, "brain"), BotSeatProfile.BrainToken, out brain)
                || !TryToken(Text(persona, "level"), BotSeatProfile.LevelToken, out level)
                || !TryToken(Text(persona, "style"), BotSeatProfile.StyleToken, out style)
                || seed == null || seed.Type != JTokenType.Integer || (long)seed < 0 || (long)seed > uint.MaxValue)
            {
                return false;
            }
            for (int index = 0; index < dials.Length; index++)
            {
                JValue dial = persona[dialNames[index]] as JValue;
                if (dial == null || dial.Type != JTokenType.Integer || (long)dial < 0 || (long)dial > 3000)
                {
                    return false;
                }
                dials[index] = (int)(long)dial;
            }
            profile = new BotSeatProfile(true, brain, level, style, dials[0], dials[1], dials[2], dials[3],
                (uint)(long)seed, null);
            return true;
        }

        private static bool TryToken<T>(string text, Func<T, string> token, out T value) where T : struct, Enum
        {
            foreach (T candidate in (T[])Enum.GetValues(typeof(T)))
            {
                if (text != null && string.Equals(token(candidate), text, StringComparison.Ordinal))
                {
                    value = candidate;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        /// <summary>A string field, or null when it is absent or not a string.</summary>
        private static string Text(JObject value, string name)
        {
            JValue field = value[name] as JValue;
            return field != null && field.Type == JTokenType.String ? (string)field : null;
        }

        private static MatchmakingLobbyEnvironment Invalid(string reason)
        {
            return new MatchmakingLobbyEnvironment(MatchmakingLobbyArmamentState.Invalid, reason, null, 0);
        }

        public MatchmakingLobbyArmamentState State { get; }

        public bool IsArmed
        {
            get { return State == MatchmakingLobbyArmamentState.Armed; }
        }

        public string FailureReason { get; }

        /// <summary>Null unless armed.</summary>
        public MatchmadeRoster Roster { get; }

        public int PresentationSeconds { get; }
    }
}
