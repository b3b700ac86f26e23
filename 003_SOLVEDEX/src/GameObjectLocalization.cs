/*
 * Shows one GameObject per language. The component registers itself with the settings manager on
 * Awake. Each UpdateLanguage call switches on every override whose language equals I2's current
 * language and switches off the rest. The default object is shown only when nothing matched, and a
 * null override array leaves every object untouched.
 */
using System;
using UnityEngine;
using I2.Loc;

public class GameObjectLocalization : MonoBehaviour
{
	private void Awake()
	{
		Singleton<SettingsManager>.Instance.RegisterGameObjectLocalization(this);
	}

	public void UpdateLanguage()
	{
		if (gameObjectOverrides == null)
		{
			return;
		}
		bool matched = false;
		for (int i = 0; i < gameObjectOverrides.Length; i++)
		{
			if (LocalizationManager.CurrentLanguage == gameObjectOverrides[i].language)
			{
				matched = true;
				gameObjectOverrides[i].go.SetActive(true);
			}
			else
			{
				gameObjectOverrides[i].go.SetActive(false);
			}
		}
		defaultGO.SetActive(!matched);
	}

	public GameObject defaultGO;

	public GameObjectLocalization.LocalizedGameObject[] gameObjectOverrides;

	[Serializable]
	public class LocalizedGameObject
	{
		public string language;

		public GameObject go;
	}
}
