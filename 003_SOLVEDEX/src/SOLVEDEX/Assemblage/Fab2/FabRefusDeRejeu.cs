using System;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>Le refus d'un rejeu : la garde qui refuse, et le détail dans le message.</summary>
    public sealed class FabRefusDeRejeu : InvalidOperationException
    {
        public readonly string Garde;

        /// <summary>
        /// Message is "rejeu-refuse:" plus the guard, then " : " and the detail only when the
        /// detail is non-empty.
        /// </summary>
        public FabRefusDeRejeu(string garde, string detail)
            : base("rejeu-refuse:" + garde + (string.IsNullOrEmpty(detail) ? string.Empty : " : " + detail))
        {
            Garde = garde;
        }
    }
}
