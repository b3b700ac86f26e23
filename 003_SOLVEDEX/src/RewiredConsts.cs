namespace RewiredConsts
{
    /// <summary>Les constantes des catégories de cartes de touches du projet Rewired.</summary>
    public static class Category
    {
        public const int Default = 0;
    }
}
