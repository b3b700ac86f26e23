/*
 * On enable, the camera on this object draws objects with XRayShader, choosing subshaders by the
 * XRay tag.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

[ExecuteInEditMode]
public class XRayReplacement : MonoBehaviour
{

    public Shader XRayShader;

    void OnEnable()
    {
        GetComponent<Camera>().SetReplacementShader(XRayShader, "XRay");

    }
}
