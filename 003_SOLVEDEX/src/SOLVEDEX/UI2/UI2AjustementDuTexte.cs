using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Le texte d'une pastille ne sort jamais de la pastille : il réduit son corps quand il
    // déborde. `corps` est le corps voulu par l'appelant, jamais celui relu sur l'instance.
    public static class UI2AjustementDuTexte
    {
        public static void Ajuster(TMP_Text texte, float corps, float utile, float plancher)
        {
            if (texte == null)
            {
                return;
            }

            // The caller's size is set first, so a text that shrank earlier grows back when it
            // fits again.
            texte.fontSize = corps;
            if (utile <= 0f || string.IsNullOrEmpty(texte.text))
            {
                return;
            }

            float demande = texte.GetPreferredValues(texte.text).x;
            if (demande > utile)
            {
                // Scales proportionally then floors, never below plancher: size 20, 100 available,
                // 125 needed gives 16.
                texte.fontSize = Mathf.Max(plancher, Mathf.Floor(corps * utile / demande));
            }
        }

        // La largeur dont dispose la pastille pour son texte : le rectangle du contenu net de
        // ses marges, des autres enfants actifs et de leurs espacements.
        public static float LargeurUtile(Component bouton, Transform pile)
        {
            RectTransform contenu = bouton != null ? bouton.transform.Find("Contenu") as RectTransform : null;
            if (contenu == null)
            {
                return 0f;
            }

            float utile = contenu.rect.width;
            HorizontalLayoutGroup pose = contenu.GetComponent<HorizontalLayoutGroup>();
            if (pose != null)
            {
                // Only the horizontal padding is removed; the label's own preferred width is not
                // subtracted, since it is the space being measured for.
                utile -= pose.padding.left + pose.padding.right;
            }

            int actives = 0;
            for (int i = 0; i < contenu.childCount; i++)
            {
                Transform enfant = contenu.GetChild(i);
                if (!enfant.gameObject.activeSelf)
                {
                    continue;
                }

                actives++;
                // Active children count toward spacing even when they are the label itself, so n
                // active children remove n - 1 gaps.
                if (enfant != pile)
                {
                    utile -= LayoutUtility.GetPreferredWidth((RectTransform)enfant);
                }
            }

            if (pose != null && actives > 1)
            {
                utile -= pose.spacing * (actives - 1);
            }

            // Can be negative when the other children already overflow; Ajuster then leaves the
            // size unchanged.
            return utile;
        }
    }
}
