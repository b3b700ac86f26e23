/*
 * Enemy brain built on a state machine that starts in Idle, with a memory map from each known
 * player to seconds since last sighting. BecomeAwareOfPlayer resets a player's timer to 0.
 * ForgetPlayerOverTime adds frame time until memoryDuration is reached, then ForgetPlayerNow drops
 * the player. Exclamation or question particles play when memory goes from empty to non-empty or
 * from non-empty to empty. Vision, personal-space and target-picking helpers test distance and
 * facing against transform.up.
 */
using System.Collections.Generic;
using MonsterLove.StateMachine;
using UnityEngine;

public class EnemyAI : AI
{
	/// <summary>
	/// Value is seconds since that player was last noticed.
	/// </summary>
	public Dictionary<Player, float> playersInMemory = new Dictionary<Player, float>();

	/// <summary>
	/// Static, so every enemy shares it; left at 0, a player is forgotten on the first
	/// ForgetPlayerOverTime call.
	/// </summary>
	public static float memoryDuration;

	/// <summary>
	/// Minimum dot product with the facing direction: 0 allows up to 90 degrees off-axis, and 0.5
	/// allows 60 degrees.
	/// </summary>
	protected float visionCone;

	protected float visionDistance = 25f;

	protected float personalSpaceRadius = 10f;

	protected float wanderRadius = 20f;

	protected override void Awake()
	{
		base.Awake();
		fsm = StateMachine<AIState>.Initialize(this, AIState.Idle);
	}

	protected virtual void Start()
	{
		InitPathSettings();
	}

	public override void Init()
	{
		base.Init();
		playersInMemory.Clear();
	}

	protected override void UpdateBehaviour()
	{
		base.UpdateBehaviour();
		actor.inputMove = moveDir;
	}

	public bool IsAwareOfPlayer(Player player)
	{
		if (playersInMemory.ContainsKey(player))
		{
			// Dead players are pruned here, so this check can shrink the map.
			if (player.actorState == Actor.ActorState.Dead)
			{
				playersInMemory.Remove(player);
				return false;
			}
			return true;
		}
		return false;
	}

	protected virtual void BecomeAwareOfPlayer(Player player)
	{
		if (!playersInMemory.ContainsKey(player) && player.actorState == Actor.ActorState.Alive)
		{
			// Only the first player noticed from an empty memory triggers the alert and a turn
			// toward them; the turn is skipped while attacking.
			if (playersInMemory.Count == 0)
			{
				Enemy enemy = actor as Enemy;
				if (!actor.IsStunned && enemy != null)
				{
					enemy.exclamPFX.Emit(1);
				}
				if (fsm.State != AIState.Attacking)
				{
					actor.inputMove = (player.transform.position - base.transform.position).normalized;
					moveDir = actor.inputMove;
				}
			}
			playersInMemory.Add(player, 0f);
		}
		else
		{
			playersInMemory[player] = 0f;
		}
	}

	protected void ForgetPlayerOverTime(Player player)
	{
		if (IsAwareOfPlayer(player))
		{
			// Counts up only on frames where this is called, so the timer measures time spent
			// calling it.
			playersInMemory[player] += Time.deltaTime;
			if (playersInMemory[player] >= memoryDuration)
			{
				ForgetPlayerNow(player);
			}
		}
	}

	protected void ForgetPlayerNow(Player player)
	{
		if (IsAwareOfPlayer(player))
		{
			playersInMemory.Remove(player);
			if (fsm.State != AIState.Attacking && playersInMemory.Count == 0)
			{
				Enemy enemy = actor as Enemy;
				if (!actor.IsStunned && enemy != null)
				{
					enemy.questionPFX.Emit(1);
				}
			}
		}
	}

	protected void ApproachTargetFromNewAngle()
	{
		// Offsets the target by up to 5 units on x and y; if the previous state was already
		// Diverting, it reconsiders state instead of diverting twice in a row.
		if (fsm.LastState != AIState.Diverting)
		{
			targetPosition += new Vector3(Random.Range(-5f, 5f), Random.Range(-5f, 5f), 0f);
			fsm.ChangeState(AIState.Diverting);
		}
		else
		{
			ConsiderChangingState();
		}
	}

	protected bool IsInVisionCone(Vector3 targetPos)
	{
		if ((targetPos - base.transform.position).magnitude > visionDistance)
		{
			return false;
		}
		// Vector2.Dot drops z, so the facing test is done in the x-y plane.
		if (Vector2.Dot((targetPos - base.transform.position).normalized, base.transform.up) >= visionCone)
		{
			return true;
		}
		return false;
	}

	protected bool IsInPersonalSpace(Vector3 targetPos)
	{
		if ((targetPos - base.transform.position).magnitude <= personalSpaceRadius)
		{
			return true;
		}
		return false;
	}

	protected virtual GameObject BestObjectToAttack()
	{
		GameObject result = null;
		// The limit starts at attackRadius and shrinks to each accepted distance, so the nearest
		// qualifying player wins; the dot above 0.25 allows about 75 degrees off facing, and the
		// result is null if none qualify.
		float num = attackRadius;
		foreach (KeyValuePair<Player, float> item in playersInMemory)
		{
			if ((item.Key.transform.position - base.transform.position).magnitude <= num && Vector2.Dot((item.Key.transform.position - base.transform.position).normalized, base.transform.up) > 0.25f && item.Key.actorState == Actor.ActorState.Alive && CanISeeTarget(item.Key) && actor.IsInLineOfSight(item.Key.transform.position))
			{
				num = (item.Key.transform.position - base.transform.position).magnitude;
				result = item.Key.gameObject;
			}
		}
		return result;
	}
}
