/*
 * Each time the ice decal is enabled, resets its renderer's overrides to an empty property block,
 * creating the block once and clearing it on reuse.
 */
using Pathfinding;
using UnityEngine;

public class IceDecal : Decal
{
    public Renderer rend;
    public MaterialPropertyBlock block;

    protected override void OnEnable()
    {
        base.OnEnable();
        if (block == null)
        {
            block = new MaterialPropertyBlock();
        }
        else
        {
            block.Clear();
        }
        rend.SetPropertyBlock(block);
    }
}
