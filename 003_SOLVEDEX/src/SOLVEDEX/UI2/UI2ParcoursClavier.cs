using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// Tab et Majuscule-Tab parcourent les elements interactifs a l'ecran du menu du dessus, dans
    /// l'ordre de la hierarchie, en bouclant d'un bout a l'autre.
    public static class UI2ParcoursClavier
    {
        /// `inverse` vient de Majuscule tenue pendant Tab.
        public static void Lire(UI2MenuBase ecran)
        {
            // Keyboard.current is null when no keyboard is connected; Tab is read only on the
            // frame it goes down, so holding it does not repeat.
            var clavier = Keyboard.current;
            if (clavier == null || !clavier.tabKey.wasPressedThisFrame) return;
            // On ne vole pas Tab a un menu ouvert par-dessus, ni a une saisie de texte.
            if (!ecran.IsTopMenu() || UI2MenuBase.UneSaisieDeTexteALaMain()) return;
            bool majuscule = clavier.leftShiftKey.isPressed || clavier.rightShiftKey.isPressed;
            Avancer(ecran, majuscule);
        }

        public static void Avancer(UI2MenuBase ecran, bool inverse)
        {
            var es = EventSystem.current;
            if (es == null || !ecran.IsTopMenu()) return;

            var liste = new List<Selectable>();
            // Inactive children are skipped; disabled or off-screen controls are filtered below so
            // Tab never lands on them.
            foreach (var s in ecran.GetComponentsInChildren<Selectable>(false))
            {
                if (s.IsInteractable() && UI2GrapheDeListe.APlaceALEcran(s)) liste.Add(s);
            }
            if (liste.Count == 0) return;

            int i = liste.FindIndex(x => x.gameObject == es.currentSelectedGameObject);
            // Rien de selectionne dans la liste : Tab prend le premier, Majuscule-Tab le dernier.
            if (i < 0) i = inverse ? 0 : -1;
            // Adding Count before the modulo keeps the index non-negative: with 5 items and i = 0
            // going backwards, (0 - 1 + 5) % 5 = 4, the last item.
            i = (i + (inverse ? -1 : 1) + liste.Count) % liste.Count;
            es.SetSelectedGameObject(liste[i].gameObject);
        }
    }
}
