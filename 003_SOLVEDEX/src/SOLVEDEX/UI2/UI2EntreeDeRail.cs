using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une entrée du rail : le glyphe plat de la famille, la PILULE jaune de
    /// l'entrée active, le libellé accolé à l'entrée active (ou à toutes, sur le
    /// compact), le point « nouveau ». Le clic est câblé sur le bouton nu ; l'état
    /// est posé par l'interface.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2EntreeDeRail : MonoBehaviour
    {
        public string famille;
        public UI2ButtonStyle bouton;

        [Tooltip("La pilule jaune de l'entrée active.")]
        public GameObject pilule;

        public Image glyphe;
        public TextMeshProUGUI libelle;
        public GameObject point;
        public CanvasGroup groupe;

        /// <summary>
        /// L'état de l'entrée : la pilule jaune si elle est active ; le libellé à
        /// toutes les entrées sur le compact, à la seule entrée active sur le large.
        /// </summary>
        public void PoserLEtat(bool active, bool libellePermanent)
        {
            if (pilule != null && pilule.activeSelf != active) { pilule.SetActive(active); }
            // On the compact layout every label stays visible; on the wide one only the active
            // entry's label does.
            bool montre = libellePermanent || active;
            if (libelle != null && libelle.gameObject.activeSelf != montre) { libelle.gameObject.SetActive(montre); }
            if (libelle != null)
            {
                // le libellé reste à l'encre, sur la pilule comme ailleurs ; seule
                // l'entrée active passe en gras
                libelle.color = active ? UI2Clair.Encre : UI2Clair.Encre;
                // Bold is added or removed with bit operations so other font style flags on the
                // label are kept.
                libelle.fontStyle = active ? libelle.fontStyle | FontStyles.Bold : libelle.fontStyle & ~FontStyles.Bold;
            }
        }

        public void PoserLeNouveau(bool nouveau)
        {
            if (point != null && point.activeSelf != nouveau) { point.SetActive(nouveau); }
        }
    }
}
