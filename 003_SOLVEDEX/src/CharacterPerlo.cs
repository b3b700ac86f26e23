/*
 * Drives a character whose spilled liquid, decals and extra death-slice pieces take its team
 * color, and whose hair hides under some hats. InitCharacter records each extra slice's rest
 * position for Reset to restore. Slice darkens the liquid particles, runs the base slice, then
 * starts a coroutine that cuts the extra pieces in a fan after a delay; Reset stops that
 * coroutine. Hat overrides run the base hat logic first, then set hair visibility.
 */
using UnityEngine;
using UnityEngine.Events;

public class CharacterPerlo : CharacterBlanco
{

    protected float decalOffset = -0.024f;

    public override Color Color
    {
        get
        {
            if (actor == null)
                return colorDefault;

            if (actor != null && actor.team == 1)
                return colorTeamOne;

            if (actor != null && actor.team == 2)
                return colorTeamTwo;

            if (actor != null && actor.team > 2 && ColorManager.Instance != null)
                return ColorManager.Instance.GetTeamColor(actor.team);

            return colorDefault;
        }
    }

    public Color teaLiquidColor;

    public GameObject[] hair;

    public DeathSlice[] extraSlices;
    Vector3[] extraSlicesInitPos;

    protected override void PrintSpillDecals()
    {
        // No decals are printed while the actor is still spawning in.
        if (actor != null && actor.isSpawningIn)
            return;

        // One decal per anchor, placed at the anchor's world x and y at decalOffset depth, with
        // the anchor's local rotation and scale and the current Color.
        for (int i = 0; i < milkDecalPositions.Length; ++i)
        {
            SplatDecal decal = DecalManager.Instance.SpawnSplatDecal(null,
                new Vector3(milkDecalPositions[i].position.x, milkDecalPositions[i].position.y, decalOffset),
                milkDecalPositions[i].localRotation, Color);

            if (decal != null)
            {
                decal.SetLocalScale(milkDecalPositions[i].localScale);
                decal.SetScaleInDuration(0.85f);
                // Applies in Survival mode when the match is not team-based or team revives are
                // off.
                if (SettingsManager.Instance.GetVictoryCondition == VictoryCondition.Survival && (!SettingsManager.Instance.teamMatch || !SettingsManager.Instance.MatchSettings.teamRevives))
                {
                    decal.lifetime = 0f;
                }

            }
        }
    }

    public override void AddHat(HatType targetHatType)
    {
        base.AddHat(targetHatType);
        // Runs after base.AddHat so the check reads the hat state that the base left.
        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(!ShouldCurrentHatHideHair());
        }
    }

    public override void RemoveCurrentHat()
    {
        base.RemoveCurrentHat();
        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(true);
        }
    }

    public override void ShowCurrentHat()
    {
        base.ShowCurrentHat();
        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(!ShouldCurrentHatHideHair());
        }
    }

    /// <summary>
    /// Hair hides only for a hat on the hat joint that is flagged hideHair. No hat, no hair array,
    /// a Crown or HatType.None keep the hair visible.
    /// </summary>
    private bool ShouldCurrentHatHideHair()
    {
        if (_currentHat == null || hair == null)
            return false;

        if (_currentHat.hatType == HatType.Crown || _currentHat.hatType == HatType.None)
            return false;

        if (_currentHat.hatAttachment == Hat.HatAttachment.HatJoint && _currentHat.hideHair)
        {
            return true;
        }

        return false;
    }

    public override void Reset()
    {
        base.Reset();

        for (int i = 0; i < extraSlices.Length; ++i)
        {
            extraSlices[i].Reset();
            extraSlices[i].transform.localPosition = extraSlicesInitPos[i];
        }

        // Stops an unfinished delayed fan so extra slices are not cut after the reset.
        if (sliceCoroutine != null)
            StopCoroutine(sliceCoroutine);
    }

    public override void InitCharacter(CharacterMode mode)
    {
        // Captured before base.InitCharacter because Reset indexes this array and must find it
        // filled if Reset runs during base initialization.
        extraSlicesInitPos = new Vector3[extraSlices.Length];
        for (int i = 0; i < extraSlices.Length; ++i)
        {
            extraSlicesInitPos[i] = extraSlices[i].transform.localPosition;
        }
        base.InitCharacter(mode);


        for (int i = 0; i < extraSlices.Length; ++i)
        {
            extraSlices[i].InitDebris(this.Color);

            if (actor != null)
            {
                Physics2D.IgnoreCollision(extraSlices[i].GetComponent<Collider2D>(), actor.physicsCollider);
            }
        }
    }

    public override void Slice(Vector3 sliceVector)
    {
        // Liquid particles use the team color with its HSB brightness lowered by 0.36; for
        // example, 0.9 becomes 0.54.
        HSBColor newColor = HSBColor.FromColor(this.Color);
        newColor.b -= 0.36f;
        Color darkerColor = HSBColor.ToColor(newColor);

        ParticleSystem system = milkSplatPFX.GetComponent<ParticleSystem>();
        if (system != null)
        {
            var main = system.main;
            main.startColor = darkerColor;
        }

        ParticleSystem pourSystem = milkPourPFX.GetComponent<ParticleSystem>();
        if (pourSystem != null)
        {
            var main = pourSystem.main;
            main.startColor = darkerColor;

            // GetComponentsInChildren includes the pour object itself, so every emitter under
            // milkPourPFX gets the darker color.
            ParticleSystem[] dropPSystem = milkPourPFX.GetComponentsInChildren<ParticleSystem>();
            foreach (var s in dropPSystem)
            {
                main = s.main;
                main.startColor = darkerColor;
            }
        }


        base.Slice(sliceVector);

        if (sliceCoroutine != null)
            StopCoroutine(sliceCoroutine);
        sliceCoroutine = SliceAfterDelay(0.8f);
        StartCoroutine(sliceCoroutine);
    }

    System.Collections.IEnumerator sliceCoroutine;
    /// <summary>
    /// After delay seconds, cuts the pieces 0.05 s apart around the actor's down direction. The
    /// start turns by -(n + 2) * 1.5 degrees and each step adds 3 * (i + 1) degrees more, so three
    /// pieces fall at -4.5, 1.5 and 10.5 degrees.
    /// </summary>
    System.Collections.IEnumerator SliceAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);

        float angle = 3f;
        Vector3 sliceVector = -actor.transform.up;
        sliceVector = Quaternion.AngleAxis((extraSlices.Length + 2) * angle * -0.5f, Vector3.forward) * sliceVector;
        for (int i = 0; i < extraSlices.Length; ++i)
        {
            sliceVector = Quaternion.AngleAxis(angle * (i + 1), Vector3.forward) * sliceVector;

            extraSlices[i].Slice(sliceVector);
            yield return new WaitForSeconds(0.05f);
        }
    }

    public override void EvaporateSlice()
    {
        base.EvaporateSlice();

        for (int i = 0; i < extraSlices.Length; ++i)
        {
            if (extraSlices[i].gameObject.activeSelf)
                ParticleManager.Instance.PlayPFX(PFXType.CorpseDust, extraSlices[i].transform.position);
        }
    }
}
