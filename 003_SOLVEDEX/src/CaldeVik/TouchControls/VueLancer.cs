using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>Ce que la peau montre du bouton de lancer : son verre, sa jauge et son pointeur.</summary>
    public struct VueLancer
    {
        public VueBouton Bouton;
        public bool SansDisque;
        public float Verre;
        public float Jauge;
        public Color JaugeCouleur;
        public float Pulsation;
        /// <summary>Phase des étincelles, 0..1, ou -1 sans étincelles.</summary>
        public float Etincelles;
        public bool PointeurVisible;
        /// <summary>Radians, haut = 0.</summary>
        public float PointeurAngle;
        public Vector2 Pastille;
    }
}
