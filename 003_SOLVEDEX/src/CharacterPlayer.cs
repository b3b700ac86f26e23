/*
 * Renders a player-style character whose body materials and disc colors follow a team; a decoy or
 * player actor picks the disc team color. InitCharacter sets up either gameplay mode, where the
 * death-slice debris is tied to the actor, or UI mode, where the discs are hidden and a shadow is
 * shown. Setters for the burnt, golden-disc, sliced and danger states push their visual changes to
 * the disc renderers, body objects and colorable renderers. Slicing cuts the death slice and
 * schedules a faceplant. Reset returns the death slice to its captured rest position.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CharacterPlayer : Character
{
    /// <summary>
    /// Cast from the actor during gameplay init; it is null when the actor is of the other type or
    /// is absent.
    /// </summary>
    private Player player;
    private Decoy decoy;
    /// <summary>
    /// Set through SetTeam and used to pick BodyMatNormal. It is separate from the actor team that
    /// DiscColor reads.
    /// </summary>
    private int team;

    public GameObject[] bodyNormal;
    public GameObject[] bodySliced;

    public DeathSlice deathSlice;
    public bool useImpactSliceDirection;
    Vector3 deathSliceInitPos;
    [Header("Player Materials")]
    public Material _bodyMatTeamOne;
    public Material _bodyMatTeamTwo;

    [SerializeField] protected Color _discColor;
    /// <summary>
    /// A decoy takes its owner's team color, and otherwise a player takes its own team color. A
    /// team of 0 or below, or no cast actor, uses _discColor.
    /// </summary>
    public Color DiscColor => (decoy != null && decoy.owner != null && decoy.owner.team > 0) ? ColorManager.Instance.GetTeamColor(decoy.owner.team) :
        (player != null && player.team > 0) ? ColorManager.Instance.GetTeamColor(player.team) : _discColor;

    private static Color dangerColor = new Color(1.0f, 0.1f, 0.1f);
    /// <summary>
    /// Reused across DangerEffect changes. Clear leaves only the emission color set before the
    /// block is pushed to every colorable renderer.
    /// </summary>
    MaterialPropertyBlock dangerPropertyBlock;
    int dangerShaderPropertyID;

    public GameObject uiShadowPrefab;
    [SerializeField] private GameObject uiShadow;

    public override bool IsBurnt
    {
        get { return base.IsBurnt; }
        set
        {
            // An unchanged value returns early; the discs are recolored before the base flag is
            // updated.
            if (base.IsBurnt == value)
                return;

            if (value == true)
            {
                for (int i = 0; i < meleeDiscRenderers.Length; ++i)
                {
                    ColorManager.Instance.SetDiscColor(meleeDiscRenderers[i], ColorManager.Instance.burntDiscColor);
                }
            }
            else
            {
                for (int i = 0; i < meleeDiscRenderers.Length; ++i)
                {
                    ColorManager.Instance.SetDiscColor(meleeDiscRenderers[i], DiscColor);
                }
            }
            base.IsBurnt = value;
        }
    }

    public override bool IsHoldingGoldenDisc
    {
        get { return base.IsHoldingGoldenDisc; }
        set
        {
            if (base.IsHoldingGoldenDisc != value)
            {
                // Only the first disc renderer shows the golden color.
                if (value == true)
                    ColorManager.Instance.SetDiscColor(meleeDiscRenderers[0], ColorManager.Instance.goldenDiscColor);
                else
                    ColorManager.Instance.SetDiscColor(meleeDiscRenderers[0], DiscColor);

                base.IsHoldingGoldenDisc = value;
            }
        }
    }
    public override Material BodyMatNormal
    {
        get
        {
            // Follows the team from SetTeam; teams other than 1 and 2 use the base material.
            if (team == 1)
                return _bodyMatTeamOne;

            if (team == 2)
                return _bodyMatTeamTwo;

            return base.BodyMatNormal;
        }
    }

    public override bool IsSliced
    {
        get { return base.IsSliced; }
        set
        {
            base.IsSliced = value;
            // Null arrays and null entries are skipped, so either list may be left empty.
            if (bodyNormal != null)
            {
                for (int i = 0; i < bodyNormal.Length; ++i)
                {
                    if (bodyNormal[i] != null)
                        bodyNormal[i].SetActive(!value);
                }
            }
            if (bodySliced != null)
            {
                for (int i = 0; i < bodySliced.Length; ++i)
                {
                    if (bodySliced[i] != null)
                        bodySliced[i].SetActive(value);
                }
            }
        }
    }
    public override float DangerEffect
    {
        get { return base.DangerEffect; }
        set
        {
            if (value != base.DangerEffect)
            {
                base.DangerEffect = value;
                if (dangerPropertyBlock == null)
                {
                    dangerPropertyBlock = new MaterialPropertyBlock();
                }
                else
                {
                    dangerPropertyBlock.Clear();
                }
                // value blends from black to the danger red, and Color.Lerp clamps it to 0..1; a
                // value of 0.5 gives (0.5, 0.05, 0.05).
                dangerPropertyBlock.SetColor(dangerShaderPropertyID, Color.Lerp(Color.black, dangerColor, value));

                for (int i = 0; i < colorableBits.Length; ++i)
                {
                    colorableBits[i].SetPropertyBlock(dangerPropertyBlock);
                }
            }
        }
    }


    public override void Reset()
    {
        base.Reset();
        IsSliced = false;

        if (deathSlice != null)
        {
            deathSlice.Reset();
            // Restores the death slice to the local position captured in InitCharacter.
            deathSlice.transform.localPosition = deathSliceInitPos;
        }

    }

    public override void InitCharacter(CharacterMode mode)
    {
        // Resolved before base initialization so that DangerEffect has the ID whenever it is set.
        dangerShaderPropertyID = Shader.PropertyToID("_EmissionColor");
        base.InitCharacter(mode);

        if (deathSlice != null)
            deathSliceInitPos = deathSlice.transform.localPosition;

        // Gameplay mode links the death slice to the actor and hides the UI shadow. UI mode hides
        // both discs, resets the body and shows a shadow, instantiating it under this transform
        // the first time.
        if (characterMode == CharacterMode.Gameplay)
        {
            if (deathSlice != null)
                deathSlice.InitDebris(this.Color);

            if (actor != null)
            {
                if (deathSlice != null)
                    Physics2D.IgnoreCollision(deathSlice.GetComponent<Collider2D>(), actor.physicsCollider);
                // Each as-cast yields null when the actor is not of that type.
                player = actor as Player;
                decoy = actor as Decoy;
            }

            if (uiShadow != null)
                uiShadow.SetActive(false);
            
        }
        else if (characterMode == CharacterMode.UI)
        {
            rightDisc.SetActive(false);
            leftDisc.SetActive(false);
            // Runs after deathSliceInitPos was captured, so the death slice returns to its own
            // rest position.
            Reset();
            if (uiShadow != null)
                uiShadow.SetActive(true);
            else
                uiShadow = Instantiate(uiShadowPrefab, transform);
        }
    }

    public void SetTeam(int team)
    {
        this.team = team;
        UpdateColors();
    }

    public override void UpdateColors()
    {
        base.UpdateColors();

        for (int i = 0; i < colorableBits.Length; ++i)
        {
            // Every colorable renderer gets the team material, then every disc renderer takes
            // DiscColor.
            colorableBits[i].material = BodyMatNormal;
        }

        for (int i = 0; i < meleeDiscRenderers.Length; ++i)
        {
            ColorManager.Instance.SetDiscColor(meleeDiscRenderers[i], DiscColor);
        }

        // Requires a child named Squished with a renderer under bodySquished; its material color
        // follows Color.
        bodySquished.transform.Find("Squished").GetComponent<Renderer>().material.SetColor("_Color", Color);
    }
    public override void SetMeleeDiscs(int numDiscs)
    {
        base.SetMeleeDiscs(numDiscs);
        // A squished character shows no discs whatever count is passed in. Counts outside 0 to 2
        // leave the disc objects as they are.
        if (IsSquished)
            numDiscs = 0;

        switch (numDiscs)
        {
            case 0:
                rightDisc.SetActive(false);
                leftDisc.SetActive(false);
                break;
            case 1:
                rightDisc.SetActive(true);
                leftDisc.SetActive(false);
                break;
            case 2:
                rightDisc.SetActive(true);
                leftDisc.SetActive(true);
                break;
        }
    }

    public override void SetMiniDiscs(int numGhostDiscs)
    {
        base.SetMiniDiscs(numGhostDiscs);

        // Counts of 1 and 2 also drive the visible discs and, when there is an actor, the
        // animator's HasDiscs value.
        if (numGhostDiscs > 0 && numGhostDiscs < 3)
        {
            SetMeleeDiscs(numGhostDiscs);
            if (actor != null)
                anim.SetInteger("HasDiscs", numGhostDiscs);
        }

        // A count of 0 or 3 shows both discs in DiscColor, with the first one golden when held. A
        // count of 1 ghosts the first disc and 2 ghosts the second.
        switch (numGhostDiscs)
        {
            case 0:
            case 3:
                if (IsHoldingGoldenDisc)
                    ColorManager.Instance.SetDiscColor(meleeDiscRenderers[0], ColorManager.Instance.goldenDiscColor, false, true);
                else
                    ColorManager.Instance.SetDiscColor(meleeDiscRenderers[0], DiscColor);
                ColorManager.Instance.SetDiscColor(meleeDiscRenderers[1], DiscColor);
                break;
            case 1:
                ColorManager.Instance.SetDiscGhost(meleeDiscRenderers[0]);
                ColorManager.Instance.SetDiscColor(meleeDiscRenderers[1], DiscColor);
                break;
            case 2:
                ColorManager.Instance.SetDiscColor(meleeDiscRenderers[0], DiscColor);
                ColorManager.Instance.SetDiscGhost(meleeDiscRenderers[1]);
                break;
        }

        IsHoldingGoldenDisc = IsHoldingGoldenDisc;
    }

    protected override void Update()
    {
        base.Update();
        // Keeps the dash trail and shield at the neck joint's depth, leaving their x and y
        // unchanged.
        if (characterMode == CharacterMode.Gameplay && actor != null && player != null)
        {
            actor.dashTrail.transform.position = new Vector3(actor.dashTrail.transform.position.x, actor.dashTrail.transform.position.y, neckJoint.position.z);
            player.shield.transform.position = new Vector3(player.shield.transform.position.x, player.shield.transform.position.y, neckJoint.position.z);
        }
    }

    public override void Slice(Vector3 sliceVector)
    {
        base.Slice(sliceVector);

        if (deathSlice != null)
        {
            // Noyo characters cut along the actor's up direction unless useImpactSliceDirection is
            // set; all others use the impact vector.
            if (characterType == CharacterType.Noyo && !useImpactSliceDirection)
            {
                deathSlice.Slice(actor.transform.up);
            }
            else
            {
                deathSlice.Slice(sliceVector);
            }
        }
        StartCoroutine(DelayFaceplant());
    }

    public override void EvaporateSlice()
    {
        base.EvaporateSlice();

        if (deathSlice != null)
        {
            if (deathSlice.gameObject.activeSelf)
                ParticleManager.Instance.PlayPFX(PFXType.CorpseDust, deathSlice.transform.position);
        }
    }
    public override void FallInHazard()
    {
        // The whole character is hidden in both cases. A sliced one then turns every renderer
        // under deathSlice back on so its pieces stay drawn.
        if (IsSliced)
        {
            IsVisible = false;
            if (deathSlice != null)
            {
                var renderers = deathSlice.transform.GetComponentsInChildren<Renderer>();
                foreach (var renderer in renderers)
                {
                    renderer.enabled = true;
                }
            }
        }
        else
        {
            IsVisible = false;
        }
    }

    protected IEnumerator DelayFaceplant()
    {
        yield return new WaitForSeconds(slicedFaceplantDelay);
        Faceplant();
    }
    protected virtual void Faceplant()
    {
        // The dust at the shadow and the faceplant sound play only for a visible, unsquished body.
        if (IsVisible && !IsSquished)
        {
            ParticleManager.Instance.PlayPFX(PFXType.CorpseDust, actor.shadow.transform.position);
            AudioManager.Instance.PlayOneShotAt("event:/combat/faceplant", transform.position);
        }
    }

}
