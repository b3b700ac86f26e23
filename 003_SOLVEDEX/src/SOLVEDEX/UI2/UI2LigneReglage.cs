/*
 * Lays out and drives one row of a Unity settings screen: a label with an icon and, depending on
 * the row's kind, a slider with a value text, a switch, a read-only text or a command button.
 * Montrer is the entry point. It stores the row and its key, picks the visible control, reads the
 * current value from the model and wires listeners that write changes back through
 * IUI2ModeleDeReglage.Poser. Layout is adjusted separately: PoserLaLargeurDEmploi places parts
 * from the row width, and PoserLaPeauPlate hides the card, shows the flat rule and sizes the
 * command. MontrerAideOptions and then TenirLAide add help text and grow the row to fit it. Key
 * rebinding runs as a coroutine that polls the Rewired keyboard, and a static count of open
 * listens keeps UI navigation off while any row is listening.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Pointer enter and exit are handled only to track hover for the options highlight; everything
    /// else is set by the public methods.
    /// </summary>
    public sealed class UI2LigneReglage : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Reference geometry for a row 1463 units wide; the ...Pour helpers below shift these
        /// positions when the row is wider or narrower.
        /// </summary>
        public const float LargeurDeLigne = 1463f;
        public const float HauteurDeLigne = 136f;
        public const float CurseurX = 637f;
        /// <summary>
        /// With the reference width, CurseurLargeurPour gives 1463 - 637 - 140 = 686, which matches
        /// this value.
        /// </summary>
        public const float CurseurLargeur = 686f;
        public const float RailHauteur = 16f;
        public const float ValeurX = 1361f;
        public const float InterrupteurLargeur = 135f;
        public const float InterrupteurHauteur = 51f;
        /// <summary>
        /// Choice rows get the wider CommandeLargeur box; action, key and screen rows get
        /// CommandeBouton (see PoserLaBoiteDeLaCommande).
        /// </summary>
        public const float CommandeLargeur = 420f;
        public const float CommandeBouton = 304f;
        public const float CommandeHauteur = 68f;
        /// <summary>
        /// Also reused as the side of the down chevron in list mode and as the chevron height when
        /// no stepper size is set.
        /// </summary>
        public const float CommandeMargeDroite = 20f;
        /// <summary>
        /// Offset from the right edge used by InterrupteurXPour; it equals -(20 + 420 / 2), the
        /// centre of a choice box.
        /// </summary>
        public const float CommandeX = -230f;

        /// <summary>
        /// Le jour entre le fond du libellé et le premier bord de la commande.
        /// </summary>
        public const float JourLibelleCommande = 12f;

        /// <summary>
        /// The separator is this much shorter than the row, so a 1463-wide row gets a 1423-wide
        /// separator.
        /// </summary>
        public const float SeparateurRetrait = 40f;
        /// <summary>
        /// Share of any width change that moves the slider start; the label absorbs this share and
        /// the slider the rest.
        /// </summary>
        public const float PartDuLibelleDansLaReduction = 0.35f;
        public const string PoseTag = "UI2_LIGNE_REGLAGE";
        public const string EmploiTag = "UI2_LIGNE_EMPLOI";
        /// <summary>
        /// Slider positions on a log-scale row, and the denominator of the percent shown for touch
        /// control scale and opacity.
        /// </summary>
        public const int PositionsDeLEchelleLog = 100;
        /// <summary>
        /// Term resolved in place of the music volume value while music is muted.
        /// </summary>
        public const string TermeMusiqueCoupee = "ui2_reglage_musique_coupee";

        /// <summary>
        /// Label start after the panel inset plus the glyph column; GlypheCentreX is the centre of
        /// that column.
        /// </summary>
        public static readonly float LibelleX = UI2Clair.PanneauReglagesRetraitH + 57.12f + 48f;
        public static readonly float GlypheCentreX = UI2Clair.PanneauReglagesRetraitH + 28.56f;
        public static readonly float InterrupteurX = 1233f;
        /// <summary>
        /// Label width in the reference layout: it stops 12 units before the slider start at 637.
        /// </summary>
        public static readonly float LibelleLargeur = 637f - LibelleX - 12f;

        public TextMeshProUGUI libelle;
        public Slider curseur;
        public RectTransform remplissageCurseur;
        public TextMeshProUGUI valeur;
        public UI2Switch interrupteur;
        public TextMeshProUGUI lecture;
        public UI2ButtonStyle commande;
        public GameObject separateur;
        public UI2Surface carte;
        public Image tuileGlyphe;
        public Sprite glypheParDefaut;
        /// <summary>
        /// Matched against the row's lowercased key by substring in array order; the first entry
        /// with a non-empty motif and a sprite wins.
        /// </summary>
        public IconeDeLigne[] icones;
        public Sprite chevronBas;
        /// <summary>
        /// Image inside the plus arrow; RafraichirLesFleches swaps it between the stepper chevron
        /// and the down chevron.
        /// </summary>
        private Image chevronPlus;
        public Image filetPlat;
        public UI2Surface piluleLecture;
        public Sprite chevronStepper;
        /// <summary>
        /// Set by PoserLaPeauPlate; once true, clicking a choice steps forward instead of opening a
        /// list, and chevrons use chevronStepperCote.
        /// </summary>
        private bool stepper;
        private float chevronStepperCote;
        /// <summary>
        /// Whether the last shown row is a choice; it decides whether the arrows are visible.
        /// </summary>
        private bool choixCourant;
        public TMP_FontAsset policeAide;
        private TextMeshProUGUI aideOptions;
        private Image survolOptions;
        /// <summary>
        /// True between pointer enter and exit; cleared on disable so the highlight does not stay
        /// on.
        /// </summary>
        private bool pointeurOptions;
        private GameObject flecheMoins;
        private GameObject flechePlus;
        private string cle;
        private UI2Reglages.Ligne ligneCourante;
        private IUI2ModeleDeReglage modele;
        /// <summary>
        /// Non-null while a key listen is running; Remapper refuses to start a second one.
        /// </summary>
        private Coroutine ecoute;
        /// <summary>
        /// Becomes true in Montrer and is not cleared anywhere in this class.
        /// </summary>
        private bool cable;
        /// <summary>
        /// The exact delegates are kept so the previous one can be removed before a new row is
        /// wired, without removing other listeners.
        /// </summary>
        private UnityAction<bool> ecouteDeLInterrupteur;
        private Action<UI2ButtonStyle> ecouteDuRefus;
        /// <summary>
        /// -1 means the authored height has not been read yet; TenirLAide reads it once.
        /// </summary>
        private float hauteurAuthoree = -1f;
        /// <summary>
        /// Extra height already given to the help text; MontrerAideOptions resets it together with
        /// the help box height.
        /// </summary>
        private float surplusAide;

        [Serializable]
        public struct IconeDeLigne
        {
            public string motif;
            public Sprite sprite;
        }

        /// <summary>
        /// Shared by all rows: the number of key listens in progress, used to decide when
        /// navigation events may be turned back on.
        /// </summary>
        public static int EcoutesEnCours { get; private set; }

        /// <summary>
        /// Falls back to the shared UI2Reglages.Modele when no model was assigned to this row.
        /// </summary>
        public IUI2ModeleDeReglage Modele
        {
            get { return modele ?? UI2Reglages.Modele; }
            set { modele = value; }
        }

        /// <summary>
        /// Empty string until Montrer has stored a key.
        /// </summary>
        public string Cle
        {
            get { return cle ?? string.Empty; }
        }

        public bool EstPosee
        {
            get { return cable; }
        }

        /// <summary>
        /// Moves the slider start by 35% of the width change; a 1363-wide row gives 637 + (-100 ×
        /// 0.35) = 602.
        /// </summary>
        public static float CurseurXPour(float largeur)
        {
            return CurseurX + (largeur - LargeurDeLigne) * PartDuLibelleDansLaReduction;
        }

        /// <summary>
        /// The label fills the space from LibelleX to 12 units before the slider start, so it
        /// shrinks or grows with CurseurXPour.
        /// </summary>
        public static float LibelleLargeurPour(float largeur)
        {
            return CurseurXPour(largeur) - LibelleX - JourLibelleCommande;
        }

        /// <summary>
        /// The slider runs from its start to 140 units before the row's right edge.
        /// </summary>
        public static float CurseurLargeurPour(float largeur)
        {
            return largeur - CurseurXPour(largeur) - 140f;
        }

        /// <summary>
        /// Moves by the full width change, so the value text keeps its distance from the right
        /// edge.
        /// </summary>
        public static float ValeurXPour(float largeur)
        {
            return ValeurX + (largeur - LargeurDeLigne);
        }

        /// <summary>
        /// Width plus the negative offset; a 1463-wide row gives 1233, the same as InterrupteurX.
        /// </summary>
        public static float InterrupteurXPour(float largeur)
        {
            return largeur + CommandeX;
        }

        public static float SeparateurLargeurPour(float largeur)
        {
            return largeur - SeparateurRetrait;
        }

        /// <summary>
        /// Applies the flat layout: hauteur is the row height, glyphe the icon side, boite the
        /// control box size, corps the control font size, retrait the right inset, chevron the
        /// arrow size and libelleCorps the label font size. Controls are sized from these values;
        /// the row type comes from the row last given to Montrer.
        /// </summary>
        public void PoserLaPeauPlate(float hauteur, float glyphe, Vector2 boite, float corps, float retrait, float chevron, float libelleCorps)
        {
            RectTransform rect = transform as RectTransform;
            // Does nothing when the row is not laid out with a RectTransform.
            if (rect == null) return;

            rect.sizeDelta = new Vector2(rect.sizeDelta.x, hauteur);
            // Preferred and minimum heights are both set so a layout group cannot shrink the row
            // below hauteur.
            LayoutElement element = GetComponent<LayoutElement>();
            if (element != null)
            {
                element.preferredHeight = hauteur;
                element.minHeight = hauteur;
            }

            if (carte != null) carte.gameObject.SetActive(false);
            if (filetPlat != null) filetPlat.gameObject.SetActive(true);
            if (tuileGlyphe != null) tuileGlyphe.rectTransform.sizeDelta = new Vector2(glyphe, glyphe);

            if (libelle != null)
            {
                libelle.fontSize = libelleCorps;
                libelle.characterSpacing = 0f;
                libelle.enableWordWrapping = false;
                libelle.overflowMode = TextOverflowModes.Ellipsis;
                RectTransform libelleRect = libelle.rectTransform;
                // The label starts at x 104 and takes what is left before the control. A 1400-wide
                // row with a 300 box and a 20 inset gives 1400 - 104 - 300 - 20 - 12 = 964; the
                // width never goes below 0.
                libelleRect.anchoredPosition = new Vector2(104f, libelleRect.anchoredPosition.y);
                libelleRect.sizeDelta = new Vector2(
                    Mathf.Max(0f, rect.sizeDelta.x - 104f - boite.x - retrait - JourLibelleCommande),
                    libelleRect.sizeDelta.y);
            }

            // Reads the row stored by Montrer, so the arrows follow whatever row was last shown.
            bool choix = ligneCourante.nature == UI2Reglages.Nature.Choix;
            if (commande != null)
            {
                RectTransform commandeRect = commande.transform as RectTransform;
                if (commandeRect != null)
                {
                    commandeRect.sizeDelta = boite;
                    // Puts the box centre half its width plus the inset left of its anchor, so the
                    // right side of the box ends the inset away from the anchor.
                    commandeRect.anchoredPosition = new Vector2(-(retrait + boite.x * 0.5f), 0f);
                }
                if (commande.label != null)
                {
                    commande.label.fontSize = corps;
                    commande.label.fontStyle |= FontStyles.UpperCase;
                    // Text is inset by two chevron sizes on each side, leaving room for the
                    // arrows.
                    commande.label.rectTransform.offsetMin = new Vector2(chevron * 2f, 0f);
                    commande.label.rectTransform.offsetMax = new Vector2(-chevron * 2f, 0f);
                }
                chevronStepperCote = chevron;
                stepper = true;
                // Arrows are created only once and reused on later calls.
                if (choix && flecheMoins == null)
                {
                    flecheMoins = FlecheOptions(-1);
                    flechePlus = FlecheOptions(1);
                }
                choixCourant = choix;
                RafraichirLesFleches();
            }

            if (lecture != null)
            {
                RectTransform lectureRect = lecture.rectTransform;
                // Right anchor with a right pivot means anchoredPosition -retrait puts the
                // readout's right edge retrait units in from the row's right edge.
                Vector2 ancre = new Vector2(1f, 0.5f);
                lectureRect.anchorMax = ancre;
                lectureRect.anchorMin = ancre;
                lectureRect.pivot = new Vector2(1f, 0.5f);
                lectureRect.sizeDelta = boite;
                lectureRect.anchoredPosition = new Vector2(-retrait, 0f);
                lecture.alignment = TextAlignmentOptions.Center;
                lecture.fontSize = corps;
                lecture.fontStyle |= FontStyles.UpperCase;
                if (piluleLecture != null)
                {
                    RectTransform piluleRect = (RectTransform)piluleLecture.transform;
                    ancre = new Vector2(1f, 0.5f);
                    piluleRect.anchorMax = ancre;
                    piluleRect.anchorMin = ancre;
                    piluleRect.pivot = new Vector2(1f, 0.5f);
                    piluleRect.sizeDelta = boite;
                    piluleRect.anchoredPosition = new Vector2(-retrait, 0f);
                    // The pill follows the readout's visibility as it is at this call.
                    piluleLecture.gameObject.SetActive(lecture.gameObject.activeSelf);
                }
            }
        }

        /// <summary>
        /// Chooses the icon tile sprite by matching motifs against the key, which is lowercased
        /// while motifs are compared as written; for example "musicVolume" becomes "musicvolume"
        /// and would match a motif "volume".
        /// </summary>
        private void PoserLIcone(string cleDeLigne)
        {
            if (tuileGlyphe == null) return;

            Sprite sprite = glypheParDefaut;
            string cleMinuscule = (cleDeLigne ?? string.Empty).ToLowerInvariant();
            if (icones != null)
            {
                for (int i = 0; i < icones.Length; i++)
                {
                    if (!string.IsNullOrEmpty(icones[i].motif) && cleMinuscule.Contains(icones[i].motif) && icones[i].sprite != null)
                    {
                        sprite = icones[i].sprite;
                        break;
                    }
                }
            }
            tuileGlyphe.sprite = sprite;
            // With no sprite at all, the image is disabled so an empty tile is not drawn.
            tuileGlyphe.enabled = sprite != null;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            pointeurOptions = true;
        }

        public void OnPointerExit(PointerEventData e)
        {
            pointeurOptions = false;
        }

        /// <summary>
        /// Fades the hover backdrop in while the pointer is over the row or the selected object is
        /// this row or one of its children, and fades it out otherwise.
        /// </summary>
        private void RafraichirSurvolOptions()
        {
            if (survolOptions == null) return;

            GameObject selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            bool actif = pointeurOptions || (selection != null && selection.transform.IsChildOf(transform));
            Color couleur = UI2Palette.Current.cream;
            // The step is dt / duration × 0.07, so a full fade between 0 and 0.07 alpha takes
            // DureeBoutique(0.12) seconds; the 0.01 floor prevents division by zero.
            couleur.a = Mathf.MoveTowards(
                survolOptions.color.a,
                actif ? 0.07f : 0f,
                Time.unscaledDeltaTime / Mathf.Max(0.01f, UI2Motion.DureeBoutique(0.12f)) * 0.07f);
            survolOptions.color = couleur;
        }

        /// <summary>
        /// Builds a clickable arrow inside the command: sens -1 is the left (minus) arrow and +1
        /// the right (plus) arrow.
        /// </summary>
        private GameObject FlecheOptions(int sens)
        {
            GameObject fleche = new GameObject(sens < 0 ? "Moins" : "Plus", typeof(RectTransform));
            fleche.layer = gameObject.layer;
            fleche.transform.SetParent(commande.transform, false);
            RectTransform flecheRect = (RectTransform)fleche.transform;
            Vector2 ancre = new Vector2(sens < 0 ? 0f : 1f, 0.5f);
            flecheRect.anchorMax = ancre;
            flecheRect.anchorMin = ancre;
            flecheRect.sizeDelta = new Vector2(44f, 48f);
            // 22 is half the 44 width, so each arrow sits flush against its own edge of the
            // command.
            flecheRect.anchoredPosition = new Vector2(sens < 0 ? 22f : -22f, 0f);

            Image fond = fleche.AddComponent<Image>();
            // A clear image gives the button a raycast target without drawing anything.
            fond.color = Color.clear;

            GameObject chevronObjet = new GameObject("Chevron", typeof(RectTransform)) { layer = gameObject.layer };
            chevronObjet.transform.SetParent(fleche.transform, false);
            RectTransform chevronRect = (RectTransform)chevronObjet.transform;
            chevronRect.sizeDelta = stepper
                ? new Vector2(chevronStepperCote, chevronStepperCote)
                : new Vector2(RailHauteur, CommandeMargeDroite);
            // A negative x scale mirrors the same chevron sprite for the minus arrow.
            chevronRect.localScale = new Vector3(sens, 1f, 1f);

            Image chevron = chevronObjet.AddComponent<Image>();
            chevron.sprite = chevronStepper != null ? chevronStepper : UI2Theme.Sprite(UI2Icon.Chevron);
            chevron.color = UI2Clair.Encre;
            chevron.preserveAspect = true;
            chevron.raycastTarget = false;
            if (sens > 0) chevronPlus = chevron;

            Button bouton = fleche.AddComponent<Button>();
            bouton.targetGraphic = fond;
            // No navigation, so gamepad focus stays on the command itself rather than moving onto
            // an arrow.
            bouton.navigation = new Navigation { mode = Navigation.Mode.None };
            bouton.onClick.AddListener(() => GesteDeFleche(sens));
            return fleche;
        }

        /// <summary>
        /// Moves selection to the command first so focus follows the click. The plus arrow opens
        /// the list when the chevron is in list mode; otherwise it steps by sens.
        /// </summary>
        private void GesteDeFleche(int sens)
        {
            if (EventSystem.current != null && commande != null)
            {
                EventSystem.current.SetSelectedGameObject(commande.gameObject);
            }
            if (sens > 0 && ChevronEnListe())
            {
                OuvrirLaListe(ligneCourante);
                return;
            }
            Tourner(ligneCourante, sens);
        }

        /// <summary>
        /// List mode applies only without the stepper, with a down chevron assigned, and while no
        /// gamepad is the active device.
        /// </summary>
        private bool ChevronEnListe()
        {
            return !stepper && chevronBas != null && !UI2Peripherique.ManetteActive;
        }

        /// <summary>
        /// Updates the arrows after the row, the device or the command's interactable state
        /// changes. The arrows copy the command's interactable state; the minus arrow hides in list
        /// mode, and the plus arrow shows for any choice row.
        /// </summary>
        private void RafraichirLesFleches()
        {
            if (flecheMoins == null || flechePlus == null || chevronPlus == null) return;

            Selectable selectable;
            // Without a Selectable on the command, the arrows are made non-interactable.
            bool interactif = commande != null && commande.TryGetComponent<Selectable>(out selectable) && selectable.interactable;

            Button boutonMoins;
            if (flecheMoins.TryGetComponent<Button>(out boutonMoins)) boutonMoins.interactable = interactif;
            Button boutonPlus;
            if (flechePlus.TryGetComponent<Button>(out boutonPlus)) boutonPlus.interactable = interactif;

            bool enListe = ChevronEnListe();
            flecheMoins.SetActive(choixCourant && !enListe);
            flechePlus.SetActive(choixCourant);
            chevronPlus.sprite = enListe
                ? chevronBas
                : (chevronStepper != null ? chevronStepper : UI2Theme.Sprite(UI2Icon.Chevron));
            chevronPlus.rectTransform.sizeDelta = enListe
                ? new Vector2(CommandeMargeDroite, CommandeMargeDroite)
                : stepper
                    ? new Vector2(chevronStepperCote, chevronStepperCote)
                    : new Vector2(RailHauteur, CommandeMargeDroite);
        }

        /// <summary>
        /// Removes before adding so that enabling the row several times leaves exactly one
        /// subscription.
        /// </summary>
        private void OnEnable()
        {
            UI2Peripherique.Change -= RafraichirLesFleches;
            UI2Peripherique.Change += RafraichirLesFleches;
            RafraichirLesFleches();
        }

        /// <summary>
        /// Turns the row into an options row with help text under the label. The hover backdrop,
        /// the arrows and the help text object are created on first use and reused after that.
        /// </summary>
        public void MontrerAideOptions(UI2Reglages.Ligne ligne)
        {
            if (libelle == null) return;

            if (survolOptions == null)
            {
                GameObject survol = new GameObject("SurvolOptions", typeof(RectTransform));
                survol.layer = gameObject.layer;
                survol.transform.SetParent(transform, false);
                // First sibling, so it draws behind the other children while still receiving
                // raycasts for pointer enter and exit.
                survol.transform.SetAsFirstSibling();
                survolOptions = survol.AddComponent<Image>();
                survolOptions.color = Color.clear;
                survolOptions.raycastTarget = true;
                RectTransform survolRect = survolOptions.rectTransform;
                survolRect.anchorMin = Vector2.zero;
                survolRect.anchorMax = Vector2.one;
                survolRect.sizeDelta = Vector2.zero;
            }

            if (commande != null)
            {
                bool choix = ligne.nature == UI2Reglages.Nature.Choix;
                if (choix && flecheMoins == null)
                {
                    flecheMoins = FlecheOptions(-1);
                    flechePlus = FlecheOptions(1);
                }
                if (flecheMoins != null)
                {
                    flecheMoins.SetActive(choix);
                    flechePlus.SetActive(choix);
                }
                choixCourant = choix;
                RafraichirLesFleches();
                // A fixed 48-unit inset replaces the chevron-based insets set by PoserLaPeauPlate.
                if (choix && commande.label != null)
                {
                    commande.label.rectTransform.offsetMin = new Vector2(48f, 0f);
                    commande.label.rectTransform.offsetMax = new Vector2(-48f, 0f);
                }
            }

            if (aideOptions == null)
            {
                GameObject aide = new GameObject("AideOptions", typeof(RectTransform));
                aide.layer = gameObject.layer;
                aide.transform.SetParent(transform, false);
                aideOptions = aide.AddComponent<TextMeshProUGUI>();
                aideOptions.font = policeAide != null ? policeAide : libelle.font;
                aideOptions.fontSize = 22f;
                aideOptions.color = UI2Clair.EncreDouce;
                aideOptions.alignment = TextAlignmentOptions.Left;
                aideOptions.raycastTarget = false;
                aideOptions.enableWordWrapping = true;
                aideOptions.overflowMode = TextOverflowModes.Ellipsis;
            }

            RectTransform aideRect = aideOptions.rectTransform;
            RectTransform libelleRect = libelle.rectTransform;
            aideRect.anchorMin = libelleRect.anchorMin;
            aideRect.anchorMax = libelleRect.anchorMax;
            aideRect.pivot = new Vector2(libelleRect.pivot.x, 1f);
            aideOptions.alignment = TextAlignmentOptions.TopLeft;
            // Height of one help line, measured with a single character and rounded up.
            float hauteurDeLigne = Mathf.Ceil(aideOptions.GetPreferredValues("A").y);
            // The label moves up to y 19 and the help text starts below it, shifted by half a line
            // height.
            libelleRect.anchoredPosition = new Vector2(libelleRect.anchoredPosition.x, 19f);
            aideRect.anchoredPosition = new Vector2(libelleRect.anchoredPosition.x, -18f + hauteurDeLigne * 0.5f);

            RectTransform ligneRect = (RectTransform)transform;
            // Help width runs from the label start to 24 units before the row edge, or to 24 units
            // before the command's left edge if that is nearer. For a 1400-wide row, label at 104
            // and a 300 command at -170: min(1272, 1400 - 170 - 150 - 104 - 24 = 952) = 952.
            float largeur = ligneRect.rect.width - 24f - libelleRect.anchoredPosition.x;
            if (commande != null)
            {
                RectTransform commandeRect = (RectTransform)commande.transform;
                largeur = Mathf.Min(largeur,
                    ligneRect.rect.width + commandeRect.anchoredPosition.x - commandeRect.rect.width * 0.5f - libelleRect.anchoredPosition.x - 24f);
            }
            // At least as wide as the label and at least two lines tall, with a floor of 48.
            aideRect.sizeDelta = new Vector2(Mathf.Max(libelleRect.sizeDelta.x, largeur), Mathf.Max(48f, hauteurDeLigne * 2f));
            // The help box height was just reset, so any extra height from an earlier fit no
            // longer applies.
            surplusAide = 0f;
            aideOptions.text = UI2Strings.Resolve(UI2Reglages.TermeDAide(ligne.terme), UI2Strings.CurrentLanguageCode(), string.Empty);

            // For the combat guide row, the help line is replaced by its save status while that
            // status is pending or unconfirmed.
            if (ligne.cle == "combatGuideEnabled")
            {
                string terme = UI2ConseilsCombat.Erreur == "sauvegarde_non_confirmee"
                    ? "ui2_conseils_non_enregistre"
                    : UI2ConseilsCombat.EcritureEnCours ? "ui2_conseils_enregistrement" : null;
                if (terme != null)
                {
                    aideOptions.text = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty);
                }
            }
            if (ligne.cle == "recordReplays" && lecture != null)
            {
                lecture.text = "—";
            }
        }

        /// <summary>
        /// Grows the row so the help text fits. The authored height is read once and reused, so
        /// repeated calls do not make the row keep growing. With no new overflow, the row is only
        /// set back to that height plus any extra height already given to the help.
        /// </summary>
        public void TenirLAide()
        {
            if (aideOptions == null || libelle == null) return;

            LayoutElement element = GetComponent<LayoutElement>();
            RectTransform ligneRect = (RectTransform)transform;
            // Uses the layout element's preferred height when it is positive, otherwise the
            // current rect height.
            if (hauteurAuthoree < 0f)
            {
                hauteurAuthoree = element != null && element.preferredHeight > 0f ? element.preferredHeight : ligneRect.rect.height;
            }

            RectTransform aideRect = aideOptions.rectTransform;
            float hauteurAide = aideRect.sizeDelta.y;
            float hauteurVoulue = string.IsNullOrEmpty(aideOptions.text)
                ? 0f
                : aideOptions.GetPreferredValues(aideOptions.text, aideRect.sizeDelta.x, 0f).y;
            // Overflow is rounded up so fractional text heights do not leave a clipped last line;
            // it is never negative.
            float surplus = Mathf.Max(0f, Mathf.Ceil(hauteurVoulue - hauteurAide));

            // The size is applied before the early return, so with no new overflow the row goes
            // back to authored height plus the surplus already given.
            if (element != null) element.preferredHeight = hauteurAuthoree + surplusAide + surplus;
            ligneRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hauteurAuthoree + surplusAide + surplus);
            if (surplus <= 0f) return;

            surplusAide += surplus;
            aideRect.sizeDelta = new Vector2(aideRect.sizeDelta.x, hauteurAide + surplus);
            // Label and help both move up by half the new surplus. With an overflow of 30, the row
            // and the help box grow by 30 and both move up by 15.
            libelle.rectTransform.anchoredPosition += new Vector2(0f, surplus * 0.5f);
            aideRect.anchoredPosition += new Vector2(0f, surplus * 0.5f);
        }

        /// <summary>
        /// Places every part for a given row width using the ...Pour helpers. A width of zero or
        /// less is ignored, and the height is reset to HauteurDeLigne.
        /// </summary>
        public void PoserLaLargeurDEmploi(float largeur)
        {
            if (largeur <= 0f) return;
            RectTransform rect = transform as RectTransform;
            if (rect == null) return;

            rect.sizeDelta = new Vector2(largeur, HauteurDeLigne);
            LayoutElement element = GetComponent<LayoutElement>();
            if (element != null) element.preferredWidth = largeur;

            if (libelle != null)
            {
                RectTransform libelleRect = libelle.rectTransform;
                libelleRect.sizeDelta = new Vector2(LibelleLargeurPour(largeur), libelleRect.sizeDelta.y);
                libelleRect.anchoredPosition = new Vector2(LibelleX, libelleRect.anchoredPosition.y);
            }
            if (curseur != null)
            {
                RectTransform curseurRect = curseur.transform as RectTransform;
                if (curseurRect != null)
                {
                    curseurRect.sizeDelta = new Vector2(CurseurLargeurPour(largeur), curseurRect.sizeDelta.y);
                    curseurRect.anchoredPosition = new Vector2(CurseurXPour(largeur), curseurRect.anchoredPosition.y);
                }
            }
            if (valeur != null)
            {
                RectTransform valeurRect = valeur.rectTransform;
                valeurRect.anchoredPosition = new Vector2(ValeurXPour(largeur), valeurRect.anchoredPosition.y);
            }
            if (interrupteur != null)
            {
                RectTransform interrupteurRect = interrupteur.transform as RectTransform;
                if (interrupteurRect != null)
                {
                    interrupteurRect.anchoredPosition = new Vector2(InterrupteurXPour(largeur), interrupteurRect.anchoredPosition.y);
                }
            }
            if (separateur != null)
            {
                RectTransform separateurRect = separateur.transform as RectTransform;
                UI2LigneDegradee degradee = separateur.GetComponent<UI2LigneDegradee>();
                float longueur = SeparateurLargeurPour(largeur);
                if (separateurRect != null)
                {
                    separateurRect.sizeDelta = new Vector2(longueur, separateurRect.sizeDelta.y);
                }
                if (degradee != null)
                {
                    degradee.longueur = longueur;
                    // The gradient line rebuilds from its new length only when Recalculer is
                    // called.
                    degradee.Recalculer();
                }
            }

            // Logs the computed positions only while UI2Dev is enabled.
            if (UI2Dev.IsEnabled)
            {
                Debug.Log("[BBBUI2] UI2_LIGNE_EMPLOI largeur=" + largeur.ToString("F1")
                    + " libelle=" + LibelleLargeurPour(largeur).ToString("F1")
                    + " curseurX=" + CurseurXPour(largeur).ToString("F1")
                    + " curseurL=" + CurseurLargeurPour(largeur).ToString("F1")
                    + " valeurX=" + ValeurXPour(largeur).ToString("F1")
                    + " interrupteurX=" + InterrupteurXPour(largeur).ToString("F1"));
            }
        }

        /// <summary>
        /// Binds the row: it stores the key and the row, shows the one control that fits the kind,
        /// fills it from the model's current value and wires its listener. dernier hides the
        /// separator under the last row.
        /// </summary>
        public void Montrer(UI2Reglages.Ligne ligne, bool dernier)
        {
            cle = ligne.cle;
            ligneCourante = ligne;
            // Screen, action and mouse-command rows pick their icon by the label term; every other
            // row uses its key.
            PoserLIcone(ligne.nature == UI2Reglages.Nature.Ecran
                || ligne.nature == UI2Reglages.Nature.Action
                || UI2Reglages.EstUneCommandeDeSouris(ligne)
                ? ligne.terme
                : ligne.cle);

            string langue = UI2Strings.CurrentLanguageCode();
            if (libelle != null)
            {
                libelle.text = UI2Strings.Resolve(ligne.terme, langue, ligne.repli);
            }

            bool estCurseur = ligne.nature == UI2Reglages.Nature.Curseur;
            bool estBascule = ligne.nature == UI2Reglages.Nature.Bascule;
            bool estLecture = ligne.nature == UI2Reglages.Nature.Lecture;
            // Choice, action, key and screen rows all use the same command button; PoserLaCommande
            // branches on the kind.
            bool estCommande = ligne.nature == UI2Reglages.Nature.Choix
                || ligne.nature == UI2Reglages.Nature.Action
                || ligne.nature == UI2Reglages.Nature.Touche
                || ligne.nature == UI2Reglages.Nature.Ecran;
            // The value is read once and passed to each control that is shown.
            int courant = Modele.Valeur(ligne);

            if (curseur != null)
            {
                curseur.gameObject.SetActive(estCurseur);
                if (estCurseur) PoserLeCurseur(ligne, courant);
            }
            if (valeur != null)
            {
                valeur.gameObject.SetActive(estCurseur);
                if (estCurseur) valeur.text = EtiquetteDeCurseur(courant, ligne, langue);
            }
            if (interrupteur != null)
            {
                interrupteur.gameObject.SetActive(estBascule);
                if (estBascule) PoserLInterrupteur(courant != 0);
            }
            if (lecture != null)
            {
                lecture.gameObject.SetActive(estLecture);
                if (estLecture) lecture.text = Modele.TexteDeLecture(ligne, courant, langue);
            }
            if (commande != null)
            {
                commande.gameObject.SetActive(estCommande);
                if (estCommande) PoserLaCommande(ligne, courant, langue);
            }
            if (separateur != null)
            {
                separateur.SetActive(!dernier);
            }
            cable = true;
        }

        /// <summary>
        /// Sets the slider range and value, then wires a listener that writes each change to the
        /// model. Listeners are cleared first so rebinding a reused row does not stack them.
        /// </summary>
        private void PoserLeCurseur(UI2Reglages.Ligne ligne, int courant)
        {
            curseur.onValueChanged.RemoveAllListeners();
            // Not whole numbers, so dragging is smooth; the listener rounds to an integer
            // position.
            curseur.wholeNumbers = false;
            int borneBasse = Mathf.Max(0, ligne.minimum);
            // The range is forced to at least 0 and to at least one step wide, so minimum 0 and
            // maximum 0 give 0..1.
            int borneHaute = Mathf.Max(borneBasse + 1, ligne.maximum);
            // fillRect is cleared so the Slider does not size the fill; this class animates
            // remplissageCurseur itself.
            curseur.fillRect = null;
            bool echelleLog = ligne.echelleLog;
            int bornePosBasse = echelleLog ? 0 : borneBasse;
            // A log-scale row moves over 0..100 positions and converts them to values with
            // CentiemesDePosition.
            int bornePosHaute = echelleLog ? PositionsDeLEchelleLog : borneHaute;
            curseur.minValue = bornePosBasse;
            curseur.maxValue = bornePosHaute;
            curseur.SetValueWithoutNotify(echelleLog
                ? PositionDeCentiemes(courant, borneBasse, borneHaute)
                : Mathf.Clamp(courant, borneBasse, borneHaute));
            PoserLeRemplissageDuCurseur(RemplissageVise(), true);
            if (curseur.GetComponent<UI2CalageDeCurseur>() == null)
            {
                curseur.gameObject.AddComponent<UI2CalageDeCurseur>();
            }

            UI2Reglages.Ligne ligneLocale = ligne;
            IUI2ModeleDeReglage modeleLocal = Modele;
            // A sound plays when the position enters a new tenth of the range: a 100-step log
            // slider gets steps of 10, and a 0..5 slider steps of 1.
            int pasSonore = Mathf.Max(1, (bornePosHaute - bornePosBasse) / 10);
            // A one-element array so the lambda can update the last sounded step.
            int[] cranSonne = { (Mathf.RoundToInt(curseur.value) - bornePosBasse) / pasSonore };
            curseur.onValueChanged.AddListener(v =>
            {
                int position = Mathf.RoundToInt(v);
                int valeurPosee = echelleLog ? CentiemesDePosition(position, borneBasse, borneHaute) : position;
                int cran = (position - bornePosBasse) / pasSonore;
                if (cran != cranSonne[0])
                {
                    cranSonne[0] = cran;
                    UI2Sons.CranDeCurseur();
                }
                // Every change, including intermediate drag values, is written to the model.
                modeleLocal.Poser(ligneLocale, valeurPosee);
                if (valeur != null)
                {
                    valeur.text = EtiquetteDeCurseur(valeurPosee, ligneLocale, UI2Strings.CurrentLanguageCode());
                }
            });
        }

        /// <summary>
        /// Each frame it eases the hover backdrop and, while the slider is visible, moves the fill
        /// towards the slider value.
        /// </summary>
        private void Update()
        {
            RafraichirSurvolOptions();
            if (remplissageCurseur == null || curseur == null || !curseur.gameObject.activeInHierarchy) return;
            PoserLeRemplissageDuCurseur(RemplissageVise(), false);
        }

        private float RemplissageVise()
        {
            if (curseur == null) return 0f;
            float etendue = curseur.maxValue - curseur.minValue;
            // A near-zero range gives an empty fill rather than dividing by zero.
            float fraction = etendue <= 0.0001f ? 0f : Mathf.Clamp01((curseur.value - curseur.minValue) / etendue);
            return AncreDuRemplissage(fraction);
        }

        /// <summary>
        /// Converts a fraction along the handle's travel area into an anchor fraction of the fill
        /// area, so the fill edge follows the handle even when the two areas have different insets.
        /// If either area is missing or has no width, the fraction is returned unchanged.
        /// </summary>
        private float AncreDuRemplissage(float fraction)
        {
            RectTransform zoneRemplissage = remplissageCurseur != null ? remplissageCurseur.parent as RectTransform : null;
            RectTransform zonePoignee = curseur != null && curseur.handleRect != null ? curseur.handleRect.parent as RectTransform : null;
            if (zoneRemplissage == null || zonePoignee == null || zoneRemplissage.rect.width <= 0f) return fraction;

            float debut = zoneRemplissage.InverseTransformPoint(zonePoignee.TransformPoint(new Vector3(zonePoignee.rect.xMin, 0f, 0f))).x;
            float fin = zoneRemplissage.InverseTransformPoint(zonePoignee.TransformPoint(new Vector3(zonePoignee.rect.xMax, 0f, 0f))).x;
            return Mathf.Clamp01((Mathf.Lerp(debut, fin, fraction) - zoneRemplissage.rect.xMin) / zoneRemplissage.rect.width);
        }

        private void PoserLeRemplissageDuCurseur(float fraction, bool immediat)
        {
            if (remplissageCurseur == null) return;
            // Immediate mode jumps to the target. Otherwise the anchor moves 0.8 per second of
            // real time, so a full sweep takes 1.25 s.
            float ancre = immediat ? fraction : remplissageCurseur.anchorMax.x;
            if (!immediat)
            {
                ancre = Mathf.MoveTowards(ancre, fraction, 0.8f * Time.unscaledDeltaTime);
            }
            remplissageCurseur.anchorMin = new Vector2(0f, 0f);
            remplissageCurseur.anchorMax = new Vector2(ancre, 1f);
            remplissageCurseur.offsetMin = Vector2.zero;
            remplissageCurseur.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Shows the switch state without raising its change event, so no model write happens. Only
        /// this row's previous listener is replaced.
        /// </summary>
        private void PoserLInterrupteur(bool actif)
        {
            Toggle toggle = interrupteur.toggle;
            if (toggle == null) return;
            if (ecouteDeLInterrupteur != null)
            {
                toggle.onValueChanged.RemoveListener(ecouteDeLInterrupteur);
            }
            interrupteur.PoserSansEvenement(actif);
            UI2Reglages.Ligne ligneLocale = ligneCourante;
            IUI2ModeleDeReglage modeleLocal = Modele;
            ecouteDeLInterrupteur = v => modeleLocal.Poser(ligneLocale, v ? 1 : 0);
            toggle.onValueChanged.AddListener(ecouteDeLInterrupteur);
        }

        /// <summary>
        /// Rewires the command button for the row's kind. Click listeners, the refusal listener and
        /// the arrow listener from the previous row are cleared first. A non-empty raison marks the
        /// row as unusable.
        /// </summary>
        private void PoserLaCommande(UI2Reglages.Ligne ligne, int courant, string langue)
        {
            Button bouton = commande.GetComponent<Button>();
            if (bouton != null) bouton.onClick.RemoveAllListeners();
            if (ecouteDuRefus != null)
            {
                commande.onRefuse -= ecouteDuRefus;
                ecouteDuRefus = null;
            }
            UI2ChoixFleches fleches = commande.GetComponent<UI2ChoixFleches>();
            if (fleches != null) fleches.Oublier();

            bool utilisable = string.IsNullOrEmpty(ligne.raison);
            PoserLaBoiteDeLaCommande(ligne);

            switch (ligne.nature)
            {
                case UI2Reglages.Nature.Choix:
                {
                    PoserLeLibelle(Modele.LibelleDeLaValeur(ligne, courant));
                    UI2Reglages.Ligne ligneLocale = ligne;
                    if (bouton != null)
                    {
                        bouton.onClick.AddListener(() =>
                        {
                            // After PoserLaPeauPlate the click steps forward by one; before it,
                            // the click opens the option list.
                            if (stepper)
                            {
                                Tourner(ligneLocale, 1);
                                return;
                            }
                            OuvrirLaListe(ligneLocale);
                        });
                    }
                    if (fleches != null)
                    {
                        fleches.Ecouter(sens => Tourner(ligneLocale, sens));
                    }
                    break;
                }
                case UI2Reglages.Nature.Action:
                    if (ligne.action == "rejoindre_discord")
                    {
                        PoserLeLibelle(UI2Strings.Resolve("ui2_reglage_rejoindre", langue, "JOIN"));
                        if (bouton != null) bouton.onClick.AddListener(RejoindreLeDiscord);
                    }
                    else if (ligne.action == "placer_commandes")
                    {
                        PoserLeLibelle(UI2Strings.Resolve("ui2_reglage_ouvrir", langue, "OPEN"));
                        if (bouton != null) bouton.onClick.AddListener(CaldeVik.TouchControls.EditionTactile.Demander);
                    }
                    else if (ligne.action == "reinitialiser_commandes")
                    {
                        PoserLeLibelle(UI2Strings.Resolve("ui2_options_reinitialiser", langue, "RESET"));
                        if (bouton != null) bouton.onClick.AddListener(ReinitialiserLesCommandes);
                    }
                    else if (ligne.action == "quitter_jeu")
                    {
                        PoserLeLibelle(UI2Strings.Resolve("ui2_reglage_quitter", langue, "QUIT"));
                        if (bouton != null) bouton.onClick.AddListener(DemanderLaSortieDuJeu);
                    }
                    else
                    {
                        PoserLeLibelle(UI2Strings.Resolve("ui2_reglage_restaurer", langue, "RESTORE"));
                        if (bouton != null) bouton.onClick.AddListener(Restaurer);
                    }
                    break;
                case UI2Reglages.Nature.Touche:
                    // The button label shows the key currently bound to this action and axis.
                    PoserLeLibelle(UI2Reglages.ToucheDe(ligne.action, ligne.axe));
                    if (bouton != null) bouton.onClick.AddListener(Remapper);
                    break;
                case UI2Reglages.Nature.Ecran:
                    PoserLeLibelle(UI2Strings.Resolve("ui2_reglage_ouvrir", langue, "OPEN"));
                    if (bouton != null)
                    {
                        string cible = ligne.action;
                        bouton.onClick.AddListener(() => Ouvrir(cible));
                    }
                    // An unusable screen row announces its reason when the command refuses a
                    // press.
                    if (!utilisable)
                    {
                        string cause = ligne.raison;
                        ecouteDuRefus = style => UI2Bandeau.AnnoncerLaRaison(cause, null);
                        commande.onRefuse += ecouteDuRefus;
                    }
                    break;
            }

            // Unusable rows are styled from the reason; all others are set usable again, because
            // the button is reused across rows.
            if (!utilisable)
            {
                UI2Capabilities.ApplyTo(commande, ligne.raison);
            }
            else
            {
                commande.SetUsable(true);
            }
            RafraichirLesFleches();
        }

        /// <summary>
        /// Records the name of the top open menu as the origin screen before opening the target. A
        /// refused open is logged and nothing else happens.
        /// </summary>
        private void Ouvrir(string cible)
        {
            if (string.IsNullOrEmpty(cible)) return;
            UI2MenuBase sommet = UI2Menus.SommetOuvert();
            UI2FeedbackScreen.EcranDOrigine = sommet != null && !string.IsNullOrEmpty(sommet.ScreenName) ? sommet.ScreenName : string.Empty;
            if (!UI2Menus.Open(cible))
            {
                Debug.LogWarning("[BBBUI2] UI2_LIGNE_REGLAGE ligne=ecran cible=" + cible + " statut=refus consequence=aucune-ouverture");
            }
        }

        private void PoserLaBoiteDeLaCommande(UI2Reglages.Ligne ligne)
        {
            RectTransform rect = commande != null ? commande.transform as RectTransform : null;
            if (rect == null) return;

            float largeur = ligne.nature == UI2Reglages.Nature.Choix ? CommandeLargeur : CommandeBouton;
            rect.sizeDelta = new Vector2(largeur, CommandeHauteur);
            // Puts the right edge 20 units in from the anchor: a choice box (420) sits at -230 and
            // a plain button (304) at -172.
            rect.anchoredPosition = new Vector2(-(CommandeMargeDroite + largeur * 0.5f), rect.anchoredPosition.y);
            Transform icone = commande.transform.Find("Contenu/Icone");
            if (icone != null)
            {
                // The icon inside the button is shown only on screen rows.
                icone.gameObject.SetActive(ligne.nature == UI2Reglages.Nature.Ecran);
            }
        }

        private void PoserLeLibelle(string texte)
        {
            if (commande != null && commande.label != null)
            {
                commande.label.text = texte;
                UI2ActionLayout disposition = commande.GetComponent<UI2ActionLayout>();
                // The button is relaid out after its text changes.
                if (disposition != null) disposition.Ajuster();
            }
        }

        /// <summary>
        /// Opens the drop-down list of the row's options, selected at the current value. The picked
        /// index is written to the model, and the label changes only if Poser accepts it. With no
        /// options it logs and does nothing.
        /// </summary>
        private void OuvrirLaListe(UI2Reglages.Ligne ligneLocale)
        {
            IUI2ModeleDeReglage modeleLocal = Modele;
            IList<string> options = modeleLocal.OptionsDe(ligneLocale);
            if (options == null || options.Count == 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_LIGNE_REGLAGE cle=" + ligneLocale.cle + " statut=aucune-valeur-licite consequence=liste-non-ouverte");
                return;
            }
            int courant = modeleLocal.Valeur(ligneLocale);
            UI2ListeDeChoix.Ouvrir(commande, options, courant, index =>
            {
                if (modeleLocal.Poser(ligneLocale, index))
                {
                    PoserLeLibelle(modeleLocal.LibelleDeLaValeur(ligneLocale, index));
                }
            }, carte);
        }

        /// <summary>
        /// Steps the current value by sens and wraps around the option list. With 3 options, value
        /// 2 and +1 give 0, and value 0 and -1 give 2. The label changes only if the model accepts
        /// the index.
        /// </summary>
        private void Tourner(UI2Reglages.Ligne ligneLocale, int sens)
        {
            IUI2ModeleDeReglage modeleLocal = Modele;
            IList<string> options = modeleLocal.OptionsDe(ligneLocale);
            if (options == null || options.Count == 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_LIGNE_REGLAGE cle=" + ligneLocale.cle + " statut=aucune-valeur-licite consequence=inchange");
                return;
            }
            int index = modeleLocal.Valeur(ligneLocale) + sens;
            if (index < 0)
            {
                index = options.Count - 1;
            }
            else if (index >= options.Count)
            {
                index = 0;
            }
            if (modeleLocal.Poser(ligneLocale, index))
            {
                PoserLeLibelle(modeleLocal.LibelleDeLaValeur(ligneLocale, index));
            }
        }

        /// <summary>
        /// Opens a fixed community link; if it fails to open, the command plays its refusal
        /// feedback.
        /// </summary>
        private void RejoindreLeDiscord()
        {
            if (!UI2LiensOfficiels.Ouvrir("https://community.example/invite") && commande != null)
            {
                commande.Refuse();
            }
        }

        private void DemanderLaSortieDuJeu()
        {
            // Asks for confirmation before quitting; if the modal cannot be shown, the command
            // refuses.
            if (!UI2ConfirmModal.Demander("ui2_modale_quitter_titre", "ui2_modale_quitter_message", UI2TitleScreen.QuitterLeJeu) && commande != null)
            {
                commande.Refuse();
            }
        }

        private void ReinitialiserLesCommandes()
        {
            // On success the settings screen is asked to rebuild its rows; on failure the command
            // refuses.
            if (UI2Reglages.ReinitialiserLesCommandesTactiles())
            {
                UI2Reglages.DemanderUneRepose();
                return;
            }
            if (commande != null) commande.Refuse();
        }

        private void Restaurer()
        {
            if (UI2Reglages.RestaurerLesTouches())
            {
                UI2Reglages.DemanderUneRepose();
                return;
            }
            if (commande != null) commande.Refuse();
        }

        /// <summary>
        /// Only the static counter is reset; EventSystem navigation is not touched.
        /// </summary>
        public static void ResetForTests()
        {
            EcoutesEnCours = 0;
        }

        private void Remapper()
        {
            // Listens only in play mode and only one listen at a time per row.
            if (!Application.isPlaying || ecoute != null) return;
            ecoute = StartCoroutine(EcouterUneTouche(ligneCourante.action, ligneCourante.axe));
        }

        private void OnDisable()
        {
            UI2Peripherique.Change -= RafraichirLesFleches;
            pointeurOptions = false;
            if (survolOptions != null) survolOptions.color = Color.clear;
            // If a listen was running, stopping the coroutine skips its own cleanup, so the listen
            // is closed here to restore the counter and navigation.
            if (ecoute == null) return;

            StopCoroutine(ecoute);
            ecoute = null;
            FermerLEcoute(EventSystem.current);
            Debug.LogWarning("[BBBUI2] UI2_LIGNE_REGLAGE ecoute=interrompue cause=ligne-desactivee consequence=navigation-rendue");
        }

        /// <summary>
        /// Each open listen raises the shared count and stops navigation events, so arrow keys do
        /// not move the selection while waiting for a key.
        /// </summary>
        private static void OuvrirLEcoute(EventSystem systeme)
        {
            EcoutesEnCours++;
            if (systeme != null) systeme.sendNavigationEvents = false;
        }

        private static void FermerLEcoute(EventSystem systeme)
        {
            // The count never drops below 0, and navigation comes back only when the last listen
            // closes.
            if (EcoutesEnCours > 0) EcoutesEnCours--;
            if (EcoutesEnCours == 0 && systeme != null) systeme.sendNavigationEvents = true;
        }

        /// <summary>
        /// Shows a prompt, waits 0.1 s of real time, then polls the keyboard each frame for up to 5
        /// real seconds. The first key pressed is bound; Escape or the timeout ends the listen with
        /// no change. The label is then set back to the current binding, and rows are rebuilt only
        /// if the binding was stored.
        /// </summary>
        private IEnumerator EcouterUneTouche(string action, int axe)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            PoserLeLibelle(UI2Strings.Resolve("ui2_touche_ecoute", langue, "PRESS A KEY"));
            EventSystem systeme = EventSystem.current;
            OuvrirLEcoute(systeme);
            yield return new WaitForSecondsRealtime(0.1f);

            float reste = 5f;
            bool posee = false;
            while (reste > 0f)
            {
                reste -= Time.unscaledDeltaTime;
                if (Annulee()) break;
                ControllerPollingInfo sondage = ReInput.controllers.Keyboard.PollForFirstKeyDown();
                if (sondage.success)
                {
                    posee = UI2Reglages.PoserLaTouche(action, axe, sondage.keyboardKey);
                    break;
                }
                yield return null;
            }

            ecoute = null;
            FermerLEcoute(systeme);
            PoserLeLibelle(UI2Reglages.ToucheDe(action, axe));
            if (posee) UI2Reglages.DemanderUneRepose();
        }

        /// <summary>
        /// Escape ends the listen; any exception while reading the keyboard also counts as a
        /// cancel, so the loop cannot keep throwing.
        /// </summary>
        private static bool Annulee()
        {
            try
            {
                return ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Escape);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Text under a slider, chosen in this order: muted music, hundredths, touch control scale
        /// or opacity as a percent of 100, a percent of the row maximum, or else the raw number.
        /// For example, 150 with enCentiemes gives "1.50".
        /// </summary>
        public static string EtiquetteDeCurseur(int valeur, UI2Reglages.Ligne ligne, string langue)
        {
            if (ligne.cle == "musicVolume" && UI2Reglages.MusiqueCoupee)
            {
                return UI2Strings.Resolve(TermeMusiqueCoupee, langue, "Muted");
            }
            if (ligne.enCentiemes)
            {
                return Centiemes(valeur, langue);
            }
            if (ligne.cle == "touchControlsScale" || ligne.cle == "touchControlsOpacity")
            {
                return Pourcent(valeur, PositionsDeLEchelleLog, langue);
            }
            if (!ligne.valeurBrute)
            {
                return Pourcent(valeur, ligne.maximum, langue);
            }
            return valeur.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a value onto 0..100 positions on a log scale. The low bound is raised to 1 so the
        /// logarithm is defined. With bounds 50..200, the value 100 gives 100 × ln 2 / ln 4 = 50.
        /// </summary>
        public static float PositionDeCentiemes(int valeur, int basse, int haute)
        {
            float bas = Mathf.Max(1, basse);
            float haut = Mathf.Max(bas + 1f, haute);
            float borne = Mathf.Clamp(valeur, bas, haut);
            return 100f * Mathf.Log(borne / bas) / Mathf.Log(haut / bas);
        }

        /// <summary>
        /// Inverse of PositionDeCentiemes: with bounds 50..200, position 50 gives 50 × 4^0.5 = 100.
        /// The result is rounded and clamped to the bounds.
        /// </summary>
        public static int CentiemesDePosition(int position, int basse, int haute)
        {
            float bas = Mathf.Max(1, basse);
            float haut = Mathf.Max(bas + 1f, haute);
            float fraction = Mathf.Clamp01(position / 100f);
            return Mathf.Clamp(Mathf.RoundToInt(bas * Mathf.Pow(haut / bas, fraction)), (int)bas, (int)haut);
        }

        /// <summary>
        /// Shows value / 100 with two decimals, using a comma for French (150 gives "1,50") and a
        /// point otherwise.
        /// </summary>
        public static string Centiemes(int valeur, string langue)
        {
            CultureInfo culture = UI2Strings.IsFrenchLanguageCode(langue)
                ? CultureInfo.GetCultureInfo("fr-FR")
                : CultureInfo.InvariantCulture;
            return (valeur / 100f).ToString("0.00", culture);
        }

        /// <summary>
        /// Rounds to a whole percent, so 3 of 4 gives 75; a maximum of 0 or less gives 0. The
        /// format comes from the string table, with "{0}%" as the fallback.
        /// </summary>
        public static string Pourcent(int valeur, int maximum, string langue)
        {
            int pourcent = maximum > 0 ? Mathf.RoundToInt(100f * valeur / maximum) : 0;
            return string.Format(UI2Strings.Resolve("ui2_options_pourcent", langue, "{0}%"), pourcent);
        }

        /// <summary>
        /// Read-only text for a row, chosen by key: the language code in upper case, fixed status
        /// strings, hundredths, or a key binding. Choice keys show their value label, and any other
        /// key shows the raw number.
        /// </summary>
        public static string TexteDeLecture(UI2Reglages.Ligne ligne, int courant, string langue)
        {
            if (ligne.cle == "language")
            {
                string code = UI2Strings.CurrentLanguageCode();
                // An empty language code shows a dash.
                if (!string.IsNullOrEmpty(code)) return code.ToUpperInvariant();
                return "—";
            }
            if (ligne.cle == "botTrainingHelp")
            {
                return UI2Strings.Resolve("ui2_reglage_entrainement_bots_inconnu", langue, "Unknown state");
            }
            if (ligne.cle == "combatGuideEnabled")
            {
                return UI2Strings.Resolve(UI2ConseilsCombat.LectureEnCours ? "ui2_conseils_synchronisation" : "ui2_conseils_indisponible", langue, "Unavailable");
            }
            if (ligne.cle == "mouseAimSensitivity")
            {
                return Centiemes(courant, langue);
            }
            if (ligne.cle == "keyboardTwoBindings")
            {
                if (!string.IsNullOrEmpty(ligne.action)) return UI2Reglages.ToucheDe(ligne.action, ligne.axe);
                return "—";
            }
            if (UI2Reglages.EstUnChoix(ligne.cle))
            {
                return UI2Reglages.LibelleDeLaValeur(ligne.cle, courant);
            }
            return courant.ToString();
        }
    }
}
