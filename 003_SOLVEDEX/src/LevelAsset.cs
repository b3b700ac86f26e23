/*
 * Stores authored metadata for one level as a ScriptableObject asset created from the
 * Level/LevelAsset menu; it holds only serialized data such as player limits, complexity, playlist
 * flags, required DLC and supported match types.
 */
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;

[CreateAssetMenu(fileName = "Levels/Level", menuName = "Level/LevelAsset")]
public class LevelAsset : ScriptableObject
{
	[Header("ID")]
	public string path = string.Empty;
	public int maxPlayers = 8;
	public Sprite mapSprite;
	public LocalizedString levelName;
	[Header("Size")]
	public int minPlayers;
	[Header("Complexity")]
	public Complexity complexity = Complexity.Simple;
	public bool isTrickyToNavigate;
	[Header("Debug")]
	public bool forceFirstInPlaylist;
	public bool soloInPlaylist;
	public DownloadableContentID requiredDLC;
	public List<SettingsManager.MatchType> supportedMatchTypes = new();

	public enum Complexity
	{
		Tutorial,
		Simple,
		Advanced,
		External
	}
}
