/*
 * Holds the recorder's description of a match, its fixed settings plus one entry per configured
 * seat, and checks that description against fixed rules. FirstInvalidField walks the fields in a
 * set order and returns the name of the first one that breaks a rule, or null. A caller therefore
 * learns at most one bad field per call and must correct it and check again to find the next.
 */
namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// One configured seat as the recorder saw it.
    /// </summary>
    public sealed class MatchTraceSeat
    {
        /// <summary>
        /// For a human seat only Team is checked. Brain, Level and Style are validated only on
        /// non-human seats, and only a human seat may set Demo.
        /// </summary>
        public bool Human;
        public int Team;
        public bool Demo;
        public string Brain;
        public string Level;
        public string Style;
        public uint Seed;
    }

    /// <summary>
    /// The static header object and its validator.
    /// </summary>
    public sealed class MatchTraceHeaderStatic
    {
        public string TraceId;
        public string Recorder;
        public int Protocol;
        public string ContentRelease;
        public int NetTuningVariant;
        public string Nature;
        public string Scope;
        public string Mode;
        public int SuddenDeathMs;
        public MatchTraceSeat[] Seats;

        /// <summary>
        /// The first broken invariant, or null when the object is well formed
        /// and acceptable: id / recorder grammar, closed enumerations, 2..6
        /// seats with every team in range, at least one human seat, and at
        /// least one human demo seat.
        /// </summary>
        public string FirstInvalidField()
        {
            // Reuses the environment reader's trace id grammar, so an id accepted there also
            // passes here.
            if (!MatchTraceEnvironment.IsTraceId(TraceId))
            {
                return "trace_id";
            }
            if (!MatchTraceHeaderJson.IsRecorder(Recorder))
            {
                return "recorder";
            }
            if (Protocol < 1 || Protocol > 65535)
            {
                return "protocol";
            }
            // ContentRelease may be null; only a non-null value has to pass IsRelease.
            if (ContentRelease != null && !MatchTraceHeaderJson.IsRelease(ContentRelease))
            {
                return "content_release";
            }
            if (NetTuningVariant < 0 || NetTuningVariant > 65535)
            {
                return "net_tuning_variant";
            }
            if (Nature != "casual" && Nature != "ranked")
            {
                return "nature";
            }
            if (Scope != "players" && Scope != "volunteers")
            {
                return "scope";
            }
            if (Mode != "ffa" && Mode != "duos" && Mode != "trios")
            {
                return "mode";
            }
            // Allowed range is 500 to 600000 ms, half a second to ten minutes inclusive.
            if (SuddenDeathMs < 500 || SuddenDeathMs > 600000)
            {
                return "sudden_death_ms";
            }
            if (Seats == null || Seats.Length < 2 || Seats.Length > 6)
            {
                return "seats";
            }
            bool anyHuman = false;
            bool anyDemo = false;
            for (int index = 0; index < Seats.Length; index++)
            {
                MatchTraceSeat seat = Seats[index];
                // Team numbers run from 1 to 6, the same as the largest seat count allowed; a null
                // entry fails as a seat error.
                if (seat == null || seat.Team < 1 || seat.Team > 6)
                {
                    return "seats";
                }
                if (seat.Human)
                {
                    anyHuman = true;
                    // anyDemo is raised only from human seats, so the final check requires at
                    // least one seat that is both human and demo.
                    anyDemo |= seat.Demo;
                    continue;
                }
                if (seat.Demo)
                {
                    return "seats";
                }
                if (seat.Brain != "scripted" && seat.Brain != "ml")
                {
                    return "seats";
                }
                if (seat.Level != "easy" && seat.Level != "medium" && seat.Level != "hard"
                    && seat.Level != "impossible")
                {
                    return "seats";
                }
                if (seat.Style != "balanced" && seat.Style != "aggressive" && seat.Style != "cautious"
                    && seat.Style != "collector" && seat.Style != "support")
                {
                    return "seats";
                }
            }
            // Every seat problem, including these two, reports the same "seats" name without
            // identifying which seat failed.
            if (!anyHuman || !anyDemo)
            {
                return "seats";
            }
            return null;
        }
    }
}
