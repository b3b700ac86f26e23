using UnityEngine;

public class cameraAspectFix : MonoBehaviour
{
    //We fix the forced Horizontal Aspect true to the in game camera here.
    //game camera is the ref
    //we force also a camera without forced aspect to update his aspect based on attribute


    private Camera thisCam;
    private Camera refCam;


    private float startAspect;

    void Start()
    {

        refCam = Camera3D.Instance.gameCamera;
            thisCam = gameObject.GetComponent<Camera>();
        
        // startAspect is captured only here, so once the game camera's aspect differs from its
        // Start value, UpdateAspectRatio runs every frame.
        startAspect = refCam.aspect;
        UpdateAspectRatio();
    }

    void Update()
    {
        if(refCam != null)
        {if (startAspect != refCam.aspect)
        {UpdateAspectRatio();}


        }
        
    }

    public void UpdateAspectRatio()
    {
        // Lazy lookups let this be called from outside before Start has run.
        if( refCam == null) { refCam = Camera3D.Instance.gameCamera; }
        if (thisCam == null) { thisCam = gameObject.GetComponent<Camera>(); }

        if (thisCam != null && refCam != null)
        {
            thisCam.aspect = refCam.aspect;
            
        }

    }

}
