using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Constructeur §12.12.15 Point 1 — la hauteur VIVANTE d'une modale (`UI2ModaleHauteurVivante`).
    ///
    /// Contrat §12.12.2 capacité 14 : la hauteur d'une carte se re-dérive de la hauteur du contenu AU LAYOUT,
    /// jamais mémorisée au montage.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ModaleHauteurVivante : MonoBehaviour
    {
        /// <summary>
        /// A value of zero or more pins the card's top edge that far from the screen top; any
        /// negative value keeps the card centred.
        /// </summary>
        [Tooltip("Bord haut FIXE (depuis le haut de l ecran) d une modale a en-tete hors carte ; negatif = carte centree.")]
        public float hautFixe = -1f;
        [Tooltip("UIFIX2 : le bord haut peut remonter jusqu a cette cote pour que la carte ne sorte pas de l ecran ; negatif = jamais.")]
        public float hautFixeMinimum = -1f;
        [Tooltip("La carte dont la hauteur se re-derive.")]
        public RectTransform cartouche;
        [Tooltip("La zone de contenu (pivot haut-centre) dont la hauteur reelle est relue.")]
        public RectTransform contenu;
        [Tooltip("Ce que la carte mesure HORS contenu (en-tete, corps, blancs, pied) : pose par la fabrique.")]
        public float hauteurHorsContenu;
        [Tooltip("L invite (keycap) hors carte, reposee sous la carte a chaque changement ; nulle si l invite vit dans la carte.")]
        public RectTransform invite;
        [Tooltip("REPASSE-2g tour 4 (CONNEXION) : l invite reste SOUS la carte meme quand la regle de hauteur l enverrait au coin.")]
        public bool inviteSousLaCarte;
        [Tooltip("L1 ui-mobile : hauteur maximale de la carte (unités de la carte) ; negatif = aucune (PC).")]
        public float hauteurMax = -1f;
        [Tooltip("L1 ui-mobile : la fenetre defilante du contenu sous plafond ; nulle = pas de plafond.")]
        public RectTransform fenetre;
        /// <summary>
        /// Last content height applied; -1 forces the next pass to re-derive, since no real height
        /// is negative.
        /// </summary>
        private float derniere = -1f;
        private void OnEnable()
        {
            // Re-éveil ou édition : la prochaine passe re-dérive, fût-ce à l'identique.
            derniere = -1f;
        }

        /// <summary>
        /// Runs after Update so the height follows content changed during this frame.
        /// </summary>
        private void LateUpdate()
        {
            Rederiver();
        }

        /// <summary>
        /// La hauteur RÉELLE du contenu, relue sur ses enfants actifs (somme + padding + espacements si une
        /// VerticalLayoutGroup le gère ; sinon read-extent vertical). Pure pour le layout standard.
        /// </summary>
        public float HauteurDuContenu()
        {
            if (contenu == null)
            {
                return 0f;
            }
            // Without a VerticalLayoutGroup the height is the lowest child edge instead of a sum.
            contenu.TryGetComponent<VerticalLayoutGroup>(out VerticalLayoutGroup empileur);
            float somme = 0f;
            int visibles = 0;
            for (int index = 0; index < contenu.childCount; index++)
            {
                RectTransform enfant = contenu.GetChild(index) as RectTransform;
                // Inactive children and those ignoring layout take no space, matching what the
                // layout group itself stacks.
                if (enfant == null || !enfant.gameObject.activeSelf)
                {
                    continue;
                }
                if (enfant.TryGetComponent<LayoutElement>(out LayoutElement element) && element.ignoreLayout)
                {
                    continue;
                }
                if (empileur != null)
                {
                    // Controlled heights come from the preferred size; otherwise the child's own
                    // sizeDelta is used as is.
                    float preferee = empileur.childControlHeight ? LayoutUtility.GetPreferredHeight(enfant) : enfant.sizeDelta.y;
                    somme += preferee;
                }
                else
                {
                    // Distance from the content's top (top-centre pivot) to the child's bottom
                    // edge: a child at y = -40, 100 high, pivot 0.5, ends at 90.
                    float bas = -enfant.anchoredPosition.y + enfant.rect.height * enfant.pivot.y;
                    somme = Mathf.Max(somme, bas);
                }
                visibles++;
            }

            if (empileur != null)
            {
                // Spacing counts only between visible children: three children with spacing 10 add
                // 20, and an empty content adds none.
                somme += empileur.padding.top + empileur.padding.bottom + (Mathf.Max(0, visibles - 1) * empileur.spacing);
            }
            return somme;
        }

        /// <summary>Re-dérive la hauteur de la carte depuis le contenu RÉEL. Retourne vrai si la hauteur a bougé.</summary>
        public bool Rederiver()
        {
            if (cartouche == null || contenu == null)
            {
                return false;
            }
            float etendue = HauteurDuContenu();
            // Changes under one unit are ignored so layout jitter does not resize the card every
            // frame.
            if (Mathf.Abs(etendue - derniere) < 1f)
            {
                return false;
            }
            derniere = etendue;
            contenu.sizeDelta = new Vector2(contenu.sizeDelta.x, etendue);
            // Example: 150 outside the content plus 163 of content is 313, rounded up to 320.
            float hauteur = ArrondirAuPas(hauteurHorsContenu + etendue);
            if (fenetre != null && hauteurMax > 0f)
            {
                // With a cap the window gets what remains after the fixed parts, and the content
                // scrolls inside it.
                hauteur = HauteurPlafonnee(hauteurHorsContenu, etendue, hauteurMax);
                fenetre.sizeDelta = new Vector2(fenetre.sizeDelta.x, hauteur - hauteurHorsContenu);
                if (fenetre.TryGetComponent<RectMask2D>(out RectMask2D cache))
                {
                    // 24 unités de fondu entre le contenu et le pied quand il déborde.
                    cache.softness = new Vector2Int(0, hauteur - hauteurHorsContenu < etendue - 0.5f ? Mathf.RoundToInt(24f) : 0);
                }
            }
            cartouche.sizeDelta = new Vector2(cartouche.sizeDelta.x, hauteur);
            if (hautFixe >= 0f)
            {
                // Converts a distance from the screen top into a centre-anchored position: the
                // card's centre sits half its height below the held top edge.
                cartouche.anchoredPosition = new Vector2(cartouche.anchoredPosition.x, UI2Build.ReferenceResolution.y * 0.5f - HautTenu(hautFixe, hautFixeMinimum, cartouche.sizeDelta.y) - cartouche.sizeDelta.y * 0.5f);
            }
            if (invite != null)
            {
                PoserLInviteSousLaCarte(cartouche, invite, inviteSousLaCarte);
            }
            return true;
        }

        /// <summary>Remet la garde à zéro, re-dérive et repose l'invite. À brancher sur le semis de contenu.</summary>
        public bool Reposer()
        {
            // Resets the guard so even an unchanged height is re-applied and the prompt placed
            // again.
            derniere = -1f;
            return Rederiver();
        }

        /// <summary>La prise TENUE d'un bord haut fixe : le coin haut de la carte ne sort jamais de l'écran.</summary>
        public static float HautTenu(float hautFixe, float minimum, float hauteur)
        {
            // A negative minimum disables holding: the top stays fixed even if the card runs off
            // the bottom.
            if (minimum < 0f)
            {
                return hautFixe;
            }
            // Overflow past a 32-unit margin at the bottom of the reference height; the top moves
            // up by that amount but never above the minimum.
            float depassement = hautFixe + hauteur - (UI2Build.ReferenceResolution.y - 32f);
            return depassement <= 0f ? hautFixe : Mathf.Max(minimum, hautFixe - depassement);
        }

        /// <summary>La hauteur de la carte sous plafond : le plafond ne COUPE jamais l'en-tête.</summary>
        public static float HauteurPlafonnee(float horsContenu, float contenuReel, float plafond)
        {
            float hauteur = ArrondirAuPas(horsContenu + Mathf.Max(0f, contenuReel));
            if (plafond <= 0f)
            {
                return hauteur;
            }
            // The result never drops below the height outside the content, so a cap smaller than
            // the header does not cut it.
            return Mathf.Max(horsContenu, Mathf.Min(hauteur, plafond));
        }

        /// <summary>
        /// L'arrondi de hauteur de la fabrique : arrondi au pas de 8 supérieur. La règle est pure, la preuve la relit.
        /// </summary>
        public static float ArrondirAuPas(float valeur)
        {
            // Example: 313 becomes 320, and 320 stays 320.
            return Mathf.Ceil(valeur / 8f) * 8f;
        }

        /// <summary>
        /// L'invite (keycap §12.3 « Échap pour fermer ») posée SOUS la carte, réancrée à chaque changement de
        /// hauteur. Sous la carte tant qu'elle reste au-dessus de la marge de bord ; sinon l'invite bascule au
        /// coin bas-gauche de l'écran.
        /// </summary>
        public static void PoserLInviteSousLaCarte(RectTransform cartouche, RectTransform invite)
        {
            PoserLInviteSousLaCarte(cartouche, invite, false);
        }

        /// <summary>
        /// Variante qui peut forcer le rangement sous la carte.
        ///
        /// La version par défaut BASCULE l'invite au coin bas-gauche de l'écran dès que la carte touche le
        /// bout d'écran. `forcer=vrai` neutralise la bascule et garde l'invite sous la carte, MÊME SI la carte
        /// touche l'écran.
        /// </summary>
        public static void PoserLInviteSousLaCarte(RectTransform cartouche, RectTransform invite, bool forcer)
        {
            if (cartouche == null || invite == null)
            {
                return;
            }
            float basCarte = cartouche.anchoredPosition.y - (cartouche.sizeDelta.y * cartouche.pivot.y);
            // The prompt's centre sits 32 units under the card plus 28 units, presumably half its
            // height.
            float posY = basCarte - 32f - 28f;
            // Bottom edge of the prompt measured from the screen bottom, used to test the 70-unit
            // edge margin.
            float basInvite = (UI2Build.ReferenceResolution.y * 0.5f) + posY - 28f;
            Vector2 centre = new Vector2(0.5f, 0.5f);
            if (forcer || basInvite >= 70f)
            {
                invite.anchorMin = centre;
                invite.anchorMax = centre;
                invite.pivot = centre;
                invite.anchoredPosition = new Vector2(cartouche.anchoredPosition.x, posY);
            }
            else
            {
                invite.anchorMin = Vector2.zero;
                invite.anchorMax = Vector2.zero;
                invite.pivot = centre;
                // Fallback: bottom-left corner, 64 units in from the left edge by the prompt's own
                // left side, 70 units up.
                invite.anchoredPosition = new Vector2(64f + invite.sizeDelta.x * 0.5f, 70f);
            }
        }
    }
}
