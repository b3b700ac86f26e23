/*
 * Credits screen that closes on UICancel, with a short master-player vibration and a back sound.
 */
using UnityEngine;

public class UIMenuCredits : UIMenuBase
{
	private void Update()
	{
		if (Singleton<UIManager>.Instance.GetButtonDownFromEventSystem("UICancel"))
		{
			Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1f, 0.03f);
			this.UIResponse_Close();
			Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/back");
		}
	}
}
