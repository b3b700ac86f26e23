/*
 * Runs the creatures page. Poser filters the frozen roster by category and search text into a
 * UI2SourceDesCreatures that feeds the grid, then repaints the rail, header, empty state, doors,
 * title, stage and key hints. A designation moves from previsualisee (hover or focus) to voulue
 * (the target, with a delay) to posee (what the stage shows), and Update advances it every frame.
 * A detail sheet (the fiche) can open over the page, either directly or from a static pending
 * request that Init consumes. LeviersDeBanc holds static overrides for network state, the clock,
 * the player's creature and the door states.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // =============================================================================
    // <summary>
    // L'hôte de la page CREATURES (`O3`). C'est sa propre racine : il câble
    // lui-même ses relais, sa grille, sa vedette et sa fiche.
    //
    // Ce n'est ni la collection (`E2`) ni la galerie (`E4`) : c'est une page du
    // hub, mais « une page d'exposition, pas un outil de réglage » — on vient y
    // choisir, pas y arranger.
    // </summary>
    // =============================================================================
    public sealed class UI2PageDesCreatures : UI2MenuBase,
        UI2SourceDesCreatures.IPage,
        IUI2MarqueDeSelectionLocale,
        IUI2PiluleDesSoldes,
        UI2RechercheVisible.IUI2PageQuiCedeALaBande,
        UI2RechercheVisible.IUI2PageQuiPlaceLaBandeAuPc
    {
        /// <summary>
        /// The key this class passes to UI2Menus.Open, Basculer and Has. The static entry points
        /// use it to open the page.
        /// </summary>
        public const string CatalogName     = "UI2PageDesCreatures";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2PageDesCreatures";

        // ----- Ce qu'un essai peut faire faire au code dans un vrai Canvas.
        // N'existe que pour le banc, qui tient la page dans le monde qu'elle
        // décrit. L'appli n'y touche jamais.
        public static class LeviersDeBanc
        {
            /// <summary>
            /// Null means the HorsLigne property falls through to UI2EtatDuReseau.HorsLigne. A
            /// value overrides the real network state everywhere on the page.
            /// </summary>
            public static bool? horsLigne;
            /// <summary>
            /// When non-empty, Choisir refuses every selection with this reason code before asking
            /// UI2Cosmetiques.
            /// </summary>
            public static string refus;
            /// <summary>
            /// Overrides UI2Creation.DossiersActifs. That count decides between CreationEnRoute and
            /// CreationsVide and feeds the Workshop door.
            /// </summary>
            public static int? dossiersActifs;
            /// <summary>
            /// Forces the Workshop door state and bypasses UI2PorteDeCreatures.EtatDeLAtelier in
            /// PoserLesPortes. The next field does the same for the Gallery door.
            /// </summary>
            public static UI2PorteDeCreatures.EtatDePorte? atelier;
            public static UI2PorteDeCreatures.EtatDePorte? galerie;
            /// <summary>
            /// Replaces Time.unscaledTime in Maintenant. The pose delay, the refusal timeout and
            /// the first-visit mark can then be stepped by hand.
            /// </summary>
            public static Func<float> horloge;
            /// <summary>
            /// Overrides the player's creature. Reussir writes into it only when it is already set,
            /// so a bench-chosen creature follows successful choices.
            /// </summary>
            public static string creatureDuJoueur;
            /// <summary>
            /// Incremented by each PoserLeModele call, including calls where no stage is wired or
            /// the identifier is empty.
            /// </summary>
            public static int posesDeLaVedette;
            /// <summary>
            /// Forces the sheet to behave as a creation: it gets the date and status row, the
            /// creation origin line and the rename and publish gestures. It also keeps the sheet
            /// from yielding to the band on phone.
            /// </summary>
            public static bool creation;
            /// <summary>
            /// Status shown by PeindreLeStatut when the sheet has no dossier. Null gives the enum's
            /// default value.
            /// </summary>
            public static UI2Resultat.Visibilite? visibilite;
            /// <summary>
            /// Checked after the offline and capability checks and before the account's own
            /// refusal. The first non-null reason blocks publishing.
            /// </summary>
            public static string refusDePublier;
            /// <summary>
            /// L'objet porté, fourni tel quel. Le banc en a besoin pour tenir un
            /// objet qui n'est chez personne quand l'essai se lance ; l'appli
            /// n'en pose pas.
            /// </summary>
            public static string objetPorte;

            /// <summary>
            /// Resets every lever to its neutral value. It also resets the page's remembered
            /// category to Toutes, because that static would otherwise survive from one opening to
            /// the next.
            /// </summary>
            public static void Remettre()
            {
                horsLigne = null;
                refus = null;
                dossiersActifs = null;
                atelier = null;
                galerie = null;
                horloge = null;
                creatureDuJoueur = null;
                posesDeLaVedette = 0;
                creation = false;
                visibilite = null;
                refusDePublier = null;
                objetPorte = null;
                derniereCategorie = UI2CategoriesDesCreatures.Categorie.Toutes;
            }
        }

        // ----- Ce qui passe devant la grille (§ 6.1).
        public enum EtatDeLaGrille
        {
            /// <summary>
            /// Only Ordinaire lets the grid show through. EtatCourant picks one of the others only
            /// when the source has zero cards: a non-blank search wins first, then the category
            /// decides.
            /// </summary>
            Ordinaire,
            RechercheVide,
            NouvellesVide,
            CreationsVide,
            CreationEnRoute,
        }

        /// <summary>
        /// The state last painted by PoserLEtat. GesteDeLEtat switches on this value instead of
        /// recomputing, so the button acts on the message the player sees.
        /// </summary>
        public EtatDeLaGrille EtatAffiche { get; private set; }

        // ----- Les quatre emplacements de la fiche (§ 8.3), au même ordre que
        // le stage.
        public static readonly string[] EmplacementsDeLaFiche = { "hats", "glasses", "shoes", "boomerangs" };

        /// <summary>
        /// The order of this array matters. Index i lines up with TermesDesCategories,
        /// ReplisDesCategories, entreesDesCategories, comptesDesCategories and comptes, and
        /// ChangerDeCategorie cycles in this order.
        /// </summary>
        public static readonly UI2CategoriesDesCreatures.Categorie[] Categories =
        {
            UI2CategoriesDesCreatures.Categorie.Toutes,
            UI2CategoriesDesCreatures.Categorie.DeBase,
            UI2CategoriesDesCreatures.Categorie.Nouvelles,
            UI2CategoriesDesCreatures.Categorie.MesCreations,
        };
        /// <summary>
        /// Resolve keys for the category labels, index-aligned with Categories. ReplisDesCategories
        /// gives the fallback text passed alongside each key to UI2Strings.Resolve.
        /// </summary>
        public static readonly string[] TermesDesCategories =
        {
            "ui2_cre8_cat_toutes", "ui2_cre8_cat_base", "ui2_cre8_cat_nouvelles", "ui2_cre8_cat_creations",
        };
        public static readonly string[] ReplisDesCategories = { "All", "Base", "New", "My creations" };
        public static readonly string[] GlyphesDesCategories = { "ListBullets", "SquaresFour", "Sparkle", "Feather" };

        /// <summary>
        /// Static, so the chosen category survives closing and reopening the page. Ouvrir restores
        /// it except on a first visit, which forces DeBase.
        /// </summary>
        private static UI2CategoriesDesCreatures.Categorie derniereCategorie = UI2CategoriesDesCreatures.Categorie.Toutes;

        // ----- Le câblage.
        public UI2EntreeDeRail[] entreesDesCategories = new UI2EntreeDeRail[0];
        /// <summary>
        /// Count labels, index-aligned with Categories. Entries past this array's length get no
        /// count written.
        /// </summary>
        public TextMeshProUGUI[] comptesDesCategories = new TextMeshProUGUI[0];
        /// <summary>
        /// Groups that lose interaction and fade to zero while the sheet is shown, then regain both
        /// when it closes.
        /// </summary>
        public CanvasGroup[] groupesDeLaPage = new CanvasGroup[0];
        /// <summary>
        /// Indexed by the integer value of UI2Resultat.Visibilite. A status past the end of the
        /// array leaves the previous sprite in place.
        /// </summary>
        public Sprite[] glyphesDeVisibilite = new Sprite[0];
        /// <summary>Les quatre cases du bloc de tenue (§ 8.6), dans l'ordre des emplacements.</summary>
        public UI2CaseDeTenue[] cases = new UI2CaseDeTenue[0];
        [Header("La fiche (C4)")]
        public CanvasGroup fiche;
        public UI2ButtonStyle ficheRetour;
        public TextMeshProUGUI ficheGrandNom;
        public TextMeshProUGUI ficheGrandeOrigine;
        /// <summary>Rangée de date + statut des créations (§ 8.4).</summary>
        public RectTransform ficheRangee;
        public Image ficheStatutFond;
        public Image ficheStatutGlyphe;
        public TextMeshProUGUI ficheStatutTexte;
        public UI2ButtonStyle ficheRenommer;
        public UI2ButtonStyle fichePublier;
        /// <summary>Le bloc de tenue, commun à toutes les fiches.</summary>
        public RectTransform ficheBlocDeTenue;
        /// <summary>
        /// Base Y of the outfit block. PeindreLaFiche recomputes the block from this value on each
        /// paint. Without the creation row, y = -78 + 52 = -26 and the height is 280 + 52 = 332;
        /// with the row, -78 and 280.
        /// </summary>
        public float yDuBlocDeTenue = -78f;
        public float hauteurDuBlocDeTenue = 280f;
        /// <summary>Le décalage posé quand la rangée de date + statut n'est pas là.</summary>
        public float decalageSansCreation = 52f;
        public TextMeshProUGUI ficheTitreTenue;
        public UI2ButtonStyle ficheChoisir;
        /// <summary>Identifiant brut de la fiche ouverte.</summary>
        [NonSerialized] private string ficheDe = string.Empty;
        /// <summary>
        /// Refreshed on each PeindreLaFiche. It is null when the shown creature has no creation
        /// dossier, and that hides the date and status row unless the bench forces it.
        /// </summary>
        [NonSerialized] private UI2Creation.Dossier dossierDeLaFiche;
        /// <summary>
        /// The reason code computed in PeindreLesGestes. A non-empty value blocks publishing and is
        /// what the refusal banner, the tooltip and PublierLaCreation report.
        /// </summary>
        [NonSerialized] private string raisonDePublier = string.Empty;
        /// <summary>
        /// The two sequences of the current transition (page out and sheet in, or sheet out and
        /// page in). TuerLesTweensDeLaFiche kills both before the next transition starts.
        /// </summary>
        [NonSerialized] private Tween entreeDeLaFiche;
        [NonSerialized] private Tween sortieDeLaPage;
        [NonSerialized] private bool ficheCablee;
        /// <summary>
        /// The sheet's resting position, read once (tracked by reposLu) before any slide offset is
        /// applied. Every slide returns to this same point.
        /// </summary>
        [NonSerialized] private Vector2 reposDeLaFiche;
        [NonSerialized] private bool reposLu;
        /// <summary>
        /// A pending sheet request for the next opening. ConsommerLaFicheDemandee takes it and
        /// clears it.
        /// </summary>
        private static string ficheDemandee;
        /// <summary>
        /// The instance that last consumed requests. The static entry points open sheets on it
        /// directly while it is showing, and OublierLaFiche clears it only if it still points at
        /// that instance.
        /// </summary>
        private static UI2PageDesCreatures ouverte;
        /// <summary>
        /// The handle of the scroll display trace. The next two fields hold the last sampled grid
        /// position and whether a sample exists, so the first frame after opening does not count as
        /// movement.
        /// </summary>
        long traceDuDefilement;
        float positionTracee;
        bool positionTraceeConnue;
        /// <summary>
        /// True when the designation came from keyboard or gamepad focus. It then ends as soon as
        /// focus leaves the grid and short card, instead of on mouse exit.
        /// </summary>
        [NonSerialized] bool previsualisationParFocus;
        /// <summary>
        /// Set when the mouse leaves the designated card but the hover zone keeps the last card
        /// seen. The designation lasts until that zone lets go.
        /// </summary>
        [NonSerialized] bool previsualisationOrpheline;
        /// <summary>
        /// Set by FermerLaFiche. AvancerLaPose holds the stage on the sheet's creature until the
        /// sheet has faded below SeuilDeLEchangeALaSortie.
        /// </summary>
        [NonSerialized] bool echangeALaSortie;
        /// <summary>
        /// The sheet alpha below which the stage swaps. For example, at alpha 0.3 the swap waits;
        /// at 0.05 it happens.
        /// </summary>
        public const float SeuilDeLEchangeALaSortie = 0.1f;
        /// <summary>
        /// The plate's punch-scale tween. JouerLEclat kills it before starting another one.
        /// </summary>
        [NonSerialized] Tween eclat;
        public TextMeshProUGUI ficheTaCreature;
        public Image ficheTaCreatureCoche;
        public TextMeshProUGUI ficheRaisonDuGeste;

        [Header("La scène")]
        public UI2DioramaDeVitrine diorama;
        public UI2CreatureStage creature;
        public RectTransform plaque;
        public CanvasGroup groupeDeLaGrille;
        public TextMeshProUGUI plaqueTexte;
        public Image plaqueCoche;
        [Header("L'en-tête (téléphone seulement : au PC, le chrome du cadre H)")]
        public UI2ButtonStyle boutonRetour;
        public TextMeshProUGUI titre;
        [Header("Le rail : les catégories et les portes")]
        public RectTransform rail;
        public UI2PorteDeCreatures porteGalerie;
        public UI2PorteDeCreatures porteAtelier;
        public TextMeshProUGUI toucheCategoriePrecedente;
        public TextMeshProUGUI toucheCategorieSuivante;
        [Header("Le panneau")]
        public RectTransform panneau;
        public TextMeshProUGUI teteTitre;
        public TextMeshProUGUI teteCompte;
        public TMP_InputField recherche;
        public RectTransform boiteDeLaRecherche;
        /// <summary>
        /// On phone, x is the left edge and y the right edge of the search box. They apply only
        /// when y &gt; x: for example, (20, 300) places the box at 20 with a width of 280.
        /// </summary>
        public Vector2 rechercheLongue;
        public Vector2 rechercheCourte;
        public UI2GrilleToutVoir grille;
        [Header("Les états de la grille (§ 6.1)")]
        public CanvasGroup etat;
        public TextMeshProUGUI etatTitre;
        public TextMeshProUGUI etatTexte;
        public UI2ButtonStyle etatBouton;
        [Header("La fiche courte")]
        public RectTransform ficheCourte;
        public TextMeshProUGUI ficheNom;
        public TextMeshProUGUI ficheOrigine;
        public TextMeshProUGUI ficheRaison;
        public UI2ButtonStyle choisir;
        public UI2ButtonStyle voirLaFiche;
        public TextMeshProUGUI taCreature;
        public Image taCreatureCoche;
        [Header("L'infobulle (S24)")]
        public UI2Tooltip infobulle;
        public UI2AnneauDeFocus anneauDeFocus;
        public RectTransform zoneDeSurvol;
        [Header("Les crochets de l'E6 (§ 14)")]
        public CanvasGroup groupeCategories;
        public CanvasGroup groupePanneau;
        public CanvasGroup groupeFiche;
        [Header("La géographie (posée par l'outil, au format de la variante)")]
        public bool telephone;
        /// <summary>
        /// PlaceDeLaCreature packs this foot point into x and y, with hauteurDeLaCreature in z.
        /// </summary>
        public Vector2 piedsDeLaCreature;
        public float hauteurDeLaCreature;
        public RectTransform borneDeLaVedette;

        [NonSerialized] UI2CategoriesDesCreatures.Categorie categorie;
        /// <summary>
        /// True while the first visit is not recorded. It forces the DeBase category and the
        /// "Choose your creature" header, and the first category choice clears it.
        /// </summary>
        [NonSerialized] bool premiereVisite;
        [NonSerialized] UI2SourceDesCreatures source;
        [NonSerialized] Tween relaisDeLaGrille;
        /// <summary>
        /// Cached Animator of the posed model. TenirLIdle fetches it again when animateurDe no
        /// longer matches the posed creature.
        /// </summary>
        [NonSerialized] Animator animateurDeLaVedette;
        /// <summary>
        /// Compared by reference in Update, so a new revision string instance triggers a repaint
        /// even when its content is the same.
        /// </summary>
        [NonSerialized] string revisionDuStudioVue;
        /// <summary>
        /// Balance counters, created together on the first PoserLEnTete that has at least one
        /// balance label.
        /// </summary>
        [NonSerialized] UI2CompteurDeSolde compteurPieces;
        [NonSerialized] UI2CompteurDeSolde compteurCredits;
        [NonSerialized] UI2CompteurDeSolde compteurJetons;
        public TextMeshProUGUI soldePieces;
        public TextMeshProUGUI soldeCredits;
        public TextMeshProUGUI soldeJetons;

        public bool FicheOuverte => ficheDe.Length > 0;

        /// <summary>
        /// Ouvre la page et, aussitôt son apparition faite, la fiche demandée
        /// (§ 8.2). Si la page est déjà là, la fiche s'ouvre tout de suite.
        /// </summary>
        public static void OuvrirLaFiche(string identifiant)
        {
            // Empty identifiers are ignored here and leave any pending request in place, unlike
            // DemanderLaFiche.
            if (string.IsNullOrEmpty(identifiant)) return;
            // When the instance is active, the sheet opens on it at once and no navigation
            // happens.
            if (ouverte != null && ouverte.isActiveAndEnabled)
            {
                ouverte.PoserLaFiche(identifiant);
                return;
            }
            // Otherwise the request is stored and the page opened. Init consumes the request after
            // setting entry focus, so the sheet's focus wins.
            ficheDemandee = identifiant;
            UI2Menus.Open(CatalogName);
        }

        /// <summary>
        /// Demande la fiche d'un identifiant — sans jamais ouvrir la page. Si
        /// la page est ouverte, la fiche s'ouvre aussitôt ; sinon elle attend
        /// la prochaine ouverture. Un identifiant vide annule la demande.
        /// </summary>
        public static void DemanderLaFiche(string identifiant)
        {
            // An empty identifier cancels the pending request.
            if (string.IsNullOrEmpty(identifiant)) { ficheDemandee = null; return; }
            // When the page is an open screen, the pending request is cleared before posing the
            // sheet, so a later Init does not open it again.
            if (ouverte != null && UI2Menus.IsScreenOpen(ouverte))
            {
                ficheDemandee = null;
                ouverte.PoserLaFiche(identifiant);
                return;
            }
            ficheDemandee = identifiant;
        }

        /// <summary>
        /// Ouvre la page sur une création, fiche déjà ouverte. L'appelant ne
        /// fait pas d'autre navigation après : celle-ci la tient.
        /// </summary>
        public static bool VoirLaCreation(string identifiant)
        {
            // The request is stored before navigating so Init can consume it. If Basculer reports
            // no navigation, the request is withdrawn so it cannot surface on a later visit. The
            // return value says whether the page was reached.
            DemanderLaFiche(identifiant);
            if (UI2Menus.Basculer(CatalogName)) return true;
            DemanderLaFiche(null);
            return false;
        }

        /// <summary>
        /// Registers this instance as the open one, then takes and clears the request before posing
        /// it, so each request is used once.
        /// </summary>
        void ConsommerLaFicheDemandee()
        {
            ouverte = this;
            string demandee = ficheDemandee;
            ficheDemandee = null;
            if (!string.IsNullOrEmpty(demandee)) PoserLaFiche(demandee);
        }

        /// <summary>Ouvre la fiche d'une créature.</summary>
        public void PoserLaFiche(string identifiant)
        {
            // Nothing happens without an identifier or a wired sheet.
            if (string.IsNullOrEmpty(identifiant) || fiche == null) return;
            // Wiring is guarded internally, so repeated calls add no duplicate listeners.
            CablerLaFiche();
            // Animate only when coming from a closed sheet. Switching from one sheet to another
            // while open snaps into place.
            bool venue = !FicheOuverte;
            ficheDe = identifiant;
            CacherLInfobulle();
            // Retargets the stage at the sheet's creature. The actual pose follows after the pose
            // delay in AvancerLaPose.
            Vouloir(identifiant);
            PeindreLaFiche();
            MontrerLaFiche(venue);
            // Tells the search band that the page layout changed, so it asks again which pieces
            // yield.
            UI2RechercheVisible.LaPageAChange(this);
            // Le focus descend dans la fiche : c'est elle qui reçoit le retour, et
            // un écran qui le garde ne lui répond pas.
            if (Application.isPlaying && EventSystem.current != null)
            {
                Selectable premiere = cases.Length != 0 && cases[0] != null ? cases[0].bouton : null;
                if (premiere != null) EventSystem.current.SetSelectedGameObject(premiere.gameObject);
            }
        }

        /// <summary>Referme la fiche sans quitter la page, focus rendu à la grille.</summary>
        public void FermerLaFiche()
        {
            // Closing twice is a no-op.
            if (!FicheOuverte) return;
            // Keeps the closed identifier so the grid can be re-centred on its card. Index -1,
            // such as a creature filtered out, falls back to the first card.
            string de = ficheDe;
            ficheDe = string.Empty;
            dossierDeLaFiche = null;
            // La vedette attend la fin du fondu avant de reprendre la créature montrée.
            echangeALaSortie = true;
            CacherLaFiche();
            PoserLaFicheCourte();
            UI2RechercheVisible.LaPageAChange(this);
            if (EventSystem.current != null && grille != null && source != null)
            {
                int i = source.IndexDe(de);
                grille.Centrer(i >= 0 ? i : 0, false, false);
                grille.SelectionnerLeFocus();
            }
        }

        /// <summary>Peint la fiche ouverte, frais au moment de l'ouverture comme les cartes.</summary>
        public void PeindreLaFiche()
        {
            // Only an open sheet is painted. The dossier is looked up again on each paint, so
            // rename and publish changes show up.
            if (!FicheOuverte) return;
            string langue = UI2Strings.CurrentLanguageCode();
            string creature = ficheDe;
            dossierDeLaFiche = UI2Resultat.DossierDuContenu(creature);
            // The creation row and gestures appear for any creature with a dossier, or when the
            // bench forces them.
            bool avecCreation = dossierDeLaFiche != null || LeviersDeBanc.creation;
            Ecrire(ficheGrandNom, UI2Cosmetiques.NomDeLaCreature(creature));
            Ecrire(ficheGrandeOrigine,
                LeviersDeBanc.creation ? UI2Strings.Resolve("ui2_cre8_origine_creation", langue, "Your creation")
                : LigneDOrigine(creature, langue));
            Ecrire(ficheTitreTenue, UI2Strings.Resolve("ui2_cre8_sa_tenue", langue, "OUTFIT"));
            if (ficheRetour != null && ficheRetour.label != null)
                Ecrire(ficheRetour.label, UI2Strings.Resolve("ui2_at_retour_creatures", langue, "Creatures"));
            // SetActive is called only when the state differs.
            if (ficheRangee != null && ficheRangee.gameObject.activeSelf != avecCreation)
                ficheRangee.gameObject.SetActive(avecCreation);
            // Rebase le bloc de tenue sur sa position d'origine avant chaque
            // peinture, puis le décale sans rangée : repeindre la fiche ne la
            // décale donc pas deux fois.
            if (ficheBlocDeTenue != null)
            {
                // The y and height are rebuilt from the serialized base values each time, never
                // from the current rect.
                float decalage = avecCreation ? 0f : decalageSansCreation;
                float y = yDuBlocDeTenue + decalage;
                if (!Mathf.Approximately(ficheBlocDeTenue.anchoredPosition.y, y))
                    ficheBlocDeTenue.anchoredPosition = new Vector2(ficheBlocDeTenue.anchoredPosition.x, y);
                // The height is left alone when hauteurDuBlocDeTenue is zero or negative.
                if (hauteurDuBlocDeTenue > 0f
                    && !Mathf.Approximately(ficheBlocDeTenue.sizeDelta.y, hauteurDuBlocDeTenue + decalage))
                    ficheBlocDeTenue.sizeDelta = new Vector2(ficheBlocDeTenue.sizeDelta.x, hauteurDuBlocDeTenue + decalage);
            }
            PeindreLeStatut(langue);
            PeindreLesCases(creature);
            PeindreLesGestes(langue, avecCreation);
            UI2CoutureDesRegions.Coudre(fiche.transform);
        }

        private void PeindreLeStatut(string langue)
        {
            // A real dossier's visibility wins. Otherwise the bench value, or the enum default, is
            // shown.
            UI2Resultat.Visibilite statut = dossierDeLaFiche != null
                ? UI2Resultat.VisibiliteDe(dossierDeLaFiche)
                : LeviersDeBanc.visibilite.GetValueOrDefault();
            if (ficheStatutFond != null) ficheStatutFond.color = UI2Resultat.TeinteDeVisibilite(statut);
            Ecrire(ficheStatutTexte, UI2CreationPresentation.Texte(UI2Resultat.TermeDeVisibilite(statut)));
            // The integer cast guards the sprite array. A status without a glyph keeps the old
            // sprite.
            if (ficheStatutGlyphe != null && (int)statut < glyphesDeVisibilite.Length)
                ficheStatutGlyphe.sprite = glyphesDeVisibilite[(int)statut];
        }

        /// <summary>
        /// Le bloc de tenue de la fiche (§ 8.6) : une case par emplacement, et
        /// vide pour de bon quand la créature n'a rien dans l'emplacement.
        /// </summary>
        private void PeindreLesCases(string creature)
        {
            // Each slot's item is taken from the creature's outfit first, then from a drawable
            // creation item. A valid held item then overrides the slot of its own category.
            string creatureDuContenu = creature;
            UI2Stubs.Cosmetique porte = default(UI2Stubs.Cosmetique);
            // The bench-held item only counts if UI2Stubs resolves it to a cosmetic.
            bool objetPorte = LeviersDeBanc.objetPorte != null
                && UI2Stubs.TryGetCosmetique(LeviersDeBanc.objetPorte, out porte);
            // Bounded by both arrays, so extra cases are left unpainted and missing cases are
            // skipped.
            for (int i = 0; i < cases.Length && i < EmplacementsDeLaFiche.Length; i++)
            {
                if (cases[i] == null) continue;
                string emplacement = EmplacementsDeLaFiche[i];
                string objet = UI2Cosmetiques.ObjetDe(creatureDuContenu, emplacement);
                if (string.IsNullOrEmpty(objet))
                    objet = UI2Cosmetiques.CreationDessinableDans(creatureDuContenu, emplacement);
                // Category names are matched case-insensitively. The held item's key replaces
                // whatever the creature had in that slot.
                if (objetPorte && string.Equals(porte.categorie, emplacement, StringComparison.OrdinalIgnoreCase))
                    objet = porte.cle;
                string raison;
                // Une case n'est réglable que si elle porte un objet et que
                // l'emplacement accepte l'ajustement.
                bool reglable = !string.IsNullOrEmpty(objet)
                    && CosmeticPlacementSlots.EstReglable(emplacement)
                    && ((objetPorte && objet == porte.cle)
                        || UI2Cosmetiques.EstReglable(
                            creatureDuContenu,
                            emplacement,
                            out raison));
                cases[i].Peindre(emplacement, objet, reglable);
            }
        }

        private void PeindreLesGestes(string langue, bool creation)
        {
            // Read once so every gesture in this paint agrees on the offline state.
            bool horsLigne = HorsLigne;
            // Une seule raison à lire, et elle bloque tout de suite.
            string raison = string.Empty;
            // Cleared on each paint so a non-creation sheet does not keep an earlier publish
            // reason.
            raisonDePublier = string.Empty;
            if (creation)
            {
                // Precedence: offline, then the gallery_publish capability, then gallery, then the
                // bench refusal, then the account refusal; the first hit wins. For example, online
                // with gallery_publish available but gallery unavailable gives gallery's reason
                // code.
                if (horsLigne)
                    raisonDePublier = "backend_unreachable";
                else if (!UI2Capabilities.IsAvailable("gallery_publish"))
                    raisonDePublier = UI2Capabilities.ResolveReasonCode("gallery_publish") ?? string.Empty;
                else if (!UI2Capabilities.IsAvailable("gallery"))
                    raisonDePublier = UI2Capabilities.ResolveReasonCode("gallery") ?? string.Empty;
                else
                    raisonDePublier = LeviersDeBanc.refusDePublier
                        ?? UI2Creation.RefusDePublierDuCompte()
                        ?? string.Empty;
                // Publishing needs no reason at all. Renaming only needs to be online.
                Utilisable(fichePublier, raisonDePublier.Length == 0);
                Utilisable(ficheRenommer, !horsLigne);
                raison = raisonDePublier.Length > 0 ? UI2Capabilities.ReasonText(raisonDePublier) : string.Empty;
            }
            // CHOOSE is hidden on the player's own creature and replaced by the "your creature"
            // tag.
            bool laMienne = EstLaCreatureDuJoueur(ficheDe);
            if (ficheChoisir != null)
            {
                if (ficheChoisir.gameObject.activeSelf == laMienne) ficheChoisir.gameObject.SetActive(!laMienne);
                // CHOOSE stays visible offline but unusable, and its tooltip explains why.
                Utilisable(ficheChoisir, !horsLigne);
                Ecrire(ficheChoisir.label, UI2Strings.Resolve("ui2_cre8_choisir", langue, "CHOOSE"));
            }
            if (ficheTaCreature != null)
            {
                Ecrire(ficheTaCreature, UI2Strings.Resolve("ui2_cre8_ta_creature", langue, "Your creature"));
                ficheTaCreature.enabled = laMienne;
                if (ficheTaCreatureCoche != null)
                {
                    ficheTaCreatureCoche.enabled = laMienne;
                    // La coche précède le libellé, à sa largeur et sa marge près.
                    float largeur = ficheTaCreature.GetPreferredValues(ficheTaCreature.text).x;
                    ficheTaCreatureCoche.rectTransform.anchoredPosition = new Vector2(-(largeur + INTERVALLE), 0f);
                }
            }
            // Hors ligne, pas de phrase : chaque geste porte sa raison dans
            // son infobulle.
            if (horsLigne) raison = string.Empty;
            // Tooltips are switched on only for gestures that currently have a blocking reason.
            TenirLesInfobullesDesGestes(horsLigne, creation);
            if (ficheRaisonDuGeste != null)
            {
                Ecrire(ficheRaisonDuGeste, raison);
                // The reason line is hidden when empty, so it takes no visual space.
                ficheRaisonDuGeste.enabled = raison.Length > 0;
            }
        }

        // ----- L'infobulle du bloc d'actions (S24, § 19.7 et § 21.6).
        /// <summary>
        /// Chaque geste tient sa raison : hors ligne, la bulle répète celle du
        /// bandeau, et Publier celle de son blocage. Les composants restent là,
        /// désactivés quand il n'y a rien à dire.
        /// </summary>
        private void TenirLesInfobullesDesGestes(bool horsLigne, bool creation)
        {
            // CHOOSE explains itself only offline, rename only for an offline creation, and
            // publish whenever a creation has a publish reason.
            Allumer(SourceDe(ficheChoisir), horsLigne);
            Allumer(SourceDe(ficheRenommer), creation && horsLigne);
            Allumer(SourceDe(fichePublier), creation && raisonDePublier.Length > 0);
        }

        private static void Allumer(UI2TooltipSource s, bool oui)
        {
            // Assigns only on change.
            if (s != null && s.enabled != oui) s.enabled = oui;
        }

        /// <summary>La raison du blocage de ce geste, une seule.</summary>
        private string RaisonDuGeste(UI2ButtonStyle geste)
        {
            // Publish reports its own blocking reason first. Every gesture otherwise reports the
            // offline code or nothing.
            if (geste == fichePublier && raisonDePublier.Length > 0) return raisonDePublier;
            return HorsLigne ? "backend_unreachable" : string.Empty;
        }

        private static void Utilisable(UI2ButtonStyle bouton, bool oui)
        { if (bouton != null) bouton.SetUsable(oui); }

        private void CablerLaFiche()
        {
            // One-time wiring per instance. Later calls return at once.
            if (ficheCablee) return;
            ficheCablee = true;
            Lier(Bouton(ficheRetour), FermerLaFiche);
            Lier(Bouton(ficheRenommer), RenommerLaCreation);
            Lier(Bouton(fichePublier), PublierLaCreation);
            Lier(Bouton(ficheChoisir), ChoisirDepuisLaFiche);
            // Un geste refusé dit pourquoi une fois, en ton de bandeau — la
            // raison qui bloquait le geste.
            foreach (UI2ButtonStyle g in new[] { ficheChoisir, ficheRenommer, fichePublier })
            {
                if (g == null) continue;
                // A per-iteration copy, so each closure reads its own button.
                UI2ButtonStyle geste = g;
                // On refusal, announces the blocking reason in the banner. It is hosted on Wrapper
                // only while the page is active.
                Action<UI2ButtonStyle> refus = _ =>
                    UI2Bandeau.AnnoncerLaRaison(RaisonDuGeste(geste), isActiveAndEnabled ? Wrapper : null);
                // Registered through LierEvenement under a key built from the button's name, with
                // matching add and remove actions.
                LierEvenement("fiche-refus-" + geste.name,
                    () => geste.onRefuse += refus,
                    () => geste.onRefuse -= refus);
                // ...et l'infobulle : la raison de ce blocage-ci.
                UI2TooltipSource bulle = SourceDe(geste);
                if (bulle != null)
                {
                    // Title and description are read when the tooltip shows, so language and state
                    // changes are picked up.
                    bulle.LireLeTitre = () => geste.label != null ? geste.label.text : string.Empty;
                    bulle.LireLaDescription = () => UI2Capabilities.ReasonText(RaisonDuGeste(geste));
                }
            }
            for (int i = 0; i < cases.Length; i++)
            {
                UI2CaseDeTenue c = cases[i];
                if (c == null) continue;
                // c is declared inside the loop, so each case's handlers capture their own case.
                Lier(c.bouton, () => OuvrirLaCollectionSur(c));
                Lier(Bouton(c.ajuster), () => AjusterLaCase(c));
            }
        }

        /// <summary>
        /// Ouvre la collection sur l'emplacement d'une case, fiche figée sur la
        /// créature montrée.
        /// </summary>
        public void OuvrirLaCollectionSur(UI2CaseDeTenue c)
        {
            if (c == null) return;
            // Pins the collection on the sheet's creature, then requests the slot's category. Both
            // are set before the screen opens so it can read them.
            if (FicheOuverte) UI2Cosmetiques.Regarder(ficheDe);
            UI2Cosmetiques.DemanderLaCategorie(c.Emplacement);
            UI2Menus.Open("UI2CollectionScreen");
        }

        /// <summary>La case ouvre l'ajustement seulement si le slot l'accepte.</summary>
        public void AjusterLaCase(UI2CaseDeTenue c)
        {
            // Nothing happens for a non-adjustable case or without an open sheet.
            if (c == null || !c.Reglable || !FicheOuverte) return;
            UI2AjustementScreen.DemanderLEmplacement(ficheDe, c.Emplacement);
            UI2Menus.Open("UI2AjustementScreen");
        }

        /// <summary>Ouvre la modale sur le dossier de la fiche (S24, § 21.2).</summary>
        public void RenommerLaCreation()
        {
            // Renaming needs a dossier and a connection.
            if (dossierDeLaFiche != null && !HorsLigne) UI2RenommerCreationModal.Montrer(dossierDeLaFiche);
        }

        /// <summary>Ouvre la modale de publication (S24, § 22).</summary>
        public void PublierLaCreation()
        {
            // A blocked publish announces its reason in the banner instead of opening the modal.
            if (raisonDePublier.Length > 0) { UI2Bandeau.AnnoncerLaRaison(raisonDePublier, isActiveAndEnabled ? Wrapper : null); return; }
            if (dossierDeLaFiche == null) return;
            UI2Resultat.Visibilite statut = UI2Resultat.VisibiliteDe(dossierDeLaFiche);
            // A creation removed by moderation opens no modal.
            if (statut == UI2Resultat.Visibilite.RetireeParLaModeration) return;
            // The flag is true when the creation is not yet engaged in the gallery.
            UI2PublicationModal.Montrer(dossierDeLaFiche, !UI2Resultat.DejaEngageeDansLaGalerie(statut));
        }

        /// <summary>Choisit la créature de la fiche — la même action que <see cref="ChoisirLaMontree"/>.</summary>
        public void ChoisirDepuisLaFiche()
        {
            // The sheet repaints right after the request. Choisir's outcome arrives through its
            // callback, which repaints the short card and the plate.
            if (!FicheOuverte) return;
            Choisir(ficheDe, null);
            PeindreLaFiche();
        }

        // ----- L'ouverture vers la fiche d'une créature.

        /// <summary>
        /// Montre la fiche au-dessus de la page : la page s'efface, la fiche
        /// entre en fondu avec un léger glissement.
        /// </summary>
        void MontrerLaFiche(bool anime)
        {
            // Both running tweens are stopped first so two transitions never fight over the same
            // alphas.
            TuerLesTweensDeLaFiche();
            Basculer(fiche, true);
            // La page recule.
            RectTransform rect;
            // Page groups stop taking clicks at once, even while still fading out.
            foreach (CanvasGroup c in groupesDeLaPage) Basculer(c, false);
            rect = (RectTransform)fiche.transform;
            // The resting position is read only before the first slide offset is ever applied.
            if (!reposLu)
            {
                reposLu = true;
                reposDeLaFiche = rect.anchoredPosition;
            }
            // Instant path: no animation requested, motion off, or regime disabled. The sheet is
            // fully shown at rest and the page fully hidden.
            if (!anime || !UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                fiche.alpha = 1f;
                rect.anchoredPosition = reposDeLaFiche;
                foreach (CanvasGroup c in groupesDeLaPage) if (c != null) c.alpha = 0f;
                return;
            }
            // 0.22 s in the full regime, 0.16 s otherwise, both passed through DureeClaire.
            float duree = UI2Motion.DureeClaire(UI2Motion.RegimeClair == UI2Motion.Regime.Complet ? 0.22f : 0.16f);
            fiche.alpha = 0f;
            // The sheet starts DeplacementClair(12) to the right of rest and slides back to it.
            rect.anchoredPosition = reposDeLaFiche + new Vector2(UI2Motion.DeplacementClair(12f), 0f);
            PasserLaMain(groupesDeLaPage, fiche, rect, reposDeLaFiche.x, duree);
        }

        /// <summary>
        /// La vague entrante démarre à 45 % de la sortante : l'une succède à
        /// l'autre sans superposition marquée.
        /// </summary>
        void PasserLaMain(CanvasGroup[] sortants, CanvasGroup entrant,
            RectTransform glisse, float xFinal, float entree)
        {
            // For example, entering at 0.22 s gives a 0.13 s exit and a delay of 0.13 × 0.4523 ≈
            // 0.059 s before the sheet starts fading in.
            float duree = DureeDeSortie(entree);
            float decalage = duree * 0.4523f;
            Sequence s = UI2Motion.Sequence(gameObject);
            foreach (CanvasGroup c in sortants)
                if (c != null) s.Join(c.DOFade(0f, duree).SetEase(Ease.OutQuad));
            sortieDeLaPage = UI2Mouvement.Preparer(s, gameObject);

            // The incoming sequence is separate; its fade and slide are both inserted at the
            // delay.
            Sequence e = UI2Motion.Sequence(gameObject);
            e.Insert(decalage, entrant.DOFade(1f, entree).SetEase(Ease.OutQuart));
            if (glisse != null)
                e.Insert(decalage, glisse.DOAnchorPosX(xFinal, entree).SetEase(Ease.OutQuart));
            entreeDeLaFiche = UI2Mouvement.Preparer(e, gameObject);
        }

        /// <summary>
        /// La sortie est plus courte que l'entrée. Les durées de ce module sont
        /// connues : 0,22 → 0,13, 0,16 → 0,10.
        /// </summary>
        static float DureeDeSortie(float entree)
        {
            // Known durations map exactly. A duration altered by DureeClaire falls to the ratio
            // rule below.
            if (Mathf.Approximately(entree, 0.22f)) return 0.13f;
            if (Mathf.Approximately(entree, 0.16f)) return 0.10f;
            // Toute autre durée garde le même rapport.
            return entree * 0.6f;
        }

        /// <summary>Referme la fiche. Sans effet (sûr) si elle n'est pas ouverte.</summary>
        void CacherLaFiche()
        {
            // Kills any transition before reversing, so a half-open sheet closes cleanly.
            TuerLesTweensDeLaFiche();
            if (fiche == null) return;
            // Interaction swaps at once: the sheet stops taking input and the page takes it back
            // before the fades finish.
            Basculer(fiche, false);
            foreach (CanvasGroup c in groupesDeLaPage) Basculer(c, true);
            // Instant path: the sheet is hidden at rest and the page fully opaque.
            if (!UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                RectTransform r = (RectTransform)fiche.transform;
                r.anchoredPosition = reposDeLaFiche;
                fiche.alpha = 0f;
                foreach (CanvasGroup c in groupesDeLaPage) if (c != null) c.alpha = 1f;
                return;
            }
            // If DureeClaire(0.16) returns 0.16, the exit takes 0.10 s and the page starts fading
            // back in after about 0.045 s.
            float duree = DureeDeSortie(UI2Motion.DureeClaire(0.16f));
            float decalage = duree * 0.4523f;

            RectTransform r2 = (RectTransform)fiche.transform;
            // The sheet fades out while drifting DeplacementClair(4) right of its rest.
            sortieDeLaPage = UI2Mouvement.Preparer(UI2Motion.Sequence(gameObject)
                .Join(fiche.DOFade(0f, duree).SetEase(Ease.OutQuad))
                .Join(r2.DOAnchorPosX(reposDeLaFiche.x + UI2Motion.DeplacementClair(4f), duree).SetEase(Ease.OutQuad)),
                gameObject);

            Sequence e = UI2Motion.Sequence(gameObject);
            foreach (CanvasGroup c in groupesDeLaPage)
                if (c != null) e.Insert(decalage, c.DOFade(1f, UI2Motion.DureeClaire(0.16f)).SetEase(Ease.OutQuart));
            entreeDeLaFiche = UI2Mouvement.Preparer(e, gameObject);
        }

        /// <summary>
        /// Changes interaction only. Alpha is left to the caller.
        /// </summary>
        static void Basculer(CanvasGroup g, bool actif)
        {
            if (g == null) return;
            g.blocksRaycasts = actif;
            g.interactable = actif;
        }

        void TuerLesTweensDeLaFiche()
        {
            if (entreeDeLaFiche != null) { entreeDeLaFiche.Kill(); entreeDeLaFiche = null; }
            if (sortieDeLaPage != null) { sortieDeLaPage.Kill(); sortieDeLaPage = null; }
        }

        /// <summary>Remet l'hôte vierge — la fiche cachée, la page au premier plan.</summary>
        void OublierLaFiche()
        {
            // A hard reset with no animation, used in Cleanup. The static open instance is cleared
            // only if it is this page.
            ficheDe = string.Empty;
            dossierDeLaFiche = null;
            TuerLesTweensDeLaFiche();
            if (fiche != null)
            {
                Basculer(fiche, false);
                fiche.alpha = 0f;
            }
            foreach (CanvasGroup c in groupesDeLaPage)
                if (c != null) { Basculer(c, true); c.alpha = 1f; }
            if (ouverte == this) ouverte = null;
        }

        void TracerLeDefilement()
        {
            // Without a scroller, the baseline is dropped so the next sample restarts it.
            UI2Defilement1D defilement = grille != null ? grille.Defilement : null;
            if (defilement == null) { positionTraceeConnue = false; return; }
            float x = defilement.Position;
            if (!positionTraceeConnue) { positionTracee = x; positionTraceeConnue = true; return; }
            // Movement means more than 0.001 between two frames. A new trace starts only if none
            // is already running.
            bool bouge = Mathf.Abs(x - positionTracee) > 1e-3f;
            positionTracee = x;
            if (!bouge || UI2TraceAffichage.EnCours(traceDuDefilement)) return;
            traceDuDefilement = UI2TraceAffichage.Commencer("creatures_defilement", creature, null);
            UI2TraceAffichage.Phase(traceDuDefilement, UI2TracePhase.Grille);
            UI2TraceAffichage.Grille(traceDuDefilement, this);
        }

        void OublierLaTraceDuDefilement()
        {
            // Drops the baseline and ends any running trace with a screen-closed reason.
            positionTraceeConnue = false;
            UI2TraceAffichage.Finir(traceDuDefilement, "ecran-ferme");
        }

        // =====================================================================
        // La boucle d'image et les entrées
        // =====================================================================

        void Update()
        {
            // Works only in play mode while the screen is open.
            if (!Application.isPlaying || !IsOpen) return;
            // Marks the first visit once, 0.22 s after opening, measured with Maintenant.
            if (!visiteMarquee && ouverteA >= 0f && Maintenant - ouverteA >= 0.22f)
            {
                visiteMarquee = true;
                UI2PremiereVisiteDesCreatures.Marquer();
            }
            // A studio revision (compared by reference) or creation revision different from the
            // last Poser clears the category cache and repaints.
            if (!ReferenceEquals(revisionDuStudioVue, UI2CreaturesDeStudio.RevisionTenue)
                || revisionDesCreationsVue != UI2Creation.Revision)
            {
                UI2CategoriesDesCreatures.Oublier();
                Poser();
            }
            // When the refusal display expires, the short card returns to the origin line.
            if (raisonJusqua > 0f && Maintenant >= raisonJusqua)
            {
                raisonJusqua = -1f;
                raisonAffichee = string.Empty;
                PoserLaFicheCourte();
            }
            // The stage keeps advancing under other screens. Input, focus ring and scroll trace
            // run only when this page is on top.
            TenirLaVedette();
            if (!IsTopMenu()) return;
            TracerLeDefilement();
            LireLesEntrees();
            SuivreLeFocus();
        }

        void LireLesEntrees()
        {
            // While the PC chrome owns gestures, only the cancel press is forwarded to it.
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(Wrapper);
            if (chrome != null && chrome.isActiveAndEnabled && chrome.OccupeLesGestes)
            {
                chrome.LireLeRetourDeSection(ReadCancelDown());
                return;
            }
            Gamepad manette = Gamepad.current;
            // Gamepad select goes to the chrome's card first. It stops here when the chrome
            // answers.
            if (chrome != null && manette != null && manette.selectButton.wasPressedThisFrame
                && chrome.RepondreALaCarteParLaManette()) return;
            if (UI2BoucleDesSections.Lire(this)) return;
            // The keyboard is ignored while text input has focus, so typing Q or E in search does
            // not switch category.
            Keyboard clavier = UneSaisieDeTexteALaMain() ? null : Keyboard.current;
            bool retour = ReadCancelDown();
            // Back with a sheet open closes the sheet and consumes the back press.
            if (retour && FicheOuverte)
            {
                PrendreLeRetour();
                FermerLaFiche();
                return;
            }
            // While the sheet is open, the only other input is West to choose.
            if (FicheOuverte)
            {
                if (manette != null && manette.buttonWest.wasPressedThisFrame) ChoisirDepuisLaFiche();
                return;
            }
            if (retour)
            {
                PrendreLeRetour();
                // Back while typing in a non-empty search clears it. A second back leaves the
                // page.
                if (recherche != null && recherche.isFocused && texteRecherche.Length > 0)
                {
                    EffacerLaRecherche();
                    return;
                }
                Revenir();
                return;
            }
            if (clavier != null)
            {
                // Q and E step through the categories backwards and forwards; the triggers below
                // do the same on gamepad.
                if (clavier.qKey.wasPressedThisFrame) { ChangerDeCategorie(-1); return; }
                if (clavier.eKey.wasPressedThisFrame) { ChangerDeCategorie(1); return; }
            }
            if (manette != null)
            {
                if (manette.leftTrigger.wasPressedThisFrame) { ChangerDeCategorie(-1); return; }
                if (manette.rightTrigger.wasPressedThisFrame) { ChangerDeCategorie(1); return; }
                // West chooses the designated creature and North opens its sheet.
                if (manette.buttonWest.wasPressedThisFrame) { ChoisirLaMontree(); return; }
                if (manette.buttonNorth.wasPressedThisFrame) VoirLaFiche();
            }
        }

        /// <summary>Les touches de catégorie affichées selon l'appareil : Q / E ou LT / RT.</summary>
        public void PoserLesTouches()
        {
            // Labels read LT/RT on gamepad and Q/E otherwise. Hints show only for gamepad or
            // keyboard-and-mouse, and never on phone.
            bool manette = UI2Peripherique.Courant == UI2Peripherique.Genre.Manette;
            bool clavier = UI2Peripherique.Courant == UI2Peripherique.Genre.ClavierSouris && !telephone;
            PoserLaTouche(toucheCategoriePrecedente, manette ? "LT" : "Q");
            PoserLaTouche(toucheCategorieSuivante, manette ? "RT" : "E");
            AllumerLaTouche(toucheCategoriePrecedente, (manette || clavier) && !telephone);
            AllumerLaTouche(toucheCategorieSuivante, (manette || clavier) && !telephone);
        }

        static void AllumerLaTouche(TMP_Text lettre, bool actif)
        {
            // The key's parent background is toggled, not the letter itself.
            Transform fond = lettre != null ? lettre.transform.parent : null;
            if (fond != null && fond.gameObject.activeSelf != actif) fond.gameObject.SetActive(actif);
        }

        static void PoserLaTouche(TMP_Text lettre, string valeur)
        {
            if (lettre == null) return;
            Ecrire(lettre, valeur);
            RectTransform fond = lettre.rectTransform.parent as RectTransform;
            if (fond == null) return;
            // The height comes from the rect, or from sizeDelta when the rect is not laid out.
            // Width = max(h, ceil(text + 0.62h)): with h 32, a 10-wide letter gives 32 and a
            // 20-wide label gives 40.
            float hauteur = fond.rect.height > 0f ? fond.rect.height : fond.sizeDelta.y;
            float largeur = Mathf.Max(hauteur, Mathf.Ceil(lettre.GetPreferredValues(valeur ?? string.Empty).x + hauteur * 0.62f));
            if (!Mathf.Approximately(fond.sizeDelta.x, largeur)) fond.sizeDelta = new Vector2(largeur, fond.sizeDelta.y);
            lettre.rectTransform.sizeDelta = new Vector2(largeur, lettre.rectTransform.sizeDelta.y);
        }

        /// <summary>À l'ouverture, le focus va à la carte du joueur.</summary>
        void PoserLeFocusDEntree()
        {
            if (!Application.isPlaying || EventSystem.current == null || grille == null) return;
            // Centres on the player's card, or the first card when it is absent. Finding it also
            // ends any preview so the stage shows the player.
            int i = source != null ? source.IndexDe(CreatureDuJoueur) : -1;
            grille.Centrer(i >= 0 ? i : 0, false, false);
            grille.SelectionnerLeFocus();
            if (i >= 0) CesserLaPrevisualisation();
        }

        /// <summary>L'anneau de focus suit la carte ou le geste sélectionné.</summary>
        void SuivreLeFocus()
        {
            if (anneauDeFocus == null) return;
            GameObject focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // The ring goes off when focus is hidden, nothing is selected, or the selection lies
            // outside this page.
            if (!UI2Peripherique.FocusVisible || focus == null || !focus.transform.IsChildOf(transform))
            {
                anneauDeFocus.Eteindre();
                return;
            }
            UI2CarteDeCreature carte = focus.GetComponentInParent<UI2CarteDeCreature>();
            // Focus anywhere inside a card rings the whole card.
            RectTransform cible = carte != null ? (RectTransform)carte.transform : (RectTransform)focus.transform;
            if (anneauDeFocus.cible != cible)
                anneauDeFocus.Entourer(cible, Mathf.Min(cible.rect.height * 0.5f, carte != null ? 16f : 24f));
        }

        // =====================================================================
        // La vedette (on visionne, on compose).
        // =====================================================================

        /// <summary>La créature montrée : la fiche ouverte, sinon celle désignée.</summary>
        public string CreatureMontree => FicheOuverte ? ficheDe : (previsualisee.Length > 0 ? previsualisee : CreatureDuJoueur ?? string.Empty);

        /// <summary>La créature posée sur le stage — celle que l'idle peint, même fiche ouverte.</summary>
        public string CreaturePosee => posee;

        /// <summary>« CHOISIR » n'est pas proposé sur ta propre créature (S24, § 11).</summary>
        public bool ChoisirVisible => !telephone && previsualisee.Length > 0 && !EstLaCreatureDuJoueur(previsualisee);

        /// <summary>La raison du dernier refus — visible dans le banc.</summary>
        public string RaisonAffichee => raisonAffichee;

        // La désignation passe par le focus OU la souris.

        public void Previsualiser(string identifiant, bool parGeste)
            => PrevisualiserDepuis(identifiant, parFocus: true);

        /// <summary>La souris désigne ce qui porte la souris.</summary>
        public void PrevisualiserALaSouris(string identifiant)
            => PrevisualiserDepuis(identifiant, parFocus: false);

        /// <summary>
        /// Every designation path ends here, with the source recorded.
        /// </summary>
        void PrevisualiserDepuis(string identifiant, bool parFocus)
        {
            if (string.IsNullOrEmpty(identifiant)) return;
            // Set even when the identifier is unchanged, so moving from hover to focus on the same
            // card changes how it ends.
            previsualisationParFocus = parFocus;
            previsualisationOrpheline = false;
            // L'infobulle d'une carte visée par le focus suit la carte, pas le
            // pointeur qu'elle ne regarde pas.
            if (parFocus)
            {
                // Focus designations place the tooltip under or over their card, not near the
                // pointer.
                UI2CarteDeCreature carte = CarteDe(identifiant);
                if (carte != null) PlacerLInfobulleDe(carte);
            }
            // The same creature again needs no repaint.
            if (string.Equals(previsualisee, identifiant, StringComparison.Ordinal)) return;
            previsualisee = identifiant;
            Vouloir(identifiant);
            PoserLaFicheCourte();
            RepeindreLaDesignation();
        }

        public void CesserLaPrevisualisation()
        {
            // Does nothing without a preview. The stage target returns to the player's creature.
            if (previsualisee.Length == 0) return;
            previsualisee = string.Empty;
            previsualisationOrpheline = false;
            Vouloir(CreatureDuJoueur);
            PoserLaFicheCourte();
            RepeindreLaDesignation();
        }

        /// <summary>
        /// A silent reset without repainting. voulueDepuis -1 skips the next pose delay.
        /// </summary>
        void OublierLaPrevisualisation()
        {
            previsualisee = string.Empty;
            previsualisationOrpheline = false;
            voulue = CreatureDuJoueur ?? string.Empty;
            voulueDepuis = -1f;
        }

        void SurLeSurvolDUneCarte(UI2CarteDeCreature carte)
        {
            if (carte == null) return;
            // L'infobulle (S24, § 19.1), tenue par la zone même qui désigne.
            PlacerLInfobulleDe(carte);
            PrevisualiserALaSouris(carte.Identifiant);
        }

        void SurLaSortieDUneCarte(UI2CarteDeCreature carte)
        {
            // Exits are ignored for focus designations and for cards other than the designated
            // one.
            if (previsualisationParFocus || carte == null
                || !string.Equals(previsualisee, carte.Identifiant, StringComparison.Ordinal)) return;
            // Un autre écran au-dessus : le survol est laissé tel quel.
            if (!EstAuSommetDeLaPile) return;
            // If the hover zone keeps the last card seen, the designation stays, marked orphan
            // until the zone lets go.
            if (UI2ZoneDeSurvol.GarderLeDernierVu(zoneDeSurvol)) { previsualisationOrpheline = true; return; }
            CesserLaPrevisualisation();
        }

        /// <summary>
        /// La désignation tient tant que le focus ou le survol la portent ; la
        /// pose et l'idle de la vedette avancent à chaque image.
        /// </summary>
        void TenirLaVedette()
        {
            // No designation upkeep while a sheet is open.
            if (previsualisee.Length > 0 && !FicheOuverte)
            {
                if (previsualisationParFocus)
                {
                    GameObject focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                    if (!FocusDansR1OuR2(focus)) CesserLaPrevisualisation();
                }
                else if (previsualisationOrpheline && !UI2ZoneDeSurvol.GarderLeDernierVu(zoneDeSurvol))
                    CesserLaPrevisualisation();
            }
            // Pose and idle advance every frame, even with a sheet open.
            AvancerLaPose(Maintenant);
            TenirLIdle();
        }

        /// <summary>
        /// La vedette immobile hors du régime complet : l'animateur du modèle
        /// posé est retrouvé après chaque pose et sa vitesse mise à zéro.
        /// </summary>
        void TenirLIdle()
        {
            // The stage is still outside the full regime. The Animator is looked up again only
            // when missing or when another creature was posed.
            bool immobile = UI2Motion.RegimeClair != UI2Motion.Regime.Complet;
            if (immobile && creature != null
                && (animateurDeLaVedette == null || !string.Equals(animateurDe, posee, StringComparison.Ordinal)))
            {
                animateurDeLaVedette = creature.GetComponentInChildren<UnityEngine.Animator>();
                animateurDe = animateurDeLaVedette != null ? posee : string.Empty;
            }
            if (animateurDeLaVedette == null) return;
            // Speed is 0 when still and 1 in the full regime, assigned only on change.
            float m = immobile ? 0f : 1f;
            if (!Mathf.Approximately(animateurDeLaVedette.speed, m)) animateurDeLaVedette.speed = m;
        }

        /// <summary>R1, R2 : la grille et la fiche courte.</summary>
        public bool FocusDansR1OuR2(GameObject focus)
        {
            // True only for focus inside the grid or the short card.
            if (focus == null) return false;
            return (grille != null && focus.transform.IsChildOf(grille.transform))
                || (ficheCourte != null && focus.transform.IsChildOf(ficheCourte));
        }

        void Vouloir(string identifiant)
        {
            // The timestamp changes only with the target, so repeating the same identifier never
            // postpones the pose.
            string voulu = identifiant ?? string.Empty;
            if (string.Equals(voulue, voulu, StringComparison.Ordinal)) return;
            voulue = voulu;
            voulueDepuis = Maintenant;
        }

        /// <summary>
        /// Pose la voulue sur le stage si la frappe s'est tue. Le temps est
        /// passé : l'appli le lit à chaque image, l'essai l'avance à la main.
        /// </summary>
        public void AvancerLaPose(float maintenant)
        {
            // The sheet-closing swap is handled before the normal pose.
            if (echangeALaSortie)
            {
                // A sheet reopened meanwhile cancels the swap.
                if (FicheOuverte) { echangeALaSortie = false; }
                else if (fiche != null && fiche.alpha >= SeuilDeLEchangeALaSortie) return;
                else
                {
                    // La vedette montre ce qu'elle devient, pas la fiche de
                    // passage.
                    echangeALaSortie = false;
                    // Once faded, the stage swaps at once to what is now shown, without the delay.
                    voulue = CreatureMontree;
                    voulueDepuis = maintenant;
                    if (voulue.Length > 0 && !string.Equals(voulue, posee, StringComparison.Ordinal))
                        PoserLeModele(voulue, maintenant);
                    return;
                }
            }
            // Nothing to do without a target or when it is already posed.
            if (voulue.Length == 0 || string.Equals(voulue, posee, StringComparison.Ordinal)) return;
            // The target must be stable for 0.15 s, and the last pose at least 0.15 s old. For
            // example, a target set at 1.00 with a pose at 0.95 poses at 1.15.
            if (voulueDepuis >= 0f && maintenant - voulueDepuis < DelaiDeLaPose) return;
            if (maintenant - poseeA < DelaiDeLaPose) return;
            PoserLeModele(voulue, maintenant);
        }

        /// <summary>Pose sans attendre : à l'ouverture, où le premier visage doit être celui du joueur.</summary>
        public void PoserLaVedette()
        {
            // Poses immediately when the shown creature differs, with no delay. The short card is
            // repainted either way.
            string montree = CreatureMontree;
            voulue = montree;
            if (!string.Equals(montree, posee, StringComparison.Ordinal)) PoserLeModele(montree, Maintenant);
            PoserLaFicheCourte();
        }

        /// <summary>Pose forcée, même si la créature montrée est déjà posée.</summary>
        public void ReposerLaVedette()
        {
            // Clearing posee forces a pose of the same creature, and negative infinity lifts the
            // rate limit.
            posee = string.Empty;
            poseeA = float.NegativeInfinity;
            PoserLaVedette();
        }

        /// <summary>Pose réelle — compte les poses pour le banc.</summary>
        void PoserLeModele(string identifiant, float maintenant)
        {
            // posee and poseeA update even when no stage is wired, so the delay logic stays
            // consistent.
            posee = identifiant ?? string.Empty;
            poseeA = maintenant;
            LeviersDeBanc.posesDeLaVedette++;
            if (creature != null && posee.Length > 0)
            {
                // The outfit includes the bench-held item when one is set.
                creature.Poser(posee, UI2TailleCreature.Vedette,
                    LeviersDeBanc.objetPorte != null ? UI2Tenue.DeAvec(posee, LeviersDeBanc.objetPorte) : UI2Tenue.De(posee));
                creature.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(posee));
                creature.SuivreLeVisageDuCompte();
            }
            PoserLaPlaque();
        }

        /// <summary>La plaque au-dessus du stage : nom + coche de la créature du joueur (`O3`, § 7.2).</summary>
        void PoserLaPlaque()
        {
            if (plaqueTexte == null) return;
            string langue = UI2Strings.CurrentLanguageCode();
            // The plate reads "Your creature" for the player's own creature and the creature's
            // name otherwise.
            bool laMienne = EstLaCreatureDuJoueur(posee);
            string nom = laMienne
                ? UI2Strings.Resolve("ui2_cre8_ta_creature", langue, "Your creature")
                : UI2Cosmetiques.NomDeLaCreature(posee);
            Ecrire(plaqueTexte, nom);
            // Centré : la coche se pose à gauche du libellé, l'ensemble centré.
            float largeurLibelle = plaqueTexte.GetPreferredValues(nom).x;
            float largeurCoche = laMienne && plaqueCoche != null ? plaqueCoche.rectTransform.sizeDelta.x + INTERVALLE : 0f;
            if (plaqueCoche != null)
            {
                plaqueCoche.enabled = laMienne;
                plaqueCoche.rectTransform.anchoredPosition = new Vector2(
                    -(largeurLibelle + largeurCoche) * 0.5f + plaqueCoche.rectTransform.sizeDelta.x * 0.5f, 0f);
            }
            plaqueTexte.rectTransform.anchoredPosition = new Vector2(largeurCoche * 0.5f, plaqueTexte.rectTransform.anchoredPosition.y);
            // La plaque se cale sur la largeur du nom, plancher compris.
            if (plaque != null)
            {
                float largeur = Mathf.Max(plaqueLargeurMin, largeurLibelle + largeurCoche + plaqueMarge);
                if (!Mathf.Approximately(plaque.sizeDelta.x, largeur)) plaque.sizeDelta = new Vector2(largeur, plaque.sizeDelta.y);
            }
        }

        /// <summary>Redessine la fiche courte sur la créature montrée.</summary>
        void PoserLaFicheCourte()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string creature = CreatureMontree;
            // CHOOSE's tooltip is active only offline.
            TenirLInfobulleDuChoisir();
            // La raison du dernier refus prime sur l'origine tant qu'elle est fraîche.
            bool refusFrais = raisonAffichee.Length > 0 && Maintenant < raisonJusqua;
            Ecrire(ficheNom, UI2Cosmetiques.NomDeLaCreature(creature));
            Ecrire(ficheOrigine, LigneDOrigine(creature, langue));
            Ecrire(ficheRaison, refusFrais ? raisonAffichee : string.Empty);
            if (ficheRaison != null) ficheRaison.enabled = refusFrais;
            if (ficheOrigine != null)
            {
                ficheOrigine.enabled = !refusFrais;
                if (ficheNom != null) ficheNom.enabled = !refusFrais;
            }
            bool montrerChoisir = ChoisirVisible;
            Allumer(choisir, montrerChoisir);
            if (choisir != null)
            {
                Button b = choisir.GetComponent<Button>();
                // CHOOSE stays shown offline but can't be clicked.
                if (b != null) b.interactable = !HorsLigne;
                if (choisir.label != null) Ecrire(choisir.label, UI2Strings.Resolve("ui2_cre8_choisir", langue, "CHOOSE"));
            }
            if (taCreature != null)
            {
                // The tag appears off phone, where CHOOSE is hidden, on the player's own creature.
                bool laMienne = !telephone && !montrerChoisir && EstLaCreatureDuJoueur(creature);
                Allumer(taCreature, laMienne);
                if (taCreatureCoche != null) taCreatureCoche.enabled = laMienne;
                if (laMienne)
                {
                    string libelle = UI2Strings.Resolve("ui2_cre8_ta_creature", langue, "Your creature");
                    Ecrire(taCreature, libelle);
                    // La coche se cale au bord gauche du libellé.
                    if (taCreatureCoche != null)
                    {
                        float largeur = taCreature.GetPreferredValues(libelle).x;
                        taCreatureCoche.rectTransform.anchoredPosition = new Vector2(-(largeur + INTERVALLE), 0f);
                    }
                }
            }
            if (voirLaFiche != null && voirLaFiche.label != null)
            {
                string libelle = UI2Strings.Resolve("ui2_cre8_voir_la_fiche", langue, "VIEW DETAILS");
                Ecrire(voirLaFiche.label, libelle);
                if (!telephone)
                {
                    RectTransform t = (RectTransform)voirLaFiche.transform;
                    // Ajusté sur le libellé, plancher compris.
                    float largeur = Mathf.Max(voirLargeurMin, voirLaFiche.label.GetPreferredValues(libelle).x + voirMarge);
                    if (!Mathf.Approximately(t.sizeDelta.x, largeur)) t.sizeDelta = new Vector2(largeur, t.sizeDelta.y);
                }
            }
            // Grid navigation leads to CHOOSE when shown, otherwise to VIEW DETAILS.
            if (grille != null) grille.PoserLesVoisins(recherche, montrerChoisir ? Bouton(choisir) : Bouton(voirLaFiche));
        }

        /// <summary>
        /// Lignes d'origines de `O3` §&nbsp;3, statiques : pas d'appel réseau sur le
        /// simple survol. La création du joueur prime sur son origine d'offre.
        /// </summary>
        public static string LigneDOrigine(string identifiant, string langue)
        {
            // Order: the player's creation (with a tier when its snapshot was served and the tier
            // resolves), then Received for neither studio nor base cast, then New · Base, then
            // Base.
            if (string.IsNullOrEmpty(identifiant)) return string.Empty;
            UI2Stubs.CreatureDuRoster entree = UI2Stubs.EntreeDuRoster(identifiant);
            if (UI2Resultat.EstUneCreationDuJoueur(identifiant))
            {
                UI2Creation.Dossier creation = UI2Resultat.DossierDuContenu(identifiant);
                if (creation != null && creation.instantane.servi
                    && !string.IsNullOrEmpty(creation.instantane.nomDuTier))
                {
                    string palier = UI2AtelierPresentation.NomDuPalier(creation);
                    if (!string.IsNullOrEmpty(palier))
                        return UI2Strings.Format("ui2_cre8_origine_creation_palier", langue, "Your creation · Tier {0}", palier);
                }
                return UI2Strings.Resolve("ui2_cre8_origine_creation", langue, "Your creation");
            }
            if (!UI2CreaturesDeStudio.EstDeLaFormeStudio(identifiant) && !EstDuCastDeBase(identifiant))
                return UI2Strings.Resolve("ui2_cre8_origine_recue", langue, "Received");
            return entree.nouvelle
                ? UI2Strings.Resolve("ui2_cre8_origine_nouvelle", langue, "New · Base")
                : UI2Strings.Resolve("ui2_cre8_origine_base", langue, "Base");
        }

        private static bool EstDuCastDeBase(string identifiant)
        {
            // A linear, case-insensitive scan of the base cast.
            IList<string> base_ = UI2Stubs.CreaturesDeBase;
            for (int i = 0; i < base_.Count; i++)
                if (string.Equals(base_[i], identifiant, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Fait relire la désignation au contenu, sans toucher à la position.</summary>
        void RepeindreLaDesignation()
        {
            if (grille != null) grille.Rafraichir();
        }

        /// <summary>Choisit la créature désignée — le geste de la fiche courte.</summary>
        public void ChoisirLaMontree()
        {
            // Only acts when CHOOSE is shown, which excludes the player's own creature and phone.
            if (ChoisirVisible) Choisir(previsualisee, null);
        }

        /// <summary>Choisit une créature du roster. <c>carte</c> porte la secousse en cas de refus.</summary>
        public void Choisir(string identifiant, GameObject carte)
        {
            // Checks in order: own creature (just end the preview), offline, bench refusal. Then
            // the request is asynchronous.
            if (string.IsNullOrEmpty(identifiant)) return;
            if (EstLaCreatureDuJoueur(identifiant)) { CesserLaPrevisualisation(); return; }
            if (HorsLigne) { Refuser(identifiant, "backend_unreachable"); return; }
            if (!string.IsNullOrEmpty(LeviersDeBanc.refus)) { Refuser(identifiant, LeviersDeBanc.refus); return; }
            UI2Cosmetiques.DemanderLaCreature(identifiant, (ok, raison) =>
            {
                // A destroyed page compares equal to null in Unity, so late replies are dropped.
                if (this == null) return;
                if (ok) Reussir(identifiant);
                else Refuser(identifiant, raison);
            });
        }

        void Reussir(string identifiant)
        {
            // Success clears the preview and any refusal, and retargets the stage at the chosen
            // creature.
            previsualisee = string.Empty;
            previsualisationOrpheline = false;
            raisonAffichee = string.Empty;
            // Keeps a bench-set player creature in step with the choice.
            if (LeviersDeBanc.creatureDuJoueur != null) LeviersDeBanc.creatureDuJoueur = identifiant;
            voulue = identifiant;
            UI2Sons.Jouer(UI2Sons.Cran.Confirmation);
            JouerLEclat();
            PoserLaFicheCourte();
            RepeindreLaDesignation();
            PoserLaPlaque();
        }

        /// <summary>Un refus laisse l'écran intact, dit pourquoi, et secoue la carte.</summary>
        void Refuser(string identifiant, string raison)
        {
            // A refusal plays the refusal sound and shakes the creature's card when that card
            // exists.
            UI2Sons.Jouer(UI2Sons.Cran.Refus);
            UI2CarteDeCreature carte = CarteDe(identifiant);
            if (carte != null) carte.Secouer();
            // "creature_not_owned" names the creature. Other codes use their capability text.
            raisonAffichee = string.Equals(raison, "creature_not_owned", StringComparison.Ordinal)
                ? UI2Strings.Format("ui2_cre8_refus_pas_dans_ta_collection", UI2Strings.CurrentLanguageCode(),
                    "{0} isn't in your collection.", UI2Cosmetiques.NomDeLaCreature(identifiant))
                : UI2Capabilities.ReasonText(raison);
            // The reason stays on the short card for 3.5 s.
            raisonJusqua = Maintenant + DureeDeLaRaison;
            // Offline, the preview is kept so the player can retry. Any other refusal falls back
            // to the player's creature, or keeps the open fiche's creature on stage.
            if (string.Equals(raison, "backend_unreachable", StringComparison.Ordinal))
            {
                PoserLaFicheCourte();
                return;
            }
            previsualisee = string.Empty;
            previsualisationOrpheline = false;
            // The stage target falls back to the open sheet's creature or the player's, and poses
            // at once if it differs.
            voulue = FicheOuverte ? ficheDe : CreatureDuJoueur ?? string.Empty;
            if (!string.Equals(voulue, posee, StringComparison.Ordinal)) PoserLeModele(voulue, Maintenant);
            PoserLaFicheCourte();
            RepeindreLaDesignation();
        }

        // ----- L'éclat de confirmation de la plaque (`O3` §&nbsp;7.4).

        void JouerLEclat()
        {
            // The flash plays only when motion is on and the regime is full.
            if (plaque == null || !UI2Mouvement.Anime || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) return;
            if (eclat != null) eclat.Kill();
            // Resetting the scale first means a flash interrupted mid-punch restarts from normal
            // size.
            plaque.localScale = Vector3.one;
            // Amplitude is EchelleClaire(1.12) − 1, for example 0.12 when unscaled, over 0.22 s
            // with vibrato 10.
            eclat = UI2Mouvement.Preparer(plaque.DOPunchScale(Vector3.one * (UI2Motion.EchelleClaire(1.12f) - 1f), 0.22f, 10, 1f), gameObject);
        }

        /// <summary>La carte de l'identifiant, s'il est peint — pour la faire secouer.</summary>
        UI2CarteDeCreature CarteDe(string identifiant)
        {
            // Returns null when the grid has no card object at that index.
            if (grille == null || source == null) return null;
            GameObject carte = grille.CarteDe(source.IndexDe(identifiant));
            return carte != null ? carte.GetComponent<UI2CarteDeCreature>() : null;
        }

        // =====================================================================
        // Voir = ouvrir la fiche
        // =====================================================================

        /// <summary>Ouvre la fiche de ce qui est montré.</summary>
        public void VoirLaFiche() => OuvrirLaFicheDe(CreatureMontree);

        void OuvrirLaFicheDe(string identifiant)
            => PoserLaFiche(identifiant);

        // =====================================================================
        // Le contrat générique du chrome des surfaces
        // =====================================================================

        /// <summary>Les toasts vont dans la colonne du chrome PC.</summary>
        public override RectTransform HoteDesToasts => UI2ChromeDuPc.ColonneDesToastsDe(Wrapper);

        /// <summary>La page tient sa propre marque de sélection quand elle a un anneau de focus.</summary>
        public bool MarqueDeSelectionActive => anneauDeFocus != null;

        /// <summary>La surface qui porte les soldes.</summary>
        public RectTransform PiluleDesSoldes => soldePieces != null && soldePieces.GetComponentInParent<UI2Surface>() != null
            ? (RectTransform)soldePieces.GetComponentInParent<UI2Surface>().transform : null;

        /// <summary>
        /// Only phone yields room to the band. PC keeps its layout.
        /// </summary>
        public void PiecesQuiCedent(List<UI2RechercheVisible.PieceQuiCede> pieces)
        {
            // Seul le téléphone cède de la place à la bande ; le PC garde sa
            // disposition.
            if (!telephone) return;
            // The panel yields by default. An open creation sheet yields nothing, and a small
            // sheet yields itself instead of the panel.
            RectTransform gauche = panneau;
            // Fiche ouverte : seule la petite fiche (hors création) cède.
            if (FicheOuverte)
            {
                bool grande = DossierDeLaFiche != null || LeviersDeBanc.creation;
                gauche = fiche != null && !grande ? (RectTransform)fiche.transform : null;
            }
            if (gauche != null)
                pieces.Add(new UI2RechercheVisible.PieceQuiCede(gauche, true));
        }

        /// <summary>
        /// This page never proposes a band centre. It reports false with centreX at zero.
        /// </summary>
        public bool PlaceDeLaBande(RectTransform porteur, Rect bande, out float centreX)
        {
            centreX = 0f;
            return false;
        }

        /// <summary>
        /// La colonne du centre, mesurée entre le rail et le panneau, avec une
        /// marge de chaque côté.
        /// </summary>
        public bool ColonneDeLaBandeAuPc(RectTransform porteur, out float gauche, out float droite)
        {
            // For example, rail xMax 300 and panel xMin 900 give a column from 324 to 876. The
            // result is false when the column collapses or a box can't be read.
            gauche = droite = 0f;
            if (telephone || rail == null || panneau == null) return false;
            if (!UI2Bandeau.LireLaBoite(porteur, rail, out Rect aRail)
                || !UI2Bandeau.LireLaBoite(porteur, panneau, out Rect aPanneau)) return false;
            const float marge = 24f;
            gauche = aRail.xMax + marge;
            droite = aPanneau.xMin - marge;
            return droite > gauche;
        }

        protected override bool SeCacheHorsDeLAffichage => true;

        /// <summary>
        /// Whether the menu catalog contains this page.
        /// </summary>
        public static bool Disponible => UI2Menus.Has(CatalogName);

        // ----- L'état de table.

        /// <summary>La catégorie affichée.</summary>
        public UI2CategoriesDesCreatures.Categorie Categorie => categorie;

        /// <summary>La première visite du joueur.</summary>
        public bool PremiereVisite => premiereVisite;

        /// <summary>Le terme tapé, brut.</summary>
        public string Recherche => texteRecherche;

        /// <summary>La source câblée à la grille.</summary>
        public UI2SourceDesCreatures Source => source;

        /// <summary>Le pied du stage et sa hauteur.</summary>
        public Vector3 PlaceDeLaCreature => new Vector3(piedsDeLaCreature.x, piedsDeLaCreature.y, hauteurDeLaCreature);

        /// <summary>La créature du joueur.</summary>
        public static string CreatureDuJoueur => LeviersDeBanc.creatureDuJoueur ?? UI2Cosmetiques.CreatureDuJoueur;

        /// <summary>Hors ligne, selon le banc ou l'état du réseau.</summary>
        public static bool HorsLigne => LeviersDeBanc.horsLigne ?? UI2EtatDuReseau.HorsLigne;

        /// <summary>
        /// Used both as the stability wait after a target change and as the minimum gap between two
        /// poses.
        /// </summary>
        const float DelaiDeLaPose = 0.15f;
        const float DureeDeLaRaison = 3.5f;
        /// <summary>
        /// The gap between a tick and its label, on the sheet, the plate and the short card.
        /// </summary>
        const float INTERVALLE = 8f;
        /// <summary>
        /// The designation pipeline: previsualisee is what is pointed at, voulue the stage target,
        /// voulueDepuis when the target changed (-1 for no wait), posee what the stage shows, and
        /// poseeA when (negative infinity for never).
        /// </summary>
        [NonSerialized] string previsualisee = string.Empty;
        [NonSerialized] string voulue = string.Empty;
        [NonSerialized] float voulueDepuis = -1f;
        [NonSerialized] string posee = string.Empty;
        [NonSerialized] float poseeA = float.NegativeInfinity;
        /// <summary>
        /// The starting card size. PoserLaGrille recomputes it on PC from the window width.
        /// </summary>
        public Vector2 tailleCarte = new Vector2(183f, 210f);
        /// <summary>
        /// Default number of cards Prechauffer asks for when the caller passes zero or less.
        /// </summary>
        public int reserveVoulue = 30;
        /// <summary>
        /// Plate floor width and side margin used by PoserLaPlaque. The two fields after them do
        /// the same for VIEW DETAILS.
        /// </summary>
        public float plaqueLargeurMin = 200f;
        public float plaqueMarge = 56f;
        public float voirLargeurMin = 220f;
        public float voirMarge = 64f;
        /// <summary>La raison du dernier refus et jusqu'à quand elle remplace l'origine.</summary>
        [NonSerialized] string raisonAffichee = string.Empty;
        [NonSerialized] float raisonJusqua = -1f;
        [NonSerialized] string texteRecherche = string.Empty;
        /// <summary>
        /// Filter and featured buffers reused by every Poser, so repaints do not allocate new
        /// lists.
        /// </summary>
        [NonSerialized] readonly List<UI2Stubs.CreatureDuRoster> tamponCategorie = new List<UI2Stubs.CreatureDuRoster>(256);
        [NonSerialized] readonly List<UI2Stubs.CreatureDuRoster> tamponALaUne = new List<UI2Stubs.CreatureDuRoster>(8);
        /// <summary>
        /// Per-category counts, index-aligned with Categories and sized for its four entries.
        /// </summary>
        [NonSerialized] readonly int[] comptes = new int[4];

        /// <summary>L'instant de l'ouverture de la page.</summary>
        [NonSerialized] float ouverteA = -1f;
        [NonSerialized] bool visiteMarquee;

        /// <summary>
        /// The bench clock when set, otherwise unscaled time, so pauses and time scale do not slow
        /// the page.
        /// </summary>
        private static float Maintenant => LeviersDeBanc.horloge != null ? LeviersDeBanc.horloge() : Time.unscaledTime;

        /// <summary>
        /// The creature whose Animator is cached in animateurDeLaVedette.
        /// </summary>
        [NonSerialized] string animateurDe = string.Empty;
        /// <summary>
        /// Starts at int.MinValue so it can't match a real revision before the first Poser.
        /// </summary>
        [NonSerialized] int revisionDesCreationsVue = int.MinValue;
        /// <summary>
        /// Add returns false for a known card, so hover handlers and tooltips are wired once per
        /// card.
        /// </summary>
        readonly HashSet<UI2CarteDeCreature> cartesCablees = new HashSet<UI2CarteDeCreature>();

        protected internal override void AvantLaSortieAnimee()
        {
            // Base exit work runs first, then the chrome relay is held through the animated exit.
            base.AvantLaSortieAnimee();
            UI2RelaisDeChrome.TenirALaSortie(this);
        }

        protected override void OnDisable()
        {
            // A relay failure is logged so base.OnDisable still runs.
            try { UI2RelaisDeChrome.Relever(this); }
            catch (Exception e) { Debug.LogException(e); }
            base.OnDisable();
        }

        [NonSerialized] bool cable;
        /// <summary>Les relais vers la grille, vidés quand la grille est vide.</summary>
        [NonSerialized] UI2SortieVersLaGrille[] relaisVersLaGrille;

        public override void Init()
        {
            // Order: pose the page, set entry focus on the player's card, then open any pending
            // sheet so its focus wins, then attach the chrome relay.
            base.Init();
            Ouvrir();
            PoserLeFocusDEntree();
            ConsommerLaFicheDemandee();
            TenirLaChromeDuRelais();
        }

        public void Ouvrir()
        {
            Cabler();
            // The first visit forces DeBase; later visits restore the remembered category. The
            // search is always cleared.
            premiereVisite = !UI2PremiereVisiteDesCreatures.Faite;
            categorie = premiereVisite ? UI2CategoriesDesCreatures.Categorie.DeBase : derniereCategorie;
            texteRecherche = string.Empty;
            if (recherche != null) recherche.SetTextWithoutNotify(string.Empty);
            ouverteA = Maintenant;
            visiteMarquee = false;
            // Chaque ouverture repart de la voulue du joueur.
            OublierLaPrevisualisation();
            // Bounds the stage's width before the first pose.
            if (creature != null) creature.borneEnLargeur = borneDeLaVedette;
            Poser();
        }

        public override void Resume()
        {
            base.Resume();
            // With a sheet open, the page and sheet repaint and the current designation is kept.
            // Otherwise the designation resets first.
            if (FicheOuverte)
            {
                Poser();
                PeindreLaFiche();
            }
            else
            {
                OublierLaPrevisualisation();
                Poser();
            }
            TenirLaChromeDuRelais();
        }

        private void TenirLaChromeDuRelais()
        {
            try { UI2RelaisDeChrome.TenirALEntree(this); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public override void Cleanup()
        {
            // Teardown: end the scroll trace, finish the grid fade, hide the tooltip, reset the
            // sheet, reset the designation, then run the base cleanup.
            OublierLaTraceDuDefilement();
            FinirLeRelaisDeLaGrille();
            // L'infobulle ne doit pas survivre à l'écran.
            CacherLInfobulle();
            OublierLaFiche();
            OublierLaPrevisualisation();
            base.Cleanup();
        }

        void Cabler()
        {
            // The source is created once. Grid settings and binding run on every call, before the
            // one-time guard.
            if (source == null) source = new UI2SourceDesCreatures(this, tailleCarte);
            if (grille != null)
            {
                grille.entetesCollants = false;
                grille.airSousLEntete = 12f;
                grille.suitLaHauteurDeLaFenetre = true;
                grille.Lier(source, tailleCarte);
            }
            // Buttons, search and event wiring below happen once per instance.
            if (cable) return;
            cable = true;
            Lier(Bouton(boutonRetour), Revenir);
            Lier(Bouton(choisir), ChoisirLaMontree);
            Lier(Bouton(voirLaFiche), VoirLaFiche);
            Lier(Bouton(etatBouton), GesteDeLEtat);
            Lier(Bouton(porteGalerie != null ? porteGalerie.bouton : null), OuvrirLaGalerie);
            Lier(Bouton(porteAtelier != null ? porteAtelier.bouton : null), OuvrirLAtelier);
            for (int i = 0; i < entreesDesCategories.Length && i < Categories.Length; i++)
            {
                // A per-iteration copy, so each button picks its own category.
                UI2CategoriesDesCreatures.Categorie c = Categories[i];
                Lier(entreesDesCategories[i] != null ? Bouton(entreesDesCategories[i].bouton) : null, () => ChoisirLaCategorie(c));
            }
            if (recherche != null) Lier<string>("recherche.onValueChanged", recherche.onValueChanged, Chercher);
            // Each handler is removed before being added, so binding twice can't double-subscribe.
            LierEvenement("UI2Peripherique.Change",
                () => { UI2Peripherique.Change -= SurLAppareil; UI2Peripherique.Change += SurLAppareil; },
                () => UI2Peripherique.Change -= SurLAppareil);
            LierEvenement("UI2Cosmetiques.Change",
                () => { UI2Cosmetiques.Change -= SurLeRoster; UI2Cosmetiques.Change += SurLeRoster; },
                () => UI2Cosmetiques.Change -= SurLeRoster);
            if (grille != null && grille.contenu != null) CablerLesCartesNees();
            CablerLesInfobulles();
        }

        /// <summary>Câble chaque carte neuve une seule fois.</summary>
        void CablerLesCartesNees()
        {
            // Scans current grid children and wires only cards not seen before.
            if (grille == null || grille.contenu == null) return;
            for (int i = 0; i < grille.contenu.childCount; i++)
            {
                UI2CarteDeCreature c = grille.contenu.GetChild(i).GetComponent<UI2CarteDeCreature>();
                if (c != null && cartesCablees.Add(c))
                {
                    c.Survolee += SurLeSurvolDUneCarte;
                    c.Quittee += SurLaSortieDUneCarte;
                    CablerLInfobulleDeLaCarte(c);
                }
            }
        }

        /// <summary>Préchauffe les cartes de la grille et câble celles qui sont nées.</summary>
        public int Prechauffer(int voulues, int lot)
        {
            // Returns how many cards the grid prepared. It wires the source first when needed and
            // wires any new cards after.
            if (grille == null) return 0;
            if (source == null) Cabler();
            int faites = grille.Prechauffer(voulues > 0 ? voulues : reserveVoulue, lot);
            CablerLesCartesNees();
            return faites;
        }

        static Button Bouton(UI2ButtonStyle style)
            => style != null ? style.GetComponent<Button>() : null;

        void SurLAppareil()
        {
            // The device event is static, so a destroyed or inactive page ignores it.
            if (this != null && isActiveAndEnabled) PoserLesTouches();
        }

        void SurLeRoster()
        {
            // Roster changes clear the category cache and repaint only while open.
            if (this != null && IsOpen)
            {
                UI2CategoriesDesCreatures.Oublier();
                Poser();
            }
        }

        // =====================================================================
        // Les catégories, la recherche et la pose de la page
        // =====================================================================

        public void ChangerDeCategorie(int sens)
        {
            // Wraps both ways. From index 0 with sens −1 and n 4: ((−1 % 4) + 4) % 4 = 3, which is
            // MesCreations.
            int i = Array.IndexOf(Categories, categorie);
            int n = Categories.Length;
            ChoisirLaCategorie(Categories[((i + sens) % n + n) % n]);
        }

        public void ChoisirLaCategorie(UI2CategoriesDesCreatures.Categorie c)
        {
            // Picking the current category is ignored, except on a first visit, where it leaves
            // the first-visit header.
            if (c == categorie && !premiereVisite) return;
            categorie = c;
            // Remembered statically for the next opening.
            derniereCategorie = c;
            premiereVisite = false;
            CacherLInfobulle();
            RelayerLaGrille();
            UI2Sons.Jouer(UI2Sons.Cran.Tic);
        }

        /// <summary>La grille s'efface, se repose, puis revient.</summary>
        void RelayerLaGrille()
        {
            // Repaints instantly when no grid group is wired or motion is off.
            if (groupeDeLaGrille == null || !UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                Poser();
                return;
            }
            // A new relay kills the previous one.
            if (relaisDeLaGrille != null) relaisDeLaGrille.Kill();
            Sequence s = UI2Motion.Sequence(gameObject);
            // Fade out in about 0.059 s, repaint while hidden, then fade back in over 0.22 s.
            s.Append(groupeDeLaGrille.DOFade(0f, 0.058799f).SetEase(Ease.OutQuad));
            s.AppendCallback(Poser);
            s.Append(groupeDeLaGrille.DOFade(1f, 0.22f).SetEase(Ease.OutQuart));
            relaisDeLaGrille = UI2Mouvement.Preparer(s, gameObject);
        }

        void FinirLeRelaisDeLaGrille()
        {
            // The tween is completed, not killed mid-fade, and alpha is forced to 1 so the grid
            // never stays transparent.
            if (relaisDeLaGrille != null && relaisDeLaGrille.IsActive()) relaisDeLaGrille.Kill(true);
            relaisDeLaGrille = null;
            if (groupeDeLaGrille != null) groupeDeLaGrille.alpha = 1f;
        }

        public void Chercher(string texte)
        {
            // Null counts as empty. An unchanged text causes no repaint, and the field is synced
            // without raising onValueChanged.
            string t = texte ?? string.Empty;
            if (string.Equals(t, texteRecherche, StringComparison.Ordinal)) return;
            texteRecherche = t;
            if (recherche != null && recherche.text != t) recherche.SetTextWithoutNotify(t);
            Poser();
        }

        public void EffacerLaRecherche()
        {
            Chercher(string.Empty);
        }

        /// <summary>Refiltre le roster et repeint toute la page.</summary>
        public void Poser()
        {
            // Wires lazily so Poser also works before Ouvrir.
            if (source == null) Cabler();
            string langue = UI2Strings.CurrentLanguageCode();
            // The roster stays frozen for the whole pass and is released when the using block
            // ends.
            using (UI2Stubs.PasseFigee passe = UI2Stubs.FigerLeRoster())
            {
                IList<UI2Stubs.CreatureDuRoster> roster = UI2Stubs.Roster;
                for (int i = 0; i < Categories.Length; i++)
                    comptes[i] = UI2CategoriesDesCreatures.Compter(roster, Categories[i]);
                UI2CategoriesDesCreatures.Filtrer(roster, categorie, texteRecherche, tamponCategorie);
                // The featured row appears only in DeBase with a blank search, and only when it
                // has entries.
                bool aLaUne = categorie == UI2CategoriesDesCreatures.Categorie.DeBase && texteRecherche.Trim().Length == 0;
                if (aLaUne) UI2CategoriesDesCreatures.ALaUne(roster, tamponALaUne);
                else tamponALaUne.Clear();
                source.Poser(tamponALaUne, tamponCategorie, aLaUne && tamponALaUne.Count > 0);
            }
            // Records the revisions just used so Update doesn't repaint again for them.
            revisionDuStudioVue = UI2CreaturesDeStudio.RevisionTenue;
            revisionDesCreationsVue = UI2Creation.Revision;
            // PoserLEtat reads the source's card count, so the grid must be posed before it.
            PoserLeRail(langue);
            PoserLaTete(langue);
            PoserLaGrille();
            PoserLEtat(langue);
            PoserLesPortes(langue);
            PoserLEnTete(langue);
            PoserLaVedette();
            PoserLesTouches();
        }

        void PoserLeRail(string langue)
        {
            // Each entry gets its label, selected state and count; null entries are skipped.
            for (int i = 0; i < entreesDesCategories.Length && i < Categories.Length; i++)
            {
                UI2EntreeDeRail entree = entreesDesCategories[i];
                if (entree == null) continue;
                Ecrire(entree.libelle, UI2Strings.Resolve(TermesDesCategories[i], langue, ReplisDesCategories[i]));
                entree.PoserLEtat(Categories[i] == categorie, true);
                if (i < comptesDesCategories.Length) Ecrire(comptesDesCategories[i], Nombre(comptes[i]));
            }
        }

        void PoserLaTete(string langue)
        {
            // A first visit shows a prompt with no count. Later visits show the category name and
            // its filtered count.
            if (premiereVisite)
            {
                Ecrire(teteTitre, UI2Strings.Resolve("ui2_cre8_choisis", langue, "Choose your creature"));
                Ecrire(teteCompte, string.Empty);
            }
            else
            {
                Ecrire(teteTitre, LibelleDeLaCategorie());
                Ecrire(teteCompte, UI2Strings.Format("ui2_cre8_compte", langue, "· {0}", Nombre(tamponCategorie.Count)));
                PoserLeCompteApresLeTitre();
            }
            // On phone, the box takes the short bounds on a first visit, the title shows only
            // then, and the count is hidden.
            if (telephone && boiteDeLaRecherche != null)
            {
                Vector2 bornes = premiereVisite ? rechercheCourte : rechercheLongue;
                if (bornes.y > bornes.x)
                {
                    boiteDeLaRecherche.anchoredPosition = new Vector2(bornes.x, boiteDeLaRecherche.anchoredPosition.y);
                    boiteDeLaRecherche.sizeDelta = new Vector2(bornes.y - bornes.x, boiteDeLaRecherche.sizeDelta.y);
                }
                if (teteTitre != null) teteTitre.enabled = premiereVisite;
                if (teteCompte != null) teteCompte.enabled = false;
            }
        }

        void PoserLeCompteApresLeTitre()
        {
            // The count sits 12 after the title. For example, title x 20 and width 150 put it at
            // 182.
            if (teteTitre == null || teteCompte == null || telephone) return;
            float largeur = teteTitre.GetPreferredValues(teteTitre.text).x;
            RectTransform compte = teteCompte.rectTransform;
            float x = teteTitre.rectTransform.anchoredPosition.x + largeur + 12f;
            if (!Mathf.Approximately(compte.anchoredPosition.x, x))
                compte.anchoredPosition = new Vector2(x, compte.anchoredPosition.y);
        }

        void PoserLaGrille()
        {
            if (grille == null) return;
            // On PC, the card side is floor((w − (cols − 1) × gap) / cols). For example, w 1000, 5
            // columns and gap 16 give 187, with a height of round(215.05) = 215.
            if (!telephone && grille.fenetre != null && grille.fenetre.rect.width > 1f)
            {
                float largeur = grille.fenetre.rect.width;
                int colonnes = UI2GrilleToutVoir.ColonnesPour(largeur, 176f, grille.ecart);
                float cote = Mathf.Floor((largeur - (colonnes - 1) * grille.ecart) / colonnes);
                Vector2 taille = new Vector2(cote, Mathf.RoundToInt(cote * 1.15f));
                // The source is told only when the size changes.
                if (taille != tailleCarte)
                {
                    tailleCarte = taille;
                    source.PoserLaTaille(taille);
                }
            }
            int index = source.IndexDe(CreatureDuJoueur);
            // Rebuilds around the player's card, or the first one.
            grille.Reconstruire(tailleCarte, index >= 0 ? index : 0);
            CablerLesCartesNees();
            int c = Array.IndexOf(Categories, categorie);
            // Left navigation from the grid goes to the selected category's button.
            grille.voisinGauche = c >= 0 && c < entreesDesCategories.Length && entreesDesCategories[c] != null
                && entreesDesCategories[c].bouton != null
                ? entreesDesCategories[c].bouton.GetComponent<Selectable>()
                : null;
            grille.PoserLesVoisins(recherche, ChoisirVisible ? Bouton(choisir) : Bouton(voirLaFiche));
            // Relays point at the grid only when it has cards.
            TenirLesRelaisVersLaGrille(source != null && source.NombreDeCartes > 0);
        }

        void TenirLesRelaisVersLaGrille(bool pleine)
        {
            if (relaisVersLaGrille == null) relaisVersLaGrille = GetComponentsInChildren<UI2SortieVersLaGrille>(true);
            for (int i = 0; i < relaisVersLaGrille.Length; i++)
                if (relaisVersLaGrille[i] != null) relaisVersLaGrille[i].grille = pleine ? grille : null;
        }

        void PoserLEtat(string langue)
        {
            // The message is chosen by EtatCourant. NouvellesVide has no gesture, so its button
            // hides.
            EtatDeLaGrille etatCourant = EtatCourant();
            string titreDeLEtat = string.Empty;
            string texteDeLEtat = string.Empty;
            string geste = string.Empty;
            switch (etatCourant)
            {
                case EtatDeLaGrille.RechercheVide:
                    // The search term is trimmed in the message, matching the test in EtatCourant.
                    titreDeLEtat = UI2Strings.Format("ui2_cre8_vide_recherche", langue, "No creature matches “{0}”", texteRecherche.Trim());
                    geste = UI2Strings.Resolve("ui2_cre8_effacer", langue, "CLEAR");
                    break;
                case EtatDeLaGrille.NouvellesVide:
                    titreDeLEtat = UI2Strings.Resolve("ui2_cre8_vide_nouvelles_titre", langue, "Nothing new for now");
                    texteDeLEtat = UI2Strings.Resolve("ui2_cre8_vide_nouvelles", langue, "New creatures show up here.");
                    break;
                case EtatDeLaGrille.CreationsVide:
                    titreDeLEtat = UI2Strings.Resolve("ui2_cre8_vide_creations_titre", langue, "No creation yet");
                    texteDeLEtat = UI2Strings.Resolve("ui2_cre8_vide_creations", langue, "Dream it up in the Workshop.");
                    geste = UI2Strings.Resolve("ui2_cre8_creer", langue, "CREATE");
                    break;
                case EtatDeLaGrille.CreationEnRoute:
                    titreDeLEtat = UI2Strings.Resolve("ui2_cre8_en_route_titre", langue, "Your creation is on its way");
                    texteDeLEtat = UI2Strings.Resolve("ui2_cre8_en_route", langue, "It will show up here.");
                    geste = UI2Strings.Resolve("ui2_u4_entree_dossiers", langue, "CREATIONS IN PROGRESS");
                    break;
            }
            EtatAffiche = etatCourant;
            // The panel blocks clicks and is visible except in Ordinaire.
            bool visible = etatCourant != EtatDeLaGrille.Ordinaire;
            if (etat != null)
            {
                etat.alpha = visible ? 1f : 0f;
                etat.blocksRaycasts = visible;
                etat.interactable = visible;
            }
            Ecrire(etatTitre, titreDeLEtat);
            Ecrire(etatTexte, texteDeLEtat);
            if (etatBouton != null)
            {
                bool avecGeste = geste.Length > 0;
                Allumer(etatBouton, avecGeste);
                if (avecGeste && etatBouton.label != null) Ecrire(etatBouton.label, geste);
            }
        }

        // =====================================================================
        // Les infobulles — texte calculé à la demande, parce que les tables
        // bougent en cours de session.
        // =====================================================================

        void CablerLesInfobulles()
        {
            // Tooltip text is computed per showing, so language and device changes appear without
            // rewiring.
            for (int i = 0; i < entreesDesCategories.Length && i < Categories.Length; i++)
            {
                UI2TooltipSource s = SourceDe(entreesDesCategories[i]);
                if (s == null) continue;
                // A per-iteration copy of the index for the closure.
                int index = i;
                s.LireLeTitre = () => TitreDeLaCategorie(index, UI2Strings.CurrentLanguageCode());
                s.LireLaDescription = () => string.Empty;
            }
            foreach (UI2PorteDeCreatures porte in new[] { porteGalerie, porteAtelier })
            {
                UI2TooltipSource s = SourceDe(porte);
                if (s == null) continue;
                UI2PorteDeCreatures p = porte;
                // Doors show their word as title and their current reason as description.
                s.LireLeTitre = () => p.mot != null ? p.mot.text : string.Empty;
                s.LireLaDescription = () => p.Raison;
            }
            // L'infobulle de Choisir ne sert que devant un geste fermé.
            UI2TooltipSource choisirBulle = SourceDe(choisir);
            if (choisirBulle != null)
            {
                choisirBulle.LireLeTitre = () => UI2Strings.Resolve("ui2_cre8_choisir", UI2Strings.CurrentLanguageCode(), "CHOOSE");
                choisirBulle.LireLaDescription = () => UI2Capabilities.ReasonText("backend_unreachable");
            }
        }

        void CablerLInfobulleDeLaCarte(UI2CarteDeCreature carte)
        {
            // Reads the card's identifier when shown, not when wired.
            UI2TooltipSource s = SourceDe(carte);
            if (s == null) return;
            s.LireLeTitre = () => TitreDeLInfobulle(carte.Identifiant,
                UI2Cosmetiques.NomDeLaCreature(carte.Identifiant), UI2Strings.CurrentLanguageCode());
            s.LireLaDescription = () => LigneDeLInfobulle(carte.Identifiant, UI2Strings.CurrentLanguageCode());
        }

        /// <summary>L'infobulle va dessous sur la première rangée, dessus ailleurs.</summary>
        public void PlacerLInfobulleDe(UI2CarteDeCreature carte)
        {
            // Cards on the first visible row get tooltips below; others above.
            UI2TooltipSource s = SourceDe(carte);
            if (s == null || grille == null || grille.fenetre == null) return;
            s.placement = EstSurLaPremiereRangee(
                (RectTransform)carte.transform, grille.fenetre)
                ? UI2TooltipSource.Placement.AuDessous
                : UI2TooltipSource.Placement.AuDessus;
        }

        /// <summary>
        /// La carte est-elle sur la première rangée visible ? Vrai quand son
        /// haut est à moins d'une demi-hauteur sous le haut de la fenêtre.
        /// </summary>
        public static bool EstSurLaPremiereRangee(RectTransform carte, RectTransform fenetre)
        {
            // GetWorldCorners returns bottom-left at index 0 and top-left at index 1. For example,
            // a 200-tall card whose top is 50 below the window top is on the first row, since 50 <
            // 100.
            Vector3[] coins = new Vector3[4];
            carte.GetWorldCorners(coins);
            float haut = coins[1].y;
            float bas = coins[0].y;
            fenetre.GetWorldCorners(coins);
            return coins[1].y - haut < (haut - bas) * 0.5f;
        }

        static UI2TooltipSource SourceDe(Component piece)
            => piece != null ? piece.GetComponent<UI2TooltipSource>() : null;

        /// <summary>
        /// La ligne d'une carte : « ta créature » pour la sienne, sinon le
        /// geste de l'appareil courant.
        /// </summary>
        public string LigneDeLInfobulle(string identifiant, string langue)
        {
            // Other creatures get the device gesture; the player's own gets "Your creature".
            if (!EstLaCreatureDuJoueur(identifiant)) return GesteDeLAppareil(langue);
            return UI2Strings.Resolve("ui2_cre8_ta_creature", langue, "Your creature");
        }

        /// <summary>Le titre de la catégorie et ses touches : Q / E ou LT / RT.</summary>
        public static string TitreDeLaCategorie(int index, string langue)
        {
            // The index must be within Categories.
            string cle = TermesDesCategories[index];
            string nom = UI2Strings.Resolve(cle, langue, ReplisDesCategories[index]);
            return UI2Peripherique.Courant == UI2Peripherique.Genre.Manette
                ? UI2Strings.Format("ui2_cre8_bulle_categorie_manette", langue, "{0} · LT / RT", nom)
                : UI2Strings.Format("ui2_cre8_bulle_categorie", langue, "{0} · Q / E", nom);
        }

        /// <summary>Le titre de chaque carte de la grille : nom · origine.</summary>
        public static string TitreDeLInfobulle(string identifiant, string nom, string langue)
        {
            // Creations are tested by identifier. The other kinds are told apart by comparing the
            // resolved origin line with the resolved labels.
            string origine = LigneDOrigine(identifiant, langue);
            string cle; string repli;
            if (UI2Resultat.EstUneCreationDuJoueur(identifiant))
            { cle = "ui2_cre8_bulle_creation"; repli = "{0} · Your creation"; }
            else if (origine == UI2Strings.Resolve("ui2_cre8_origine_recue", langue, "Received"))
            { cle = "ui2_cre8_bulle_recue"; repli = "{0} · Received"; }
            else if (origine == UI2Strings.Resolve("ui2_cre8_origine_nouvelle", langue, "New · Base"))
            { cle = "ui2_cre8_bulle_nouvelle"; repli = "{0} · New"; }
            else
            { cle = "ui2_cre8_bulle_base"; repli = "{0} · Base"; }
            return UI2Strings.Format(cle, langue, repli, nom);
        }

        /// <summary>Le geste selon l'appareil : A, Entrée ou clic.</summary>
        static string GesteDeLAppareil(string langue)
        {
            // Gamepad, keyboard navigation, and pointer each get their own line.
            if (UI2Peripherique.Courant == UI2Peripherique.Genre.Manette)
                return UI2Strings.Resolve("ui2_cre8_bulle_a", langue, "A to play it");
            return UI2Peripherique.NavigationClavier
                ? UI2Strings.Resolve("ui2_cre8_bulle_entree", langue, "Enter to play it")
                : UI2Strings.Resolve("ui2_cre8_bulle_clic", langue, "Click to preview it");
        }

        /// <summary>L'infobulle de Choisir n'est active que hors ligne.</summary>
        void TenirLInfobulleDuChoisir()
        {
            // Its enabled flag tracks the offline state and is assigned only on change.
            UI2TooltipSource s = SourceDe(choisir);
            bool attendue = HorsLigne;
            if (s != null && s.enabled != attendue) s.enabled = attendue;
        }

        /// <summary>Cache l'infobulle affichée ici.</summary>
        void CacherLInfobulle()
        {
            if (infobulle != null) infobulle.Cacher(null);
        }

        /// <summary>Montre l'infobulle d'une carte, pour le banc.</summary>
        public void MontrerLInfobulleDeLaCartePourLeHarnais(UI2CarteDeCreature carte)
        {
            // Places, then shows the tooltip directly, without hover.
            UI2TooltipSource s = SourceDe(carte);
            PlacerLInfobulleDe(carte);
            if (infobulle != null && s != null) infobulle.Montrer(s);
        }

        // =====================================================================
        // Les états de la grille
        // =====================================================================

        /// <summary>L'identifiant de la fiche ouverte.</summary>
        public string FicheDe => ficheDe;

        /// <summary>Le dossier de la fiche ouverte.</summary>
        public UI2Creation.Dossier DossierDeLaFiche => dossierDeLaFiche;

        UI2PageDesCreatures.EtatDeLaGrille EtatCourant()
        {
            // No source, or any card, means Ordinaire. A non-blank search comes next.
            if (source == null || source.NombreDeCartes > 0) return UI2PageDesCreatures.EtatDeLaGrille.Ordinaire;
            if (texteRecherche.Trim().Length > 0) return UI2PageDesCreatures.EtatDeLaGrille.RechercheVide;
            switch (categorie)
            {
                // Toutes and DeBase fall to Ordinaire even when empty.
                case UI2CategoriesDesCreatures.Categorie.Nouvelles: return UI2PageDesCreatures.EtatDeLaGrille.NouvellesVide;
                case UI2CategoriesDesCreatures.Categorie.MesCreations:
                    return DossiersActifs > 0
                        ? UI2PageDesCreatures.EtatDeLaGrille.CreationEnRoute
                        : UI2PageDesCreatures.EtatDeLaGrille.CreationsVide;
                default: return UI2PageDesCreatures.EtatDeLaGrille.Ordinaire;
            }
        }

        static int DossiersActifs => LeviersDeBanc.dossiersActifs ?? UI2Creation.DossiersActifs;

        /// <summary>Le geste de l'état : une seule action par état.</summary>
        public void GesteDeLEtat()
        {
            // Ordinaire and NouvellesVide do nothing.
            switch (EtatAffiche)
            {
                case UI2PageDesCreatures.EtatDeLaGrille.RechercheVide: EffacerLaRecherche(); break;
                case UI2PageDesCreatures.EtatDeLaGrille.CreationsVide: CreerUneCreature(); break;
                case UI2PageDesCreatures.EtatDeLaGrille.CreationEnRoute: OuvrirLesCreationsEnCours(); break;
            }
        }

        /// <summary>Ouvre l'atelier sur une nouvelle demande, retour prévu vers cette page.</summary>
        public void CreerUneCreature()
            => UI2AtelierScreen.OuvrirUneNouvelleDemande(UI2AtelierPresentation.Origine.Creatures, true, string.Empty, string.Empty);

        public void OuvrirLesCreationsEnCours()
            => UI2ApercuAtelierScreen.Ouvrir(UI2AtelierPresentation.Origine.Creatures);

        // =====================================================================
        // Les portes
        // =====================================================================

        void PoserLesPortes(string langue)
        {
            if (porteGalerie != null)
            {
                // The bench state wins. A closed door explains with the gallery reason, an offline
                // one with the network reason, and an open one says nothing.
                bool galerie = UI2Capabilities.IsAvailable("gallery");
                UI2PorteDeCreatures.EtatDePorte etat = LeviersDeBanc.galerie ?? UI2PorteDeCreatures.EtatDeLaGalerie(galerie, HorsLigne);
                string raison = etat == UI2PorteDeCreatures.EtatDePorte.Fermee
                    ? UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode("gallery"))
                    : (etat == UI2PorteDeCreatures.EtatDePorte.HorsLigne ? UI2Capabilities.ReasonText("backend_unreachable") : string.Empty);
                porteGalerie.Peindre(etat, 0, raison, langue);
            }
            if (porteAtelier != null)
            {
                // The state comes from the creation capability, rights and active dossiers. The
                // count is shown on the door.
                bool atelier = UI2Capabilities.IsAvailable("creation");
                int actifs = DossiersActifs;
                UI2PorteDeCreatures.EtatDePorte etat = LeviersDeBanc.atelier ?? UI2PorteDeCreatures.EtatDeLAtelier(atelier, UI2Creation.Droits, actifs);
                string raison = string.Empty;
                // A closed door says the Workshop is closed when the capability exists, and gives
                // the capability's reason otherwise.
                if (etat == UI2PorteDeCreatures.EtatDePorte.EnPause)
                    raison = UI2Strings.Resolve("ui2_cux_atelier_en_pause", langue, "Production is paused.");
                else if (etat == UI2PorteDeCreatures.EtatDePorte.Fermee)
                    raison = atelier
                        ? UI2Strings.Resolve("ui2_at_atelier_ferme", langue, "The Workshop is closed.")
                        : UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode("creation"));
                porteAtelier.Peindre(etat, actifs, raison, langue);
            }
        }

        /// <summary>La porte de la Galerie ouvre la galerie si elle existe.</summary>
        public void OuvrirLaGalerie()
        {
            // A door in an unusable state does nothing. A missing Gallery screen also does
            // nothing.
            if (porteGalerie != null && !porteGalerie.Utilisable) return;
            if (UI2Menus.Has("UI2GalleryScreen"))
            {
                // Le geste achève le visionnage, comme la fiche.
                OublierLaPrevisualisation();
                UI2Menus.Open("UI2GalleryScreen");
            }
        }

        /// <summary>La porte de l'Atelier ouvre son arrivée.</summary>
        public void OuvrirLAtelier()
        {
            if (porteAtelier != null && !porteAtelier.Utilisable) return;
            OublierLaPrevisualisation();
            UI2AtelierScreen.OuvrirLArrivee(UI2AtelierPresentation.Origine.Creatures);
        }

        // =====================================================================
        // L'en-tête
        // =====================================================================

        /// <summary>Le titre et les soldes.</summary>
        void PoserLEnTete(string langue)
        {
            if (titre != null) Ecrire(titre, UI2Strings.Resolve("ui2_nav_creatures", langue, "CREATURES"));
            // Without balance labels, counters are neither created nor posed.
            if (soldePieces == null && soldeCredits == null && soldeJetons == null) return;
            if (compteurPieces == null)
            {
                compteurPieces = new UI2CompteurDeSolde(UI2Monnaie.Or);
                compteurCredits = new UI2CompteurDeSolde(UI2Monnaie.CristalViolet);
                compteurJetons = new UI2CompteurDeSolde(UI2Monnaie.CristalBleu);
            }
            const string cle = "wallet";
            // A hidden wallet shows its mark instead of the numbers.
            bool afficher = UI2EtatVisible.DonneeAffichable(cle);
            string marque = UI2EtatVisible.MarqueDe(cle);
            compteurPieces.Poser(soldePieces, UI2Stubs.Or, afficher ? UI2HubScreen.Nombre(UI2Stubs.Or) : marque);
            compteurCredits.Poser(soldeCredits, UI2Stubs.CristalViolet, afficher ? UI2HubScreen.Nombre(UI2Stubs.CristalViolet) : marque);
            compteurJetons.Poser(soldeJetons, UI2Stubs.CristalBleu, afficher ? UI2HubScreen.Nombre(UI2Stubs.CristalBleu) : marque);
        }

        /// <summary>Retour : ferme la fiche d'abord, sinon la page.</summary>
        public void Revenir()
        {
            // An open sheet closes first. The page closes only when it is on top.
            if (FicheOuverte) { FermerLaFiche(); return; }
            if (IsTopMenu()) UI2Menus.CloseTop();
        }

        // =====================================================================
        // L'état de table
        // =====================================================================

        public bool EstLaCreatureDuJoueur(string identifiant)
            => !string.IsNullOrEmpty(identifiant) && string.Equals(identifiant, CreatureDuJoueur, StringComparison.OrdinalIgnoreCase);

        /// <summary>La créature est-elle celle montrée ?</summary>
        public bool EstDesignee(string identifiant)
            => !string.IsNullOrEmpty(identifiant) && string.Equals(identifiant, CreatureMontree, StringComparison.OrdinalIgnoreCase);

        /// <summary>Le libellé de la catégorie affichée.</summary>
        public string LibelleDeLaCategorie()
        {
            // An unknown category gives an empty label.
            int i = Array.IndexOf(Categories, categorie);
            if (i < 0) return string.Empty;
            return UI2Strings.Resolve(TermesDesCategories[i], UI2Strings.CurrentLanguageCode(), ReplisDesCategories[i]);
        }

        /// <summary>
        /// Invariant formatting keeps counts identical in every locale.
        /// </summary>
        static string Nombre(int n)
            => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

        static void Ecrire(TMP_Text texte, string valeur)
        {
            // Null becomes empty, and the text is assigned only when it differs.
            if (texte != null && texte.text != (valeur ?? string.Empty)) texte.text = valeur ?? string.Empty;
        }

        static void Allumer(Component c, bool actif)
        {
            // SetActive is called only on change.
            if (c != null && c.gameObject.activeSelf != actif) c.gameObject.SetActive(actif);
        }
    }
}
