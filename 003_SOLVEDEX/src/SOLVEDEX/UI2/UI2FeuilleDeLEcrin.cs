using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une feuille de l'Écrin : des lignes, un corps de texte et un pied,
    /// posés de haut en bas dans un panneau qui prend leur hauteur.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2FeuilleDeLEcrin : MonoBehaviour
    {
        public CanvasGroup groupe;
        public RectTransform panneau;
        public TextMeshProUGUI titre;
        public TextMeshProUGUI corps;
        public UI2ButtonStyle boutonFermer;
        public RectTransform pied;
        public bool fixe;
        public UI2RegionDeFocus region;
        public UI2LigneDeFeuille[] lignes = new UI2LigneDeFeuille[0];
        /// <summary>Le jour entre la dernière ligne et le pied.</summary>
        public float jourAuPied = 12f;
        public float tete = 64f;
        public float margeBas = 12f;
        public float jourEntreLignes = 6f;
        public float jourDeSeparation = 18f;
        public float margeCote = 12f;

        /// <summary>
        /// Pose la feuille et rend sa hauteur : la tête, les lignes à leurs
        /// sauts, le corps, le pied, puis la marge.
        /// </summary>
        public float MettreEnPage(bool separerLaDerniere)
        {
            if (panneau == null) return 0f;
            float dessous = tete;
            // The last active row is found first, so that only the gap before it can be widened
            // into a separator.
            int derniere = -1;
            for (int i = 0; i < lignes.Length; i++)
            {
                if (lignes[i] != null && lignes[i].gameObject.activeSelf) derniere = i;
            }
            bool guesFirst = true;
            for (int i = 0; i < lignes.Length; i++)
            {
                UI2LigneDeFeuille ligne = lignes[i];
                if (ligne == null || !ligne.gameObject.activeSelf) continue;
                // Gaps go between active rows only; inactive or null rows add no space.
                if (!guesFirst)
                {
                    dessous += separerLaDerniere && i == derniere ? jourDeSeparation : jourEntreLignes;
                }
                guesFirst = false;
                RectTransform rt = (RectTransform)ligne.transform;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -dessous);
                dessous += rt.sizeDelta.y;
            }
            if (corps != null && corps.gameObject.activeSelf)
            {
                float largeur = corps.rectTransform.sizeDelta.x;
                // The body keeps its width and takes its wrapped text height, rounded up.
                float hauteur = Mathf.Ceil(corps.GetPreferredValues(corps.text, largeur, 0f).y);
                corps.rectTransform.sizeDelta = new Vector2(largeur, hauteur);
                corps.rectTransform.anchoredPosition = new Vector2(
                    corps.rectTransform.anchoredPosition.x, -dessous);
                dessous += hauteur;
            }
            if (pied != null && pied.gameObject.activeSelf)
            {
                dessous += jourAuPied;
                pied.anchoredPosition = new Vector2(pied.anchoredPosition.x, -dessous);
                dessous += pied.sizeDelta.y;
            }
            dessous += margeBas;
            panneau.sizeDelta = new Vector2(panneau.sizeDelta.x, dessous);
            return dessous;
        }
    }
}
