namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Pictogramme du thème. Comme un rôle, il se résout par le champ du même nom
    /// dans UI2Theme (section Pictogrammes).
    /// </summary>
    public enum UI2Icon
    {
        Chevron,
        Couronne,
        Laurier,
        Spectre,
        Epees,
        RoseVents,
        PodiumBadge,
    }
}
