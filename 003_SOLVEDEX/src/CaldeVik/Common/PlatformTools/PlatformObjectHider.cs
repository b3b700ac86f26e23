/*
 * Shows or hides its GameObject once, on Awake, by whether the running platform is listed.
 */
using UnityEngine;

namespace CaldeVik.Common.PlatformTools {
	public class PlatformObjectHider : MonoBehaviour {
		[SerializeField, Tooltip("Show object only on selected platforms")]
		private bool		showOnlyOnPlatforms = false;
		[SerializeField]
		private RuntimePlatform[]	platforms = null;

		private void Awake() {
			ValidateObject();
		}

		private void ValidateObject() {
			// Unlisted platforms get the opposite of showOnlyOnPlatforms; a match flips it.
			var setActive = !showOnlyOnPlatforms;
			for (var i = 0; i < platforms.Length; i++) {
				if (Application.platform == platforms[i]) {
					setActive = showOnlyOnPlatforms;
					break;
				}
			}
			gameObject.SetActive(setActive);
		}
	}
}
