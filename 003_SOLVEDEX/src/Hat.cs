/*
 * Serializable record for one hat. It holds the worn and debris prefabs, the attachment point,
 * display flags, the characters barred from wearing it, and its DLC.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Hat
{
	public enum HatAttachment
	{
		HatJoint,
		Faceplate
	}

	public HatType hatType;

	public GameObject hatPrefab;

	public Debris3D hatDebrisPrefab;

	public bool isTall;

	public bool hideHair;

	public Hat.HatAttachment hatAttachment;

	public List<CharacterType> bannedCharacters;

	public DownloadableContentID dlcID;
}
