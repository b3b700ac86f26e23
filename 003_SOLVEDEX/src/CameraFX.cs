/*
 * Client-side screen effects for the game camera. Start finds or adds the URP post-process
 * component, builds the two circle-wipe materials and clears the blur. After that, transitions
 * animate the shader's _Step on a material handed to UrpScreenFxRuntime, one coroutine at a time.
 * Vignette strength and enablement follow the game state, showcase mode and quality level.
 */
using System.Collections;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

public class CameraFX : Singleton<CameraFX>
{
    UrpPostProcessRuntime postProcessing;
    public Color TransitionColorDefault = Color.black;
    public float DurationEnter = 0.5f;
    public float DurationExit = 0.5f;

    public Color TransitionColorShowcase = Color.black;

    /// <summary>
    /// The running transition; starting another stops it first, so the newest call wins.
    /// </summary>
    private Coroutine _transitionCoroutine;
    public Material _transitionEnterMaterial;
    public Material _transitionExitMaterial;
    private float _step;

    public bool StartSceneOnEnterState = true;

    public Shader circleWipe;
    int _material_StepID;

    void Start()
    {
        if (NetMode.IsServer) return;

        _material_StepID = Shader.PropertyToID("_Step");

        CreateMaterials(TransitionColorDefault);

        postProcessing = GetComponent<UrpPostProcessRuntime>();
        if (postProcessing == null)
            postProcessing = gameObject.AddComponent<UrpPostProcessRuntime>();
        // Without a Camera3D on this object, the post-process setup gets no UI camera.
        var cam3D = GetComponent<Camera3D>();
        postProcessing.Initialize(GetComponent<Camera>(),
                                   cam3D == null ? null : cam3D.uiCamera);
        CheckQualitySettings();
        UnBlur();
    }

    public void ResetCamera()
    {
        if (NetMode.IsServer) return;

        Camera3D.Instance.Reset();
        UpdateVignette(0);
    }

    /// <summary>
    /// Acts only in Playing with post-processing set up. Showcase mode fixes the intensity at 0.5;
    /// otherwise it is 0.4 plus 0.06 per unit, so 5 gives 0.7.
    /// </summary>
    public void UpdateVignette(float amt)
    {
        if (NetMode.IsServer) return;

        if (GameManager.Instance.gameState == GameManager.GameState.Playing && postProcessing != null)
        {
            if(SettingsManager.Instance.showcaseMode)
            {
                postProcessing.SetVignetteIntensity(0.5f);
                return;
            }

            postProcessing.SetVignetteIntensity(0.4f + amt * 0.06f);
        }
    }

    public void Blur()
    {
        if (NetMode.IsServer) return;

        // Blur is never toggled on Switch.
        if (SettingsManager.Instance.currentPlatform != SettingsManager.Platform.Switch)
            UrpScreenFxRuntime.SetBlurEnabled(true);
    }

    public void UnBlur()
    {
        if (NetMode.IsServer) return;

        if (SettingsManager.Instance.currentPlatform != SettingsManager.Platform.Switch)
            UrpScreenFxRuntime.SetBlurEnabled(false);
    }

    /// <summary>
    /// Builds two separate material instances, so the enter and exit steps don't overwrite each
    /// other. Calling again replaces them, but a transition already running keeps animating its old
    /// material.
    /// </summary>
    public void CreateMaterials(Color targetColor)
    {
        if (NetMode.IsServer) return;

        _transitionEnterMaterial = new Material(circleWipe);
        _transitionEnterMaterial.SetColor("_BackgroundColor", targetColor);

        _transitionExitMaterial = new Material(circleWipe);
        _transitionExitMaterial.SetColor("_BackgroundColor", targetColor);
    }

    public void TransitionEnter()
    {
        if (NetMode.IsServer) return;

        // Enter runs _Step from 1 to 0 on an ease-in curve; Exit runs it from 0 to 1 on an
        // ease-out curve.
        Transition(_transitionEnterMaterial, DurationEnter, 1, 0, false);
    }

    public void TransitionExit()
    {
        if (NetMode.IsServer) return;

        Transition(_transitionExitMaterial, DurationExit, 0, 1, true);
    }

    private void Transition(Material material, float duration, float startValue, float endValue, bool easeOut)
    {
        // The enter material doubles as the ready marker, since CreateMaterials runs in Start.
        if (_transitionEnterMaterial == null)
        {
            Debug.LogWarning("TransitionsFX not initialized yet. You're probably calling TransitionEnter/Exit from an Awake method. Please call it from a Start method instead.");

            return;
        }

        if (_transitionCoroutine != null)
        {
            StopCoroutine(_transitionCoroutine);
        }
        _transitionCoroutine = StartCoroutine(TransitionRoutine(material, duration, startValue, endValue, easeOut));
    }

    private IEnumerator TransitionRoutine(Material material, float duration, float startValue, float endValue, bool easeOut)
    {
        _step = startValue;
        UrpScreenFxRuntime.SetTransitionMaterial(material);
        material.SetFloat(_material_StepID, _step);

        float t = 0;
        // t is progress from 0 to 1, with the duration scaling each step; the loop ends just past
        // 1, and the exact end value is written afterwards.
        while (t <= 1)
        {
            t += Time.unscaledDeltaTime / duration;

            if (easeOut)
            {
                _step = Mathf.Lerp(startValue, endValue, Easing.EaseOut(t));
            }
            else
            {
                _step = Mathf.Lerp(startValue, endValue, Easing.EaseIn(t));
            }

            material.SetFloat(_material_StepID, _step);
            yield return null;
        }

        _step = endValue;
        material.SetFloat(_material_StepID, _step);

        // A fully open wipe (end value 0) is detached so nothing is drawn; after an exit, the
        // material stays attached at step 1.
        if (endValue == 0)
            UrpScreenFxRuntime.SetTransitionMaterial(null);
    }

    public void CheckQualitySettings()
    {
        if (postProcessing != null)
        {
            int level = QualitySettings.GetQualityLevel();
            // The vignette is off only at quality level 0.
            postProcessing.SetVignetteEnabled(level > 0);
        }
    }
}
