/// <summary>
/// The local actions the client predicts before the server confirms them.
/// </summary>
public enum PlayableOnlinePredictedActionKind : byte
{
    Attack = 0,
    Throw = 1,
    Grapple = 2,
}
