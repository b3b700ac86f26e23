namespace SOLVEDEX.UI2
{
    /// <summary>Symbole dessiné dans une pièce d'aide : glyphe de manette, de souris, anneau, icône ou rien.</summary>
    public enum UI2SymboleDAide
    {
        Aucun,
        Croix,
        Rond,
        Carre,
        Triangle,
        TroisTraits,
        DeuxCarres,
        Partager,
        Plus,
        SourisGauche,
        SourisDroite,
        Souris,
        Anneau,
        Icone,
    }
}
