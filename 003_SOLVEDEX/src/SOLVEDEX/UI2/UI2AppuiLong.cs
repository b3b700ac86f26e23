using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'appui long sur un élément : tenu assez longtemps sans glisser, il lève SurAppuiLong ; le
    /// clic qui suit le relâché appartient alors à l'appui long (ConsommerLeClic).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2AppuiLong : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IBeginDragHandler
    {
        public const float DureeSecondes = 0.5f;

        public event Action SurAppuiLong;

        private bool enAppui;
        private float debut;
        private bool clicAConsommer;

        /// <summary>Vrai une fois, pour le clic qui suit un appui long : l'appelant l'ignore.</summary>
        public bool ConsommerLeClic()
        {
            bool consomme = clicAConsommer;
            clicAConsommer = false;
            return consomme;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            enAppui = true;
            clicAConsommer = false;
            debut = Time.unscaledTime;
        }

        public void OnPointerUp(PointerEventData eventData) { enAppui = false; }

        public void OnPointerExit(PointerEventData eventData) { enAppui = false; }

        public void OnBeginDrag(PointerEventData eventData) { enAppui = false; }

        private void Update()
        {
            if (!enAppui || Time.unscaledTime - debut < DureeSecondes) return;
            enAppui = false;
            clicAConsommer = true;
            SurAppuiLong?.Invoke();
        }

        private void OnDisable()
        {
            enAppui = false;
        }
    }
}
