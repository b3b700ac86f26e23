namespace CaldeVik.Common.PlatformTools {
	/// <summary>The platform's user services, as the PlatformManager drives them.</summary>
	public interface IPlatformController {
		void ChangeMainUser();
	}
}
