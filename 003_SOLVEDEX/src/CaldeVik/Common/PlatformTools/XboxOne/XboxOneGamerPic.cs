/*
 * Component holding one Inspector-assigned UI Image reference, with no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CaldeVik.Common.PlatformTools.XboxOne {
	public class XboxOneGamerPic : MonoBehaviour {
		[SerializeField]
		private Image			_image		= null;
	}
}
