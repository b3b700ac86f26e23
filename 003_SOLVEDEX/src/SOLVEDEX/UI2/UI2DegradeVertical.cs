namespace SOLVEDEX.UI2
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Multiplie les couleurs des sommets d'un <see cref="Graphic"/> par un
    /// degrade de <see cref="bas"/> a <see cref="haut"/> selon l'axe Y.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Graphic))]
    public sealed class UI2DegradeVertical : BaseMeshEffect
    {
        /// <summary>
        /// Facteurs proches de 1 : un leger eclaircissement en haut, un leger
        /// assombrissement en bas.
        /// </summary>
        public static readonly Color HautParDefaut = new Color(1.08f, 1.08f, 1.08f, 1f);
        /// <summary>
        /// Factors above 1 lighten and are clamped at 255 when applied. A vertex at 240 becomes
        /// 259, which gives 255, while one at 200 gives 216.
        /// </summary>
        public static readonly Color BasParDefaut = new Color(0.94f, 0.94f, 0.94f, 1f);
        public Color bas = Color.white;
        public Color haut = Color.white;

        /// <summary>
        /// Pose l'effet sur un graphique avec les couleurs par defaut ; un effet
        /// deja present est reutilise et ses couleurs sont remplacees.
        /// </summary>
        public static UI2DegradeVertical Poser(Graphic cible)
        {
            if (cible == null)
            {
                return null;
            }

            // Reused because DisallowMultipleComponent rules out a second effect. The colours set
            // earlier are always replaced.
            UI2DegradeVertical effet = cible.gameObject.GetComponent<UI2DegradeVertical>();
            if (effet == null)
            {
                effet = cible.gameObject.AddComponent<UI2DegradeVertical>();
            }

            effet.haut = HautParDefaut;
            effet.bas = BasParDefaut;
            return effet;
        }

        public override void ModifyMesh(VertexHelper helper)
        {
            if (!IsActive() || helper.currentVertCount == 0)
            {
                return;
            }

            List<UIVertex> sommets = new List<UIVertex>();
            helper.GetUIVertexStream(sommets);
            float yMin = float.MaxValue;
            float yMax = float.MinValue;
            for (int i = 0; i < sommets.Count; i++)
            {
                float y = sommets[i].position.y;
                if (y < yMin) yMin = y;
                if (y > yMax) yMax = y;
            }

            // A flat mesh has no height, so the gradient is skipped, which avoids dividing by
            // zero.
            float etendue = yMax - yMin;
            if (etendue <= 0.0001f)
            {
                return;
            }

            for (int i = 0; i < sommets.Count; i++)
            {
                UIVertex sommet = sommets[i];
                // The bottom vertex gets t = 0 and the colour of bas, the top gets t = 1 and the
                // colour of haut.
                float t = (sommet.position.y - yMin) / etendue;
                Color teinte = Color.Lerp(bas, haut, t);
                sommet.color = MultiplierEn32Bits(sommet.color, teinte);
                sommets[i] = sommet;
            }

            helper.Clear();
            helper.AddUIVertexTriangleStream(sommets);
        }

        private static Color32 MultiplierEn32Bits(Color32 a, Color b)
        {
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(a.r * b.r), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(a.g * b.g), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(a.b * b.b), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(a.a * b.a), 0, 255));
        }
    }
}
