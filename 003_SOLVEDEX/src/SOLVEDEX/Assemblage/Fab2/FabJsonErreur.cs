using System;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>Le refus de l'analyseur JSON : la garde qui refuse, et le détail.</summary>
    public sealed class FabJsonErreur : FormatException
    {
        public readonly string Garde;
        public readonly string Detail;

        public FabJsonErreur(string garde, string detail)
            : base(garde + (string.IsNullOrEmpty(detail) ? string.Empty : " : " + detail))
        {
            Garde = garde;
            Detail = detail;
        }
    }
}
