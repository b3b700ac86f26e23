/*
 * Drives the player-card screen, which has two states: a locker showing the card and one slot per
 * family in UI2FamillesDeVitrine.Carte, and a showcase for one open family. The showcase has a
 * scrolling band of items, recents, panel filters, a detail sheet, a single action button and an
 * optional "Tout voir" grid. Init resets the state, consumes any pending launch request and forces
 * a refresh. OnUpdate then reads the tab keys, follows requests that arrive later, and calls
 * Rafraichir, which skips the work unless a fingerprint of the data versions has changed. Equip
 * writes are batched per write group, and their verdict forces a refresh. Back closes "Tout voir"
 * first, then the showcase, then the screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using SOLVEDEX.Recompenses;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UI2CarteDeJoueurScreen - le « hall-vitrine » de la carte de joueur.
    ///
    /// Il regroupe la carte en grand, les cinq familles au casier, la bande des objets de la famille
    /// ouverte, la fiche et le bouton unique.
    ///
    /// Le bouton retour referme « Tout voir », puis la vitrine, puis rend l'écran d'où l'on venait.
    /// </summary>
    public sealed class UI2CarteDeJoueurScreen : UI2HubScreen, UI2ISourceDeBande
    {
        // ------------------------------------------------------------------
        // Le catalogue
        // ------------------------------------------------------------------

        public const string CatalogName = "UI2CarteDeJoueurScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2CarteDeJoueurScreen";
        public const string Tag = "UI2_CARTE_EDITEUR";

        public const int OngletDOuverture = 1;

        // ------------------------------------------------------------------
        // Le terrain (collection-refonte - la vitrine et l'écran en face)
        // ------------------------------------------------------------------

        [Header("collection-refonte — le casier et la vitrine de la carte")]
        [Tooltip("La carte de joueur en grand (la pièce du casier et de la vitrine) : elle porte l'objet regardé.")]
        public UI2CartePlaque apercuPlaque;
        /// <summary>
        /// Layout driver for the locker-to-showcase motion: it receives the transition progress and
        /// the open family index through Poser. It also carries the recentsVides and
        /// masquerLaVitrine flags, which this screen flips before reposing it.
        /// </summary>
        public UI2MiseEnPageDeVitrine miseEnPage;
        public UI2DioramaDeVitrine diorama;
        /// <summary>
        /// Scrolling band of the open family. The screen binds itself as the band's data source in
        /// AssurerLesSources, so the band asks back for counts, sizes, painting and section labels.
        /// </summary>
        public UI2ListeDeVitrine bande;
        public TextMeshProUGUI consigneCasier;

        [Header("collection-refonte — la fiche")]
        public TextMeshProUGUI ficheNom;
        [Tooltip("D'où vient l'objet (prix du jour, « à obtenir », la source d'un objet possédé) ; « Sur ta carte » pour l'objet porté.")]
        public TextMeshProUGUI ficheSource;

        [Tooltip("Lot F : le glyphe de la ligne de la fiche (celui de l'origine, la coche pour « Sur ta carte ») et ses sprites, posés par l'outil.")]
        public Image ficheSourceGlyphe;
        public Sprite glypheDeSource;
        public Sprite glypheDePort;
        public Image ficheRarete;
        public TextMeshProUGUI ficheRareteTexte;
        public UI2ButtonStyle boutonUnique;
        public Image boutonUniqueGlyphe;
        public Image boutonUniqueMonnaie;
        public UI2ButtonStyle boutonToutVoir;

        [Header("collection-refonte — « Tout voir », l'état, la chrome")]
        public RectTransform panneauToutVoir;
        public CanvasGroup groupeToutVoir;
        public UI2GrilleToutVoir grilleToutVoir;
        public TextMeshProUGUI compteurToutVoir;
        public GameObject etatRecompenses;
        public TextMeshProUGUI etatRecompensesTexte;
        [Tooltip("Lot F (audit des pavés, comme la Collection) : le glyphe et le TITRE court de l'état ; la ligne est `etatRecompensesTexte`.")]
        public Image etatRecompensesGlyphe;
        public TextMeshProUGUI etatRecompensesTitre;
        public UI2ButtonStyle boutonReessayer;

        [Tooltip("Lot F (3/n) : les Récents du panneau — leur titre et leurs petites cartes (les derniers objets équipés de la famille).")]
        public TextMeshProUGUI recentsTitre;
        /// <summary>
        /// Holds indices into entrees, not into cartesRecentes. Recents slot i shows
        /// entrees[indexDesRecents[i]], so the list must be rebuilt whenever entrees is rebuilt.
        /// </summary>
        [NonSerialized] private readonly List<int> indexDesRecents = new List<int>();
        /// <summary>Lot F (3/n) : les rangs (dans <c>entrees</c>) des Récents posés ce rafraîchissement — pour la touche.</summary>
        public IList<int> IndexDesRecents
        {
            get { return indexDesRecents; }
        }
        /// <summary>
        /// Index in entrees of the card last touched, or -1 for none. CarteDuModele compares
        /// against it to tell a card that was touched from one that is only centred. Every rebuild
        /// and every write verdict resets it.
        /// </summary>
        [NonSerialized] private int indexTouche = -1;
        /// <summary>Peint les Récents de la famille : les derniers objets équipés encore présents dans la liste.</summary>
        private void PeindreLesRecents()
        {
            // Clearing first ensures recents of a previous family or filter never survive. When
            // the guard below fails, the list stays empty and the loop further down hides every
            // recents slot.
            indexDesRecents.Clear();
            // Recents are only shown inside the showcase, with a family open, outside the titles
            // family, and when at least one recents slot exists.
            if (enVitrine && familleOuverte >= 0 && !FamilleDesTitres
                && cartesRecentes != null && cartesRecentes.Length > 0)
            {
                string famille = UI2FamillesDeVitrine.Carte[familleOuverte].kind;
                // Caps the recents at 3 on the compact variant and 6 otherwise, never above the
                // slot count. For example, with four slots on the non-compact variant the cap is
                // 4.
                int maxi = Mathf.Min(cartesRecentes.Length,
                                     UI2VarianteCompacte.EstUneVariante(this) ? 3 : 6);
                // Asks for up to ten recent identities of the family. An identity that is no
                // longer in entrees, for instance because the panel filter hides it, maps to -1
                // and is skipped. Duplicates are dropped, and the loop stops at the cap.
                foreach (string ident in UI2RecentsDeLaCollection.De(famille, 10))
                {
                    int idx = IndexDeLIdentite(ident);
                    if (idx >= 0 && !indexDesRecents.Contains(idx)) indexDesRecents.Add(idx);
                    if (indexDesRecents.Count >= maxi) break;
                }
            }
            // With no layout the size is zero. The size is only applied when both sides exceed one
            // unit, so a zero or degenerate size leaves each card at its prefab size.
            var taille = miseEnPage != null ? miseEnPage.TailleDesRecentes : Vector2.zero;
            for (int i = 0; cartesRecentes != null && i < cartesRecentes.Length; i++)
            {
                UI2CarteDeVitrine carte = cartesRecentes[i];
                if (carte == null) continue;
                // Slots past the number of recents found are switched off and not painted.
                bool pose = i < indexDesRecents.Count;
                Allumer(carte.gameObject, pose);
                if (!pose) continue;
                if (taille.x > 1f && taille.y > 1f)
                    ((RectTransform)carte.transform).sizeDelta = taille;
                int rang = indexDesRecents[i];
                // Painted with dansLaListe false, so a recents card is never drawn as the
                // designated card, even when it is the entry being looked at.
                PeindreUneCarte(carte.gameObject, entrees[rang], rang, dansLaListe: false);
            }
            // Lot F (audit des pavés) : la bande des Récents ne prend la place que si elle a des objets.
            if (miseEnPage != null)
            {
                // The layout is reposed only when the band's emptiness actually flips. The band
                // therefore takes or frees its room once, not on every refresh.
                bool vides = indexDesRecents.Count == 0;
                if (miseEnPage.recentsVides != vides)
                {
                    miseEnPage.recentsVides = vides;
                    miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
                }
            }
        }
        /// <summary>
        /// Linear search over entrees with an ordinal comparison that skips "aucune" entries. It
        /// returns -1 for a null or empty identity, or when no entry matches.
        /// </summary>
        private int IndexDeLIdentite(string id)
        {
            for (int i = 0; !string.IsNullOrEmpty(id) && i < entrees.Count; i++)
                if (!entrees[i].aucune && string.Equals(entrees[i].id, id, StringComparison.Ordinal)) return i;
            return -1;
        }
        /// <summary>Toucher un Récent : centrer l'objet dans la vitrine et appliquer la touche.</summary>
        public void ToucherLeRecent(int rang)
        {
            // Converts a position in the recents row into an index in entrees. It recentres the
            // band only when needed, then applies the same touch as tapping that card in the band.
            // Out-of-range positions do nothing.
            if (rang < 0 || rang >= indexDesRecents.Count) return;
            int rangVitrine = indexDesRecents[rang];
            if (bande != null && rangVitrine != bande.IndexCentre) bande.Centrer(rangVitrine, true, true);
            ToucherLaCarte(rangVitrine);
        }

        [Tooltip("Le titre du fil : « Profil › Ma carte » au casier, « Ma carte › TITRES » dans la vitrine.")]

        public TextMeshProUGUI titreDuSousEcran;
        public UI2ButtonStyle boutonRetourDuFil;

        /// <summary>Le fil de la rangée de page du PC : les parents, puis la page courante à leur suite.</summary>
        private void PoserLeFilDeLaRangee(string parents, string courant)
        {
            // On the phone the row title is null and nothing is laid out.
            if (titreDeLaRangee == null) return;
            var parentsW = UI2CollectionScreen.ParentsDuFil(titreDeLaRangee);
            string leLien = parents ?? string.Empty;
            if (parentsW != null)
            {
                // The parents label is shown only when the parents text is non-empty, and its text
                // is written only on change.
                if (parentsW.gameObject.activeSelf != leLien.Length > 0) parentsW.gameObject.SetActive(leLien.Length > 0);
                if (parentsW.text != leLien) parentsW.text = leLien;
            }
            if (titreDeLaRangee.text != (courant ?? string.Empty)) titreDeLaRangee.text = courant ?? string.Empty;
            // Le courant commence après les parents et une espace.
            float departDuCourant = 0f;
            if (parentsW != null)
            {
                var t = parentsW.rectTransform;
                t.anchoredPosition = new Vector2(0f, t.anchoredPosition.y);
                if (leLien.Length > 0)
                {
                    float largeur = Mathf.Ceil(parentsW.GetPreferredValues(leLien).x);
                    t.sizeDelta = new Vector2(largeur, t.sizeDelta.y);
                    departDuCourant = largeur + Mathf.Max(0f,
                        titreDeLaRangee.GetPreferredValues("I  I").x - titreDeLaRangee.GetPreferredValues("II").x);
                }
            }
            var tc = titreDeLaRangee.rectTransform;
            tc.anchoredPosition = new Vector2(departDuCourant, tc.anchoredPosition.y);
            // The current title is sized to its own preferred width rounded up, plus 8 units.
            tc.sizeDelta = new Vector2(Mathf.Ceil(titreDeLaRangee.GetPreferredValues(titreDeLaRangee.text).x) + 8f, tc.sizeDelta.y);
        }

        private void PeindreLeTitreDuSousEcran()
        {
            // Nothing is done when the chrome title is absent.
            if (titreDuSousEcran == null) return;
            string lang = UI2Strings.CurrentLanguageCode();
            string racine = UI2CasseDePhrase.EnPhrase(UI2Strings.Resolve("ui2_vitrine_fil_ma_carte", lang, "My card"));
            string parents;
            string courant;
            // Inside the showcase the trail is "My card" followed by the family's rail term, with
            // "See all" as a third level while the grid is open. In the locker the trail is
            // "Profile" › "My card". PartiesDuFil splits the levels into a parents string and the
            // current page.
            if (enVitrine && familleOuverte >= 0)
            {
                var famille = UI2FamillesDeVitrine.Carte[familleOuverte];
                UI2CollectionScreen.PartiesDuFil(racine, UI2Strings.Resolve(famille.termeRail, lang, famille.repliRail),
                    toutVoirOuvert ? UI2Strings.Resolve("ui2_vitrine_tout_voir", lang, "See all") : null,
                    out parents, out courant);
            }
            else UI2CollectionScreen.PartiesDuFil(UI2CasseDePhrase.EnPhrase(UI2Strings.Resolve("ui2_vitrine_fil_profil", lang, "Profile")), racine, null, out parents, out courant);
            // The same parents and current strings feed both the chrome title and the PC page row,
            // so the two never disagree.
            UI2CollectionScreen.PoserLeFil(titreDuSousEcran, parents, courant);
            PoserLeFilDeLaRangee(parents, courant);
        }

        [Header("Vague 9, V4 (D18, H5) — la rangée de page du PC, sous le chrome")]
        [Tooltip("Le fil de la rangée de page du PC (« Profil › MA CARTE ») : la page courante ; ses parents dans le nœud `Parents`. Nul au téléphone.")]
        public TMPro.TextMeshProUGUI titreDeLaRangee;

        [Tooltip("Le « ‹ » de la rangée de page du PC [32, 124, 96, 188]. Nul au téléphone.")]
        public UI2ButtonStyle boutonRetourDeLaRangee;

        [Tooltip("Le lien des parents du fil (« Profil », en accent) : il remonte d'un cran, comme « ‹ ». Nul au téléphone.")]
        public UnityEngine.UI.Button lienDuFil;

        public Sprite monnaieBaps;
        public Sprite monnaieCredits;

        /// <summary>La chrome suit la section parente de cet écran.</summary>
        private void PoserLActifDuChrome()
        {
            // The chrome is looked up from the wrapper, or from the child named WrapperName when
            // Wrapper is not set yet.
            var chrome = UI2RelaisDeChrome.ChromeDe(Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform);
            if (chrome == null) return;
            UI2TableDesSections.Section? section;
            bool parente = UI2BoucleDesSections.SectionParente(this, out section);
            // The chrome receives the parent section's value plus one as its active index, or -1
            // to clear it when this screen has no parent section.
            chrome.ChangerLActif(parente && section.HasValue ? (int)section.Value + 1 : -1);
        }

        public override void Resume()
        {
            // The chrome's active section is set again on return, since another screen may have
            // changed it while this one was covered.
            base.Resume();
            PoserLActifDuChrome();
        }

        public override void Init()
        {
            // Resetting the looked-at entry, the write flag, the fingerprint and the card
            // signature makes the forced refresh below repaint everything. The launch request is
            // consumed before base.Init, so the first refresh can open the requested family.
            regardee = null;
            ecritureEnCours = false;
            empreinteConnue = false;
            candidateVue = null;
            InitialiserLeParcours();
            base.Init();
            PoserLActifDuChrome();
            // The account rewards are requested without forcing and the catalogue is requested
            // too. The forced refresh then paints whatever state these are in, loading included.
            UI2RecompensesDuCompte.Demander(false);
            UI2CatalogueDesRecompenses.Demander();
            Rafraichir(forcer: true);
        }

        /// <summary>
        /// enVitrine is true while a family is shown. familleOuverte is -1 in the locker.
        /// filtreDuPanneau ranges over 0 to 2 like UI2EditeurDeCarte.Filtre. filtreToutVoir uses 0
        /// for no filter, 1 for owned and 2 for purchasable.
        /// </summary>
        [NonSerialized] private bool enVitrine;
        [NonSerialized] private bool toutVoirOuvert;
        [NonSerialized] private int familleOuverte = -1;
        [NonSerialized] private int filtreDuPanneau;
        [NonSerialized] private int filtreToutVoir;

        /// <summary>Dans la vitrine, les gestes de section sont tenus.</summary>
        public override bool GestesDeSectionSuspendus
        {
            // Section swipe gestures are suspended inside the showcase, presumably so horizontal
            // moves go to the band.
            get { return enVitrine || base.GestesDeSectionSuspendus; }
        }

        /// <summary>
        /// Replaced by a fresh list on each ConstruireLesEntrees rather than cleared. The recents
        /// indices, the band and the sheet all index into it.
        /// </summary>
        [NonSerialized] private List<UI2EditeurDeCarte.Entree> entrees = new List<UI2EditeurDeCarte.Entree>();
        /// <summary>
        /// Order keys of the list last shown, tagged with the family and filter they belong to (-1
        /// for none). A refresh can then keep that order while the data changes.
        /// </summary>
        [NonSerialized] private readonly List<string> ordreDeLaGrille = new List<string>();
        [NonSerialized] private int familleDeLOrdre = -1, filtreDeLOrdre = -1;
        /// <summary>
        /// For the titles family, one source per entry, kept parallel to entrees. It is empty for
        /// other families.
        /// </summary>
        [NonSerialized] private readonly List<UI2SourcesDesTitres.Source> sources = new List<UI2SourcesDesTitres.Source>();
        [NonSerialized] private readonly List<UI2EditeurDeCarte.Entree> entreesToutVoir = new List<UI2EditeurDeCarte.Entree>();
        [NonSerialized] private readonly List<UI2SourcesDesTitres.Source> sourcesToutVoir = new List<UI2SourcesDesTitres.Source>();
        /// <summary>
        /// Read once on first use by CarteDuModele, then reused for every source deduction.
        /// </summary>
        [NonSerialized] private UI2SourcesDesObjets.IndexDuPasse indexDuPasse;
        [NonSerialized] private UI2EditeurDeCarte.Entree regardee;
        [NonSerialized] private bool ecritureEnCours;
        [NonSerialized] private Tween transition;
        [NonSerialized] private Tween fonduToutVoir;
        /// <summary>
        /// Transition progress, from 0 (locker) to 1 (showcase). It is passed to the layout at
        /// every tween step.
        /// </summary>
        [NonSerialized] private float etat;
        /// <summary>
        /// Data versions seen by the last refresh that went through. empreinteConnue stays false
        /// until the first one.
        /// </summary>
        [NonSerialized] private Empreinte empreinteVue;
        [NonSerialized] private bool empreinteConnue;
        /// <summary>
        /// Signature of the card last posed on the large plate. Clearing it forces PeindreLaCarte
        /// to repose the plate.
        /// </summary>
        [NonSerialized] private string candidateVue;
        [NonSerialized] private string titreDuCasier;
        [NonSerialized] private SourceDeLaGrille sourceDeLaGrille;
        /// <summary>
        /// Starts at -1 and is passed by reference to PoserLeCorpsDUnNom, which updates it between
        /// calls.
        /// </summary>
        [NonSerialized] private float corpsDuNomDAuteur = -1f;
        [NonSerialized] private float placeDuNomPosee = -1f;

        /// <summary>
        /// Write requests are grouped, and two requests count as the same when they share kind and
        /// identity (MemeDemandeDeLaCarte).
        /// </summary>
        private readonly UI2DemandesParGroupe<DemandeDeLaCarte> demandesDeLaCarte =
            new UI2DemandesParGroupe<DemandeDeLaCarte>(MemeDemandeDeLaCarte);

        /// <summary>
        /// Slot i opens family i, so the array order must match UI2FamillesDeVitrine.Carte. Extra
        /// slots beyond the family count are not painted.
        /// </summary>
        [Tooltip("Les cinq emplacements du casier, dans l'ordre de `UI2FamillesDeVitrine.Carte`.")]
        public UI2EmplacementDeVitrine[] emplacementsDuCasier = new UI2EmplacementDeVitrine[0];
        public UI2EntreeDeRail[] entreesDuRail = new UI2EntreeDeRail[0];
        /// <summary>
        /// Indexed by UI2SourcesDesObjets.IndexDuGlyphe. A missing or null sprite falls back to
        /// glypheDeSource.
        /// </summary>
        public Sprite[] glyphesDeSource = new Sprite[0];
        [Tooltip("Les glyphes des états, dans l'ordre de `UI2CollectionScreen.GlypheDEtat` (chargement, bientôt, panne, sans session, vide).")]
        public Sprite[] glyphesDEtat = new Sprite[0];

        [Tooltip("Lot F (grammaire B) : les filtres du panneau — Tous, Possédés, En boutique, dans cet ordre.")]
        public UI2ButtonStyle[] filtresDuPanneau = new UI2ButtonStyle[0];
        public UI2CarteDeVitrine[] cartesRecentes = new UI2CarteDeVitrine[0];
        /// <summary>
        /// Button i selects "Tout voir" filter i + 1, because 0 means no filter.
        /// </summary>
        public UI2ButtonStyle[] filtresToutVoir = new UI2ButtonStyle[0];

        // ------------------------------------------------------------------
        // Le lancement : un raccourci d'ouverture
        // ------------------------------------------------------------------

        // -1 : rien à ouvrir.
        [NonSerialized] private int familleAOuvrir = -1;
        /// <summary>
        /// Static, so a request made before the screen exists survives until an instance consumes
        /// it. generationDemandee records the session the request was made in, and -1 means no
        /// request.
        /// </summary>
        private static string familleDemandee, objetDemande;
        private static int generationDemandee = -1;
        /// <summary>
        /// Session generation in force when this screen's flow was last reset. A mismatch marks a
        /// pending opening as stale.
        /// </summary>
        [NonSerialized] private int generationDuParcours = -1;
        /// <summary>L'objet du lancement (identité du catalogue).</summary>
        public string ObjetAViser { get { return objetAViser; } }
        [NonSerialized] private string objetAViser;

        /// <summary>Demander l'ouverture de l'écran sur une famille.</summary>
        public static void DemanderLaFamille(string kind, string identite = null)
        {
            // Unknown kinds are ignored. The request stores the kind, an optional catalogue
            // identity and the current session generation. It is consumed at Init, or by the
            // per-frame SuivreLArrivee when the screen is already open.
            if (Array.IndexOf(UI2EditeurDeCarte.Familles, kind) < 0) return;
            familleDemandee = kind;
            objetDemande = identite;
            generationDemandee = UI2Stubs.GenerationDeSession;
        }

        public static void OublierLaDemande() { objetDemande = null; familleDemandee = null; generationDemandee = -1; }

        /// <summary>Remet le parcours à zéro et consomme la demande en attente.</summary>
        private void InitialiserLeParcours()
        {
            // Stamps the flow with the current session before consuming, so a request applied here
            // is never judged stale at once.
            generationDuParcours = UI2Stubs.GenerationDeSession;
            familleAOuvrir = -1;
            objetAViser = null;
            ConsommerLaDemande();
        }

        /// <summary>Consomme la demande d'ouverture ; elle n'est retenue que si elle est de la session courante.</summary>
        private bool ConsommerLaDemande()
        {
            bool posee = false;
            // Une ouverture en attente d'une autre session est oubliée, pas appliquée.
            if (generationDemandee >= 0 && generationDemandee == UI2Stubs.GenerationDeSession)
            {
                // A kind not found in the showcase families applies nothing, but the request is
                // still cleared below.
                int index = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Carte, familleDemandee);
                if (index >= 0)
                {
                    familleAOuvrir = index;
                    objetAViser = objetDemande;
                    posee = true;
                }
            }
            // The static request is cleared on every path, so it is used at most once, applied or
            // not.
            objetDemande = null;
            familleDemandee = null;
            generationDemandee = -1;
            return posee;
        }

        /// <summary>Une demande arrivée après l'ouverture de l'écran est suivie ici.</summary>
        private void SuivreLArrivee()
        {
            // The cheap generation check runs first. Opening happens only when a current-session
            // request actually resolved to a family.
            if (generationDemandee >= 0 && ConsommerLaDemande()) OuvrirLaFamilleDemandee();
        }

        /// <summary>Ouvre la famille posée par le lancement (<see cref="OuvrirLaFamille"/>) ; un lancement périmé ne l'est pas.</summary>
        private bool OuvrirLaFamilleDemandee()
        {
            // Returns false when nothing is pending. A flow started in an earlier session drops
            // the pending family and object instead of opening them.
            if (familleAOuvrir < 0) return false;
            if (generationDuParcours != UI2Stubs.GenerationDeSession)
            {
                familleAOuvrir = -1;
                objetAViser = null;
                return false;
            }
            int index = familleAOuvrir;
            familleAOuvrir = -1;
            // Opens without animation and aims at the requested object, falling back to the worn
            // item or the first entry.
            OuvrirLaFamille(index, anime: false, objetAViser);
            // L'objet demandé est consommé une fois la liste servie.
            if (EtatCourant() == UI2CarteDeJoueurScreen.EtatDeLaListe.Liste) objetAViser = null;
            return true;
        }

        // ------------------------------------------------------------------
        // Activation
        // ------------------------------------------------------------------

        /// <summary>
        /// L'offre de la boutique pour l'objet regardé, s'il n'est ni possédé ni retiré.
        /// </summary>
        private bool OffreDuChoix(out UI2Boutique.Article article)
        {
            article = default(UI2Boutique.Article);
            // No offer is looked up for an empty selection, an owned item or a retired item.
            if (regardee == null || regardee.possede || regardee.retire) return false;
            return UI2Boutique.TryOffreDeRecompense(regardee.id, out article);
        }

        /// <summary>Le bouton unique : acheter, équiper, voir au passe ou voir le classement, selon l'objet regardé.</summary>
        private void AgirSurLeChoix()
        {
            if (regardee == null) return;
            // Switches on the action computed by the last PeindreLaFiche, so the effect always
            // matches the label on the button. Equip is ignored while a write is in flight. Other
            // actions, including Indisponible, do nothing.
            switch (ActionPrincipaleCourante)
            {
                case UI2ModeleDEquipement.ActionPrincipale.Equiper:
                    if (!ecritureEnCours) Equiper();
                    break;
                case UI2ModeleDEquipement.ActionPrincipale.Acheter:
                    OuvrirLOffreDuChoix();
                    break;
                case UI2ModeleDEquipement.ActionPrincipale.VoirAuPasse:
                    // The pass screen is told which tier to show, and whether it is premium, from
                    // the source of the item looked at.
                    UI2PassScreen.DemanderLePalier(SourceCourante.palier, SourceCourante.premium);
                    OpenScreen("UI2PassScreen");
                    break;
                case UI2ModeleDEquipement.ActionPrincipale.VoirLeClassement:
                    UI2PageDuProfil.OuvrirSur(UI2PageDuProfil.Onglet.Classement, null, null);
                    break;
            }
        }

        /// <summary>
        /// Ouvre la confirmation d'achat sur l'offre de l'objet regardé. Un achat servi rafraîchit la vitrine.
        /// </summary>
        private void OuvrirLOffreDuChoix()
        {
            // Nothing opens when there is no offer or no confirmation dialog is available. The
            // receipt callback checks that the screen still exists before forcing a refresh.
            if (!OffreDuChoix(out UI2Boutique.Article article)) return;
            if (UI2ConfirmationDAchat.Disponible)
                UI2ConfirmationDAchat.Demander(
                    UI2ShopOffer.DArticle(article, null, null, null), null,
                    (UI2RecuDAchat recu) => { if (this != null) Rafraichir(forcer: true); });
        }
        /// <summary>
        /// Text of the sheet name when it was last laid out. TenirLeNomDeLaFiche compares against
        /// it each frame.
        /// </summary>
        [NonSerialized] private string texteDuNomPose;
        /// <summary>
        /// True while this screen holds a share of UI2CopiesDeDecoupeDouce. It is given back once
        /// in OnDestroy.
        /// </summary>
        [NonSerialized] private bool copiesDoucesTenues;

        /// <summary>
        /// These four values are recomputed by PeindreLaFiche for the entry currently looked at.
        /// </summary>
        public UI2ModeleDEquipement.ActionPrincipale ActionPrincipaleCourante { get; private set; }
        public UI2SourcesDesObjets.SourceDObjet SourceCourante { get; private set; }
        /// <summary>La ligne d'origine telle que la fiche la montre (« Sur ta carte » pour l'objet porté, son origine sinon).</summary>
        public string LigneDeLaFicheCourante { get; private set; }
        public UI2CollectionScreen.EtatDuBouton EtatDuBoutonUnique { get; private set; }
        public IList<UI2EditeurDeCarte.Entree> Entrees { get { return entrees; } }
        public string FamilleOuverte
        {
            // Indexes UI2EditeurDeCarte.Familles, clamped to its bounds. In the locker (-1) it
            // reports Familles[1], and an index past the end reports the last family.
            get { return UI2EditeurDeCarte.Familles[Mathf.Clamp(familleOuverte < 0 ? 1  : familleOuverte, 0, UI2EditeurDeCarte.Familles.Length - 1)]; }
        }
        public UI2EditeurDeCarte.Entree Regardee { get { return regardee; } }
        public bool EnVitrine { get { return enVitrine; } }
        public IList<UI2SourcesDesTitres.Source> SourcesDeLaBande { get { return sources; } }
        public int FiltreDuPanneauCourant { get { return filtreDuPanneau; } }
        /// <summary>
        /// Counts batches sent by the grouped writer.
        /// </summary>
        public int EcrituresEnvoyees { get { return demandesDeLaCarte.Envois; } }

        public override bool EstUneSousPageDeSection { get { return true; } }

        private void Reessayer()
        {
            // Forces the account rewards to be fetched again, asks for the catalogue, and repaints
            // at once with the loading state.
            UI2RecompensesDuCompte.Demander(forcer: true);
            UI2CatalogueDesRecompenses.Demander();
            Rafraichir(forcer: true);
        }

        /// <summary>Referme la vitrine et « Tout voir » en quittant l'écran.</summary>
        public override void Cleanup()
        {
            // The tweens are killed first so that their callbacks cannot repaint after the reset.
            // The layout is then put back to the locker at progress 0, with the showcase unmasked.
            transition = UI2Motion.TuerLeTween(transition);
            fonduToutVoir = UI2Motion.TuerLeTween(fonduToutVoir);
            toutVoirOuvert = false;
            enVitrine = false;
            familleOuverte = -1;
            etat = 0f;
            if (miseEnPage != null) { miseEnPage.masquerLaVitrine = false; miseEnPage.Poser(0f, -1); }
            Allumer(panneauToutVoir != null ? panneauToutVoir.gameObject : null, false);
            base.Cleanup();
        }

        protected override void WireButtons()
        {
            base.WireButtons();
            // Binds the band and grid sources before any button, so both have data before a button
            // can open a family.
            AssurerLesSources();

            for (int i = 0; i < emplacementsDuCasier.Length; i++)
            {
                // A per-iteration copy is captured by each closure. Without it, every slot would
                // open the index left after the loop.
                int index = i;
                Lier(emplacementsDuCasier[i] != null ? BoutonDe(emplacementsDuCasier[i].bouton) : null,
                     () => OuvrirLaFamille(index, anime: true));
            }
            // Rail entries open families by the same index as the locker slots.
            for (int i = 0; i < entreesDuRail.Length; i++)
            {
                int index = i;
                Lier(entreesDuRail[i] != null ? BoutonDe(entreesDuRail[i].bouton) : null,
                     () => OuvrirLaFamille(index, anime: true));
            }
            Lier(BoutonDe(boutonUnique), AgirSurLeChoix);
            Lier(BoutonDe(boutonReessayer), Reessayer);
            Lier(BoutonDe(boutonToutVoir), OuvrirToutVoir);
            // The chrome back button, the PC page row back button and the parents link all share
            // OnCancel. They therefore close one layer at a time in the same order.
            Lier(BoutonDe(boutonRetourDuFil), OnCancel);
            // Le « ‹ » de la rangée de page du PC.
            Lier(BoutonDe(boutonRetourDeLaRangee), OnCancel);
            // Le lien « Profil » du fil.
            Lier(lienDuFil, OnCancel);
            // Rebâtir la bande quand la taille des cartes change.
            if (miseEnPage != null)
            {
                var mep = miseEnPage;
                // The band is rebuilt around its current centre when the card size changes, but
                // only inside the showcase. LierEvenement receives both the subscribe and
                // unsubscribe actions for the event.
                System.Action reconstruire = () => { if (bande != null && enVitrine) bande.Reconstruire(bande.IndexCentre, false); };
                LierEvenement("carte-taille-des-cartes", () => mep.TailleDesCartesChangee += reconstruire, () => mep.TailleDesCartesChangee -= reconstruire);
            }

            for (int i = 0; i < filtresToutVoir.Length; i++)
            {
                // Tout voir filters start at 1, because 0 means no filter.
                int filtre = i + 1;
                Lier(BoutonDe(filtresToutVoir[i]), () => ChoisirLeFiltreDeToutVoir(filtre));
            }
            for (int i = 0; filtresDuPanneau != null && i < filtresDuPanneau.Length; i++)
            {
                // Panel filters start at 0, matching UI2EditeurDeCarte.Filtre.
                int filtre = i;
                Lier(BoutonDe(filtresDuPanneau[i]), () => ChoisirLeFiltreDuPanneau(filtre));
            }
            for (int i = 0; cartesRecentes != null && i < cartesRecentes.Length; i++)
            {
                int rang = i;
                Lier(cartesRecentes[i] != null ? BoutonDe(cartesRecentes[i].bouton) : null,
                     () => ToucherLeRecent(rang));
            }

            // La bande mène au bouton unique.
            if (bande != null) bande.PoserLesVoisins(BoutonDe(boutonUnique), null);
        }

        private void AssurerLesSources()
        {
            // The band is bound again on every call. The grid source is created once and reused,
            // so the grid keeps the same source object across rebinds.
            if (bande != null) bande.Lier(this);
            if (grilleToutVoir != null)
            {
                if (sourceDeLaGrille == null) sourceDeLaGrille = new SourceDeLaGrille(this);
                grilleToutVoir.Lier(sourceDeLaGrille, TailleDesCartes);
                // Les filtres de « Tout voir » sont cousus à la grille et au retour.
                var filtresUniquement = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
                foreach (var filtre in filtresToutVoir) UI2SortieVersLaGrille.Ajouter(filtresUniquement, filtre);
                // Only the "Tout voir" filters are stitched into navigation with the grid and the
                // back control chosen by LeRetour.
                UI2SortieVersLaGrille.Coudre(filtresUniquement, grilleToutVoir, LeRetour());
            }
        }

        /// <summary>
        /// Le « ‹ » du PC ou celui du fil (le téléphone), sinon l'invite de retour.
        /// </summary>
        private UnityEngine.UI.Selectable LeRetour()
        {
            // Prefers the PC row back button, then the chrome back button, each only when active
            // in the hierarchy, then the return prompt.
            UI2ButtonStyle style = boutonRetourDeLaRangee != null && boutonRetourDeLaRangee.gameObject.activeInHierarchy ? boutonRetourDeLaRangee
                : boutonRetourDuFil != null && boutonRetourDuFil.gameObject.activeInHierarchy ? boutonRetourDuFil
                : promptRetour;
            return style != null ? style.GetComponent<UnityEngine.UI.Selectable>() : null;
        }

        private static UnityEngine.UI.Button BoutonDe(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<UnityEngine.UI.Button>() : null;
        }

        protected override Selectable[] OrdreDeFocus()
        {
            // Inside the showcase the focus goes to the band's centre entry, then the single
            // button.
            if (enVitrine)
            {
                // La bande est la source de balayage et de focus : son `EntreeDuCentre` suit son index centré.
                return new Selectable[] { bande != null ? bande.EntreeDuCentre() : null, BoutonDe(boutonUnique) };
            }
            // In the locker the focus goes to the slot of the family last open, or slot 0, clamped
            // to the slots that exist. No slots gives an empty focus entry.
            int index = Mathf.Clamp(familleOuverte < 0 ? 0 : familleOuverte, 0,
                                    Mathf.Max(0, emplacementsDuCasier.Length - 1));
            var emplacement = emplacementsDuCasier.Length != 0 ? emplacementsDuCasier[index] : null;
            return new Selectable[] { emplacement != null ? BoutonDe(emplacement.bouton) : null };
        }

        protected override void ApplyData()
        {
            Rafraichir(forcer: true);
        }

        protected override void OnUpdate()
        {
            // Family tabs by pad or keyboard only work inside the showcase, with the grid closed,
            // with this screen on top of the stack, and while playing.
            if (enVitrine && !toutVoirOuvert && EstAuSommetDeLaPile && Application.isPlaying)
            {
                if (ReadActionDown(TabLeftAction) || UI2PadGlyphes.Current.ClavierPresse("onglet.gauche"))
                    FamilleSuivante(-1);
                else if (ReadActionDown(TabRightAction) || UI2PadGlyphes.Current.ClavierPresse("onglet.droit"))
                    FamilleSuivante(1);
            }
            // Late requests are consumed before the refresh. The unforced refresh costs little
            // when no data version changed.
            SuivreLArrivee();
            Rafraichir(forcer: false);
            // Re-fits the sheet name when its room or text changed since the last layout.
            TenirLeNomDeLaFiche();
        }

        // ------------------------------------------------------------------
        // collection-refonte — la vitrine et l'écran en face (les cinq familles)
        // ------------------------------------------------------------------

        /// <summary>Revenir : « Tout voir » d'abord, la vitrine ensuite, l'écran d'avant enfin.</summary>
        protected override void OnCancel()
        {
            // Each press closes only the innermost open layer.
            if (toutVoirOuvert) FermerToutVoir();
            else if (enVitrine) FermerLaVitrine(anime: true);
            else base.OnCancel();
        }

        /// <summary>Ouvrir une famille depuis le casier.</summary>
        public void ChoisirLOnglet(int index) { OuvrirLaFamille(index, anime: false); }

        /// <summary>
        /// Ouvre une famille dans sa vitrine, sur la carte du joueur en grand. <paramref name="identiteVisee"/>
        /// (identité de catalogue) désigne l'objet à viser ; introuvable, l'objet porté s'ouvre.
        /// </summary>
        public void OuvrirLaFamille(int index, bool anime, string identiteVisee = null)
        {
            // Out-of-range indices are ignored. d_abord marks an entry from the locker, which
            // alone plays the showcase transition.
            if (index < 0 || index >= UI2FamillesDeVitrine.Carte.Length) return;
            bool d_abord = !enVitrine;
            // Re-taper la famille ouverte n'ouvre rien, sauf pour viser un autre objet.
            if (enVitrine && index == familleOuverte && string.IsNullOrEmpty(identiteVisee)) return;
            FermerToutVoirSansAnimer();
            // The panel filter returns to "all" when switching family or coming from the locker.
            // Aiming again inside the same family keeps it.
            if (index != familleOuverte || d_abord) filtreDuPanneau = 0;
            indexTouche = -1;
            familleOuverte = index;
            enVitrine = true;
            // Entries are built before the start index is chosen, and the recents are painted
            // before the band is rebuilt. The layout therefore already knows whether the recents
            // row is empty.
            ConstruireLesEntrees();
            int pointDuDepart = IndexAOuvrir(identiteVisee);
            AssurerLesSources();
            PeindreLesRecents();

            if (bande != null) bande.Reconstruire(pointDuDepart, false);
            // An empty list leaves nothing looked at, which blanks the sheet and hides the button.
            Regarder(pointDuDepart >= 0 && pointDuDepart < entrees.Count ? entrees[pointDuDepart] : null);

            PeindreLeRail();
            PeindreLesFiltresDuPanneau();
            PeindreLeTitreDuSousEcran();
            PeindreLEtat();
            // The family's entry animation only plays when switching families inside the showcase.
            // Coming from the locker is driven by JouerLaTransition instead.
            if (miseEnPage != null) miseEnPage.MontrerLEntree(index, anime: !d_abord && anime);
            Debug.Log("[BBBUI2] " + Tag + " vitrine=ouverte famille=" + UI2FamillesDeVitrine.Carte[index].id + " objets=" + entrees.Count);

            if (d_abord) JouerLaTransition(1f, anime);
        }

        /// <summary>
        /// Revenir au casier.
        /// </summary>
        public void FermerLaVitrine(bool anime)
        {
            // Does nothing in the locker. The grid is closed without a fade before the state
            // switches.
            if (!enVitrine) return;
            FermerToutVoirSansAnimer();
            enVitrine = false;
            // The family is remembered so that selection lands back on its slot once the
            // transition ends.
            int famillePosee = familleOuverte;
            regardee = null;

            PeindreLaCarte();
            PeindreLeCasier();
            PeindreLeTitreDuSousEcran();
            PeindreLEtat();
            // The diorama tint returns to rank 0 when leaving the showcase.
            if (diorama != null) diorama.Teinter(0, Application.isPlaying);
            JouerLaTransition(0f, anime, famillePosee);
        }

        /// <summary>Faire défiler les familles tour à tour, par geste comme par clavier. Modulé, jamais borné.</summary>
        public void FamilleSuivante(int pas)
        {
            // The double modulo wraps negative steps. With 5 families, open family 0 and step -1,
            // ((0 - 1) % 5 + 5) % 5 gives 4, the last family. From the locker it counts from
            // family 0.
            int total = UI2FamillesDeVitrine.Carte.Length;
            int depart = familleOuverte < 0 ? 0 : familleOuverte;
            OuvrirLaFamille(((depart + pas) % total + total) % total, anime: true);
        }

        // ------------------------------------------------------------------
        // La transition (du casier à la vitrine)
        // ------------------------------------------------------------------

        private void JouerLaTransition(float cible, bool anime, int familleRendue = -1)
        {
            // The family active at the start is captured, so every step poses the same family. The
            // duration scales with the distance left. For example, going to 1 from progress 0.4
            // takes DureeClaire(0.30) × 0.6.
            transition = UI2Motion.TuerLeTween(transition);
            int active = enVitrine ? familleOuverte : -1;
            float duree = anime && Application.isPlaying && UI2Motion.RegimeClair == UI2Motion.Regime.Complet
                ? UI2Motion.DureeClaire(cible > 0.5f ? 0.30f : 0.18f) * Mathf.Abs(cible - etat) : 0f;
            // A zero duration (not animated, not playing, or the motion regime not full) applies
            // the final state at once and runs the same after-steps as the tween.
            if (duree <= 0f)
            {
                etat = cible;
                PoserLaTransition(active);
                RepeindreApresLaTransition();
                ApresLaTransition(familleRendue);
                return;
            }
            // Linear and on unscaled time. Each step updates etat and reposes the layout.
            // Completion clears the handle, then repaints the sheet and moves the selection.
            transition = DOTween.To(() => etat, (float v) => { etat = v; PoserLaTransition(active); }, cible, duree)
                                .SetEase(Ease.Linear).SetUpdate(true)
                                .OnComplete(() => { transition = null; RepeindreApresLaTransition(); ApresLaTransition(familleRendue); });
            Suivre(transition);
        }

        private void RepeindreApresLaTransition()
        {
            // The sheet is only repainted when the motion ended inside the showcase.
            if (enVitrine) PeindreLaFiche();
        }

        /// <summary>La sélection suit la destination du mouvement : la bande en vitrine, l'emplacement du casier dehors.</summary>
        private void ApresLaTransition(int familleRendue)
        {
            // Selection is only moved while playing, with an event system, and when this screen is
            // on top. Inside the showcase it falls back to the single button if the band has no
            // centre entry.
            if (!Application.isPlaying || EventSystem.current == null || !EstAuSommetDeLaPile) return;
            Selectable cible;
            if (enVitrine)
            {
                cible = bande != null ? bande.EntreeDuCentre() : null;
                if (cible == null) cible = BoutonDe(boutonUnique);
            }
            else
            {
                var emplacement = familleRendue >= 0 && familleRendue < emplacementsDuCasier.Length ? emplacementsDuCasier[familleRendue] : null;
                cible = emplacement != null ? BoutonDe(emplacement.bouton) : null;
            }
            if (cible != null) EventSystem.current.SetSelectedGameObject(cible.gameObject);
        }

        private void PoserLaTransition(int active)
        {
            // The layout alone turns etat into positions. Without it the transition has no visible
            // effect.
            if (miseEnPage != null) miseEnPage.Poser(etat, active);
        }

        // ------------------------------------------------------------------
        // Les entrées de la famille ouverte
        // ------------------------------------------------------------------

        private void ConstruireLesEntrees(bool garderLOrdre = false)
        {
            // Starts from an empty list, so the locker or any state other than "served" yields no
            // entries and no sources.
            entrees = new List<UI2EditeurDeCarte.Entree>();
            sources.Clear();
            if (familleOuverte < 0 || EtatCourant() != EtatDeLaListe.Liste) return;
            string kind = UI2FamillesDeVitrine.Carte[familleOuverte].kind;
            List<UI2EditeurDeCarte.Entree> liste = UI2EditeurDeCarte.Construire(kind,
                (UI2EditeurDeCarte.Filtre)Mathf.Clamp(filtreDuPanneau, 0, 2));
            // Titles are regrouped by source, and the parallel sources list is filled in the same
            // pass.
            if (kind == "title")
                liste = UI2SourcesDesTitres.Ranger(liste, UI2SourcesDesTitres.ObjetsDuPasseServi(), sources);
            entrees = liste;
            // Au rafraîchissement, la liste garde l'ordre déjà montré.
            if (garderLOrdre && familleDeLOrdre == familleOuverte && filtreDeLOrdre == filtreDuPanneau && ordreDeLaGrille.Count > 0)
            {
                // Section numbers are passed only when sources are exactly parallel to entries.
                // The same permutation is then applied to both lists, so they stay aligned.
                var cles = new List<string>(entrees.Count);
                foreach (var e in entrees) cles.Add(UI2EditeurDeCarte.CleDOrdre(e));
                List<int> sections = null;
                if (sources.Count == entrees.Count && sources.Count > 0)
                {
                    sections = new List<int>(sources.Count);
                    foreach (var s in sources) sections.Add((int)s);
                }
                List<int> permutation = UI2EditeurDeCarte.OrdreGarde(cles, ordreDeLaGrille, sections);
                UI2EditeurDeCarte.Permuter(entrees, permutation);
                if (sections != null) UI2EditeurDeCarte.Permuter(sources, permutation);
            }
            // The order now shown is recorded with its family and filter, so the next refresh can
            // keep it.
            ordreDeLaGrille.Clear();
            foreach (var e in entrees) ordreDeLaGrille.Add(UI2EditeurDeCarte.CleDOrdre(e));
            familleDeLOrdre = familleOuverte;
            filtreDeLOrdre = filtreDuPanneau;
        }

        /// <summary>L'objet visé s'il est dans la liste, sinon l'objet porté, sinon le premier.</summary>
        private int IndexAOuvrir(string identiteVisee)
        {
            // Priority is the aimed identity, then the worn entry, then 0. It returns 0 even for
            // an empty list, so callers check the range.
            for (int i = 0; !string.IsNullOrEmpty(identiteVisee) && i < entrees.Count; i++)
                if (string.Equals(entrees[i].id, identiteVisee, StringComparison.Ordinal)) return i;
            for (int i = 0; i < entrees.Count; i++)
                if (entrees[i].equipe) return i;
            return 0;
        }

        private bool FamilleDesTitres
        {
            // True only for the family whose kind is "title". Titles get their own card size and
            // sections.
            get { return familleOuverte >= 0 && UI2FamillesDeVitrine.Carte[familleOuverte].kind == "title"; }
        }

        public int NombreDeCartes { get { return entrees.Count; } }

        public Vector2 TailleDesCartes
        {
            get
            {
                // Titles use fixed phone or PC sizes. Other families take the layout's grid size
                // when both sides exceed one unit, otherwise the fixed band size for the variant.
                bool compacte = UI2VarianteCompacte.EstUneVariante(this);
                if (FamilleDesTitres)
                    return compacte ? UI2Clair.Vitrine.CarteTitreBTel : UI2Clair.Vitrine.CarteTitreBPc;
                Vector2 taille = miseEnPage != null ? miseEnPage.TailleDesCartesDeLaGrille : Vector2.zero;
                if (taille.x > 1f && taille.y > 1f) return taille;
                return compacte ? UI2Clair.Vitrine.CarteBandeTel : UI2Clair.Vitrine.CarteBandePc;
            }
        }

        public void PeindreLaCarte(GameObject objet, int index)
        {
            // An out-of-range index paints nothing.
            PeindreUneCarte(objet, index >= 0 && index < entrees.Count ? entrees[index] : null, index, dansLaListe: true);
        }

        private void PeindreUneCarte(GameObject objet, UI2EditeurDeCarte.Entree e, int index, bool dansLaListe = true)
        {
            UI2CarteDeVitrine carte = objet != null ? objet.GetComponent<UI2CarteDeVitrine>() : null;
            if (carte == null || e == null) return;
            // Poses the reward from the local player card in the current language, with both
            // currency sprites. The remaining arguments are passed as given.
            carte.PoserRecompense(e, UI2CartesDeJoueurs.Locale, index * 0.137f, UI2Strings.CurrentLanguageCode(),
                                  monnaieCredits, monnaieBaps, 46.8f, 21.25f);
            // Only list cards can be designated, and only when they match the entry looked at.
            carte.Designer(dansLaListe && MemeEntree(e, regardee), null);
        }

        public int SectionDe(int index)
        {
            // Sections exist only for titles. Any other family or an out-of-range index gives -1,
            // meaning no section.
            if (!FamilleDesTitres || index < 0 || index >= sources.Count) return -1;
            return (int)sources[index];
        }

        public string LibelleDeSection(int section, out Sprite glyphe)
        {
            // Out-of-range section numbers are clamped to a valid source. The fallback label is
            // the source's enum name.
            var source = (UI2SourcesDesTitres.Source)Mathf.Clamp(section, 0, UI2SourcesDesTitres.Ordre.Length - 1);
            glyphe = UI2CalquesDeCarte.Glyphe(UI2SourcesDesTitres.Glyphe(source));
            return UI2Strings.Resolve(UI2SourcesDesTitres.Terme(source), UI2Strings.CurrentLanguageCode(), source.ToString());
        }

        public void CarteCentree(int index, bool parGeste)
        {
            // Band callback: the entry is looked at again only when the centred card differs from
            // the current one. Repeat notifications on the same card are therefore cheap.
            if (index >= 0 && index < entrees.Count && !MemeEntree(entrees[index], regardee))
                Regarder(entrees[index]);
        }

        public void CarteValidee(int index)
        {
            // Validating acts only on the centred card. Validating a side card is ignored.
            if (bande != null && index == bande.IndexCentre) ToucherLaCarte(index);
        }

        private static bool MemeEntree(UI2EditeurDeCarte.Entree a, UI2EditeurDeCarte.Entree b)
        {
            // Null never matches anything, not even null. Entries match on the "aucune" flag,
            // ordinal id and kind, so two empty entries of the same kind match.
            return a != null && b != null && a.aucune == b.aucune
                && string.Equals(a.id, b.id, StringComparison.Ordinal) && a.kind == b.kind;
        }

        private void Regarder(UI2EditeurDeCarte.Entree e)
        {
            // A new item is marked seen both in the store and on the local entry, so its badge
            // drops without a rebuild.
            regardee = e;
            if (e != null && e.nouveau && !string.IsNullOrEmpty(e.id))
            {
                UI2NouveautesDeRecompenses.Vu(e.id);
                e.nouveau = false;
            }
            PeindreLaCarte();
            PeindreLaFiche();
            // The diorama takes the rank of the item, or 0 for no entry or an empty entry.
            if (diorama != null) diorama.Teinter(e != null && !e.aucune ? e.rang : 0, Application.isPlaying);
            if (bande != null)
            {
                // Every band card is redesignated against the new entry, so exactly the matching
                // built card shows as designated.
                for (int i = 0; i < entrees.Count; i++)
                {
                    GameObject objet = bande.CarteDe(i);
                    UI2CarteDeVitrine carte = objet != null ? objet.GetComponent<UI2CarteDeVitrine>() : null;
                    if (carte != null) carte.Designer(MemeEntree(entrees[i], regardee), null);
                }
            }
        }

        /// <summary>Toucher une carte : la regarder, puis appliquer le geste du modèle d'équipement.</summary>
        public void ToucherLaCarte(int index)
        {
            // indexTouche is set before the model is asked. CarteDuModele then treats this card as
            // touched, not merely centred, which can change the gesture returned.
            UI2EditeurDeCarte.Entree e = index >= 0 && index < entrees.Count ? entrees[index] : null;
            if (e == null) return;
            if (!MemeEntree(e, regardee)) Regarder(e);
            indexTouche = index;
            UI2SourcesDesObjets.SourceDObjet source;
            UI2ModeleDEquipement.Geste geste = UI2ModeleDEquipement.AuToucher(CarteDuModele(e, index, out source));
            // Only equip and remove gestures write to the account. The sheet is repainted either
            // way, so its button reflects the touch.
            if (geste == UI2ModeleDEquipement.Geste.Equiper || geste == UI2ModeleDEquipement.Geste.Retirer)
                EcrireLaFamille(e);
            PeindreLaFiche();
        }

        public void Equiper()
        {
            UI2EditeurDeCarte.Entree e = regardee;
            // Nothing is written with no entry, a non-equipable entry, or an entry already worn.
            if (e == null || !e.Equipable || e.equipe) return;
            EcrireLaFamille(e);
            PeindreLaFiche();
        }

        private static bool MemeDemandeDeLaCarte(DemandeDeLaCarte x, DemandeDeLaCarte y)
        {
            // Ordinal identity comparison, so null equals null. Two empty-slot requests of the
            // same kind are therefore one request.
            return x.kind == y.kind && string.Equals(x.identite, y.identite, StringComparison.Ordinal);
        }

        /// <summary>Écrit l'emplacement de la famille ; les demandes d'un même groupe partent en lot.</summary>
        private void EcrireLaFamille(UI2EditeurDeCarte.Entree e)
        {
            // The session is captured at call time, and the write flag is raised at once. An empty
            // entry is sent with a null identity, meaning the slot is cleared.
            if (e == null) return;
            int session = UI2Stubs.GenerationDeSession;
            var demande = new DemandeDeLaCarte { kind = e.kind, identite = e.aucune ? null : e.id, entree = e };
            ecritureEnCours = true;
            demandesDeLaCarte.Demander(UI2RecompensesDuCompte.GroupeDEcriture(e.kind), e.kind, demande,
                (IList<DemandeDeLaCarte> lot, Action fini) =>
                {
                    // The batch callback must always call fini. A destroyed screen or a changed
                    // session releases the batch without writing.
                    if (this == null || session != UI2Stubs.GenerationDeSession)
                    {
                        fini();
                        return;
                    }
                    var familles = new List<string>(lot.Count);
                    var identites = new List<string>(lot.Count);
                    for (int i = 0; i < lot.Count; i++)
                    {
                        familles.Add(lot[i].kind);
                        identites.Add(lot[i].identite);
                    }
                    // The last request in the batch drives the log and the celebration.
                    DemandeDeLaCarte derniere = lot[lot.Count - 1];
                    UI2RecompensesDuCompte.EcrireLesEmplacements(familles, identites, (bool ok, string raison) =>
                    {
                        // The batch is released before the verdict is handled, even when the
                        // screen is gone or the session changed. In those two cases the verdict is
                        // dropped.
                        fini();
                        if (this == null || session != UI2Stubs.GenerationDeSession) return;
                        SurLeVerdictDeLaCarte(ok, raison, lot, derniere);
                    });
                });
        }

        private void SurLeVerdictDeLaCarte(bool ok, string raison, IList<DemandeDeLaCarte> lot, DemandeDeLaCarte derniere)
        {
            // Stays true while another batch is still in flight, so the Equip button remains
            // blocked.
            ecritureEnCours = demandesDeLaCarte.EnVol;
            indexTouche = -1;
            string lang = UI2Strings.CurrentLanguageCode();
            if (ok)
            {
                // On success, every identity written in the batch is recorded as recent for its
                // kind. Clears are not recorded. On failure, a toast shows the reason term, with
                // the raw reason as fallback text.
                for (int i = 0; i < lot.Count; i++)
                    if (!string.IsNullOrEmpty(lot[i].identite)) UI2RecentsDeLaCollection.Retenir(lot[i].kind, lot[i].identite);
            }
            else
            {
                UI2Toasts.Montrer(UI2Toast.Type.Erreur,
                    UI2Strings.Resolve(UI2EditeurDeCarte.TermeDeRaison(raison), lang, raison), null, null);
            }
            Debug.Log("[BBBUI2] " + Tag + " ecriture=" + (ok ? "servie" : "refusee") + " familles=" + lot.Count
                + " derniere=" + derniere.kind + (ok ? string.Empty : " raison=" + raison));
            // The forced refresh runs before the celebration, so the band reflects the new state
            // when the anchor is looked up.
            Rafraichir(forcer: true);
            // Celebrates only a successful write whose last entry has rank 4 or more, anchored
            // near that item in the band when one can be found.
            if (ok && derniere.entree != null && derniere.entree.rang >= 4)
            {
                RectTransform ancre = UI2CollectionScreen.AncreDeLaFete(bande, IndexDeLIdentite(derniere.entree.id), ficheRarete, boutonUnique);
                if (ancre != null) UI2Particules.Celebrer(ancre, 0f, 28);
            }
        }

        private UI2ModeleDEquipement.Carte CarteDuModele(UI2EditeurDeCarte.Entree e, int index, out UI2SourcesDesObjets.SourceDObjet source)
        {
            source = default(UI2SourcesDesObjets.SourceDObjet);
            // A card counts as designated without touching unless its index is the one last
            // touched.
            var carte = new UI2ModeleDEquipement.Carte { designeeSansToucher = index != indexTouche };
            if (e == null) return carte;
            if (indexDuPasse == null) indexDuPasse = UI2SourcesDesObjets.IndexDuPasse.Lire();
            UI2Boutique.Article article;
            // An entry is on sale only when not owned, not empty, not retired, and the shop
            // returns an offer for its id.
            bool enVente = !e.possede && !e.aucune && !e.retire && UI2Boutique.TryOffreDeRecompense(e.id, out article);
            carte.aucun = e.aucune;
            // Empty entries count as owned, so the model never offers to buy "nothing".
            carte.possede = e.possede || e.aucune;
            carte.porte = e.equipe;
            carte.indisponible = e.retire;
            carte.enVente = enVente;
            // Empty entries get no source. An item counts as purchasable for the deduction when it
            // is flagged achetable, not flagged nonAchetable, and has a positive credits or baps
            // price.
            if (!e.aucune)
                source = UI2SourcesDesObjets.Deduire(e.id, e.cle, e.possede, e.source, enVente,
                    e.achetable && !e.nonAchetable && (e.prixCredits > 0 || e.prixBaps > 0), indexDuPasse);
            carte.destination = source.destination;
            return carte;
        }

        // ------------------------------------------------------------------
        // Le rafraîchissement et la peinture
        // ------------------------------------------------------------------

        private void Rafraichir(bool forcer)
        {
            // The fingerprint gathers the language, the account, catalogue, rarity and card
            // versions, and the item count of the current catalogue (-1 with none).
            var empreinte = new Empreinte
            {
                langue = UI2Strings.CurrentLanguageCode(),
                compte = UI2RecompensesDuCompte.Version,
                catalogue = UI2CatalogueDesRecompenses.Version,
                raretes = UI2RaretesDeRecompenses.Version,
                cartes = UI2CartesDeJoueurs.Version,
                contenu = CatalogueDeRecompenses.Actuel != null ? CatalogueDeRecompenses.Actuel.Nombre : -1
            };
            // An unforced refresh with an unchanged fingerprint returns here, which keeps the
            // per-frame call cheap.
            if (!forcer && empreinteConnue && empreinte.Egale(empreinteVue)) return;
            empreinteVue = empreinte;
            empreinteConnue = true;
            // A session change since the flow started drops any pending family or aimed object.
            if (generationDuParcours != UI2Stubs.GenerationDeSession)
            {
                generationDuParcours = UI2Stubs.GenerationDeSession;
                familleAOuvrir = -1;
                objetAViser = null;
            }
            // A pending family opening repaints the showcase itself, so only the locker is painted
            // here before returning.
            if (familleAOuvrir >= 0 && OuvrirLaFamilleDemandee())
            {
                PeindreLeCasier();
                return;
            }
            // Clearing the card signature forces the large plate to be posed again.
            candidateVue = null;
            PeindreLeCasier();
            if (enVitrine)
            {
                // The aimed launch object wins. Otherwise the entry already looked at is kept by
                // identity across the rebuild.
                string visee = !string.IsNullOrEmpty(objetAViser) ? objetAViser : regardee != null ? regardee.id : null;
                int nombreAvant = entrees.Count;
                ConstruireLesEntrees(garderLOrdre: true);
                int index = IndexAOuvrir(visee);
                if (EtatCourant() == EtatDeLaListe.Liste) objetAViser = null;
                AssurerLesSources();
                // The recents emptiness is captured before repainting, so a flip can force a full
                // band rebuild.
                bool recentsVidesAvant = miseEnPage != null && miseEnPage.recentsVides;
                PeindreLesRecents();
                if (bande != null)
                {
                    bool recentsChanges = miseEnPage != null && miseEnPage.recentsVides != recentsVidesAvant;
                    // The band is rebuilt when the entry count changed, the target centre moved,
                    // or the recents row took or freed room. Otherwise its cards are only
                    // repainted.
                    if (nombreAvant != entrees.Count || bande.IndexCentre != index || recentsChanges)
                        bande.Reconstruire(index, false);
                    else
                        bande.Rafraichir();
                }
                Regarder(index >= 0 && index < entrees.Count ? entrees[index] : null);
                // An open grid is rebuilt from the new entries and repainted.
                if (toutVoirOuvert && grilleToutVoir != null)
                {
                    ConstruireLesEntreesDeToutVoir();
                    grilleToutVoir.Rafraichir();
                    PeindreToutVoir();
                }
            }
            else PeindreLaCarte();
            PeindreLeRail();
            PeindreLeTitreDuSousEcran();
            PeindreLEtat();
        }

        /// <summary>La carte en grand : la carte du joueur, avec l'objet regardé dans la vitrine.</summary>
        private void PeindreLaCarte()
        {
            // Builds the candidate card with the item looked at overlaid, but only inside the
            // showcase.
            UI2CarteDeJoueur carte = UI2EditeurDeCarte.Candidate(UI2CartesDeJoueurs.Locale, enVitrine ? regardee : null);
            bool iconeRegardee = enVitrine && regardee != null && string.Equals(regardee.kind, "icon", StringComparison.Ordinal);
            // The base-icon portrait substitution applies unless an icon is being looked at.
            if (!iconeRegardee) carte = carte.AvecLePortraitSiIconeDeBase(UI2Stubs.CreatureNom);
            string pseudo = UI2PageDuProfil.PseudoRiche();
            string signature = carte.Signature + "|" + pseudo;
            // The plate is posed again only when the card signature or the rich pseudo changed.
            if (string.Equals(signature, candidateVue, StringComparison.Ordinal)) return;
            candidateVue = signature;
            if (apercuPlaque != null)
            {
                apercuPlaque.fonduLeger = true;
                apercuPlaque.bordFonduSiDeBase = true;
                apercuPlaque.Poser(carte, pseudo, 0f, false);
            }
        }

        private void PeindreLeCasier()
        {
            string lang = UI2Strings.CurrentLanguageCode();
            // The locker shows the local card with its defaults applied.
            UI2CarteDeJoueur carte = UI2CartesDeJoueurs.Locale.AvecDefauts();
            for (int i = 0; i < emplacementsDuCasier.Length && i < UI2FamillesDeVitrine.Carte.Length; i++)
            {
                UI2EmplacementDeVitrine emplacement = emplacementsDuCasier[i];
                if (emplacement == null) continue;
                string kind = UI2FamillesDeVitrine.Carte[i].kind;
                // The titles slot never gets an entry. Other slots get a worn, owned entry when
                // the card holds a key for that kind, and none otherwise.
                string cle = kind == "title" ? null : CleDeLaCarte(carte, kind);
                UI2EditeurDeCarte.Entree portee = !string.IsNullOrEmpty(cle)
                    ? new UI2EditeurDeCarte.Entree { kind = kind, cle = cle, possede = true, equipe = true }
                    : null;
                emplacement.PoserUneRecompense(portee, carte, lang);
                // Each slot shows a "new" badge when its family has unseen items.
                emplacement.PoserLeNouveau(UI2NouveautesDeRecompenses.FamilleANouveau(kind));
            }
            UI2HubScreen.SetText(consigneCasier, UI2Strings.Resolve("ui2_vitrine_consigne", lang, "Tap a slot to change it"));
        }

        private static string CleDeLaCarte(UI2CarteDeJoueur ma, string kind)
        {
            // Any kind other than icon, frame, banner or title reads the medal key.
            switch (kind)
            {
                case "icon": return ma.icone;
                case "frame": return ma.cadre;
                case "banner": return ma.banniere;
                case "title": return ma.titre;
                default: return ma.medaille;
            }
        }

        private void PeindreLeRail()
        {
            for (int i = 0; i < entreesDuRail.Length && i < UI2FamillesDeVitrine.Carte.Length; i++)
            {
                // The open family never shows the "new" badge on its rail entry.
                if (entreesDuRail[i] != null)
                    entreesDuRail[i].PoserLeNouveau(i != familleOuverte
                        && UI2NouveautesDeRecompenses.FamilleANouveau(UI2FamillesDeVitrine.Carte[i].kind));
            }
            // The layout is reposed at the current progress, with -1 meaning the locker.
            if (miseEnPage != null) miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
        }

        private void PeindreLaFiche()
        {
            string lang = UI2Strings.CurrentLanguageCode();
            UI2EditeurDeCarte.Entree e = regardee;
            // The index of the entry looked at defaults to the band centre. When the centre does
            // not match that entry, it falls back to a search by reference in entrees.
            int index = bande != null ? bande.IndexCentre : -1;
            if (e != null && (index < 0 || index >= entrees.Count || !MemeEntree(entrees[index], e)))
                index = entrees.IndexOf(e);
            UI2HubScreen.SetText(ficheNom, e != null ? UI2EditeurDeCarte.Nom(e, lang) : string.Empty);
            PoserLeNomDeLaFiche();
            UI2Boutique.Article article;
            bool enVente = OffreDuChoix(out article);
            UI2SourcesDesObjets.SourceDObjet source;
            UI2ModeleDEquipement.Carte carte = CarteDuModele(e, index, out source);
            SourceCourante = source;
            ActionPrincipaleCourante = e != null ? UI2ModeleDEquipement.Principale(carte) : UI2ModeleDEquipement.ActionPrincipale.Aucune;
            UI2ModeleDEquipement.ActionPrincipale action = ActionPrincipaleCourante;
            bool surLaCarte = e != null && e.equipe && !e.aucune;
            // Line priority: empty medal slot worn, then "On your card" for a worn item, then the
            // shop offer line, then the readable source.
            LigneDeLaFicheCourante = e == null ? string.Empty
                : e.aucune && e.equipe ? UI2Strings.Resolve("ui2_carte_vide_medaille", lang, "Your card shows no medal")
                : surLaCarte ? UI2Strings.Resolve("ui2_carte_sur_ta_carte", lang, "On your card")
                : enVente ? UI2Boutique.SourceDansLesOffres(article, lang)
                : SourceLisible(e, lang);
            UI2HubScreen.SetText(ficheSource, LigneDeLaFicheCourante);
            PeindreLaLigneDeLaFiche(surLaCarte);

            // The rarity chip is hidden for rank 0 and for empty entries.
            int rang = e != null && !e.aucune ? e.rang : 0;
            if (ficheRarete != null)
            {
                Allumer(ficheRarete.gameObject, rang > 0);
                if (rang > 0)
                {
                    UI2HubScreen.SetText(ficheRareteTexte, UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rang), lang, string.Empty));
                    UI2RareteClaire.PeindreLeChip(ficheRarete, ficheRareteTexte, rang);
                    UI2CarteDeVitrine.TenirLeMotDansSaPastille(ficheRarete, ficheRareteTexte);
                }
            }

            EtatDuBoutonUnique = EtatDAvant(action, surLaCarte);
            if (boutonUnique != null)
            {
                // The button is hidden with no entry, or when the model gives no action.
                Allumer(boutonUnique.gameObject, e != null && action != UI2ModeleDEquipement.ActionPrincipale.Aucune);
                string libelle;
                Sprite monnaie = null;
                switch (action)
                {
                    case UI2ModeleDEquipement.ActionPrincipale.Equiper:
                        libelle = UI2Strings.Resolve("ui2_vitrine_bouton_equiper", lang, "EQUIP");
                        break;
                    case UI2ModeleDEquipement.ActionPrincipale.Acheter:
                        // The buy label carries the formatted price. The currency sprite is
                        // credits for CristalViolet and baps for any other currency.
                        libelle = UI2Strings.Format("ui2_vitrine_bouton_acheter", lang, "BUY  {0}", UI2ShopOffer.Nombre(article.prix));
                        monnaie = article.monnaie == UI2Boutique.Monnaie.CristalViolet ? monnaieCredits : monnaieBaps;
                        break;
                    case UI2ModeleDEquipement.ActionPrincipale.VoirAuPasse:
                        libelle = UI2Strings.Resolve("ui2_vitrine_bouton_voir_au_passe", lang, "SEE IN THE PASS");
                        break;
                    case UI2ModeleDEquipement.ActionPrincipale.VoirLeClassement:
                        libelle = UI2Strings.Resolve("ui2_vitrine_bouton_voir_le_classement", lang, "SEE RANKING");
                        break;
                    case UI2ModeleDEquipement.ActionPrincipale.Indisponible:
                        libelle = UI2Strings.Resolve("ui2_vitrine_bouton_indisponible", lang, "UNAVAILABLE");
                        break;
                    default:
                        libelle = string.Empty;
                        break;
                }
                // While a write is in flight on the Equip action, the label becomes an ellipsis
                // and the button is unusable.
                bool ecritureDeLEquipement = ecritureEnCours && action == UI2ModeleDEquipement.ActionPrincipale.Equiper;
                if (ecritureDeLEquipement) libelle = "…";
                UI2HubScreen.SetText(boutonUnique.label, libelle);
                boutonUnique.SetUsable(action != UI2ModeleDEquipement.ActionPrincipale.Indisponible && !ecritureDeLEquipement);
                // The glyph and the currency icon are exclusive. The glyph shows only when no
                // currency sprite applies.
                Allumer(boutonUniqueGlyphe != null ? boutonUniqueGlyphe.gameObject : null, monnaie == null);
                if (boutonUniqueMonnaie != null)
                {
                    boutonUniqueMonnaie.sprite = monnaie;
                    Allumer(boutonUniqueMonnaie.gameObject, monnaie != null);
                }
            }
        }

        /// <summary>Pose le corps du nom de la fiche à la place disponible.</summary>
        private void PoserLeNomDeLaFiche()
        {
            RectTransform parent = ficheNom != null ? ficheNom.transform.parent as RectTransform : null;
            if (parent == null) return;
            VerticalLayoutGroup groupe = parent.GetComponent<VerticalLayoutGroup>();
            // The available width is the parent width minus the horizontal padding of its vertical
            // layout group, if it has one. Both the width and the text are recorded for
            // TenirLeNomDeLaFiche.
            float place = parent.rect.width - (groupe != null ? groupe.padding.horizontal : 0f);
            placeDuNomPosee = place;
            texteDuNomPose = ficheNom.text;
            UI2CollectionScreen.PoserLeCorpsDUnNom(ficheNom, ref corpsDuNomDAuteur, place, miseEnPage != null && miseEnPage.Compact);
        }

        /// <summary>Repose le nom quand sa place ou son texte a changé.</summary>
        private void TenirLeNomDeLaFiche()
        {
            // Skipped while the name is inactive. A width change above half a unit, or any text
            // change, re-fits the name.
            RectTransform parent = ficheNom != null && ficheNom.isActiveAndEnabled ? ficheNom.transform.parent as RectTransform : null;
            if (parent == null) return;
            VerticalLayoutGroup groupe = parent.GetComponent<VerticalLayoutGroup>();
            float place = parent.rect.width - (groupe != null ? groupe.padding.horizontal : 0f);
            if (Mathf.Abs(place - placeDuNomPosee) > 0.5f
                || !string.Equals(ficheNom.text, texteDuNomPose, StringComparison.Ordinal))
                PoserLeNomDeLaFiche();
        }

        private void PeindreLaLigneDeLaFiche(bool surLaCarte)
        {
            if (ficheSource == null) return;
            bool montre = !string.IsNullOrEmpty(LigneDeLaFicheCourante);
            Transform ligne = ficheSource.transform.parent;
            // When the text sits in a parent named "Ligne", the whole line is toggled, glyph
            // included. Otherwise only the text is toggled.
            Allumer(ligne != null && ligne.name == "Ligne" ? ligne.gameObject : ficheSource.gameObject, montre);
            if (ficheSourceGlyphe != null && montre)
            {
                int i = UI2SourcesDesObjets.IndexDuGlyphe(SourceCourante);
                // A worn item shows the worn glyph. Otherwise the sprite for the source's glyph
                // index is used, falling back to the generic source glyph.
                Sprite sprite = surLaCarte ? glypheDePort
                    : glyphesDeSource != null && i >= 0 && i < glyphesDeSource.Length && glyphesDeSource[i] != null ? glyphesDeSource[i]
                    : glypheDeSource;
                if (sprite != null && ficheSourceGlyphe.sprite != sprite) ficheSourceGlyphe.sprite = sprite;
            }
        }

        private static UI2CollectionScreen.EtatDuBouton EtatDAvant(UI2ModeleDEquipement.ActionPrincipale action, bool porte)
        {
            // VoirAuPasse and VoirLeClassement have no case of their own and map to AObtenir. With
            // no action, a worn item reports Equipe and anything else reports Aucun.
            switch (action)
            {
                case UI2ModeleDEquipement.ActionPrincipale.Equiper:
                    return UI2CollectionScreen.EtatDuBouton.Equiper;
                case UI2ModeleDEquipement.ActionPrincipale.Acheter:
                    return UI2CollectionScreen.EtatDuBouton.Acheter;
                case UI2ModeleDEquipement.ActionPrincipale.Indisponible:
                    return UI2CollectionScreen.EtatDuBouton.Indisponible;
                case UI2ModeleDEquipement.ActionPrincipale.Aucune:
                    return porte ? UI2CollectionScreen.EtatDuBouton.Equipe : UI2CollectionScreen.EtatDuBouton.Aucun;
                default:
                    return UI2CollectionScreen.EtatDuBouton.AObtenir;
            }
        }

        private static string SourceLisible(UI2EditeurDeCarte.Entree e, string langue)
        {
            if (e == null) return string.Empty;
            if (e.retire) return UI2Strings.Resolve("ui2_carte_retire_detail", langue, string.Empty);
            // An unowned item reads "to obtain" when it is not purchasable or has no credits
            // price, so a baps-only price also reads "to obtain". Otherwise it shows the shop
            // price.
            if (!e.possede)
            {
                if (!e.achetable || e.prixCredits <= 0)
                    return UI2Strings.Resolve("ui2_carte_a_obtenir_detail", langue, string.Empty);
                return UI2Strings.Format("ui2_carte_en_boutique", langue, "{0}",
                    UI2Boutique.PrixLisible(e.prixCredits, e.prixBaps, langue));
            }
            // Owned portraits use the creature source term. A source with no term gives an empty
            // line.
            string terme = e.portrait ? "ui2_carte_source_creature" : UI2EditeurDeCarte.TermeDeSource(e.source);
            return terme == null ? string.Empty : UI2Strings.Resolve(terme, langue, string.Empty);
        }

        private static EtatDeLaListe EtatCourant()
        {
            UI2RecompensesDuCompte.Etat etatDuCompte = UI2RecompensesDuCompte.EtatCourant;
            // Served means the list can be built. An unavailable account maps its reason to
            // "coming soon", "no session" or error.
            if (etatDuCompte == UI2RecompensesDuCompte.Etat.Servi) return EtatDeLaListe.Liste;
            if (etatDuCompte == UI2RecompensesDuCompte.Etat.Indisponible)
            {
                string raison = UI2RecompensesDuCompte.Raison;
                if (raison == "route-absente") return EtatDeLaListe.Bientot;
                if (raison == "session") return EtatDeLaListe.SansSession;
                return EtatDeLaListe.Erreur;
            }
            if (etatDuCompte == UI2RecompensesDuCompte.Etat.EnChargement) return EtatDeLaListe.Chargement;
            UI2BackendClient client = UI2BackendClient.Courant;
            // Any other account state still counts as loading while the backend session is alive,
            // and as "no session" otherwise.
            if (client != null && client.SessionVivante) return EtatDeLaListe.Chargement;
            return EtatDeLaListe.SansSession;
        }

        private void PeindreLEtat()
        {
            EtatDeLaListe etatDeLaListe = enVitrine ? EtatCourant() : EtatDeLaListe.Liste;
            // The state panel is shown only inside the showcase, either when the list is not
            // served or when it is served but empty.
            bool montre = enVitrine && (etatDeLaListe != EtatDeLaListe.Liste || entrees.Count == 0);
            Allumer(etatRecompenses, montre);
            if (!montre) return;

            UI2CollectionScreen.GlypheDEtat glyphe;
            string termeTitre, repliTitre;
            string termeLigne = null;
            string repliLigne = string.Empty;
            bool reessayer = false;
            switch (etatDeLaListe)
            {
                case EtatDeLaListe.Chargement:
                    glyphe = UI2CollectionScreen.GlypheDEtat.Chargement;
                    termeTitre = "ui2_vitrine_etat_chargement";
                    repliTitre = "Loading…";
                    break;
                case EtatDeLaListe.Bientot:
                    glyphe = UI2CollectionScreen.GlypheDEtat.Bientot;
                    termeTitre = "ui2_carte_bientot";
                    repliTitre = "Coming soon";
                    termeLigne = "ui2_carte_bientot_detail";
                    break;
                case EtatDeLaListe.Erreur:
                    glyphe = UI2CollectionScreen.GlypheDEtat.Panne;
                    termeTitre = "ui2_carte_etat_panne";
                    repliTitre = "Card unavailable";
                    termeLigne = "ui2_vitrine_etat_panne_ligne";
                    repliLigne = "Check your connection.";
                    reessayer = true;
                    break;
                case EtatDeLaListe.SansSession:
                    glyphe = UI2CollectionScreen.GlypheDEtat.SansSession;
                    termeTitre = "ui2_vitrine_etat_session";
                    repliTitre = "Not logged in";
                    termeLigne = "ui2_collection_recompenses_session";
                    repliLigne = "Log in to see your rewards.";
                    break;
                default:
                    glyphe = UI2CollectionScreen.GlypheDEtat.Vide;
                    termeTitre = "ui2_vitrine_etat_vide";
                    repliTitre = "Nothing here";
                    // The empty state explains the owned or shop filter when one is active. With
                    // "all" it shows the title alone.
                    termeLigne = filtreDuPanneau == 2 ? "ui2_vitrine_etat_vide_boutique"
                        : filtreDuPanneau == 1 ? "ui2_vitrine_etat_vide_possedes" : null;
                    break;
            }

            string lang = UI2Strings.CurrentLanguageCode();
            if (etatRecompensesGlyphe != null)
            {
                // The state sprite is taken by the glyph's enum value, so glyphesDEtat must follow
                // that order. An empty family uses its own rail glyph instead when one exists.
                int rangDuGlyphe = (int)glyphe;
                Sprite sprite = glyphesDEtat != null && rangDuGlyphe < glyphesDEtat.Length ? glyphesDEtat[rangDuGlyphe] : null;
                // Une famille vide montre le glyphe de sa propre entrée du rail.
                if (glyphe == UI2CollectionScreen.GlypheDEtat.Vide && familleOuverte >= 0 && entreesDuRail != null
                    && familleOuverte < entreesDuRail.Length && entreesDuRail[familleOuverte] != null
                    && entreesDuRail[familleOuverte].glyphe != null && entreesDuRail[familleOuverte].glyphe.sprite != null)
                    sprite = entreesDuRail[familleOuverte].glyphe.sprite;
                etatRecompensesGlyphe.sprite = sprite;
                etatRecompensesGlyphe.enabled = sprite != null;
            }
            UI2HubScreen.SetText(etatRecompensesTitre, UI2Strings.Resolve(termeTitre, lang, repliTitre));
            bool ligne = !string.IsNullOrEmpty(termeLigne);
            // The detail line and the retry button appear only for states that define them.
            if (ligne) UI2HubScreen.SetText(etatRecompensesTexte, UI2Strings.Resolve(termeLigne, lang, repliLigne));
            Allumer(etatRecompensesTexte != null ? etatRecompensesTexte.gameObject : null, ligne);
            Allumer(boutonReessayer != null ? boutonReessayer.gameObject : null, reessayer);
        }

        /// <summary>Ouvre « Tout voir » en fondu, sur l'objet regardé.</summary>
        public void OuvrirToutVoir()
        {
            // Requires the showcase, the panel and the grid. The filter resets to none, and the
            // entries are built before the grid is rebuilt.
            if (!enVitrine || panneauToutVoir == null || grilleToutVoir == null) return;
            toutVoirOuvert = true;
            filtreToutVoir = 0;
            ConstruireLesEntreesDeToutVoir();
            Allumer(panneauToutVoir.gameObject, true);
            // La vitrine se retire derrière « Tout voir ».
            if (miseEnPage != null) { miseEnPage.masquerLaVitrine = true; miseEnPage.Poser(etat, familleOuverte); }
            AssurerLesSources();
            // The grid focuses the entry looked at. When that entry is filtered out, IndexOf gives
            // -1, which is clamped to 0.
            grilleToutVoir.Reconstruire(TailleDesCartes, Mathf.Max(0, entreesToutVoir.IndexOf(regardee)));
            PeindreToutVoir();
            PeindreLeTitreDuSousEcran();

            fonduToutVoir = UI2Motion.TuerLeTween(fonduToutVoir);
            if (groupeToutVoir != null)
            {
                // Fades in over UI2Motion.Duree(0.22) on unscaled time. Outside play the panel
                // shows at full alpha at once.
                float duree = Application.isPlaying ? UI2Motion.Duree(0.22f) : 0f;
                groupeToutVoir.alpha = duree > 0f ? 0f : 1f;
                if (duree > 0f) fonduToutVoir = Suivre(groupeToutVoir.DOFade(1f, duree).SetEase(Ease.OutQuart).SetUpdate(true));
            }
            if (Application.isPlaying && EventSystem.current != null) grilleToutVoir.SelectionnerLeFocus();
        }

        /// <summary>Refermer « Tout voir » : la vitrine revient, la sélection retombe sur son centre.</summary>
        public void FermerToutVoir()
        {
            // Does nothing when the grid is closed. Selection returns to the band's centre entry
            // when there is one.
            if (!toutVoirOuvert) return;
            FermerToutVoirSansAnimer();
            PeindreLeTitreDuSousEcran();
            if (Application.isPlaying && EventSystem.current != null && bande != null && bande.EntreeDuCentre() != null)
                EventSystem.current.SetSelectedGameObject(bande.EntreeDuCentre().gameObject);
        }

        private void FermerToutVoirSansAnimer()
        {
            // Unlike FermerToutVoir, this neither repaints the trail nor moves the selection.
            // Callers that switch state do both themselves.
            toutVoirOuvert = false;
            fonduToutVoir = UI2Motion.TuerLeTween(fonduToutVoir);
            Allumer(panneauToutVoir != null ? panneauToutVoir.gameObject : null, false);
            // La vitrine revient.
            if (miseEnPage != null && miseEnPage.masquerLaVitrine)
            { miseEnPage.masquerLaVitrine = false; miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1); }
        }

        public void ChoisirLeFiltreDeToutVoir(int filtre)
        {
            // Choosing the active filter again toggles it off. Choosing 2 twice returns to 0.
            filtreToutVoir = filtreToutVoir == filtre ? 0 : filtre;
            ConstruireLesEntreesDeToutVoir();
            // The grid is rebuilt from its first card after a filter change.
            if (grilleToutVoir != null) grilleToutVoir.Reconstruire(TailleDesCartes, 0);
            PeindreToutVoir();
        }

        /// <summary>Choisir un filtre du panneau (grammaire B de la boutique) — la bande se recale sur l'objet porté.</summary>
        public void ChoisirLeFiltreDuPanneau(int filtre)
        {
            // The filter is clamped to Tous through Boutique. It is ignored outside the showcase
            // or when unchanged.
            filtre = Mathf.Clamp(filtre, (int)UI2EditeurDeCarte.Filtre.Tous,
                                         (int)UI2EditeurDeCarte.Filtre.Boutique);
            if (!enVitrine || filtre == filtreDuPanneau) return;
            filtreDuPanneau = filtre;
            indexTouche = -1;
            ConstruireLesEntrees();
            // With no aimed identity, the band lands on the worn entry or the first one.
            int pointDuDepart = IndexAOuvrir(null);
            AssurerLesSources();
            PeindreLesRecents();
            if (bande != null) bande.Reconstruire(pointDuDepart, false);
            Regarder(pointDuDepart >= 0 && pointDuDepart < entrees.Count ? entrees[pointDuDepart] : null);
            PeindreLesFiltresDuPanneau();
            PeindreLEtat();
        }

        private void PeindreLesFiltresDuPanneau()
        {
            for (int i = 0; filtresDuPanneau != null && i < filtresDuPanneau.Length; i++)
                UI2CollectionScreen.PoserLOnglet(filtresDuPanneau[i], i == filtreDuPanneau);
        }

        public void ChoisirLeFiltre(UI2EditeurDeCarte.Filtre nouveau)
        {
            // Only stores the filter and rebuilds the grid entries, without rebuilding or
            // repainting the grid.
            filtreToutVoir = (int)nouveau;
            ConstruireLesEntreesDeToutVoir();
        }

        private void ConstruireLesEntreesDeToutVoir()
        {
            entreesToutVoir.Clear();
            sourcesToutVoir.Clear();
            // Keeps entrees order. Filter 1 keeps owned entries, empty ones included. Filter 2
            // keeps unowned entries flagged achetable and not nonAchetable. Sources are copied
            // only for indices they cover, so they stay parallel for titles.
            for (int i = 0; i < entrees.Count; i++)
            {
                var e = entrees[i];
                bool possede = e.possede || e.aucune;
                bool achetable = !possede && e.achetable && !e.nonAchetable;
                if (filtreToutVoir == 1 && !possede) continue;
                if (filtreToutVoir == 2 && !achetable) continue;
                entreesToutVoir.Add(e);
                if (i < sources.Count) sourcesToutVoir.Add(sources[i]);
            }
        }

        private void PeindreToutVoir()
        {
            for (int i = 0; i < filtresToutVoir.Length; i++)
            {
                var bouton = filtresToutVoir[i];
                if (bouton == null) continue;
                bouton.ongletActif = (i + 1) == filtreToutVoir;
                bouton.ApplyVisualState();
            }
            // The counter counts over the full panel list, not the filtered grid, and shows owned
            // over sellable.
            UI2EditeurDeCarte.Compter(entrees, out int possedes, out int vendables);
            UI2HubScreen.SetText(compteurToutVoir, UI2ShopOffer.Nombre(possedes) + " / " + UI2ShopOffer.Nombre(vendables));
        }

        /// <summary>Préchauffe la réserve de cartes de la bande tant que l'écran n'est pas ouvert.</summary>
        public int PrechaufferLaReserve(int lot)
        {
            // Prewarms only while the screen is closed. The shared copy is taken once and returned
            // in OnDestroy, and at least one card is prepared per call.
            if (bande == null || UI2Menus.IsScreenOpen(this)) return 0;
            if (!copiesDoucesTenues)
            {
                copiesDoucesTenues = true;
                UI2CopiesDeDecoupeDouce.Prendre();
            }
            return bande.Prechauffer(15, Mathf.Max(1, lot));
        }

        /// <summary>Fin de vie : rendre la copie en prêt partagé (compteur <see cref="UI2CopiesDeDecoupeDouce"/>).</summary>
        protected override void OnDestroy()
        {
            // The shared copy is returned only when this instance took it, and only once.
            if (copiesDoucesTenues) { copiesDoucesTenues = false; UI2CopiesDeDecoupeDouce.Rendre(); }
            base.OnDestroy();
        }

        /// <summary>Recoudre la bande au bouton unique.</summary>
        public void CoudreLaNavigation()
        {
            if (bande != null) bande.PoserLesVoisins(BoutonDe(boutonUnique), null);
        }

        private static void Allumer(GameObject piece, bool allume)
        {
            // Avoids calling SetActive when the state already matches. A null object is ignored.
            if (piece != null && piece.activeSelf != allume) piece.SetActive(allume);
        }

        // ------------------------------------------------------------------
        // Les types internes
        // ------------------------------------------------------------------

        private struct Empreinte
        {
            /// <summary>
            /// One field per data version read by Rafraichir. A difference in any of them counts as
            /// a change.
            /// </summary>
            public int compte;
            public int catalogue;
            public int raretes;
            public int cartes;
            public int contenu;
            public string langue;

            /// <summary>
            /// Field-by-field comparison, with an ordinal check on the language.
            /// </summary>
            public bool Egale(Empreinte o)
            {
                return compte == o.compte && catalogue == o.catalogue && raretes == o.raretes
                    && cartes == o.cartes && contenu == o.contenu
                    && string.Equals(langue, o.langue, StringComparison.Ordinal);
            }
        }

        /// <summary>La source de la grille « Tout voir » : les entrées filtrées de l'écran.</summary>
        private sealed class SourceDeLaGrille : UI2ISourceDeBande
        {
            /// <summary>
            /// Reads the screen's private grid lists directly, so it always reflects the latest
            /// ConstruireLesEntreesDeToutVoir.
            /// </summary>
            private readonly UI2CarteDeJoueurScreen ecran;

            public SourceDeLaGrille(UI2CarteDeJoueurScreen e)
            {
                ecran = e;
            }

            public int NombreDeCartes { get { return ecran.entreesToutVoir.Count; } }

            public Vector2 TailleDesCartes { get { return ecran.TailleDesCartes; } }

            public void PeindreLaCarte(GameObject carte, int index)
            {
                ecran.PeindreUneCarte(carte,
                    index >= 0 && index < ecran.entreesToutVoir.Count ? ecran.entreesToutVoir[index] : null, index, true);
            }

            public int SectionDe(int index)
            {
                if (!ecran.FamilleDesTitres || index < 0 || index >= ecran.sourcesToutVoir.Count) return -1;
                return (int)ecran.sourcesToutVoir[index];
            }

            public string LibelleDeSection(int section, out Sprite glyphe)
            {
                return ecran.LibelleDeSection(section, out glyphe);
            }

            public void CarteCentree(int index, bool parGeste)
            {
                // Centring a grid card closes the grid and centres the band on the same entry,
                // found by reference in entrees. An entry not found leaves the band where it was.
                UI2EditeurDeCarte.Entree e = index >= 0 && index < ecran.entreesToutVoir.Count ? ecran.entreesToutVoir[index] : null;
                int rang = e != null ? ecran.entrees.IndexOf(e) : -1;
                ecran.FermerToutVoir();
                if (rang >= 0 && ecran.bande != null) ecran.bande.Centrer(rang, false, true);
            }

            public void CarteValidee(int index)
            {
                CarteCentree(index, true);
            }
        }

        private struct DemandeDeLaCarte
        {
            /// <summary>
            /// A null identity means the slot is cleared. The entry is kept so the verdict can read
            /// its rank for the celebration.
            /// </summary>
            public string kind;
            public string identite;
            public UI2EditeurDeCarte.Entree entree;
        }

        private enum EtatDeLaListe
        {
            /// <summary>
            /// Values of the list state computed by EtatCourant. Only Liste lets entries be built.
            /// </summary>
            Liste = 0,
            Chargement = 1,
            Bientot = 2,
            Erreur = 3,
            SansSession = 4,
        }
    }
}
