/*
 * Opens a platform store page for a DLC by passing the enum member's name to DlcPlatformManager.
 * Enum.GetName returns null for a value that has no named member, and such calls do nothing.
 */
using System;
using BelveNix;
using UnityEngine;

public class GoToDlcStorePage : MonoBehaviour
{
	public void OpenDlcStorePage()
	{
		string name = Enum.GetName(typeof(DownloadableContentID), DownloadableContentID.FreshFlavorsPack);
		if (name != null)
		{
			DlcPlatformManager.Instance.OpenInStore(name);
		}
	}

	public void OpenDetailsPage(DownloadableContentID dlcId)
	{
		string name = Enum.GetName(typeof(DownloadableContentID), dlcId);
		if (name != null)
		{
			DlcPlatformManager.Instance.OpenInStore(name);
		}
	}
}
