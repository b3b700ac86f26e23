/*
 * Renders a character into a square UI sprite. The character's hierarchy is moved to a fixed
 * studio position and posed with an idle animator controller. It is framed from its rendered
 * bounds and captured by a private camera and directional light that both cull to one layer. Every
 * public entry point picks a creation, lobby or scores framing and funnels into RenderAsync. The
 * synchronous Render blocks on it with no agent, while an IDeferAgent spreads the work over break
 * points and hides the renderers between slices. Parent, transform, active state, layers, animator
 * settings, scene lights and forceRenderingOff flags are captured first and restored in a finally
 * block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GLTFast;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Refonte.Hermes
{
    /// <summary>
    /// Rend le vrai personnage Hermes en image UI dans un studio hors de l'espace de jeu.
    ///
    /// Le personnage est déplacé dans le studio, éclairé par une lumière et une
    /// caméra privées, capturé dans un RenderTexture, puis transformé en Sprite.
    /// Sa hiérarchie, ses calques et son Animator sont restaurés ensuite.
    /// </summary>
    public static class HermesRuntimePortraitRenderer
    {
        /// <summary>
        /// Vertical field of view in degrees, so the perspective is almost orthographic. The camera
        /// distance is halfSize / tan(0.5°), about 114.6 × halfSize; a frame with halfSize 1 puts
        /// the camera roughly 114.6 units in front of the bounds.
        /// </summary>
        const float UiFieldOfView = 1f;
        /// <summary>
        /// Every transform under the character, and the contact shadow, is switched to this layer
        /// during capture; both the camera and the private light use 1 &lt;&lt; PortraitLayer as
        /// their culling mask.
        /// </summary>
        const int PortraitLayer = 29;
        /// <summary>
        /// World position the root is moved to before posing; bounds, camera and shadow are all
        /// computed there.
        /// </summary>
        static readonly Vector3 StudioPosition = new Vector3(900f, 0f, 900f);
        /// <summary>
        /// Root rotation for lobby and scores renders; creation renders use CreationRotation
        /// instead.
        /// </summary>
        static readonly Quaternion LobbyRotation = UI2PoseVitrine.PourRig(true);
        static readonly Quaternion FrontViewRotation = Quaternion.identity;
        /// <summary>
        /// Face-anchored half-size is max(K × faceFitRadius, Floor × bounds height), capped at the
        /// body framing. Example for lobby: radius 0.05 and height 2 give max(0.79, 0.5) = 0.79.
        /// </summary>
        public const float FaceFrameKLobby = 15.8f;
        public const float FaceFrameKScores = 8f;
        public const float FaceFrameFloorLobby = 0.25f;
        public const float FaceFrameFloorScores = 0.125f;
        /// <summary>
        /// Seconds the animator is advanced after Rebind, so the idle controller has produced a
        /// pose before bounds are measured.
        /// </summary>
        public const float PoseDAttenteSecondes = 0.05f;
        public static readonly Vector3 LumiereEuler = new Vector3(40f, 200f, 0f);
        public const float LumiereIntensite = 1.1f;
        /// <summary>
        /// Depth-buffer bits of the capture RenderTexture.
        /// </summary>
        public const int ProfondeurDuRendu = 24;
        /// <summary>
        /// Near clip, minimum far clip and the margin added past fitDistance plus the bounds depth
        /// when computing the far clip.
        /// </summary>
        public const float CameraProche = 4f;
        public const float CameraLoinMinimum = 400f;
        public const float CameraLoinMarge = 8f;
        /// <summary>
        /// Target number of sampled vertices per skinned mesh: stride = max(1, vertexCount / 400),
        /// so a 10,000-vertex mesh reads every 25th vertex.
        /// </summary>
        public const int EchantillonsDuCadrage = 400;
        /// <summary>
        /// Scores framing raises the center by 0.45 × extents.y and uses 0.66 × the larger extent
        /// as half-size.
        /// </summary>
        public const float ScoresRemonteeDuCentre = 0.45f;
        public const float ScoresDemiCadre = 0.66f;
        /// <summary>
        /// Lobby framing pads the bounds by 16 % of their height below and 14 % above. Example:
        /// height 2 with min.y 0 gives lowY −0.32, highY 2.28, center.y 0.98 and half-size max(1.1
        /// × extents.x, 1.3).
        /// </summary>
        public const float LobbyReserveBasse = 0.16f;
        public const float LobbyReserveHaute = 0.14f;
        public const float LobbyLargeur = 1.1f;
        /// <summary>
        /// Constraints applied after anchoring the lobby frame on the face: bottom margin as a
        /// fraction of height, divisor and face offset for the enlarged frame, and minimum
        /// half-width relative to extents.x.
        /// </summary>
        public const float ContentionMargeBasse = 0.02f;
        public const float ContentionVisageDiviseur = 1.6f;
        public const float ContentionVisageHaut = 0.6f;
        public const float ContentionLaterale = 1.04f;
        /// <summary>
        /// Contact-shadow width factors, height factor, peak alpha (0–255), vertical offset
        /// fraction and depth push behind the body.
        /// </summary>
        public const float OmbreLargeur = 0.68f;
        public const float OmbreLargeurMinimale = 0.22f;
        public const float OmbreHauteur = 0.12f;
        public const float OmbreAlpha = 46f;
        public const float OmbreDecalage = 0.12f;
        public const float OmbreRecul = 0.05f;
        /// <summary>
        /// Réserve montrée de part et d'autre de la silhouette, en fraction de la
        /// demi-taille du cadre.
        /// </summary>
        public const float CreationJourAutourDeLaSilhouette = 0.06f;

        /// <summary>
        /// Les paramètres qui font l'image d'une création (vue, lumière, ombre, cadrage), en
        /// texte invariant : la recette des portraits rangés en dépend.
        /// </summary>
        public static string ParametresDeLaRecetteDesCreations()
        {
            // Round-trip "R" formatting with the invariant culture keeps the string identical
            // whatever the machine locale, so the same constants always yield the same recipe
            // text.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            Quaternion r = CreationRotation;
            // Any change to one of the listed constants, the creation rotation or the shadow color
            // changes this ';'-joined string.
            return string.Join(";", new[]
            {
                "fov=" + UiFieldOfView.ToString("R", c),
                "rotation=" + r.x.ToString("R", c) + "," + r.y.ToString("R", c) + "," + r.z.ToString("R", c) + "," + r.w.ToString("R", c),
                "lumiere=" + LumiereEuler.x.ToString("R", c) + "," + LumiereEuler.y.ToString("R", c) + "," + LumiereEuler.z.ToString("R", c) + "@" + LumiereIntensite.ToString("R", c),
                "profondeur=" + ProfondeurDuRendu.ToString(c),
                "camera=" + CameraProche.ToString("R", c) + "," + CameraLoinMinimum.ToString("R", c) + "," + CameraLoinMarge.ToString("R", c),
                "ombre=" + OmbreLargeur.ToString("R", c) + "," + OmbreLargeurMinimale.ToString("R", c) + "," + OmbreHauteur.ToString("R", c) + "," + OmbreAlpha.ToString("R", c) + "," + OmbreDecalage.ToString("R", c) + "," + OmbreRecul.ToString("R", c)
                    + "," + OmbreCouleur.r.ToString(c) + "/" + OmbreCouleur.g.ToString(c) + "/" + OmbreCouleur.b.ToString(c),
                "jour=" + CreationJourAutourDeLaSilhouette.ToString("R", c),
                "pose=" + PoseDAttenteSecondes.ToString("R", c),
            });
        }

        /// <summary>
        /// Framing for the creation recipe, and for whole-silhouette renders, with no face
        /// anchoring. The full-body branch uses the same padding as the lobby branch of
        /// ComputePortraitFraming.
        /// </summary>
        public static void ComputeCreationFraming(
            Bounds bounds,
            bool headCrop,
            out Vector3 center,
            out float halfSize)
        {
            center = bounds.center;
            if (headCrop)
            {
                // Head crop keeps the bounds center and pads the larger extent by 6 %. Example:
                // extents (0.4, 0.9) give halfSize 0.954.
                halfSize = Mathf.Max(bounds.extents.x, bounds.extents.y)
                    * (1f + CreationJourAutourDeLaSilhouette);
                return;
            }

            // Full body: the center moves to the middle of the padded vertical span; the half-size
            // covers that span or 1.1 × the half-width, whichever is larger.
            float reserveBasse = bounds.size.y * LobbyReserveBasse;
            float reserveHaute = bounds.size.y * LobbyReserveHaute;
            float lowY = bounds.min.y - reserveBasse;
            float highY = bounds.max.y + reserveHaute;
            center.y = (lowY + highY) * 0.5f;
            halfSize = Mathf.Max(bounds.extents.x * LobbyLargeur, (highY - lowY) * 0.5f);
        }

        /// <summary>
        /// Synchronous creation render using CreationRotation and all extremity followers. enPied
        /// selects the full body; otherwise the head crop is used.
        /// </summary>
        public static Portrait RenderCreation(
            GameObject characterRoot,
            int size,
            bool enPied,
            RuntimeAnimatorController idleController,
            bool encoderLePng)
        {
            return Render(
                characterRoot,
                size,
                headCrop: !enPied,
                idleController,
                encoderLePng,
                recetteDesCreations: true);
        }

        /// <summary>
        /// Même rendu que RenderCreation, réparti en tranches de travail nommées.
        /// Le clone doit être un objet temporaire possédé par l'appelant.
        /// </summary>
        public static Task<Portrait> RenderCreationAsync(
            GameObject clone,
            int size,
            bool enPied,
            RuntimeAnimatorController attente,
            IDeferAgent agent)
        {
            // DontSave combines several hide flags, and the clone is accepted only when every one
            // of them is set; otherwise an ArgumentException is thrown before anything is touched.
            const HideFlags possede = HideFlags.DontSave;
            if ((clone.hideFlags & possede) != possede)
                throw new ArgumentException(
                    "Le portrait asynchrone exige un clone temporaire possédé.");
            // The asynchronous creation path never encodes a PNG and never runs the face
            // adjustment.
            return RenderAsync(
                clone,
                size,
                headCrop: !enPied,
                attente,
                encoderLePng: false,
                recetteDesCreations: true,
                silhouetteEntiere: false,
                cadrageDuVisage: false,
                releverCadre: null,
                agent: agent);
        }

        /// <summary>
        /// Lobby full-body render at 512 px with PNG encoding. A null controller makes RenderAsync
        /// load the idle controller from the Resources profile.
        /// </summary>
        public static Portrait RenderLobbyIdle(
            GameObject characterRoot,
            int size = 512,
            RuntimeAnimatorController idleController = null)
        {
            return Render(
                characterRoot,
                size,
                headCrop: false,
                idleController,
                encoderLePng: true,
                recetteDesCreations: false);
        }

        /// <summary>
        /// Scores head-crop render at 256 px with PNG encoding. It uses the lobby rotation and
        /// drives no followers.
        /// </summary>
        public static Portrait RenderScoresIdle(
            GameObject characterRoot,
            int size = 256,
            RuntimeAnimatorController idleController = null)
        {
            return Render(
                characterRoot,
                size,
                headCrop: true,
                idleController,
                encoderLePng: true,
                recetteDesCreations: false);
        }

        /// <summary>
        /// Same lobby render as above, with the size and PNG encoding chosen by the caller.
        /// </summary>
        public static Portrait RenderLobbyIdle(
            GameObject characterRoot,
            int size,
            RuntimeAnimatorController idleController,
            bool encoderLePng)
        {
            return Render(
                characterRoot,
                size,
                headCrop: false,
                idleController,
                encoderLePng,
                recetteDesCreations: false);
        }

        /// <summary>
        /// Same scores render as above, with the size and PNG encoding chosen by the caller.
        /// </summary>
        public static Portrait RenderScoresIdle(
            GameObject characterRoot,
            int size,
            RuntimeAnimatorController idleController,
            bool encoderLePng)
        {
            return Render(
                characterRoot,
                size,
                headCrop: true,
                idleController,
                encoderLePng,
                recetteDesCreations: false);
        }

        /// <summary>
        /// Synchronous wrapper: with agent null every BreakPoint in RenderAsync is skipped and the
        /// GPU readback branch is not taken. GetAwaiter().GetResult() rethrows the original
        /// exception, not an AggregateException.
        /// </summary>
        static Portrait Render(
            GameObject characterRoot,
            int size,
            bool headCrop,
            RuntimeAnimatorController idleController,
            bool encoderLePng,
            bool recetteDesCreations,
            bool silhouetteEntiere = false,
            bool cadrageDuVisage = false,
            System.Action<HermesPortraitCadrageVisage.Releve> releverCadre = null)
        {
            return RenderAsync(
                characterRoot,
                size,
                headCrop,
                idleController,
                encoderLePng,
                recetteDesCreations,
                silhouetteEntiere,
                cadrageDuVisage,
                releverCadre,
                agent: null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Steps run in this order: validate, snapshot state, move and pose, measure bounds, frame,
        /// switch layers, build light, shadow and camera, render, read pixels, build the sprite.
        /// The finally block undoes every change in reverse.
        /// </summary>
        static async Task<Portrait> RenderAsync(
            GameObject characterRoot,
            int size,
            bool headCrop,
            RuntimeAnimatorController idleController,
            bool encoderLePng,
            bool recetteDesCreations,
            bool silhouetteEntiere,
            bool cadrageDuVisage,
            System.Action<HermesPortraitCadrageVisage.Releve> releverCadre,
            IDeferAgent agent)
        {
            if (characterRoot == null) throw new ArgumentNullException(nameof(characterRoot));
            // Valid sizes are 16 to 4096 inclusive; the output is always square.
            if (size < 16 || size > 4096) throw new ArgumentOutOfRangeException(nameof(size), "La taille doit être comprise entre 16 et 4096.");

            HermesRuntimePortraitProfile profileAsset = null;
            // The profile asset is loaded only when no controller is supplied, and Validate runs
            // before IdleController is read.
            if (idleController == null)
            {
                profileAsset = Resources.Load<HermesRuntimePortraitProfile>(
                    "Refonte/HermesRuntimePortraitProfile");
                if (profileAsset == null)
                    throw new InvalidOperationException(
                        "profil portrait absent de Resources/Refonte/HermesRuntimePortraitProfile");
                profileAsset.Validate();
                idleController = profileAsset.IdleController;
            }

            // Snapshot of everything the render changes on the character; the finally block writes
            // each value back.
            Transform root = characterRoot.transform;
            Transform oldParent = root.parent;
            int oldSiblingIndex = root.GetSiblingIndex();
            Vector3 oldLocalPosition = root.localPosition;
            Quaternion oldLocalRotation = root.localRotation;
            Vector3 oldLocalScale = root.localScale;
            bool oldActive = characterRoot.activeSelf;
            // The first Animator found, including inactive children; the same instance is posed
            // and later restored.
            Animator animator = characterRoot.GetComponentInChildren<Animator>(true);
            RuntimeAnimatorController oldController = animator != null
                ? animator.runtimeAnimatorController
                : null;
            AnimatorCullingMode oldCulling = animator != null
                ? animator.cullingMode
                : AnimatorCullingMode.CullUpdateTransforms;
            bool oldAnimatorEnabled = animator != null && animator.enabled;

            GameObject cameraObject = null;
            GameObject lightObject = null;
            GameObject shadowObject = null;
            Texture2D shadowTexture = null;
            Sprite shadowSprite = null;
            RenderTexture renderTexture = null;
            Texture2D texture = null;
            Sprite sprite = null;
            Transform[] portraitTransforms = null;
            int[] oldLayers = null;
            Light[] suspendedLights = null;
            bool[] suspendedLightStates = null;
            // Restored by the finally block only on the synchronous path; the capture and readback
            // steps each restore the active texture they found.
            RenderTexture previousActive = RenderTexture.active;
            // Original forceRenderingOff flags. forcerRendu(true) hides every renderer;
            // forcerRendu(false) restores them as cacher || forces[i], so a renderer that was
            // already forced off stays off.
            Renderer[] caches = characterRoot.GetComponentsInChildren<Renderer>(true);
            bool[] forces = new bool[caches.Length];
            for (int i = 0; i < caches.Length; i++) forces[i] = caches[i].forceRenderingOff;
            void forcerRendu(bool cacher)
            {
                for (int i = 0; i < caches.Length; i++)
                    if (caches[i] != null) caches[i].forceRenderingOff = cacher || forces[i];
            }

            try
            {
                // Detaching with worldPositionStays false, then overwriting position and rotation,
                // puts the root at the studio pose no matter where it was parented. The scale is
                // reapplied from the saved local scale.
                root.SetParent(null, false);
                root.position = StudioPosition;
                root.rotation = recetteDesCreations
                    ? CreationRotation
                    : LobbyRotation;
                root.localScale = oldLocalScale;
                // The root is activated so the animator and renderers run; in the asynchronous
                // path the renderers are hidden at once, so the character stays invisible in
                // frames between slices.
                characterRoot.SetActive(true);
                if (agent != null) forcerRendu(true);
                // Thrown after the move and activation; the finally block still puts the character
                // back.
                if (animator == null) throw new InvalidOperationException("Animator absent du personnage runtime.");
                // AlwaysAnimate makes the animator evaluate even though the character is outside
                // every ordinary camera view.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.runtimeAnimatorController = idleController;
                animator.enabled = true;
                // Rebind reinitialises the animator with the new controller, then Update applies
                // PoseDAttenteSecondes of idle animation.
                HermesWorkSlices.AppelUnity(agent, "Animator.Rebind", () => animator.Rebind());
                HermesWorkSlices.AppelUnity(agent, "Animator.Update",
                    () => animator.Update(PoseDAttenteSecondes));
                // Creation renders drive every extremity follower, lobby renders only the foot
                // followers, and scores renders none.
                if (recetteDesCreations)
                {
                    DriveAllFollowers(characterRoot);
                }
                else if (!headCrop)
                {
                    DriveFootFollowers(characterRoot);
                }

                // Disabling the animator before yielding freezes the pose between slices, so the
                // bounds and the capture see the same pose.
                if (agent != null)
                {
                    animator.enabled = false;
                    await agent.BreakPoint();
                }

                // Renderers forced off by forcerRendu are still measured, because
                // ComputeRenderedBounds checks only enabled and active state.
                Bounds bounds = ComputeRenderedBounds(characterRoot);
                Vector3 center;
                float halfSize;
                // Creation and whole-silhouette renders use ComputeCreationFraming; the rest
                // anchor on the face. In that case a false return keeps the body-centred frame
                // that ComputePortraitFraming already wrote.
                if (recetteDesCreations | silhouetteEntiere)
                {
                    ComputeCreationFraming(
                        bounds, headCrop, out center, out halfSize);
                }
                else
                {
                    var faceProxy = characterRoot.GetComponentInChildren<CosmeticAnchors>(true);
                    // A CosmeticAnchors component without faceFront gives hasFace false, and the
                    // framing then returns false even if faceFitRadius is set.
                    bool hasFace = faceProxy != null && faceProxy.faceFront != null;
                    Vector3 faceAnchor = hasFace ? faceProxy.faceFront.position : Vector3.zero;
                    float faceFit = faceProxy != null ? faceProxy.faceFitRadius : 0f;
                    ComputePortraitFraming(
                        bounds,
                        hasFace,
                        faceAnchor,
                        faceFit,
                        headCrop,
                        out center,
                        out halfSize);
                }

                // Optional face measurement and adjustment; the frame before and after is passed
                // to releverCadre when a callback is given.
                if (cadrageDuVisage)
                {
                    HermesPortraitCadrageVisage.Mesures mesuresVisage =
                        await HermesPortraitCadrageVisage.MesurerAsync(
                            characterRoot, agent);
                    Vector3 centreAvant = center;
                    float demiAvant = halfSize;
                    HermesPortraitCadrageVisage.Ajuster(
                        mesuresVisage, bounds, UiFieldOfView,
                        ref center, ref halfSize);
                    releverCadre?.Invoke(new HermesPortraitCadrageVisage.Releve
                    {
                        mesures = mesuresVisage,
                        corps = bounds,
                        centreAvant = centreAvant,
                        demiAvant = demiAvant,
                        centre = center,
                        demi = halfSize,
                        fov = UiFieldOfView,
                    });
                }

                // Guards the camera distance below against a zero or tiny frame, for example a
                // collapsed mesh.
                if (halfSize <= 0.0001f)
                    throw new InvalidOperationException("Cadrage portrait vide ou dégénéré.");
                if (agent != null) await agent.BreakPoint();

                // Both branches give the identity rotation, so the camera looks along world +Z
                // toward the character.
                Quaternion cameraRotation = recetteDesCreations || silhouetteEntiere
                    ? FrontViewRotation
                    : Quaternion.identity;
                // Distance at which a half-size of halfSize fills half the view height; with a 1°
                // view this is about 114.6 × halfSize.
                float fitDistance = halfSize
                    / Mathf.Tan(UiFieldOfView * Mathf.Deg2Rad * 0.5f);

                // Original layers are saved per transform, in the same order, before every object
                // is moved to PortraitLayer.
                portraitTransforms = root.GetComponentsInChildren<Transform>(true);
                oldLayers = new int[portraitTransforms.Length];
                for (int i = 0; i < portraitTransforms.Length; i++)
                {
                    oldLayers[i] = portraitTransforms[i].gameObject.layer;
                    portraitTransforms[i].gameObject.layer = PortraitLayer;
                }

                // The private light is created disabled and turned on only around Camera.Render.
                lightObject = new GameObject("HermesRuntimePortraitLight");
                Light light = lightObject.AddComponent<Light>();
                light.enabled = false;
                light.type = LightType.Directional;
                light.intensity = LumiereIntensite;
                light.cullingMask = 1 << PortraitLayer;
                lightObject.transform.rotation = Quaternion.Euler(LumiereEuler);

                // Only full-body renders get a ground shadow; the asynchronous path keeps it
                // inactive until the capture step.
                if (!headCrop)
                {
                    shadowObject = CreateContactShadow(bounds, out shadowTexture, out shadowSprite);
                    shadowObject.layer = PortraitLayer;
                    if (agent != null) shadowObject.SetActive(false);
                }

                cameraObject = new GameObject("HermesRuntimePortraitCamera");
                Camera camera = cameraObject.AddComponent<Camera>();
                // A disabled camera renders only through the explicit Render call, never in the
                // normal frame loop.
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.orthographic = false;
                camera.fieldOfView = UiFieldOfView;
                camera.aspect = 1f;
                camera.nearClipPlane = CameraProche;
                // The far plane must reach past the back of the bounds: fitDistance + depth + 8,
                // but at least 400.
                camera.farClipPlane = Mathf.Max(
                    CameraLoinMinimum,
                    fitDistance + bounds.size.z + CameraLoinMarge);
                camera.cullingMask = 1 << PortraitLayer;
                camera.transform.rotation = cameraRotation;
                // The camera sits on the frame center, fitDistance in front of the nearest face of
                // the bounds.
                camera.transform.position = new Vector3(
                    center.x,
                    center.y,
                    bounds.min.z - fitDistance);

                // The color target has a 24-bit depth buffer; the readback Texture2D is RGBA32
                // without mipmaps, matching the Color32 readback layout.
                renderTexture = new RenderTexture(
                    size,
                    size,
                    ProfondeurDuRendu,
                    RenderTextureFormat.ARGB32);
                texture = HermesWorkSlices.AppelUnity(agent, "Texture2D.portrait",
                    () => new Texture2D(size, size, TextureFormat.RGBA32, false));
                if (agent != null) await agent.BreakPoint();
                // Set after the break point, so the target is assigned in the same slice that
                // renders.
                camera.targetTexture = renderTexture;

                // Les lumières de scène sont suspendues pendant la capture afin
                // que seule la lumière privée éclaire le personnage.
                SuspendSceneLights(out suspendedLights, out suspendedLightStates);
                light.enabled = true;
                forcerRendu(false);
                if (shadowObject != null) shadowObject.SetActive(true);
                // Whatever was active before rendering is put back when the render ends.
                RenderTexture renderActive = RenderTexture.active;
                try
                {
                    HermesWorkSlices.AppelUnity(agent, "Camera.Render", () =>
                    {
                        camera.Render();
                    });
                }
                finally
                {
                    // Scene lights are restored here and the arrays are cleared, so the outer
                    // finally block does not restore them a second time; in the asynchronous path
                    // the character and shadow are hidden again.
                    RenderTexture.active = renderActive;
                    light.enabled = false;
                    RestoreSceneLights(suspendedLights, suspendedLightStates);
                    suspendedLights = null;
                    suspendedLightStates = null;
                    if (agent != null)
                    {
                        forcerRendu(true);
                        if (shadowObject != null) shadowObject.SetActive(false);
                    }
                }

                camera.targetTexture = null;
                if (agent != null) await agent.BreakPoint();
                // With an agent and async readback support, pixels come back without blocking and
                // are copied with SetPixelData; otherwise ReadPixels copies synchronously from the
                // temporarily active render texture.
                if (agent != null && SystemInfo.supportsAsyncGPUReadback)
                {
                    Color32[] pixels = await HermesImagesEnFond.LireRendu(renderTexture);
                    await agent.BreakPoint();
                    texture.SetPixelData(pixels, 0);
                    // Apply(false) uploads the pixels without computing mipmaps, which the texture
                    // does not have.
                    texture.Apply(false);
                }
                else
                {
                    RenderTexture old = RenderTexture.active;
                    try
                    {
                        RenderTexture.active = renderTexture;
                        texture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                        texture.Apply();
                    }
                    finally
                    {
                        RenderTexture.active = old;
                    }
                }
                // Full-rect sprite over the whole texture, pivoted at its center, at 100 pixels
                // per unit.
                sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, size, size),
                    new Vector2(0.5f, 0.5f),
                    100f,
                    0,
                    SpriteMeshType.FullRect);
                // The suffix follows headCrop only, so creation renders are also named _scoresIdle
                // or _lobbyIdle.
                sprite.name = characterRoot.name + (headCrop ? "_scoresIdle" : "_lobbyIdle");

                byte[] pngBytes = null;
                if (encoderLePng)
                {
                    pngBytes = texture.EncodeToPNG();
                    // A null or empty PNG throws, and the catch block destroys the sprite and
                    // texture already built.
                    if (pngBytes == null || pngBytes.Length == 0)
                        throw new InvalidOperationException("Encodage PNG du portrait vide.");
                }
                return new Portrait(texture, sprite, pngBytes);
            }
            catch
            {
                if (sprite != null) DestroyObject(sprite);
                if (texture != null) DestroyObject(texture);
                throw;
            }
            finally
            {
                // Temporary objects are destroyed first. Then scene lights, renderer flags, layers
                // and animator are restored, and the hierarchy and active state last.
                if (agent == null) RenderTexture.active = previousActive;
                if (renderTexture != null)
                {
                    renderTexture.Release();
                    DestroyObject(renderTexture);
                }
                if (cameraObject != null)
                {
                    cameraObject.SetActive(false);
                    DestroyObject(cameraObject);
                }
                if (lightObject != null)
                {
                    lightObject.SetActive(false);
                    DestroyObject(lightObject);
                }
                if (shadowObject != null) DestroyObject(shadowObject);
                if (shadowSprite != null) DestroyObject(shadowSprite);
                if (shadowTexture != null) DestroyObject(shadowTexture);
                RestoreSceneLights(suspendedLights, suspendedLightStates);
                forcerRendu(false);
                if (portraitTransforms != null && oldLayers != null)
                {
                    for (int i = 0; i < portraitTransforms.Length; i++)
                        if (portraitTransforms[i] != null)
                            portraitTransforms[i].gameObject.layer = oldLayers[i];
                }
                // The animator gets back its controller, culling mode and enabled state. Rebind
                // and Update(0) run only when it was enabled with a controller, so its own
                // controller sets the pose again.
                if (animator != null)
                {
                    animator.runtimeAnimatorController = oldController;
                    animator.cullingMode = oldCulling;
                    animator.enabled = oldAnimatorEnabled;
                    if (oldAnimatorEnabled && oldController != null)
                    {
                        animator.Rebind();
                        animator.Update(0f);
                    }
                }
                if (root != null)
                {
                    // Reparenting with worldPositionStays false and then reapplying the local
                    // values and sibling index puts the root back exactly as it was, before its
                    // original active state returns.
                    root.SetParent(oldParent, false);
                    root.localPosition = oldLocalPosition;
                    root.localRotation = oldLocalRotation;
                    root.localScale = oldLocalScale;
                    root.SetSiblingIndex(oldSiblingIndex);
                    characterRoot.SetActive(oldActive);
                }
            }
        }

        /// <summary>
        /// Cadrage portrait, puis ancrage sur le visage sous contrainte.
        /// Retourne false si le proxy visage manque ou est dégénéré ; le cadrage
        /// centré sur les bounds est alors conservé.
        /// </summary>
        public static bool ComputePortraitFraming(
            Bounds bounds,
            bool hasFaceAnchor,
            Vector3 faceAnchorWorld,
            float faceFitRadius,
            bool headCrop,
            out Vector3 center,
            out float halfSize)
        {
            // The frame is first built from the bounds alone; this frame is kept whenever the
            // method returns false.
            center = bounds.center;
            if (headCrop)
            {
                // scoresIdle : centre remonté de 45 % de la demi-hauteur.
                center = center
                    + Vector3.up * bounds.extents.y * ScoresRemonteeDuCentre;
                // Example: extents (0.4, 0.9) raise the center by 0.405 and give a half-size of
                // 0.594.
                halfSize = Mathf.Max(bounds.extents.x, bounds.extents.y)
                    * ScoresDemiCadre;
            }
            else
            {
                // Lobby : tout le corps, avec réserves basse et haute.
                float reserveBasse = bounds.size.y * LobbyReserveBasse;
                float reserveHaute = bounds.size.y * LobbyReserveHaute;
                float lowY = bounds.min.y - reserveBasse;
                float highY = bounds.max.y + reserveHaute;
                center.y = (lowY + highY) * 0.5f;
                halfSize = Mathf.Max(bounds.extents.x * LobbyLargeur, (highY - lowY) * 0.5f);
            }

            // Ancrage visage : sans proxy visage valide, repli centré bounding-box.
            float heightBounds = bounds.size.y;
            // Only x and y of the anchor are used, so only they are checked; !(x > 0f) also
            // rejects NaN.
            if (!hasFaceAnchor ||
                !(faceFitRadius > 0f) ||
                float.IsNaN(faceFitRadius) ||
                float.IsInfinity(faceFitRadius) ||
                !(heightBounds > 0f) ||
                float.IsNaN(faceAnchorWorld.x) ||
                float.IsNaN(faceAnchorWorld.y) ||
                float.IsInfinity(faceAnchorWorld.x) ||
                float.IsInfinity(faceAnchorWorld.y))
            {
                return false;
            }

            // The body frame's half-size is the upper limit for every later enlargement.
            float facPlafondAvant = halfSize;
            float conteneur = Mathf.Max(
                (headCrop ? FaceFrameKScores : FaceFrameKLobby) * faceFitRadius,
                (headCrop ? FaceFrameFloorScores : FaceFrameFloorLobby) * heightBounds);
            // Example: with a body frame of 1.3, the lobby container 0.79 stays 0.79; with a body
            // frame of 0.6 it is capped at 0.6.
            conteneur = Mathf.Min(conteneur, halfSize);
            if (!(conteneur > 0.0001f))
            {
                return false;
            }

            // The frame is centred on the face in x and y; z stays at the bounds center.
            center = new Vector3(faceAnchorWorld.x, faceAnchorWorld.y, bounds.center.z);
            halfSize = conteneur;

            if (!headCrop)
            {
                // Lobby : le bas du corps reste visible et la largeur du corps
                // reste contenue dans le cadre.
                float marge = ContentionMargeBasse * heightBounds;
                float basVisible = bounds.min.y - marge;
                if (center.y - halfSize > basVisible)
                {
                    float k = (faceAnchorWorld.y - basVisible) / ContentionVisageDiviseur;
                    if (k > halfSize)
                    {
                        halfSize = Mathf.Min(k, facPlafondAvant);
                    }
                    center.y = Mathf.Max(
                        basVisible + halfSize,
                        faceAnchorWorld.y
                        - ContentionVisageHaut * halfSize);
                }
                // The half-size never drops below 1.04 × half the body width, and center.x may
                // move only by the slack left over. Example: extents.x 0.4 gives 0.416; with
                // halfSize 1.0875, center.x stays within ±0.6715 of the bounds center.
                float demiLargeurCorps = bounds.extents.x * ContentionLaterale;
                halfSize = Mathf.Max(halfSize, demiLargeurCorps);
                float slack = halfSize - demiLargeurCorps;
                center.x = Mathf.Clamp(
                    center.x,
                    bounds.center.x - slack,
                    bounds.center.x + slack);
            }

            return true;
        }

        /// <summary>
        /// World-space bounds of the visible meshes only: inactive objects, disabled renderers and
        /// renderers other than MeshRenderer or SkinnedMeshRenderer are skipped. Throws if none is
        /// left.
        /// </summary>
        static Bounds ComputeRenderedBounds(GameObject characterRoot)
        {
            Bounds rendered = new Bounds();
            bool started = false;
            Renderer[] renderers = characterRoot.GetComponentsInChildren<Renderer>(false);
            foreach (Renderer renderer_ in renderers)
            {
                if (!(renderer_ is MeshRenderer) && !(renderer_ is SkinnedMeshRenderer))
                {
                    continue;
                }

                if (!renderer_.enabled || !renderer_.gameObject.activeInHierarchy)
                {
                    continue;
                }

                SkinnedMeshRenderer skinned = renderer_ as SkinnedMeshRenderer;
                if (skinned != null && skinned.sharedMesh != null)
                {
                    Mesh baked = new Mesh();
                    try
                    {
                        // Baking with useScale true already includes the scale in the vertices, so
                        // the matrix below applies only position and rotation.
                        skinned.BakeMesh(baked, true);
                        Vector3[] vertices = baked.vertices;
                        Matrix4x4 rendererToWorld = Matrix4x4.TRS(
                            skinned.transform.position,
                            skinned.transform.rotation,
                            Vector3.one);
                        // Only every stride-th vertex is included, so the bounds can be slightly
                        // smaller than the full baked mesh.
                        int stride = Mathf.Max(1, vertices.Length / EchantillonsDuCadrage);
                        for (int i = 0; i < vertices.Length; i += stride)
                        {
                            Vector3 world = rendererToWorld.MultiplyPoint3x4(vertices[i]);
                            if (!started)
                            {
                                rendered = new Bounds(world, Vector3.zero);
                                started = true;
                            }
                            else rendered.Encapsulate(world);
                        }
                    }
                    finally
                    {
                        // The baked mesh is temporary and is destroyed even if baking or sampling
                        // throws.
                        DestroyObject(baked);
                    }
                }
                else if (!started)
                {
                    // Static meshes, and skinned renderers without a shared mesh, add their
                    // renderer bounds box.
                    rendered = renderer_.bounds;
                    started = true;
                }
                else rendered.Encapsulate(renderer_.bounds);
            }

            if (!started) throw new InvalidOperationException("Aucun renderer de portrait exploitable.");
            return rendered;
        }

        static void DriveAllFollowers(GameObject characterRoot)
        {
            HermesExtremityFollower.DriveAll(characterRoot);
        }

        static void DriveFootFollowers(GameObject characterRoot)
        {
            // Includes inactive followers; a follower is driven only when its proxy name starts
            // with "HermesFootProxy_", compared ordinally.
            HermesExtremityFollower[] followers = characterRoot
                .GetComponentsInChildren<HermesExtremityFollower>(true);
            foreach (HermesExtremityFollower follower in followers)
            {
                if (follower.proxy != null &&
                    follower.proxy.name.StartsWith("HermesFootProxy_", StringComparison.Ordinal))
                {
                    follower.Drive();
                }
            }
        }

        /// <summary>
        /// Builds a 128×64 radial falloff texture, its sprite and a SpriteRenderer object sized and
        /// placed from the body bounds. The caller destroys all three.
        /// </summary>
        static GameObject CreateContactShadow(
            Bounds bounds,
            out Texture2D texture,
            out Sprite sprite)
        {
            texture = new Texture2D(128, 64, TextureFormat.RGBA32, false);
            texture.name = "HermesPortraitContactShadow";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[128 * 64];
            for (int y = 0; y < 64; y++)
            {
                // Centre de chaque texel.
                float v = (y + 0.5f) / 64f * 2f - 1f;
                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f * 2f - 1f;
                    float distance2 = u * u + v * v;
                    float softness = Mathf.Clamp01(1f - distance2);
                    // Alpha = round((1 − d²)² × 46): about 46 at the center, 26 at u = 0.5 on the
                    // center row, and 0 at the edges and corners.
                    byte alpha = (byte)Mathf.RoundToInt(softness * softness * OmbreAlpha);
                    pixels[y * 128 + x] = new Color32(
                        OmbreCouleur.r,
                        OmbreCouleur.g,
                        OmbreCouleur.b,
                        alpha);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, 128f, 64f),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.FullRect);
            sprite.name = "HermesPortraitContactShadow";

            GameObject shadowObject = new GameObject("HermesPortraitContactShadow");
            shadowObject.AddComponent<SpriteRenderer>().sprite = sprite;
            // Example: bounds 0.8 × 1.8 give width max(0.544, 0.396) = 0.544 and height 0.216, so
            // the scale is (0.425, 0.3375).
            float width = Mathf.Max(
                bounds.size.x * OmbreLargeur,
                bounds.size.y * OmbreLargeurMinimale);
            float height = bounds.size.y * OmbreHauteur;
            // Sprite 128x64 px à 100 px/unité = quad 1.28 x 0.64.
            shadowObject.transform.localScale = new Vector3(
                width / 1.28f,
                height / 0.64f,
                1f);
            // The shadow sits just above the feet and 0.05 behind the back of the bounds, on the
            // far side from the camera.
            shadowObject.transform.position = new Vector3(
                bounds.center.x,
                bounds.min.y + height * OmbreDecalage,
                bounds.max.z + OmbreRecul);
            return shadowObject;
        }

        static void SuspendSceneLights(out Light[] lights, out bool[] states)
        {
            // FindObjectsOfTypeAll also returns inactive lights and asset lights; all are
            // recorded, so the arrays stay aligned by index for the restore.
            Light[] all = Resources.FindObjectsOfTypeAll<Light>();
            lights = new Light[all.Length];
            states = new bool[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                Light item = all[i];
                lights[i] = item;
                states[i] = item != null && item.enabled;
                if (item != null &&
                    item.gameObject.scene.IsValid())
                {
                    // Les assets et prefabs sans scène ne doivent pas être mutés.
                    item.enabled = false;
                }
            }
        }

        /// <summary>
        /// Writes back the recorded enabled state only for lights that still exist and belong to a
        /// valid scene; a null array does nothing.
        /// </summary>
        static void RestoreSceneLights(Light[] lights, bool[] states)
        {
            if (lights == null || states == null) return;
            for (int i = 0; i < lights.Length && i < states.Length; i++)
            {
                if (lights[i] != null &&
                    lights[i].gameObject.scene.IsValid())
                {
                    lights[i].enabled = states[i];
                }
            }
        }

        static void DestroyObject(UnityEngine.Object value)
        {
            if (value == null) return;
            // In play mode destruction is deferred with Destroy; in the editor outside play mode
            // DestroyImmediate is needed.
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Rotation for creation renders; it is also written into the recipe string.
        /// </summary>
        static readonly Quaternion CreationRotation =
            UI2PoseVitrine.PourRig(false);

        /// <summary>Couleur d'ombre, composante alpha nulle (l'intensité vient de softness²).</summary>
        public static readonly Color32 OmbreCouleur = new Color32(25, 30, 51, 0);

        /// <summary>
        /// Owns the rendered texture and sprite until Dispose. The PNG bytes are a separate array
        /// that Dispose only releases.
        /// </summary>
        public sealed class Portrait : IDisposable
        {
            Texture2D texture;
            Sprite sprite;
            byte[] pngBytes;

            internal Portrait(Texture2D texture, Sprite sprite, byte[] pngBytes)
            {
                this.texture = texture;
                this.sprite = sprite;
                this.pngBytes = pngBytes;
            }

            public Texture2D Texture => texture;
            public Sprite Sprite => sprite;
            public byte[] PngBytes => pngBytes;

            /// <summary>
            /// Destroys the sprite and texture and clears all three fields, so a second call does
            /// nothing and the getters return null afterwards.
            /// </summary>
            public void Dispose()
            {
                if (sprite != null) DestroyObject(sprite);
                if (texture != null) DestroyObject(texture);
                sprite = null;
                texture = null;
                pngBytes = null;
            }
        }
    }
}
