using UnityEngine;

/// <summary>
/// Tampon d'ancre faciale d'un modèle glTF : données du jugement de
/// compilation conservées sur l'instance.
/// </summary>
public class HermesFaceAnchorStamp : MonoBehaviour
{
    /// <summary>Slug du modèle.</summary>
    public string slug;
    /// <summary>Version de l'ancre à la génération du modèle.</summary>
    public int anchorVersion;
    /// <summary>Hauteur centrale de la bande d'ancre.</summary>
    public float yCenter;
    /// <summary>Borne basse de la bande d'ancre.</summary>
    public float yLo;
    /// <summary>Borne haute de la bande d'ancre.</summary>
    public float yHi;
    /// <summary>Les 12 premiers hex du SHA-256 du GLB au moment du jugement
    /// (stale-guard).</summary>
    [Tooltip("12 premiers hex du SHA-256 du GLB au moment du jugement (stale-guard).")]
    public string glbSha256Prefix;
    /// <summary>Part de hauteur réellement atteinte au jugement.</summary>
    [Tooltip("Fraction de hauteur réellement atteinte par l'ancre au moment de la compilation.")]
    public float achievedFraction;
    /// <summary>Azimut du cap avant (°) au jugement.</summary>
    [Tooltip("Azimut du cap avant (degrés) au moment de la compilation — repère du gate d'encre.")]
    public float capAzimuth;
    /// <summary>Bouche éteinte par défaut (bec/museau).</summary>
    [Tooltip("Bouche éteinte par défaut (bec ou museau) — contrat d'ancre de la pipeline.")]
    public bool boucheEteinteParDefaut;
}
