/*
 * Runs the end-of-match results screen. Init closes the detail drawer, shuts any rematch lobby and
 * opens the receipt request. It then lays out places, verdict, balance, reward strip, side panels,
 * actions and drawer from UI2ModeleDesResultats, prepares victory effects, wires inputs and starts
 * the arrival timeline. Each frame, Update re-centers the composition, advances the arrival and
 * effects on unscaled time, and retries the receipt request. Only while this menu is on top does
 * it read pointer, keyboard and gamepad input, and every input ends in a button's onClick. Poser()
 * rebuilds the layout whenever domain data, language or the receipt changes, and Cleanup stops
 * effects, finishes the arrival, closes the request and empties the creature stages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using SOLVEDEX.Online;
using I2.Loc;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écran de fin de match.
    ///
    /// Les places montent vers leur rang dans l'ordre du classement, la bande compte les
    /// gains, les flancs et la cote paraissent avec elle, et les confettis saluent une
    /// victoire. L'arrivée se passe au pointeur ou au clavier, et les Animator des
    /// créatures sont figés quand le mouvement est réduit.
    ///
    /// Les touches sont lues sur les entrées du new Input System. Toutes les voies
    /// descendent dans Bouton.onClick et la même méthode que le pointeur.
    /// </summary>
    public sealed class UI2ResultatsScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>Étagement entre les cartes des places.</summary>
        public const float DephasageDesCartes = 0.137f;

        /// <summary>Le nombre d'effets de victoire joués au plus.</summary>
        public const int EffetsMax = 3;

        public const string CatalogName = "UI2ResultatsScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2ResultatsScreen";

        /// <summary>Le tag des journaux de pose de l'écran.</summary>
        public const string PoseTag = "UI2_RESULTATS_POSE";

        /// <summary>
        /// Whether the details drawer is open. It fades the action row, is passed to the shortcut
        /// resolver, and makes PoserLesTouchesDeLAppareil show icons instead of pad glyphs.
        /// </summary>
        private bool tiroirOuvert;
        /// <summary>
        /// Last selection and ring visibility applied by SuivreLeFocus, compared each frame so the
        /// focus ring is only moved or hidden when one of them changes.
        /// </summary>
        private GameObject selectionSuivie;
        private bool focusSuiviVisible;
        /// <summary>
        /// Unscaled time before which RelireLeRecuSiAttendu skips its check; each check pushes it
        /// half a second ahead.
        /// </summary>
        private float prochaineRelecture;
        /// <summary>
        /// Set as soon as a confetti launch is attempted for the current arrival, even when nothing
        /// is launched, so they fire at most once; DemarrerLArrivee resets it.
        /// </summary>
        private bool confettisLances;
        /// <summary>
        /// True once RepartirLesSecondaires has saved the designed geometry of Details and
        /// Continuer. Every later pass restores from these saved values before redistributing, so
        /// repeated calls do not accumulate changes.
        /// </summary>
        private bool secondairesMemorises;
        private Vector2 positionDeDetails;
        private Vector2 tailleDeDetails;
        private Vector2 positionDeContinuer;
        private Vector2 tailleDeContinuer;
        private Vector2 retraitDeDetails;
        private Vector2 retraitDeContinuer;
        /// <summary>
        /// CanvasGroups of the two side panels, found or added on first use by PoserLOpaciteDuFlanc
        /// and kept here through its ref parameter.
        /// </summary>
        private CanvasGroup groupeDesGains;
        private CanvasGroup groupeDesDefis;
        /// <summary>
        /// Frame count before which FigerLIdleSiReduit skips its scan unless forced.
        /// </summary>
        private int prochaineVerificationDeLIdle;
        /// <summary>
        /// Canvas placed on the foreground object by SouleverLAvantPlan; once created, later calls
        /// only toggle its sorting override and order.
        /// </summary>
        private Canvas canevasDeLAvantPlan;

        // --- Les maillons sérialisés ---

        [Header("La scène")]
        public UI2DioramaDeVitrine studio;

        /// <summary>
        /// When assigned, Profil switches to the phone profile, CadrerLaComposition does nothing,
        /// plate titles go on the tag line, and the action row is deactivated while the drawer is
        /// open.
        /// </summary>
        public UI2CadreDeComposition cadreDuTelephone;
        /// <summary>
        /// Target area for the victory confetti; without it LancerLesConfettis launches nothing.
        /// </summary>
        public RectTransform ciel;

        /// <summary>Le verdict et ses lauriers, posés par PoserLeVerdict().</summary>
        [Header("Le verdict")]
        public TMPro.TextMeshProUGUI verdict;

        /// <summary>
        /// Laurels and crown are active only for a victory verdict.
        /// </summary>
        public Image laurierGauche;
        public Image laurierDroit;
        public Image couronneDuVerdict;

        /// <summary>Le sous-titre du verdict, suivi de la cote.</summary>
        public RectTransform sousTitre;

        /// <summary>
        /// Text of the subtitle; the subtitle frame is resized to its preferred width plus
        /// sousTitreRetrait. cote.Poser returns the rating's width, zero when it is not shown.
        /// </summary>
        public TMPro.TextMeshProUGUI sousTitreTexte;
        public UI2CoteDuClasse cote;

        /// <summary>
        /// Les largeurs posées du sous-titre et de la cote : EviterLesFlancs les écarte
        /// des flancs quand ils les chevauchent.
        /// </summary>
        private float largeurDuSousTitrePose;

        /// <summary>
        /// Width of the rating as last posed; zero means no rating sits beside the subtitle and
        /// EviterLesFlancs lays out the subtitle alone.
        /// </summary>
        private float largeurDeLaCotePosee;

        /// <summary>
        /// Frame and text of the coin balance. PoserLesSoldes resizes the frame to the text width
        /// plus soldesRetrait, and only when soldesRetrait is positive.
        /// </summary>
        [Header("Les soldes")]
        public RectTransform soldes;
        public TMPro.TextMeshProUGUI soldesTexte;

        /// <summary>La marge ajoutée au texte des soldes pour la largeur de leur cadre.</summary>
        public float soldesRetrait;

        /// <summary>Les gains, comptés au fil de l'arrivée.</summary>
        [Header("Les gains")]
        public UI2BandeDesGains bande;

        /// <summary>
        /// Les flancs latéraux : à gauche les gains en détail, à droite les défis qui ont
        /// avancé.
        /// </summary>
        [Header("Les flancs (PC : la largeur sert la densité)")]
        public UI2PanneauDeFlanc panneauDesGains;

        public UI2PanneauDeFlanc panneauDesDefis;

        /// <summary>Les actions : DETAILS, REJOUER et CONTINUER.</summary>
        [Header("Les actions")]
        public CanvasGroup actions;

        /// <summary>
        /// Action buttons, reached as Buttons through BoutonDe. rejouerLigne2 is the second line
        /// under PLAY AGAIN, shrunk to fit by AjusterLaLigne2DeRejouer.
        /// </summary>
        public UI2ButtonStyle boutonDetails;
        public UI2ButtonStyle boutonContinuer;
        public UI2ButtonStyle boutonRejouer;
        public TMPro.TextMeshProUGUI rejouerLigne2;

        /// <summary>
        /// La pastille qui chiffre la file des moments au-dessus de Continuer : masquée
        /// quand la file est vide.
        /// </summary>
        public GameObject pastilleContinuer;

        /// <summary>
        /// Count text of the Continue badge, written with UI2EcrinScreen.Chiffre even when the
        /// badge is hidden.
        /// </summary>
        public TMPro.TextMeshProUGUI pastilleContinuerTexte;

        /// <summary>
        /// Le visuel des touches suit le périphérique : au clavier les icônes, à la
        /// manette les glyphes des touches.
        /// </summary>
        public GameObject iconeRejouer;

        public GameObject iconeDetails;
        public GameObject glypheRejouer;
        public GameObject glypheContinuer;
        public GameObject glypheDetails;

        /// <summary>Le salon de revanche : ouvert, il remplace CONTINUER.</summary>
        public UI2ButtonStyle boutonRevanche;

        /// <summary>
        /// Second line under the rematch button, filled by LigneDeLaRevanche and hidden when that
        /// returns an empty string.
        /// </summary>
        public TMPro.TextMeshProUGUI revancheLigne2;

        /// <summary>
        /// Le chevron de retour, montré avec la revanche : le flanc des gains descend
        /// sous lui.
        /// </summary>
        public UI2ButtonStyle boutonRetour;

        /// <summary>
        /// Gamepad glyph of the back chevron, toggled with the other glyphs.
        /// </summary>
        public GameObject glypheRetour;

        /// <summary>Le tiroir des détails du match.</summary>
        [Header("Le tiroir")]
        public UI2TiroirDetails tiroir;

        /// <summary>
        /// Focus ring. Its presence alone makes MarqueDeSelectionActive true, and PoserLeFocus does
        /// nothing without it.
        /// </summary>
        [Header("Le focus et les infobulles")]
        public UI2AnneauDeFocus anneauDeFocus;

        public UI2Tooltip infobulle;

        /// <summary>Le périphérique forcé ; -1 suit le périphérique courant.</summary>
        [NonSerialized]
        public int appareilForce = -1;

        /// <summary>
        /// Device value last applied to the key visuals. -1 forces the next
        /// PoserLesTouchesDeLAppareil to reapply, and the value stays -1 while the drawer is open.
        /// </summary>
        private int appareilPose = -1;
        /// <summary>
        /// Results model composed by the last Poser. Tooltips, arrival order, victory effects, the
        /// rematch line and confetti all read it.
        /// </summary>
        private UI2ModeleDesResultats.Modele modele;
        /// <summary>
        /// Whether the last Poser had a receipt; while false, RelireLeRecuSiAttendu keeps checking
        /// for one.
        /// </summary>
        private bool recuPose;

        /// <summary>
        /// Created on the first balance layout, for the gold currency, and reused afterwards.
        /// </summary>
        private UI2CompteurDeSolde compteurDesPieces;

        /// <summary>
        /// La demande du reçu de la partie : elle redemande le même appel tant qu'aucune
        /// réponse n'a abouti.
        /// </summary>
        private readonly UI2DemandeDuRecu demandeDuRecu = new UI2DemandeDuRecu();

        /// <summary>
        /// Le demandeur du reçu, remplaçable ; sans lui, la demande passe par
        /// UI2BackendClient.Courant.
        /// </summary>
        [NonSerialized]
        public Action<string> demandeurDeRecu;

        /// <summary>L'horloge de la demande du reçu ; sans elle, le temps réel.</summary>
        [NonSerialized]
        public Func<float> horloge;

        /// <summary>
        /// Offset currently applied to center the composition inside its container.
        /// CadrerLaComposition moves every element by the difference between the new offset and
        /// this one.
        /// </summary>
        private Vector2 decalageDuCadre;
        private RectTransform avantPlanDuCadre;
        /// <summary>
        /// Whether the rematch lobby replaces CONTINUE; set only when a rematch button exists.
        /// </summary>
        private bool salonOuvert;
        /// <summary>
        /// How far the gains panel is currently pushed down below the back chevron. It is kept so
        /// the shift can be changed or undone relative to the designed position.
        /// </summary>
        private float descenteDuFlanc;

        /// <summary>
        /// Elapsed arrival time in seconds. Any negative value means no arrival is running, which
        /// is what ArriveeEnCours tests.
        /// </summary>
        private float tempsDArrivee = -1f;
        /// <summary>
        /// Resting y of each place's scene, captured when the arrival starts; the rise is applied
        /// as an offset from these values.
        /// </summary>
        private float[] reposDesScenes = new float[0];
        /// <summary>
        /// Arrival slot of each place, indexed by place. For example ordreDArrivee[3] == 0 means
        /// place 3 rises first.
        /// </summary>
        private int[] ordreDArrivee = new int[0];
        /// <summary>
        /// Arrival length in seconds, recomputed at each start and never above 1.8.
        /// </summary>
        private float finDArrivee = 1.8f;
        /// <summary>
        /// Reusable buffer for the stage animators, plus the instance IDs this screen froze, so
        /// each animator is frozen once and only those are resumed.
        /// </summary>
        private readonly List<Animator> animateurs = new List<Animator>();
        private readonly HashSet<int> animateursFiges = new HashSet<int>();
        /// <summary>
        /// Per-place victory effect with its start time, its time advance and whether it has
        /// started; all four arrays are sized to places when effects are built.
        /// </summary>
        private UI2EffetDeVictoireEnVitrine[] effets = new UI2EffetDeVictoireEnVitrine[0];
        private float[] departsDesEffets = new float[0];
        private float[] avancesDesEffets = new float[0];
        private bool[] effetsPartis = new bool[0];
        /// <summary>
        /// Fingerprint of the players and ranks the current effects were built for. An empty value
        /// means none are built, and Poser only rebuilds effects when it is non-empty.
        /// </summary>
        private string vitrineMontee = string.Empty;

        public Place[] places = new Place[0];
        /// <summary>
        /// Gap between the subtitle and the rating, in the subtitle parent's units.
        /// </summary>
        public float jourDeLaCote = 14f;
        public float sousTitreRetrait = 48f;
        /// <summary>
        /// Designed center x of the subtitle, captured from its first laid-out position. It stays
        /// NaN until then, and EviterLesFlancs skips while it is NaN.
        /// </summary>
        private float centreDuSousTitre = float.NaN;
        /// <summary>
        /// Font size of the PLAY AGAIN second line; -1 until first computed from the profile.
        /// </summary>
        private float corpsDeLaLigne2 = -1f;
        /// <summary>
        /// Focus ring radius used for plain buttons, when the target is neither a reward tile nor a
        /// plate with a background.
        /// </summary>
        public float rayonDesBoutons = -1f;
        /// <summary>
        /// Key of the creature staged at each place, so a stage is only rebuilt when its key
        /// changes.
        /// </summary>
        private string[] creaturesPosees = new string[0];
        /// <summary>
        /// Fingerprint of the last rematch state applied; -1 while the lobby is closed.
        /// </summary>
        private int salonPose = -1;

        public bool MarqueDeSelectionActive => anneauDeFocus != null;

        public bool ArriveeEnCours => tempsDArrivee >= 0f;

        public bool TiroirOuvert => tiroirOuvert;

        /// <summary>
        /// Wires the action buttons, the drawer buttons and the challenges tile through Lier, so
        /// pointer, keyboard and gamepad reach the same handlers. Each event hook removes its
        /// handler before adding it, so attaching twice never registers it twice.
        /// </summary>
        private void CablerLesEntrees()
        {
            Lier(BoutonDe(boutonRejouer), Rejouer);
            Lier(BoutonDe(boutonContinuer), Continuer);
            Lier(BoutonDe(boutonDetails), BasculerLesDetails);
            Lier(BoutonDe(boutonRetour), Sortir);

            if (tiroir != null)
            {
                Lier(BoutonDe(tiroir.boutonFermer), FermerLesDetails);
                Lier(BoutonDe(tiroir.boutonRegarder), Regarder);
                Lier(BoutonDe(tiroir.boutonRejouer), Rejouer);
            }

            // The challenges tile is found by its genre in the reward strip; when there is none,
            // nothing is wired.
            var tuileDefis = TuileDe(UI2ModeleDesResultats.GenreDeTuile.Defi);
            if (tuileDefis != null)
            {
                Lier(tuileDefis.GetComponent<UnityEngine.UI.Button>(), OuvrirLesDefis);
            }

            LierEvenement("UI2EtatsDeDomaine.Change",
                () =>
                {
                    UI2EtatsDeDomaine.Change -= SurLesDonnees;
                    UI2EtatsDeDomaine.Change += SurLesDonnees;
                },
                () => UI2EtatsDeDomaine.Change -= SurLesDonnees);
            LierEvenement("I2.OnLocalizeEvent",
                () =>
                {
                    LocalizationManager.OnLocalizeEvent -= SurLaLangue;
                    LocalizationManager.OnLocalizeEvent += SurLaLangue;
                },
                () => LocalizationManager.OnLocalizeEvent -= SurLaLangue);

            // Le visuel des touches suit le périphérique.
            LierEvenement("UI2Peripherique.Change",
                () =>
                {
                    UI2Peripherique.Change -= SurLAppareil;
                    UI2Peripherique.Change += SurLAppareil;
                },
                () => UI2Peripherique.Change -= SurLAppareil);

            // appareilPose is reset so the key visuals are applied whatever state they were left
            // in.
            appareilPose = -1;
            PoserLesTouchesDeLAppareil();

            // Clearing the tracked selection and turning the ring off makes the next SuivreLeFocus
            // treat the current selection as new.
            selectionSuivie = null;
            focusSuiviVisible = false;
            PoserLeFocus(null);
        }

        private static Button BoutonDe(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Button>() : null;
        }

        /// <summary>
        /// Returns the first tile of the given genre, or null when the strip, its tile array or a
        /// matching tile is missing.
        /// </summary>
        private UI2TuileDeGain TuileDe(UI2ModeleDesResultats.GenreDeTuile genre)
        {
            if (bande == null || bande.tuiles == null)
            {
                return null;
            }

            for (int i = 0; i < bande.tuiles.Length; i++)
            {
                if (bande.tuiles[i] != null && bande.tuiles[i].genre == genre)
                {
                    return bande.tuiles[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Domain-data handler. These handlers are attached to static events, so each one first
        /// checks that this screen is neither destroyed (Unity's null comparison) nor inactive.
        /// </summary>
        private void SurLesDonnees()
        {
            if (this == null || !isActiveAndEnabled)
            {
                return;
            }

            Poser();
        }

        /// <summary>
        /// Language-change handler; it rebuilds the whole layout so every resolved string is read
        /// again.
        /// </summary>
        private void SurLaLangue()
        {
            if (this == null || !isActiveAndEnabled)
            {
                return;
            }

            Poser();
        }

        /// <summary>
        /// Device-change handler; it only refreshes the key visuals, not the layout.
        /// </summary>
        private void SurLAppareil()
        {
            if (this == null || !isActiveAndEnabled)
            {
                return;
            }

            PoserLesTouchesDeLAppareil();
        }

        /// <summary>Le périphérique forcé, sinon le périphérique réel.</summary>
        private int AppareilCourant => appareilForce < 0 ? (int)UI2Peripherique.Courant : appareilForce;

        /// <summary>
        /// Value 1 is the gamepad case: glyphs show and icons hide, except while the drawer is
        /// open, when icons return everywhere. The call returns early only when the device matches
        /// the last one applied and the drawer is closed. With the drawer open it always reapplies
        /// and leaves appareilPose at -1, so closing the drawer reapplies too.
        /// </summary>
        public void PoserLesTouchesDeLAppareil()
        {
            int appareil = AppareilCourant;
            if (appareil == appareilPose && !tiroirOuvert)
            {
                return;
            }

            appareilPose = tiroirOuvert ? -1 : appareil;
            bool partout = appareil == 1 && !tiroirOuvert;
            Allumer(glypheRejouer, partout);
            Allumer(glypheContinuer, partout);
            Allumer(glypheRetour, partout);
            Allumer(glypheDetails, partout);
            Allumer(iconeRejouer, !partout);
            Allumer(iconeDetails, !partout);
            Allumer(IconeDuContenu(boutonContinuer), !partout);
            RepartirLesSecondaires(partout);
        }

        /// <summary>
        /// À la manette, Details et Continuer posés sur une même ligne se partagent
        /// l'espace qu'ils avaient à eux deux selon la largeur de leur contenu, avec un
        /// retrait réduit de moitié. Hors manette, ils reprennent leur géométrie d'origine.
        /// </summary>
        private void RepartirLesSecondaires(bool manette)
        {
            // Returns without changes when either button or its "Contenu" child is missing.
            if (boutonDetails == null || boutonContinuer == null)
            {
                return;
            }

            var geoDetails = (RectTransform)boutonDetails.transform;
            var geoContinuer = (RectTransform)boutonContinuer.transform;
            var contenuDetails = geoDetails.Find("Contenu") as RectTransform;
            var contenuContinuer = geoContinuer.Find("Contenu") as RectTransform;
            if (contenuDetails == null || contenuContinuer == null)
            {
                return;
            }

            // The designed geometry is saved only once, before any redistribution has changed it.
            if (!secondairesMemorises)
            {
                positionDeDetails = geoDetails.anchoredPosition;
                tailleDeDetails = geoDetails.sizeDelta;
                positionDeContinuer = geoContinuer.anchoredPosition;
                tailleDeContinuer = geoContinuer.sizeDelta;
                retraitDeDetails = contenuDetails.offsetMin;
                retraitDeContinuer = contenuContinuer.offsetMin;
                secondairesMemorises = true;
            }

            geoDetails.anchoredPosition = positionDeDetails;
            geoDetails.sizeDelta = tailleDeDetails;
            geoContinuer.anchoredPosition = positionDeContinuer;
            geoContinuer.sizeDelta = tailleDeContinuer;
            PoserLeRetrait(contenuDetails, retraitDeDetails.x);
            PoserLeRetrait(contenuContinuer, retraitDeContinuer.x);
            // The buttons are redistributed only on gamepad and only when both share a row, within
            // one unit of y. Otherwise they keep the geometry that was just restored.
            if (!manette || Mathf.Abs(positionDeDetails.y - positionDeContinuer.y) > 1f)
            {
                return;
            }

            PoserLeRetrait(contenuDetails, retraitDeDetails.x * 0.5f);
            PoserLeRetrait(contenuContinuer, retraitDeContinuer.x * 0.5f);
            // Worked example: Details at x 0, width 200, and Continuer at x 220, width 200, give a
            // gap of 20 and a shared width of 400. Wanted widths of 150 and 170 leave a surplus of
            // 80. Continuer gets 170 + 40 = 210, Details gets 190, and Continuer moves to 0 + 190
            // + 20 = 210.
            float ecart = positionDeContinuer.x
                          - (positionDeDetails.x + tailleDeDetails.x);
            float enjeu = tailleDeDetails.x + tailleDeContinuer.x;
            float voulueDetails = LargeurVoulue(contenuDetails,
                retraitDeDetails.x * 0.5f);
            float voulueContinuer = LargeurVoulue(contenuContinuer,
                retraitDeContinuer.x * 0.5f);
            float surplus = Mathf.Max(0f, enjeu - voulueDetails - voulueContinuer);
            // When the contents together need more than the shared width, the surplus is zero.
            // Continuer then gets its wanted width capped at the shared width, and Details takes
            // what is left, which can be less than it needs.
            float largeurC = Mathf.Min(voulueContinuer + surplus * 0.5f, enjeu);
            float largeurD = enjeu - largeurC;
            geoDetails.sizeDelta = new Vector2(largeurD, tailleDeDetails.y);
            geoContinuer.anchoredPosition = new Vector2(
                positionDeDetails.x + largeurD + ecart,
                positionDeContinuer.y);
            geoContinuer.sizeDelta = new Vector2(largeurC, tailleDeContinuer.y);
        }

        /// <summary>
        /// Applies the same horizontal inset on both sides of the content and keeps its vertical
        /// offsets.
        /// </summary>
        private static void PoserLeRetrait(RectTransform contenu, float retrait)
        {
            contenu.offsetMin = new Vector2(retrait, contenu.offsetMin.y);
            contenu.offsetMax = new Vector2(-retrait, contenu.offsetMax.y);
        }

        /// <summary>
        /// La largeur que demandent les enfants actifs du contenu, retraits et
        /// espacements compris.
        /// </summary>
        private static float LargeurVoulue(RectTransform contenu, float retrait)
        {
            // Text children count their preferred width rounded up plus 2. Other children count
            // the larger of LayoutElement preferred and minimum width, or their rect width without
            // a LayoutElement. Inactive children are skipped. Example: inset 10, texts of 40.3 and
            // 60, spacing 8, no padding gives 20 + 43 + 62 + 8 = 133.
            var barre = contenu.GetComponent<HorizontalLayoutGroup>();
            float voulue = 2f * retrait;
            int actifs = 0;
            for (int i = 0; i < contenu.childCount; i++)
            {
                Transform enfant = contenu.GetChild(i);
                if (!enfant.gameObject.activeSelf)
                {
                    continue;
                }

                actifs++;
                var texte = enfant.GetComponent<TMPro.TMP_Text>();
                if (texte != null)
                {
                    voulue += Mathf.Ceil(texte.GetPreferredValues(texte.text).x) + 2f;
                    continue;
                }

                var layout = enfant.GetComponent<LayoutElement>();
                voulue += layout != null
                    ? Mathf.Max(layout.preferredWidth, layout.minWidth)
                    : ((RectTransform)enfant).rect.width;
            }

            if (barre != null)
            {
                voulue += barre.padding.left + barre.padding.right
                          + barre.spacing * Mathf.Max(0, actifs - 1);
            }

            return voulue;
        }

        /// <summary>
        /// Returns the icon under "Contenu/Icone" of a button, or null when the button or that path
        /// is missing.
        /// </summary>
        private static GameObject IconeDuContenu(UI2ButtonStyle bouton)
        {
            Transform icone = bouton != null ? bouton.transform.Find("Contenu/Icone") : null;
            return icone != null ? icone.gameObject : null;
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private static void Allumer(GameObject go, bool allume)
        {
            if (go != null && go.activeSelf != allume)
            {
                go.SetActive(allume);
            }
        }

        /// <summary>
        /// Runs only in play mode. Centering, arrival, effects and the receipt heartbeat run before
        /// the on-top check, while input, receipt polling and idle freezing need the screen to be
        /// on top.
        /// </summary>
        private void Update()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            // A changed centering offset on an open screen triggers a full layout, so
            // text-dependent positions are recomputed at the new offset.
            if (CadrerLaComposition() && IsOpen)
            {
                Poser();
            }

            // The arrival advances on unscaled time even when the screen is not open, so a zero
            // timescale does not stop it.
            AvancerLArrivee(Time.unscaledDeltaTime);
            if (IsOpen)
            {
                AvancerLaVitrineDesRangs(Time.unscaledDeltaTime);
                BattreLaDemandeDuRecu();
            }

            // Hors du sommet, l'écran ne lit pas les entrées et éteint son focus.
            if (!IsOpen || !IsTopMenu())
            {
                SuivreLeFocus(false);
                return;
            }

            // Receipt polling and the periodic idle-freeze check run only while this screen is on
            // top.
            RelireLeRecuSiAttendu();
            FigerLIdleSiReduit(false);

            // While the drawer is open, it is turned each frame. A press outside it closes the
            // drawer and ends the frame, so the same press neither skips the arrival nor reaches
            // the shortcuts.
            if (tiroirOuvert && tiroir != null)
            {
                tiroir.Tourner(Time.unscaledDeltaTime);
                if (UnClicHorsDuTiroir())
                {
                    FermerLesDetails();
                    return;
                }
            }

            // L'animation se passe au premier appui du pointeur.
            if (ArriveeEnCours && UnAppuiDuPointeur())
            {
                PasserLArrivee();
            }

            // When a gesture ran, focus tracking waits for the next frame, since the gesture may
            // have changed the selection or closed the screen.
            if (LireLesEntrees())
            {
                return;
            }

            SuivreLeFocus(true);
        }

        /// <summary>
        /// Tant que le reçu n'est pas posé, l'écran relit toutes les demi-secondes s'il
        /// est arrivé, et se repose dès qu'il l'est.
        /// </summary>
        private void RelireLeRecuSiAttendu()
        {
            // After a receipt is found, Poser rereads the inputs and refreshes recuPose from them,
            // which is what stops this polling.
            if (recuPose || Time.unscaledTime < prochaineRelecture)
            {
                return;
            }

            prochaineRelecture = Time.unscaledTime + 0.5f;
            UI2Recus.Recu recu;
            if (UI2Recus.TryRecuDeLaPartie(out recu))
            {
                Poser();
            }
        }

        /// <summary>
        /// Pointer.current is the most recently used pointer device; only a press that began this
        /// frame counts.
        /// </summary>
        private static bool UnAppuiDuPointeur()
        {
            Pointer pointeur = Pointer.current;
            return pointeur != null && pointeur.press.wasPressedThisFrame;
        }

        /// <summary>
        /// Le tiroir se ferme au clic ou au toucher hors de son cadre.
        /// </summary>
        private bool UnClicHorsDuTiroir()
        {
            // Returns false without a pointer, without a press this frame, or without a drawer.
            Pointer pointeur = Pointer.current;
            if (pointeur == null || !pointeur.press.wasPressedThisFrame || tiroir == null)
            {
                return false;
            }

            // En Screen Space - Overlay, la caméra est nulle.
            var canvas = GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            // True when the press lands outside the drawer's screen rectangle.
            return !RectTransformUtility.RectangleContainsScreenPoint(
                (RectTransform)tiroir.transform, pointeur.position.ReadValue(),
                camera);
        }

        /// <summary>
        /// Les touches et la manette se lisent par action, puis UI2RaccourcisDesResultats
        /// en tire le geste. Dans un champ de texte, le clavier n'est pas lu.
        /// </summary>
        private bool LireLesEntrees()
        {
            // While a text field has input, the keyboard is treated as absent, so typed letters
            // never become shortcuts; the gamepad is still read.
            Keyboard clavier = Keyboard.current;
            if (UI2MenuBase.UneSaisieDeTexteALaMain())
            {
                clavier = null;
            }
            Gamepad manette = Gamepad.current;
            var appuis = new UI2RaccourcisDesResultats.Appuis();
            // The cancel reading is shared: Escape and the gamepad's east button count only on a
            // frame where cancel was read.
            bool annuler = UI2MenuBase.ReadCancelDown();
            if (clavier != null)
            {
                appuis.toucheD = clavier.dKey.wasPressedThisFrame;
                appuis.espace = clavier.spaceKey.wasPressedThisFrame;
                appuis.echap = annuler && clavier.escapeKey.wasPressedThisFrame;
                appuis.entree = clavier.enterKey.wasPressedThisFrame
                                || clavier.numpadEnterKey.wasPressedThisFrame;
            }
            if (manette != null)
            {
                appuis.x = manette.buttonWest.wasPressedThisFrame;
                appuis.y = manette.buttonNorth.wasPressedThisFrame;
                appuis.b = annuler && manette.buttonEast.wasPressedThisFrame;
            }
            // A cancel that came from neither Escape nor the east button is still passed on as
            // Escape.
            if (annuler && !appuis.echap && !appuis.b)
            {
                appuis.echap = true;
            }

            // The resolver also receives the drawer state, whether the replay is ready, whether
            // the arrival is running and whether a usable control of this screen has focus.
            UI2RaccourcisDesResultats.Geste geste =
                UI2RaccourcisDesResultats.DesResultats(appuis, tiroirOuvert,
                    tiroir != null && tiroir.ReplayPret, ArriveeEnCours,
                    UneEntreeUtilisableALeFocus());
            if (geste == UI2RaccourcisDesResultats.Geste.Aucun)
            {
                return false;
            }
            // The cancel is consumed only when it led to a gesture.
            if (annuler)
            {
                UI2MenuBase.PrendreLeRetour();
            }

            return Executer(geste);
        }

        /// <summary>
        /// Maps gestures onto the same button clicks the pointer uses. It returns false when the
        /// target is missing, inactive or not interactable, and for gestures it does not handle.
        /// Continuer goes through Sortir so the listeners on CONTINUE run.
        /// </summary>
        public bool Executer(UI2RaccourcisDesResultats.Geste geste)
        {
            switch (geste)
            {
                case UI2RaccourcisDesResultats.Geste.Rejouer:
                    return Appuyer(boutonRejouer);
                case UI2RaccourcisDesResultats.Geste.Continuer:
                    Sortir();
                    return true;
                case UI2RaccourcisDesResultats.Geste.OuvrirLesDetails:
                    return Appuyer(boutonDetails);
                case UI2RaccourcisDesResultats.Geste.FermerLesDetails:
                    FermerLesDetails();
                    return true;
                case UI2RaccourcisDesResultats.Geste.Regarder:
                    return tiroir != null && Appuyer(tiroir.boutonRegarder);
                case UI2RaccourcisDesResultats.Geste.PasserLAnimation:
                    PasserLArrivee();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// La sortie passe par le clic de Continuer ; sans bouton, Continuer est appelé
        /// directement.
        /// </summary>
        public void Sortir()
        {
            // Unlike Appuyer, this does not check whether CONTINUE is active or interactable. With
            // the rematch lobby open and CONTINUE hidden, its onClick is still invoked; this is
            // the path taken by the back chevron and the Continuer gesture.
            Button bouton = BoutonDe(boutonContinuer);
            if (bouton == null)
            {
                Continuer();
                return;
            }

            bouton.onClick.Invoke();
        }

        /// <summary>
        /// L'activation passe par le clic du bouton, s'il est actif et utilisable.
        /// </summary>
        private static bool Appuyer(UI2ButtonStyle piece)
        {
            // A missing or inactive piece returns false, so Executer reports the gesture as not
            // handled.
            if (piece == null || !piece.gameObject.activeInHierarchy)
            {
                return false;
            }

            Button bouton = piece.GetComponent<Button>();
            if (bouton == null || !bouton.IsInteractable())
            {
                return false;
            }

            bouton.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Vrai quand le focus est sur un Selectable utilisable de cet écran.
        /// </summary>
        private bool UneEntreeUtilisableALeFocus()
        {
            // A selection that is inactive or outside this screen's hierarchy does not count, even
            // if it is interactable.
            GameObject selection = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            if (selection == null || !selection.activeInHierarchy
                || !selection.transform.IsChildOf(transform))
            {
                return false;
            }

            var selectable = selection.GetComponent<Selectable>();
            return selectable != null && selectable.IsInteractable();
        }

        /// <summary>
        /// Shared by the DETAILS button and the open-details gesture, so both toggle the drawer the
        /// same way.
        /// </summary>
        public void BasculerLesDetails()
        {
            if (tiroirOuvert)
            {
                FermerLesDetails();
            }
            else
            {
                OuvrirLesDetails();
            }
        }

        /// <summary>
        /// Ouvrir estompe les actions et pose le focus sur Regarder si le replay est
        /// prêt, sinon sur la première ligne du tiroir.
        /// </summary>
        public void OuvrirLesDetails()
        {
            if (tiroir == null)
            {
                return;
            }

            // The flag and the drawer's activation come first because the second-line fitting
            // checks that the drawer is active, and the action row and key visuals read
            // tiroirOuvert.
            tiroirOuvert = true;
            tiroir.gameObject.SetActive(true);
            AjusterLaLigne2DeRejouer();
            PoserLaRangeeDActions();
            PoserLesTouchesDeLAppareil();

            GameObject cible = tiroir.ReplayPret && tiroir.boutonRegarder != null
                ? tiroir.boutonRegarder.gameObject
                : PremiereLigneDuTiroir();
            if (cible != null)
            {
                PoserLaSelection(cible);
            }
        }

        /// <summary>
        /// Closes the drawer and returns the selection to DETAILS, the button that opened it.
        /// </summary>
        public void FermerLesDetails()
        {
            FermerLesDetailsSansFocus();
            if (boutonDetails != null)
            {
                PoserLaSelection(boutonDetails.gameObject);
            }
        }

        /// <summary>
        /// Used by Init, where closing must not move the selection.
        /// </summary>
        private void FermerLesDetailsSansFocus()
        {
            tiroirOuvert = false;
            if (tiroir != null && tiroir.gameObject.activeSelf)
            {
                tiroir.gameObject.SetActive(false);
            }

            PoserLaRangeeDActions();
            // Forces the key visuals to be reapplied for the current device, since they were set
            // to icons while the drawer was open.
            appareilPose = -1;
            PoserLesTouchesDeLAppareil();
        }

        /// <summary>
        /// Le panneau des actions s'estompe derrière le tiroir et ne reçoit plus de
        /// clics ; avec le cadre du téléphone, il est masqué.
        /// </summary>
        private void PoserLaRangeeDActions()
        {
            if (actions == null)
            {
                return;
            }

            bool auPied = cadreDuTelephone != null;
            // Example: with the drawer open, alpha is 0.45 and the row takes neither interaction
            // nor raycasts. In the phone layout it is also deactivated, then reactivated on close.
            // The activeSelf test toggles it only when its state is wrong.
            actions.alpha = tiroirOuvert ? 0.45f : 1f;
            actions.interactable = !tiroirOuvert;
            actions.blocksRaycasts = !tiroirOuvert;
            if (auPied && actions.gameObject.activeSelf == tiroirOuvert)
            {
                actions.gameObject.SetActive(!tiroirOuvert);
            }
        }

        private GameObject PremiereLigneDuTiroir()
        {
            if (tiroir == null || tiroir.lignes == null)
            {
                return null;
            }

            // Returns the first line whose target is active in the hierarchy, then the close
            // button, and otherwise null.
            for (int i = 0; i < tiroir.lignes.Length; i++)
            {
                UI2TiroirDetails.Ligne ligne = tiroir.lignes[i];
                if (ligne != null && ligne.cible != null && ligne.cible.gameObject.activeInHierarchy)
                {
                    return ligne.cible.gameObject;
                }
            }

            return tiroir.boutonFermer != null ? tiroir.boutonFermer.gameObject : null;
        }

        public void Regarder()
        {
            // Does nothing unless a drawer exists and its replay is ready.
            if (tiroir != null && tiroir.ReplayPret)
            {
                UI2ReplayDeLaPartie.Regarder(tiroir.Releve);
            }
        }

        private static void PoserLaSelection(GameObject cible)
        {
            if (cible == null)
            {
                return;
            }

            // Prefers the UIManager singleton when one exists; otherwise it sets the selection on
            // the current EventSystem, if any.
            if (Singleton<UIManager>.InstanceExists)
            {
                Singleton<UIManager>.Instance.SetSelectedGameObject(cible);
                return;
            }

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(cible);
            }
        }

        /// <summary>
        /// L'anneau de focus suit la sélection de cet écran, à la manette ou en
        /// navigation clavier, et seulement au sommet.
        /// </summary>
        private void SuivreLeFocus(bool auSommet)
        {
            GameObject selection = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject
                : null;
            // The ring shows only when this screen is on top, a gamepad or keyboard navigation is
            // active, and the selection is active inside this screen.
            bool visible = auSommet && (UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier)
                           && selection != null && selection.activeInHierarchy
                           && selection.transform.IsChildOf(transform);
            if (selection == selectionSuivie && visible == focusSuiviVisible)
            {
                return;
            }

            selectionSuivie = selection;
            focusSuiviVisible = visible;
            PoserLeFocus(visible ? selection : null);
        }

        public void PoserLeFocus(GameObject cible)
        {
            if (anneauDeFocus == null)
            {
                return;
            }

            if (cible == null)
            {
                anneauDeFocus.Eteindre();
                return;
            }

            // Le rayon suit la tuile, sinon le fond de la plaque, sinon celui des boutons.
            var plaque = cible.GetComponentInChildren<UI2PlaqueDeJoueur>();
            float rayon = rayonDesBoutons;
            var tuile = cible.GetComponent<UI2TuileDeGain>();
            if (tuile != null)
            {
                rayon = tuile.rayon;
            }
            else if (plaque != null && plaque.fond != null)
            {
                rayon = plaque.fond.rayonElement;
            }

            anneauDeFocus.Entourer(
                (RectTransform)cible.transform, rayon);
        }

        /// <summary>
        /// Tooltip sources receive delegates rather than strings, so their text is computed when
        /// shown and follows the language, device and moment queue at that moment. Pieces without a
        /// UI2TooltipSource are skipped in SourceDe.
        /// </summary>
        private void PoserLesInfobulles()
        {
            // The PLAY AGAIN title is formatted with the model's mode. The keyboard gets a key
            // line, and the gamepad gets a pastille with the credited state.
            Source(boutonRejouer,
                () => UI2Strings.Format("ui2_resultats_info_rejouer",
                    UI2Strings.CurrentLanguageCode(),
                    "Queue {0} again", modele.mode),
                () => LigneDAction("ui2_ecrin_touche_entree", "Enter",
                                "ui2_resultats_info_credites",
                    "Your rewards are already credited"),
                () => PastillesDAction("valider",
                    "ui2_resultats_info_credites",
                    "Your rewards are already credited"));
            Source(boutonDetails,
                () => UI2Strings.Resolve("ui2_resultats_info_details",
                    UI2Strings.CurrentLanguageCode(),
                    "Match details"),
                () => LigneDeTouche("D"),
                () => PastillesDeTouche("resultats.details"));
            // The rematch description reads the second line's current text, so it reflects the
            // latest ready count.
            Source(boutonRevanche,
                () => UI2Strings.Resolve("ui2_fin_revanche",
                    UI2Strings.CurrentLanguageCode(),
                    "REMATCH"),
                () => revancheLigne2 != null ? revancheLigne2.text : string.Empty,
                null);
            Source(boutonRetour,
                () => UI2Strings.Resolve("ui2_resultats_info_continuer_accueil",
                    UI2Strings.CurrentLanguageCode(),
                    "Back to home"),
                () => LigneDeTouche(UI2Strings.Resolve("ui2_touche_esc",
                    UI2Strings.CurrentLanguageCode(), "Esc")),
                () => PastillesDeTouche("retour"));
            // The CONTINUE title depends on the moment queue at display time: rewards when moments
            // are waiting, home otherwise.
            Source(boutonContinuer,
                () => UI2FileDesMoments.Compte > 0
                    ? UI2Strings.Resolve("ui2_resultats_info_continuer_moments",
                        UI2Strings.CurrentLanguageCode(),
                        "See your rewards")
                    : UI2Strings.Resolve("ui2_resultats_info_continuer_accueil",
                        UI2Strings.CurrentLanguageCode(),
                        "Back to home"),
                () => LigneDeTouche(UI2Strings.Resolve("ui2_touche_esc",
                    UI2Strings.CurrentLanguageCode(), "Esc")),
                () => PastillesDeTouche("retour"));

            // Chaque tuile de la bande porte sa propre infobulle.
            if (bande != null && bande.tuiles != null)
            {
                for (int i = 0; i < bande.tuiles.Length; i++)
                {
                    UI2TuileDeGain tuile = bande.tuiles[i];
                    if (tuile == null)
                    {
                        continue;
                    }

                    // tuile is declared inside the loop body, so each closure reads its own tile's
                    // Posee, and a null infobulle shows as an empty title.
                    SourceDe(tuile.gameObject, () => tuile.Posee.infobulle ?? string.Empty, null, null);
                }
            }

            // Chaque place montre le score de son joueur.
            for (int i = 0; i < places.Length; i++)
            {
                UI2ResultatsScreen.Place place = places[i];
                if (place == null || place.cible == null)
                {
                    continue;
                }

                // indice is copied per iteration because a closure on i would see the loop's final
                // value.
                int indice = i;
                SourceDe(place.cible.gameObject, () => ScoreDeLaPlace(indice), null, null);
            }
        }

        private string ScoreDeLaPlace(int i)
        {
            // Returns an empty string when the model has no places, the index is past them, or the
            // player at that index is absent.
            if (modele.places == null || i >= modele.places.Length || !modele.places[i].present)
            {
                return string.Empty;
            }
            return UI2Strings.Format("ui2_resultats_info_score",
                UI2Strings.CurrentLanguageCode(), "Score {0}",
                UI2ModeleDesResultats.Chiffre(modele.places[i].score));
        }

        /// <summary>
        /// Passes the button's GameObject, or null, to SourceDe.
        /// </summary>
        private static void Source(UI2ButtonStyle piece, Func<string> titre,
            Func<string> description,
            Func<IList<UI2Tooltip.Pastille>> pastilles)
        {
            SourceDe(piece != null ? piece.gameObject : null, titre, description, pastilles);
        }

        /// <summary>
        /// Overwrites all three delegates, so passing null clears a description or pastilles set
        /// earlier.
        /// </summary>
        private static void SourceDe(GameObject piece, Func<string> titre,
            Func<string> description,
            Func<IList<UI2Tooltip.Pastille>> pastilles)
        {
            UI2TooltipSource source = piece != null ? piece.GetComponent<UI2TooltipSource>() : null;
            if (source == null)
            {
                return;
            }

            source.LireLeTitre = titre;
            source.LireLaDescription = description;
            source.LireLesPastilles = pastilles;
        }

        /// <summary>
        /// La ligne d'action de l'infobulle : au clavier, la touche puis l'état ; à la
        /// manette, rien (la pastille la porte) ; ailleurs, l'état seul.
        /// </summary>
        private string LigneDAction(string termeTouche, string repliTouche,
            string terme, string repli)
        {
            // Value 1 returns an empty string because the pad pastille carries the information.
            // Value 0 prefixes the resolved key text to the state. Any other value returns the
            // state alone.
            string langue = UI2Strings.CurrentLanguageCode();
            string etat = UI2Strings.Resolve(terme, langue, repli);
            int appareil = AppareilCourant;
            if (appareil == 1)
            {
                return string.Empty;
            }
            return appareil == 0
                ? UI2EcrinScreen.ToucheClaireEnTexte(
                    UI2Strings.Resolve(termeTouche, langue, repliTouche))
                      + " " + etat
                : etat;
        }

        // La touche ne s'écrit qu'au clavier.
        private string LigneDeTouche(string touche)
        {
            // Returns an empty string for every device other than value 0.
            return AppareilCourant != 0
                ? string.Empty
                : UI2EcrinScreen.ToucheClaireEnTexte(touche);
        }

        /// <summary>
        /// À la manette, la pastille de l'action : son glyphe et son état.
        /// </summary>
        private System.Collections.Generic.IList<UI2Tooltip.Pastille>
            PastillesDAction(string cle, string terme, string repli)
        {
            // Returns null off gamepad. On gamepad it always returns one pastille, even when no
            // sprite is found, because the state text still needs to appear.
            if (AppareilCourant != 1)
            {
                return null;
            }

            Sprite sprite = UI2PadGlyphes.Current != null
                ? UI2PadGlyphes.Current.SpritePourAction(cle) : null;
            return new[]
            {
                new UI2Tooltip.Pastille
                {
                    image = sprite,
                    texte = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli)
                }
            };
        }

        /// <summary>
        /// À la manette, la pastille de la touche : son glyphe seul, s'il existe.
        /// </summary>
        private System.Collections.Generic.IList<UI2Tooltip.Pastille>
            PastillesDeTouche(string cle)
        {
            // Returns null off gamepad, and also when no sprite exists, since the pastille would
            // carry no text.
            if (AppareilCourant != 1)
            {
                return null;
            }

            UnityEngine.Sprite sprite = UI2PadGlyphes.Current != null
                ? UI2PadGlyphes.Current.SpritePourAction(cle) : null;
            if (sprite == null)
            {
                return null;
            }

            return new[]
            {
                new UI2Tooltip.Pastille
                {
                    image = sprite, texte = string.Empty
                }
            };
        }

        private void DemarrerLArrivee()
        {
            // Resting positions are captured before anything moves, and the array is only
            // reallocated when the place count changed.
            confettisLances = false;
            int nombre = places.Length;
            if (reposDesScenes.Length != nombre)
            {
                reposDesScenes = new float[nombre];
            }

            for (int i = 0; i < nombre; i++)
            {
                reposDesScenes[i] = places[i] != null && places[i].scene != null
                    ? places[i].scene.anchoredPosition.y
                    : 0f;
            }

            // Slots and duration are computed from the current model, so Poser must have run
            // before the arrival starts.
            ordreDArrivee = OrdreDeRang();
            finDArrivee = FinDeLArrivee();

            // Outside play mode, or when the motion settings bring the duration to zero, the final
            // state is posed at once and confetti are attempted; otherwise the timer starts at
            // zero.
            bool anime = Application.isPlaying
                && (UI2Motion.DureeClaire(finDArrivee) > 0f);
            tempsDArrivee = anime ? 0f : -1f;
            PoserLArrivee(anime ? 0f : finDArrivee);
            // Forced, so animators are frozen or resumed right away rather than at the next
            // thirty-frame check.
            FigerLIdleSiReduit(true);
            if (!anime)
            {
                LancerLesConfettis();
            }
        }

        /// <summary>
        /// Arrival length as computed at the last start.
        /// </summary>
        public float FinDArrivee => finDArrivee;

        /// <summary>
        /// La fin de l'arrivée : la dernière place montée ou la bande terminée, au plus
        /// 1,8 s.
        /// </summary>
        private float FinDeLArrivee()
        {
            // Example: six places finish at 5 × 0.12 + 0.3 = 0.9 s. A strip whose counters end at
            // 1.0 gives 1.35, so the result is 1.35. A strip ending at 2.0 would give 2.35, capped
            // to 1.8.
            float placesFinies = Mathf.Max(0, places.Length - 1) * 0.12f + 0.3f;
            float bandeFinie = 0.35f + (bande != null ? bande.FinDesCompteursPoses() : 0f);
            return Mathf.Min(1.8f, Mathf.Max(placesFinies, bandeFinie));
        }

        /// <summary>
        /// Les places montent dans l'ordre de rang, le gagnant en premier ; sans rang
        /// connu, une place garde son ordre. ordre[i] donne le cran d'arrivée de la
        /// place i.
        /// </summary>
        private int[] OrdreDeRang()
        {
            var indices = new List<int>();
            for (int i = 0; i < places.Length; i++)
            {
                indices.Add(i);
            }

            UI2ModeleDesResultats.Joueur[] joueurs = modele.places;
            if (joueurs == null)
            {
                joueurs = new UI2ModeleDesResultats.Joueur[0];
            }

            // Unranked players (rang below 1) and indexes past the player array sort as rank 99,
            // and ties fall back to place index, so the order is deterministic. Example: ranks [3,
            // 1, 0, 2] sort to indices [1, 3, 0, 2], giving ordre = [2, 0, 3, 1].
            indices.Sort((a, b) =>
            {
                int ra = a < joueurs.Length && joueurs[a].rang >= 1 ? joueurs[a].rang : 99;
                int rb = b < joueurs.Length && joueurs[b].rang >= 1 ? joueurs[b].rang : 99;
                return ra == rb ? a.CompareTo(b) : ra.CompareTo(rb);
            });
            var ordre = new int[places.Length];
            for (int i = 0; i < indices.Count; i++)
            {
                ordre[indices[i]] = i;
            }

            return ordre;
        }

        /// <summary>
        /// L'horloge est le temps réel, pause comprise.
        /// </summary>
        private void AvancerLArrivee(float dt)
        {
            if (tempsDArrivee < 0f)
            {
                return;
            }

            // Reaching the end hands over to PasserLArrivee, which stops the clock, poses the
            // final state and launches confetti.
            tempsDArrivee += dt;
            if (tempsDArrivee >= finDArrivee)
            {
                PasserLArrivee();
                return;
            }

            PoserLArrivee(tempsDArrivee);
            // Confetti are attempted from 0.25 s into the arrival.
            if (!confettisLances && tempsDArrivee >= 0.25f)
            {
                LancerLesConfettis();
            }
        }

        /// <summary>
        /// Calling this again only re-poses the final state, since the confetti are guarded by
        /// their flag.
        /// </summary>
        public void PasserLArrivee()
        {
            tempsDArrivee = -1f;
            PoserLArrivee(finDArrivee);
            LancerLesConfettis();
        }

        /// <summary>
        /// Pose l'arrivée au temps t : les places montent de leur écart, la bande, les
        /// flancs et la cote suivent à partir de 0,35 s.
        /// </summary>
        public void PoserLArrivee(float t)
        {
            // Rise distance of 28 units times the profile scale, passed through the motion
            // settings.
            float ecart = UI2Motion.DeplacementClair(28f * Profil.echelle);
            int nombre = places.Length;
            for (int i = 0; i < nombre; i++)
            {
                Place place = places[i];
                if (place == null)
                {
                    continue;
                }

                // Each place starts 0.12 s per arrival slot and rises over 0.3 s. Example: slot 2
                // starts at 0.24, so at t = 0.39 the fraction is 0.5 before OutQuart. The scene
                // sits at rest + offset × (1 − weight), and the weight is also the place's alpha.
                float debut = (i < ordreDArrivee.Length ? ordreDArrivee[i] : i) * 0.12f;
                float poids = UI2ChronologieDuMoment.OutQuart(Mathf.Clamp01((t - debut) / 0.3f));

                if (place.scene != null && i < reposDesScenes.Length)
                {
                    place.scene.anchoredPosition = new Vector2(
                        place.scene.anchoredPosition.x,
                        reposDesScenes[i] + ecart * (1f - poids));
                }

                if (place.creature != null)
                {
                    // Before its start, a creature is scaled to 0.001. In full motion it grows
                    // from 0.85 to 1 with the weight; in any other motion regime it stays at 1.
                    float pousse = t < debut
                        ? 0.001f
                        : UI2Motion.RegimeClair == UI2Motion.Regime.Complet
                            ? Mathf.Lerp(0.85f, 1f, poids)
                            : 1f;
                    place.creature.transform.localScale = Vector3.one * pousse;
                }

                if (place.groupe != null)
                {
                    place.groupe.alpha = poids;
                }
            }

            if (bande != null)
            {
                // The strip gets time relative to 0.35 s, which is negative before it begins.
                bande.AvancerAuTemps(t - 0.35f);
            }

            // Les flancs paraissent en même temps que la bande.
            float flanc = Mathf.Clamp01((t - 0.35f) / 0.5f);
            PoserLOpaciteDuFlanc(panneauDesGains, ref groupeDesGains, flanc);
            PoserLOpaciteDuFlanc(panneauDesDefis, ref groupeDesDefis, flanc);

            // The rating also gets time relative to 0.35 s, together with the current motion
            // regime.
            if (cote != null)
            {
                cote.Avancer(t - 0.35f, UI2Motion.RegimeClair);
            }
        }

        private static void PoserLOpaciteDuFlanc(UI2PanneauDeFlanc flanc,
            ref CanvasGroup groupe, float opacite)
        {
            if (flanc == null)
            {
                return;
            }

            // The group is looked up or added on first use and stored through the ref parameter,
            // so later frames only set the alpha.
            if (groupe == null)
            {
                groupe = ((Component)flanc).GetComponent<CanvasGroup>();
                if (groupe == null)
                {
                    groupe = ((Component)flanc).gameObject.AddComponent<CanvasGroup>();
                }
            }
            groupe.alpha = opacite;
        }

        /// <summary>
        /// En mouvement réduit, les Animator des créatures sont figés à leur pose de
        /// départ ; hors réduit, ils reprennent. Vérifié toutes les trente images.
        /// </summary>
        private void FigerLIdleSiReduit(bool forcer)
        {
            if (!forcer && Time.frameCount < prochaineVerificationDeLIdle)
            {
                return;
            }

            // Checks again thirty frames later. Only animators with a controller are considered,
            // including those on inactive children.
            prochaineVerificationDeLIdle = Time.frameCount + 30;
            bool reduit = UI2Motion.RegimeClair == UI2Motion.Regime.Reduit;
            for (int i = 0; i < places.Length; i++)
            {
                UI2CreatureStage stage = places[i] != null ? places[i].creature : null;
                if (stage == null)
                {
                    continue;
                }

                // The list overload of GetComponentsInChildren clears the buffer before filling
                // it, so it holds only this stage's animators.
                stage.GetComponentsInChildren(true, animateurs);
                for (int j = 0; j < animateurs.Count; j++)
                {
                    Animator animateur = animateurs[j];
                    if (animateur == null || animateur.runtimeAnimatorController == null)
                    {
                        continue;
                    }

                    int identifiant = animateur.GetInstanceID();
                    if (reduit)
                    {
                        // HashSet.Add returns false for an animator already frozen, so Rebind,
                        // Update(0) and speed 0 run once, leaving it at its starting pose. Leaving
                        // reduced mode resumes only the animators this screen froze.
                        if (animateursFiges.Add(identifiant))
                        {
                            animateur.Rebind();
                            animateur.Update(0f);
                            animateur.speed = 0f;
                        }
                    }
                    else if (animateursFiges.Remove(identifiant))
                    {
                        animateur.speed = 1f;
                    }
                }
            }
        }

        private void LancerLesConfettis()
        {
            if (confettisLances)
            {
                return;
            }

            // The flag is set before the checks, so a non-victory, a missing sky or reduced motion
            // also counts as done for this arrival.
            confettisLances = true;
            if (!Application.isPlaying || ciel == null || modele.verdict != UI2ModeleDesResultats.Verdict.Victoire)
            {
                return;
            }

            // Les confettis ne partent qu'en mouvement complet.
            if ((int)UI2Motion.RegimeClair != (int)UI2Motion.Regime.Complet)
            {
                return;
            }

            // Celebrates over the sky area with 28 as its count argument and no delay.
            UI2Particules.Celebrer(ciel, 0f, 28);
        }

        /// <summary>L'effet de victoire d'une place, ou null.</summary>
        public UI2EffetDeVictoireEnVitrine EffetDeLaPlace(int i)
        {
            // Returns null for indexes outside the effect array, and for places without an effect.
            return i >= 0 && i < effets.Length ? effets[i] : null;
        }

        /// <summary>Un joueur présent classé dans les trois premiers porte sa carte.</summary>
        public static bool PorteSaCarte(UI2ModeleDesResultats.Joueur j)
        {
            // Example: a present player with rank 3 wears the card, while rank 4 or rank 0
            // (unranked) does not.
            return j.present && j.rang >= 1 && j.rang <= 3;
        }

        /// <summary>
        /// Un joueur assis et classé joue son effet de victoire : le podium en
        /// individuel, le premier rang en équipes.
        /// </summary>
        public static bool JoueSonEffet(UI2ModeleDesResultats.Joueur j, bool enEquipes)
        {
            // Absent, seatless or unranked players never play an effect. Example: rank 2 plays in
            // solo matches but not in team matches.
            if (!j.present || j.siege < 0 || j.rang < 1)
            {
                return false;
            }

            return enEquipes ? j.rang == 1 : j.rang <= 3;
        }

        private static UI2CarteDeJoueur CarteDe(UI2ModeleDesResultats.Joueur j)
        {
            // Without a seat, the local player gets the local card and anyone else the base card.
            if (j.siege < 0)
            {
                return j.local ? UI2CartesDeJoueurs.Locale : UI2CarteDeJoueur.DeBase;
            }

            return UI2CartesDeJoueurs.DuSiege(j.siege, j.local);
        }

        private void PoserLaCarteDeLaPlace(Place place, UI2ModeleDesResultats.Joueur j, int i)
        {
            if (place == null || place.plaque == null)
            {
                return;
            }

            bool porte = PorteSaCarte(j);
            UI2CarteDeJoueur carte = porte ? CarteDe(j) : UI2CarteDeJoueur.DeBase;
            // A card that equals the base card once its defaults are filled is treated as not
            // worn.
            porte &= !carte.AvecDefauts().MemeQue(UI2CarteDeJoueur.DeBase);
            if (porte)
            {
                // For the local player, the account's creature name is preferred when it is set;
                // otherwise the player's creature is used.
                carte = carte.AvecLePortraitSiIconeDeBase(
                    j.local && !string.IsNullOrEmpty(UI2Stubs.CreatureNom) ? UI2Stubs.CreatureNom : j.creature);
            }

            // Cards are staggered by place index; place 3 starts 3 × 0.137 = 0.411 s late.
            place.plaque.PoserLaCarte(porte, carte, i * DephasageDesCartes);
        }

        /// <summary>
        /// Prépare les effets de victoire des places, dans l'ordre d'arrivée et au plus
        /// EffetsMax. Un vainqueur seul part en avance, les autres après lui. Rien n'est
        /// refait si les joueurs et leurs rangs n'ont pas changé.
        /// </summary>
        public void PreparerLaVitrineDesRangs()
        {
            UI2ModeleDesResultats.Joueur[] joueurs = modele.places ?? new UI2ModeleDesResultats.Joueur[0];
            var empreinte = new StringBuilder();
            for (int i = 0; i < joueurs.Length; i++)
            {
                // Absent players are written as -9. Example: a present player on seat 2 with rank
                // 1, then an absent unranked player, in teams, gives "2:1;-9:0;e".
                empreinte.Append(joueurs[i].present ? joueurs[i].siege : -9)
                    .Append(':').Append(joueurs[i].rang).Append(';');
            }

            empreinte.Append(modele.enEquipes ? 'e' : 'm');
            // Effects are kept when the fingerprint matches and the arrays still cover every
            // place.
            if (string.Equals(empreinte.ToString(), vitrineMontee, StringComparison.Ordinal)
                && effets.Length == places.Length)
            {
                return;
            }

            LibererLaVitrineDesRangs();
            vitrineMontee = empreinte.ToString();
            int nombre = places.Length;
            effets = new UI2EffetDeVictoireEnVitrine[nombre];
            departsDesEffets = new float[nombre];
            avancesDesEffets = new float[nombre];
            effetsPartis = new bool[nombre];

            int premiers = 0;
            int indiceDuPremier = -1;
            for (int i = 0; i < joueurs.Length && i < nombre; i++)
            {
                if (joueurs[i].present && joueurs[i].rang == 1)
                {
                    premiers++;
                    indiceDuPremier = i;
                }
            }

            // A lone winner exists only outside team mode, when exactly one present player among
            // the places holds rank 1.
            bool vainqueurSeul = !modele.enEquipes && premiers == 1;
            int[] ordre = OrdreDeRang();
            // The lone winner's arrival time, used to delay the other effects.
            float arriveeDuVainqueur = vainqueurSeul ? ordre[indiceDuPremier] * 0.12f + 0.3f : 0f;
            int montes = 0;
            // Walks the arrival slots in order and stops once EffetsMax effects are built.
            for (int cran = 0; cran < nombre && montes < EffetsMax; cran++)
            {
                // Array.IndexOf turns a slot back into the place that holds it.
                int i = Array.IndexOf(ordre, cran);
                if (i < 0 || i >= joueurs.Length || places[i] == null || places[i].creature == null
                    || !JoueSonEffet(joueurs[i], modele.enEquipes))
                {
                    continue;
                }

                bool estLeVainqueur = vainqueurSeul && i == indiceDuPremier;
                var effet = new UI2EffetDeVictoireEnVitrine(places[i].creature, joueurs[i].siege,
                    joueurs[i].local, vainqueurSeul && !estLeVainqueur ? 0.6f : 1f);
                effet.Precharger();
                // Effects that preload nothing are dropped and do not count toward EffetsMax.
                if (!effet.AUnEffet)
                {
                    continue;
                }

                effets[i] = effet;
                float arrivee = ordre[i] * 0.12f + 0.3f;
                // Example: the winner in slot 0 arrives at 0.3. Slot 1 would start at 0.42 but
                // waits until max(0.42, 0.3 + 0.85) = 1.15. The winner gets a 0.45 s advance.
                departsDesEffets[i] = vainqueurSeul && !estLeVainqueur
                    ? Mathf.Max(arrivee, arriveeDuVainqueur + 0.85f)
                    : arrivee;
                avancesDesEffets[i] = estLeVainqueur ? 0.45f : 0f;
                montes++;
            }

            // The foreground is raised only when at least one effect was built.
            SouleverLAvantPlan(montes > 0);
        }

        public void LibererLaVitrineDesRangs()
        {
            // Stops every built effect. Clearing vitrineMontee also keeps Poser from rebuilding
            // effects until PreparerLaVitrineDesRangs runs again.
            for (int i = 0; i < effets.Length; i++)
            {
                if (effets[i] != null)
                {
                    effets[i].Arreter();
                }
            }

            effets = new UI2EffetDeVictoireEnVitrine[0];
            effetsPartis = new bool[0];
            vitrineMontee = string.Empty;
            SouleverLAvantPlan(false);
        }

        private void AvancerLaVitrineDesRangs(float dt)
        {
            bool vivants = false;
            for (int i = 0; i < effets.Length; i++)
            {
                UI2EffetDeVictoireEnVitrine effet = effets[i];
                if (effet == null)
                {
                    continue;
                }

                // An effect starts when the arrival clock reaches its start time, or at once when
                // no arrival is running. In that second case it plays without its advance.
                if (!effetsPartis[i] && (!ArriveeEnCours || tempsDArrivee >= departsDesEffets[i]))
                {
                    effetsPartis[i] = true;
                    effet.Jouer(ArriveeEnCours ? avancesDesEffets[i] : 0f);
                }

                effet.Avancer(dt);
                // An effect counts as alive while it has not started or its instance still exists.
                vivants |= !effetsPartis[i] || effet.Instance != null;
            }

            // Plus aucun effet vivant : l'avant-plan redescend.
            if (!vivants && canevasDeLAvantPlan != null && canevasDeLAvantPlan.overrideSorting)
            {
                SouleverLAvantPlan(false);
            }
        }

        public void SimulerLaVitrineDesRangs(float t)
        {
            for (int i = 0; i < effets.Length; i++)
            {
                if (effets[i] != null)
                {
                    // Each effect is simulated at its local time. Example: start 1.15, advance 0,
                    // t = 2 gives 0.85.
                    effets[i].SimulerA(t - departsDesEffets[i] + avancesDesEffets[i]);
                }
            }
        }

        /// <summary>
        /// Quand un effet est posé, l'avant-plan passe dans un Canvas qui trie au-dessus
        /// des Canvas des créatures ; sinon, il reprend l'ordre de son parent.
        /// </summary>
        private void SouleverLAvantPlan(bool souleve)
        {
            // The canvas is only created when raising; a request to lower with no canvas does
            // nothing.
            if (canevasDeLAvantPlan == null)
            {
                if (!souleve)
                {
                    return;
                }

                var avantPlan = GetComponentInChildren<UI2AvantPlanDeVitrine>(true);
                Canvas parent = avantPlan != null && avantPlan.transform.parent != null
                    ? avantPlan.transform.parent.GetComponentInParent<Canvas>()
                    : null;
                if (avantPlan == null || parent == null)
                {
                    return;
                }

                // The root canvas supplies the raycaster settings to copy.
                Canvas racine = parent.rootCanvas != null ? parent.rootCanvas : parent;
                canevasDeLAvantPlan = avantPlan.GetComponent<Canvas>();
                if (canevasDeLAvantPlan == null)
                {
                    canevasDeLAvantPlan = avantPlan.gameObject.AddComponent<Canvas>();
                    canevasDeLAvantPlan.hideFlags = HideFlags.DontSave;
                }

                // Merges the shader channels of the root and the parent, so graphics under the new
                // canvas keep the channels their parents enable.
                canevasDeLAvantPlan.additionalShaderChannels |=
                    racine.additionalShaderChannels | parent.additionalShaderChannels;
                // A raycaster is added when missing, with the root's blocking settings copied, so
                // clicks on the raised foreground are still detected. Both added components are
                // marked DontSave.
                if (avantPlan.GetComponent<GraphicRaycaster>() == null)
                {
                    var rayonsDeLaRacine = racine.GetComponent<GraphicRaycaster>();
                    var rayons = avantPlan.gameObject.AddComponent<GraphicRaycaster>();
                    rayons.hideFlags = HideFlags.DontSave;
                    if (rayonsDeLaRacine != null)
                    {
                        rayons.ignoreReversedGraphics = rayonsDeLaRacine.ignoreReversedGraphics;
                        rayons.blockingObjects = rayonsDeLaRacine.blockingObjects;
                        rayons.blockingMask = rayonsDeLaRacine.blockingMask;
                    }
                }
            }

            Canvas dessous = canevasDeLAvantPlan.transform.parent != null
                ? canevasDeLAvantPlan.transform.parent.GetComponentInParent<Canvas>()
                : null;
            // Sorting is overridden only when raising and when a canvas exists above the
            // foreground.
            canevasDeLAvantPlan.overrideSorting = souleve && dessous != null;
            if (!canevasDeLAvantPlan.overrideSorting)
            {
                return;
            }

            // The new order sits above the parent and every creature canvas. Example: parent 0 and
            // creature canvases 5 and 10 give 10 + 33 = 43.
            int ordre = dessous.sortingOrder;
            for (int i = 0; i < places.Length; i++)
            {
                Canvas canevas = places[i] != null && places[i].creature != null
                    ? places[i].creature.GetComponentInParent<Canvas>()
                    : null;
                if (canevas != null && canevas != canevasDeLAvantPlan)
                {
                    ordre = Mathf.Max(ordre, canevas.sortingOrder);
                }
            }

            canevasDeLAvantPlan.sortingLayerID = dessous.sortingLayerID;
            canevasDeLAvantPlan.sortingOrder = ordre + 32 + 1;
        }

        /// <summary>
        /// Écarte le sous-titre et la cote des flancs qui les chevauchent : ils glissent
        /// dans l'espace libre, ou la cote passe sous le sous-titre si la place manque.
        /// </summary>
        private void EviterLesFlancs()
        {
            if (sousTitre == null || !sousTitre.gameObject.activeSelf || float.IsNaN(centreDuSousTitre))
            {
                return;
            }

            // The width to fit covers the subtitle plus, when a rating is shown, the gap and the
            // rating.
            bool avecCote = cote != null && largeurDeLaCotePosee > 0f;
            float largeur = largeurDuSousTitrePose + (avecCote ? jourDeLaCote + largeurDeLaCotePosee : 0f);
            var parent = sousTitre.parent as RectTransform;
            // The free band starts at the profile margin on each side of the subtitle's parent.
            float gauche = UI2Clair.Resultats.Pc.marge * Profil.echelle;
            float droite = (parent != null ? parent.rect.width : 0f) - gauche;
            // y is negated so that top and bottom grow downward from the anchor.
            float haut = -sousTitre.anchoredPosition.y;
            float bas = haut + sousTitre.rect.height;
            BornerParLeFlanc(panneauDesGains, haut, bas, ref gauche, ref droite, true);
            BornerParLeFlanc(panneauDesDefis, haut, bas, ref gauche, ref droite, false);
            float debut = centreDuSousTitre - largeur * 0.5f;
            float fin = debut + largeur;
            // When the group already fits between the bounds, positions are left as posed.
            if (debut >= gauche && fin <= droite)
            {
                return;
            }

            RectTransform geoDeLaCote = avecCote ? (RectTransform)cote.transform : null;
            // When the group fits in the free space, it slides just far enough. Example: bounds
            // 100 and 700, width 300, center 150: the center is clamped to 250, so the group
            // starts at 100.
            if (largeur <= droite - gauche)
            {
                float depart = Mathf.Clamp(centreDuSousTitre, gauche + largeur * 0.5f, droite - largeur * 0.5f)
                               - largeur * 0.5f;
                sousTitre.anchoredPosition = new Vector2(
                    depart + largeurDuSousTitrePose * 0.5f, sousTitre.anchoredPosition.y);
                if (geoDeLaCote != null)
                {
                    geoDeLaCote.anchoredPosition = new Vector2(
                        depart + largeurDuSousTitrePose + jourDeLaCote + largeurDeLaCotePosee * 0.5f,
                        sousTitre.anchoredPosition.y);
                }

                return;
            }

            // Without enough room, the subtitle returns to its designed center and the rating is
            // centered below it, half a gap lower.
            sousTitre.anchoredPosition = new Vector2(centreDuSousTitre, sousTitre.anchoredPosition.y);
            if (geoDeLaCote != null)
            {
                geoDeLaCote.anchoredPosition = new Vector2(centreDuSousTitre,
                    sousTitre.anchoredPosition.y - sousTitre.rect.height - jourDeLaCote * 0.5f);
            }
        }

        private static void BornerParLeFlanc(UI2PanneauDeFlanc flanc, float haut, float bas,
            ref float gauche, ref float droite, bool aGauche)
        {
            if (flanc == null || !flanc.gameObject.activeInHierarchy)
            {
                return;
            }

            var geo = (RectTransform)flanc.transform;
            // A panel counts only if it is active and overlaps the subtitle's vertical band. A
            // left panel moves the left bound past its right edge, and a right panel moves the
            // right bound before its left x, each with half a margin of spacing.
            float dessus = -geo.anchoredPosition.y;
            if (dessus + geo.rect.height <= haut || dessus >= bas)
            {
                return;
            }

            float jour = UI2Clair.Resultats.Pc.marge * 0.5f;
            if (aGauche)
            {
                gauche = Mathf.Max(gauche, geo.anchoredPosition.x + geo.rect.width + jour);
                return;
            }

            droite = Mathf.Min(droite, geo.anchoredPosition.x - jour);
        }

        private void AjusterLaLigne2DeRejouer()
        {
            if (rejouerLigne2 == null || boutonRejouer == null)
            {
                return;
            }

            // The font size is computed from the profile once, then cached.
            if (corpsDeLaLigne2 < 0f)
            {
                corpsDeLaLigne2 = Profil.corpsLigne2 * Profil.echelle;
            }

            AjusterUneLigne2(boutonRejouer, rejouerLigne2);
            // The drawer's copy of the line is fitted only while the drawer is active in the
            // hierarchy.
            if (tiroir != null && tiroir.gameObject.activeInHierarchy)
            {
                AjusterUneLigne2(tiroir.boutonRejouer, tiroir.rejouerLigne2);
            }
        }

        private void AjusterUneLigne2(UI2ButtonStyle bouton, TMPro.TextMeshProUGUI ligne)
        {
            if (bouton == null || ligne == null)
            {
                return;
            }

            // Fits the line to the width available in its button, aiming at the cached size with
            // 72% of it as the lower limit.
            UI2AjustementDuTexte.Ajuster(ligne, corpsDeLaLigne2,
                UI2AjustementDuTexte.LargeurUtile(bouton, ligne.transform.parent),
                corpsDeLaLigne2 * 0.72f);
        }

        public UI2DemandeDuRecu DemandeDuRecu => demandeDuRecu;

        public void RecuRendu(string identite, UI2DemandeDuRecu.Issue issue)
        {
            // Guards against a callback arriving after the screen was destroyed.
            if (this == null)
            {
                return;
            }

            // Records the outcome on the current clock, then logs whether another request is
            // scheduled.
            demandeDuRecu.Rendre(identite, issue, Maintenant);
            Debug.Log("[BBBUI2] UI2_RESULTATS_POSE recu-rendu=" + issue
                      + " match=" + identite
                      + " suite=" + (demandeDuRecu.EnCours ? "redemande-programmee" : "aucune")
                      + " redemandes=" + demandeDuRecu.RedemandesFaites);
            // The layout is refreshed only while the screen is open and active.
            if (isActiveAndEnabled && IsOpen)
            {
                Poser();
            }
        }

        public void BattreLaDemandeDuRecu()
        {
            // Battre is called every open frame with this game's match id; the layout is rebuilt
            // only when it returns true.
            if (demandeDuRecu.Battre(UI2Recus.MatchIdDeLaPartie, Maintenant, DemanderLeRecu)
                && isActiveAndEnabled && IsOpen)
            {
                Poser();
            }
        }

        public void OuvrirLaDemandeDuRecu()
        {
            demandeDuRecu.Ouvrir(UI2Recus.MatchIdDeLaPartie, Maintenant, DemanderLeRecu);
        }

        public void PoserAvecLaDemande(UI2ModeleDesResultats.Entrees entrees)
        {
            // The in-progress flag is set only when no receipt is present and the running request
            // is for this game's match id, so a request for another match does not show as
            // pending.
            entrees.recuEnCours = !entrees.aUnRecu && demandeDuRecu.EnCours
                                  && string.Equals(demandeDuRecu.Identite, UI2Recus.MatchIdDeLaPartie,
                                      StringComparison.Ordinal);
            Poser(entrees);
        }

        /// <summary>
        /// A test clock, when injected, replaces unscaled time for every receipt-request timing.
        /// </summary>
        private float Maintenant => horloge != null ? horloge() : Time.unscaledTime;

        private void DemanderLeRecu(string identite)
        {
            Debug.Log("[BBBUI2] UI2_RESULTATS_POSE recu-demande=partie match=" + identite
                      + " redemandes=" + demandeDuRecu.RedemandesFaites);
            // An injected requester takes precedence. Without one and without a backend, the
            // request fails at once with Panne so its retry logic can run.
            if (demandeurDeRecu != null)
            {
                demandeurDeRecu(identite);
                return;
            }

            UI2BackendClient backend = UI2BackendClient.Courant;
            if (backend == null)
            {
                demandeDuRecu.Rendre(identite, UI2DemandeDuRecu.Issue.Panne, Maintenant);
                return;
            }

            // The backend's answer goes back through RecuRendu with the same identity.
            backend.DemanderLeRecuDuMatch(identite, issue => RecuRendu(identite, issue));
        }

        public UI2ModeleDesResultats.Modele Modele => modele;

        public UI2Clair.Resultats.Profil Profil => UI2Clair.Resultats.De(cadreDuTelephone != null);

        /// <summary>
        /// The finally block refreshes the Continue badge even if base.Resume throws, since the
        /// moment queue may have changed while another screen was on top.
        /// </summary>
        public override void Resume()
        {
            try
            {
                base.Resume();
            }
            finally
            {
                PoserLaPastilleDeContinuer();
            }
        }

        public override void Init()
        {
            // Order matters. The layout runs before the effects and the wiring because the tiles
            // and model must exist first. The arrival starts last so it captures resting positions
            // from the finished layout.
            base.Init();
            FermerLesDetailsSansFocus();
            EteindreLeSalonDeRevanche();
            OuvrirLaDemandeDuRecu();
            Poser();
            PreparerLaVitrineDesRangs();
            CablerLesEntrees();
            DemarrerLArrivee();
        }

        public override void Cleanup()
        {
            // Effects stop first, and an unfinished arrival is posed at its end so places and
            // panels are left at rest. Then the request closes and the stages empty, and resetting
            // the creature keys makes the next Init restage every place.
            LibererLaVitrineDesRangs();
            if (ArriveeEnCours)
            {
                PasserLArrivee();
            }

            demandeDuRecu.Fermer();
            ViderLaScene();
            base.Cleanup();
        }

        public void Poser()
        {
            // Reads fresh inputs, then adds the receipt request state before laying everything
            // out.
            PoserAvecLaDemande(UI2ModeleDesResultats.Lire());
        }

        public void Poser(UI2ModeleDesResultats.Entrees entrees)
        {
            // The phone frame and centering are applied first, because later steps read positions
            // and widths that depend on them.
            if (cadreDuTelephone != null)
            {
                cadreDuTelephone.Poser();
            }

            CadrerLaComposition();
            // The resolved language is written back into the inputs so the composed model uses the
            // same language as the screen.
            string langue = string.IsNullOrEmpty(entrees.langue) ? UI2Strings.CurrentLanguageCode() : entrees.langue;
            entrees.langue = langue;
            // Receipt moments are queued before composing, so the Continue badge and tooltip see
            // them.
            PreparerLesMoments(entrees);
            modele = UI2ModeleDesResultats.Composer(entrees);
            recuPose = entrees.aUnRecu;
            PoserLaScene(langue);
            PoserLeVerdict(langue);
            PoserLesSoldes(entrees);
            if (bande != null)
            {
                bande.Poser(modele.tuiles, modele.messageDeBande);
            }

            if (panneauDesGains != null)
            {
                panneauDesGains.Poser(UI2Strings.Resolve("ui2_resultats_flanc_gains", langue, "Rewards breakdown"),
                    modele.detailDesGains);
            }

            if (panneauDesDefis != null)
            {
                panneauDesDefis.Poser(UI2Strings.Resolve("ui2_resultats_flanc_defis", langue, "Challenges progressed"),
                    modele.defisAvances);
            }

            // Runs after both panels are posed, since it reads their geometry.
            EviterLesFlancs();
            PoserLesActions(langue);
            PoserLeTiroir(entrees, langue);
            PoserLesInfobulles();
            UI2CoutureDesRegions.Coudre(transform);
            // Effects are rebuilt only if they were built before; the fingerprint check inside
            // skips the work when nothing changed.
            if (vitrineMontee.Length > 0)
            {
                PreparerLaVitrineDesRangs();
            }

            Debug.Log("[BBBUI2] UI2_RESULTATS_POSE verdict=" + modele.verdict
                      + " joueurs=" + modele.participants
                      + " rang=" + modele.rangDuJoueur
                      + " recu=" + (entrees.aUnRecu ? 1 : 0)
                      + " cote=" + (modele.cote.visible ? 1 : 0)
                      + " niveaux=" + (modele.niveauxFranchis != null
                          ? ((ICollection<int>)modele.niveauxFranchis).Count
                          : 0)
                      + " moments=" + UI2FileDesMoments.Compte);
        }

        /// <summary>Un reçu crédité ajoute ses moments de récompense à la file.</summary>
        private static void PreparerLesMoments(UI2ModeleDesResultats.Entrees e)
        {
            // Only a credited receipt queues moments, and level milestones are included only when
            // a level track is present.
            if (!e.aUnRecu || !e.recu.credite)
            {
                return;
            }

            UI2PisteDesNiveaux piste = e.piste;
            UI2FileDesMoments.AjouterDuRecu(e.recu,
                piste != null ? UI2RecompensesDeNiveau.JalonsFranchis(e.recu, piste) : null,
                UI2MomentDeRecompenseScreen.MomentDeLObjet);
        }

        public Vector2 DecalageDuCadre => decalageDuCadre;

        /// <summary>
        /// Sans cadre de téléphone, centre la composition dans la scène : les places,
        /// l'avant-plan et le sous-titre suivent le décalage. Vrai s'il a changé.
        /// </summary>
        public bool CadrerLaComposition()
        {
            // Does nothing with a phone frame, without a first scene, or when the container is 1
            // unit or less on either axis.
            if (cadreDuTelephone != null || places == null || places.Length == 0
                || places[0] == null || places[0].scene == null)
            {
                return false;
            }

            var conteneur = places[0].scene.parent as RectTransform;
            if (conteneur == null || conteneur.rect.width <= 1f || conteneur.rect.height <= 1f)
            {
                return false;
            }

            UI2Clair.Resultats.Profil profil = Profil;
            Vector2 format = profil.format * profil.echelle;
            // Example: a 2000 × 1200 container with a 1920 × 1080 format at scale 1 gives an
            // offset of (40, −60), rounded and never negative inward.
            var decalage = new Vector2(
                Mathf.Round(Mathf.Max(0f, (conteneur.rect.width - format.x) * 0.5f)),
                -Mathf.Round(Mathf.Max(0f, (conteneur.rect.height - format.y) * 0.5f)));
            Vector2 pas = decalage - decalageDuCadre;
            // Changes under half a unit (squared length below 0.25) are ignored, so resizes do not
            // cause endless small relayouts.
            if (pas.sqrMagnitude < 0.25f)
            {
                return false;
            }

            decalageDuCadre = decalage;
            if (avantPlanDuCadre == null)
            {
                var avantPlan = GetComponentInChildren<UI2AvantPlanDeVitrine>(true);
                avantPlanDuCadre = avantPlan != null ? avantPlan.transform as RectTransform : null;
            }

            if (avantPlanDuCadre != null)
            {
                for (int i = 0; i < avantPlanDuCadre.childCount; i++)
                {
                    var enfant = avantPlanDuCadre.GetChild(i) as RectTransform;
                    if (enfant != null)
                    {
                        // The foreground's children move by the change only, since the previous
                        // offset is already applied to them.
                        enfant.anchoredPosition += pas;
                    }
                }

                if (sousTitre != null && sousTitre.parent == avantPlanDuCadre && !float.IsNaN(centreDuSousTitre))
                {
                    // A subtitle inside the foreground keeps its designed center in step with the
                    // move.
                    centreDuSousTitre += pas.x;
                }
            }

            for (int i = 0; i < places.Length; i++)
            {
                if (places[i] != null && places[i].scene != null)
                {
                    places[i].scene.anchoredPosition += pas;
                }
            }

            // Resting heights move too, so an arrival in progress ends at the new position.
            for (int i = 0; i < reposDesScenes.Length; i++)
            {
                reposDesScenes[i] += pas.y;
            }

            return true;
        }

        /// <summary>
        /// Pose les six places : plaques, cartes, couronnes et créatures, puis répartit
        /// les adversaires à côté du joueur.
        /// </summary>
        private void PoserLaScene(string langue)
        {
            UI2Clair.Resultats.Profil profil = Profil;
            float echelle = profil.echelle;
            // Up to six places: place 0 is the player and places 1 to 5 are opponents with one
            // width slot each.
            var largeursDesAdversaires = new float[5];
            float largeurDuJoueur = 0f;
            for (int i = 0; i < places.Length && i < 6; i++)
            {
                Place place = places[i];
                if (place == null)
                {
                    continue;
                }

                // A missing model entry yields a default player, which counts as absent and hides
                // the place.
                UI2ModeleDesResultats.Joueur joueur = modele.places == null || i >= modele.places.Length
                    ? default(UI2ModeleDesResultats.Joueur)
                    : modele.places[i];
                if (place.scene != null)
                {
                    place.scene.gameObject.SetActive(joueur.present);
                }

                if (place.plaque != null)
                {
                    place.plaque.titreSurLaLigneDuTag = cadreDuTelephone != null;
                }

                PoserLaCarteDeLaPlace(place, joueur, i);
                float largeur = place.plaque != null ? place.plaque.Poser(joueur, langue) : 0f;
                if (place.cible != null)
                {
                    place.cible.gameObject.SetActive(joueur.present);
                }

                if (i == 0)
                {
                    largeurDuJoueur = largeur;
                }
                else
                {
                    // An opponent reserves at least 2.4 medallion widths, even when its plate is
                    // narrower.
                    largeursDesAdversaires[i - 1] = Mathf.Max(largeur, profil.plaqueMedaillon * 2.4f * echelle);
                }

                if (place.couronne != null)
                {
                    place.couronne.gameObject.SetActive(joueur.present && joueur.couronne);
                }

                // Example keys are "local:" plus the account creature name, or "3:" plus the
                // creature for seat 3; absent players get an empty key.
                string creature = joueur.present
                    ? joueur.local ? "local:" + UI2Stubs.CreatureNom : joueur.siege + ":" + joueur.creature
                    : string.Empty;
                if (creaturesPosees.Length != places.Length)
                {
                    creaturesPosees = new string[places.Length];
                }

                // The stage is rebuilt only when the key changed, so re-layouts do not restage
                // creatures.
                if (!string.Equals(creaturesPosees[i], creature, StringComparison.Ordinal))
                {
                    creaturesPosees[i] = creature;
                    PoserLaCreature(place, joueur);
                }
            }

            float xDuJoueur = (profil.joueurX - profil.origineX) * echelle;
            float bordGauche = (profil.marge - profil.origineX) * echelle;
            float bordDroit = (profil.format.x - profil.marge - profil.origineX) * echelle;
            // Opponents are spread around the player's x within the margins. Their count is
            // participants − 1, clamped to 0–5.
            float[] abscisses = UI2ModeleDesResultats.Repartir(xDuJoueur, bordGauche, bordDroit,
                profil.repartitionMarge * echelle, profil.repartitionJour * echelle,
                largeurDuJoueur, largeursDesAdversaires, Mathf.Clamp(modele.participants - 1, 0, 5));
            // The player stays at its profile x, and each opponent gets its computed x.
            PoserLAbscisse(0, xDuJoueur);
            for (int i = 1; i < places.Length && i < 6; i++)
            {
                PoserLAbscisse(i, abscisses[i - 1]);
            }

            if (studio != null)
            {
                studio.Teinter(0, false);
            }
        }

        private void PoserLAbscisse(int i, float x)
        {
            Place place = places[i];
            if (place == null)
            {
                return;
            }

            if (place.scene != null)
            {
                // The scene adds the centering offset, while the plate uses the raw x; the focus
                // target copies the plate's position and size.
                place.scene.anchoredPosition = new Vector2(x + decalageDuCadre.x, place.scene.anchoredPosition.y);
            }

            RectTransform geoDeLaPlaque = place.plaque != null ? (RectTransform)place.plaque.transform : null;
            if (geoDeLaPlaque != null)
            {
                geoDeLaPlaque.anchoredPosition = new Vector2(x, geoDeLaPlaque.anchoredPosition.y);
            }

            RectTransform geoDeLaCible = place.cible != null ? (RectTransform)place.cible.transform : null;
            if (geoDeLaCible != null && geoDeLaPlaque != null)
            {
                geoDeLaCible.anchoredPosition = geoDeLaPlaque.anchoredPosition;
                geoDeLaCible.sizeDelta = geoDeLaPlaque.sizeDelta;
            }
        }

        private static void PoserLaCreature(Place place, UI2ModeleDesResultats.Joueur j)
        {
            UI2CreatureStage stage = place.creature;
            if (stage == null)
            {
                return;
            }

            // An absent player or an empty creature name empties the stage.
            if (!j.present || string.IsNullOrEmpty(j.creature))
            {
                stage.Vider();
                return;
            }

            // The local player with an account creature name gets that creature with its tint and
            // face tracking. With no name, it falls through to the seat path.
            if (j.local)
            {
                string nom = UI2Stubs.CreatureNom;
                if (!string.IsNullOrEmpty(nom))
                {
                    stage.PoserPourUnSiege(nom, UI2Cosmetiques.CreatureDeBasePour(nom),
                        UI2TailleCreature.Vedette, UI2Tenue.De(nom));
                    stage.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(nom));
                    stage.SuivreLeVisageDuCompte();
                    return;
                }
            }

            int siege = j.siege;
            // Seated players get their seat's creature and outfit; seatless players use their own
            // creature name.
            string creature = siege >= 0 ? UI2TenueDesJoueurs.CreatureDuSiege(siege, j.creature) : j.creature;
            UI2Tenue tenue = UI2TenueDesJoueurs.DuSiege(siege, false, creature);
            // A stage that cannot be posed is emptied rather than left with an older creature.
            if (!stage.PoserPourUnSiege(creature, j.creature, UI2TailleCreature.Vedette, tenue))
            {
                stage.Vider();
                return;
            }

            // A face is set only for seated players.
            if (siege >= 0)
            {
                stage.PoserLeVisage(UI2Visages.DuSiege(siege));
            }
        }

        private void ViderLaScene()
        {
            // Clearing the keys ensures the next layout restages every place.
            creaturesPosees = new string[0];
            for (int i = 0; i < places.Length; i++)
            {
                if (places[i] != null && places[i].creature != null)
                {
                    places[i].creature.Vider();
                }
            }
        }

        /// <summary>
        /// Pose le titre du verdict, ses lauriers en cas de victoire, puis le sous-titre
        /// et la cote centrés ensemble.
        /// </summary>
        private void PoserLeVerdict(string langue)
        {
            bool victoire = modele.verdict == UI2ModeleDesResultats.Verdict.Victoire;
            if (verdict != null)
            {
                bool ditLeRang = UI2ModeleDesResultats.LeTitreDitLeRang(modele.verdict, modele.enEquipes,
                    modele.rangDuJoueur);
                // Uppercase is removed when the title states the rank and forced otherwise, with
                // the other style flags kept.
                verdict.fontStyle = ditLeRang
                    ? verdict.fontStyle & ~TMPro.FontStyles.UpperCase
                    : verdict.fontStyle | TMPro.FontStyles.UpperCase;
                verdict.text = modele.titre;
            }

            Allumer(laurierGauche, victoire);
            Allumer(laurierDroit, victoire);
            Allumer(couronneDuVerdict, victoire);

            bool avecSousTitre = !string.IsNullOrEmpty(modele.sousTitre);
            // The rating is posed even when no subtitle is shown, and its width is kept for
            // centering.
            float largeurDeLaCote = cote != null ? cote.Poser(modele.cote) : 0f;
            if (sousTitre != null)
            {
                sousTitre.gameObject.SetActive(avecSousTitre);
            }

            if (!avecSousTitre || sousTitreTexte == null || sousTitre == null)
            {
                return;
            }

            sousTitreTexte.text = modele.sousTitre;
            float largeur = Mathf.Ceil(sousTitreTexte.GetPreferredValues(modele.sousTitre).x + sousTitreRetrait);
            sousTitre.sizeDelta = new Vector2(largeur, sousTitre.sizeDelta.y);
            // The designed center is captured on the first layout only, and later moves are made
            // relative to it.
            if (float.IsNaN(centreDuSousTitre))
            {
                centreDuSousTitre = sousTitre.anchoredPosition.x;
            }

            largeurDuSousTitrePose = largeur;
            largeurDeLaCotePosee = largeurDeLaCote;
            // Subtitle and rating are centered as a group. Example: subtitle 200, rating 80, gap
            // 14, center 500: the subtitle moves to 453 and the rating to 453 + 100 + 14 + 40 =
            // 607, spanning 353 to 647.
            float recul = largeurDeLaCote > 0f ? -(largeurDeLaCote + jourDeLaCote) * 0.5f : 0f;
            sousTitre.anchoredPosition = new Vector2(centreDuSousTitre + recul, sousTitre.anchoredPosition.y);
            if (cote != null && largeurDeLaCote > 0f)
            {
                ((RectTransform)cote.transform).anchoredPosition = new Vector2(
                    centreDuSousTitre + recul + largeur * 0.5f + jourDeLaCote + largeurDeLaCote * 0.5f,
                    sousTitre.anchoredPosition.y);
            }
        }

        private void PoserLesSoldes(UI2ModeleDesResultats.Entrees e)
        {
            if (soldesTexte == null)
            {
                return;
            }

            if (compteurDesPieces == null)
            {
                compteurDesPieces = new UI2CompteurDeSolde(UI2Monnaie.Or);
            }

            string cle = "wallet";
            // A served wallet shows the formatted coin count; otherwise the visible-state marker
            // for "wallet" is shown.
            string affiche = e.portefeuilleServi ? UI2HubScreen.Nombre(e.pieces) : UI2EtatVisible.MarqueDe(cle);
            compteurDesPieces.Poser(soldesTexte, e.pieces, affiche);
            // The frame width is the rounded-up text width of the displayed string plus the
            // padding.
            if (soldes != null && soldesRetrait > 0f)
            {
                float largeur = Mathf.Ceil(soldesRetrait + soldesTexte.GetPreferredValues(affiche).x);
                soldes.sizeDelta = new Vector2(largeur, soldes.sizeDelta.y);
            }
        }

        private void PoserLesActions(string langue)
        {
            if (boutonDetails != null && boutonDetails.label != null)
            {
                boutonDetails.label.text = UI2Strings.Resolve("ui2_resultats_details", langue, "DETAILS");
            }

            if (boutonRejouer != null && boutonRejouer.label != null)
            {
                boutonRejouer.label.text = UI2Strings.Resolve("ui2_resume_rejouer", langue, "PLAY AGAIN");
            }

            if (boutonContinuer != null && boutonContinuer.label != null)
            {
                boutonContinuer.label.text = UI2Strings.Resolve("ui2_resume_continuer", langue, "CONTINUE");
            }

            // The second line comes from the model and can be empty; both copies use the same ink
            // color.
            if (rejouerLigne2 != null)
            {
                rejouerLigne2.text = modele.ligneDeRejouer ?? string.Empty;
                rejouerLigne2.color = UI2Clair.Ecrin.EncreDeJouer;
            }

            if (tiroir != null && tiroir.boutonRejouer != null)
            {
                if (tiroir.boutonRejouer.label != null)
                {
                    tiroir.boutonRejouer.label.text = UI2Strings.Resolve("ui2_resume_rejouer", langue, "PLAY AGAIN");
                }

                if (tiroir.rejouerLigne2 != null)
                {
                    tiroir.rejouerLigne2.text = modele.ligneDeRejouer ?? string.Empty;
                    tiroir.rejouerLigne2.color = UI2Clair.Ecrin.EncreDeJouer;
                }
            }

            // The second lines are refitted after their text changes, and the badge follows the
            // current moment queue.
            AjusterLaLigne2DeRejouer();
            PoserLaPastilleDeContinuer();
        }

        private void PoserLaPastilleDeContinuer()
        {
            int compte = UI2FileDesMoments.Compte;
            if (pastilleContinuer != null)
            {
                // The badge shows only when moments are queued.
                pastilleContinuer.SetActive(compte > 0);
            }

            if (pastilleContinuerTexte != null)
            {
                pastilleContinuerTexte.text = UI2EcrinScreen.Chiffre(compte);
            }
        }

        private void PoserLeTiroir(UI2ModeleDesResultats.Entrees e, string langue)
        {
            if (tiroir == null)
            {
                return;
            }

            // Builds the drawer context from the round context, the mode and the receipt duration
            // (0 without a receipt).
            string titreDeManche;
            string sousTitreDeManche;
            UI2TransitionDeManche.ComposerLeContexte(out titreDeManche, out sousTitreDeManche);
            string contexte = UI2TiroirDetails.Contexte(modele.mode, sousTitreDeManche,
                e.aUnRecu ? e.recu.dureeSecondes : 0, langue);
            UI2ReplayDeLaPartie.Releve releve;
            // The replay is looked up by the receipt's match id when there is a receipt, otherwise
            // by this game's id.
            UI2ReplayDeLaPartie.Etat etat = UI2ReplayDeLaPartie.Lire(
                e.aUnRecu ? e.recu.matchId : UI2Recus.MatchIdDeLaPartie, out releve);
            tiroir.Poser(modele, contexte, etat, releve, langue);
        }

        public void Rejouer()
        {
            // PLAY AGAIN leaves the screen the same way Terminer does in every case.
            Terminer();
        }

        /// <summary>
        /// Continuer ouvre d'abord la file des moments de récompense s'il y en a, puis
        /// quitte l'écran.
        /// </summary>
        public void Continuer()
        {
            // When the moment queue opens, leaving is deferred to its completion callback. If
            // opening fails, the screen leaves at once.
            if (UI2FileDesMoments.Compte > 0
                && UI2MomentDeRecompenseScreen.OuvrirLaFile(() =>
                {
                    Terminer();
                }))
            {
                return;
            }
            Terminer();
        }

        /// <summary>
        /// Quitte l'écran de fin de match par le pont du jeu, sinon ferme le menu du
        /// sommet.
        /// </summary>
        public static void Terminer()
        {
            // The game bridge is tried first; when it does not handle the exit, the top menu
            // closes.
            if (UI2GameBridge.QuitterUnEcranDeFinDeMatch())
            {
                return;
            }

            UI2Menus.CloseTop();
        }

        public void OuvrirLesDefis()
        {
            // The challenges screen name comes from the section table. The method does nothing
            // when the name is empty or no such menu is registered.
            string localStorage = UI2TableDesSections.De(
                UI2TableDesSections.Section.Defis).ecran;
            if (string.IsNullOrEmpty(localStorage) || !UI2Menus.Has(localStorage))
            {
                return;
            }

            // Quitter la fin de match ramène à l'Écrin, qui ouvre alors sa section des défis.
            if (UI2GameBridge.QuitterUnEcranDeFinDeMatch())
            {
                // After leaving, the menu on top is expected to be the hub screen that opens the
                // challenges section; otherwise only a warning is logged.
                var ecran = UI2Menus.SommetOuvert() as UI2EcrinScreen;
                if (ecran != null)
                {
                    ecran.OuvrirLaSection(UI2TableDesSections.Section.Defis);
                    return;
                }
                Debug.LogWarning("[BBBUI2] UI2_RESULTATS_POSE defis=non-ouverts raison=ecrin-absent-apres-la-sortie");
                return;
            }

            UI2Menus.Open(localStorage);
        }

        /// <summary>Le salon de revanche est ouvert.</summary>
        public bool SalonDeRevancheOuvert => salonOuvert;

        /// <summary>
        /// Ouvre ou met à jour le salon de revanche : le bouton de revanche remplace
        /// CONTINUER, le chevron de retour paraît, et le focus suit s'il était sur
        /// CONTINUER.
        /// </summary>
        public void PoserLeSalonDeRevanche(byte masquePrets, byte masqueBots,
            bool localPret, bool entreeArmee)
        {
            // Fingerprint with the ready mask in bits 0–7, the bot mask in bits 8–15, and flags in
            // bits 16 and 17 (shift binds before |). Example: ready 5, bots 2, local ready gives 5
            // | 512 | 65536 = 66053.
            int empreinte = masquePrets | masqueBots << 8
                          | (localPret ? 0x10000 : 0)
                          | (entreeArmee ? 0x20000 : 0);
            // An unchanged state on an open lobby is skipped.
            if (salonOuvert && empreinte == salonPose)
            {
                return;
            }

            salonPose = empreinte;
            // Without a rematch button the lobby stays closed, but salonPose is still updated.
            salonOuvert = boutonRevanche != null;
            if (!salonOuvert)
            {
                return;
            }

            EventSystem current = EventSystem.current;
            // Checked before CONTINUE is hidden, since hiding it would drop the selection.
            bool prendreLeFocus = boutonContinuer != null && current != null
                                  && current.currentSelectedGameObject
                                  == boutonContinuer.gameObject;
            boutonRevanche.gameObject.SetActive(true);
            boutonRevanche.SetUsable(entreeArmee);
            if (boutonContinuer != null)
            {
                boutonContinuer.gameObject.SetActive(false);
            }

            if (boutonRetour != null)
            {
                boutonRetour.gameObject.SetActive(true);
            }

            PoserLeFlancSousLeChevron(true);

            string langue = UI2Strings.CurrentLanguageCode();
            if (boutonRevanche.label != null)
            {
                boutonRevanche.label.text = UI2Strings.Resolve(
                    localPret ? "ui2_fin_revanche_annuler" : "ui2_fin_revanche",
                    langue,
                    localPret ? "CANCEL REMATCH" : "REMATCH");
            }

            if (revancheLigne2 != null)
            {
                revancheLigne2.text = LigneDeLaRevanche(modele.classement,
                    masquePrets, masqueBots, localPret, langue);
                // The second line hides itself when there is nothing to count.
                revancheLigne2.gameObject.SetActive(revancheLigne2.text.Length > 0);
            }

            // Forces the key visuals to be reapplied, since the set of visible buttons changed.
            appareilPose = -1;
            PoserLesTouchesDeLAppareil();
            if (prendreLeFocus)
            {
                PoserLaSelection(boutonRevanche.gameObject);
            }
        }

        /// <summary>
        /// Descend le flanc des gains juste sous le chevron de retour quand il est
        /// montré, et le remonte sinon.
        /// </summary>
        private void PoserLeFlancSousLeChevron(bool chevron)
        {
            if (panneauDesGains == null || boutonRetour == null)
            {
                return;
            }

            var geoDuFlanc = (RectTransform)panneauDesGains.transform;
            var parent = geoDuFlanc.parent as RectTransform;
            float descente = 0f;
            if (chevron && parent != null)
            {
                // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right; index
                // 0 gives the chevron's bottom and index 1 the panel's top.
                var coins = new Vector3[4];
                ((RectTransform)boutonRetour.transform).GetWorldCorners(coins);
                float basDuChevron = parent.InverseTransformPoint(coins[0]).y;
                geoDuFlanc.GetWorldCorners(coins);
                // Adding the current drop gives the panel's designed top. The needed drop keeps
                // that top 24 scaled units below the chevron's bottom, and is never negative.
                float hautDuFlanc = parent.InverseTransformPoint(coins[1]).y + descenteDuFlanc;
                descente = Mathf.Max(0f, hautDuFlanc - (basDuChevron - 24f * Profil.echelle));
            }

            // Changes under 0.01 are ignored, which also stops the panel from moving back and
            // forth.
            if (Mathf.Abs(descente - descenteDuFlanc) < 0.01f)
            {
                return;
            }

            // Moves by the difference from the current drop, then re-checks the subtitle against
            // the moved panel.
            geoDuFlanc.anchoredPosition += new Vector2(0f, descenteDuFlanc - descente);
            descenteDuFlanc = descente;
            EviterLesFlancs();
        }

        /// <summary>
        /// Ferme le salon de revanche : CONTINUER revient, et reprend le focus s'il était
        /// sur la revanche.
        /// </summary>
        public void EteindreLeSalonDeRevanche()
        {
            EventSystem current = EventSystem.current;
            // Read before the rematch button is hidden, so focus can be handed back to CONTINUE.
            bool prendreLeFocus = boutonRevanche != null && current != null
                                  && current.currentSelectedGameObject
                                  == boutonRevanche.gameObject;
            salonOuvert = false;
            salonPose = -1;
            if (boutonRevanche != null)
            {
                boutonRevanche.gameObject.SetActive(false);
            }

            if (boutonRetour != null)
            {
                boutonRetour.gameObject.SetActive(false);
            }

            PoserLeFlancSousLeChevron(false);

            if (boutonContinuer != null)
            {
                boutonContinuer.gameObject.SetActive(true);
                if (prendreLeFocus)
                {
                    PoserLaSelection(boutonContinuer.gameObject);
                }
            }
            // Only resets the marker, so the next PoserLesTouchesDeLAppareil reapplies the key
            // visuals.
            appareilPose = -1;
        }

        /// <summary>
        /// La seconde ligne de la revanche : combien d'adversaires humains sont prêts.
        /// Vide quand il n'y en a aucun.
        /// </summary>
        public static string LigneDeLaRevanche(UI2ModeleDesResultats.Joueur[] joueurs,
            byte masquePrets, byte masqueBots, bool localPret, string langue)
        {
            // Counts every present player with a seat from 0 to 7 whose bot bit is clear, and how
            // many of them have their ready bit set. Example: seats 0, 1 and 2, bots 0b100, ready
            // 0b010 gives "1 / 2 ready".
            int opponents = 0;
            int pretes = 0;
            if (joueurs != null)
            {
                for (int i = 0; i < joueurs.Length; i++)
                {
                    int siege = joueurs[i].siege;
                    if (!joueurs[i].present || siege < 0 || siege > 7
                        || (masqueBots & (1 << siege)) != 0)
                    {
                        continue;
                    }

                    opponents++;
                    if ((masquePrets & (1 << siege)) != 0)
                    {
                        pretes++;
                    }
                }
            }

            if (opponents == 0)
            {
                return string.Empty;
            }

            return UI2Strings.Format(
                localPret ? "ui2_resultats_revanche_attente" : "ui2_resultats_revanche_prets",
                langue,
                localPret ? "Waiting · {0} / {1} ready" : "{0} / {1} ready",
                UI2ModeleDesResultats.Chiffre(pretes),
                UI2ModeleDesResultats.Chiffre(opponents));
        }

        /// <summary>
        /// Component overload of Allumer, used for images; it toggles the owning GameObject only on
        /// a change.
        /// </summary>
        private static void Allumer(Component c, bool allume)
        {
            if (c != null && c.gameObject.activeSelf != allume)
            {
                c.gameObject.SetActive(allume);
            }
        }

        /// <summary>Une place du classement : sa scène, sa créature, sa plaque et sa cible de focus.</summary>
        [Serializable]
        public sealed class Place
        {
            /// <summary>
            /// Scene moved by the arrival and centering, creature stage, base, crown shown for
            /// crowned players, plate, focus and tooltip target aligned to the plate, and group
            /// faded in during arrival.
            /// </summary>
            public RectTransform scene;
            public UI2CreatureStage creature;
            public RectTransform socle;
            public Image couronne;
            public UI2PlaqueDeJoueur plaque;
            public UI2ButtonStyle cible;
            public CanvasGroup groupe;
        }
    }
}
