/*
 * Holds the decoy's virtual controller state (a move vector plus dash and wave flags), which
 * another component writes, and each frame turns it into actions on the Decoy. Update gates input
 * by game state: in Playing it enables input after a short delay, during TransitionIn it clears
 * only the button flags, and in any other state it disables input and zeroes everything. A dash
 * the decoy refuses is stored with a timestamp in a small buffer, and on later frames with dash
 * released, stored dashes younger than a quarter second are retried until one succeeds.
 */
using UnityEngine;
using System.Collections;

public class DecoyInput : MonoBehaviour {

    public Decoy decoy;

    //the inputMove of player, used for movement
    public Vector2 inputMove = new Vector2(0,0);

    //for temporarily disabling character input such as disposal
    public bool inputIsEnabled = true;

    public bool inputDash = false, inputWave = false;


    //Feature: Buffered Inputs
    private class FailedInput
    {
        public InputType inputType;
        public float timeStamp;
        public FailedInput(InputType inputType, float timeStamp)
        {
            this.inputType = inputType;
            this.timeStamp = timeStamp;
        }
    }

    private enum InputType
    {
        None,
        Dash,
        Attack,
        Throw,
    }

    /// <summary>
    /// Maximum age in seconds at which a buffered dash may still be retried.
    /// </summary>
    private static float inputBufferDashDelay = 0.25f;
    private static float inputBufferAttackDelay = 0.35f;
    /// <summary>
    /// Constructed with room for 8 failed inputs; it is emptied on any successful dash.
    /// </summary>
    private CircularBuffer<FailedInput> inputBuffer = new CircularBuffer<FailedInput>(8);

    public int roundsSinceLastInputReceived;

    private static float nearbyEnemyThreshold = 7;
    public float timeSinceLastInputReceived;


    void Start()
    {
        // Replaces any inspector value with the Decoy on this GameObject; Update reads it every
        // frame, so the component must exist.
        decoy = GetComponent<Decoy>();
        roundsSinceLastInputReceived = 0;
    }

    /// <summary>
    /// Stops pending enable coroutines and turns input off, so the next Playing frame in Update
    /// starts a fresh delay.
    /// </summary>
    public void Init()
    {
        StopAllCoroutines();
        inputIsEnabled = false;
        timeSinceLastInputReceived = 0;
    }
    void Update()
    {
        //Activating input after a delay

        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing)
        {
            // This runs on every Playing frame until input is on, so several delay coroutines can
            // be pending; the first one to finish enables input.
            if (!inputIsEnabled)
            {
                StartCoroutine(EnableInputAfterDelay());
            }
        }
        else if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.TransitionIn)
        {
            // Movement is kept during the transition, but button presses are dropped.
            inputDash = false;
            inputWave = false;
        }
        else
        {
            inputIsEnabled = false;
            inputMove = Vector2.zero;
            inputDash = false;
            inputWave = false;
        }

        // Activity counts only when alive and enabled and either dash is held or the move vector
        // is longer than 0.1.
        if (decoy.actorState == Actor.ActorState.Alive && inputIsEnabled)
        {
            if (inputDash || inputMove.magnitude > 0.1f)
            {
                roundsSinceLastInputReceived = 0;
                timeSinceLastInputReceived = 0;
            }
        }
        else if (!inputIsEnabled || decoy.actorState == Actor.ActorState.Dead)
        {
            inputMove = Vector2.zero;
        }

        if (decoy.actorState != Actor.ActorState.Dead && inputIsEnabled && inputDash)
        {
            // The press is acted on at once; on refusal the attempt is kept with the TimeKeeper
            // time so it can be retried.
            if(decoy.Dash())
            {
                inputBuffer.Clear();
            }
            else
            {
                FailedInput input = new FailedInput(InputType.Dash, (float)Singleton<TimeKeeper>.Instance.CurrentTime);
                inputBuffer.Add(input);
            }
        }

        // Retries happen only on frames where dash is not held, so a held press is never both
        // tried and retried in one frame.
        if (!inputDash && Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing
                && decoy.actorState == Actor.ActorState.Alive && inputBuffer.Count > 0)
        {
            for (int i = 0; i < inputBuffer.Count; i++)
            {
                if (inputBuffer[i].inputType == InputType.Dash)
                {
                    float timeSince = (float)Singleton<TimeKeeper>.Instance.TimeSince(inputBuffer[i].timeStamp);
                    // For example, an entry stamped 0.3 seconds ago exceeds 0.25 and is skipped
                    // but not removed; it stays until the buffer is cleared.
                    if (timeSince > inputBufferDashDelay)
                    {
                        continue;
                    }

                    if (decoy.Dash())
                    {
                        inputBuffer.Clear();
                        break;
                    }
                }
            }
        }
    }

    public IEnumerator EnableInputAfterDelay()
    {
        // A one-frame delay will allow LevelManager to position the player character before input is enabled
        // If input is enabled right away, the player will receive buffered input from the previous level
        yield return new WaitForEndOfFrame();

        yield return new WaitForEndOfFrame();
        inputIsEnabled = true;
    }
}
