/*
 * Destroys the mesh held in owned with this component, using DestroyImmediate outside play mode.
 */
using UnityEngine;

public class CosmeticRuntimeMeshOwner : MonoBehaviour
{
    [System.NonSerialized] public Mesh owned;

    private void OnDestroy()
    {
        if (owned == null) return;
        if (Application.isPlaying) Destroy(owned);
        else DestroyImmediate(owned);
        owned = null;
    }
}
