/*
 * Reveals a UI Text one character at a time. Init stores the text and clears it, and TypeText then
 * adds the characters back.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class SpellerText : MonoBehaviour
{
	private float letterTime = 0.25f;

	private string message;

	private Text text;

	private WaitForSeconds letterPause;

	public void Init()
	{
		text = GetComponent<Text>();
		// The per-letter pause is letterTime divided by the length, so the whole message takes
		// about 0.25 s. A 10-character text pauses 0.025 s per letter.
		letterPause = new WaitForSeconds(letterTime / (float)text.text.Length);
		message = text.text;
		text.text = "";
	}

	/// <summary>
	/// Requires Init to have run first, because message and letterPause are set there.
	/// </summary>
	public IEnumerator TypeText()
	{
		float i = 0f;
		char[] array = message.ToCharArray();
		foreach (char character in array)
		{
			i += 1f;
			text.text += character;
			yield return letterPause;
		}
	}
}
