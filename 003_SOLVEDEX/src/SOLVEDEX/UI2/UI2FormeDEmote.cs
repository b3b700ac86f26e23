/*
 * Writes shape parameters into every vertex of its UI graphic's mesh so that a shader on a shared
 * material can draw one of nine shapes. Each setter changes a field, returns early when the new
 * value matches the old one (exactly or within a small tolerance), and otherwise marks the
 * vertices dirty so `ModifyMesh` runs again. `OnEnable` assigns the shared material by name.
 * `OnEnable` and reparenting also make sure the canvases carry the extra UV and tangent channels,
 * because without them the packed data would not reach the shader. `OnDisable` removes the
 * material only when its name shows it is the shared one.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La forme d'une emote : bulle, secteur, anneau, eclat, disque, pointeur, voile, silhouette ou
    /// bouton. L'effet encode ses parametres dans les sommets du graphique ; le shader partage
    /// trace la forme.
    /// </summary>
    [RequireComponent(typeof(Graphic))]
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2FormeDEmote : BaseMeshEffect
    {
        /// <summary>
        /// The numeric values matter: `Code` sends them as numbers, so reordering or renumbering
        /// the modes changes what gets drawn.
        /// </summary>
        public enum Mode { Bulle = 0, Secteur = 1, Anneau = 2, Eclat = 3, Disque = 4, Pointeur = 5, Voile = 6, Silhouette = 7, Bouton = 8 }

        [Tooltip("La forme (table dans l'en-tête du shader `SOLVEDEX/UI2/FormeDEmote`).")]
        public Mode mode = Mode.Disque;

        [Tooltip("Les deux cotes de la forme (px) : BULLE — ignorées (le corps = le rect moins la marge) ; SECTEUR — rayons intérieur et extérieur ; ANNEAU — rayon et épaisseur ; ÉCLAT, DISQUE — rayon ; POINTEUR — demi-taille ; BOUTON — rayon et hauteur de la lèvre ; JAUGE (bouton creux) — rayon et épaisseur.")]
        public Vector2 cotes = new Vector2(10f, 10f);

        [Tooltip("La couleur secondaire : remplissage d'une bulle, liseré d'un secteur, d'un disque, d'un pointeur, balayage d'un anneau, cœur d'un éclat, lueur d'un bouton, tête lumineuse d'une jauge.")]
        public Color couleurSecondaire = Color.white;

        [Tooltip("SECTEUR : la position du reflet qui le traverse (0..1) ; négatif = aucun.")]
        public float reflet = -1f;

        [Tooltip("Vrai : la couleur secondaire est posée ; faux : blanc par défaut dans le shader.")]
        public bool avecSecondaire;

        [Tooltip("Le liseré (px) et la lueur externe (px).")]
        public float lisere;
        [Tooltip("Le liseré (px) et la lueur externe (px).")]
        public float lueur;

        [Tooltip("DISQUE : un anneau (le trou est p0). SECTEUR : le bord extérieur s'éclaire (relief).")]
        public bool creux;
        [Tooltip("DISQUE : un anneau (le trou est p0). SECTEUR : le bord extérieur s'éclaire (relief).")]
        public bool relief;

        [Tooltip("L'ombre portée : décalage vers le bas (px), flou (px), opacité (encre du kit).")]
        public Vector3 ombre;

        [Tooltip("BULLE : le corps est le rect moins cette marge (px) de chaque côté (l'ombre et la queue y vivent).")]
        public float marge;

        [Tooltip("p0..p3 — leur sens dépend du mode.")]
        public Vector4 parametres;

        Graphic graphique;

        /// <summary>Le code de la forme pour le shader : le mode plus les bits creux / relief.</summary>
        float Code()
        {
            // Bit 1 is hollow and bit 2 is relief, placed above the mode by multiplying by 16. The
            // modes run from 0 to 8, so they never reach that range. Example: Disque (4) with only
            // `creux` gives 4 + 16 = 20, and with both flags gives 4 + 48 = 52.
            int bits = 0;
            if (creux) bits |= 1;
            if (relief) bits |= 2;
            return (int)mode + 16 * bits;
        }

        /// <summary>À refaire quand un paramètre change.</summary>
        public void Rafraichir()
        {
            // The graphic is looked up lazily because a setter can be called before `OnEnable` has
            // cached it.
            if (graphique == null) graphique = GetComponent<Graphic>();
            if (graphique != null) graphique.SetVerticesDirty();
        }

        public void PoserLeReflet(float valeur)
        {
            // A negative value means no highlight, so passing -1 twice does nothing the second
            // time.
            if (Mathf.Approximately(valeur, reflet)) return;
            reflet = valeur;
            Rafraichir();
        }

        public void PoserLeBalayage(float valeur)
        {
            // The sweep is stored in `parametres.w` after clamping. For example, 1.3 becomes 1.
            // Changes smaller than 0.0005 do not trigger a rebuild.
            valeur = Mathf.Clamp01(valeur);
            if (Mathf.Abs(valeur - parametres.w) < 0.0005f) return;
            parametres.w = valeur;
            Rafraichir();
        }

        public void PoserLaSecondaire(Color couleur, float largeurDuLisere, float largeurDeLueur)
        {
            // The early return requires `avecSecondaire` to be already set. The first call
            // therefore always takes effect, even when the colour equals the default white.
            if (avecSecondaire && couleur == couleurSecondaire && Mathf.Approximately(largeurDuLisere, lisere)
                && Mathf.Approximately(largeurDeLueur, lueur)) return;
            couleurSecondaire = couleur;
            avecSecondaire = true;
            lisere = largeurDuLisere;
            lueur = largeurDeLueur;
            Rafraichir();
        }

        public void PoserLesCotes(Vector2 valeur)
        {
            if (Mathf.Abs(valeur.x - cotes.x) < 0.01f && Mathf.Abs(valeur.y - cotes.y) < 0.01f) return;
            cotes = valeur;
            Rafraichir();
        }

        public void PoserLesParametres(Vector4 valeur)
        {
            // Unlike the other setters, this one compares exactly, so any float difference causes
            // a rebuild.
            if (valeur.x == parametres.x && valeur.y == parametres.y && valeur.z == parametres.z && valeur.w == parametres.w) return;
            parametres = valeur;
            Rafraichir();
        }

        public void PoserLOmbre(Vector3 valeur)
        {
            if (Mathf.Abs(valeur.x - ombre.x) < 0.001f && Mathf.Abs(valeur.y - ombre.y) < 0.001f && Mathf.Abs(valeur.z - ombre.z) < 0.001f) return;
            ombre = valeur;
            Rafraichir();
        }

        public void PoserLeRelief(bool valeur)
        {
            if (relief == valeur) return;
            relief = valeur;
            Rafraichir();
        }

        /// <summary>L'emballage d'une couleur dans un float pour les UV.</summary>
        public static float Emballer(Color couleur) => UI2CalqueAnime.Emballer(couleur);

        protected override void OnEnable()
        {
            base.OnEnable();
            graphique = GetComponent<Graphic>();
            // Le materiau partage de la forme, pose avant la premiere passe.
            var materiel = UI2Surface.MateriauPartage(NomDuMateriau);
            // The material is assigned only when it differs, which avoids needless rebuilds of the
            // graphic's material.
            if (graphique != null && materiel != null && graphique.material != materiel) graphique.material = materiel;
            AssurerLesCanaux();
            Rafraichir();
        }

        protected override void OnDisable()
        {
            if (graphique != null)
            {
                // Only a material whose name starts with the shared name is removed, so a
                // different material set on the graphic stays in place.
                if (graphique.material != null && graphique.material.name.StartsWith(NomDuMateriau, StringComparison.Ordinal))
                    graphique.material = null;
                graphique.SetVerticesDirty();
            }
            base.OnDisable();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            // A new parent can put the graphic under a canvas that lacks the channels, so they are
            // checked again.
            AssurerLesCanaux();
            Rafraichir();
        }

        /// <summary>Le nom du matériau partagé de la forme.</summary>
        public const string NomDuMateriau = "UI2FormeDEmote";

        const AdditionalCanvasShaderChannels CanauxDuRendu = AdditionalCanvasShaderChannels.TexCoord1
            | AdditionalCanvasShaderChannels.TexCoord2
            | AdditionalCanvasShaderChannels.TexCoord3
            | AdditionalCanvasShaderChannels.Tangent;

        /// <summary>
        /// Les canaux du rendu que les sommets doivent traverser : demandes au canvas racine et, s'il
        /// est distinct, au canvas propre.
        /// </summary>
        void AssurerLesCanaux()
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var racine = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            // The channels are OR-ed in only when at least one required bit is missing, so a
            // canvas that already has them is not written to.
            if (((int)racine.additionalShaderChannels & (int)CanauxDuRendu)
                != (int)CanauxDuRendu)
                racine.additionalShaderChannels |= CanauxDuRendu;
            // A nested canvas is checked separately, because the root's flags and its own flags
            // are distinct properties.
            if (canvas != racine && ((int)canvas.additionalShaderChannels & (int)CanauxDuRendu)
                != (int)CanauxDuRendu)
                canvas.additionalShaderChannels |= CanauxDuRendu;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            // When the effect is inactive or has no graphic, the mesh is left exactly as the
            // graphic built it.
            if (!IsActive() || graphique == null) return;
            var cadre = graphique.rectTransform.rect;
            Vector2 centre = cadre.center;
            var cotes = this.cotes;
            if (mode == Mode.Bulle)
            {
                // A bubble's half-sizes come from the rect, not from `cotes`. Example: a 200×100
                // rect with a margin of 12 gives (88, 38). Each half-size has a floor of 0.5, and
                // a negative margin counts as 0.
                float marge = Mathf.Max(0f, this.marge);
                cotes = new Vector2(Mathf.Max(0.5f, cadre.width * 0.5f - marge), Mathf.Max(0.5f, cadre.height * 0.5f - marge));
            }
            // `uv1` carries the shape code, the packed secondary colour (or 0), the border width
            // and the outer-glow width. The two widths are never negative.
            var par1 = new Vector4(Code(), avecSecondaire ? Emballer(couleurSecondaire) : 0f,
                Mathf.Max(0f, lisere), Mathf.Max(0f, lueur));
            var par4 = new Vector4(ombre.x, ombre.y, ombre.z, reflet);
            var vertex = new UIVertex();
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref vertex, i);
                // `uv3` holds each vertex's offset from the rect centre together with the two
                // half-sizes, so the shape stays centred whatever the rect's pivot is. `tangent`
                // carries the shadow and the highlight.
                Vector2 du = (Vector2)vertex.position - centre;
                vertex.uv1 = par1;
                vertex.uv2 = parametres;
                vertex.uv3 = new Vector4(du.x, du.y, cotes.x, cotes.y);
                vertex.tangent = par4;
                vh.SetUIVertex(vertex, i);
            }
        }
    }
}
