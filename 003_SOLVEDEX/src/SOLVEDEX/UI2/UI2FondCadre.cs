using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le fond graphe du bandeau derriere un dialogue non plein ecran.
    /// </summary>
    public sealed class UI2FondCadre : MonoBehaviour
    {
        public const string NomDuDebord = "FondDebord";
        /// <summary>
        /// Only a fully opaque painted background gets an overscan extension; a fade or
        /// translucency excludes it when Poser runs.
        /// </summary>
        public const float OpaciteMinimale = 0.999f;

        [SerializeField] private RectTransform surbalaye;
        [SerializeField] private Image debord;
        private bool debordVisible;
        private UI2HoteDEcran hoteDEcran;

        /// <summary>Fond opaque loge dans l'overscan, null s'il doit rester le plein ecran.</summary>
        public Image Debord { get { return debord; } }

        public static bool Poser(UI2MenuBase ecran, RectTransform surbalaye)
        {
            return ecran != null && PoserSurLeFond(ecran.fond, ecran.fondEstUnAplat, surbalaye);
        }

        /// <summary>
        /// Loge un `UI2FondCadre` et un debord sur un fond peint, sans
        /// `UI2MenuBase` : io et hub sont des vues, la meme regle les sert.
        /// </summary>
        public static bool PoserSurLeFond(Image fond, bool fondEstUnAplat, RectTransform surbalaye)
        {
            if (fond == null || surbalaye == null)
            {
                return false;
            }
            if (fondEstUnAplat || fond.sprite == null
                || fond.color.a < OpaciteMinimale)
            {
                return false;
            }
            // Le debord doit entrer a l'identique dans le rect peint : les dixiemes
            // comptent, et un fond en pourcentage ne porte pas de coordonnees sur.
            RectTransform fondLoge = fond.rectTransform;
            // Only a background stretched to its full parent qualifies, since offsets within
            // anchors in percent cannot be copied exactly to the overscan.
            if (fondLoge.anchorMin != Vector2.zero || fondLoge.anchorMax != Vector2.one)
            {
                return false;
            }
            if (!UI2Build.FitInsideOverscan(fondLoge, surbalaye))
            {
                return false;
            }
            RectTransform parent = fondLoge.parent as RectTransform;
            // Looking the extension up by name makes repeated calls reuse one image rather than
            // stack copies.
            Transform deja = parent != null ? parent.Find(NomDuDebord) : null;
            Image debord = deja != null ? deja.GetComponent<Image>() : null;
            if (debord == null)
            {
                debord = UI2Build.CreateImage(NomDuDebord, parent,
                    fond.color, fond.sprite);
                UI2Build.Stretch(debord.rectTransform);
                // Index 0 puts the extension behind every sibling, the background included.
                debord.transform.SetSiblingIndex(0);
            }
            // Suit le fond a chaque pose : le fondu parcourt son alpha, et le
            // decor vit, comme le revendique la doctrine du fond.
            debord.sprite = fond.sprite;
            debord.color = fond.color;
            debord.material = fond.material;
            debord.type = Image.Type.Simple;
            debord.preserveAspect = false;
            debord.raycastTarget = false;
            // Starts hidden; Accorder, called from Lier, turns it on only when the overscan rect
            // has moved or been scaled.
            debord.enabled = false;
            UI2FondCadre suiveur = fond.GetComponent<UI2FondCadre>();
            if (suiveur == null)
            {
                suiveur = fond.gameObject.AddComponent<UI2FondCadre>();
            }
            suiveur.Lier(surbalaye, debord);
            return true;
        }

        public void Lier(RectTransform surbalayeLie, Image debordLie)
        {
            surbalaye = surbalayeLie;
            debord = debordLie;
            // Cached so that Accorder writes enabled only when the state changes.
            debordVisible = debord != null && debord.enabled;
            Accorder();
        }

        public bool Accorder()
        {
            if (debord == null)
            {
                return false;
            }
            // The extension shows only while the overscan rect is shifted or scaled away from
            // identity; the squared thresholds allow for float noise.
            bool visible = surbalaye != null
                && (surbalaye.anchoredPosition.sqrMagnitude > 0.0001f
                    || (surbalaye.localScale - Vector3.one).sqrMagnitude > 0.000001f);
            if (visible != debordVisible)
            {
                debordVisible = visible;
                debord.enabled = visible;
            }
            return visible;
        }

        private void LateUpdate()
        {
            // Un hub recule sous un io qui se pose, hors du champ de reprise :
            // son debord suivait la manoeuvre et restait pose, le doublon
            // exhibe sous l'io.
            if (hoteDEcran.EstCache(this))
            {
                return;
            }
            Accorder();
        }

        private void OnDisable()
        {
            if (debord != null && debordVisible)
            {
                debordVisible = false;
                debord.enabled = false;
            }
        }
    }
}
