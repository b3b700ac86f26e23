/*
 * Drives the replays menu screen. Init wires the back button once and then lays the screen out
 * through Poser. In construction mode Poser shows a message and hides the header, help text and
 * footer without reading the disk. Otherwise it reads UI2Replays.Lister and shows either the empty
 * state or up to MaximumAffiche rows built from the "LigneReplay" brick. It then adds a footer
 * giving the hidden count and chains explicit gamepad navigation from the rows down to the back
 * button. Vider destroys the rows and clears the back button's up link; it runs on Cleanup and
 * before each rebuild.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SOLVEDEX.UI2 {
  public sealed class UI2ReplaysScreen : UI2MenuBase {
    public const string CatalogName = "UI2ReplaysScreen";
    public const string PrefabResourcePath = "UI2/Prefabs/UI2ReplaysScreen";
    public const string PoseTag = "UI2_REPLAYS_POSE";
    public TextMeshProUGUI titre;
    public RectTransform listeRangees;
    public TextMeshProUGUI etatVide;
    public TextMeshProUGUI etatVideAide;
    public GameObject etatVideRacine;
    public TextMeshProUGUI aideEnConstruction;
    public GameObject enTete;
    public TextMeshProUGUI pied;
    public UI2ButtonStyle promptRetour;
    /// <summary>
    /// These rows are owned by this screen: only Vider destroys them, and RangeesAffichees reports
    /// their count.
    /// </summary>
    readonly List<GameObject> rangees = new List<GameObject>();
    public int RangeesAffichees { get { return rangees.Count; } }
    /// <summary>
    /// Both OnSetup and Init call CablerUneFois, so this flag stops Fermer from being bound to the
    /// back button twice.
    /// </summary>
    bool cable;
    protected override void OnSetup() {
      base.OnSetup();
      CablerUneFois();
    }
    public override void Init() {
      base.Init();
      CablerUneFois();
      Poser();
    }
    public override void Cleanup() {
      Vider();
      base.Cleanup();
    }
    void CablerUneFois() {
      if (cable) {
        return;
      }
      cable = true;
      Button retour = promptRetour != null ? promptRetour.GetComponent<Button>() : null;
      if (retour != null) {
        Lier(retour, Fermer);
      }
    }
    /// <summary>
    /// Poser can be called repeatedly, because each pass empties the previous rows before building
    /// new ones.
    /// </summary>
    public void Poser() {
      string langue = UI2Strings.CurrentLanguageCode();
      SetTexte(titre, "ui2_replays_titre", "REPLAYS", langue);
      if (UI2Replays.ModeEnConstruction) {
        PoserLEtatEnConstruction(langue);
        return;
      }
      IList<UI2Replays.Entree> entrees = UI2Replays.Lister();
      // A null list and an empty list both count as empty.
      bool vide = entrees == null || entrees.Count == 0;
      // The construction help text is hidden so that it does not stay visible after an earlier
      // construction-mode pass.
      if (aideEnConstruction != null) { aideEnConstruction.gameObject.SetActive(false); }
      if (etatVideRacine != null) { etatVideRacine.SetActive(vide); }
      if (etatVide != null) {
        etatVide.gameObject.SetActive(vide);
        if (vide) { etatVide.text = UI2Strings.Resolve("ui2_replays_vide", langue, "NO REPLAY SAVED YET."); }
      }
      if (etatVideAide != null) {
        etatVideAide.gameObject.SetActive(vide);
        if (vide) { etatVideAide.text = UI2Strings.Resolve("ui2_replays_vide_aide", langue, "Save one from the end-of-round screen."); }
      }
      PoserLesRangees(entrees);
      PoserLePied(entrees, langue);
      Debug.Log("[BBBUI2] UI2_REPLAYS_POSE rangees=" + rangees.Count + " trouves=" + (entrees == null ? 0 : entrees.Count) + " masques=" + Masques(entrees));
    }
    void PoserLEtatEnConstruction(string langue) {
      Vider();
      if (etatVideRacine != null) {
        // The pop animation runs only when the root was hidden, so calling Poser again does not
        // replay it.
        bool etaitVisible = etatVideRacine.activeSelf;
        etatVideRacine.SetActive(true);
        if (!etaitVisible) { UI2Motion.Popper(etatVideRacine.transform as RectTransform, gameObject); }
      }
      if (etatVide != null) {
        etatVide.gameObject.SetActive(true);
        etatVide.text = UI2Strings.Resolve("ui2_replays_en_construction", langue, "THE REPLAY MODE IS UNDER CONSTRUCTION.");
      }
      if (aideEnConstruction != null) {
        aideEnConstruction.gameObject.SetActive(true);
        aideEnConstruction.text = UI2Strings.Resolve("ui2_replays_en_construction_aide", langue, "Soon you will relive your matches here.");
      }
      if (enTete != null) { enTete.SetActive(false); }
      if (etatVideAide != null) { etatVideAide.gameObject.SetActive(false); }
      if (pied != null) { pied.gameObject.SetActive(false); }
      Debug.Log("[BBBUI2] UI2_REPLAYS_POSE etat=en-construction rangees=0 disque=non-lu liste=masquee pied=masque");
    }
    void PoserLePied(IList<UI2Replays.Entree> donnees, string langue) {
      if (pied == null) {
        return;
      }
      pied.gameObject.SetActive(true);
      // With 8 entries and a maximum of 5, masques is 3, and the footer uses the formatted text
      // with "3". With 4 entries, Max(0, -1) gives 0, so the footer shows the plain text.
      int masques = Masques(donnees);
      if (masques <= 0) {
        SetTexte(pied, "ui2_replays_pied", "SAVED AS GIF IN YOUR DOCUMENTS.", langue);
        return;
      }
      pied.text = UI2Strings.Format("ui2_replays_pied_masques", langue, "SAVED AS GIF IN YOUR DOCUMENTS — {0} MORE THERE.", masques.ToString(CultureInfo.InvariantCulture));
    }
    public static int Masques(IList<UI2Replays.Entree> donnees) {
      if (donnees == null) {
        return 0;
      }
      return Mathf.Max(0, donnees.Count - UI2Replays.MaximumAffiche);
    }
    void PoserLesRangees(IList<UI2Replays.Entree> donnees) {
      Vider();
      if (listeRangees == null || donnees == null || donnees.Count == 0) {
        return;
      }
      // If the brick is missing, no rows are built and the header stays hidden, because Vider has
      // just deactivated it.
      GameObject brique = UI2Bricks.Load("LigneReplay");
      if (brique == null) {
        return;
      }
      // At most 5 rows are built, and each row receives a rank that starts at 1.
      int quantite = Mathf.Min(donnees.Count, UI2Replays.MaximumAffiche);
      for (int i = 0; i < quantite; i++) {
        GameObject ligne = Instantiate(brique, listeRangees, false);
        // The name is reset so that the clone does not keep the "(Clone)" suffix Unity adds on
        // instantiation.
        ligne.name = brique.name;
        rangees.Add(ligne);
        PreparerBriqueNee(ligne);
        UI2LigneReplay vue = ligne.GetComponent<UI2LigneReplay>();
        if (vue != null) {
          vue.Montrer(donnees[i], i + 1);
        }
      }
      // Realignment and navigation linking run only after every row exists.
      RealignerLesEnfantsNes();
      CoudreLeGraphe();
      if (enTete != null) {
        enTete.SetActive(rangees.Count > 0);
      }
    }
    /// <summary>
    /// Rows without a watch button are skipped, so the links jump over them. With rows A, B and C,
    /// A↓B, B↓C and C↓back end up linked, and back↑ points to A, because only the first row sets
    /// the back button's up link.
    /// </summary>
    void CoudreLeGraphe() {
      Selectable retour = promptRetour != null ? promptRetour.GetComponent<Selectable>() : null;
      Selectable precedent = null;
      for (int i = 0; i < rangees.Count; i++) {
        GameObject ligne = rangees[i];
        UI2LigneReplay vue = ligne != null ? ligne.GetComponent<UI2LigneReplay>() : null;
        Selectable regarder = vue != null && vue.boutonRegarder != null ? vue.boutonRegarder.GetComponent<Selectable>() : null;
        if (regarder == null) {
          continue;
        }
        Navigation navigation = regarder.navigation;
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = precedent;
        navigation.selectOnDown = retour;
        regarder.navigation = navigation;
        if (precedent != null) {
          Navigation haut = precedent.navigation;
          haut.selectOnDown = regarder;
          precedent.navigation = haut;
        } else if (retour != null) {
          Navigation veRetour = retour.navigation;
          veRetour.mode = Navigation.Mode.Explicit;
          veRetour.selectOnUp = regarder;
          retour.navigation = veRetour;
        }
        precedent = regarder;
      }
    }
    public void Fermer() {
      UI2Menus.CloseTop();
    }
    /// <summary>
    /// Cancel closes the screen only in play mode, and only while it is open and the top menu.
    /// </summary>
    void Update() {
      if (!Application.isPlaying || !IsOpen || !IsTopMenu()) {
        return;
      }
      if (ReadCancelDown()) {
        Fermer();
      }
    }
    static void SetTexte(TextMeshProUGUI cible, string terme, string repli, string langue) {
      if (cible != null) {
        cible.text = UI2Strings.Resolve(terme, langue, repli);
      }
    }
    /// <summary>
    /// The back button's up link is cleared so that it never points to a destroyed row.
    /// </summary>
    void Vider() {
      for (int i = 0; i < rangees.Count; i++) {
        DetruireBrique(rangees[i]);
      }
      rangees.Clear();
      if (enTete != null) {
        enTete.SetActive(false);
      }
      Selectable retour = promptRetour != null ? promptRetour.GetComponent<Selectable>() : null;
      if (retour != null && retour.navigation.selectOnUp != null) {
        Navigation navigation = retour.navigation;
        navigation.selectOnUp = null;
        retour.navigation = navigation;
      }
    }
    static void DetruireBrique(GameObject brique) {
      if (brique == null) {
        return;
      }
      // Destroy is used in play mode, while edit mode needs DestroyImmediate.
      if (Application.isPlaying) {
        Destroy(brique);
      } else {
        DestroyImmediate(brique);
      }
    }
    /// <summary>
    /// A failure to apply labels is logged rather than thrown, so one row cannot stop the others
    /// from being built.
    /// </summary>
    void PreparerBriqueNee(GameObject brique) {
      if (brique == null) {
        return;
      }
      try {
        UI2Strings.Apply(brique);
      } catch (System.Exception exception) {
        Debug.LogWarning("[BBBUI2] UI2_REPLAYS_LIBELLES " + exception.GetType().Name, this);
      }
    }
    void RealignerLesEnfantsNes() {
      try {
        UI2Bootstrap.AlignScreenLayerAtOpen(this);
      } catch (System.Exception exception) {
        Debug.LogWarning("[BBBUI2] UI2_REPLAYS_LAYER " + exception.GetType().Name, this);
      }
    }
  }
}
