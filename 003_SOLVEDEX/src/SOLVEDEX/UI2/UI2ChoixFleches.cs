using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le choix à flèches d'une ligne : gauche et droite font tourner la valeur (-1 ou +1)
    /// au lieu de déplacer la sélection. La ligne pose son écoute, et l'oublie quand elle change.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ChoixFleches : MonoBehaviour, IMoveHandler
    {
        private Action<int> ecoute;

        public void Ecouter(Action<int> surLeSens)
        {
            ecoute = surLeSens;
        }

        public void Oublier()
        {
            ecoute = null;
        }

        public void OnMove(AxisEventData eventData)
        {
            if (eventData == null || ecoute == null || !isActiveAndEnabled) return;
            int sens = eventData.moveDir == MoveDirection.Left ? -1 : eventData.moveDir == MoveDirection.Right ? 1 : 0;
            if (sens == 0) return;
            eventData.Use();
            ecoute(sens);
        }
    }
}
