using System;

/// <summary>
/// Le délai de grâce d'une prise de disque annoncée : le temps que l'horloge de rendu atteigne le
/// tick terminal, plus un quantum d'arrivée des instantanés, borné à une demi-seconde.
/// </summary>
public static class PlayableOnlinePickupPresentationPolicy
{
    public const double TicksPerSecond = 60d;
    public const double MaximumDelaySeconds = 0.5d;

    public static double CalculateDeadlineDelaySeconds(uint terminalServerTick, double renderTick, double arrivalQuantumSeconds)
    {
        double quantum = double.IsNaN(arrivalQuantumSeconds) || arrivalQuantumSeconds < 0d ? 0d : arrivalQuantumSeconds;
        double ahead = double.IsNaN(renderTick) ? 0d : (terminalServerTick - renderTick) / TicksPerSecond;
        double delay = Math.Max(0d, ahead) + quantum;
        return Math.Min(MaximumDelaySeconds, delay);
    }
}
