/*
 * Singleton holding inspector-set palettes for teams, discs, UI and powerups. SetDiscColor picks a
 * disc material and applies per-renderer colors through one reused MaterialPropertyBlock, using
 * shader property IDs cached in Start. GetDustColorAtPosition chooses a particle color from
 * whatever floor lies under a point. The team and character lookups fall back to white, a neutral
 * background or magenta when nothing matches.
 */
using UnityEngine;
using UnityEngine.UI;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Recompenses;

public class ColorManager : Singleton<ColorManager>
{
    //----Global colors----
    [Header("Global colors")]
    public Color[] teamColors = new Color[]{new Color(0,0,0),new Color(1f,0.42f,0.42f),new Color(0.7f,0.42f,1f),new Color(0.2666667f,0.7803922f,0.345098f)};

    public Color teamOneBackgroundColor;
    public Color teamTwoBackgroundColor;

    [Header("Disc Materials")]
    public Color goldenDiscColor;
    public Color burntDiscColor;
    public Material discMaterial;
    public Material discMaterialMinidisc;
    public Material discMaterialGhost;
    public Material discMaterialGolden;

    [Header("UI")]
    public Color buttonNormalColor;
    public Color buttonNormalSelectedColor;
    public Color buttonNormalSelectedTextColor;
    public Color buttonDarkNormalColor;
    public Color buttonDarkTextColor;
    public Color buttonDarkSelectedColor;
    public Color buttonDarkSelectedTextColor;
    public Color buttonDarkBorderedNormalColor;
    public Color buttonSubmitColor;
    public Color buttonDarkSubmitColor;
    public Color buttonDarkBorderedSubmitColor;

    public Color buttonPopupNormalColor;
    public Color buttonPopupSelectedTextColor;
    public Color buttonLabelTextColor;
    public Color buttonLabelSelectedTextColor;
    public Color buttonTransparentColor;

    [Header("Powerups")]
    public Color powerupColor;

    /// <summary>
    /// One block is shared by all discs and cleared before each use, so values from the previous
    /// renderer don't carry over.
    /// </summary>
    private MaterialPropertyBlock discPropertyBlock;
    private int discColorPropertyID;
    private int discOccludedColorPropertyID;

    public void SetDiscColor(Renderer renderer, Color targetColor, bool isMiniDisc = false, bool isGoldenDisc = false)
    {
        // Keeps the caller's color for the default-skin test below, because targetColor is changed
        // for minidiscs.
        Color trueColor = targetColor;

        if(discPropertyBlock == null)
        {
            discPropertyBlock = new MaterialPropertyBlock();
        }
        else
        {
            discPropertyBlock.Clear();
        }

        if(isMiniDisc)
        {
            renderer.material = discMaterialMinidisc;
            // Color subtraction is per channel, so an opaque color ends up at alpha 0.5.
            targetColor -= new Color(0f,0f,0f,0.5f);
        }
        else if(isGoldenDisc)
        {
            renderer.material = discMaterialGolden;
        }
        else
        {
            renderer.material = discMaterial;
        }

        discPropertyBlock.SetColor(discColorPropertyID, targetColor);
        // The occluded color keeps the same RGB at alpha 0.33.
        discPropertyBlock.SetColor(discOccludedColorPropertyID, targetColor.SetAlpha(0.33f));
        renderer.SetPropertyBlock(discPropertyBlock);

        // Minidiscs, golden discs and discs drawn in the burnt or golden color are flagged for
        // DisqueDeSkin.Poser.
        bool estSkinDefaut = isMiniDisc || isGoldenDisc || trueColor == burntDiscColor || trueColor == goldenDiscColor;
        DisqueDeSkin.Poser(renderer, estSkinDefaut);
    }

    public void SetDiscGhost(Renderer renderer)
    {
        renderer.material = discMaterialGhost;
        DisqueDeSkin.Poser(renderer, true);
    }

    public Color GetDustColorAtPosition(Vector3 position)
    {
        Color returnColor = Color.grey;

        if(Singleton<LevelManager>.Instance.level == null)
        {
            return returnColor;
        }

        //Need to check for water on top of floors
        if(Physics2D.OverlapPoint(position, 1 << LayerMask.NameToLayer("WetFloor")) != null)
        {
            returnColor = Singleton<LevelManager>.Instance.level.waterColor;
        }
        else
        {
            Collider2D floorCollider = Physics2D.OverlapCircle(position, 1f, Singleton<LevelManager>.Instance.floorLayers);
            // A MovingFloor-tagged collider gives the platform color and any other floor gives
            // dust. With no floor, the result is water, or fog on cloud levels.
            returnColor = floorCollider && floorCollider.CompareTag("MovingFloor") ? Singleton<LevelManager>.Instance.level.movingPlatformColor
            : floorCollider ? Singleton<LevelManager>.Instance.level.dustColor
            : !Singleton<LevelManager>.Instance.level.isCloudLevel ? Singleton<LevelManager>.Instance.level.waterColor
            : Singleton<LevelManager>.Instance.level.fogColor;
        }

        if(Singleton<LevelManager>.Instance.level.isDarkLevel)
        {
            // Color times float scales all four channels, alpha included.
            returnColor *= 0.75f;
        }

        return returnColor;
    }

    void Start()
    {
        // SetDiscColor relies on these IDs, so it must not run before Start.
        discColorPropertyID = Shader.PropertyToID("_Color");
        discOccludedColorPropertyID = Shader.PropertyToID("_OccludedColor");
    }

    public Color GetTeamColor(int team)
    {
        // A null or empty palette returns white instead of indexing.
        if(teamColors == null || teamColors.Length == 0)
        {
            return Color.white;
        }

        // The index comes from TeamRosterPolicy.ClampTeamIndex, given the palette length.
        return teamColors[TeamRosterPolicy.ClampTeamIndex(team, teamColors.Length)];
    }

    public Color GetTeamBackgroundColor(int team)
    {
        // Only teams 1 and 2 have their own backgrounds; any other value gets the neutral cell
        // color.
        return team switch
        {
            1 => teamOneBackgroundColor,
            2 => teamTwoBackgroundColor,
            _ => UICharacterGridCell.backgroundColorNeutral
        };
    }

    public Color GetColorForCharacterType(CharacterType characterType)
    {
        // Returns the first character with the requested type, or magenta if none matches.
        foreach(Character character in GameManager.Instance.characters)
        {
            if(character.characterType == characterType)
            {
                return character.Color;
            }
        }

        return Color.magenta;
    }
}
