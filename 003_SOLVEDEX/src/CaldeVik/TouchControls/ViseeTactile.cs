using UnityEngine;

namespace CaldeVik.TouchControls {
    /// <summary>
    /// L'état de la visée du stick droit à une image donnée.
    /// </summary>
    public readonly struct EtatDeViseeTactile {
        /// <summary>Le doigt est sur le stick.</summary>
        public readonly bool Tenu;
        /// <summary>
        /// La visée suit <see cref="Direction"/>. Faux tant que le doigt
        /// reste dans la zone morte.
        /// </summary>
        public readonly bool Explicite;
        /// <summary>Direction unitaire pointée ; nulle quand Explicite est faux.</summary>
        public readonly UnityEngine.Vector2 Direction;
        /// <summary>
        /// Vrai sur l'image où le doigt tenu est au-delà de la zone morte.
        /// </summary>
        public readonly bool Changee;

        public EtatDeViseeTactile(bool tenu, bool explicite, UnityEngine.Vector2 direction, bool changee) {
            Tenu = tenu;
            Explicite = explicite;
            // When not explicit, the direction is forced to zero whatever the caller passes.
            Direction = explicite ? direction : UnityEngine.Vector2.zero;
            Changee = changee;
        }
    }

    /// <summary>
    /// La visée du stick droit, en valeurs pures. Le doigt est ancré à son
    /// point de départ ; tant qu'il reste dans la zone morte
    /// (<see cref="ZoneMorteMm"/> mm) la visée n'est pas explicite. Au-delà,
    /// sa direction est celle du geste.
    ///
    /// Verrou de relâché : après le relâchement d'un geste engagé, la visée
    /// reste explicite sur la dernière direction tant que
    /// <see cref="VerrouImages"/> images ne sont pas passées et que la durée
    /// du verrou n'est pas écoulée.
    /// </summary>
    public sealed partial class ViseeTactile {
        /// <summary>Rayon de la zone morte, en millimètres.</summary>
        public const float ZoneMorteMm = 2.5f;

        /// <summary>Durée minimale du verrou au relâchement (secondes).</summary>
        public const float VerrouSecondes = 0.1f;

        /// <summary>
        /// Plancher du verrou, en images.
        /// </summary>
        public const int VerrouImages = 6;

        private const float Epsilon = 0.0001f;

        private readonly float _verrouSecondes;

        private bool _tenu;
        private bool _engagee;
        private UnityEngine.Vector2 _appui;
        private UnityEngine.Vector2 _courant;
        private UnityEngine.Vector2 _direction;

        private bool _verrou;
        private float _relacheA;
        private int _imagesDuVerrou;

        public ViseeTactile() : this(VerrouSecondes) {
        }

        public ViseeTactile(float verrouSecondes) {
            // A shorter requested duration is raised to VerrouSecondes, so the lock never lasts
            // under 0.1 s.
            _verrouSecondes = UnityEngine.Mathf.Max(VerrouSecondes, verrouSecondes);
        }

        /// <summary>La durée retenue du verrou.</summary>
        public float DureeDuVerrou => _verrouSecondes;

        public void Appuyer(UnityEngine.Vector2 positionEcran) {
            _tenu = true;
            // A new press starts unengaged. A lock from the previous release stays until it
            // expires or Evaluer engages again.
            _engagee = false;
            _appui = positionEcran;
            _courant = positionEcran;
        }

        public void Deplacer(UnityEngine.Vector2 positionEcran) {
            if (_tenu) {
                _courant = positionEcran;
            }
        }

        /// <summary>
        /// Le doigt se lève. Un geste engagé arme le verrou de relâché ; un
        /// appui resté dans la zone morte n'arme rien.
        /// </summary>
        public void Relacher(float maintenant, float pixelsParMm, bool gelee) {
            if (!_tenu) {
                return;
            }
            // One last evaluation lets a finger that left the dead zone only on its final move
            // count as engaged, with that direction kept.
            Evaluer(pixelsParMm, gelee);
            if (_engagee) {
                _verrou = true;
                _relacheA = maintenant;
                _imagesDuVerrou = 0;
            }
            _tenu = false;
            _engagee = false;
        }

        /// <summary>
        /// Le geste est interrompu : le verrou meurt avec lui et la direction
        /// est oubliée.
        /// </summary>
        public void Annuler() {
            _tenu = false;
            _engagee = false;
            _verrou = false;
            // Unlike Relacher, cancelling clears the direction, so later states report zero.
            _direction = UnityEngine.Vector2.zero;
        }

        /// <summary>
        /// Lève le verrou de relâché sans attendre sa fin.
        /// </summary>
        public void LeverLeVerrou() {
            _verrou = false;
        }

        /// <summary>
        /// La visée de la mêlée l'emporte quand elle est explicite et que
        /// celle du lancer ne l'est pas.
        /// </summary>
        public static EtatDeViseeTactile Composer(
            EtatDeViseeTactile lancer, EtatDeViseeTactile melee) {
            // When neither or both are explicit, the throw aim wins.
            if (!lancer.Explicite && melee.Explicite) {
                return melee;
            }
            return lancer;
        }

        public EtatDeViseeTactile Avancer(float maintenant, float pixelsParMm, bool gelee) {
            if (_verrou) {
                // The lock ends only when both limits pass. At 60 images per second six images
                // take 0.1 s. At 30 they take 0.2 s, so the image count decides.
                _imagesDuVerrou++;
                if (_imagesDuVerrou >= VerrouImages && maintenant - _relacheA >= _verrouSecondes) {
                    _verrou = false;
                }
            }

            // This runs after the lock check, so engaging again on this image clears the lock
            // through Evaluer.
            bool changee = _tenu && Evaluer(pixelsParMm, gelee);

            // Au-delà de la zone morte on ne revient jamais à la ligne droite :
            // viser est un état, pas un repli.
            bool visee = (_tenu && _engagee) || _verrou;
            return new EtatDeViseeTactile(_tenu, visee, _direction, changee);
        }

        // Décalage du doigt depuis son point d'appui, en millimètres.
        private bool Evaluer(float pixelsParMm, bool gelee) {
            // A density at or below Epsilon falls back to one pixel per millimetre, which avoids
            // dividing by zero.
            float mm = pixelsParMm > Epsilon ? pixelsParMm : 1f;
            var decalage = (_courant - _appui) / mm;

            // While frozen or inside 2.5 mm, engagement and direction keep their previous values.
            // Example: at 10 pixels per mm, the finger must move more than 25 pixels.
            if (gelee || decalage.magnitude <= ZoneMorteMm) {
                return false;
            }

            _engagee = true;
            _verrou = false;
            _direction = decalage.normalized;
            return true;
        }
    }
}
