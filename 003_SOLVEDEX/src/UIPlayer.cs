using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Base slot that shows a player's character model inside a circle; subclasses decide how layout
/// spreads to other slots.
/// </summary>
public class UIPlayer : MonoBehaviour
{
    public int playerID;
    public Rewired.Player rewiredPlayer;
    public int team;
    public PlayerType playerType;
    [SerializeField]
    protected Image circle;
    protected Transform characterOffset;

    protected bool layoutUpdateScheduled = false;

    private static Vector3 modelEulerAngles = new Vector3(80, 0, 90);

    public Character character;

    /// <summary>
    /// Initialize the UIPlayer. Called when the menu is opened.
    /// </summary>
    /// <param name="playerID"></param>
    public virtual void SetupUIPlayer(int playerID)
    {
        this.playerID = playerID;
        //get the circle and its character offset to position the character in the center
        circle = transform.Find("Circle").GetComponent<Image>();
        characterOffset = circle.transform.Find("CharacterOffset");
    }

    public virtual void Reset()
    {
        SetTeam(0); //neutral team
    }

    protected virtual void Disable()
    {
        gameObject.SetActive(false);
    }

    public virtual void SetTeam(int team)
    {
        this.team = team;

        if (character as CharacterPlayer)
        {
            ((CharacterPlayer)character).SetTeam(team);
        }
    }

    /// <summary>
    /// Swaps the shown model. The old one is recycled only when it differs, so setting the same
    /// character keeps the instance.
    /// </summary>
    protected virtual void SetCharacterModel(Character newCharacter)
    {
        // Garde Refonte — substitue le personnage équipé par Hermes si requis.
        newCharacter = Refonte.Hermes.HermesCastShells.ResolveShell(newCharacter);
        if (character != null && character != newCharacter)
        {
            character.Recycle();
        }

        //Spawn the new one  + Recycle the other one
        if ((newCharacter == null))
            character = null;

        if (character != newCharacter)
        {
            // HUD refonte : si le Character est une CharacterCreature, preferer l'instanciation native
            // (animator + anim events resolus proprement). On garde ObjectPoolExtensions.Spawn en
            // fallback pour les Character qui ne sont pas des creatures (robot legacy, etc.).
            CharacterCreature asCreature = CharacterCreature.BuildForUI(newCharacter, characterOffset);
            if (asCreature != null)
            {
                character = asCreature;
                character.transform.localRotation = Quaternion.Euler(modelEulerAngles);
            }
            else
            {
                character = ObjectPoolExtensions.Spawn<Character>(newCharacter, characterOffset, Vector3.zero, Quaternion.Euler(modelEulerAngles));
            }

            // Bots get the last selected hat only when the bots wear hats option is on; SetHat
            // still runs either way.
            if (Singleton<SettingsManager>.Instance.GameOptions.botsWearHats || playerType == PlayerType.Human)
            {
                character.equippedHat = Singleton<GameManager>.Instance.GetLastSelectedHatForCharacter(character.characterType);
            }
            character.SetHat();

            // Only characters that are not initialised yet are set to UI mode, so pooled ones keep
            // their mode.
            if (character.characterMode == Character.CharacterMode.None)
            {
                character.InitCharacter(Character.CharacterMode.UI);
            }

            character.UpdateUIScaleAndPosition(circle.rectTransform.rect.width, 0.25f);
        }
    }

    private void LateUpdate()
    {
        if (layoutUpdateScheduled)
        {
            // The parent layout is rebuilt first so the circle width is correct before the model
            // is resized.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform.parent.GetComponent<RectTransform>());
            layoutUpdateScheduled = false;
            UpdateLayout();
        }
    }

    protected void OnEnable()
    {
        ScheduleLayoutUpdateForAllPlayers();
    }

    protected void OnDisable()
    {
        ScheduleLayoutUpdateForAllPlayers();
    }

    public void ScheduleLayoutUpdate()
    {
        layoutUpdateScheduled = true;
    }

    /// <summary>
    /// Empty here; subclasses override it to tell the other slots to update their layout.
    /// </summary>
    protected virtual void ScheduleLayoutUpdateForAllPlayers()
    {
        
    }

    protected virtual void UpdateLayout()
    {
        if (character != null)
        {
            character.UpdateUIScaleAndPosition(circle.rectTransform.rect.width, 0.25f);
        }
    }
}
