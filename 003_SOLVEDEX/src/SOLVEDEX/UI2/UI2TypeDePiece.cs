namespace SOLVEDEX.UI2
{
    /// <summary>Comment une pièce se pose : tranchée en neuf (bordures gardées) ou simple (étirée entière).</summary>
    public enum UI2TypeDePiece
    {
        Tranchee,
        Simple,
    }
}
