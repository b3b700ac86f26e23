using System;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Ce qui influence plausiblement le mouvement hors du moteur pur. Les bits 27 à 31 ne sont
    /// pas définis : un état qui en porte un est rejeté.
    /// </summary>
    [Flags]
    public enum PlayerMotorContaminationFlags : uint
    {
        None = 0u,
        MovingFloor = 1u << 0,
        Pushback = 1u << 1,
        WetFloor = 1u << 2,
        ReverseInputsPowerup = 1u << 3,
        MoveFasterPowerup = 1u << 4,
        TeleportDiscPowerup = 1u << 5,
        DashThroughWallsPowerup = 1u << 6,
        DecoyPowerup = 1u << 7,
        GoldenDisc = 1u << 8,
        RetrieveCharge = 1u << 9,
        ReplayTeleport = 1u << 24,
        MovingContactCorrectionRendered = 1u << 25,
        AuthoritativeEvent = 1u << 26
    }
}
