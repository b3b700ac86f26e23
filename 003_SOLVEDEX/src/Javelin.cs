/*
 * Projectile subtype that adds no members of its own.
 */
using Pathfinding;
using UnityEngine;

public class Javelin : Projectile
{

}
