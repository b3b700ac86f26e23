/*
 * A slime patch that is placed with Init, grows in over one second, and shrinks away once its
 * lifetime runs out. It registers itself in GameManager.activeSlimes while alive. If no floor
 * collider lies under its centre it turns into a larger "floor" cell. It can also ride a
 * MovingFloor by becoming that floor's child. Removal goes through Extinguish and RemoveCell,
 * which recycles the object, so Init resets every field a previous use could have changed.
 */
using System.Collections;
using UnityEngine;

public class SlimeCell : MonoBehaviour
{
	public float lifetime;

	public float moveDuration;

	public LayerMask collisionLayer;

	public bool isActive = true;

	public Player slimeOwner;

	public Transform bigSlime;

	public Transform[] miniSlimes;

	public Vector3[] miniSlimeScales;

	public Color colorDefault;

	public Color colorFloor;

	public SpriteRenderer[] renderers;

	public LayerMask hazardLayers;

	public Vector3 initScale;

	public AnimationCurve growthCurve;

	private float appearTimer;

	public CircleCollider2D collider;

	private float colliderRadius;

	private Bounds colliderBounds;

	private bool isFloor;

	private Vector2[] hazardCollisionPoints = new Vector2[5];

	private Collider2D[] touchingPlants = new Collider2D[4];

	private Collider2D[] floorColliders = new Collider2D[3];

	private void Awake()
	{
		// The prefab radius is stored once so Init can undo the 1.25× enlargement from a previous
		// floor use.
		colliderRadius = collider.radius;
	}

	/// <summary>
	/// Must be called each time the cell is taken from the pool. It restores visuals and collider,
	/// picks random sizes, runs the floor check, and cuts every Plant within the collider radius.
	/// </summary>
	public void Init(float lifetime = 4f, Player slimeOwner = null)
	{
		this.lifetime = lifetime;
		this.slimeOwner = slimeOwner;
		base.transform.localScale = initScale;
		bigSlime.localScale = Vector3.one;
		isFloor = false;
		collider.radius = colliderRadius;
		for (int i = 0; i < renderers.Length; i++)
		{
			renderers[i].color = colorDefault;
			renderers[i].receiveShadows = true;
			renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
		}
		miniSlimeScales = new Vector3[miniSlimes.Length];
		// The overall scale is chosen at random from 1.4 to 2, replacing initScale.
		float num = Random.Range(1.4f, 2f);
		base.transform.localScale = new Vector3(num, num, 1f);
		for (int j = 0; j < miniSlimes.Length; j++)
		{
			miniSlimes[j].localPosition = new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(-0.3f, 0.3f), 0f);
			num = Random.Range(0.4f, 1f);
			miniSlimeScales[j] = new Vector3(num, num, 1f);
			// Each mini slime starts at 0.3 scale. Update grows it toward its random target from
			// 0.4 to 1.
			miniSlimes[j].localScale = Vector3.one * 0.3f;
		}
		base.transform.position += Vector3.zero;
		isActive = true;
		collider.enabled = true;
		Singleton<GameManager>.Instance.activeSlimes.Add(base.gameObject);
		CheckForHazardsAndFloor(base.transform.position);
		// touchingPlants has four slots, so at most four plants are cut.
		int num2 = Physics2D.OverlapCircle(base.transform.position, colliderRadius, PortPhysics2D.CreateLegacyFilter(1 << LayerMask.NameToLayer("Plant")), touchingPlants);
		for (int k = 0; k < num2; k++)
		{
			Plant component = touchingPlants[k].GetComponent<Plant>();
			if (component != null)
			{
				component.Cut(true);
			}
		}
		base.transform.Rotate(new Vector3(0f, 0f, Random.Range(0f, 359f)));
		appearTimer = 0f;
	}

	private void Update()
	{
		// appearTimer runs from 0 to 1 s, and growthCurve shapes the mini slime growth over that
		// span.
		if (appearTimer < 1f)
		{
			appearTimer += Time.deltaTime;
			for (int i = 0; i < miniSlimes.Length; i++)
			{
				miniSlimes[i].localScale = Vector3.Lerp(Vector3.one * 0.3f, miniSlimeScales[i], growthCurve.Evaluate(appearTimer / 1f));
			}
		}
		if (lifetime > 0f)
		{
			lifetime -= Time.deltaTime;
		}
		else if (lifetime <= 0f && isActive)
		{
			isActive = false;
			StartCoroutine(Extinguish());
		}
	}

	private void OnTriggerEnter2D(Collider2D collider)
	{
		// A floor cell that touches a moving floor has its lifetime set to 0, so Update starts
		// extinguishing it on the next frame.
		if (collider.CompareTag("MovingFloor") && isFloor)
		{
			lifetime = 0f;
		}
	}

	public void ExtinguishImmediately()
	{
		this.collider.enabled = false;
		StartCoroutine(Extinguish(0.2f));
	}

	/// <summary>
	/// extinguishTimer is reset to 0, so the shrink always takes about 0.2 s. The collider is
	/// turned off halfway through, at 0.1 s, and the cell is then recycled.
	/// </summary>
	private IEnumerator Extinguish(float extinguishTimer = 0f)
	{
		extinguishTimer = 0f;
		while (extinguishTimer < 0.1f)
		{
			extinguishTimer += Time.deltaTime;
			// Both loops divide by 0.2. The big slime therefore eases smoothly from full size to
			// zero across the two halves.
			bigSlime.localScale = Vector3.Lerp(Vector3.one, Vector3.zero, Easing.EaseIn(extinguishTimer / 0.2f));
			yield return null;
		}
		collider.enabled = false;
		while (extinguishTimer < 0.2f)
		{
			extinguishTimer += Time.deltaTime;
			bigSlime.localScale = Vector3.Lerp(Vector3.one, Vector3.zero, Easing.EaseIn(extinguishTimer / 0.2f));
			yield return null;
		}
		RemoveCell();
	}

	private void RemoveCell()
	{
		Singleton<GameManager>.Instance.activeSlimes.Remove(base.gameObject);
		// The cell is unparented before recycling so it doesn't stay attached to a moving floor.
		base.transform.SetParent(null);
		base.gameObject.Recycle();
	}

	private void CheckForHazardsAndFloor(Vector2 position)
	{
		// Holds the centre plus four points at colliderRadius up, right, down and left. The loop
		// below samples only index 0, the centre.
		hazardCollisionPoints[0] = position;
		hazardCollisionPoints[1] = position + colliderRadius * new Vector2(0f, 1f).normalized;
		hazardCollisionPoints[2] = position + colliderRadius * new Vector2(1f, 0f).normalized;
		hazardCollisionPoints[3] = position + colliderRadius * new Vector2(0f, -1f).normalized;
		hazardCollisionPoints[4] = position + colliderRadius * new Vector2(-1f, 0f).normalized;
		int num = 0;
		int num2 = 0;
		for (int i = 0; i < 1; i++)
		{
			int num3 = Physics2D.OverlapPoint(hazardCollisionPoints[i], PortPhysics2D.CreateLegacyFilter((int)Singleton<LevelManager>.Instance.floorLayers), floorColliders);
			int num4 = 0;
			if (num3 > 0)
			{
				for (int j = 0; j < num3; j++)
				{
					num4++;
					// The cell is parented to the first MovingFloor found, keeping its world
					// position, so it travels with that floor.
					if (!isFloor && floorColliders[j].CompareTag("MovingFloor"))
					{
						base.transform.SetParent(floorColliders[j].transform, true);
						break;
					}
				}
				if (num4 > 0)
				{
					num2++;
				}
			}
			// num is counted only when the centre overlaps no floor-layer collider. In that case
			// the cell becomes a floor cell.
			if (num3 == 0 || num4 == 0)
			{
				num++;
			}
		}
		if (num > 0)
		{
			// A floor cell moves 0.5 along z, switches to the Floor layer and floor colour, and
			// grows by 1.25× in both scale and collider radius.
			base.transform.position += new Vector3(0f, 0f, 0.5f);
			isFloor = true;
			base.gameObject.layer = LayerMask.NameToLayer("Floor");
			for (int k = 0; k < renderers.Length; k++)
			{
				renderers[k].color = colorFloor;
			}
			base.transform.localScale *= 1.25f;
			collider.radius *= 1.25f;
		}
	}
}
