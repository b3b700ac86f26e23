using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
	/// <summary>
	/// Signale l'entree et la sortie du pointeur sans remplacer les evenements existants.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class UI2SurvolDeTuile : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
	{
		[NonSerialized]
		public Action entree;

		[NonSerialized]
		public Action sortie;

		/// <summary>
		/// The callback is read into a local first, so it is the value checked for null that gets
		/// called.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
		{
			Action action = entree;
			if (action != null)
			{
				action();
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			Action action = sortie;
			if (action != null)
			{
				action();
			}
		}
	}
}
