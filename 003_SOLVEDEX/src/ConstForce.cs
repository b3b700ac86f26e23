using UnityEngine;
using PigeonCoopToolkit.Effects.Trails;

public class ConstForce : MonoBehaviour {
    public float speed;

    // Start is called before the first frame update
    void Start() {
        
    }

    // Update is called once per frame
    void Update() {
        // Runs every frame, so each plume's force follows the current facing and speed.
        SmokePlume[] comps = GetComponents<SmokePlume>();
        foreach (SmokePlume p in comps) {
            p.ConstantForce = transform.forward * speed;
        }
    }
}
