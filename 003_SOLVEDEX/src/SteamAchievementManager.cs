/// <summary>
/// Achievement manager whose LoadAchievements has an empty body, so calling it does nothing.
/// </summary>
public class SteamAchievementManager : AchievementManager
{
	public void LoadAchievements()
	{
	}
}
