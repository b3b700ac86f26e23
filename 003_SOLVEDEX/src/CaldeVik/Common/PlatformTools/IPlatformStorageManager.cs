namespace CaldeVik.Common.PlatformTools {
	/// <summary>The platform's save-data storage, held by the PlatformManager.</summary>
	public interface IPlatformStorageManager {
	}
}
