/*
 * Starts every child SpellerText typing in turn, 0.125 s apart, after first blanking all of them.
 */
using System.Collections;
using UnityEngine;

public class SubmenuFX : MonoBehaviour
{
	private WaitForSeconds spellerStringDelay = new WaitForSeconds(0.125f);

	private SpellerText[] spellerTexts;

	private IEnumerator spellerRoutine;

	public void StartFX()
	{
		spellerRoutine = SpellText();
		spellerTexts = GetComponentsInChildren<SpellerText>();
		StartCoroutine(spellerRoutine);
	}

	private IEnumerator SpellText()
	{
		SpellerText[] array = spellerTexts;
		foreach (SpellerText spellerText in array)
		{
			// Every text is initialised, and so cleared, before any starts typing, so none stays
			// fully visible while waiting its turn.
			spellerText.Init();
		}
		array = spellerTexts;
		foreach (SpellerText spellerText2 in array)
		{
			// Typing runs on each text's own component. This loop only staggers the start times
			// and does not wait for a text to finish.
			spellerText2.StartCoroutine(spellerText2.TypeText());
			yield return spellerStringDelay;
		}
	}
}
