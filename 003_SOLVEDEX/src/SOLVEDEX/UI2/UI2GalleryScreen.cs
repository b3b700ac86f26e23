/*
 * Runs a paged, filterable gallery of shared creations: a rail of sorts and filters, a search
 * field, a card grid, a status panel, pagination and a detail strip for the designated card. The
 * data lives in the static UI2Galerie, and each time it raises Change, Poser copies its records
 * into the local list fiches and redraws every part in a fixed order. The grid reads back through
 * the UI2ISourceDeBande members: it asks for the card count and size, has cards painted by index,
 * and reports centred or validated cards. Button and event wiring happens once, guarded by cable,
 * but the grid binding is redone on every Cabler call. Update reads keyboard and gamepad shortcuts
 * only while this menu is on top, and designee keeps the selected identifier across redraws while
 * it is still in the list.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Events;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace SOLVEDEX.UI2
{
    public sealed class UI2GalleryScreen : UI2MenuBase, UI2ISourceDeBande, IUI2PoseSonEtatHorsLigne, IUI2MarqueDeSelectionLocale
    {
        /// <summary>
        /// These `new` constants hide the base members of the same name, so lookups made through
        /// this type get the gallery's catalog name and prefab path.
        /// </summary>
        public new const string CatalogName = "UI2GalleryScreen";

        public new const string PrefabResourcePath = "UI2/Prefabs/UI2GalleryScreen";

        public const string Tag = "UI2_GALERIE_ECRAN";

        /// <summary>
        /// Switches the layout rules: on the phone the sorts hide entirely when collapsed, the
        /// filters never move, the search box is resized, the key glyphs are hidden and the page
        /// label uses the short format.
        /// </summary>
        public bool telephone;

        [Header("Le rail (PC : les tris puis les filtres ; téléphone : les filtres)")]
        public UI2EntreeDeRail[] tris;
        /// <summary>
        /// Entry i is paired with UI2Galerie.Filtres[i] and with the key from TermeDuFiltre(i);
        /// entries past the end of Filtres are never wired or drawn.
        /// </summary>
        public UI2EntreeDeRail[] filtres;
        public TextMeshProUGUI toucheAvant;
        public TextMeshProUGUI toucheApres;

        // Le y de chaque filtre tant que les tris sont ouverts.
        public float[] yDesFiltres;

        // Le pas entre deux entrées du rail : ce de quoi les filtres reculent quand les tris rentrent.
        public float pasDuRail;

        [Header("Le panneau")]
        public RectTransform panneau;
        public TextMeshProUGUI titre;
        public TMP_InputField recherche;

        // Le cadre de la recherche au téléphone, qui s'élargit quand les tris se replient.
        public RectTransform boiteDeLaRecherche;
        /// <summary>
        /// For both values, x is the left anchored position and y the right edge, so the width is y
        /// minus x; for example, (20, 300) puts the box at x 20 with a width of 280.
        /// </summary>
        public Vector2 rechercheCourte;
        public Vector2 rechercheLongue;

        public UI2GrilleToutVoir grille;
        /// <summary>
        /// Kept as serialized on the phone; on PC, PoserLaGrille recomputes it from the window
        /// width whenever that width is known.
        /// </summary>
        public Vector2 tailleCarte;

        // Les cartes que la grille prépare pendant l'ouverture.
        public int reserveVoulue;

        /// <summary>
        /// Visible only in the Chargement state, through Montrer.
        /// </summary>
        public CanvasGroup squelettes;
        /// <summary>
        /// Visible in every state except Cartes and Chargement.
        /// </summary>
        public CanvasGroup etat;
        public TextMeshProUGUI etatTitre;
        public TextMeshProUGUI etatTexte;
        public UI2ButtonStyle etatBouton;

        [Header("La pagination")]
        public RectTransform pagination;
        public UI2ButtonStyle pagePrecedente;
        public UI2ButtonStyle pageSuivante;
        public TextMeshProUGUI pageLibelle;

        [Header("La fiche du bas")]
        public RectTransform fiche;
        public TextMeshProUGUI ficheType;
        public TextMeshProUGUI ficheAuteur;
        public TextMeshProUGUI fichePalier;
        public Image fichePalierGlyphe;
        public UI2ButtonStyle voir;
        public UI2ButtonStyle signaler;

        // L'infobulle d'une carte, au survol ou au focus.
        [Header("L'infobulle d'une carte (PC)")]
        public UI2Tooltip infobulle;

        public UI2ButtonStyle boutonRetour;
        public UI2AnneauDeFocus anneauDeFocus;

        /// <summary>
        /// Set at the start of the one-time part of Cabler, so OnSetup, Init and Poser can all call
        /// Cabler without attaching listeners twice.
        /// </summary>
        [NonSerialized]
        private bool cable;

        /// <summary>
        /// Never null; empty means no card is designated.
        /// </summary>
        [NonSerialized]
        private string designee = string.Empty;

        // Les fiches de la bande telle que la grille la montre.
        [NonSerialized]
        private readonly List<UI2Galerie.Fiche> fiches = new(64);

        // Les cartes déjà reliées : un clic l'allume une seconde fois sinon.
        [NonSerialized]
        private readonly HashSet<UI2CarteDeGalerie> cartesCablees = new();
        /// <summary>
        /// Reused buffer that pairs each served piece's descriptor with its slot word before it is
        /// handed to UI2PiecesDeStudio.
        /// </summary>
        [NonSerialized]
        private readonly List<KeyValuePair<UI2ContenuDescripteur, string>> piecesDeLaPage = new(32);

        // La position de Q/E parmi les tris et les filtres.
        [NonSerialized]
        private int curseurQE = -1;

        // Les leviers du banc : « horsLigne » force l'état hors-ligne de la galerie.
        public static class LeviersDeBanc
        {
            /// <summary>
            /// Static, so the forced offline state outlives any one screen until Oublier clears it.
            /// </summary>
            public static bool horsLigne;

            public static void Oublier() => horsLigne = false;
        }

        // Ce que la fenêtre montre.
        public enum EtatDeLaFenetre
        {
            Cartes,
            Chargement,
            Vide,
            AucunResultat,
            HorsLigne,
            Erreur,
            Indisponible
        }

        /// <summary>
        /// Toasts go to the PC chrome's column for this menu's wrapper.
        /// </summary>
        public override RectTransform HoteDesToasts => UI2ChromeDuPc.ColonneDesToastsDe(Wrapper);

        /// <summary>
        /// A selection mark exists only when a focus ring is assigned.
        /// </summary>
        public bool MarqueDeSelectionActive => anneauDeFocus != null;

        /// <summary>
        /// Written only by PoserLEtat; GesteDeLEtat, Update and the pagination and detail code read
        /// this last drawn state rather than recomputing it.
        /// </summary>
        public EtatDeLaFenetre EtatAffiche { get; private set; } = EtatDeLaFenetre.Cartes;

        public string Designee => designee;

        protected override bool SeCacheHorsDeLAffichage => true;

        protected override void OnSetup()
        {
            // Wiring here means the buttons work even before Init runs.
            base.OnSetup();
            Cabler();
        }

        public override void Init()
        {
            // Wiring comes before Relire so the change handler is already subscribed when the
            // gallery is asked to reload.
            Cabler();

            UI2Galerie.Relire();

            base.Init();
            // Draws whatever the gallery holds now, even if the reload has not answered yet.
            Poser();
            TenirLaChromeDuRelais();
        }

        public override void Resume()
        {
            base.Resume();
            // SurChangement ignores changes while the screen is inactive, so Resume has to redraw
            // from scratch to catch up.
            Poser();
            TenirLaChromeDuRelais();
        }

        private void TenirLaChromeDuRelais()
        {
            // A failure in the chrome relay is logged so it cannot abort Init or Resume after the
            // screen has been drawn.
            try { UI2RelaisDeChrome.TenirALEntree(this); }
            catch (Exception e) { Debug.LogException(e); }
        }

        protected internal override void AvantLaSortieAnimee()
        {
            base.AvantLaSortieAnimee();
            UI2RelaisDeChrome.TenirALaSortie(this);
        }

        protected override void OnDisable()
        {
            // Caught so that base.OnDisable still runs if the relay throws.
            try { UI2RelaisDeChrome.Relever(this); }
            catch (Exception e) { Debug.LogException(e); }
            base.OnDisable();
        }

        public void Revenir()
        {
            // Ne ferme que si ce panneau est devant.
            if (IsTopMenu())
                UI2Menus.CloseTop();
        }

        // ---- Le câblage ------------------------------------------------------------------------

        private void Cabler()
        {
            // La bande est liée à chaque appel ; les boutons, une seule fois.
            if (grille != null)
                grille.Lier(this, tailleCarte);

            // Every later call stops here; the rest subscribes listeners that would otherwise fire
            // once per extra call.
            if (cable)
                return;
            cable = true;

            for (var i = 0; tris != null && i < tris.Length; i++)
            {
                // tri is a per-iteration local, so each lambda keeps its own sort value rather
                // than the loop's final index.
                var tri = (UI2Galerie.Tri)i;
                Lier(Bouton(tris[i] != null ? tris[i].bouton : null), () => UI2Galerie.Trier(tri));
            }

            // Bounded by both arrays, so extra rail entries or extra filter keys are left unwired.
            for (var i = 0; filtres != null && i < filtres.Length && i < UI2Galerie.Filtres.Length; i++)
            {
                var clef = UI2Galerie.Filtres[i];
                Lier(Bouton(filtres[i] != null ? filtres[i].bouton : null), () => UI2Galerie.Filtrer(clef));
            }

            // The search is sent only when editing ends, not on every keystroke.
            if (recherche != null)
                Lier<string>("recherche.onEndEdit", recherche.onEndEdit, UI2Galerie.Chercher);

            Lier(Bouton(etatBouton), GesteDeLEtat);
            Lier(Bouton(pagePrecedente), () => UI2Galerie.Feuilleter(-1));
            Lier(Bouton(pageSuivante), () => UI2Galerie.Feuilleter(1));
            Lier(Bouton(voir), Voir);
            Lier(Bouton(boutonRetour), Revenir);
            CablerLesInfobullesDeLaPagination();
            Lier(Bouton(signaler), Signaler);

            // The subscribe action removes the handler before adding it, so however many times it
            // runs, the event holds a single SurChangement.
            LierEvenement("galerie",
                () => { UI2Galerie.Change -= SurChangement; UI2Galerie.Change += SurChangement; },
                () => UI2Galerie.Change -= SurChangement);

            LierEvenement("UI2Peripherique.Change",
                () => { UI2Peripherique.Change -= SurLAppareil; UI2Peripherique.Change += SurLAppareil; },
                () => UI2Peripherique.Change -= SurLAppareil);

            // Wires any cards the grid already created before this point.
            CablerLesCartesNees();
        }

        private void SurChangement()
        {
            // this == null catches a destroyed component whose handler is still held by the static
            // event; inactive screens wait for Resume.
            if (this == null || !isActiveAndEnabled)
                return;
            Poser();
        }

        private void SurLAppareil()
        {
            // Redraws only the Q/E or LT/RT glyphs when the input device changes, not the whole
            // screen.
            if (this != null && isActiveAndEnabled)
                PoserLesTouches();
        }

        // ---- La pose ---------------------------------------------------------------------------

        protected override int EtapesDePoseDeLEcran => 1;

        protected override string NomDeLEtapeDePose(int etape) => "reserve";

        /// <summary>
        /// The single pose step "reserve" is advanced unit by unit through ReserveParUnites.
        /// </summary>
        protected override bool JouerUneEtapeDePose(int etape)
            => AvancerLesUnites(ReserveParUnites, 4.0);

        private IEnumerable<bool> ReserveParUnites()
        {
            // Prepares one card per unit and stops when none remain or when a batch leaves the
            // count unchanged; for example, 3 then 2 yields twice, then a second 2 ends the loop
            // instead of spinning.
            var avant = int.MaxValue;
            var restant = Prechauffer(0, 1);
            while (restant > 0 && restant < avant)
            {
                avant = restant;
                yield return true;
                restant = Prechauffer(0, 1);
            }
        }

        // Prépare un lot de cartes dans la grille et rend ce qu'il reste à préparer.
        public int Prechauffer(int voulues, int lot)
        {
            // Without a grid there is nothing to prepare, so it reports zero remaining.
            if (grille == null)
                return 0;
            grille.Lier(this, tailleCarte);
            // A voulues of zero or less falls back to reserveVoulue; the grid returns how many
            // cards are still to be prepared.
            var restant = grille.Prechauffer(voulues > 0 ? voulues : reserveVoulue, lot);
            // Cards created by this batch get their hover and tooltip handlers right away.
            CablerLesCartesNees();
            return restant;
        }

        // Relie une seule fois chaque carte que la grille a fait naître.
        private void CablerLesCartesNees()
        {
            if (grille == null || grille.contenu == null)
                return;
            for (var i = 0; i < grille.contenu.childCount; i++)
            {
                var carte = grille.contenu.GetChild(i).GetComponent<UI2CarteDeGalerie>();
                // HashSet.Add returns false for a card already wired, so reused cards never
                // receive duplicate handlers.
                if (carte == null || !cartesCablees.Add(carte))
                    continue;
                carte.Survolee += SurLeSurvol;
                carte.Quittee += SurLaSortie;
                // Un double clic ouvre la fiche.
                carte.DoubleCliquee += c => Ouvrir(c.Identifiant);
                CablerLInfobulle(carte);
            }
        }

        // ---- La donnée -------------------------------------------------------------------------

        public void Poser()
        {
            // Poser is public and can be called before setup, so it wires itself if needed.
            if (!cable)
                Cabler();

            var langue = UI2Strings.CurrentLanguageCode();

            // The grid, IndexDe and PeindreLaCarte all index this snapshot, which stays fixed
            // until the next Poser.
            fiches.Clear();
            var fichesAccumulees = UI2Galerie.Fiches;
            for (var i = 0; fichesAccumulees != null && i < fichesAccumulees.Count; i++)
                fiches.Add(fichesAccumulees[i]);

            // Runs on every redraw, including when the list is empty.
            EnregistrerLesPieces();

            // The designation survives if its identifier is still listed; otherwise it falls to
            // the first card, or to empty when there are no cards.
            if (IndexDe(designee) < 0)
                designee = fiches.Count > 0 ? fiches[0].Identifiant : string.Empty;

            // The order matters because PoserLEtat sets EtatAffiche, which PoserLaPagination and
            // PoserLaFiche then read.
            PoserLeRail(langue);
            PoserLaTete(langue);
            PoserLaGrille();
            PoserLEtat(langue);
            PoserLaPagination(langue);
            PoserLaFiche(langue);
            PoserLesTouches();
        }

        private void EnregistrerLesPieces()
        {
            piecesDeLaPage.Clear();
            for (var i = 0; i < fiches.Count; i++)
            {
                var fiche = fiches[i];
                // Only served records of the Piece kind are passed on.
                if (fiche.sorte != UI2Galerie.Sorte.Piece || !fiche.Servie)
                    continue;
                // Slots outside MotsDEmplacement are skipped rather than indexing out of range.
                if ((int)fiche.emplacement < 0 || (int)fiche.emplacement >= UI2CreationContrat.MotsDEmplacement.Length)
                    continue;
                piecesDeLaPage.Add(new KeyValuePair<UI2ContenuDescripteur, string>(
                    fiche.descripteur, UI2CreationContrat.MotsDEmplacement[(int)fiche.emplacement]));
            }
            UI2PiecesDeStudio.PoserLesPiecesDeGalerie(piecesDeLaPage);
            UI2PiecesDeStudio.OuvrirLaPorteDeGalerie(this);
        }

        private void PoserLeRail(string langue)
        {
            var populairesOuvert = UI2Galerie.PopulairesOuvert;

            // Les tris, puis les filtres.
            for (var i = 0; tris != null && i < tris.Length; i++)
            {
                var entree = tris[i];
                if (entree == null)
                    continue;
                // On PC, sort 0 stays visible and the others appear only when the popular sorts
                // are open; on the phone, every sort is hidden when they are closed.
                var visible = telephone ? populairesOuvert : i == 0 || populairesOuvert;
                if (entree.gameObject.activeSelf != visible)
                    entree.gameObject.SetActive(visible);
                Ecrire(entree.libelle, UI2Strings.Resolve(i == 0 ? "ui2_cre8_gal_recentes" : "ui2_cre8_gal_populaires", langue, i == 0 ? "Recent" : "Popular"));
                // Highlights the entry whose index equals the current sort's enum value.
                entree.PoserLEtat((int)UI2Galerie.TriCourant == i, true);
            }

            for (var i = 0; filtres != null && i < filtres.Length && i < UI2Galerie.Filtres.Length; i++)
            {
                var entree = filtres[i];
                if (entree == null)
                    continue;

                // When no translation is found, the label falls back to the raw filter key.
                Ecrire(entree.libelle, UI2Strings.Resolve(TermeDuFiltre(i), langue, UI2Galerie.Filtres[i]));
                entree.PoserLEtat(string.Equals(UI2Galerie.Filtres[i], UI2Galerie.FiltreCourant, StringComparison.Ordinal), true);

                // Sur PC, les filtres reculent d'un pas quand les tris se replient.
                if (!telephone && yDesFiltres != null && i < yDesFiltres.Length)
                {
                    var rubanche = (RectTransform)entree.transform;
                    // Traced: with yDesFiltres[i] = -120 and pasDuRail = 40, the filter sits at
                    // -120 while the sorts are open and at -80 while they are closed.
                    var y = yDesFiltres[i] + (populairesOuvert ? 0f : pasDuRail);
                    // Skips the write when the position is already there.
                    if (!Mathf.Approximately(rubanche.anchoredPosition.y, y))
                        rubanche.anchoredPosition = new Vector2(rubanche.anchoredPosition.x, y);
                }
            }

            // La recherche s'élargit quand les tris se replient.
            if (telephone && boiteDeLaRecherche != null)
            if (populairesOuvert != populairesPoses || boiteDeLaRecherche.sizeDelta.x <= 0f)
            {
                // Applied only when the open state changes or the box has no width yet (before its
                // first layout).
                var marges = populairesOuvert ? rechercheCourte : rechercheLongue;
                // Uses the short frame while the sorts are open and the long one when they are
                // collapsed.
                boiteDeLaRecherche.anchoredPosition = new Vector2(marges.x, boiteDeLaRecherche.anchoredPosition.y);
                boiteDeLaRecherche.sizeDelta = new Vector2(marges.y - marges.x, boiteDeLaRecherche.sizeDelta.y);
            }
            // Remembered so the next call can tell whether the state changed.
            populairesPoses = populairesOuvert;
        }

        /// <summary>
        /// Starts false and is compared against the open state in PoserLeRail.
        /// </summary>
        [NonSerialized]
        private bool populairesPoses;

        /// <summary>
        /// Indices 0 to 3 have their own keys; every index from 4 up maps to the last key.
        /// </summary>
        public static string TermeDuFiltre(int index)
        {
            switch (index)
            {
                case 0: return "ui2_cre8_gal_tout";
                case 1: return "ui2_cre8_gal_creatures";
                case 2: return "ui2_cre8_gal_chapeaux";
                case 3: return "ui2_cre8_gal_lunettes";
                default: return "ui2_cre8_gal_chaussures";
            }
        }

        private void PoserLaTete(string langue)
        {
            Ecrire(titre, UI2Strings.Resolve("ui2_cre8_gal_titre", langue, "Gallery"));
            // Written only when the text differs, and without raising the field's value-changed
            // event, so redraws do not feed back into the search.
            if (recherche != null && !string.Equals(recherche.text, UI2Galerie.RechercheCourante, StringComparison.Ordinal))
                recherche.SetTextWithoutNotify(UI2Galerie.RechercheCourante);
            // The placeholder is relabelled only when it is a TMP_Text.
            Ecrire(recherche != null ? recherche.placeholder as TMP_Text : null, UI2Strings.Resolve("ui2_cre8_gal_recherche", langue, "Search a creator"));
        }

        private void PoserLaGrille()
        {
            if (grille == null)
                return;

            // Only on PC, and only once the window has a measured width above 1, since an unlaid
            // window reports about zero.
            if (!telephone && grille.fenetre != null && grille.fenetre.rect.width > 1f)
            {
                // Les colonnes que la fenêtre tient, puis la carte que ces colonnes font.
                var largeur = grille.fenetre.rect.width;
                var colonnes = UI2GrilleToutVoir.ColonnesPour(largeur, 176f, grille.ecart);
                // Traced: with a width of 1000 and an ecart of 16, if ColonnesPour gives 5
                // columns, the side is floor((1000 - 64) / 5) = 187 and the height is round(187 ×
                // 1.15) = 215.
                var cote = Mathf.Floor((largeur - (colonnes - 1) * grille.ecart) / colonnes);
                tailleCarte = new Vector2(cote, Mathf.RoundToInt(cote * 1.15f));
            }

            var index = IndexDe(designee);
            // Rebuilds at the designated card's index, or at 0 when nothing is designated.
            grille.Reconstruire(tailleCarte, index >= 0 ? index : 0);

            // Les cartes que la grille vient de faire naître n'ont pas encore leur infobulle.
            CablerLesCartesNees();

            // Sur PC, la pagination visible sert de voisin à la grille ; sinon le bouton Voir.
            var point = !telephone && pagination != null && pagination.gameObject.activeSelf
                ? (pageSuivante != null && pageSuivante.gameObject.activeInHierarchy ? Bouton(pageSuivante) : Bouton(pagePrecedente))
                : null;
            // The down neighbour is the active next or previous page button on PC, falling back to
            // Voir on the phone, when pagination is hidden, or when the chosen button is inactive.
            grille.PoserLesVoisins(recherche,
                point != null && point.gameObject.activeInHierarchy ? point : Bouton(voir));
            // The left neighbour is the button of the current filter, or null when no entry
            // matches.
            grille.voisinGauche = EntreeActive(filtres);

            // Les sorties vers la grille ne la visent que s'il y a des cartes.
            var aDesCartes = fiches.Count > 0;
            // Looked up once, lazily, including inactive children; exits added later are not
            // picked up.
            if (relaisVersLaGrille == null)
                relaisVersLaGrille = GetComponentsInChildren<UI2SortieVersLaGrille>(true);
            for (var i = 0; i < relaisVersLaGrille.Length; i++)
                if (relaisVersLaGrille[i] != null)
                    relaisVersLaGrille[i].grille = aDesCartes ? grille : null;
        }

        private static UnityEngine.UI.Selectable EntreeActive(UI2EntreeDeRail[] rangee)
        {
            // Walks the rail only as far as both the entries and the filter keys go.
            for (var i = 0; rangee != null && i < rangee.Length && i < UI2Galerie.Filtres.Length; i++)
                if (rangee[i] != null && rangee[i].bouton != null
                    && string.Equals(UI2Galerie.Filtres[i], UI2Galerie.FiltreCourant, StringComparison.Ordinal))
                    return rangee[i].bouton.GetComponent<UnityEngine.UI.Selectable>();
            return null;
        }

        [NonSerialized]
        private UI2SortieVersLaGrille[] relaisVersLaGrille;

        // ---- Les états -------------------------------------------------------------------------

        public EtatDeLaFenetre EtatCourant()
        {
            // Checks run in order: unavailable first, then cards already shown unless the error is
            // recoverable, then offline, then the contract state. For example, offline with cards
            // and Pret gives Cartes, while offline with a recoverable error and cards gives
            // HorsLigne.
            var etatDuContrat = UI2Galerie.Etat;
            var desCartes = fiches.Count > 0;

            if (etatDuContrat == UI2Galerie.EtatDeLaGalerie.Indisponible)
                return EtatDeLaFenetre.Indisponible;

            // Les cartes déjà rendues restent montrées.
            if (desCartes && etatDuContrat != UI2Galerie.EtatDeLaGalerie.ErreurRecuperable)
                return EtatDeLaFenetre.Cartes;

            if (EHorsLigne)
                return EtatDeLaFenetre.HorsLigne;

            switch (etatDuContrat)
            {
                case UI2Galerie.EtatDeLaGalerie.ErreurRecuperable:
                    // A recoverable error with cards only gets here when online, and the cards
                    // stay shown.
                    return desCartes ? EtatDeLaFenetre.Cartes : EtatDeLaFenetre.Erreur;
                case UI2Galerie.EtatDeLaGalerie.Vide:
                    return EtatDeLaFenetre.Vide;
                case UI2Galerie.EtatDeLaGalerie.AucunResultat:
                    return EtatDeLaFenetre.AucunResultat;
                case UI2Galerie.EtatDeLaGalerie.Pret:
                    return desCartes ? EtatDeLaFenetre.Cartes : EtatDeLaFenetre.Vide;
                default:
                    // Any other contract state is treated as loading.
                    return EtatDeLaFenetre.Chargement;
            }
        }

        // Le vrai hors-ligne et celui que le banc force.
        private static bool EHorsLigne
            => LeviersDeBanc.horsLigne
               || UI2EtatDuReseau.HorsLigne;

        private void PoserLEtat(string langue)
        {
            // Recomputed here and stored, so later readers see exactly what was drawn.
            var fenetre = EtatCourant();
            EtatAffiche = fenetre;

            var titreEtat = string.Empty;
            var texteEtat = string.Empty;
            // Le bouton d'état ne sert qu'aux états d'action (vide, aucun résultat, erreur).
            var libelleBouton = string.Empty;

            switch (fenetre)
            {
                case EtatDeLaFenetre.Vide:
                    titreEtat = UI2Strings.Resolve("ui2_u5_galerie_vide_titre", langue, "Nothing public yet");
                    texteEtat = UI2Strings.Resolve("ui2_cre8_gal_vide", langue, "Shared creations show up here.");
                    libelleBouton = UI2Strings.Resolve("ui2_cre8_creer", langue, "CREATE");
                    break;
                case EtatDeLaFenetre.AucunResultat:
                    titreEtat = UI2Strings.Resolve("ui2_cre8_gal_aucun_titre", langue, "No creation matches");
                    libelleBouton = UI2Strings.Resolve("ui2_u5_galerie_effacer", langue, "CLEAR FILTERS");
                    break;
                case EtatDeLaFenetre.Erreur:
                    titreEtat = UI2Strings.Resolve("ui2_cre8_gal_erreur_titre", langue, "The gallery isn't responding");
                    libelleBouton = UI2Strings.Resolve("ui2_u5_galerie_reessayer", langue, "RETRY");
                    break;
                case EtatDeLaFenetre.HorsLigne:
                    titreEtat = UI2Strings.Resolve("ui2_ecrin_hors_ligne", langue, "Offline");
                    texteEtat = TexteDEssai(langue);
                    break;
                case EtatDeLaFenetre.Indisponible:
                    titreEtat = UI2Strings.Resolve("ui2_u5_galerie_ferme_titre", langue, "The gallery is not open");
                    var cause = UI2Capabilities.ReasonText(UI2Galerie.Raison);
                    // The reason text is shown unless it is empty or the reason is
                    // "feature_disabled", in which case the generic message is used.
                    texteEtat = string.IsNullOrEmpty(cause) || string.Equals(UI2Galerie.Raison, "feature_disabled", StringComparison.Ordinal)
                        ? UI2Strings.Resolve("ui2_u5_galerie_ferme", langue, "It will open here — nothing to do on your side.")
                        : cause;
                    break;
            }

            // L'état, les squelettes et les cartes ne se montrent jamais ensemble.
            var montrerLEtat = fenetre != EtatDeLaFenetre.Cartes && fenetre != EtatDeLaFenetre.Chargement;
            Montrer(etat, montrerLEtat);
            Montrer(squelettes, fenetre == EtatDeLaFenetre.Chargement);
            // The grid content can be clicked and navigated only in the Cartes state.
            if (grille != null && grille.contenu != null)
                Montrer(grille.contenu.GetComponent<CanvasGroup>(), fenetre == EtatDeLaFenetre.Cartes);

            Ecrire(etatTitre, titreEtat);
            Ecrire(etatTexte, texteEtat);

            if (etatBouton != null)
            {
                // The button appears only for the states that set a label: Vide, AucunResultat and
                // Erreur.
                var porter = libelleBouton.Length > 0;
                if (etatBouton.gameObject.activeSelf != porter)
                    etatBouton.gameObject.SetActive(porter);
                if (porter && etatBouton.label != null)
                    Ecrire(etatBouton.label, libelleBouton);
            }

            // Stores the seconds just drawn so Update rewrites the countdown only when it changes;
            // int.MinValue means no countdown is shown.
            essaiAffiche = EtatAffiche == EtatDeLaFenetre.HorsLigne ? SecondesAvantLEssai() : int.MinValue;
        }

        [NonSerialized]
        private int essaiAffiche = int.MinValue;

        private static int SecondesAvantLEssai()
        {
            var restant = UI2BandeauHorsLigne.SecondesAvantLaProchaineSonde;
            // A negative value from the probe means none is known, so 5 seconds is shown.
            return restant < 0 ? Mathf.CeilToInt(5f) : restant;
        }

        // Le chrono de la sonde, pas une durée codée ici en dur.
        private static string TexteDEssai(string langue)
            => UI2Strings.Format("ui2_ecrin_nouvel_essai", langue, "Retrying in {0} s", SecondesAvantLEssai().ToString());

        // Le geste du bouton d'état.
        private void GesteDeLEtat()
        {
            // Acts on the last drawn state; the other states have no button and do nothing.
            switch (EtatAffiche)
            {
                case EtatDeLaFenetre.Vide:
                    // The empty state's button starts a new creation request that comes from the
                    // gallery.
                    UI2AtelierScreen.OuvrirUneNouvelleDemande(
                        UI2AtelierPresentation.Origine.Galerie, true,
                        string.Empty, string.Empty);
                    break;
                case EtatDeLaFenetre.AucunResultat:
                    UI2Galerie.EffacerLesFiltres();
                    break;
                case EtatDeLaFenetre.Erreur:
                    UI2Galerie.Relire();
                    break;
            }
        }

        private void PoserLaPagination(string langue)
        {
            // Clamped to at least 1 so the label never shows "of 0"; for example, page index 0 of
            // 3 reads "Page 1 of 3", with previous off and next on.
            var pages = Mathf.Max(1, UI2Galerie.Pages);
            // Pagination shows only when there are several pages and cards are displayed.
            var afficher = pages > 1 && EtatAffiche == EtatDeLaFenetre.Cartes;

            if (pagination != null && pagination.gameObject.activeSelf != afficher)
                pagination.gameObject.SetActive(afficher);

            // Au téléphone, le format court.
            Ecrire(pageLibelle, telephone
                ? UI2Strings.Format("ui2_u3_page", langue, "{0} / {1}", (UI2Galerie.PageCourante + 1).ToString(), pages.ToString())
                : UI2Strings.Format("ui2_cre8_gal_page", langue, "Page {0} of {1}", (UI2Galerie.PageCourante + 1).ToString(), pages.ToString()));

            if (pagePrecedente != null)
                pagePrecedente.SetUsable(UI2Galerie.PageCourante > 0);
            if (pageSuivante != null)
                pageSuivante.SetUsable(UI2Galerie.PageCourante < pages - 1);
        }

        private void PoserLaFiche(string langue)
        {
            // The detail strip fills only when the designated record is served and cards are
            // displayed; otherwise its texts are cleared.
            var selection = UI2Galerie.FicheDe(designee);
            var desCartes = selection.Servie && EtatAffiche == EtatDeLaFenetre.Cartes;

            if (fiche != null)
                Montrer(fiche.GetComponent<CanvasGroup>(), desCartes);

            Ecrire(ficheType, desCartes ? UI2CreationPresentation.Texte(UI2Galerie.TermeDuType(selection)) : string.Empty);
            Ecrire(ficheAuteur, desCartes ? UI2Strings.Format("ui2_u5_par", langue, "by {0}", selection.auteur ?? string.Empty) : string.Empty);
            Ecrire(fichePalier, desCartes ? UI2Creation.NomDuPalier(selection.palier, langue) : string.Empty);
            if (fichePalierGlyphe != null)
                fichePalierGlyphe.enabled = desCartes;
            if (voir != null)
            {
                // Voir is both disabled and hidden when there is nothing to view.
                voir.SetUsable(desCartes);
                if (voir.gameObject.activeSelf != desCartes)
                    voir.gameObject.SetActive(desCartes);
            }
            if (signaler != null)
            {
                // Signaler sert les créations des autres ; sur la sienne le bouton disparaît.
                var lAuteurEstLeJoueur = desCartes && UI2Resultat.EstUneCreationDuJoueur(selection.Identifiant);
                if (signaler.gameObject.activeSelf != (desCartes && !lAuteurEstLeJoueur))
                    signaler.gameObject.SetActive(desCartes && !lAuteurEstLeJoueur);
            }
        }

        // ---- Les touches -----------------------------------------------------------------------
        // Le glyphe suit le périphérique qui navigue : Q/E au clavier, LT/RT à la manette.

        public void PoserLesTouches()
        {
            var manette = UI2Peripherique.Courant == UI2Peripherique.Genre.Manette;
            var clavier = UI2Peripherique.Courant == UI2Peripherique.Genre.ClavierSouris;

            // Glyphs show only for a gamepad or keyboard and mouse, and never on the phone.
            var montrer = (manette || clavier) && !telephone;
            Ecrire(toucheAvant, manette ? "LT" : "Q");
            Ecrire(toucheApres, manette ? "RT" : "E");
            AllumerLaTouche(toucheAvant, montrer);
            AllumerLaTouche(toucheApres, montrer);
        }

        // Seul le pavé qui porte le glyphe s'allume ou s'éteint.
        private static void AllumerLaTouche(TextMeshProUGUI lettre, bool allume)
        {
            // The glyph's parent is toggled so its whole pad appears or disappears, while the text
            // object itself stays active.
            var pave = lettre != null ? lettre.transform.parent : null;
            if (pave != null && pave.gameObject.activeSelf != allume)
                pave.gameObject.SetActive(allume);
        }

        // ---- Les gestes ------------------------------------------------------------------------

        public void Designer(string identifiant)
        {
            // Null counts as empty, and re-designating the same identifier returns early with no
            // refresh.
            var idano = identifiant ?? string.Empty;
            if (string.Equals(designee, idano, StringComparison.Ordinal))
                return;
            designee = idano;

            // The grid repaints so that PeindreLaCarte can move the highlight, since it compares
            // each card with designee.
            if (grille != null)
                grille.Rafraichir();
            PoserLaFiche(UI2Strings.CurrentLanguageCode());
        }

        // ---- Les gestes du panneau d'une fiche cliquée -----------------------------------

        public void Voir() => Ouvrir(designee);

        public void Ouvrir(string identifiant)
        {
            // An empty identifier opens nothing; otherwise it becomes the designation, so Voir and
            // Signaler target it.
            if (string.IsNullOrEmpty(identifiant))
                return;
            designee = identifiant;
            UI2GalleryViewModal.Montrer(identifiant);
        }

        public void Signaler()
        {
            var selection = UI2Galerie.FicheDe(designee);
            // Ownership is checked again here, since Signaler is also public and callable while
            // the button is hidden.
            if (selection.Servie && !UI2Resultat.EstUneCreationDuJoueur(selection.Identifiant))
                UI2SignalerCreationModal.Montrer(selection);
        }

        public void ChangerDeTriOuDeFiltre(int pas)
        {
            var populairesOuvert = UI2Galerie.PopulairesOuvert;

            // Un curseur qui ne désigne plus le tri ou le filtre courant retombe sur le filtre courant.
            var tris = telephone ? (populairesOuvert ? 2 : 0) : (populairesOuvert ? 2 : 1);
            var total = tris + UI2Galerie.Filtres.Length;
            var indexDuFiltre = Array.IndexOf(UI2Galerie.Filtres, UI2Galerie.FiltreCourant);
            var dansLaRangee = (curseurQE >= 0 && curseurQE < tris && curseurQE == (int)UI2Galerie.TriCourant)
                || (curseurQE >= tris && curseurQE - tris == indexDuFiltre);
            if (!dansLaRangee)
                curseurQE = tris + Mathf.Max(0, indexDuFiltre);

            // Adding total keeps the sum non-negative for a step of -1, so 0 wraps to total - 1.
            curseurQE = (curseurQE + pas + total) % total;
            if (curseurQE < tris)
                UI2Galerie.Trier((UI2Galerie.Tri)curseurQE);
            else
                UI2Galerie.Filtrer(UI2Galerie.Filtres[curseurQE - tris]);
        }

        private void Update()
        {
            // The countdown refreshes while the screen is open even when another menu covers it;
            // input is read only when it is on top.
            if (!Application.isPlaying || !IsOpen)
                return;

            // Le compte à rebours hors-ligne se rafraîchit chaque seconde.
            if (EtatAffiche == EtatDeLaFenetre.HorsLigne)
            {
                var restant = SecondesAvantLEssai();
                if (restant != essaiAffiche)
                {
                    essaiAffiche = restant;
                    Ecrire(etatTexte, TexteDEssai(UI2Strings.CurrentLanguageCode()));
                }
            }

            if (!IsTopMenu())
                return;

            SuivreLeFocus();

            var chrome = UI2RelaisDeChrome.ChromeDe(Wrapper);
            // When the chrome owns the gestures, only cancel is passed to it and the gallery's
            // shortcuts are skipped.
            if (chrome != null && chrome.isActiveAndEnabled && chrome.OccupeLesGestes)
            {
                chrome.LireLeRetourDeSection(ReadCancelDown());
                return;
            }
            var pad0 = Gamepad.current;
            // The gamepad select button goes to the chrome first, and is consumed if the chrome
            // answers for the card.
            if (chrome != null && pad0 != null && pad0.selectButton.wasPressedThisFrame
                && chrome.RepondreALaCarteParLaManette())
                return;
            // Section looping gets the next chance and ends the frame if it consumed input.
            if (UI2BoucleDesSections.Lire(this))
                return;
            if (ReadCancelDown())
            {
                // Sur la recherche encore pleine, Échap l'efface d'abord.
                if (recherche != null && recherche.isFocused && recherche.text.Length > 0)
                    recherche.text = string.Empty;
                else
                    Revenir();
                return;
            }

            // Les touches du clavier ne servent pas pendant une saisie de texte.
            var clavier = UI2MenuBase.UneSaisieDeTexteALaMain() ? null : Keyboard.current;
            var pad = Gamepad.current;
            if (clavier != null)
            {
                // Each shortcut returns, so at most one action runs per frame.
                if (clavier.qKey.wasPressedThisFrame)
                {
                    ChangerDeTriOuDeFiltre(-1);
                    return;
                }
                if (clavier.eKey.wasPressedThisFrame)
                {
                    ChangerDeTriOuDeFiltre(1);
                    return;
                }
                if (clavier.pageUpKey.wasPressedThisFrame)
                {
                    UI2Galerie.Feuilleter(-1);
                    return;
                }
                if (clavier.pageDownKey.wasPressedThisFrame)
                {
                    UI2Galerie.Feuilleter(1);
                    return;
                }
            }
            if (pad != null)
            {
                if (pad.leftTrigger.wasPressedThisFrame)
                {
                    ChangerDeTriOuDeFiltre(-1);
                    return;
                }
                if (pad.rightTrigger.wasPressedThisFrame)
                {
                    ChangerDeTriOuDeFiltre(1);
                    return;
                }
                // The west face button opens the designated creation.
                if (pad.buttonWest.wasPressedThisFrame)
                    Voir();
            }
        }

        // ---- Le focus --------------------------------------------------------------------------

        // L'infobulle passe sous la carte quand celle-ci est sur la première rangée de la fenêtre,
        // au-dessus sinon.
        public void PlacerLInfobulleDe(UI2CarteDeGalerie carte)
        {
            // Cards without a tooltip source, or a screen without a grid, are skipped; the grid's
            // own transform stands in when it has no window.
            var source = carte != null ? carte.GetComponent<UI2TooltipSource>() : null;
            if (source == null || grille == null)
                return;
            var fenetre = grille.fenetre != null ? grille.fenetre : (RectTransform)grille.transform;
            source.placement = UI2PageDesCreatures.EstSurLaPremiereRangee((RectTransform)carte.transform, fenetre)
                ? UI2TooltipSource.Placement.AuDessous
                : UI2TooltipSource.Placement.AuDessus;
        }

        public void SuivreLeFocus()
        {
            // Without a focus ring there is nothing to follow.
            if (anneauDeFocus == null)
                return;

            var focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // The ring switches off when focus is hidden, absent, or outside this screen.
            if (!UI2Peripherique.FocusVisible || focus == null || !focus.transform.IsChildOf(transform))
            {
                anneauDeFocus.Eteindre();
                return;
            }

            var carte = focus.GetComponentInParent<UI2CarteDeGalerie>();
            if (carte != null)
                PlacerLInfobulleDe(carte);

            // L'anneau encadre la carte quand le focus y est, sinon le bouton qui l'a.
            var cible = carte != null ? (RectTransform)carte.transform : (RectTransform)focus.transform;
            if (anneauDeFocus.cible != cible)
                anneauDeFocus.Entourer(cible, Mathf.Min(cible.rect.height * 0.5f, carte != null ? 16f : 24f));
        }

        // Survoler une vignette la désigne.
        private void SurLeSurvol(UI2CarteDeGalerie carte)
        {
            // Hovering both places the tooltip and designates the card, which repaints the grid
            // and the detail strip.
            PlacerLInfobulleDe(carte);
            Designer(carte.Identifiant);
        }

        private void SurLaSortie(UI2CarteDeGalerie carte) { }

        // ---- L'infobulle d'une carte (les chaînes se relisent à chaque apparition) -------------

        private void CablerLInfobulle(UI2CarteDeGalerie carte)
        {
            var source = carte != null ? carte.GetComponent<UI2TooltipSource>() : null;
            if (source == null)
                return;
            // The identifier and language are read each time the tooltip shows, so a reused card
            // describes its current record.
            source.LireLeTitre = () => TitreDeLInfobulle(carte.Identifiant, UI2Strings.CurrentLanguageCode());
            source.LireLaDescription = () => LigneDeLInfobulle(UI2Strings.CurrentLanguageCode());
        }

        // Le type + par « auteur ».
        public static string TitreDeLInfobulle(string identifiant, string langue)
        {
            var fiche = UI2Galerie.FicheDe(identifiant);
            // An unserved record gives an empty title.
            if (!fiche.Servie)
                return string.Empty;
            return UI2CreationPresentation.Texte(UI2Galerie.TermeDuType(fiche)) + " · " + UI2Strings.Format("ui2_u5_par", langue, "by {0}", fiche.auteur ?? string.Empty);
        }

        public static string LigneDeLInfobulle(string langue)
        {
            // A gamepad takes precedence, then keyboard navigation, then the mouse wording.
            if (UI2Peripherique.Courant == UI2Peripherique.Genre.Manette)
                return UI2Strings.Resolve("ui2_cre8_gal_bulle_a", langue, "A to view it");
            return UI2Peripherique.NavigationClavier
                ? UI2Strings.Resolve("ui2_cre8_gal_bulle_entree", langue, "Enter to view it")
                : UI2Strings.Resolve("ui2_cre8_gal_bulle_clic", langue, "Click to view it");
        }

        // ---- L'infobulle de la pagination ---------------------------------------------------
        private void CablerLesInfobullesDeLaPagination()
        {
            // Each pass captures its own precedente, so each button's tooltip stays tied to its
            // direction.
            foreach (var style in new[] { pagePrecedente, pageSuivante })
            {
                var source = style != null ? style.GetComponent<UI2TooltipSource>() : null;
                if (source == null)
                    continue;
                var precedente = style == pagePrecedente;
                source.LireLeTitre = () => UI2Strings.Resolve(precedente ? "ui2_cre8_gal_page_prec" : "ui2_cre8_gal_page_suiv", UI2Strings.CurrentLanguageCode(), precedente ? "Previous page" : "Next page");
                source.LireLaDescription = () => LigneDeLaPagination(precedente, UI2Strings.CurrentLanguageCode());
            }
        }

        public static string LigneDeLaPagination(bool avant, string langue)
        {
            // A gamepad gets the same hint for both buttons; otherwise the key name depends on the
            // direction.
            if (UI2Peripherique.Courant == UI2Peripherique.Genre.Manette)
                return UI2Strings.Resolve("ui2_cre8_gal_bulle_page_a", langue, "A to turn the page");
            return UI2Strings.Resolve(avant ? "ui2_cre8_gal_bulle_page_prec" : "ui2_cre8_gal_bulle_page_suiv", langue, avant ? "Page Up" : "Page Down");
        }

        // Pour le banc : PointerEnter ne s'envoie pas hors du jeu.
        public void MontrerLInfobulleDeLaCartePourLeHarnais(UI2CarteDeGalerie carte)
        {
            // Places and shows the tooltip directly, without a pointer event.
            var source = carte != null ? carte.GetComponent<UI2TooltipSource>() : null;
            PlacerLInfobulleDe(carte);
            if (infobulle != null && source != null)
                infobulle.Montrer(source);
        }

        // ---- Les cartes ------------------------------------------------------------------------

        public int NombreDeCartes => fiches.Count;

        /// <summary>
        /// Reports the current size, which on PC changes with the window width.
        /// </summary>
        public Vector2 TailleDesCartes => tailleCarte;

        public void PeindreLaCarte(GameObject carte, int index)
        {
            // Out-of-range indices and null cards are ignored; the card is painted highlighted
            // when its identifier is the designated one.
            if (carte == null || index < 0 || index >= fiches.Count)
                return;
            var image = carte.GetComponent<UI2CarteDeGalerie>();
            if (image != null)
                image.Peindre(fiches[index], string.Equals(fiches[index].Identifiant, designee, StringComparison.Ordinal));
        }

        // ---- L'échelle spéciale (UI2ISourceDeBande) --------------------------------------------

        // Sans en-têtes de section.
        public int SectionDe(int index) => -1;

        /// <summary>
        /// No sections, so no glyph and an empty label.
        /// </summary>
        public string LibelleDeSection(int section, out Sprite glyphe)
        {
            glyphe = null;
            return string.Empty;
        }

        public void CarteCentree(int index, bool parGeste)
        {
            // Centrer une vignette par un geste la désigne.
            if (parGeste && index >= 0 && index < fiches.Count)
                Designer(fiches[index].Identifiant);
        }

        public void CarteValidee(int index)
        {
            // Validating a card opens it when the index is in range.
            if (index >= 0 && index < fiches.Count)
                Ouvrir(fiches[index].Identifiant);
        }

        public int IndexDe(string identifiant)
        {
            // A linear, ordinal search of the snapshot; empty input or no match gives -1.
            if (string.IsNullOrEmpty(identifiant))
                return -1;
            for (var i = 0; i < fiches.Count; i++)
                if (string.Equals(fiches[i].Identifiant, identifiant, StringComparison.Ordinal))
                    return i;
            return -1;
        }

        // ---- Les utilitaires d'affichage -------------------------------------------------------

        private static Button Bouton(UI2ButtonStyle style)
            => style != null ? style.GetComponent<Button>() : null;

        /// <summary>
        /// Besides alpha, raycasts and interactivity are cut, so hidden groups neither take clicks
        /// nor receive navigation.
        /// </summary>
        private static void Montrer(CanvasGroup g, bool visible)
        {
            if (g == null)
                return;
            g.alpha = visible ? 1f : 0f;
            g.blocksRaycasts = visible;
            g.interactable = visible;
        }

        private static void Ecrire(TMP_Text t, string valeur)
        {
            // Skips the assignment when the text is unchanged, and writes null as empty.
            if (t != null && t.text != valeur)
                t.text = valeur ?? string.Empty;
        }
    }
}
