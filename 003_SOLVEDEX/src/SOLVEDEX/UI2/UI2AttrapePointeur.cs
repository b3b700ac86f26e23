using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'attrape-pointeur d'une fenêtre de défilement : un Graphic invisible qui reçoit les appuis
    /// posés entre les éléments d'une fenêtre de défilement.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class UI2AttrapePointeur : Graphic
    {
        /// <summary>
        /// Clearing the mesh draws nothing, yet raycasting still uses the RectTransform area.
        /// Appuis between items therefore reach the ScrollRect.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Invisible : elle reçoit les appuis, elle ne peint pas.
            vh.Clear();
        }

        /// <summary>
        /// L'attrape du défilement : posé sur la fenêtre du défilement, ou sur son propre transform en repli.
        /// </summary>
        public static Graphic Assurer(ScrollRect defilement)
        {
            if (defilement == null)
            {
                return null;
            }
            // Falls back to the ScrollRect's own transform when no viewport is set. The cast gives
            // null for a non-RectTransform, and the next method handles that.
            return AssurerSurLaFenetre(defilement.viewport != null ? defilement.viewport : defilement.transform as RectTransform);
        }

        /// <summary>
        /// L'attrape d'une fenêtre de défilement donnée directement, sans ScrollRect.
        /// </summary>
        public static Graphic AssurerSurLaFenetre(RectTransform fenetre)
        {
            if (fenetre == null)
            {
                return null;
            }
            // Une Graphic déjà posée sur la fenêtre est réutilisée : elle reçoit de nouveau les appuis.
            var existante = fenetre.GetComponent<Graphic>();
            if (existante != null)
            {
                existante.raycastTarget = true;
                // Only an attrape of this type is reset. Another Graphic keeps its colour and
                // padding, and only gets raycastTarget turned on.
                Normaliser(existante as UI2AttrapePointeur);
                return existante;
            }
            var attrape = fenetre.gameObject.AddComponent<UI2AttrapePointeur>();
            Normaliser(attrape);
            return attrape;
        }

        /// <summary>Vrai si la fenêtre de défilement porte une Graphic qui reçoit les appuis.</summary>
        public static bool FenetreCapte(ScrollRect defilement)
        {
            if (defilement == null)
            {
                return false;
            }
            // This must resolve the window the same way as Assurer, or the check would look at a
            // different object.
            var fenetre = defilement.viewport != null ? defilement.viewport : defilement.transform as RectTransform;
            if (fenetre == null)
            {
                return false;
            }
            var attrape = fenetre.GetComponent<Graphic>();
            return attrape != null && attrape.raycastTarget;
        }

        static void Normaliser(UI2AttrapePointeur attrape)
        {
            if (attrape == null)
            {
                return;
            }
            attrape.raycastTarget = true;
            // Zero padding makes the hit area match the window rect exactly.
            attrape.raycastPadding = Vector4.zero;
            // Zero alpha, on top of the empty mesh, keeps the attrape invisible while it still
            // receives appuis.
            attrape.color = new Color(0f, 0f, 0f, 0f);
        }
    }
}
