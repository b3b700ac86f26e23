using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>Taille cible en millimètres réels, ancrée à un bord de l'écran.</summary>
    public readonly struct EmplacementTactile
    {
        /// <summary>Bord de référence : x = 1 droite, 0 gauche ; y = 1 haut, 0 bas.</summary>
        public readonly Vector2 Ancre;

        /// <summary>Décalage du centre depuis l'ancre, comptant droite et haut comme positifs.</summary>
        public readonly Vector2 CentreMm;

        /// <summary>Diamètre du visuel rendu.</summary>
        public readonly float DiametreMm;

        /// <summary>Cible réellement tactile du composant.</summary>
        public readonly float ToucherMm;

        public EmplacementTactile(Vector2 ancre, Vector2 centreMm, float diametreMm)
            : this(ancre, centreMm, diametreMm, diametreMm)
        {
        }

        public EmplacementTactile(Vector2 ancre, Vector2 centreMm, float diametreMm, float toucherMm)
        {
            Ancre = ancre;
            CentreMm = centreMm;
            DiametreMm = diametreMm;
            // The touch target is never smaller than the visual. A 9 mm button given 7 mm of touch
            // keeps 9 mm.
            ToucherMm = Mathf.Max(toucherMm, diametreMm);
        }
    }

    /// <summary>
    /// Disposition physique des commandes tactiles.
    ///
    /// Les coordonnées sont des <b>millimètres réels</b> posés depuis un bord de l'écran,
    /// pas des fractions de hauteur. La constante de canevas ne sert qu'à exprimer ces
    /// millimètres dans l'unité du canevas. La résolution logique, elle, dépend du
    /// <c>dpi</c> réel et de la hauteur d'écran tenue sûre.
    /// </summary>
    public static class MiseEnPageTactile
    {
        /// <summary>Canevas : 1 unité = 0,1 mm.</summary>
        public const float UnitesParMm = 10f;

        /// <summary>Hauteur utile de référence pour l'échelle d'encombrement.</summary>
        public const float HauteurDeReferenceMm = 58f;

        /// <summary>Plancher de <see cref="Echelle" />.</summary>
        public const float EchelleMinimale = 0.85f;

        /// <summary>
        /// A reported dpi outside 60–1000 is not trusted, and the screen's short side is used
        /// instead.
        /// </summary>
        public const float DpiMinimalPlausible = 60f;
        public const float DpiMaximalPlausible = 1000f;

        /// <summary>Petit côté d'écran supposé quand le dpi rapporté n'est pas plausible.</summary>
        public const float PetitCoteDeRepliMm = 68f;

        /// <summary>
        /// Raised to 2 after changing the button positions.
        /// </summary>
        public const int VersionDeLaDisposition = 2;

        const float MillimetresParPouce = 25.4f;

        public const float StickBaseMm = 15f;

        public const float StickPastilleMm = 6.5f;

        public const float StickCourseMm = 7.5f;

        public const float StickZoneMorte = 0.12f;

        public const float StickFantomeMm = 14f;

        public const float LancerPastilleMm = 5.3f;

        public const float LancerCourseVisuelleMm = 4f;

        /// <summary>
        /// The stick rests 19 mm from the left edge and 17 mm from the bottom.
        /// </summary>
        public static readonly Vector2 StickReposMm = new Vector2(19f, 17f);

        static readonly Vector2 BasDroit = new Vector2(1f, 0f);
        static readonly Vector2 HautDroit = new Vector2(1f, 1f);

        /// <summary>
        /// Offsets from the right edge are negative, so the centre lies inside the screen.
        /// </summary>
        public static EmplacementTactile Lancer
            => new EmplacementTactile(BasDroit, new Vector2(-17f, 16f), 12f, 15f);

        public static EmplacementTactile Melee
            => new EmplacementTactile(BasDroit, new Vector2(-34f, 10f), 9f, 11f);

        public static EmplacementTactile Dash
            => new EmplacementTactile(BasDroit, new Vector2(-30f, 30f), 9f, 11f);

        /// <summary>
        /// Anchored top right, so a negative y moves the button down from the top edge.
        /// </summary>
        public static EmplacementTactile Pause
            => new EmplacementTactile(HautDroit, new Vector2(-6f, -6f), 7f, 9f);

        public static EmplacementTactile Emote
            => new EmplacementTactile(HautDroit, new Vector2(-17f, -6f), 7f, 9f);

        public static EmplacementTactile[] Tous()
            => new[] { Lancer, Melee, Dash, Pause, Emote };

        public static float PixelsParMm(float dpi, int largeurPx, int hauteurPx)
        {
            if (dpi >= DpiMinimalPlausible && dpi <= DpiMaximalPlausible)
            {
                // Example: 326 dpi / 25.4 ≈ 12.8 px per mm.
                return dpi / MillimetresParPouce;
            }

            int petitCote = Mathf.Min(largeurPx, hauteurPx);
            if (petitCote <= 0)
            {
                // Repli à 160 dpi.
                return 160f / MillimetresParPouce;
            }

            // The short side is assumed to be 68 mm. Example: 1080 px / 68 ≈ 15.9 px per mm.
            return petitCote / PetitCoteDeRepliMm;
        }

        public static float Echelle(float hauteurSureMm)
        {
            if (hauteurSureMm <= 0f)
            {
                // An unknown or zero safe height keeps full size instead of shrinking to the
                // floor.
                return 1f;
            }

            // Layouts are only ever scaled down, never up. Example: 52 mm / 58 ≈ 0.897, and
            // anything under about 49.3 mm stays at 0.85.
            return Mathf.Clamp(hauteurSureMm / HauteurDeReferenceMm, EchelleMinimale, 1f);
        }

        public static float FacteurDuCanevas(float pixelsParMm, float echelle)
            => pixelsParMm * echelle / UnitesParMm;

        public static float Unites(float mm) => mm * UnitesParMm;
    }
}
