/*
 * Makes this object's camera render a depth texture, in edit mode too.
 */
using UnityEngine;

[ExecuteInEditMode]
public class CameraDepthTexture : MonoBehaviour
{
    Camera cam;

    void Start()
    {
        cam = GetComponent<Camera>();
        cam.depthTextureMode = DepthTextureMode.Depth;
    }
}
