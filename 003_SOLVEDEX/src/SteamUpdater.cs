/*
 * Singleton whose StoreStatsNextFrame does nothing and whose UIResponse_OpenFriends only logs a
 * message.
 */
using UnityEngine;

public class SteamUpdater : Singleton<SteamUpdater>
{
	public bool areLocalStatsValid;

	public void StoreStatsNextFrame()
	{
	}

	public void UIResponse_OpenFriends()
	{
		Debug.Log("Steam friends indisponible sur cette plateforme.");
	}
}
