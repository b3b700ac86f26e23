/*
 * Draws a focus ring or a flat floor shape as a shader-driven quad and moves it to follow the UI
 * element that currently holds selection focus. SuivreLeFocusDe reads the EventSystem selection
 * and decides whether to hide the ring or call Entourer. Entourer and PoserAuSol set the shape and
 * activate the object. Suivre then lays out the RectTransform and pushes size, box and glow
 * vectors into a per-component material copy. It runs forced on each of those calls and unforced
 * every frame from LateUpdate, so the material is only rewritten when the box or glow changes.
 * UI2BasculeDeFamille is a small segmented toggle that moves a highlight onto the chosen segment.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2 {
    [ExecuteAlways]
    [RequireComponent(typeof(CanvasRenderer))]
    [DisallowMultipleComponent]
    public sealed class UI2AnneauDeFocus : MaskableGraphic {
        public const string NomDuMateriau = "AnneauDeFocus";
        public enum Forme { Contour, Sol }
        public static float Marge { get { return 30.5f; } }
        public Forme forme = Forme.Contour;
        public RectTransform cible;
        /// <summary>
        /// A negative value means the corner radius is derived from the box half-height in Suivre;
        /// otherwise it is in the target's own units and gets rescaled.
        /// </summary>
        public float rayon = -1f;
        /// <summary>
        /// Only used in Sol mode, where it becomes the shader box directly and sizes the rect in
        /// PoserAuSol.
        /// </summary>
        public Vector2 demiAxes = new Vector2(150f, 28f);
        private static readonly int IdTaille   = Shader.PropertyToID("_Taille");
        private static readonly int IdBoite    = Shader.PropertyToID("_Boite");
        private static readonly int IdAnneau   = Shader.PropertyToID("_Anneau");
        private static readonly int IdSol      = Shader.PropertyToID("_Sol");
        private static readonly int IdCaramel  = Shader.PropertyToID("_Caramel");
        private static readonly int IdHalo     = Shader.PropertyToID("_Halo");
        private static readonly int IdLueur    = Shader.PropertyToID("_Lueur");

        /// <summary>
        /// Shared scratch list for the ancestor scan in SuivreLeFocusDe; it is cleared on every
        /// exit so it keeps no component references between calls.
        /// </summary>
        private static readonly List<IUI2MarqueDeSelectionLocale> marquesDuSite = new List<IUI2MarqueDeSelectionLocale>(4);

        private Material instance;
        /// <summary>
        /// (-1,-1) acts as a "nothing uploaded yet" value, so the next unforced Suivre sees a
        /// difference and rewrites the shader vectors.
        /// </summary>
        private Vector2 boitePosee = new Vector2(-1f, -1f);
        private float lueurPosee = -1f;
        private readonly Vector3[] coins = new Vector3[4];
        private UI2HoteDEcran hoteDEcran;

        public void Entourer(RectTransform piece, float rayonDeLaPiece) {
            forme = Forme.Contour;
            cible = piece;
            rayon = rayonDeLaPiece;
            // If the object was inactive, SetActive triggers OnEnable, which already forces a
            // Suivre; the explicit forced call below covers the already-active case.
            gameObject.SetActive(true);
            Suivre(true);
        }

        public void PoserAuSol(Vector2 centre, Vector2 demi) {
            forme = Forme.Sol;
            cible = null;
            demiAxes = demi;
            RectTransform rt = rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            float marge = 21f;
            // Example: demi (150, 28) with the 21 margin gives a sizeDelta of (342, 98), centred
            // on the given position.
            rt.sizeDelta = new Vector2(demi.x * 2f + marge * 2f, demi.y * 2f + marge * 2f);
            rt.anchoredPosition = centre;
            gameObject.SetActive(true);
            Suivre(true);
        }

        public void Eteindre() { gameObject.SetActive(false); }

        public static void SuivreLeFocusDe(UI2AnneauDeFocus anneau, Transform page, IUI2MarqueDeSelectionLocale porteur) {
            if (anneau == null || page == null) return;
            GameObject choisi = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            RectTransform piece = choisi != null ? choisi.transform as RectTransform : null;
            // The ring is hidden when focus is not meant to be visible, when nothing is selected,
            // or when the selection lies outside the given page.
            if (!UI2Peripherique.FocusVisible || piece == null || !piece.IsChildOf(page)) {
                if (anneau.gameObject.activeSelf) anneau.Eteindre();
                return;
            }
            // Returning here avoids re-forcing the layout every call while the same element stays
            // selected.
            if (anneau.gameObject.activeSelf && anneau.cible == piece) return;
            marquesDuSite.Clear();
            // Ancestors are gathered including inactive ones; any ancestor other than the caller
            // whose own selection mark is active suppresses this ring.
            piece.GetComponentsInParent(true, marquesDuSite);
            for (int i = 0; i < marquesDuSite.Count; i++) {
                IUI2MarqueDeSelectionLocale marque = marquesDuSite[i];
                if (ReferenceEquals(marque, porteur)) continue;
                Component composant = marque as Component;
                if (composant != null && marque.MarqueDeSelectionActive) {
                    marquesDuSite.Clear();
                    if (anneau.gameObject.activeSelf) anneau.Eteindre();
                    return;
                }
            }
            marquesDuSite.Clear();
            bool clair = piece.GetComponent<UI2BoutonClair>() != null;
            // UI2BoutonClair pieces get -1 (half-height radius); others get half their height
            // capped at 28, e.g. height 40 gives 20, height 80 gives 28.
            anneau.Entourer(piece, clair ? -1f : Mathf.Min(piece.rect.height * 0.5f, 28f));
        }

        public void SuivreMaintenant() { Suivre(true); }
        /// <summary>
        /// Glow width in pixels. It pulses between 18 and 22 over a 1.6 s cosine cycle only while
        /// playing and in the Complet motion mode, and is a steady 18 otherwise.
        /// </summary>
        public static float LueurA(float temps) {
            if (!Application.isPlaying || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) return 18f;
            // Example: temps 0 gives marche 0 (18 px); temps 0.8 gives cos(pi) = -1, so marche 1
            // (22 px).
            float marche = 0.5f - 0.5f * Mathf.Cos(temps * Mathf.PI * 2f / Mathf.Max(0.01f, 1.6f));
            return Mathf.Lerp(18f, 22f, marche);
        }

        private void LateUpdate() {
            // Each frame runs an unforced Suivre unless the screen host reports this ring hidden.
            if (hoteDEcran.EstCache(this)) return;
            Suivre(false);
        }

        private void Suivre(bool force) {
            // Without a material copy there is nothing to write to, so layout is not updated
            // either.
            if (instance == null) return;
            RectTransform rt = rectTransform;
            Vector2 boite;
            float rayonDuContour;
            if (forme == Forme.Contour && cible != null) {
                RectTransform parent = rt.parent as RectTransform;
                if (parent == null) return;
                // The target's world corners are brought into the parent's local space and
                // bounded, so a rotated or scaled target still yields an axis-aligned box.
                cible.GetWorldCorners(coins);
                Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
                Vector2 max = new Vector2(float.MinValue, float.MinValue);
                for (int i = 0; i < 4; i++) {
                    Vector2 p = parent.InverseTransformPoint(coins[i]);
                    min = Vector2.Min(min, p);
                    max = Vector2.Max(max, p);
                }
                Vector2 etendue = max - min;
                Vector2 centre = (min + max) * 0.5f;
                float marge = Marge;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                Vector2 voulue = etendue + new Vector2(marge * 2f, marge * 2f);
                // Anchors and pivot are centred, so the position is measured from the parent
                // rect's centre rather than its corner.
                Vector2 positionVoulue = centre - parent.rect.center;
                // Layout is only rewritten when forced or when size or position drift by more than
                // 0.1 units, which avoids dirtying the layout every frame.
                if (force || (rt.sizeDelta - voulue).sqrMagnitude > 0.01f || (rt.anchoredPosition - positionVoulue).sqrMagnitude > 0.01f) {
                    rt.sizeDelta = voulue;
                    rt.anchoredPosition = positionVoulue;
                }
                // Example: a target spanning 200x56 in parent space gives sizeDelta (261, 117)
                // with the 30.5 margin and a box of (100, 28).
                boite = etendue * 0.5f;
                // This is the ratio of the target's height in parent space to its own rect height,
                // so a radius given in target units scales with it; a near-zero height falls back
                // to 1.
                float hauteurPiece = cible.rect.height > 0.01f ? etendue.y / cible.rect.height : 1f;
                rayonDuContour = rayon < 0f ? boite.y : rayon * hauteurPiece;
            } else if (forme == Forme.Sol) {
                boite = demiAxes;
                rayonDuContour = 0f;
            } else {
                float marge = Marge;
                // A Contour with no target uses its own rect minus the margin as the box, never
                // below 1 on either axis.
                boite = new Vector2(Mathf.Max(1f, rt.rect.width * 0.5f - marge), Mathf.Max(1f, rt.rect.height * 0.5f - marge));
                rayonDuContour = rayon < 0f ? boite.y : rayon;
            }
            float lueur = forme == Forme.Sol ? 8f : LueurA(Time.unscaledTime);
            // Unforced calls stop here when neither the box nor the glow width has noticeably
            // changed since the last upload.
            if (!force &&
                (boite - boitePosee).sqrMagnitude < 0.0001f &&
                Mathf.Abs(lueur - lueurPosee) < 0.01f) {
                return;
            }
            boitePosee = boite;
            lueurPosee = lueur;
            instance.SetVector(IdTaille, new Vector4(Mathf.Max(1f, rt.rect.width), Mathf.Max(1f, rt.rect.height), 0f, 0f));
            // The w component tells the shader which shape to draw: 1 for Sol, 0 for Contour.
            instance.SetVector(IdBoite,  new Vector4(boite.x, boite.y, rayonDuContour, forme == Forme.Sol ? 1f : 0f));
            // Only the glow width in z varies per frame; the other three components are fixed.
            instance.SetVector(IdAnneau, new Vector4(3.5f, 3f, lueur, 0.55f));
        }

        private void AssurerLeMateriau() {
            if (instance != null) return;
            // The material is copied so that per-ring SetVector calls do not alter the shared
            // asset; DontSave keeps the copy out of saved scenes in the editor.
            Material mat = m_Material;
            if (mat == null) {
                // With no source material the ring stays without an instance, Suivre becomes a
                // no-op, and the material getter falls back to the base material.
                Debug.LogWarning("[BBBUI2] UI2_ANNEAU_SANS_MATERIAU nom=AnneauDeFocus consequence=anneau-eteint", this);
                return;
            }
            instance = new Material(mat) {
                hideFlags = HideFlags.DontSave,
                name = "AnneauDeFocus (instance)"
            };
            instance.SetColor(IdCaramel, UI2Clair.Ecrin.AnneauCaramel);
            instance.SetColor(IdHalo, UI2Clair.Ecrin.AnneauHalo);
            instance.SetColor(IdLueur, UI2Clair.Ecrin.AnneauLueurCouleur);
            instance.SetVector(IdSol, new Vector4(0.32f, 8f, 0f, 0f));
            // The cached values are reset so the first Suivre after creation uploads everything.
            boitePosee = new Vector2(-1f, -1f);
            lueurPosee = -1f;
            // Marking the material dirty makes the graphic re-read the material property, which
            // now returns the instance.
            SetMaterialDirty();
        }

        protected override void OnEnable() {
            base.OnEnable();
            AssurerLeMateriau();
            Suivre(true);
        }

        protected override void OnDestroy() {
            if (instance != null) {
                // DestroyImmediate is needed outside play mode because this component also runs in
                // the editor, where Destroy is not allowed.
                if (Application.isPlaying) Destroy(instance);
                else DestroyImmediate(instance);
                instance = null;
            }
            base.OnDestroy();
        }

        protected override void OnRectTransformDimensionsChange() {
            base.OnRectTransformDimensionsChange();
            // Any rect size change invalidates the cached box, so the next Suivre re-sends the
            // shader vectors.
            boitePosee = new Vector2(-1f, -1f);
        }

        protected override void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            Rect r = rectTransform.rect;
            Color32 c = color;
            // A single quad over the whole rect with 0..1 UVs is emitted; the shape itself is
            // computed by the shader from the uploaded vectors.
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public override Material material {
            get { return instance != null ? instance : base.material; }
            set { base.material = value; }
        }
    }

    [DisallowMultipleComponent]
    public sealed class UI2BasculeDeFamille : MonoBehaviour {
        public RectTransform choix;
        public UI2ButtonStyle[] segments = new UI2ButtonStyle[0];
        public TextMeshProUGUI[] libelles = new TextMeshProUGUI[0];
        public int Choisi { get; private set; }
        public void Poser(int indice) {
            // The index is clamped to the segment range, and becomes 0 when there are no segments.
            Choisi = Mathf.Clamp(indice, 0, Mathf.Max(0, segments.Length - 1));
            // Labels are coloured by position independently of the segments array, so the chosen
            // index uses the ink colour and every other label the unselected colour.
            for (int i = 0; i < libelles.Length; i++) if (libelles[i] != null) libelles[i].color = i == Choisi ? UI2Clair.Encre : UI2Clair.Ecrin.LibelleNonChoisi;
            if (choix != null && Choisi < segments.Length && segments[Choisi] != null) {
                RectTransform actif = (RectTransform)segments[Choisi].transform;
                // The highlight copies the chosen segment's anchors, pivot, size and position so
                // that it sits exactly over that segment.
                choix.anchorMin = actif.anchorMin; choix.anchorMax = actif.anchorMax; choix.pivot = actif.pivot;
                choix.sizeDelta = actif.sizeDelta; choix.anchoredPosition = actif.anchoredPosition;
            }
        }
    }
}
