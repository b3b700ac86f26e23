/*
 * Turns a UI `Graphic` into a layer drawn by one shared shader by writing the effect's settings
 * into each vertex. When enabled, it gives the graphic the shared material from `UI2Surface` and
 * makes the canvas carry the extra uv1 to uv3 channels, because the data is lost without them.
 * `Figer`, `Dephaser` and `Decouper` store their state and mark the vertices dirty. The next mesh
 * rebuild then runs `ModifyMesh`, which packs the flags, period, phase, parameters and clip shape
 * into those channels.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // ================================================================
    // Les effets d'image du projet, rendus par un shader partagé.
    //      Le composant écrit par sommet le code de l'effet, sa période,
    //      sa phase et le clip (uv1), ses paramètres (uv2) et la forme
    //      (uv3).
    // ================================================================

    /// <summary>
    /// Un effet appliqué à un `Graphic` : un mesh effect qui pose le
    /// matériau partagé et transmet au shader, par sommet, le mode, les
    /// paramètres et la découpe analytique sur une forme.
    /// </summary>
    [RequireComponent(typeof(Graphic))]
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2CalqueAnime : BaseMeshEffect
    {
        /// <summary>
        /// Le mode de calque : le sens des paramètres p0..p3 (table dans
        /// l'en-tête du shader `SOLVEDEX/UI2/CalqueAnime`).
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// `Code` adds these values to 16 times the flag bits, so every mode must stay below 16
            /// or it will run into the flags.
            /// </summary>
            Statique = 0,
            Reflet = 1,
            Scintille = 2,
            Respire = 3,
            Tourne = 4,
            Orbite = 5,
            Flotte = 6,
            Defile = 7,
            Disque = 8,
            Bord = 9,
            Fondu = 10,
            Halo = 11,
        }

        /// <summary>Le nom du matériau partagé fourni par `UI2Surface`.</summary>
        public const string NomDuMateriau = "UI2CalqueAnime";

        [Tooltip("L'effet (table dans l'en-tête du shader `SOLVEDEX/UI2/CalqueAnime`).")]
        public Mode mode;

        /// <summary>
        /// `ModifyMesh` raises this to at least 0.0001 before writing it, so zero or a negative
        /// value never reaches the shader.
        /// </summary>
        [Tooltip("La période de l'effet, en secondes (un tour pour TOURNE).")]
        public float periode = 4f;

        /// <summary>
        /// This is added to the instance offset from `Dephaser`, and the sum is wrapped back into
        /// [0, 1) per vertex.
        /// </summary>
        [Tooltip("La phase de départ, fraction de la période (0..1).")]
        [Range(0f, 1f)]
        public float phase;

        [Tooltip("p0..p3 — leur sens dépend du mode.")]
        public Vector4 parametres;

        [Tooltip("DISQUE : la couleur du centre ; BORD : la couleur de remplissage (si `remplir`).")]
        public Color couleurSecondaire = Color.white;

        [Tooltip("BORD : remplir l'intérieur de `couleurSecondaire`.")]
        public bool remplir;

        [Tooltip("FONDU : le long de l'axe horizontal (sinon du haut vers le bas). BORD : l'éclairage métal et son reflet.")]
        public bool axeOuMetal;

        [Tooltip("ORBITE / SCINTILLE : rester visible au repos (mouvements réduits, petite taille) — l'éclat figé.")]
        public bool visibleAuRepos = true;

        [Tooltip("BORD : un filet blanc intérieur.")]
        public bool filetBlanc;

        [Tooltip("BORD : la forme est en retrait de ce nombre de px dans le rect (la lueur externe déborde de la forme, pas du rect).")]
        public float bordMarge;

        /// <summary>
        /// This state only exists at runtime and is set by `Figer`, `Dephaser` and `Decouper`; it
        /// is not saved with the component.
        /// </summary>
        [System.NonSerialized] private bool fige;
        [System.NonSerialized] private float decalageDePhase;
        [System.NonSerialized] private RectTransform decoupe;
        [System.NonSerialized] private float decoupeRayon;
        [System.NonSerialized] private float decoupeRetrait;
        private Graphic graphique;

        /// <summary>Vrai quand l'effet est figé.</summary>
        public bool Fige => fige;

        /// <summary>Fige ou anime l'effet (sans effet à l'état inchangé).</summary>
        public void Figer(bool valeur)
        {
            // Returning early avoids a mesh rebuild when the state does not change.
            if (fige == valeur)
            {
                return;
            }

            fige = valeur;
            Rafraichir();
        }

        /// <summary>Le décalage de phase propre à l'instance, ramené à
        /// une fraction dans [0, 1).</summary>
        public void Dephaser(float fraction)
        {
            // The fraction is wrapped with `Floor`: 1.3 becomes 0.3, and -0.25 becomes 0.75.
            float bornee = fraction - Mathf.Floor(fraction);
            if (Mathf.Approximately(bornee, decalageDePhase))
            {
                return;
            }

            decalageDePhase = bornee;
            Rafraichir();
        }

        /// <summary>
        /// Le clip géométrique analytique : la forme, son rayon de coin et
        /// son retrait, appliqués hors du mode BORD.
        /// </summary>
        public void Decouper(RectTransform forme, float rayon, float retrait)
        {
            // This always refreshes, even when the shape, radius and inset are the same as before.
            decoupe = forme;
            decoupeRayon = rayon;
            decoupeRetrait = retrait;
            Rafraichir();
        }

        public void Rafraichir()
        {
            if (graphique == null)
            {
                graphique = GetComponent<Graphic>();
            }

            if (graphique != null)
            {
                // Marking the vertices dirty makes UI make `ModifyMesh` run again on the next
                // rebuild, which is how every setter takes effect.
                graphique.SetVerticesDirty();
            }
        }

        /// <summary>Empile une couleur en un entier (R8 G8 B8), au moins 1.</summary>
        public static float Emballer(Color couleur)
        {
            // Each channel is rounded and clamped to 0..255, then packed into 24 bits. For
            // example, (1, 0.5, 0) gives 255 and 128, so the code is 16744448. This fits exactly
            // in a float, because it is below 2^24.
            int r = Mathf.Clamp(Mathf.RoundToInt(couleur.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(couleur.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(couleur.b * 255f), 0, 255);
            int code = (r << 16) | (g << 8) | b;
            // Black would pack to 0, so it is raised to 1. This keeps 0 free for the "no fill"
            // value that BORD writes when `remplir` is false.
            return Mathf.Max(1, code);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            graphique = GetComponent<Graphic>();

            // The material is only assigned when it differs, so repeated enables do not reassign
            // it.
            Material partage = UI2Surface.MateriauPartage(NomDuMateriau);
            if (graphique != null && partage != null && graphique.material != partage)
            {
                graphique.material = partage;
            }

            AssurerLesCanaux();
            Rafraichir();
        }

        protected override void OnDisable()
        {
            if (graphique != null)
            {
                // Only a material whose name starts with the shared name is removed, so a material
                // set some other way stays in place.
                if (graphique.material != null && graphique.material.name.StartsWith(NomDuMateriau, System.StringComparison.Ordinal))
                {
                    graphique.material = null;
                }

                graphique.SetVerticesDirty();
            }

            base.OnDisable();
        }

        protected override void OnTransformParentChanged()
        {
            // Les canaux du Canvas suivent les parents du calque.
            base.OnTransformParentChanged();
            AssurerLesCanaux();
            Rafraichir();
        }

        /// <summary>3 canaux (uv1, uv2, uv3) sur le Canvas racine et sur
        /// le Canvas parent s'il est distinct.
        /// </summary>
        private void AssurerLesCanaux()
        {
            // The channels are set on the root canvas, and also on the nearest canvas if it is a
            // nested one.
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }

            Canvas racine = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            const AdditionalCanvasShaderChannels contrat =
                AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2 | AdditionalCanvasShaderChannels.TexCoord3;
            if ((racine.additionalShaderChannels & contrat) != contrat)
            {
                racine.additionalShaderChannels |= contrat;
            }

            if (canvas != racine && (canvas.additionalShaderChannels & contrat) != contrat)
            {
                canvas.additionalShaderChannels |= contrat;
            }
        }

        private float Code(bool decoupee)
        {
            // The flag bits are: 1 frozen, 2 visible at rest, 4 clipped, 8 axis or metal, 16 white
            // inner line.
            int basse = 0;
            if (fige)
            {
                basse |= 1;
            }

            if (visibleAuRepos)
            {
                basse |= 2;
            }

            if (decoupee)
            {
                basse |= 4;
            }

            if (axeOuMetal)
            {
                basse |= 8;
            }

            if (filetBlanc)
            {
                basse |= 16;
            }

            // Example: FONDU (10) with clipping, the axis flag and the default visible-at-rest
            // flag gives 4|8|2 = 14, so the code is 10 + 16×14 = 234.
            return (int)mode + 16 * basse;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || graphique == null)
            {
                return;
            }

            RectTransform rt = graphique.rectTransform;
            bool bord = mode == Mode.Bord;
            // Clipping applies only outside BORD, and only when the shape exists and is active in
            // the hierarchy. Otherwise uv3 gets zeros.
            bool decoupeEnv = !bord && decoupe != null && decoupe.gameObject.activeInHierarchy;

            Vector4 params0 = parametres;
            if (mode == Mode.Disque)
            {
                // The secondary colour goes into a slot of the parameters: y for DISQUE, and w for
                // BORD.
                params0.y = Emballer(couleurSecondaire);
            }
            else if (mode == Mode.Bord)
            {
                params0.w = remplir ? Emballer(couleurSecondaire) : 0f;
            }
            else if (mode == Mode.Tourne && Mathf.Approximately(params0.y, 0f) && Mathf.Approximately(params0.z, 0f))
            {
                // For TOURNE, a y/z pair of exactly zero is replaced by 0.5, 0.5.
                params0.y = 0.5f;
                params0.z = 0.5f;
            }

            // Example: a phase of 0.8 with an offset of 0.5 gives 1.3, which wraps to 0.3.
            float phaseFinale = phase + decalageDePhase;
            phaseFinale -= Mathf.Floor(phaseFinale);

            float code = Code(decoupeEnv);
            float decoupeRayonFinal = 0f;

            Vector2 centreDeLaForme = rt.rect.center;
            Vector2 demiTailleDeLaForme = rt.rect.size * 0.5f;
            Matrix4x4 versFormeDecoupe = Matrix4x4.identity;

            if (bord)
            {
                float marge = Mathf.Max(0f, bordMarge);
                // The margin shrinks the shape inside its own rect. For example, a 100×40 rect
                // with a margin of 6 gives a half-size of (44, 14), never below 0.5.
                demiTailleDeLaForme = new Vector2(Mathf.Max(0.5f, demiTailleDeLaForme.x - marge), Mathf.Max(0.5f, demiTailleDeLaForme.y - marge));
            }
            else if (decoupeEnv)
            {
                Rect cadre = decoupe.rect;
                centreDeLaForme = cadre.center;
                // Example: a 200×100 shape with an inset of 4 and a radius of 12 gives a half-size
                // of (96, 46) and a corner radius of 8.
                demiTailleDeLaForme = new Vector2(Mathf.Max(0.5f, cadre.width * 0.5f - decoupeRetrait), Mathf.Max(0.5f, cadre.height * 0.5f - decoupeRetrait));
                decoupeRayonFinal = Mathf.Max(0f, decoupeRayon - decoupeRetrait);
                // This matrix carries vertices from this graphic's local space into the shape's
                // local space, so a shape elsewhere in the hierarchy still clips correctly.
                versFormeDecoupe = decoupe.worldToLocalMatrix * rt.localToWorldMatrix;
            }

            UIVertex sommet = default;
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref sommet, i);

                Vector2 local = decoupeEnv ? (Vector2)versFormeDecoupe.MultiplyPoint3x4(sommet.position) : (Vector2)sommet.position;
                Vector2 positionRelative = local - centreDeLaForme;

                // uv1 holds the packed code, the period, the wrapped phase and the clip's corner
                // radius, which is 0 when there is no clip.
                sommet.uv1 = new Vector4(code, Mathf.Max(0.0001f, periode), phaseFinale, decoupeRayonFinal);
                sommet.uv2 = params0;
                // uv3 holds each vertex's offset from the shape's centre plus the shape's
                // half-size, for the shader's own clip test.
                sommet.uv3 = (bord || decoupeEnv) ? new Vector4(positionRelative.x, positionRelative.y, demiTailleDeLaForme.x, demiTailleDeLaForme.y) : Vector4.zero;

                vh.SetUIVertex(sommet, i);
            }
        }
    }
}
