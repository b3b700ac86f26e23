/*
 * Fires an icon's Show and Hide animator triggers for PowerupBar.
 */
using UnityEngine;

public class PowerupIcon : MonoBehaviour
{
	public PowerupType powerupType;
	public Animator anim;

	public void Show()
	{
		anim.SetTrigger("Show");
	}

	public void Hide()
	{
		anim.SetTrigger("Hide");
	}
}
