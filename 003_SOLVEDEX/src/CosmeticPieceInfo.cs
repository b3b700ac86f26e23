using UnityEngine;

/// <summary>
/// Les données de montage d'une pièce cosmétique : rayon naturel, charnière,
/// forme de surface et côté du verre. C'est un composant plat, mutable au
/// runtime.
/// </summary>
public class CosmeticPieceInfo : MonoBehaviour
{
    public const string FormeStandard = "standard";
    public const string FormeMonocle = "monocle";
    public const string FormeSandale = "sandale";
    public const string LensSideWearerRight = "wearer_right";
    public const string LensSideWearerLeft = "wearer_left";
    public const string LensSideCentre = "centre";

    /// <summary>Vrai si la forme est monocle (casse ignorée).</summary>
    public bool IsMonocle
    {
        get
        {
            return string.Equals(forme, FormeMonocle, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Signe du côté du verre : +1 à droite du porteur, -1 à gauche, 0 au
    /// centre ou pour une valeur inconnue (casse ignorée).
    /// </summary>
    public static float LensSideSign(string lensSide)
    {
        // Any string other than the two sides, including null, gives 0.
        if (string.Equals(lensSide, LensSideWearerRight, System.StringComparison.OrdinalIgnoreCase))
            return 1f;
        if (string.Equals(lensSide, LensSideWearerLeft, System.StringComparison.OrdinalIgnoreCase))
            return -1f;
        return 0f; // centre (ou valeur inconnue)
    }

    public float naturalRadius = 0.5f;
    public bool hasHinge;
    /// <summary>
    /// Stored relative to the pivot.
    /// </summary>
    public float hingeDepth; // position_z de la charnière (0 si sans charnière)
    public float armLength;  // longueur des branches (0 si sans charnière)
    public float lensCenterX;
    public float monocleLensRadius;
    public string forme = FormeStandard;
    public string lensSide = LensSideCentre;
}
