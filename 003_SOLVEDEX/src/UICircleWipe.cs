/*
 * Draws a circle-wipe screen transition by giving the Graphic a material from a named shader and
 * passing it a focus point and a radius. OnEnable creates the material. SetProgress clamps the
 * progress, optionally blends the image colour, and UpdateShader packs the centre and radius into
 * _Data. TransitionIn, TransitionOut and TransitionOutInverse are coroutines that step progress
 * with unscaled time, so they still advance while time is scaled to zero. They can also track a
 * world target through a camera each frame. The ModifyMesh overrides leave the geometry unchanged.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Graphic))]
[DisallowMultipleComponent]
public class UICircleWipe : BaseMeshEffect
{
    private const string ShaderID        = "FX/CircleWipe";
    private const string ShaderIDInverse = "FX/CircleWipeInverse";

    public AnimationCurve       progressCurve;
    public bool                 changeColor;
    public Color                startColor;
    public Color                endColor;
    public AnimationCurve       colorCurve;
    public bool                 inverse;

    protected float             progress = 0.0f;

    public float                wipeInTime       = 1.0f;
    public float                wipeOutTime      = 1.0f;
    public Vector3              wipeFocusOffset  = Vector3.zero;

    protected Shader            shaderInstance;
    protected Vector2           screenPosition   = Vector2.zero;
    protected Image             image;

    protected Vector4           shaderProperty_data = Vector4.zero;

    protected Color             finalColor = Color.white;

    /// <summary>
    /// Looked up once and cached. Changing inverse after the first access keeps the shader already
    /// found.
    /// </summary>
    public Shader Shader
    {
        get
        {
            if (shaderInstance == null)
            {
                if (inverse)
                {
                    shaderInstance = Shader.Find(ShaderIDInverse);
                }
                else
                {
                    shaderInstance = Shader.Find(ShaderID);
                }
            }

            return shaderInstance;
        }
    }

    public override void ModifyMesh(Mesh mesh)
    {
    }

    public override void ModifyMesh(VertexHelper vh)
    {
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (graphic == null) return;

        // Clearing the material returns the Graphic to its default rendering while the wipe is
        // off.
        graphic.material = null;
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (graphic == null) return;

        if (Shader == null)
        {
            Debug.LogErrorFormat("Cannot find {0} shader", ShaderID);
            return;
        }

        screenPosition   = UnityEngine.Screen.safeArea.center;
        // A new material is built on every enable, so per-instance _Data values are not shared
        // with other graphics.
        graphic.material = new Material(Shader);
    }

    protected override void Start()
    {
        // image is assigned only here, so SetProgress calls made before Start skip the colour
        // blend.
        image       = GetComponent<Image>();
    }

    /// <summary>
    /// Converts a screen pixel into an offset from the camera's centre. On a 1920×1080 camera,
    /// (960,540) becomes (0,0).
    /// </summary>
    public void SetFocusPosition(Vector2 _screenPosition)
    {
        _screenPosition.x       -= Camera3D.Instance.gameCamera.scaledPixelWidth  * 0.5f;
        _screenPosition.y       -= Camera3D.Instance.gameCamera.scaledPixelHeight * 0.5f;

        screenPosition          = _screenPosition;
    }

    public void SetProgress(float _progress)
    {
        // Clamping keeps the coroutine overshoot inside the 0 to 1 range that the curves are
        // evaluated on.
        progress = Mathf.Clamp(_progress, 0.0f, 1.0f);

        if (changeColor && image != null)
        {
            image.color = Color.Lerp(startColor, endColor, colorCurve.Evaluate(progress));
        }

        UpdateShader();
    }

    public void UpdateShader()
    {
        Material material   = graphic.material;

        float width = Screen.safeArea.size.x;

        finalColor          = graphic.color;
        shaderProperty_data.x = screenPosition.x;
        shaderProperty_data.y = screenPosition.y;
        // The radius shrinks as the curve rises: z = width × (1 − curve). With width 1920 and a
        // curve value of 0.25, z is 1440; a curve value of 1 gives 0.
        shaderProperty_data.z = width - (width * progressCurve.Evaluate(progress));
        shaderProperty_data.w = 0.0f;
        material.SetVector("_Data", shaderProperty_data);

        graphic.material    = material;
    }

    public void Reset()
    {
        // Inverse wipes reset to progress 0 and the others to 1, then the object is hidden.
        if (inverse)
        {
            SetProgress(0.0f);
        }
        else
        {
            SetProgress(1.0f);
        }

        gameObject.SetActive(false);
    }

    /// <summary>
    /// targetDelta lets the wipe stop partway; its default of 1 runs to completion.
    /// </summary>
    public IEnumerator TransitionIn(Transform target = null, float targetDelta = 1.0f)
    {
        UIManager.Instance.EnableScreenTransitionCanvas();

        gameObject.SetActive(true);

        Vector2 pos = Screen.safeArea.center;
        if (target != null && target.gameObject.activeSelf)
        {
            pos         = Camera3D.Instance.gameCamera.WorldToScreenPoint(target.position + wipeFocusOffset);
        }

        SetFocusPosition(pos);
        SetProgress(0.0f);

        // Waits one frame so the starting state renders before progress advances.
        yield return null;

        float           delta = 0.0f;
        while (delta < targetDelta)
        {
            // Re-enabled every frame so the transition canvas stays on for the whole wipe.
            UIManager.Instance.EnableScreenTransitionCanvas();

            if (target != null && target.gameObject.activeSelf)
            {
                pos = Camera3D.Instance.gameCamera.WorldToScreenPoint(target.position + wipeFocusOffset);
                SetFocusPosition(pos);
            }

            // Advances 1/wipeInTime per real second; for example, wipeInTime 0.5 finishes in half
            // a second.
            delta += Time.unscaledDeltaTime / wipeInTime;
            SetProgress(delta);
            yield return null;
        }

        // Snaps to the exact end value, because the last step can overshoot targetDelta.
        SetProgress(targetDelta);
    }

    public IEnumerator TransitionOut(bool resetFocusPosition = true, float startDelta = 1.0f)
    {
        UIManager.Instance.EnableScreenTransitionCanvas();

        gameObject.SetActive(true);
        // Waits one frame after activation before the focus is reset and progress starts falling.
        yield return null;

        if (resetFocusPosition)
        {
            SetFocusPosition(Screen.safeArea.center);
        }

        float           delta = startDelta;
        while (delta > 0.0f)
        {
            delta -= Time.unscaledDeltaTime / wipeOutTime;
            SetProgress(delta);
            yield return null;
        }

        // After reaching 0, it waits one more frame, then hides the object and disables the
        // transition canvas.
        SetProgress(0.0f);

        yield return null;

        gameObject.SetActive(false);
        UIManager.Instance.DisableScreenTransitionCanvas();
    }

    /// <summary>
    /// Tracks the target through the UI camera rather than the game camera. Unlike TransitionOut,
    /// it neither enables the transition canvas nor deactivates the object at the end.
    /// </summary>
    public IEnumerator TransitionOutInverse(Transform target = null)
    {
        gameObject.SetActive(true);

        Vector2 pos = Screen.safeArea.center;
        if (target != null && target.gameObject.activeSelf)
        {
            pos         = Camera3D.Instance.uiCamera.WorldToScreenPoint(target.position + wipeFocusOffset);
        }

        SetFocusPosition(pos);
        SetProgress(1.0f);

        float           delta = 1.0f;
        while (delta > 0.0f)
        {
            delta -= Time.unscaledDeltaTime / wipeOutTime;
            SetProgress(delta);
            yield return null;
        }

        SetProgress(0.0f);
        
        yield return null;
    }
}
