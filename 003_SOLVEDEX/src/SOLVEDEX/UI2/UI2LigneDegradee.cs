using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Ligne degradee sous un texte major du ViewerQG : elle repere
    /// d'un coup d'oeil le titre ou l'en-tete actif.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2LigneDegradee : MonoBehaviour
    {
        /// <summary>
        /// Geometrie de la ligne. <c>Adaptatif</c> prend la place libre apres
        /// le texte jusqu'a la borne droite et se cache quand il en reste trop
        /// peu ; les autres modes suivent la largeur rendue du texte.
        /// </summary>
        public enum Mode { Titre, Discret, Adaptatif, Onglet, Filtre, Rail }

        /// <summary>
        /// Tag written in the warning logged when the adaptive mode has no target text.
        /// </summary>
        public const string CibleAbsenteTag = "UI2_LIGNE_SANS_CIBLE";

        /// <summary>La hauteur fixe du soulignement d'un filtre actif.</summary>
        public const float HauteurDuSoulignementDeFiltre = 20f;
        /// <summary>La marge apres un onglet (mode Onglet).</summary>
        public const float MargeDuSoulignementDOnglet = 23f;
        /// <summary>
        /// Le decalage vertical fixe d'un soulignement sous sa cible.
        /// </summary>
        public const float DecalageDuSoulignementSousLaCible = -6f;
        public const float DouceurDuSoulignementDeFiltre = 0.24f;
        /// <summary>
        /// Les recalculs apres activation : le rendu du texte peut encore
        /// valoir 0 au premier passage, on rejoue donc pendant quelques frames.
        /// </summary>
        public const int FramesDeRecalcul = 3;

        [Header("Ce qui pilote la ligne")]
        public TextMeshProUGUI cible;
        public Image trait;
        public Image eclat;

        [Header("Geometrie")]
        public Mode mode = Mode.Titre;

        /// <summary>
        /// Le bord droit de la colonne, en coordonnees de la ligne. Le mode
        /// adaptatif cale la ligne dessus.
        /// </summary>
        public float borneDroite;
        public float espacementApresTexte = 24f;
        public float margeAutourDuTexte;
        public float longueur = 300f;
        public float longueurMini = 48f;
        public float decalageEncreEclat;
        /// <summary>
        /// Largeur maximale de l'eclat, en unites du canevas, quand
        /// <see cref="plafondEclat"/> n'en donne pas.
        /// </summary>
        public const float EclatLargeurMax = 220f;
        public const float EclatLargeurMaxFiltre = 92f;
        public float plafondEclat;
        public float PlafondEffectif =>
            plafondEclat > 0f ? plafondEclat : EclatLargeurMax;

        /// <summary>
        /// Hauteur de l'eclat rapportee a la hauteur de la ligne.
        /// </summary>
        public const float EclatHauteurRelative = 2.4f;

        private int framesRestantes = FramesDeRecalcul;

        private void OnEnable()
        {
            // Each enable restarts the frame count, since the text width may still be 0 on the
            // first pass.
            framesRestantes = FramesDeRecalcul;
            Recalculer();
        }

        private void LateUpdate()
        {
            // After the last recompute frame LateUpdate does nothing until the next enable.
            if (framesRestantes <= 0) return;
            framesRestantes--;
            Recalculer();
        }

        /// <summary>Appele par l'atelier apres tout changement de texte.</summary>
        public void Recalculer()
        {
            RectTransform rect = transform as RectTransform;
            if (rect == null) return;

            // The adaptive mode sets its own position and size and does not resize the glow.
            if (mode == Mode.Adaptatif)
            {
                RecalculerAdaptatif(rect);
                return;
            }

            if (cible != null)
            {
                float largeurRendue = LargeurRendue(cible);
                // A width of 0 means the text is not laid out yet; the earlier size is kept until
                // a later frame.
                if (largeurRendue > 0f)
                {
                    rect.sizeDelta = new Vector2(
                        Mathf.Max(longueurMini, largeurRendue + 2f * margeAutourDuTexte),
                        rect.sizeDelta.y);
                    RecentrerSurLaCible(rect, largeurRendue);
                }
            }

            AjusterLEclat(rect);
        }

        /// <summary>
        /// Pose le centre de la ligne sur celui du texte qu'elle souligne, en
        /// tenant compte de l'alignement horizontal.
        ///
        /// Ne change rien quand il manque la ligne, son parent, sa cible, une
        /// largeur rendue, ou quand l'ancrage horizontal de la ligne n'est pas
        /// un point.
        /// </summary>
        public static void RecentrerSurLaCible(RectTransform rect, TextMeshProUGUI cible,
                                               float largeurRendue)
        {
            if (rect == null || cible == null || largeurRendue <= 0f) return;
            RectTransform parent = rect.parent as RectTransform;
            // Only a point anchor is handled; with stretched anchors anchoredPosition would not
            // place the centre this way.
            if (parent == null || Mathf.Abs(rect.anchorMin.x - rect.anchorMax.x) > 0.0001f) return;

            RectTransform r = cible.rectTransform;
            // Left-aligned by default: the centre is half the rendered width from the left edge,
            // which differs from the rect centre when the text is shorter.
            float centreLocal = r.rect.xMin + largeurRendue * 0.5f;
            HorizontalAlignmentOptions alignement = cible.horizontalAlignment;
            if (alignement == HorizontalAlignmentOptions.Center)
            {
                centreLocal = r.rect.center.x;
            }
            else if (alignement == HorizontalAlignmentOptions.Right)
            {
                centreLocal = r.rect.xMax - largeurRendue * 0.5f;
            }
            Vector3 centre = r.TransformPoint(new Vector3(centreLocal, 0f, 0f));
            float x = parent.InverseTransformPoint(centre).x;
            float debut = parent.rect.xMin + rect.anchorMin.x * parent.rect.width;
            // anchoredPosition is measured at the pivot, so the centre is shifted by (0.5 -
            // pivot.x) of the width.
            rect.anchoredPosition = new Vector2(x - debut - (0.5f - rect.pivot.x) * rect.sizeDelta.x,
                rect.anchoredPosition.y);
        }

        private void RecentrerSurLaCible(RectTransform rect, float largeurRendue)
        {
            RecentrerSurLaCible(rect, cible, largeurRendue);
        }

        /// <summary>
        /// Le passage pur du mode adaptatif : la ligne commence après le texte
        /// et l'espacement, et finit à la borne droite.
        ///
        /// <paramref name="longueur"/> vaut 0 quand la place restante est
        /// plus courte que <paramref name="longueurMini"/>.
        /// </summary>
        public static void CalculerAdaptatif(float xDuLibelle, float largeurRendue,
                                             float espacement, float borneDroite,
                                             float longueurMini,
                                             out float x, out float longueur)
        {
            x = xDuLibelle + largeurRendue + espacement;
            longueur = borneDroite - x;
            // Too little room gives length 0, which hides the line. For example label at 0, width
            // 200, spacing 24, right bound 260: x 224, length 36, under 48, so 0.
            if (longueur < longueurMini) longueur = 0f;
        }

        private void RecalculerAdaptatif(RectTransform rect)
        {
            if (cible == null)
            {
                Debug.LogWarning("[" + "SOLVEDEX" + "UI2] " + CibleAbsenteTag
                    + " ligne=" + name + " consequence=longueur-autoree-conservee", this);
                return;
            }

            CalculerAdaptatif(
                cible.rectTransform.anchoredPosition.x,
                LargeurRendue(cible), espacementApresTexte, borneDroite,
                longueurMini, out float x, out float longueur);
            bool place = longueur > 0f;

            // The line hides itself when there is no room; as Recalculer does nothing on an
            // inactive object, it shows again only once re-enabled.
            if (rect.gameObject.activeSelf != place) rect.gameObject.SetActive(place);
            if (!place) return;

            rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
            rect.sizeDelta = new Vector2(longueur, rect.sizeDelta.y);
        }

        /// <summary>
        /// La largeur rendue du texte ; 0 si absent.
        /// </summary>
        public static float LargeurRendue(TextMeshProUGUI label)
        {
            if (label == null) return 0f;
            // Forces the mesh to rebuild so preferredWidth matches the current text rather than
            // the previous frame's.
            label.ForceMeshUpdate(false, false);
            return label.preferredWidth;
        }

        private void AjusterLEclat(RectTransform rect)
        {
            if (eclat == null) return;
            eclat.preserveAspect = true;

            RectTransform rectEclat = eclat.rectTransform;
            // L'éclat est posé en pixels absolus centrés : ses ancres et son
            // pivot restent au centre.
            rectEclat.anchorMin = new Vector2(0.5f, 0.5f);
            rectEclat.anchorMax = new Vector2(0.5f, 0.5f);
            rectEclat.pivot = new Vector2(0.5f, 0.5f);

            Vector2 boite = TailleResolue(rect);
            // The glow takes the line's width up to the cap and 2.4 times its height. For example
            // a 300 by 10 line gives 220 by 24.
            rectEclat.sizeDelta = new Vector2(Mathf.Min(boite.x, PlafondEffectif),
                boite.y * EclatHauteurRelative);
            rectEclat.anchoredPosition = new Vector2(
                0f, -decalageEncreEclat * HauteurRendueDeLEclat(rectEclat.sizeDelta, eclat.sprite));
        }

        /// <summary>
        /// La hauteur d'encre d'un éclat réellement dessiné dans sa boîte.
        /// L'image préserve l'aspect, donc une boîte large et basse laisse sa
        /// hauteur à la pièce.
        /// </summary>
        public static float HauteurRendueDeLEclat(Vector2 boite, Sprite piece)
        {
            if (piece == null || piece.rect.width <= 0f || piece.rect.height <= 0f)
                return boite.y;
            float aspect = piece.rect.width / piece.rect.height;
            // With aspect kept, a wide low box is limited by width. For example a 4:1 sprite in a
            // 220 by 24 box draws 55 high? No: 220/4 is 55, above 24, so 24 is returned.
            float largeurFaute = boite.x / aspect;
            return Mathf.Min(boite.y, largeurFaute);
        }

        /// <summary>
        /// La boîte au moment où le calcul s'exécute : le rectangle quand il a
        /// une taille, sizeDelta sinon.
        /// </summary>
        public static Vector2 TailleResolue(RectTransform rect)
        {
            if (rect == null) return Vector2.zero;
            Rect boite = rect.rect;
            // Before the first layout the rect can be 0 wide, so sizeDelta is used instead.
            float largeur = boite.width > 0.01f ? boite.width : rect.sizeDelta.x;
            float hauteur = boite.height > 0.01f ? boite.height : rect.sizeDelta.y;
            return new Vector2(largeur, hauteur);
        }
    }
}
