/*
 * Persistent singleton holding platform controller and storage references, forwarding main-user
 * changes to the controller when one is set.
 */
using UnityEngine;

namespace CaldeVik.Common.PlatformTools {
	public class PlatformManager : Singleton<PlatformManager> {
		public IPlatformController platformController;
		public IPlatformStorageManager platformStorageManager;

		private void Awake() {
			// Survives scene loads so these references stay reachable.
			DontDestroyOnLoad( gameObject );
		}

		private void Start() {
			LoadPlatfromController();
			LoadSaveDataManager();
		}

		private void LoadPlatfromController() {
		}

		private void LoadSaveDataManager() {
		}

		public void ChangeMainUser() {
			if (platformController != null)
				platformController.ChangeMainUser();
		}
	}
}
