using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fire and ice (slime) cells laid on a grid of cellSize squares: at most one cell of each type
/// per square. Cells take an owner, burn or stay for their lifetime, and are put out by
/// position, by collider, or on contact.
/// </summary>
public class CellManager : Singleton<CellManager>
{
	public enum CellType
	{
		Fire,
		Ice
	}

	public class Cell
	{
		public FireCell fireCell;
		public SlimeCell slimeCell;
	}

	public static float cellSize = 0.5f;

	public FireCell fireCellPrefab;
	public SlimeCell iceCellPrefab;

	readonly Dictionary<Vector2Int, Cell> cells = new Dictionary<Vector2Int, Cell>();
	readonly List<Vector2Int> keys = new List<Vector2Int>();

	static Vector2Int KeyOf(Vector2 position)
	{
		return new Vector2Int(Mathf.FloorToInt(position.x / cellSize), Mathf.FloorToInt(position.y / cellSize));
	}

	static bool IsLive(Cell cell, CellType type)
	{
		if (type == CellType.Fire)
		{
			return cell.fireCell != null && cell.fireCell.gameObject.activeInHierarchy && cell.fireCell.isBurning;
		}
		return cell.slimeCell != null && cell.slimeCell.gameObject.activeInHierarchy && cell.slimeCell.isActive;
	}

	/// <summary>
	/// A new cell in the square of the position, unless one of that type already burns there:
	/// then refreshLifetime gives that one the new lifetime. Fire never starts on water or
	/// extinguishing ground, ice never on a hazard.
	/// </summary>
	public void RegisterCell(CellType type, Vector2 position, float lifetime, Actor owner = null, bool refreshLifetime = false)
	{
		LevelManager levelManager = Singleton<LevelManager>.Instance;
		if (type == CellType.Fire ? !levelManager.CanFireSpawnAt(position) : !levelManager.CanIceSpawnAt(position))
		{
			return;
		}
		Vector2Int key = KeyOf(position);
		Cell cell;
		if (!cells.TryGetValue(key, out cell))
		{
			cell = new Cell();
			cells.Add(key, cell);
		}
		if (IsLive(cell, type))
		{
			if (refreshLifetime)
			{
				if (type == CellType.Fire)
				{
					cell.fireCell.lifetime = Mathf.Max(cell.fireCell.lifetime, lifetime);
				}
				else
				{
					cell.slimeCell.lifetime = Mathf.Max(cell.slimeCell.lifetime, lifetime);
				}
			}
			return;
		}
		Vector3 center = new Vector3((key.x + 0.5f) * cellSize, (key.y + 0.5f) * cellSize, 0f);
		if (type == CellType.Fire)
		{
			if (fireCellPrefab == null)
			{
				return;
			}
			cell.fireCell = fireCellPrefab.Spawn(center, Quaternion.identity);
			cell.fireCell.Burn(lifetime, 0f, owner);
		}
		else
		{
			if (iceCellPrefab == null)
			{
				return;
			}
			cell.slimeCell = iceCellPrefab.Spawn(center, Quaternion.identity);
			cell.slimeCell.Init(lifetime, owner as Player);
		}
	}

	public bool IsPositionTouchingCellType(Vector2 position, CellType type, bool liveOnly = false)
	{
		Actor owner;
		return IsPositionTouchingCellType(position, type, out owner, liveOnly);
	}

	/// <summary>
	/// Looks at the square of the position and its eight neighbours; owner is the actor who laid
	/// the touched cell. With liveOnly, a cell that is going out does not count.
	/// </summary>
	public bool IsPositionTouchingCellType(Vector2 position, CellType type, out Actor owner, bool liveOnly = false)
	{
		owner = null;
		Vector2Int center = KeyOf(position);
		for (int x = -1; x <= 1; x++)
		{
			for (int y = -1; y <= 1; y++)
			{
				Cell cell;
				if (!cells.TryGetValue(new Vector2Int(center.x + x, center.y + y), out cell))
				{
					continue;
				}
				Component component = type == CellType.Fire ? (Component)cell.fireCell : cell.slimeCell;
				if (component == null || !component.gameObject.activeInHierarchy || (liveOnly && !IsLive(cell, type)))
				{
					continue;
				}
				if (((Vector2)component.transform.position - position).sqrMagnitude <= cellSize * cellSize)
				{
					owner = type == CellType.Fire ? cell.fireCell.fireOwner : (Actor)cell.slimeCell.slimeOwner;
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Puts out the cells of the type within the given number of squares around the position.
	/// </summary>
	public void ExtinguishCellsAt(Vector2 position, CellType type, bool playEffect, int radius)
	{
		Vector2Int center = KeyOf(position);
		for (int x = -radius; x <= radius; x++)
		{
			for (int y = -radius; y <= radius; y++)
			{
				Cell cell;
				if (cells.TryGetValue(new Vector2Int(center.x + x, center.y + y), out cell))
				{
					Extinguish(cell, type, playEffect);
				}
			}
		}
	}

	static void Extinguish(Cell cell, CellType type, bool playEffect)
	{
		if (!IsLive(cell, type))
		{
			return;
		}
		if (type == CellType.Fire)
		{
			cell.fireCell.ExtinguishImmediately(playEffect);
			cell.fireCell = null;
		}
		else
		{
			cell.slimeCell.ExtinguishImmediately();
			cell.slimeCell = null;
		}
	}

	/// <summary>
	/// Puts out every cell whose position lies inside the collider (a floor falling away, an
	/// obstacle passing over).
	/// </summary>
	public void ExtinguishCellsTouchingCollider2D(Collider2D collider, bool playExtinguishEffect = true)
	{
		if (collider == null)
		{
			return;
		}
		keys.Clear();
		keys.AddRange(cells.Keys);
		for (int i = 0; i < keys.Count; i++)
		{
			Cell cell = cells[keys[i]];
			if (IsLive(cell, CellType.Fire) && collider.OverlapPoint(cell.fireCell.transform.position))
			{
				Extinguish(cell, CellType.Fire, playExtinguishEffect);
			}
			if (IsLive(cell, CellType.Ice) && collider.OverlapPoint(cell.slimeCell.transform.position))
			{
				Extinguish(cell, CellType.Ice, playExtinguishEffect);
			}
		}
	}

	/// <summary>
	/// Online presentation: a puppet that put out fire or ice on its own screen consumes the
	/// cells at its position, with no effect.
	/// </summary>
	public void ApplyOnlinePresentationCellConsumption(Vector2 position, bool consumeFire, bool consumeIce)
	{
		if (consumeFire)
		{
			ExtinguishCellsAt(position, CellType.Fire, false, 1);
		}
		if (consumeIce)
		{
			ExtinguishCellsAt(position, CellType.Ice, false, 1);
		}
	}

	/// <summary>
	/// As on the authority: a live actor not already burning or slimed puts out the fire cell it
	/// touches when it dashes through, stands on wet floor, or its shield takes the fire.
	/// </summary>
	public static bool ShouldConsumeOnlineFirePresentationCell(bool actorAlive, bool ordinaryOnFire, bool iceSlimed,
		bool dashing, bool wetFloorCause, bool teleportTargetShieldEnded, bool localMobileFrozen)
	{
		if (!actorAlive || ordinaryOnFire || iceSlimed || localMobileFrozen)
		{
			return false;
		}
		return dashing || wetFloorCause || teleportTargetShieldEnded;
	}

	/// <summary>
	/// As on the authority: the ice cell goes when the actor it slimed freezes.
	/// </summary>
	public static bool ShouldConsumeOnlineIcePresentationCell(bool wasFrozen, bool localMobileFrozen, bool localVisibleSlimed)
	{
		return !wasFrozen && localMobileFrozen;
	}

	public void PlaySteamPFXAt(Vector3 position)
	{
		Singleton<ParticleManager>.Instance.PlayPFX(PFXType.SteamBurst, position);
		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/combat/fire_extinguish", position);
	}

	public void PlayFirePFXAt(Vector3 position)
	{
		Singleton<ParticleManager>.Instance.PlayPFX(PFXType.FireBurst, position);
	}

	/// <summary>
	/// A plant caught fire: the ignite sound.
	/// </summary>
	public void SetPlantOnFire()
	{
		Singleton<AudioManager>.Instance.PlayOneShot("event:/combat/fire_ignite");
	}
}
