/*
 * Builds a temporary list of values in place of the button the player picked, on top of that
 * button's menu. Ouvrir first closes any list already open. It then stretches a transparent
 * overlay across the menu root. Poser adds a card, a clipped window and one cloned row per value,
 * and links the rows into a looping up/down navigation. A single static field tracks the open
 * list. Closing it clears that field, hands focus back to the source control and destroys the
 * overlay, and a chosen index reaches the caller only after that. Lists longer than the visible
 * limit get a ScrollRect and a UI2ListeDefilante, which scrolls to keep the keyboard or gamepad
 * selection in view.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Liste de valeurs visible dans le menu courant. Contrairement a une fenetre centree, elle reprend la place du bouton que le joueur a choisi et ne cache ni le titre, ni les commandes, ni la hierarchie.</summary>
    public sealed class UI2ListeDeChoix : MonoBehaviour
    {
        public const string Tag = "UI2_LISTE_DE_CHOIX";
        /// <summary>
        /// At most this many rows are shown at once. Any list with more values gets a vertical
        /// ScrollRect in Poser.
        /// </summary>
        public const int ValeursVisibles = 6;
        public static UI2ListeDeChoix Ouverte
        {
            // Unity's overloaded null check makes a destroyed list compare equal to null, so a
            // stale static reference is reported as no open list.
            get { return ouverte != null && ouverte.gameObject != null ? ouverte : null; }
        }

        /// <summary>
        /// The one list open across all screens. Ouvrir sets it, and both Fermer and OnDisable
        /// clear it only when it still points at this instance.
        /// </summary>
        private static UI2ListeDeChoix ouverte;
        /// <summary>
        /// Caller's callback, which receives the chosen index. Fermer clears it, so Choisir keeps a
        /// copy before closing.
        /// </summary>
        private Action<int> choisir;
        /// <summary>
        /// The control that opened the list. Fermer gives focus back to it when asked to and when
        /// it is still active in the hierarchy.
        /// </summary>
        private Selectable commande;
        private readonly List<Selectable> items = new List<Selectable>();
        private Tween entree;

        /// <summary>Nombre de valeurs de la liste ouverte, garde verifiable hors partie.</summary>
        public int NombreDeValeurs { get { return items.Count; } }

        /// <summary>Ferme la liste qui est ouverte, s'il y en a une. Elle detient le focus, elle doit le rendre.</summary>
        public static bool FermerLOuverte()
        {
            UI2ListeDeChoix ouverte = Ouverte;
            if (ouverte == null)
            {
                return false;
            }
            ouverte.Fermer(true);
            return true;
        }

        public static UI2ListeDeChoix Ouvrir(UI2ButtonStyle source, IList<string> valeurs, int courante, Action<int> choisir, UI2Surface carte)
        {
            // The previous list is closed before the arguments are checked, so a call with empty
            // values or a missing callback still leaves no list open.
            FermerLOuverte();
            if (source == null || valeurs == null || valeurs.Count == 0 || choisir == null)
            {
                return null;
            }

            // The overlay is parented to the nearest UI2MenuBase, so it covers only that screen. A
            // button outside any menu gets no list.
            UI2MenuBase menu = source.GetComponentInParent<UI2MenuBase>();
            RectTransform racineEcran = menu != null ? menu.transform as RectTransform : null;
            RectTransform repere = source.transform as RectTransform;
            if (racineEcran == null || repere == null)
            {
                return null;
            }

            GameObject recouvrement = new GameObject("ListeDeChoix", typeof(RectTransform)) { layer = source.gameObject.layer };
            RectTransform recouvrementRect = (RectTransform)recouvrement.transform;
            recouvrementRect.SetParent(racineEcran, false);
            // The overlay is stretched over the whole menu and made the last sibling, so it draws
            // above everything else and is first to receive raycasts.
            recouvrementRect.anchorMin = Vector2.zero;
            recouvrementRect.anchorMax = Vector2.one;
            recouvrementRect.offsetMin = recouvrementRect.offsetMax = Vector2.zero;
            recouvrementRect.SetAsLastSibling();

            UI2ListeDeChoix liste = recouvrement.AddComponent<UI2ListeDeChoix>();
            liste.Poser(source, repere, racineEcran, valeurs, courante, choisir, carte);
            // The static reference is set only after Poser has finished building the list.
            ouverte = liste;
            Debug.Log("[BBBUI2] " + Tag + " ouverte valeurs=" + valeurs.Count + " courante=" + courante + " ecran=" + (menu != null ? menu.ScreenName : "(aucun)"));
            return liste;
        }

        private void Poser(UI2ButtonStyle source, RectTransform repere, RectTransform racine, IList<string> valeurs, int courante, Action<int> choix, UI2Surface peau)
        {
            choisir = choix;
            commande = source.GetComponent<Selectable>();

            // A fully transparent image that still receives raycasts, so a click anywhere outside
            // the card hits the overlay's own button.
            Image voile = gameObject.AddComponent<Image>();
            voile.color = new Color(0, 0, 0, 0);
            voile.raycastTarget = true;
            Button voileBouton = gameObject.AddComponent<Button>();
            voileBouton.transition = Selectable.Transition.None;
            // With navigation off, keyboard or gamepad moves never land on the overlay itself.
            voileBouton.navigation = new Navigation { mode = Navigation.Mode.None };
            // Clicking outside closes the list without restoring focus.
            voileBouton.onClick.AddListener(() => Fermer(false));

            float largeurBouton = repere.rect.width;
            float hauteurBouton = repere.rect.height;
            const float interligne = 4f;
            const float marge = 8f;
            int valeursAffichees = Mathf.Min(ValeursVisibles, valeurs.Count);
            // For example, 6 visible rows of 40 give 6*40 + 5*4 = 260. The card adds the margin on
            // each side, making it 276 tall and 16 wider than the button.
            float hauteurListe = valeursAffichees * hauteurBouton + (valeursAffichees - 1) * interligne;

            RectTransform carteRect;
            if (peau != null)
            {
                // Cloning the skin surface keeps its background and components. All of its
                // children are then destroyed, and the loop runs backwards so indexes stay valid
                // while DestroyImmediate removes children in edit mode.
                GameObject clone = UnityEngine.Object.Instantiate(peau.gameObject, transform, false);
                clone.name = "Carte";
                for (int enfant = clone.transform.childCount - 1; enfant >= 0; enfant--)
                {
                    Detruire(clone.transform.GetChild(enfant).gameObject);
                }
                carteRect = (RectTransform)clone.transform;
            }
            else
            {
                carteRect = (RectTransform)new GameObject("Carte", typeof(RectTransform)).transform;
                carteRect.SetParent(transform, false);
            }
            // The clone is activated in case the skin surface was inactive.
            carteRect.gameObject.SetActive(true);
            carteRect.gameObject.layer = gameObject.layer;

            Image fond = carteRect.GetComponent<Image>();
            if (fond != null)
            {
                // The card background takes raycasts so that clicks in the gaps between rows do
                // not fall through to the overlay and close the list.
                fond.raycastTarget = true;
            }

            // The anchor and pivot are temporary. UI2MenuFlottant.Placer sets the final position
            // once the size is known.
            carteRect.anchorMin = carteRect.anchorMax = new Vector2(0, 0);
            carteRect.pivot = new Vector2(0, 1);
            carteRect.sizeDelta = new Vector2(largeurBouton + marge * 2f, hauteurListe + marge * 2f);
            // The CanvasGroup carries the alpha that JouerLEntree fades in.
            CanvasGroup groupe = carteRect.gameObject.AddComponent<CanvasGroup>();

            RectTransform fenetre = new GameObject("Fenetre", typeof(RectTransform)).transform as RectTransform;
            fenetre.gameObject.layer = gameObject.layer;
            fenetre.SetParent(carteRect, false);
            fenetre.anchorMin = Vector2.zero;
            fenetre.anchorMax = Vector2.one;
            fenetre.offsetMin = new Vector2(marge, marge);
            fenetre.offsetMax = new Vector2(-marge, -marge);
            // Rows outside the window area, which is inset by the margin, are clipped.
            fenetre.gameObject.AddComponent<RectMask2D>();

            RectTransform contenu = new GameObject("Contenu", typeof(RectTransform)).transform as RectTransform;
            contenu.gameObject.layer = gameObject.layer;
            contenu.SetParent(fenetre, false);
            contenu.anchorMin = new Vector2(0, 1);
            contenu.anchorMax = new Vector2(1, 1);
            contenu.pivot = new Vector2(0.5f, 1);
            contenu.anchoredPosition = Vector2.zero;
            // The height covers every value, not just the visible ones. For example, 10 values of
            // 40 give 10*40 + 9*4 = 436.
            contenu.sizeDelta = new Vector2(0, valeurs.Count * hauteurBouton + (valeurs.Count - 1) * interligne);
            VerticalLayoutGroup pile = contenu.gameObject.AddComponent<VerticalLayoutGroup>();
            pile.spacing = interligne;
            pile.childControlWidth = true;
            pile.childControlHeight = true;
            pile.childForceExpandWidth = true;
            pile.childForceExpandHeight = false;

            // Only the row whose index equals courante is marked as current, so an out-of-range
            // courante marks none.
            for (int index = 0; index < valeurs.Count; index++)
            {
                items.Add(PoserUneValeur(source, contenu, valeurs[index], index, index == courante, hauteurBouton));
            }
            // Navigation is linked after every row exists, because each row refers to its
            // neighbours.
            CoudreLesValeurs();

            ScrollRect defile = null;
            // Scrolling is added only when there are more values than rows shown.
            if (valeurs.Count > valeursAffichees)
            {
                defile = fenetre.gameObject.AddComponent<ScrollRect>();
                defile.horizontal = false;
                defile.vertical = true;
                defile.movementType = ScrollRect.MovementType.Clamped;
                defile.inertia = false;
                // Sensitivity is set to one row height, so wheel movement is measured in rows.
                defile.scrollSensitivity = hauteurBouton;
                defile.viewport = fenetre;
                defile.content = contenu;
                UI2ListeDefilante suivi = fenetre.gameObject.AddComponent<UI2ListeDefilante>();
                suivi.defilement = defile;
                suivi.fenetre = fenetre;
                suivi.contenu = contenu;
                // The follower keeps one row spacing between the focused row and the window edge.
                suivi.marge = interligne;
                // The current value is placed in the middle of the view, clamped to the list. With
                // 10 values and courante 7: 7 - 3 = 4, which is clamped to the range [0, 4], so
                // the view starts at row 4. With courante 1: 1 - 3 = -2, which becomes 0.
                int premier = Mathf.Clamp(Mathf.Clamp(courante, 0, valeurs.Count - 1) - valeursAffichees / 2, 0, valeurs.Count - valeursAffichees);
                // The content is pinned at the top, so a positive y pushes it up. Row 4 at 40 + 4
                // gives 176.
                contenu.anchoredPosition = new Vector2(0, premier * (hauteurBouton + interligne));
            }

            // Layout is forced so that row sizes and the card size are final before placing the
            // card and moving focus.
            LayoutRebuilder.ForceRebuildLayoutImmediate(contenu);
            // The card is positioned against the source button inside the menu root, using the
            // same margin.
            UI2MenuFlottant.Placer(racine, carteRect, repere, false, true, marge);

            EventSystem systeme = EventSystem.current;
            // Focus falls back into range. A courante of -1 focuses the first row, and one past
            // the end focuses the last.
            int focus = Mathf.Clamp(courante, 0, items.Count - 1);
            if (systeme != null && items.Count > 0 && items[focus] != null)
            {
                systeme.SetSelectedGameObject(items[focus].gameObject);
            }

            JouerLEntree(groupe);
        }

        private Selectable PoserUneValeur(UI2ButtonStyle modele, RectTransform contenu, string libelle, int index, bool courante, float hauteur)
        {
            // Each row is a clone of the source button, so it shares that button's look and size.
            GameObject ligne = UnityEngine.Object.Instantiate(modele.gameObject, contenu, false);
            ligne.name = "Valeur" + index;
            ligne.transform.localScale = Vector3.one;

            // The Moins/Plus children, the icon and the arrow component are removed so that each
            // row is a plain button showing only its label.
            foreach (string nom in new[] { "Moins", "Plus" })
            {
                Transform enfant = ligne.transform.Find(nom);
                if (enfant != null)
                {
                    Detruire(enfant.gameObject);
                }
            }
            Transform icone = ligne.transform.Find("Contenu/Icone");
            if (icone != null)
            {
                icone.gameObject.SetActive(false);
            }
            UI2ChoixFleches fleches = ligne.GetComponent<UI2ChoixFleches>();
            if (fleches != null)
            {
                Detruire(fleches);
            }

            // The vertical layout uses these heights, so every row stays exactly as tall as the
            // source button.
            LayoutElement hauteurLigne = ligne.GetComponent<LayoutElement>();
            if (hauteurLigne == null)
            {
                hauteurLigne = ligne.AddComponent<LayoutElement>();
            }
            hauteurLigne.preferredHeight = hauteur;
            hauteurLigne.minHeight = hauteur;

            UI2ButtonStyle style = ligne.GetComponent<UI2ButtonStyle>();
            if (style != null)
            {
                if (style.label != null)
                {
                    style.label.text = libelle;
                    RectTransform texteRect = style.label.rectTransform;
                    // The label is inset 12 on each side, and its vertical offsets are kept.
                    texteRect.offsetMin = new Vector2(12, texteRect.offsetMin.y);
                    texteRect.offsetMax = new Vector2(-12, texteRect.offsetMax.y);
                }
                // actifPermanent highlights the value that is current when the list opens.
                style.actifPermanent = courante;
                style.ApplyVisualState();
            }

            Button bouton = ligne.GetComponent<Button>();
            if (bouton != null)
            {
                // Listeners added at runtime are cleared first, so a click only reports this row's
                // index to Choisir.
                bouton.onClick.RemoveAllListeners();
                int valeur = index;
                bouton.onClick.AddListener(() => Choisir(valeur));
                bouton.interactable = true;
            }
            return ligne.GetComponent<Selectable>();
        }

        private void CoudreLesValeurs()
        {
            for (int index = 0; index < items.Count; index++)
            {
                // Navigation wraps around. With 3 rows, row 0 goes up to row 2 and row 2 goes down
                // to row 0. Left and right are passed as null.
                Selectable haut = items[(index - 1 + items.Count) % items.Count];
                Selectable bas = items[(index + 1) % items.Count];
                UI2GrapheDeListe.Ecrire(items[index], null, null, haut, bas);
            }
        }

        private void Choisir(int index)
        {
            // Fermer clears choisir, so the callback is copied first. Closing before calling it
            // returns focus to the source control and lets the callback open a new list without
            // this one still registered.
            Action<int> retour = choisir;
            Fermer(true);
            Debug.Log("[BBBUI2] " + Tag + " choix=" + index);
            if (retour != null)
            {
                retour(index);
            }
        }

        public void Fermer(bool rendreLeFocus)
        {
            // The static field is cleared only if this list still owns it, so closing an older
            // list cannot erase a newer one.
            if (ouverte == this)
            {
                ouverte = null;
            }
            if (entree != null && entree.IsActive())
            {
                // Kill(false) stops the fade without jumping it to its end, since the object is
                // about to be destroyed anyway.
                entree.Kill(false);
            }
            entree = null;

            EventSystem systeme = EventSystem.current;
            // Focus is restored only on request, and only if the source control is still in an
            // active hierarchy.
            if (rendreLeFocus && systeme != null && commande != null && commande.gameObject.activeInHierarchy)
            {
                systeme.SetSelectedGameObject(commande.gameObject);
            }
            choisir = null;

            if (gameObject != null)
            {
                // Destroy is deferred to the end of the frame in play mode. Deactivating first
                // hides the list at once and triggers OnDisable.
                gameObject.SetActive(false);
                Detruire(gameObject);
            }
        }

        private static void Detruire(UnityEngine.Object objet)
        {
            if (objet == null)
            {
                return;
            }
            // Destroy cannot be used outside play mode, so edit-mode code paths destroy
            // immediately.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(objet);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(objet);
            }
        }

        private void OnDisable()
        {
            // This covers a list removed by any other route, such as its menu being destroyed, so
            // Ouverte never keeps pointing at it.
            if (ouverte == this)
            {
                ouverte = null;
            }
        }

        private void JouerLEntree(CanvasGroup groupe)
        {
            if (groupe == null)
            {
                return;
            }
            float duree = UI2Motion.DureeClaire(0.14f);
            // When UI2Motion says to skip animation for this duration, the card appears at full
            // opacity with no tween.
            if (UI2Motion.PoserSansAnimer(duree))
            {
                groupe.alpha = 1f;
                return;
            }
            groupe.alpha = 0f;
            // SetUpdate(true) makes the fade ignore the time scale. SetLink ties the tween to this
            // object, so destroying the list ends it.
            entree = groupe.DOFade(1f, duree).SetEase(Ease.OutQuart).SetUpdate(true).SetLink(gameObject);
        }
    }

    /// <summary>Suit l'element focus d'une liste trop longue pour tenir a l'ecran.</summary>
    public sealed class UI2ListeDefilante : MonoBehaviour
    {
        /// <summary>Marge laissee entre l'element focus et le bord de la fenetre visible.</summary>
        [SerializeField] public float marge = 16f;
        [SerializeField] public ScrollRect defilement;
        [SerializeField] public RectTransform fenetre;
        [SerializeField] public RectTransform contenu;
        /// <summary>
        /// Horizontal following applies only when this flag is set and the ScrollRect scrolls
        /// horizontally but not vertically.
        /// </summary>
        public bool suivreEnLargeur;
        /// <summary>
        /// The last selection handled, so a selection that stays the same does not rescroll every
        /// frame.
        /// </summary>
        private GameObject dernierSelectionne;
        private bool reposArme;
        /// <summary>
        /// The rest state set up in OnEnable allows a single position snap per enable. It is
        /// triggered by a matching screen signal or by the frame limit.
        /// </summary>
        private bool reposSignal;
        private int reposFrameSignal;
        private int reposFrameArmement;
        private UI2MenuBase monEcran;

        /// <summary>
        /// The frame limit is passed to DoitReposer together with the number of frames since
        /// arming.
        /// </summary>
        private const int FrameTimeoutPostReveil = 90;

        private void OnEnable()
        {
            monEcran = GetComponentInParent<UI2MenuBase>();
            reposArme = true;
            reposSignal = false;
            reposFrameArmement = Time.frameCount;
            reposFrameSignal = 0;
            // Subscribing to a static event means OnDisable has to unsubscribe, or a disabled
            // component would keep receiving it.
            UI2Transitions.EtatFinalPose += QuandLEtatFinalEstPose;
        }

        private void OnDisable()
        {
            UI2Transitions.EtatFinalPose -= QuandLEtatFinalEstPose;
        }

        /// <summary>Le signal de l'ecran qui contient la liste arme le repos du defilement.</summary>
        private void QuandLEtatFinalEstPose(UI2MenuBase ecran)
        {
            // SignalMeConcerne decides, from whether a screen was found and whether it is the
            // signalling one, if this list should react.
            if (!UI2ReposDeDefilement.SignalMeConcerne(monEcran != null, ecran == monEcran))
            {
                return;
            }
            reposSignal = true;
            reposFrameSignal = Time.frameCount;
        }

        /// <summary>Quantifie une seule fois la position du contenu, apres la mise en page de la frame, une fois le repos atteint.</summary>
        private void LateUpdate()
        {
            if (!reposArme || contenu == null)
            {
                return;
            }
            if (!UI2ReposDeDefilement.DoitReposer(reposArme, reposSignal, Time.frameCount - reposFrameSignal, Time.frameCount - reposFrameArmement, FrameTimeoutPostReveil))
            {
                return;
            }
            Vector2 avant = contenu.anchoredPosition;
            // The state is disarmed before the snap, so quantizing happens once per enable. The
            // position is written only if it actually changed.
            reposArme = false;
            Vector2 pose = UI2ReposDeDefilement.Quantifier(avant);
            if (!avant.x.Equals(pose.x) || !avant.y.Equals(pose.y))
            {
                contenu.anchoredPosition = pose;
            }
        }

        private void Update()
        {
            if (EventSystem.current == null || contenu == null)
            {
                return;
            }
            GameObject courant = EventSystem.current.currentSelectedGameObject;
            // Every frame, the current selection is handed to the follower along with whether the
            // pointer owns it.
            TraiterLaSelection(courant, UI2ButtonStyle.PointerOwnsSelection);
        }

        /// <summary>Suit la selection courante, sauf quand la selection appartient au pointeur.</summary>
        public bool TraiterLaSelection(GameObject courant, bool pointeurPossedeLaSelection)
        {
            if (contenu == null || !DoitSuivreLaSelection(courant, dernierSelectionne, pointeurPossedeLaSelection))
            {
                return false;
            }
            // The selection is remembered even when it is not inside the content, so it is not
            // checked again on every frame.
            dernierSelectionne = courant;
            RectTransform cible = courant.transform as RectTransform;
            // Only descendants of the content scroll the list. The content itself and objects
            // elsewhere return false.
            if (cible == null || !cible.IsChildOf(contenu) || cible == contenu)
            {
                return false;
            }
            Suivre(cible);
            return true;
        }

        /// <summary>Seule une nouvelle selection qui n'appartient pas au pointeur fait glisser la liste.</summary>
        public static bool DoitSuivreLaSelection(GameObject courant, GameObject dernier, bool pointeurPossedeLaSelection)
        {
            if (courant == null || courant == dernier)
            {
                return false;
            }
            // For example, a new row reached with the keyboard returns true, while the same row
            // again or a row under the mouse returns false.
            return !pointeurPossedeLaSelection;
        }

        /// <summary>Cale le defilement pour que la cible soit a nouveau visible, avec une marge de part et d'autre.</summary>
        public void Suivre(RectTransform cible)
        {
            if (defilement == null || contenu == null || fenetre == null || cible == null)
            {
                return;
            }

            if (suivreEnLargeur && defilement.horizontal && !defilement.vertical)
            {
                Vector3 gauchePremier = cible.TransformPoint(new Vector3(cible.rect.xMin, 0f, 0f));
                Vector3 droitePremier = cible.TransformPoint(new Vector3(cible.rect.xMax, 0f, 0f));
                // Edges are measured from the content's left side. The normalized position is
                // flipped so that 1 means the start, matching the vertical calculation.
                float gauche = contenu.InverseTransformPoint(gauchePremier).x - contenu.rect.xMin;
                float droite = contenu.InverseTransformPoint(droitePremier).x - contenu.rect.xMin;
                defilement.horizontalNormalizedPosition = 1f - PositionNormalisee(1f - defilement.horizontalNormalizedPosition, contenu.rect.width, fenetre.rect.width, gauche, droite, marge);
                return;
            }

            float hauteurContenu = contenu.rect.height;
            float hauteurFenetre = fenetre.rect.height;
            Vector3 orienteHaut = cible.TransformPoint(new Vector3(0f, cible.rect.yMax, 0f));
            Vector3 orienteBas = cible.TransformPoint(new Vector3(0f, cible.rect.yMin, 0f));
            // Distances are measured downward from the content's top, so haut is less than bas.
            float haut = contenu.rect.yMax - contenu.InverseTransformPoint(orienteHaut).y;
            float bas = contenu.rect.yMax - contenu.InverseTransformPoint(orienteBas).y;

            defilement.verticalNormalizedPosition = PositionNormalisee(defilement.verticalNormalizedPosition, hauteurContenu, hauteurFenetre, haut, bas, marge);
        }

        /// <summary>Calcul pur, teste sans scene : la position la plus proche de la courante qui montre la cible avec la marge. Si la cible et ses marges depassent la fenetre, son haut reste visible.</summary>
        public static float PositionNormalisee(float positionCourante, float hauteurContenu, float hauteurFenetre, float hautDeLaCible, float basDeLaCible, float marge)
        {
            // The scrollable height is how far the content can move. If the content fits, the
            // result is the top, 1.
            float hauteurDefilable = hauteurContenu - hauteurFenetre;
            if (hauteurDefilable <= 0f)
            {
                return 1f;
            }
            // decalage is how far the view has scrolled below the top, with 1 meaning an offset of
            // 0.
            float decalage = Mathf.Clamp01(1f - positionCourante) * hauteurDefilable;
            // aPlusHaut is the smallest offset that still shows the target's bottom plus the
            // margin. aPlusBas is the largest offset that still shows its top minus the margin.
            float aPlusHaut = basDeLaCible + marge - hauteurFenetre;
            float aPlusBas = hautDeLaCible - marge;
            if (aPlusHaut > aPlusBas)
            {
                // If both cannot hold because the target and its margins are taller than the
                // window, the top wins.
                aPlusHaut = aPlusBas;
            }
            decalage = Mathf.Clamp(decalage, aPlusHaut, aPlusBas);
            decalage = Mathf.Clamp(decalage, 0f, hauteurDefilable);
            // Example: content 436, window 260, scrollable 176, position 1. A target from 308 to
            // 348 with margin 4 gives a range of [92, 304]. The offset 0 becomes 92, and the
            // result is 1 - 92/176 ≈ 0.477.
            return 1f - decalage / hauteurDefilable;
        }

        /// <summary>Branche le defilement d'une liste selon qu'elle deborde ou non, avec sa barre et son suivi.</summary>
        public static void ArmerLeDefilement(ScrollRect defilement, bool deborde, RectTransform fenetre = null)
        {
            if (defilement == null)
            {
                return;
            }
            // The ScrollRect, its vertical axis and any follower on the same object are switched
            // together according to whether the list overflows.
            defilement.enabled = deborde;
            defilement.vertical = deborde;
            UI2ListeDefilante suivi = defilement.GetComponent<UI2ListeDefilante>();
            if (suivi != null)
            {
                suivi.enabled = deborde;
            }

            Scrollbar barre = defilement.verticalScrollbar;
            if (barre == null)
            {
                return;
            }
            // The scrollbar is activated only when its state differs, which avoids redundant
            // enable or disable calls.
            if (barre.gameObject.activeSelf != deborde)
            {
                barre.gameObject.SetActive(deborde);
            }

            // The bar is fitted to the window only when it is shown and a window was given.
            if (deborde && fenetre != null)
            {
                EpouserLaFenetre(barre.transform as RectTransform, fenetre);
            }
        }

        /// <summary>Cale une barre sur la fenetre reellement visible, en hauteur et en position.</summary>
        private static void EpouserLaFenetre(RectTransform piste, RectTransform fenetre)
        {
            RectTransform parent = piste != null ? piste.parent as RectTransform : null;
            if (parent == null || fenetre.rect.height <= 0f)
            {
                return;
            }
            Vector3[] coins = new Vector3[4];
            // Unity returns corners starting bottom-left then top-left, so corners 0 and 1 give
            // the window's bottom and top in the parent's space.
            fenetre.GetWorldCorners(coins);
            float bas = parent.InverseTransformPoint(coins[0]).y;
            float haut = parent.InverseTransformPoint(coins[1]).y;
            piste.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, haut - bas);
            Vector3 centreCourant = parent.InverseTransformPoint(piste.TransformPoint(piste.rect.center));
            float centreCible = (haut + bas) * 0.5f;
            // After resizing, the bar is moved by the gap between its centre and the window's
            // centre. For example, a window from -100 to 120 has height 220 and centre 10, so a
            // bar centred at 0 moves up by 10.
            piste.anchoredPosition += new Vector2(0f, centreCible - centreCourant.y);
        }
    }
}
