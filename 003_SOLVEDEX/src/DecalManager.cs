/*
 * Owns the two decal pools and a list of every decal it has spawned and not yet released. Decals
 * can then be recycled all at once, by collider overlap, or one at a time when a Decal finishes
 * its scale-out. Setup must run before any spawn because it creates the pools. Both spawn methods
 * turn the world position into the parent's local space before spawning, then register the result.
 */
using System.Collections.Generic;
using UnityEngine;

public class DecalManager : Singleton<DecalManager>
{
    public SplatDecal splatDecal;
    public Decal iceDecal;

    public List<GameObject> activeDecals = new List<GameObject>();

    public void Setup()
    {
        splatDecal.CreatePool(128);
        iceDecal.CreatePool(1024);
    }

    public Decal SpawnIceDecal(Transform parent, Vector3 position, Quaternion rotation)
    {
        // Without a parent, the world point is passed to Spawn unchanged.
        if (parent != null)
            position = parent.InverseTransformPoint(position);

        var decal = iceDecal.Spawn(parent, position, rotation);
        activeDecals.Add(decal.gameObject);
        return decal;
    }

    public SplatDecal SpawnSplatDecal(Transform tf, Vector3 position, Quaternion rotation, Color color)
    {
        //don't spawn a decal on something without a floor!
        if (!Physics2D.OverlapPoint(position, Singleton<LevelManager>.Instance.floorLayers))
            return null;

        if (tf != null)
            position = tf.InverseTransformPoint(position);

        var decal = splatDecal.Spawn(tf, position, rotation);
        decal.SetColor(color);
        activeDecals.Add(decal.gameObject);
        return decal;
    }

    public void CleanUpDecals()
    {
        for (int i = 0; i < activeDecals.Count; i++)
        {
            // Unity reports destroyed objects as null, so those entries are skipped rather than
            // recycled.
            if (activeDecals[i] != null)
                activeDecals[i].Recycle();
        }
        activeDecals.Clear();
    }

    public void RemoveDecalsTouchingCollider(Collider2D col)
    {
        var toRemove = new List<GameObject>();
        for (int i = 0; i < activeDecals.Count; i++)
        {
            if (activeDecals[i] == null)
                Debug.LogWarning("Tried to remove destroyed decal!");
            else if (col.OverlapPoint(activeDecals[i].transform.position))
            {
                activeDecals[i].Recycle();
                toRemove.Add(activeDecals[i]);
            }
        }
        //remove decals after loop, to avoid changing the list while it's being looped through
        for (int i = 0; i < toRemove.Count; i++)
        {
            activeDecals.Remove(toRemove[i]);
        }
    }

    public void RecycleDecal(GameObject go)
    {
        // The membership check keeps a decal that a clean-up already released from being recycled
        // a second time.
        if (go != null && activeDecals.Contains(go))
        {
            go.Recycle();
            activeDecals.Remove(go);
        }
    }
}
