using UnityEngine;

/// <summary>
/// Only two settings; Update is empty.
/// </summary>
public class TankTranslator : MonoBehaviour {

    public float TranslateDistance;
    public bool TrailTranslationEnabled;

	// Update is called once per frame
	void Update () {
	
	}
}
