/*
 * Builds a layer mask of every layer the given layer collides with, from Physics2D's layer
 * collision settings.
 */
using UnityEngine;

public class CollisionMatrix : MonoBehaviour
{
    public static LayerMask GetCollisionMask(int inputLayer)
    {
        int returnValue = 0;
        for (int i = 0; i < 32; i++)
        {
            // A bit is set where collision is not ignored.
            returnValue |= ((Physics2D.GetIgnoreLayerCollision(inputLayer, i)) ? 0 : 1) << i;
        }
        return returnValue;
    }
}
