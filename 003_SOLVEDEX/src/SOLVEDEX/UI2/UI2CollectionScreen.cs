/*
 * Partial collection screen that runs the showcase view. It can swap the creature stage for a
 * filmed in-game effect card, and it paints the item sheet's source or wearer line with its glyph
 * and tooltips. It also writes the plaque naming the dressed creature, fills the recents strip and
 * applies the panel filters. The effect card and the creature stage trade places: laying out the
 * card hides the stage, and hiding the card shows the stage again. A filter change first rebuilds
 * the article list, then the strip, the looked-at article, the tabs, the recents and the rewards
 * state. The recents hold indices into the article list, so they are repainted after that rebuild.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
    {
        /// <summary>La plaque « Tu habilles le Général ▾ » sous la créature (F2) : elle ouvre la feuille de tes créatures.</summary>
        [Header("Vitrine B (refonte-ui-ux)"), Tooltip("La plaque « Tu habilles le Général ▾ » sous la créature (F2) : elle ouvre la feuille de tes créatures.")]
        public UI2ButtonStyle boutonPlaque;
        /// <summary>
        /// Text of the plaque. PeindreLaPlaque writes either the per-creature line or the
        /// account-wide line into it, and does nothing when it is unassigned.
        /// </summary>
        public TextMeshProUGUI plaqueTexte;
        /// <summary>Le titre « Récents » et ses petites cartes (les derniers objets équipés de la famille).</summary>
        [Tooltip("Le titre « Récents » et ses petites cartes (les derniers objets équipés de la famille).")]
        public TextMeshProUGUI recentsTitre;
        /// <summary>La grille du panneau (trois colonnes au PC, deux au téléphone) : la liste de la vitrine (`bande`).</summary>
        [Tooltip("La grille du panneau (trois colonnes au PC, deux au téléphone) : la liste de la vitrine (`bande`).")]
        public UI2GrilleToutVoir grilleDuPanneau;
        /// <summary>La ligne de la fiche : d'où vient l'objet (F4), ou « Porté par … » (S12 bis) ; son glyphe.</summary>
        [Tooltip("La ligne de la fiche : d'où vient l'objet (F4), ou « Porté par … » (S12 bis) ; son glyphe.")]
        public TextMeshProUGUI ficheSource;
        /// <summary>
        /// Glyph beside the sheet line. PeindreLaLigneDeLaFiche switches it between glypheDePort
        /// and the source glyph, and assigns the sprite only when it differs from the current one.
        /// </summary>
        public Image ficheSourceGlyphe;
        /// <summary>Les glyphes de la ligne de la fiche : la SOURCE (« Passe · palier 10 · piste gratuite ») et le PORT (« Porté par le Général »).</summary>
        [Tooltip(
            "Les glyphes de la ligne de la fiche : la SOURCE (« Passe · palier 10 · piste gratuite ») et le PORT (« Porté par le Général »).")]
        public Sprite glypheDeSource;
        /// <summary>
        /// Shown when the line names who wears the item. It takes precedence over any
        /// source-specific glyph.
        /// </summary>
        [Tooltip(
            "Les glyphes de la ligne de la fiche : la SOURCE (« Passe · palier 10 · piste gratuite ») et le PORT (« Porté par le Général »).")]
        public Sprite glypheDePort;
        /// <summary>
        /// True only while the sheet line is visible and shows a source rather than a wearer. It is
        /// reset to false whenever the line is hidden.
        /// </summary>
        [NonSerialized] private bool ligneEstUneSource;
        /// <summary>L'état de la vitrine à la place de la grille (audit des pavés, 02/11) : son glyphe et son TITRE court ; la ligne est `etatRecompensesTexte`, l'action `boutonReessayer`.</summary>
        [Tooltip(
            "L'état de la vitrine à la place de la grille (audit des pavés, 02/11) : son glyphe et son TITRE court ; la ligne est " +
            "`etatRecompensesTexte`, l'action `boutonReessayer`.")]
        public Image etatRecompensesGlyphe;
        public TextMeshProUGUI etatRecompensesTitre;
        /// <summary>
        /// Current panel filter, changed only through ChoisirLeFiltreDuPanneau while the showcase
        /// is open. GardeParLeFiltre keeps every item for values other than Possedes and
        /// EnBoutique.
        /// </summary>
        [NonSerialized] private UI2CollectionScreen.FiltreDuPanneau filtreDuPanneau;
        /// <summary>Le glyphe de la carte « + Créer » (familles de l'Atelier).</summary>
        [Tooltip("Le glyphe de la carte « + Créer » (familles de l'Atelier).")]
        public Sprite glyphePlus;
        /// <summary>Le « i » au bout de la ligne de la fiche : son infobulle résume la source, son geste ouvre le détail (`UI2Detail`).</summary>
        [Tooltip(
            "Le « i » au bout de la ligne de la fiche : son infobulle résume la source, son geste ouvre le détail (`UI2Detail`).")]
        public UI2ButtonStyle infoDeLaFiche;
        /// <summary>Les sources d'infobulle de la puce de rareté et de la ligne de source (survol au PC).</summary>
        [Tooltip("Les sources d'infobulle de la puce de rareté et de la ligne de source (survol au PC).")]
        public UI2TooltipSource infobulleDeLaRarete, infobulleDeLaSource;
        #region Le vestiaire et la moitié de la grille

        public const string TermeDeLaTraineeDOrigine = "ui2_collection_vide_trainee_disque";

        [NonSerialized] private bool feuilleOuverte;
        [NonSerialized] private SourceDeLaFeuille sourceDeLaFeuille;
        public TextMeshProUGUI titreDeLaFeuille;
        public Sprite monnaieBaps, monnaieCredits;
        [NonSerialized] private GameObject pastilleDesCreations;
        [NonSerialized] private TextMeshProUGUI pastilleDesCreationsTexte;
        [NonSerialized] private int compteurDesCreationsPose;
        /// <summary>
        /// Being static, this value is shared by every instance of the screen and outlives any one
        /// of them.
        /// </summary>
        private static string objetDemande;
        [NonSerialized] private string objetARegarder;
        [NonSerialized] private string familleObjetARegarder;
        [NonSerialized] private int generationObjet;
        [NonSerialized] private bool arriveeDirecte;
        public const string TagRecompenses = "UI2_COLLECTION_RECOMPENSES";
        /// <summary>L'état d'une lecture qui n'a pas abouti (chargement, bientôt, erreur, sans session, famille vide), posé à la place de la bande.</summary>
        [Header("Récompenses — état de la bande et aperçu"), Tooltip(
            "L'état d'une lecture qui n'a pas abouti (chargement, bientôt, erreur, sans session, famille vide), posé à la place de la bande.")]
        public GameObject etatRecompenses;
        public TextMeshProUGUI etatRecompensesTexte;
        public UI2ButtonStyle boutonReessayer;
        /// <summary>REJOUER : relance une apparition, une victoire, une traînée ou une emote jouées sur la créature.</summary>
        [Tooltip("REJOUER : relance une apparition, une victoire, une traînée ou une emote jouées sur la créature.")]
        public UI2ButtonStyle boutonRejouer;
        /// <summary>La bulle d'une emote (modèle d'U3) et la couche qui la porte.</summary>
        [Tooltip("La bulle d'une emote (modèle d'U3) et la couche qui la porte.")]
        public UI2BulleDEmote bulleApercu;
        public RectTransform coucheApercu;
        /// <summary>Le disque du JEU (maillage et matériau du prefab `Disc`) : l'aperçu d'un skin de frisbee le fait passer devant la créature.</summary>
        [Tooltip(
            "Le disque du JEU (maillage et matériau du prefab `Disc`) : l'aperçu d'un skin de frisbee le fait passer devant la créature.")]
        public Mesh disqueMaillage;
        public Material disqueMateriau;
        [NonSerialized] private Groupe groupe;
        /// <summary>
        /// Integer form of the panel filter, kept for the rewards side. It is set together with
        /// filtreDuPanneau in ChoisirLeFiltreDuPanneau.
        /// </summary>
        [NonSerialized] private int filtreRecompenses;
        [NonSerialized] private UI2EditeurDeCarte.Entree regardeeRecompense;
        [NonSerialized] private string idRegardeRecompense;
        [NonSerialized] private bool regardeeAucune;
        [NonSerialized] private bool essaiRecompense;
        [NonSerialized] private int emplacementDeRoue;
        [NonSerialized] private EmpreinteDesRecompenses empreinteRecompenses;
        [NonSerialized] private bool empreinteRecompensesConnue;
        [NonSerialized] private string signatureVitrine;
        /// <summary>
        /// Regular preview player. It is stopped when the effect card takes over the scene.
        /// </summary>
        [NonSerialized] private UI2ApercuDeRecompense apercu;

        /// <summary>
        /// Static like objetDemande, so it is shared across instances of the screen.
        /// </summary>
        private static string familleDemandee;

        [NonSerialized] private Character modeleCadre;
        [NonSerialized] private UI2Tenue tenueCadree;
        [NonSerialized] private bool creationsCadrees;
        [NonSerialized] private int mesuresDuCadrage;
        [NonSerialized] private string familleCadree, cleCadree;
        [NonSerialized] private UnityEngine.Mesh cuissonDuCadrage;

        public const string AuraDeDemonstration = "aura_soft_stars";

        #endregion

        #region collection-refonte — le casier et la vitrine

        /// <summary>
        /// Showcase layout. Its scene rect is where the effect card is created, and it decides how
        /// many recents fit and at what size. It also relays the layout when the recents row
        /// empties or fills.
        /// </summary>
        [Header("collection-refonte — le casier et la vitrine")] public UI2MiseEnPageDeVitrine miseEnPage;
        public UI2DioramaDeVitrine diorama;
        public UI2ListeDeVitrine bande;
        /// <summary>Le repère du plafond de la créature (le haut du panneau de la scène) : son chapeau passe dessous.</summary>
        [Tooltip("Le repère du plafond de la créature (le haut du panneau de la scène) : son chapeau passe dessous.")]
        public RectTransform plafondDeLaScene;
        [Header("collection-refonte — la fiche")] public TextMeshProUGUI ficheNom;
        public Image ficheRarete;
        public TextMeshProUGUI ficheRareteTexte;
        /// <summary>Le gros bouton : ÉQUIPER / ÉQUIPÉ / ACHETER prix / À OBTENIR.</summary>
        [Tooltip("Le gros bouton : ÉQUIPER / ÉQUIPÉ / ACHETER prix / À OBTENIR.")]
        public UI2ButtonStyle boutonUnique;
        /// <summary>Le cintre du gros bouton (ÉQUIPER, ÉQUIPÉ, PLACER) ; la pièce de la monnaie le remplace pour ACHETER.</summary>
        [Tooltip("Le cintre du gros bouton (ÉQUIPER, ÉQUIPÉ, PLACER) ; la pièce de la monnaie le remplace pour ACHETER.")]
        public Image boutonUniqueGlyphe;
        /// <summary>`refonte-ui-ux` (plan § 7) : l'opacité de l'avant-plan de la vitrine — le fondu d'entrée au mouvement réduit.</summary>
        [Tooltip("`refonte-ui-ux` (plan § 7) : l'opacité de l'avant-plan de la vitrine — le fondu d'entrée au mouvement réduit.")]
        public CanvasGroup groupeDeLAvantPlan;
        [Tooltip("La pièce peinte du prix dans le gros bouton (ACHETER).")] public Image boutonUniqueMonnaie;
        [Tooltip("Emotes : les huit emplacements de la roue (où va l'emote choisie).")] public RectTransform ficheRoue;
        [Tooltip("Disque : les deux sous-familles, le skin et la traînée.")] public RectTransform ficheDisque;
        [Header("collection-refonte — la rangée de la bande, le casier, « Tout voir »")] public UI2ButtonStyle boutonToutVoir;
        /// <summary>Le casier : la consigne, et ses entrées de l'Atelier.</summary>
        [Tooltip("Le casier : la consigne, et ses entrées de l'Atelier.")]
        public TextMeshProUGUI consigneCasier;
        public UI2ButtonStyle casierCreees;
        public UI2ButtonStyle casierEnCours, casierCreer;
        public RectTransform panneauToutVoir;
        public CanvasGroup groupeToutVoir;
        public UI2GrilleToutVoir grilleToutVoir;
        public UI2ButtonStyle boutonFermerToutVoir;
        public TextMeshProUGUI compteurToutVoir;
        public UI2ButtonStyle toutVoirCreees, toutVoirEnCours;
        /// <summary>Le glyphe de la carte « sans » (retirer l'objet de l'emplacement).</summary>
        [Tooltip("Le glyphe de la carte « sans » (retirer l'objet de l'emplacement).")]
        public Sprite glypheAucun;
        /// <summary>Le titre : la pilule du PC en haut à gauche, la bande haute au téléphone (« COLLECTION » au casier, « Casier › CHAPEAUX » dans la vitrine).</summary>
        [Tooltip(
            "Le titre : la pilule du PC en haut à gauche, la bande haute au téléphone (« COLLECTION » au casier, « Casier › CHAPEAUX » dans la vitrine).")]
        public TextMeshProUGUI titreDuSousEcran;
        /// <summary>PC : le ‹ de la pilule du titre (le même retour qu'ÉCHAP : « Tout voir », puis la vitrine, puis l'écran). Nul au téléphone (la bande haute a le sien).</summary>
        [Tooltip(
            "PC : le ‹ de la pilule du titre (le même retour qu'ÉCHAP : « Tout voir », puis la vitrine, puis l'écran). " +
            "Nul au téléphone (la bande haute a le sien).")]
        public UI2ButtonStyle boutonRetourDuFil;
        /// <summary>Repli SEULEMENT si le direct casse la porte de fluidité, mesure à l'appui (avenant du Bilan) : les effets filmés en carte.</summary>
        [Tooltip(
            "Repli SEULEMENT si le direct casse la porte de fluidité, mesure à l'appui (avenant du Bilan) : les effets filmés en carte.")]
        public bool effetsFilmesEnRepli;
        /// <summary>
        /// enVitrine gates the filters, the recents and the plaque's family check. The See-all
        /// button is lit only when enVitrine is true and toutVoirOuvert is false.
        /// </summary>
        [NonSerialized] private bool enVitrine, toutVoirOuvert;
        [NonSerialized] private int filtreToutVoir;
        [NonSerialized] private Tween transition, fonduToutVoir;
        /// <summary>
        /// Layout state handed back to miseEnPage.Poser when the recents row changes between empty
        /// and filled.
        /// </summary>
        [NonSerialized] private float etat;
        [NonSerialized] private SourceDeLaGrille sourceDeLaGrille;
        [NonSerialized] private Tween largeurDeLaScene, fonduDeLAvantPlan;
        [NonSerialized] private UI2SourcesDesObjets.IndexDuPasse indexDuPasse;
        public const int SectionPossedes = 0;
        public const int SectionEnBoutique = 1;
        public const int SectionCreesParToi = 2;
        public const int SectionAObtenir = 3;
        public const string JournalDeLaLigneSansPlace = "UI2_LIGNE_DE_SOURCE_SANS_PLACE";
        [NonSerialized] private string derniereLigneSansPlace;
        [NonSerialized] private bool ligneTueeParLIdentite, glypheTuParLIdentite;
        [NonSerialized] private bool identiteEnAttente, boutonDeLIdentiteEnAttente, ajusterDeLIdentiteEnAttente;
        #endregion 

        public const string CatalogName = "UI2CollectionScreen";

        public const string PrefabResourcePath = "UI2/Prefabs/UI2CollectionScreen";

        public UI2CreatureStage vedetteStage;
        public Image vedetteSilhouette;
        /// <summary>Héritage de l'ancienne carte « équipement actuel » : nul dans le prefab du mélange (la fiche porte `ficheNom`).</summary>
        [Tooltip("Héritage de l'ancienne carte « équipement actuel » : nul dans le prefab du mélange (la fiche porte `ficheNom`).")]
        public TextMeshProUGUI objetNom;
        public Image[] objetEtoiles;
        /// <summary>« + Créer » (formulaire de l'Atelier, catégorie ouverte).</summary>
        [Tooltip("« + Créer » (formulaire de l'Atelier, catégorie ouverte).")]
        public UI2ButtonStyle boutonCreer;
        public UI2ButtonStyle chipMesCreations, boutonMesCreations, boutonAjuster;
        private bool mesCreationsSeules;
        public const string TermeAucunChoix = "ui2_collection_aucun_choix";
        public const string RepliAucunChoix = "NONE";

        private UI2Tenue tenueDeLaVitrine;
        public const string RaisonObjetVerrouille = "cosmetic_locked";
        private bool essayageEnCours;
        public RectTransform grille;
        public const int VignettesPrechauffeesMaxi = 48;
        private List<UI2Stubs.Cosmetique> vignettesAPrechauffer;
        private int vignettePrechauffee;
        [NonSerialized] private bool copiesDoucesTenues;
        public const int CartesDeLaReserve = 15;

        /// <summary>
        /// Returns the live list rather than a copy. Its entries are article indices in display
        /// order, and they change every time PeindreLesRecents runs.
        /// </summary>
        public System.Collections.Generic.IList<int> RecentsMontres => indexDesRecents;

        #region B1 — apercu a jouer + eclairage + carte en jeu

        public UI2CarteDEffetEnJeu CarteDEffet => carteDEffet;
        [NonSerialized] private UI2CarteDEffetEnJeu carteDEffet;
        /// <summary>
        /// changementDeLaCarteLie makes the Changement subscription register only once per screen.
        /// carteDEffetPosee is true from the moment the card is laid out until it is hidden.
        /// </summary>
        [NonSerialized] private bool changementDeLaCarteLie, carteDEffetPosee;

        /// <summary>
        /// The card counts as in place only if it was laid out, still exists and still reports that
        /// it occupies its spot. If any of these fails, the creature stage is the one meant to be
        /// showing.
        /// </summary>
        private bool CarteDEffetEnPlace => carteDEffetPosee && carteDEffet != null && carteDEffet.OccupeSaPlace;

        /// <summary>
        /// Tries to replace the creature stage with a filmed effect card for the shown entry, and
        /// returns whether it did. Any card is hidden when there is no entry, the entry is the
        /// empty choice, its key is empty, the kind is not filmed, or there is no scene. Otherwise
        /// the card is created lazily on the scene with the sheet name's font, bound once, and
        /// asked to show the kind and key. Only if it then occupies its place is the preview
        /// stopped and the card laid out.
        /// </summary>
        private bool MontrerLaCarteDEffet(string kind, UI2EditeurDeCarte.Entree montree)
        {
            RectTransform scene = miseEnPage != null ? miseEnPage.scene : null;
            if (montree == null || montree.aucune || string.IsNullOrEmpty(montree.cle)
                || !ApercusEnJeu.EstFilme(kind) || scene == null)
            {
                CacherLaCarteDEffet();
                return false;
            }
            if (carteDEffet == null)
            {
                // Assurer can return nothing. In that case the method returns false without
                // touching the stage.
                carteDEffet = UI2CarteDEffetEnJeu.Assurer(
                    scene, ficheNom != null ? ficheNom.font : null, true);
                if (carteDEffet == null) return false;
            }
            if (!changementDeLaCarteLie)
            {
                // The flag is set before binding, so repeated calls never register the binding
                // twice.
                changementDeLaCarteLie = true;
                // The bind lambda detaches the handler before attaching it, so rebinding never
                // leaves QuandLaCarteDEffetChange subscribed twice. The unbind lambda only
                // detaches it.
                LierEvenement("carte-effet-en-jeu",
                    () => { if (carteDEffet != null) { carteDEffet.Changement -= QuandLaCarteDEffetChange; carteDEffet.Changement += QuandLaCarteDEffetChange; } },
                    () => { if (carteDEffet != null) carteDEffet.Changement -= QuandLaCarteDEffetChange; });
            }
            carteDEffet.Montrer(kind, montree.cle);
            // If the card does not take its place after Montrer, the stage is restored and false
            // is returned.
            if (!carteDEffet.OccupeSaPlace)
            {
                CacherLaCarteDEffet();
                return false;
            }
            // The regular preview stops before the card is laid out, so only one of the two plays.
            if (apercu != null) apercu.Arreter();
            PoserLaCarteDansLaScene();
            // The card receives the layout routine itself together with the scene.
            carteDEffet.SuivreLaMiseEnPage(PoserLaCarteDansLaScene, scene);
            return true;
        }

        /// <summary>
        /// Centres the card in its parent rect with a 56-unit margin on every side and keeps the
        /// card's own proportions. The width is tried first. If the matching height overflows, the
        /// height is capped and the width is recomputed from it. Example: a 600×400 scene gives a
        /// width of 488 and a height cap of 288. If HauteurPour(488) is above 288, the height
        /// becomes 288 and the width becomes LargeurPour(288).
        /// </summary>
        private void PoserLaCarteDansLaScene()
        {
            // Uses the card's actual parent rather than miseEnPage.scene, so the card lays out
            // against the rect it lives in.
            RectTransform scene = carteDEffet != null ? carteDEffet.transform.parent as RectTransform : null;
            if (scene == null) return;
            Rect scn = scene.rect;
            const float marge = 56;
            // Mathf.Max keeps both sizes at least 1 when the scene is smaller than the two
            // margins.
            float largeur = Mathf.Max(1f, scn.width - 2 * marge);
            float hauteur = UI2CarteDEffetEnJeu.HauteurPour(largeur);
            float hauteurMax = Mathf.Max(1f, scn.height - 2 * marge);
            if (hauteur > hauteurMax)
            {
                hauteur = hauteurMax;
                largeur = UI2CarteDEffetEnJeu.LargeurPour(hauteur);
            }
            // The origin is the rect centre minus half the size on each axis, so the card sits
            // exactly centred.
            carteDEffet.Poser(new Rect(scn.center.x - largeur * 0.5f, scn.center.y - hauteur * 0.5f, largeur, hauteur), true);
            carteDEffetPosee = true;
            // The stage is toggled only when its state differs, which avoids needless SetActive
            // calls.
            if (vedetteStage != null && vedetteStage.gameObject.activeSelf) vedetteStage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stops the card if one exists, clears the laid-out flag and shows the creature stage
        /// again. It leaves everything else as is when no card was ever created.
        /// </summary>
        private void CacherLaCarteDEffet()
        {
            if (carteDEffet != null) carteDEffet.Arreter();
            carteDEffetPosee = false;
            if (vedetteStage != null && !vedetteStage.gameObject.activeSelf) vedetteStage.gameObject.SetActive(true);
        }

        /// <summary>
        /// Handler for the card's Changement event. When the card reports that it no longer
        /// occupies its place, the stage comes back. A null card, or one still in place, changes
        /// nothing.
        /// </summary>
        private void QuandLaCarteDEffetChange(UI2CarteDEffetEnJeu carte)
        {
            if (carte != null && !carte.OccupeSaPlace) CacherLaCarteDEffet();
        }

        #endregion
        #region Les infobulles et la plaque
        /// <summary>
        /// Paints the sheet's single line. A non-empty wearer line wins over the source line. The
        /// line shows only for a non-null article with non-empty text. The short and very short
        /// forms are filled for a source and left empty for a wearer line. The info button lights
        /// only for a visible source line with a non-empty detail.
        /// </summary>
        private void PeindreLaLigneDeLaFiche(UI2CollectionScreen.Article article)
        {
            if (ficheSource == null) return;
            bool port = !string.IsNullOrEmpty(LigneDePortCourante);
            string source = port ? LigneDePortCourante : LigneDeSourceCourante;
            bool montree = article != null && !string.IsNullOrEmpty(source);
            if (montree)
            {
                UI2HubScreen.SetText(ficheSource, source);
                texteLongDeLaLigne = source;
                // A missing short form of the source becomes an empty string rather than null.
                texteCourtDeLaLigne = port ? string.Empty : (LigneDeSourceCourteCourante ?? string.Empty);
                texteTresCourtDeLaLigne = port ? string.Empty : (LigneDeSourceTresCourteCourante ?? string.Empty);
                ligneEstUneSource = !port;
                Transform conteneur = ficheSource.transform.parent;
                // When the parent is named Ligne, the whole container is toggled instead of just
                // the text.
                Allumer(conteneur != null && conteneur.name == "Ligne" ? conteneur.gameObject : ficheSource.gameObject, true);
            }
            else
            {
                texteLongDeLaLigne = string.Empty;
                texteCourtDeLaLigne = string.Empty;
                texteTresCourtDeLaLigne = string.Empty;
                ligneEstUneSource = false;
                Transform conteneur = ficheSource.transform.parent;
                Allumer(conteneur != null && conteneur.name == "Ligne" ? conteneur.gameObject : ficheSource.gameObject, false);
            }
            if (ficheSourceGlyphe != null)
            {
                // The glyph is chosen even when the line is hidden. A null choice leaves the
                // previous sprite in place.
                Sprite glyphe = port ? glypheDePort : GlypheDeLaSource();
                if (glyphe != null && ficheSourceGlyphe.sprite != glyphe) ficheSourceGlyphe.sprite = glyphe;
            }
            Allumer(infoDeLaFiche != null ? infoDeLaFiche.gameObject : null, montree && !port && !DetailCourant.Vide);
        }

        /// <summary>
        /// Looks up a source-specific glyph by index into glyphesDeSource. It falls back to
        /// glypheDeSource when the array is missing, the index is negative or past the end, or the
        /// slot is empty. Example: index 2 with a two-slot array falls back.
        /// </summary>
        private Sprite GlypheDeLaSource()
        {
            int index = UI2SourcesDesObjets.IndexDuGlyphe(SourceCourante);
            Sprite specifique = glyphesDeSource != null && index >= 0 && index < glyphesDeSource.Length ? glyphesDeSource[index] : null;
            return specifique != null ? specifique : glypheDeSource;
        }

        /// <summary>
        /// The tooltip delegates read this property on every call, so they show its value at hover
        /// time, not at wiring time.
        /// </summary>
        public UI2Detail DetailCourant { get; private set; }

        /// <summary>
        /// Wires the tooltips to delegates rather than fixed strings. The rarity tooltip reads the
        /// rarity label's current text and a localized scale description. The source-line and
        /// info-button tooltips both read DetailCourant's title term and text. Only the info
        /// button's tooltip gets the detail reader, and pressing that button opens the detail.
        /// </summary>
        private void CablerLesInfobulles()
        {
            if (infobulleDeLaRarete != null)
            {
                infobulleDeLaRarete.LireLeTitre = () => ficheRareteTexte != null ? ((TMPro.TMP_Text)ficheRareteTexte).text : string.Empty;
                infobulleDeLaRarete.LireLaDescription = () => UI2Strings.Resolve("ui2_rarete_echelle", UI2Strings.CurrentLanguageCode(), string.Empty);
            }
            // An empty detail gives an empty title instead of resolving its term.
            Func<string> titre = () => DetailCourant.Vide ? string.Empty : UI2Strings.Resolve(DetailCourant.termeTitre, UI2Strings.CurrentLanguageCode(), string.Empty);
            Func<string> texte = () => DetailCourant.texte;
            Func<UI2Detail> detail = () => DetailCourant;
            UI2TooltipSource info = infoDeLaFiche != null ? infoDeLaFiche.GetComponent<UI2TooltipSource>() : null;
            // Both sources share the same three delegates. A source that is missing is skipped on
            // its own.
            foreach (UI2TooltipSource source in new[] { infobulleDeLaSource, info })
            {
                if (source == null) continue;
                source.LireLeTitre = titre;
                source.LireLaDescription = texte;
                // The hover source's detail reader is set to null, so only the info button can
                // open the full detail.
                source.LireLeDetail = source == info ? detail : null;
            }
            // The press is bound only when the info button carries a tooltip source.
            if (info != null) Lier(Bouton(infoDeLaFiche), () => info.OuvrirLeDetail());

        }

        /// <summary>
        /// Writes either the per-creature plaque with the looked-at creature's name, or the
        /// account-wide line. The account-wide line is used when there is no name. It is also used
        /// when the showcase is open on a family that is neither an accessory family nor the
        /// faceplate kind.
        /// </summary>
        private void PeindreLaPlaque()
        {
            if (plaqueTexte == null) return;
            string code = UI2Strings.CurrentLanguageCode();
            string creature = NomDeLaCreatureRegardee();
            // && binds tighter than ||, so this reads: no name, or (in the showcase, a family
            // open, and not a creature family).
            bool compte = string.IsNullOrEmpty(creature) || enVitrine && familleOuverte >= 0 && !FamilleDeLaCreature(familleOuverte);
            UI2HubScreen.SetText(plaqueTexte, compte
                ? UI2Strings.Resolve("ui2_vitrine_plaque_compte", code, "For all your creatures")
                : UI2Strings.Format("ui2_vitrine_plaque", code, "You're dressing {0}", creature));
        }
        #endregion

        #region La bande de récents
        /// <summary>
        /// Rebuilds indexDesRecents from up to ten recent ids of the current folder. Each id is
        /// mapped to an article index, and duplicates and unknown ids are dropped, up to a cap. The
        /// cards are then lit and painted in order, and any surplus cards are switched off.
        /// Example: eight cards with a layout cap of 6 show at most six recents. Last, the row's
        /// emptiness is pushed to the layout.
        /// </summary>
        private void PeindreLesRecents()
        {
            indexDesRecents.Clear();
            // Families at index 8 and 3 turn the recents row and its title off entirely, and they
            // collect no recents.
            bool echangeAilleurs = enVitrine && familleOuverte == 8;
            bool faceplateAilleurs = enVitrine && familleOuverte == 3;
            if (enVitrine && familleOuverte >= 0 && !echangeAilleurs && !faceplateAilleurs && cartesRecentes != null && cartesRecentes.Length > 0)
            {
                // In rewards mode the recents come from the reward family, otherwise from
                // categorie.
                string dossier = EnModeRecompenses ? FamilleDeRecompense : categorie;
                // Without a layout, the cap is 3 for the compact variant and 6 otherwise. It is
                // never more than the number of cards.
                int montrables = Math.Min(cartesRecentes.Length,
                    miseEnPage != null ? miseEnPage.RecentsMontrables : (UI2VarianteCompacte.EstUneVariante(this) ? 3 : 6));
                // The loop stops as soon as the cap is reached, so the remaining ids of the ten
                // are never looked at.
                foreach (string id in UI2RecentsDeLaCollection.De(dossier, 10))
                {
                    int index = IndexDeLIdentite(id);
                    if (index >= 0 && !indexDesRecents.Contains(index)) indexDesRecents.Add(index);
                    if (indexDesRecents.Count >= montrables) break;
                }
            }
            Vector2 taille = miseEnPage != null ? miseEnPage.TailleDesRecentes : Vector2.zero;
            for (int i = 0; cartesRecentes != null && i < cartesRecentes.Length; i++)
            {
                UI2CarteDeVitrine carte = cartesRecentes[i];
                if (carte == null) continue;
                bool assez = i < indexDesRecents.Count;
                Allumer(carte.gameObject, assez);
                if (!assez) continue;
                // A size is applied only when the layout gives more than one unit on both axes.
                // Otherwise the card keeps its own size.
                if (taille.x > 1f && taille.y > 1f) ((RectTransform)carte.transform).sizeDelta = taille;
                int itemIdx = indexDesRecents[i];
                PeindreUneCarte(carte.gameObject, articles[itemIdx], itemIdx, false);
            }
            // Families 8 and 3 never count as empty, even though they collect no recents.
            bool pasDeRecents = indexDesRecents.Count == 0 && !echangeAilleurs && !faceplateAilleurs;
            Transform rangee = cartesRecentes != null && cartesRecentes.Length > 0 && cartesRecentes[0] != null ? cartesRecentes[0].transform.parent : null;
            Allumer(rangee != null ? rangee.gameObject : null, !echangeAilleurs && !faceplateAilleurs);
            Allumer(recentsTitre != null ? recentsTitre.gameObject : null, !echangeAilleurs && !faceplateAilleurs);
            // The layout is redone only when emptiness flips. -1 is passed as the family outside
            // the showcase.
            if (miseEnPage != null && miseEnPage.recentsVides != pasDeRecents)
            {
                miseEnPage.recentsVides = pasDeRecents;
                miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
            }
        }

        /// <summary>
        /// Returns the first matching article index, or -1 for an empty id or no match. Accessories
        /// compare cosmetic keys ignoring case, and other articles compare entry ids exactly. The
        /// empty-choice article is skipped.
        /// </summary>
        private int IndexDeLIdentite(string id)
        {
            for (int i = 0; !string.IsNullOrEmpty(id) && i < articles.Count; i++)
            {
                Article article = articles[i];
                if (article.aucun) continue;
                if (article.accessoire ? string.Equals(article.cosmetique.cle, id, StringComparison.OrdinalIgnoreCase)
                    : article.entree != null && string.Equals(article.entree.id, id, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>
        /// rang is a position in the visible strip, translated through indexDesRecents into an
        /// article index. Out-of-range ranks do nothing.
        /// </summary>
        public void ToucherLeRecent(int rang)
        {
            if (rang < 0 || rang >= indexDesRecents.Count) return;
            int index = indexDesRecents[rang];
            ToucherLArticle(index);
        }

        /// <summary>
        /// When the button's visibility actually flips and a title exists, the title is handed to
        /// TenirLeTitreDuFil again.
        /// </summary>
        private void AllumerToutVoir()
        {
            GameObject bouton = boutonToutVoir != null ? boutonToutVoir.gameObject : null;
            bool etaitAllume = bouton != null && bouton.activeSelf;
            bool allume = enVitrine && !toutVoirOuvert;
            Allumer(bouton, allume);
            if (bouton != null && etaitAllume != allume && titreDuSousEcran != null) TenirLeTitreDuFil(titreDuSousEcran);
        }

        /// <summary>
        /// For accessory families, every category except shoes gets the head close-up. For other
        /// families, only the faceplate kind does. A null family gives false.
        /// </summary>
        private static bool GrosPlanDeLaTete(UI2FamillesDeVitrine.Famille f)
        {
            return f != null && (f.monde == UI2FamillesDeVitrine.Monde.Accessoire ? f.categorie != "shoes" : f.kind == "faceplate");
        }

        /// <summary>
        /// True for accessory families and the faceplate kind. Out-of-range indices, including -1
        /// for no open family, give false.
        /// </summary>
        private static bool FamilleDeLaCreature(int index)
        {
            UI2FamillesDeVitrine.Famille[] familles = UI2FamillesDeVitrine.Collection;
            if (index < 0 || index >= familles.Length) return false;
            UI2FamillesDeVitrine.Famille famille = familles[index];
            return famille.monde == UI2FamillesDeVitrine.Monde.Accessoire
                || famille.kind == "faceplate";
        }
        #endregion

        #region Les filtres du panneau
        public FiltreDuPanneau FiltreCourant => filtreDuPanneau;

        /// <summary>
        /// Possedes keeps owned items. EnBoutique keeps only unowned items that have a shop offer
        /// for their key, and the offer itself is discarded. Every other filter keeps everything.
        /// </summary>
        private bool GardeParLeFiltre(UI2Stubs.Cosmetique c)
        {
            switch (filtreDuPanneau)
            {
                case FiltreDuPanneau.Possedes: return c.possede;
                case FiltreDuPanneau.EnBoutique:
                    UI2Boutique.Article _offre;
                    return !c.possede && TrouverOffre(c.cle, out _offre);
                default: return true;
            }
        }

        /// <summary>
        /// Ignored outside the showcase or when the filter is unchanged. The articles are rebuilt
        /// first, because the index to open, the strip, the tabs, the recents and the rewards state
        /// all read the new list.
        /// </summary>
        public void ChoisirLeFiltreDuPanneau(FiltreDuPanneau filtre)
        {
            if (!enVitrine || filtre == filtreDuPanneau) return;
            filtreDuPanneau = filtre;
            // CreesParToi is mapped to Tous for the rewards side. Every other filter keeps its
            // numeric value.
            filtreRecompenses = filtre == FiltreDuPanneau.CreesParToi ? (int)FiltreDuPanneau.Tous : (int)filtre;
            ConstruireLesArticles(false);
            // The strip and the sheet both use this same index in the rebuilt list.
            int objet = IndexAOuvrir(null);
            if (bande != null) bande.Reconstruire(objet, false);
            RegarderLArticle(objet, false);
            PeindreLesFiltresDuPanneau();
            PeindreLesRecents();
            PeindreLEtatDesRecompenses();
        }

        /// <summary>
        /// Tab 3 is shown only when the open family index is valid and that family has atelier set.
        /// Every other tab is always shown. Each tab is marked selected when its position equals
        /// the filter's numeric value.
        /// </summary>
        private void PeindreLesFiltresDuPanneau()
        {
            bool entreeResercable = familleOuverte >= 0 && familleOuverte < UI2FamillesDeVitrine.Collection.Length && UI2FamillesDeVitrine.Collection[familleOuverte].atelier;
            for (int i = 0; filtresDuPanneau != null && i < filtresDuPanneau.Length; i++)
            {
                UI2ButtonStyle onglet = filtresDuPanneau[i];
                if (onglet == null) continue;
                bool permis = (i != 3 || entreeResercable);
                Allumer(onglet.gameObject, permis);
                PoserLOnglet(onglet, i == (int)filtreDuPanneau);
            }
        }

        #endregion 
    }
}
