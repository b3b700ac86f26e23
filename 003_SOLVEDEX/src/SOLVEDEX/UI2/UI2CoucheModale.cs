/*
 * Moves a UI screen root out of its host canvas and places it under a separate overlay canvas,
 * drawn by its own camera that renders after the host camera in the URP camera stack. Accorder
 * runs on every rebuild. It either keeps the current hosting and only re-syncs geometry, or it
 * returns the previous roots with Rendre, builds the layer with Assurer, AssurerLaCamera and
 * InsererDansLaPile, and reparents the new roots. There are two modes. In "modale" mode one screen
 * root sits directly under the stage. In "composition" mode several roots each sit under a support
 * that copies their original parent's world geometry. While the layer camera renders, callbacks
 * disable the host's canvases and force its renderers off, then restore them. Demonter undoes the
 * hosting, the hooks, the stack entry and the created objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static class UI2CoucheModale
    {
        /// <summary>
        /// Prefix used in every log line this class writes.
        /// </summary>
        public const string Tag = "UI2_COUCHE_MODALE";
        public const string MarqueR5C = "r5c-1";

        /// <summary>
        /// Setting key read by Demandee; with a default of 1, a missing setting means hosting is
        /// enabled.
        /// </summary>
        public const string SuffixeDeReglage = "TARDIF";

        public const string NomDeLaCouche = "UI2CoucheModale";
        public const string NomDeLaCamera = "CameraUI2Modale";

        /// <summary>
        /// Name given to each support object created by HebergerSousUnSupport.
        /// </summary>
        public const string NomDuSupport = "SupportDeRacine";
        /// <summary>
        /// Refusal detail logged when a root's parent is not a RectTransform, so no support
        /// geometry can be copied.
        /// </summary>
        public const string RefusSansRepereDOrigine = "racine-sans-repere-d-origine";
        public const string SuffixeHebergementClair = "HEBERGER_CLAIR";

        /// <summary>
        /// The layer object: RectTransform, Canvas, CanvasScaler and GraphicRaycaster. It is
        /// created lazily in Assurer and destroyed by DemonterModal; null means the layer is down.
        /// </summary>
        private static GameObject objetCouche;
        /// <summary>
        /// Child of the layer that receives hosted roots (modal mode) or their supports
        /// (composition mode). In modal mode Suivre copies the original parent's anchors, pivot,
        /// scale and rotation onto it.
        /// </summary>
        private static RectTransform etageDeTremblement;
        private static Camera camera;
        /// <summary>
        /// Root canvas of the hosted screen's source. Its child canvases and renderers are
        /// suspended while the layer camera renders.
        /// </summary>
        private static Canvas canevasHote;
        /// <summary>
        /// Flags that keep the legacy camera callbacks and the render pipeline hooks from being
        /// subscribed twice or unsubscribed when absent.
        /// </summary>
        private static bool rappelCameraBranche;
        private static bool rappelDeRenduBranche;
        /// <summary>
        /// In modal mode, the single hosted root. In composition mode, the first requested root.
        /// The two public properties split on compositionHebergee so each exposes it only in its
        /// own mode.
        /// </summary>
        private static RectTransform ecranHeberge;
        private static bool compositionHebergee;
        /// <summary>
        /// Where the modal root goes back to in Rendre. In composition mode these are copied from
        /// the first recorded entry so that Suivre's guard and DemonterPourEcran still have a
        /// parent to check.
        /// </summary>
        private static Transform parentDOrigine;
        private static int indexDOrigine;
        /// <summary>
        /// The original parent as a RectTransform. Suivre does nothing while this is null, so a
        /// parent that is a plain Transform disables geometry tracking.
        /// </summary>
        private static RectTransform shakeMemorise;
        /// <summary>
        /// The stack list the layer camera was inserted into, and that stack's base camera.
        /// RangDansLaPile reports -1 unless both are set.
        /// </summary>
        private static List<Camera> pileDInsertion;
        private static Camera proprietaireDeLaPile;

        /// <summary>
        /// Parallel lists: entry i of the states is the enabled flag canvas i had before it was
        /// suspended.
        /// </summary>
        private static readonly List<Canvas> CanevasSuspendus = new List<Canvas>();
        private static readonly List<bool> EtatsDesCanevasSuspendus = new List<bool>();
        private static readonly List<Renderer> RendusDuFondSuspendus = new List<Renderer>();
        /// <summary>
        /// Reusable buffer filled from the host canvas each render and cleared afterwards. Only
        /// RendusDuFondSuspendus keeps the renderers actually forced off.
        /// </summary>
        private static readonly List<Renderer> tamponDesRendusDuFond = new List<Renderer>();
        private static readonly List<RacineHebergee> RacinesComposees = new List<RacineHebergee>();
        /// <summary>
        /// Last teardown reason. DemonterModal logs only when the reason changes, so a refusal
        /// repeated on every rebuild is logged once.
        /// </summary>
        private static string derniereRaison = string.Empty;
        private static readonly List<Graphic> piecesDeplacees = new List<Graphic>();
        /// <summary>
        /// The hooks are stored once so the same delegates are used for both += and -=.
        /// </summary>
        private static readonly System.Action<ScriptableRenderContext, Camera> CrochetDeSuspension = SuspendreLesRendusDuFond;
        private static readonly System.Action<ScriptableRenderContext, Camera> CrochetDeRestitution = RetablirLesRendusDuFond;

        /// <summary>
        /// Decalage du rang de tri par rapport au Canvas hote.
        /// </summary>
        public const int CransAuDessusDeLHote = 40;

        /// <summary>Ecart de profondeur de la camera de la couche au-dessus de la camera hote.</summary>
        public const float EcartDeProfondeur = 0.5f;

        /// <summary>Raison de refus quand la pile n'a pas de camera de base.</summary>
        public const string RefusSansPile = "aucune-pile-de-camera-de-base";

        /// <summary>
        /// Returns null in composition mode, so callers asking for the modal root never receive a
        /// composition root.
        /// </summary>
        public static RectTransform EcranHeberge
        {
            get { return compositionHebergee ? null : ecranHeberge; }
        }

        public static RectTransform RacineComposeeHebergee
        {
            get { return compositionHebergee ? ecranHeberge : null; }
        }
        public static Camera CameraDeLaCouche { get { return camera; } }
        public static Transform RacineDeLaCouche { get { return objetCouche != null ? objetCouche.transform : null; } }

        /// <summary>
        /// Threshold 0.5 on a setting that defaults to 1; for example a value of 0 turns the layer
        /// off and Accorder tears it down.
        /// </summary>
        public static bool Demandee
        {
            get { return UI2Verre.Reglage(SuffixeDeReglage, 1f) >= 0.5f; }
        }

        public static bool HebergementClairDemande
        {
            get { return UI2Verre.Reglage(SuffixeHebergementClair, 1f) >= 0.5f; }
        }

        /// <summary>
        /// Consomme a chaque rebuild par la sonde du verre. Renvoie le nombre de racines
        /// hebergees sous la couche, 0 si l'ecran reste chez lui.
        /// </summary>
        public static int Accorder(bool actif)
        {
            // Each refusal tears the layer down and returns 0, so a failed rebuild never leaves a
            // half-hosted screen.
            if (!actif) { Demonter("chaine-eteinte"); return 0; }
            if (!Demandee) { Demonter("levier-TARDIF-a-zero"); return 0; }

            RectTransform racine;
            bool composee;
            // Composition roots take priority. The first one is the reference used to find the
            // host canvas and camera below.
            if (UI2VitreInset.TryGetRacinesDeComposition(out List<RectTransform> racinesDemandees, out string motifGroupe))
            {
                racine = racinesDemandees[0];
                composee = true;
            }
            else
            {
                // Only "aucune-source-composee" falls back to single-screen hosting; any other
                // reason from the composition source is treated as a refusal.
                if (motifGroupe != "aucune-source-composee") { Demonter(motifGroupe); return 0; }
                composee = false;
                racinesDemandees = null;
                UI2VerreRectEcran detecteur = UI2VerreRectEcran.PorteurActif;
                if (detecteur == null) { Demonter("aucun-porteur-recense"); return 0; }
                // A carrier reported as clear is left in place unless clear hosting is requested
                // through its own setting.
                if (detecteur.EstClair && !HebergementClairDemande)
                {
                    Demonter("porteur-clair-la-surface-rend-le-verre");
                    return 0;
                }
                racine = RacineDEcran(detecteur.transform);
                if (racine == null) { Demonter("racine-d-ecran-introuvable"); return 0; }
            }

            // Fast path when the same set of composition roots is already hosted (order ignored by
            // MemeEnsemble): only the supports are re-synced, unless an original parent has gone
            // inactive.
            if (composee && compositionHebergee && MemeEnsemble(racinesDemandees))
            {
                if (!ParentDOrigineVivant()) { Demonter("ecran-hote-inactif"); return 0; }
                Suivre();
                return RacinesComposees.Count;
            }
            // Fast path for modal mode: the same root is already hosted in the same mode, so only
            // the stage geometry is re-synced.
            if (!composee && ReferenceEquals(racine, ecranHeberge) && compositionHebergee == composee)
            {
                if (!ParentDOrigineVivant()) { Demonter("ecran-hote-inactif"); return 0; }
                Suivre();
                return 1;
            }

            // Any other change returns the currently hosted roots first, so at most one hosting
            // exists at a time.
            if (ecranHeberge != null || RacinesComposees.Count > 0) Rendre();

            // The layer camera copies the host root canvas's worldCamera, so hosting is refused
            // when no such camera exists.
            Canvas source = racine.GetComponentInParent<Canvas>();
            Canvas racineDeLaSource = source != null ? source.rootCanvas : null;
            if (racineDeLaSource == null || racineDeLaSource.worldCamera == null)
            { Demonter("aucune-camera-hote"); return 0; }

            // Assurer can fail when the camera cannot be placed in a stack; the teardown then also
            // removes the camera it created.
            if (!Assurer(racineDeLaSource) || objetCouche == null)
            { Demonter("couche-non-construite"); return 0; }

            compositionHebergee = composee;
            if (compositionHebergee)
            {
                // Parents that drive layout are rebuilt first so each root's laid-out local
                // position is final before it is detached; SetParent with false then keeps those
                // local values under its support.
                for (int i = 0; i < racinesDemandees.Count; i++)
                {
                    RectTransform parentImmediat = racinesDemandees[i] != null ? racinesDemandees[i].parent as RectTransform : null;
                    if (parentImmediat != null && parentImmediat.GetComponent<ILayoutController>() != null)
                        LayoutRebuilder.ForceRebuildLayoutImmediate(parentImmediat);
                }
                // Each root's parent and sibling index are recorded before it moves, in request
                // order. Rendre relies on this order when it walks the list backwards.
                for (int i = 0; i < racinesDemandees.Count; i++)
                {
                    RectTransform original = racinesDemandees[i];
                    var hebergee = new RacineHebergee
                    {
                        rect = original,
                        parent = original.parent,
                        index = original.GetSiblingIndex()
                    };
                    // Returns null and leaves the root in place when its parent is not a
                    // RectTransform; the entry is still recorded, with a null support.
                    hebergee.support = HebergerSousUnSupport(original, etageDeTremblement);
                    RacinesComposees.Add(hebergee);
                }
                // Setting ecranHeberge in composition mode makes EtatAuDeclic and
                // RacineComposeeHebergee report the hosting.
                ecranHeberge = racinesDemandees[0];
                UI2Menus.InvaliderRecouvrement();
                parentDOrigine = RacinesComposees[0].parent;
                indexDOrigine = RacinesComposees[0].index;
                // Must be non-null, or Suivre returns early and the supports are never re-synced.
                shakeMemorise = parentDOrigine as RectTransform;
                Suivre();
                Journaliser("hebergee mode=composition racines=" + RacinesComposees.Count);
                return RacinesComposees.Count;
            }

            // Parent and index are captured before SetParent changes them.
            parentDOrigine = racine.parent;
            indexDOrigine = racine.GetSiblingIndex();
            shakeMemorise = parentDOrigine as RectTransform;

            // L'ecran passe sous la couche en gardant son propre Canvas.
            racine.SetParent(etageDeTremblement, false);
            ecranHeberge = racine;
            UI2Menus.InvaliderRecouvrement();
            Suivre();
            Journaliser("hebergee mode=modale racine=" + racine.name);
            return 1;
        }

        /// <summary>
        /// In composition mode every recorded parent must exist and be active in the hierarchy. In
        /// modal mode the single parent must be active. With nothing hosted the result is true;
        /// with a hosted root but no recorded parent it is false.
        /// </summary>
        public static bool ParentDOrigineVivant()
        {
            for (int i = 0; i < RacinesComposees.Count; i++)
            {
                Transform parent = RacinesComposees[i].parent;
                if (parent == null || !parent.gameObject.activeInHierarchy) return false;
            }
            if (RacinesComposees.Count > 0) return true;
            if (parentDOrigine == null) return ecranHeberge == null;
            return parentDOrigine.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// L'enfant direct du <c>shakeRoot</c> qui contient <paramref name="depuis"/>, ou, si
        /// l'ecran vit deja sous la couche, l'enfant direct de l'etage ou d'un support.
        /// </summary>
        public static RectTransform RacineDEcran(Transform depuis)
        {
            // Returns null when there is no UIManager or shakeRoot, which makes Accorder refuse
            // with "racine-d-ecran-introuvable".
            UIManager manager = Singleton<UIManager>.Instance;
            Transform racineDEcrans = manager != null ? manager.shakeRoot : null;
            if (racineDEcrans == null) return null;
            // First pass: climb until the current node's parent is shakeRoot; that node is the
            // screen root. A chain A under B under shakeRoot returns B.
            Transform scan = depuis;
            while (scan != null)
            {
                if (ReferenceEquals(scan.parent, racineDEcrans)) return scan as RectTransform;
                scan = scan.parent;
            }
            // Second pass, used once the screen already lives under the layer: the root is the
            // ancestor directly under the stage or under one of the recorded supports.
            scan = depuis;
            while (scan != null)
            {
                if (etageDeTremblement != null)
                {
                    if (ReferenceEquals(scan.parent, etageDeTremblement) || EstUnSupport(scan.parent))
                        return scan as RectTransform;
                }
                scan = scan.parent;
            }
            return null;
        }

        /// <summary>
        /// Climbs to the nearest support that has an origin and returns the menu at or above that
        /// origin, including inactive ones. This maps a node hosted in the layer back to the screen
        /// it came from; it returns null outside any support.
        /// </summary>
        public static UI2MenuBase EcranDOrigineDe(Transform noeud)
        {
            for (Transform scan = noeud; scan != null; scan = scan.parent)
            {
                scan.TryGetComponent(out UI2SupportHeberge support);
                if (support != null && support.origine != null)
                    return support.origine.GetComponentInParent<UI2MenuBase>(true);
            }
            return null;
        }

        /// <summary>
        /// Appends to pieces, without clearing it, the active Graphics under the layer that belong
        /// to ecran by origin but are no longer under ecran's own transform, that is, those moved
        /// into the layer.
        /// </summary>
        public static void AjouterPiecesDeplacees(UI2MenuBase ecran, List<Graphic> pieces)
        {
            if (objetCouche == null) return;
            objetCouche.GetComponentsInChildren(false, piecesDeplacees);
            foreach (Graphic piece in piecesDeplacees)
            {
                if (!piece.transform.IsChildOf(ecran.transform) && EcranDOrigineDe(piece.transform) == ecran)
                    pieces.Add(piece);
            }
        }

        /// <summary>
        /// Linear reference search over the recorded supports; a null node is never a support.
        /// </summary>
        private static bool EstUnSupport(Transform noeud)
        {
            if (noeud == null) return false;
            for (int i = 0; i < RacinesComposees.Count; i++)
                if (ReferenceEquals(RacinesComposees[i].support, noeud)) return true;
            return false;
        }

        /// <summary>
        /// Any canvases still suspended belong to the previous host, so they are restored before
        /// canevasHote is replaced.
        /// </summary>
        private static bool Assurer(Canvas racine)
        {
            RetablirLesCanevasDuFond();
            canevasHote = racine;

            if (objetCouche == null)
            {
                // The layer object is kept out of scene saves and, in play mode, survives scene
                // loads.
                objetCouche = new GameObject(
                    NomDeLaCouche,
                    typeof(RectTransform),
                    typeof(Canvas),
                    typeof(CanvasScaler),
                    typeof(GraphicRaycaster))
                {
                    hideFlags = HideFlags.DontSave,
                };
                if (Application.isPlaying) Object.DontDestroyOnLoad(objetCouche);
                // A negative result leaves the object on its default layer.
                int calque = UI2Build.ResolveMenuLayer();
                if (calque >= 0) objetCouche.layer = calque;
            }

            if (etageDeTremblement == null)
            {
                etageDeTremblement = new GameObject(
                    "Tremblement",
                    typeof(RectTransform))
                { hideFlags = HideFlags.DontSave, layer = objetCouche.layer }
                    .GetComponent<RectTransform>();
                etageDeTremblement.SetParent(objetCouche.transform, false);
            }
            // Etage etire sur la couche, pivot central.
            etageDeTremblement.anchorMin = Vector2.zero;
            etageDeTremblement.anchorMax = Vector2.one;
            etageDeTremblement.offsetMin = Vector2.zero;
            etageDeTremblement.offsetMax = Vector2.zero;
            etageDeTremblement.pivot = new Vector2(0.5f, 0.5f);

            // The camera must be in a stack before the canvas is pointed at it; on failure Assurer
            // returns false and the canvas settings are left unchanged.
            if (!AssurerLaCamera(racine.worldCamera)) return false;

            // Meme geometrie, meme canal de rendu que l'hote.
            Canvas couche = objetCouche.GetComponent<Canvas>();
            couche.renderMode = racine.renderMode;
            couche.worldCamera = camera;
            couche.planeDistance = racine.planeDistance;
            couche.pixelPerfect = racine.pixelPerfect;
            couche.additionalShaderChannels = racine.additionalShaderChannels;
            couche.sortingLayerID = racine.sortingLayerID;
            // Sorting order is the host's plus 40; for example, a host at 10 gives the layer 50.
            couche.sortingOrder = racine.sortingOrder + CransAuDessusDeLHote;
            RecopierLeScaler(objetCouche.GetComponent<CanvasScaler>(), racine.GetComponent<CanvasScaler>());
            // Copied after the scaler settings so the layer starts with the host's current scale
            // factor.
            couche.scaleFactor = racine.scaleFactor;
            objetCouche.SetActive(true);
            return true;
        }

        private static bool AssurerLaCamera(Camera hote)
        {
            // Created once and reused by later calls; only DemonterModal or ReinitialiserPourTests
            // destroy it.
            if (camera == null)
            {
                var porteuse = new GameObject(NomDeLaCamera, typeof(Camera)) { hideFlags = HideFlags.DontSave };
                if (Application.isPlaying) Object.DontDestroyOnLoad(porteuse);
                camera = porteuse.GetComponent<Camera>();
            }
            if (!rappelCameraBranche)
            {
                Camera.onPreCull += SuspendreLesCanevasDuFond;
                Camera.onPostRender += RetablirLesCanevasDuFond;
                rappelCameraBranche = true;
            }
            // Called on every pass; BrancherLeRenduDuFond removes its hooks before adding them, so
            // this never stacks duplicates.
            BrancherLeRenduDuFond();
            // CopyFrom takes the host's settings, including its culling mask. The lines after
            // override what must differ: for example, a host at depth 1 gives 1.5. Clearing
            // nothing keeps the host's image under the layer.
            camera.CopyFrom(hote);
            camera.transform.SetPositionAndRotation(hote.transform.position, hote.transform.rotation);
            camera.depth = hote.depth + EcartDeProfondeur;
            camera.clearFlags = CameraClearFlags.Nothing;
            camera.allowMSAA = false;
            camera.targetTexture = null;
            camera.enabled = true;

            // When no stack accepts the camera, it stays created and enabled; the caller's
            // Demonter is what removes it.
            if (!InsererDansLaPile(hote))
            {
                Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC " + Tag + " detail=" + RefusSansPile +
                    " consequence=modale-non-hebergee-elle-reste-chez-elle");
                return false;
            }
            UI2VerreDepoli observateur = UI2Verre.Installer(camera);
            // A null observer leaves the camera registered without the late flag.
            if (observateur != null) observateur.EstTardive = true;
            return true;
        }

        /// <summary>
        /// Pose la camera de la couche en overlay dans la pile de la camera de base hote, ou
        /// juste apres l'hote dans la pile de base qui le contient.
        /// </summary>
        private static bool InsererDansLaPile(Camera hote)
        {
            // The layer camera is made an overlay without post-processing. DonneesDe adds the URP
            // data component when missing, including on the host.
            if (camera == null || hote == null) return false;
            UniversalAdditionalCameraData donnees = DonneesDe(camera);
            if (donnees == null) return false;
            donnees.renderType = CameraRenderType.Overlay;
            donnees.renderPostProcessing = false;
            UniversalAdditionalCameraData donneesHote = DonneesDe(hote);
            // Base host: append at the end of its own stack; for example, stack [A, B] is passed
            // index 2 and becomes [A, B, layer].
            if (donneesHote != null && donneesHote.renderType == CameraRenderType.Base)
                return Poser(hote, donneesHote.cameraStack, donneesHote.cameraStack.Count);
            // Overlay host: search every camera, inactive ones included, for a base stack
            // containing the host and insert right after it; host at index 1 gives index 2.
            // Returns false when no base stack contains the host.
            Camera[] cameras = Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                UniversalAdditionalCameraData donneesBase = DonneesDe(cameras[i]);
                if (donneesBase == null || donneesBase.renderType != CameraRenderType.Base) continue;
                int rang = donneesBase.cameraStack.IndexOf(hote);
                if (rang >= 0) return Poser(cameras[i], donneesBase.cameraStack, rang + 1);
            }
            return false;
        }

        private static bool Poser(Camera proprietaire, List<Camera> pile, int index)
        {
            if (pile == null) return false;
            // The camera is removed from the previous stack and from the target first, so it
            // appears only once. For example, [A, layer, B] asked for index 3 becomes [A, B], the
            // index is clamped to 2, and the result is [A, B, layer].
            if (pileDInsertion != null) pileDInsertion.Remove(camera);
            pile.Remove(camera);
            index = Mathf.Clamp(index, 0, pile.Count);
            pile.Insert(index, camera);
            pileDInsertion = pile;
            proprietaireDeLaPile = proprietaire;
            return true;
        }

        private static void RetirerDeLaPile()
        {
            if (pileDInsertion != null)
            {
                pileDInsertion.Remove(camera);
                pileDInsertion = null;
            }
            proprietaireDeLaPile = null;
        }

        /// <summary>
        /// Adds the component when missing, so this returns null only for a null camera.
        /// </summary>
        private static UniversalAdditionalCameraData DonneesDe(Camera cible)
        {
            if (cible == null) return null;
            UniversalAdditionalCameraData donnees = cible.GetComponent<UniversalAdditionalCameraData>();
            return donnees != null ? donnees : cible.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }

        public static int RangDansLaPile
        {
            get
            {
                return pileDInsertion != null && camera != null && proprietaireDeLaPile != null
                    ? pileDInsertion.IndexOf(camera)
                    : -1;
            }
        }

        private static void SuspendreLesCanevasDuFond(Camera enCours)
        {
            // Acts only for the layer camera. The non-empty check keeps a second pre-cull from
            // overwriting the saved states before they are restored.
            if (!ReferenceEquals(enCours, camera) || canevasHote == null || CanevasSuspendus.Count != 0) return;
            // Every canvas under the host root, inactive ones and the root itself included, is
            // disabled, and its previous enabled flag is recorded at the same index.
            foreach (Canvas canevas in canevasHote.GetComponentsInChildren<Canvas>(true))
            {
                if (canevas == null) continue;
                CanevasSuspendus.Add(canevas);
                EtatsDesCanevasSuspendus.Add(canevas.enabled);
                canevas.enabled = false;
            }
        }

        private static void RetablirLesCanevasDuFond(Camera enCours)
        {
            if (ReferenceEquals(enCours, camera)) RetablirLesCanevasDuFond();
        }

        /// <summary>
        /// Restores each canvas to its own recorded flag, skipping destroyed ones, then empties
        /// both lists so the next suspension can run.
        /// </summary>
        private static void RetablirLesCanevasDuFond()
        {
            for (int i = 0; i < CanevasSuspendus.Count; i++)
            {
                Canvas canevas = CanevasSuspendus[i];
                if (canevas != null) canevas.enabled = EtatsDesCanevasSuspendus[i];
            }
            CanevasSuspendus.Clear();
            EtatsDesCanevasSuspendus.Clear();
        }

        private static void BrancherLeRenduDuFond()
        {
            RenderPipelineManager.beginCameraRendering -= CrochetDeSuspension;
            RenderPipelineManager.endCameraRendering -= CrochetDeRestitution;
            RenderPipelineManager.beginCameraRendering += CrochetDeSuspension;
            RenderPipelineManager.endCameraRendering += CrochetDeRestitution;
            rappelDeRenduBranche = true;
        }

        /// <summary>
        /// Also restores renderers still forced off, so unhooking never leaves host content hidden.
        /// </summary>
        private static void DebrancherLeRenduDuFond()
        {
            RenderPipelineManager.beginCameraRendering -= CrochetDeSuspension;
            RenderPipelineManager.endCameraRendering -= CrochetDeRestitution;
            rappelDeRenduBranche = false;
            RetablirLesRendusDuFond();
        }

        private static void SuspendreLesRendusDuFond(ScriptableRenderContext contexte, Camera enCours)
        {
            // Any leftover suspension is undone first, so a render without a matching end hook
            // cannot accumulate entries.
            RetablirLesRendusDuFond();
            // Only the layer camera in modal mode suspends anything; composition mode leaves host
            // renderers alone.
            if (camera == null || canevasHote == null || compositionHebergee || !ReferenceEquals(enCours, camera)) return;
            int masque = camera.cullingMask;
            canevasHote.GetComponentsInChildren(false, tamponDesRendusDuFond);
            for (int i = 0; i < tamponDesRendusDuFond.Count; i++)
            {
                Renderer rendu = tamponDesRendusDuFond[i];
                // Renderers that are already disabled or forced off are skipped, so restoring
                // never turns on one that was off for another reason.
                if (rendu == null || !rendu.enabled || rendu.forceRenderingOff) continue;
                // Only renderers on a layer inside this camera's culling mask, copied from the
                // host, would be drawn again here. For example, layer 5 tests bit 32.
                if ((masque & (1 << rendu.gameObject.layer)) == 0) continue;
                rendu.forceRenderingOff = true;
                RendusDuFondSuspendus.Add(rendu);
            }
            tamponDesRendusDuFond.Clear();
        }

        private static void RetablirLesRendusDuFond(ScriptableRenderContext contexte, Camera enCours)
        {
            if (ReferenceEquals(enCours, camera)) RetablirLesRendusDuFond();
        }

        private static void RetablirLesRendusDuFond()
        {
            if (RendusDuFondSuspendus.Count == 0) return;
            for (int i = 0; i < RendusDuFondSuspendus.Count; i++)
            {
                if (RendusDuFondSuspendus[i] != null) RendusDuFondSuspendus[i].forceRenderingOff = false;
            }
            RendusDuFondSuspendus.Clear();
        }

        public static int RendusDuFondSuspendusMaintenant
        {
            get { return RendusDuFondSuspendus.Count; }
        }

        /// <summary>
        /// True only in modal mode when the layer camera is live, hooked, placed in a stack under
        /// an active render pipeline and clears depth, and only for a node that is outside the
        /// layer but under the host root canvas.
        /// </summary>
        public static bool PeintureTardiveSansTraversee(Transform noeud)
        {
            if (noeud == null || compositionHebergee || objetCouche == null || camera == null || canevasHote == null
                || !camera.isActiveAndEnabled || !rappelDeRenduBranche || RangDansLaPile < 0
                || GraphicsSettings.currentRenderPipeline == null)
                return false;
            UniversalAdditionalCameraData donnees = camera.GetComponent<UniversalAdditionalCameraData>();
            if (donnees == null || !donnees.clearDepth) return false;
            if (noeud.IsChildOf(objetCouche.transform)) return false;
            Canvas canevas = noeud.GetComponentInParent<Canvas>(true);
            return canevas != null && canevas.rootCanvas == canevasHote;
        }

        /// <summary>
        /// A graphic counts as painted by the layer when its root canvas is the layer's own canvas
        /// object.
        /// </summary>
        public static bool EstPeinteParLaCouche(Graphic piece)
        {
            if (piece == null || objetCouche == null) return false;
            Canvas canevas = piece.canvas;
            return canevas != null && canevas.rootCanvas != null && canevas.rootCanvas.gameObject == objetCouche;
        }

        private static void Suivre()
        {
            if (etageDeTremblement == null || shakeMemorise == null) return;
            // Composition mode re-syncs each support with its own recorded parent instead of
            // moving the stage.
            if (compositionHebergee && RacinesComposees.Count > 0)
            {
                SuivreLesRacinesComposees();
                return;
            }
            if (!compositionHebergee)
            {
                etageDeTremblement.anchorMin = shakeMemorise.anchorMin;
                etageDeTremblement.anchorMax = shakeMemorise.anchorMax;
                etageDeTremblement.pivot = shakeMemorise.pivot;
                etageDeTremblement.offsetMin = shakeMemorise.offsetMin;
                etageDeTremblement.offsetMax = shakeMemorise.offsetMax;
                etageDeTremblement.localScale = shakeMemorise.localScale;
                etageDeTremblement.localRotation = shakeMemorise.localRotation;
                return;
            }
            // Reached in composition mode when no roots are recorded; the stage then takes the
            // original parent's world geometry.
            AccorderLeSupport(etageDeTremblement, shakeMemorise);
        }

        /// <summary>
        /// Place <paramref name="racine"/> sous un support cree dans <paramref name="etage"/>, qui
        /// reprend la geometrie de son parent d'origine.
        /// </summary>
        public static RectTransform HebergerSousUnSupport(RectTransform racine, RectTransform etage)
        {
            if (racine == null || etage == null) return null;
            // Without a RectTransform parent there is no rectangle to reproduce, so the root is
            // left where it is and null is returned.
            if (!(racine.parent is RectTransform origine) || origine == null)
            {
                Debug.LogError("[BBBUI2] UI2_VERRE_ECHEC " + Tag +
                    " detail=" + RefusSansRepereDOrigine + " racine=" + racine.name +
                    " consequence=racine-non-hebergee-elle-reste-chez-elle");
                return null;
            }
            var objetSupport = new GameObject(NomDuSupport, typeof(RectTransform))
            {
                hideFlags = HideFlags.DontSave,
                layer = etage.gameObject.layer,
            };
            var support = objetSupport.GetComponent<RectTransform>();
            UI2SupportHeberge support_de_carte = objetSupport.AddComponent<UI2SupportHeberge>();
            support_de_carte.origine = origine;
            // The support is parented before its geometry is set, because AccorderLeSupport
            // divides by the support parent's world scale.
            support.SetParent(etage, false);
            AccorderLeSupport(support, origine);
            // With worldPositionStays false the root keeps its local layout, now relative to a
            // support that matches its old parent.
            racine.SetParent(support, false);
            return support;
        }

        /// <summary>Ancre scale rotation taille du parent source, mesuré en world space.</summary>
        public static void AccorderLeSupport(RectTransform support, RectTransform origine)
        {
            if (support == null || origine == null) return;
            // Zero anchors make sizeDelta equal the rectangle size, and world position and
            // rotation are copied directly.
            support.anchorMin = Vector2.zero;
            support.anchorMax = Vector2.zero;
            support.pivot = origine.pivot;
            support.sizeDelta = origine.rect.size;
            support.position = origine.position;
            support.rotation = origine.rotation;
            // The local scale is the origin's world scale divided by the new parent's world scale,
            // so world scales match. For example, 2 over 0.5 gives 4.
            Vector3 scaleParent = support.parent != null ? support.parent.lossyScale : Vector3.one;
            Vector3 scaleOrigine = origine.lossyScale;
            support.localScale = new Vector3(
                RapportSur(scaleOrigine.x, scaleParent.x),
                RapportSur(scaleOrigine.y, scaleParent.y),
                RapportSur(scaleOrigine.z, scaleParent.z));
        }

        private static bool MemeEnsemble(IReadOnlyList<RectTransform> demandees)
        {
            // Order is ignored; each requested root only has to appear somewhere among the
            // recorded ones, with equal counts.
            if (demandees == null || demandees.Count != RacinesComposees.Count) return false;
            for (int i = 0; i < demandees.Count; i++)
            {
                bool absent = true;
                for (int j = 0; j < RacinesComposees.Count; j++)
                    if (ReferenceEquals(RacinesComposees[j].rect, demandees[i])) absent = false;
                if (absent) return false;
            }
            return true;
        }

        private static void SuivreLesRacinesComposees()
        {
            for (int i = 0; i < RacinesComposees.Count; i++)
            {
                RacineHebergee source = RacinesComposees[i];
                // Entries without a support (hosting refused) or without a surviving parent are
                // skipped.
                if (source.support == null || source.parent == null) continue;
                AccorderLeSupport(source.support, source.parent as RectTransform);
            }
        }

        private static float RapportSur(float numerateur, float denominateur)
        {
            // A parent scale near zero (below 1e-6) gives 1 instead of a huge or infinite ratio.
            return Mathf.Abs(denominateur) > 0.000001f ? numerateur / denominateur : 1f;
        }

        /// <summary>
        /// Ramene les racines hebergees a leur parent et a leur rang d'origine.
        /// </summary>
        private static void Rendre()
        {
            // Captured before the state is cleared, to decide whether menus need refreshing at the
            // end.
            bool futOrdonnancee = ecranHeberge != null || RacinesComposees.Count > 0;
            RetablirLesCanevasDuFond();
            RetablirLesRendusDuFond();
            // Walks backwards so each recorded sibling index is valid again. For example, from [A,
            // B, C], A is recorded at 0, then C at 1. Restoring C at 1 gives [B, C], then A at 0
            // gives [A, B, C].
            for (int i = RacinesComposees.Count - 1; i >= 0; i--)
            {
                RacineHebergee source = RacinesComposees[i];
                if (source.rect != null && source.parent != null)
                {
                    source.rect.SetParent(source.parent, false);
                    source.rect.SetSiblingIndex(source.index);
                }
                if (source.support != null)
                {
                    // A root that could not return to its parent is lifted onto the stage first,
                    // so destroying the support does not destroy it.
                    if (source.rect != null && ReferenceEquals(source.rect.parent, source.support))
                        source.rect.SetParent(source.support.parent, false);
                    Detruire(source.support.gameObject);
                    source.support = null;
                }
            }
            bool futComposee = RacinesComposees.Count > 0;
            RacinesComposees.Clear();
            // Modal mode only; in composition mode ecranHeberge was already returned by the loop.
            if (!futComposee && ecranHeberge != null && parentDOrigine != null)
            {
                ecranHeberge.SetParent(parentDOrigine, false);
                ecranHeberge.SetSiblingIndex(indexDOrigine);
            }
            ecranHeberge = null;
            compositionHebergee = false;
            parentDOrigine = null;
            shakeMemorise = null;
            indexDOrigine = 0;
            // Only when something was hosted are menus invalidated and the top open menu brought
            // to the front.
            if (futOrdonnancee)
            {
                UI2Menus.InvaliderRecouvrement();
                UI2ScreenOrder.BringToFront(UI2Menus.SommetOuvert());
            }
        }

        public static void Demonter(string raison) { DemonterModal(raison); }

        /// <summary>
        /// Retire seulement un hebergement qui appartient a l'ecran demande.
        /// </summary>
        public static bool DemonterPourEcran(Transform ecran, string raison)
        {
            // False when no screen is given or nothing is hosted.
            if (ecran == null || ecranHeberge == null && RacinesComposees.Count == 0) return false;
            bool meme = false;
            for (int i = 0; i < RacinesComposees.Count; i++)
            {
                // Composition mode: the hosting belongs to ecran when any recorded parent is ecran
                // or lies beneath it.
                Transform owner = RacinesComposees[i].parent;
                if (owner != null && (ReferenceEquals(owner, ecran) || owner.IsChildOf(ecran)))
                {
                    meme = true;
                    break;
                }
            }
            Transform origine = parentDOrigine;
            if (origine == null && !meme) return false;
            // origine can be null here only when meme is already true, and the short-circuit then
            // skips IsChildOf.
            meme = meme || ReferenceEquals(origine, ecran) || origine.IsChildOf(ecran);
            if (!meme) return false;
            Demonter(raison);
            return true;
        }

        private static void DemonterModal(string raison)
        {
            // Read before Rendre clears ecranHeberge, so the log line below reflects whether
            // anything existed.
            bool futEngagee = ecranHeberge != null || objetCouche != null;
            // Roots return first while the layer still exists; then the hooks, stack entry, camera
            // and layer object are removed in that order.
            Rendre();
            DebrancherLeRenduDuFond();
            if (camera != null)
            {
                if (rappelCameraBranche)
                {
                    Camera.onPreCull -= SuspendreLesCanevasDuFond;
                    Camera.onPostRender -= RetablirLesCanevasDuFond;
                    rappelCameraBranche = false;
                }
                RetirerDeLaPile();
                UI2Verre.RetirerLaCamera(camera);
                var observateur = camera.GetComponent<UI2VerreDepoli>();
                if (observateur != null) Detruire(observateur);
                Detruire(camera.gameObject);
                camera = null;
            }
            canevasHote = null;
            if (objetCouche != null)
            {
                Detruire(objetCouche);
                objetCouche = null;
            }
            etageDeTremblement = null;
            if (futEngagee && raison != derniereRaison) Journaliser("demontee raison=" + raison);
            // Updated even when nothing was logged, so the same reason is not logged again on the
            // next call.
            derniereRaison = raison;
        }

        private static void Detruire(Object cible)
        {
            if (cible == null) return;
            // Destroy is deferred in play mode; outside play mode DestroyImmediate removes the
            // object at once.
            if (Application.isPlaying) Object.Destroy(cible); else Object.DestroyImmediate(cible);
        }

        /// <summary>
        /// Parite de taille : reprise de la reference de l'hote, ou valeurs par defaut sans hote.
        /// </summary>
        public static void RecopierLeScaler(CanvasScaler mien, CanvasScaler hote)
        {
            if (mien == null) return;
            // Without a host scaler, the layer uses screen-size scaling with an even width/height
            // match.
            if (hote == null)
            {
                mien.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                mien.referenceResolution = new Vector2(1920f, 1080f);
                mien.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                mien.matchWidthOrHeight = 0.5f;
                return;
            }
            mien.uiScaleMode = hote.uiScaleMode;
            mien.referenceResolution = hote.referenceResolution;
            mien.screenMatchMode = hote.screenMatchMode;
            mien.matchWidthOrHeight = hote.matchWidthOrHeight;
            mien.referencePixelsPerUnit = hote.referencePixelsPerUnit;
            mien.scaleFactor = hote.scaleFactor;
        }

        /// <summary>
        /// One-line status: setting, mode, hosted root name, camera, stack index, depth and last
        /// teardown reason.
        /// </summary>
        public static string EtatAuDeclic()
        {
            return "UI2_COUCHE_MODALE"
                + " demande=" + (Demandee ? 1 : 0)
                + " mode=" + (ecranHeberge == null
                    ? "aucun"
                    : compositionHebergee ? "composition" : "modale")
                + " hebergee=" + (ecranHeberge == null ? "aucune" : ecranHeberge.name)
                + " camera=" + (camera == null ? "aucune" : camera.name)
                + " rangPile=" + RangDansLaPile
                + " profondeur=" + (camera == null ? "-" : camera.depth.ToString("F2"))
                + " raison=" + (derniereRaison.Length == 0 ? "-" : derniereRaison);
        }
        private static void Journaliser(string quoi)
        {
            Debug.Log("[BBBUI2] " + Tag + " " + quoi);
        }
        /// <summary>
        /// Same teardown as DemonterModal without logging. It also forgets the stack references and
        /// the last reason, so the next Accorder starts from a blank state.
        /// </summary>
        public static void ReinitialiserPourTests()
        {
            Rendre();
            if (rappelCameraBranche)
            {
                Camera.onPreCull -= SuspendreLesCanevasDuFond;
                Camera.onPostRender -= RetablirLesCanevasDuFond;
                rappelCameraBranche = false;
            }
            DebrancherLeRenduDuFond();
            if (camera != null)
            {
                RetirerDeLaPile();
                UI2Verre.RetirerLaCamera(camera);
                Detruire(camera.gameObject);
                camera = null;
            }
            if (objetCouche != null)
            {
                Detruire(objetCouche);
                objetCouche = null;
            }
            etageDeTremblement = null;
            compositionHebergee = false;
            canevasHote = null;
            pileDInsertion = null;
            proprietaireDeLaPile = null;
            derniereRaison = string.Empty;
        }

        /// <summary>
        /// One hosted composition root: the root itself, its original parent and sibling index, and
        /// the support it was moved under (null when hosting was refused).
        /// </summary>
        private sealed class RacineHebergee
        {
            public RectTransform rect;
            public Transform parent;
            public int index;
            public RectTransform support;
        }
    }
}
