/// <summary>Exposes the colorblind display preference for UIReplay assets.</summary>
public static class ModeDaltonien
{
    /// <summary>Overrides the stored preference when set.</summary>
    public static bool? Simule;

    /// <summary>True when the override or the saved `SettingsManager.GameOptions` preference asks for colorblind colors.</summary>
    public static bool Actif
    {
        get
        {
            // Valeur explicite d'un écran/test. Production : préférence de jeu persistee.
            if (Simule.HasValue) return Simule.Value;
            // Any error while reading the settings counts as "off", so a setting that cannot be
            // read never throws out of the getter.
            try
            {
                return Singleton<SettingsManager>.InstanceExists
                    && Singleton<SettingsManager>.Instance.GameOptions != null
                    && Singleton<SettingsManager>.Instance.GameOptions.colorblindMode;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
