using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Le panneau des chiffres d'un mode sur la carte d'inspection ; l'écran l'allume ou l'éteint.</summary>
    public sealed class UI2StatsPanneau : MonoBehaviour
    {
    }
}
