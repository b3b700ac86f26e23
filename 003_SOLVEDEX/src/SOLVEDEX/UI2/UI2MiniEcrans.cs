using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SOLVEDEX.Recompenses;

namespace SOLVEDEX.UI2
{
  [DisallowMultipleComponent]
  public sealed class UI2TitreDeCarte : MonoBehaviour
  {
    public const string NomDeLaPilule = "PiluleDeTitre";

    public const string NomDeLaMedaille = "Medaille";

    [NonSerialized]
    private RectTransform pilule;

    [NonSerialized]
    private TextMeshProUGUI texte;

    [NonSerialized]
    private UI2RefletDuTitre reflet;

    [NonSerialized]
    private Image glypheDeRarete;

    [NonSerialized]
    private bool assembleeACettePose;

    [NonSerialized]
    private bool repeindreALAllumage;

    [NonSerialized]
    private Image medaille;

    [NonSerialized]
    private string cleTitre;

    [NonSerialized]
    private string cleMedaille;

    [NonSerialized]
    private string clePalette;

    [NonSerialized]
    private bool ajuster;

    [NonSerialized]
    public bool SansTitreDeBase;

    /// <summary>Le texte rendu du titre ; « » sans titre dessiné.</summary>
    public string TexteRendu {
      get {
        if (texte != null && texte.gameObject.activeSelf && pilule != null && pilule.gameObject.activeSelf)
          return texte.text;
        return string.Empty;
      }
    }

    /// <summary>Le texte de la pilule du titre.</summary>
    public TextMeshProUGUI Texte {
      get { return texte; }
    }

    /// <summary>La glyphe de rareté de la pilule.</summary>
    public Image GlypheDeRarete {
      get { return glypheDeRarete; }
    }

    /// <summary>Assemble (ou réajuste) le titre d'une carte sous son hôte.</summary>
    public static UI2TitreDeCarte Assurer(RectTransform hote, TMP_FontAsset police)
    {
      if (hote == null)
        return null;
      UI2TitreDeCarte titre;
      if (!hote.TryGetComponent<UI2TitreDeCarte>(out titre))
        titre = hote.gameObject.AddComponent<UI2TitreDeCarte>();
      titre.Assembler(police);
      return titre;
    }

    /// <summary>Fixe la lecture du titre : « alignement » 0 (gauche) 0.5 (centré) 1 (droite),
    /// hauteur de la pilule, corps du texte, taille de la médaille, reflet animé ;
    /// « ajusterAuTexte » réduit le corps du texte jusqu'à un plancher pour tenir dans la largeur.</summary>
    public void Regler(float alignementHorizontal, float hauteurDeLaPilule, float corpsDuTexte, float tailleDeLaMedaille, bool reflet, bool ajusterAuTexte = false)
    {
      this.alignement = Mathf.Clamp01(alignementHorizontal);
      this.hauteur = hauteurDeLaPilule;
      this.corps = corpsDuTexte;
      this.tailleMedaille = tailleDeLaMedaille;
      this.anime = reflet;
      this.ajuster = ajusterAuTexte;
      // Forcer la repose : un réglage change l'affichage sans que les clés bougent.
      versionVue = -1;
    }

    /// <summary>Pose le titre, sa médaille (« » = aucune) et la palette (« » = aucune).</summary>
    public void Poser(string titre, string medailleCle, string palette)
    {
      // A blank title falls back to "title_rookie", so cleTitre is never null after a call. That
      // is what lets LateUpdate start tracking versions.
      string titreCourant = string.IsNullOrWhiteSpace(titre) ? "title_rookie" : titre.Trim();
      string medaille = string.IsNullOrEmpty(medailleCle) ? null : medailleCle.Trim();
      string couleur = string.IsNullOrEmpty(palette) ? null : palette.Trim();
      // Anti-relaye : l'affichage suit les clés et le catalogue.
      if (versionVue == UI2CartesDeJoueurs.Version
          && versionCatalogue == VersionDuCatalogue()
          && string.Equals(titreCourant, cleTitre, StringComparison.Ordinal)
          && string.Equals(medaille, cleMedaille, StringComparison.Ordinal)
          && string.Equals(couleur, clePalette, StringComparison.Ordinal))
        return;
      cleTitre = titreCourant;
      cleMedaille = medaille;
      clePalette = couleur;
      versionVue = UI2CartesDeJoueurs.Version;
      versionCatalogue = VersionDuCatalogue();
      Peindre();
      // The first Poser after Assembler paints twice. The second pass measures against the layout
      // left by the first, and the flag is cleared so later calls paint once.
      if (assembleeACettePose)
      {
        // Un titre tout juste assemblé est repeint une seconde fois.
        assembleeACettePose = false;
        Peindre();
      }
    }

    private void OnEnable()
    {
      if (repeindreALAllumage && pilule != null)
      {
        // Peint hors hiérarchie active : une fois actif, le titre rejoint sa vraie mesure.
        repeindreALAllumage = false;
        Peindre();
      }
    }

    private void LateUpdate()
    {
      // Repeindre au changement de version du catalogue ou des cartes.
      if (cleTitre == null)
        return;
      // Both versions are stored before painting, so a single change repaints once rather than
      // every frame.
      if (versionCatalogue != VersionDuCatalogue() || versionVue != UI2CartesDeJoueurs.Version)
      {
        versionVue = UI2CartesDeJoueurs.Version;
        versionCatalogue = VersionDuCatalogue();
        Peindre();
      }
    }

    private static int VersionDuCatalogue()
    {
      // The entry count serves as the version. A catalogue replaced by one of the same size does
      // not trigger a repaint.
      return CatalogueDeRecompenses.Actuel == null ? 0 : CatalogueDeRecompenses.Actuel.Nombre;
    }

    private void Assembler(TMP_FontAsset police)
    {
      // A second Assurer only swaps the font; the layout stays as the last Peindre left it.
      if (pilule != null)
      {
        // Déjà assemblé : seule la police peut changer.
        if (police != null && texte != null && texte.font != police)
          texte.font = police;
        return;
      }
      // Des restes d'un assemblage précédent sont détruits avant de reprendre à vide.
      RectTransform racine = (RectTransform)transform;
      // Leftovers are found by name, so these names must stay in step with the constants used to
      // create them.
      Transform pilulePartiale = racine.Find(NomDeLaPilule);
      if (pilulePartiale != null)
        Detruire(pilulePartiale.gameObject);
      Transform medaillePartielle = racine.Find(NomDeLaMedaille);
      if (medaillePartielle != null)
        Detruire(medaillePartielle.gameObject);
      assembleeACettePose = true;
      GameObject obj = new GameObject(NomDeLaPilule, typeof(RectTransform));
      pilule = (RectTransform)obj.transform;
      pilule.SetParent(racine, false);

      GameObject glypheObj = new GameObject("Glyphe", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
      glypheDeRarete = glypheObj.GetComponent<Image>();
      glypheDeRarete.raycastTarget = false;
      glypheDeRarete.preserveAspect = true;
      glypheDeRarete.rectTransform.SetParent(pilule, false);
      glypheDeRarete.enabled = false;

      GameObject texteObj = new GameObject("Texte", typeof(RectTransform));
      ((RectTransform)texteObj.transform).SetParent(pilule, false);
      texte = texteObj.AddComponent<TextMeshProUGUI>();
      if (police != null)
        texte.font = police;
      texte.raycastTarget = false;
      texte.enableWordWrapping = false;
      texte.overflowMode = TextOverflowModes.Ellipsis;
      texte.alignment = TextAlignmentOptions.MidlineLeft;
      texte.color = UI2Clair.Encre;
      texte.fontStyle = FontStyles.Bold;

      // Le reflet animé du titre.
      reflet = texteObj.AddComponent<UI2RefletDuTitre>();

      GameObject medailleObj = new GameObject(NomDeLaMedaille, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
      medaille = medailleObj.GetComponent<Image>();
      medaille.raycastTarget = false;
      medaille.preserveAspect = true;
      // The medal is a sibling of the pill under the root, not a child of it. This keeps it
      // visible when the pill is hidden for lacking a title.
      medaille.rectTransform.SetParent(racine, false);
      medaille.enabled = false;
    }

    private void Peindre()
    {
      if (pilule == null)
        return;
      CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Actuel;
      string langue = UI2Strings.CurrentLanguageCode();
      string texteLibelle = catalogue == null ? string.Empty : catalogue.Texte("title", cleTitre, langue);
      if (string.IsNullOrEmpty(texteLibelle) && catalogue != null)
      {
        texteLibelle = catalogue.Nom("title", cleTitre, langue);
        // Fall back to the name, but drop it when the name is just the key echoed back. An empty
        // label hides the pill.
        if (string.Equals(texteLibelle, cleTitre, StringComparison.Ordinal))
          texteLibelle = string.Empty; // Jamais la clé affichée.
      }

      // La pilule disparaît sans libellé, ou pour le titre de base quand il est exclu.
      bool porteLeTitre = !string.IsNullOrEmpty(texteLibelle)
        && !(SansTitreDeBase && string.Equals(cleTitre, "title_rookie", StringComparison.Ordinal));
      pilule.gameObject.SetActive(porteLeTitre);
      int rangDeLaPilule = UI2RaretesDeRecompenses.Rang("title", cleTitre);
      // Ranks 5 and above use the crown sprite. Ranks 1–4 use the shape material, and rank 0 shows
      // no glyph.
      bool glyphePourSolitaire = rangDeLaPilule >= 5;
      // Le texte d'un titre gradué prend l'encre de sa rareté ; sans grade, l'encre nue.
      bool grade = rangDeLaPilule > 0;
      Color couleurDuTexte = grade ? UI2Clair.RareteTexte.De(rangDeLaPilule) : UI2Clair.Encre;
      // Variante compacte : hauteur et corps agrandis au plancher de lisibilité.
      float facteurVariante = UI2VarianteCompacte.FacteurDePlancher(texte, corps);
      float hauteurVariante = hauteur * facteurVariante;
      float corpsVariante = corps * facteurVariante;
      texte.fontSize = corpsVariante;
      texte.text = porteLeTitre ? texteLibelle : string.Empty;
      texte.color = couleurDuTexte;
      // La glyphe de rareté devant le texte, à l'encre de sa rareté : la couronne
      // pour la rareté 5, sinon le calque-masque de la forme de la rareté.
      bool glypheVisible = rangDeLaPilule > 0;
      if (glypheVisible)
      {
        if (glyphePourSolitaire)
        {
          Sprite couronne = UI2CalquesDeCarte.Glyphe("UI2_IcoClair_Crown");
          glypheDeRarete.sprite = couronne;
          glypheDeRarete.material = null;
          glypheVisible = couronne != null;
        }
        else
        {
          glypheDeRarete.sprite = null;
          Material forme = UI2Surface.MateriauPartage(UI2EtiquetteDeRarete.MateriauDeLaForme(rangDeLaPilule));
          glypheDeRarete.material = forme;
          glypheVisible = forme != null;
        }
      }
      glypheDeRarete.enabled = glypheVisible;
      glypheDeRarete.color = couleurDuTexte;
      // The glyph side comes from the pill height and is rounded to whole pixels. The crown (rank
      // 5 and above) is drawn 1.25× larger.
      float cote = glypheVisible
        ? Mathf.Round(UI2EtiquetteDeRarete.CoteDuLosange(hauteurVariante) * (glyphePourSolitaire ? 1.25f : 1f))
        : 0f;
      float margeGauche = glypheVisible ? 8f : 0f;
      if (reflet != null)
        reflet.Poser(glyphePourSolitaire && anime && porteLeTitre);
      // L'insigne : la médaille devant le titre.
      Sprite icone = null;
      if (!string.IsNullOrEmpty(cleMedaille))
      {
        // The requested key is captured here. A callback for an older medal then sees a different
        // cleMedaille and does not repaint.
        string cleM = cleMedaille;
        // Le rappel repeint si la médaille demandée est toujours celle posée.
        icone = UI2ContenuDeCarte.Image("medal", cleM, UI2ContenuDeCarte.VarianteDeMedaille(tailleMedaille), s =>
        {
          // Le titre détruit pendant la requête ? le rappel tardif s'arrête ici.
          if (this != null && string.Equals(cleM, cleMedaille, StringComparison.Ordinal))
            Peindre();
        });
      }
      bool unInsigne = icone != null;
      medaille.sprite = icone;
      medaille.enabled = unInsigne;
      // 6 units of gap between the medal and the pill.
      float reserveMedaille = unInsigne ? tailleMedaille + 6f : 0f;

      RectTransform racine = (RectTransform)transform;
      float largeur = Mathf.Max(0f, racine.rect.width);
      // Hors hiérarchie active, la mesure est fausse : repeindre à l'allumage.
      repeindreALAllumage = porteLeTitre && !texte.gameObject.activeInHierarchy;
      float largeurTexte = porteLeTitre ? texte.GetPreferredValues(texteLibelle).x : 0f;
      // The text keeps at least twice the pill height. This holds even when the medal reserve eats
      // the whole width, or the width is 0 before layout.
      float espacePourLeTexte = Mathf.Max(hauteurVariante * 2f, largeur - reserveMedaille);
      float margeDuTexte = margeGauche + cote;
      // Le corps se réduit jusqu'au plancher 0.72 (ou celui de la variante compacte).
      if (ajuster && porteLeTitre && largeurTexte > 0f && largeurTexte + margeDuTexte > espacePourLeTexte)
      {
        // In the compact variant the floor is 17 / (size × visual scale), capped at 1. Example:
        // size 17 at scale 1 gives a floor of 1, so the text does not shrink at all. Outside the
        // variant the floor is 0 and only 0.72 applies. The 0.01 guards against dividing by zero.
        float minVariante = UI2VarianteCompacte.EstUneVariante(texte)
          ? Mathf.Min(1f, 17f / Mathf.Max(0.01f, corpsVariante * UI2VarianteCompacte.EchelleVisuelle(texte.transform)))
          : 0f;
        // The scale factor is the fit ratio, but never below 0.72 or the compact-variant floor.
        // Example: space 200, margin 30, text 250 gives 170/250 = 0.68, which is raised to 0.72.
        // The text can still be too wide; the width cap below and ellipsis overflow then trim it.
        float facteur = Mathf.Max(Mathf.Max(0.72f, minVariante), (espacePourLeTexte - margeDuTexte) / largeurTexte);
        texte.fontSize = corpsVariante * facteur;
        // Measure again at the new size, because the width does not scale exactly with font size.
        largeurTexte = texte.GetPreferredValues(texteLibelle).x;
      }
      // The +1 absorbs rounding after Ceil. The pill never exceeds the available space, even if
      // the text still overflows.
      float largeurDePilule = Mathf.Min(Mathf.Ceil(largeurTexte) + 1f + margeDuTexte, espacePourLeTexte);
      float largeurTotale = largeurDePilule + reserveMedaille;
      // This gives the left edge of the medal-plus-pill group in centre-anchored coordinates.
      // Example: width 300, group 200, alignment 0.5 gives 50 − 150 = −100, so the group spans
      // −100 to 100.
      float xCentreTotal = Mathf.Lerp(0f, largeur - largeurTotale, Mathf.Clamp01(alignement)) - largeur * 0.5f;

      if (unInsigne)
      {
        RectTransform rectMedaille = medaille.rectTransform;
        rectMedaille.anchorMin = rectMedaille.anchorMax = new Vector2(0.5f, 0.5f);
        rectMedaille.pivot = new Vector2(0.5f, 0.5f);
        rectMedaille.sizeDelta = new Vector2(tailleMedaille, tailleMedaille);
        rectMedaille.anchoredPosition = new Vector2(xCentreTotal + tailleMedaille * 0.5f, 0f);
      }

      pilule.anchorMin = pilule.anchorMax = new Vector2(0.5f, 0.5f);
      pilule.pivot = new Vector2(0.5f, 0.5f);
      pilule.sizeDelta = new Vector2(largeurDePilule, hauteurVariante);
      pilule.anchoredPosition = new Vector2(xCentreTotal + reserveMedaille + largeurDePilule * 0.5f, 0f);

      RectTransform rectGlyphe = glypheDeRarete.rectTransform;
      rectGlyphe.anchorMin = rectGlyphe.anchorMax = new Vector2(0f, 0.5f);
      rectGlyphe.pivot = new Vector2(0.5f, 0.5f);
      rectGlyphe.sizeDelta = new Vector2(cote, cote);
      rectGlyphe.anchoredPosition = new Vector2(cote * 0.5f, 0f);

      RectTransform rectTexte = texte.rectTransform;
      rectTexte.anchorMin = new Vector2(0f, 0f);
      rectTexte.anchorMax = new Vector2(1f, 1f);
      rectTexte.pivot = new Vector2(0.5f, 0.5f);
      rectTexte.offsetMin = new Vector2(margeGauche + cote, 0f);
      rectTexte.offsetMax = Vector2.zero;
    }

    private static void Detruire(GameObject go)
    {
      if (go == null)
        return;
      // In edit mode Destroy is not allowed, so the object is removed immediately instead.
      if (Application.isPlaying)
        Destroy(go);
      else
        DestroyImmediate(go);
    }

    [NonSerialized]
    private float alignement = 0.5f;

    [NonSerialized]
    private float hauteur = 28f;

    [NonSerialized]
    private float corps = 15f;

    [NonSerialized]
    private float tailleMedaille = 30f;

    [NonSerialized]
    private bool anime = true;

    [NonSerialized]
    private int versionVue = -1;

    [NonSerialized]
    private int versionCatalogue = -1;

  }
  [DisallowMultipleComponent]
  public sealed class UI2TuileDeRecompense : MonoBehaviour
  {
    public UI2ButtonStyle bouton;

    [Tooltip("Le groupe de l'aperçu (estompé quand l'objet est verrouillé) : il porte les quatre hôtes.")]
    public CanvasGroup groupeApercu;

    [Tooltip("L'hôte d'une icône cadrée (familles icône et cadre) : `UI2IconeCadree` s'y pose.")]
    public RectTransform hotePortrait;

    [Tooltip("L'hôte d'une bannière en plaque : `UI2BanniereDeCarte` s'y pose.")]
    public RectTransform hoteBanniere;

    [Tooltip("Le contour de la plaque d'une bannière (frère suivant de son hôte) : allumé avec elle.")]
    public GameObject contourBanniere;

    [Tooltip("L'hôte de la pilule d'un titre : `UI2TitreDeCarte` s'y pose.")]
    public RectTransform hoteTitre;

    [Tooltip("L'insigne d'une médaille (ou le glyphe « aucune »).")]
    public Image medaille;

    public TextMeshProUGUI nom;

    [Tooltip("Le chip d'état (rareté, équipé, prix, à obtenir) : surface `ChipRarete`, glyphe + mot.")]
    public Image chipStatut;

    public TextMeshProUGUI statut;

    public Image glypheStatut;

    [Tooltip("Le cadenas du coin (verrouillé).")]
    public GameObject cadenas;

    [Tooltip("La coche du coin (équipé).")]
    public GameObject coche;

    [Tooltip("Le fond « regardée » (surface `CarteSelection` : pâle doré, liseré primaire), allumé sur l'objet de l'aperçu.")]
    public GameObject regard;

    [Tooltip("⭐ U2 — l'hôte de l'ART des familles hors carte (emotes, effets, frisbee, palette, visage) : `UI2ArtDeRecompense` s'y pose. Nul sur un prefab d'avant U2 : la tuile le crée alors dans son aperçu.")]
    public RectTransform hoteArt;

    [Tooltip("⭐ U2 — le badge « NOUVEAU » (coin haut-gauche) : un objet possédé jamais regardé.")]
    public GameObject badgeNouveau;

    [Tooltip("⭐ U2 — la puce du numéro d'EMPLACEMENT de la roue (coin haut-gauche) d'une emote placée.")]
    public GameObject puceEmplacement;

    public TextMeshProUGUI puceEmplacementTexte;

    [NonSerialized]
    private UI2EditeurDeCarte.Entree entree;

    [NonSerialized]
    private string medailleDemandee;

    [NonSerialized]
    private string langueCourante;

    public const string GlypheAucune = "UI2_IcoClair_Prohibit";

    /// <summary>L'objet posé (nul avant la première pose).</summary>
    public UI2EditeurDeCarte.Entree Entree {
      get { return entree; }
    }

    /// <summary>Pose l'objet d'une tuile : l'équipement en est le fond de l'aperçu,
    /// l'objet survole sa famille.</summary>
    public void Poser(UI2EditeurDeCarte.Entree e, UI2CarteDeJoueur equipee, float dephasage, string langue)
    {
      entree = e;
      langueCourante = langue;
      if (e == null)
        return;
      PoserLApercu(e, equipee.AvecDefauts(), dephasage);
      if (nom != null)
        nom.text = UI2EditeurDeCarte.Nom(e, langue);
      PoserLEtat(e, langue);
      Allumer(cadenas, !e.possede);
      // La puce de numéro remplace la coche pour une emote placée ;
      // la coche reste aux autres familles et aux emotes non placées.
      bool emotePlacee = e.kind == "emote" && e.emplacement >= 0;
      Allumer(coche, e.equipe && !emotePlacee);
      Allumer(puceEmplacement, emotePlacee);
      if (emotePlacee && puceEmplacementTexte != null)
        puceEmplacementTexte.text = (e.emplacement + 1).ToString(CultureInfo.InvariantCulture);
      Allumer(badgeNouveau, e.nouveau && !emotePlacee);
      if (groupeApercu != null)
        // Un objet non possédé ou retiré est estompé ; un titre non retiré reste entier.
        groupeApercu.alpha = e.possede && !e.retire || e.kind == "title" && !e.retire ? 1f : 0.55f;
    }

    public static bool ParLArt(string kind)
    {
      // Any kind not listed, including null or unknown kinds, is drawn through the art host.
      return kind == "icon" || kind == "frame" || kind == "banner" || kind == "title" || kind == "medal" ? false : true;
    }

    // Hôte d'art créé à la demande pour les prefabs d'avant U2, sous le groupe de l'aperçu.
    private RectTransform HoteArt()
    {
      if (hoteArt == null)
      {
        RectTransform parent = groupeApercu != null ? (RectTransform)groupeApercu.transform : (RectTransform)transform;
        GameObject go = new GameObject("Art", typeof(RectTransform));
        hoteArt = (RectTransform)go.transform;
        hoteArt.SetParent(parent, false);
        hoteArt.pivot = hoteArt.anchorMax = hoteArt.anchorMin = new Vector2(0.5f, 0.5f);
        hoteArt.sizeDelta = new Vector2(150f, 150f);
        hoteArt.anchoredPosition = Vector2.zero;
      }
      return hoteArt;
    }

    /// <summary>Le fond « regardée » (surface `CarteSelection`).</summary>
    public void Designer(bool regardee)
    {
      Allumer(regard, regardee);
    }

    private static void Allumer(GameObject piece, bool allume)
    {
      if (piece != null && piece.activeSelf != allume)
        piece.SetActive(allume);
    }

    /// <summary>L'aperçu : l'équipement est le fond, l'objet survole sa famille.
    /// Les hôtes de l'aperçu se plient à l'objet : icône/cadre posent leur
    /// `UI2IconeCadree`, la bannière sa plaque (contour inclus), le titre sa pilule,
    /// la médaille son insigne, les autres familles leur art.</summary>
    private void PoserLApercu(UI2EditeurDeCarte.Entree e, UI2CarteDeJoueur equipee, float dephasage)
    {
      bool art = e.kind == "icon" || e.kind == "frame";
      Allumer(hotePortrait != null ? hotePortrait.gameObject : null, art);
      Allumer(hoteBanniere != null ? hoteBanniere.gameObject : null, e.kind == "banner");
      Allumer(contourBanniere, e.kind == "banner");
      Allumer(nom != null ? nom.gameObject : null, e.kind != "title");
      Allumer(hoteTitre != null ? hoteTitre.gameObject : null, e.kind == "title");
      Allumer(medaille != null ? medaille.gameObject : null, e.kind == "medal");
      bool lArt = ParLArt(e.kind);
      // The host is created only when art is needed. If one already exists it is hidden for
      // card-family items.
      if (lArt || hoteArt != null)
        Allumer(HoteArt().gameObject, lArt);
      if (lArt)
      {
        // L'art des familles hors carte (hôte Art créé à la demande).
        UI2ArtDeRecompense.Assurer(HoteArt(), nom != null ? nom.font : null)
          .Poser(e.kind, e.cle, e.forme, e.rang, e.aucune, equipee, dephasage, langueCourante);
        return;
      }
      if (e.kind == "icon" && hotePortrait != null)
      {
        UI2IconeCadree.Assurer(hotePortrait).Poser(e.cle, equipee.cadre, dephasage);
      }

      else if (e.kind == "frame" && hotePortrait != null)
      {
        UI2IconeCadree.Assurer(hotePortrait).Poser(equipee.icone, e.cle, dephasage);
      }

      else if (e.kind == "banner" && hoteBanniere != null)
      {
        UI2BanniereDeCarte.Assurer(hoteBanniere).Poser(
          e.cle, UI2FormatDeBanniere.Plaque, hoteBanniere, 14f, 0f, false, dephasage, null);
      }

      else if (e.kind == "title" && hoteTitre != null)
      {
        UI2TitreDeCarte pilule = UI2TitreDeCarte.Assurer(hoteTitre, nom != null ? nom.font : null);
        // Réglages de l'aperçu : pilule plus haute et texte plus grand que sur les cartes.
        pilule.Regler(0.5f, 36f, 17f, 34f, true, true);
        // No medal is passed, so the title preview never shows a medal next to the pill.
        pilule.Poser(e.cle, null, equipee.palette);
      }

      else if (e.kind == "medal")
        // L'insigne de la médaille en grand (« aucune » = le glyphe « aucune »).
        PoserLaMedaille(e);
    }

    private void PoserLaMedaille(UI2EditeurDeCarte.Entree e)
    {
      if (medaille == null)
        return;
      RectTransform rect = medaille.rectTransform;
      // L'« aucune » est dessinée à moitié taille.
      float taille = 92f * (e.aucune ? 0.5f : 1f);
      rect.sizeDelta = new Vector2(taille, taille);
      if (e.aucune)
      {
        // Clearing the requested key makes any pending medal callback ignore its result.
        medailleDemandee = null;
        medaille.sprite = UI2CalquesDeCarte.Glyphe(GlypheAucune);
        medaille.color = UI2Clair.EncreDouce;
        medaille.enabled = medaille.sprite != null;
        return;
      }

      medaille.color = Color.white; // La peinture d'atlas n'est jamais teintée.
      // The medal stays hidden until a sprite arrives, either synchronously below or through the
      // callback.
      medaille.enabled = false;
      string demandee = e.cle;
      medailleDemandee = demandee;
      Sprite icone = UI2ContenuDeCarte.Image("medal", demandee, UI2ContenuDeCarte.VarianteDeMedaille(92f), sprite =>
      {
        // A late callback only applies if the tile still exists and still wants this same medal.
        if (this != null && medaille != null && sprite != null
            && string.Equals(medailleDemandee, demandee, StringComparison.Ordinal))
        {
          medaille.sprite = sprite;
          medaille.enabled = true;
        }
      });
      if (icone != null)
      {
        medaille.sprite = icone;
        medaille.enabled = true;
      }
    }

    private void PoserLEtat(UI2EditeurDeCarte.Entree e, string langue)
    {
      // Le prix : le glyphe de la pièce devant le nombre.
      string texteDEtat;
      string glyphe;
      int rangGrade;
      string spritePrix = null;
      // Branch order matters, and the first match wins. Equipped beats default, retired beats
      // price, and price beats "to earn".
      if (e.equipe && e.kind == "emote" && e.emplacement >= 0)
      {
        // Le chip d'état porte le numéro d'emplacement de la roue d'une emote placée.
        texteDEtat = UI2Strings.Format("ui2_collection_statut_roue", langue, "SLOT {0}", (e.emplacement + 1).ToString(CultureInfo.InvariantCulture));
        glyphe = "UI2_IcoClair_Check";
        rangGrade = 2;
      }
      else if (e.equipe)
      {
        texteDEtat = UI2Strings.Resolve("ui2_carte_equipe", langue, "EQUIPPED");
        glyphe = "UI2_IcoClair_Check";
        rangGrade = 2;
      }
      else if (e.aucune)
      {
        texteDEtat = UI2Strings.Resolve("ui2_collection_statut_defaut", langue, "DEFAULT");
        glyphe = "UI2_IcoClair_Circle";
        rangGrade = 1;
      }
      else if (e.retire)
      {
        texteDEtat = UI2Strings.Resolve("ui2_carte_retire", langue, "RETIRED");
        glyphe = GlypheAucune;
        rangGrade = 1;
      }

      else if (!e.possede && e.achetable && e.prixCredits > 0)
      {
        texteDEtat = UI2HubScreen.Nombre(e.prixCredits);
        glyphe = "UI2_IcoClair_Coins";
        spritePrix = "UI2_Art_MonnaieCristalViolet";
        rangGrade = 1;
      }

      else if (!e.possede)
      {
        texteDEtat = UI2Strings.Resolve("ui2_carte_a_obtenir", langue, "TO EARN");
        glyphe = "UI2_IcoClair_Lock";
        rangGrade = 1;
      }

      else if (e.rang > 0)
      {
        // Gradué possédé : le chip nomme l'état et porte le grade de l'objet.
        texteDEtat = UI2Strings.Resolve("ui2_carte_possede", langue, "OWNED");
        glyphe = "UI2_IcoClair_Check";
        rangGrade = e.rang;
      }

      else
      {
        // Objet sans rang : un chip de propriété neutre ; le portrait porte la créature.
        texteDEtat = UI2Strings.Resolve(e.portrait ? "ui2_carte_creature" : "ui2_carte_possede", langue, string.Empty);
        glyphe = e.portrait ? "UI2_IcoClair_Ghost" : "UI2_IcoClair_Check";
        rangGrade = 1;
      }

      if (statut != null)
        statut.text = texteDEtat;
      if (glypheStatut != null)
      {
        // Try the currency art first. If it is missing, fall back to the coin glyph and clear
        // spritePrix so the glyph is not forced to white.
        Sprite glypheProposee = UI2CalquesDeCarte.Glyphe(spritePrix ?? glyphe);
        if (glypheProposee == null && spritePrix != null)
        {
          glypheProposee = UI2CalquesDeCarte.Glyphe(glyphe);
          spritePrix = null;
        }
        // With no sprite found, the previous glyph stays in place.
        if (glypheProposee != null)
        {
          glypheStatut.sprite = glypheProposee;
          glypheStatut.preserveAspect = true;
        }
      }

      UI2EtiquetteDeRarete.PeindreLaPilule(chipStatut, statut, rangGrade);
      // White is set after painting the chip, so it is the last colour written to the price art.
      if (spritePrix != null && glypheStatut != null)
        glypheStatut.color = Color.white;
    }

  }

  /// <summary>Les versions des lectures de catalogues, pour savoir s'il faut reposer.</summary>
  public struct UI2VersionsDesLectures
  {
    private int catalogue;

    private int compte;

    private int pieces;

    private int cartes;

    private int raretes;

    private bool lues;

    /// <summary>
    /// Each call re-baselines all five versions. Two callers sharing one instance would each miss
    /// changes the other consumed.
    /// </summary>
    public bool OntChange()
    {
      // Lit les cinq versions puis les mémorise.
      int versionCatalogue = UI2CatalogueDesRecompenses.Version;
      int versionCompte = UI2RecompensesDuCompte.Version;
      int versionPieces = UI2PiecesDeStudio.Version;
      int versionCartes = UI2CartesDeJoueurs.Version;
      int versionRaretes = UI2RaretesDeRecompenses.Version;
      // The first call, and the first after Oublier, only records the versions and returns false.
      bool change = lues && (versionCatalogue != catalogue || versionCompte != compte
        || versionPieces != pieces || versionCartes != cartes || versionRaretes != raretes);
      catalogue = versionCatalogue;
      compte = versionCompte;
      pieces = versionPieces;
      cartes = versionCartes;
      raretes = versionRaretes;
      lues = true;
      return change;
    }

    /// <summary>
    /// The next OntChange stores fresh versions and reports no change.
    /// </summary>
    public void Oublier()
    {
      lues = false;
    }
  }
}
