/*
 * Slides a door along local z between openZ and closedZ. ToggleTargetPosition picks the new
 * direction and, when given an activator, flashes the door in that player's color. FixedUpdate
 * runs only on the host or offline and eases the door toward its target. When the door's world z
 * minus its half height crosses zero, the collider and renderer are switched together, level
 * obstacles are refreshed and the graph is rescanned over the bounds captured in Start. Online
 * clients use ApplyOnlineTogglePresentation for the flash alone.
 */
using System.Collections;
using UnityEngine;

public class MovingDoor : MonoBehaviour
{
    public Renderer doorRenderer;
    public Collider2D doorCollider;

    public float moveDur = 0.25f; //seconds
    [SerializeField] private float movePercent;
    private float flashDuration = 0.6f;

    public bool isMoving;
    public Player moveOwner;
    public bool isClosed;
    public bool canClose;
    public float closedZ;
    public float openZ;

    private Transform obstacleTransform;
    private Vector3 startPos;
    private Vector3 targetPos;

    private Bounds doorBounds;
    private float doorHeight;
    private Bounds newBounds;
    private Bounds prevBounds;

    private Color initColor;
    private Color activatorColor;
    private IEnumerator flashRoutine;

    private Collider2D touchingColliders;

    void Start()
    {
        obstacleTransform = transform;
        startPos = obstacleTransform.localPosition;
        targetPos = obstacleTransform.localPosition;
        if (!doorCollider)
            doorCollider = GetComponentInChildren<Collider2D>();
        if (!doorRenderer)
            doorRenderer = GetComponentInChildren<Renderer>();
        initColor = doorRenderer.material.color;

        // Half the renderer's z size; the door counts as present while its world z minus this is
        // below zero.
        doorHeight = doorRenderer.bounds.extents.z;

        // Captured once, so every rescan uses this region and not the door's current bounds.
        doorBounds = doorCollider.bounds;
    }

    void FixedUpdate()
    {
        // Online clients do no movement or collider switching here.
        if (NetMode.PlayableOnline && NetMode.IsClient)
            return;

        if (isMoving)
        {
            if (movePercent < 1f)
            {
                // Progress grows by fixedDeltaTime over moveDur, e.g. 0.02 / 0.25 = 0.08 per step,
                // so it passes 1 after 13 steps; the step after that snaps to the target and
                // stops.
                movePercent += Time.fixedDeltaTime / moveDur;
                obstacleTransform.localPosition = Vector3.Lerp(startPos, targetPos, Easing.EaseIn(movePercent));
            }
            else
            {
                obstacleTransform.localPosition = targetPos;
                isMoving = false;
            }

            //enabling & disabling
            if (!doorCollider.enabled && transform.position.z - doorHeight < 0f)
            {
                // The door has moved into the present range while its collider is off, so it
                // becomes solid and visible again.
                doorCollider.enabled = true;
                doorRenderer.enabled = true;

                Singleton<LevelManager>.Instance.level.UpdateObstacles();

                //must update obstacles before rescanning
                Singleton<LevelManager>.Instance.RescanGraphArea(doorBounds, true, false);
            }
            else if (transform.position.z - doorHeight > 0f && doorCollider.enabled)
            {
                doorCollider.enabled = false;
                doorRenderer.enabled = false;

                Singleton<LevelManager>.Instance.level.UpdateObstacles();

                Singleton<LevelManager>.Instance.RescanGraphArea(doorBounds, true, false);
            }
        }
    }

    public void ToggleTargetPosition(Actor activator = null)
    {
        if (isClosed)
        {
            //didn't account moving when open
            startPos = new Vector3(startPos.x, startPos.y, closedZ);
            targetPos = new Vector3(startPos.x, startPos.y, openZ);
            isClosed = false;
        }
        else
        {
            // An open door that cannot close ignores the toggle, flash included.
            if (!canClose) return;
            //didn't account moving when open
            startPos = new Vector3(startPos.x, startPos.y, openZ);
            targetPos = new Vector3(startPos.x, startPos.y, closedZ);
            isClosed = true;
        }

        // Reversing mid-move mirrors the progress, e.g. 0.3 toward open becomes 0.7 toward closed,
        // instead of starting the new leg from 0.
        if (isMoving)
            movePercent = 1f - movePercent;
        else movePercent = 0f;

        isMoving = true;

        if (activator != null)
        {
            activatorColor = activator.character.Color;
            // Stopping the previous flash keeps two coroutines from writing the material color at
            // once.
            if (flashRoutine != null)
                StopCoroutine(flashRoutine);
            flashRoutine = FlashColor();
            StartCoroutine(flashRoutine);
        }
    }

    /// <summary>
    /// Visual-only path for online clients. UpdateDoorGateSim drives host door geometry; touching this
    /// on the client would apply the same ToggleTargetPosition twice and cancel both in two-client rooms.
    /// </summary>
    public void ApplyOnlineTogglePresentation(Actor activator)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient || activator == null || activator.character == null || doorRenderer == null)
            return;
        // Unity cannot start a coroutine on an inactive object, so the flash is skipped.
        if (!gameObject.activeInHierarchy)
            return;
        // Same rule as ToggleTargetPosition: an open door that cannot close shows no flash.
        if (!isClosed && !canClose)
            return;
        activatorColor = activator.character.Color;
        if (flashRoutine != null)
            StopCoroutine(flashRoutine);
        flashRoutine = FlashColor();
        StartCoroutine(flashRoutine);
    }

    IEnumerator FlashColor()
    {
        // Jumps to the activator color, fades back over flashDuration (0.6 s) with EaseOut, then
        // sets the initial color exactly.
        doorRenderer.material.SetColor("_Color", activatorColor);
        float t = 0f;
        while (t < flashDuration)
        {
            t += Time.deltaTime;
            doorRenderer.material.SetColor("_Color", Color.Lerp(activatorColor, initColor, Easing.EaseOut(t / flashDuration)));
            yield return null;
        }
        doorRenderer.material.SetColor("_Color", initColor);
    }

    void KillEverythingTouching()
    {
    }

    private void OnDestroy()
    {
    }
}
