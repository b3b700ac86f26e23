namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The personality's frozen profile documents, as pure stateless readers: the ERR 1.0
    /// parameters (react/aim/err/emote) and the BLD 1.0 decision style. Every value is resolved
    /// before the match (per player profile, with the canonical default balanced documents as the
    /// fallback), clamped to its documented range, and built into an immutable readout —
    /// consulting one never draws, never writes state, and never varies with the tick. A bot or
    /// heuristic+ seat always reads the identity parameters and the identity style, so its fixed
    /// point and its output both stay byte-identical.
    /// </summary>
    public static class BotPersonaDials
    {
        /// <summary>
        /// One dial's factor from its frozen 0..1000 value: 1000 is exactly 1.0 (the human baseline,
        /// the identity), otherwise the dial clamped into [minimum, maximum], divided by 1000.
        /// </summary>
        public static float Factor(int dial, int minimum, int maximum)
        {
            // 1000 is checked before clamping, so the baseline stays exactly 1.0 even where it
            // lies outside a dial's range.
            if (dial == 1000)
            {
                return 1.0f;
            }

            // Example: Aim 300 clamps to 500 and gives 0.5; Err 4500 clamps to 3000 and gives 3.0.
            int clamped = dial < minimum ? minimum : dial > maximum ? maximum : dial;
            return clamped / 1000.0f;
        }

        /// <summary>
        /// The reaction dial's factor (range 0.500..2.000): it scales every wait, hesitation and
        /// waiting-for-GO gap. 1.0, exactly, unless the profile defines that dial away from baseline,
        /// so a bot seat, a forced heuristic+ seat and a balanced persona read identical multipliers.
        /// </summary>
        public static float React(in BotSeatProfile profile)
        {
            // A profile that is undefined or not a persona always reads 1.0, whatever its stored
            // dial value.
            return profile.IsDefined && profile.IsPersona
                ? Factor(profile.React, 500, 2000)
                : 1.0f;
        }

        /// <summary>
        /// The aim dial's factor (range 0.500..2.000): it scales the turn rates, so a higher value
        /// turns toward the desired heading proportionally faster. 1.0, exactly, unless defined away.
        /// </summary>
        public static float Aim(in BotSeatProfile profile)
        {
            return profile.IsDefined && profile.IsPersona
                ? Factor(profile.Aim, 500, 2000)
                : 1.0f;
        }

        /// <summary>
        /// The ERR 1.0 error dial's factor (range 0.000..3.000), the rate scale for the credible
        /// error repertoire: 0.0 is exactly baseline (no error ever happens), the balanced 1.0
        /// reproduces the shipped per-level rates, and 3.0 errs up to three times as often, still
        /// capped at half. 1.0, exactly, unless the profile defines that dial away from baseline.
        /// </summary>
        public static float Err(in BotSeatProfile profile)
        {
            // The Err range starts at 0, so a dial of 0 gives 0.0, and BotCredibleErrors then sets
            // every rate to 0.
            return profile.IsDefined && profile.IsPersona
                ? Factor(profile.Err, 0, 3000)
                : 1.0f;
        }

        /// <summary>
        /// The EMO 1.0 emote dial's factor (range 0.000..3.000), the chance scale for the script:
        /// 0.0 emits nothing and spends no emote draw, the balanced 1.0 reproduces the charter rates
        /// of EMO-3 and 3.0 emotes up to three times as often, still capped at MaximumChance. 1.0,
        /// exactly, unless the profile defines that dial away from baseline.
        /// </summary>
        public static float Emote(in BotSeatProfile profile)
        {
            // A factor of 0 here makes BotEmoteScript return before any emote draw.
            return profile.IsDefined && profile.IsPersona
                ? Factor(profile.Emote, 0, 3000)
                : 1.0f;
        }
    }

    /// <summary>
    /// A style's decision tuning, pure data: the five interest weights the utility functions score
    /// with and the two positional preferences the approach uses. Identity (every weight 1,
    /// preferences 0) reproduces the shipped functions exactly.
    /// </summary>
    public readonly struct BotStyleTuning
    {
        /// <summary>The documented factor range: a weight never leaves [0.5, 2.5] however the file asks.</summary>
        public const float MinimumFactor = 0.5f;
        public const float MaximumFactor = 2.5f;

        /// <summary>The documented preference ranges, in meters.</summary>
        public const float MaximumStandoffDistance = 12.0f;
        public const float MaximumCloseInDistance = 14.0f;

        /// <summary>The documented contact-morality percent range.</summary>
        public const float MinimumMeleeContactPercent = 25.0f;
        public const float MaximumRetreatPercent = 85.0f;

        /// <summary>
        /// The committed authoring reference the boundary center and the player facts are measured
        /// from (the canonical balanced bot probe configuration's authored edge, bot_intent.c),
        /// kept as one constant: move the arena's edge authoring and move this, or the retreat cap
        /// lands against the wrong wall.
        /// </summary>
        public const float RetreatRadius = 24.0f;

        /// <summary>
        /// The extra threat interest a retreat that goes on while an enemy aims at the seat buys
        /// (the "dash while they aim" of the exit criterion): decisive in the safe-direction
        /// utility, which no enemy bonus can outvote on its own (aim bonus 9 < 24 + 9).
        /// </summary>
        public const float RetreatThreatBoost = 3.0f;

        /// <summary>
        /// One decision holds a backed-off target at least this long: below it, two threats of
        /// one value would chatter the switch between two prey every tick.
        /// </summary>
        public const float BackOffSeconds = 1.5f;

        /// <summary>
        /// While the model is engaged with a retreating player it may re-decide between them at
        /// most this often: a holdout is worth fighting, and a stream of backers would otherwise
        /// keep picking a new prey.
        /// </summary>
        public const float ContactRedecideSeconds = 1.5f;

        /// <summary>
        /// How long a refuser waits for the human to come to it before cashing the same rule on
        /// the coward's terms (a closing backer, or one striking from outside the commit ring):
        /// the sniper that lets you walk up to it did not come to shoot blanks, and a half-crossed
        /// arena full of passers-by was a closing time.
        /// </summary>
        public const float CloseInPatienceSeconds = 2.5f;

        public BotStyleTuning(
            float victimInterest,
            float threatInterest,
            float powerupInterest,
            float droppedDiscInterest,
            float reviveInterest,
            float coverBonus,
            float standoffDistance,
            float closeInDistance,
            float meleeContactPercent,
            float retreatPercent)
        {
            VictimInterest = victimInterest;
            ThreatInterest = threatInterest;
            PowerupInterest = powerupInterest;
            DroppedDiscInterest = droppedDiscInterest;
            ReviveInterest = reviveInterest;
            CoverBonus = coverBonus;
            StandoffDistance = standoffDistance;
            CloseInDistance = closeInDistance;
            MeleeContactPercent = meleeContactPercent;
            RetreatPercent = retreatPercent;
        }

        public float VictimInterest { get; }

        public float ThreatInterest { get; }

        public float PowerupInterest { get; }

        public float DroppedDiscInterest { get; }

        public float ReviveInterest { get; }

        /// <summary>Flat cover bonus a cautious seat adds on a candidate's own cover, on top of its factor.</summary>
        public float CoverBonus { get; }

        /// <summary>The frozen histogram's standoff preference, at strong strength, in meters; 0 closes as always.</summary>
        public float StandoffDistance { get; }

        /// <summary>The frozen histogram's close-in preference, at strong strength, in meters; 0 keeps the standoff.</summary>
        public float CloseInDistance { get; }

        /// <summary>
        /// How often the bot strikes at contact: 100 is the shipped strike on every close approach
        /// and every threat engagement; below 100 it declines some close approaches (the refuser's
        /// "attack viene solo a quien no huye").
        /// </summary>
        public float MeleeContactPercent { get; }

        /// <summary>How often the bot folds up and flees a striking player within sensing; 0 stands and fights as always.</summary>
        public float RetreatPercent { get; }

        /// <summary>
        /// True iff the style ever answers a player that approaches: retreats or refused contact
        /// strikes. A pure falter makes no answer, so its hold-true is idleness, not retreat.
        /// </summary>
        public bool Retreats => MeleeContactPercent < 100.0f || RetreatPercent > 0.0f;

        /// <summary>True iff every weight is exactly 1 and both preferences 0: the shipped reference.</summary>
        public bool IsIdentity
        {
            get
            {
                // These are exact float compares; Balanced matches only because its literals are
                // the same exact values.
                return VictimInterest == 1.0f && ThreatInterest == 1.0f &&
                    PowerupInterest == 1.0f && DroppedDiscInterest == 1.0f &&
                    ReviveInterest == 1.0f && CoverBonus == 0.0f &&
                    StandoffDistance == 0.0f && CloseInDistance == 0.0f &&
                    MeleeContactPercent == 100.0f && RetreatPercent == 0.0f;
            }
        }

        /// <summary>
        /// The committed numbers, per style and dial (lan/profile/decision_style_profile.lua):
        /// aggressive is an impatient hunter (cheaper victims, accepts drops, always swings),
        /// cautious a coward (watches falls, keeps nine meters, refuses and breaks
        /// away once attacked), collector a scavenger (takes the dropped disc and powerups on
        /// sight), support a medic (revives, keeps five meters, cover-aware).
        /// </summary>
        public static BotStyleTuning For(BotSeatStyle style)
        {
            switch (style)
            {
                // Each case builds a new value, so every seat gets the same fixed numbers for a
                // style.
                case BotSeatStyle.Aggressive:
                    return new BotStyleTuning(
                        victimInterest: 1.35f, threatInterest: 0.5f, powerupInterest: 0.8f,
                        droppedDiscInterest: 1.0f, reviveInterest: 0.7f, coverBonus: 0.0f,
                        standoffDistance: 0.0f, closeInDistance: 5.0f,
                        meleeContactPercent: 100.0f, retreatPercent: 0.0f);
                case BotSeatStyle.Cautious:
                    return new BotStyleTuning(
                        victimInterest: 0.8f, threatInterest: 1.45f, powerupInterest: 1.1f,
                        droppedDiscInterest: 1.15f, reviveInterest: 1.0f, coverBonus: 0.0f,
                        standoffDistance: 9.0f, closeInDistance: 0.0f,
                        meleeContactPercent: 40.0f, retreatPercent: 70.0f);
                case BotSeatStyle.Collector:
                    return new BotStyleTuning(
                        victimInterest: 0.9f, threatInterest: 1.0f, powerupInterest: 1.9f,
                        droppedDiscInterest: 1.4f, reviveInterest: 0.9f, coverBonus: 0.0f,
                        standoffDistance: 0.0f, closeInDistance: 0.0f,
                        meleeContactPercent: 100.0f, retreatPercent: 0.0f);
                case BotSeatStyle.Support:
                    return new BotStyleTuning(
                        victimInterest: 0.95f, threatInterest: 1.05f, powerupInterest: 1.0f,
                        droppedDiscInterest: 1.0f, reviveInterest: 2.2f, coverBonus: 0.6f,
                        standoffDistance: 5.0f, closeInDistance: 0.0f,
                        meleeContactPercent: 100.0f, retreatPercent: 0.0f);
                default:
                    // Any style not listed falls back to the identity tuning.
                    return Balanced;
            }
        }

        /// <summary>Every weight 1, preferences 0: the shipped utility functions, exactly.</summary>
        public static BotStyleTuning Balanced
        {
            get
            {
                return new BotStyleTuning(
                    victimInterest: 1.0f, threatInterest: 1.0f, powerupInterest: 1.0f,
                    droppedDiscInterest: 1.0f, reviveInterest: 1.0f, coverBonus: 0.0f,
                    standoffDistance: 0.0f, closeInDistance: 0.0f,
                    meleeContactPercent: 100.0f, retreatPercent: 0.0f);
            }
        }
    }

    /// <summary>
    /// The BLD 1.0 style's decision draws: the contact-morality percent and the retreat percent,
    /// drawn from the seat's own seeded decision stream. Draws spend only where a human would see
    /// behavior - a contact strike decision, a new threat engagement - so the heuristic+/style-identity
    /// frame never touches it, and every draw outcome is a pure function of the seat's frozen seed
    /// and the counters below.
    /// </summary>
    public sealed class BotStyleDecisions
    {
        private readonly BotPrivateRandom random;

        public BotStyleDecisions(BotSeatStyle style, uint seed)
        {
            Style = style;
            Tuning = BotStyleTuning.For(style);
            // Stream index 11 keeps the style draws apart from the error and emote streams on the
            // same seed.
            random = new BotPrivateRandom(seed, 11ul);
        }

        public BotSeatStyle Style { get; }

        public BotStyleTuning Tuning { get; }

        public int ContactsSwung { get; private set; }

        public int ContactsDeclined { get; private set; }

        public int RetreatsTaken { get; private set; }

        public int RetreatsSkipped { get; private set; }

        /// <summary>Contact morality: 100 spends no draw and always answers with the strike.</summary>
        public bool SwingOnContact()
        {
            // The || short-circuits, so at 100 or more no draw is spent; below that, 40 means
            // about 40 of every 100 contacts are swung.
            var swung = Tuning.MeleeContactPercent >= 100.0f || random.Value() * 100.0f < Tuning.MeleeContactPercent;
            if (swung)
            {
                ContactsSwung++;
            }
            else
            {
                ContactsDeclined++;
            }

            return swung;
        }

        /// <summary>Retreat: 0 spends no draw and never flees.</summary>
        public bool RetreatFromAimer()
        {
            // Zero or below returns before the draw, so a style that never flees leaves the stream
            // untouched.
            if (Tuning.RetreatPercent <= 0.0f)
            {
                return false;
            }

            // Example: 70 flees when the draw times 100 is below 70, about seven times in ten.
            var fled = random.Value() * 100.0f < Tuning.RetreatPercent;
            if (fled)
            {
                RetreatsTaken++;
            }
            else
            {
                RetreatsSkipped++;
            }

            return fled;
        }

        /// <summary>
        /// The draw count lets a check confirm that identity styles never touch the stream.
        /// </summary>
        public long Draws => random.Draws;
    }
}
