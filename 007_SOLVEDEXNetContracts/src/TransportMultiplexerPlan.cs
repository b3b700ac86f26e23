using System;

namespace SOLVEDEX.Net.Contracts
{
    /// <summary>
    /// The ordered driver kinds of one server: index 0 is the primary, index 1 the optional
    /// secondary.
    /// </summary>
    public readonly struct TransportMultiplexerPlan
    {
        private readonly TransportKind primary;
        private readonly TransportKind secondary;

        public bool HasSecondary { get; }

        public int DriverCount => HasSecondary ? 2 : 1;

        public TransportMultiplexerPlan(TransportKind primary)
        {
            this.primary = primary;
            secondary = default(TransportKind);
            HasSecondary = false;
        }

        public TransportMultiplexerPlan(TransportKind primary, TransportKind secondary)
        {
            this.primary = primary;
            this.secondary = secondary;
            HasSecondary = true;
        }

        public TransportKind GetDriverKind(int index)
        {
            if (index == 0)
            {
                return primary;
            }

            if (index == 1 && HasSecondary)
            {
                return secondary;
            }

            throw new ArgumentOutOfRangeException(nameof(index), index, "No driver at this index.");
        }
    }
}
