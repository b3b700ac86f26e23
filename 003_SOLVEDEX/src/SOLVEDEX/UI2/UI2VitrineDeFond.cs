/*
 * Keeps UI that is routed under a canvas visible behind a child screen by redrawing it with a
 * dedicated overlay camera placed just before the host camera in a URP camera stack. Callers
 * register owners through Accorder, which records a routing (owner, root, root canvas, canvas
 * camera) and then calls Maintenir. Maintenir prunes dead routings and takes the first active
 * canvas camera as host. It then builds or refreshes the showcase camera, checks depth clearing
 * and stack insertion, and either enables the camera or records a refusal; with no routing left,
 * Demonter tears everything down. Once hooks are attached, each camera render begins by restoring
 * earlier suspensions and refreshing a per-frame renderer survey. It then sets forceRenderingOff,
 * and the matching end hook switches those renderers back on. All state is static and shared, and
 * the frame stamps limit work to once per frame in play mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Garde visible le contenu d'un écran derrière un écran enfant qui recouvre la scène.
    ///
    /// Une caméra de vitrine, copie de la caméra hôte du canevas, est insérée juste avant cette caméra
    /// dans la pile URP qui la porte. Les deux caméras doivent effacer la profondeur ; sinon la vitrine
    /// est refusée et le motif est journalisé.
    ///
    /// Pendant le rendu, les rendus routés sont suspendus pour les autres caméras ; pour la caméra de
    /// vitrine, tout rendu UI des racines balayées est suspendu sauf les vitrines qu'elle dessine.
    /// Les rendus suspendus sont restitués à la fin de chaque rendu de caméra.
    /// </summary>
    public static class UI2VitrineDeFond
    {
        public const string Tag = "UI2_VITRINE_DE_FOND";
        public const string MarqueR5D = "r5d-1";

        /// <summary>
        /// Name given to the GameObject that AssurerLaCamera creates for the showcase camera.
        /// </summary>
        public const string NomDeLaCamera = "CameraUI2Vitrine";

        /// <summary>Écart de profondeur entre la caméra hôte et la caméra de vitrine, placée juste avant elle.</summary>
        public const float EcartDeProfondeur = 0.25f;

        // Motifs de refus : la vitrine n'est pas dessinée et le motif est annoncé.
        public const string RefusSansCameraHote = "aucune-camera-hote";
        public const string RefusSansPile = "aucune-pile-portant-la-camera-hote";
        public const string RefusProfondeur = "profondeur-non-effacee";

        /// <summary>
        /// One entry per owner, matched by reference in IndexDe; list order matters because
        /// Maintenir takes the host from the first routing whose camera is active.
        /// </summary>
        private static readonly List<Routage> Routages = new List<Routage>();
        /// <summary>
        /// The showcase camera, created lazily by AssurerLaCamera and destroyed by Demonter.
        /// </summary>
        private static Camera camera;
        /// <summary>
        /// Host camera last copied into the showcase camera; AssurerLaCamera compares against it to
        /// skip recopying, and Relever uses it to pick which routings the showcase draws.
        /// </summary>
        private static Camera source;
        /// <summary>
        /// The cameraStack list of the Base camera that holds the host, edited in place;
        /// proprietaireDeLaPile is that Base camera, and both are null when not inserted.
        /// </summary>
        private static List<Camera> pileDInsertion;
        private static Camera proprietaireDeLaPile;
        /// <summary>
        /// Frame stamps for Maintenir and Relever; -1 marks them stale so the next call reruns even
        /// within the same frame, and every change to routings or drawn state resets imageDuReleve.
        /// </summary>
        private static int imageDeMaintenance = -1;
        private static int imageDuReleve = -1;
        private static bool rappelBranche;
        /// <summary>
        /// True only when the last Maintenir ended without a refusal.
        /// </summary>
        private static bool dessineParLaVitrine;
        /// <summary>
        /// Last refusal reason logged; emptied on success or dismount so a repeated refusal is
        /// logged again later.
        /// </summary>
        private static string dernierRefus = string.Empty;
        /// <summary>
        /// Renderers under live routing roots, rebuilt by Relever; DessinesParLaVitrine is the
        /// subset the showcase camera is allowed to draw.
        /// </summary>
        private static readonly List<Renderer> RendusRoutes = new List<Renderer>();
        private static readonly HashSet<Renderer> DessinesParLaVitrine = new HashSet<Renderer>();
        /// <summary>
        /// Distinct root canvases of the routings plus the modal layer root, scanned while the
        /// showcase camera renders.
        /// </summary>
        private static readonly List<Transform> RacinesDeBalayage = new List<Transform>();
        /// <summary>
        /// Only renderers this class switched off itself, so restoring them never turns on a
        /// renderer that something else had forced off.
        /// </summary>
        private static readonly List<Renderer> Suspendus = new List<Renderer>();
        /// <summary>
        /// Shared buffer for GetComponentsInChildren, cleared after each use.
        /// </summary>
        private static readonly List<Renderer> tampon = new List<Renderer>();
        /// <summary>
        /// Stored once so subscription and unsubscription always use the same delegate instances.
        /// </summary>
        private static readonly System.Action<ScriptableRenderContext, Camera> CrochetDeDebut = AuDebutDuRendu;
        private static readonly System.Action<ScriptableRenderContext, Camera> CrochetDeFin = ALaFinDuRendu;

        /// <summary>
        /// Vrai sans pipeline de rendu scriptable, ou quand un écran ouvert au-dessus de l'hôte
        /// remplace la scène.
        /// </summary>
        public static bool EffacementRequis(UI2MenuBase hote)
        {
            // Without a scriptable pipeline, the URP stack and camera render hooks this class
            // relies on do not apply, so clearing is reported as required.
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline == null)
            {
                return true;
            }
            return SceneRemplacee(hote);
        }

        /// <summary>
        /// Looks only at screens opened above the host: the host not being open gives false, and an
        /// inactive or hidden screen above it, or one with an active background that FondPortable
        /// accepts, gives true. Example: host at rank 1 with 3 open screens checks only rank 2.
        /// </summary>
        public static bool SceneRemplacee(UI2MenuBase hote)
        {
            int rang = UI2Menus.RangDansLaPile(hote);
            if (rang < 0)
            {
                return false;
            }
            int total = UI2Menus.OpenCount;
            for (int d = rang + 1; d < total; d++)
            {
                UI2MenuBase dessus = UI2Menus.EcranOuvertAuRang(d);
                if (dessus == null)
                {
                    continue;
                }
                if (!dessus.gameObject.activeSelf || dessus.EstCache)
                {
                    return true;
                }
                if (dessus.fond != null && dessus.fond.isActiveAndEnabled && UI2DecorDeMenu.FondPortable(dessus.fond.sprite != null, dessus.fondEstUnAplat, dessus.fond.color.a))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Ajoute, met à jour ou retire le routage du propriétaire, puis maintient la caméra de vitrine.
        /// </summary>
        public static void Accorder(Object proprietaire, Transform racine, bool router)
        {
            // Reference check rather than Unity null, so a destroyed owner is still found and can
            // be removed.
            if (object.ReferenceEquals(proprietaire, null))
            {
                return;
            }

            int index = IndexDe(proprietaire);
            // Turning routing off or passing a null root removes the entry, and removing the last
            // one dismounts the camera, hooks and caches.
            if (!router || racine == null)
            {
                if (index >= 0)
                {
                    Routages.RemoveAt(index);
                    imageDuReleve = -1;
                }
                if (Routages.Count == 0)
                {
                    Demonter();
                }
                return;
            }

            // New owners go to the end of the list, so earlier routings keep priority for choosing
            // the host.
            if (index < 0)
            {
                Routages.Add(new Routage { proprietaire = proprietaire });
                index = Routages.Count - 1;
                imageDuReleve = -1;
            }

            Routage routage = Routages[index];
            // Re-resolves the canvas when the root changed, a derived value is missing, or the
            // root is no longer under the recorded canvas.
            if (routage.racine != racine
                || routage.canevas == null || routage.source == null || !racine.IsChildOf(routage.canevas))
            {
                routage.racine = racine;
                ResoudreLeCanevas(routage);
                imageDuReleve = -1;
            }
            // Maintenir may return at once if it already ran this frame in play mode.
            Maintenir();
        }
        public static bool EstRoutee(Object proprietaire)
        {
            return IndexDe(proprietaire) >= 0;
        }

        /// <summary>Tests: nombre de routages actuellement actifs.</summary>
        public static int NombreDeRoutages => Routages.Count;

        /// <summary> Tests : la caméra gérée (null avant la première vitrine). </summary>
        public static Camera CameraDeVitrine => camera;
        public static bool EstLaCameraDeVitrine(Camera candidate)
        {
            // Both sides must be non-null so a destroyed camera never matches.
            return candidate != null && camera != null && candidate == camera;
        }

        /// <summary>
        /// Diagnostic : rang de la caméra de vitrine dans la pile qui la porte, -1 si absente.
        /// </summary>
        public static int RangDansLaPile
        {
            get
            {
                if (pileDInsertion != null && camera != null && proprietaireDeLaPile != null)
                {
                    return pileDInsertion.IndexOf(camera);
                }
                return -1;
            }
        }
        public static bool DessineeParLaCameraDeVitrine => dessineParLaVitrine;

        /// <summary>Tests: rendus actuellement suspendus par la vitrine.</summary>
        public static int RendusSuspendusMaintenant => Suspendus.Count;
        /// <summary>
        /// One-line diagnostic summary; rangPile is -1 when the camera is not in a stack.
        /// </summary>
        public static string EtatAuDeclic()
        {
            return "UI2_VITRINE_DE_FOND"
                + " routages=" + Routages.Count
                + " camera=" + (camera == null ? "aucune" : camera.name)
                + " hote=" + (source == null ? "aucun" : source.name)
                + " rangPile=" + RangDansLaPile
                + " dessinee=" + (dessineParLaVitrine ? 1 : 0)
                + " refus=" + (dernierRefus.Length == 0 ? "-" : dernierRefus);
        }

        /// <summary>
        /// Reference comparison, so a destroyed Unity object still matches its own entry.
        /// </summary>
        private static int IndexDe(Object proprietaire)
        {
            for (int i = 0; i < Routages.Count; i++)
            {
                if (object.ReferenceEquals(Routages[i].proprietaire, proprietaire))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// A routing counts as alive while owner and root exist and, when the owner is a Behaviour,
        /// it is active and enabled; other owner types only need to exist.
        /// </summary>
        private static bool Vivant(Routage routage)
        {
            if (routage == null || routage.proprietaire == null || routage.racine == null)
            {
                return false;
            }
            Behaviour comportement = routage.proprietaire as Behaviour;
            return comportement == null || comportement.isActiveAndEnabled;
        }

        /// <summary>
        /// Le canevas racine du propriétaire et sa caméra de rendu, résolus depuis sa racine.
        /// </summary>
        private static void ResoudreLeCanevas(Routage routage)
        {
            // Searches parents including inactive ones, then climbs to the topmost canvas; only a
            // ScreenSpaceCamera root yields a camera, so Overlay or WorldSpace canvases leave
            // source null and cannot supply a host.
            Canvas local = routage.racine != null ? routage.racine.GetComponentInParent<Canvas>(true) : null;
            Canvas racine = local != null ? local.rootCanvas : null;
            routage.canevas = racine != null ? racine.transform : null;
            routage.source = racine != null && racine.renderMode == RenderMode.ScreenSpaceCamera
                ? racine.worldCamera
                : null;
        }
        private static void Maintenir()
        {
            // Outside play mode it runs on every call.
            if (Application.isPlaying && imageDeMaintenance == Time.frameCount)
            {
                return;
            }
            imageDeMaintenance = Time.frameCount;
            // Walks backwards so RemoveAt does not shift entries still to be checked.
            for (int i = Routages.Count - 1; i >= 0; i--)
            {
                if (!Vivant(Routages[i]))
                {
                    Routages.RemoveAt(i);
                    imageDuReleve = -1;
                }
            }
            if (Routages.Count == 0)
            {
                Demonter();
                return;
            }
            if (!rappelBranche)
            {
                BrancherLesCrochets();
            }

            // Host is the first routing, in list order, whose camera is active; other routings'
            // cameras are ignored. Example: A with no camera and B on active camera X gives host
            // X.
            Camera module = null;
            int i2 = 0;
            for (; i2 < Routages.Count; i2++)
            {
                Camera cameraDuRoutage = Routages[i2].source;
                if (cameraDuRoutage != null && cameraDuRoutage.isActiveAndEnabled)
                {
                    module = cameraDuRoutage;
                    break;
                }
            }
            string refus = null;
            if (module == null)
            {
                refus = RefusSansCameraHote;
            }
            else
            {
                // The camera is created or refreshed first because its own URP data is one of the
                // two depth checks; stack insertion is only tried once depth passes.
                AssurerLaCamera(module);
                if (!EffaceLaProfondeur(camera) || !EffaceLaProfondeur(module))
                {
                    refus = RefusProfondeur;
                }
                else if (!InsererAvant(module))
                {
                    refus = RefusSansPile;
                }
            }

            // On refusal the camera is pulled from the stack and disabled but kept for later
            // maintenance; the reason is logged once.
            bool dessineeParLaVitrine = refus == null;
            if (!dessineeParLaVitrine)
            {
                if (camera != null)
                {
                    RetirerDeLaPile();
                    if (camera.enabled)
                    {
                        camera.enabled = false;
                    }
                }
                Refuser(refus);
            }
            else
            {
                if (!camera.enabled)
                {
                    camera.enabled = true;
                }
                dernierRefus = string.Empty;
            }
            // A change in drawn state invalidates the survey because DessinesParLaVitrine depends
            // on it.
            if (dessineeParLaVitrine != dessineParLaVitrine)
            {
                dessineParLaVitrine = dessineeParLaVitrine;
                imageDuReleve = -1;
            }
        }

        private static bool EffaceLaProfondeur(Camera cible)
        {
            if (cible == null)
            {
                return false;
            }
            // A camera without UniversalAdditionalCameraData counts as not clearing depth.
            UniversalAdditionalCameraData donnees = cible.GetComponent<UniversalAdditionalCameraData>();
            return donnees != null && donnees.clearDepth;
        }
        /// <summary>
        /// La caméra de vitrine copie la caméra hôte (projection, position, ombres), en caméra de
        /// surcouche sans post-traitement, un peu avant l'hôte en profondeur.
        /// </summary>
        private static void AssurerLaCamera(Camera hote)
        {
            // Created once; DontSave keeps it out of saved scenes and, in play mode,
            // DontDestroyOnLoad keeps it across scene loads; source is reset so the first pass
            // always copies the host.
            if (camera == null)
            {
                GameObject cameraDeVitrine = new GameObject(NomDeLaCamera, typeof(Camera))
                {
                    hideFlags = HideFlags.DontSave
                };
                if (Application.isPlaying)
                {
                    Object.DontDestroyOnLoad(cameraDeVitrine);
                }
                camera = cameraDeVitrine.GetComponent<Camera>();
                source = null;
                Journaliser("montee hote=" + hote.name);
            }

            // CopyFrom overwrites every setting, so it runs only when the host changes or the
            // projection drifts; the settings after it are reapplied every call for that reason.
            if (source != hote || !MemeProjection(camera, hote))
            {
                camera.CopyFrom(hote);
                source = hote;
            }
            Transform h = hote.transform;
            if (camera.transform.position != h.position || camera.transform.rotation != h.rotation)
            {
                camera.transform.SetPositionAndRotation(h.position, h.rotation);
            }
            // Example: host depth 1 gives 0.75; no clearing and no target texture so it draws into
            // the host's output without erasing it.
            camera.depth = hote.depth - EcartDeProfondeur;
            camera.clearFlags = CameraClearFlags.Nothing;
            camera.targetTexture = null;

            UniversalAdditionalCameraData donnees = camera.GetComponent<UniversalAdditionalCameraData>();
            if (donnees == null)
            {
                donnees = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            }
            // Overlay type is what lets it sit in a Base camera's stack; post-processing is turned
            // off.
            donnees.renderType = CameraRenderType.Overlay;
            donnees.renderPostProcessing = false;

            UniversalAdditionalCameraData donneesHote = hote.GetComponent<UniversalAdditionalCameraData>();
            if (donneesHote != null && donnees.renderShadows != donneesHote.renderShadows)
            {
                donnees.renderShadows = donneesHote.renderShadows;
            }
        }

        /// <summary>
        /// Vrai si les deux caméras ont la même projection, le même masque et le même cadre.
        /// </summary>
        private static bool MemeProjection(Camera a, Camera b)
        {
            // Floats compared with Mathf.Approximately, culling mask and viewport rect exactly.
            return a.orthographic == b.orthographic
                && Mathf.Approximately(a.fieldOfView, b.fieldOfView)
                && Mathf.Approximately(a.orthographicSize, b.orthographicSize)
                && Mathf.Approximately(a.nearClipPlane, b.nearClipPlane)
                && Mathf.Approximately(a.farClipPlane, b.farClipPlane)
                && a.cullingMask == b.cullingMask
                && a.rect == b.rect;
        }
        /// <summary>
        /// Place la caméra de la vitrine dans la même pile que la caméra hôte, juste avant elle.
        /// </summary>
        private static bool InsererAvant(Camera hote)
        {
            if (camera == null || hote == null)
            {
                return false;
            }
            // The stack is searched again only when none is cached or the host has left it; the
            // old stack is cleaned first.
            if (pileDInsertion == null || proprietaireDeLaPile == null || !pileDInsertion.Contains(hote))
            {
                RetirerDeLaPile();
                if (!TrouverLaPile(hote))
                {
                    return false;
                }
            }

            int hotePosition = pileDInsertion.IndexOf(hote);
            int camPosition = pileDInsertion.IndexOf(camera);
            // Already directly before the host and present once means nothing to do; otherwise
            // every copy is removed and the host's index is read again after removal, since
            // removals before it shift it. Example: [UI, Host] becomes [UI, Vitrine, Host].
            if (camPosition >= 0 && camPosition == hotePosition - 1 && pileDInsertion.LastIndexOf(camera) == camPosition)
            {
                return true;
            }
            while (pileDInsertion.Remove(camera))
            {
            }
            pileDInsertion.Insert(pileDInsertion.IndexOf(hote), camera);
            return true;
        }

        private static bool TrouverLaPile(Camera hote)
        {
            // Only an Overlay host can belong to a stack, so a Base host ends in RefusSansPile.
            UniversalAdditionalCameraData donnees = hote.GetComponent<UniversalAdditionalCameraData>();
            if (donnees == null || donnees.renderType != CameraRenderType.Overlay)
            {
                return false;
            }
            // Scans every camera, inactive ones included; the first Base camera whose stack
            // contains the host wins, and the showcase camera is skipped.
            foreach (Camera candidat in Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (candidat == null || candidat == camera)
                {
                    continue;
                }
                UniversalAdditionalCameraData role = candidat.GetComponent<UniversalAdditionalCameraData>();
                if (role == null
                    || role.renderType != CameraRenderType.Base)
                {
                    continue;
                }
                List<Camera> pile = role.cameraStack;
                if (pile != null && pile.Contains(hote))
                {
                    pileDInsertion = pile;
                    proprietaireDeLaPile = candidat;
                    return true;
                }
            }
            return false;
        }

        private static void RetirerDeLaPile()
        {
            // Reference check so a destroyed showcase camera can still be removed from the list
            // that holds it.
            if (pileDInsertion != null && !object.ReferenceEquals(camera, null))
            {
                while (pileDInsertion.Remove(camera))
                {
                }
            }
            pileDInsertion = null;
            proprietaireDeLaPile = null;
        }

        private static void Demonter()
        {
            // Suspended renderers are restored and hooks removed before the camera goes;
            // etaitMontee only decides whether to log.
            Restituer();
            DebrancherLesCrochets();
            bool etaitMontee = camera != null;
            RetirerDeLaPile();
            if (!object.ReferenceEquals(camera, null))
            {
                GameObject objet = camera != null ? camera.gameObject : null;
                camera = null;
                if (objet != null)
                {
                    // Destroy is deferred and only usable in play mode; edit mode needs
                    // DestroyImmediate.
                    if (Application.isPlaying)
                    {
                        Object.Destroy(objet);
                    }
                    else
                    {
                        Object.DestroyImmediate(objet);
                    }
                }
            }
            source = null;
            dessineParLaVitrine = false;
            RendusRoutes.Clear();
            DessinesParLaVitrine.Clear();
            RacinesDeBalayage.Clear();
            imageDuReleve = -1;
            imageDeMaintenance = -1;
            dernierRefus = string.Empty;
            if (etaitMontee)
            {
                Journaliser("demontee");
            }
        }

        private static void Refuser(string motif)
        {
            // Repeated identical reasons are not logged again.
            if (motif == dernierRefus)
            {
                return;
            }
            dernierRefus = motif;
            // Une seule ligne par nouveau motif de refus.
            UnityEngine.Debug.Log("[BBBUI2] UI2_VITRINE_DE_FOND detail=" + motif
                + " consequence=vitrines-routees-suspendues-partout-le-verre-ne-les-montre-pas");
        }

        private static void Journaliser(string quoi)
        {
            Debug.Log("[BBBUI2] UI2_VITRINE_DE_FOND " + quoi);
        }

        private static void BrancherLesCrochets()
        {
            // Removing before adding prevents a double subscription.
            RenderPipelineManager.beginCameraRendering -= CrochetDeDebut;
            RenderPipelineManager.endCameraRendering -= CrochetDeFin;
            RenderPipelineManager.beginCameraRendering += CrochetDeDebut;
            RenderPipelineManager.endCameraRendering += CrochetDeFin;
            rappelBranche = true;
        }

        private static void DebrancherLesCrochets()
        {
            RenderPipelineManager.beginCameraRendering -= CrochetDeDebut;
            RenderPipelineManager.endCameraRendering -= CrochetDeFin;
            rappelBranche = false;
        }
        /// <summary>
        /// Au début du rendu de chaque caméra : pour la caméra de vitrine, suspend tout rendu UI sauf les
        /// vitrines qu'elle dessine ; pour les autres caméras, suspend les rendus routés.
        /// </summary>
        private static void AuDebutDuRendu(ScriptableRenderContext contexte, Camera enCours)
        {
            // Each camera starts with everything restored; nothing is suspended when no routing
            // exists or the camera is null.
            Restituer();
            if (Routages.Count == 0 || enCours == null)
            {
                return;
            }
            Relever();
            // For the drawing showcase camera, every scanned UI renderer except its own set is
            // hidden; every other camera hides the routed renderers instead.
            if (dessineParLaVitrine && camera != null && enCours == camera)
            {
                SuspendreToutSaufLesVitrines(enCours.cullingMask);
                return;
            }
            for (int i = 0; i < RendusRoutes.Count; i++)
            {
                Renderer rendu = RendusRoutes[i];
                // Disabled or already forced-off renderers are skipped so restoring cannot switch
                // on something turned off elsewhere.
                if (rendu == null || !rendu.enabled || rendu.forceRenderingOff)
                {
                    continue;
                }
                rendu.forceRenderingOff = true;
                Suspendus.Add(rendu);
            }
        }

        /// <summary>
        /// Restitue les rendus suspendus pour la caméra qui vient d'être rendue.
        /// </summary>
        private static void ALaFinDuRendu(ScriptableRenderContext contexte, Camera enCours)
        {
            Restituer();
        }
        /// <summary>
        /// Collecte, une fois par image, les rendus atteints par chaque routage encore valide et les
        /// racines à balayer.
        /// </summary>
        private static void Relever()
        {
            // In play mode the survey is shared by all cameras rendered in the same frame.
            if (Application.isPlaying && imageDuReleve == Time.frameCount)
            {
                return;
            }
            imageDuReleve = Time.frameCount;
            RendusRoutes.Clear();
            DessinesParLaVitrine.Clear();
            RacinesDeBalayage.Clear();
            for (int i = 0; i < Routages.Count; i++)
            {
                Routage routage = Routages[i];
                if (!Vivant(routage))
                {
                    continue;
                }
                // Only routings whose canvas camera is the current host feed the drawn set;
                // routings on other cameras are suspended everywhere.
                bool exception = dessineParLaVitrine && routage.source != null && routage.source == source;
                // Only active objects are collected.
                routage.racine.GetComponentsInChildren(false, tampon);
                for (int j = 0; j < tampon.Count; j++)
                {
                    Renderer rendu = tampon[j];
                    if (rendu == null)
                    {
                        continue;
                    }
                    RendusRoutes.Add(rendu);
                    if (exception)
                    {
                        DessinesParLaVitrine.Add(rendu);
                    }
                }
                if (routage.canevas != null && !RacinesDeBalayage.Contains(routage.canevas))
                {
                    RacinesDeBalayage.Add(routage.canevas);
                }
            }
            tampon.Clear();
            // The modal layer root is added so the showcase camera hides modal UI as well.
            Transform modale = UI2CoucheModale.RacineDeLaCouche;
            if (modale != null && !RacinesDeBalayage.Contains(modale))
            {
                RacinesDeBalayage.Add(modale);
            }
        }

        /// <summary>
        /// Pendant la caméra de vitrine, éteint tout rendu UI allumé du masque sauf les vitrines exceptées.
        /// </summary>
        private static void SuspendreToutSaufLesVitrines(int masque)
        {
            for (int i = 0; i < RacinesDeBalayage.Count; i++)
            {
                Transform racine = RacinesDeBalayage[i];
                if (racine == null)
                {
                    continue;
                }
                racine.GetComponentsInChildren(false, tampon);
                for (int j = 0; j < tampon.Count; j++)
                {
                    Renderer rendu = tampon[j];
                    // The layer test keeps only renderers this camera would draw; example: layer 5
                    // needs bit 32 in the mask.
                    if (rendu == null || !rendu.enabled || rendu.forceRenderingOff
                        || (masque & (1 << rendu.gameObject.layer)) == 0 || DessinesParLaVitrine.Contains(rendu))
                    {
                        continue;
                    }
                    rendu.forceRenderingOff = true;
                    Suspendus.Add(rendu);
                }
            }
            tampon.Clear();
        }

        private static void Restituer()
        {
            if (Suspendus.Count == 0)
            {
                return;
            }

            for (int i = 0; i < Suspendus.Count; i++)
            {
                // Destroyed renderers are skipped but still dropped from the list.
                if (Suspendus[i] != null)
                {
                    Suspendus[i].forceRenderingOff = false;
                }
            }
            Suspendus.Clear();
        }

        /// <summary>Tests: état pur, sans caméra Unity ni rendu.</summary>
        public static void ReinitialiserPourTests()
        {
            // Routings are emptied before Demonter so the class returns to its unmounted state.
            Routages.Clear();
            Demonter();
            DebrancherLesCrochets();
        }

        /// <summary>
        /// Per-owner record; canevas and source are derived from racine by ResoudreLeCanevas.
        /// </summary>
        private sealed class Routage
        {
            public Object proprietaire;
            public Transform racine;
            public Transform canevas;
            public Camera source;
        }
    }
}
