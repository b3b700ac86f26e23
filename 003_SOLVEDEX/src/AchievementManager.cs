/// <summary>
/// The platform achievements. Each one is won through the match award of the same feat; the
/// platform subclass (SteamAchievementManager) records them when its platform is signed in.
/// </summary>
public class AchievementManager : Singleton<AchievementManager>
{
	public enum AchievementType
	{
		VengefulGhost,
		ShortFuse,
		Firestarter,
		IceBreaker,
		TrashCompactor,
		TookOneForTheTeam,
		ArtfulDodger,
		MasterOfDisguise,
		TeleportAssassin,
		TelekineticKiller,
		WhoNeedsWeapons,
		Rambo,
		Punctuality
	}

	public void UnlockAchievementFromMatchAward(MatchAward award)
	{
		AchievementType type;
		if (TryGetAchievementForAward(award, out type))
		{
			UnlockAchievement(type);
		}
	}

	static bool TryGetAchievementForAward(MatchAward award, out AchievementType type)
	{
		type = AchievementType.VengefulGhost;
		if (award == MatchAward.MostKillsAfterDeath) type = AchievementType.VengefulGhost;
		else if (award == MatchAward.MostExplosiveSuicides) type = AchievementType.ShortFuse;
		else if (award == MatchAward.MostFireKills) type = AchievementType.Firestarter;
		else if (award == MatchAward.MostFrozenKills) type = AchievementType.IceBreaker;
		else if (award == MatchAward.MostSquishKills) type = AchievementType.TrashCompactor;
		else if (award == MatchAward.MostTeamDeaths) type = AchievementType.TookOneForTheTeam;
		else if (award == MatchAward.MostDodges) type = AchievementType.ArtfulDodger;
		else if (award == MatchAward.MostTimeDisguised) type = AchievementType.MasterOfDisguise;
		else if (award == MatchAward.MostTeleportKills) type = AchievementType.TeleportAssassin;
		else if (award == MatchAward.MostControlledKills) type = AchievementType.TelekineticKiller;
		else if (award == MatchAward.MostKillsWhileDisarmed) type = AchievementType.WhoNeedsWeapons;
		else if (award == MatchAward.MostTimeInPlants) type = AchievementType.Rambo;
		else return false;
		return true;
	}

	/// <summary>
	/// Recorded by the platform subclass; with no platform signed in, nothing is kept.
	/// </summary>
	protected virtual void UnlockAchievement(AchievementType type)
	{
	}
}
