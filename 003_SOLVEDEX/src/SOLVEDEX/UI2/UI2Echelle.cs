/*
 * Works out the canvas reference resolution and scale factor for each device profile, and applies
 * them only to the compact profile. The compact reference keeps the standard reference's aspect
 * ratio but is scaled down to a height of 600, so interface elements appear larger. FacteurExpand
 * and ToileExpand apply the same "Expand" rule that Appliquer sets on the CanvasScaler. Appliquer
 * also writes that factor straight onto a root canvas.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static class UI2Echelle
    {
        public const string EchelleTag = "UI2_ECHELLE";

        public static Vector2 ReferencePour(UI2Appareil.Profil profil)
        {
            if (profil != UI2Appareil.Profil.Compact)
            {
                return UI2Build.ReferenceResolution;
            }

            // The whole vector is scaled, so the aspect ratio is kept. For example, a 1920x1080
            // reference would become about 1066.7x600.
            return UI2Build.ReferenceResolution * (600f / UI2Build.ReferenceResolution.y);
        }

        public static Vector2 ReferenceCourante => ReferencePour(UI2Appareil.Courant);

        /// <summary>
        /// Uses the smaller of the two axis ratios, so the whole reference area fits on screen. For
        /// example, a 2400x1080 surface with a 1200x600 reference gives min(2, 1.8) = 1.8. Any zero
        /// or negative size gives 1 instead of dividing by zero.
        /// </summary>
        public static float FacteurExpand(float largeurPx, float hauteurPx, Vector2 reference)
        {
            if (largeurPx <= 0f || hauteurPx <= 0f || reference.x <= 0f || reference.y <= 0f)
            {
                return 1f;
            }

            return Mathf.Min(largeurPx / reference.x, hauteurPx / reference.y);
        }

        /// <summary>
        /// Returns the canvas size in reference units. Continuing the example, 2400/1.8 by 1080/1.8
        /// gives about 1333.3x600, so one axis always equals the reference and the other is at
        /// least as large.
        /// </summary>
        public static Vector2 ToileExpand(float largeurPx, float hauteurPx, Vector2 reference)
        {
            float facteur = FacteurExpand(largeurPx, hauteurPx, reference);
            return new Vector2(largeurPx / facteur, hauteurPx / facteur);
        }

        /// <summary>
        /// Returns false without touching the scaler when it is null or the profile is not compact.
        /// Any other profile keeps the scaler's existing settings.
        /// </summary>
        public static bool Appliquer(CanvasScaler scaler, UI2Appareil.Profil profil)
        {
            if (scaler == null || profil != UI2Appareil.Profil.Compact)
            {
                return false;
            }

            Vector2 reference = ReferencePour(profil);
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = reference;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

            Canvas canvas = scaler.GetComponent<Canvas>();
            float facteur = 0f;
            // Only a root canvas gets the factor. It is computed from the canvas's actual display
            // size, and the logged factor stays 0 when there is no root canvas.
            if (canvas != null && canvas.isRootCanvas)
            {
                Vector2 surface = canvas.renderingDisplaySize;
                facteur = FacteurExpand(surface.x, surface.y, reference);
                canvas.scaleFactor = facteur;
            }

            Debug.Log("[BBBUI2] " + EchelleTag
                      + " profil=" + profil
                      + " reference=" + reference.x.ToString("0.#", CultureInfo.InvariantCulture)
                      + "x" + reference.y.ToString("0.#", CultureInfo.InvariantCulture)
                      + " facteur=" + facteur.ToString("0.###", CultureInfo.InvariantCulture));
            return true;
        }
    }
}
