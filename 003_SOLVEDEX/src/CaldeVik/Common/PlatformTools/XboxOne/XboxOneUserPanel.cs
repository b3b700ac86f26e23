/*
 * Component holding one Inspector-assigned TextMeshPro text field, with no behaviour.
 */
using UnityEngine;
using TMPro;

namespace CaldeVik.Common.PlatformTools.XboxOne {
	public class XboxOneUserPanel : MonoBehaviour {
		[SerializeField]
		private TextMeshProUGUI	gamerTagText		= null;
	}
}
