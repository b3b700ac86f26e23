using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Cintre le mesh d'un <see cref="TMP_Text"/> en arc de cercle (ou en
    /// sourire) : chaque glyphe est posé sur le cercle et tourné selon sa tangente.
    /// Avec <see cref="lignesConcentriques"/>, toutes les lignes partagent le même
    /// centre.
    ///
    /// Le composant ne touche ni à la mise en page de TextMesh Pro ni aux polices :
    /// il s'abonne au pré-rendu du texte et réécrit les sommets des quads déjà bâtis.</summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public sealed class UI2TexteCourbe : MonoBehaviour
    {
        public enum Courbure
        {
            Angle = 0,
            Rayon = 1,
        }

        /// <summary>Mode de calcul du rayon : par l'angle couvert par la ligne la plus
        /// longue, ou par un rayon fixe.</summary>
        [Tooltip("Angle : la ligne la plus longue couvre `angle` degrés. Rayon : l'arc a le rayon `rayon`.")]
        public Courbure mode = Courbure.Angle;

        /// <summary>Angle couvert par la ligne la plus longue, en degrés (> 0 arche, < 0 sourire).</summary>
        [Tooltip("Angle total couvert par la ligne la plus longue (degrés ; > 0 arche, < 0 sourire).")]
        public float angle = 16f;

        /// <summary>Rayon des arcs, en pixels (mode Rayon).</summary>
        [Tooltip("Rayon de l'arc px (> 0 arche : centre sous le texte ; < 0 sourire).")]
        public float rayon = 1400f;

        /// <summary>Grossissement des glyphes aux extrémités d'une ligne courbée
        /// (1 = glyphes uniformes, 1,08 = les bouts 8 % plus grands).</summary>
        [Tooltip("Échelle des glyphes aux bouts de l'arc (1 = uniforme ; 1,08 = les bouts 8 % plus grands, le titre d'ONBOARDING).")]
        public float echelleAuxBouts = 1f;

        /// <summary>Si vrai, les lignes suivent des cercles de même centre. Si faux,
        /// chaque ligne a son propre arc de même rayon.</summary>
        [Tooltip("Les lignes suivent le MÊME cercle (le sous-titre sous le titre) ; sinon chaque ligne a son propre arc du même rayon.")]
        public bool lignesConcentriques = true;

        /// <summary>Si vrai, on décale verticalement le texte courbé de la moitié de la
        /// flèche de l'arc.</summary>
        [Tooltip("Recentre verticalement le texte courbé dans sa boîte (moitié de la flèche de l'arc).")]
        public bool recentrer = true;

        /// <summary>Nombre de fois que ce composant a cintré son mesh.</summary>
        public int Courbures { get; private set; }

        TMP_Text texte;

        void OnEnable()
        {
            texte = GetComponent<TMP_Text>();
            if (texte == null) return;
            // Removing first keeps one subscription even if OnEnable runs twice without OnDisable.
            texte.OnPreRenderText -= Courber;
            texte.OnPreRenderText += Courber;
            texte.SetVerticesDirty();
        }

        void OnDisable()
        {
            if (texte == null) return;
            texte.OnPreRenderText -= Courber;
            // Dirtying the vertices makes TextMesh Pro rebuild the straight mesh once the handler
            // is gone.
            texte.SetVerticesDirty();
        }

        /// <summary>Force une reconstruction du mesh, donc un nouveau cintrage (utile en
        /// édition, ou après un changement du texte en jeu).</summary>
        public void Rafraichir()
        {
            if (texte == null) texte = GetComponent<TMP_Text>();
            // Rebuilds without forcing a new layout; the rebuild raises OnPreRenderText, which
            // bends the text again.
            if (texte != null) texte.ForceMeshUpdate(false, false);
        }

        /// <summary>Réécrit les sommets du mesh visible en arc/sourire autour du centre de
        /// chaque ligne. La première passe mesure les lignes, la seconde fixe le rayon,
        /// la troisième agit sur les sommets.</summary>
        void Courber(TMP_TextInfo info)
        {
            if (info == null || info.characterCount == 0 || info.lineCount == 0) return;
            int nLignes = Mathf.Min(info.lineCount, info.lineInfo.Length);

            // ---------- Passe 1 : boîte réellement dessinée de chaque ligne
            // Les lignes sans glyphe visible sont ignorées plus bas.
            float plusLongue = 0f;
            float[] centres = new float[nLignes];
            bool[] utile = new bool[nLignes];
            for (int li = 0; li < nLignes; li++)
            {
                TMP_LineInfo ligne = info.lineInfo[li];
                // Starting with left above right means a line with no visible glyph ends with g >
                // d and is skipped.
                float g = float.MaxValue, d = float.MinValue;
                for (int ci = ligne.firstCharacterIndex;
                     ci <= ligne.lastCharacterIndex && ci < info.characterCount; ci++)
                {
                    var ch = info.characterInfo[ci];
                    if (!ch.isVisible) continue;
                    if (ch.bottomLeft.x < g) g = ch.bottomLeft.x;
                    if (ch.topRight.x > d) d = ch.topRight.x;
                }
                if (g > d) continue; // ligne sans glyphe visible
                utile[li] = true;
                centres[li] = (g + d) * 0.5f;
                float largeur = d - g;
                if (largeur > plusLongue) plusLongue = largeur;
            }
            // Nothing visible anywhere: the mesh is left straight.
            if (plusLongue <= 0f) return;

            // ---------- Passe 2 : rayon effectif et ancrage vertical
            float rayonEffectif;
            if (mode == Courbure.Angle)
            {
                float rad = angle * Mathf.Deg2Rad;
                if (Mathf.Abs(rad) < 0.0001f) return; // angle nul = texte droit, rien à faire
                // Arc length equals radius times angle: 400 px over 16° (0.279 rad) gives a radius
                // of about 1432 px; a negative angle gives a negative radius, i.e. a smile.
                rayonEffectif = plusLongue / rad;
            }
            else
            {
                rayonEffectif = rayon;
                // A radius under 1 px in magnitude would blow the angles up, so the text stays
                // straight.
                if (Mathf.Abs(rayonEffectif) < 1f) return;
            }

            float base0 = info.lineInfo[0].baseline;
            float demiLargeur = plusLongue * 0.5f;
            float tourMax = demiLargeur / rayonEffectif; // demi-angle de l'arc de la ligne la plus longue
            // La flèche de cet arc : de quoi décaler le texte pour rester centré.
            float fleche = rayonEffectif * (1f - Mathf.Cos(tourMax));
            float compensation = recentrer ? fleche * 0.5f : 0f;

            // ---------- Passe 3 : réécriture des vertex des QUADS visibles
            for (int ci = 0; ci < info.characterCount; ci++)
            {
                var ch = info.characterInfo[ci];
                if (!ch.isVisible) continue;
                // The line index is clamped so a glyph's line number can never read past the
                // arrays sized from nLignes.
                int li = Mathf.Clamp(ch.lineNumber, 0, nLignes - 1);
                if (!utile[li]) continue;

                float baseline = info.lineInfo[li].baseline;
                // Rayon propre à la ligne : sur des cercles concentriques, c'est la
                // distance de sa ligne de base au centre commun.
                float rayonLigne = lignesConcentriques ? rayonEffectif + (baseline - base0) : rayonEffectif;
                // A radius that collapses near zero is replaced by ±1 with the global sign,
                // avoiding a divide by zero.
                if (Mathf.Abs(rayonLigne) < 1f) rayonLigne = Mathf.Sign(rayonEffectif);

                float centreX = (ch.bottomLeft.x + ch.topRight.x) * 0.5f;
                // Arc length over radius: each glyph keeps its horizontal distance from the line
                // centre along the curve.
                float tour = (centreX - centres[li]) / rayonLigne; // angle polaire, 0 au sommet

                Vector3 centreCercle = new Vector3(centres[li],
                    (lignesConcentriques ? base0 : baseline) - rayonEffectif, 0f);
                float rayonPose = lignesConcentriques ? rayonLigne : rayonEffectif;
                Vector3 pose = centreCercle + new Vector3(Mathf.Sin(tour), Mathf.Cos(tour), 0f) * rayonPose;
                pose.y += compensation;

                // Grossissement quadratique vers les bouts de la ligne.
                float bout = Mathf.Clamp01(Mathf.Abs(centreX - centres[li]) / Mathf.Max(demiLargeur, 1f));
                // Growth rises with the square of the distance to the end: halfway along, with
                // echelleAuxBouts 1.08, the scale is 1.02.
                float echelle = Mathf.Lerp(1f, echelleAuxBouts, bout * bout);
                float cos = Mathf.Cos(-tour);
                float sin = Mathf.Sin(-tour);
                Vector3 pivot = new Vector3(centreX, baseline, 0f);

                int materiau = ch.materialReferenceIndex;
                // Glyphs whose material or vertex range falls outside the mesh buffers are skipped
                // instead of throwing.
                if (materiau < 0 || materiau >= info.meshInfo.Length) continue;
                Vector3[] sommets = info.meshInfo[materiau].vertices;
                int premier = ch.vertexIndex;
                if (sommets == null || premier + 3 >= sommets.Length) continue;

                for (int k = 0; k < 4; k++)
                {
                    // Each corner is scaled and rotated by −tour around the glyph's baseline
                    // point, then moved onto the circle, so glyph bottoms follow the arc.
                    Vector3 local = (sommets[premier + k] - pivot) * echelle;
                    sommets[premier + k] = pose + new Vector3(
                        local.x * cos - local.y * sin,
                        local.x * sin + local.y * cos,
                        local.z);
                }
            }
            Courbures++;
        }
    }
}
