/*
 * Component whose static Initialized property always returns false.
 */
using UnityEngine;

public class SteamManager : MonoBehaviour
{
	public static bool Initialized => false;
}
