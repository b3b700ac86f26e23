using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une ligne de set de la boutique : l'art du theme en fond, la rangee de cartes, le titre, la
    /// recette, la remise, le prix et le geste d'achat.
    /// </summary>
    public sealed class UI2RangeeDeSet : MonoBehaviour
    {
        public RectTransform cartes;

        public Image artDuTheme;

        public TextMeshProUGUI titre;

        public TextMeshProUGUI sousTitre;
        public TextMeshProUGUI auLieuDe;

        public GameObject blocAuLieuDe;

        public GameObject chipRemise;

        public TextMeshProUGUI remise;

        public UI2ButtonStyle boutonSet;

        public Image deviseDuSet;

        public TextMeshProUGUI prixDuSet;

        public TextMeshProUGUI verbeDuGeste;

        public GameObject possede;

        /// <summary>
        /// Not serialized: set at runtime when the row is filled, so it is empty on a freshly
        /// instantiated prefab.
        /// </summary>
        [System.NonSerialized]
        public string setId;

        /// <summary>
        /// Runtime-only state, never saved with the prefab.
        /// </summary>
        [System.NonSerialized]
        public bool medaillonEteint;
    }
}
