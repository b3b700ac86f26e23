/*
 * Oscillates the rotatingDur of each MovingObstacle under this object around the value it had at
 * Start, following a sine of game time. Start caches those starting durations, and FixedUpdate
 * rewrites them every physics step except on online clients.
 */
using UnityEngine;

public class RotatingObstacleController : MonoBehaviour {
    public float rotDurationDeltaMagnitude = 2.0f;
    public float speedChangeRate = 1.0f;

    [Header("Rotation Change Behaviour")]
    public bool sinWaveSpeedChange = false;

    MovingObstacle[] rotObstacles;
    float[] startingRotationDuration;

    void Start() {
        rotObstacles = GetComponentsInChildren<MovingObstacle>();
        if (rotObstacles != null && rotObstacles.Length > 0) {
            startingRotationDuration = new float[rotObstacles.Length];
            for (int i = 0; i < rotObstacles.Length; i++) {
                MovingObstacle rot = rotObstacles[i];
                startingRotationDuration[i] = rot.rotatingDur;
            }
        }
    }

    void FixedUpdate() {
        // Network client should not modify local simulated stuff as it will cause desync
        if (NetMode.PlayableOnline && NetMode.IsClient) {
            return;
        }
        for (int i = 0; i < rotObstacles.Length; i++) {
            // With a starting duration of 4 and a magnitude of 2, the duration swings between 2
            // and 6, and speedChangeRate sets how fast.
            rotObstacles[i].rotatingDur = startingRotationDuration[i] + rotDurationDeltaMagnitude * Mathf.Sin(speedChangeRate * Time.time);
        }
    }
}
