/*
 * Lays out a vertically scrolling grid of cards grouped into sections, keeps only the cards near
 * the window alive through a recycled pool, and pins a header above each section. Lier stores the
 * source and card size, and Reconstruire turns the window width and the source's sections into
 * cell positions, row tops and section spans, then bounds the scroller and places the focus.
 * LateUpdate calls Disposer whenever the scroller moves or a repaint is pending. Disposer lends
 * pool cards to cells inside a margin band, sets their visibility and hit-testing, and records
 * per-section data that PoserLesEntetes uses to place headers. Drag, wheel and DeplacerLeFocus
 * drive the shared UI2Defilement1D, whose snap points are the row tops. The preheating methods
 * create and cycle cards and headers ahead of time, in batches or within a time budget.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2GrilleToutVoir : UI2ListeDeVitrine,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        /// <summary>
        /// Besides touch, this also decides whether DeplacerLeFocus reports each focus move to the
        /// source and whether moving down past the last row may leave for voisinBas.
        /// </summary>
        [Tooltip("Mode PANNEAU (vitrine B) : toucher une carte la valide (`CarteValidee`), le focus la désigne "
               + "(`CarteCentree`). Faux : « Tout voir », toucher une carte la montre dans la vitrine.")]
        public bool toucherValide;

        /// <summary>
        /// Used both between columns and between rows, and it sets the step of one wheel notch.
        /// </summary>
        [Tooltip("L'écart entre deux cartes ; la hauteur d'une rangée d'en-tête.")]
        public float ecart = 18f;

        /// <summary>
        /// Vertical space reserved above each section's first row; it also offsets sticky headers
        /// and the margin AmenerEnVue keeps above a focused card.
        /// </summary>
        public float hauteurDEntete = 40f;
        [Tooltip("La sortie de la région vers le bas (la fiche).")]
        public Selectable voisinBas;

        /// <summary>
        /// When true, a header whose top has scrolled above the window stays in view, pushed by its
        /// own cards and by the next section.
        /// </summary>
        [NonSerialized] public bool entetesCollants = true;
        [Tooltip("La fenêtre (la grille défile dedans) et le parent des cartes.")]
        public RectTransform fenetre;
        public RectTransform contenu;
        public GameObject modeleDeCarte;
        [Tooltip("Le modèle d'un en-tête de section (glyphe + libellé), inactif.")]
        public RectTransform modeleDEntete;
        /// <summary>
        /// Extra layout space below each header, added to hauteurDEntete in Reconstruire; zero
        /// unless set from code.
        /// </summary>
        [NonSerialized] public float airSousLEntete;

        /// <summary>
        /// Offset added to every card's and header's local Y in Disposer; the scroll maximum adds
        /// twice this so the last row keeps the same gap at the bottom. Reconstruire resets it to
        /// 24.
        /// </summary>
        private float jourDesRangees = 24f;
        /// <summary>
        /// Reused buffer for TenirLesCiblesDeLaTete so no list is allocated each frame; it is
        /// cleared after each use.
        /// </summary>
        private readonly List<Selectable> ciblesDeLaTete = new List<Selectable>(8);

        public int Colonnes { get { return colonnes; } }
        public override int Nombre { get { return cellules.Count; } }
        public UI2Defilement1D Defilement { get { return defilement; } }
        [Tooltip("La sortie de la région vers le haut (la rangée des filtres).")]
        public Selectable voisinHaut;

        /// <summary>
        /// Falls back to this component's own RectTransform when no window is assigned.
        /// </summary>
        RectTransform Fenetre
        {
            get { return fenetre != null ? fenetre : (RectTransform)transform; }
        }

        /// <summary>
        /// Target when moving left from a focus index that is a multiple of colonnes.
        /// </summary>
        [NonSerialized] public Selectable voisinGauche;

        /// <summary>
        /// Opt-in: only when true does a change of window height re-bound the scroller.
        /// </summary>
        [NonSerialized] public bool suitLaHauteurDeLaFenetre;

        UI2Defilement1D defilement = new UI2Defilement1D();
        /// <summary>
        /// One entry per logical card index; y is the card centre measured downward from the
        /// content top, in the same units as the scroll position.
        /// </summary>
        readonly List<Cellule> cellules = new List<Cellule>();
        /// <summary>
        /// Top of each section header and each card row, in layout order; PointDArret snaps to the
        /// nearest of these.
        /// </summary>
        readonly List<float> rangees = new List<float>();
        /// <summary>
        /// The card pool; a card whose index is -1 is free and may be lent to any cell.
        /// </summary>
        readonly List<Carte> reserve = new List<Carte>();
        readonly List<Entete> entetes = new List<Entete>();
        /// <summary>
        /// Each section's top y and fin, the y where the next section starts; the last section
        /// keeps float.MaxValue.
        /// </summary>
        readonly List<EnteteDeSection> enTetesDeSection = new List<EnteteDeSection>();
        Vector2 tailleDesCartes = UI2Clair.Vitrine.CarteGrillePc;
        int colonnes = 1;
        float hauteurContenu;
        UI2ISourceDeBande source;
        /// <summary>
        /// Logical index of the focused card, clamped wherever it is read.
        /// </summary>
        int focus = -1;
        bool aRepeindre;
        /// <summary>
        /// Cursor into reserve for RoderDesCartes: the pool entries below it have already been
        /// visited.
        /// </summary>
        int cartesRodees;

        /// <summary>Lie la grille à sa source et à la taille de ses cartes.</summary>
        public void Lier(UI2ISourceDeBande s, Vector2 taille)
        {
            // Only stores state and installs the snap delegate; nothing is laid out until
            // Reconstruire runs.
            source = s;
            tailleDesCartes = taille;
            defilement.PointDArret = PointDArret;
        }

        /// <summary>Le nombre de colonnes pour une fenêtre donnée — au moins une.</summary>
        public static int ColonnesPour(float largeur, float carte, float ecartEntreCartes)
        {
            // Example: width 1000, card 200, gap 18 gives floor(1018 / 218) = 4 columns (4·200 +
            // 3·18 = 854 fits, 5 would need 1072). The divisor is kept at least 1 so a zero-width
            // card cannot divide by zero.
            return Mathf.Max(1, Mathf.FloorToInt((largeur + ecartEntreCartes) / Mathf.Max(1f, carte + ecartEntreCartes)));
        }

        /// <summary>Reconstruit la disposition — cartes, rangées et en-têtes de section ; la fenêtre se pose sur l'index visé.</summary>
        public void Reconstruire(Vector2 taille, int indexVise)
        {
            tailleDesCartes = taille;
            cellules.Clear();
            rangees.Clear();
            enTetesDeSection.Clear();
            // Columns are centred on the window: with 4 columns of 200 and a gap of 18, totalW =
            // 854 and the first centre x0 = -427 + 100 = -327.
            float fw = Mathf.Max(1f, Fenetre.rect.width);
            colonnes = ColonnesPour(fw, tailleDesCartes.x, ecart);
            float totalW = colonnes * tailleDesCartes.x + (colonnes - 1) * ecart;
            float x0 = -totalW * 0.5f + tailleDesCartes.x * 0.5f;
            bordGaucheDesColonnes = -totalW * 0.5f;
            int n = source != null ? source.NombreDeCartes : 0;
            float y = 0f;
            int dansLaRangee = 0;
            int sectionCourante = int.MinValue;
            int rangeeCourante = -1;
            int enteteCourant = -1;
            for (int i = 0; i < n; i++)
            {
                // A section change closes any partial row, ends the previous section's span, and
                // for a non-negative section opens a header with its own snap point; a negative
                // section gets no header.
                int s = source.SectionDe(i);
                if (s != sectionCourante)
                {
                    if (dansLaRangee > 0) { y += tailleDesCartes.y + ecart; dansLaRangee = 0; }
                    if (enTetesDeSection.Count > 0)
                    {
                        EnteteDeSection e = enTetesDeSection[enTetesDeSection.Count - 1];
                        e.fin = y;
                        enTetesDeSection[enTetesDeSection.Count - 1] = e;
                    }
                    if (s >= 0)
                    {
                        enTetesDeSection.Add(new EnteteDeSection { section = s, y = y, fin = float.MaxValue });
                        rangees.Add(y);
                        y += hauteurDEntete + airSousLEntete;
                    }
                    enteteCourant = s >= 0 ? enTetesDeSection.Count - 1 : -1;
                    sectionCourante = s;
                }
                // Each new row records its top as a snap point, and rangeeCourante indexes rows
                // across all sections.
                if (dansLaRangee == 0) { rangees.Add(y); rangeeCourante++; }
                cellules.Add(new Cellule { x = x0 + dansLaRangee * (tailleDesCartes.x + ecart), y = y + tailleDesCartes.y * 0.5f, rangee = rangeeCourante, entete = enteteCourant });
                dansLaRangee++;
                if (dansLaRangee >= colonnes) { dansLaRangee = 0; y += tailleDesCartes.y + ecart; }
            }
            // A partial last row adds only the card height; a full last row has already advanced y
            // by height plus gap.
            if (dansLaRangee > 0) y += tailleDesCartes.y;
            hauteurContenu = y;
            float hauteurFenetreCourante = Fenetre.rect.height;
            // Recorded so OnRectTransformDimensionsChange can tell real height changes apart; it
            // stays -1 until the first rebuild.
            hauteurBornee = hauteurFenetreCourante;
            jourDesRangees = 24f;
            AssurerLeMasque();
            // Example: content 2000, window 800 and the default offset of 24 give a maximum of
            // 2000 - 800 + 48 = 1248.
            defilement.Borner(0f, Mathf.Max(0f, hauteurContenu - hauteurFenetreCourante + 2f * jourDesRangees));
            // Unlinking every pool card makes the next Disposer treat each as new, so all are
            // repainted and resized to the new card size.
            foreach (Carte c in reserve) { c.index = -1; c.rect.sizeDelta = tailleDesCartes; }
            focus = Mathf.Clamp(indexVise, 0, Mathf.Max(0, n - 1));
            // Puts the focused card's top 30% of the window height below the window top, snapped
            // to the nearest row; with no cards the position is 0.
            defilement.Poser(n > 0 ? PointDArret(cellules[focus].y - tailleDesCartes.y * 0.5f - hauteurFenetreCourante * 0.3f) : 0f);
            Disposer(true);
        }

        /// <summary>
        /// Scratch list handed to UI2DecoupeDouce.AssurerSur so it can gather graphics without
        /// allocating.
        /// </summary>
        readonly List<UnityEngine.UI.MaskableGraphic> tamponDesGraphiques = new List<UnityEngine.UI.MaskableGraphic>(16);

        /// <summary>
        /// Le jour laissé au repos en haut et en bas d'une grille bornée, à la ligne près.
        /// </summary>
        public static float JourDeRepos(float fenetre, float rangee, float ecartEntreRangees)
        {
            // Example: window 800, row 200, gap 18 gives 3 rows and 800 - 636 = 164 spare, so 82
            // at each end. With window 650 the spare 14 halves to 7, under 8% of a row, so one
            // more row's worth is added and each end gets (14 + 218) / 2 = 116.
            rangee = Mathf.Max(1f, rangee);
            int lignes = Mathf.Max(
                1, Mathf.FloorToInt((fenetre + ecartEntreRangees) / (rangee + ecartEntreRangees)));
            float jour = fenetre - (lignes * rangee + (lignes - 1) * ecartEntreRangees);
            if (lignes > 1 && jour * 0.5f < 0.08f * rangee)
                jour += rangee + ecartEntreRangees;
            return Mathf.Max(1f, jour * 0.5f);
        }

        /// <summary>
        /// Le masque de la fenêtre, adouci en haut et en bas.
        /// </summary>
        void AssurerLeMasque()
        {
            RectTransform fen = Fenetre;
            // The mask is found or added once and then cached.
            if (masque == null)
            {
                masque = fen.GetComponent<RectMask2D>();
                if (masque == null) masque = fen.gameObject.AddComponent<RectMask2D>();
            }
            // La douceur en pixels, d'après l'échelle du canvas racine ; bornée.
            Canvas canvasFen = fen.GetComponentInParent<Canvas>();
            // Example: scale 1 gives a softness of 24 pixels, scale 2 gives 16, and scale 0.5
            // would give 64 but is capped at 24.
            float echelleDuCanvas = canvasFen != null ? Mathf.Max(0.01f, canvasFen.rootCanvas.scaleFactor) : 1f;
            int douceur = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(24f, 32f / echelleDuCanvas)));
            // Written only when it differs, so the mask is not marked dirty every frame.
            if (masque.softness.y != douceur || masque.softness.x != 0)
                masque.softness = new Vector2Int(0, douceur);
        }

        /// <summary>La part d'une carte en travers d'une fenêtre, de 0 à 1.</summary>
        public static float PartVisible(float debut, float fin, float fenetre)
        {
            // Example: a card from -50 to 150 in an 800 window shows 150 of 200, so 0.75. The 0.01
            // floor avoids dividing by zero for a flat span.
            float epaisseur = Mathf.Max(0.01f, fin - debut);
            float visible = Mathf.Min(fin, fenetre) - Mathf.Max(debut, 0f);
            return Mathf.Clamp01(visible / epaisseur);
        }

        /// <summary>Repeint les cartes logées — après chauffe ou relecture, sans changer leur place.</summary>
        public override void Rafraichir()
        {
            // Only cards currently lent to a valid cell are repainted; free cards keep whatever
            // they last showed.
            foreach (Carte c in reserve)
                if (c.index >= 0 && c.index < cellules.Count && source != null) source.PeindreLaCarte(c.objet, c.index);
        }

        /// <summary>
        /// Returns the row or header top nearest to position, keeping the earlier one on a tie,
        /// then clamps it into the scroller's bounds; with no rows it returns 0.
        /// </summary>
        float PointDArret(float position)
        {
            if (rangees.Count == 0) return 0f;
            float meilleur = rangees[0];
            float meilleure = Mathf.Abs(position - meilleur);
            for (int i = 1; i < rangees.Count; i++)
            {
                float d = Mathf.Abs(position - rangees[i]);
                if (d < meilleure) { meilleure = d; meilleur = rangees[i]; }
            }
            return Mathf.Clamp(meilleur, defilement.Min, defilement.Max);
        }

        void OnEnable()
        {
            // Forces one layout pass on the next LateUpdate after the grid is enabled again.
            aRepeindre = true;
        }

        /// <summary>
        /// Prendre and Rendre are paired over the component's lifetime.
        /// </summary>
        void Awake() { UI2CopiesDeDecoupeDouce.Prendre(); }
        void OnDestroy() { UI2CopiesDeDecoupeDouce.Rendre(); }

        /// <summary>
        /// Suit la hauteur de la fenêtre : les bornes du défilement se recalculent et la grille se repeint.
        /// </summary>
        void OnRectTransformDimensionsChange()
        {
            // Ignored unless opted in, before the first Reconstruire (hauteurBornee is still -1),
            // or with no explicit window.
            if (!suitLaHauteurDeLaFenetre || hauteurBornee < 0f || fenetre == null) return;
            float hauteur = Fenetre.rect.height;
            // Changes under half a unit are ignored so layout jitter does not cause repaints.
            if (Mathf.Abs(hauteur - hauteurBornee) < 0.5f) return;
            hauteurBornee = hauteur;
            defilement.Borner(0f, Mathf.Max(0f, hauteurContenu - hauteur + 2f * jourDesRangees));
            aRepeindre = true;
            // Nul `Disposer` ici : le `LateUpdate` repeint sur `aRepeindre`.
        }

        void LateUpdate()
        {
            // Disposer runs when Avancer reports true, while a drag is under way, or when a
            // repaint is pending; otherwise the cards stay as they are.
            if (defilement.Avancer(Time.unscaledDeltaTime) || defilement.EnGlisse || aRepeindre)
                Disposer(false);
            TenirLesCiblesDeLaTete();
        }

        /// <summary>
        /// Garde les cibles de la tête au-dessus du bord haut de la grille, à chaque frame.
        /// </summary>
        void TenirLesCiblesDeLaTete()
        {
            // The window's top edge is taken in world space and then converted into each target's
            // local space, so targets nested at any depth get a comparable limit.
            if (tete == null || !tete.gameObject.activeInHierarchy) return;
            RectTransform zone = Fenetre;
            Vector3 bordHaut = zone.TransformPoint(new Vector3(0f, zone.rect.yMax, 0f));
            tete.GetComponentsInChildren(false, ciblesDeLaTete);
            for (int i = 0; i < ciblesDeLaTete.Count; i++)
            {
                Selectable cible = ciblesDeLaTete[i];
                if (cible != null) UI2VarianteCompacte.AssurerLaCibleAuDessus(
                    cible, cible.transform.InverseTransformPoint(bordHaut).y);
            }
            ciblesDeLaTete.Clear();
        }

        [Tooltip("La tête au-dessus de la grille (filtres, entrées de l'Atelier) : au téléphone, ses zones au doigt ne descendent jamais sur la première rangée.")]
        public RectTransform tete;

        /// <summary>
        /// Card slots, header data and free cards are all rebuilt from scratch on each pass.
        /// </summary>
        void Disposer(bool forcerLaPeinture)
        {
            aRepeindre = false;
            float fenetre = Mathf.Max(1f, Fenetre.rect.height);
            float position = defilement.Position;
            // Cells are kept within one card height beyond either window edge, so cards exist
            // slightly before they scroll into view.
            float yMin = position - tailleDesCartes.y;
            float yMax = position + fenetre + tailleDesCartes.y;
            float gauche = jourDesRangees;
            AssurerLeMasque();
            opaciteDesEntetes.Clear(); hautVisibleDesEntetes.Clear();
            for (int i = 0; i < enTetesDeSection.Count; i++) { opaciteDesEntetes.Add(0f); hautVisibleDesEntetes.Add(float.MaxValue); }
            tamponLibres.Clear();
            // A card is freed when its index is invalid or its cell has left the band; the cards
            // that stay keep their content and are not repainted.
            foreach (Carte c in reserve)
                if (c.index < 0 || c.index >= cellules.Count || cellules[c.index].y < yMin || cellules[c.index].y > yMax)
                { c.index = -1; tamponLibres.Add(c); }
            for (int i = 0; i < cellules.Count; i++)
            {
                Cellule cel = cellules[i];
                if (cel.y < yMin || cel.y > yMax) continue;
                Carte dejaLogee = null;
                // Linear search of the pool for a card already lent to this cell.
                foreach (Carte c in reserve) if (c.index == i) { dejaLogee = c; break; }
                if (dejaLogee == null)
                {
                    // The last free card is reused before a new one is created; if neither is
                    // possible (no template or no content parent) the pass stops placing the
                    // remaining cells.
                    dejaLogee = tamponLibres.Count > 0 ? tamponLibres[tamponLibres.Count - 1] : NouvelleCarte();
                    if (dejaLogee == null) break;
                    tamponLibres.Remove(dejaLogee);
                    dejaLogee.index = i;
                    if (!dejaLogee.objet.activeSelf) dejaLogee.objet.SetActive(true);
                    if (source != null) source.PeindreLaCarte(dejaLogee.objet, i);
                    UI2DecoupeDouce.AssurerSur(dejaLogee.objet, tamponDesGraphiques);
                }
                else if (forcerLaPeinture)
                {
                    if (source != null) source.PeindreLaCarte(dejaLogee.objet, i);
                    UI2DecoupeDouce.AssurerSur(dejaLogee.objet, tamponDesGraphiques);
                }
                // Distance of the card centre below the window top. The anchors are centred, so
                // with window 800 and localY 124 the card sits at y = 400 - 124 = 276.
                float localY = cel.y - position + gauche;
                dejaLogee.rect.anchoredPosition = new Vector2(cel.x, fenetre * 0.5f - localY);
                float haut = localY - tailleDesCartes.y * 0.5f;
                float visible = PartVisible(haut, haut + tailleDesCartes.y, fenetre);
                // A card is shown fully or not at all; the soft mask handles the fade at the
                // edges.
                dejaLogee.groupe.alpha = visible > 0f ? 1f : 0f;
                bool actable = visible >= 0.5f; // une carte mordue par le bord ne se choisit pas.
                // A card whose top is at or below the window top (with half a unit of tolerance)
                // keeps its section header visible even when less than half of it shows.
                bool etqVisible = visible > 0f && haut >= -0.5f;
                if (cel.entete >= 0 && cel.entete < opaciteDesEntetes.Count && (actable || etqVisible))
                {
                    opaciteDesEntetes[cel.entete] = 1f;
                    // Keeps the topmost visible card top for each section; PoserLesEntetes uses it
                    // to slide a sticky header down onto its cards.
                    hautVisibleDesEntetes[cel.entete] = Mathf.Min(hautVisibleDesEntetes[cel.entete], haut);
                }
                dejaLogee.groupe.blocksRaycasts = actable;
                dejaLogee.groupe.interactable = actable;
            }
            // Free cards are hidden only after every cell has had its chance to claim one.
            foreach (Carte c in tamponLibres) if (c.objet.activeSelf) c.objet.SetActive(false);
            PoserLesEntetes(position, fenetre);
        }

        void PoserLesEntetes(float position, float fenetreH)
        {
            // v counts the header pool slots used this pass; sections are drawn into slots in
            // order, so a slot may change section from one pass to the next.
            int v = 0;
            for (int i = 0; modeleDEntete != null && source != null && i < enTetesDeSection.Count; i++)
            {
                EnteteDeSection e = enTetesDeSection[i];
                float opaciteCible = i < opaciteDesEntetes.Count ? opaciteDesEntetes[i] : 0f;
                // Sections that lie entirely outside the window, or that have no card visible in
                // this pass, get no header.
                if (e.fin < position || e.y > position + fenetreH || opaciteCible <= 0f) continue;
                float localY = e.y - position + jourDesRangees;
                if (!entetesCollants && localY < -hauteurDEntete) continue;
                Entete en = EnteteNumero(v++);
                if (en.groupe != null && !Mathf.Approximately(en.groupe.alpha, opaciteCible)) en.groupe.alpha = opaciteCible;
                // Label and glyph are fetched only when the slot changes section, since the slot
                // caches its section.
                if (en.section != e.section)
                {
                    en.section = e.section;
                    Sprite glyphe;
                    string libelle = source.LibelleDeSection(e.section, out glyphe);
                    en.libelle.text = libelle ?? string.Empty;
                    if (en.glyphe != null) { en.glyphe.sprite = glyphe; en.glyphe.enabled = glyphe != null; }
                    EpouserLeTexte(en.rect, en.libelle);
                }
                localY = e.y - position + jourDesRangees;
                // Example: with the header at 40 and its topmost visible card top at 100, the
                // header sits at 60; with the card top at 30 it clamps to 0.
                if (localY < 0f && entetesCollants)
                {
                    float haut = i < hautVisibleDesEntetes.Count ? hautVisibleDesEntetes[i] : float.MaxValue;
                    localY = haut < float.MaxValue ? Mathf.Max(0f, haut - hauteurDEntete) : 0f;
                }
                // Chaque en-tête reste face à sa première rangée même quand l'en-tête suivant la pousse hors champ.
                if (entetesCollants) localY = Mathf.Min(localY, e.fin - position + jourDesRangees - hauteurDEntete);
                // Converts a distance from the window top to the centred anchor; the left pivot
                // plus bordGaucheDesColonnes aligns the header with the first column.
                float yTop = fenetreH * 0.5f - localY - hauteurDEntete * 0.5f;
                en.rect.anchoredPosition = new Vector2(bordGaucheDesColonnes, yTop);
                if (!en.rect.gameObject.activeSelf) en.rect.gameObject.SetActive(true);
                // Moved to the end of the siblings so the header draws over the cards.
                en.rect.SetAsLastSibling();
            }
            for (int i = v; i < entetes.Count; i++)
            {
                // Resetting the section to int.MinValue makes the slot relabel on its next use.
                if (entetes[i].rect.gameObject.activeSelf) entetes[i].rect.gameObject.SetActive(false);
                entetes[i].section = int.MinValue;
            }
        }

        /// <summary>
        /// L'en-tête épousé à son texte, horizontalement.
        /// </summary>
        internal static void EpouserLeTexte(RectTransform pilule, TMPro.TextMeshProUGUI libelle)
        {
            if (pilule == null || libelle == null) return;
            RectTransform rt = libelle.rectTransform;
            // Preferred width of the current text, rounded up to a whole unit.
            float texte = Mathf.Ceil(libelle.GetPreferredValues(libelle.text).x);
            if (Mathf.Abs(rt.sizeDelta.x - texte) > 0.5f)
                rt.sizeDelta = new Vector2(texte, rt.sizeDelta.y);
            // La marge gauche du texte suit son ancrage.
            float gauche = rt.anchorMin.x <= 0.0001f && rt.anchorMax.x <= 0.0001f
                ? rt.anchoredPosition.x - rt.pivot.x * texte : 16f;
            // Example: a left margin of 16 and a text width of 83.2 (rounded to 84) give a width
            // of 16 + 84 + 16 = 116.
            float largeur = Mathf.Ceil(gauche + texte + 16f);
            if (Mathf.Abs(pilule.sizeDelta.x - largeur) > 0.5f)
                pilule.sizeDelta = new Vector2(largeur, pilule.sizeDelta.y);
        }

        /// <summary>Le libellé d'un en-tête, privé de sa localisation automatique : le code le peuple.</summary>
        internal static TMPro.TextMeshProUGUI LibelleDEntete(RectTransform entete)
        {
            TMPro.TextMeshProUGUI t = entete != null
                ? entete.GetComponentInChildren<TMPro.TextMeshProUGUI>(true) : null;
            I2.Loc.Localize loc = t != null ? t.GetComponent<I2.Loc.Localize>() : null;
            // DestroyImmediate removes the localizer at once, so it cannot overwrite text that the
            // code writes later.
            if (loc != null) UnityEngine.Object.DestroyImmediate(loc);
            return t;
        }

        /// <summary>Le k-ème en-tête, fabriqué au besoin depuis le modèle.</summary>
        Entete EnteteNumero(int k)
        {
            // Grows the pool until slot k exists; earlier slots are never rebuilt.
            while (entetes.Count <= k)
            {
                RectTransform nouveau = UnityEngine.Object.Instantiate(modeleDEntete,
                    contenu != null ? contenu : modeleDEntete.parent, false);
                nouveau.name = "Entete" + entetes.Count;
                nouveau.anchorMin = nouveau.anchorMax = new Vector2(0.5f, 0.5f);
                // Centre anchors with a left pivot, matching how PoserLesEntetes places headers
                // from bordGaucheDesColonnes.
                nouveau.pivot = new Vector2(0f, 0.5f);
                CanvasGroup groupeEntete = nouveau.GetComponent<CanvasGroup>();
                if (groupeEntete == null) groupeEntete = nouveau.gameObject.AddComponent<CanvasGroup>();
                // La pilule n'est pas rognée par le masque.
                foreach (UnityEngine.UI.MaskableGraphic g in nouveau.GetComponentsInChildren<UnityEngine.UI.MaskableGraphic>(true))
                    g.maskable = false;
                entetes.Add(new Entete
                {
                    rect = nouveau,
                    libelle = LibelleDEntete(nouveau),
                    glyphe = nouveau.Find("Glyphe") != null ? nouveau.Find("Glyphe").GetComponent<UnityEngine.UI.Image>() : null,
                    groupe = groupeEntete,
                });
            }
            return entetes[k];
        }

        Carte NouvelleCarte()
        {
            // Returns null without a template or content parent; Disposer and Prechauffer then
            // stop creating cards.
            if (modeleDeCarte == null || contenu == null) return null;
            GameObject instance = UnityEngine.Object.Instantiate(modeleDeCarte, contenu, false);
            instance.name = "Carte" + reserve.Count;
            UI2DecoupeDouce.AssurerSur(instance, tamponDesGraphiques);
            Carte c = new Carte { objet = instance, rect = (RectTransform)instance.transform };
            c.rect.anchorMin = c.rect.anchorMax = new Vector2(0.5f, 0.5f);
            c.rect.pivot = new Vector2(0.5f, 0.5f);
            c.rect.sizeDelta = tailleDesCartes;
            c.groupe = instance.GetComponent<CanvasGroup>();
            if (c.groupe == null) c.groupe = instance.AddComponent<CanvasGroup>();
            c.entree = instance.GetComponent<Selectable>();
            // Unity's automatic navigation is turned off on the card; DeplacerLeFocus moves focus
            // between cards instead.
            if (c.entree != null) { Navigation nav = c.entree.navigation; nav.mode = Navigation.Mode.None; c.entree.navigation = nav; }
            UI2CarteDeGrille cliquable = instance.GetComponent<UI2CarteDeGrille>();
            if (cliquable == null) cliquable = instance.AddComponent<UI2CarteDeGrille>();
            // The added UI2CarteDeGrille gets a reference back to this grid and to the card's
            // RectTransform.
            cliquable.grille = this;
            cliquable.carte = c.rect;
            // New cards start inactive and free (index -1) until Disposer lends them to a cell.
            instance.SetActive(false);
            reserve.Add(c);
            return c;
        }

        /// <summary>L'index logique d'une carte de la réserve ; -1 si elle n'en vient pas.</summary>
        internal int IndexDeLaCarte(RectTransform carte)
        {
            // Returns -1 both for a card from another pool and for a pooled card that is currently
            // free.
            foreach (Carte c in reserve) if (c.rect == carte) return c.index;
            return -1;
        }

        /// <summary>Le toucher d'une carte : la validée en vitrine, la montrée dans la vitrine en « Tout voir ».</summary>
        public void Choisir(int index)
        {
            // Out-of-range indices are ignored. In panel mode the focus moves without scrolling;
            // otherwise only the source is told.
            if (index < 0 || index >= cellules.Count) return;
            if (toucherValide)
            {
                focus = index;
                source?.CarteValidee(index);
                return;
            }
            source?.CarteCentree(index, true);
        }

        /// <summary>L'index de la carte en focus.</summary>
        public override int IndexCentre { get { return cellules.Count > 0 ? Mathf.Clamp(focus, 0, cellules.Count - 1) : -1; } }

        /// <summary>Les cartes déjà nées, disponibles ou non.</summary>
        public override int CartesNees { get { return reserve.Count; } }

        /// <summary>Lie la grille à sa source.</summary>
        public override void Lier(UI2ISourceDeBande s) { Lier(s, s != null ? s.TailleDesCartes : tailleDesCartes); }

        /// <summary>Reconstruit la disposition ; anime est sans objet ici.</summary>
        public override void Reconstruire(int index, bool anime) { Reconstruire(source != null ? source.TailleDesCartes : tailleDesCartes, index); }

        /// <summary>Met la carte en focus et en vue, puis le signale à la source.</summary>
        public override void Centrer(int index, bool anime, bool parGeste)
        {
            // Does nothing on an empty grid; otherwise it scrolls toward the card, lays out at
            // once, then reports the clamped index.
            int n = cellules.Count;
            if (n == 0) return;
            focus = Mathf.Clamp(index, 0, n - 1);
            AmenerEnVue(anime);
            Disposer(false);
            source?.CarteCentree(focus, parGeste);
        }

        /// <summary>La carte logée à l'index donné, si active.</summary>
        public override GameObject CarteDe(int index)
        {
            foreach (Carte c in reserve) if (c.index == index && c.objet.activeSelf) return c.objet;
            return null;
        }

        /// <summary>La cible de sélection du centre.</summary>
        public override Selectable EntreeDuCentre() { return EntreeEnFocus(); }

        /// <summary>Crée des cartes inactives jusqu'à la cible ou le lot ; le surplus attend la prochaine frame.</summary>
        public override int Prechauffer(int voulues, int lot)
        {
            // At most lot cards are made per call; the return value is how many of voulues remain
            // to be created.
            for (int i = 0; reserve.Count < voulues && i < lot; i++)
            {
                Carte c = NouvelleCarte();
                if (c == null) break;
                UI2CarteDeVitrine vitrine = c.objet.GetComponent<UI2CarteDeVitrine>();
                // Cards carrying UI2CarteDeVitrine also warm their art and refresh the soft-clip
                // setup afterward.
                if (vitrine != null) { vitrine.PrechaufferLArt(); UI2DecoupeDouce.AssurerSur(c.objet, tamponDesGraphiques); }
            }
            return Mathf.Max(0, voulues - reserve.Count);
        }

        /// <summary>Le nombre de rangées à loger pour une fenêtre, deux hauteurs de carte de marge comprises.</summary>
        public static int RangeesDUneFenetre(float fenetreH, float carteH, float ecartEntreCartes)
        {
            // Example: window 800, card 200, gap 18 gives floor((800 + 400) / 218) + 1 = 5 + 1 = 6
            // rows.
            float pas = Mathf.Max(1f, carteH + ecartEntreCartes);
            return Mathf.Max(1, Mathf.FloorToInt((Mathf.Max(0f, fenetreH) + 2f * Mathf.Max(0f, carteH)) / pas) + 1);
        }

        /// <summary>Le nombre de cartes d'une fenêtre : les colonnes fois les rangées.</summary>
        public static int CartesDUneFenetre(Vector2 fenetre, Vector2 carte, float ecartEntreCartes)
        {
            return ColonnesPour(fenetre.x, carte.x, ecartEntreCartes) * RangeesDUneFenetre(fenetre.y, carte.y, ecartEntreCartes);
        }

        /// <summary>Les cartes et les pilules nécessaires pour qu'une rangée se pose aussitôt, sans blanc.</summary>
        public int PrechaufferLaFenetre(Vector2 taille, int lot)
        {
            Rect fen = Fenetre.rect;
            // Returns 0 before the window has a size or when the template or content parent is
            // missing.
            if (fen.width <= 1f || fen.height <= 1f || modeleDeCarte == null || contenu == null) return 0; // pas encore disposé.
            // The card size is adopted only while the pool is empty, so existing cards are never
            // resized here.
            if (reserve.Count == 0) tailleDesCartes = taille; // avant toute carte, la taille demandée fait foi.
            int rangees = RangeesDUneFenetre(fen.height, taille.y, ecart);
            int voulues = ColonnesPour(fen.width, taille.x, ecart) * rangees;
            // All cards come first; while any remain, the call returns how many are still missing.
            int restantCartes = Prechauffer(voulues, Mathf.Max(1, lot));
            if (restantCartes > 0) return restantCartes;
            // After the cards, one header per call is created and hidden, up to one per row.
            if (modeleDEntete != null && entetes.Count < rangees)
            {
                Entete rare = EnteteNumero(entetes.Count);
                if (rare.rect.gameObject.activeSelf) rare.rect.gameObject.SetActive(false);
            }
            // Without a header template, headers never count as remaining.
            return modeleDEntete != null ? Mathf.Max(0, rangees - entetes.Count) : 0;
        }

        /// <summary>Les cartes nées encore à rôder.</summary>
        public int CartesARoder { get { return Mathf.Max(0, reserve.Count - cartesRodees); } }

        /// <summary>
        /// Allume et éteint aussitôt chaque carte née encore inactive et libre, dans le budget donné.
        /// </summary>
        public int RoderDesCartes(double budgetMs)
        {
            // Does no work while the grid is inactive and only reports how many cards remain.
            if (!gameObject.activeInHierarchy) return CartesARoder;
            UI2Tranche.Pas budget = new UI2Tranche.Pas(budgetMs);
            while (cartesRodees < reserve.Count && budget.Encore())
            {
                Carte c = reserve[cartesRodees++];
                // Cards already active or lent to a cell are skipped but still advance the cursor,
                // so they are not revisited.
                if (c.objet == null || c.objet.activeSelf || c.index >= 0) continue;
                // Switching the card on and straight off cycles its OnEnable and OnDisable outside
                // the visible layout.
                c.objet.SetActive(true);
                c.objet.SetActive(false);
            }
            return CartesARoder;
        }

        /// <summary>Le nombre d'en-têtes de section nés.</summary>
        public int EntetesNes { get { return entetes.Count; } }

        public override void PoserLesVoisins(Selectable haut, Selectable bas) { voisinHaut = haut; voisinBas = bas; }

        void AmenerEnVue(bool anime)
        {
            // La carte entre sans être coupée, son en-tête compris.
            float fenetre = Fenetre.rect.height;
            // Reads cellules[focus] directly, so it relies on a non-empty grid; Centrer and
            // DeplacerLeFocus return early when empty.
            Cellule cel = cellules[focus];
            float bord = cel.y - tailleDesCartes.y * 0.5f;
            float borbas = cel.y + tailleDesCartes.y * 0.5f;
            // If the card top is within one header height of the destination, the top minus a
            // header height is scrolled to; if the bottom plus twice the row offset passes the
            // window bottom, the bottom is scrolled into view. Both targets are snapped to a row.
            if (bord < defilement.Destination + hauteurDEntete)
                defilement.Aimanter(PointDArret(bord - hauteurDEntete), anime);
            else if (borbas + 2f * jourDesRangees > defilement.Destination + fenetre)
                defilement.Aimanter(PointDArret(borbas + 2f * jourDesRangees - fenetre), anime);
        }

        public void DeplacerLeFocus(int dx, int dy)
        {
            int n = cellules.Count;
            if (n == 0) return;
            // dy moves whole rows of the layout, to the card of the target row nearest in x;
            // beyond the first or last row it clamps to the first or last card.
            int actuelle = Mathf.Clamp(focus, 0, n - 1);
            int rangeeVisee = cellules[actuelle].rangee + dy;
            int derniereRangee = cellules[n - 1].rangee;
            int depart = dy == 0 ? actuelle
                : rangeeVisee < 0 ? 0
                : rangeeVisee > derniereRangee ? n - 1
                : CelluleDansLaRangee(rangeeVisee, cellules[actuelle].x);
            // dx is an offset in index order, so stepping right from the last card of a row lands
            // on the first card of the next row.
            int suivante = Mathf.Clamp(depart + dx, 0, n - 1);
            // Moving up from the first row goes to voisinHaut; moving down past the last row goes
            // to voisinBas only in panel mode.
            if (dy < 0 && rangeeVisee < 0 && UI2NavigationDeSecours.Vivante(voisinHaut))
            { EventSystem.current?.SetSelectedGameObject(voisinHaut.gameObject); return; }
            if (dy > 0 && rangeeVisee > derniereRangee && UI2NavigationDeSecours.Vivante(voisinBas) && toucherValide)
            { EventSystem.current?.SetSelectedGameObject(voisinBas.gameObject); return; }
            else if (dx < 0 && dy == 0 && colonnes > 0 && focus % colonnes == 0 && UI2NavigationDeSecours.Vivante(voisinGauche))
            { EventSystem.current?.SetSelectedGameObject(voisinGauche.gameObject); return; }
            // A move inside the grid scrolls with animation, lays out at once so the target card
            // exists, then selects it.
            focus = suivante;
            AmenerEnVue(true);
            Disposer(false);
            SelectionnerLeFocus();
            // En mode panneau, le focus désigne la carte.
            if (toucherValide) source?.CarteCentree(focus, false);
        }

        int CelluleDansLaRangee(int rangee, float x)
        {
            // Nearest cell in x within the row, keeping the first on a tie; it returns 0 when no
            // cell is in that row.
            int meilleure = 0;
            float ecartMin = float.MaxValue;
            for (int i = 0; i < cellules.Count; i++)
            {
                if (cellules[i].rangee != rangee) continue;
                float d = Mathf.Abs(cellules[i].x - x);
                if (d < ecartMin) { ecartMin = d; meilleure = i; }
            }
            return meilleure;
        }

        public void SelectionnerLeFocus()
        {
            // Selects nothing when the focused cell currently holds no active card.
            foreach (Carte c in reserve)
                if (c.index == focus && c.objet.activeSelf && c.entree != null)
                { EventSystem.current?.SetSelectedGameObject(c.entree.gameObject); return; }
        }

        public Selectable EntreeEnFocus()
        {
            foreach (Carte c in reserve) if (c.index == focus && c.objet.activeSelf) return c.entree;
            return null;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Only the left button starts a drag, and only when there are cards.
            if (eventData.button == PointerEventData.InputButton.Left && cellules.Count > 0) defilement.CommencerAGlisser();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!defilement.EnGlisse) return;
            RectTransform fen = Fenetre;
            // Both the current point and the point one delta earlier are mapped into the window,
            // so the drag distance is in window units; if either mapping fails the event is
            // ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(fen, eventData.position, eventData.pressEventCamera, out Vector2 maintenant)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(fen, eventData.position - eventData.delta, eventData.pressEventCamera, out Vector2 avant))
                return;
            defilement.Glisser(maintenant.y - avant.y, Time.unscaledDeltaTime);
            // Lays out right away so the cards follow the finger within the same frame.
            Disposer(false);
        }

        public void OnEndDrag(PointerEventData eventData) { if (defilement.EnGlisse) defilement.Lacher(); }

        public void OnScroll(PointerEventData eventData)
        {
            // Each wheel event moves one row step (card height plus gap) whatever its magnitude; a
            // positive scroll moves the destination toward the top, and the result is snapped to a
            // row.
            float x = eventData.scrollDelta.y;
            if (Mathf.Abs(x) < 0.01f) return;
            float pas = tailleDesCartes.y + ecart;
            defilement.Aimanter(PointDArret(defilement.Destination - Mathf.Sign(x) * pas), true);
        }
        /// <summary>
        /// x and y give the card centre; entete is the index in enTetesDeSection, or -1 for a
        /// section without a header.
        /// </summary>
        struct Cellule { public float x, y; public int rangee, entete; }
        struct EnteteDeSection { public int section; public float y, fin; }

        /// <summary>
        /// index is the logical cell the card shows, or -1 while it is free.
        /// </summary>
        sealed class Carte { public GameObject objet; public RectTransform rect; public CanvasGroup groupe; public Selectable entree; public int index = -1; }

        /// <summary>
        /// Per-section scratch values rebuilt at the start of each Disposer and read by
        /// PoserLesEntetes.
        /// </summary>
        readonly List<float> opaciteDesEntetes = new List<float>();
        readonly List<float> hautVisibleDesEntetes = new List<float>();

        /// <summary>
        /// section caches which section the slot currently shows; int.MinValue forces a relabel.
        /// </summary>
        sealed class Entete { public RectTransform rect; public TMPro.TextMeshProUGUI libelle; public UnityEngine.UI.Image glyphe; public CanvasGroup groupe; public int section = int.MinValue; }

        /// <summary>
        /// Window height used for the current scroll bounds; -1 means no rebuild has run yet.
        /// </summary>
        [NonSerialized] float hauteurBornee = -1f;
        UnityEngine.UI.RectMask2D masque;

        /// <summary>
        /// Le bord gauche des colonnes : tout en-tête s'y pose, pivot à gauche.
        /// </summary>
        float bordGaucheDesColonnes;

        /// <summary>
        /// Free cards gathered during each Disposer pass; those left unused are deactivated at the
        /// end of the pass.
        /// </summary>
        readonly List<Carte> tamponLibres = new List<Carte>();
    }
}
