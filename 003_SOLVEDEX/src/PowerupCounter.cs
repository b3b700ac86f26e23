using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Looks up its player and its child objects at start; a missing "Highlight" or "Count" child
/// throws here.
/// </summary>
public class PowerupCounter : MonoBehaviour {
	
	public GameObject targetPlayer;
	Player targetPlayerCandidate;
	public int targetNumberOfDiscs;
	GameObject highlight;
	GameObject count;

	// Use this for initialization
	void Start () {
		targetPlayerCandidate = targetPlayer.GetComponent<Player>();			
		highlight = transform.Find("Highlight").gameObject;
		count = transform.Find("Count").gameObject;
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
