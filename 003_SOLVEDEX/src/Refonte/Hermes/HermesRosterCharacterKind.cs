namespace Refonte.Hermes
{
    /// <summary>L'origine d'un personnage du roster : livré avec le jeu, ou compilé depuis un paquet.</summary>
    public enum HermesRosterCharacterKind
    {
        BuiltIn,
        RuntimePackage,
    }
}
