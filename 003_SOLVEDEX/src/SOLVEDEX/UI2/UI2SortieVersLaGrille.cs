using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Relie un sélectionnable de la rangée du haut à une grille : un déplacement du D-pad
    // dans le sens `sens` ramène le focus dans la grille.
    [DisallowMultipleComponent]
    public sealed class UI2SortieVersLaGrille : MonoBehaviour, IMoveHandler
    {
        [HideInInspector] public UI2GrilleToutVoir grille;
        [HideInInspector] public MoveDirection sens = MoveDirection.Down;

        public void OnMove(AxisEventData eventData)
        {
            // Only the configured direction is intercepted; other moves fall through to the normal
            // navigation.
            if (grille != null &&
                eventData.moveDir == sens &&
                grille.isActiveAndEnabled)
            {
                // Consuming the event stops the EventSystem from also applying the selectable's
                // own navigation.
                grille.DeplacerLeFocus(0, 0);
                eventData.Use();
            }
        }

        // Câble un tableau de boutons à une grille : navigation explicite, gauche et droite
        // vers les voisins de la rangée, haut vers `retour`, et le bas relayé à la grille.
        public static void Coudre(System.Collections.Generic.IList<Selectable> tete,
            UI2GrilleToutVoir grille, Selectable retour)
        {
            // The grid's upward neighbour is the first button of the row.
            if (grille == null || tete == null || tete.Count == 0) return;
            grille.voisinHaut = tete[0];
            for (int i = 0; i < tete.Count; i++)
            {
                Selectable s = tete[i];
                Navigation n = s.navigation;
                n.mode = Navigation.Mode.Explicit;
                n.selectOnLeft = i > 0 ? tete[i - 1] : null;
                n.selectOnRight = (i + 1) < tete.Count ? tete[i + 1] : null;
                n.selectOnUp = retour;
                // Down is cleared on purpose: the move is handled by the relay component in
                // OnMove, whose sens defaults to Down.
                n.selectOnDown = null;
                s.navigation = n;
                // Reuses an existing relay, since DisallowMultipleComponent forbids a second one.
                // The sens set earlier by Relayer is kept.
                UI2SortieVersLaGrille sortie = s.GetComponent<UI2SortieVersLaGrille>();
                if (sortie == null) sortie = s.gameObject.AddComponent<UI2SortieVersLaGrille>();
                sortie.grille = grille;
            }
        }

        // Ajoute le relais vers la grille dans le sens donné, sans toucher à la navigation
        // du sélectionnable.
        public static void Relayer(Selectable s, UI2GrilleToutVoir grille, MoveDirection vers)
        {
            if (s == null || grille == null) return;
            UI2SortieVersLaGrille sortie = s.GetComponent<UI2SortieVersLaGrille>();
            if (sortie == null) sortie = s.gameObject.AddComponent<UI2SortieVersLaGrille>();
            sortie.grille = grille;
            sortie.sens = vers;
        }

        // Ajoute le sélectionnable du bouton à la rangée, s'il en a un.
        public static void Ajouter(System.Collections.Generic.List<Selectable> tete,
            UI2ButtonStyle bouton)
        {
            // Buttons without a Selectable are skipped silently; tete must not be null.
            Selectable s = bouton != null ? bouton.GetComponent<Selectable>() : null;
            if (s != null) tete.Add(s);
        }
    }
}
