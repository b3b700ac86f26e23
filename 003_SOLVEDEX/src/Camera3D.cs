/*
 * Drives the client-side gameplay camera and does nothing on a server. Each LateUpdate eases a
 * focus point toward a clamped centroid of weighted Camera3DTarget entries. It then eases a zoom
 * distance so the targets' padded bounds fit the view, places the camera along cameraAngle from
 * the focus point, and adds steadicam wiggle and shake. Targets enter and leave through the public
 * add and remove methods, whose coroutines ease each entry's CameraPosition out from or back to
 * the focus point while Transitioning is set. Reset sets the level-fitting maximum zoom and seeds
 * player targets, and the kill-zoom flags limit which targets may be added or removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SOLVEDEX.Online;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.TestTools;

public class Camera3D : Singleton<Camera3D>
{
    public Camera gameCamera;
    public Camera uiCamera;
    public Camera xrayCamera;

    /// <summary>
    /// Smoothed point the camera looks at; the camera is placed relative to it, and
    /// influence-weighted target positions are blended toward it.
    /// </summary>
    public Transform focusPoint;
    /// <summary>
    /// Box at the origin with the level box's size; the centroid is clamped into it in the level's
    /// unrotated frame, so the focus stays over the level area.
    /// </summary>
    Bounds focusBoundary;

    Transform cameraTransform;
    /// <summary>
    /// Offset per unit of zoom: at currentZoom 100 the camera sits at the focus plus (0, -40, -70),
    /// before the vertical offset. Its length is about 0.81, so a zoom value is not the exact
    /// camera distance.
    /// </summary>
    public Vector3 cameraAngle = new Vector3(0, -0.4f, -0.7f);
    Vector3 focusTargetPos;

    float moveSpeed = 5;
    float zoomInSpeed = 2;
    float zoomOutSpeed = 6;
    float zoomFactor = 1;
    /// <summary>
    /// Multiplier on cameraAngle, eased each frame toward targetZoom; zero until Reset or
    /// ResetAndShowOffPlayerOne sets it.
    /// </summary>
    public float currentZoom;
    float targetZoom;

    public float minimumZoom = 75;
    /// <summary>
    /// Upper clamp for targetZoom; Reset replaces it with a level-fitting value, and trailer-mode
    /// keys change it at runtime.
    /// </summary>
    public float maximumZoom = 350;
    /// <summary>
    /// Applied after LookAt, so it lowers the camera without re-aiming: at zoom 200 the camera
    /// drops 3 units and the focus point sits higher in the frame.
    /// </summary>
    public float zoomYOffset = 0.015f;
    /// <summary>
    /// Added to each target's doubled collider size before the influence scaling in
    /// CalculateZoomDistance.
    /// </summary>
    Vector3 zoomPadding = new Vector3(15, 15, 0);

    [SerializeField]
    List<Camera3DTarget> cameraTargets = new List<Camera3DTarget>();
    /// <summary>
    /// Set by ZoomInOnKill for the 0.3 s wait. While either kill flag is set, targets under
    /// influence 1 can't be added and only Player-tagged targets can be removed.
    /// </summary>
    bool aboutToZoomInOnKill;
    bool zoomingInOnKill;

    float steadicamSpeed = 0.33f;
    float steadicamStrength = 1;
    /// <summary>
    /// Perlin sample position that rises to 1000 and then falls back to 0, with
    /// steadicamNoiseReverse marking the direction.
    /// </summary>
    float steadicamNoiseOffset;
    bool steadicamNoiseReverse;

    float shakeIntensity;
    /// <summary>
    /// Elapsed shake time; shake output stops once it reaches shakeDuration.
    /// </summary>
    float shakeTimer;
    float shakeDuration;

    public GameObject rainPFX;
    public LayerMask transparentFXLayer;

    /// <summary>
    /// Prefers the URP post-process component on this object; only when it is absent does it toggle
    /// post-processing on the UI camera's URP data.
    /// </summary>
    public void SetMenuPostProcessing(bool enabled)
    {
        UrpPostProcessRuntime urpPostprocessing = GetComponent<UrpPostProcessRuntime>();
        if (urpPostprocessing != null)
        {
            urpPostprocessing.SetMenuPostProcessing(enabled);
            return;
        }
        if (uiCamera != null)
        {
            var urpCamData = uiCamera.GetUniversalAdditionalCameraData();
            urpCamData.renderPostProcessing = enabled;
        }
    }

    void Start()
    {
        // Replaces any inspector value with the Camera on this object, so the component must sit
        // on the game camera.
        gameCamera = GetComponent<Camera>();
        if(xrayCamera != null)
        {
            xrayCamera.gameObject.SetActive(false);
        }
        UrpXRaySubjects.Enabled = true;
        gameCamera.depthTextureMode |= DepthTextureMode.Depth;

        //URP camera doesn't automatically render a depth texture. You have to opt-in to it.
        UniversalAdditionalCameraData cameraData = gameCamera.GetUniversalAdditionalCameraData();
        cameraData.requiresDepthOption = CameraOverrideOption.On;
        // The water shader flag is raised only where a depth render texture format is supported;
        // otherwise it keeps whatever value it had.
        if (SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth))
        {
            Shader.SetGlobalFloat("_WaterDepthTextureReady", 1f);
        }
        cameraTransform = transform;

        // Stays zero until a reset method runs, so until then the camera sits at the focus point.
        currentZoom = 0;

        TurnOffRain();
    }

    /// <summary>
    /// Prepares the camera for a new round. Shake and the kill-zoom flags are cleared even in test
    /// mode, but there targets, zoom and FOV are left as they are. The level must be loaded, since
    /// the boundary is read from its box.
    /// </summary>
    public void Reset()
    {
        if (NetMode.IsServer) return;

        shakeIntensity = 0;
        shakeTimer = 0;
        aboutToZoomInOnKill = false;
        zoomingInOnKill = false;

        if (GameManager.Instance.testMode) return;

        cameraTargets.Clear();

        // set zoom distance to make whole level fit into frustrum height with padding
        if (LevelManager.Instance.level != null)
        {
            // Padding in world units added to both box sides: a 40 by 22 box is fitted as 55 by
            // 37, and the GetZoomDistanceFromBox result becomes maximumZoom.
            float paddingFactor = 15;
            // rotation.z is the quaternion component, so for a pure z rotation the threshold is
            // about 11.5 degrees; levels tilted past it get no padding.
            if (Mathf.Abs(LevelManager.Instance.level.transform.rotation.z) > 0.1f)
                paddingFactor = 0;
            if (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
                paddingFactor += 2;
            maximumZoom = GetZoomDistanceFromBox(LevelManager.Instance.level.box.bounds.size.x + paddingFactor, LevelManager.Instance.level.box.bounds.size.y + paddingFactor);
        }

        // Starts fully zoomed out; CalculateZoomDistance then eases in toward the players.
        currentZoom = maximumZoom;
        focusPoint.position = Vector3.zero;

        focusBoundary = new Bounds(Vector3.zero, LevelManager.Instance.level.box.size);

        for (int i = 0; i < GameManager.Instance.players.Count; i++)
        {
            Player player = GameManager.Instance.players[i];
            if (player == null) continue;

            // Each active player eases in over one second at full influence.
            if (player.gameObject.activeSelf)
                AddCameraTarget(player.transform, 1, 1);
        }

        ResetFOV();

        // At the lowest quality level or on Switch the transparent FX layer is dropped from
        // rendering; otherwise it is added back, so repeated calls follow the current settings.
        if (QualitySettings.GetQualityLevel() == 0 || SettingsManager.Instance.currentPlatform == SettingsManager.Platform.Switch)
        {
            gameCamera.cullingMask &= ~(int)transparentFXLayer;
        }
        else
        {
            gameCamera.cullingMask |= (int)transparentFXLayer;
        }
    }

    /// <summary>
    /// Intro variant of Reset: starts at minimum zoom, framed on player 0 only. Unlike Reset, it
    /// leaves maximumZoom, the FOV and the culling mask untouched.
    /// </summary>
    public void ResetAndShowOffPlayerOne()
    {
        if (NetMode.IsServer) return;

        shakeIntensity = 0;
        shakeTimer = 0;
        aboutToZoomInOnKill = false;
        zoomingInOnKill = false;

        if (!GameManager.Instance.testMode)
        {
            cameraTargets.Clear();

            currentZoom = minimumZoom;
            focusPoint.position = Vector3.zero;

            focusBoundary = new Bounds(Vector3.zero, LevelManager.Instance.level.box.size);
            AddCameraTarget(GameManager.Instance.players[0].transform, 1, 1);
        }
    }

    /// <summary>
    /// Adds the level's moving parts as low-influence targets, each easing in over 2 seconds;
    /// obstacles count least (0.25), and magnets use their own cameraMagnetism. All of these
    /// influences are under 1, so none are added while a kill zoom is pending or running.
    /// </summary>
    public void AddAllSceneryToCamera()
    {
        if (NetMode.IsServer) return;

        for (int i = 0; i < LevelManager.Instance.level.allMovingObstacles.Length; i++)
        {
            AddCameraTarget(LevelManager.Instance.level.allMovingObstacles[i].transform, 0.25f, 2);
        }
        for (int i = 0; i < LevelManager.Instance.level.allMovingFloors.Length; i++)
        {
            AddCameraTarget(LevelManager.Instance.level.allMovingFloors[i].transform, 0.5f, 2);
        }
        for (int i = 0; i < LevelManager.Instance.level.allTeleportals.Length; i++)
        {
            AddCameraTarget(LevelManager.Instance.level.allTeleportals[i].transform, 0.75f, 2);
        }
        for (int i = 0; i < LevelManager.Instance.level.allSwitches.Length; i++)
        {
            AddCameraTarget(LevelManager.Instance.level.allSwitches[i].transform, 0.75f, 2);
        }
        for (int i = 0; i < LevelManager.Instance.level.allCameraMagnets.Length; i++)
        {
            AddCameraTarget(LevelManager.Instance.level.allCameraMagnets[i].transform, LevelManager.Instance.level.allCameraMagnets[i].cameraMagnetism, 2);
        }
    }


    /// <summary>
    /// Trailer-mode zoom control: holding '=' lowers and '-' raises maximumZoom by 10 each frame,
    /// so the rate depends on the frame rate.
    /// </summary>
    void Update()
    {
        if (NetMode.IsServer) return;

        if (!SettingsManager.Instance.trailerMode) return;
        var kb = Keyboard.current;
        if (kb == null)
        {
            return;
        }

        if (kb.equalsKey.isPressed)
        {
            if (maximumZoom > currentZoom)  // don't zoom out if we're already zooming out
            {
                // With currentZoom 120 and maximumZoom 350, the limit drops to 110 at once instead
                // of taking many frames to fall below the current zoom.
                maximumZoom = currentZoom;
            }
            maximumZoom -= 10;
        }
        if (kb.minusKey.isPressed)
        {
            maximumZoom += 10;
        }
    }

    /// <summary>
    /// Runs after gameplay Update, so targets have already moved this frame. Framing runs only in
    /// live play, not in menus, loading, test mode, pause or freeze frames; shadow adaptivity is
    /// ticked in every state.
    /// </summary>
    void LateUpdate()
    {
        if (NetMode.IsServer) return;

        bool menu  = GameManager.Instance.gameState == GameManager.GameState.Menu
                  || GameManager.Instance.gameState == GameManager.GameState.Loading
                  || GameManager.Instance.testMode;
        bool level = !menu
                  && GameManager.Instance.gameState != GameManager.GameState.Paused
                  && !TimeKeeper.Instance.freezeFrame;

        if (level)
        {
            UpdateTargetTransforms();
            // The target is pushed 1 unit toward negative z, the camera's side.
            focusTargetPos = WeightedTargetCentroid() + new Vector3(0, 0, -1);

            moveSpeed = 5.0f;
            // Frame-based smoothing on unscaled time, so slow motion doesn't slow the camera: at
            // 60 fps it closes about 8% of the gap per frame.
            focusPoint.position =
                Vector3.Lerp(focusPoint.position, focusTargetPos, Time.unscaledDeltaTime * moveSpeed);

            // zoom out
            float scale = 1f;
            cameraTransform.position = new Vector3(
                focusPoint.position.x * scale,
                focusPoint.position.y,
                focusPoint.position.z * scale);

            CalculateZoomDistance();
            // The offset is added before LookAt, so the camera aims from its zoomed position at
            // the focus point.
            cameraTransform.position += cameraAngle * zoomFactor * currentZoom;
            cameraTransform.LookAt(focusPoint.position * scale);
            // Added after LookAt, like the wiggle and shake below, so these move the camera
            // without changing where it points.
            cameraTransform.position += new Vector3(0, -currentZoom * zoomYOffset, 0);

            cameraTransform.position += GetSteadiCamWiggle();
            cameraTransform.position += GetCameraShake();

            if(rainPFX.activeSelf)
            {
                // Rain follows only the camera's x and keeps its own height and depth.
                rainPFX.transform.position = new Vector3(cameraTransform.position.x, rainPFX.transform.position.y, rainPFX.transform.position.z);
            }
        }

        // Computed outside the live-play branch, so the shadow tick gets a camera distance in
        // menus and pause too, taken from the last currentZoom.
        Vector3 camOffset = cameraAngle * zoomFactor * currentZoom + new Vector3(0, -currentZoom * zoomYOffset, 0);
        UrpShadowAdaptivity.Tick(
            camOffset.magnitude,
            level ? UrpShadowAdaptivityState.Gameplay
                  : menu  ? UrpShadowAdaptivityState.Menu
                  : UrpShadowAdaptivityState.Paused);
    }

    /// <summary>
    /// Hands any changed shadow settings back when the camera is disabled or destroyed.
    /// </summary>
    void OnDisable()  { UrpShadowAdaptivity.RestoreAll(); }
    void OnDestroy()  { UrpShadowAdaptivity.RestoreAll(); }

    /// <summary>
    /// Copies each live transform's position into LastPosition, which keeps the last known value
    /// after the transform is destroyed. Entries being eased by a coroutine keep their
    /// coroutine-written CameraPosition.
    /// </summary>
    void UpdateTargetTransforms()
    {
        for (int i=0; i<cameraTargets.Count; i++)
        {
            if (cameraTargets[i].Transform != null)
                cameraTargets[i].LastPosition = cameraTargets[i].Transform.position;
            if (!cameraTargets[i].Transitioning)
                cameraTargets[i].CameraPosition = cameraTargets[i].LastPosition;
        }
    }

    /// <summary>
    /// Returns the middle of the axis-aligned box around all targets, not their mean. Each target
    /// counts at a point blended from the current focus by its Influence: a 0.25 target 8 units
    /// from the focus counts 2 units away. No targets, or hide-and-seek, gives the origin.
    /// </summary>
    Vector3 WeightedTargetCentroid()
    {
        if (cameraTargets.Count < 1 || SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
            return Vector3.zero;

        Vector3 xyzMin = Vector3.Lerp(focusPoint.transform.position, cameraTargets[0].CameraPosition, cameraTargets[0].Influence);
        Vector3 xyzMax = Vector3.Lerp(focusPoint.transform.position, cameraTargets[0].CameraPosition, cameraTargets[0].Influence);

        for (int i = 1; i < cameraTargets.Count; i++)
        {
            Vector3 pos = Vector3.Lerp(focusPoint.transform.position, cameraTargets[i].CameraPosition, cameraTargets[i].Influence);
            if (pos.x < xyzMin.x) xyzMin.x = pos.x;
            if (pos.x > xyzMax.x) xyzMax.x = pos.x;
            if (pos.y < xyzMin.y) xyzMin.y = pos.y;
            if (pos.y > xyzMax.y) xyzMax.y = pos.y;
            if (pos.z < xyzMin.z) xyzMin.z = pos.z;
            if (pos.z > xyzMax.z) xyzMax.z = pos.z;
        }

        Vector3 center = xyzMin + 0.5f * (xyzMax - xyzMin);
        if (LevelManager.Instance.level != null)
        {
            // The level box may be rotated, so the point is turned into the level's unrotated
            // frame, clamped to focusBoundary there, and turned back.
            center = VectorExt.RotatePointAroundPivot(
                center,
                Vector3.zero,
                -LevelManager.Instance.level.box.transform.eulerAngles);
            center = focusBoundary.ClosestPoint(center);
            center = VectorExt.RotatePointAroundPivot(
                center,
                Vector3.zero,
                LevelManager.Instance.level.box.transform.eulerAngles);
        }

        return center;
    }

    /// <summary>
    /// Eases currentZoom toward the distance that fits every target's padded box, clamped between
    /// the zoom limits. Hide-and-seek jumps straight to maximumZoom.
    /// </summary>
    void CalculateZoomDistance()
    {
        if(SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            currentZoom = maximumZoom;
            return;
        }

        // A zero-size box at the focus point, so the focus is always inside the framed area, even
        // with no targets.
        Bounds bounds = new Bounds(focusPoint.position, Vector3.zero);

        for (int i=0; i<cameraTargets.Count; i++)
        {
            // Each box is centred on the influence-blended position with size (Size × 2 +
            // zoomPadding) × Influence: a full-influence 2 by 2 collider gives a 19 by 19 box.
            Bounds targetBounds = new Bounds(
                Vector3.Lerp(focusPoint.transform.position, cameraTargets[i].CameraPosition, cameraTargets[i].Influence),
                (cameraTargets[i].Size * 2 + zoomPadding * ((zoomingInOnKill) ? 1 : 1)) * cameraTargets[i].Influence);
            bounds.Encapsulate(targetBounds);
        }

        // While the level boundary shrinks, its whole area is kept in frame.
        if (LevelManager.Instance.levelBoundary != null && LevelManager.Instance.isLevelBoundaryShrinking)
        {
            bounds.Encapsulate(LevelManager.Instance.levelBoundary.bounds);
        }

        // Extra margin: at a 16:9 aspect this is about 14.2 units wide and 10 tall.
        bounds.size = bounds.size + new Vector3(8 * gameCamera.aspect, 10, 0);

        targetZoom = GetZoomDistanceFromBox(bounds.size.x, bounds.size.y);
        // True when the content wouldn't fit even at maximumZoom; the scene-view outline below is
        // then drawn red.
        bool debugZoomIn = targetZoom > maximumZoom;
        targetZoom = Mathf.Clamp(targetZoom, minimumZoom, maximumZoom);

        Vector3 p1 = new Vector3(bounds.center.x - bounds.extents.x, bounds.center.y - bounds.extents.y, 0);
        Vector3 p2 = new Vector3(bounds.center.x + bounds.extents.x, bounds.center.y - bounds.extents.y, 0);
        Vector3 p3 = new Vector3(bounds.center.x + bounds.extents.x, bounds.center.y + bounds.extents.y, 0);
        Vector3 p4 = new Vector3(bounds.center.x - bounds.extents.x, bounds.center.y + bounds.extents.y, 0);

        Debug.DrawLine(p1, p2, debugZoomIn ? Color.red : Color.white);
        Debug.DrawLine(p2, p3, debugZoomIn ? Color.red : Color.white);
        Debug.DrawLine(p3, p4, debugZoomIn ? Color.red : Color.white);
        Debug.DrawLine(p4, p1, debugZoomIn ? Color.red : Color.white);

        // Zooming out eases three times faster than zooming in (6 against 2 per second of unscaled
        // time).
        float speed = zoomOutSpeed;
        if (currentZoom > targetZoom) // zooming in
        {
            speed = zoomingInOnKill ? zoomInSpeed : zoomInSpeed;
        }

        currentZoom = Mathf.Lerp(currentZoom, targetZoom, speed * Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Distance at which a box fills the view: half its height over the tangent of half the
    /// vertical FOV, with the width first turned into an equivalent height through the aspect; the
    /// larger result wins. At FOV 16, tan 8° ≈ 0.1405, so a 37-unit-tall box gives about 132.
    /// </summary>
    float GetZoomDistanceFromBox(float width, float height)
    {
        float widthFactor = width / gameCamera.aspect * 0.5f / Mathf.Tan(gameCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float heightFactor = height * 0.5f / Mathf.Tan(gameCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float zoomDistance = Mathf.Max(widthFactor, heightFactor);
        return zoomDistance;
    }

    /// <summary>
    /// Walks the noise offset back and forth at 0.33 per second, taking about 50 minutes each way
    /// between 0 and 1000. Each axis reads its own Perlin row, centred by subtracting 0.5, giving
    /// roughly ±0.5 units of drift at strength 1.
    /// </summary>
    Vector3 GetSteadiCamWiggle()
    {
        if (steadicamNoiseOffset < 1000 && !steadicamNoiseReverse)
        {
            steadicamNoiseOffset += Time.unscaledDeltaTime * steadicamSpeed;
        }
        else if (!steadicamNoiseReverse)
        {
            steadicamNoiseReverse = true;
        }
        else if (steadicamNoiseOffset > 0)
        {
            steadicamNoiseOffset -= Time.unscaledDeltaTime * steadicamSpeed;
        }
        else
        {
            steadicamNoiseOffset = 0;
            steadicamNoiseReverse = false;
        }
        float x = Mathf.PerlinNoise(steadicamNoiseOffset, 0) - 0.5f;
        float y = Mathf.PerlinNoise(0, steadicamNoiseOffset) - 0.5f;

        return new Vector3(x, y, 0) * steadicamStrength;
    }

    /// <summary>
    /// Random jitter that fades from shakeIntensity to zero along an ExpoOut curve over
    /// shakeDuration; x and y are cut to a third while z keeps its full size. During a freeze frame
    /// the timer halts and no shake is returned. With shake disabled in the options, nothing is
    /// returned and the timer does not advance.
    /// </summary>
    Vector3 GetCameraShake()
    {
        if (!SettingsManager.Instance.GameOptions.screenShakeEnabled)
        {
            return Vector3.zero;
        }

        if (shakeTimer < shakeDuration && !TimeKeeper.Instance.freezeFrame)
        {
            shakeTimer += Time.unscaledDeltaTime;

            Vector3 shake = UnityEngine.Random.insideUnitSphere * Mathf.Lerp(shakeIntensity, 0, Easing.ExpoOut(shakeTimer / shakeDuration));
            shake.Scale(new Vector3(0.33f, 0.33f, 1));

            return shake;
        }
        else
        {
            return Vector3.zero;
        }
    }

    /// <summary>
    /// Replaces any running shake rather than adding to it; the fade lasts three times the given
    /// duration, so 0.2 gives 0.6 seconds.
    /// </summary>
    public void Shake(float intensity, float duration)
    {
        if (NetMode.IsServer) return;

        shakeIntensity = intensity;
        shakeDuration = duration * 3;
        shakeTimer = 0;
    }

    /// <summary>
    /// Returns null without adding anything on a server, in test mode, or for an influence under 1
    /// while a kill zoom is pending or running. The same transform may be added twice, giving two
    /// entries.
    /// </summary>
    public Camera3DTarget AddCameraTarget(Transform targetTransform, float targetInfluence, float duration = 0.25f)
    {
        if (NetMode.IsServer) return null;

        if (GameManager.Instance.testMode) return null;

        if (aboutToZoomInOnKill || zoomingInOnKill)
        {
            if (targetInfluence < 1) return null;
        }

        // Size is the collider's bounds already scaled by influence, and CalculateZoomDistance
        // scales by Influence again, so a 0.5-influence collider counts at a quarter of its size.
        // Without a Collider2D, only the padding sizes its box.
        Camera3DTarget target = new Camera3DTarget
        {
            Transform = targetTransform,
            Influence = targetInfluence,
            Size = targetTransform.GetComponent<Collider2D>() ? targetTransform.GetComponent<Collider2D>().bounds.size * targetInfluence : Vector3.zero
        };

        cameraTargets.Add(target);

        // With a duration, the entry starts at the focus point and eases out to the target; with
        // zero, it is used at its real position from the next LateUpdate.
        if (duration > 0)
        {
            target.Transitioning = true;
            StartCoroutine(AddTargetLerp(target, targetInfluence, duration));
        }

        return target;
    }

    /// <summary>
    /// Destroyed transforms are only logged. With a duration, each match eases back to the focus
    /// point and is dropped when its coroutine ends; with zero, it is removed at once.
    /// </summary>
    public void RemoveCameraTarget(Transform targetTransform, float duration = 1.5f)
    {
        if (NetMode.IsServer) return;

        if (GameManager.Instance.testMode) return;

        if (targetTransform == null)
        {
            Debug.LogWarning("tried to remove a transform that's been destroyed");
            return;
        }

        if (aboutToZoomInOnKill || zoomingInOnKill)
        {
            if (!targetTransform.CompareTag("Player")) return;      // don't remove scenery from camera targets if we're mid-zoom-in
        }

        for (int i=0; i<cameraTargets.Count; i++)
        {
            if (cameraTargets[i].Transform.GetInstanceID() == targetTransform.GetInstanceID())
            {
                if (duration > 0)
                {
                    // A fresh snapshot, so the ease starts where the target is now;
                    // UpdateTargetTransforms keeps refreshing it while the transform lives.
                    cameraTargets[i].LastPosition = cameraTargets[i].Transform.position;
                    cameraTargets[i].Transitioning = true;
                    StartCoroutine(RemoveTargetLerp(cameraTargets[i], duration, true));
                }
                else
                {
                    cameraTargets.Remove(cameraTargets[i]);
                }
            }
        }
    }

    /// <summary>
    /// Returns the first entry whose transform matches, or null; a server or test mode also gets
    /// null.
    /// </summary>
    public Camera3DTarget GetCameraTarget(Transform targetTransform)
    {
        if (NetMode.IsServer) return null;

        if (GameManager.Instance.testMode) return null;

        for (int i=0; i<cameraTargets.Count; i++)
        {
            if (cameraTargets[i].Transform.GetInstanceID() == targetTransform.GetInstanceID())
            {
                return cameraTargets[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Only the first matching entry is changed; with no match, nothing happens.
    /// </summary>
    public void SetCameraTargetInfluence(Transform targetTransform, float targetInfluence, float duration = 2)
    {
        if (NetMode.IsServer) return;

        if (GameManager.Instance.testMode) return;

        for (int i=0; i<cameraTargets.Count; i++)
        {
            if (cameraTargets[i].Transform.GetInstanceID() == targetTransform.GetInstanceID())
            {
                StartCoroutine(SetTargetInfluenceLerp(cameraTargets[i], targetInfluence, duration));
                return;
            }
        }
    }

    /// <summary>
    /// Skipped in trailer mode. The delayed zoom starts only when the camera is more than 10
    /// percent past minimum zoom, so above 82.5 with a minimum of 75.
    /// </summary>
    public void ZoomInOnKill(Transform targetTransform)
    {
        if (NetMode.IsServer) return;

        if (SettingsManager.Instance.trailerMode) return;

        if (zoomingInOnKill || aboutToZoomInOnKill) return;     // no subsequent zooms if we're already about to do one
        if (GameManager.Instance.activeExplosives.Count > 0) return;    // no zoom if a bomb is about to go off
        if (GameManager.Instance.AreAnyObstaclesMoving()) return;

        aboutToZoomInOnKill = true;

        if (currentZoom > minimumZoom * 1.1f)
        {
            StartCoroutine(ZoomInOnKillDelayed(targetTransform));
        }
    }

    /// <summary>
    /// Queues for removal after the wait every target except players and the killed transform, plus
    /// entries whose transform is gone, leaving only players and the kill in frame.
    /// </summary>
    IEnumerator ZoomInOnKillDelayed(Transform targetTransform)
    {
        List<Transform> transformsToRemove = new List<Transform>();
        for(int i=0;i<cameraTargets.Count;i++)
        {
            if (cameraTargets[i].Transform == null)
            {
                transformsToRemove.Add(cameraTargets[i].Transform);
                continue;
            }

            if (cameraTargets[i].Transform.GetInstanceID() != targetTransform.GetInstanceID())
            {
                if(!cameraTargets[i].Transform.CompareTag("Player"))
                {
                    transformsToRemove.Add(cameraTargets[i].Transform);
                }
            }
        }

        // Short delay before the zoom; target adds and removals obey the kill-zoom limits during
        // it. The queued targets are removed before zoomingInOnKill is set, since it would refuse
        // them; the flag is not cleared here, only by Reset.
        yield return new WaitForSeconds(0.3f);
        aboutToZoomInOnKill = false;

        for (int i = 0; i < transformsToRemove.Count; i++)
        {
            RemoveCameraTarget(transformsToRemove[i], 0.3f);
        }
        zoomingInOnKill = true;
    }

    public void TurnOnRain()
    {
        if (NetMode.IsServer) return;

        rainPFX.SetActive(true);
    }

    public void TurnOffRain()
    {
        rainPFX.SetActive(false);
    }

    /// <summary>
    /// Eases Influence toward the new value on unscaled time and sets it exactly at the end, since
    /// the last step can overshoot the duration.
    /// </summary>
    IEnumerator SetTargetInfluenceLerp(Camera3DTarget cameraTarget, float targetInfluence, float duration)
    {
        float startInfluence = cameraTarget.Influence;
        float t = 0;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            cameraTarget.Influence = Mathf.Lerp(startInfluence, targetInfluence, Easing.EaseOut(t / duration));
            yield return null;
        }
        cameraTarget.Influence = targetInfluence;
    }
    /// <summary>
    /// Eases CameraPosition from the focus point's position at call time to LastPosition, which
    /// UpdateTargetTransforms keeps updating, so a moving target is followed. Both values go
    /// through Vector2, so z stays 0 until the transition ends and the real position takes over.
    /// </summary>
    IEnumerator AddTargetLerp(Camera3DTarget cameraTarget, float influence, float duration, bool removeAtZero = false)
    {
        Vector2 startPos = focusPoint.position;
        float t = 0;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;

            cameraTarget.CameraPosition = Vector2.Lerp(startPos, cameraTarget.LastPosition, Easing.EaseOut(t / duration));

            if (influence < 1)      // don't fully lerp small influence items, to avoid big zoom lurch
            {
                if (zoomingInOnKill || aboutToZoomInOnKill)
                {
                    // Clearing Transitioning makes UpdateTargetTransforms snap this low-influence
                    // entry to its real position on the next frame.
                    cameraTarget.Transitioning = false;
                    yield break;
                }
            }

            yield return null;
        }
        cameraTarget.Transitioning = false;
    }
    /// <summary>
    /// Eases from the target's latest position to the moving focus point and then drops the entry,
    /// so it fades out of the framing.
    /// </summary>
    IEnumerator RemoveTargetLerp(Camera3DTarget cameraTarget, float duration, bool removeAtZero = false)
    {
        float t = 0;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            cameraTarget.CameraPosition = Vector2.Lerp(cameraTarget.LastPosition, focusPoint.position, Easing.EaseOut(t / duration));
            yield return null;
        }
        cameraTarget.Transitioning = false;
        cameraTargets.Remove(cameraTarget);
    }

    /// <summary>
    /// Finishes any running camera tweens, then tweens the FOV from the given value back to 16:
    /// with 30, the view starts wide and narrows to 16.
    /// </summary>
    public void LerpFOVFrom(float target, float duration)
    {
        if (NetMode.IsServer) return;

        gameCamera.DOComplete();
        gameCamera.fieldOfView = 16;
        gameCamera.DOFieldOfView(target, duration).From();
    }

    public void LerpFOVTo(float target, float duration)
    {
        if (NetMode.IsServer) return;

        gameCamera.DOFieldOfView(target, duration);
    }

    /// <summary>
    /// 16 degrees is the base FOV; GetZoomDistanceFromBox reads the live FOV, so FOV tweens change
    /// the computed zoom too.
    /// </summary>
    public void ResetFOV(float duration = 0)
    {
        if (NetMode.IsServer) return;

        if (duration > 0)
        {
            gameCamera.DOFieldOfView(16, duration);
        }
        else
        {
            gameCamera.fieldOfView = 16;
        }
    }
}

/// <summary>
/// Shared mutable entry: the list and the coroutines hold the same reference, so coroutine writes
/// show up in LateUpdate.
/// </summary>
[Serializable]
public class Camera3DTarget
{
    public Transform Transform;
    public Vector3 Size;
    /// <summary>
    /// Last known world position, refreshed while the transform exists.
    /// </summary>
    public Vector3 LastPosition;
    public float Influence = 1;
    /// <summary>
    /// Position used for framing; it equals LastPosition except while Transitioning, when a
    /// coroutine writes it.
    /// </summary>
    public Vector3 CameraPosition;

    public bool Transitioning;
}
