/*
 * While its `Level` is the active one, it forces flat ambient light of `ambientColor` every
 * `LateUpdate` and can turn fog off. It snapshots the previous render settings on the first apply.
 * When the level stops being active, or the component is disabled or destroyed, it restores the
 * snapshot only if the current settings still match what it set. Either way it releases its hold,
 * so the next apply takes a new snapshot.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using SOLVEDEX.Simulation.Motor;

namespace SOLVEDEX.NewDA
{
    /// <summary>
    /// Impose l'ambiance de Fleurs à chaque image tant que son niveau est actif,
    /// puis rétablit les réglages de rendu d'avant s'ils n'ont pas été changés entre-temps.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Map4RuntimeMoodLock : MonoBehaviour
    {
        public Color ambientColor = new Color32(20, 31, 48, 255);
        public bool disableFog = true;
        private Level owner;
        private bool acquired;
        private AmbientMode previousAmbientMode;
        private Color previousAmbientLight;
        private bool previousFog;

        private void OnEnable()
        {
            // Without a `Level` on the same object, `IsOwnerActive` stays false and settings are
            // never touched.
            owner = GetComponent<Level>();
        }

        private void LateUpdate()
        {
            if (IsOwnerActive) ApplyNow();
            else RestoreIfNeeded();
        }

        private void OnDisable() => RestoreIfNeeded();
        private void OnDestroy() => RestoreIfNeeded();

        /// <summary>
        /// Outside play mode, the owner is active when its scene is the active scene. In play mode,
        /// the `LevelManager` must exist, hold this `Level`, and have `currentScene` equal to this
        /// scene's path, compared ordinally.
        /// </summary>
        public bool IsOwnerActive
        {
            get
            {
                if (owner == null || !gameObject.scene.IsValid() || !gameObject.scene.isLoaded)
                    return false;
                if (!Application.isPlaying)
                    return UnityEngine.SceneManagement.SceneManager.GetActiveScene() == gameObject.scene;
                if (!Singleton<LevelManager>.InstanceExists)
                    return false;
                var manager = Singleton<LevelManager>.Instance;
                return manager != null &&
                       manager.level == owner &&
                       string.Equals(manager.currentScene, gameObject.scene.path, StringComparison.Ordinal);
            }
        }

        public void ApplyNow()
        {
            // Snapshots only once per hold. Later frames would otherwise save the values this
            // component set itself.
            if (!acquired)
            {
                previousAmbientMode = RenderSettings.ambientMode;
                previousAmbientLight = RenderSettings.ambientLight;
                previousFog = RenderSettings.fog;
                acquired = true;
            }
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambientColor;
            if (disableFog) RenderSettings.fog = false;
        }

        private void RestoreIfNeeded()
        {
            if (!acquired) return;
            // Restores only if nothing changed the settings meanwhile. The color is compared
            // within 0.002 per channel, alpha ignored, and fog is checked only when this component
            // turned it off. `acquired` is cleared in both cases.
            bool stillOurs = RenderSettings.ambientMode == AmbientMode.Flat &&
                             ColorsClose(RenderSettings.ambientLight, ambientColor) &&
                             (!disableFog || !RenderSettings.fog);
            if (stillOurs)
            {
                RenderSettings.ambientMode = previousAmbientMode;
                RenderSettings.ambientLight = previousAmbientLight;
                RenderSettings.fog = previousFog;
            }
            acquired = false;
        }

        /// <summary>
        /// Each of red, green and blue must differ by less than 0.002. For example, 0.0784 against
        /// 0.0790 counts as close.
        /// </summary>
        private static bool ColorsClose(Color left, Color right) =>
            Mathf.Abs(left.r - right.r) < 0.002f &&
            Mathf.Abs(left.g - right.g) < 0.002f &&
            Mathf.Abs(left.b - right.b) < 0.002f;
    }
}
