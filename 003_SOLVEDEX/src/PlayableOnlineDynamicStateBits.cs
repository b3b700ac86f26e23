/// <summary>
/// Les bits de PlayableOnlineDynamicStateWireV14.Flags : le genre de l'entrée dans les trois bits
/// bas, puis actif, collisionneur activé, en mouvement, et en rotation (obstacle) ou fermée
/// (porte). Le bit haut n'est pas défini.
/// </summary>
public static class PlayableOnlineDynamicStateBits
{
    public const byte KindMask = 0x07;
    public const byte KindObstacle = 0x01;
    public const byte KindFloor = 0x02;
    public const byte KindFloorReactive = 0x03;
    public const byte KindDoor = 0x04;
    public const byte Active = 0x08;
    public const byte Enabled = 0x10;
    public const byte ActiveAndEnabled = Active | Enabled;
    public const byte Moving = 0x20;
    public const byte RotatingOrClosed = 0x40;
    public const byte KnownMask = KindMask | ActiveAndEnabled | Moving | RotatingOrClosed;
}
