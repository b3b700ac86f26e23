/*
 * Persists options, match settings and unlocked items as JSON files through a PlatformData
 * instance, reporting results by callback. LoadPlatformData must run before any save, load or
 * other delete call, because only DeleteOptionsFromDisk creates the instance itself. The object
 * survives scene loads, so that instance is kept.
 */
using UnityEngine;

public class DataManager : Singleton<DataManager> {
    const string optionsFilename = "options.json";
    const string modifiersFilename = "modifiers.json";
    const string unlockedItemsFilename = "save.data";
    PlatformData platformData;

    private void Awake()
    {
        DontDestroyOnLoad(gameObject);
    }

    public void LoadPlatformData()
    {
        platformData = new PlatformData();
    }

    #region Options Data Methods

    public void SaveOptionsToDisk(GameOptions options, System.Action<bool> OnOptionsSaved)
    {
        // A null argument is replaced with a new default instance, so SaveJSON always receives
        // data to write.
        if (options == null)
        {
            Debug.Log("GameOptions is empty, creating new instance");
            options = new GameOptions();
        }
        platformData.SaveJSON<GameOptions>(optionsFilename, options, OnOptionsSaved);
    }

    public void LoadOptionsFromDisk(System.Action<GameOptions> OnOptionsLoaded)
    {
        // Unlike the other two loads, this one makes no existence check, so a missing file is left
        // to PlatformData.LoadJSON.
        platformData.LoadJSON<GameOptions>(optionsFilename, OnOptionsLoaded);
    }

    public void DeleteOptionsFromDisk() {
        if (platformData == null)
        {
            LoadPlatformData();
        }
        platformData.DeleteFile(optionsFilename);
        // The ".bak" copy is removed too, so no leftover copy remains after a reset.
        platformData.DeleteFile(optionsFilename + ".bak");
    }

    /// <summary>
    /// Only builds defaults; nothing is saved until the result is passed to SaveOptionsToDisk.
    /// </summary>
    public GameOptions RestoreDefaultOptions()
    {
        GameOptions options = new GameOptions();
        return options;
    }

    #endregion Options Data Methods

    #region Modifiers Data Methods

    public void SaveMatchSettingsToDisk(MatchSettings matchSettings, System.Action<bool> OnMatchSettingsLoaded)
    {
        if (matchSettings == null)
        {
            Debug.Log("MatchSettings is empty, creating new instance");
            matchSettings = new MatchSettings();
        }
        platformData.SaveJSON<MatchSettings>(modifiersFilename, matchSettings, OnMatchSettingsLoaded);
    }

    public void LoadMatchSettingsFromDisk(System.Action<MatchSettings> OnMatchSettingsLoaded)
    {
        // A missing file gives an immediate callback with null rather than an error, so callers
        // must accept null.
        if (platformData.FileExists(modifiersFilename))
        {
            platformData.LoadJSON<MatchSettings>(modifiersFilename, OnMatchSettingsLoaded);
            return;
        }
        // Otherwise, there's no modifiers file, so move on
        Debug.Log("Custom match settings file not found");
        OnMatchSettingsLoaded(null);
    }

    public void DeleteMatchSettingsFromDisk() {
        platformData.DeleteFile(modifiersFilename);
    }
    #endregion

    public void SaveUnlockedItemsToDisk(UnlockedItems unlockedItems, System.Action<bool> OnUnlockedItemsSaved)
    {
        // Null data is replaced with an empty UnlockedItems before saving, and that empty state is
        // then written over save.data.
        if (unlockedItems == null)
        {
            Debug.Log("CRITICAL ERROR - Unlocked items data is empty, creating new instance");
            unlockedItems = new UnlockedItems();
        }
        platformData.SaveJSON<UnlockedItems>(unlockedItemsFilename, unlockedItems, OnUnlockedItemsSaved);
    }

    public void LoadUnlockedItemsFromDisk(System.Action<UnlockedItems> OnUnlockedItemsLoaded)
    {
        if (platformData.FileExists(unlockedItemsFilename))
        {
            platformData.LoadJSON<UnlockedItems>(unlockedItemsFilename, OnUnlockedItemsLoaded);
            return;
        }
        // Otherwise, there's no unlocked items file, so ready up
        Debug.Log("WARNING - unlocked items file has NOT been found");
        OnUnlockedItemsLoaded(null);
    }

    public void DeleteUnlockedItemsFromDisk()
    {
        platformData.DeleteFile(unlockedItemsFilename);
    }

}
