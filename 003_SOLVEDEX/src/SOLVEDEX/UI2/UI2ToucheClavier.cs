using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    // Une touche du clavier virtuel. Elle dit sa case;
    // le controleur choisit caractere, verrou, retour ou abandon.
    [DisallowMultipleComponent]
    public sealed class UI2ToucheClavier : MonoBehaviour
    {
        public enum Genre
        {
            Caractere,
            Majuscule,
            Espace,
            Effacer,
            Annuler,
            Valider,

            // Les touches des extrémités de la dernière rangée:
            // pages ou langues, selon la disposition posée.
            Page,
        }

        public Genre genre = Genre.Caractere;

        public UI2ButtonStyle style;
        public TextMeshProUGUI lettre;

        // Position de la touche sur la grille,
        // avec sa largeur en cases.
        public int cellule;
        public int largeurEnCellules = 1;

        // Le caractère brut, en capitale (`'\0'` s'il n'y en a pas).
        private char brut;
        public char Brut => brut;

        // Traits d'état sous la touche: allumés pour une majuscule
        // active ou un verrou, le trait épaissi pour un verrou.
        public Image temoin;
        public Image temoinVerrou;

        // L'entrée qui porte les interactions du bouton.
        public Selectable Entree => style != null ? style.GetComponent<Selectable>() : null;

        // Une touche sans caractère est masquée.
        public bool EstVivante => gameObject.activeSelf;

        // Pose le caractère d'une touche, ou la masque
        // s'il est `'\0'`.
        public void PoserLeCaractere(char capitale, bool majuscules)
        {
            brut = capitale;
            bool utile = capitale != '\0';
            // SetActive is called only on a change, which avoids redundant enable or disable
            // messages.
            if (gameObject.activeSelf != utile) gameObject.SetActive(utile);
            if (utile) PoserLaCasse(majuscules);
        }

        public void PoserLaCasse(bool majuscules)
        {
            // Only character keys with a character show a letter. Special keys keep their own
            // label.
            if (genre != Genre.Caractere || lettre == null || brut == '\0') return;
            lettre.text = UI2DispositionClavier.Frappe(brut, majuscules).ToString();
        }

        // Le caractère de cette frappe, ou `'\0'` s'il n'y en a pas.
        public char Frappe(bool majuscules) =>
            brut != '\0' ? UI2DispositionClavier.Frappe(brut, majuscules) : '\0';

        // Une frappe refusée: on dessine le refus du bouton.
        public void Refuser()
        {
            if (style != null) style.Refuse();
        }

        // Témoins allumés pour majuscule ou verrou, trait doublé pour verrou.
        public void PoserLaBascule(bool haute, bool verrouillee)
        {
            bool allume = haute || verrouillee;
            if (temoin != null)
            {
                if (temoin.enabled != allume) temoin.enabled = allume;
                // The bar is 4 units tall, or 8 when the lock is on. The height is written only
                // when it differs from that.
                float epaisseur = 4f * (verrouillee ? 2f : 1f);
                if (!Mathf.Approximately(temoin.rectTransform.sizeDelta.y, epaisseur))
                    temoin.rectTransform.sizeDelta = new Vector2(
                        temoin.rectTransform.sizeDelta.x, epaisseur);
            }
            // The lock bar lights with either state, not only when locked.
            if (temoinVerrou != null && temoinVerrou.enabled != allume)
                temoinVerrou.enabled = allume;
        }
    }
}
