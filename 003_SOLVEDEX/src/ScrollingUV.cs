/*
 * Scrolls this renderer's main texture by scrollSpeed units per second, keeping the accumulated
 * offset so the motion stays continuous.
 */
using UnityEngine;

public class ScrollingUV : MonoBehaviour
{
    [SerializeField] private string textureName = "_MainTex";
    public Vector2 scrollSpeed;

    Material mat;
    Vector2 offset;

    void Awake ()
    {
        // Accessing .material gives this renderer its own material instance.
        mat = GetComponent<Renderer>().material;
    }

    void Update ()
    {
        offset += (Time.deltaTime * scrollSpeed);
        mat.mainTextureOffset = offset;
    }
}
