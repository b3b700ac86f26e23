using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Pose la teinte de lignee sur les renderers dont un materiel lit <c>_TeamTint</c>.
    ///
    /// Le teintement passe par un <c>MaterialPropertyBlock</c> : chaque renderer
    /// garde le sien sans avoir jamais de materiel a soi.
    /// </summary>
    public static class UI2CreatureTeinte
    {
        public const float ForcePleine = 1f;
        public const float ForceNulle  = 0f;

        public static readonly int Id = Shader.PropertyToID("_TeamTint");

        /// <summary>
        /// Pose le teintement sur chaque renderer de <paramref name="racine"/> qui sait le lire.
        /// Retourne le nombre de renderers traites.
        /// </summary>
        public static int Poser(Transform racine, Color couleur, float force)
        {
            if (racine == null) return 0;

            int traites = 0;
            var bloc = new MaterialPropertyBlock();
            // Inactive children are included, so hidden models are already tinted when they are
            // shown.
            foreach (var renderer in racine.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !SaitLireLaTeinte(renderer)) continue;

                // Reading the current block first keeps the other properties already set on this
                // renderer; only the tint is overwritten.
                renderer.GetPropertyBlock(bloc);
                // The alpha carries the strength, not the colour's own alpha: colour (1, 0, 0,
                // 0.5) with strength 1 becomes (1, 0, 0, 1).
                bloc.SetColor(Id, new Color(couleur.r, couleur.g, couleur.b, force));
                renderer.SetPropertyBlock(bloc);
                traites++;
            }
            return traites;
        }

        public static bool SaitLireLaTeinte(Renderer renderer)
        {
            if (renderer == null) return false;

            var materiaux = renderer.sharedMaterials;
            if (materiaux == null) return false;

            for (int i = 0; i < materiaux.Length; i++)
                if (materiaux[i] != null && materiaux[i].HasProperty(Id)) return true;

            return false;
        }
    }
}
