/*
 * Sets up lighting and materials for 3D models shown on the interface layer. It finds the camera
 * that renders only that layer and creates a directional light parented to it. While that light
 * exists, it turns off the game's other directional lights limited to the same layer. Supported
 * source materials are swapped for cached copies of a shared showcase material, and per-renderer
 * property blocks carry a custom spherical-harmonics ambient, shading overrides, smoothed-normal
 * data, a ground plane and extremity centres. A single static MaterialPropertyBlock is shared by
 * PoserLeRegard and SolDeVitrine; each reads the renderer's block before writing, so values
 * written by the other survive. Assurer must run before EteindreLesLumieresDInterfaceDuJeu can
 * act, and Eteindre undoes both.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SOLVEDEX.UI2
{
    public static class UI2EclairageDeVitrine
    {
        public const string NomDeLaLumiere = "UI2LumiereDeVitrine";

        /// <summary>
        /// Light created by Assurer. A non-null value means the showcase light is installed;
        /// Eteindre destroys it and resets this field.
        /// </summary>
        private static Light lumiereDuJeu;

        private static Camera cameraDInterface;
        private static MaterialPropertyBlock bloc;
        private static Camera[] tamponDeCameras = new Camera[8];
        /// <summary>
        /// Frame of the last camera scan. It stops the scan from running more than once per frame
        /// when no camera matches; -1 forces the next read to scan.
        /// </summary>
        private static int imageDeLaRecherche = -1;
        /// <summary>
        /// Returns the cached camera. If there is none, it scans all cameras at most once per frame
        /// for one whose culling mask is exactly the interface layer bit, so cameras that also
        /// render other layers never match. A destroyed cached camera compares equal to null under
        /// Unity's operator, which triggers a new scan. The setter clears the frame guard so a
        /// later read in the same frame can scan again.
        /// </summary>
        public static Camera CameraDInterface
        {
            get
            {
                if (cameraDInterface != null)
                {
                    return cameraDInterface;
                }

                if (imageDeLaRecherche == Time.frameCount)
                {
                    return null;
                }

                imageDeLaRecherche = Time.frameCount;
                int total = Camera.allCamerasCount;
                if (total <= 0)
                {
                    return null;
                }

                if (tamponDeCameras.Length < total)
                {
                    // Grows the reusable buffer to the next power of two, for example 9 cameras
                    // gives 16 slots. Only the first `total` entries are read.
                    tamponDeCameras = new Camera[Mathf.NextPowerOfTwo(total)];
                }

                Camera.GetAllCameras(tamponDeCameras);
                int calquePourLInterface = 1 << UI2CreatureStage.LayerDInterface;
                for (int i = 0; i < total; i++)
                {
                    Camera camera = tamponDeCameras[i];
                    if (camera != null && camera.cullingMask == calquePourLInterface)
                    {
                        cameraDInterface = camera;
                        break;
                    }
                }

                return cameraDInterface;
            }
            set
            {
                cameraDInterface = value;
                imageDeLaRecherche = -1;
            }
        }

        /// <summary>
        /// Composes the interface camera's rotation with the configured Euler offset, so the light
        /// keeps the same angle relative to the view. Without a camera, the offset is used alone as
        /// a world rotation.
        /// </summary>
        public static Quaternion RotationDeLaLumiere
        {
            get
            {
                Camera camera = CameraDInterface;
                Quaternion roulisCote = Quaternion.Euler(UI2Clair.Scene3D.LumiereEuler);
                return camera != null ? camera.transform.rotation * roulisCote : roulisCote;
            }
        }

        /// <summary>
        /// A directional light shines along its forward axis, so the negated forward points from
        /// the model toward the light.
        /// </summary>
        public static Vector3 DirectionVersLaLumiere => -(RotationDeLaLumiere * Vector3.forward);

        private static readonly int IdContour = Shader.PropertyToID("_OutlineWidth");
        private static readonly int IdFlat = Shader.PropertyToID("_FlatIllustre");
        private static readonly int IdDouceur = Shader.PropertyToID("_RampSoftness");
        private static readonly int IdRim = Shader.PropertyToID("_RimColor");
        private static readonly int IdLisseeRotation = Shader.PropertyToID("_LisseeRotation");
        private static readonly int IdArrondiCentre = Shader.PropertyToID("_ArrondiCentre");
        private static readonly int IdLisseePresente = Shader.PropertyToID("_LisseePresente");
        private static readonly int IdSolPlan = Shader.PropertyToID("_SolPlan");
        private static readonly int IdSolEtendue = Shader.PropertyToID("_SolEtendue");
        /// <summary>
        /// Maps each examined source material to its showcase copy. A null value marks a source
        /// that was examined and rejected, so it is not checked again.
        /// </summary>
        private static readonly Dictionary<Material, Material> matieres = new Dictionary<Material, Material>();
        /// <summary>
        /// Reused buffers that avoid allocating a list on each call.
        /// </summary>
        private static readonly List<Material> tamponMateriaux = new List<Material>(8);
        private static readonly List<Material> clesMortes = new List<Material>(8);

        /// <summary>
        /// Writes a ground plane and ground extent into the property blocks of every renderer under
        /// a root, and tracks the renderers that act as extremity proxies. It remembers the last
        /// root, renderer signature, plane and extent, so a repeated call with nothing changed only
        /// refreshes the extremity centres.
        /// </summary>
        public sealed class SolDeVitrine
        {
            private readonly List<Renderer> rendus = new List<Renderer>(16);
            private readonly List<Extremite> extremites = new List<Extremite>(4);

            private Transform racinePosee;
            private Vector4 planPose;
            /// <summary>
            /// Starts at -1, so the first comparison cannot match a real extent.
            /// </summary>
            private float etenduePosee = -1f;
            private int signaturePosee;

            /// <summary>
            /// The plane normal is the rig's local up axis transformed to world space and
            /// normalised. Its w component is -dot(normal, root position), so dot(normal, p) + w
            /// gives a point's signed height above the root. The extent is 0.15 times the length of
            /// the transformed up axis, so it follows the root's scale: a transformed length of 2
            /// gives 0.3.
            /// </summary>
            public void Poser(Transform racine)
            {
                if (racine == null)
                {
                    return;
                }

                Vector3 haut = racine.TransformVector(UI2PoseVitrine.HautLocalDuRig);
                float longueur = haut.magnitude;
                // A zero-length up axis, such as from a zero scale, would give no usable normal,
                // so nothing is written.
                if (longueur < 1e-6f)
                {
                    return;
                }

                Vector3 normale = haut / longueur;
                Vector4 plan = new Vector4(normale.x, normale.y, normale.z,
                                           -Vector3.Dot(normale, racine.position));
                float etendue = 0.15f * longueur;

                racine.GetComponentsInChildren<Renderer>(true, rendus);
                // Folds the renderer count and each instance ID into one int with a times-31 step,
                // so adding, removing or reordering renderers changes the signature.
                int sig = rendus.Count;
                for (int i = 0; i < rendus.Count; i++)
                {
                    sig = sig * 31 + (rendus[i] != null ? rendus[i].GetInstanceID() : 0);
                }

                if (bloc == null)
                {
                    bloc = new MaterialPropertyBlock();
                }

                // Unity's Vector4 equality is approximate, so tiny plane changes count as
                // unchanged. On a match, only the extremity centres are rewritten, because they
                // follow bones that can move every frame.
                if (racine == racinePosee && sig == signaturePosee && plan == planPose
                    && Mathf.Approximately(etendue, etenduePosee))
                {
                    PoserLesExtremites();
                    return;
                }

                racinePosee = racine;
                signaturePosee = sig;
                planPose = plan;
                etenduePosee = etendue;
                extremites.Clear();

                for (int i = 0; i < rendus.Count; i++)
                {
                    Renderer rendu = rendus[i];
                    // Particle, line and trail renderers are skipped, the same set PoserLeRegard
                    // excludes.
                    if (rendu == null || rendu is ParticleSystemRenderer || rendu is LineRenderer
                        || rendu is TrailRenderer)
                    {
                        continue;
                    }

                    // Reading the block first keeps values already stored on the renderer, such as
                    // the ambient and overrides written by PoserLeRegard, because the one shared
                    // block would otherwise overwrite them.
                    rendu.GetPropertyBlock(bloc);
                    bloc.SetVector(IdSolPlan, plan);
                    bloc.SetFloat(IdSolEtendue, etendue);
                    rendu.SetPropertyBlock(bloc);

                    if (RepereDeLArrondi(rendu, out Transform repere, out Vector3 centre))
                    {
                        extremites.Add(new Extremite { rendu = rendu, repere = repere, centre = centre });
                    }
                }

                // Clearing the buffer stops it from holding renderer references between calls.
                rendus.Clear();
                PoserLesExtremites();
            }

            /// <summary>
            /// Rewrites each proxy's world-space rounding centre. Entries whose renderer or
            /// reference transform has been destroyed are skipped rather than removed.
            /// </summary>
            private void PoserLesExtremites()
            {
                for (int i = 0; i < extremites.Count; i++)
                {
                    Extremite extremite = extremites[i];
                    if (extremite.rendu == null || extremite.repere == null)
                    {
                        continue;
                    }

                    extremite.rendu.GetPropertyBlock(bloc);
                    bloc.SetVector(IdArrondiCentre, ArrondiEnMonde(extremite.repere, extremite.centre));
                    extremite.rendu.SetPropertyBlock(bloc);
                }
            }

            private struct Extremite
            {
                public Renderer rendu;
                public Transform repere;
                public Vector3 centre;
            }
        }

        public const string MateriauDeVitrine = "UI2VitrineModele";
        public const string ShaderDeVitrine = "SOLVEDEX/UI2/VitrineModele";

        /// <summary>
        /// Cache size at which pruning starts. Pruning removes only entries whose source was
        /// destroyed, so the cache can still grow past this size.
        /// </summary>
        public const int MatieresAvantElagage = 32;

        private static readonly int IdMainTex = Shader.PropertyToID("_MainTex");
        private static readonly int IdColor = Shader.PropertyToID("_Color");
        private static readonly int IdHColor = Shader.PropertyToID("_HColor");
        private static readonly int IdAddColor = Shader.PropertyToID("_AddColor");
        private static readonly int IdTeamMaskBase = Shader.PropertyToID("_TeamMaskBase");
        private static readonly int IdTeamMaskCreamBoost = Shader.PropertyToID("_TeamMaskCreamBoost");
        private static readonly int IdMasqueEquipe = Shader.PropertyToID("_MasqueEquipe");
        private static readonly int IdCouleurSommet = Shader.PropertyToID("_CouleurSommet");
        private static readonly int IdAjoutCouleur = Shader.PropertyToID("_AjoutCouleur");

        /// <summary>
        /// Returns the showcase copy for a supported source, or the source itself. Three shader
        /// families are accepted: the creature shader by exact name, Toony Colors Pro 2 shaders by
        /// prefix (including the Hidden/ variants), and one decor shader by exact name.
        /// </summary>
        public static Material MatiereDeVitrine(Material source)
        {
            if (source == null || source.shader == null)
            {
                return source;
            }

            if (matieres.TryGetValue(source, out Material deja))
            {
                // A cached null means the source was rejected, so the source is returned
                // unchanged.
                return deja != null ? deja : source;
            }

            string infologie = source.shader.name;
            if (infologie == ShaderDeVitrine)
            {
                // A material that already uses the showcase shader is returned as is and not
                // cached.
                return source;
            }

            bool creature = infologie == "UU/Refonte/CreatureToonTextured";
            bool materielle = infologie.StartsWith("Toony Colors Pro 2/", System.StringComparison.Ordinal)
                              || infologie.StartsWith("Hidden/Toony Colors Pro 2/", System.StringComparison.Ordinal);
            bool decorTayo = infologie == "UU/Unlit/Shadow_No_Overlay";
            if (!creature && !materielle && !decorTayo)
            {
                matieres[source] = null;
                return source;
            }

            // Materials queued after the opaque geometry range, such as transparent ones, are
            // rejected and remembered.
            if (source.renderQueue > (int)UnityEngine.Rendering.RenderQueue.GeometryLast)
            {
                matieres[source] = null;
                return source;
            }

            Material socle = UI2Surface.MateriauPartage(MateriauDeVitrine);
            if (socle == null)
            {
                // Nothing is cached here, so a later call retries once the shared base material
                // can be found.
                return source;
            }

            // Pruning runs before the insert so that destroyed sources do not build up.
            ElaguerLesMatieres();

            // The copy starts from the shared base material's properties. It is marked DontSave so
            // it is not saved with scenes or assets, and it keeps the source's render queue.
            deja = new Material(socle)
            {
                name = source.name + " (vitrine)",
                hideFlags = HideFlags.DontSave,
                renderQueue = source.renderQueue
            };

            if (source.HasProperty(IdMainTex))
            {
                deja.SetTexture(IdMainTex, source.GetTexture(IdMainTex));
                deja.SetTextureScale(IdMainTex, source.GetTextureScale(IdMainTex));
                deja.SetTextureOffset(IdMainTex, source.GetTextureOffset(IdMainTex));
            }

            if (source.HasProperty(IdColor))
            {
                Color couleur = source.GetColor(IdColor);
                if (materielle && source.HasProperty(IdHColor))
                {
                    // The main colour is multiplied by a tint halfway between white and _HColor.
                    // For example, _HColor grey 0.6 gives a tint of 0.8, so a white main colour
                    // becomes 0.8 with alpha kept.
                    Color teinte = Color.Lerp(Color.white, source.GetColor(IdHColor), 0.5f);
                    couleur = new Color(couleur.r * teinte.r, couleur.g * teinte.g, couleur.b * teinte.b, couleur.a);
                }

                deja.SetColor(IdColor, couleur);
            }

            if (creature)
            {
                deja.SetFloat(IdMasqueEquipe, 1f);
                if (source.HasProperty(IdTeamMaskBase))
                {
                    deja.SetFloat(IdTeamMaskBase, source.GetFloat(IdTeamMaskBase));
                }

                if (source.HasProperty(IdTeamMaskCreamBoost))
                {
                    deja.SetFloat(IdTeamMaskCreamBoost, source.GetFloat(IdTeamMaskCreamBoost));
                }
            }

            if (decorTayo)
            {
                deja.SetFloat(IdCouleurSommet, 1f);
                if (source.HasProperty(IdAddColor))
                {
                    deja.SetColor(IdAjoutCouleur, source.GetColor(IdAddColor));
                }
            }

            matieres[source] = deja;
            return deja;
        }

        /// <summary>
        /// Reverse lookup by a linear scan of the cache. It returns null for any material that is
        /// not a cached copy, including a source passed in directly.
        /// </summary>
        public static Material SourceDeVitrine(Material copie)
        {
            if (copie == null)
            {
                return null;
            }

            foreach (KeyValuePair<Material, Material> paire in matieres)
            {
                if (paire.Value == copie)
                {
                    return paire.Key;
                }
            }

            return null;
        }

        public static int MatieresEnCache => matieres.Count;

        private static readonly List<Light> lumieresEteintes = new List<Light>();

        /// <summary>
        /// Destroys every cached copy, using Destroy in play mode and DestroyImmediate in edit
        /// mode. It then empties the cache, rejected entries included, so every source is examined
        /// again.
        /// </summary>
        public static void ViderLesMatieres()
        {
            foreach (KeyValuePair<Material, Material> paire in matieres)
            {
                if (paire.Value == null)
                {
                    continue;
                }

                if (Application.isPlaying)
                {
                    Object.Destroy(paire.Value);
                }
                else
                {
                    Object.DestroyImmediate(paire.Value);
                }
            }

            matieres.Clear();
        }

        /// <summary>
        /// Only runs once the cache has reached MatieresAvantElagage entries. Sources that Unity
        /// reports as destroyed are gathered first and removed in a second pass, because a
        /// dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static void ElaguerLesMatieres()
        {
            if (matieres.Count < MatieresAvantElagage)
            {
                return;
            }

            foreach (KeyValuePair<Material, Material> paire in matieres)
            {
                if (paire.Key == null)
                {
                    clesMortes.Add(paire.Key);
                }
            }

            foreach (Material mort in clesMortes)
            {
                if (matieres.TryGetValue(mort, out Material copie) && copie != null)
                {
                    if (Application.isPlaying)
                    {
                        Object.Destroy(copie);
                    }
                    else
                    {
                        Object.DestroyImmediate(copie);
                    }
                }

                matieres.Remove(mort);
            }

            clesMortes.Clear();
        }

        /// <summary>
        /// Runs only in play mode and only while no showcase light exists. With an interface
        /// camera, the light is parented to it so it turns with the view; otherwise it stands alone
        /// and survives scene loads.
        /// </summary>
        public static void Assurer()
        {
            if (!Application.isPlaying || lumiereDuJeu != null)
            {
                return;
            }

            Camera camera = CameraDInterface;
            GameObject go = new GameObject(NomDeLaLumiere);
            if (camera != null)
            {
                go.transform.SetParent(camera.transform, false);
            }
            else
            {
                Object.DontDestroyOnLoad(go);
            }

            lumiereDuJeu = Configurer(go);
            go.AddComponent<UI2LumiereDeVitrine>();

            // This must come after lumiereDuJeu is assigned, because the call returns early while
            // that field is null.
            EteindreLesLumieresDInterfaceDuJeu();
        }

        /// <summary>
        /// Destroys the installed light and re-enables the lights it turned off. The re-enable step
        /// also runs when no light is installed.
        /// </summary>
        public static void Eteindre()
        {
            if (lumiereDuJeu == null)
            {
                RallumerLesLumieresDInterfaceDuJeu();
                return;
            }

            GameObject objet = lumiereDuJeu.gameObject;
            lumiereDuJeu = null;
            if (Application.isPlaying)
            {
                Object.Destroy(objet);
            }
            else
            {
                Object.DestroyImmediate(objet);
            }

            RallumerLesLumieresDInterfaceDuJeu();
        }

        /// <summary>
        /// Only lights that still exist are re-enabled, and the list is emptied either way.
        /// </summary>
        public static void RallumerLesLumieresDInterfaceDuJeu()
        {
            for (int i = 0; i < lumieresEteintes.Count; i++)
            {
                if (lumieresEteintes[i] != null)
                {
                    lumieresEteintes[i].enabled = true;
                }
            }

            lumieresEteintes.Clear();
        }

        public static int LumieresDInterfaceEteintes => lumieresEteintes.Count;

        /// <summary>
        /// Does nothing unless the showcase light exists and is active. It turns off every other
        /// enabled directional light whose culling mask is exactly the interface layer, and records
        /// each one for RallumerLesLumieresDInterfaceDuJeu. Lights that were already off are not
        /// recorded, so they stay off afterwards.
        /// </summary>
        public static void EteindreLesLumieresDInterfaceDuJeu()
        {
            if (lumiereDuJeu == null || !lumiereDuJeu.isActiveAndEnabled)
            {
                return;
            }

            int calqueDInterface = 1 << UI2CreatureStage.LayerDInterface;
            Light[] lumieres = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < lumieres.Length; i++)
            {
                Light lumiere = lumieres[i];
                if (lumiere == null || lumiere == lumiereDuJeu || lumiere.type != LightType.Directional
                    || !lumiere.enabled || lumiere.cullingMask != calqueDInterface)
                {
                    continue;
                }

                lumiere.enabled = false;
                lumieresEteintes.Add(lumiere);
                Debug.Log("[UI2EclairageDeVitrine] lumiere d'UI du jeu eteinte sous la vitrine : " + lumiere.name);
            }
        }

        /// <summary>
        /// Builds a configured light under the given parent, without the bookkeeping Assurer does.
        /// The light is not stored in lumiereDuJeu and no other light is turned off.
        /// </summary>
        public static Light Creer(Transform parent)
        {
            GameObject go = new GameObject(NomDeLaLumiere);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }

            return Configurer(go);
        }

        /// <summary>
        /// A parented light gets the Euler offset as its local rotation, so its world rotation is
        /// the parent's rotation times the offset. An unparented light receives RotationDeLaLumiere
        /// once and is not updated after that.
        /// </summary>
        private static Light Configurer(GameObject go)
        {
            if (go.transform.parent != null)
            {
                go.transform.localRotation = Quaternion.Euler(UI2Clair.Scene3D.LumiereEuler);
            }
            else
            {
                go.transform.rotation = RotationDeLaLumiere;
            }

            Light lumiere = go.AddComponent<Light>();
            lumiere.type = LightType.Directional;
            lumiere.color = UI2Clair.Scene3D.LumiereCouleur;
            lumiere.intensity = 1.05f;
            lumiere.shadows = LightShadows.None;
            lumiere.cullingMask = 1 << UI2CreatureStage.LayerDInterface;
            lumiere.renderMode = LightRenderMode.ForcePixel;
            return lumiere;
        }

        /// <summary>
        /// Ambient is the average of the sky and ground colours times 0.33, plus a term from above
        /// in the sky colour at 0.21 and a term from below in the ground colour at 0.12. For
        /// example, a white sky and black ground give a flat ambient of 0.165 grey plus the upward
        /// term.
        /// </summary>
        public static SphericalHarmonicsL2 Ambiance()
        {
            SphericalHarmonicsL2 sh = default(SphericalHarmonicsL2);
            sh.Clear();

            Color reflechi = Color.Lerp(UI2Clair.Scene3D.AmbianceCiel, UI2Clair.Scene3D.AmbianceSol, 0.5f) * 0.33f;
            sh.AddAmbientLight(reflechi);

            sh.AddDirectionalLight(Vector3.up, UI2Clair.Scene3D.AmbianceCiel, 0.21f);
            sh.AddDirectionalLight(Vector3.down, UI2Clair.Scene3D.AmbianceSol, 0.12f);
            return sh;
        }

        /// <summary>
        /// One-element arrays, because CopySHCoefficientArraysFrom takes an array. They are reused
        /// across calls.
        /// </summary>
        private static SphericalHarmonicsL2[] ambiance;
        private static SphericalHarmonicsL2[] ambianceHorsCast;

        /// <summary>
        /// Prepares every renderer under the root, inactive children included, and returns how many
        /// it prepared. The ambient is rebuilt on each call.
        /// </summary>
        public static int PoserLeRegard(Transform racine)
        {
            if (racine == null)
            {
                return 0;
            }

            if (bloc == null)
            {
                bloc = new MaterialPropertyBlock();
            }

            if (ambiance == null)
            {
                ambiance = new SphericalHarmonicsL2[1];
                ambianceHorsCast = new SphericalHarmonicsL2[1];
            }

            ambiance[0] = Ambiance();
            // Renderers that neither use the showcase shader nor expose _FlatIllustre get 30% of
            // the ambient.
            ambianceHorsCast[0] = ambiance[0] * 0.3f;

            int poses = 0;
            Renderer[] rendus = racine.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rendus.Length; i++)
            {
                Renderer rendu = rendus[i];
                if (rendu == null || rendu is ParticleSystemRenderer || rendu is LineRenderer
                    || rendu is TrailRenderer)
                {
                    continue;
                }

                // CustomProvided makes the renderer take its spherical harmonics from the property
                // block instead of the scene's light probes.
                rendu.lightProbeUsage = LightProbeUsage.CustomProvided;

                // Materials are swapped per slot, and SetSharedMaterials runs only when at least
                // one slot changed. `vitrine` is true when any slot ends up using the showcase
                // shader.
                rendu.GetSharedMaterials(tamponMateriaux);
                bool matiereRemplacee = false;
                bool vitrine = false;
                for (int j = 0; j < tamponMateriaux.Count; j++)
                {
                    Material mat = MatiereDeVitrine(tamponMateriaux[j]);
                    if (mat != tamponMateriaux[j])
                    {
                        tamponMateriaux[j] = mat;
                        matiereRemplacee = true;
                    }
                    vitrine |= mat != null && mat.shader != null
                               && mat.shader.name == ShaderDeVitrine;
                }

                if (matiereRemplacee)
                {
                    rendu.SetSharedMaterials(tamponMateriaux);
                }

                tamponMateriaux.Clear();

                rendu.GetPropertyBlock(bloc);
                // The property checks look only at the first material slot, read after the swap.
                Material materiau = rendu.sharedMaterial;
                bool porteLaSurface = materiau != null && materiau.HasProperty(IdFlat);

                bloc.CopySHCoefficientArraysFrom(porteLaSurface || vitrine ? ambiance : ambianceHorsCast);

                if (materiau != null)
                {
                    if (materiau.HasProperty(IdContour))
                    {
                        bloc.SetFloat(IdContour, 0f);
                    }

                    if (materiau.HasProperty(IdFlat))
                    {
                        bloc.SetFloat(IdFlat, 0.55f);
                    }

                    if (materiau.HasProperty(IdDouceur))
                    {
                        bloc.SetFloat(IdDouceur, 0.3f);
                    }

                    // The rim colour is written only when the material also has _FlatIllustre.
                    if (materiau.HasProperty(IdRim) && materiau.HasProperty(IdFlat))
                    {
                        bloc.SetColor(IdRim, UI2Clair.Scene3D.CreatureRim);
                    }
                }

                if (vitrine)
                {
                    Quaternion rotation = RotationDesNormalesLissees(rendu);
                    bloc.SetVector(IdLisseeRotation,
                                   new Vector4(rotation.x, rotation.y, rotation.z, rotation.w));
                    bloc.SetFloat(IdLisseePresente, PorteDesNormalesLissees(rendu) ? 1f : 0f);
                }

                rendu.SetPropertyBlock(bloc);
                poses++;
            }

            return poses;
        }

        /// <summary>
        /// For a skinned mesh, returns the rotation of the root bone's bind pose; anything else
        /// gets identity. If the root bone is missing from the bones array, it falls back to the
        /// current pose: the inverse of the root bone's world rotation times the renderer's
        /// rotation.
        /// </summary>
        public static Quaternion RotationDesNormalesLissees(Renderer rendu)
        {
            SkinnedMeshRenderer peau = rendu as SkinnedMeshRenderer;
            if (peau == null || peau.rootBone == null || peau.sharedMesh == null)
            {
                return Quaternion.identity;
            }

            int index = System.Array.IndexOf(peau.bones, peau.rootBone);
            Matrix4x4[] bindposes = peau.sharedMesh.bindposes;
            if (index >= 0 && index < bindposes.Length)
            {
                return bindposes[index].rotation;
            }

            return Quaternion.Inverse(peau.rootBone.rotation) * peau.transform.rotation;
        }

        /// <summary>
        /// True when the mesh, from the skinned renderer or a MeshFilter, has a TexCoord2 channel.
        /// </summary>
        public static bool PorteDesNormalesLissees(Renderer rendu)
        {
            Mesh maillage = rendu is SkinnedMeshRenderer peau
                ? peau.sharedMesh
                : (rendu.TryGetComponent(out MeshFilter filtre) ? filtre.sharedMesh : null);
            return maillage != null && maillage.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord2);
        }

        /// <summary>
        /// Returns a zero vector for a renderer that is not an extremity proxy. Otherwise w is 1,
        /// so w tells the two cases apart.
        /// </summary>
        public static Vector4 ArrondiDesExtremites(Renderer rendu)
        {
            if (!RepereDeLArrondi(rendu, out Transform repere, out Vector3 centre))
            {
                return Vector4.zero;
            }

            return ArrondiEnMonde(repere, centre);
        }

        /// <summary>
        /// Accepts only skinned renderers whose name marks them as extremity proxies. The centre
        /// starts as the mesh bounds centre; when the root bone is found in the bones array, the
        /// bind pose maps it into the root bone's space so it moves with that bone.
        /// </summary>
        private static bool RepereDeLArrondi(Renderer rendu, out Transform repere, out Vector3 centre)
        {
            repere = null;
            centre = Vector3.zero;

            SkinnedMeshRenderer peau = rendu as SkinnedMeshRenderer;
            if (peau == null || peau.sharedMesh == null || !UI2PoseVitrine.EstUnProxyDExtremite(rendu.name))
            {
                return false;
            }

            centre = peau.sharedMesh.bounds.center;
            repere = peau.transform;

            if (peau.rootBone != null)
            {
                repere = peau.rootBone;
                int index = System.Array.IndexOf(peau.bones, peau.rootBone);
                Matrix4x4[] bindposes = peau.sharedMesh.bindposes;
                if (index >= 0 && index < bindposes.Length)
                {
                    centre = bindposes[index].MultiplyPoint3x4(centre);
                }
            }

            return true;
        }

        /// <summary>
        /// Converts the centre to world space and sets w to 1 to mark a valid centre.
        /// </summary>
        private static Vector4 ArrondiEnMonde(Transform repere, Vector3 centre)
        {
            Vector3 monde = repere.TransformPoint(centre);
            return new Vector4(monde.x, monde.y, monde.z, 1f);
        }
    }
}
