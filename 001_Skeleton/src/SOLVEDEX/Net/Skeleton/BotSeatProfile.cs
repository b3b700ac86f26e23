using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The frozen profile of a bot seat, resolved before the match: its brain, level and BLD
    /// style, the ERR dials (0..3000, 1000 = the human baseline) and the private seed. A plain bot
    /// seat carries only its level; a persona also carries its dials and style. The default value
    /// is undefined, which every reader treats as "no profile".
    /// </summary>
    public readonly struct BotSeatProfile
    {
        private static readonly string[] NoDegradation = new string[0];

        private readonly IReadOnlyList<string> degradations;

        public BotSeatProfile(
            bool isPersona,
            BotSeatBrain brain,
            BotSeatLevel level,
            BotSeatStyle style,
            int react,
            int aim,
            int err,
            int emote,
            uint seed,
            IReadOnlyList<string> degradations)
        {
            IsDefined = true;
            IsPersona = isPersona;
            Brain = brain;
            Level = level;
            Style = style;
            React = react;
            Aim = aim;
            Err = err;
            Emote = emote;
            Seed = seed;
            this.degradations = degradations;
        }

        public bool IsDefined { get; }

        public bool IsPersona { get; }

        public BotSeatBrain Brain { get; }

        public BotSeatLevel Level { get; }

        public BotSeatStyle Style { get; }

        public int React { get; }

        public int Aim { get; }

        public int Err { get; }

        public int Emote { get; }

        public uint Seed { get; }

        /// <summary>Fields the resolution had to fall back on (e.g. "react-clamped"), empty when none.</summary>
        public IReadOnlyList<string> Degradations
        {
            get { return degradations ?? NoDegradation; }
        }

        public string DescribeForLog(int seat)
        {
            StringBuilder line = new StringBuilder(160);
            line.Append("[SOLVEDEXNet] MATCHMADE_PERSONA_PROFILE seat=")
                .Append(seat.ToString(CultureInfo.InvariantCulture))
                .Append(" brain=").Append(BrainToken(Brain))
                .Append(" level=").Append(LevelToken(Level))
                .Append(" style=").Append(StyleToken(Style))
                .Append(" react=").Append(React.ToString(CultureInfo.InvariantCulture))
                .Append(" aim=").Append(Aim.ToString(CultureInfo.InvariantCulture))
                .Append(" err=").Append(Err.ToString(CultureInfo.InvariantCulture))
                .Append(" emote=").Append(Emote.ToString(CultureInfo.InvariantCulture))
                .Append(" seed=").Append(Seed.ToString(CultureInfo.InvariantCulture))
                .Append(" degradations=");
            IReadOnlyList<string> liste = Degradations;
            if (liste.Count == 0)
            {
                line.Append("none");
            }
            for (int index = 0; index < liste.Count; index++)
            {
                if (index > 0)
                {
                    line.Append(',');
                }
                line.Append(liste[index]);
            }
            return line.ToString();
        }

        public static string BrainToken(BotSeatBrain brain)
        {
            switch (brain)
            {
                case BotSeatBrain.Scripted:
                    return "scripted";
                case BotSeatBrain.Ml:
                    return "ml";
                default:
                    return null;
            }
        }

        public static string LevelToken(BotSeatLevel level)
        {
            switch (level)
            {
                case BotSeatLevel.Easy:
                    return "easy";
                case BotSeatLevel.Medium:
                    return "medium";
                case BotSeatLevel.Hard:
                    return "hard";
                case BotSeatLevel.Impossible:
                    return "impossible";
                default:
                    return null;
            }
        }

        public static string StyleToken(BotSeatStyle style)
        {
            switch (style)
            {
                case BotSeatStyle.Balanced:
                    return "balanced";
                case BotSeatStyle.Aggressive:
                    return "aggressive";
                case BotSeatStyle.Cautious:
                    return "cautious";
                case BotSeatStyle.Collector:
                    return "collector";
                case BotSeatStyle.Support:
                    return "support";
                default:
                    return null;
            }
        }
    }
}
