/*
 * Keeps a filmstrip's scroll position and motion state for a caller that feeds it input. Drags go
 * through Glisser and a release goes through Lacher. Lacher starts a snap that only progresses
 * when Avancer is called each frame, and EnMouvement tells the caller whether to keep calling it.
 * Poser, and Aimanter with anime false, jump straight to a clamped position.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Défilement 1D pur d'un filmstrip : position bornée, glissement élastique aux bords, lâcher projeté selon la vitesse puis aimanté au point d'arrêt le plus proche.</summary>
    public sealed class UI2Defilement1D
    {
        private const float VitesseMinDeProjection = 220f;
        private const float Deceleration = 5.5f;
        private const float DureeDAimantation = 0.22f;

        /// <summary>
        /// Scale of the elastic overshoot in position units, floored at 1. The damped overshoot
        /// approaches this value but never reaches it.
        /// </summary>
        public float Elastique = 140f;
        public Func<float, float> PointDArret;

        private bool aimantation;
        private float depart;
        private float cible;
        private float ecoule;
        private float duree;

        public float Position { get; private set; }
        public float Min { get; private set; }
        public float Max { get; private set; }
        public bool EnGlisse { get; private set; }
        public bool EnMouvement { get { return EnGlisse || aimantation; } }
        public float Vitesse { get; private set; }

        public float Destination { get { return aimantation ? cible : Position; } }

        /// <summary>
        /// Bounds may come in either order. Clamping waits while dragging or snapping, so changing
        /// bounds at those times keeps any elastic overshoot.
        /// </summary>
        public void Borner(float min, float max)
        {
            Min = Mathf.Min(min, max);
            Max = Mathf.Max(min, max);
            if (!EnGlisse && !aimantation)
            {
                Position = Mathf.Clamp(Position, Min, Max);
            }
        }

        public void Poser(float position)
        {
            aimantation = false;
            EnGlisse = false;
            Vitesse = 0f;
            Position = Mathf.Clamp(position, Min, Max);
        }

        public void CommencerAGlisser()
        {
            EnGlisse = true;
            aimantation = false;
            Vitesse = 0f;
        }

        public void Glisser(float delta, float dt)
        {
            if (!EnGlisse)
            {
                CommencerAGlisser();
            }

            // Overshoot is worked out from the raw next position, recovered by undoing the damping
            // on the current one, so further drags past an edge keep damping against the distance
            // already travelled.
            float brute = Position;
            if (brute < Min)
            {
                brute = Min - Liberer(Min - brute);
            }
            else if (brute > Max)
            {
                brute = Max + Liberer(brute - Max);
            }

            float suivante = brute + delta;
            if (suivante < Min)
            {
                suivante = Min - Freiner(Min - suivante);
            }
            else if (suivante > Max)
            {
                suivante = Max + Freiner(suivante - Max);
            }

            if (dt > 1e-05f)
            {
                // Each sample moves the velocity 60% of the way toward the instantaneous speed.
                // Samples with dt near zero still move the position but leave the velocity
                // unchanged.
                float instantanee = (suivante - Position) / dt;
                Vitesse = Mathf.Lerp(Vitesse, instantanee, 0.6f);
            }

            Position = suivante;
        }

        /// <summary>
        /// Inverse of Freiner, with the input capped just below c so the division stays finite.
        /// With c = 140, a damped 70 gives back a raw 140.
        /// </summary>
        private float Liberer(float freine)
        {
            float c = Mathf.Max(1f, Elastique);
            float y = Mathf.Min(freine, c * 0.999f);
            return c * y / (c - y);
        }

        /// <summary>
        /// Maps a raw overshoot d to c·d/(d+c). With c = 140, a raw 140 past the edge is shown as
        /// 70.
        /// </summary>
        private float Freiner(float depassement)
        {
            float c = Mathf.Max(1f, Elastique);
            return c * (1f - 1f / (depassement / c + 1f));
        }

        public void Lacher()
        {
            EnGlisse = false;
            float projection = Projeter(Position, Vitesse);
            Vitesse = 0f;
            Aimanter(PointPlusProche(projection), true);
        }

        /// <summary>
        /// Below 220 units per second nothing is projected. Above that, the release travels
        /// speed/5.5, so a speed of 1100 lands 200 further on.
        /// </summary>
        public static float Projeter(float position, float vitesse)
        {
            if (Mathf.Abs(vitesse) < VitesseMinDeProjection)
            {
                return position;
            }

            return position + vitesse / Mathf.Max(0.01f, Deceleration);
        }

        public float PointPlusProche(float position)
        {
            float borne = Mathf.Clamp(position, Min, Max);
            if (PointDArret == null)
            {
                return borne;
            }

            return Mathf.Clamp(PointDArret(borne), Min, Max);
        }

        public void Aimanter(float point, bool anime)
        {
            EnGlisse = false;
            float arrivee = Mathf.Clamp(point, Min, Max);
            // When the duration from UI2Motion.Duree is not positive, or the move is under 0.01,
            // the position jumps with no snap.
            float dureeVoulue = anime ? UI2Motion.Duree(DureeDAimantation) : 0f;
            if (dureeVoulue <= 0f || Mathf.Abs(arrivee - Position) < 0.01f)
            {
                aimantation = false;
                Position = arrivee;
                return;
            }

            depart = Position;
            cible = arrivee;
            ecoule = 0f;
            duree = dureeVoulue;
            aimantation = true;
        }

        /// <summary>
        /// Returns true whenever a snap was running, including its final frame. The ease is cubic
        /// out: at t = 0.5 the position has covered 87.5% of the distance.
        /// </summary>
        public bool Avancer(float dt)
        {
            if (!aimantation)
            {
                return false;
            }

            ecoule += Mathf.Max(0f, dt);
            float t = Mathf.Clamp01(ecoule / Mathf.Max(0.0001f, duree));
            float adouci = 1f - Mathf.Pow(1f - t, 3f);
            Position = Mathf.LerpUnclamped(depart, cible, adouci);
            if (t >= 1f)
            {
                aimantation = false;
                Position = cible;
            }

            return true;
        }
    }
}
