using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>Requêtes statiques du moteur : murs, sol, dangers et limites du niveau.</summary>
    public interface IPlayerMotorEnvironment
    {
        PlayerMotorSweepResult SweepStaticCircle(Vector2 start, float radius, Vector2 delta, int layerMask);
        PlayerMotorOverlapResult ResolveStaticOverlap(Vector2 position, float radius, int layerMask);
        PlayerMotorBooleanQuery IsFloorAt(Vector2 position, float radius);
        PlayerMotorBooleanQuery IsHazardAt(Vector2 position, float radius);
        PlayerMotorBooleanQuery IsInBounds(Vector2 position);
    }

    /// <summary>Zones qui changent la glisse ou la vitesse : sol mouillé, plantes.</summary>
    public interface IPlayerMotorZoneEnvironment
    {
        PlayerMotorBooleanQuery IsWetFloorAt(Vector2 position);
        PlayerMotorBooleanQuery IsWadingPlantAt(Vector2 position, float radius);
    }

    /// <summary>Obstacles et sols mobiles répliqués, échantillonnés au tick serveur.</summary>
    public interface IPlayerMotorDynamicMapEnvironment
    {
        PlayerMotorMovingContactResult ResolveMovingContact(Vector2 position, float radius, uint serverTick);
        PlayerMotorMovingSupportResult ResolveMovingSupport(Vector2 position, float radius, uint serverTick, int previousSupportId);
    }
}
