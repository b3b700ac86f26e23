using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Temporarily assigns one material as Unity's ambient skybox while
/// this script remains active, and restores the previous skybox when
/// it is disabled, provided nothing else replaced it in the meantime.
///
/// The laboratory level uses this to avoid two background systems
/// onstage; the cloud/fog plane remains in front of the skybox.
/// </summary>
[ExecuteAlways]
public class SkyboxSceneOverride : MonoBehaviour
{
    [SerializeField, Tooltip("Skybox used while this level is enabled. Previews in the active editor scene; the cloud/fog plane has its own material.")]
    Material skyboxMaterial;

    Material previousSkybox;
    Material appliedSkybox;
    Scene settingsScene;
    bool hasApplied;

    public Material SkyboxMaterial
    {
        get => skyboxMaterial;
        set
        {
            if (skyboxMaterial == value) return;
            skyboxMaterial = value;
            ApplySkybox();
        }
    }

    void OnEnable() => ApplySkybox();

    void OnValidate() { }

    void OnDisable() => RestoreSkybox();

    [ContextMenu("Apply Skybox")]
    public void ApplySkybox()
    {
        // Objects outside a valid scene, such as prefab assets, never change the global skybox.
        if (this == null || !isActiveAndEnabled || !gameObject.scene.IsValid()) return;
        if (skyboxMaterial == null)
        {
            RestoreSkybox();
            return;
        }

        Scene scene = SceneManager.GetActiveScene();
        // Re-captures the previous skybox when first applying, after a scene change, or when
        // something else replaced ours.
        if (!hasApplied || settingsScene != scene
            || RenderSettings.skybox != appliedSkybox)
        {
            previousSkybox = RenderSettings.skybox;
        }
        settingsScene = scene;
        // Assigning only on change avoids marking render settings dirty needlessly.
        if (RenderSettings.skybox != skyboxMaterial)
            RenderSettings.skybox = skyboxMaterial;
        appliedSkybox = skyboxMaterial;
        hasApplied = true;
        RepaintSceneViews();
    }

    void RestoreSkybox()
    {
        // Restores only if ours is still assigned in the same active scene; a skybox set by
        // something else is kept.
        if (hasApplied && settingsScene == SceneManager.GetActiveScene()
            && RenderSettings.skybox == appliedSkybox
            && RenderSettings.skybox != previousSkybox)
        {
            RenderSettings.skybox = previousSkybox;
            RepaintSceneViews();
        }
        // State is cleared even when nothing was restored, so the next apply captures afresh.
        hasApplied = false;
        previousSkybox = null;
        appliedSkybox = null;
    }
    static void RepaintSceneViews()
    {
    }
}
