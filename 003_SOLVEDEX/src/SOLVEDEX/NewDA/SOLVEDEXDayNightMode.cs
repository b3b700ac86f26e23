/*
 * Switches a scene between two lighting moods and keeps the global render state consistent as
 * ownership changes. Apply runs every per-object step: rig containers, prop roots, lamps and bare
 * lights, cloud renderers, skybox and height-fog components. It writes RenderSettings ambient and
 * fog, plus the shader-global tint, only when IsOwnerActive holds. LateUpdate rewrites those
 * globals every frame while this component owns the scene, and puts back the values it saved on
 * first write once it loses ownership or is disabled or destroyed. In play mode, a one-time
 * handoff after each enable either overrides or adopts the Level's isDarkLevel choice.
 * AutoFillFromScene fills empty references by searching names and shaders in the scene, and
 * returns a text report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SOLVEDEX.NewDA
{
    /// <summary>
    /// <para>
    /// Bascule une scene entre une ambiance de jour et une ambiance de nuit.
    /// </para>
    ///
    /// <para><b>Ce que pilote ce composant</b></para>
    /// <list type="bullet">
    /// <item>deux conteneurs d'eclairage : <see cref="dayRig"/> et <see cref="nightRig"/> ;</item>
    /// <item>les lampes (<see cref="SOLVEDEXLuminaire"/>) et les Light nues des conteneurs de lampes ;</item>
    /// <item>la skybox, l'ambiante, la brume globale, la brume de hauteur et la teinte globale ;</item>
    /// <item>les nuages, avec un materiau de jour et un materiau de nuit par couche ;</item>
    /// <item>d'eventuels props propres a chaque moment (<see cref="dayOnlyProps"/>, <see cref="nightOnlyProps"/>).</item>
    /// </list>
    ///
    /// <para><b>Comportement</b></para>
    /// <list type="bullet">
    /// <item>En jeu, n'agit sur l'ambiance globale que si le <c>Level</c> porte par cet objet est celui du
    ///   <c>LevelManager</c>. Hors jeu, ou sans <c>Level</c>, seule la scene active pilote l'ambiance.</item>
    /// <item><see cref="overrideLevelRandomNight"/> (coche par defaut) neutralise le tirage <c>isDarkLevel</c>
    ///   de <c>Level</c> ; decoche, ce composant suit ce tirage.</item>
    /// </list>
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("SOLVEDEX/Day Night Mode")]
    public sealed class SOLVEDEXDayNightMode : MonoBehaviour
    {
        /// <summary>
        /// Explicit values keep existing serialized scenes on the same state even if the members
        /// are reordered, since Unity stores enum fields by their integer value.
        /// </summary>
        public enum Mode
        {
            Day = 0,
            Night = 1,
        }

        /// <summary>
        /// ApplyClouds skips an entry whose renderer is null or outside a valid scene. For the
        /// others, it activates or deactivates the renderer's GameObject from the flag for the
        /// current moment, and swaps sharedMaterial only when the layer is visible and the material
        /// for that moment is set.
        /// </summary>
        [Serializable]
        public struct CloudLayer
        {
            public Renderer renderer;
            public Material dayMaterial;
            public Material nightMaterial;

            [Tooltip("Cette couche est-elle visible le jour ? Le plan de brume de SkyTerrace, par exemple, n'existe que la nuit.")]
            public bool visibleByDay;

            [Tooltip("Cette couche est-elle visible la nuit ?")]
            public bool visibleByNight;
        }

        /// <summary>
        /// One mood per moment. ApplyRenderSettings copies the ambient and fog fields into
        /// RenderSettings and globalTint into the shader global. ApplyHeightFog copies the three
        /// height-fog fields into the height-fog override component.
        /// </summary>
        [Serializable]
        public struct MoodSettings
        {
            [Tooltip("Mode d'ambiante Unity. Flat n'utilise que Ambient Color.")]
            public AmbientMode ambientMode;

            [ColorUsage(false, true)]
            public Color ambientColor;

            [ColorUsage(false, true)]
            public Color ambientEquatorColor;

            [ColorUsage(false, true)]
            public Color ambientGroundColor;

            /// <summary>
            /// OnValidate also replaces NaN or infinity with 1 and raises negatives to 0.
            /// </summary>
            [Min(0f)]
            public float ambientIntensity;

            public bool fog;

            [ColorUsage(false, true)]
            public Color fogColor;

            [Tooltip("Brume de hauteur du DecorToonLit, via le SOLVEDEXHeightFogSceneOverride de la scene.")]
            public bool heightFog;

            [ColorUsage(false, true)]
            public Color heightFogColor;

            /// <summary>
            /// OnValidate clamps this to 0..1; a NaN or infinite value falls back to 0 for the day
            /// mood and to 1 for the night mood.
            /// </summary>
            [Range(0f, 1f)]
            public float heightFogStrength;

            [Tooltip("Teinte globale des shaders toon (_GlobalTint). Le jour vaut blanc en general.")]
            [ColorUsage(false, false)]
            public Color globalTint;

            [Tooltip("Activer le keyword GlobalTint_ON. `Level` ne l'allume QUE sur un niveau sombre : le laisser allume de jour change l'ombrage de toutes les maps.")]
            public bool globalTintEnabled;
        }

        /// <summary>
        /// Writing this field directly, as the inspector does, reaches the global ambiance through
        /// LateUpdate on the next frame. Rigs, lamps, clouds, skybox and height fog follow on the
        /// next Apply, which runs from SetMode, OnEnable, the context menu or the play-mode
        /// handoff.
        /// </summary>
        [Header("Etat")]
        [Tooltip("Etat courant. Modifiable en Edit mode pour previsualiser, et a l'execution.")]
        [SerializeField]
        private Mode mode;

        [Header("Rig d'eclairage  (LightingRig/Day et LightingRig/Night)")]
        [Tooltip("Conteneur du JOUR. Tout ce qu'il contient (lumieres, props de jour) est ACTIF le jour et INACTIF la nuit.\n\nConvention : Level/LightingRig/Day")]
        public GameObject dayRig;

        [Tooltip("Conteneur de la NUIT. Tout ce qu'il contient est ACTIF la nuit et INACTIF le jour.\n\nConvention : Level/LightingRig/Night")]
        public GameObject nightRig;

        /// <summary>
        /// CaptureRigBaseline overwrites this from dayRig.activeSelf when a baseline is taken in
        /// Day mode. ApplyRig ANDs it into the day state, so when it is false the day rig stays
        /// inactive in both moments.
        /// </summary>
        [Tooltip("Etat du conteneur de JOUR tel que la scene l'a autore. Une map qui s'eclaire depuis son decor garde ce conteneur eteint : revenir au jour doit alors le laisser eteint, pas l'allumer.")]
        public bool dayRigAuthoredActive = true;

        [Header("Lampes  (Props/lights)")]
        [Tooltip("Conteneur des LAMPES. Chaque SOLVEDEXLuminaire trouve dedans est ETEINT le jour et ALLUME la nuit ; les Light sans SOLVEDEXLuminaire le sont aussi.\n\nConvention : Level/Props/lights")]
        public GameObject luminaireRoot;

        [Tooltip("Conteneurs SUPPLEMENTAIRES de lampes, si elles ne vivent pas toutes au meme endroit. Traites exactement comme luminaireRoot.")]
        public GameObject[] extraLuminaireRoots = Array.Empty<GameObject>();

        /// <summary>
        /// Merged after the container contents, with duplicates dropped. AutoFillFromScene empties
        /// this array.
        /// </summary>
        [Tooltip("Lampes designees une par une, pour les cas qui echappent aux conteneurs. S'AJOUTE a ce que les conteneurs contiennent ; normalement vide.")]
        public SOLVEDEXLuminaire[] luminaires = Array.Empty<SOLVEDEXLuminaire>();

        [Tooltip("Lumieres isolees allumees seulement le JOUR (hors conteneurs). Normalement vide.")]
        public Light[] dayLights = Array.Empty<Light>();

        [Tooltip("Lumieres isolees allumees seulement la NUIT (hors conteneurs). Normalement vide.")]
        public Light[] nightLights = Array.Empty<Light>();

        [Header("Props jour / nuit  (facultatif)")]
        [Tooltip("Conteneurs visibles seulement le JOUR : mobilier, vegetation de jour, etc. Actives le jour, desactives la nuit.")]
        public GameObject[] dayOnlyProps = Array.Empty<GameObject>();

        [Tooltip("Conteneurs visibles seulement la NUIT : lampions allumes, guirlandes, vegetation nocturne, etc.")]
        public GameObject[] nightOnlyProps = Array.Empty<GameObject>();

        [Header("Nuages")]
        [Tooltip("Une entree par couche de nuages (wisps / banks / cloud sea).")]
        public CloudLayer[] cloudLayers = Array.Empty<CloudLayer>();

        [Header("Ciel")]
        [Tooltip("Skybox de jour. Pilotee via le SkyboxSceneOverride de la scene.")]
        public Material daySkybox;

        [Tooltip("Skybox de nuit.")]
        public Material nightSkybox;

        [Header("Ambiante et brume")]
        public MoodSettings day = new MoodSettings
        {
            ambientMode = AmbientMode.Flat,
            ambientColor = new Color(0.588f, 0.651f, 0.643f, 1f),
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f),
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f),
            ambientIntensity = 1f,
            fog = false,
            fogColor = new Color(0.863f, 0.949f, 0.816f, 1f),
            heightFog = false,
            heightFogColor = new Color(0.05f, 0.07f, 0.15f, 1f),
            heightFogStrength = 0f,
            globalTint = Color.white,
            globalTintEnabled = false,
        };

        /// <summary>
        /// The night defaults turn on height fog and the tint keyword, so with no further setup the
        /// night mood changes the shading of the shared toon shaders.
        /// </summary>
        public MoodSettings night = new MoodSettings
        {
            ambientMode = AmbientMode.Flat,
            ambientColor = new Color(0.106f, 0.129f, 0.216f, 1f),
            ambientEquatorColor = new Color(0.063f, 0.075f, 0.129f, 1f),
            ambientGroundColor = new Color(0.027f, 0.031f, 0.051f, 1f),
            ambientIntensity = 1f,
            fog = false,
            fogColor = new Color(0.075f, 0.094f, 0.169f, 1f),
            heightFog = true,
            heightFogColor = new Color(0.05f, 0.07f, 0.15f, 1f),
            heightFogStrength = 0.24f,
            globalTint = new Color(0.342f, 0.659f, 0.904f, 1f),
            globalTintEnabled = true,
        };

        /// <summary>
        /// Read only by AutoFillFromScene: when true, neither the night ambient and fog colors nor
        /// the night height-fog color are derived from the day values.
        /// </summary>
        [Tooltip("L'ambiante de nuit a ete reglee a la main : le remplissage automatique ne la derivera plus du jour. Cochee des que vous ajustez le bloc Nuit.")]
        public bool nightAmbientAuthored;

        [Header("Portee")]
        [Tooltip("Reprendre la main sur le tirage jour/nuit de Level.Init.\n\nLevel.Init fait SON PROPRE tirage sur les maps classiques (isDarkLevel : 10% de nuit, seedé par la manche). Coche = ce composant impose son etat et neutralise le tirage. Decoche = Level.Init decide, et ce composant se contente de SUIVRE ce qu'il a decide (utile pour garder la nuit aleatoire historique tout en profitant des nuages/ciel/brume).")]
        public bool overrideLevelRandomNight = true;

        /// <summary>
        /// When false, ApplyRenderSettings never takes a snapshot, so RestoreIfNeeded has nothing
        /// to put back for ambient and fog.
        /// </summary>
        [Tooltip("Ecrire l'ambiante/fog globaux. A decocher pour une scene chargee en additif qui ne doit PAS imposer son ambiance a la scene active.")]
        public bool driveRenderSettings = true;

        [Tooltip("Ecrire _GlobalTint et son keyword, lus par les shaders toon partages.")]
        public bool driveGlobalTint = true;

        /// <summary>
        /// SetTintKeyword keeps these two keywords mutually exclusive: enabling one always disables
        /// the other.
        /// </summary>
        private const string GlobalTintKeyword = "GLOBAL_TINT_ON";
        private const string GlobalTintOffKeyword = "GLOBAL_TINT_OFF";
        /// <summary>
        /// Property id cached once per type, so per-frame writes in LateUpdate avoid a string
        /// lookup.
        /// </summary>
        private static readonly int GlobalTintId = Shader.PropertyToID("_GlobalTint");

        /// <summary>
        /// Level on the same GameObject, fetched in OnEnable. When null, ownership falls back to
        /// comparing against the active scene, and the play-mode handoff is skipped.
        /// </summary>
        private Level owner;
        /// <summary>
        /// Both overrides are fetched in OnEnable and fetched again lazily if still null. The
        /// height-fog one may be added by ApplyHeightFog.
        /// </summary>
        private SkyboxSceneOverride skyboxOverride;
        private SOLVEDEXHeightFogSceneOverride heightFogOverride;

        /// <summary>
        /// Set once the prior RenderSettings values are stored, so a later write never replaces the
        /// snapshot with this component's own values. Cleared by RestoreIfNeeded, so the next write
        /// takes a fresh snapshot.
        /// </summary>
        private bool acquired;
        private AmbientMode previousAmbientMode;
        private Color previousAmbientLight;
        private Color previousAmbientEquator;
        private Color previousAmbientGround;
        private float previousAmbientIntensity;
        private bool previousFog;
        private Color previousFogColor;
        /// <summary>
        /// What this component last wrote. RestoreIfNeeded compares the live values against these
        /// to tell whether some other code changed the globals in the meantime.
        /// </summary>
        private Color appliedAmbientLight;
        private bool appliedFog;

        /// <summary>
        /// Same snapshot and restore scheme as above, for _GlobalTint and its keyword.
        /// </summary>
        private bool tintAcquired;
        private bool previousTintKeyword;
        private Color previousTint;
        private Color appliedTint;

        /// <summary>
        /// Null after OnEnable and before a forced re-apply; otherwise the mode of the last Apply.
        /// AutoFillFromScene uses it to avoid recording night ambiance as day.
        /// </summary>
        private Mode? appliedMode;
        /// <summary>
        /// Makes CaptureRigBaseline a one-shot until OnEnable, in Day mode, or AutoFillFromScene
        /// clears it.
        /// </summary>
        private bool rigBaselineCaptured;
        /// <summary>
        /// Lets the play-mode handoff with Level run once per enable.
        /// </summary>
        private bool levelHandoffDone;

        /// <summary>
        /// The setter goes through SetMode, so assigning applies immediately.
        /// </summary>
        public Mode CurrentMode
        {
            get { return mode; }
            set { SetMode(value); }
        }

        public bool IsNight
        {
            get { return mode == Mode.Night; }
        }

        /// <summary>
        /// Decides whether this component may write the global render state. Edit mode, or a
        /// missing Level, falls back to "my scene is the active scene". In play mode with a Level,
        /// only the Level that LevelManager currently holds owns the globals, so a scene loaded
        /// additively with its own Level stays passive. A disabled component or an unloaded scene
        /// never owns.
        /// </summary>
        public bool IsOwnerActive
        {
            get
            {
                if (!gameObject.scene.IsValid() || !gameObject.scene.isLoaded)
                {
                    return false;
                }
                if (!isActiveAndEnabled)
                {
                    return false;
                }
                if (!Application.isPlaying)
                {
                    return SceneManager.GetActiveScene() == gameObject.scene;
                }
                if (owner == null)
                {
                    return SceneManager.GetActiveScene() == gameObject.scene;
                }
                if (!Singleton<LevelManager>.InstanceExists)
                {
                    return false;
                }
                LevelManager manager = Singleton<LevelManager>.Instance;
                return manager != null && manager.level == owner;
            }
        }

        /// <summary>
        /// Taken only in Day mode, because in Night mode ApplyRig has already turned the day rig
        /// off and its activeSelf would read false. The flag is set even when nothing is read. For
        /// example, a first enable in Night keeps the serialized dayRigAuthoredActive instead of
        /// sampling it.
        /// </summary>
        private void CaptureRigBaseline()
        {
            if (rigBaselineCaptured)
            {
                return;
            }
            rigBaselineCaptured = true;
            if (mode != Mode.Day || dayRig == null)
            {
                return;
            }
            dayRigAuthoredActive = dayRig.activeSelf;
        }

        /// <summary>
        /// Returns one line per missing piece for night support, or an empty string when nothing is
        /// missing. Cloud entries without a renderer are not reported.
        /// </summary>
        public string DescribeNightGaps()
        {
            var gaps = new StringBuilder();
            if (dayRig == null && nightRig == null)
            {
                gaps.AppendLine("- aucun conteneur de rig (LightingRig/Day, LightingRig/Night)");
            }
            else if (nightRig == null)
            {
                gaps.AppendLine("- pas de conteneur LightingRig/Night : la nuit n'aura aucune lumiere propre");
            }
            // Counts only luminaireRoot and the explicit list; extraLuminaireRoots is not looked
            // at here.
            if (luminaireRoot == null && (luminaires == null || luminaires.Length == 0))
            {
                gaps.AppendLine("- aucun conteneur de lampes (Props/lights)");
            }
            if (daySkybox == null || nightSkybox == null)
            {
                gaps.AppendLine("- skybox jour et/ou nuit manquante");
            }
            if (cloudLayers != null)
            {
                foreach (CloudLayer layer in cloudLayers)
                {
                    if (layer.renderer == null)
                    {
                        continue;
                    }
                    if (layer.dayMaterial == null || layer.nightMaterial == null)
                    {
                        gaps.AppendLine("- couche de nuages \"" + layer.renderer.name + "\" : materiau jour ou nuit manquant");
                    }
                }
            }
            return gaps.ToString();
        }

        [ContextMenu("Toggle Day / Night")]
        public void Toggle()
        {
            // Night goes to Day, and Day goes to Night.
            SetMode(mode != Mode.Day ? Mode.Day : Mode.Night);
        }

        public void SetDay()
        {
            SetMode(Mode.Day);
        }

        public void SetNight()
        {
            SetMode(Mode.Night);
        }

        /// <summary>
        /// Always runs Apply, even when the mode is unchanged. Each step only changes objects whose
        /// state differs, so repeating it changes no object state.
        /// </summary>
        public void SetMode(Mode value)
        {
            mode = value;
            Apply();
        }

        /// <summary>
        /// Visits every component in all loaded scenes, inactive ones included, and returns how
        /// many it set. Each one switches its own objects. Only the one whose IsOwnerActive is true
        /// also writes the global ambiance, since disabled or non-owning components fail that test.
        /// </summary>
        public static int SetModeForAllLoadedLevels(Mode value)
        {
            int count = 0;
            foreach (SOLVEDEXDayNightMode component in FindObjectsByType<SOLVEDEXDayNightMode>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (component == null)
                {
                    continue;
                }
                component.SetMode(value);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Clears appliedMode and the handoff flag so the play-mode handoff runs again on the next
        /// LateUpdate. The rig baseline is reset only in Day mode, since re-reading it while night
        /// had switched the day rig off would record it as authored inactive.
        /// </summary>
        private void OnEnable()
        {
            owner = GetComponent<Level>();
            skyboxOverride = GetComponent<SkyboxSceneOverride>();
            heightFogOverride = GetComponent<SOLVEDEXHeightFogSceneOverride>();
            appliedMode = null;
            levelHandoffDone = false;
            if (mode == Mode.Day)
            {
                rigBaselineCaptured = false;
            }
            Apply();
        }

        /// <summary>
        /// OnDisable and OnDestroy both restore. The second call does nothing because
        /// RestoreIfNeeded clears its flags.
        /// </summary>
        private void OnDisable()
        {
            RestoreIfNeeded();
        }

        private void OnDestroy()
        {
            RestoreIfNeeded();
        }

        /// <summary>
        /// Sanitizes inspector input. Null lamp, light and cloud arrays become empty; the other
        /// arrays are null-checked wherever they are read.
        /// </summary>
        private void OnValidate()
        {
            day.ambientIntensity = Sane(day.ambientIntensity, 1f);
            night.ambientIntensity = Sane(night.ambientIntensity, 1f);
            day.heightFogStrength = Mathf.Clamp01(Sane(day.heightFogStrength, 0f));
            night.heightFogStrength = Mathf.Clamp01(Sane(night.heightFogStrength, 1f));
            if (luminaires == null)
            {
                luminaires = Array.Empty<SOLVEDEXLuminaire>();
            }
            if (dayLights == null)
            {
                dayLights = Array.Empty<Light>();
            }
            if (nightLights == null)
            {
                nightLights = Array.Empty<Light>();
            }
            if (cloudLayers == null)
            {
                cloudLayers = Array.Empty<CloudLayer>();
            }
        }

        /// <summary>
        /// Because of ExecuteAlways this also runs in edit mode. While this component owns the
        /// scene, the global ambiance and tint are written every frame, so changes made by other
        /// code are overwritten. Once ownership is lost, the saved values are put back, and a fresh
        /// snapshot is taken if ownership returns.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsOwnerActive)
            {
                RestoreIfNeeded();
                return;
            }
            ResolveLevelHandoffOnce();
            ApplyRenderSettings();
        }

        /// <summary>
        /// The flag is set before the owner check, so a component without a Level never retries.
        /// </summary>
        private void ResolveLevelHandoffOnce()
        {
            if (levelHandoffDone || !Application.isPlaying)
            {
                return;
            }
            levelHandoffDone = true;
            if (owner == null)
            {
                return;
            }
            // Overriding writes false into Level.isDarkLevel, then re-applies this component's own
            // mode.
            if (overrideLevelRandomNight)
            {
                owner.isDarkLevel = false;
                appliedMode = null;
                Apply();
                return;
            }
            // Following instead adopts the Level's choice. For example, isDarkLevel true with mode
            // Day switches this component to Night before Apply.
            Mode levelMode = owner.isDarkLevel ? Mode.Night : Mode.Day;
            if (mode != levelMode)
            {
                mode = levelMode;
                appliedMode = null;
            }
            Apply();
        }

        /// <summary>
        /// Returns early for an object outside a valid scene. The per-object steps run whatever the
        /// ownership; the global ambiance is written only by the owner.
        /// </summary>
        [ContextMenu("Apply Now")]
        public void Apply()
        {
            if (!gameObject.scene.IsValid())
            {
                return;
            }
            bool isNight = mode == Mode.Night;
            ApplyRig(isNight);
            ApplyLuminaires(isNight);
            ApplyClouds(isNight);
            ApplySkybox(isNight);
            ApplyHeightFog(isNight);
            if (IsOwnerActive)
            {
                ApplyRenderSettings();
            }
            appliedMode = mode;
        }

        /// <summary>
        /// The day rig is active only by day, and only if it was authored active. For example, with
        /// dayRigAuthoredActive false the day rig stays off in Day mode too, while the night rig
        /// still follows the moment. Both branches give the day rig the same value.
        /// </summary>
        private void ApplyRig(bool isNight)
        {
            CaptureRigBaseline();
            if (nightRig != null)
            {
                SetActiveSafe(dayRig, !isNight && dayRigAuthoredActive);
                SetActiveSafe(nightRig, isNight);
            }
            else if (dayRig != null)
            {
                SetActiveSafe(dayRig, !isNight && dayRigAuthoredActive);
            }
            SetRoots(dayOnlyProps, !isNight);
            SetRoots(nightOnlyProps, isNight);
        }

        /// <summary>
        /// A null array is ignored, and SetActiveSafe skips null entries.
        /// </summary>
        private static void SetRoots(GameObject[] roots, bool active)
        {
            if (roots == null)
            {
                return;
            }
            foreach (GameObject root in roots)
            {
                SetActiveSafe(root, active);
            }
        }

        /// <summary>
        /// Order matters where lists overlap: container lamps and bare lights first, then
        /// dayLights, then nightLights. For example, a Light both under luminaireRoot and in
        /// dayLights is turned on by the container step at night, then off again by
        /// SetLights(dayLights, false).
        /// </summary>
        private void ApplyLuminaires(bool isNight)
        {
            foreach (SOLVEDEXLuminaire luminaire in CollectLuminaires())
            {
                if (luminaire == null)
                {
                    continue;
                }
                if (luminaire.gameObject.scene.IsValid() && luminaire.illuminated != isNight)
                {
                    luminaire.SetOn(isNight);
                }
            }
            foreach (Light bareLight in CollectBareLuminaireLights())
            {
                if (bareLight == null)
                {
                    continue;
                }
                if (bareLight.gameObject.scene.IsValid() && bareLight.enabled != isNight)
                {
                    bareLight.enabled = isNight;
                }
            }
            SetLights(dayLights, !isNight);
            SetLights(nightLights, isNight);
        }

        /// <summary>
        /// Rebuilt on every call: luminaireRoot, then each extra root, then the explicit list.
        /// Duplicates are dropped with List.Contains, a linear search per lamp.
        /// </summary>
        private List<SOLVEDEXLuminaire> CollectLuminaires()
        {
            var result = new List<SOLVEDEXLuminaire>();
            AddLuminairesFrom(luminaireRoot, result);
            if (extraLuminaireRoots != null)
            {
                foreach (GameObject root in extraLuminaireRoots)
                {
                    AddLuminairesFrom(root, result);
                }
            }
            if (luminaires != null)
            {
                foreach (SOLVEDEXLuminaire luminaire in luminaires)
                {
                    if (luminaire != null && !result.Contains(luminaire))
                    {
                        result.Add(luminaire);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Inactive children are included, so lamps inside a deactivated branch still get the right
        /// state for when the branch is shown.
        /// </summary>
        private static void AddLuminairesFrom(GameObject root, List<SOLVEDEXLuminaire> into)
        {
            if (root == null)
            {
                return;
            }
            foreach (SOLVEDEXLuminaire luminaire in root.GetComponentsInChildren<SOLVEDEXLuminaire>(true))
            {
                if (luminaire != null && !into.Contains(luminaire))
                {
                    into.Add(luminaire);
                }
            }
        }

        /// <summary>
        /// Only the containers are searched; lamps listed one by one contribute no bare lights.
        /// </summary>
        private List<Light> CollectBareLuminaireLights()
        {
            var result = new List<Light>();
            AddBareLightsFrom(luminaireRoot, result);
            if (extraLuminaireRoots != null)
            {
                foreach (GameObject root in extraLuminaireRoots)
                {
                    AddBareLightsFrom(root, result);
                }
            }
            return result;
        }

        /// <summary>
        /// GetComponentInParent also looks at the Light's own GameObject, so a Light sitting on the
        /// same object as a SOLVEDEXLuminaire is excluded too.
        /// </summary>
        private static void AddBareLightsFrom(GameObject root, List<Light> into)
        {
            if (root == null)
            {
                return;
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                // A Light under any SOLVEDEXLuminaire is left to that luminaire. Only lights with
                // no luminaire parent are switched directly.
                if (light == null || light.GetComponentInParent<SOLVEDEXLuminaire>() != null || into.Contains(light))
                {
                    continue;
                }
                into.Add(light);
            }
        }

        /// <summary>
        /// Null entries and lights outside a valid scene are skipped, and enabled is written only
        /// when it differs.
        /// </summary>
        private static void SetLights(Light[] lights, bool on)
        {
            if (lights == null)
            {
                return;
            }
            foreach (Light light in lights)
            {
                if (light == null)
                {
                    continue;
                }
                if (light.gameObject.scene.IsValid() && light.enabled != on)
                {
                    light.enabled = on;
                }
            }
        }

        /// <summary>
        /// Hidden layers keep whatever material they had. A visible layer with no material for the
        /// current moment also keeps its current one.
        /// </summary>
        private void ApplyClouds(bool isNight)
        {
            if (cloudLayers == null)
            {
                return;
            }
            foreach (CloudLayer layer in cloudLayers)
            {
                if (layer.renderer == null || !layer.renderer.gameObject.scene.IsValid())
                {
                    continue;
                }
                bool visible = isNight ? layer.visibleByNight : layer.visibleByDay;
                SetActiveSafe(layer.renderer.gameObject, visible);
                if (!visible)
                {
                    continue;
                }
                Material material = isNight ? layer.nightMaterial : layer.dayMaterial;
                if (material != null && layer.renderer.sharedMaterial != material)
                {
                    // sharedMaterial assigns the asset itself, so the renderer does not get its
                    // own material instance.
                    layer.renderer.sharedMaterial = material;
                }
            }
        }

        /// <summary>
        /// The SkyboxSceneOverride on the same object takes precedence. Without it, the sky goes
        /// straight into RenderSettings, and only while this component owns the scene. A null
        /// skybox for the moment leaves the previous sky: with nightSkybox unset, the day sky stays
        /// at night. RenderSettings.skybox is not part of the snapshot that RestoreIfNeeded puts
        /// back.
        /// </summary>
        private void ApplySkybox(bool isNight)
        {
            Material skybox = isNight ? nightSkybox : daySkybox;
            if (skybox == null)
            {
                return;
            }
            if (skyboxOverride == null)
            {
                skyboxOverride = GetComponent<SkyboxSceneOverride>();
            }
            if (skyboxOverride != null)
            {
                skyboxOverride.SkyboxMaterial = skybox;
                return;
            }
            if (IsOwnerActive && RenderSettings.skybox != skybox)
            {
                RenderSettings.skybox = skybox;
            }
        }

        /// <summary>
        /// The override component is added only when the current mood wants height fog. Once
        /// present, it is kept, and merely enabled or disabled afterwards. Color and strength are
        /// written even while it is disabled, so it already holds the right values when enabled.
        /// </summary>
        private void ApplyHeightFog(bool isNight)
        {
            MoodSettings mood = isNight ? night : day;
            if (heightFogOverride == null)
            {
                heightFogOverride = GetComponent<SOLVEDEXHeightFogSceneOverride>();
            }
            if (heightFogOverride == null)
            {
                if (!mood.heightFog)
                {
                    return;
                }
                heightFogOverride = gameObject.AddComponent<SOLVEDEXHeightFogSceneOverride>();
            }
            heightFogOverride.fogColor = mood.heightFogColor;
            heightFogOverride.strengthScale = mood.heightFogStrength;
            if (heightFogOverride.enabled != mood.heightFog)
            {
                heightFogOverride.enabled = mood.heightFog;
            }
        }

        /// <summary>
        /// The snapshot is taken before the first write after each restore. For example, two calls
        /// in a row save the foreign values once, and the second call only rewrites the mood.
        /// </summary>
        private void ApplyRenderSettings()
        {
            MoodSettings mood = mode == Mode.Night ? night : day;
            if (driveRenderSettings)
            {
                if (!acquired)
                {
                    previousAmbientMode = RenderSettings.ambientMode;
                    previousAmbientLight = RenderSettings.ambientLight;
                    previousAmbientEquator = RenderSettings.ambientEquatorColor;
                    previousAmbientGround = RenderSettings.ambientGroundColor;
                    previousAmbientIntensity = RenderSettings.ambientIntensity;
                    previousFog = RenderSettings.fog;
                    previousFogColor = RenderSettings.fogColor;
                    acquired = true;
                }
                RenderSettings.ambientMode = mood.ambientMode;
                RenderSettings.ambientLight = mood.ambientColor;
                RenderSettings.ambientEquatorColor = mood.ambientEquatorColor;
                RenderSettings.ambientGroundColor = mood.ambientGroundColor;
                RenderSettings.ambientIntensity = mood.ambientIntensity;
                RenderSettings.fog = mood.fog;
                RenderSettings.fogColor = mood.fogColor;
                appliedAmbientLight = mood.ambientColor;
                appliedFog = mood.fog;
            }
            if (driveGlobalTint)
            {
                if (!tintAcquired)
                {
                    previousTintKeyword = Shader.IsKeywordEnabled(GlobalTintKeyword);
                    previousTint = Shader.GetGlobalColor(GlobalTintId);
                    tintAcquired = true;
                }
                Shader.SetGlobalColor(GlobalTintId, mood.globalTint);
                SetTintKeyword(mood.globalTintEnabled);
                appliedTint = mood.globalTint;
            }
        }

        /// <summary>
        /// The other keyword is disabled first, so the two are never on together.
        /// </summary>
        private static void SetTintKeyword(bool enabled)
        {
            if (enabled)
            {
                Shader.DisableKeyword(GlobalTintOffKeyword);
                Shader.EnableKeyword(GlobalTintKeyword);
            }
            else
            {
                Shader.DisableKeyword(GlobalTintKeyword);
                Shader.EnableKeyword(GlobalTintOffKeyword);
            }
        }

        /// <summary>
        /// Restores only if the live ambient light and fog flag still match what this component
        /// last wrote. If some other code changed them since, their values are left in place.
        /// Either way the flags are cleared, so a stale snapshot is never restored later. The tint
        /// check compares the color only, not the keyword.
        /// </summary>
        private void RestoreIfNeeded()
        {
            if (acquired)
            {
                if (ColorsClose(RenderSettings.ambientLight, appliedAmbientLight) && RenderSettings.fog == appliedFog)
                {
                    RenderSettings.ambientMode = previousAmbientMode;
                    RenderSettings.ambientLight = previousAmbientLight;
                    RenderSettings.ambientEquatorColor = previousAmbientEquator;
                    RenderSettings.ambientGroundColor = previousAmbientGround;
                    RenderSettings.ambientIntensity = previousAmbientIntensity;
                    RenderSettings.fog = previousFog;
                    RenderSettings.fogColor = previousFogColor;
                }
                acquired = false;
            }
            if (tintAcquired)
            {
                if (ColorsClose(Shader.GetGlobalColor(GlobalTintId), appliedTint))
                {
                    Shader.SetGlobalColor(GlobalTintId, previousTint);
                    SetTintKeyword(previousTintKeyword);
                }
                tintAcquired = false;
            }
        }

        /// <summary>
        /// Null targets and objects outside a valid scene are ignored, so only scene instances are
        /// toggled.
        /// </summary>
        private static void SetActiveSafe(GameObject target, bool active)
        {
            if (target == null || !target.scene.IsValid())
            {
                return;
            }
            if (target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// NaN or infinity gives the fallback, and any other value is raised to at least 0. For
        /// example, Sane(-3, 1) returns 0 and Sane(NaN, 1) returns 1.
        /// </summary>
        private static float Sane(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return fallback;
            }
            return Mathf.Max(0f, value);
        }

        /// <summary>
        /// Scans every renderer in the scene, inactive ones included, and looks at each shared
        /// material once thanks to the HashSet. A material counts only if it has _HeightFogColor
        /// and, when it has _HeightFogStrength, a strength above 0. The first match is kept, but
        /// any material whose name starts with BG_ replaces it. For example, with A, BG_Sky and
        /// BG_Far in that order, the result is BG_Far's color.
        /// </summary>
        private bool TryGetAuthoredHeightFogColor(out Color result)
        {
            result = default(Color);
            Scene scene = gameObject.scene;
            if (!scene.IsValid())
            {
                return false;
            }
            int colorId = Shader.PropertyToID("_HeightFogColor");
            bool found = false;
            var seen = new HashSet<Material>();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material == null || !seen.Add(material) || !material.HasProperty(colorId))
                        {
                            continue;
                        }
                        if (material.HasProperty("_HeightFogStrength") && material.GetFloat("_HeightFogStrength") <= 0f)
                        {
                            continue;
                        }
                        Color color = material.GetColor(colorId);
                        if (!found || material.name.StartsWith("BG_", StringComparison.OrdinalIgnoreCase))
                        {
                            result = color;
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Scales the color to 22% and then moves 45% of the way toward a fixed blue, keeping
        /// alpha. For example, white (1,1,1) gives 0.22 per channel, then r = 0.22 + (0.1 - 0.22) x
        /// 0.45 = 0.166, g = 0.1795 and b = 0.229.
        /// </summary>
        private static Color ToNight(Color day)
        {
            var nightBlue = new Color(0.1f, 0.13f, 0.24f, 1f);
            var darkened = new Color(day.r * 0.22f, day.g * 0.22f, day.b * 0.22f, day.a);
            return new Color(
                Mathf.Lerp(darkened.r, nightBlue.r, 0.45f),
                Mathf.Lerp(darkened.g, nightBlue.g, 0.45f),
                Mathf.Lerp(darkened.b, nightBlue.b, 0.45f),
                day.a);
        }

        /// <summary>
        /// Per-channel tolerance below 0.002, with alpha ignored. For example, 0.500 and 0.501
        /// count as close, 0.500 and 0.503 do not.
        /// </summary>
        private static bool ColorsClose(Color left, Color right)
        {
            return Mathf.Abs(left.r - right.r) < 0.002f
                && Mathf.Abs(left.g - right.g) < 0.002f
                && Mathf.Abs(left.b - right.b) < 0.002f;
        }

        /// <summary>
        /// Fills empty references from the scene and returns a text report of what was found. Day
        /// ambiance is re-read on every call while in Day. Rigs, lamp root, clouds and skyboxes are
        /// searched only when unset. The explicit lamp list is always emptied.
        /// </summary>
        public string AutoFillFromScene()
        {
            var report = new StringBuilder();
            Scene scene = gameObject.scene;

            // Reads RenderSettings as the day ambiance only when both the requested and the last
            // applied mode are Day, so values written by the night mood are not recorded as day.
            if (mode == Mode.Day && appliedMode != Mode.Night)
            {
                day.ambientMode = RenderSettings.ambientMode;
                day.ambientColor = RenderSettings.ambientLight;
                day.ambientEquatorColor = RenderSettings.ambientEquatorColor;
                day.ambientGroundColor = RenderSettings.ambientGroundColor;
                day.ambientIntensity = RenderSettings.ambientIntensity;
                day.fog = RenderSettings.fog;
                day.fogColor = RenderSettings.fogColor;
                report.AppendLine("ambiante de jour capturee : " + day.ambientColor + " fog=" + day.fog);
                if (!nightAmbientAuthored)
                {
                    night.ambientMode = day.ambientMode;
                    night.ambientColor = ToNight(day.ambientColor);
                    night.ambientEquatorColor = ToNight(day.ambientEquatorColor);
                    night.ambientGroundColor = ToNight(day.ambientGroundColor);
                    night.ambientIntensity = day.ambientIntensity;
                    night.fog = day.fog;
                    night.fogColor = ToNight(day.fogColor);
                    report.AppendLine("ambiante de nuit derivee    : " + night.ambientColor);
                }
                Color heightFogColor;
                // Only the night height-fog color is derived; heightFogStrength keeps its current
                // value.
                if (!nightAmbientAuthored && TryGetAuthoredHeightFogColor(out heightFogColor))
                {
                    night.heightFogColor = ToNight(heightFogColor);
                    report.AppendLine("brume de hauteur (jour)     : " + heightFogColor + "\nbrume de hauteur (nuit)     : " + night.heightFogColor);
                }
            }

            // LightingRig is the first descendant with that name, in depth-first order. The day
            // rig is, in order of preference: a direct Day or Jour child; any descendant named
            // LightingRigDay; or, when LightingRig has no Night or Nuit child, the Level's
            // lightingRigDay or else LightingRig itself. For example, Level/LightingRig holding
            // only lights becomes the day rig.
            Transform lightingRig = FindChildDeep(transform, "LightingRig");
            if (dayRig == null)
            {
                GameObject found = lightingRig != null ? FindDirectChild(lightingRig, "Day", "Jour") : null;
                if (found == null)
                {
                    found = FindChildByName(transform, "LightingRigDay");
                }
                if (found == null && lightingRig != null && FindDirectChild(lightingRig, "Night", "Nuit") == null)
                {
                    Level level = owner != null ? owner : GetComponent<Level>();
                    found = level != null && level.lightingRigDay != null ? level.lightingRigDay : lightingRig.gameObject;
                }
                dayRig = found;
            }
            if (nightRig == null)
            {
                GameObject found = lightingRig != null ? FindDirectChild(lightingRig, "Night", "Nuit") : null;
                if (found == null)
                {
                    found = FindChildByName(transform, "LightingRigNight");
                }
                nightRig = found;
            }
            // Forces a fresh baseline so that dayRigAuthoredActive reflects the rig just found.
            // The value is only read when the mode is Day.
            rigBaselineCaptured = false;
            CaptureRigBaseline();
            report.AppendLine("dayRig        : " + (dayRig != null ? PathOf(dayRig.transform) : "<aucun>") + " (autore " + (dayRigAuthoredActive ? "actif" : "inactif") + ")");
            report.AppendLine("nightRig      : " + (nightRig != null ? PathOf(nightRig.transform) : "<aucun>"));

            // Prefers a direct child named lights or lampes under the first Props descendant,
            // matched case-insensitively. Otherwise it takes the parent of the first
            // SOLVEDEXLuminaire found across the scene roots; a lamp sitting at scene root gives
            // no container.
            if (luminaireRoot == null)
            {
                Transform props = FindChildDeep(transform, "Props");
                GameObject root = props != null ? FindDirectChild(props, "lights", "Lights", "lampes") : null;
                if (root == null)
                {
                    var found = new List<SOLVEDEXLuminaire>();
                    foreach (GameObject sceneRoot in scene.GetRootGameObjects())
                    {
                        found.AddRange(sceneRoot.GetComponentsInChildren<SOLVEDEXLuminaire>(true));
                    }
                    if (found.Count > 0 && found[0].transform.parent != null)
                    {
                        root = found[0].transform.parent.gameObject;
                    }
                }
                luminaireRoot = root;
            }
            int luminaireCount = CollectLuminaires().Count;
            int bareLightCount = CollectBareLuminaireLights().Count;
            report.AppendLine("luminaireRoot : " + (luminaireRoot != null ? PathOf(luminaireRoot.transform) : "<aucun>") + "  -> " + luminaireCount + " lampe(s)" + (bareLightCount > 0 ? " + " + bareLightCount + " Light nue(s)" : ""));
            // The explicit list is emptied after counting, so from now on only lamps under the
            // containers are switched.
            luminaires = Array.Empty<SOLVEDEXLuminaire>();

            report.AppendLine("lumieres jour : " + DescribeRigLights(dayRig));
            report.AppendLine("lumieres nuit : " + DescribeRigLights(nightRig));

            // Searches the whole scene, not just this hierarchy, for renderers whose first shared
            // material uses a shader whose name contains CloudPlane. visibleByDay copies the
            // object's current activeSelf when captured by day and is true otherwise;
            // visibleByNight is always true. The material found fills the slot matching its name,
            // and the other slot comes from the counterpart lookup.
            if (cloudLayers == null || cloudLayers.Length == 0)
            {
                var layers = new List<CloudLayer>();
                foreach (GameObject sceneRoot in scene.GetRootGameObjects())
                {
                    foreach (Renderer renderer in sceneRoot.GetComponentsInChildren<Renderer>(true))
                    {
                        Material material = renderer.sharedMaterial;
                        if (material == null)
                        {
                            continue;
                        }
                        Shader shader = material.shader;
                        if (shader == null || shader.name.IndexOf("CloudPlane", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        bool capturingDay = mode == Mode.Day && appliedMode != Mode.Night;
                        var layer = new CloudLayer
                        {
                            renderer = renderer,
                            visibleByDay = !capturingDay || renderer.gameObject.activeSelf,
                            visibleByNight = true,
                        };
                        if (IsNightName(material.name))
                        {
                            layer.nightMaterial = material;
                            layer.dayMaterial = FindDayCounterpart(material);
                        }
                        else
                        {
                            layer.dayMaterial = material;
                            layer.nightMaterial = FindNightCounterpart(material);
                        }
                        layers.Add(layer);
                    }
                }
                cloudLayers = layers.ToArray();
            }
            report.AppendLine("cloudLayers : " + cloudLayers.Length);
            foreach (CloudLayer layer in cloudLayers)
            {
                report.AppendLine("  - " + (layer.renderer != null ? layer.renderer.name : "?")
                    + " : jour=" + (layer.dayMaterial != null ? layer.dayMaterial.name : "<manquant>")
                    + " nuit=" + (layer.nightMaterial != null ? layer.nightMaterial.name : "<manquant>"));
            }

            if (skyboxOverride == null)
            {
                skyboxOverride = GetComponent<SkyboxSceneOverride>();
            }
            // The current sky is taken as the day sky only if its name does not look like a night
            // one.
            if (daySkybox == null)
            {
                Material current = skyboxOverride != null ? skyboxOverride.SkyboxMaterial : RenderSettings.skybox;
                if (current != null && !IsNightName(current.name))
                {
                    daySkybox = current;
                }
            }
            if (nightSkybox == null && daySkybox != null)
            {
                nightSkybox = FindNightCounterpart(daySkybox);
            }
            report.AppendLine("daySkybox   : " + (daySkybox != null ? daySkybox.name : "<aucun>"));
            report.AppendLine("nightSkybox : " + (nightSkybox != null ? nightSkybox.name : "<aucun>"));
            return report.ToString();
        }

        private static bool IsUnder(Transform candidate, GameObject root)
        {
            if (root == null)
            {
                return false;
            }
            return candidate != null && candidate.IsChildOf(root.transform);
        }

        /// <summary>
        /// Builds the full hierarchy path, for example Level/LightingRig/Day.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform parent = t.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Looks at immediate children only, in child order, and tries every name for each child,
        /// ignoring case.
        /// </summary>
        private static GameObject FindDirectChild(Transform parent, params string[] names)
        {
            if (parent == null)
            {
                return null;
            }
            foreach (Transform child in parent)
            {
                foreach (string name in names)
                {
                    if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return child.gameObject;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches all descendants, inactive ones included, depth-first, excluding root itself.
        /// </summary>
        private static Transform FindChildDeep(Transform root, string name)
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child != root && string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Lists every Light under root as name, type and intensity, for example Sun (Directional
        /// 1.25). Intensity shows at most two decimals, so 1 prints as 1.
        /// </summary>
        private static string DescribeRigLights(GameObject root)
        {
            if (root == null)
            {
                return "<aucun conteneur>";
            }
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            if (lights.Length == 0)
            {
                return "<vide>";
            }
            var descriptions = new List<string>();
            foreach (Light light in lights)
            {
                descriptions.Add(light.name + " (" + light.type + " " + light.intensity.ToString("0.##") + ")");
            }
            return string.Join(", ", descriptions);
        }

        /// <summary>
        /// Unlike FindChildDeep, this also matches root itself, because GetComponentsInChildren
        /// includes the root's own Transform.
        /// </summary>
        private static GameObject FindChildByName(Transform root, params string[] names)
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                foreach (string name in names)
                {
                    if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return child.gameObject;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive. SkyNight, Sky_Night and Cloud_Night_Wisps count as night names;
        /// Nightfall does not.
        /// </summary>
        private static bool IsNightName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            return name.EndsWith("Night", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("_Night_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks for a same-family material named after this one: first Sky gives SkyNight. Then,
        /// for a name containing an underscore past its first character, _Night is inserted before
        /// the first underscore, so Cloud_Wisps gives Cloud_Night_Wisps.
        /// </summary>
        private static Material FindNightCounterpart(Material day)
        {
            if (day == null)
            {
                return null;
            }
            string name = day.name;
            Material found = FindSibling(day, name + "Night");
            if (found != null)
            {
                return found;
            }
            int separator = name.IndexOf('_');
            if (separator > 0)
            {
                string nightName = name.Substring(0, separator) + "_Night" + name.Substring(separator);
                found = FindSibling(day, nightName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Reverse of FindNightCounterpart: a trailing Night is stripped, so SkyNight gives Sky.
        /// Otherwise the first _Night_ loses its _Night part, so Cloud_Night_Wisps gives
        /// Cloud_Wisps.
        /// </summary>
        private static Material FindDayCounterpart(Material night)
        {
            if (night == null)
            {
                return null;
            }
            string name = night.name;
            if (name.EndsWith("Night", StringComparison.OrdinalIgnoreCase))
            {
                Material found = FindSibling(night, name.Substring(0, name.Length - "Night".Length));
                if (found != null)
                {
                    return found;
                }
            }
            int marker = name.IndexOf("_Night_", StringComparison.OrdinalIgnoreCase);
            if (marker >= 0)
            {
                string dayName = name.Substring(0, marker) + name.Substring(marker + "_Night".Length);
                Material found = FindSibling(night, dayName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static Material FindSibling(Material reference, string name)
        {
            return null;
        }
    }
}
