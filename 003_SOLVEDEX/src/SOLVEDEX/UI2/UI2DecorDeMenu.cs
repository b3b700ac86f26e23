/*
 * Keeps a self-installed, scene-persistent component that, once per frame, decides whether the
 * camera named CameraBG should draw the visible menu's background under the interface. LateUpdate
 * checks the setting, UI2Verre and the menu-state gate, then calls Brancher. Brancher saves the
 * camera's settings once, picks the background menu, splices the camera into a URP stack just
 * before the first UI camera, and sizes a world-space plate showing that menu's sprite. Any
 * refusal runs Restituer, which destroys the plate, takes the camera out of the stack and writes
 * the saved settings back. A decision is logged only when it or its reason changes.
 */
namespace SOLVEDEX.UI2
{
    using UnityEngine;
    using UnityEngine.Rendering.Universal;
    using UnityEngine.UI;

    /// <summary>
    /// Place la camera de decor sous les menus, dans la pile URP, avec le fond du menu visible.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2DecorDeMenu : MonoBehaviour
    {
        public const string Tag = "UI2_DECOR_DE_MENU";
        public const string SuffixeDeReglage = "DECORMENU";
        public const string NomCameraDecor = "CameraBG";
        public const string NomDuPorteur = "UI2DecorDeMenu";
        public const float ProfondeurDecor = 0.5f;
        public const string NomCoucheDeLaPlaque = "UI2FondMonde";
        /// <summary>
        /// FondPortable compares the background alpha with this value, so an alpha of 0.98 is
        /// rejected and 0.99 or 1 is accepted.
        /// </summary>
        public const float OpaciteMinimaleDeLaPlanche = 0.99f;

        /// <summary>
        /// Created by Installer. The static properties read through it and return defaults while it
        /// is null.
        /// </summary>
        private static UI2DecorDeMenu instance;
        private Camera decor;
        /// <summary>
        /// Set once the original camera settings have been copied into the fields below. Restituer
        /// writes them back and clears it.
        /// </summary>
        private bool memorise;
        private RenderTexture cibleDOrigine;
        private CameraClearFlags effacementDOrigine;
        private float profondeurDOrigine;
        private bool msaaDOrigine;
        private int masqueDOrigine;
        /// <summary>
        /// The URP stack list the camera was inserted into. It is kept so the camera can be removed
        /// from that same list later, and so a frame whose stack is unchanged can skip reinsertion.
        /// </summary>
        private System.Collections.Generic.List<Camera> pileDInsertion;
        private CameraRenderType typeDOrigine;
        private bool postProcessDOrigine;
        /// <summary>
        /// Tracked apart from memorise because the render type is saved only once a usable stack
        /// has been found.
        /// </summary>
        private bool typeMemorise;
        /// <summary>
        /// Static, so a stack refusal is logged once for the whole session until
        /// ReinitialiserPourTests resets it.
        /// </summary>
        private static bool refusDePileSignale;
        private bool coucheSignalee;
        private string dernierMotif = string.Empty;
        private bool derniereDecision;
        private bool aDejaDecide;
        private bool absenceSignalee;

        public const int CodeEtatMenu = 0;

        /// <summary>
        /// True only while original settings are held and the last frame's decision was open.
        /// </summary>
        public static bool DecorBranche => instance != null && instance.memorise && instance.derniereDecision;

        /// <summary>
        /// With the default of 1 the feature is on. Any stored setting below 0.5 turns it off.
        /// </summary>
        public static bool Demandee => UI2Verre.Reglage(SuffixeDeReglage, 1f) >= 0.5f;

        /// <summary>
        /// Opens only for a present manager, the menu state code and no loaded arena. For example,
        /// (true, 0, false) gives true, and (true, 0, true) gives false.
        /// </summary>
        public static bool PorteOuverte(bool gestionnairePresent, int codeEtat, bool areneChargee)
        {
            if (!gestionnairePresent)
            {
                return false;
            }

            if (codeEtat != CodeEtatMenu)
            {
                return false;
            }

            return !areneChargee;
        }

        /// <summary>
        /// Un fond n'est portable que s'il a un sprite ou un aplat declare, assez opaque.
        /// </summary>
        public static bool FondPortable(bool aUnSprite, bool aplatDeclare, float alphaDeLaPlanche)
        {
            if (!aUnSprite && !aplatDeclare)
            {
                return false;
            }

            return alphaDeLaPlanche >= OpaciteMinimaleDeLaPlanche;
        }

        /// <summary>
        /// Layer 8 gives 1 &lt;&lt; 8 = 256. A layer outside 0..31, including the -1 that
        /// NameToLayer returns for an unknown name, gives 0, an empty mask.
        /// </summary>
        public static int MasqueDeLaPlaque(int couche)
        {
            if (couche < 0 || couche > 31)
            {
                return 0;
            }

            return 1 << couche;
        }

        /// <summary>
        /// Couche choisie par nom ; negative si elle n'existe pas.
        /// </summary>
        public static int CoucheDeLaPlaque => LayerMask.NameToLayer(NomCoucheDeLaPlaque);

        /// <summary>
        /// Set only by Installer, so the gate stays closed until installation has run.
        /// </summary>
        private static bool codeDEtatVerifie;

        private static bool VerifierLeCodeDEtat()
        {
            return true;
        }

        /// <summary>
        /// Porte evaluee a chaque image : etat menu, et aucune arene chargee.
        /// </summary>
        public static bool PorteOuverteMaintenant()
        {
            if (!codeDEtatVerifie)
            {
                return false;
            }

            bool prisEnCompte = Singleton<GameManager>.InstanceExists;
            // The fallback code is never decisive: without a GameManager prisEnCompte is false and
            // PorteOuverte returns false before the code is compared.
            int etat = prisEnCompte ? (int)Singleton<GameManager>.Instance.gameState : CodeEtatMenu;
            bool arene = Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null;
            return PorteOuverte(prisEnCompte, etat, arene);
        }

        /// <summary>
        /// Runs after the first scene loads. The instance check makes a repeated call do nothing.
        /// The carrier survives scene changes and is excluded from saving.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Installer()
        {
            if (instance != null)
            {
                return;
            }

            codeDEtatVerifie = VerifierLeCodeDEtat();
            GameObject porteur = new GameObject(NomDuPorteur);
            porteur.hideFlags = HideFlags.DontSave;
            DontDestroyOnLoad(porteur);
            instance = porteur.AddComponent<UI2DecorDeMenu>();
        }

        /// <summary>
        /// Restitue les reglages de la camera et detruit le porteur.
        /// </summary>
        public static void ReinitialiserPourTests()
        {
            refusDePileSignale = false;
            revisionFond = -1;
            fondMemo = null;
            if (instance == null)
            {
                return;
            }

            // Runs before the destroy so the camera gets its settings back and the plate is
            // removed first.
            instance.Restituer();
            UI2DecorDeMenu concurrent = instance;
            // Cleared before Destroy because Destroy only takes effect at the end of the frame.
            // The static properties then report no instance at once.
            instance = null;
            if (Application.isPlaying)
            {
                Destroy(concurrent.gameObject);
            }
            else
            {
                DestroyImmediate(concurrent.gameObject);
            }
        }

        private void LateUpdate()
        {
            string motif;
            // The checks run in this order, so the logged reason is the first one that fails.
            if (!Demandee)
            {
                motif = "desarme";
            }
            else if (!UI2Verre.EstActif)
            {
                motif = "verre-eteint";
            }
            else if (!PorteOuverteMaintenant())
            {
                motif = "hors-hub";
            }
            else
            {
                motif = null;
            }

            bool ouverte = false;
            if (motif == null)
            {
                // Brancher returns null on success, or a reason string when it refuses.
                motif = Brancher();
                ouverte = motif == null;
            }

            if (!ouverte)
            {
                // Runs on every closed frame. When nothing is held, RetirerLaPlaque returns at
                // once and Restituer only clears memorise.
                Restituer();
            }

            // Logs only on the first decision or when the decision or its reason changes, not on
            // every frame.
            if (!aDejaDecide || ouverte != derniereDecision || (motif ?? string.Empty) != dernierMotif)
            {
                aDejaDecide = true;
                derniereDecision = ouverte;
                dernierMotif = motif ?? string.Empty;
                Debug.Log("[BBBUI2] " + Tag + " porte=" + (ouverte ? "ouverte" : "fermee") + " motif=" + (motif ?? "ouverte") + " " + Diagnostic());
            }
        }

        private void OnDisable()
        {
            Restituer();
        }

        private void OnApplicationQuit()
        {
            Restituer();
        }

        /// <summary>
        /// The order matters. Lookup and checks come first, the original settings are saved before
        /// anything is changed, and a stack refusal undoes the changes.
        /// </summary>
        private string Brancher()
        {
            if (decor == null)
            {
                // A destroyed camera compares equal to null here, and the values saved from it no
                // longer apply to a newly found one.
                memorise = false;
                decor = Trouver(NomCameraDecor);
                if (decor == null)
                {
                    if (!absenceSignalee)
                    {
                        absenceSignalee = true;
                        Debug.Log("[BBBUI2] " + Tag + " detail=camera-decor-absente nom=" + NomCameraDecor + " consequence=aucun-decor");
                    }
                    return "camera-absente";
                }
            }

            // Checked before saving or changing anything, so a missing layer leaves the camera
            // untouched.
            int couche = CoucheDeLaPlaque;
            if (couche < 0)
            {
                if (!coucheSignalee)
                {
                    coucheSignalee = true;
                    Debug.LogError("[BBBUI2] " + Tag + " detail=couche-de-plaque-absente nom=" + NomCoucheDeLaPlaque + " consequence=porte-fermee-en-permanence");
                }
                return "couche-absente";
            }

            UI2MenuBase retenu = EcranDeFond();
            if (retenu == null)
            {
                return "aucune-planche-portable";
            }

            // Saved only on the first successful frame. Saving again later would record the
            // already modified values as the originals.
            if (!memorise)
            {
                cibleDOrigine = decor.targetTexture;
                effacementDOrigine = decor.clearFlags;
                profondeurDOrigine = decor.depth;
                msaaDOrigine = decor.allowMSAA;
                masqueDOrigine = decor.cullingMask;
                memorise = true;
            }

            // The camera renders to the screen, and with no clearing it draws over what earlier
            // cameras in the stack produced instead of wiping it.
            if (decor.targetTexture != null)
            {
                decor.targetTexture = null;
            }

            if (decor.clearFlags != CameraClearFlags.Nothing)
            {
                decor.clearFlags = CameraClearFlags.Nothing;
            }

            string refus = InsererLeDecorDansLaPile();
            if (refus != null)
            {
                // Undoes the target and clear-flag changes made just above, since the camera is
                // not in a stack.
                Restituer();
                return refus;
            }

            // Limits the camera to the plate layer, so it draws only the plate and its diorama
            // child.
            int masque = MasqueDeLaPlaque(couche);
            if (decor.cullingMask != masque)
            {
                decor.cullingMask = masque;
            }

            if (decor.allowMSAA)
            {
                decor.allowMSAA = false;
            }

            AccorderLaPlaque(retenu, couche);
            return null;
        }

        public static Sprite SpritePorte => instance == null ? null : instance.dernierSprite;

        private static int revisionFond = -1;

        /// <summary>
        /// Retient le menu visible au fond portable le plus bas dans la hierarchie.
        /// </summary>
        private static UI2MenuBase EcranDeFond()
        {
            if (revisionFond == UI2Menus.RevisionVisuelle && fondMemo != null
                && fondMemo.isActiveAndEnabled && fondMemo.fond != null
                && fondMemo.fond.enabled
                && FondPortable(fondMemo.fond.sprite != null, fondMemo.fondEstUnAplat, fondMemo.fond.color.a))
            {
                return fondMemo;
            }
            UI2MenuBase retenu = null;
            int meilleur = int.MaxValue;
            foreach (string nom in UI2Menus.Names)
            {
                Concourir(UI2Menus.Get(nom), ref retenu, ref meilleur);
            }

            // Aucun menu inscrit ne convient : on cherche parmi tous les menus actifs.
            if (retenu == null)
            {
                foreach (UI2MenuBase menu in FindObjectsByType<UI2MenuBase>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    Concourir(menu, ref retenu, ref meilleur);
                }
            }

            // A null result is cached too, but the cache test requires fondMemo to be non-null, so
            // the search reruns on every frame until a menu qualifies.
            fondMemo = retenu;
            revisionFond = UI2Menus.RevisionVisuelle;
            return retenu;
        }

        /// <summary>
        /// The lowest sibling index within its own parent wins. For example, candidates at indices
        /// 3 and 1 leave the one at 1. Because the comparison is strict, an equal index keeps the
        /// first candidate seen.
        /// </summary>
        private static void Concourir(UI2MenuBase e, ref UI2MenuBase retenu, ref int meilleur)
        {
            if (e == null || e.fond == null || !e.isActiveAndEnabled || !e.fond.enabled)
            {
                return;
            }

            if (!FondPortable(e.fond.sprite != null, e.fondEstUnAplat, e.fond.color.a))
            {
                return;
            }

            int rang = e.transform.GetSiblingIndex();
            if (rang < meilleur)
            {
                meilleur = rang;
                retenu = e;
            }
        }

        private GameObject plaqueRacine;
        private Canvas plaqueCanvas;
        private Image plaque;

        /// <summary>
        /// Le sprite reellement pose sur la plaque.
        /// </summary>
        private Sprite dernierSprite;
        private string dernierEcran = string.Empty;

        public const string NomDeLaPlaque = "UI2PlaqueDeFondMonde";
        public const float DistanceDeLaPlaque = 10f;

        private static UI2MenuBase fondMemo;
        private UI2MenuBase dernierPorteurDeFond;

        public const string NomDuDiorama = "Diorama";

        private RawImage dioramaMonde;
        private UI2DioramaDeVitrine dioramaSuivi;
        private Rect derniereBoiteDuDiorama;

        private UniversalAdditionalCameraData baseDInsertion;

        /// <summary>
        /// Builds the plate hierarchy once, then re-parents it under the camera and resizes it on
        /// every call, so changes to the camera's field of view or aspect are picked up.
        /// </summary>
        private void AccorderLaPlaque(UI2MenuBase ecran, int couche)
        {
            if (plaqueRacine == null)
            {
                // A world-space canvas placed on the plate layer, so it falls inside the culling
                // mask set in Brancher.
                plaqueRacine = new GameObject(NomDeLaPlaque, typeof(RectTransform), typeof(Canvas));
                plaqueRacine.hideFlags = HideFlags.DontSave;
                plaqueRacine.layer = couche;

                plaqueCanvas = plaqueRacine.GetComponent<Canvas>();
                plaqueCanvas.renderMode = RenderMode.WorldSpace;
                plaqueCanvas.worldCamera = decor;

                // The image stretches to the full canvas rectangle. raycastTarget is off so it
                // does not take pointer hits.
                GameObject feuille = new GameObject("Planche", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                feuille.hideFlags = HideFlags.DontSave;
                feuille.layer = plaqueRacine.layer;
                RectTransform rectFeuille = (RectTransform)feuille.transform;
                rectFeuille.SetParent(plaqueRacine.transform, false);
                rectFeuille.anchorMin = Vector2.zero;
                rectFeuille.anchorMax = Vector2.one;
                rectFeuille.offsetMin = Vector2.zero;
                rectFeuille.offsetMax = Vector2.zero;

                plaque = feuille.GetComponent<Image>();
                plaque.raycastTarget = false;
                plaque.type = Image.Type.Simple;
                plaque.preserveAspect = false;
            }

            plaqueRacine.transform.SetParent(decor.transform, false);
            // The size below uses this distance. With a 60° field of view the height is 2 × 10 ×
            // tan 30° ≈ 11.55, and at a 16/9 aspect the width is ≈ 20.53. The aspect is floored at
            // 0.01.
            plaqueRacine.transform.localPosition = new Vector3(0f, 0f, DistanceDeLaPlaque);
            plaqueRacine.transform.localRotation = Quaternion.identity;
            plaqueRacine.transform.localScale = Vector3.one;

            // La plaque couvre tout le champ de la camera a la distance DistanceDeLaPlaque :
            // en perspective, hauteur = 2 x D x tan(FOV / 2).
            float hauteurVisible = decor.orthographic
                ? decor.orthographicSize * 2f
                : 2f * DistanceDeLaPlaque * Mathf.Tan(decor.fieldOfView * 0.5f * Mathf.Deg2Rad);
            ((RectTransform)plaqueRacine.transform).sizeDelta = new Vector2(
                hauteurVisible * Mathf.Max(decor.aspect, 0.01f),
                hauteurVisible);

            // The sprite is assigned and logged only when the sprite object or the menu providing
            // it changes. The colour on the line after is copied every call.
            if (!ReferenceEquals(plaque.sprite, ecran.fond.sprite) || dernierPorteurDeFond != ecran)
            {
                plaque.sprite = ecran.fond.sprite;
                dernierSprite = ecran.fond.sprite;
                dernierEcran = ecran.name;
                dernierPorteurDeFond = ecran;
                Debug.Log("[BBBUI2] " + Tag + " planche ecran=" + ecran.name + " sprite=" + (ecran.fond.sprite != null ? ecran.fond.sprite.name : "(aplat)") + " aplat=" + (ecran.fondEstUnAplat ? 1 : 0) + " alpha=" + ecran.fond.color.a.ToString("0.###"));
            }

            plaque.color = ecran.fond.color;
            AccorderLeDiorama();
        }

        /// <summary>
        /// Diorama actuellement suivi sous la plaque, ou null.
        /// </summary>
        public static UI2DioramaDeVitrine DioramaPorte =>
            instance == null || instance.dioramaMonde == null || !instance.dioramaMonde.enabled
                ? null
                : instance.dioramaSuivi;

        /// <summary>
        /// Boite normalisee affichee par le diorama suivi ; vide si aucun.
        /// </summary>
        public static Rect BoiteDuDioramaPorte =>
            instance == null ? default(Rect) : instance.derniereBoiteDuDiorama;

        /// <summary>
        /// Mirrors the topmost diorama onto a RawImage child of the plate using its normalised box.
        /// If there is no diorama, no plate, or no box, the child is hidden and tracking is
        /// cleared.
        /// </summary>
        private void AccorderLeDiorama()
        {
            UI2DioramaDeVitrine diorama = UI2DioramaDeVitrine.DuDessus();
            if (diorama == null || plaqueRacine == null || !diorama.TryBoiteNormalisee(out Rect boite))
            {
                if (dioramaMonde != null && dioramaMonde.enabled)
                {
                    dioramaMonde.enabled = false;
                }

                dioramaSuivi = null;
                return;
            }

            if (dioramaMonde == null)
            {
                GameObject porteur = new GameObject(NomDuDiorama, typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
                porteur.hideFlags = HideFlags.DontSave;
                porteur.layer = plaqueRacine.layer;
                RectTransform rect = (RectTransform)porteur.transform;
                rect.SetParent(plaqueRacine.transform, false);
                // Last sibling, so it draws above the plate image.
                rect.SetAsLastSibling();
                dioramaMonde = porteur.GetComponent<RawImage>();
                dioramaMonde.raycastTarget = false;
                // Reset so that the first box is always applied to the new anchors.
                derniereBoiteDuDiorama = default(Rect);
            }

            if (!dioramaMonde.enabled)
            {
                dioramaMonde.enabled = true;
            }

            if (boite != derniereBoiteDuDiorama)
            {
                RectTransform rect = dioramaMonde.rectTransform;
                // A box of (x 0.25, y 0.1, w 0.5, h 0.8) gives anchorMin (0.25, 0.1) and anchorMax
                // (0.75, 0.9), with zero offsets so the child fills that part of the plate.
                rect.anchorMin = boite.min;
                rect.anchorMax = boite.max;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                derniereBoiteDuDiorama = boite;
            }

            Material satellite = diorama.material;
            if (!ReferenceEquals(dioramaMonde.material, satellite))
            {
                dioramaMonde.material = satellite;
            }

            if (dioramaMonde.color != diorama.color)
            {
                dioramaMonde.color = diorama.color;
            }

            if (dioramaSuivi != diorama)
            {
                dioramaSuivi = diorama;
                Debug.Log("[BBBUI2] " + Tag + " diorama=" + diorama.name + " ecran=" + (diorama.GetComponentInParent<UI2MenuBase>() != null ? diorama.GetComponentInParent<UI2MenuBase>().name : "(aucun)") + " boite=" + boite.ToString("F3"));
            }
        }

        private void RetirerLaPlaque()
        {
            if (plaqueRacine == null)
            {
                return;
            }

            // The fields are cleared before the destroy so nothing keeps pointing at the destroyed
            // objects.
            GameObject racine = plaqueRacine;
            plaqueRacine = null;
            plaqueCanvas = null;
            plaque = null;
            // Detruits avec la plaque (enfants du Canvas).
            dioramaMonde = null;
            dioramaSuivi = null;
            derniereBoiteDuDiorama = default(Rect);
            dernierSprite = null;
            dernierEcran = string.Empty;
            if (Application.isPlaying)
            {
                Destroy(racine);
            }
            else
            {
                DestroyImmediate(racine);
            }
        }

        /// <summary>
        /// Fast path: if the remembered base camera is still Base and the camera sits directly
        /// before the first UI camera of that stack, nothing changes. Otherwise the first Base
        /// camera whose stack holds a UI camera is used, in FindObjectsByType's unsorted order. The
        /// camera becomes Overlay without post-processing and is moved in front of that UI camera.
        /// For example, [Verre, Vitrine] becomes [CameraBG, Verre, Vitrine].
        /// </summary>
        private string InsererLeDecorDansLaPile()
        {
            if (pileDInsertion != null && baseDInsertion != null && baseDInsertion.renderType == CameraRenderType.Base)
            {
                int debut = RangDeLaPremiereCameraDUI(pileDInsertion);
                int rangMemorise = pileDInsertion.IndexOf(decor);
                if (rangMemorise >= 0 && debut == rangMemorise + 1)
                {
                    return null;
                }
            }

            UniversalAdditionalCameraData base3d = decor.GetComponent<UniversalAdditionalCameraData>();
            if (base3d == null)
            {
                return SignalerLeRefusDePile("donnees-urp-absentes");
            }

            Camera[] cameras = FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                UniversalAdditionalCameraData donnees = cameras[i] == null
                    ? null
                    : cameras[i].GetComponent<UniversalAdditionalCameraData>();
                if (donnees == null || donnees.renderType != CameraRenderType.Base || donnees.cameraStack == null)
                {
                    continue;
                }

                int debut = RangDeLaPremiereCameraDUI(donnees.cameraStack);
                if (debut < 0)
                {
                    continue;
                }

                // Une camera de pile URP doit etre de type Overlay.
                if (!typeMemorise)
                {
                    typeDOrigine = base3d.renderType;
                    postProcessDOrigine = base3d.renderPostProcessing;
                    typeMemorise = true;
                }

                base3d.renderType = CameraRenderType.Overlay;
                base3d.renderPostProcessing = false;
                // When the camera moves to a different stack, it is taken out of the old one so it
                // is not listed in two stacks.
                if (pileDInsertion != null && pileDInsertion != donnees.cameraStack)
                {
                    pileDInsertion.Remove(decor);
                    Debug.Log("[BBBUI2] " + Tag + " detail=migration-de-pile-nettoyee consequence=le-decor-ne-reste-pas-dans-l-ancienne-pile");
                    pileDInsertion = null;
                }

                donnees.cameraStack.Remove(decor);
                // Recomputed after removal because taking the camera out can shift the index. For
                // example, [A, Verre, CameraBG] gives index 1 after removal, so the result is [A,
                // CameraBG, Verre].
                debut = RangDeLaPremiereCameraDUI(donnees.cameraStack);
                if (debut < 0)
                {
                    debut = 0;
                }

                donnees.cameraStack.Insert(debut, decor);
                pileDInsertion = donnees.cameraStack;
                baseDInsertion = donnees;
                return null;
            }

            return SignalerLeRefusDePile("aucune-pile-portant-une-camera-d-ui");
        }

        /// <summary>
        /// Rang de la premiere camera d'interface (verre ou vitrine) de la pile, ou -1.
        /// </summary>
        private static int RangDeLaPremiereCameraDUI(System.Collections.Generic.List<Camera> pile)
        {
            for (int i = 0; i < pile.Count; i++)
            {
                if (pile[i] != null && (UI2Verre.EstCameraDeVerre(pile[i]) || UI2VitrineDeFond.EstLaCameraDeVitrine(pile[i])))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the reason unchanged, so the caller passes it up as the frame's refusal reason.
        /// </summary>
        private static string SignalerLeRefusDePile(string motif)
        {
            if (!refusDePileSignale)
            {
                refusDePileSignale = true;
                Debug.Log("[BBBUI2] " + Tag + " detail=insertion-de-pile-refusee motif=" + motif + " consequence=porte-fermee-le-jeu-rend-l-etat-A");
            }

            return motif;
        }

        private void RetirerLeDecorDeLaPile()
        {
            if (pileDInsertion != null)
            {
                pileDInsertion.Remove(decor);
                pileDInsertion = null;
            }
        }

        private void RestituerLeType()
        {
            if (!typeMemorise || decor == null)
            {
                return;
            }

            UniversalAdditionalCameraData base3d = decor.GetComponent<UniversalAdditionalCameraData>();
            if (base3d != null)
            {
                base3d.renderType = typeDOrigine;
                base3d.renderPostProcessing = postProcessDOrigine;
            }

            typeMemorise = false;
        }

        /// <summary>
        /// The plate is always removed. Camera settings are written back only when they were saved
        /// from the current camera. The stack removal and type restore come before the saved fields
        /// are written back.
        /// </summary>
        private void Restituer()
        {
            RetirerLaPlaque();
            if (!memorise || decor == null)
            {
                memorise = false;
                return;
            }

            RetirerLeDecorDeLaPile();
            RestituerLeType();
            decor.targetTexture = cibleDOrigine;
            decor.clearFlags = effacementDOrigine;
            decor.depth = profondeurDOrigine;
            decor.allowMSAA = msaaDOrigine;
            decor.cullingMask = masqueDOrigine;
            memorise = false;
        }

        /// <summary>
        /// Camera d'une scene valide portant ce nom ; les objets hors scene sont ignores.
        /// </summary>
        private static Camera Trouver(string nom)
        {
            foreach (Camera camera in Resources.FindObjectsOfTypeAll<Camera>())
            {
                if (camera != null && camera.gameObject.scene.IsValid() && camera.name == nom)
                {
                    return camera;
                }
            }

            return null;
        }

        public static string EtatAuDeclic()
        {
            // The planche field shows the sprite name, "(aplat)" when a plate exists without a
            // sprite, or "aucune" otherwise.
            return "UI2_DECOR_DE_MENU demande=" + (Demandee ? 1 : 0) + " verre=" + (UI2Verre.EstActif ? 1 : 0) + " branche=" + (DecorBranche ? 1 : 0) + " couche=" + CoucheDeLaPlaque + " masque=" + MasqueDeLaPlaque(CoucheDeLaPlaque) + " planche=" + (SpritePorte != null ? SpritePorte.name : instance != null && instance.plaqueRacine != null ? "(aplat)" : "aucune") + " " + Diagnostic();
        }

        private static string Diagnostic()
        {
            string etat = Singleton<GameManager>.InstanceExists ? Singleton<GameManager>.Instance.gameState.ToString() : "aucun-GameManager";
            bool arene = Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null;
            return "etat=" + etat + " arene=" + (arene ? "chargee" : "aucune");
        }
    }
}
