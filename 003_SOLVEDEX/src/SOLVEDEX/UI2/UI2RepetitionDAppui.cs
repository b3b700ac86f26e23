/*
 * Turns a held pointer into press-and-repeat. A left press on a usable target raises Appui. Update
 * then raises Repetition after 0.35 s and every 0.06 s after that, in unscaled time. Release,
 * exit, disable, or the target becoming non-interactable raise Relache once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2RepetitionDAppui : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        private const float Premier = 0.35f;
        private const float PasDeRepetition = 0.06f;

        public Selectable cible;
        private float prochaine;

        public bool Tenu { get; private set; }
        public int Repetitions { get; private set; }
        public event System.Action Appui;
        public event System.Action Repetition;
        public event System.Action Relache;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (Tenu || !Utilisable())
            {
                return;
            }
            Tenu = true;
            Repetitions = 0;
            // Unscaled time keeps repeats going while timeScale is 0; held for 0.5 s, repeats fire
            // near 0.35, 0.41 and 0.47, so Repetitions reaches 3.
            prochaine = Time.unscaledTime + Premier;
            Appui?.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Lacher();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Lacher();
        }

        private void OnDisable()
        {
            Lacher();
        }

        private void Update()
        {
            if (!Tenu)
            {
                return;
            }
            if (!Utilisable())
            {
                Lacher();
                return;
            }
            float maintenant = Time.unscaledTime;
            if (maintenant < prochaine)
            {
                return;
            }
            // Scheduled from the current frame's time, so at most one repeat fires per frame even
            // after a long frame.
            prochaine = maintenant + PasDeRepetition;
            Repetitions++;
            Repetition?.Invoke();
        }

        /// <summary>
        /// With no target, the component is always usable.
        /// </summary>
        private bool Utilisable()
            => cible == null || cible.IsInteractable();

        private void Lacher()
        {
            // Relache fires only if a hold was started, so overlapping up, exit and disable calls
            // raise it once.
            if (!Tenu)
            {
                return;
            }
            Tenu = false;
            Relache?.Invoke();
        }
    }
}
