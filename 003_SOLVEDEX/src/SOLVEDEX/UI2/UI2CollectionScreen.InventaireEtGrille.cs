/*
 * Builds the item list of the open category and handles the clicks, try-ons, equip requests and
 * their verdicts on those items. It also warms thumbnails, reserve cards and posters while the
 * screen is closed or hidden, and declares much of the screen's shared state. Choosing an item
 * goes through Regarder, which previews it. A locked item then opens an offer or a refusal, and an
 * owned item not already worn is sent by EquiperLObjetRegarde as an equipment request.
 * SurLeVerdict clears the try-on flag and reapplies the data. Two nested band sources feed the
 * creature sheet and the "Tout voir" grid from lists held on the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
    {
        /// <summary>
        /// Records the clicked piece and clears repliDitPour, so the fallback for the new click can
        /// be announced once. For a Studio piece, it also asks for that piece's template.
        /// </summary>
        private void NoterLeClic(string cle)
        {
            // A null key is stored as empty, so later case-insensitive comparisons against
            // pieceCliquee never meet null.
            pieceCliquee = cle ?? string.Empty;
            repliDitPour = string.Empty;
            if (EstUnePieceDeStudio(cle)) UI2GabaritsDeCreations.Demander(cle, true);
        }

        /// <summary>
        /// Announces at most once per click why a clicked Studio piece falls back to the real
        /// outfit. It stays silent while the piece may still arrive or when its state is Absente.
        /// repliDitPour is set before the announcement, so repeated calls for the same piece return
        /// at the first guard.
        /// </summary>
        private void DireLeRepliDeLaPiece(string regarde)
        {
            if (!PieceCliqueeEst(regarde) || !EstUnePieceDeStudio(regarde)
                || string.Equals(repliDitPour, regarde, StringComparison.OrdinalIgnoreCase)) return;
            var etat = UI2GabaritsDeCreations.EtatDe(regarde);
            if (LaPieceViendra(etat) || etat == UI2GabaritsDeCreations.Etat.Absente) return;
            repliDitPour = regarde;
            refusDuGeste = UI2GabaritsDeCreations.RaisonDuRepli(regarde, true);
            Debug.Log("[BBBUI2] UI2_COLLECTION_GESTE resultat=repli piece=" + regarde + " etat=" + etat
                      + " raison=" + refusDuGeste + " consequence=tenue-reelle", this);
            UI2Bandeau.AnnoncerLaRaison(refusDuGeste, Wrapper);
        }

        /// <summary>
        /// Hosts the pieces' waiting ring on the plaque's button row, anchored and pivoted on its
        /// right edge at mid-height.
        /// </summary>
        private void PoserLAnneauDAttenteSurLaPlaque()
        {
            var plaque = plaqueTexte != null ? plaqueTexte.GetComponentInParent<UI2ButtonStyle>() : null;
            var rangee = plaque != null ? plaque.transform as RectTransform : null;
            if (rangee != null)
            {
                vedetteStage.hoteDeLAttenteDesPieces = rangee;
                vedetteStage.ancreDeLAttenteDesPieces = new Vector2(1f, 0.5f);
                vedetteStage.pivotDeLAttenteDesPieces = new Vector2(1f, 0.5f);
                return;
            }
            // When no row is found, only the host changes: the ring goes to the parent of
            // plafondDeLaScene, or to null. Anchor and pivot keep their previous values.
            vedetteStage.hoteDeLAttenteDesPieces = plafondDeLaScene != null ? plafondDeLaScene.parent as RectTransform : null;
        }

        /// <summary>
        /// Acts only during a try-on in the showcase, outside rewards mode. It recomputes the
        /// outfit expected for the looked-at Studio piece and calls ApplyVitrine only when that
        /// differs from tenueDeLaVitrine, so unchanged calls cost no rebuild.
        /// </summary>
        private void SuivreLesGabarits()
        {
            if (!enVitrine || EnModeRecompenses || !essayageEnCours) return;
            var regarde = ObjetRegarde();
            if (!EstUnePieceDeStudio(regarde)) return;
            if (TenueDeLaVitrine(UI2Cosmetiques.CreatureRegardee, regarde, essayageEnCours,
                    PieceCliqueeEst(regarde)).Equals(tenueDeLaVitrine)) return;
            ApplyVitrine();
        }

        /// <summary>
        /// Shows the first rarete stars and hides the rest, skipping null slots. With five stars
        /// and rarete 3, indices 0 to 2 show and 3 to 4 hide. Zero or a negative value hides all,
        /// and a value above the length shows all.
        /// </summary>
        public static void MontrerLesEtoiles(Image[] etoiles, int rarete)
        {
            if (etoiles == null) return;
            for (int i = 0; i < etoiles.Length; i++)
                if (etoiles[i] != null) etoiles[i].gameObject.SetActive(i < rarete);
        }

        /// <summary>
        /// The LINQ descending sort is stable, so owned items come first and each group keeps its
        /// source order: [A, B(owned), C, D(owned)] becomes [B, D, A, C]. When the "my creations"
        /// filter is on, only keys that EstUneCreation accepts are kept, still in that order.
        /// </summary>
        private List<UI2Stubs.Cosmetique> InventaireOrdonne()
        {
            var inventaire = InventaireDeLOnglet()
                .OrderByDescending(objet => objet.possede)
                .ToList();
            if (!mesCreationsSeules) return new List<UI2Stubs.Cosmetique>(inventaire);
            var seulesLesMiennes = new List<UI2Stubs.Cosmetique>();
            foreach (var objet in inventaire)
                if (EstUneCreation(objet.cle)) seulesLesMiennes.Add(objet);
            return seulesLesMiennes;
        }

        /// <summary>
        /// Les catalogues servis de l'onglet, puis les créations possédées du joueur, puis les pièces de Studio publiques.
        /// </summary>
        private List<UI2Stubs.Cosmetique> InventaireDeLOnglet()
        {
            // The order of these three additions decides the order within the owned and unowned
            // groups after the stable sort in InventaireOrdonne.
            var fusion = new List<UI2Stubs.Cosmetique>(UI2Stubs.CosmetiquesDe(categorie));
            foreach (var possedee in UI2CreationsServies.PossedeesDans(categorie))
                fusion.Add(UI2CreationsServies.CommeCosmetique(possedee));
            AjouterLesPiecesDeStudioPubliques(fusion, categorie);
            return fusion;
        }

        /// <summary>
        /// Appends every non-retired Studio piece whose slot matches exactly (ordinal,
        /// case-sensitive), skipping ids that UI2CreationsServies reports as served. Each entry is
        /// unowned and unequipped, has no hat type, takes its name in the current language and
        /// converts its rarity letter to a rank. A null list or an empty slot adds nothing.
        /// </summary>
        public static void AjouterLesPiecesDeStudioPubliques(List<UI2Stubs.Cosmetique> liste, string emplacement)
        {
            if (liste == null || string.IsNullOrEmpty(emplacement)) return;
            var langue = UI2Strings.CurrentLanguageCode();
            foreach (var piece in UI2PiecesDeStudio.Toutes)
            {
                if (piece == null || piece.retiree || !string.Equals(piece.emplacement, emplacement, StringComparison.Ordinal)) continue;
                if (UI2CreationsServies.EstUnePieceServie(piece.id)) continue;
                liste.Add(new UI2Stubs.Cosmetique
                {
                    cle = piece.id, categorie = emplacement, nom = piece.Nom(langue),
                    rarete = UI2RaretesDeRecompenses.RangDeLaLettre(piece.rarete),
                    possede = false, equipe = false, chapeau = HatType.None,
                });
            }
        }

        /// <summary>Vrai si la parure est une création du joueur.</summary>
        private static bool EstUneCreation(string cle)
        {
            // A key counts as a creation if either the served creations or the player's own
            // results recognise it.
            return UI2CreationsServies.EstUneCreationServie(cle) || UI2Resultat.EstUneCreationDuJoueur(cle);
        }

        /// <summary>
        /// Returns what the looked-at creature wears in this category. With an empty key, the
        /// regular item wins and the equipped served creation is the fallback. With a key, a
        /// generated piece consults only the served creations and any other key only the regular
        /// items, so callers compare the key against the store it belongs to.
        /// </summary>
        private string PorteDansLOnglet(string cle)
        {
            var regarde = UI2Cosmetiques.CreatureRegardee;
            if (string.IsNullOrEmpty(cle))
            {
                var porte = UI2Cosmetiques.ObjetDe(regarde, categorie);
                if (!string.IsNullOrEmpty(porte)) return porte;
                return UI2CreationsServies.EquipeeDans(regarde, categorie);
            }
            if (!UI2Cosmetiques.EstUnePieceGeneree(cle)) return UI2Cosmetiques.ObjetDe(regarde, categorie);
            return UI2CreationsServies.EquipeeDans(regarde, categorie);
        }

        public void BasculerMesCreations()
        {
            mesCreationsSeules = !mesCreationsSeules;
            // The filter changes the list from InventaireOrdonne, so the whole screen data is
            // reapplied.
            ApplyData();
        }

        public void OuvrirMesCreations()
        {
            UI2ApercuAtelierScreen.Ouvrir(UI2AtelierPresentation.Origine.Collection);
        }

        public void CreerDansLAtelier()
        {
            UI2AtelierScreen.OuvrirUneNouvelleDemande(UI2AtelierPresentation.Origine.Collection, false,
                categorie, string.Empty);
        }

        private void ApplyGrille()
        {
            // The grid is cleared only when no family is open.
            if (familleOuverte < 0) ViderLaGrille();
        }

        /// <summary>Ferme la grille et sa bande.</summary>
        private void ViderLaGrille()
        {
            articles.Clear();
            // The band is rebuilt with zero cards only when it still holds some, which avoids a
            // rebuild when it is already empty.
            if (bande != null && bande.Nombre > 0) bande.Reconstruire(0, false);
        }

        public void Regarder(string cle)
        {
            // Keys that are unknown or belong to another category are ignored.
            if (!UI2Stubs.TryGetCosmetique(cle, out var cosmetique) || cosmetique.categorie != categorie)
                return;
            // Looking again at the current selection (case-insensitive) changes nothing and
            // triggers no ApplyVitrine.
            if (string.Equals(selection, cle, StringComparison.OrdinalIgnoreCase))
                return;
            selection = cle ?? string.Empty;
            essayageEnCours = true;
            refusDuGeste = string.Empty;
            ApplyVitrine();
        }

        public void ChoisirLObjet(string cle)
        {
            // Regarder runs first, so even a locked item is previewed before it is refused or
            // offered.
            if (!UI2Stubs.TryGetCosmetique(cle, out var objet) || objet.categorie != categorie) return;
            Regarder(cle);
            // The item is read again after the preview, and its possede flag decides the path:
            // unowned opens an offer, or is refused when no offer opens.
            if (!UI2Stubs.TryGetCosmetique(cle, out var vu) || !vu.possede)
            {
                if (!OuvrirOffreDe(cle)) RefuserLObjetVerrouille();
                return;
            }
            // An item already worn in this category needs no request.
            if (string.Equals(PorteDansLOnglet(cle), cle, StringComparison.OrdinalIgnoreCase)) return;
            EquiperLObjetRegarde();
        }

        private void RefuserLObjetVerrouille()
        {
            // The refusal ends the try-on, is logged as not retryable and is announced, and the
            // showcase is redrawn without it.
            refusDuGeste = RaisonObjetVerrouille;
            essayageEnCours = false;
            Debug.Log("[BBBUI2] UI2_COLLECTION_GESTE resultat=refus raison=" + RaisonObjetVerrouille + " retentable=0", this);
            UI2Bandeau.AnnoncerLaRaison(RaisonObjetVerrouille, Wrapper);
            ApplyVitrine();
        }

        public void EquiperLObjetRegarde()
        {
            // Equips the looked-at item, not necessarily the selection. An empty key or an item
            // already worn is ignored.
            var cle = ObjetRegarde();
            if (string.IsNullOrEmpty(cle) || string.Equals(PorteDansLOnglet(cle), cle, StringComparison.OrdinalIgnoreCase))
                return;
            selection = cle;
            essayageEnCours = true;
            refusDuGeste = string.Empty;
            // essayageEnCours stays true from here; SurLeVerdict is where it is cleared.
            Demander(new DemandeDEquipement { accessoire = true, creature = UI2Cosmetiques.CreatureRegardee,
                categorie = categorie, cle = cle });
        }

        public bool EssayageEnCours { get => essayageEnCours; }

        /// <summary>
        /// Both outcomes end the try-on. A failure keeps its reason, logs whether it is retryable
        /// and announces it. A success pops the single button only in play mode. Data is reapplied
        /// in both cases.
        /// </summary>
        private void SurLeVerdict(UI2Cosmetiques.VerdictDEquipement verdict)
        {
            refusDuGeste = verdict.reussi ? string.Empty : verdict.raison;
            essayageEnCours = false;
            if (!verdict.reussi)
            {
                Debug.Log("[BBBUI2] UI2_COLLECTION_GESTE resultat=refus raison=" + verdict.raison
                          + " retentable=" + (verdict.retentable ? 1 : 0), this);
                UI2Bandeau.AnnoncerLaRaison(verdict.raison, Wrapper);
            }
            else if (Application.isPlaying) PopperLeBoutonUnique();
            ApplyData();
        }

        /// <summary>Une famille ouverte : la grille montre l'inventaire de sa famille.</summary>
        public void ChoisirLaCategorie(string cle)
        {
            // A pending arrival is cancelled before a key is looked up, and unknown keys stop
            // there. Opening the boomerangs resets the disc to its skin side.
            AnnulerLArriveeDemandee();
            int index = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Collection, cle);
            if (index < 0) return;
            if (cle == "boomerangs") disqueSkin = true;
            OuvrirLaFamille(index, true, null);
        }

        /// <summary>
        /// Chauffe les vignettes des chapeaux, lunettes et chaussures tant que l'écran est fermé,
        /// plafonnées à `VignettesPrechauffeesMaxi` ; retourne le reste à envoyer.
        /// </summary>
        public int PrechaufferLesVignettes(int lot)
        {
            // While the screen is open, nothing is warmed and 0 is returned.
            if (UI2Menus.IsScreenOpen(this)) return 0;
            // The list is built on the first call only, from hats, glasses and shoes in that
            // order, skipping generated pieces and stopping at VignettesPrechauffeesMaxi.
            if (vignettesAPrechauffer == null)
            {
                vignettesAPrechauffer = new List<UI2Stubs.Cosmetique>();
                foreach (var cle in new[]{ "hats", "glasses", "shoes" })
                    foreach (var c in UI2Stubs.CosmetiquesDe(cle))
                        if (!UI2Cosmetiques.EstUnePieceGeneree(c.cle) && vignettesAPrechauffer.Count < VignettesPrechauffeesMaxi)
                            vignettesAPrechauffer.Add(c);
            }
            int envoyees = 0;
            // The cursor advances on every entry, but only accepted requests use up the lot. With
            // lot 2 and results true, false, true, three entries are consumed and two are sent.
            while (vignettePrechauffee < vignettesAPrechauffer.Count && envoyees < lot)
            {
                var c = vignettesAPrechauffer[vignettePrechauffee++];
                if (UI2Sprites.PrechaufferUneVignette(UI2CosmeticThumbnails.Adresse(c.cle, c.chapeau)))
                    envoyees++;
            }
            return vignettesAPrechauffer.Count - vignettePrechauffee;
        }

        /// <summary>
        /// Holds the soft copies once, then warms at least one reserve card per call. It returns 0
        /// when there is no band or the screen is open.
        /// </summary>
        public int PrechaufferLaReserve(int lot)
        {
            if (bande == null || UI2Menus.IsScreenOpen(this)) return 0;
            TenirLesCopiesDouces();
            return bande.Prechauffer(CartesDeLaReserve, Mathf.Max(1, lot));
        }

        private void TenirLesCopiesDouces()
        {
            // The flag keeps UI2CopiesDeDecoupeDouce.Prendre to a single call per screen instance.
            if (copiesDoucesTenues) return;
            copiesDoucesTenues = true;
            UI2CopiesDeDecoupeDouce.Prendre();
        }

        protected override bool PoseLesDonneesSousLaCache => true;
        protected override int EtapesAvantLesDonnees => 1;
        /// <summary>
        /// The single pre-data step warms one reserve card per call. It reports completion when
        /// there is no band or Prechauffer says nothing is left.
        /// </summary>
        protected override bool JouerUneEtapeAvantLesDonnees(int etape)
        {
            if (bande != null) TenirLesCopiesDouces();
            return bande == null || bande.Prechauffer(CartesDeLaReserve, 1) <= 0;
        }
        protected override IEnumerable<bool> PoserLesDonneesParUnites()
        {
            foreach (var unite in AppliquerLaCollectionParUnites()) yield return unite;
        }
        protected override int EtapesApresLesDonnees => 2;
        /// <summary>
        /// Step 1 prepares the "Tout voir" grid under the cover. Any other step advances the poster
        /// requests with a budget of 4.
        /// </summary>
        protected override bool JouerUneEtapeApresLesDonnees(int etape)
        {
            return etape == 1 ? PreparerLaGrilleToutVoirSousLaCache()
                : AvancerLesUnites(AffichesDesFamillesFilmees, 4d);
        }

        /// <summary>
        /// Copies of both lists are iterated. One unit is yielded per request actually sent, and
        /// the shared set stops the same poster address being requested twice across owned items
        /// and catalogue articles.
        /// </summary>
        private IEnumerable<bool> AffichesDesFamillesFilmees()
        {
            var vues = new HashSet<string>(StringComparer.Ordinal);
            foreach (var objet in new List<UI2RecompensesDuCompte.Objet>(UI2RecompensesDuCompte.Possedes))
                if (objet != null && DemanderUneAffiche(objet.kind, objet.cle, vues)) yield return true;
            foreach (var article in new List<UI2CatalogueDesRecompenses.Article>(UI2CatalogueDesRecompenses.Articles))
                if (article != null && DemanderUneAffiche(article.kind, article.cle, vues)) yield return true;
        }

        private bool DemanderUneAffiche(string kind, string cle, HashSet<string> vues)
        {
            if (string.IsNullOrEmpty(cle)) return false;
            // Only auras, dash trails, spawn effects and victory effects have posters.
            if (kind != "aura" && kind != "dash_trail" && kind != "spawn_effect" && kind != "victory_effect") return false;
            var adresse = SOLVEDEX.Recompenses.ApercusEnJeu.AdresseDeLAffiche(kind, cle);
            if (adresse.Length == 0 || !vues.Add(adresse)) return false;    // même affiche, un seul envoi
            SOLVEDEX.Recompenses.ApercusEnJeu.DemanderLAffiche(kind, cle, this, AfficheRangee);
            return true;
        }

        private static void AfficheRangee(Texture2D affiche)
        {
        }

        [Tooltip("Les filtres du panneau : Tous, Possédés, En boutique, Créés par toi (ce dernier dans les familles de l'Atelier seulement).")]
        public UI2ButtonStyle[] filtresDuPanneau = new UI2ButtonStyle[0];
        public UI2CarteDeVitrine[] cartesRecentes = new UI2CarteDeVitrine[0];
        [Tooltip("Lot E : le glyphe de la ligne par ORIGINE (`UI2SourcesDesObjets.NomsDesGlyphes` : de base, classé, saison, boutique, butins, récompenses, passe) ; vide = `glypheDeSource`.")]
        public Sprite[] glyphesDeSource = new Sprite[0];
        [NonSerialized] string texteLongDeLaLigne = string.Empty;
        [NonSerialized] string texteCourtDeLaLigne = string.Empty;
        [NonSerialized] string texteTresCourtDeLaLigne = string.Empty;
        [NonSerialized] readonly List<string> formesDeLaLigne = new List<string>(3);
        [NonSerialized] readonly List<int> indexDesRecents = new List<int>();

        [Tooltip("Les glyphes des états de la vitrine : chargement, bientôt, panne, sans session, vide (une famille vide prend le glyphe de son entrée du rail).")]
        public Sprite[] glyphesDEtat = new Sprite[0];

        /// <summary>
        /// Backing list of SourceDeLaFeuille; band indices map straight onto it.
        /// </summary>
        [NonSerialized]
        readonly List<string> creaturesDeLaFeuille = new List<string>();

        private readonly List<AttenteDePortrait> portraitsAttendus = new List<AttenteDePortrait>();

        /// <summary>
        /// Band source for the creature sheet, with no sections. A card centred by a gesture is
        /// validated at once, so swiping selects the creature.
        /// </summary>
        private sealed class SourceDeLaFeuille : UI2ISourceDeBande
        {
            private readonly UI2CollectionScreen ecran;
            public SourceDeLaFeuille(UI2CollectionScreen ecran) { this.ecran = ecran; }

            public int NombreDeCartes => ecran.creaturesDeLaFeuille.Count;
            public Vector2 TailleDesCartes => ecran.CarteDeLaGrille();
            public void PeindreLaCarte(GameObject objet, int index)
            {
                var carte = objet != null ? objet.GetComponent<UI2CarteDeVitrine>() : null;
                if (carte == null || index < 0 || index >= ecran.creaturesDeLaFeuille.Count) return;
                var creature = ecran.creaturesDeLaFeuille[index];
                // The card shows as equipped when its creature is the one being looked at.
                bool equipee = string.Equals(creature, UI2Cosmetiques.CreatureRegardee, StringComparison.OrdinalIgnoreCase);
                // The creature id stands in as the name when no name is found.
                var nomDuSquelette = UI2Cosmetiques.NomDeLaCreature(creature) ?? creature;
                carte.PoserUneCreature(creature, nomDuSquelette, UI2Portrait.CorpsEntier(creature), equipee);
                carte.Designer(equipee, null);
            }
            public int SectionDe(int index) => -1;
            public string LibelleDeSection(int section, out Sprite glyphe) { glyphe = null; return string.Empty; }

            public void CarteCentree(int index, bool parGeste)
            {
                if (parGeste) CarteValidee(index);
            }

            public void CarteValidee(int index)
            {
                // Out-of-range indices are ignored.
                if (index >= 0 && index < ecran.creaturesDeLaFeuille.Count)
                    ecran.ChoisirLaCreatureDeLaFeuille(ecran.creaturesDeLaFeuille[index]);
            }
        }

        private sealed class AttenteDePortrait
        {
            public string id;
            public string creature;
            public bool vivante = true;
        }

        /// <summary>
        /// Snapshot of the rewards data. Egale compares all six counters and the language
        /// ordinally.
        /// </summary>
        private struct EmpreinteDesRecompenses
        {
            public int compte, catalogue, raretes, cartes, nouveautes, contenu;
            public string langue;

            public bool Egale(EmpreinteDesRecompenses o)
            {
                return compte == o.compte && catalogue == o.catalogue && raretes == o.raretes && cartes == o.cartes
                       && nouveautes == o.nouveautes && contenu == o.contenu && string.Equals(langue, o.langue, StringComparison.Ordinal);
            }
        }

        private sealed class Article
        {
            public bool accessoire;
            public bool aucun;
            public bool creer;
            public UI2Stubs.Cosmetique cosmetique;
            public UI2EditeurDeCarte.Entree entree;
        }
        /// <summary>
        /// Band source over articlesToutVoir, with section numbers taken from sectionsToutVoir at
        /// the same index.
        /// </summary>
        private sealed class SourceDeLaGrille : UI2ISourceDeBande
        {
            private readonly UI2CollectionScreen ecran;
            public SourceDeLaGrille(UI2CollectionScreen e) { ecran = e; }
            public int NombreDeCartes => ecran.articlesToutVoir.Count;
            public Vector2 TailleDesCartes => ecran.CarteDeLaGrille();
            public void PeindreLaCarte(GameObject carte, int index)
            {
                // An index past the list paints the card with a null article. A card is
                // highlighted only when it is the same object as ArticleDuCentre.
                var a = index < ecran.articlesToutVoir.Count ? ecran.articlesToutVoir[index] : null;
                ecran.PeindreUneCarte(carte, a, index, a != null && (object)a == (object)ecran.ArticleDuCentre());
            }
            public int SectionDe(int index) => index >= 0 && index < ecran.sectionsToutVoir.Count ? ecran.sectionsToutVoir[index] : -1;
            public string LibelleDeSection(int section, out Sprite glyphe)
            {
                glyphe = ecran.glyphesDesSections != null && section >= 0 && section < ecran.glyphesDesSections.Length ? ecran.glyphesDesSections[section] : null;
                // TermesDesSections and ReplisDesSections are index-aligned, so each section label
                // pairs a localised term with its English fallback.
                return section >= 0 && section < TermesDesSections.Length ? MotCollection(TermesDesSections[section], ReplisDesSections[section]) : string.Empty;
            }
            public void CarteCentree(int index, bool parGeste)
            {
                // Centring closes "Tout voir" and recentres the main band on the same article's
                // index in articles. An article missing from that list leaves the band where it
                // was.
                var a = index >= 0 && index < ecran.articlesToutVoir.Count ? ecran.articlesToutVoir[index] : null;
                int originel = a != null ? ecran.articles.IndexOf(a) : -1;
                ecran.FermerToutVoir();
                if (originel >= 0 && ecran.bande != null) ecran.bande.Centrer(originel, false, true);
            }
            public void CarteValidee(int index)
            {
                CarteCentree(index, true);
            }
        }
        public static readonly string[] TermesDesFiltres = new[] { "ui2_carte_filtre_tous", "ui2_carte_filtre_possedes", "ui2_carte_filtre_boutique" };
        public static readonly string[] TermesDesFiltresDEmotes = new[]
        {
            "ui2_collection_filtre_toutes", "ui2_collection_filtre_texte",
            "ui2_collection_filtre_image", "ui2_collection_filtre_animation",
        };
        [NonSerialized] readonly List<Article> articlesToutVoir = new List<Article>();
        [NonSerialized] readonly List<int> sectionsToutVoir = new List<int>();
        [Tooltip("« Tout voir » B : le glyphe de l'en-tête de chaque section (Possédés, En boutique, Créés par toi, À obtenir).")]
        public Sprite[] glyphesDesSections = new Sprite[0];
        [NonSerialized] private readonly List<int> sectionsDesArticles = new List<int>();
        [NonSerialized] private float corpsDuNomDAuteur = -1f;
        /// <summary>
        /// The four section arrays (terms, fallbacks, glyph names) share one index per section.
        /// </summary>
        static readonly string[] TermesDesSections = {
            "ui2_vitrine_possedes", "ui2_vitrine_filtre_en_boutique",
            "ui2_vitrine_filtre_crees", "ui2_vitrine_section_a_obtenir",
        };
        static readonly string[] ReplisDesSections = { "Owned", "In the shop", "Made by you", "To earn" };
        public static readonly string[] NomsDesGlyphesDesSections = { "Check", "Storefront", "MagicWand", "Lock" };
        public static readonly string[] NomsDesGlyphesDEtat = { "Hourglass", "Clock", "WarningCircle", "UserCircle", "Package" };
        /// <summary>
        /// Static, so its value is shared by every instance of the screen.
        /// </summary>
        private static int generationObjetDemandee = -1;
        [NonSerialized] private int familleAOuvrir = -1;
        /// <summary>
        /// Starts on the first entry of FamillesEnPartie.
        /// </summary>
        [NonSerialized] private string familleEnPartie = FamillesEnPartie[0];
        public static readonly string[] FamillesEnPartie = {
            "emote", "aura", "dash_trail", "spawn_effect", "victory_effect", "palette", "faceplate", "boomerang",
        };
        [NonSerialized] private List<UI2EditeurDeCarte.Entree> entreesRecompenses = new List<UI2EditeurDeCarte.Entree>();
        [NonSerialized] private readonly List<Renderer> rendusDuCadrage = new List<Renderer>(32);
        [NonSerialized] private readonly Vector3[] coinsDUnePieceDuHaut = new Vector3[4];
        [NonSerialized] private readonly List<Vector3> etenduesDuCadrage = new List<Vector3>(32);
        [NonSerialized] private readonly List<SkinnedMeshRenderer> peauxDuCadrage = new List<SkinnedMeshRenderer>(32);
        [NonSerialized] private readonly List<Vector3> sommetsDuCadrage = new List<Vector3>(4096);
        [NonSerialized] private float reculPose = 1f;
        [NonSerialized] private float plafondCadre = float.NaN;

        [NonSerialized] private int familleOuverte = -1;
        [NonSerialized] private bool disqueSkin = true;          // les boomerangs : par défaut le SKIN
        [NonSerialized] private readonly List<Article> articles = new List<Article>();
        [NonSerialized] private int dernierIndexAnnonce = -1;
        [NonSerialized] private int imageDuDepartDeLaLargeur = -1;
        [NonSerialized] private int imageDuDepartDeLaTransition = -1;
        [NonSerialized] private readonly List<string> ordreDesArticles = new List<string>();
        [NonSerialized] private int familleDeLOrdre = -1;
        [NonSerialized] private int filtreDeLOrdre = -1;
        [NonSerialized] private int filtreRecompensesDeLOrdre = -1;
        [NonSerialized] private int indexTouche = -1;

        public string ajusterScreenCible = "UI2AjustementScreen";

        string raisonDAjuster = string.Empty;
        public string creerScreenName = "UI2CreateAccessoryScreen";
        string categorie = "hats";
        string selection = string.Empty;

        string pieceCliquee = string.Empty;
        string repliDitPour = string.Empty;

        /// <summary>
        /// Le refus de la dernière demande d'essayage, pour annoncer sa raison.
        /// </summary>
        string refusDuGeste = string.Empty;

        private readonly UI2ReserveBriques reserveBriques = new UI2ReserveBriques();

        public string RefusDuGeste => refusDuGeste;

        /// <summary>
        /// Both request queues use MemeDemande to decide when two equipment requests are the same.
        /// </summary>
        readonly UI2DemandesParEmplacement<DemandeDEquipement> demandesDEquipement = new UI2DemandesParEmplacement<DemandeDEquipement>(MemeDemande);
        readonly UI2DemandesParGroupe<DemandeDEquipement> demandesDeRecompenses = new UI2DemandesParGroupe<DemandeDEquipement>(MemeDemande);

        [Tooltip("Les onze tuiles du casier, dans l'ordre de `UI2FamillesDeVitrine.Collection`.")]
        public UI2EmplacementDeVitrine[] emplacementsDuCasier = new UI2EmplacementDeVitrine[0];
        [Tooltip("Les onze entrées du rail, même ordre.")]
        public UI2EntreeDeRail[] entreesDuRail = new UI2EntreeDeRail[0];
        public UI2ButtonStyle[] ficheRoueCases = new UI2ButtonStyle[0];
        public UI2ButtonStyle[] ficheDisqueOnglets = new UI2ButtonStyle[0];
        [Tooltip("« Tout voir » : Possédés, Boutique (un filtre à la fois ; le toucher du filtre actif le relâche).")]
        public UI2ButtonStyle[] filtresToutVoir = new UI2ButtonStyle[0];

        [NonSerialized] private readonly List<Rect> obstaclesDeLaFiche = new List<Rect>(4);
    }
}
