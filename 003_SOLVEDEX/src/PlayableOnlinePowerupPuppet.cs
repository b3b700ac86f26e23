/*
 * Shows one remote pickup driven only by snapshots. Create instantiates the prefab, destroys it
 * again if it has no Powerup, disables its pickup logic, interpolation, colliders and bodies, then
 * applies the first frame. ApplySnapshot and PlayCollected update its state, Update spins the book
 * until it is collected, and RemoveFromPresentation destroys it.
 */
using System;
using UnityEngine;

public sealed class PlayableOnlinePowerupPuppet : MonoBehaviour
{
    private Powerup powerup;
    private Animator animator;
    private uint entityId;
    /// <summary>
    /// lastState and stateKnown make the sparkle and glow toggles run only on the first frame or a
    /// state change.
    /// </summary>
    private byte lastState;
    private bool stateKnown;
    /// <summary>
    /// Remembers the last collect event id so a repeated event does not retrigger the animation.
    /// </summary>
    private uint lastCollectedEventId;
    private bool removed;

    public static PlayableOnlinePowerupPuppet Create(
        GameObject prefab,
        in PlayableOnlineSnapshotPowerupWireV14 frame)
    {
        if (prefab == null || frame.EntityId == 0)
            throw new InvalidOperationException("online-powerup-puppet-create-invalid");

        // X and Y come from the snapshot, but depth keeps the prefab's own z.
        GameObject root = UnityEngine.Object.Instantiate(
            prefab,
            new Vector3(frame.Position.x, frame.Position.y, prefab.transform.position.z),
            Quaternion.identity);

        Powerup target = root.GetComponent<Powerup>();
        if (target == null)
        {
            // The root is destroyed before throwing so a half-built puppet is not left in the
            // scene.
            UnityEngine.Object.Destroy(root);
            throw new InvalidOperationException("online-powerup-puppet-component-missing");
        }

        root.name = "PlayableOnlinePowerupPuppet-" + frame.EntityId;
        PlayableOnlinePowerupPuppet component = root.AddComponent<PlayableOnlinePowerupPuppet>();
        component.Initialize(target, frame.EntityId);
        component.ApplySnapshot(in frame);
        return component;
    }

    private void Initialize(Powerup target, uint targetEntityId)
    {
        powerup = target;
        entityId = targetEntityId;
        animator = GetComponent<Animator>();
        // Keep the presentation animator on Unity's native clock while the
        // authoritative pickup logic stays completely disabled.
        if (animator != null)
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        target.StopAllCoroutines();
        // The Powerup component itself is disabled and its coroutines stopped, so its pickup logic
        // never runs on this copy.
        target.enabled = false;
        foreach (InterpolatedTransform transformPresentation in
                 target.GetComponentsInChildren<InterpolatedTransform>(true))
        {
            transformPresentation.enabled = false;
        }
        foreach (InterpolatedTransformUpdater transformUpdater in
                 target.GetComponentsInChildren<InterpolatedTransformUpdater>(true))
        {
            transformUpdater.enabled = false;
        }

        Collider2D[] colliders = GetComponentsInChildren<Collider2D>(true);
        for (int i = 0; i < colliders.Length; i++)
            colliders[i].enabled = false;
        Rigidbody2D[] bodies = GetComponentsInChildren<Rigidbody2D>(true);
        for (int i = 0; i < bodies.Length; i++)
            bodies[i].simulated = false;
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_POWERUP_PUPPET_READY entity=" + entityId +
                      " collidersDisabled=" + colliders.Length +
                      " bodiesDisabled=" + bodies.Length);
        }
    }

    public void ApplySnapshot(in PlayableOnlineSnapshotPowerupWireV14 frame)
    {
        // Valid states are 0 to 2, with 2 treated as collected; anything higher, a wrong entity id
        // or a removed puppet throws.
        if (removed || powerup == null || frame.EntityId != entityId ||
            frame.State > 2)
        {
            throw new InvalidOperationException("online-powerup-puppet-frame-invalid");
        }

        transform.position = new Vector3(
            frame.Position.x,
            frame.Position.y,
            transform.position.z);
        powerup.power = (PowerupType)frame.Power;
        powerup.powerupState = (Powerup.PowerupState)frame.State;
        powerup.RefreshPickupPresentation();
        if (!stateKnown || lastState != frame.State)
        {
            stateKnown = true;
            lastState = frame.State;
            bool collected = frame.State == 2;
            if (powerup.sparkles != null) powerup.sparkles.SetActive(!collected);
            if (powerup.glow != null) powerup.glow.SetActive(!collected);
        }
    }

    public void RebindForReplay(in PlayableOnlineSnapshotPowerupWireV14 frame)
    {
        // No owner check applies here. Clearing stateKnown forces the sparkle and glow refresh on
        // the frame applied below.
        entityId = frame.EntityId;
        removed = false;
        stateKnown = false;
        lastCollectedEventId = 0;
        ApplySnapshot(in frame);
    }

    public void PlayCollected(
        uint eventId,
        in PlayableOnlineSnapshotPowerupWireV14 frame)
    {
        ApplySnapshot(in frame);
        // The snapshot is always applied first. The trigger fires at most once per non-zero event
        // id, and event id 0 never fires it.
        if (eventId == 0 || eventId == lastCollectedEventId) return;
        lastCollectedEventId = eventId;
        if (animator != null) animator.SetTrigger("GetCollected");
    }

    private void Update()
    {
        if (removed || powerup == null || powerup.book == null ||
            powerup.powerupState == Powerup.PowerupState.Collected)
        {
            return;
        }
        // Spins 60 degrees per second about z; it stops once the powerup is collected or removed.
        powerup.book.Rotate(0f, 0f, Time.deltaTime * 60f);
    }

    public void RemoveFromPresentation()
    {
        // Repeat calls are no-ops. The removed flag also makes ApplySnapshot throw and stops the
        // spin in Update.
        if (removed) return;
        removed = true;
        if (Singleton<Camera3D>.InstanceExists)
            Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 0.5f);
        Destroy(gameObject);
    }
}
