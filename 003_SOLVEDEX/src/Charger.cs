/*
 * Configures an enemy that lunges with a slowing speed curve and shows a melee trail while
 * attacking. A fast lunge into an obstacle interrupts the attack and pushes the enemy back, and a
 * stunning pushback during a lunge triples its stun. Attacks refill to one whenever the attack
 * cooldown is not running.
 */
using UnityEngine;
using UnityEngine.Events;

public class Charger : Enemy
{
    public Charger() : base()
    {
        characterOffset = new Vector3(0, 0, 0);
        walkSpeed = 190;

        attackDuration = 0.5f;
        attackCooldownDuration = 2f;
        lungeSpeed = 600.0f;
        lungeDuration = 0.5f;
        lungeCooldownDuration = 1f;
        dashDuration = 0.05f;
        aimDuration = 0.8f;
    }

    public ParticleSystem meleeTrail;

    protected override void OnEnable()
    {
        base.OnEnable();
        Init();
    }

    public override void Init()
    {
        base.Init();
    }

    protected override void Update()
    {
        base.Update();

        if (!isCoolingAttack)
            attacksLeft = 1;
    }

    public override bool Attack()
    {
        meleeTrail.Play();
        if (base.Attack())
            return true;

        return false;
    }

    public override void Aim()
    {
        // aimTimer advances by scaled frame time before the base aim runs, except while the enemy
        // is frozen.
        if (!IsFrozen)
            aimTimer += Time.deltaTime * timeScaler;
        base.Aim();
    }
    protected override Vector2 CalculateLunge()
    {
        if (lungeTimer > 0)
        {
            // lungeTimer counts down, so the ratio fed to the easing falls from 1 to 0; for
            // example, 0.25 left of 0.5 gives 0.5. The speed is lungeSpeed times the eased value,
            // scaled by slimedFactor when slimed.
            float lungeCurrentSpeed = Mathf.Lerp(0f, lungeSpeed, Easing.CubicOut(lungeTimer / lungeDuration));

            if (IsSlimed)
                lungeCurrentSpeed *= slimedFactor;

            lungeTimer -= Time.fixedDeltaTime * timeScaler;

            return lungeDirection * lungeCurrentSpeed;
        }

        return new Vector2(0f, 0f);
    }


    public override void CollisionEnter2D(Vector2 normal, Collider2D collider)
    {
        base.CollisionEnter2D(normal, collider);

        // Stops only a lunge faster than 40% of speedLimit that hits a collider whose layer is in
        // obstacleLayer. Layer 8 is bit 256, and OR-ing it in leaves the mask unchanged only when
        // 256 is already set.
        if (isLunging && velocityStored.magnitude > speedLimit * 0.4f && (obstacleLayer | (1 << collider.gameObject.layer)) == obstacleLayer)
        {
            InterruptAttack();
            StartPushback(normal, 0.4f, 0.66f);
            StopLunge(true);
        }
    }

    public override void StartPushback(Vector2 direction, float duration, float stunDuration = 0)
    {
        if (isLunging && stunDuration > 0)
        {
            // With the 0.66 stun from CollisionEnter2D, this gives 1.98 if isLunging is still set.
            stunDuration *= 3f;
            InterruptAttack();
        }
        base.StartPushback(direction, duration, stunDuration);
    }

    protected override void StopLunge(bool reduceVelocity = true)
    {
        base.StopLunge(reduceVelocity);
    }

    protected override bool HasWeapon() { return true; }


    protected override void InterruptAttack()
    {
        base.InterruptAttack();
        meleeTrail.Stop();
    }
    protected override void InterruptAttackAnimation()
    {
        base.InterruptAttackAnimation();
        meleeTrail.Stop();
    }
}
