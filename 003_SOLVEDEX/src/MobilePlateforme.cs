using UnityEngine;

/// <summary>
/// La plateforme mobile : le jeu y tourne sur téléphone ou tablette, où seuls les deux premiers
/// niveaux de qualité graphique sont proposés.
/// </summary>
public static class MobilePlateforme
{
    /// <summary>Nombre de niveaux de qualité offerts sur mobile.</summary>
    public const int QualitesMobiles = 2;

    public static bool EstMobile => Application.isMobilePlatform;

    /// <summary>
    /// Le niveau de qualité ramené à ceux que la plateforme offre : sur mobile, au plus le
    /// deuxième ; ailleurs, dans la liste des niveaux.
    /// </summary>
    public static int QualiteLicite(int niveau)
    {
        int nombre = QualitySettings.names != null ? QualitySettings.names.Length : 0;
        if (EstMobile) nombre = Mathf.Min(nombre, QualitesMobiles);
        return nombre > 0 ? Mathf.Clamp(niveau, 0, nombre - 1) : Mathf.Max(0, niveau);
    }
}
