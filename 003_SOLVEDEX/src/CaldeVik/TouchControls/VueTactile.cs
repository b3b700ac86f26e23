using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>La vue entière d'une frame, posée par <see cref="PeauTactile.Poser"/>.</summary>
    public struct VueTactile
    {
        public VueLancer Lancer;
        public VueBouton Dash;
        public VueBouton Melee;
        public bool MeleePointeurVisible;
        public float MeleePointeurAngle;
        public Vector2 MeleePastille;
        public VueBouton Pause;
        public VueBouton Emote;
        public bool EmoteVisible;
        public VueStick Stick;
        public EvenementsTactiles Evenements;
    }
}
