using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Mesure des bordures visibles et recherche du cadre étiré des cartes UI2.</summary>
    public static class UI2Cadre
    {
        /// <summary>Épaisseur visible (x gauche, y bas, z droite, w haut) en unités de canvas : 2 sur une
        /// <see cref="UI2Surface"/>, bordures du sprite divisées par le ppu et son multiplicateur en mode
        /// Sliced, zéro sinon.</summary>
        public static Vector4 BordureVisible(Image cadre)
        {
            // A UI2Surface always reports a border of 2 on every side, whatever its sprite.
            if (cadre != null && cadre.GetComponent<UI2Surface>() != null) return Vector4.one * 2f;
            if (cadre == null || cadre.sprite == null || cadre.type != Image.Type.Sliced) return Vector4.zero;
            // The border is divided by the effective pixels per unit. For example, a 40 px border
            // at ppu 100 with multiplier 2 gives 0.2 units. The 0.01 floor avoids dividing by
            // zero.
            float uniteSource = Mathf.Max(0.01f, cadre.pixelsPerUnit) * Mathf.Max(0.01f, cadre.pixelsPerUnitMultiplier);
            return cadre.sprite.border / uniteSource;
        }

        /// <summary>L'Image-cadre de <paramref name="parent"/> : la sienne si c'est une UI2Surface, sinon
        /// l'enfant étiré (ancres 0..1) surface ou au bord vertical le plus épais ; null sinon.</summary>
        public static Image CadreEtireDe(RectTransform parent)
        {
            if (parent == null) return null;
            if (parent.GetComponent<UI2Surface>() != null) return parent.GetComponent<Image>();
            Image meilleure = null; float meilleureEpaisseur = 0f;
            foreach (Transform enfant in parent)
            {
                var child = enfant as RectTransform;
                var image = enfant.GetComponent<Image>();
                if (child == null || image == null) continue;
                // A fully stretched surface child wins at once, before any Sliced child is
                // compared.
                if (image.GetComponent<UI2Surface>() != null && child.anchorMin == Vector2.zero && child.anchorMax == Vector2.one) return image;
                if (image.type != Image.Type.Sliced || image.sprite == null) continue;
                if (child.anchorMin != Vector2.zero || child.anchorMax != Vector2.one) continue;
                var bordure = BordureVisible(image);
                // Only the bottom and top borders rank candidates. On equal thickness, the first
                // child is kept.
                float epaisseur = bordure.y + bordure.w;
                if (epaisseur <= 0f || epaisseur <= meilleureEpaisseur) continue;
                meilleureEpaisseur = epaisseur; meilleure = image;
            }
            return meilleure;
        }

        /// <summary>
        /// Returns the bottom inset as offsetMin.y and the top inset as -offsetMax.y. Both are
        /// positive when the window sits inside its parent.
        /// </summary>
        public static Vector2 RetraitsVerticaux(RectTransform fenetre)
            => fenetre == null ? Vector2.zero : new Vector2(fenetre.offsetMin.y, -fenetre.offsetMax.y);
    }

    /// <summary>Remplace la géométrie de l'Image par un quad élargi de <see cref="marge"/>, rendu au
    /// matériau partagé UI2CadreDeClip : uv1 porte le décalage au centre, l'opacité du corps et l'ombre,
    /// uv2 le demi-rect, le rayon et l'épaisseur. Les canaux UV1 et UV2 sont demandés au canvas.</summary>
    [RequireComponent(typeof(Image))]
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2CadreDeClip : BaseMeshEffect
    {
        public const string NomDuMateriau = "UI2CadreDeClip";

        [Tooltip("Rayon px du rectangle arrondi de la carte.")]
        public float rayon = 26f;

        [Tooltip("Épaisseur px du cadre (le bord de verre autour de l'écran).")]
        public float epaisseur = 14f;

        [Tooltip("Opacité du corps laiteux (sur un panneau : presque opaque ; sur le décor : il laisse voir le verre posé dessous).")]
        [Range(0f, 1f)] public float opaciteDuCorps = 0.9f;

        [Tooltip("Force de l'ombre portée (0 = aucune).")]
        [Range(0f, 1f)] public float ombre = 1f;

        [Tooltip("Marge px ajoutée au quad pour l'ombre portée.")]
        public float marge = 30f;

        private Image image;

        /// <summary>Pose l'effet sur une Image s'il manque et règle son opacité.</summary>
        public static UI2CadreDeClip Assurer(Image image, float opaciteDuCorps)
        {
            if (image == null) return null;
            if (!image.TryGetComponent(out UI2CadreDeClip effet)) effet = image.gameObject.AddComponent<UI2CadreDeClip>();
            effet.Regler(opaciteDuCorps);
            return effet;
        }

        /// <summary>Ajuste l'opacité du corps, rétablit rayon et épaisseur, et recalcule la géométrie.</summary>
        public void Regler(float opacite)
        {
            // Radius and thickness are always reset to 26 and 14, overriding any Inspector value.
            // Vertices are only marked dirty when something actually changes.
            if (!Mathf.Approximately(opaciteDuCorps, opacite) || !Mathf.Approximately(rayon, 26f) || !Mathf.Approximately(epaisseur, 14f))
            { opaciteDuCorps = opacite; rayon = 26f; epaisseur = 14f; if (image == null) image = GetComponent<Image>(); if (image != null) image.SetVerticesDirty(); }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            image = GetComponent<Image>();
            // Le matériau partagé remplace celui de l'Image tant que l'effet est actif.
            var partage = UI2Surface.MateriauPartage(NomDuMateriau);
            // The material is assigned only when it differs, which avoids needless material
            // rebuilds.
            if (image != null && partage != null && image.material != partage) image.material = partage;
            AssurerLesCanaux();
            if (image != null) image.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            if (image != null)
            {
                // Only a material whose name starts with this effect's material name is cleared.
                // Any other material set on the Image is left alone.
                if (image.material != null && image.material.name.StartsWith(NomDuMateriau)) image.material = null;
                image.SetVerticesDirty();
            }
            base.OnDisable();
        }

        /// <summary>
        /// The new parent may sit under a different canvas that still lacks the UV1 and UV2
        /// channels.
        /// </summary>
        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            AssurerLesCanaux();
            if (image != null) image.SetVerticesDirty();
        }

        /// <summary>Demande les canaux UV1 et UV2 au canvas racine et au canvas parent.</summary>
        private void AssurerLesCanaux()
        {
            // Without a canvas the channels cannot be requested. The shader then gets no uv1 or
            // uv2 data.
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var racine = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            // The channels are only ORed in when one is missing, so existing channels are never
            // removed.
            if ((racine.additionalShaderChannels & (AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2)) != (AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2))
                racine.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2;
            if (canvas != racine && (canvas.additionalShaderChannels & (AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2)) != (AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2))
                canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || image == null) return;
            var cadre = image.rectTransform.rect;
            var centre = cadre.center;
            // Half-sizes have a floor of 0.5 so the shader never receives a zero-sized rect.
            var demi = new Vector2(Mathf.Max(0.5f, cadre.width * 0.5f), Mathf.Max(0.5f, cadre.height * 0.5f));
            float debord = Mathf.Max(0f, marge);
            Color32 couleur = image.color;
            vh.Clear();
            // uv0 fixe au centre ; uv1 : x/y = décalage au centre du rect, z = opacité du corps,
            // w = ombre ; uv2 : x/y = demi du rect, z/w = rayon et épaisseur.
            var vertex = new UIVertex();
            // Corners are built in the order bottom-left, top-left, top-right, bottom-right, and
            // are pushed out by the margin. For a 100x60 rect with a margin of 30, the quad is
            // 160x120.
            for (int i = 0; i < 4; i++)
            {
                float x = i == 0 || i == 1 ? cadre.xMin - debord : cadre.xMax + debord;
                float y = i == 0 || i == 3 ? cadre.yMin - debord : cadre.yMax + debord;
                vertex.position = new Vector3(x, y, 0f);
                vertex.color = couleur;
                vertex.uv0 = new Vector4(0.5f, 0.5f, 0f, 0f);
                vertex.uv1 = new Vector4(x - centre.x, y - centre.y, Mathf.Clamp01(opaciteDuCorps), Mathf.Clamp01(ombre));
                // Thickness has a floor of 1, and the radius is never negative.
                vertex.uv2 = new Vector4(demi.x, demi.y, Mathf.Max(0f, rayon), Mathf.Max(1f, epaisseur));
                vh.AddVert(vertex);
            }
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    /// <summary>Pose la planche ouverte (ou retire seulement le centre) sur l'Image tant que le verre
    /// est actif, et lui rend sa planche et son centre d'origine sinon.</summary>
    [RequireComponent(typeof(Image))]
    [DisallowMultipleComponent]
    public sealed class UI2CadreOuvert : MonoBehaviour
    {
        public const string Tag = "UI2_CADRE_OUVERT";
        public const string TagEvidement = "UI2_EVIDEMENT";
        [SerializeField] private Sprite plancheOuverte;
        [SerializeField] private bool evidementConfineAuQuadCentral;
        [SerializeField] private bool jumelleGardeDeLaMatiere;
        /// <summary>Garde la planche et retire seulement le centre de l'Image.</summary>
        [SerializeField] private bool retirerCentreSansChangerPlanche;
        [SerializeField] private bool borneLEmpriseDuVerre;
        [SerializeField] private Sprite masqueInterieur;
        [SerializeField] private Vector4 evidementTexels = new Vector4(-1f, -1f, -1f, -1f);
        private static readonly System.Collections.Generic.List<UI2CadreOuvert> Actifs = new System.Collections.Generic.List<UI2CadreOuvert>();
        private Image image;
        private Sprite plancheDAuthoring;
        private bool centreDAuthoring;
        private bool ouvertePosee;
        public Sprite PlancheOuverte { get => plancheOuverte; set => plancheOuverte = value; }
        public Sprite MasqueInterieur { get => masqueInterieur; set => masqueInterieur = value; }
        public bool BorneLEmpriseDuVerre { get => borneLEmpriseDuVerre; set => borneLEmpriseDuVerre = value; }
        public bool RetirerCentreSansChangerPlanche { get => retirerCentreSansChangerPlanche; set => retirerCentreSansChangerPlanche = value; }
        public bool EvidementConfineAuQuadCentral { get => evidementConfineAuQuadCentral; set => evidementConfineAuQuadCentral = value; }
        public bool JumelleGardeDeLaMatiere { get => jumelleGardeDeLaMatiere; set => jumelleGardeDeLaMatiere = value; }
        /// <summary>Bords L/R/T/B en texels ; une valeur négative signifie non mesuré.</summary>
        public Vector4 EvidementTexels { get => evidementTexels; set => evidementTexels = value; }
        public bool EvidementEstMesure => evidementTexels.x >= 0f && evidementTexels.y >= 0f
                                       && evidementTexels.z >= 0f && evidementTexels.w >= 0f;
        public Sprite PlancheADescendre => plancheOuverte;
        /// <summary>Nom du sprite porté par l'Image, "aucune" sans sprite.</summary>
        public string PlanchePortee
        {
            get
            {
                var portee = image != null ? image : GetComponent<Image>();
                var sprite = portee != null ? portee.sprite : null;
                return sprite != null ? sprite.name : "aucune";
            }
        }
        public Sprite PlancheFermee
        {
            get
            {
                if (plancheDAuthoring != null) return plancheDAuthoring;
                var portee = image != null ? image : GetComponent<Image>();
                return portee != null ? portee.sprite : null;
            }
        }
        public bool OuvertePosee => ouvertePosee;
        internal static int Revision { get; private set; } = 0;

        /// <summary>
        /// Revision increments on every enable, disable, reparent and destroy, so other code can
        /// detect that the set of frames has changed.
        /// </summary>
        private void OnTransformParentChanged() => Revision++;

        private void OnDestroy() => Revision++;

        private void OnEnable()
        {
            Revision++;
            TryGetComponent(out image);
            // The authored sprite is captured only while the open sprite is not applied. Otherwise
            // the open sprite would be saved as the original.
            if (image != null && !ouvertePosee) { plancheDAuthoring = image.sprite; centreDAuthoring = image.fillCenter; }
            if (!Actifs.Contains(this)) Actifs.Add(this);
            AccorderMoi(UI2Verre.EstActif);
        }

        private void OnDisable()
        {
            Revision++;
            AccorderMoi(false);
            Actifs.Remove(this);
        }

        public static void Accorder(bool actif)
        {
            for (int i = 0; i < Actifs.Count; i++)
                if (Actifs[i] != null) Actifs[i].AccorderMoi(actif);
        }

        private void AccorderMoi(bool actif)
        {
            if (image == null) TryGetComponent(out image);
            if (image == null) return;
            if (actif)
            {
                var ouverte = PlancheADescendre;
                // Applying is idempotent. With no open sprite and no centre-only removal, nothing
                // changes.
                if ((ouverte == null && !retirerCentreSansChangerPlanche) || ouvertePosee) return;
                // The sprite and fillCenter are captured again just before swapping, so restoring
                // gives back exactly what was replaced.
                plancheDAuthoring = image.sprite; centreDAuthoring = image.fillCenter;
                if (ouverte != null) image.sprite = ouverte;
                if (retirerCentreSansChangerPlanche) image.fillCenter = false;
                ouvertePosee = true;
            }
            else
            {
                if (!ouvertePosee) return;
                // The saved sprite and centre are restored. Without the ouvertePosee guard, this
                // could overwrite authored values with stale ones.
                image.sprite = plancheDAuthoring; image.fillCenter = centreDAuthoring; ouvertePosee = false;
            }
        }

        public static int NombreActifs
        {
            get
            {
                int actifs = 0;
                for (int i = 0; i < Actifs.Count; i++)
                    if (Actifs[i] != null) actifs++;
                return actifs;
            }
        }

        /// <summary>
        /// Clears the registry of active frames without restoring their sprites.
        /// </summary>
        public static void ReinitialiserPourTests() => Actifs.Clear();
    }

    /// <summary>Aimante à l'entier la valeur d'un curseur au relâchement du pointeur ou à la fin
    /// d'un glissement.</summary>
    [RequireComponent(typeof(Slider))]
    public sealed class UI2CalageDeCurseur : MonoBehaviour, UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.IEndDragHandler
    {
        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData) => Caler();
        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData) => Caler();

        /// <summary>Dépose la valeur sur l'entier le plus proche quand le curseur n'est pas déjà en mode entier.</summary>
        public void Caler()
        {
            var curseur = GetComponent<Slider>();
            // A slider already in whole-number mode is left alone.
            if (curseur == null || curseur.wholeNumbers) return;
            float entier = Mathf.Round(curseur.value);
            // The value is only written when it changes, which avoids firing onValueChanged for
            // nothing.
            if (!Mathf.Approximately(entier, curseur.value)) curseur.value = entier;
        }
    }
}
