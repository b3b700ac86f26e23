/*
 * Reassigns Unity layers over a transform hierarchy, walking it depth-first with an explicit
 * stack. MoveToLayer sets the root and every descendant; MoveFromLayerToLayer changes only objects
 * on the source layer.
 */
using System.Collections.Generic;
using UnityEngine;

public static class LayerExt
{
    public static void MoveToLayer(Transform root, int layer)
    {
        Stack<Transform> stack = new Stack<Transform>();
        stack.Push(root);
        while (stack.Count != 0) 
        {
            Transform current = stack.Pop();
            current.gameObject.layer = layer;
            foreach (Transform child in current)
            {
                stack.Push(child);
            }
        }
    }

    public static void MoveFromLayerToLayer(Transform root, int fromLayer, int targetLayer)
    {
        Stack<Transform> stack = new Stack<Transform>();
        stack.Push(root);
        while (stack.Count != 0)
        {
            Transform current = stack.Pop();
            // Children are pushed only inside this check, so a child on another layer stops the
            // walk there, and its descendants keep their layer even on fromLayer.
            if (current.gameObject.layer == fromLayer)
            {
                current.gameObject.layer = targetLayer; // Change to the new layer
                foreach (Transform child in current)
                {
                    stack.Push(child); // Traverse children
                }
            }
        }
    }
}
