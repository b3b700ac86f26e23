using UnityEngine;
using UnityEngine.InputSystem;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le pilote du pointeur (souris ou doigt) pour l'interface UI2 : armé par UI2Menus tant qu'un
    /// écran le veut, il suit qui mène le pointeur et si la sélection lui revient. Un seul, créé au
    /// premier armement et gardé d'une scène à l'autre.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2PointerDriver : MonoBehaviour
    {
        private static UI2PointerDriver instance;
        private static Vector2 departDuDoigt;

        private bool actif;
        private bool doigtMene;
        private bool pointeurTientLaSelection;

        public static UI2PointerDriver Instance => instance;

        /// <summary>Le toucher est servi : l'appareil a un écran tactile.</summary>
        public static bool ToucherServi => Touchscreen.current != null;

        public bool IsActive => actif;

        /// <summary>Le dernier geste du pointeur venait d'un doigt.</summary>
        public bool FingerDrives => doigtMene;

        /// <summary>La sélection courante a été posée par le pointeur, pas par la navigation.</summary>
        public bool PointerOwnsSelection => pointeurTientLaSelection;

        public static UI2PointerDriver EnsureInstance()
        {
            if (instance != null) return instance;
            var hote = new GameObject("UI2PointerDriver");
            DontDestroyOnLoad(hote);
            instance = hote.AddComponent<UI2PointerDriver>();
            return instance;
        }

        public void SetActive(bool armer)
        {
            actif = armer;
            if (!armer)
            {
                doigtMene = false;
                pointeurTientLaSelection = false;
            }
        }

        /// <summary>
        /// Vrai à l'image où le doigt se lève ; <paramref name="depart"/> est le point où il s'était
        /// posé (sa position courante quand le pilote n'a pas vu la pose).
        /// </summary>
        public static bool TryReadFingerUpThisFrame(out Vector2 depart)
        {
            depart = Vector2.zero;
            Touchscreen ecran = Touchscreen.current;
            if (ecran == null || !ecran.primaryTouch.press.wasReleasedThisFrame) return false;
            depart = instance != null ? departDuDoigt : ecran.primaryTouch.position.ReadValue();
            return true;
        }

        private void Update()
        {
            Touchscreen ecran = Touchscreen.current;
            if (ecran != null && ecran.primaryTouch.press.wasPressedThisFrame)
                departDuDoigt = ecran.primaryTouch.position.ReadValue();
            if (!actif) return;

            bool doigt = ecran != null && (ecran.primaryTouch.press.isPressed || ecran.primaryTouch.press.wasReleasedThisFrame);
            Mouse souris = Mouse.current;
            bool sourisBouge = souris != null && (souris.delta.ReadValue() != Vector2.zero
                || souris.leftButton.wasPressedThisFrame || souris.rightButton.wasPressedThisFrame);
            if (doigt) doigtMene = true;
            else if (sourisBouge) doigtMene = false;

            // Un geste du pointeur lui rend la sélection ; la manette la reprend.
            if (doigt || sourisBouge) pointeurTientLaSelection = true;
            else if (UI2Peripherique.ManetteActive) pointeurTientLaSelection = false;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
