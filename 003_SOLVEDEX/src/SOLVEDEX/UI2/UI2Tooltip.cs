/*
 * Shows one hint box near a pointed UI element, filling its title, value, badges, key label and
 * description from a UI2TooltipSource, then sizing it and placing it. Demander starts a delay that
 * Update finishes, while Montrer shows at once. Both end in Afficher, which must fill the texts
 * first, then set the width (PoserLaLargeur), then stack the lines for the height (Disposer), then
 * place the box (Placer), because each step reads the box size left by the one before. Static
 * state is shared by all instances: the visible box and an opening silence flag that the first
 * gesture in a later frame lifts. Placement clamps the box into an inset zone, can move it off
 * listed obstacles, and lines up an arrow and a side beak with the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    // Un encadré qui rappelle à quoi sert ce que l'on vient de pointer : titre, valeur,
    // insignes et description, posé près de la cible.
    public sealed class UI2Tooltip : MonoBehaviour
    {
        /// <summary>
        /// The box itself. If it is null, Demander and Afficher do nothing, and its activeSelf flag
        /// is what EstAffichee reports.
        /// </summary>
        public RectTransform boite;
        /// <summary>
        /// Each of these three lines is deactivated when its text or term is empty, and the layout
        /// then skips it.
        /// </summary>
        public TextMeshProUGUI titre;
        public TextMeshProUGUI valeur;
        public TextMeshProUGUI description;

        // Le côté retenu quand la source ne demande ni le dessus ni le dessous.
        public bool auDessusDeLaSource;

        // Pointe vers la cible ; tournée d'un demi-tour quand l'encadré se pose au-dessus.
        public RectTransform fleche;

        // Ce que l'encadré peut occuper, ramené en coordonnées du parent. Laissé vide, la
        // zone est le parent tout entier.
        public RectTransform zoneDeBornage;
        /// <summary>
        /// Inset applied to the clamping zone. Placer never uses less than MargeDeSecurite, so 20
        /// still gives a 50 inset.
        /// </summary>
        public float retraitDeBornage;

        // L'encadré affiché en ce moment, tous écrans confondus.
        private static UI2Tooltip visible;

        public static UI2Tooltip Visible
        {
            get { return visible; }
        }

        // Éteint, chaque encadré décide pour lui-même.
        public static bool ArbitreActif = true;

        /// <summary>
        /// Frame number at which the silence was armed. Gestures counted in that frame or earlier
        /// do not lift it.
        /// </summary>
        private static int imageDuSilence;

        /// <summary>
        /// Static fields outlive every instance, so this puts the shared arbitration state back to
        /// its starting values. imageDuSilence is left as is, which does no harm because the flag
        /// it gates is false.
        /// </summary>
        public static void ReinitialiserLArbitre()
        {
            visible = null;
            ArbitreActif = true;
            silenceDOuverture = false;
        }

        /// <summary>
        /// Stays true from ArmerLeSilenceDOuverture until a gesture in a later frame,
        /// LeverLeSilenceDOuverture or ReinitialiserLArbitre clears it.
        /// </summary>
        public static bool SilenceDOuverture
        {
            get { return silenceDOuverture; }
        }

        private static bool silenceDOuverture;

        /// <summary>
        /// Recording the frame means a gesture counted in this same frame, such as the press that
        /// armed the silence, cannot lift it at once.
        /// </summary>
        public static void ArmerLeSilenceDOuverture()
        {
            silenceDOuverture = true;
            imageDuSilence = Time.frameCount;
        }

        public static void LeverLeSilenceDOuverture()
        {
            silenceDOuverture = false;
        }

        // Hors fenêtre, false.
        public static bool SurveillerLeSilence(bool geste, int image)
        {
            if (!silenceDOuverture || !geste || image <= imageDuSilence)
            {
                return false;
            }

            silenceDOuverture = false;
            return true;
        }

        /// <summary>
        /// Reports fresh input in this frame from any device: mouse activity (unless the mouse was
        /// merely held still), a touch press, a key press, or a gamepad button, d-pad direction or
        /// stick deflection.
        /// </summary>
        public static bool UnGesteDansCetteImage()
        {
            // LaSourisAgit decides first, and SourisTenueSeulement then discards a mouse that did
            // nothing measurable this frame.
            if (UI2Peripherique.LaSourisAgit() && !SourisTenueSeulement())
            {
                return true;
            }

            Touchscreen tactile = Touchscreen.current;
            if (tactile != null && tactile.primaryTouch.press.wasPressedThisFrame)
            {
                return true;
            }

            // While a text entry has the keyboard, keys are ignored, so typing never counts as a
            // gesture.
            Keyboard clavier = UI2MenuBase.UneSaisieDeTexteALaMain() ? null : Keyboard.current;
            if (clavier != null && clavier.anyKey.wasPressedThisFrame)
            {
                return true;
            }

            // Pads that are null or not added are skipped. A stick counts on every frame it is
            // held past half deflection, not only on the frame it crosses that point.
            foreach (Gamepad pad in Gamepad.all)
            {
                if (pad == null || !pad.added)
                {
                    continue;
                }

                if (pad.buttonSouth.wasPressedThisFrame
                    || pad.buttonEast.wasPressedThisFrame
                    || pad.buttonWest.wasPressedThisFrame
                    || pad.buttonNorth.wasPressedThisFrame
                    || pad.startButton.wasPressedThisFrame
                    || pad.selectButton.wasPressedThisFrame
                    || pad.leftShoulder.wasPressedThisFrame
                    || pad.rightShoulder.wasPressedThisFrame
                    || pad.dpad.up.wasPressedThisFrame
                    || pad.dpad.down.wasPressedThisFrame
                    || pad.dpad.left.wasPressedThisFrame
                    || pad.dpad.right.wasPressedThisFrame
                    || pad.leftStick.ReadValue().magnitude > 0.5f
                    || pad.rightStick.ReadValue().magnitude > 0.5f)
                {
                    return true;
                }
            }

            return false;
        }

        // Vrai quand la souris n'a ni bougé, ni défilé, ni cliqué dans cette image.
        private static bool SourisTenueSeulement()
        {
            Mouse souris = Mouse.current;
            if (souris == null)
            {
                return false;
            }

            bool mouvement = souris.delta.ReadValue().sqrMagnitude > 4f
                             || Mathf.Abs(souris.scroll.ReadValue().y) > 0.01f;
            bool clic = souris.leftButton.wasPressedThisFrame
                        || souris.rightButton.wasPressedThisFrame
                        || souris.middleButton.wasPressedThisFrame;
            return !mouvement && !clic;
        }

        /// <summary>
        /// Reads activeSelf, so a box that is active but sits under an inactive parent still counts
        /// as shown.
        /// </summary>
        public bool EstAffichee
        {
            get { return boite != null && boite.gameObject.activeSelf; }
        }

        /// <summary>
        /// Set by Afficher and cleared by Cacher. Cacher compares against it, so a source only
        /// hides its own box.
        /// </summary>
        public UI2TooltipSource Source { get; private set; }

        /// <summary>
        /// True after Montrer and false after Demander, even when Demander ends up showing at once.
        /// </summary>
        public bool DerniereDemandeEtaitImmediate { get; private set; }

        /// <summary>
        /// Nominal delay in seconds. AttenteEffective turns it into the real wait.
        /// </summary>
        public float delai = 0.4f;
        /// <summary>
        /// The source waiting for its delay. dateDAffichage is in unscaled time, so a time scale of
        /// zero does not hold the box back.
        /// </summary>
        private UI2TooltipSource enAttente;
        private float dateDAffichage;
        /// <summary>
        /// Whatever UI2CoucheInfobulle.Heberger returned, which Cacher passes back to Rendre. When
        /// it is set, Placer uses depth 0 instead of degagementZ.
        /// </summary>
        private RectTransform parentDOrigine;

        // Le menu au sommet de la pile quand l'encadré a été demandé : s'il change, l'encadré se cache.
        public object PorteurAffiche { get; private set; }
        /// <summary>
        /// A null menu is a valid captured value, so this flag is what tells "captured" apart from
        /// "not captured".
        /// </summary>
        private bool porteurReleve;

        /// <summary>
        /// Returns null when no UIManager instance exists, so having no manager at all is also a
        /// valid top.
        /// </summary>
        public static object SommetDePile()
        {
            return Singleton<UIManager>.InstanceExists
                ? Singleton<UIManager>.Instance.GetCurrentMenu()
                : null;
        }

        // Un sommet différent du porteur relevé lève l'encadré, qu'il soit posé ou encore en montée.
        public bool SurveillerLePorteur(object sommetCourant)
        {
            if (!porteurReleve || (!EstAffichee && enAttente == null))
            {
                return false;
            }

            if (sommetCourant == PorteurAffiche)
            {
                return false;
            }

            Cacher(null);
            return true;
        }

        /// <summary>
        /// Hides at start so the box begins inactive and the sizes captured later come from the
        /// authored layout.
        /// </summary>
        private void Awake()
        {
            Cacher(null);
        }

        /// <summary>
        /// Every instance watches the silence, and the first to run in a frame after the arming
        /// clears the flag for all. The carrier check runs before the delayed show so that a
        /// changed menu cancels a pending box.
        /// </summary>
        private void Update()
        {
            if (silenceDOuverture)
            {
                SurveillerLeSilence(UnGesteDansCetteImage(), Time.frameCount);
            }

            if (SurveillerLePorteur(SommetDePile()))
            {
                return;
            }

            if (enAttente == null || Time.unscaledTime < dateDAffichage)
            {
                return;
            }

            UI2TooltipSource source = enAttente;
            enAttente = null;
            Afficher(source);
        }

        // Le temps réel de l'attente : nul hors exécution ou quand les animations sont désactivées.
        public static float AttenteEffective(float delaiNominal)
        {
            if (!Application.isPlaying || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                return 0f;
            }

            return UI2Motion.Duree(delaiNominal);
        }

        /// <summary>
        /// A null source or a missing box is ignored. After a zero wait the source is shown
        /// straight away.
        /// </summary>
        public void Demander(UI2TooltipSource source)
        {
            if (source == null || boite == null)
            {
                return;
            }

            DerniereDemandeEtaitImmediate = false;

            float echeance = AttenteEffective(delai);
            if (echeance <= 0f)
            {
                enAttente = null;
                Afficher(source);
                return;
            }

            // On ne garde pas l'ancienne si on en montre bien une autre.
            Cacher(Source);
            enAttente = source;
            dateDAffichage = Time.unscaledTime + echeance;
            // Must come after Cacher, which clears the captured carrier. A menu change during the
            // wait then cancels the pending source through SurveillerLePorteur.
            ReleverLePorteur();
        }

        private void ReleverLePorteur()
        {
            PorteurAffiche = SommetDePile();
            porteurReleve = true;
        }

        /// <summary>
        /// A null source cancels any pending one. A non-null source only cancels itself.
        /// </summary>
        public void AnnulerLAttente(UI2TooltipSource source)
        {
            // Ne coupe que la source qui demandait.
            if (enAttente != null && (source == null || enAttente == source))
            {
                enAttente = null;
            }
        }

        // Sans attendre.
        public void Montrer(UI2TooltipSource source)
        {
            DerniereDemandeEtaitImmediate = true;
            enAttente = null;
            Afficher(source);
        }

        /// <summary>
        /// Hides another instance's box first when arbitration is on, so at most one box is listed
        /// as visible. Text comes from the source's delegates when they are set, and from localized
        /// terms otherwise.
        /// </summary>
        private void Afficher(UI2TooltipSource source)
        {
            if (source == null || boite == null)
            {
                return;
            }

            if (ArbitreActif && visible != null && visible != this)
            {
                visible.Cacher(null);
            }

            Source = source;
            ReleverLePorteur();
            // The language is read once, so the title and the description resolve against the same
            // code.
            string langue = UI2Strings.CurrentLanguageCode();

            if (source.LireLeTitre != null)
            {
                PoserLeTexte(titre, source.LireLeTitre());
            }
            else
            {
                Poser(titre, source.termeTitre, langue);
            }

            // The value is shown as raw text, without localization, and is hidden when it is
            // empty.
            if (valeur != null)
            {
                bool aValeur = !string.IsNullOrEmpty(source.Valeur);
                valeur.gameObject.SetActive(aValeur);
                if (aValeur)
                {
                    valeur.text = source.Valeur;
                }
            }

            if (source.LireLaDescription != null)
            {
                PoserLeTexte(description, source.LireLaDescription());
            }
            else
            {
                Poser(description, source.termeDescription, langue);
            }

            // A null badge list hides the badge row left over from an earlier source.
            PoserLesPastilles(source.LireLesPastilles != null ? source.LireLesPastilles() : null);

            // Must follow the title, because it appends spacing to titre.text and needs the
            // title's active state.
            PoserLaTouche(source);

            // Activated before hosting and measuring, so text measurement and layout run on an
            // active object.
            boite.gameObject.SetActive(true);

            // La boîte rejoint le calque des infobulles s'il existe ; le parent d'origine lui sera rendu.
            RectTransform heberge = UI2CoucheInfobulle.Heberger(boite);
            if (heberge != null)
            {
                parentDOrigine = heberge;
            }

            visible = this;
            // Width first, because Disposer places left-aligned lines from boite.sizeDelta.x.
            // Height next, because Placer reads boite.rect.height.
            PoserLaLargeur(source);
            Disposer();
            Placer(source);
        }

        /// <summary>
        /// Negative means below the target. Its absolute value is also the gap used above the
        /// target, beside it and around obstacles.
        /// </summary>
        public float decalageY = -18f;

        /// <summary>
        /// Vertical layout in Disposer: top padding, gap between stacked elements, bottom padding.
        /// </summary>
        public float margeHaut = 18f;
        public float interligne = 6f;
        public float margeBas = 12f;

        // Profondeur de la boîte quand elle reste chez son parent d'origine.
        public float degagementZ = -360f;

        /// <summary>
        /// The arrow's authored vertical offset is captured once, on the first PlacerLaFleche call.
        /// </summary>
        private bool ordonneeDeFlecheRelevee;

        // La distance que la flèche et le bec gardent avec les bords de la boîte.
        public const float MargeDeFleche = 26f;

        // Le retrait minimal de la zone où la boîte se range.
        public const float MargeDeSecurite = 50f;

        // Le bec posé sur le côté quand la boîte se couche à droite ou à gauche de la cible.
        public RectTransform becLateral;

        // La touche affichée à droite du titre.
        public RectTransform touche;

        public TMP_Text toucheMot;

        /// <summary>
        /// Arrow offset for a box below the target, where the arrow sits on the top edge. It is
        /// negated when the box is above.
        /// </summary>
        private float ordonneeDeFlecheDessous;

        /// <summary>
        /// Captured the first time PoserLaLargeur runs. Cacher puts the box back to this width.
        /// </summary>
        private float largeurDAuthoring;
        private bool largeurRelevee;

        // Rangée optionnelle d'insignes d'état, posée entre la valeur et la description. Créée à la
        // demande par PoserLesPastilles.
        private RectTransform rangeeDePastilles;
        /// <summary>
        /// Total badge width computed by PoserLaPastilles. PoserLaLargeur and EmpilerLesPastilles
        /// read it.
        /// </summary>
        private float largeurDesPastilles;
        /// <summary>
        /// Parallel pools in which index i pairs an icon with its text. They grow as needed, never
        /// shrink, and extra entries are deactivated.
        /// </summary>
        private readonly List<Image> imagesDePastilles = new List<Image>();
        private readonly List<TextMeshProUGUI> textesDePastilles = new List<TextMeshProUGUI>();

        /// <summary>
        /// A null image disables the icon component but keeps its 44-unit slot.
        /// </summary>
        public struct Pastille
        {
            public Sprite image;
            public string texte;
        }

        /// <summary>
        /// 0 means no beak, -1 means the box sits to the right of the target, and 1 means it sits
        /// to the left.
        /// </summary>
        public int CoteDuBec { get; private set; }

        /// <summary>
        /// Updated again after obstacle avoidance, so it reflects the side finally chosen.
        /// </summary>
        public bool PoseeAuDessus { get; private set; }

        /// <summary>
        /// When null, Placer skips obstacle avoidance entirely.
        /// </summary>
        public Func<IList<RectTransform>> LireLesObstacles { get; set; }

        /// <summary>
        /// With decalageY -18 and a beak 20 wide, the lateral gap is 18 + 10 = 28.
        /// </summary>
        public float EcartLateral
        {
            get { return Mathf.Abs(decalageY) + (becLateral != null ? becLateral.rect.width * 0.5f : 0f); }
        }

        // Rend à la boîte sa largeur de conception, resserrée sur le texte quand la source le demande
        // ou qu'une seule ligne est écrite, élargie pour les insignes.
        public float PoserLaLargeur(UI2TooltipSource source)
        {
            if (boite == null)
            {
                return 0f;
            }

            if (!largeurRelevee)
            {
                largeurDAuthoring = boite.sizeDelta.x;
                largeurRelevee = true;
            }

            float largeur = largeurDAuthoring;
            // Shrinks when the source asks for it, or when exactly one line has text and that line
            // is not the value.
            if (source != null && (source.plaqueResserree || (LignesAllumees() == 1 && !LigneEcrite(valeur))))
            {
                float largeurVoulue = 0f;
                float largeurDesLignes = 0f;
                foreach (TextMeshProUGUI ligne in new TextMeshProUGUI[] { titre, valeur, description })
                {
                    if (ligne == null || !ligne.gameObject.activeSelf)
                    {
                        continue;
                    }

                    largeurVoulue = Mathf.Max(largeurVoulue, ligne.GetPreferredValues(ligne.text).x);
                    largeurDesLignes = Mathf.Max(largeurDesLignes, ligne.rectTransform.rect.width);
                }

                if (rangeeDePastilles != null && rangeeDePastilles.gameObject.activeSelf && largeurDesPastilles > 0f)
                {
                    largeurVoulue = Mathf.Max(largeurVoulue, largeurDesPastilles);
                    // When no text line is active, the description's rect width stands in as the
                    // line width.
                    if (largeurDesLignes <= 0f && description != null)
                    {
                        largeurDesLignes = description.rectTransform.rect.width;
                    }
                }

                // Text wider than its line keeps the authored width, because shrinking would not
                // fit it.
                if (largeurVoulue > 0f && largeurDesLignes > 0f && largeurVoulue <= largeurDesLignes)
                {
                    float marges = Mathf.Max(0f, largeurDAuthoring - largeurDesLignes);
                    largeur = Mathf.Min(largeurDAuthoring, Mathf.Ceil(largeurVoulue) + marges);
                }
            }

            if (rangeeDePastilles != null && rangeeDePastilles.gameObject.activeSelf && largeurDesPastilles > 0f)
            {
                // Badge row width plus 48. Two badges totalling 252 give a box at least 300 wide.
                largeur = Mathf.Max(largeur, Mathf.Ceil(largeurDesPastilles) + 48f);
            }

            boite.sizeDelta = new Vector2(largeur, boite.sizeDelta.y);
            return largeur;
        }

        /// <summary>
        /// Counts the lines that are active and hold text, from 0 to 3.
        /// </summary>
        private int LignesAllumees()
        {
            int lignes = 0;
            foreach (TextMeshProUGUI ligne in new TextMeshProUGUI[] { titre, valeur, description })
            {
                if (LigneEcrite(ligne))
                {
                    lignes++;
                }
            }

            return lignes;
        }

        private static bool LigneEcrite(TextMeshProUGUI ligne)
        {
            return ligne != null && ligne.gameObject.activeSelf && !string.IsNullOrEmpty(ligne.text);
        }

        // Empile les lignes du haut vers le bas et ajuste la hauteur de la boîte.
        public void Disposer()
        {
            if (boite == null)
            {
                return;
            }

            float curseur = -margeHaut;
            curseur = Empiler(titre, curseur);
            curseur = Empiler(valeur, curseur);
            curseur = EmpilerLesPastilles(curseur);
            curseur = Empiler(description, curseur);
            if (curseur < -margeHaut)
            {
                curseur += interligne;
            }

            boite.sizeDelta = new Vector2(boite.sizeDelta.x, HauteurDeLaPlaque(curseur, margeBas));
        }

        /// <summary>
        /// Max clamps a positive cursor to 0, so the height never falls below margeBas.
        /// </summary>
        public static float HauteurDeLaPlaque(float curseur, float margeBas)
        {
            return Mathf.Max(0f, -curseur) + margeBas;
        }

        /// <summary>
        /// The description is required because each badge text is cloned from it. Badges are 44
        /// square, with 4 between icon and text and 16 between badges. Two badges with text widths
        /// of 60 and 80 total 108 + 128 + 16 = 252, and the first one starts at x -126 so the row
        /// is centred.
        /// </summary>
        private void PoserLesPastilles(IList<Pastille> pastilles)
        {
            if (pastilles == null || pastilles.Count <= 0 || description == null || boite == null)
            {
                if (rangeeDePastilles != null && rangeeDePastilles.gameObject.activeSelf)
                {
                    rangeeDePastilles.gameObject.SetActive(false);
                }

                return;
            }

            if (rangeeDePastilles == null)
            {
                GameObject rangee = new GameObject("Pastilles", typeof(RectTransform));
                rangee.layer = boite.gameObject.layer;
                rangeeDePastilles = (RectTransform)rangee.transform;
                rangeeDePastilles.SetParent(boite, false);
            }

            rangeeDePastilles.gameObject.SetActive(true);

            while (imagesDePastilles.Count < pastilles.Count)
            {
                GameObject insigne = new GameObject("Insigne", typeof(RectTransform), typeof(Image));
                insigne.layer = boite.gameObject.layer;
                insigne.transform.SetParent(rangeeDePastilles, false);
                Image image = insigne.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;

                // The clone takes the description's styling. With wrapping off, its preferred
                // width is a single line.
                TextMeshProUGUI texte = Instantiate(description, rangeeDePastilles);
                texte.name = "Texte";
                texte.raycastTarget = false;
                texte.enableWordWrapping = false;
                texte.alignment = TextAlignmentOptions.MidlineLeft;

                imagesDePastilles.Add(image);
                textesDePastilles.Add(texte);
            }

            float cote = 44f;
            float largeurTotale = 0f;
            for (int i = 0; i < imagesDePastilles.Count; i++)
            {
                bool utilisee = i < pastilles.Count;
                imagesDePastilles[i].gameObject.SetActive(utilisee);
                textesDePastilles[i].gameObject.SetActive(utilisee);
                if (!utilisee)
                {
                    continue;
                }

                imagesDePastilles[i].sprite = pastilles[i].image;
                imagesDePastilles[i].enabled = pastilles[i].image != null;
                textesDePastilles[i].text = pastilles[i].texte ?? string.Empty;
                largeurTotale += cote + 4f + textesDePastilles[i].GetPreferredValues(textesDePastilles[i].text).x;
                if (i > 0)
                {
                    largeurTotale += 16f;
                }
            }

            largeurDesPastilles = largeurTotale;

            float x = -largeurTotale * 0.5f;
            for (int i = 0; i < pastilles.Count && i < imagesDePastilles.Count; i++)
            {
                RectTransform rectImage = imagesDePastilles[i].rectTransform;
                rectImage.anchorMin = new Vector2(0.5f, 0.5f);
                rectImage.anchorMax = new Vector2(0.5f, 0.5f);
                rectImage.pivot = new Vector2(0f, 0.5f);
                rectImage.sizeDelta = new Vector2(cote, cote);
                rectImage.anchoredPosition = new Vector2(x, 0f);
                x += cote + 4f;

                TextMeshProUGUI texte = textesDePastilles[i];
                float largeurDuTexte = texte.GetPreferredValues(texte.text).x;
                RectTransform rectTexte = texte.rectTransform;
                rectTexte.anchorMin = new Vector2(0.5f, 0.5f);
                rectTexte.anchorMax = new Vector2(0.5f, 0.5f);
                rectTexte.pivot = new Vector2(0f, 0.5f);
                rectTexte.sizeDelta = new Vector2(largeurDuTexte + 1f, cote);
                rectTexte.anchoredPosition = new Vector2(x, 0f);
                x += largeurDuTexte + 16f;
            }
        }

        /// <summary>
        /// The row is 44 high and as wide as the description. When the description is left-aligned,
        /// the row centre moves so the badges start at the description's left edge: line centre,
        /// minus half the line, plus half the badges.
        /// </summary>
        private float EmpilerLesPastilles(float curseur)
        {
            if (rangeeDePastilles == null || !rangeeDePastilles.gameObject.activeSelf)
            {
                return curseur;
            }

            rangeeDePastilles.anchorMin = new Vector2(0.5f, 1f);
            rangeeDePastilles.anchorMax = new Vector2(0.5f, 1f);
            rangeeDePastilles.pivot = new Vector2(0.5f, 1f);

            float largeur = description != null ? description.rectTransform.rect.width : rangeeDePastilles.rect.width;
            rangeeDePastilles.sizeDelta = new Vector2(largeur, 44f);

            float x = 0f;
            if (description != null && description.horizontalAlignment == HorizontalAlignmentOptions.Left)
            {
                x = AbscisseDUneLigne(true, 0f, boite.sizeDelta.x, LargeurDAuthoringConnue(), largeur)
                    - largeur * 0.5f + largeurDesPastilles * 0.5f;
            }

            rangeeDePastilles.anchoredPosition = new Vector2(x, curseur);
            return curseur - 44f - interligne;
        }

        /// <summary>
        /// Anchors and pivot go to top-centre so the cursor sets the top edge. The height is
        /// measured at the line's current width, and the rect height is used if that gives zero.
        /// </summary>
        private float Empiler(TextMeshProUGUI ligne, float curseur)
        {
            if (ligne == null || !ligne.gameObject.activeSelf)
            {
                return curseur;
            }

            RectTransform rect = ligne.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);

            float hauteur = ligne.GetPreferredValues(ligne.text, rect.rect.width, 0f).y;
            if (hauteur <= 0f)
            {
                hauteur = rect.rect.height;
            }

            rect.sizeDelta = new Vector2(rect.sizeDelta.x, hauteur);
            float x = AbscisseDUneLigne(ligne.horizontalAlignment == HorizontalAlignmentOptions.Left,
                rect.anchoredPosition.x, boite.sizeDelta.x, LargeurDAuthoringConnue(), rect.sizeDelta.x);
            rect.anchoredPosition = new Vector2(x, curseur);
            return curseur - hauteur - interligne;
        }

        /// <summary>
        /// Before the first capture, the current box width stands in for the authored width.
        /// </summary>
        private float LargeurDAuthoringConnue()
        {
            if (largeurRelevee)
            {
                return largeurDAuthoring;
            }

            return boite != null ? boite.sizeDelta.x : 0f;
        }

        // Une ligne alignée à gauche garde sa marge de conception quand la boîte se resserre.
        public static float AbscisseDUneLigne(bool aligneeAGauche, float abscisseDAuthoring, float largeurDeLaPlaque,
            float largeurDAuthoringDeLaPlaque, float largeurDeLaLigne)
        {
            if (!aligneeAGauche)
            {
                return abscisseDAuthoring;
            }

            float marge = Mathf.Max(0f, (largeurDAuthoringDeLaPlaque - largeurDeLaLigne) * 0.5f);
            return -largeurDeLaPlaque * 0.5f + marge + largeurDeLaLigne * 0.5f;
        }

        /// <summary>
        /// A null source hides unconditionally. A source that is not the one shown cancels its own
        /// pending request but leaves the shown box alone. Hiding puts back the authored width,
        /// returns the box through Rendre and clears the shared visible box only if it is this one.
        /// </summary>
        public void Cacher(UI2TooltipSource source)
        {
            AnnulerLAttente(source);
            if (source != null && Source != null && Source != source)
            {
                return;
            }

            Source = null;
            PorteurAffiche = null;
            porteurReleve = false;

            if (boite != null)
            {
                boite.gameObject.SetActive(false);
                if (largeurRelevee)
                {
                    boite.sizeDelta = new Vector2(largeurDAuthoring, boite.sizeDelta.y);
                }

                UI2CoucheInfobulle.Rendre(boite, parentDOrigine);
                parentDOrigine = null;
            }

            if (visible == this)
            {
                visible = null;
            }
        }

        /// <summary>
        /// A disabled instance never leaves a box shown or listed as visible.
        /// </summary>
        private void OnDisable()
        {
            Cacher(null);
        }

        /// <summary>
        /// Picks an anchor point on the target: its right or left edge for lateral or edge-aligned
        /// sources, and its centre otherwise. Vertically that point is the middle for lateral
        /// placement, the top edge above and the bottom edge below. Above, the offset adds the gap
        /// and the height below the pivot. Lateral offsets centre the box vertically: with pivot y
        /// 1 and height 126, the box rises by 63.
        /// </summary>
        private void Placer(UI2TooltipSource source)
        {
            RectTransform ancre = source.transform as RectTransform;
            if (ancre == null || boite == null || boite.parent == null)
            {
                return;
            }

            RectTransform parent = boite.parent as RectTransform;
            bool dessus = SePoseAuDessusDe(source);
            PoseeAuDessus = dessus;

            bool aDroite = source.placement == UI2TooltipSource.Placement.ADroite;
            bool aGauche = source.placement == UI2TooltipSource.Placement.AGauche;

            float xDAncrage = aDroite || source.aligneAuBordDroit
                ? ancre.rect.xMax
                : aGauche || source.aligneAuBordGauche ? ancre.rect.xMin : 0f;
            float yDAncrage = aDroite || aGauche
                ? ancre.rect.center.y
                : dessus ? ancre.rect.yMax : ancre.rect.yMin;

            Vector3 monde = ancre.TransformPoint(new Vector3(xDAncrage, yDAncrage, 0f));
            Vector2 point = DansLeRepereDuParent(parent, ancre, monde);

            Vector2 voulue = new Vector2(point.x,
                point.y + (dessus ? Mathf.Abs(decalageY) + boite.rect.height * boite.pivot.y : decalageY));
            if (aDroite)
            {
                voulue = new Vector2(point.x + EcartLateral + boite.rect.width * boite.pivot.x,
                    point.y + boite.rect.height * (boite.pivot.y - 0.5f));
            }
            else if (aGauche)
            {
                voulue = new Vector2(point.x - EcartLateral - boite.rect.width * (1f - boite.pivot.x),
                    point.y + boite.rect.height * (boite.pivot.y - 0.5f));
            }
            else if (source.aligneAuBordDroit)
            {
                voulue.x = point.x - boite.rect.width * (1f - boite.pivot.x);
            }
            else if (source.aligneAuBordGauche)
            {
                voulue.x = point.x + boite.rect.width * boite.pivot.x;
            }

            // The inset is never less than 50, and ZoneDeBorne drops it when the zone is too small
            // to take it.
            Rect zone = ZoneDeBorne(zoneDeBornage, parent, Mathf.Max(retraitDeBornage, MargeDeSecurite));
            Vector2 posee = BornerDansLaZone(voulue, boite, zone);

            if (LireLesObstacles != null)
            {
                posee = EviterLesObstacles(source, ancre, parent, posee, zone, ref dessus);
                PoseeAuDessus = dessus;
            }

            // Turns the parent-local position into anchoredPosition by subtracting the anchor
            // reference point.
            Vector2 ancree = posee - ReferenceDAncrage(boite, parent);
            float profondeur = parentDOrigine != null ? 0f : degagementZ;
            boite.anchoredPosition3D = new Vector3(ancree.x, ancree.y, profondeur);

            // The arrow follows the target's x before clamping, so it keeps pointing at the target
            // when the box is pushed aside.
            PlacerLaFleche(point.x, posee.x, dessus);
            PlacerLeBec(parent, ancre, posee);
        }

        /// <summary>
        /// Shown only with a non-empty key word, a word component and an active title. The width is
        /// max(height, ceil(word + 0.62 × height)): with a height of 32 and a word 20 wide, it is
        /// 40. The title gets a TextMeshPro space tag of ceil(8 + 40) = 48. The key is placed after
        /// the title width, which was measured before the tag was added.
        /// </summary>
        private void PoserLaTouche(UI2TooltipSource source)
        {
            if (touche == null)
            {
                return;
            }

            string mot = source != null && source.LireLaTouche != null ? source.LireLaTouche() : null;
            bool montree = !string.IsNullOrEmpty(mot) && toucheMot != null && titre != null && titre.gameObject.activeSelf;
            if (touche.gameObject.activeSelf != montree)
            {
                touche.gameObject.SetActive(montree);
            }

            if (!montree)
            {
                return;
            }

            toucheMot.text = mot;
            float hauteur = touche.rect.height;
            float largeurDuMot = Mathf.Ceil(toucheMot.GetPreferredValues(mot).x);
            float largeur = Mathf.Max(hauteur, Mathf.Ceil(largeurDuMot + hauteur * 0.62f));
            touche.sizeDelta = new Vector2(largeur, hauteur);

            RectTransform rectDuMot = toucheMot.rectTransform;
            rectDuMot.sizeDelta = new Vector2(largeur, rectDuMot.sizeDelta.y);

            // Le titre réserve la place de la touche à sa suite.
            float ecart = 8f;
            float largeurDuTitre = titre.GetPreferredValues(titre.text).x;
            titre.text = titre.text + "<space="
                         + Mathf.Ceil(ecart + largeur).ToString(CultureInfo.InvariantCulture) + ">";

            touche.anchorMin = new Vector2(0f, 0.5f);
            touche.anchorMax = new Vector2(0f, 0.5f);
            touche.pivot = new Vector2(0f, 0.5f);
            touche.anchoredPosition = new Vector2(titre.margin.x + largeurDuTitre + ecart, 0f);
        }

        /// <summary>
        /// Builds the box's rect from its pivot. The box counts as beside the target only when it
        /// clears the target's side, with a 0.5 tolerance. The beak follows the target's vertical
        /// centre, clamped to half the height minus 26; with a height of 126 that is ±37. It sits
        /// half its width outside the box edge nearest the target, turned a half-turn on the left
        /// edge.
        /// </summary>
        private void PlacerLeBec(RectTransform parent, RectTransform ancre, Vector2 posee)
        {
            CoteDuBec = 0;
            if (becLateral == null || boite == null)
            {
                return;
            }

            Rect cible = RectDansLeParent(parent, ancre);
            Vector2 taille = boite.rect.size;
            Rect occupe = new Rect(posee.x - boite.pivot.x * taille.x, posee.y - boite.pivot.y * taille.y, taille.x, taille.y);

            bool aDroite = occupe.xMin >= cible.xMax - 0.5f;
            bool aGauche = occupe.xMax <= cible.xMin + 0.5f;
            bool montre = aDroite || aGauche;
            if (becLateral.gameObject.activeSelf != montre)
            {
                becLateral.gameObject.SetActive(montre);
            }

            if (!montre)
            {
                return;
            }

            CoteDuBec = aDroite ? -1 : 1;
            float jeu = Mathf.Max(0f, taille.y * 0.5f - MargeDeFleche);
            float ordonnee = Mathf.Clamp(cible.center.y - occupe.center.y, -jeu, jeu);
            float largeur = becLateral.rect.width;

            Vector2 ancrage = new Vector2(aDroite ? 0f : 1f, 0.5f);
            becLateral.anchorMin = ancrage;
            becLateral.anchorMax = ancrage;
            becLateral.pivot = new Vector2(0.5f, 0.5f);
            becLateral.localRotation = Quaternion.Euler(0f, 0f, aDroite ? 180f : 0f);
            becLateral.anchoredPosition = new Vector2(aDroite ? -largeur * 0.5f : largeur * 0.5f, ordonnee);
        }

        // Cherche, côté par côté, une place qui ne recouvre aucun obstacle sans s'éloigner de la cible ;
        // à défaut, la place qui en recouvre le moins.
        private Vector2 EviterLesObstacles(UI2TooltipSource source, RectTransform ancre, RectTransform parent,
            Vector2 posee, Rect zone, ref bool dessus)
        {
            IList<RectTransform> lus = LireLesObstacles();
            if (lus == null || lus.Count == 0)
            {
                return posee;
            }

            List<Rect> obstacles = new List<Rect>(lus.Count);
            for (int n = 0; n < lus.Count; n++)
            {
                RectTransform obstacle = lus[n];
                if (obstacle == null
                    || !obstacle.gameObject.activeInHierarchy
                    || obstacle == ancre
                    || obstacle.IsChildOf(ancre)
                    || ancre.IsChildOf(obstacle))
                {
                    continue;
                }

                obstacles.Add(RectDansLeParent(parent, obstacle));
            }

            Vector2 taille = boite.rect.size;
            Vector2 pivot = boite.pivot;

            Func<Vector2, Rect> rectALaPosition = p =>
                new Rect(p.x - pivot.x * taille.x, p.y - pivot.y * taille.y, taille.x, taille.y);

            Func<Rect, float> recouvrement = r =>
            {
                float surface = 0f;
                for (int o = 0; o < obstacles.Count; o++)
                {
                    float largeur = Mathf.Min(r.xMax, obstacles[o].xMax) - Mathf.Max(r.xMin, obstacles[o].xMin);
                    float hauteur = Mathf.Min(r.yMax, obstacles[o].yMax) - Mathf.Max(r.yMin, obstacles[o].yMin);
                    if (largeur > 0f && hauteur > 0f)
                    {
                        surface += largeur * hauteur;
                    }
                }

                return surface;
            };

            if (recouvrement(rectALaPosition(posee)) <= 0f)
            {
                return posee;
            }

            Rect cible = RectDansLeParent(parent, ancre);
            float ecart = Mathf.Abs(decalageY);

            // 0 dessus, 1 dessous, 2 à droite, 3 à gauche ; le côté voulu d'abord.
            int coteVoulu = source.placement == UI2TooltipSource.Placement.ADroite
                ? 2
                : source.placement == UI2TooltipSource.Placement.AGauche ? 3 : dessus ? 0 : 1;
            float demiBec = becLateral != null ? becLateral.rect.width * 0.5f : 0f;

            List<int> cotes = new List<int> { coteVoulu };
            foreach (int cote in new int[] { 0, 1, 2, 3 })
            {
                if (cote != coteVoulu)
                {
                    cotes.Add(cote);
                }
            }

            Vector2 meilleure = posee;
            float moindreRecouvrement = recouvrement(rectALaPosition(posee));
            bool meilleureDessus = dessus;
            float ecartNominal = ecart;

            for (int passe = 0; passe < 2; passe++)
            {
                foreach (int cote in cotes)
                {
                    bool vertical = cote <= 1;
                    List<float> glissements = new List<float>();
                    List<float> appuis = new List<float>();

                    // Slides are the target centred, the target's edges and the spots beside each
                    // obstacle. Rests are just beyond the target or beyond each obstacle on that
                    // side. A rest that would cross back over the target is dropped below.
                    if (vertical)
                    {
                        glissements.Add(cible.center.x - taille.x * 0.5f);
                        glissements.Add(cible.xMin);
                        glissements.Add(cible.xMax - taille.x);
                        appuis.Add(cote == 0 ? cible.yMax + ecart : cible.yMin - ecart - taille.y);
                        foreach (Rect obstacle in obstacles)
                        {
                            glissements.Add(obstacle.xMax + ecart);
                            glissements.Add(obstacle.xMin - ecart - taille.x);
                            appuis.Add(cote == 0 ? obstacle.yMax + ecart : obstacle.yMin - ecart - taille.y);
                        }
                    }
                    else
                    {
                        glissements.Add(cible.center.y - taille.y * 0.5f);
                        glissements.Add(cible.yMax - taille.y);
                        glissements.Add(cible.yMin);
                        appuis.Add(cote == 2 ? cible.xMax + ecart + demiBec : cible.xMin - ecart - demiBec - taille.x);
                        foreach (Rect obstacle in obstacles)
                        {
                            glissements.Add(obstacle.yMax + ecart);
                            glissements.Add(obstacle.yMin - ecart - taille.y);
                            appuis.Add(cote == 2
                                ? obstacle.xMax + ecart + demiBec
                                : obstacle.xMin - ecart - demiBec - taille.x);
                        }
                    }

                    List<Rect> candidats = new List<Rect>();
                    foreach (float appui in appuis)
                    {
                        if ((cote == 0 && appui < cible.yMax)
                            || (cote == 1 && appui + taille.y > cible.yMin)
                            || (cote == 2 && appui < cible.xMax)
                            || (cote == 3 && appui + taille.x > cible.xMin))
                        {
                            continue;
                        }

                        foreach (float glissement in glissements)
                        {
                            candidats.Add(vertical
                                ? new Rect(glissement, appui, taille.x, taille.y)
                                : new Rect(appui, glissement, taille.x, taille.y));
                        }
                    }

                    // Sorted by edge gap to the target, and by centre distance on ties, so the
                    // nearest places are tried first.
                    candidats.Sort((ra, rb) =>
                    {
                        float distanceA = DistanceEntre(ra, cible);
                        float distanceB = DistanceEntre(rb, cible);
                        if (distanceA.CompareTo(distanceB) == 0)
                        {
                            return (ra.center - cible.center).sqrMagnitude
                                .CompareTo((rb.center - cible.center).sqrMagnitude);
                        }

                        return distanceA.CompareTo(distanceB);
                    });

                    // Each candidate is clamped into the zone, then rejected if it covers the
                    // target or drifts too far. With a gap of 18 and a 300 × 126 box, the limit is
                    // 18 + 94.5 + 0.5 = 113.
                    foreach (Rect candidat in candidats)
                    {
                        Vector2 bornee = BornerDansLaZone(
                            new Vector2(candidat.xMin + pivot.x * taille.x, candidat.yMin + pivot.y * taille.y), boite, zone);
                        Rect occupe = rectALaPosition(bornee);
                        if (occupe.Overlaps(cible)
                            || DistanceEntre(occupe, cible) > ecartNominal + 0.75f * Mathf.Min(taille.x, taille.y) + 0.5f)
                        {
                            continue;
                        }

                        float surface = recouvrement(occupe);
                        if (surface < moindreRecouvrement)
                        {
                            moindreRecouvrement = surface;
                            meilleure = bornee;
                            // Above wins for side 0 and below for side 1. Lateral sides keep the
                            // earlier choice.
                            meilleureDessus = cote == 0 || (cote >= 2 && dessus);
                        }

                        // The first place with no overlap returns at once. Otherwise the search
                        // keeps the place with the least overlap.
                        if (surface <= 0f)
                        {
                            dessus = meilleureDessus;
                            return meilleure;
                        }
                    }
                }

                // The second pass retries with a tighter gap.
                ecart = Mathf.Min(1f, ecartNominal);
            }

            dessus = meilleureDessus;
            return meilleure;
        }

        /// <summary>
        /// Gap between the rects' edges, 0 when they touch or overlap. A rect 3 to the right of and
        /// 4 above another gives 5.
        /// </summary>
        private static float DistanceEntre(Rect a, Rect b)
        {
            float dx = Mathf.Max(0f, Mathf.Max(a.xMin - b.xMax, b.xMin - a.xMax));
            float dy = Mathf.Max(0f, Mathf.Max(a.yMin - b.yMax, b.yMin - a.yMax));
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Transforms two opposite corners and takes min and max, giving an axis-aligned rect even
        /// when an axis is flipped.
        /// </summary>
        private static Rect RectDansLeParent(RectTransform parent, RectTransform r)
        {
            Vector2 coinBas = DansLeRepereDuParent(parent, r, r.TransformPoint(new Vector3(r.rect.xMin, r.rect.yMin, 0f)));
            Vector2 coinHaut = DansLeRepereDuParent(parent, r, r.TransformPoint(new Vector3(r.rect.xMax, r.rect.yMax, 0f)));
            return Rect.MinMaxRect(Mathf.Min(coinBas.x, coinHaut.x), Mathf.Min(coinBas.y, coinHaut.y),
                Mathf.Max(coinBas.x, coinHaut.x), Mathf.Max(coinBas.y, coinHaut.y));
        }

        /// <summary>
        /// An explicit AuDessus or AuDessous wins. Lateral placements, other placements and a null
        /// source use auDessusDeLaSource.
        /// </summary>
        public bool SePoseAuDessusDe(UI2TooltipSource source)
        {
            if (source != null)
            {
                if (source.placement == UI2TooltipSource.Placement.AuDessus)
                {
                    return true;
                }

                if (source.placement == UI2TooltipSource.Placement.AuDessous)
                {
                    return false;
                }
            }

            return auDessusDeLaSource;
        }

        // Ramène un point du monde dans le repère du parent, en passant par l'écran quand la source
        // et le parent relèvent de deux canevas racines différents.
        public static Vector2 DansLeRepereDuParent(RectTransform parent, RectTransform source, Vector3 monde)
        {
            if (parent == null)
            {
                return Vector2.zero;
            }

            Canvas canevasSource = source != null ? source.GetComponentInParent<Canvas>() : null;
            Canvas canevasParent = parent.GetComponentInParent<Canvas>();
            Canvas racineSource = canevasSource != null ? canevasSource.rootCanvas : null;
            Canvas racineParent = canevasParent != null ? canevasParent.rootCanvas : null;

            if (racineSource != null && racineParent != null && racineSource != racineParent)
            {
                Camera cameraSource = racineSource.renderMode == RenderMode.ScreenSpaceOverlay ? null : racineSource.worldCamera;
                Camera cameraParent = racineParent.renderMode == RenderMode.ScreenSpaceOverlay ? null : racineParent.worldCamera;
                Vector2 ecran = RectTransformUtility.WorldToScreenPoint(cameraSource, monde);
                Vector2 local;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, ecran, cameraParent, out local))
                {
                    return local;
                }
            }

            Vector3 point = parent.InverseTransformPoint(monde);
            return new Vector2(point.x, point.y);
        }

        /// <summary>
        /// The point in the parent's local coordinates at the midpoint of the box's anchors. For a
        /// parent rect from -960 to 960 with anchors at 0.5, that point is 0.
        /// </summary>
        public static Vector2 ReferenceDAncrage(RectTransform boite, RectTransform parent)
        {
            if (boite == null || parent == null)
            {
                return Vector2.zero;
            }

            Rect rect = parent.rect;
            Vector2 ancrage = (boite.anchorMin + boite.anchorMax) * 0.5f;
            return new Vector2(rect.xMin + ancrage.x * rect.width, rect.yMin + ancrage.y * rect.height);
        }

        /// <summary>
        /// Clamps to the whole parent rect, with no inset, then converts to anchoredPosition.
        /// </summary>
        public static Vector2 PositionAncree(Vector2 vouluLocal, RectTransform boite, RectTransform parent)
        {
            return Borner(vouluLocal, boite, parent) - ReferenceDAncrage(boite, parent);
        }

        /// <summary>
        /// The captured offset is the authored y if the arrow was anchored at the top, and its
        /// negation otherwise. The arrow's x is the target's offset from the box position, clamped
        /// to half the width minus 26: with a width of 300, a target 200 to the right gives 124.
        /// Above, the arrow moves to the bottom edge, turned a half-turn.
        /// </summary>
        private void PlacerLaFleche(float sourceX, float boiteX, bool dessus)
        {
            if (fleche == null || boite == null)
            {
                return;
            }

            if (!ordonneeDeFlecheRelevee)
            {
                ordonneeDeFlecheDessous = fleche.anchorMin.y >= 0.5f ? fleche.anchoredPosition.y : -fleche.anchoredPosition.y;
                ordonneeDeFlecheRelevee = true;
            }

            float jeu = boite.rect.width * 0.5f - MargeDeFleche;
            float x = Mathf.Clamp(sourceX - boiteX, -jeu, jeu);
            fleche.anchorMin = new Vector2(0.5f, dessus ? 0f : 1f);
            fleche.anchorMax = fleche.anchorMin;
            fleche.localRotation = Quaternion.Euler(0f, 0f, dessus ? 180f : 0f);
            fleche.anchoredPosition = new Vector2(x, dessus ? -ordonneeDeFlecheDessous : ordonneeDeFlecheDessous);
        }

        /// <summary>
        /// Clamps within the parent's full rect. A null box or parent returns the point unchanged.
        /// </summary>
        public static Vector2 Borner(Vector2 voulue, RectTransform boite, RectTransform parent)
        {
            if (boite == null || parent == null)
            {
                return voulue;
            }

            return BornerDansLaZone(voulue, boite, parent.rect);
        }

        /// <summary>
        /// A zone other than the parent is brought into parent coordinates. The inset applies only
        /// if the zone stays positive: 1920 × 1080 with an inset of 50 gives -910..910 by
        /// -490..490. A null parent gives an empty rect, and BornerDansLaZone then leaves any box
        /// unmoved.
        /// </summary>
        public static Rect ZoneDeBorne(RectTransform zone, RectTransform parent, float retrait)
        {
            if (parent == null)
            {
                return default(Rect);
            }

            Rect rect = parent.rect;
            if (zone != null && zone != parent)
            {
                Vector2 coinBas = DansLeRepereDuParent(parent, zone,
                    zone.TransformPoint(new Vector3(zone.rect.xMin, zone.rect.yMin, 0f)));
                Vector2 coinHaut = DansLeRepereDuParent(parent, zone,
                    zone.TransformPoint(new Vector3(zone.rect.xMax, zone.rect.yMax, 0f)));
                rect = Rect.MinMaxRect(Mathf.Min(coinBas.x, coinHaut.x), Mathf.Min(coinBas.y, coinHaut.y),
                    Mathf.Max(coinBas.x, coinHaut.x), Mathf.Max(coinBas.y, coinHaut.y));
            }

            if (retrait <= 0f || rect.width <= 2f * retrait || rect.height <= 2f * retrait)
            {
                return rect;
            }

            return Rect.MinMaxRect(rect.xMin + retrait, rect.yMin + retrait, rect.xMax - retrait, rect.yMax - retrait);
        }

        // Une boîte plus grande que la zone n'est pas déplacée.
        public static Vector2 BornerDansLaZone(Vector2 voulue, RectTransform boite, Rect zone)
        {
            if (boite == null)
            {
                return voulue;
            }

            Vector2 taille = boite.rect.size;
            if (taille.x <= 0f || taille.y <= 0f || taille.x > zone.width || taille.y > zone.height)
            {
                return voulue;
            }

            Vector2 pivot = boite.pivot;
            float xMin = zone.xMin + pivot.x * taille.x;
            float xMax = zone.xMax - (1f - pivot.x) * taille.x;
            float yMin = zone.yMin + pivot.y * taille.y;
            float yMax = zone.yMax - (1f - pivot.y) * taille.y;
            return new Vector2(Mathf.Clamp(voulue.x, xMin, xMax), Mathf.Clamp(voulue.y, yMin, yMax));
        }

        /// <summary>
        /// Sets raw text. Null or empty deactivates the line and leaves its old text in place.
        /// </summary>
        private static void PoserLeTexte(TextMeshProUGUI cible, string texte)
        {
            if (cible == null)
            {
                return;
            }

            bool aTexte = !string.IsNullOrEmpty(texte);
            cible.gameObject.SetActive(aTexte);
            if (aTexte)
            {
                cible.text = texte;
            }
        }

        /// <summary>
        /// Resolves the term through UI2Strings.Resolve, passing the line's current text as the
        /// third argument. An empty term deactivates the line.
        /// </summary>
        private static void Poser(TextMeshProUGUI cible, string terme, string langue)
        {
            if (cible == null)
            {
                return;
            }

            bool aTerme = !string.IsNullOrEmpty(terme);
            cible.gameObject.SetActive(aTerme);
            if (aTerme)
            {
                cible.text = UI2Strings.Resolve(terme, langue, cible.text);
            }
        }
    }
}
