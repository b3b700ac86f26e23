using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static class UI2Build
    {
        public static readonly Vector2 ReferenceResolution = new Vector2(1920f, 1080f);
        public const float ReferencePixelsPerUnit = 100f;
        public const string MenuLayerName = "UI";

        public static int ResolveMenuLayer()
        {
            // NameToLayer returns -1 when the project has no "UI" layer; the layer helpers here
            // treat -1 as out of range.
            return LayerMask.NameToLayer(MenuLayerName);
        }

        /// <summary>
        /// Dit si un calque est rendu par une camera dont voici le masque de culling
        /// (bit i du calque i). Sert a fabriquer les passages de la boutique et ses
        /// pages de decor: une Canvas Overlay n'est dessinee par aucune camera, son
        /// calque doit donc figurer dans le masque de la camera de l'univers.
        /// </summary>
        public static bool IsLayerRendered(int layer, int cullingMask)
        {
            // A layer outside 0..31 is never rendered, and this also keeps the shift below from
            // using an invalid bit position.
            if (layer < 0 || layer > 31)
            {
                return false;
            }

            // Example: layer 5 is tested with 1 << 5 = 32, so it is rendered exactly when bit 32
            // is set in the mask.
            return (cullingMask & (1 << layer)) != 0;
        }

        /// <summary>
        /// Nombre de transforms hors du calque demande sous <paramref name="root"/>.
        /// Un programme UI posant son calque en ligne n'est corrige ni par un recalcul
        /// de projection ni par un rafraichissement: l'obstacle est dans sa signature.
        /// </summary>
        public static int CountLayerMismatch(GameObject root, int layer)
        {
            if (root == null)
            {
                return 0;
            }

            // The shared buffer is reused to avoid allocations, so this method is not reentrant
            // and must only be called from the main thread.
            transformsTampon.Clear();
            // Passing true includes inactive children, so hidden parts of the tree are counted as
            // well.
            root.GetComponentsInChildren<Transform>(true, transformsTampon);
            int ecart = 0;
            for (int i = 0; i < transformsTampon.Count; i++)
            {
                if (transformsTampon[i].gameObject.layer != layer)
                {
                    ecart++;
                }
            }

            // Cleared again so the buffer does not keep destroyed transforms alive between calls.
            transformsTampon.Clear();
            return ecart;
        }

        /// <summary>
        /// Nombre de transforms sous <paramref name="root"/> dont le calque n'est pas
        /// rendu par <paramref name="cullingMask"/>. <paramref name="total"/> recoit le
        /// nombre de transforms visites.
        /// </summary>
        public static int CountLayerOutsideMask(GameObject root, int cullingMask, out int total)
        {
            total = 0;
            // Unlike CountLayerMismatch, this walks the tree recursively with no shared buffer;
            // inactive children are still visited.
            return CountOutside(root, cullingMask, ref total);
        }

        static int CountOutside(GameObject root, int cullingMask, ref int total)
        {
            if (root == null)
            {
                return 0;
            }

            total++;
            int ecart = IsLayerRendered(root.layer, cullingMask) ? 0 : 1;
            Transform transform = root.transform;
            for (int i = 0; i < transform.childCount; i++)
            {
                ecart += CountOutside(transform.GetChild(i).gameObject, cullingMask, ref total);
            }

            return ecart;
        }

        public static void SetLayerRecursively(GameObject root, int layer)
        {
            // An invalid layer, such as -1 from a missing layer name, leaves the whole tree
            // unchanged instead of failing part-way.
            if (root == null || layer < 0 || layer > 31)
            {
                return;
            }

            root.layer = layer;
            Transform transform = root.transform;
            for (int i = 0; i < transform.childCount; i++)
            {
                SetLayerRecursively(transform.GetChild(i).gameObject, layer);
            }
        }

        // Surcharges contrôlées: un sous-arbre de récit (nébuleuse, cinématique)
        // Peut avoir été inséré sous l'écran de jeu. La prise d'écran ou la mire de
        // reflet suit alors la seule logique du jeu, sans réécrire des calques récit.
        public static void SetLayerRecursively(GameObject root, int layer, IList<Transform> exclus)
        {
            // A null or empty exclusion list falls back to the plain overload, so both forms give
            // the same result.
            if (exclus is null || exclus.Count == 0)
            {
                SetLayerRecursively(root, layer);
                return;
            }

            // An excluded transform stops the walk, so its whole subtree keeps its own layers.
            if (root == null || layer < 0 || layer > 31 || UI2ContratsDOuverture.EstExclu(root.transform, exclus))
            {
                return;
            }

            root.layer = layer;
            Transform transform = root.transform;
            for (int i = 0; i < transform.childCount; i++)
            {
                SetLayerRecursively(transform.GetChild(i).gameObject, layer, exclus);
            }
        }

        public static int CountLayerMismatch(GameObject root, int layer, IList<Transform> exclus)
        {
            if (exclus is null || exclus.Count == 0)
            {
                return CountLayerMismatch(root, layer);
            }

            if (root == null)
            {
                return 0;
            }

            transformsTampon.Clear();
            // Relever fills the buffer with the transforms that are not excluded, so only those
            // are counted.
            UI2ContratsDOuverture.Relever(root.transform, exclus, transformsTampon);
            int ecart = 0;
            for (int i = 0; i < transformsTampon.Count; i++)
            {
                if (transformsTampon[i].gameObject.layer != layer)
                {
                    ecart++;
                }
            }

            transformsTampon.Clear();
            return ecart;
        }

        public static RectTransform CreateRect(string name, RectTransform parent)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = gameObject.transform as RectTransform;
            if (parent != null)
            {
                // The layer is copied from the parent before parenting so that a rect built under
                // the UI canvas is drawn by the same camera.
                gameObject.layer = parent.gameObject.layer;
                // worldPositionStays false keeps the local values, so layout in parent units is
                // not altered by the parent's scale.
                rect.SetParent(parent, false);
            }
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            return rect;
        }

        public static RectTransform CreateStretchedRect(string name, RectTransform parent)
        {
            RectTransform rect = CreateRect(name, parent);
            Stretch(rect);
            return rect;
        }

        /// <summary>
        /// Reference le plan comme cadre 16:9 de reference, au lieu du parent UI Toolkit
        /// etire bord a bord. Sur une fenetre de proportion differente, la franche de
        /// surface visible qui reste hors du cadre de reference devient un decor qui
        /// conserve son cadrage: layout UI opaque absent, enfants reseau invalides.
        /// </summary>
        public static RectTransform CreateCenteredFrameRect(string name, RectTransform parent)
        {
            RectTransform rect = CreateRect(name, parent);
            // Anchored to the vertical centre line and stretched from top to bottom, so the height
            // follows the parent while the width is fixed by sizeDelta.x.
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // sizeDelta.y a 0 redonne au rectangle sa hauteur meme d'ancrage. La largeur,
            // elle, vaut celle du cadre virtuel: l'ombre qu'y dessine le calque derriere lui
            // deborde d'autant de part et d'autre. Avec 0, l'epaisseur de cette ombre etait
            // la surface visible entiere, et c'est moitie du cadre que l'univers ne peignait pas.
            rect.sizeDelta = new Vector2(ReferenceResolution.x, 0f);
            rect.anchoredPosition3D = Vector3.zero;
            return rect;
        }

        /// <summary>
        /// Ramene les ancres d'un plan etire par le cadre 16:9 virtuel a son ancrage central,
        /// celui d'un plan pose sur le cadre reel. Sans cela un element ancre au coin du 4:3
        /// (ecran materiel monte dans la cabine) est reporte en milieu de l'ecran visible.
        ///
        /// Le recentrage est compense dans anchoredPosition: sur une fenetre de proportion
        /// egale a la maquette le plan ne bouge pas d'un pixel, et sur tout autre format le
        /// point du cadre virtuel voulu reste a la meme coordonnee locale.
        ///
        /// Renvoie vrai si le rectangle avait une ancre ponctuelle et a ete ramene a l'ancre demandee.
        /// </summary>
        public static bool ReancrerDansLeCadre(RectTransform rect, Vector2 ancre)
        {
            // Stretched anchors have no single anchor point to move, so they are left alone and
            // false is returned.
            if (rect == null || rect.anchorMin != rect.anchorMax)
            {
                return false;
            }

            Vector2 ancien = rect.anchorMin;
            // Example: moving the anchor from (1, 1) to (0.5, 0.5) adds (0.5*1920, 0.5*1080) =
            // (960, 540), so the point stays in the same place inside the 1920x1080 frame.
            rect.anchoredPosition += Vector2.Scale(ancien - ancre, ReferenceResolution);
            rect.anchorMin = rect.anchorMax = ancre;
            return true;
        }

        public static void Stretch(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.anchoredPosition3D = Vector3.zero;
        }

        /// <summary>
        /// Fige le cadre 16:9 de reference a l'interieur d'un parent d'univers etire bord
        /// a bord. L'univers peint ce parent plus large que l'ecran (voir
        /// UI2UniversCanvas): ce cadre y est un rectangle perdu, le premier mouvement du
        /// vaisseau le decale d'un geste que rien ne demande. L'unite resterait celle de la
        /// maquette MPP, pas celle du cadre visible.
        /// Un parent d'une autre forme change la reference d'unite du panneau et ses
        /// resolutions s'ecartent. Renvoie vrai quand le cadre a ete ancre au parent.
        /// </summary>
        public static bool FitInsideStretchedParent(RectTransform rect)
        {
            return rect != null && FitInsideOverscan(rect, rect.parent as RectTransform);
        }

        /// <summary>
        /// Variante a parent explicite, pour epingler le chevauchement d'un systeme UI1
        /// peignant hors de sa boite UITK. Le parent doit etre ancre plein ecran et ne pas
        /// etre le rectangle lui-meme, sans quoi ses bornes resteraient a zero.
        /// </summary>
        public static bool FitInsideOverscan(RectTransform rect, RectTransform overscanned)
        {
            if (rect == null || overscanned == null || rect == overscanned)
            {
                return false;
            }

            RectTransform parent = overscanned;
            // With a parent that is not full-stretch, sizeDelta is a size and not an overscan, so
            // the frame would be wrong; false is returned instead.
            if (parent.anchorMin != Vector2.zero || parent.anchorMax != Vector2.one)
            {
                return false;
            }

            // Le cadre virtuel (offsets du 16:9) sonde directement: contrairement a la boite
            // visible, il ne se deroule pas sur une fenetre de bord plus serre que 16/10.
            Vector2 offset = parent.sizeDelta;
            // A zero offset means the parent fills the screen exactly, so there is no overscan to
            // inset and the rect keeps its current offsets.
            if (Mathf.Approximately(offset.x, 0f) && Mathf.Approximately(offset.y, 0f))
            {
                return false;
            }

            // Example: a parent with sizeDelta (240, 0) gives an inset of 120 on the left and
            // right, which keeps this rect at the visible edges.
            Vector2 marge = offset * 0.5f;
            rect.offsetMin = marge;
            rect.offsetMax = -marge;
            return true;
        }

        public static void SetAnchoredBox(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = sizeDelta;
        }

        public static Image CreateImage(string name, RectTransform parent, Color color, Sprite sprite = null)
        {
            Image image = CreateRect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            if (sprite != null)
            {
                image.sprite = sprite;
                // A sprite with 9-slice borders is drawn sliced so it can stretch without
                // distorting its corners; a sprite without borders is drawn simple.
                image.type = sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
            }
            return image;
        }

        public static TextMeshProUGUI CreateText(string name, RectTransform parent, string i2Term, string fallbackText, float fontSize, Color color, TextAlignmentOptions alignment)
        {
            RectTransform rect = CreateRect(name, parent);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            // The fallback text is shown until Localize applies the term; with an empty term it
            // stays as the final text.
            label.text = fallbackText;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = alignment;
            // Le label donne la surface cliquable du bouton qu'il légende: un texte en cible
            // avalerait ses propres clics au lieu de laisser le bouton les recevoir.
            label.raycastTarget = false;
            AttachLocalize(rect.gameObject, i2Term);
            return label;
        }

        /// <summary>Attache le composant de localisation au terme reel de la brique, ou efface le terme existant si l'argument est vide.</summary>
        public static Localize AttachLocalize(GameObject target, string i2Term)
        {
            if (target == null)
            {
                return null;
            }

            // An existing Localize is reused so that building twice never adds a second component
            // fighting over the same text.
            Localize localize = target.GetComponent<Localize>();
            if (localize == null)
            {
                localize = target.AddComponent<Localize>();
            }
            localize.mTerm = i2Term;
            return localize;
        }

        /// <summary>
        /// Pose un Canvas imbriqué sur un GameObject, ou reprend celui qu'il porte déjà, et
        /// y recopie les réglages de rendu et de tri de la Canvas source quand elle est fournie.
        /// </summary>
        public static Canvas CreateNestedCanvas(GameObject target, Canvas source)
        {
            if (target == null)
            {
                return null;
            }

            Canvas nested = target.GetComponent<Canvas>();
            if (nested == null)
            {
                nested = target.AddComponent<Canvas>();
            }

            // Without a source, the nested canvas keeps Unity's defaults and is drawn on the
            // parent canvas.
            if (source != null)
            {
                nested.renderMode = source.renderMode;
                nested.worldCamera = source.worldCamera;
                nested.planeDistance = source.planeDistance;
                nested.pixelPerfect = source.pixelPerfect;
                nested.additionalShaderChannels = source.additionalShaderChannels;
                nested.sortingLayerID = source.sortingLayerID;
                nested.sortingOrder = source.sortingOrder;
            }

            return nested;
        }

        /// <summary>
        /// Shared by both CountLayerMismatch overloads; the starting capacity of 1024 avoids growth
        /// on typical menu trees.
        /// </summary>
        static readonly List<Transform> transformsTampon = new List<Transform>(1024);
    }
}
