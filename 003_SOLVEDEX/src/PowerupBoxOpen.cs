/*
 * Recycles its own object one second of scaled time after each enable.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PowerupBoxOpen : MonoBehaviour
{
	private void OnEnable()
	{
		StartCoroutine(Hide());
	}

	IEnumerator Hide()
	{
		yield return new WaitForSeconds(1.0f);
		gameObject.Recycle();
	}
}
