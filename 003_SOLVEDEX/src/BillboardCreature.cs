/*
 * Makes a creature look like a flat sprite instead of its 3D body. Every LateUpdate it hides the
 * body's renderers, then drives the sprite quad from the shared Actor's state and velocity. The
 * sprite faces the camera, flips left or right with horizontal velocity, squashes briefly when
 * stunned and bobs while moving. On death it tips onto the shadow's rotation and fades out. Setup
 * must run before the first frame so the rest position, rest scale and material exist.
 */
using UnityEngine;

/// <summary>
/// Critters vivants. Posé sur le Creature construit par
/// <see cref="CreatureInterpreter"/> et partage le même <see cref="Actor"/> que le mesh :
/// physique/collision inchangées. Le corps 3D est masqué (renderers enabled=false, re-scanné
/// périodiquement). Le sprite est un quad orienté comme la caméra, avec rebond de foulée, squash
/// d'impact (stun) et flip horizontal selon la vitesse (zone morte). L'ombre suit la rotation de
/// l'ombre de l'actor. À la mort, le sprite se couche sur l'ombre puis s'estompe.
/// </summary>
[DefaultExecutionOrder(130)]
public class BillboardCreature : MonoBehaviour
{
    public Transform spriteQuad;
    public Transform shadowQuad;
    public MeshRenderer spriteRenderer;
    public MeshRenderer shadowRenderer;

    private const float ImpactDuration = 0.22f;
    private const float DeathFlattenDuration = 0.35f;
    private const float DeathFadeDuration = 0.9f;
    private const float BounceFreq = 9f; // rad/s de foulée
    private const float BounceAmp = 0.06f;
    private const float SquashAmp = 0.05f;
    private const float FlipDeadzone = 0.35f; // hystérésis — jamais de |vx| epsilon qui toggle

    private Material spriteMatInstance;
    private Actor actor;
    private bool hidden;
    private CharacterCreature ccCached;
    private float hideRescanTimer;

    private float facingX = 1f;

    private bool wasStunned;
    private float impactUntil = -1f;
    private float deathAt = -1f;
    private bool wasDead;

    private Vector3 spriteBaseLocalPos;
    private Vector3 spriteBaseLocalScale;
    private float gaitPhase;

    public void Setup(Transform sprite, MeshRenderer spriteRend, Transform shadow, MeshRenderer shadowRend)
    {
        spriteQuad = sprite;
        spriteRenderer = spriteRend;
        shadowQuad = shadow;
        shadowRenderer = shadowRend;
        // Unity's renderer.material returns a per-renderer instance, so the alpha fade changes
        // only this creature.
        spriteMatInstance = spriteRenderer.material;
        spriteBaseLocalPos = spriteQuad.localPosition;
        spriteBaseLocalScale = spriteQuad.localScale;
    }

    private void HideBody()
    {
        // The actor is resolved again each frame. Renderers are rescanned at most every 0.25 s of
        // unscaled time, so body renderers that get re-enabled are hidden again, even while the
        // game is paused.
        if (ccCached == null) ccCached = GetComponentInParent<CharacterCreature>();
        if (ccCached != null && ccCached.actor != null) actor = ccCached.actor;
        hideRescanTimer -= Time.unscaledDeltaTime;
        if (hidden && hideRescanTimer > 0f) return;
        hidden = true;
        hideRescanTimer = 0.25f;
        Transform body = ccCached != null ? ccCached.transform : transform.root;
        foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
        {
            // The sprite and shadow sit under the same body, so they must be skipped here or they
            // would hide themselves.
            if (r == spriteRenderer || r == shadowRenderer) continue;
            if (r.enabled) r.enabled = false;
        }
    }

    private void LateUpdate()
    {
        HideBody();
        if (actor == null || spriteQuad == null) return;
        Camera cam = Singleton<Camera3D>.InstanceExists ? Singleton<Camera3D>.Instance.gameCamera : Camera.main;
        if (cam == null) return;

        bool dead = actor.actorState == Actor.ActorState.Dead;
        if (dead && !wasDead) deathAt = Time.time;
        else if (!dead && wasDead) { deathAt = -1f; if (spriteMatInstance != null) { Color c = spriteMatInstance.color; c.a = 1f; spriteMatInstance.color = c; } }
        wasDead = dead;

        bool stunned = actor.IsStunned;
        // Only the rising edge of a stun starts the squash, so a long stun plays it once.
        if (stunned && !wasStunned) impactUntil = Time.time + ImpactDuration;
        wasStunned = stunned;

        Quaternion shadowRot = actor.shadow != null ? actor.shadow.transform.rotation : Quaternion.identity;
        if (shadowQuad != null)
        {
            shadowQuad.rotation = shadowRot;
            if (shadowRenderer != null) shadowRenderer.enabled = !dead;
        }

        Vector2 vel = actor.velocity;
        // Inside the deadzone the last facing is kept. For example, vx = 0.2 keeps the current
        // side, while vx = -0.5 gives -1.
        if (Mathf.Abs(vel.x) > FlipDeadzone) facingX = Mathf.Sign(vel.x);

        if (deathAt >= 0f)
        {
            // The sprite flattens over 0.35 s, then fades over 0.9 s. A negative fade clamps to 0,
            // and alpha reaches 0 at 1.25 s after death.
            float t = Mathf.Clamp01((Time.time - deathAt) / DeathFlattenDuration);
            spriteQuad.rotation = Quaternion.Slerp(cam.transform.rotation, shadowRot, t);
            spriteQuad.localScale = spriteBaseLocalScale;
            spriteQuad.localPosition = spriteBaseLocalPos;
            float fade = Mathf.Clamp01((Time.time - deathAt - DeathFlattenDuration) / DeathFadeDuration);
            if (spriteMatInstance != null) { Color c = spriteMatInstance.color; c.a = 1f - fade; spriteMatInstance.color = c; }
            return;
        }

        spriteQuad.rotation = cam.transform.rotation;

        float speed = vel.magnitude;
        // At a speed of 4, speed01 is 0.5. Speeds of 8 or more saturate at 1.
        float speed01 = Mathf.Clamp01(speed / 8f);

        Vector3 scale = spriteBaseLocalScale;
        Vector3 pos = spriteBaseLocalPos;

        if (Time.time < impactUntil)
        {
            // At the moment of the hit u = 1, so y scales by 0.89 and x by 1.154. Both ease back
            // to base as u falls to 0.
            float u = Mathf.Clamp01((impactUntil - Time.time) / ImpactDuration);
            float squash = 0.11f * u;
            scale.y = spriteBaseLocalScale.y * (1f - squash);
            scale.x = spriteBaseLocalScale.x * (1f + squash * 1.4f);
        }
        else if (speed01 > 0.02f)
        {
            // At speed01 = 0.5 the phase advances 8.1 rad/s. The absolute sine gives one hop per
            // half cycle.
            gaitPhase += Time.deltaTime * BounceFreq * (0.4f + speed01);
            float bounce = Mathf.Abs(Mathf.Sin(gaitPhase));
            pos.y = spriteBaseLocalPos.y + bounce * BounceAmp * spriteBaseLocalScale.y * speed01;
            float squashStretch = Mathf.Sin(gaitPhase) * SquashAmp * speed01;
            scale.y = spriteBaseLocalScale.y * (1f + Mathf.Max(0f, squashStretch));
            scale.x = spriteBaseLocalScale.x * (1f - Mathf.Max(0f, squashStretch) * 0.6f);
        }
        else
        {
            // Resetting the phase makes the next stride start from the ground.
            gaitPhase = 0f;
        }

        // The Abs call removes any earlier sign before applying the current facing.
        scale.x = Mathf.Abs(scale.x) * facingX;
        spriteQuad.localScale = scale;
        spriteQuad.localPosition = pos;
    }
}
