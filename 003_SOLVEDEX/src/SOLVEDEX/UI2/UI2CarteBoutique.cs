/*
 * Lays out and paints one shop, inventory or reward card, and tracks whether the player has it
 * selected. A screen fills the card through Montrer, MontrerInventaire or MontrerRecompense, or
 * clears it with Vider. It then sizes the card with PoserAnatomie, and calls PasserEnVedette as
 * well when the card is featured. Layout reads the Mode and texts that the fill left behind, so
 * each fill must come before its layout. Most steps branch on clair: the dark path repaints
 * palette colours, while the light path picks cadreClair presets through PoserLePresetClair.
 * LateUpdate and the event handlers turn system focus and hover into one selection state, which
 * PoserLaSelection eases through AppliquerLaProgression. Child objects such as locks, seals,
 * reward art, the extra price row and the featured decoration are created the first time they are
 * needed and reused afterwards.
 */
using System.Globalization;
using System.Text;
using DG.Tweening;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace SOLVEDEX.UI2
{
/// <summary>
/// The select, deselect and pointer handlers only refresh the focus state at once; LateUpdate
/// recomputes the same state every frame with the same rule (system focus, or hover when no gamepad
/// is active), so a change to that rule must be made in both places.
/// </summary>
public sealed class UI2CarteBoutique : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler,
    IUI2MarqueDeSelectionLocale
{
    /// <summary>
    /// Nearly every layout and paint method tests this flag first. When it is set, dark repaints
    /// such as the rarity background and halo alpha are skipped and the frame look comes from
    /// UI2Surface presets instead.
    /// </summary>
    [Header("UI claire")]
    [Tooltip("Brique claire : sauter les repeints a la palette sombre, dire la selection par le preset du cadre.")]
    public bool clair;

    /// <summary>
    /// Set from code, never from the prefab. Together with clair it picks the scaled shop anatomy
    /// (description line, family pill, possession tick, owned label in the price plate) over the
    /// fixed V2b anatomy.
    /// </summary>
    [System.NonSerialized] public bool anatomieDeLaBoutique;

    [Tooltip("La surface du cadre (CarteArt au repos, CarteSelection quand designee ou equipee).")]
    public UI2Surface cadreClair;

    [Tooltip("Le glyphe de l emplacement vide (VisuelIndisponible) : Ghost, encre douce.")]
    public Sprite pieceEmplacementClair;

    [Tooltip("Phase 3 (K10) : l Image de la medaille de rang (sprite peint, sans surface), a cheval sur le bas de la carte.")]
    public Image medailleRangClair;
    /// <summary>
    /// MedailleDeRang indexes this array as S to 0 and A to 1. C maps to 3, but only when at least
    /// four sprites exist; any other letter maps to 2. An index past the end yields no medal.
    /// </summary>
    [Tooltip("Phase 3 (K10) : les medailles S / A / B (UI2_Art_MedailleRang*), dans cet ordre.")]
    public Sprite[] medaillesRangClair;
    [Tooltip("Phase 3 (K9) : la pastille-coche jaune (haut-droite), allumee quand la carte est EQUIPEE.")]
    public GameObject pastilleCocheClair;
    [Tooltip("Phase 3 (K8) : la bande de nom blanche derriere le nom et le prix.")]
    public RectTransform bandeNomClair;
    /// <summary>
    /// PoserLaVedetteClaire sizes, places and shows it. RecomposerEtiquettesClaires and
    /// PoserLaVedetteDeCarrousel switch it off, so it stays visible only on the light banner
    /// layout.
    /// </summary>
    [Tooltip("F2 (phase 4) : le CTA de la carte A LA UNE (bouton primaire L dans la banniere, sous le prix) — eteint en cellule ; l ecran le cable a la MEME action que la carte et en calcule le libelle.")]
    public UI2ButtonStyle ctaVedette;
    /// <summary>
    /// The last rank given to PoserLaTeinteDeRareteClaire. Label painting, the price pill tint and
    /// the offer frame tint read it later. Rank 1 selects a different price pill fill in
    /// TeinteDeLaPiluleDePrix.
    /// </summary>
    int rangDeRareteClair;
    /// <summary>
    /// Created only the first time an empty reward slot is shown. After that it is toggled on and
    /// off, never destroyed.
    /// </summary>
    [System.NonSerialized] private UI2SlotPointille? contourDEmplacementVide;
    /// <summary>
    /// Stored by MontrerRecompense and read by PoserLeDetourageDesPieces. Current wins over
    /// premium, which wins over the plain sticker style.
    /// </summary>
    bool PiecePremium, PieceCourante;

    /// <summary>
    /// The shape slot on cadreClair that holds the price pocket. PoserLaPocheDuCompte clears it by
    /// writing a default FormeFusionnee to the same index.
    /// </summary>
    public const int IndiceDeLaPoche = 1;
    /// <summary>
    /// EchelleDOffre divides the card width by this value and clamps the result to [1,
    /// EchelleDOffreMax]. A 265-wide card gives about 1.497, and a 354-wide card is capped at 1.6.
    /// </summary>
    public const float CarteDOffreDeReference = 177f;
    public const float EchelleDOffreMax = 1.6f;
    /// <summary>
    /// This Image sits on the price plate. It is fetched or added only when PoserLaPiluleDePrix is
    /// first asked to switch it on; calls that switch it off never create it.
    /// </summary>
    [System.NonSerialized] Image? piluleDePrix;
    /// <summary>
    /// Set by PoserLAnatomieDUneOffreClaire when a description line is shown.
    /// PoserLePiedDOffreClair reads it so that restyling the name does not undo its top alignment.
    /// </summary>
    [System.NonSerialized] bool nomParLeHaut;
    /// <summary>
    /// True only on a light shop offer that is owned, not featured and carries an owned label.
    /// PoserLePresetClair shows the tick pill from it, and RecomposerEtiquettesClaires narrows the
    /// rarity banner to leave room for that pill.
    /// </summary>
    [System.NonSerialized] bool cocheDePossession;
    [System.NonSerialized] bool rangeeVedettePosee;
    /// <summary>
    /// These values are taken by PoserLaVedetteClaire: row centre, price width, CTA width and right
    /// limit. TenirLaRangeeDeLaVedette uses them to re-place the row when the button's real width
    /// differs from the width recorded here.
    /// </summary>
    [System.NonSerialized] float rangeeVedetteCentre, rangeeVedettePrix, rangeeVedetteCta, rangeeVedetteBord;

    /// <summary>
    /// Fractions of the card size. For a 240×320 card: margin max(4, round(6)) = 6, price plate
    /// round(46.4) = 46, name band round(36.8) = 37 before the text floor, and rarity chip
    /// round(24) = 24.
    /// </summary>
    public const float JourRelatif = 0.025f;
    public const float PlaquePrixRelative = 0.145f;
    public const float PlaqueNomRelative = 0.115f;
    public const float ChipRareteRelative = 0.075f;
    /// <summary>
    /// The glow rect is the art zone multiplied by this factor, so it spills 14% past the art on
    /// each side.
    /// </summary>
    public const float DebordDeLueur = 1.28f;
    public const float DureeDuFondu = 0.18f;
    public const Ease EaseDuFondu = Ease.OutCubic;
    /// <summary>
    /// Content group alpha while the possession tick is shown. PoserLaPossessionDeLOffre sets it
    /// back to 1 otherwise.
    /// </summary>
    public const float AlphaPossede = 0.55f;
    /// <summary>
    /// Tint of the empty-slot glyph on dark cards: white at 28% alpha. Light cards use soft ink at
    /// 40% instead.
    /// </summary>
    static readonly Color CouleurDEmplacement = new Color(1f, 1f, 1f, 0.28f);
    static Color CouleurDEmplacementClair => new Color(UI2Clair.EncreDouce.r, UI2Clair.EncreDouce.g, UI2Clair.EncreDouce.b, 0.40f);
    static Color CouleurDEmplacementVideClair => new Color(UI2Clair.EncreDouce.r, UI2Clair.EncreDouce.g, UI2Clair.EncreDouce.b, 0.25f);
    /// <summary>
    /// Every fill sets Offre through ReinitialiserMode. MontrerInventaire then changes it to
    /// Possede, Equipe or Verrouille, and MontrerRecompense to Recompense. Presets, labels and the
    /// hub styling all branch on it.
    /// </summary>
    public enum ModeDeCarte
    {
        Offre,
        Possede,
        Equipe,
        Verrouille,
        Recompense
    }

    /// <summary>
    /// An empty key means an empty card: EstVide is true and LateUpdate stops tracking focus for
    /// it.
    /// </summary>
    string clef = string.Empty;
    public ModeDeCarte Mode
    {
        get;
        private set;
    }
    public Image cadre;
    public GameObject glypheFocus;
    public CanvasGroup groupeCaseRepos;
    public CanvasGroup groupeCaseSelection;
    public Image fondRarete, lueur;
    public RectTransform boiteObjet;
    public UI2CosmeticThumbnailView cosmetique;
    public UI2CreatureStage creature;
    public Image vignette;
    public RectTransform contenuDuLot;
    public Image[] sceauxDuLot;
    public TextMeshProUGUI mentionSansVisuel;
    public TextMeshProUGUI nom, categorie;
    public Image familleChip;
    public TextMeshProUGUI familleTexte;
    public TextMeshProUGUI rareteTexte;
    public Image rareteChip, haloRarete, rubanRarete;
    public TextMeshProUGUI descriptionTexte;
    public Image plaqueNom;
    public LayoutElement deviseMesure;
    public GameObject plaquePrix;
    public TextMeshProUGUI prix;
    public Image devise;
    public Image[] etoiles;
    public GameObject badge, sceauPossede;
    public TextMeshProUGUI badgeTexte;
    public CanvasGroup groupeContenu;

    /// <summary>
    /// Clones of the price text and currency icon, made once by AssurerLePrixEnBaps, that show a
    /// second price after the first in the same plate.
    /// </summary>
    [System.NonSerialized] private GameObject? ouDeBaps;
    [System.NonSerialized] private Image? deviseBaps;
    [System.NonSerialized] private TextMeshProUGUI? prixBaps;

    /// <summary>
    /// Ranks 1 to 5 have fixed colours. Rank 0, negative ranks and ranks above 5 fall back to the
    /// palette's gold frame colour.
    /// </summary>
    public static Color CouleurDeRareteSombre(int rang) => rang switch
    {
        1 => new(0.69f, 0.73f, 0.76f), 2 => new(0.43f, 0.76f, 0.61f), 3 => new(0.43f, 0.65f, 0.91f),
        4 => new(0.73f, 0.54f, 0.90f), 5 => new(0.94f, 0.72f, 0.34f), _ => UI2Palette.Current.goldFrame
    };
    /// <summary>
    /// The card size is set first because every later step reads it, either directly or through
    /// rect.size.
    /// </summary>
    public void PoserAnatomie(Vector2 taille)
    {
        ((RectTransform)transform).sizeDelta = taille;
        // The featured decoration is switched off on every layout, so a reused card does not keep
        // it. PasserEnVedette turns it back on after calling this method.
        EteindreLeDecorDeVedette();
        // A light single offer under a hub has its own stacked layout. It relabels, reapplies
        // possession and preset, moves the reward art along, and returns before the generic bands
        // below.
        if (clair && EstUneOffreUnique)
        {
            PoserLAnatomieDUneOffreClaire(taille);
            RecomposerEtiquettes();
            PoserLaPossessionDeLOffre();
            PoserLePresetClair(selectionAppliquee ? 1f : 0f);
            SuivreLaVignette(true);
            return;
        }
        // The generic layout stacks bands from the bottom up: margin, price plate, name band,
        // margin, then the art zone, which runs up to the top margin "geyser".
        float jour = Mathf.Max(4f, Mathf.Round(taille.x * JourRelatif));
        float largeurUtile = taille.x - jour * 2f;
        float hauteurPlaque = Mathf.Round(taille.y * PlaquePrixRelative);
        float descenteDuNom = Mathf.Round(taille.y * PlaqueNomRelative);
        // Light cards use a fixed 16. Dark cards use 12% of the width clamped to [18, 26]: 200
        // wide gives 24, 120 wide gives 18, and 300 wide gives 26.
        float tailleDuNom = clair ? 16f : Mathf.Clamp(Mathf.Round(taille.x * 0.12f), 18f, 26f);

        if (nom != null)
        {
            nom.enableAutoSizing = false;
            nom.fontSize = tailleDuNom;
            nom.enableWordWrapping = !clair;
            // La plaque est un plancher : elle doit contenir le texte des qu'il passe sur deux lignes.
            descenteDuNom = Mathf.Max(descenteDuNom, Mathf.Ceil(nom.GetPreferredValues(
                clair && PeinturesHub == null ? "ÉTÉ" : "ÉTÉ\nÉTÉ", largeurUtile - jour * 2f, float.PositiveInfinity).y));
        }
        float hauteurDuChip = Mathf.Round(taille.y * ChipRareteRelative);
        // Example on a light 240×320 card whose measured name fits 37 pixels: the art starts at 6
        // + 46 + 37 + 6 = 95 from the bottom.
        float debutTexte = jour + hauteurPlaque + descenteDuNom + jour;
        // On light cards the top margin is at least 24. When the shop rarity banner is visible, it
        // grows to 9·scale + 25·min(scale, 1.3) + 4; at scale 1.5 that is round(13.5 + 32.5 + 4) =
        // 50.
        float geyser = clair ? Mathf.Max(jour, 24f) : jour;
        if (clair && anatomieDeLaBoutique && rareteChip != null && rareteChip.gameObject.activeSelf)
        {
            float echelle = Mathf.Min(EchelleDOffre(taille), 1.3f);
            geyser = Mathf.Max(geyser, Mathf.Round(9f * EchelleDOffre(taille) + 25f * echelle + 4f));
        }
        // The floor of 1 keeps the sizes positive when a very short card leaves no room for art.
        float hauteurDuTexte = Mathf.Max(1f, taille.y - debutTexte - geyser);

        Vector2 tailleUtile = new Vector2(largeurUtile, hauteurDuTexte);
        // Converts the bottom-based band into an offset from the card centre, because Ancrer uses
        // centre anchors. With the 240×320 example: height 320 - 95 - 24 = 201, centre y = 95 +
        // 100.5 - 160 = 35.5.
        Vector2 centreDuTexte = new Vector2(0f, debutTexte + hauteurDuTexte * 0.5f - taille.y * 0.5f);
        if (boiteObjet != null) Ancrer(boiteObjet, centreDuTexte, tailleUtile);
        if (vignette != null) Ancrer(vignette.rectTransform, centreDuTexte, tailleUtile);
        if (contenuDuLot != null) Ancrer(contenuDuLot, centreDuTexte, tailleUtile);
        if (lueur != null) Ancrer(lueur.rectTransform, centreDuTexte, tailleUtile * DebordDeLueur);
        if (mentionSansVisuel != null) Ancrer(mentionSansVisuel.rectTransform, centreDuTexte, tailleUtile);
        // The plate is anchored bottom-centre and sits one margin above the bottom edge.
        if (plaquePrix != null)
        {
            RectTransform plaque = (RectTransform)plaquePrix.transform;
            plaque.anchorMin = plaque.anchorMax = new Vector2(0.5f, 0f);
            plaque.pivot = new Vector2(0.5f, 0.5f);
            plaque.sizeDelta = new Vector2(largeurUtile, hauteurPlaque);
            plaque.anchoredPosition = new Vector2(0f, jour + hauteurPlaque * 0.5f);
        }
        // Passing false only hides a pill that already exists; this layout never creates one.
        PoserLaPiluleDePrix(false);
        if (prix != null)
        {
            prix.enableAutoSizing = false;
            // The price font is 66% of the plate height (46 gives 30), and the currency icon 58%
            // (46 gives 27).
            prix.fontSize = Mathf.Round(hauteurPlaque * 0.66f);
        }
        if (deviseMesure != null) deviseMesure.preferredWidth = deviseMesure.preferredHeight = Mathf.Round(hauteurPlaque * 0.58f);
        if (nom != null)
        {
            RectTransform tl = nom.rectTransform;
            tl.anchorMin = tl.anchorMax = new Vector2(0.5f, 0f);
            tl.pivot = new Vector2(0.5f, 0.5f);
            tl.sizeDelta = new Vector2(largeurUtile - jour * 2f, descenteDuNom);
            tl.anchoredPosition = new Vector2(0f, jour + hauteurPlaque + descenteDuNom * 0.5f);
            // Light cards keep one fixed size and cut with an ellipsis. Dark cards auto-size
            // between 16 and tailleDuNom and may overflow.
            if (clair)
            {
                nom.enableAutoSizing = false;
                nom.fontSize = tailleDuNom;
                nom.overflowMode = TextOverflowModes.Ellipsis;
            }
            else
            {
                nom.enableAutoSizing = true;
                nom.fontSizeMax = tailleDuNom;
                nom.fontSizeMin = 16f;
                nom.overflowMode = TextOverflowModes.Overflow;
            }
        }
        if (plaqueNom != null)
        {
            // The name backing plate is re-enabled here because PoserAPlat and the light offer
            // layouts hide it.
            plaqueNom.gameObject.SetActive(true);
            Ancrer(plaqueNom.rectTransform, new Vector2(0f, jour + hauteurPlaque + descenteDuNom * 0.5f - taille.y * 0.5f), new Vector2(largeurUtile, descenteDuNom));
        }
        // The top rarity band belongs to the dark layout only; light cards place their chip in
        // RecomposerEtiquettesClaires.
        if (rareteChip != null && !clair)
        {
            RectTransform chip = rareteChip.rectTransform;
            chip.anchorMin = chip.anchorMax = new Vector2(0.5f, 1f);
            chip.pivot = new Vector2(0.5f, 0.5f);
            chip.sizeDelta = new Vector2(largeurUtile, hauteurDuChip);
            chip.anchoredPosition = new Vector2(0f, -(jour + hauteurDuChip * 0.5f));
        }
        if (rareteTexte != null && !clair)
        {
            rareteTexte.enableAutoSizing = true;
            rareteTexte.enableWordWrapping = false;
            rareteTexte.fontSizeMin = 12f;
            // The maximum rarity font is 72% of the chip height clamped to [12, 18]; a 24-high
            // chip gives 17. Cards under 180 wide drop the letter spacing to 0.
            rareteTexte.fontSizeMax = Mathf.Clamp(Mathf.Round(hauteurDuChip * 0.72f), 12f, 18f);
            rareteTexte.fontSize = rareteTexte.fontSizeMax;
            rareteTexte.characterSpacing = taille.x < 180f ? 0f : 4f;
        }
        if (haloRarete != null) Ancrer(haloRarete.rectTransform, Vector2.zero, taille);
        // The cosmetic thumbnail is stretched over its parent with a 3-pixel inset on every side
        // and its scale reset to 1.
        if (cosmetique != null && cosmetique.miniature != null)
        {
            RectTransform image = cosmetique.miniature.rectTransform;
            image.localScale = Vector3.one;
            image.anchorMin = Vector2.zero;
            image.anchorMax = Vector2.one;
            image.pivot = new Vector2(0.5f, 0.5f);
            image.offsetMin = Vector2.one * 3f;
            image.offsetMax = -Vector2.one * 3f;
        }
        // Labels are recomposed after positioning because they read the rects set above.
        // Possession comes before the preset because PoserLePresetClair reads cocheDePossession.
        RecomposerEtiquettes();

        if (clair) PoserLaPossessionDeLOffre();

        if (clair) PoserLePresetClair(selectionAppliquee ? 1f : 0f);

        // Redraws the reward art only if the vignette size actually changed.
        SuivreLaVignette(true);
    }

    /// <summary>
    /// The dark path fits the rarity text to the card width minus 2 and re-centres the chip one
    /// margin under the top. It pins the badge top-left, below the chip when the chip is visible.
    /// </summary>
    void RecomposerEtiquettes()
    {
        if (clair)
        {
            RecomposerEtiquettesClaires();
            // AjusterLeNomDUneOffre may rerun the whole offer layout when the name needs a
            // different band height.
            if (EstUneOffreUnique && anatomieDeLaBoutique) AjusterLeNomDUneOffre();
            return;
        }
        float jour = Mathf.Round(((RectTransform)transform).rect.width * JourRelatif);
        if (rareteChip != null && rareteChip.gameObject.activeSelf && rareteTexte != null)
        {
            UI2Etiquette.Ajuster(rareteTexte, ((RectTransform)transform).rect.width - 2f);
            rareteChip.rectTransform.anchoredPosition = new Vector2(0f, -jour - rareteChip.rectTransform.rect.height * 0.5f);
        }
        if (badge != null && badge.activeSelf && badgeTexte != null)
        {
            UI2Etiquette.Ajuster(badgeTexte, float.PositiveInfinity);
            RectTransform rectBadge = (RectTransform)badge.transform;
            rectBadge.pivot = new Vector2(0f, 1f);
            rectBadge.anchorMax = rectBadge.anchorMin = new Vector2(0f, 1f);
            // The badge drops by the chip height plus one margin when the chip is shown, so the
            // two never overlap.
            float hauteurBandeau = rareteChip != null && rareteChip.gameObject.activeSelf
                ? rareteChip.rectTransform.rect.height + jour : 0f;
            rectBadge.anchoredPosition = new Vector2(jour, -jour - hauteurBandeau);
        }
    }
    /// <summary>
    /// A null, empty or whitespace label hides the chip. A null label is stored as empty text.
    /// </summary>
    public void PoserSurtitre(string libelle)
    {
        if (rareteChip == null || rareteTexte == null) return;
        rareteChip.gameObject.SetActive(!string.IsNullOrWhiteSpace(libelle));
        rareteTexte.text = libelle ?? string.Empty;
        RecomposerEtiquettes();
    }

    /// <summary>
    /// Dark path: it tints the background, halo, frame, glow, chip, ribbon and rarity text from the
    /// rank colour. Owned items get a neutral grey with much weaker halo and glow.
    /// </summary>
    void PoserLaRarete(int rang, bool possede)
    {
        if (clair) { PoserLaRareteClaire(rang); return; }
        Color teinte = CouleurDeRareteSombre(rang);
        if (possede) teinte = new Color(0.64f, 0.65f, 0.67f);
        // For rank 3 (0.43, 0.65, 0.91) the background becomes about (0.108, 0.156, 0.273) at 0.97
        // alpha, a darkened version of the same hue.
        if (fondRarete != null) fondRarete.color = new Color(teinte.r * 0.25f, teinte.g * 0.24f, teinte.b * 0.30f, 0.97f);
        alphaHaloRepos = possede ? 0.10f : 0.34f;
        alphaLueurRepos = possede ? 0.08f : 0.26f;
        if (haloRarete != null) haloRarete.color = new Color(teinte.r, teinte.g, teinte.b, alphaHaloRepos);
        if (cadre != null) cadre.color = Color.Lerp(teinte, Color.white, 0.12f);
        if (lueur != null) lueur.color = new Color(teinte.r, teinte.g, teinte.b, alphaLueurRepos);
        // The glow and halo rest alphas were just changed, so the current selection progress is
        // applied again to keep a selected card's lit state right.
        if (selectionRelevee) AppliquerLaProgression(selectionAppliquee ? 1f : 0f);
        if (rareteChip != null)
        {
            rareteChip.color = new Color(teinte.r * 0.42f, teinte.g * 0.40f, teinte.b * 0.46f, 0.95f);
            rareteChip.gameObject.SetActive(rang > 0);
        }
        if (rubanRarete != null) rubanRarete.color = new Color(teinte.r, teinte.g, teinte.b, possede ? 0.35f : 1f);
        if (rareteTexte != null)
        {
            rareteTexte.text = rang > 0 ? UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rang), UI2Strings.CurrentLanguageCode(), "") : "";
            rareteTexte.color = Color.Lerp(teinte, Color.white, 0.55f);
        }
        // Each image's original material is remembered the first time it is seen, so clearing
        // ownership can restore it. Images under the selection group or focus glyph never take the
        // owned material.
        if (materiauPossede != null)
        {
            foreach (Image graphique in GetComponentsInChildren<Image>(true))
            {
                if (!materiauxOriginaux.ContainsKey(graphique)) materiauxOriginaux[graphique] = graphique.material;
                bool selectionnee = (groupeCaseSelection != null && graphique.transform.IsChildOf(groupeCaseSelection.transform)) || (glypheFocus != null && graphique.transform.IsChildOf(glypheFocus.transform));
                graphique.material = possede && !selectionnee ? materiauPossede : materiauxOriginaux[graphique];
            }
        }
    }
    /// <summary>
    /// An optional material for owned cards. When it is null, PoserLaRarete skips the material swap
    /// entirely.
    /// </summary>
    public Material? materiauPossede;
    /// <summary>
    /// Keyed by Image. Entries are added and never removed, so they last as long as the card.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<Image, Material> materiauxOriginaux = new();
    public bool MarqueDeSelectionActive => groupeCaseSelection != null;
    public string? Clef => clef;
    public bool EstVide => string.IsNullOrEmpty(clef);
    public bool EstPossede
    {
        get;
        private set;
    }
    public bool SansVisuel
    {
        get;
        private set;
    }
    /// <summary>
    /// This flag holds the focus state last acted on. LateUpdate and RafraichirLaCase compare
    /// against it to fire the designation and exit callbacks only on changes.
    /// </summary>
    bool focalisee;
    /// <summary>
    /// The inputs of the last PoserEtatDOffre, compared field by field in ActualiserEtatDOffre.
    /// </summary>
    bool etatOffrePose;
    bool possessionOffrePosee;
    Sprite? deviseOffrePosee;
    string? prixOffrePose, badgeOffrePose, libellePossedePose;

    /// <summary>
    /// True only for an owned item on the light shop layout with a non-empty owned label. The price
    /// plate then stays visible and shows that label instead of a price.
    /// </summary>
    [System.NonSerialized] bool possessionDite;

    /// <summary>
    /// Builds a one-line diagnostic string. Decimals are formatted with the invariant culture so
    /// the output does not depend on the device locale.
    /// </summary>
    public string EtatDAffichage()
    {
        var trace = new StringBuilder(160);
        trace.Append("actif=").Append(gameObject.activeInHierarchy ? 1 : 0);
        trace.Append(" alpha=").Append(AlphaEffectif(transform).ToString("0.00", CultureInfo.InvariantCulture));
        if (vignette != null)
        {
            Sprite sprite = vignette.overrideSprite;
            trace.Append(" vignette=").Append(vignette.isActiveAndEnabled ? 1 : 0)
                 .Append(" sprite=").Append(sprite != null ? sprite.name : "-")
                 .Append(" mat=").Append(vignette.material != null ? vignette.material.name : "-")
                 .Append(" a=").Append(vignette.color.a.ToString("0.00", CultureInfo.InvariantCulture));
            // The cached mini-scene is used when present; otherwise it is looked up under the
            // vignette, including inactive children.
            var scene = miniScene != null ? miniScene : vignette.GetComponentInChildren<UI2MiniScene>(true);
            if (scene != null) trace.Append(' ').Append(scene.Etat).Append(" sceneActive=").Append(scene.isActiveAndEnabled ? 1 : 0);
        }
        if (hoteDeRecompense != null)
        {
            trace.Append(" art=").Append(hoteDeRecompense.gameObject.activeInHierarchy ? 1 : 0);
            if (artDeRecompense != null) trace.Append(" kind=").Append(artDeRecompense.Kind ?? "-").Append(" cle=").Append(artDeRecompense.Cle ?? "-");
            int visibles = 0, total = 0;
            // Only active graphics under the reward host are counted. A graphic counts as visible
            // when it is enabled and its alpha is above 0.01.
            foreach (var g in hoteDeRecompense.GetComponentsInChildren<Graphic>(false))
            {
                total++;
                if (g.isActiveAndEnabled && g.color.a > 0.01f) visibles++;
            }
            trace.Append(" artGraphiques=").Append(visibles).Append('/').Append(total);
        }
        if (cosmetique != null) trace.Append(" cosm3d=").Append(cosmetique.gameObject.activeInHierarchy ? 1 : 0);
        return trace.ToString();
    }

    /// <summary>
    /// Multiplies CanvasGroup alphas from this transform up to the root. It stops after a group
    /// that ignores its parents, or at the root canvas; groups of 0.5 and 0.6 on the way give 0.3.
    /// </summary>
    static float AlphaEffectif(Transform t)
    {
        float alpha = 1f;
        for (Transform item = t; item != null; item = item.parent)
        {
            var cg = item.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                alpha *= cg.alpha;
                if (cg.ignoreParentGroups) break;
            }
            // The check comes after the multiplication, so a group on the root canvas object still
            // counts.
            if (item.GetComponent<Canvas>() != null && item.GetComponent<Canvas>().isRootCanvas) break;
        }
        return alpha;
    }
    /// <summary>
    /// Resets keys, flags, texts and visuals, snaps the selection to rest without animation,
    /// disables the button, and finally deactivates the card.
    /// </summary>
    public void Vider()
    {
        ReinitialiserMode();
        clef = string.Empty;
        EstPossede = false;
        possessionDite = false;
        SansVisuel = false;
        // Routes through PoserLeContenu so that reward art, the bundle, the 3D pieces and the
        // mini-scene are torn down the same way as on a refill.
        PoserLeContenu(UI2Boutique.SupportDArticle.VisuelIndisponible, null, null);
        Allumer(mentionSansVisuel != null ? mentionSansVisuel.gameObject : null, false);
        Allumer(plaquePrix, false);
        Allumer(badge, false);
        Allumer(sceauPossede, false);
        if (lueur != null) lueur.enabled = false;
        if (nom != null) nom.text = string.Empty;
        if (categorie != null) categorie.text = string.Empty;
        if (prix != null) prix.text = string.Empty;
        MontrerLesEtoiles(0);
        if (groupeContenu != null) groupeContenu.alpha = 1f;
        choisie = false; focalisee = false; PoserLaSelection(false, false);
        if (bouton != null) bouton.SetUsable(false);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The main fill. It resets the mode, sets the visual, texts, offer state and rarity, then
    /// recomputes focus. Specialised fills such as MontrerInventaire and MontrerRecompense call it
    /// first and then override parts.
    /// </summary>
    public void Montrer(UI2Boutique.Article article, bool possede, bool selectionnee, string nomAffiche, string categorieAffichee,
        Sprite? pieceDeVignette, Sprite? pieceDeDevise, string prixAffiche, string libelleDeBadge, string raisonSansVisuel,
        Sprite? pieceCoche, string libellePossede)
    {
        gameObject.SetActive(true);
        // Calls UI2PortraitSuivi.Observer with no reference and no callback before anything else.
        // The call at the end passes a callback that reruns this fill.
        UI2PortraitSuivi.Observer(vignette, null, null);
        ReinitialiserMode();
        clef = article.clef ?? string.Empty;
        EstPossede = possede;
        // Featured status is cleared on every fill, so PasserEnVedette must be called again after
        // a refill.
        estUneVedette = false;
        SansVisuel = article.support == UI2Boutique.SupportDArticle.VisuelIndisponible;
        PoserLeContenu(article.support, article.reference, pieceDeVignette);
        // Only token bundles pass their tier count. Any other nature passes 0, which hides the
        // bundle and all its seals.
        PoserLeLot(article.nature == UI2Boutique.NatureDArticle.LotDeJetons ? article.paliersDuLot : 0);
        if (nom != null) nom.text = nomAffiche ?? string.Empty;
        if (categorie != null) categorie.text = categorieAffichee ?? string.Empty;
        if (mentionSansVisuel != null)
        {
            mentionSansVisuel.text = string.Empty;
            Allumer(mentionSansVisuel.gameObject, false);
        }
        if (familleTexte != null) familleTexte.text = string.Empty;
        Allumer(familleChip != null ? familleChip.gameObject : null, false);
        if (descriptionTexte != null)
        {
            descriptionTexte.text = string.Empty;
            Allumer(descriptionTexte.gameObject, false);
        }
        // Offer state is set before rarity because the light rarity path tints the price pill from
        // possessionDite.
        PoserEtatDOffre(possede, pieceDeDevise, prixAffiche, libelleDeBadge, libellePossede);
        MontrerLesEtoiles(0);
        PoserLaRarete(article.rarete, possede);
        RecomposerEtiquettes();
        if (lueur != null) lueur.enabled = true;
        choisie = selectionnee;
        // Recomputes focus from the current system focus and hover, and fires the designation or
        // exit callback if that state changed.
        RafraichirLaCase(true);
        if (bouton != null) bouton.SetUsable(true);
        // A 3D creature with no creature stage shows a portrait sprite instead. The callback
        // reruns this same fill with identical arguments.
        if (article.support == UI2Boutique.SupportDArticle.Creature3D && creature == null)
            UI2PortraitSuivi.Observer(vignette, article.reference, () =>
                Montrer(article, possede, selectionnee, nomAffiche, categorieAffichee, pieceDeVignette, pieceDeDevise, prixAffiche,
                    libelleDeBadge, raisonSansVisuel, pieceCoche, libellePossede));
    }

    /// <summary>
    /// Returns false and does nothing when all six offer inputs match the cached ones; strings are
    /// compared by value. The article's rarity is not part of the comparison. Returns true after a
    /// repaint.
    /// </summary>
    public bool ActualiserEtatDOffre(UI2Boutique.Article article, bool possede, Sprite? pieceDeDevise, string prixAffiche, string libelleDeBadge, string libellePossede)
    {
        if (etatOffrePose && possessionOffrePosee == possede && deviseOffrePosee == pieceDeDevise && prixOffrePose == prixAffiche
            && badgeOffrePose == libelleDeBadge && libellePossedePose == libellePossede) return false;
        PoserEtatDOffre(possede, pieceDeDevise, prixAffiche, libelleDeBadge, libellePossede);
        PoserLaRarete(article.rarete, possede);
        RecomposerEtiquettes();
        return true;
    }

    /// <summary>
    /// Not owned: the plate shows the price and currency. Owned with possessionDite: the plate
    /// shows the owned label and the currency is hidden. Owned otherwise: the plate is hidden and
    /// its text cleared.
    /// </summary>
    void PoserEtatDOffre(bool possede, Sprite? pieceDeDevise, string prixAffiche, string libelleDeBadge, string libellePossede)
    {
        etatOffrePose = true;
        possessionOffrePosee = EstPossede = possede;
        deviseOffrePosee = pieceDeDevise;
        prixOffrePose = prixAffiche;
        badgeOffrePose = libelleDeBadge;
        libellePossedePose = libellePossede;
        possessionDite = possede && clair && anatomieDeLaBoutique && !string.IsNullOrEmpty(libellePossede);
        Allumer(plaquePrix, !possede || possessionDite);
        if (prix != null) prix.text = !possede ? prixAffiche ?? string.Empty : possessionDite ? libellePossede : string.Empty;
        if (devise != null)
        {
            Sprite? monnaie = possede ? null : pieceDeDevise;
            devise.sprite = monnaie;
            devise.enabled = monnaie != null;
            Allumer(devise.gameObject, !possessionDite);
        }
        if (clair && anatomieDeLaBoutique) PeindreLaPossession();
        // A badge appears only on items that are not owned and have a non-empty label.
        bool avecBadge = !possede && !string.IsNullOrEmpty(libelleDeBadge);
        if (badgeTexte != null) badgeTexte.text = avecBadge ? libelleDeBadge : string.Empty;
        Allumer(badge, avecBadge);
        Allumer(sceauPossede, false);
        if (groupeContenu != null) groupeContenu.alpha = 1f;
        // Runs last, and may lower the content alpha set just above to AlphaPossede when the
        // possession tick applies.
        PoserLaPossessionDeLOffre();
    }

    /// <summary>
    /// Called at the start of every fill so that marks left by an inventory or reward fill (seal,
    /// tick, lock, hidden currency, recoloured price) do not carry over.
    /// </summary>
    void ReinitialiserMode()
    {
        Mode = ModeDeCarte.Offre;
        if (plaqueNom != null) plaqueNom.gameObject.SetActive(true);
        if (sceauInventaire != null) sceauInventaire.gameObject.SetActive(false);
        if (cocheEquipe != null) cocheEquipe.gameObject.SetActive(false);
        if (verrouInventaire != null) verrouInventaire.gameObject.SetActive(false);
        if (devise != null) devise.gameObject.SetActive(true);
        if (prix != null)
        {
            // The price colour is recorded once, from the prefab state, and restored on every
            // later fill.
            if (!prixInitialReleve) { couleurPrixInitiale = prix.color; prixInitialReleve = true; }
            prix.color = couleurPrixInitiale;
        }
    }

    /// <summary>
    /// The button whose selection LateUpdate compares with the event system's selected object. Its
    /// usable state follows whether the card is filled.
    /// </summary>
    public UI2ButtonStyle bouton;
    public int index;
    /// <summary>
    /// Called with the card index, only when the focus state actually changes.
    /// </summary>
    public System.Action<int>? surDesignation, surSortie;
    /// <summary>
    /// At most one selection tween runs at a time. It is killed before a new one starts and when
    /// the card is disabled.
    /// </summary>
    DG.Tweening.Tweener? fondu;
    /// <summary>
    /// selectionAppliquee is the target of the last PoserLaSelection. selectionRelevee is false
    /// until the first call and after a disable or regime change, which makes the next call snap
    /// instead of animate.
    /// </summary>
    bool selectionAppliquee, selectionRelevee, choisie;

    /// <summary>
    /// A card counts as a banner when its width is more than 1.35 times its height: 540×300
    /// qualifies (540 &gt; 405), 400×300 does not. Carousel featured cards never count as banners.
    /// </summary>
    public const float SeuilDeBanniere = 1.35f;
    public const float CartouchePrixRelatif = 0.9f;

    /// <summary>
    /// Changes EchelleDOffre to use half the width left after the grid gap, and keeps the card out
    /// of the banner layout.
    /// </summary>
    [System.NonSerialized] public bool vedetteDeCarrousel;

    public const string SupportAbsentTag = "UI2_CARTE_BOUTIQUE_SUPPORT_ABSENT";

    public UI2CarteBoutique() { }
    private UI2MiniScene? miniScene;

    /// <summary>
    /// The shader property id whose value EpaisseurDeLAnneau reads as the ring thickness.
    /// </summary>
    static readonly int IdBordLargeurCarte = Shader.PropertyToID("_BordLargeur");
    /// <summary>
    /// presetPoseClair and presetEffectifPose cache the last applied state; -1 forces the next
    /// PoserLePresetClair to apply even if nothing changed.
    /// </summary>
    int presetPoseClair = -1;
    float hautDeLaBandeFondue = -1f;
    int presetEffectifPose = -1;
    UI2Surface.Preset presetReposClair = UI2Surface.Preset.CarteArt;

    public const float EchelleDeDesignation = 1.03f;
    /// <summary>
    /// At full selection the glow alpha is the rest value times 1.95; a rest alpha of 0.26 becomes
    /// 0.507.
    /// </summary>
    public const float GainDeLumiere = 1.95f;
    private float alphaLueurRepos, alphaHaloRepos;

    /// <summary>
    /// When UI2Motion.RegimeBoutique differs from this stored value, the next LateUpdate re-snaps
    /// the selection without animation.
    /// </summary>
    private UI2Motion.Regime regimeDeSelection;
    private UI2HoteDEcran hoteDEcran;
    bool focusDuSysteme;
    bool survolee;
    void LateUpdate()
    {
        if (hoteDEcran.EstCache(this)) return;
        if (!Application.isPlaying || EstVide || bouton == null) return;
        TenirLaRangeeDeLaVedette();
        EventSystem systemeEvenements = EventSystem.current;
        // The button being the system's selected object only counts when a gamepad is active or
        // the button reports its selection as a focus.
        focusDuSysteme = systemeEvenements != null && systemeEvenements.currentSelectedGameObject == bouton.gameObject && (UI2Peripherique.ManetteActive || bouton.SelectionEstUnFocus);
        // Hover counts only when no gamepad is active, so a resting mouse pointer cannot compete
        // with gamepad focus.
        bool selectionnee = focusDuSysteme || (!UI2Peripherique.ManetteActive && survolee);
        UI2Motion.Regime regimeActuel = UI2Motion.RegimeBoutique;
        if (regimeDeSelection != regimeActuel)
        {
            // Clearing selectionRelevee makes this call apply the state instantly under the new
            // regime.
            regimeDeSelection = regimeActuel; selectionRelevee = false; PoserLaSelection(selectionnee, true);
        }
        // Also triggers when the applied target has drifted from the focus state, even if
        // focalisee already matches.
        if (focalisee != selectionnee || selectionAppliquee != selectionnee)
        {
            bool designe = selectionnee && !focalisee;
            bool revocation = !selectionnee && focalisee;
            focalisee = selectionnee;
            PoserLaSelection(selectionnee, true);
            if (miniScene != null) miniScene.Designer(selectionnee);
            if (designe) surDesignation?.Invoke(index);
            if (revocation) surSortie?.Invoke(index);
        }
        if (glypheFocus != null)
        {
            // The focus glyph is kept active; the selection look comes from the canvas group
            // alphas instead.
            bool haloAttendu = true;
            if (glypheFocus.activeSelf != haloAttendu) glypheFocus.SetActive(haloAttendu);
        }
    }
    /// <summary>
    /// Ignored under a hidden hub, so a hidden screen cannot take focus or fire callbacks.
    /// </summary>
    public void OnSelect(BaseEventData eventData)
    {
        if (UI2MenuBase.EstSousUnHubCache(this)) return;
        focusDuSysteme = UI2FocusReel.EstUnFocus(eventData); RafraichirLaCase(true);
    }
    public void OnDeselect(BaseEventData eventData)
    {
        if (UI2MenuBase.EstSousUnHubCache(this)) return;
        focusDuSysteme = false; RafraichirLaCase(true);
    }
    public void OnPointerEnter(PointerEventData eventData) { survolee = true; RafraichirLaCase(true); }
    public void OnPointerExit(PointerEventData eventData) { survolee = false; RafraichirLaCase(true); }
    /// <summary>
    /// The event-driven counterpart of the LateUpdate check. It applies the selection, then fires
    /// the designation or exit callback only on a rising or falling edge.
    /// </summary>
    void RafraichirLaCase(bool anime)
    {
        bool avant = focalisee; focalisee = focusDuSysteme || (!UI2Peripherique.ManetteActive && survolee); PoserLaSelection(focalisee, anime);
        if (miniScene != null) miniScene.Designer(focalisee);

        if (focalisee && !avant) surDesignation?.Invoke(index);
        if (!focalisee && avant) surSortie?.Invoke(index);
    }
    /// <summary>
    /// Restores the rest look instantly and kills any running tween, so a card that is re-enabled
    /// does not come back zoomed or half faded.
    /// </summary>
    void OnDisable()
    {
        focalisee = false; choisie = false; survolee = false; focusDuSysteme = false; if (miniScene != null) miniScene.Designer(false);
        if (groupeCaseSelection != null) groupeCaseSelection.alpha = 0f;
        if (groupeCaseRepos != null) groupeCaseRepos.alpha = 1f;
        transform.localScale = Vector3.one;
        if (glypheFocus != null) glypheFocus.SetActive(true);
        if (fondu != null) { TweenExtensions.Kill(fondu); fondu = null; }
        // Makes the first selection after re-enabling snap into place.
        selectionRelevee = false;
    }
    /// <summary>
    /// Shows the first n stars and hides the rest. Zero or a negative value hides them all.
    /// </summary>
    void MontrerLesEtoiles(int rarete)
    {
        if (etoiles == null) return;
        for (int i = 0; i < etoiles.Length; i++) { if (etoiles[i] != null) etoiles[i].gameObject.SetActive(i < rarete); }
    }
    /// <summary>
    /// Skips null targets and calls SetActive only when the state actually changes.
    /// </summary>
    static void Allumer(GameObject? cible, bool actif)
    {
        if (cible != null && cible.activeSelf != actif) cible.SetActive(actif);
    }

    /// <summary>
    /// Builds a throwaway article for Montrer. With an illustration the item is treated as a 3D
    /// cosmetic, which PoserLeContenu may swap for a baked thumbnail; without one, it is treated as
    /// a missing visual.
    /// </summary>
    public void MontrerInventaire(string identifiant, string nomAffiche, Sprite illustration, int rarete,
        bool possede, bool equipe, bool selectionne, string etatAffiche, Sprite monnaie = null, string prixAffiche = null, string rangAffiche = null)
    {
        UI2Boutique.Article article = new UI2Boutique.Article
        {
            clef = identifiant, reference = identifiant, rarete = rarete,
            support = illustration != null ? UI2Boutique.SupportDArticle.Cosmetique3D : UI2Boutique.SupportDArticle.VisuelIndisponible
        };
        // Montrer is called as not owned, so its offer state shows the plate. Ownership, mode and
        // plate visibility are then set below. The price falls back to the state text when no
        // price is given.
        Montrer(article, false, selectionne, nomAffiche, string.Empty, illustration, monnaie, prixAffiche ?? etatAffiche,
            string.Empty, string.Empty, null, string.Empty);
        // Replaces the observer set by Montrer. When it fires, the callback reruns this fill with
        // UI2Portrait.Carre(identifiant) as the illustration.
        UI2PortraitSuivi.Observer(vignette, identifiant, () =>
            MontrerInventaire(identifiant, nomAffiche, UI2Portrait.Carre(identifiant), rarete, possede, equipe, selectionne,
                etatAffiche, monnaie, prixAffiche, rangAffiche));
        Mode = !possede ? ModeDeCarte.Verrouille : equipe ? ModeDeCarte.Equipe : ModeDeCarte.Possede;
        EstPossede = possede;
        // Dark cards dim unowned items to 0.6. Light cards keep the group at 1 and instead set the
        // name, price and currency to 0.72 alpha.
        if (groupeContenu != null) groupeContenu.alpha = possede || clair ? 1f : 0.6f;
        if (clair)
        {
            float alphaCase = possede ? 1f : 0.72f;
            if (nom != null) nom.alpha = alphaCase;
            if (prix != null) prix.alpha = alphaCase;
            if (devise != null) { Color deviseCase = devise.color; deviseCase.a = alphaCase; devise.color = deviseCase; }
        }
        // The price row is shown only for items that are not owned and have an actual price. The
        // state text alone never switches the plate on.
        bool afficherPrix = !possede && prixAffiche != null;
        if (prix != null)
        {
            // The price font is capped at 22 here. Under a light hub it is then raised to 30, with
            // a 32-pixel currency icon.
            prix.text = afficherPrix ? prixAffiche : string.Empty; prix.fontSize = Mathf.Min(prix.fontSize, 22f); if (!clair) prix.color = equipe ? UI2Palette.Current.goldBright : UI2Palette.Current.parchmentHi;
            if (clair && PeinturesHub != null) { prix.fontSize = 30f; if (deviseMesure != null) deviseMesure.preferredWidth = deviseMesure.preferredHeight = 32f; }
        }
        if (devise != null) { devise.sprite = monnaie; devise.enabled = afficherPrix && monnaie != null; }
        if (nom != null) { nom.fontSizeMin = 17f; nom.fontSizeMax = 23f; nom.characterSpacing = 0f; }
        if (plaquePrix != null) plaquePrix.SetActive(afficherPrix);
        // Light cards use rank medals. Dark cards create a seal once, bottom-centre and hanging 12
        // pixels below the edge, and pick its sprite by letter: S, A, or any other.
        if (clair) PoserLaLettreDeRangClaire(rangAffiche);
        else if (rangAffiche != null)
        {
            if (rareteTexte != null) rareteTexte.text = string.Empty;
            if (rareteChip != null) rareteChip.gameObject.SetActive(false);
            if (sceauInventaire == null) sceauInventaire = CreerMarque("SceauRang", new Vector2(0.5f, 0f), new Vector2(0f, -12f), new Vector2(36f, 40f));
            sceauInventaire.sprite = UI2Theme.Sprite(rangAffiche == "S" ? UI2Role.SceauRangS : rangAffiche == "A" ? UI2Role.SceauRangA : UI2Role.SceauRang);
            sceauInventaire.color = Color.white;
            sceauInventaire.gameObject.SetActive(true);
        }
        // Dark equipped cards get a badge sized to its text plus 46 pixels, with a tick glyph on
        // the left. Its height is max(34, 1.5 × font), so a 20-pixel font gives 34.
        if (equipe && badge != null && badgeTexte != null && !clair)
        {
            badge.SetActive(true);
            badgeTexte.text = etatAffiche;
            badgeTexte.enableAutoSizing = false;
            badgeTexte.enableWordWrapping = false;
            badgeTexte.margin = new Vector4(34f, 2f, 8f, 2f);
            ((RectTransform)badge.transform).sizeDelta = new Vector2(Mathf.Ceil(badgeTexte.GetPreferredValues(etatAffiche).x) + 46f, Mathf.Max(34f, badgeTexte.fontSize * 1.5f));
            if (cocheEquipe == null)
            {
                cocheEquipe = CreerMarque("CocheEquipe", new Vector2(0f, 0.5f), new Vector2(18f, 0f), new Vector2(20f, 20f));
                cocheEquipe.transform.SetParent(badge.transform, false);
            }
            cocheEquipe.sprite = pieceCocheInventaire;
            cocheEquipe.color = clair ? UI2Clair.Encre : UI2Palette.Current.inkOnParchment;
            cocheEquipe.gameObject.SetActive(true);
        }
        RecomposerEtiquettes();
        // A locked item reuses the existing lock, or finds the prefab's VerrouInventaire child on
        // light cards, before creating one.
        if (!possede) { AssurerVerrou(); verrouInventaire.gameObject.SetActive(true); }
        PoserLePresetClair(selectionAppliquee ? 1f : 0f);
        PoserEtiquettesHub();
    }
    public void MarquerLaCreation(bool creation) => MarquerLaCreationEtSaNouveaute(creation, false);

    /// <summary>
    /// Light only. A card showing its creation gets the corner badge with the "new" text or the
    /// "created by you" text; otherwise the badge is hidden and the compact seal cleared.
    /// </summary>
    public void MarquerLaCreationEtSaNouveaute(bool creation, bool nouvelle)
    {
        if (badge == null || badgeTexte == null || !clair) return;
        badge.SetActive(creation);
        if (!creation) { PoserLeSceauCompact(false); return; }
        string texte = nouvelle
            ? UI2Strings.Resolve("ui2_collection_nouveau", UI2Strings.CurrentLanguageCode(), "NEW")
            : UI2Strings.Resolve("ui2_u4_sceau_creee", UI2Strings.CurrentLanguageCode(), "Created by you");
        badgeTexte.text = texte;
        badgeTexte.enableAutoSizing = false;
        badgeTexte.enableWordWrapping = false;
        if (cadreClair != null)
        {
            RectTransform carte = (RectTransform)cadreClair.transform;
            // A frame narrower than 315 counts as compact.
            bool compact = carte.rect.width < 315f;
            // The compact "created" badge shows a glyph without text. Its centre sits at 28 + (7 +
            // 20 + 16) × 0.5 = 49.5 from the badge's left anchor.
            if (compact && sceauCreationGlyphe != null && !nouvelle)
            {
                PoserLeSceauCompact(true);
                float reliefSceau = 8f;
                float tailleSceau = 20f;
                UI2BadgeDeCoin.Poser((RectTransform)badge.transform, carte, (TMP_Text)null,
                    7f, 28f, 36f - reliefSceau, tailleSceau + reliefSceau * 2f, tailleSceau + reliefSceau * 2f);
                RectTransform glypheSceau = sceauCreationGlyphe.rectTransform;
                float depart = 36f - reliefSceau;
                glypheSceau.anchorMin = glypheSceau.anchorMax = new Vector2(0f, 0.5f);
                glypheSceau.pivot = new Vector2(0.5f, 0.5f);
                glypheSceau.sizeDelta = new Vector2(tailleSceau, tailleSceau);
                glypheSceau.anchoredPosition = new Vector2(depart + (7f + tailleSceau + reliefSceau * 2f) * 0.5f, 0f);
            }
            else if (compact)
            {
                PoserLeSceauCompact(false);
                badgeTexte.fontSize = 14f;
                float reliefSceau = 8f;
                UI2BadgeDeCoin.Poser((RectTransform)badge.transform, carte, badgeTexte,
                    7f, 28f, 36f - reliefSceau, 0f, carte.rect.width - 36f - reliefSceau * 3f);
            }
            else
            {
                PoserLeSceauCompact(false);
                UI2BadgeDeCoin.Poser((RectTransform)badge.transform, carte, badgeTexte, 7f, 28f);
            }
            // When the tick pill shares the badge's parent, it is moved to the last sibling so it
            // draws over the badge.
            if (pastilleCocheClair != null && pastilleCocheClair.transform.parent == badge.transform.parent)
                pastilleCocheClair.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// The seal glyph and the badge text are mutually exclusive. Each is toggled only when its
    /// state differs.
    /// </summary>
    void PoserLeSceauCompact(bool compact)
    {
        if (sceauCreationGlyphe != null && sceauCreationGlyphe.gameObject.activeSelf != compact)
            sceauCreationGlyphe.gameObject.SetActive(compact);
        if (badgeTexte != null && badgeTexte.gameObject.activeSelf == compact)
            badgeTexte.gameObject.SetActive(!compact);
    }

    /// <summary>
    /// Anchors and pivot share one point, so position is an offset from that point; the image
    /// ignores raycasts and keeps its aspect.
    /// </summary>
    Image CreerMarque(string nom, Vector2 ancre, Vector2 position, Vector2 taille)
    {
        GameObject objet = new GameObject(nom, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = gameObject.layer };
        objet.transform.SetParent(transform, false);
        Image image = objet.GetComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = image.rectTransform.pivot = ancre;
        image.rectTransform.anchoredPosition = position;
        image.rectTransform.sizeDelta = taille;
        return image;
    }
    /// <summary>
    /// Looks first at the stored field, then, on light cards, for a child named VerrouInventaire.
    /// Only if both are missing does it build a 24×28 lock at the top-right corner, tinted gold.
    /// </summary>
    void AssurerVerrou()
    {
        if (verrouInventaire != null) return;
        if (TrouverLeVerrouClair()) return;
        GameObject objet = new GameObject("VerrouInventaire", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = gameObject.layer };
        objet.transform.SetParent(transform, false); verrouInventaire = objet.GetComponent<Image>(); verrouInventaire.sprite = pieceCadenasInventaire; verrouInventaire.color = UI2Palette.Current.goldText; verrouInventaire.raycastTarget = false; verrouInventaire.preserveAspect = true;
        verrouInventaire.rectTransform.pivot = verrouInventaire.rectTransform.anchorMax = verrouInventaire.rectTransform.anchorMin = new Vector2(1f, 1f); verrouInventaire.rectTransform.anchoredPosition = new Vector2(-12f, -36f); verrouInventaire.rectTransform.sizeDelta = new Vector2(24f, 28f);
    }
    public Sprite? pieceCadenasInventaire, pieceCocheInventaire;

    public Image sceauCreationGlyphe;

    Image? verrouInventaire, sceauInventaire, cocheEquipe;
    Color couleurPrixInitiale;
    bool prixInitialReleve;
    /// <summary>
    /// The reward art state is remembered so that SuivreLaVignette can redraw the same entry or
    /// studio piece when the vignette size changes.
    /// </summary>
    [System.NonSerialized] RectTransform? hoteDeRecompense;
    [System.NonSerialized] UI2ArtDeRecompense? artDeRecompense;
    [System.NonSerialized] UI2EditeurDeCarte.Entree? entreeDeRecompense;
    [System.NonSerialized] string? pieceDeStudio, emplacementDeStudio;
    [System.NonSerialized] int rangDeStudio;
    [System.NonSerialized] string? langueDeRecompense;
    [System.NonSerialized] bool artSurGrandeCarte;
    [System.NonSerialized] Vector2 tailleDeLArt;

    /// <summary>
    /// Returns null while the art object is inactive, so callers only see art that is currently in
    /// use.
    /// </summary>
    public UI2ArtDeRecompense? ArtDeRecompense =>
        artDeRecompense != null && artDeRecompense.gameObject.activeSelf ? artDeRecompense : null;

    /// <summary>
    /// Returns the first active visual, in this order: reward art, 3D cosmetic, enabled vignette,
    /// bundle. It returns null when none is active.
    /// </summary>
    public RectTransform? ArtVisible
    {
        get
        {
            if (hoteDeRecompense != null && hoteDeRecompense.gameObject.activeInHierarchy) return hoteDeRecompense;
            if (cosmetique != null && cosmetique.gameObject.activeInHierarchy) return (RectTransform)cosmetique.transform;
            if (vignette != null && vignette.enabled && vignette.gameObject.activeInHierarchy) return vignette.rectTransform;
            return contenuDuLot != null && contenuDuLot.gameObject.activeInHierarchy ? contenuDuLot : null;
        }
    }

    /// <summary>
    /// True only after PoserLePrixEnBaps has shown the cloned amount.
    /// </summary>
    public bool MontreLePrixEnBaps => prixBaps != null && prixBaps.gameObject.activeSelf;

    /// <summary>
    /// A null entry switches the reward art off. The index × 0.37 argument gives each card in a row
    /// a different value; card 3 gets 1.11.
    /// </summary>
    public void PoserLArtDeRecompense(UI2EditeurDeCarte.Entree? e, string langue, bool surGrandeCarte = false)
    {
        if (e == null) { EteindreLArtDeRecompense(); return; }
        entreeDeRecompense = e; pieceDeStudio = null; langueDeRecompense = langue;
        artSurGrandeCarte = surGrandeCarte;
        UI2ArtDeRecompense? art = AssurerLArt();
        if (art == null) return;
        art.Vider();
        art.SurGrandeCarte = surGrandeCarte;
        art.Poser(e.kind, e.cle, e.forme, e.rang, false, UI2CartesDeJoueurs.Locale, index * 0.37f, langue);
    }

    /// <summary>
    /// An empty id switches the art off. Otherwise any reward entry is dropped and the studio piece
    /// is drawn instead.
    /// </summary>
    public void PoserUnePieceDeStudio(string id, string emplacement, int rang)
    {
        if (string.IsNullOrEmpty(id)) { EteindreLArtDeRecompense(); return; }
        entreeDeRecompense = null; pieceDeStudio = id; emplacementDeStudio = emplacement; rangDeStudio = rang;
        UI2ArtDeRecompense? art = AssurerLArt();
        if (art == null) return;
        art.Vider();
        art.PoserUnePieceDeStudio(id, emplacement, rang);
    }

    /// <summary>
    /// A second price needs a currency, an amount, a visible plate and both source widgets; if any
    /// is missing, the second price is hidden. The plate is marked for rebuild because its row now
    /// holds more children.
    /// </summary>
    public void PoserLePrixEnBaps(Sprite devise, string montant, string ou)
    {
        if (devise == null || string.IsNullOrEmpty(montant) || plaquePrix == null || !plaquePrix.activeSelf || prix == null || this.devise == null) { EteindreLePrixEnBaps(); return; }
        AssurerLePrixEnBaps();
        if (prixBaps == null) return;
        ouDeBaps.GetComponent<TextMeshProUGUI>().text = ou ?? string.Empty;
        deviseBaps.sprite = devise; deviseBaps.enabled = true;
        prixBaps.text = montant;
        Allumer(ouDeBaps, true); Allumer(deviseBaps.gameObject, true); Allumer(prixBaps.gameObject, true);
        LayoutRebuilder.MarkLayoutForRebuild((RectTransform)plaquePrix.transform);
    }

    /// <summary>
    /// Built once: two copies of the price text and one of the currency icon. The first copy
    /// becomes the smaller joining word, sized max(14, 0.62 × price), so a price of 30 gives 18.6.
    /// </summary>
    void AssurerLePrixEnBaps()
    {
        if (prixBaps != null || plaquePrix == null || prix == null || devise == null) return;
        Transform parent = plaquePrix.transform;
        GameObject on = UnityEngine.Object.Instantiate(prix.gameObject, parent, false); on.name = "OuBaps";
        var texteOn = on.GetComponent<TextMeshProUGUI>();
        texteOn.fontSize = Mathf.Max(14f, prix.fontSize * 0.62f); texteOn.color = UI2Clair.EncreDouce; texteOn.fontStyle = FontStyles.Normal;
        ouDeBaps = on;
        GameObject dev = UnityEngine.Object.Instantiate(devise.gameObject, parent, false); dev.name = "DeviseBaps";
        deviseBaps = dev.GetComponent<Image>();
        GameObject pr = UnityEngine.Object.Instantiate(prix.gameObject, parent, false); pr.name = "PrixBaps";
        prixBaps = pr.GetComponent<TextMeshProUGUI>();
        // The clones go right after whichever comes later of the price and the currency, in the
        // order: word, currency, amount.
        int apres = Mathf.Max(prix.transform.GetSiblingIndex(), devise.transform.GetSiblingIndex());
        on.transform.SetSiblingIndex(apres + 1); dev.transform.SetSiblingIndex(apres + 2); pr.transform.SetSiblingIndex(apres + 3);
    }

    void EteindreLePrixEnBaps()
    {
        Allumer(ouDeBaps, false); Allumer(deviseBaps != null ? deviseBaps.gameObject : null, false); Allumer(prixBaps != null ? prixBaps.gameObject : null, false);
    }

    /// <summary>
    /// Drops the remembered entry and studio piece, hides the host, and hides the second price as
    /// well.
    /// </summary>
    void EteindreLArtDeRecompense()
    {
        entreeDeRecompense = null; pieceDeStudio = null; artSurGrandeCarte = false;
        if (artDeRecompense != null) { artDeRecompense.Vider(); artDeRecompense.SurGrandeCarte = false; }
        Allumer(hoteDeRecompense != null ? hoteDeRecompense.gameObject : null, false);
        EteindreLePrixEnBaps();
    }

    /// <summary>
    /// The reward art needs the vignette as its reference, so a missing vignette only logs the
    /// missing support. The host is a sibling placed right after the vignette, so it draws above
    /// it.
    /// </summary>
    UI2ArtDeRecompense? AssurerLArt()
    {
        if (vignette == null) { Manque("Recompense", entreeDeRecompense != null ? entreeDeRecompense.id : pieceDeStudio); return null; }
        if (hoteDeRecompense == null)
        {
            GameObject objet = new GameObject("ArtRecompense", typeof(RectTransform)); objet.layer = gameObject.layer; hoteDeRecompense = (RectTransform)objet.transform;
            hoteDeRecompense.SetParent(vignette.transform.parent, false);
        }
        hoteDeRecompense.SetSiblingIndex(vignette.transform.GetSiblingIndex() + 1);
        Allumer(hoteDeRecompense.gameObject, true);
        // Passing false copies the vignette geometry and records its size without redrawing the
        // art that is posed next.
        SuivreLaVignette(false);
        artDeRecompense = UI2ArtDeRecompense.Assurer(hoteDeRecompense, nom != null ? nom.font : null);
        return artDeRecompense;
    }

    /// <summary>
    /// Keeps the reward host on the same anchors and size as the vignette. The art is redrawn only
    /// when the size moved by more than half a pixel; going from 200×150 to 200.4×150 gives 0.16,
    /// under 0.25, so nothing is redrawn.
    /// </summary>
    void SuivreLaVignette(bool reposer)
    {
        if (hoteDeRecompense == null || vignette == null) return;
        RectTransform vue = vignette.rectTransform;
        hoteDeRecompense.anchorMin = vue.anchorMin; hoteDeRecompense.anchorMax = vue.anchorMax; hoteDeRecompense.pivot = vue.pivot;
        hoteDeRecompense.sizeDelta = vue.sizeDelta; hoteDeRecompense.anchoredPosition = vue.anchoredPosition;
        hoteDeRecompense.localScale = Vector3.one;
        Vector2 taille = vue.rect.size;
        if ((taille - tailleDeLArt).sqrMagnitude < 0.25f) return;
        tailleDeLArt = taille;
        // The new size is stored before this check, so a call that does not redraw still prevents
        // a later redraw for that same size.
        if (!reposer || artDeRecompense == null || !hoteDeRecompense.gameObject.activeSelf) return;
        if (entreeDeRecompense != null)
        {
            artDeRecompense.Vider(); artDeRecompense.SurGrandeCarte = artSurGrandeCarte;
            artDeRecompense.Poser(entreeDeRecompense.kind, entreeDeRecompense.cle, entreeDeRecompense.forme,
                entreeDeRecompense.rang, false, UI2CartesDeJoueurs.Locale, index * 0.37f, langueDeRecompense);
        }
        else if (!string.IsNullOrEmpty(pieceDeStudio))
        {
            artDeRecompense.Vider();
            artDeRecompense.PoserUnePieceDeStudio(pieceDeStudio, emplacementDeStudio, rangDeStudio);
        }
    }
    /// <summary>
    /// Builds on Montrer and then overrides the result. An empty name marks an empty slot, which
    /// loses its art, name, price and rarity.
    /// </summary>
    public void MontrerRecompense(UI2Boutique.Article article, string nomAffiche, Sprite? illustration, string quantite, bool verrouillee, bool premium, bool courante)
    {
        Montrer(article, false, courante, nomAffiche, string.Empty, illustration, null, quantite, string.Empty, string.Empty, null, string.Empty);
        Mode = ModeDeCarte.Recompense;
        if (devise != null) devise.gameObject.SetActive(false);
        if (groupeContenu != null) groupeContenu.alpha = verrouillee && !clair ? 0.66f : 1f;
        if (cadre != null && premium && !clair) cadre.color = UI2Palette.Current.goldFrame;
        // On light cards the rest frame comes from the premium and current flags; see
        // PresetDePalier.
        if (clair) PoserLePresetDeReposClair(PresetDePalier(premium, courante));
        PiecePremium = premium; PieceCourante = courante;
        if (prix != null) { prix.fontSize = 19f; if (!clair) prix.color = UI2Palette.Current.parchmentHi; }
        if (nom != null) { nom.fontSizeMin = 16f; nom.fontSizeMax = 20f; nom.characterSpacing = 0f; }
        if (rareteTexte != null) { rareteTexte.fontSize = 13f; rareteTexte.characterSpacing = 1f; }
        bool vide = string.IsNullOrEmpty(nomAffiche);
        if (!vide && verrouillee && !clair) { AssurerVerrou(); verrouInventaire.gameObject.SetActive(true); }
        // Light reward boxes hide the lock, chip, name and medal. The halo is white and shows only
        // on a filled premium slot that is current.
        if (clair)
        {
            if (verrouInventaire != null) verrouInventaire.gameObject.SetActive(false);
            if (rareteChip != null) rareteChip.gameObject.SetActive(false);
            if (nom != null) nom.gameObject.SetActive(false);
            if (medailleRangClair != null) medailleRangClair.gameObject.SetActive(false);
            if (haloRarete != null) { haloRarete.enabled = !vide && premium && courante; haloRarete.color = UnityEngine.Color.white; }
            PoserLAnatomieDUneBoiteClaire(vide, premium, courante);
        }
        if (clair) PoserLeDetourageDesPieces(vide);
        if (plaqueNom != null) plaqueNom.gameObject.SetActive(!vide);
        if (vide)
        {
            PoserLeContenu(UI2Boutique.SupportDArticle.VisuelIndisponible, null, null);
            if (vignette != null) vignette.gameObject.SetActive(false);
            if (lueur != null) lueur.enabled = false;
            if (mentionSansVisuel != null) mentionSansVisuel.gameObject.SetActive(false);
            if (nom != null) nom.text = string.Empty;
            if (rareteTexte != null) rareteTexte.text = string.Empty;
            if (plaquePrix != null) plaquePrix.SetActive(false);
            if (fondRarete != null && !clair) fondRarete.color = new UnityEngine.Color(0.035f, 0.045f, 0.065f, 0.65f);
            if (haloRarete != null && !clair) haloRarete.color = UnityEngine.Color.clear;
        }
        RecomposerEtiquettes();
    }

    /// <summary>
    /// Lays out a light reward box. An empty slot starts the art at the margin and halves the
    /// glyph; a filled one starts above the plate and insets the art by 5 pixels.
    /// </summary>
    void PoserLAnatomieDUneBoiteClaire(bool vide, bool premium, bool courante)
    {
        Vector2 taille = ((RectTransform)transform).rect.size;
        float jour = Mathf.Max(4f, Mathf.Round(taille.x * JourRelatif));
        float largeurUtile = taille.x - jour * 2f;
        float hauteurPlaque = Mathf.Round(taille.y * PlaquePrixRelative);
        float geyser = Mathf.Max(jour, 24f);
        // Example for a filled 200×260 box: margin 5, plate 38, top 24, so the art starts at 43.
        // The zone is 190×193 and the vignette 185×188.
        float debut = vide ? jour : jour + hauteurPlaque;
        float hauteurArt = Mathf.Max(1f, taille.y - debut - geyser);
        Vector2 zone = new Vector2(largeurUtile, hauteurArt);
        Vector2 centre = new Vector2(0f, debut + hauteurArt * 0.5f - taille.y * 0.5f);
        if (boiteObjet != null) Ancrer(boiteObjet, centre, zone);
        Vector2 zoneDeLArt = Vector2.Max(Vector2.one, zone - Vector2.one * 2.5f * 2f);
        if (vignette != null) Ancrer(vignette.rectTransform, centre, vide ? zone * 0.5f : zoneDeLArt);
        if (contenuDuLot != null) Ancrer(contenuDuLot, centre, zone);
        if (lueur != null) Ancrer(lueur.rectTransform, centre, zone * DebordDeLueur);
        if (plaquePrix != null)
        {
            RectTransform plaque = (RectTransform)plaquePrix.transform;
            plaque.anchorMin = plaque.anchorMax = new Vector2(0.5f, 0f);
            plaque.pivot = new Vector2(0.5f, 0.5f);
            plaque.sizeDelta = new Vector2(largeurUtile - jour, hauteurPlaque);
            plaque.anchoredPosition = new Vector2(0f, jour + hauteurPlaque * 0.5f);
        }
        if (bandeNomClair != null) bandeNomClair.gameObject.SetActive(false);
        // Empty slots rest on the tile preset. A slot coming back from the tile or veil preset
        // returns to its tier preset.
        if (vide) PoserLePresetDeReposClair(UI2Surface.Preset.Tuile);
        else if (presetReposClair == UI2Surface.Preset.Tuile || presetReposClair == UI2Surface.Preset.CarteVoile)
            PoserLePresetDeReposClair(PresetDePalier(premium, courante));
        PoserLeContourDEmplacementVide(vide, jour);
        PoserLaPocheDuCompte(vide);
    }

    /// <summary>
    /// The dashed outline is created only when an empty slot first needs it, and is inset by one
    /// margin on every side.
    /// </summary>
    void PoserLeContourDEmplacementVide(bool vide, float jour)
    {
        if (contourDEmplacementVide == null)
        {
            if (!vide) return;
            GameObject objet = new GameObject("ContourDEmplacementVide", typeof(RectTransform), typeof(CanvasRenderer));
            objet.layer = gameObject.layer;
            RectTransform rect = (RectTransform)objet.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            contourDEmplacementVide = objet.AddComponent<UI2SlotPointille>();
            contourDEmplacementVide.color = UI2Clair.TeinteBord;
            contourDEmplacementVide.raycastTarget = false;
        }
        RectTransform contour = contourDEmplacementVide.rectTransform;
        contour.offsetMin = new Vector2(jour, jour);
        contour.offsetMax = new Vector2(-jour, -jour);
        Allumer(contourDEmplacementVide.gameObject, vide);
    }

    /// <summary>
    /// Current slots get the "designated" variant of their premium or regular tier preset.
    /// </summary>
    static UI2Surface.Preset PresetDePalier(bool premium, bool courante)
    {
        if (courante) return premium ? UI2Surface.Preset.CartePremiumDesignee : UI2Surface.Preset.CartePalierDesignee;
        return premium ? UI2Surface.Preset.CartePremium : UI2Surface.Preset.CartePalier;
    }

    /// <summary>
    /// Tier presets map to their designated form, and chosen or designated presets stay as they
    /// are. Anything else becomes CarteSelection, which other methods test for to tell tier presets
    /// apart.
    /// </summary>
    static UI2Surface.Preset PresetDesigne(UI2Surface.Preset repos)
    {
        switch (repos)
        {
            case UI2Surface.Preset.CartePalier: return UI2Surface.Preset.CartePalierDesignee;
            case UI2Surface.Preset.CartePremium: return UI2Surface.Preset.CartePremiumDesignee;
            case UI2Surface.Preset.CartePremiumElue:
            case UI2Surface.Preset.CartePalierElue:
            case UI2Surface.Preset.CartePalierDesignee:
            case UI2Surface.Preset.CartePremiumDesignee:
                return repos;
            default: return UI2Surface.Preset.CarteSelection;
        }
    }

    /// <summary>
    /// Cuts a price pocket into the bottom-right of the light frame and moves the price plate into
    /// it. Without a visible, non-empty price, the pocket shape is cleared.
    /// </summary>
    void PoserLaPocheDuCompte(bool vide)
    {
        if (cadreClair == null) return;
        bool poche = !vide && prix != null && plaquePrix != null && plaquePrix.activeSelf && !string.IsNullOrEmpty(prix.text);
        if (!poche)
        {
            cadreClair.PoserLaForme(IndiceDeLaPoche, default(FormeFusionnee));
            return;
        }
        RectTransform rectCadre = (RectTransform)cadreClair.transform;
        Rect bornes = rectCadre.rect;
        bool compacte = UI2VarianteCompacte.EstUneVariante(this);
        if (compacte)
        {
            float facteur = UI2VarianteCompacte.FacteurDePlancher(prix, prix.fontSize);
            if (facteur > 1f) prix.fontSize = Mathf.Ceil(prix.fontSize * facteur);
        }
        float largeurDuTexte = Mathf.Ceil(prix.GetPreferredValues(prix.text).x);
        float marge = 9f;
        // For a 200-wide non-compact frame, the room is 100 - 22 = 78. A 40-wide price needs 40 +
        // 18 = 58 and fits, giving a 58×30 pocket; the shape spans 72×44 because it spills 14
        // pixels right and below.
        float place = compacte ? bornes.width - 36f - 12f : bornes.xMax - bornes.center.x - 18f - 4f;
        if (largeurDuTexte + marge * 2f > place)
        {
            marge = 4f;
            float utile = place - marge * 2f;
            // When even the 4-pixel margin is too wide, non-compact frames scale the font by room
            // / width, with a floor of 13: a 90-wide price in 70 of room shrinks to 7/9 of its
            // size.
            if (largeurDuTexte > utile && largeurDuTexte > 0f && !compacte)
            {
                prix.fontSize = Mathf.Max(13f, Mathf.Floor(prix.fontSize * utile / largeurDuTexte));
                largeurDuTexte = Mathf.Ceil(prix.GetPreferredValues(prix.text).x);
            }
        }
        float largeur = Mathf.Max(30f, largeurDuTexte + marge * 2f);
        float hauteur = 30f;
        float debord = 14f;
        Vector2 bas = new Vector2(bornes.xMax - largeur, bornes.yMin - debord);
        Vector2 haut = new Vector2(bornes.xMax + debord, bornes.yMin + hauteur);
        cadreClair.PoserLaForme(IndiceDeLaPoche, new FormeFusionnee
        {
            centre = (bas + haut) * 0.5f - bornes.center, taille = haut - bas, rayon = hauteur * 0.5f, conge = 6f,
            operation = OperationDeFusion.Aucune, poche = true
        });
        RectTransform plaque = (RectTransform)plaquePrix.transform;
        RectTransform carte = (RectTransform)transform;
        // The pocket centre is in frame space, so it goes through world space into the card's
        // space before the plate is placed there.
        Vector3 monde = rectCadre.TransformPoint(new Vector3(bornes.xMax - largeur * 0.5f, bornes.yMin + hauteur * 0.5f, 0f));
        Vector2 local = carte.InverseTransformPoint(monde);
        plaque.anchorMin = plaque.anchorMax = new Vector2(0.5f, 0.5f);
        plaque.pivot = new Vector2(0.5f, 0.5f);
        plaque.sizeDelta = new Vector2(largeur, hauteur);
        plaque.anchoredPosition = local - carte.rect.center;
        HorizontalLayoutGroup rangee = plaquePrix.GetComponent<HorizontalLayoutGroup>();
        if (rangee != null)
        {
            rangee.childAlignment = TextAnchor.MiddleCenter;
            rangee.padding = new RectOffset(0, 0, 0, 0);
        }
        prix.alignment = TextAlignmentOptions.Center;
        prix.enableWordWrapping = false;
    }

    void PoserLeDetourageDesPieces(bool vide)
    {
        UI2PieceDetouree.Style style = PieceCourante ? UI2PieceDetouree.Style.Elu : PiecePremium ? UI2PieceDetouree.Style.Premium : UI2PieceDetouree.Style.Sticker;
        if (vignette != null)
            UI2PieceDetouree.Poser(vignette, style, !vide && vignette.enabled && vignette.sprite != null);
        if (cosmetique != null && cosmetique.miniature != null)
            UI2PieceDetouree.Poser(cosmetique.miniature, style, !vide && cosmetique.miniature.enabled && cosmetique.miniature.sprite != null);
    }

    bool FormeDeBanniere(Vector2 taille) => !vedetteDeCarrousel && taille.x > taille.y * SeuilDeBanniere;

    /// <summary>
    /// Runs the normal anatomy first, then applies the carousel or banner overrides on top. A
    /// featured card that is neither keeps the normal layout.
    /// </summary>
    public void PasserEnVedette(Vector2 taille, string libelle)
    {
        estUneVedette = true;
        PoserAnatomie(taille);
        if (vedetteDeCarrousel) { if (clair) PoserLaVedetteDeCarrousel(taille); return; }
        if (FormeDeBanniere(taille))
        {
            PoserAPlat(taille, Mathf.Round(taille.y * JourRelatif));
            if (clair) PoserLaVedetteClaire(taille, Mathf.Round(taille.y * JourRelatif));
        }
    }
    [System.NonSerialized] bool estUneVedette;

    /// <summary>
    /// The carousel featured card grows its art box by 1.3, centres the decoration on the art's
    /// previous position, and gives the price plate the left 36% of the price row.
    /// </summary>
    void PoserLaVedetteDeCarrousel(Vector2 taille)
    {
        if (ctaVedette != null && ctaVedette.gameObject.activeSelf) ctaVedette.gameObject.SetActive(false);
        Vector2 centreArt = boiteObjet != null ? boiteObjet.anchoredPosition : Vector2.zero;
        if (boiteObjet != null) boiteObjet.sizeDelta *= 1.3f;
        PoserLeDecorDeVedette(taille, centreArt);
        if (plaquePrix != null)
        {
            RectTransform plaque = (RectTransform)plaquePrix.transform;
            Rect rangee = RangeeDuPrixDeCarrousel;
            float largeur = Mathf.Round(rangee.width * 0.36f);
            plaque.anchorMin = plaque.anchorMax = new Vector2(0.5f, 0f);
            plaque.pivot = new Vector2(0.5f, 0.5f);
            plaque.sizeDelta = new Vector2(largeur, rangee.height);
            plaque.anchoredPosition = new Vector2(rangee.xMin + largeur * 0.5f, rangee.center.y);
        }
    }

    /// <summary>
    /// Returns (side inset, top inset, banner height), the same values RecomposerEtiquettesClaires
    /// uses. At scale 1.2 that gives (14, 11, 30).
    /// </summary>
    public Vector3 EtiquettesDeCarrousel
    {
        get
        {
            float echelle = EchelleDOffre(((RectTransform)transform).rect.size);
            float echelleBandeau = Mathf.Min(echelle, 1.3f);
            return new Vector3(Mathf.Round(12f * echelle), Mathf.Round(9f * echelle), Mathf.Round(25f * echelleBandeau));
        }
    }

    /// <summary>
    /// X is measured from the card centre and y from the bottom. At scale 1.2 on a 300-wide card: x
    /// from -138, y 12, width 276, height 45.6.
    /// </summary>
    public Rect RangeeDuPrixDeCarrousel
    {
        get
        {
            Vector2 taille = ((RectTransform)transform).rect.size;
            float echelle = EchelleDOffre(taille);
            float bord = 10f * echelle;
            float socle = 10f * echelle;
            float hauteur = 38f * echelle;
            return new Rect(-taille.x * 0.5f + bord, socle, taille.x - bord * 2f, hauteur);
        }
    }

    /// <summary>
    /// Light banner: art on the left 52%, text column centred at 25% of the width, with the price
    /// and CTA in a row at 25.4% below the middle.
    /// </summary>
    void PoserLaVedetteClaire(Vector2 taille, float jour)
    {
        if (ctaVedette == null) return;
        bool compacte = UI2VarianteCompacte.EstUneVariante(this);
        float largeurDuTexte = taille.x * (compacte ? 0.5f : 0.42f);
        float centre = taille.x * (compacte ? 0.23f : 0.25f);
        float hauteur = taille.y;
        // Example on a non-compact 1000×400 card: text 420 wide, centre 250, CTA min(300, 231) =
        // 231, price 220. The row is 475 wide and starts at 12.5; the CTA's left edge sits at
        // 256.5.
        float largeurCta = compacte ? Mathf.Min(300f, largeurDuTexte - 160f - 24f) : Mathf.Min(300f, largeurDuTexte * 0.55f);
        float largeurPrix = compacte ? 160f : 220f;
        // The CTA and price are never narrower than their layout's preferred width.
        largeurCta = Mathf.Max(largeurCta, LayoutUtility.GetPreferredWidth((RectTransform)ctaVedette.transform));
        if (plaquePrix != null && prix != null && !possessionDite)
        {
            prix.fontSize = 44f;
            largeurPrix = Mathf.Max(largeurPrix, LayoutUtility.GetPreferredWidth((RectTransform)plaquePrix.transform));
        }
        float rangee = largeurPrix + 24f + largeurCta;
        float depart = centre - rangee * 0.5f;
        float ligne = hauteur * -0.254f;
        RectTransform rectCta = (RectTransform)ctaVedette.transform;
        rectCta.anchorMin = rectCta.anchorMax = new Vector2(0.5f, 0.5f);
        rectCta.pivot = new Vector2(0f, 0.5f);
        rectCta.sizeDelta = new Vector2(largeurCta, 64f);
        rectCta.anchoredPosition = new Vector2(depart + largeurPrix + 24f, ligne);
        ctaVedette.gameObject.SetActive(true);
        rangeeVedettePosee = true;
        rangeeVedetteCentre = centre;
        rangeeVedettePrix = largeurPrix;
        rangeeVedetteCta = largeurCta;
        // The right limit is half the card width minus 24. TenirLaRangeeDeLaVedette slides the row
        // left so it never ends past this limit.
        rangeeVedetteBord = taille.x * 0.5f - 24f;
        float largeurArt = taille.x * 0.52f;
        PoserLeDecorDeVedette(taille, new Vector2(-taille.x * 0.5f + largeurArt * 0.5f + jour, 0f));
        if (nom != null)
        {
            nom.enableAutoSizing = true;
            nom.fontSizeMax = 44f;
            nom.fontSizeMin = 28f;
            nom.fontSize = 44f;
            nom.enableWordWrapping = false;
            nom.fontStyle |= FontStyles.Bold;
            Ancrer(nom.rectTransform, new Vector2(centre, 0f), new Vector2(largeurDuTexte, hauteur * 0.2f));
        }
        if (bandeNomClair != null) bandeNomClair.gameObject.SetActive(false);
        if (plaquePrix != null)
        {
            Ancrer((RectTransform)plaquePrix.transform, new Vector2(depart + largeurPrix * 0.5f, ligne), new Vector2(largeurPrix, 64f));
            HorizontalLayoutGroup rangeeDuPrix = plaquePrix.GetComponent<HorizontalLayoutGroup>();
            if (rangeeDuPrix != null) rangeeDuPrix.childAlignment = TextAnchor.MiddleRight;
        }
        if (prix != null)
        {
            prix.enableAutoSizing = false;
            prix.fontSize = 44f;
            prix.fontStyle |= FontStyles.Bold;
        }
        if (deviseMesure != null) deviseMesure.preferredWidth = deviseMesure.preferredHeight = 40f;
        // An owned item shows the smaller owned label in a 48-high plate, centred, with the pill
        // hidden.
        if (possessionDite && plaquePrix != null)
        {
            if (prix != null) prix.fontSize = 24f;
            if (deviseMesure != null) deviseMesure.preferredWidth = deviseMesure.preferredHeight = 24f;
            Ancrer((RectTransform)plaquePrix.transform, new Vector2(depart + largeurPrix * 0.5f, ligne), new Vector2(largeurPrix, 48f));
            HorizontalLayoutGroup rangeeDuPrix = plaquePrix.GetComponent<HorizontalLayoutGroup>();
            if (rangeeDuPrix != null) rangeeDuPrix.childAlignment = TextAnchor.MiddleCenter;
            PoserLaPiluleDePrix(false);
        }
        if (rareteChip != null && rareteChip.gameObject.activeSelf)
        {
            rareteChip.rectTransform.anchoredPosition = new Vector2(centre, hauteur * 0.176f);
            UI2RareteClaire.PeindreLeChip(rareteChip, rareteTexte, rangDeRareteClair);
            if (rareteTexte != null)
            {
                RectTransform rectTexte = rareteTexte.rectTransform;
                rectTexte.anchorMin = Vector2.zero;
                rectTexte.anchorMax = Vector2.one;
                rectTexte.offsetMin = rectTexte.offsetMax = Vector2.zero;
                rareteTexte.margin = Vector4.zero;
                rareteTexte.alignment = TextAlignmentOptions.Center;
                rareteTexte.enableWordWrapping = false;
            }
        }
        // Resetting the cache forces the rest preset to be applied, since a banner uses its own
        // frame preset.
        presetPoseClair = -1;
        PoserLePresetClair(0f);
        PoserEtiquettesHub();
    }

    /// <summary>
    /// The dark banner layout: art in the left 52%, and the rarity chip, name and price stacked in
    /// a column centred at +25% of the width.
    /// </summary>
    void PoserAPlat(Vector2 taille, float jour)
    {
        float largeur = taille.x * 0.52f;
        float centreDuTexte = -taille.x * 0.5f + largeur * 0.5f + jour;
        float largeurDuTexte = taille.x * 0.42f;
        float micro = taille.x * 0.25f;
        var tailleUtile = new Vector2(largeur - jour * 2f, taille.y - jour * 2f);

        if (boiteObjet != null) Ancrer(boiteObjet, new Vector2(centreDuTexte, 0f), tailleUtile);
        if (cosmetique != null && cosmetique.miniature != null && cosmetique.miniature.sprite != null)
        {
            var illustration = cosmetique.miniature;
            // Asks for a larger sprite for the thumbnail. When it arrives it replaces the small
            // one; the reframing just below uses the sprite already in place.
            UI2Sprites.Demander(UI2CosmeticThumbnails.AdresseVedette(illustration.sprite.name), this,
                cuite => { if (cuite != null) illustration.sprite = cuite; });
            CadrerIllustration(cosmetique.miniature, tailleUtile, taille.y * 0.5f);
        }
        if (lueur != null) Ancrer(lueur.rectTransform, new Vector2(centreDuTexte, 0f), tailleUtile);
        if (vignette != null)
        {
            Ancrer(vignette.rectTransform, new Vector2(centreDuTexte, 0f), tailleUtile);
            RemesurerLaMiniScene();
        }
        if (vignette != null && vignette.enabled && vignette.sprite != null)
        {
            var support = vignette;
            var zone = new Vector2(tailleUtile.x * 0.88f, tailleUtile.y);
            // The art may be at most 78% of the card height and 88% of the art zone width.
            float plafond = taille.y * 0.78f;
            float centreDeLArtCapture = centreDuTexte;
            // The callback captures copies of the local values, so a late sprite is framed with
            // the values of this layout.
            UI2Sprites.Demander(UI2CosmeticThumbnails.AdresseVedette(vignette.sprite.name), this,
                cuite => { if (cuite != null) { support.sprite = cuite; CadrerIllustration(support, zone, plafond); support.rectTransform.anchoredPosition += new Vector2(centreDeLArtCapture, 0f); RemesurerLaMiniScene(); } });
            CadrerIllustration(vignette, zone, plafond);
            // Le cadrage part de l'origine : le decalage vient apres lui.
            vignette.rectTransform.anchoredPosition += new Vector2(centreDuTexte, 0f);
            RemesurerLaMiniScene();
        }
        if (contenuDuLot != null) Ancrer(contenuDuLot, new Vector2(centreDuTexte, 0f), tailleUtile);
        if (mentionSansVisuel != null) Ancrer(mentionSansVisuel.rectTransform, new Vector2(centreDuTexte, 0f), tailleUtile);
        if (rareteChip != null) Ancrer(rareteChip.rectTransform, new Vector2(micro, taille.y * 0.34f), new Vector2(210f, 28f));
        if (rareteTexte != null)
        {
            rareteTexte.enableAutoSizing = false;
            rareteTexte.fontSize = 21f;
            UI2Etiquette.Ajuster(rareteTexte, largeurDuTexte);
        }
        if (plaqueNom != null) plaqueNom.gameObject.SetActive(false);
        if (nom != null)
        {
            Ancrer(nom.rectTransform, new Vector2(micro, taille.y * 0.035f), new Vector2(largeurDuTexte, taille.y * 0.46f));
            nom.fontSizeMax = 58f; nom.fontSizeMin = 40f;
        }
        if (plaquePrix != null) Ancrer((RectTransform)plaquePrix.transform, new Vector2(micro, -taille.y * 0.32f), new Vector2(largeurDuTexte * 0.83f, 56f));
        if (prix != null) { prix.enableAutoSizing = false; prix.fontSize = 44f; }
        if (deviseMesure != null) deviseMesure.preferredWidth = deviseMesure.preferredHeight = 36f;
        if (badge != null)
        {
            RectTransform rectBadge = (RectTransform)badge.transform;
            UI2Etiquette.Ajuster(badgeTexte, float.PositiveInfinity);
            rectBadge.anchoredPosition = new Vector2(jour, -jour);
        }
    }

    /// <summary>
    /// Scales the rect down uniformly to a width of 512; 800×600 becomes 512×384. Narrower rects
    /// are left unchanged.
    /// </summary>
    static void PlafonnerLaVedette(RectTransform? rect)
    {
        if (rect == null) return;
        Vector2 taille = rect.sizeDelta;
        const float Plafond = 512f;
        if (taille.x > Plafond && taille.x > 0f) rect.sizeDelta = taille * (Plafond / taille.x);
    }

    /// <summary>
    /// The scale is the smaller of width fit and height fit, and the height is capped by hauteur. A
    /// 100×200-pixel mesh in a 300×300 zone with a 250 cap gets min(3, 1.25) = 1.25.
    /// </summary>
    static void CadrerIllustration(Image image, Vector2 zone, float hauteur)
    {
        Sprite sprite = image.sprite;
        Vector2[] vertices = sprite.vertices;
        if (vertices.Length == 0) return;
        // Cadre sur les bornes du maillage du sprite, pivot compris, et non sur le centre de son rect.
        var mailles = new Bounds(vertices[0], Vector3.zero);
        foreach (Vector2 p in vertices) mailles.Encapsulate(p);
        var forme = (Vector2)mailles.size * sprite.pixelsPerUnit;
        if (forme.x <= 0f || forme.y <= 0f) return;
        float echelle = Mathf.Min(zone.x / forme.x, Mathf.Min(zone.y, hauteur) / forme.y);
        Vector2 centreDuRect = sprite.rect.size * 0.5f;
        // The offset between the mesh centre and the rect centre, in pixels. Moving the rect by
        // its negated, scaled value centres the visible pixels on the origin.
        Vector2 decalage = (Vector2)mailles.center * sprite.pixelsPerUnit + sprite.pivot - centreDuRect;
        Ancrer(image.rectTransform, -decalage * echelle, sprite.rect.size * echelle);
    }

    /// <summary>
    /// Re-anchors a piece at the centre with its current size multiplied by echelle.
    /// </summary>
    static void Recentrer(RectTransform? piece, float centreX, float echelle)
    {
        if (piece == null) return;
        Ancrer(piece, new Vector2(centreX, 0f), piece.rect.size * echelle);
    }

    /// <summary>
    /// Sets centre anchors and pivot, so the position is the piece centre measured from the parent
    /// centre.
    /// </summary>
    static void Ancrer(RectTransform piece, Vector2 position, Vector2 taille)
    {
        piece.anchorMin = piece.anchorMax = piece.pivot = new Vector2(0.5f, 0.5f);
        piece.sizeDelta = taille; piece.anchoredPosition = position;
    }

    /// <summary>
    /// Chooses how the item is shown: baked thumbnail, 3D cosmetic, creature stage, creature
    /// portrait, plain sprite, or the empty-slot glyph. Reward art and the bundle are always
    /// cleared first.
    /// </summary>
    void PoserLeContenu(UI2Boutique.SupportDArticle support, string reference, Sprite piece)
    {
        EteindreLArtDeRecompense();
        PoserLeLot(0);
        referenceIllustrationHub = reference;
        bool cosmetique3D = support == UI2Boutique.SupportDArticle.Cosmetique3D;
        bool creature3D = support == UI2Boutique.SupportDArticle.Creature3D;
        bool visuel = support == UI2Boutique.SupportDArticle.Vignette
            || support == UI2Boutique.SupportDArticle.Ornement;

        if (cosmetique3D && vignette != null)
        {
            // A cosmetic that the thumbnail studio can render is shown as a flat sprite instead of
            // the 3D thumbnail view.
            HatType typeAuRang = UI2Stubs.ChapeauDuCosmetique(reference);
            if (UI2StudioDeMiniatures.SaitRendre(reference, typeAuRang))
            {
                cosmetique3D = false;
                visuel = true;
                piece = UI2CosmeticThumbnails.Charger(reference, typeAuRang);
            }
        }

        if (cosmetique != null)
        {
            if (cosmetique3D) cosmetique.Poser(reference, UI2Stubs.ChapeauDuCosmetique(reference));
            else cosmetique.Vider();
            Allumer(cosmetique.gameObject, cosmetique3D);
        }
        else if (cosmetique3D) Manque("Cosmetique3D", reference);
        if (creature != null)
        {
            if (creature3D) creature.Poser(reference, UI2TailleCreature.Vignette, HatType.None);
            else creature.Vider();
            Allumer(creature.gameObject, creature3D);
        }
        else if (creature3D)
        {
            piece = UI2Portrait.CorpsEntier(reference);
            visuel = piece != null;
            if (!visuel) Manque("Creature3D", reference);
        }

        bool sansVisuel = support == UI2Boutique.SupportDArticle.VisuelIndisponible;
        if (vignette != null)
        {
            Sprite glypheVide = sansVisuel
                ? (clair && pieceEmplacementClair != null ? pieceEmplacementClair : UI2Theme.Sprite(UI2Icon.Spectre))
                : null;
            vignette.sprite = visuel ? piece : glypheVide;
            vignette.color = sansVisuel
                ? (clair ? CouleurDEmplacementClair : CouleurDEmplacement)
                : Color.white;
            // The vignette is enabled only when it actually has a sprite. Its object stays active
            // for any visual or empty slot, so later layouts can still place it.
            vignette.enabled = (visuel && piece != null) || (sansVisuel && glypheVide != null);
            Allumer(vignette.gameObject, visuel || sansVisuel);
        }
        else if (sansVisuel) Manque("VisuelIndisponible", reference);
        // A mini-scene is attached only for visuals the studio can render. Anything else clears an
        // existing mini-scene.
        var chapeau = visuel && !string.IsNullOrEmpty(reference)
            ? UI2Stubs.ChapeauDuCosmetique(reference) : HatType.None;
        var chapeauSeRend = visuel && vignette != null && UI2StudioDeMiniatures.SaitRendre(reference, chapeau);
        PoserLaMiniScene(chapeauSeRend ? reference : null, chapeau);
    }
    string? referenceIllustrationHub;

    /// <summary>
    /// After the vignette is moved or resized, the mini-scene is posed again from the stored
    /// reference.
    /// </summary>
    void RemesurerLaMiniScene()
    {
        if (miniScene == null || string.IsNullOrEmpty(referenceIllustrationHub)) return;
        PoserLaMiniScene(referenceIllustrationHub, UI2Stubs.ChapeauDuCosmetique(referenceIllustrationHub));
    }

    /// <summary>
    /// A featured card that is not in the carousel caps the vignette at 512 wide before the scene
    /// is posed, and the scene's designation follows the current focus.
    /// </summary>
    public void PoserLaMiniScene(string? piece, HatType type)
    {
        if (string.IsNullOrEmpty(piece) || vignette == null || !UI2StudioDeMiniatures.SaitRendre(piece, type))
        {
            if (miniScene != null) miniScene.Vider();
            return;
        }
        if (miniScene == null) miniScene = UI2MiniScene.Assurer(vignette);
        if (miniScene != null)
        {
            if (estUneVedette && !vedetteDeCarrousel) PlafonnerLaVedette(vignette.rectTransform);
            miniScene.Poser(piece, type);
            miniScene.Designer(focalisee);
        }
    }

    /// <summary>
    /// Shows the first n seals of the bundle. A bundle hides the vignette and clears its sprite,
    /// since the bundle replaces it.
    /// </summary>
    void PoserLeLot(int paliers)
    {
        Allumer(contenuDuLot != null ? contenuDuLot.gameObject : null, paliers > 0);
        if (sceauxDuLot != null)
            for (int i = 0; i < sceauxDuLot.Length; i++)
                if (sceauxDuLot[i] != null) Allumer(sceauxDuLot[i].gameObject, i < paliers);
        if (paliers > 0 && vignette != null)
        {
            vignette.sprite = null;
            Allumer(vignette.gameObject, false);
        }
    }

    /// <summary>
    /// Logs the card name, the missing support and the reference, with null shown as "(null)".
    /// </summary>
    void Manque(string support, string reference)
    {
        Debug.LogWarning("[BBBUI2] " + SupportAbsentTag + " carte=" + name + " support=" + support + " reference=" + (reference ?? "(null)") + " consequence=article-rendu-sans-image");
    }

    /// <summary>
    /// The first call after a reset applies the state instantly; a repeat of the same state does
    /// nothing. Otherwise the tween runs from the current selection alpha to 0 or 1.
    /// </summary>
    public void PoserLaSelection(bool selectionne, bool anime)
    {
        bool premiere = !selectionRelevee;
        if (!premiere && selectionAppliquee == selectionne) return;
        selectionRelevee = true; selectionAppliquee = selectionne;
        if (fondu != null) { TweenExtensions.Kill(fondu); fondu = null; }
        float cible = selectionne ? 1f : 0f;
        if (premiere || !anime || !Application.isPlaying || UI2Motion.DureeBoutique(0.16f) <= 0f)
        { AppliquerLaProgression(cible); return; }
        // Without a selection group, the tween starts from the opposite end. A card deselected
        // while half faded at 0.4 tweens from 0.4 to 0.
        float progression = groupeCaseSelection != null ? groupeCaseSelection.alpha : 1f - cible;
        // Fading in takes the 0.16 base and fading out the 0.08 base, both scaled by
        // UI2Motion.DureeBoutique. SetUpdate(true) makes the tween ignore Unity's time scale.
        fondu = TweenSettingsExtensions.SetUpdate(TweenSettingsExtensions.SetEase(
            DG.Tweening.DOTween.To(() => progression, v => { progression = v; AppliquerLaProgression(v); }, cible,
                UI2Motion.DureeBoutique(selectionne ? 0.16f : 0.08f)), Ease.OutQuart), true);
    }
    /// <summary>
    /// At t = 0.5 the scale is halfway to the selection scale, the glow is halfway from rest to
    /// 1.95× rest, and the dark halo is halfway to 1.32× rest.
    /// </summary>
    private void AppliquerLaProgression(float t)
    {
        transform.localScale = Vector3.one * Mathf.Lerp(1f, UI2Motion.EchelleBoutique(EchelleDeDesignation), t);
        PoserLePresetClair(t);
        if (glypheFocus != null) glypheFocus.SetActive(true);
        if (groupeCaseRepos != null) groupeCaseRepos.alpha = 1f - t;
        if (groupeCaseSelection != null) groupeCaseSelection.alpha = t;
        if (lueur != null)
        {
            Color couleur = lueur.color;
            lueur.color = new UnityEngine.Color(couleur.r, couleur.g, couleur.b, Mathf.Lerp(alphaLueurRepos, alphaLueurRepos * GainDeLumiere, t));
        }
        if (haloRarete != null && !clair)
        {
            Color violet = haloRarete.color;
            haloRarete.color = new UnityEngine.Color(violet.r, violet.g, violet.b, Mathf.Lerp(alphaHaloRepos, alphaHaloRepos * 1.32f, t));
        }
    }

    public bool DecorDeVedetteAllume => decorVedette != null && decorVedette.gameObject.activeSelf;
    [System.NonSerialized] RectTransform? decorVedette;
    [System.NonSerialized] UI2GerbeDeRayons? gerbe;
    [System.NonSerialized] Image? coeurDeLumiere;
    [System.NonSerialized] UI2FlaqueDeLumiere? socleDeLumiere;
    [System.NonSerialized] Image? ombreAuSol;
    [System.NonSerialized] Image[]? etincelles;
    [System.NonSerialized] Sprite? spriteCoeur, spriteOmbre, spriteEtincelle;

    /// <summary>
    /// Only stores the sprites. With all three null, PoserLeDecorDeVedette builds nothing.
    /// </summary>
    public void DonnerLeDecorDeVedette(Sprite? coeur, Sprite? ombre, Sprite? etincelle)
    {
        spriteCoeur = coeur; spriteOmbre = ombre; spriteEtincelle = etincelle;
    }

    void EteindreLeDecorDeVedette()
    {
        if (decorVedette != null && decorVedette.gameObject.activeSelf) decorVedette.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sizes scale with the card height. At 200: rays 680, light core 190 raised by 14, floor glow
    /// 260×56 at -72, shadow 112×16 at -74.
    /// </summary>
    void PoserLeDecorDeVedette(Vector2 taille, Vector2 centreArt)
    {
        if (spriteCoeur == null && spriteOmbre == null && spriteEtincelle == null) return;
        AssurerLeDecorDeVedette();
        if (decorVedette == null) return;
        if (!decorVedette.gameObject.activeSelf) decorVedette.gameObject.SetActive(true);

        const float Marge = 7f;
        decorVedette.anchorMin = Vector2.zero; decorVedette.anchorMax = Vector2.one;
        decorVedette.offsetMin = new Vector2(Marge, Marge);
        decorVedette.offsetMax = new Vector2(-Marge, -Marge);
        // The first sibling draws behind the rest of the content, and the 7-pixel mask keeps the
        // oversized rays inside the card.
        decorVedette.SetAsFirstSibling();

        float hauteur = taille.y;

        if (gerbe != null)
        {
            gerbe.color = UI2Clair.Boutique161.VedetteGerbe;
            float diametre = hauteur * 3.4f;
            Ancrer(gerbe.rectTransform, centreArt, new Vector2(diametre, diametre));
        }
        if (coeurDeLumiere != null)
        {
            coeurDeLumiere.sprite = spriteCoeur;
            coeurDeLumiere.enabled = spriteCoeur != null;
            coeurDeLumiere.color = UI2Clair.Boutique161.VedetteCoeur;
            float diametre = hauteur * 0.95f;
            Ancrer(coeurDeLumiere.rectTransform, centreArt + new Vector2(0f, hauteur * 0.07f), new Vector2(diametre, diametre));
        }
        if (socleDeLumiere != null)
        {
            socleDeLumiere.color = UI2Clair.Boutique161.VedetteSocle;
            Ancrer(socleDeLumiere.rectTransform, centreArt + new Vector2(0f, -hauteur * 0.36f), new Vector2(hauteur * 1.3f, hauteur * 0.28f));
        }
        if (ombreAuSol != null)
        {
            ombreAuSol.sprite = spriteOmbre;
            ombreAuSol.enabled = spriteOmbre != null;
            ombreAuSol.color = UI2Clair.Boutique161.VedetteOmbre;
            Ancrer(ombreAuSol.rectTransform, centreArt + new Vector2(0f, -hauteur * 0.37f), new Vector2(hauteur * 0.56f, hauteur * 0.08f));
        }
        if (etincelles != null)
        {
            Vector2[] places = UI2Clair.Boutique161.VedetteEtincellesPlaces;
            float[] cotes = UI2Clair.Boutique161.VedetteEtincellesCotes;
            for (int i = 0; i < etincelles.Length; i++)
            {
                Image etincelle = etincelles[i];
                if (etincelle == null) continue;
                etincelle.sprite = spriteEtincelle;
                etincelle.enabled = spriteEtincelle != null && i < places.Length;
                if (i >= places.Length) continue;
                // Sparks beyond the size list reuse the last size. Sparks beyond the position list
                // stay disabled.
                float cote = i < cotes.Length ? cotes[i] : cotes[cotes.Length - 1];
                Ancrer(etincelle.rectTransform, centreArt + places[i] * hauteur, new Vector2(cote, cote));
            }
        }
    }

    /// <summary>
    /// Built once under the content group, so the decoration fades with it. The spark count follows
    /// the length of the shared position array.
    /// </summary>
    void AssurerLeDecorDeVedette()
    {
        if (decorVedette != null) return;
        Transform parent = groupeContenu != null ? groupeContenu.transform : transform;

        GameObject racine = new GameObject("DecorVedette", typeof(RectTransform), typeof(UnityEngine.UI.RectMask2D));
        racine.layer = gameObject.layer;
        decorVedette = (RectTransform)racine.transform;
        decorVedette.SetParent(parent, false);

        GameObject objetGerbe = new GameObject("Gerbe", typeof(RectTransform), typeof(CanvasRenderer), typeof(UI2GerbeDeRayons));
        objetGerbe.layer = gameObject.layer;
        objetGerbe.transform.SetParent(decorVedette, false);
        gerbe = objetGerbe.GetComponent<UI2GerbeDeRayons>(); gerbe.raycastTarget = false;
        objetGerbe.AddComponent<UI2GerbeTournante>().angleDeRepos = 8f;

        coeurDeLumiere = ImageDeDecor("CoeurDeLumiere", decorVedette);
        coeurDeLumiere.preserveAspect = true;

        GameObject socle = new GameObject("SocleDeLumiere", typeof(RectTransform), typeof(CanvasRenderer), typeof(UI2FlaqueDeLumiere));
        socle.layer = gameObject.layer;
        socle.transform.SetParent(decorVedette, false);
        socleDeLumiere = socle.GetComponent<UI2FlaqueDeLumiere>(); socleDeLumiere.raycastTarget = false;

        ombreAuSol = ImageDeDecor("OmbreAuSol", decorVedette);
        ombreAuSol.preserveAspect = false;

        int nombre = UI2Clair.Boutique161.VedetteEtincellesPlaces.Length;
        etincelles = new Image[nombre];
        for (int i = 0; i < nombre; i++)
        {
            etincelles[i] = ImageDeDecor("Etincelle" + i, decorVedette);
            etincelles[i].preserveAspect = true;
        }
    }

    Image ImageDeDecor(string nomDeLaPiece, RectTransform parent)
    {
        GameObject objet = new GameObject(nomDeLaPiece, typeof(RectTransform), typeof(Image)) { layer = gameObject.layer };
        objet.transform.SetParent(parent, false);
        Image image = objet.GetComponent<Image>();
        image.raycastTarget = false;
        image.enabled = false; // allume une fois le sprite pose
        return image;
    }

    /// <summary>
    /// A rank of 0 or below uses the warning colour instead of a rarity colour.
    /// </summary>
    public static Color CouleurDeRarete(int rang) { if (rang <= 0) return UI2Clair.Attention; return UI2Clair.Rarete.De(rang); }

    public static Color CouleurPaleDeRarete(int rang) => UI2Clair.Rarete.PaleDe(rang);

    public static Color EncreSurChipDeRarete(Color teinte) => UI2Clair.Rarete.EncreDuChip(teinte);

    /// <summary>
    /// Blends 72% toward the surface colour and forces full opacity.
    /// </summary>
    public static Color TeintePaleDeRarete(Color teinte)
    {
        Color pale = Color.Lerp(teinte, UI2Clair.Surface, 0.72f);
        pale.a = 1f;
        return pale;
    }

    /// <summary>
    /// Clearing the cache forces the new rest preset onto the frame. Every preset except
    /// CarteRarete resets the frame tint to white, since CarteRarete is painted separately.
    /// </summary>
    void PoserLePresetDeReposClair(UI2Surface.Preset repos)
    {
        presetReposClair = repos;
        presetPoseClair = -1;
        if (cadreClair != null && repos != UI2Surface.Preset.CarteRarete)
            cadreClair.GetComponent<Image>().color = Color.white;
        PoserLePresetClair(selectionAppliquee ? 1f : 0f);
    }

    /// <summary>
    /// Only offers with a positive rank get the rarity-tinted frame. Inventory, reward and rank 0
    /// cards rest on the plain art frame.
    /// </summary>
    void PoserLaTeinteDeRareteClaire(int rang)
    {
        rangDeRareteClair = rang;
        if (piluleDePrix != null) piluleDePrix.color = TeinteDeLaPiluleDePrix();
        if (cadreClair == null) return;
        bool teintee = Mode == ModeDeCarte.Offre && rang > 0;
        UI2Surface.Preset repos = teintee ? UI2Surface.Preset.CarteRarete : UI2Surface.Preset.CarteArt;
        if (repos != presetReposClair) PoserLePresetDeReposClair(repos);
        if (teintee) UI2RareteClaire.PeindreLaCarte(cadreClair.GetComponent<Image>(), rang);
    }

    /// <summary>
    /// The light counterpart of the dark rarity paint: chip preset and colour, rarity text, frame
    /// tint. The medal is hidden, since offers do not use it.
    /// </summary>
    void PoserLaRareteClaire(int rang)
    {
        if (rareteChip != null)
        {
            UI2Surface surfaceDeChip = rareteChip.GetComponent<UI2Surface>();
            if (surfaceDeChip != null)
                surfaceDeChip.PoserLePreset(UI2Surface.Preset.ChipRarete, true);
            rareteChip.color = rang > 0 ? CouleurDeRarete(rang) : Color.white;
            rareteChip.gameObject.SetActive(rang > 0);
        }

        if (rareteTexte != null)
        {
            rareteTexte.text = rang > 0 ? UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rang), UI2Strings.CurrentLanguageCode(), "") : "";
            rareteTexte.color = UI2Clair.RareteTexte.De(rang);
        }

        PoserLaTeinteDeRareteClaire(rang);

        if (medailleRangClair != null) medailleRangClair.gameObject.SetActive(false);
        if (selectionRelevee) AppliquerLaProgression(selectionAppliquee ? 1f : 0f);
    }

    /// <summary>
    /// Stacks from the bottom: base, price, a 4·scale gap, optional description, name, then the art
    /// up to 36·scale from the top. A 177×260 card at scale 1 with no description puts the art from
    /// 86 up to 224.
    /// </summary>
    void PoserLAnatomieDUneOffreClaire(Vector2 taille)
    {
        if (!anatomieDeLaBoutique) { PoserLAnatomieDUneOffreV2b(taille); return; }
        float echelle = EchelleDOffre(taille);
        float bord = 10f * echelle;
        float largeur = taille.x - bord * 2f;
        float socle = 10f * echelle;
        float hauteurPrix = 38f * echelle;
        // The name font is set before measuring because the measurements depend on it. It is set
        // again at the end, once nomParLeHaut is known.
        PoserLePiedDOffreClair();
        float hauteurNom = HauteurDuNomDUneOffre(largeur, echelle);
        float hauteurPhrase = PoserLaPhraseDUneOffre(largeur, echelle);
        bool parLeHaut = hauteurPhrase > 0f && nom != null;
        // With a description, two lines are reserved for both the name and the description so they
        // line up.
        if (parLeHaut)
        {
            hauteurNom = Mathf.Max(hauteurNom, Mathf.Ceil(nom.GetPreferredValues("Ag\nAg", largeur, 0f).y) + 4f * echelle);
            hauteurPhrase = Mathf.Max(hauteurPhrase, Mathf.Ceil(descriptionTexte.GetPreferredValues("Ag\nAg", largeur, 0f).y) + 4f * echelle);
        }
        nomParLeHaut = parLeHaut;
        if (nom != null) nom.alignment = parLeHaut ? TextAlignmentOptions.Top : TextAlignmentOptions.Center;
        if (descriptionTexte != null && hauteurPhrase > 0f)
            descriptionTexte.alignment = parLeHaut ? TextAlignmentOptions.Top : TextAlignmentOptions.Center;
        float ciel = 36f * echelle;
        float debut = socle + hauteurPrix + 4f * echelle + hauteurPhrase + hauteurNom;
        float hauteurArt = Mathf.Max(1f, taille.y - debut - ciel);
        Vector2 zone = new Vector2(largeur, hauteurArt);
        Vector2 centre = new Vector2(0f, debut + hauteurArt * 0.5f - taille.y * 0.5f);
        if (boiteObjet != null) Ancrer(boiteObjet, centre, zone);
        if (vignette != null) Ancrer(vignette.rectTransform, centre, zone);
        if (contenuDuLot != null) Ancrer(contenuDuLot, centre, zone);
        if (lueur != null) Ancrer(lueur.rectTransform, centre, zone * DebordDeLueur);
        if (mentionSansVisuel != null) Ancrer(mentionSansVisuel.rectTransform, centre, zone);
        if (nom != null)
        {
            RectTransform rectNom = nom.rectTransform;
            rectNom.anchorMin = rectNom.anchorMax = new Vector2(0.5f, 0f);
            rectNom.pivot = new Vector2(0.5f, 0.5f);
            rectNom.sizeDelta = new Vector2(largeur, hauteurNom);
            rectNom.anchoredPosition = new Vector2(0f, socle + hauteurPrix + 4f * echelle + hauteurPhrase + hauteurNom * 0.5f);
        }
        if (descriptionTexte != null && hauteurPhrase > 0f)
        {
            RectTransform rectPhrase = descriptionTexte.rectTransform;
            rectPhrase.anchorMin = rectPhrase.anchorMax = new Vector2(0.5f, 0f);
            rectPhrase.pivot = new Vector2(0.5f, 0.5f);
            rectPhrase.sizeDelta = new Vector2(largeur, hauteurPhrase);
            rectPhrase.anchoredPosition = new Vector2(0f, socle + hauteurPrix + 4f * echelle + hauteurPhrase * 0.5f);
        }
        if (plaquePrix != null)
        {
            RectTransform plaque = (RectTransform)plaquePrix.transform;
            plaque.anchorMin = plaque.anchorMax = new Vector2(0.5f, 0f);
            plaque.pivot = new Vector2(0.5f, 0.5f);
            plaque.sizeDelta = new Vector2(largeur, hauteurPrix);
            plaque.anchoredPosition = new Vector2(0f, socle + hauteurPrix * 0.5f);
        }
        if (plaqueNom != null) plaqueNom.gameObject.SetActive(false);
        if (bandeNomClair != null) bandeNomClair.gameObject.SetActive(false);
        PoserLePiedDOffreClair();
    }

    /// <summary>
    /// A name that fits on one line keeps the 34·scale floor. A longer one gets its wrapped height
    /// plus 4·scale, whichever is larger.
    /// </summary>
    float HauteurDuNomDUneOffre(float largeur, float echelle)
    {
        float plancher = 34f * echelle;
        if (nom == null || string.IsNullOrEmpty(nom.text) || nom.GetPreferredValues(nom.text).x <= largeur) return plancher;
        return Mathf.Max(plancher, Mathf.Ceil(nom.GetPreferredValues(nom.text, largeur, 0f).y) + 4f * echelle);
    }

    float PoserLaPhraseDUneOffre(float largeur, float echelle)
    {
        if (descriptionTexte == null) return 0f;
        // The description appears only at scale 1.3 or more, which means a card wider than about
        // 230, and only when it has text.
        bool visible = !string.IsNullOrEmpty(descriptionTexte.text) && echelle >= 1.3f;
        Allumer(descriptionTexte.gameObject, visible);
        if (!visible) return 0f;
        descriptionTexte.enableAutoSizing = false;
        descriptionTexte.fontSize = Mathf.Round(11f * echelle);
        descriptionTexte.enableWordWrapping = true;
        descriptionTexte.maxVisibleLines = 2;
        descriptionTexte.overflowMode = TextOverflowModes.Ellipsis;
        descriptionTexte.alignment = TextAlignmentOptions.Center;
        descriptionTexte.color = UI2Clair.EncreDouce;
        return Mathf.Ceil(descriptionTexte.GetPreferredValues(descriptionTexte.text, largeur, 0f).y) + 4f * echelle;
    }

    /// <summary>
    /// Sets the text and, when a term is given, the I2 Localize term. A single offer relays out
    /// right away so the new text gets room.
    /// </summary>
    public void PoserLaDescription(string terme, string phrase)
    {
        if (descriptionTexte == null) return;
        descriptionTexte.text = phrase ?? string.Empty;
        Localize localize = descriptionTexte.GetComponent<Localize>();
        if (localize != null && !string.IsNullOrEmpty(terme)) localize.mTerm = terme;
        if (EstUneOffreUnique)
        {
            PoserLAnatomieDUneOffreClaire(((RectTransform)transform).rect.size);
            SuivreLaVignette(true);
        }
    }

    /// <summary>
    /// Relays the offer out only when the name band differs from the needed height by more than
    /// half a pixel, which avoids a layout loop.
    /// </summary>
    void AjusterLeNomDUneOffre()
    {
        if (nom == null) return;
        Vector2 taille = ((RectTransform)transform).rect.size;
        float echelle = EchelleDOffre(taille);
        float hauteur = HauteurDuNomDUneOffre(taille.x - 10f * echelle * 2f, echelle);
        if (Mathf.Abs(nom.rectTransform.sizeDelta.y - hauteur) > 0.5f) PoserLAnatomieDUneOffreClaire(taille);
    }

    /// <summary>
    /// Carousel cards scale from half the width left after the grid gap, so a double-width card
    /// scales like a single one.
    /// </summary>
    float EchelleDOffre(Vector2 taille)
    {
        return Mathf.Clamp((vedetteDeCarrousel ? (taille.x - UI2Clair.GrilleEcartBoutique.x) * 0.5f : taille.x) / CarteDOffreDeReference, 1f, EchelleDOffreMax);
    }

    /// <summary>
    /// Fixed layout without scaling: 5-pixel sides, 10 base, 34 price, 50 name, 32 top. A 177×260
    /// card gets art from 94 to 228.
    /// </summary>
    void PoserLAnatomieDUneOffreV2b(Vector2 taille)
    {
        float bord = 5f;
        float largeur = taille.x - bord * 2f;
        float socle = 10f;
        float hauteurPrix = 34f;
        float hauteurNom = 50f;
        float ciel = bord + 23f + 4f;
        float debut = socle + hauteurPrix + hauteurNom;
        float hauteurArt = Mathf.Max(1f, taille.y - debut - ciel);
        Vector2 zone = new Vector2(largeur, hauteurArt);
        Vector2 centre = new Vector2(0f, debut + hauteurArt * 0.5f - taille.y * 0.5f);
        if (boiteObjet != null) Ancrer(boiteObjet, centre, zone);
        if (vignette != null) Ancrer(vignette.rectTransform, centre, zone);
        if (contenuDuLot != null) Ancrer(contenuDuLot, centre, zone);
        if (lueur != null) Ancrer(lueur.rectTransform, centre, zone * DebordDeLueur);
        if (mentionSansVisuel != null) Ancrer(mentionSansVisuel.rectTransform, centre, zone);
        if (nom != null)
        {
            RectTransform rectNom = nom.rectTransform;
            rectNom.anchorMin = rectNom.anchorMax = new Vector2(0.5f, 0f);
            rectNom.pivot = new Vector2(0.5f, 0.5f);
            rectNom.sizeDelta = new Vector2(largeur, hauteurNom);
            rectNom.anchoredPosition = new Vector2(0f, socle + hauteurPrix + hauteurNom * 0.5f);
        }
        if (plaquePrix != null)
        {
            RectTransform plaque = (RectTransform)plaquePrix.transform;
            plaque.anchorMin = plaque.anchorMax = new Vector2(0.5f, 0f);
            plaque.pivot = new Vector2(0.5f, 0.5f);
            plaque.sizeDelta = new Vector2(largeur, hauteurPrix);
            plaque.anchoredPosition = new Vector2(0f, socle + hauteurPrix * 0.5f);
        }
        if (plaqueNom != null) plaqueNom.gameObject.SetActive(false);
        if (bandeNomClair != null) bandeNomClair.gameObject.SetActive(false);
        PoserLePiedDOffreV2b();
    }

    void PoserLePiedDOffreV2b()
    {
        if (nom != null)
        {
            nom.enableAutoSizing = false;
            nom.fontSize = 18f;
            nom.enableWordWrapping = true;
            nom.maxVisibleLines = 2;
            nom.overflowMode = TextOverflowModes.Ellipsis;
            nom.alignment = TextAlignmentOptions.Center;
            nom.characterSpacing = 0f;
            nom.color = UI2Clair.Encre;
        }
        if (prix != null)
        {
            prix.enableAutoSizing = false;
            prix.fontSize = 30f;
            prix.color = UI2Clair.Encre;
        }
        if (deviseMesure != null) deviseMesure.preferredWidth = deviseMesure.preferredHeight = 32f;
    }

    /// <summary>
    /// Gives the rarity chip its pill preset only when it is not set already, paints it full, and
    /// pins it 5 pixels under the top. The label is at most the card width minus 10.
    /// </summary>
    void PoserLeBandeauDOffreV2b(Vector2 taille)
    {
        UI2Surface surface = rareteChip.GetComponent<UI2Surface>();
        if (surface != null && (surface.preset != UI2Surface.Preset.ChipRarete || !surface.pilule))
            surface.PoserLePreset(UI2Surface.Preset.ChipRarete, true);
        UI2EtiquetteDeRarete.Peindre(rareteChip, rareteTexte, rangDeRareteClair, UI2EtiquetteDeRarete.Variante.Pleine);
        RectTransform rectBandeau = rareteChip.rectTransform;
        rectBandeau.anchorMin = rectBandeau.anchorMax = new Vector2(0.5f, 1f);
        rectBandeau.pivot = new Vector2(0.5f, 1f);
        if (rareteTexte != null)
        {
            rareteTexte.fontSize = 18f;
            rareteTexte.characterSpacing = 0f;
        }
        UI2EtiquetteDeRarete.Composer(rectBandeau, rareteTexte, 23f, taille.x - 10f, 14f, false, false);
        rectBandeau.anchoredPosition = new Vector2(0f, -5f);
        PoserLePiedDOffreV2b();
    }

    /// <summary>
    /// Fonts scale with the offer: at scale 1.2 the name is 18, the price 30, the owned label 20
    /// and the currency 32.
    /// </summary>
    void PoserLePiedDOffreClair()
    {
        if (!anatomieDeLaBoutique) { PoserLePiedDOffreV2b(); return; }
        float echelle = EchelleDOffre(((RectTransform)transform).rect.size);
        if (nom != null)
        {
            nom.enableAutoSizing = false;
            nom.fontSize = Mathf.Round(15f * echelle);
            nom.enableWordWrapping = true;
            nom.maxVisibleLines = 2;
            nom.overflowMode = TextOverflowModes.Ellipsis;
            nom.alignment = nomParLeHaut ? TextAlignmentOptions.Top : TextAlignmentOptions.Center;
            nom.characterSpacing = 0f;
            nom.color = UI2Clair.Encre;
            nom.fontStyle |= FontStyles.Bold;
        }
        if (prix != null)
        {
            prix.enableAutoSizing = false;
            prix.fontSize = Mathf.Round(25f * echelle);
            prix.fontStyle &= ~FontStyles.Bold;
        }
        if (prix != null && possessionDite) prix.fontSize = Mathf.Round(17f * echelle);
        PeindreLaPossession();
        if (deviseMesure != null) deviseMesure.preferredWidth = deviseMesure.preferredHeight = Mathf.Round(27f * echelle);
        if (plaquePrix != null)
        {
            HorizontalLayoutGroup rangee = plaquePrix.GetComponent<HorizontalLayoutGroup>();
            if (rangee != null && rangee.childAlignment != TextAnchor.MiddleCenter) rangee.childAlignment = TextAnchor.MiddleCenter;
        }
        PoserLaPiluleDePrix(false);
    }

    /// <summary>
    /// Sets the family label and its Localize term, then recomposes so the family pill appears or
    /// disappears.
    /// </summary>
    public void PoserLaFamille(string terme, string libelle)
    {
        if (familleTexte == null) return;
        familleTexte.text = libelle ?? string.Empty;
        Localize localize = familleTexte.GetComponent<Localize>();
        if (localize != null && !string.IsNullOrEmpty(terme)) localize.mTerm = terme;
        RecomposerEtiquettes();
    }

    /// <summary>
    /// The family pill sits in the top-right corner, inset by its side and top margins, with bold
    /// upper-case letter-spaced text.
    /// </summary>
    void PoserLaPiluleDeFamille(float echelle, float hauteur, float flanc, float haut)
    {
        UI2Surface surface = familleChip.GetComponent<UI2Surface>();
        if (surface != null && (surface.preset != UI2Surface.Preset.BandeauRarete || !surface.pilule))
            surface.PoserLePreset(UI2Surface.Preset.BandeauRarete, true);
        familleChip.color = UI2Clair.Boutique161.OffreEtiquetteFond;
        familleTexte.enableAutoSizing = false;
        familleTexte.enableWordWrapping = false;
        familleTexte.fontSize = Mathf.Round(15f * echelle);
        familleTexte.fontStyle |= FontStyles.Bold | FontStyles.UpperCase;
        familleTexte.characterSpacing = 6f;
        familleTexte.color = UI2Clair.EncreDouce;
        RectTransform rectFamille = familleChip.rectTransform;
        rectFamille.anchorMin = rectFamille.anchorMax = new Vector2(1f, 1f);
        rectFamille.pivot = new Vector2(1f, 1f);
        UI2EtiquetteDeRarete.Composer(rectFamille, familleTexte, hauteur, 0f, 0f, false, false);
        rectFamille.anchoredPosition = new Vector2(-flanc, -haut);
    }

    void PeindreLaPossession()
    {
        UI2Prix.Peindre(prix, null, possessionDite ? UI2Prix.Etat.Possede : UI2Prix.Etat.EnVente, null);
        if (devise != null) devise.color = Color.white;
        if (piluleDePrix != null) piluleDePrix.color = TeinteDeLaPiluleDePrix();
    }

    public bool PorteLaCocheDePossession => cocheDePossession;

    /// <summary>
    /// The tick appears only on light shop offers that are owned, have an owned label and are not
    /// featured; the content is then dimmed to AlphaPossede.
    /// </summary>
    void PoserLaPossessionDeLOffre()
    {
        if (!clair || !anatomieDeLaBoutique) { cocheDePossession = false; return; }
        bool coche = possessionDite && Mode == ModeDeCarte.Offre && !estUneVedette;
        cocheDePossession = coche;
        if (groupeContenu != null) groupeContenu.alpha = coche ? AlphaPossede : 1f;
        PoserLePresetClair(selectionAppliquee ? 1f : 0f);
    }

    void PeindreLaCocheDePossession()
    {
        if (pastilleCocheClair == null) return;
        UI2Surface surface = pastilleCocheClair.GetComponent<UI2Surface>();
        if (surface != null && surface.preset != UI2Surface.Preset.ChipPeint) surface.PoserLePreset(UI2Surface.Preset.ChipPeint, true);
        Image fond = pastilleCocheClair.GetComponent<Image>();
        if (fond != null) fond.color = UI2Clair.Boutique161.OffrePossedeFond;
        for (int i = 0; i < pastilleCocheClair.transform.childCount; i++)
        {
            Image glyphe = pastilleCocheClair.transform.GetChild(i).GetComponent<Image>();
            if (glyphe != null) glyphe.color = UI2Clair.SuccesTexte;
        }
    }

    /// <summary>
    /// The pill is created only when it first needs to be on. After that, only its tint and enabled
    /// state change.
    /// </summary>
    void PoserLaPiluleDePrix(bool allumee)
    {
        if (plaquePrix == null) return;
        if (piluleDePrix == null)
        {
            if (!allumee) return;
            piluleDePrix = plaquePrix.GetComponent<Image>();
            if (piluleDePrix == null) piluleDePrix = plaquePrix.AddComponent<Image>();
            piluleDePrix.raycastTarget = false;
            UI2Surface surface = plaquePrix.GetComponent<UI2Surface>();
            if (surface == null) surface = plaquePrix.AddComponent<UI2Surface>();
            surface.PoserLePreset(UI2Surface.Preset.ChipPeint, true);
        }
        piluleDePrix.color = TeinteDeLaPiluleDePrix();
        if (piluleDePrix.enabled != allumee) piluleDePrix.enabled = allumee;
    }

    /// <summary>
    /// Owned items use the possession fill. Rank 1 uses a separate price fill from every other
    /// rank, including 0.
    /// </summary>
    Color TeinteDeLaPiluleDePrix()
    {
        if (possessionDite) return UI2Clair.Boutique161.OffrePossedeFond;
        return rangDeRareteClair != 1 ? UI2Clair.Boutique161.OffrePrixFond : UI2Clair.Boutique161.OffrePrixFondSurCommun;
    }

    /// <summary>
    /// When the CTA width changes, the row is recentred. It is also pulled left so it ends at the
    /// right limit: a CTA growing from 231 to 300 moves the start from 12.5 to -68.
    /// </summary>
    void TenirLaRangeeDeLaVedette()
    {
        if (!rangeeVedettePosee || ctaVedette == null || !ctaVedette.gameObject.activeInHierarchy) return;
        RectTransform rectCta = (RectTransform)ctaVedette.transform;
        float largeurCta = rectCta.rect.width;
        if (Mathf.Abs(largeurCta - rangeeVedetteCta) < 0.5f) return;
        rangeeVedetteCta = largeurCta;
        float ecart = 24f;
        float rangee = rangeeVedettePrix + ecart + largeurCta;
        float depart = Mathf.Min(rangeeVedetteCentre - rangee * 0.5f, rangeeVedetteBord - rangee);
        rectCta.anchoredPosition = new Vector2(depart + rangeeVedettePrix + ecart, rectCta.anchoredPosition.y);
        if (plaquePrix != null)
        {
            RectTransform plaque = (RectTransform)plaquePrix.transform;
            plaque.anchoredPosition = new Vector2(depart + rangeeVedettePrix * 0.5f, plaque.anchoredPosition.y);
        }
    }

    /// <summary>
    /// Picks the frame preset from mode, selection and hub context, sets the frame tint, then
    /// applies the preset only if it differs from the cached one.
    /// </summary>
    void PoserLePresetClair(float progression)
    {
        if (!clair || cadreClair == null) return;
        bool equipe = Mode == ModeDeCarte.Equipe;
        bool possedeClair = equipe || cocheDePossession;
        if (pastilleCocheClair != null && pastilleCocheClair.activeSelf != possedeClair)
            pastilleCocheClair.SetActive(possedeClair);
        if (!equipe && cocheDePossession) PeindreLaCocheDePossession();
        if (equipe && pastilleCocheClair != null && PeinturesHub != null) UI2PastilleCoche.Peindre(pastilleCocheClair);
        // Equipped cards always use the designated look. Other cards switch at half progress, so
        // the preset flips once during a fade.
        int deux = (!equipe && progression < 0.5f) ? 0 : 1;
        UI2Surface.Preset reste = deux == 1 ? PresetDesigne(presetReposClair) : presetReposClair;
        UI2Surface.Preset? unique;
        if (PeinturesHub != null)
        {
            Vector2 tailleDeLaCase = ((RectTransform)transform).rect.size;
            // Under a hub, a banner offer uses the featured preset and gold stays gold. Tier
            // presets follow the designated state, and the plain art preset becomes the hub card
            // preset.
            if (Mode == ModeDeCarte.Offre && FormeDeBanniere(tailleDeLaCase)) reste = UI2Surface.Preset.CarteVedette;
            else if (presetReposClair == UI2Surface.Preset.HubOr) reste = UI2Surface.Preset.HubOr;
            else if (PresetDesigne(presetReposClair) != UI2Surface.Preset.CarteSelection) reste = deux == 1 ? PresetDesigne(presetReposClair) : presetReposClair;
            else if (reste == UI2Surface.Preset.CarteArt) reste = UI2Surface.Preset.HubCarte;
        }
        // Presets for single offers and inventory cards override everything chosen above.
        unique = PresetDeCarteUnique(deux == 1);
        if (unique.HasValue) reste = unique.Value;
        // Offer presets are tinted by rarity, and by size on the shop layout (scale 1.3 or more).
        // Hub, featured and tier frames are reset to white.
        if (reste == UI2Surface.Preset.CarteOffre || reste == UI2Surface.Preset.CarteOffreElue || reste == UI2Surface.Preset.CarteOffreLueur || reste == UI2Surface.Preset.CarteOffreLegendaire)
        {
            bool grande = EchelleDOffre(((RectTransform)transform).rect.size) >= 1.3f;
            cadreClair.GetComponent<Image>().color = anatomieDeLaBoutique
                ? UI2Clair.Boutique161.TeinteDOffre(rangDeRareteClair, grande)
                : UI2Clair.Boutique.TeinteDOffre(rangDeRareteClair);
        }
        else if (reste == UI2Surface.Preset.CarteVedette || reste == UI2Surface.Preset.HubBanniere || reste == UI2Surface.Preset.HubCarte || reste == UI2Surface.Preset.HubOr || PresetDesigne(presetReposClair) != UI2Surface.Preset.CarteSelection || unique.HasValue)
            cadreClair.GetComponent<Image>().color = UnityEngine.Color.white;
        if (deux == presetPoseClair && (int)reste == presetEffectifPose) return;
        presetPoseClair = deux; presetEffectifPose = (int)reste;
        cadreClair.PoserLePreset(reste, false);
        TenirLaBandeDansLAnneau();
    }

    /// <summary>
    /// Keeps the faded name band inside the frame ring, using the ring thickness read from the
    /// frame material. Without the faded preset, the material or a band height, it does nothing.
    /// </summary>
    void TenirLaBandeDansLAnneau()
    {
        if (bandeNomClair == null || hautDeLaBandeFondue < 0f || cadreClair == null || !bandeNomClair.gameObject.activeSelf) return;
        UI2Surface surfaceBande = bandeNomClair.GetComponent<UI2Surface>();
        Image imageCadre = cadreClair.GetComponent<Image>();
        if (surfaceBande == null || surfaceBande.preset != UI2Surface.Preset.BandeNomFondue || imageCadre == null || imageCadre.material == null) return;
        float epaisseur = EpaisseurDeLAnneau(imageCadre.material);
        Vector2 tailleBoite = ((RectTransform)transform).rect.size;
        bandeNomClair.sizeDelta = new Vector2(Mathf.Max(0f, tailleBoite.x - epaisseur * 2f), Mathf.Max(0f, hautDeLaBandeFondue - epaisseur));
        bandeNomClair.anchoredPosition = new Vector2(0f, epaisseur);
        float rayonInterieur = cadreClair.RayonEffectif(tailleBoite) - epaisseur;
        // With no ring, the band's corner radius is set to -1. Otherwise it follows the frame's
        // inner radius, with a minimum of 1.
        surfaceBande.rayonElement = epaisseur > 0f ? Mathf.Max(1f, rayonInterieur) : -1f;
    }

    static float EpaisseurDeLAnneau(Material m) => Mathf.Max(0f, m.GetFloat(IdBordLargeurCarte));

    /// <summary>
    /// A light offer inside a hub that is not laid out as a banner. PeinturesHub searches the
    /// parents on each read.
    /// </summary>
    bool EstUneOffreUnique => clair
        && PeinturesHub != null
        && Mode == ModeDeCarte.Offre
        && !FormeDeBanniere(((RectTransform)transform).rect.size);

    /// <summary>
    /// Offers choose between the chosen preset and their rarity preset. Inventory modes choose
    /// chosen, lock or plain cosmetic. Offers outside a hub and rewards get null, which keeps the
    /// preset chosen by the caller.
    /// </summary>
    UI2Surface.Preset? PresetDeCarteUnique(bool designee)
    {
        if (EstUneOffreUnique)
        {
            if (designee) return UI2Surface.Preset.CarteOffreElue;
            return anatomieDeLaBoutique ? UI2Clair.Boutique161.PresetDOffre(rangDeRareteClair) : UI2Surface.Preset.CarteOffre;
        }
        if (PeinturesHub == null || Mode == ModeDeCarte.Offre || Mode == ModeDeCarte.Recompense) return null;
        if (designee) return UI2Surface.Preset.CarteCosmetiqueElue;
        return Mode == ModeDeCarte.Verrouille ? UI2Surface.Preset.CarteCosmetiqueVerrou : UI2Surface.Preset.CarteCosmetique;
    }

    /// <summary>
    /// Light label pass. The rarity chip becomes a V2b banner, a shop banner, a bottom medal-sized
    /// chip or a top chip, depending on the layout. Then the medal, badge, tick and name band are
    /// placed.
    /// </summary>
    void RecomposerEtiquettesClaires()
    {
        Vector2 tailleDeLaCase = ((RectTransform)transform).rect.size;
        float jour = Mathf.Max(4f, Mathf.Round(tailleDeLaCase.x * JourRelatif));

        if (rareteChip != null && rareteChip.gameObject.activeSelf && EstUneOffreUnique && !anatomieDeLaBoutique)
        {
            PoserLeBandeauDOffreV2b(tailleDeLaCase);
        }
        else if (rareteChip != null && rareteChip.gameObject.activeSelf && EstUneOffreUnique)
        {
            UI2Surface surface = rareteChip.GetComponent<UI2Surface>();
            bool avecFamille = familleChip != null && familleTexte != null
                && !string.IsNullOrEmpty(familleTexte.text)
                && EchelleDOffre(tailleDeLaCase) >= 1.3f;
            // The marked banner is used with a family pill or on the carousel, and only for a
            // positive rank.
            bool bandeauMarque = (avecFamille || vedetteDeCarrousel) && rangDeRareteClair > 0;
            UI2Surface.Preset presetDuBandeau = bandeauMarque
                ? UI2Surface.Preset.BandeauRareteMarque
                : UI2Surface.Preset.BandeauRarete;
            if (surface != null && (surface.preset != presetDuBandeau || !surface.pilule))
                surface.PoserLePreset(presetDuBandeau, true);
            UI2EtiquetteDeRarete.Peindre(rareteChip, rareteTexte, rangDeRareteClair,
                bandeauMarque ? UI2EtiquetteDeRarete.Variante.Pleine : UI2EtiquetteDeRarete.Variante.Claire);
            float echelleDOffre = EchelleDOffre(tailleDeLaCase);
            float echelleBandeau = Mathf.Min(echelleDOffre, 1.3f);
            float hauteurDuBandeau = Mathf.Round(25f * echelleBandeau);
            RectTransform rectBandeau = rareteChip.rectTransform;
            rectBandeau.anchorMin = rectBandeau.anchorMax = new Vector2(0.5f, 1f); rectBandeau.pivot = new Vector2(0.5f, 1f);
            float largeurMax = tailleDeLaCase.x - 10f * echelleDOffre * 2f;
            // With the possession tick shown, the banner width leaves room for a 36-pixel tick
            // plus margins on both sides.
            if (cocheDePossession)
                largeurMax = Mathf.Min(largeurMax, tailleDeLaCase.x - 2f * (jour + 36f + 4f));
            if (rareteTexte != null)
            {
                rareteTexte.fontSize = Mathf.Round(15f * echelleBandeau);
                rareteTexte.fontStyle |= FontStyles.Bold;
                rareteTexte.characterSpacing = 6f;
            }
            UI2EtiquetteDeRarete.Composer(rectBandeau, rareteTexte, hauteurDuBandeau, largeurMax, 13f, false, false);
            rectBandeau.anchoredPosition = new Vector2(0f, -Mathf.Round(9f * echelleDOffre));
            if (familleChip != null && familleChip.gameObject.activeSelf != avecFamille)
                familleChip.gameObject.SetActive(avecFamille);
            // With a family pill, the rarity banner moves to the top-left and the family pill
            // takes the top-right. The pill is pushed further in when the tick sits in that
            // corner.
            if (avecFamille)
            {
                float flanc = Mathf.Round(12f * echelleDOffre);
                float haut = Mathf.Round(9f * echelleDOffre);
                rectBandeau.anchorMin = rectBandeau.anchorMax = new Vector2(0f, 1f); rectBandeau.pivot = new Vector2(0f, 1f);
                rectBandeau.anchoredPosition = new Vector2(flanc, -haut);
                float flancFamille = cocheDePossession ? Mathf.Max(flanc, jour + 36f + 8f) : flanc;
                PoserLaPiluleDeFamille(echelleBandeau, hauteurDuBandeau, flancFamille, haut);
            }
            else if (vedetteDeCarrousel)
            {
                rectBandeau.anchorMin = rectBandeau.anchorMax = new Vector2(0f, 1f); rectBandeau.pivot = new Vector2(0f, 1f);
                rectBandeau.anchoredPosition = new Vector2(Mathf.Round(12f * echelleDOffre), -Mathf.Round(9f * echelleDOffre));
            }
            PoserLePiedDOffreClair();
        }
        else if (rareteChip != null && rareteChip.gameObject.activeSelf)
        {
            RectTransform rectRarete = rareteChip.rectTransform;
            // Without a visible price plate, the chip becomes a 36×36 square centred where the
            // plate would be.
            if (plaquePrix == null || !plaquePrix.activeSelf)
            {
                float hauteurPlaque = Mathf.Round(tailleDeLaCase.y * PlaquePrixRelative);
                float cote = 36f;
                rectRarete.anchorMin = rectRarete.anchorMax = new Vector2(0.5f, 0f);
                rectRarete.pivot = new Vector2(0.5f, 0.5f);
                rectRarete.sizeDelta = new Vector2(cote, cote);
                rectRarete.anchoredPosition = new Vector2(0f, jour + hauteurPlaque * 0.5f);
            }
            else
            {
                if (rangDeRareteClair > 0)
                    UI2EtiquetteDeRarete.Peindre(rareteChip, rareteTexte, rangDeRareteClair, UI2EtiquetteDeRarete.Variante.Pleine);
                if (rareteTexte != null)
                {
                    rareteTexte.fontSize = 20f;
                    rareteTexte.characterSpacing = 0f;
                }
                rectRarete.anchorMin = rectRarete.anchorMax = new Vector2(0.5f, 1f); rectRarete.pivot = new Vector2(0.5f, 1f);
                UI2EtiquetteDeRarete.Composer(rectRarete, rareteTexte, 28f, tailleDeLaCase.x - jour * 2f, 14f, false, false);
                rectRarete.anchoredPosition = new Vector2(0f, -jour);
            }
        }
        if (ctaVedette != null && ctaVedette.gameObject.activeSelf) ctaVedette.gameObject.SetActive(false);
        if (medailleRangClair != null && medailleRangClair.gameObject.activeSelf)
        {
            RectTransform rectMedaille = medailleRangClair.rectTransform;
            rectMedaille.anchorMin = rectMedaille.anchorMax = new Vector2(0.5f, 0f);
            rectMedaille.pivot = new Vector2(0.5f, 0.5f);
            rectMedaille.sizeDelta = new Vector2(40f, 40f);
            // The medal is 40×40 and centred 13.33 pixels above the bottom edge, so it overlaps
            // the card edge.
            rectMedaille.anchoredPosition = new Vector2(0f, 13.333333f);
        }
        if (badge != null && badge.activeSelf)
        {
            RectTransform rectBadge = (RectTransform)badge.transform;
            rectBadge.pivot = new Vector2(1f, 1f);
            rectBadge.anchorMax = rectBadge.anchorMin = new Vector2(1f, 1f);
            rectBadge.anchoredPosition = new Vector2(-jour, -jour);
        }
        if (pastilleCocheClair != null)
        {
            RectTransform rectCoche = (RectTransform)pastilleCocheClair.transform;
            rectCoche.anchorMin = rectCoche.anchorMax = new Vector2(1f, 1f);
            rectCoche.pivot = new Vector2(0.5f, 0.5f);
            rectCoche.sizeDelta = new Vector2(36f, 36f);
            rectCoche.anchoredPosition = new Vector2(-(jour + 18f), -(jour + 18f));
        }
        // Single offers never show the name band. Cards with a hidden name do not show it either.
        if ((bandeNomClair != null) && EstUneOffreUnique)
        {
            bandeNomClair.gameObject.SetActive(false);
        }
        else if ((bandeNomClair != null) && (nom != null) && (!nom.gameObject.activeSelf))
            bandeNomClair.gameObject.SetActive(false);
        else if ((bandeNomClair != null) && (nom != null))
        {
            bandeNomClair.gameObject.SetActive(true);
            RectTransform rectNom = nom.rectTransform;
            // The band runs from one margin above the bottom up to one margin above the name's top
            // edge, and is the first sibling so it draws behind the name.
            float hautH = rectNom.anchoredPosition.y + rectNom.sizeDelta.y * 0.5f + jour;
            bandeNomClair.anchorMin = bandeNomClair.anchorMax = new Vector2(0.5f, 0f);
            bandeNomClair.pivot = new Vector2(0.5f, 0f);
            bandeNomClair.sizeDelta = new Vector2(tailleDeLaCase.x - jour * 2f, Mathf.Max(0f, hautH - jour));
            bandeNomClair.anchoredPosition = new Vector2(0f, jour);
            bandeNomClair.SetAsFirstSibling();
            UI2Surface surfaceDeBande = bandeNomClair.GetComponent<UI2Surface>();
            // On inventory and single-offer cards, the band uses the faded preset, spans the full
            // card width and starts at the bottom; it is then fitted inside the ring.
            if (surfaceDeBande != null && PresetDeCarteUnique(false).HasValue)
            {
                if (surfaceDeBande.preset != UI2Surface.Preset.BandeNomFondue)
                    surfaceDeBande.PoserLePreset(UI2Surface.Preset.BandeNomFondue, false);
                hautDeLaBandeFondue = Mathf.Max(0f, hautH);
                bandeNomClair.sizeDelta = new Vector2(tailleDeLaCase.x, hautDeLaBandeFondue);
                bandeNomClair.anchoredPosition = Vector2.zero;
                TenirLaBandeDansLAnneau();
            }
        }
        PoserEtiquettesHub();
    }
    /// <summary>
    /// Inventory cards rest on the plain frame (rank 0). A medal sprite replaces the letter chip;
    /// without a medal, any rank letter is painted on the chip.
    /// </summary>
    void PoserLaLettreDeRangClaire(string? rangAffiche)
    {
        PoserLaTeinteDeRareteClaire(0);
        Sprite? medaille = MedailleDeRang(medaillesRangClair, rangAffiche);
        if (medailleRangClair != null)
        {
            medailleRangClair.sprite = medaille;
            medailleRangClair.color = Color.white;
            medailleRangClair.preserveAspect = true;
            medailleRangClair.gameObject.SetActive(medaille != null);
        }
        if (rareteChip == null) return;
        rareteChip.gameObject.SetActive(rangAffiche != null && medaille == null);
        if (rangAffiche != null && medaille == null)
        {
            PeindreLeSceauDeRang(rareteChip, rareteTexte, rangAffiche);
            if (rareteTexte != null)
            {
                rareteTexte.enableAutoSizing = false;
                rareteTexte.enableWordWrapping = false;
                rareteTexte.fontSize = 14f; rareteTexte.characterSpacing = 0f; rareteTexte.margin = Vector4.zero;
            }
        }
    }

    /// <summary>
    /// An empty rank or missing array gives null. Unknown letters fall to index 2, and index 3 is
    /// used for C only when the array has at least four entries.
    /// </summary>
    public static Sprite? MedailleDeRang(Sprite[]? medailles, string? rang)
    {
        if (medailles == null || string.IsNullOrEmpty(rang)) return null;
        int indice = rang == "S" ? 0 : rang == "A" ? 1 : rang == "C" && medailles.Length > 3 ? 3 : 2;
        return indice < medailles.Length ? medailles[indice] : null;
    }

    /// <summary>
    /// S takes its own colour and dark ink; A and every other letter take their own colours with
    /// pale text. The chip's glyph is hidden, and the text fills the chip.
    /// </summary>
    public static void PeindreLeSceauDeRang(Image? chip, TMP_Text? lettre, string? rang)
    {
        bool medaille = rang == "S";
        if (chip != null) { chip.color = medaille ? UI2Clair.RangS : rang == "A" ? UI2Clair.RangA : UI2Clair.RangB;
            Image puce = UI2EtiquetteDeRarete.GlypheDe(chip.transform);
            if (puce != null && puce.gameObject.activeSelf) puce.gameObject.SetActive(false); }
        if (lettre != null)
        {
            RectTransform cellule = lettre.rectTransform;
            cellule.anchorMin = Vector2.zero; cellule.anchorMax = Vector2.one;
            cellule.pivot = new Vector2(0.5f, 0.5f);
            cellule.offsetMin = cellule.offsetMax = Vector2.zero;
            lettre.text = rang ?? string.Empty;
            Localize localize = lettre.GetComponent<Localize>();
            // The Localize term is built from the lower-case letter, so localisation rewrites the
            // same letter.
            if (localize != null && !string.IsNullOrEmpty(rang)) localize.mTerm = "ui2_inventaire_rang_lettre_" + rang.ToLowerInvariant();
            Color pale = UI2Clair.Surface; pale.a = 1f;
            lettre.color = medaille ? UI2Clair.Encre : pale;
        }
    }

    /// <summary>
    /// Light cards only: it reuses a prefab child named VerrouInventaire, so a second lock is not
    /// created next to it.
    /// </summary>
    bool TrouverLeVerrouClair()
    {
        if (!clair) return false;
        Transform hijo = transform.Find("VerrouInventaire");
        if (hijo == null) return false;
        verrouInventaire = hijo.GetComponent<Image>();
        return verrouInventaire != null;
    }

    UI2HubIllustrations? PeinturesHub => GetComponentInParent<UI2HubIllustrations>();

    /// <summary>
    /// Hub-only styling, skipped for rewards: two-line names, the yellow "equipped" pill on
    /// collection screens, and the chip and gold CTA on banners.
    /// </summary>
    void PoserEtiquettesHub()
    {
        if (!clair || PeinturesHub == null || Mode == ModeDeCarte.Recompense) return;
        Vector2 tailleDeLaCase = ((RectTransform)transform).rect.size;
        bool enBandeau = Mode == ModeDeCarte.Offre && FormeDeBanniere(tailleDeLaCase);
        if (nom != null && !enBandeau)
        {
            nom.enableWordWrapping = true;
            nom.maxVisibleLines = 2;
            // Single offers keep the fonts chosen by their own layout; other hub cards use 14, or
            // 16 at 180 wide and above.
            if (!EstUneOffreUnique) nom.fontSize = tailleDeLaCase.x < 180f ? 14f : 16f;
        }
        if (Mode == ModeDeCarte.Equipe && GetComponentInParent<UI2CollectionScreen>() != null && badge != null && badgeTexte != null)
        {
            badge.SetActive(true);
            badgeTexte.text = UI2Strings.Resolve("ui2_inventaire_equipe", UI2Strings.CurrentLanguageCode(), "EQUIPPED");
            badgeTexte.fontSize = 20f;
            badgeTexte.color = UI2Clair.PasseR2C.EncreSurJaune;
            badgeTexte.fontStyle |= FontStyles.Bold;
            badgeTexte.margin = Vector4.zero;
            badgeTexte.enableAutoSizing = false;
            RectTransform rectBadge = (RectTransform)badge.transform;
            rectBadge.anchorMin = rectBadge.anchorMax = new Vector2(0.5f, 0f);
            rectBadge.pivot = new Vector2(0.5f, 0f);
            rectBadge.sizeDelta = UI2Clair.HubReprise.StatutEquipe;
            rectBadge.anchoredPosition = new Vector2(0f, 12f);
            UI2Surface surfaceDeBadge = badge.GetComponent<UI2Surface>();
            if (surfaceDeBadge != null) surfaceDeBadge.PoserLePreset(UI2Surface.Preset.PiluleJaune, true);
        }
        if (enBandeau)
        {
            if (rareteChip != null)
            {
                UI2Surface surface = rareteChip.GetComponent<UI2Surface>();
                if (surface != null) surface.PoserLePreset(UI2Surface.Preset.ChipRarete, true);
                RectTransform rectZone = rareteChip.rectTransform;
                if (rareteTexte != null) { rareteTexte.fontSize = 22f; rareteTexte.color = rangDeRareteClair > 0 ? UI2Clair.RareteTexte.De(rangDeRareteClair) : EncreSurChipDeRarete(CouleurDeRarete(rangDeRareteClair)); }
                // A chip without text gets a fixed size, mirrored into its LayoutElement so that a
                // layout group keeps the space.
                if (rareteTexte != null && !string.IsNullOrEmpty(rareteTexte.text)) UI2EtiquetteDeRarete.Composer(rectZone, rareteTexte, 34f, 0f, 0f, false, false);
                else
                {
                    rectZone.sizeDelta = UI2Clair.HubReprise.ChipVedette;
                    LayoutElement reserve = rectZone.GetComponent<LayoutElement>();
                    if (reserve != null) { reserve.preferredWidth = rectZone.sizeDelta.x; reserve.preferredHeight = rectZone.sizeDelta.y; }
                }
            }
            if (ctaVedette != null)
            {
                Transform fondCta = ctaVedette.transform.Find("Fond");
                if (fondCta != null) fondCta.GetComponent<UI2Surface>().PoserLePreset(UI2Surface.Preset.PiluleDoree, true);
            }
        }
    }

    /// <summary>
    /// On compact variants only, shrinks the art pieces so their bottom edges stay 4 pixels above
    /// the top of the name.
    /// </summary>
    public void DegagerLArtDuNom()
    {
        if (nom == null || !nom.gameObject.activeInHierarchy || string.IsNullOrEmpty(nom.text) || !UI2VarianteCompacte.EstUneVariante(this)) return;
        RectTransform carte = (RectTransform)transform;
        float plancher = BornesLocales(carte, nom.rectTransform).yMax + 4f;
        DegagerAuDessus(carte, boiteObjet, plancher);
        DegagerAuDessus(carte, vignette != null ? vignette.rectTransform : null, plancher);
        DegagerAuDessus(carte, contenuDuLot, plancher);
        DegagerAuDessus(carte, lueur != null ? lueur.rectTransform : null, plancher);
        DegagerAuDessus(carte, mentionSansVisuel != null ? mentionSansVisuel.rectTransform : null, plancher);
    }

    /// <summary>
    /// Only pieces with a single y anchor are handled. A piece that does not overlap, or whose top
    /// does not reach 1 pixel above the floor, is left unchanged.
    /// </summary>
    static void DegagerAuDessus(RectTransform carte, RectTransform? piece, float plancher)
    {
        if (piece == null || !Mathf.Approximately(piece.anchorMin.y, piece.anchorMax.y)) return;
        Rect bornes = BornesLocales(carte, piece);
        float recouvrement = plancher - bornes.yMin;
        if (recouvrement <= 0f || bornes.yMax <= plancher + 1f) return;
        // The overlap is in card units; the lossy scale ratio converts it into the piece's own
        // units, and falls back to 1 when the piece scale is near zero.
        float rapport = Mathf.Abs(piece.lossyScale.y) > 1e-06f ? Mathf.Abs(carte.lossyScale.y) / Mathf.Abs(piece.lossyScale.y) : 1f;
        float retrait = recouvrement * rapport;
        piece.sizeDelta = new Vector2(piece.sizeDelta.x, piece.sizeDelta.y - retrait);
        // Moving the centre by the cut × pivot.y keeps the top edge fixed while the bottom rises.
        // With pivot 0.5 and an overlap of 10, the height shrinks by 10 and the piece moves up 5.
        piece.anchoredPosition += new Vector2(0f, retrait * piece.pivot.y);
    }

    /// <summary>
    /// Takes the bottom-left and top-right world corners into the reference space. Min and max keep
    /// the rect valid even under a flipped scale.
    /// </summary>
    static Rect BornesLocales(RectTransform repere, RectTransform piece)
    {
        Vector3[] coins = new Vector3[4];
        piece.GetWorldCorners(coins);
        Vector3 bas = repere.InverseTransformPoint(coins[0]);
        Vector3 haut = repere.InverseTransformPoint(coins[2]);
        return Rect.MinMaxRect(Mathf.Min(bas.x, haut.x), Mathf.Min(bas.y, haut.y), Mathf.Max(bas.x, haut.x), Mathf.Max(bas.y, haut.y));
    }
}
}
