using UnityEngine;
using DG.Tweening;

public class LevelBoundaryLine : MonoBehaviour
{
	public LineRenderer line;
	public Transform glow;
	Renderer rend;

	public Color colorNormal;
	public Color colorNear;
	public Color colorOutside;
	public Color colorFlash;

	// Properties that we will be changing
	const string colorProperty = "_Color";
	const string textureProperty = "_MainTex";

	float padding = 0.33f;
	public Vector3 zOffset = new Vector3(0, 0, -0.25f);

	float scrollSpeed = 0.5f;
	[SerializeField] Vector2 scrollOffset = Vector2.zero;

	// Private values
	float lineWidth;
	bool isAnimating = false;

	// Use this for initialization
	void Start()
	{
		// Set it to the the default width
		lineWidth = line.startWidth;

		// Get renderer for material changes
		rend = line.GetComponent<Renderer>();
	}

	/// <summary>
	/// Sets the corners of the boundary line.
	/// </summary>
	/// <param name="corners">First is top left, second is top right, third is bottom right, fourth is bottom left.</param>
	public void SetLineCorners(Vector2[] corners)
	{
		// Make sure we have enough corners
		if (corners.Length < 4)
		{
			Debug.Log("SetBoundaryDimensions did not receive enough corners!");
			return;
		}
		// Each corner is pushed outward by padding, so the line sits just outside the given
		// rectangle; the signs assume corners come in top left, top right, bottom right, bottom
		// left order.
		line.SetPosition(0, zOffset + new Vector3(padding, padding, 0) + (Vector3)corners[0]); // Top left
		line.SetPosition(1, zOffset + new Vector3(padding, -padding, 0) + (Vector3)corners[1]); // Top right
		line.SetPosition(2, zOffset + new Vector3(-padding, -padding, 0) + (Vector3)corners[2]); // Bottom right
		line.SetPosition(3, zOffset + new Vector3(-padding, padding, 0) + (Vector3)corners[3]); // Bottom left
	}

	public void SetGlowSize(Vector2 position, Vector2 size)
	{
		// Resizing is skipped while the glow is hidden, so a size set then is not applied when
		// Flash shows it again.
		if (glow.gameObject.activeSelf)
		{
			// The glow is scaled on x and z, and its size is reduced by padding on each axis.
			glow.transform.localScale = new Vector3(size.x - padding, 10, size.y - padding);
			glow.transform.position = position;
		}
	}

	private void Update()
	{
		// Automatically pans material to let the line effect texture pan across the boundary lines
		scrollOffset.x = (scrollOffset.x - Time.deltaTime * scrollSpeed * (LevelManager.Instance.isLevelBoundaryShrinking ? -0.5f : 1)) % 1;
		rend.material.SetTextureOffset(textureProperty, scrollOffset);

		// Only update the current color if it isn't animating this frame and there are players
		if (isAnimating || GameManager.Instance.players.Count <= 0)
			return;

		// Determine the color
		Color currentColor = colorNormal;
		if (LevelManager.Instance.isLevelBoundaryShrinking)
			currentColor = colorOutside;
		else
		{
			// Find the first player that is playing and outside (or close to) the bounds
			for (int i = 0; i < GameManager.Instance.players.Count; i++)
				if (GameManager.Instance.players[i].actorState == Actor.ActorState.Alive)
				{
					// Any active player out of bounds wins and stops the search; a player merely
					// near the edge only sets colorNear, so a later player outside can still
					// override it.
					if (!LevelManager.Instance.IsInBounds(GameManager.Instance.players[i].transform.position))
					{
						currentColor = colorOutside;
						break;
					}
					else if (LevelManager.Instance.IsCloseToBoundaryEdge(GameManager.Instance.players[i].transform.position))
						currentColor = colorNear;
				}
		}
		
		// Update the boundary color
		rend.material.SetColor(colorProperty, Color.Lerp(rend.material.GetColor(colorProperty), currentColor, Time.deltaTime * 5));
	}

	/// <summary>
	/// Visual effect to show the boundary of the level.
	/// </summary>
	public void Flash()
	{
		// Flash the line in the time specified, then return to the normal color
		rend.material.SetColor(colorProperty, colorNear);
		// From() makes the tween start at colorFlash and run back to colorNear over half a second,
		// and Update leaves the color alone until OnComplete clears isAnimating.
		rend.material.DOColor(colorFlash, colorProperty, 0.5f).From().OnComplete(OnFlashComplete);

		// Prevent it from animating until it is done flashing
		isAnimating = true;

		// Enable glow
		glow.gameObject.SetActive(true);
	}

	// In ending games, we don't need glow
	public void HideGlow()
	{
		glow.gameObject.SetActive(false);
	}

	void OnFlashComplete()
	{
		// May animate now
		isAnimating = false;
	}
}
