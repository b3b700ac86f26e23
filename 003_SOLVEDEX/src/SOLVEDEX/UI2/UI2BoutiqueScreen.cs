/*
 * Runs the shop screen: a rail of aisles, a scrolling area of offer cards grouped in shelves, a
 * sheet for the designated offer, a creature that tries items on, and a credits panel that
 * replaces the card area on the Credits aisle. Init wires the controls, takes the aisle requested
 * through the static RayonDemande, and calls Ouvrir, which composes that aisle and runs Poser.
 * Poser drains PoserParUnites: header, rail, balances and plate first, then the cards shelf by
 * shelf, one yield per unit, then RetrouverLaDesignation. Designation restores the designated card
 * by its article key, dresses the creature, shows the filmed-effect card and fills the sheet. The
 * parallel lists cartesPosees and placesDesCartes then drive which mini-scenes run. Update
 * re-reads the deadline each second, re-dresses the creature when templates change, times the
 * hover tooltip and the toast, and reads input only while the screen is the top menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La Boutique : le rail des rayons, l'aire des cartes, la fiche de l'offre désignée et,
    /// à la place de l'aire, le Rayon Crédits. Changer de rayon ne change pas de menu.
    /// </summary>
    public sealed class UI2BoutiqueScreen : UI2MenuBase, UI2RechercheVisible.IUI2PageQuiCedeALaBande, UI2RechercheVisible.IUI2PageQuiPlaceLaBandeAuPc, IUI2MarqueDeSelectionLocale, IUI2PiluleDesSoldes
    {
        // -- La carte de l'effet en jeu ----------------------------------------------------

        [NonSerialized]
        private UI2CarteDEffetEnJeu carteDEffet;
        /// <summary>
        /// Set on the first call to LierLeChangementDeLaCarte so the effect card's change event is
        /// registered through LierEvenement only once for this component.
        /// </summary>
        [NonSerialized]
        private bool changementDeLaCarteLie;
        /// <summary>
        /// True once the creature box's original pivot, position and size have been captured; later
        /// captures are skipped so the first values stay the reference.
        /// </summary>
        [NonSerialized]
        private bool boiteRetenue;
        /// <summary>
        /// True while the creature box is shrunk below its effect card; RendreLaBoiteDeLaCreature
        /// only writes the saved values back when this is set.
        /// </summary>
        [NonSerialized]
        private bool boiteDeplacee;
        /// <summary>
        /// The pivot, anchored position and size the creature box had before any shrinking,
        /// restored by RendreLaBoiteDeLaCreature.
        /// </summary>
        [NonSerialized]
        private Vector2 boitePivot;
        [NonSerialized]
        private Vector2 boitePosition;
        [NonSerialized]
        private Vector2 boiteTaille;

        /// <summary>
        /// Le nom de CE menu dans le catalogue.
        /// </summary>
        public const string CatalogName = "UI2BoutiqueScreen";

        /// <summary>
        /// Le prefab Resources de la Boutique.
        /// </summary>
        public const string PrefabResourcePath = "UI2/Prefabs/UI2BoutiqueScreen";

        // -- Ce qui est soudé au prefab --------------------------------------------------

        [Header("La scène")]
        public UI2DioramaDeVitrine diorama;
        /// <summary>
        /// The creature that wears the trial outfit; it is deactivated on the Credits aisle and
        /// reactivated elsewhere by PoserParUnites.
        /// </summary>
        public UI2CreatureStage creature;
        /// <summary>
        /// La plaque sous la créature : elle change la créature qui essaie.
        /// </summary>
        public UI2ButtonStyle plaque;
        public TextMeshProUGUI plaqueTexte;

        [Header("L'en-tête")]
        public UI2ButtonStyle boutonRetour;
        /// <summary>
        /// Shown only with keyboard and mouse on the PC variant; see PoserLesTouches.
        /// </summary>
        public GameObject toucheEchap;
        /// <summary>
        /// Le glyphe du bouton Est dans Retour, montré à la manette.
        /// </summary>
        public GameObject glypheRetour;
        public TextMeshProUGUI titre;
        /// <summary>
        /// La tirette des sections voisines.
        /// </summary>
        public RectTransform puceVoisines;
        public TextMeshProUGUI puceVoisinesTexte;
        /// <summary>
        /// La marge de la piste de la tirette au-delà de sa phrase, en pixels.
        /// </summary>
        public float horsTexteDeLaPuce;

        /// <summary>
        /// Returned as PiluleDesSoldes for the balance pill.
        /// </summary>
        public RectTransform soldes;
        public TextMeshProUGUI soldeJetons;
        public TextMeshProUGUI soldePieces;
        public TextMeshProUGUI soldeCredits;

        /// <summary>
        /// Le bouton « + » des soldes : il ouvre la recharge.
        /// </summary>
        public UI2ButtonStyle boutonPlus;

        /// <summary>
        /// Key labels written by PoserLaTouche, which also widens each label's parent frame to fit
        /// the text.
        /// </summary>
        public TextMeshProUGUI toucheRayonPrecedent;
        public TextMeshProUGUI toucheVoisineGauche;
        public TextMeshProUGUI toucheVoisineDroite;
        public TextMeshProUGUI toucheRayonSuivant;

        [Header("Le panneau")]
        public RectTransform panneau;
        public TextMeshProUGUI teteTitre;
        public TextMeshProUGUI echeance;
        /// <summary>
        /// L'horloge posée à gauche du texte de l'échéance.
        /// </summary>
        public Image echeanceIcone;
        /// <summary>
        /// Reset to the top on every opening, and its onValueChanged re-runs RegarderLaVue so
        /// mini-scenes follow the scroll.
        /// </summary>
        public ScrollRect defilement;
        /// <summary>
        /// Its height is set to the final y at the end of each layout, and its anchoredPosition.y
        /// is read as the scroll offset in RegarderLaVue.
        /// </summary>
        public RectTransform contenu;
        public UI2Vedette vedette;
        public TextMeshProUGUI pied;
        /// <summary>
        /// Holds the empty-aisle message; shown and placed only when the composition is empty.
        /// </summary>
        public TextMeshProUGUI vide;

        [Header("Le rayon Crédits")]
        public RectTransform panneauCredits;
        public UI2ContenuDesCredits contenuDesCredits;

        [Header("La fiche")]
        public RectTransform panneauFiche;

        public UI2FicheDOffre fiche;

        [Header("L'infobulle et le toast (la colonne de la créature)")]
        public RectTransform infobulle;

        public TextMeshProUGUI infobulleTitre;
        public TextMeshProUGUI infobulleLigne;
        public CanvasGroup infobulleGroupe;
        public RectTransform toast;

        public TextMeshProUGUI toastTexte;
        public CanvasGroup toastGroupe;
        /// <summary>
        /// A non-null ring makes MarqueDeSelectionActive true; SuivreLeFocus moves it each frame
        /// the screen is on top.
        /// </summary>
        public UI2AnneauDeFocus anneauDeFocus;

        // -- La géographie (posée par l'outil, au format de la variante) ------------------

        [Header("La géographie (posée par l'outil, au format de la variante)")]
        /// <summary>
        /// Vrai pour la variante téléphone de l'écran.
        /// </summary>
        public bool telephone;

        /// <summary>
        /// The current aisle; PoseSousLaCache resets it to the featured aisle and Ouvrir replaces
        /// it.
        /// </summary>
        private UI2ModeleDeLaBoutique.Rayon rayon;
        /// <summary>
        /// Rebuilt on every pose from rayon and the current language, so a language change shows on
        /// the next Poser.
        /// </summary>
        private UI2ModeleDeLaBoutique.Composition composition;
        /// <summary>
        /// The designated card; its article key is kept in clefDesignee so the designation can be
        /// found again after the cards are rebuilt.
        /// </summary>
        private UI2CarteDOffre designee;
        private string clefDesignee;

        /// <summary>
        /// La clé de l'article que l'utilisateur a cliqué.
        /// </summary>
        private string clefCliquee;

        /// <summary>
        /// La clé pour laquelle le repli a déjà été dit — le dire UNE FOIS.
        /// </summary>
        private string repliDitPour;
        /// <summary>
        /// Null or empty means the player's own creature, as the CreatureQuiEssaie property
        /// resolves it.
        /// </summary>
        private string creatureQuiEssaie;
        /// <summary>
        /// Unscaled time of the next deadline read in Update, pushed one second ahead after each
        /// read.
        /// </summary>
        private float prochaineLectureDEcheance;
        /// <summary>
        /// The three balance counters are created together on the first PoserLesSoldes and reused
        /// after that.
        /// </summary>
        private UI2CompteurDeSolde compteurPieces;
        private UI2CompteurDeSolde compteurCredits;
        private UI2CompteurDeSolde compteurJetons;
        /// <summary>
        /// The card under the pointer, whose tooltip Update shows after a delay.
        /// </summary>
        private UI2CarteDOffre survolee;
        private bool raisonSurvolee;
        /// <summary>
        /// Running fades; each is killed before a new fade on the same group starts, so two fades
        /// never fight over one alpha.
        /// </summary>
        private Tween fonduDeLInfobulle;
        private Tween fonduDuToast;
        /// <summary>
        /// Card, sheet and credits events are subscribed with +=, which would stack handlers if
        /// Cabler ran again; this flag keeps those subscriptions to the first call, while the Lier
        /// bindings above it are redone on every Init.
        /// </summary>
        [NonSerialized]
        private bool cable;
        /// <summary>
        /// The next free slot in the cartes pool during a layout; every slot from this index on is
        /// emptied when the layout ends.
        /// </summary>
        [NonSerialized]
        private int indexCarteDeLaPose;

        /// <summary>
        /// Chaque carte encore posée dans l'aire, la vedette comprise.
        /// </summary>
        private readonly List<UI2CarteDOffre> cartesPosees = new List<UI2CarteDOffre>();

        /// <summary>
        /// Où chaque carte posée a été posée, dans les coordonnées de l'aire des cartes.
        /// </summary>
        private readonly List<Rect> placesDesCartes = new List<Rect>();

        [Header("Le rail")]
        public UI2EntreeDeRail[] entreesDuRail = new UI2EntreeDeRail[0];
        /// <summary>
        /// A fixed pool of cards; articles beyond its length, or past a null slot, are not laid
        /// out.
        /// </summary>
        public UI2CarteDOffre[] cartes = new UI2CarteDOffre[0];
        /// <summary>
        /// Pool of shelf heads, one per shelf laid out; unused heads are deactivated.
        /// </summary>
        public TeteDEtagere[] tetes = new TeteDEtagere[0];
        /// <summary>
        /// Pool of plates; only the side-by-side shelves of the featured aisle on PC use them.
        /// </summary>
        public Image[] plateaux = new Image[0];
        /// <summary>
        /// Layout sizes in content units, with y growing downward because Placer negates it; for
        /// example a 1000 wide area with colonnesPleines 4 and ecartCartes 12 gives cards of (1000
        /// - 3 × 12) / 4 = 241.
        /// </summary>
        public float hauteurVedette = 104f;
        public float hauteurTitreDEtagere = 44f;
        public Vector2 tailleCarte = new Vector2(232f, 236f);
        public float hauteurCarteVitrine = 236f;
        public float ecartCartes = 12f;
        public float ecartPlateaux = 26f;
        public float retraitPlateau = 8f;
        public int colonnesPlateau = 2;
        public int colonnesPleines = 4;
        public int colonnesVitrine = 3;
        public float hauteurPied = 44f;

        /// <summary>
        /// Combien de mini-scènes au plus, la carte désignée mise à part.
        /// </summary>
        public int miniScenesMax = 9;

        /// <summary>
        /// Template version seen at the last dressing; int.MinValue makes the first Update
        /// comparison differ, which re-dresses a designated studio piece.
        /// </summary>
        [NonSerialized]
        private int versionDesGabaritsVue = int.MinValue;

        /// <summary>
        /// Key of the deadline text last written; int.MinValue differs from any key, and
        /// PoserLaTete forces the first write anyway.
        /// </summary>
        [NonSerialized]
        private int cleDEcheance = int.MinValue;

        /// <summary>
        /// Unscaled time the hover began, or -1 when no tooltip is waiting.
        /// </summary>
        [NonSerialized]
        private float survolDepuis = -1f;

        /// <summary>
        /// Unscaled time when the toast starts fading out, or -1 when no toast countdown runs.
        /// </summary>
        [NonSerialized]
        private float toastJusqua = -1f;

        /// <summary>
        /// Null until a filmed effect has first been shown.
        /// </summary>
        public UI2CarteDEffetEnJeu CarteDEffet
        {
            get { return carteDEffet; }
        }

        private RectTransform HoteDeLaCarteDEffet()
        {
            // The effect card, the rail and the panel are all measured in the coordinates of the
            // panel's parent, so a missing parent stops the effect card from being placed at all.
            return panneau != null ? panneau.parent as RectTransform : null;
        }

        /// <summary>
        /// Montre la carte de l'effet filmé de l'article désigné, ou la cache.
        /// </summary>
        private void MontrerLEffetDesigne()
        {
            // The effect card is wanted only outside Credits, for a designated card with an
            // article that the shop model reports as a filmed effect, which also yields its effect
            // and caption.
            string effet = null;
            string legende = null;
            bool filme = rayon != UI2ModeleDeLaBoutique.Rayon.Credits
                         && designee != null && designee.AUnArticle
                         && UI2ModeleDeLaBoutique.EstUnEffetFilme(designee.Article, out effet, out legende);
            RectTransform hote = HoteDeLaCarteDEffet();
            // Any missing piece hides the card and gives the creature its column back.
            if (!filme || hote == null || creature == null)
            {
                CacherLaCarteDEffet();
                return;
            }

            if (carteDEffet == null)
            {
                // Created once in the host and reused; the header font is passed along when the
                // title exists.
                carteDEffet = UI2CarteDEffetEnJeu.Assurer(hote, titre != null ? titre.font : null, false);
                if (carteDEffet == null)
                {
                    return;
                }
            }

            // Registration is idempotent, so calling it on every designation is harmless.
            LierLeChangementDeLaCarte();
            carteDEffet.Montrer(effet, legende);
            // When the card takes room in the column, it is laid out above the creature; otherwise
            // the creature box is restored to full size.
            if (carteDEffet.OccupeSaPlace)
            {
                PoserLaCarteDansLaColonne();
                return;
            }

            RendreLaColonne();
        }

        private void LierLeChangementDeLaCarte()
        {
            if (changementDeLaCarteLie)
            {
                return;
            }

            changementDeLaCarteLie = true;
            // The attach delegate removes before adding so a repeated attach leaves a single
            // handler; the detach delegate removes it.
            LierEvenement("carte-effet-en-jeu", delegate ()
            {
                if (carteDEffet != null)
                {
                    carteDEffet.Changement -= QuandLaCarteDEffetChange;
                    carteDEffet.Changement += QuandLaCarteDEffetChange;
                }
            }, delegate ()
            {
                if (carteDEffet != null)
                {
                    carteDEffet.Changement -= QuandLaCarteDEffetChange;
                }
            });
        }

        private void QuandLaCarteDEffetChange(UI2CarteDEffetEnJeu carte)
        {
            // When the card stops occupying its place, the creature box returns to full size and
            // loses its ceiling.
            if (carte != null && !carte.OccupeSaPlace)
            {
                RendreLaColonne();
            }
        }

        private void CacherLaCarteDEffet()
        {
            if (carteDEffet != null)
            {
                // Stopping alone is not enough: RendreLaColonne also undoes any shrinking of the
                // creature box.
                carteDEffet.Arreter();
            }

            RendreLaColonne();
        }

        /// <summary>
        /// Pose la carte de l'effet entre le rail et le panneau, au-dessus de la créature,
        /// et réduit la boîte de la créature quand la place manque.
        /// </summary>
        private void PoserLaCarteDansLaColonne()
        {
            // Sizes the effect card into the column between the rail and the panel, then shrinks
            // the creature box if the card leaves too little room for the character.
            RectTransform hote = HoteDeLaCarteDEffet();
            RectTransform boite = creature != null ? creature.transform as RectTransform : null;
            if (hote == null || boite == null || carteDEffet == null)
            {
                return;
            }

            RetenirLaBoiteDeLaCreature(boite);
            // The box is restored before measuring; otherwise a box already shrunk by a previous
            // call would be measured and shrink further on each call.
            RendreLaBoiteDeLaCreature(boite);
            Rect cadre = hote.rect;
            Rect boiteDansLHote = UI2ApercuEnJeuMiseEnPage.RectDans(boite, hote);
            RectTransform rail = hote.Find("Rail") as RectTransform;
            // Without an active rail, the column starts at the host's left edge.
            float gaucheDeLaColonne = UI2ApercuEnJeuMiseEnPage.Allumee(rail)
                ? UI2ApercuEnJeuMiseEnPage.RectDans(rail, hote).xMax
                : cadre.xMin;
            // Without an active panel, an empty rectangle at the host's right edge stands in, so
            // the column runs to that edge.
            Rect panneauDansLHote = UI2ApercuEnJeuMiseEnPage.Allumee(panneau)
                ? UI2ApercuEnJeuMiseEnPage.RectDans(panneau, hote)
                : new Rect(cadre.xMax, cadre.yMin, 0f, cadre.height);
            float droiteDeLaColonne = panneauDansLHote.xMin;
            // The card's top is the panel's top, or the creature box's top when the panel is off.
            float haut = UI2ApercuEnJeuMiseEnPage.Allumee(panneau) ? panneauDansLHote.yMax : boiteDansLHote.yMax;
            float marge = 16f;
            // The negated value is the fraction of the box height where the feet stand, so pieds
            // is the feet line in host coordinates.
            float decalage = -UI2Clair.Resultats.DecalageDeLaBoiteSurLesPieds(1f, 0.81f);
            float pieds = boiteDansLHote.yMin + boiteDansLHote.height * decalage;
            // The character's visible height, taken as a fraction of the box height.
            float hauteurDuPersonnage = boiteDansLHote.height * 0.81f * 1.067f;
            // Width is capped at 280 and at the column less two margins; for example a 300 wide
            // column gives min(280, 300 - 32) = 268, and a negative result becomes 0.
            float largeur = Mathf.Max(0f, Mathf.Min(280f, droiteDeLaColonne - gaucheDeLaColonne - 2f * marge));
            float hauteur = UI2CarteDEffetEnJeu.HauteurPour(largeur);
            // Room left above at least 72% of the character; if the card is taller, its height
            // drops to this room, but never below 28, and its width follows.
            float place = haut - marge - pieds - hauteurDuPersonnage * 0.72f;
            if (hauteur > place)
            {
                hauteur = Mathf.Max(28f, place);
                largeur = UI2CarteDEffetEnJeu.LargeurPour(hauteur);
            }

            // The card centres over the creature but stays inside the column's margins; the Max
            // keeps the upper bound from falling below the lower one, so in a column narrower than
            // the card it hugs the left margin.
            float centreX = Mathf.Clamp(boiteDansLHote.center.x,
                                        gaucheDeLaColonne + marge + largeur * 0.5f,
                                        Mathf.Max(gaucheDeLaColonne + marge + largeur * 0.5f,
                                                  droiteDeLaColonne - marge - largeur * 0.5f));
            carteDEffet.Poser(new Rect(centreX - largeur * 0.5f, haut - hauteur, largeur, hauteur), true);
            // The character is scaled to the share of its height that fits between the card and
            // the feet, clamped to 0.72–1; for example 150 of room for a 200 tall character gives
            // 0.75.
            float echelle = hauteurDuPersonnage > 1f
                ? Mathf.Clamp((haut - hauteur - marge - pieds) / hauteurDuPersonnage, 0.72f, 1f)
                : 1f;
            if (echelle < 0.999f)
            {
                // The box shrinks around its pivot, and the position shift keeps the horizontal
                // centre and the feet line in place; for a pivot at (0.5, 0), x is unchanged and y
                // moves by decalage times the lost height.
                Vector2 taille = boiteTaille * echelle;
                boite.sizeDelta = taille;
                boite.anchoredPosition = boitePosition + new Vector2((0.5f - boitePivot.x) * (boiteTaille.x - taille.x),
                                                                     (decalage - boitePivot.y) * (boiteTaille.y - taille.y));
                boiteDeplacee = true;
            }

            // The creature is capped beneath the effect card's box.
            creature.PlafonnerSous(new RectTransform[] { carteDEffet.Boite });
        }

        private void RendreLaColonne()
        {
            if (creature == null)
            {
                return;
            }

            // Passing null to PlafonnerSous lifts the ceiling set while the effect card was shown.
            RendreLaBoiteDeLaCreature(creature.transform as RectTransform);
            creature.PlafonnerSous(null);
        }

        private void RetenirLaBoiteDeLaCreature(RectTransform boite)
        {
            // Only the first capture counts, so the saved values are always the unshrunk box.
            if (boiteRetenue || boite == null)
            {
                return;
            }

            boiteRetenue = true;
            boitePivot = boite.pivot;
            boitePosition = boite.anchoredPosition;
            boiteTaille = boite.sizeDelta;
        }

        private void RendreLaBoiteDeLaCreature(RectTransform boite)
        {
            // Only a box that was actually shrunk is written back, and it is written back once.
            if (!boiteDeplacee || boite == null)
            {
                return;
            }

            boiteDeplacee = false;
            boite.pivot = boitePivot;
            boite.anchoredPosition = boitePosition;
            boite.sizeDelta = boiteTaille;
        }

        /// <summary>
        /// Les pièces qui cèdent à la bande, au téléphone seulement.
        /// </summary>
        public void PiecesQuiCedent(List<UI2RechercheVisible.PieceQuiCede> pieces)
        {
            // On the phone, the active panel (the Credits panel or the card panel) shortens for
            // the band.
            if (!telephone)
            {
                return;
            }

            bool creditsActif = this.rayon == UI2ModeleDeLaBoutique.Rayon.Credits;
            RectTransform cedant = creditsActif ? panneauCredits : panneau;
            if (cedant != null)
            {
                pieces.Add(new UI2RechercheVisible.PieceQuiCede(cedant, raccourcit: true));
            }

            // The scrolling area is the parent of the credits content on Credits, or the
            // ScrollRect itself elsewhere; it is added with its bottom rising, unless it is the
            // same transform as the panel already added.
            RectTransform roulant = creditsActif
                ? contenuDesCredits != null ? contenuDesCredits.transform.parent as RectTransform : null
                : defilement != null ? defilement.transform as RectTransform : null;
            if (roulant != null && roulant != cedant)
            {
                pieces.Add(new UI2RechercheVisible.PieceQuiCede(roulant, raccourcit: false, basRemonte: true));
            }
        }

        public bool PlaceDeLaBande(RectTransform porteur, Rect bande, out float centreX)
        {
            centreX = 0f;
            return false;
        }

        /// <summary>
        /// La colonne dégagée pour la bande au PC.
        /// </summary>
        public bool ColonneDeLaBandeAuPc(RectTransform porteur, out float gauche, out float droite)
        {
            // Reports the free horizontal span between neighbouring pieces, in the bearer's space,
            // with a 24 margin on each side; false on the phone or when the span is empty.
            gauche = droite = 0f;
            if (telephone)
            {
                return false;
            }

            if (rayon == UI2ModeleDeLaBoutique.Rayon.Credits)
            {
                // On Credits, the span lies inside the credits panel.
                TextMeshProUGUI apresSelfie = contenuDesCredits != null ? contenuDesCredits.soldeLigne : null;
                if (panneauCredits == null || !UI2Bandeau.LireLaBoite(porteur, panneauCredits, out Rect panneauMonde))
                {
                    return false;
                }

                gauche = panneauMonde.xMin + 24f;
                if (apresSelfie != null
                    && apresSelfie.gameObject.activeInHierarchy
                    && apresSelfie.text.Length > 0
                    && UI2Bandeau.LireLaBoite(porteur, apresSelfie.rectTransform, out Rect texteMonde))
                {
                    // Converts the line's preferred text width from local to world units; for
                    // example a local width of 200 measured as 400 in world gives a scale of 2, so
                    // 100 of text becomes 200.
                    float echelle = apresSelfie.rectTransform.rect.width > 0f
                        ? texteMonde.width / apresSelfie.rectTransform.rect.width
                        : 1f;
                    // The left edge moves past the end of the balance text, plus 24, when that
                    // text shows.
                    gauche = Mathf.Max(gauche, texteMonde.xMin + apresSelfie.GetPreferredValues(apresSelfie.text).x * echelle + 24f);
                }

                droite = panneauMonde.xMax - 24f;
                return droite > gauche;
            }

            // Elsewhere, the span runs from the right edge of the rail entries' parent to the left
            // edge of the card panel.
            var entree = entreesDuRail.Length > 0 && entreesDuRail[0] != null
                ? entreesDuRail[0].transform.parent as RectTransform
                : null;
            if (entree == null || panneau == null
                || !UI2Bandeau.LireLaBoite(porteur, entree, out Rect entreeMonde)
                || !UI2Bandeau.LireLaBoite(porteur, panneau, out Rect panneauMondeNormal))
            {
                return false;
            }

            gauche = entreeMonde.xMax + 24f;
            droite = panneauMondeNormal.xMin - 24f;
            return droite > gauche;
        }

        /// <summary>
        /// A single pose step, named "rayon", re-posed when the identity changes.
        /// </summary>
        protected override bool SeCacheHorsDeLAffichage { get { return true; } }
        protected override bool ReposeSaPoseSiLIdentiteChange { get { return true; } }
        protected override int EtapesDePoseDeLEcran { get { return 1; } }

        protected override string NomDeLEtapeDePose(int etape)
        {
            return "rayon";
        }

        protected override bool JouerUneEtapeDePose(int etape)
        {
            // While playing, the step waits until the domain state snapshot is complete, then
            // advances PoseSousLaCache unit by unit.
            if (Application.isPlaying && !UI2EtatsDeDomaine.InstantaneComplet)
            {
                return false;
            }

            return AvancerLesUnites(PoseSousLaCache, 4d);
        }

        private IEnumerable<bool> PoseSousLaCache()
        {
            // A background pose starts from a blank state: the featured aisle, the player's
            // creature, no designated key and the scroll at the top.
            rayon = UI2ModeleDeLaBoutique.Rayon.ALaUne;
            creatureQuiEssaie = null;
            clefDesignee = null;
            if (defilement != null && defilement.content != null)
            {
                defilement.verticalNormalizedPosition = 1f;
            }

            foreach (bool continuer in PoserParUnites())
            {
                yield return continuer;
            }
        }

        public override RectTransform HoteDesToasts
        {
            get { return UI2ChromeDuPc.ColonneDesToastsDe(Wrapper); }
        }
        public RectTransform PiluleDesSoldes { get { return soldes; } }

        public bool MarqueDeSelectionActive
        {
            get { return anneauDeFocus != null; }
        }

        // -- L'interrogé -----------------------------------------------------------------

        public UI2ModeleDeLaBoutique.Rayon Rayon { get { return rayon; } }
        public UI2ModeleDeLaBoutique.Composition Composition { get { return composition; } }

        /// <summary>La carte désignée, ou null.</summary>
        public UI2CarteDOffre Designee { get { return designee; } }

        /// <summary>
        /// La créature qui essaie, ou celle du joueur.
        /// </summary>
        public string CreatureQuiEssaie
        {
            // Falls back to the player's creature whenever no trial creature is chosen.
            get { return string.IsNullOrEmpty(creatureQuiEssaie) ? UI2Cosmetiques.CreatureDuJoueur : creatureQuiEssaie; }
        }

        /// <summary>
        /// Combien de mini-scènes sont aujourd'hui montrées.
        /// </summary>
        public int MiniScenesVivantes
        {
            get
            {
                // Counts the featured card and the pool cards whose mini-scene is live; cards
                // outside the pool are not counted.
                int total = vedette != null && vedette.MiniSceneVivante ? 1 : 0;
                for (int i = 0; i < cartes.Length; i++)
                {
                    if (cartes[i] != null && cartes[i].MiniSceneVivante)
                    {
                        total++;
                    }
                }

                return total;
            }
        }

        public static bool Disponible
        {
            // True when the menu catalogue knows this screen.
            get { return UI2Menus.Has(CatalogName); }
        }

        /// <summary>
        /// Le rayon demandé par une ouverture à venir, lu puis vidé par Init.
        /// </summary>
        public static System.Nullable<UI2ModeleDeLaBoutique.Rayon> RayonDemande;

        /// <summary>
        /// Ouvre la boutique sur un rayon nommé ; ouverte, la ramène au sommet et choisit le rayon.
        /// </summary>
        public static bool OuvrirSurLeRayon(UI2ModeleDeLaBoutique.Rayon r)
        {
            // Returns false when the catalogue has no shop instance.
            var boutique = UI2Menus.Get(CatalogName) as UI2BoutiqueScreen;
            if (boutique == null)
            {
                return false;
            }

            if (boutique.IsOpen)
            {
                // Closes up to four menus stacked above the open shop, then picks the aisle and
                // reports whether the shop ended on top.
                for (int i = 0; !boutique.IsTopMenu() && i < 4; i++)
                {
                    UI2Menus.CloseTop();
                }

                boutique.ChoisirLeRayon(r);
                return boutique.IsTopMenu();
            }

            // The request is set before the toggle because Init reads it; it is cleared again if
            // the toggle fails so a later opening does not pick up a stale aisle.
            RayonDemande = r;
            if (UI2Menus.Basculer(CatalogName))
            {
                return true;
            }

            RayonDemande = null;
            return false;
        }

        // -- L'entrée --------------------------------------------------------------------

        public override void Init()
        {
            base.Init();
            Cabler();

            // Without a request, this yields the enum's default value; the request is cleared so
            // the next opening starts fresh.
            UI2ModeleDeLaBoutique.Rayon demande = RayonDemande.GetValueOrDefault();
            RayonDemande = null;
            creatureQuiEssaie = null;
            clefDesignee = null;
            clefCliquee = repliDitPour = null;
            if (creature != null)
            {
                // The coin-wait display is hung on the plate: anchored at its right middle with a
                // left-middle pivot, so it sits just right of the plate.
                creature.attenteDesPiecesMontree = true;
                if (plaque != null)
                {
                    creature.hoteDeLAttenteDesPieces = plaque.transform as RectTransform;
                    creature.ancreDeLAttenteDesPieces = new Vector2(1f, 0.5f);
                    creature.pivotDeLAttenteDesPieces = new Vector2(0f, 0.5f);
                }
            }

            // Opening lays out and designates first, so the entry focus can go to the designated
            // card.
            Ouvrir(demande);
            PoserLeFocusDEntree();
            TenirLaChromeDuRelais();
        }

        public override void Resume()
        {
            // Re-posing on resume picks up balances, ownership or language that changed while
            // another menu was on top.
            base.Resume();
            Poser();
            TenirLaChromeDuRelais();
        }

        // -- Le relais de chrome ---------------------------------------------------------

        private void TenirLaChromeDuRelais()
        {
            // Failures of the chrome relay are logged and swallowed so they cannot interrupt Init
            // or Resume.
            try { UI2RelaisDeChrome.TenirALEntree(this); }
            catch (Exception exc) { Debug.LogException(exc); }
        }

        protected internal override void AvantLaSortieAnimee()
        {
            base.AvantLaSortieAnimee();
            UI2RelaisDeChrome.TenirALaSortie(this);
        }

        protected override void OnDisable()
        {
            // The relay is released before the base disable runs; an exception there is logged so
            // the base disable still runs.
            try { UI2RelaisDeChrome.Relever(this); }
            catch (Exception exc) { Debug.LogException(exc); }
            base.OnDisable();
        }

        public override void Cleanup()
        {
            // Aucune mini-scène ne survit à la fermeture.
            for (int i = 0; i < cartes.Length; i++)
            {
                if (cartes[i] != null)
                {
                    cartes[i].MontrerLaMiniScene(false);
                }
            }

            if (vedette != null)
            {
                vedette.MontrerLaMiniScene(false);
            }

            // Hidden without a fade, because the screen is closing.
            CacherLInfobulle(false);
            clefCliquee = repliDitPour = null;
            base.Cleanup();
        }

        // -- Le câblage ------------------------------------------------------------------

        private void Cabler()
        {
            // The Lier bindings and the device-change event are set up on every call;
            // LierEvenement takes an attach and a detach delegate.
            Lier(Bouton(boutonRetour), Revenir);
            Lier(Bouton(boutonPlus), OuvrirLaRecharge);
            Lier(Bouton(plaque), ChangerDeCreature);
            LierEvenement("UI2Peripherique.Change", delegate ()
            {
                UI2Peripherique.Change -= SurLAppareil;
                UI2Peripherique.Change += SurLAppareil;
            }, delegate ()
            {
                UI2Peripherique.Change -= SurLAppareil;
            });

            for (int i = 0; i < entreesDuRail.Length; i++)
            {
                // Entries beyond the list of aisles map to the last aisle; for example five
                // entries over four aisles send entry index 4 to the last one. Copying into a
                // local per iteration gives each lambda its own aisle.
                UI2ModeleDeLaBoutique.Rayon r = UI2ModeleDeLaBoutique.Rayons[Mathf.Min(i, UI2ModeleDeLaBoutique.Rayons.Length - 1)];
                Lier(entreesDuRail[i] != null ? Bouton(entreesDuRail[i].bouton) : null,
                    () => ChoisirLeRayon(r));
            }

            if (defilement != null)
            {
                Lier<Vector2>("defilement.onValueChanged", defilement.onValueChanged, _ => RegarderLaVue());
            }

            // Everything below subscribes with += and so must run only once per component.
            if (cable)
            {
                return;
            }

            cable = true;

            CablerLaCarte(vedette);
            for (int i = 0; i < cartes.Length; i++)
            {
                CablerLaCarte(cartes[i]);
            }

            if (fiche != null)
            {
                fiche.Agir += AgirSurLaFiche;
                if (fiche.survolDeLaRaison != null)
                {
                    // Hovering the sheet's reason shows the coin tooltip; leaving hides it with a
                    // fade.
                    fiche.survolDeLaRaison.Survole += _ =>
                    {
                        raisonSurvolee = true;
                        MontrerLInfobulleDeLaRaison();
                    };
                    fiche.survolDeLaRaison.Quitte += _ =>
                    {
                        raisonSurvolee = false;
                        CacherLInfobulle(true);
                    };
                }
            }

            if (contenuDesCredits != null)
            {
                // A chosen pack opens the top-up on that pack, and falls back to the general
                // top-up when it cannot.
                contenuDesCredits.PackChoisi += offre =>
                {
                    if (offre != null && !UI2Recharge.OuvrirSurLePack(offre.sku))
                    {
                        OuvrirLaRecharge();
                    }
                };
                // A token goes through the purchase confirmation; on receipt the screen re-poses,
                // but only if the component still exists and is open.
                contenuDesCredits.JetonChoisi += (produit, enPieces) =>
                    UI2ConfirmationDAchat.Demander(UI2ShopOffer.DeJeton(produit, null, null, enPieces),
                        null,
                        recu =>
                        {
                            if (this != null && IsOpen)
                            {
                                Poser();
                            }
                        },
                        null);
                contenuDesCredits.FacturesDemandees += OuvrirLaRecharge;
                // Les conditions s'ouvrent dans le navigateur.
                contenuDesCredits.ConditionsDemandees += url =>
                {
                    if (!string.IsNullOrEmpty(url))
                    {
                        UI2Paiement.OuvrirDansLeNavigateur(url);
                    }
                };
                // L'action du bandeau selon sa raison ; sinon, les offres sont relues.
                contenuDesCredits.ActionDuBandeau += raison =>
                {
                    // Maps each banner reason to its screen: payment resume, support, or the
                    // account screen when that screen exists.
                    if (raison == "paiement_reprise")
                    {
                        if (!UI2Recharge.OuvrirSurLaReprise())
                        {
                            OuvrirLaRecharge();
                        }
                    }
                    else if (raison == "payments_blocked")
                    {
                        UI2ContenuDesCredits.OuvrirLAssistance();
                    }
                    else if ((raison == "payments_verified_email_required"
                              || raison == "account_required")
                             && UI2Menus.Has("UI2AccountScreen"))
                    {
                        UI2Menus.Open("UI2AccountScreen");
                    }
                    else
                    {
                        // Any other reason, including an account reason without an account screen,
                        // re-reads the offers.
                        UI2Paiement.RafraichirLesOffres(null);
                    }
                };
            }
        }

        private void CablerLaCarte(UI2CarteDOffre carte)
        {
            if (carte == null)
            {
                return;
            }

            // Every card, the featured one included, reports its click, hover and exit to this
            // screen.
            carte.Touchee += Essayer;
            carte.Survolee += SurLeSurvol;
            carte.Quittee += SurLaSortie;
        }

        private static Button Bouton(UI2ButtonStyle style)
        {
            // Null in, null out, so Lier receives null for an empty style.
            return style != null ? style.GetComponent<Button>() : null;
        }

        private void SurLAppareil()
        {
            // Runs from a static event, so it checks that the component still exists and is active
            // before rewriting the keys and the sheet glyph.
            if (this != null && isActiveAndEnabled)
            {
                PoserLesTouches();
                if (fiche != null)
                {
                    fiche.PoserLeGlyphe();
                }
            }
        }

        // -- Les rayons ------------------------------------------------------------------

        /// <summary>
        /// Ouvre la boutique sur un rayon.
        /// </summary>
        public void Ouvrir(UI2ModeleDeLaBoutique.Rayon r)
        {
            // Entering Credits also refreshes the payment offers.
            rayon = r;
            string langue = UI2Strings.CurrentLanguageCode();
            composition = UI2ModeleDeLaBoutique.Composer(r, langue);
            if (r == UI2ModeleDeLaBoutique.Rayon.Credits)
            {
                UI2Paiement.RafraichirLesOffres(null);
            }

            // The scroll goes back to the top before the new aisle is laid out.
            if (defilement != null && defilement.content != null)
            {
                defilement.verticalNormalizedPosition = 1f;
            }

            Poser();
            // Tells the visible-search band that the page's layout changed.
            UI2RechercheVisible.LaPageAChange(this);
        }

        /// <summary>
        /// Passe au rayon voisin.
        /// </summary>
        public void ChangerDeRayon(int sens)
        {
            // The model picks the neighbour of the current aisle in direction sens, -1 or +1.
            ChoisirLeRayon(UI2ModeleDeLaBoutique.Voisin(rayon, sens));
        }

        /// <summary>
        /// Choisit ce rayon de la boutique. Changer de rayon ne change pas de menu.
        /// </summary>
        public void ChoisirLeRayon(UI2ModeleDeLaBoutique.Rayon r)
        {
            // Choosing the current aisle again does nothing and plays no sound, as long as it has
            // been composed.
            if (r == rayon && composition != null)
            {
                return;
            }

            // Les cartes sont reconstruites, et avec elles la clé de la carte choisie.
            clefDesignee = null;
            clefCliquee = null;
            CacherLInfobulle(false);
            Ouvrir(r);
            UI2Sons.Jouer(UI2Sons.Cran.Tic);
        }

        // -- La pose ---------------------------------------------------------------------

        /// <summary>
        /// Pose l'écran de son état courant, d'un seul tenant.
        /// </summary>
        public void Poser()
        {
            // Runs every unit at once, unlike the paced pose step.
            UI2MenuBase.Drainer(PoserParUnites());
        }

        /// <summary>
        /// L'écran posé par unités : l'en-tête, puis les cartes de l'étagère courante.
        /// </summary>
        private IEnumerable<bool> PoserParUnites()
        {
            // Composed anew on each pose, so language and shop data changes show.
            if (composition == null)
            {
                composition = UI2ModeleDeLaBoutique.Composer(rayon, UI2Strings.CurrentLanguageCode());
            }
            else
            {
                composition = UI2ModeleDeLaBoutique.Composer(rayon, UI2Strings.CurrentLanguageCode());
            }

            string langue = UI2Strings.CurrentLanguageCode();
            bool credits = rayon == UI2ModeleDeLaBoutique.Rayon.Credits;

            // The Credits aisle swaps the card panel, sheet and plate for the credits panel.
            Allumer(panneau, !credits);

            Allumer(panneauFiche, !credits);
            Allumer(plaque, !credits);
            // The creature is toggled only when its state differs, and the diorama is told to
            // follow right away.
            if (creature != null && creature.gameObject.activeSelf == credits)
            {
                creature.gameObject.SetActive(!credits);
                if (diorama != null)
                {
                    diorama.SuivreMaintenant();
                }
            }

            Allumer(panneauCredits, credits);

            PoserLEnTete(langue);
            PoserLeRail(langue);
            PoserLesSoldes(langue);
            PoserLaPlaque(langue);

            // Le Rayon Crédits : ses packs et ses jetons, d'un seul tenant.
            if (credits)
            {
                CacherLaCarteDEffet();
                if (contenuDesCredits != null)
                {
                    contenuDesCredits.Poser(
                        UI2ContenuDesCredits.Visee.Aucune, 0,
                        avecLeSolde: !telephone);
                }
                PoserLesTouches();
                RecoudreLaNavigation();
                yield break;
            }

            // Each yield is a point where the paced pose step can pause between units.
            yield return true;
            PoserLaTete(langue);
            foreach (bool continuer in DisposerParUnites(langue))
            {
                yield return continuer;
            }
            yield return true;
            // Comes after the cards because it searches cartesPosees for the saved key.
            RetrouverLaDesignation();
            yield return true;
            // Runs after designation so the designated card keeps its mini-scene outside the
            // budget.
            RegarderLaVue();
            PoserLesTouches();
        }

        private void PoserLEnTete(string langue)
        {
            // The neighbour label comes from the section table; the left neighbour is used without
            // a null check, so it must exist, while a missing right neighbour falls back to the
            // home term with an "Esc" key label.
            Ecrire(titre, UI2Strings.Resolve("ui2_bq_titre", langue, "SHOP"));
            // La tirette nomme la section précédente à gauche et la suivante à droite.
            UI2TableDesSections.Entree outreGauche = UI2TableDesSections.Voisine(UI2TableDesSections.Section.Boutique, -1);
            UI2TableDesSections.Entree outreDroite = UI2TableDesSections.Voisine(UI2TableDesSections.Section.Boutique, 1);
            string termeOutreDroite = outreDroite != null ? outreDroite.terme : "ui2_nav_accueil";
            string chiffreOutreDroite = outreDroite != null ? outreDroite.chiffre.ToString(CultureInfo.InvariantCulture) : "Esc";
            string etiquetteGauche = UI2ModeleDeLaBoutique.Capitaliser(UI2Strings.Resolve(outreGauche.terme, langue, outreGauche.terme));
            string etiquetteDroite = UI2ModeleDeLaBoutique.Capitaliser(UI2Strings.Resolve(termeOutreDroite, langue, termeOutreDroite));
            bool mancette = UI2Peripherique.Courant == UI2Peripherique.Genre.Manette;
            bool tactile = UI2Peripherique.Courant == UI2Peripherique.Genre.Tactile || telephone;
            // With separate key labels the phrase only names the two sections; otherwise the keys
            // are written into it, LB/RB on a gamepad or section numbers otherwise, as in "2 Left
            // · Right 4".
            Ecrire(puceVoisinesTexte, toucheVoisineGauche != null
                ? etiquetteGauche + " · " + etiquetteDroite
                : (mancette ? "LB " : outreGauche.chiffre.ToString(CultureInfo.InvariantCulture) + " ")
                  + etiquetteGauche + " · " + etiquetteDroite
                  + (mancette ? " RB" : " " + chiffreOutreDroite));
            PoserLaTouche(toucheVoisineGauche, mancette ? "LB" : outreGauche.chiffre.ToString(CultureInfo.InvariantCulture));
            PoserLaTouche(toucheVoisineDroite, mancette ? "RB" : chiffreOutreDroite);
            // The neighbour tab is hidden on touch and on the phone.
            Allumer(puceVoisines, !tactile);
            TenirLaPuce();
        }

        /// <summary>
        /// La piste de la tirette suit la largeur de sa phrase, plus sa marge.
        /// </summary>
        private void TenirLaPuce()
        {
            // A zero or negative margin turns the resizing off.
            if (puceVoisines == null || puceVoisinesTexte == null || horsTexteDeLaPuce <= 0f)
            {
                return;
            }

            // Track width is the margin plus the phrase's preferred width, rounded up; for example
            // 40 + 183.2 gives 224. It is written only when it differs by more than half a pixel.
            float piste = Mathf.Ceil(horsTexteDeLaPuce + puceVoisinesTexte.GetPreferredValues(puceVoisinesTexte.text).x);
            if (Mathf.Abs(puceVoisines.sizeDelta.x - piste) > 0.5f)
            {
                puceVoisines.sizeDelta = new Vector2(piste, puceVoisines.sizeDelta.y);
            }
        }

        /// <summary>
        /// Le libellé et l'état de chaque entrée du rail.
        /// </summary>
        private void PoserLeRail(string langue)
        {
            for (int i = 0; i < entreesDuRail.Length; i++)
            {
                UI2EntreeDeRail entree = entreesDuRail[i];
                // Entries past the list of aisles keep whatever they show.
                if (entree == null || i >= UI2ModeleDeLaBoutique.Rayons.Length)
                {
                    continue;
                }

                UI2ModeleDeLaBoutique.Rayon r = UI2ModeleDeLaBoutique.Rayons[i];
                Ecrire(entree.libelle, UI2Strings.Resolve(UI2ModeleDeLaBoutique.TermeDuRayon(r),
                                                          langue,
                                                          UI2ModeleDeLaBoutique.RepliDuRayon(r)));
                // The entry is lit when its aisle is the current one.
                entree.PoserLEtat(r == rayon, true);
            }
        }

        private void PoserLesSoldes(string langue)
        {
            // The three counters are created on the first pose and reused after that.
            if (compteurPieces == null)
            {
                compteurPieces = new UI2CompteurDeSolde(UI2Monnaie.Or);
                compteurCredits = new UI2CompteurDeSolde(UI2Monnaie.CristalViolet);
                compteurJetons = new UI2CompteurDeSolde(UI2Monnaie.CristalBleu);
            }

            string portefeuille = "wallet";
            // When the wallet data is not displayable, every balance shows the state's mark
            // instead of a number.
            bool reconnu = UI2EtatVisible.DonneeAffichable(portefeuille);
            string marque = UI2EtatVisible.MarqueDe(portefeuille);
            // Hors donnée affichable, la marque de l'état remplace les nombres.
            compteurPieces.Poser(soldePieces, UI2Stubs.Or, reconnu ? UI2HubScreen.Nombre(UI2Stubs.Or) : marque);
            compteurCredits.Poser(soldeCredits, UI2Stubs.CristalViolet, reconnu ? UI2HubScreen.Nombre(UI2Stubs.CristalViolet) : marque);
            compteurJetons.Poser(soldeJetons, UI2Stubs.CristalBleu, reconnu ? UI2HubScreen.Nombre(UI2Stubs.CristalBleu) : marque);
            // The plus button shows only while a top-up is offered.
            Allumer(boutonPlus, UI2Paiement.RechargeProposee);
        }

        private void PoserLaPlaque(string langue)
        {
            string creature = UI2Cosmetiques.NomDeLaCreature(CreatureQuiEssaie);
            // The plate names the trial creature and ends with a chevron.
            Ecrire(plaqueTexte, UI2Strings.Format("ui2_bq_sur_la_creature", langue, "On {0}", creature) + " ›");
        }

        /// <summary>
        /// Les touches et le glyphe de Retour selon le périphérique, puis l'en-tête.
        /// </summary>
        public void PoserLesTouches()
        {
            // Keyboard keys show only with keyboard and mouse on the PC variant; the aisle keys
            // read Q/E, or LT/RT on a gamepad.
            bool manette = UI2Peripherique.Courant == UI2Peripherique.Genre.Manette;
            bool touche = UI2Peripherique.Courant == UI2Peripherique.Genre.ClavierSouris && !telephone;
            Allumer(toucheEchap, touche);
            Allumer(glypheRetour, manette);
            PoserLaTouche(toucheRayonPrecedent, manette ? "LT" : "Q");
            PoserLaTouche(toucheRayonSuivant, manette ? "RT" : "E");
            Allumer(toucheRayonPrecedent, manette || touche);
            Allumer(toucheRayonSuivant, manette || touche);
            // The header is rewritten last because its neighbour phrase also depends on the
            // device.
            PoserLEnTete(UI2Strings.CurrentLanguageCode());
        }

        private void PoserLaTete(string langue)
        {
            // The panel head names the current aisle, then forces the deadline to be rewritten.
            Ecrire(teteTitre, UI2Strings.Resolve(UI2ModeleDeLaBoutique.TermeDuRayon(rayon),
                                                 langue,
                                                 UI2ModeleDeLaBoutique.RepliDuRayon(rayon)));
            PoserLEcheance(forcer: true);
        }

        /// <summary>
        /// L'échéance du renouvellement de la vitrine ; réécrite seulement quand sa clé change.
        /// </summary>
        private void PoserLEcheance(bool forcer)
        {
            // The Sets aisle passes -1 so its deadline text comes from that value; other aisles
            // read the showcase renewal countdown.
            int secondes = rayon == UI2ModeleDeLaBoutique.Rayon.Sets
                ? -1
                : UI2Boutique.SecondesAvantRenouvellementDe(UI2Boutique.Surface.Vitrine);
            int cle = UI2ModeleDeLaBoutique.CleDEcheance(secondes);
            // The model maps seconds to a key, and an unchanged key skips the rewrite.
            if (!forcer && cle == cleDEcheance)
            {
                return;
            }

            cleDEcheance = cle;
            string texte = UI2ModeleDeLaBoutique.TexteDEcheance(secondes, UI2Strings.CurrentLanguageCode());
            Ecrire(echeance, texte);
            // An empty text hides both the deadline and its clock.
            Allumer(echeance, texte.Length > 0);

            // L'horloge suit l'écriture, à gauche du texte.
            if (echeanceIcone != null)
            {
                echeanceIcone.enabled = texte.Length > 0;
                if (echeance != null && texte.Length > 0)
                {
                    RectTransform icone = echeanceIcone.rectTransform;
                    float largeur = echeance.GetPreferredValues(texte).x;
                    // The clock sits left of the text by the text width plus 40% of its own width;
                    // for example a text of 120 and an icon of 20 give x = -128.
                    icone.anchoredPosition = new Vector2(-(largeur + icone.rect.width * 0.4f),
                                                         icone.anchoredPosition.y);
                }
            }
        }

        /// <summary>
        /// L'aire des cartes : la vedette en tête, puis chaque étagère avec sa tête et ses cartes.
        /// </summary>
        private IEnumerable<bool> DisposerParUnites(string langue)
        {
            // Both parallel lists are rebuilt: index i of cartesPosees always matches index i of
            // placesDesCartes.
            cartesPosees.Clear();
            placesDesCartes.Clear();

            // Falls back to the viewport width while the content has no width yet, 1 or less.
            float largeur = contenu != null ? contenu.rect.width : 0f;
            if (largeur <= 1f && defilement != null && defilement.viewport != null)
            {
                largeur = defilement.viewport.rect.width;
            }

            // The downward cursor in content units; its final value becomes the content height.
            float y = 0f;
            int indexTete = 0;
            int indexPlateau = 0;
            indexCarteDeLaPose = 0;

            if (vedette != null)
            {
                if (composition.aUneVedette)
                {
                    // The featured card spans the full width; its advance is its height plus 1.5
                    // gaps, 104 + 18 = 122 with the defaults.
                    vedette.Poser(composition.vedette, langue);
                    Placer((RectTransform)vedette.transform, 0, y, largeur, hauteurVedette);
                    cartesPosees.Add(vedette);
                    placesDesCartes.Add(new Rect(0, y, largeur, hauteurVedette));
                    y += hauteurVedette + ecartCartes * 1.5f;
                }
                else
                {
                    // Without a featured offer, the featured card is emptied and takes no room.
                    vedette.Vider();
                }
            }

            // A pause point after the featured card.
            yield return true;

            List<UI2ModeleDeLaBoutique.Etagere> etageres = composition.etageres;

            // Au téléphone, la deuxième étagère passe en tête, réduite à sa première rangée.
            if (telephone && rayon == UI2ModeleDeLaBoutique.Rayon.ALaUne && etageres.Count >= 2)
            {
                // The list is copied so the swap does not alter the composition.
                etageres = new List<UI2ModeleDeLaBoutique.Etagere>(etageres);
                var tasPremier = etageres[0];
                var courante = etageres[1];
                // The second shelf moves to the top, cut to its first row when it has more
                // articles than plate columns; for example 5 articles with 2 columns keep 2.
                if (courante.articles.Count > colonnesPlateau)
                {
                    var tetePlat = new UI2ModeleDeLaBoutique.Etagere
                    {
                        genre = courante.genre,
                        terme = courante.terme,
                        repli = courante.repli,
                        termeLigne = courante.termeLigne,
                        repliLigne = courante.repliLigne,
                        @set = courante.@set,
                    };
                    // At least one article is kept even if the column count is zero.
                    tetePlat.articles.AddRange(courante.articles.GetRange(0, Mathf.Max(1, colonnesPlateau)));
                    courante = tetePlat;
                }
                etageres[0] = courante;
                etageres[1] = tasPremier;
            }

            // Sur le PC, les deux premières étagères se posent côte à côte, chacune sur son plateau.
            int indice = 0;
            // On PC the first two shelves each get half the width less the gap, 487 each for a
            // 1000 wide area with the default 26 gap.
            if (!telephone && rayon == UI2ModeleDeLaBoutique.Rayon.ALaUne && etageres.Count >= 2)
            {
                float lecon = (largeur - ecartPlateaux) * 0.5f;
                float hauteurDesPlateaux = 0f;
                for (int cote = 0; cote < 2; cote++)
                {
                    UI2ModeleDeLaBoutique.Etagere colonne = etageres[cote];
                    float x = cote * (lecon + ecartPlateaux);
                    // Plate height is title + rows × (card + gap) − gap + inset; for example 3
                    // articles in 2 columns give 2 rows, 44 + 2 × 248 − 12 + 8 = 536.
                    int rangees = Mathf.CeilToInt((float)colonne.articles.Count / Mathf.Max(1, colonnesPlateau));
                    float hauteurColonne = hauteurTitreDEtagere
                                           + rangees * (tailleCarte.y + ecartCartes) - ecartCartes
                                           + retraitPlateau;
                    hauteurDesPlateaux = Mathf.Max(hauteurDesPlateaux, hauteurColonne);
                    PoserUnPlateau(indexPlateau++, x, y, lecon, hauteurColonne);
                    PoserUneTete(indexTete++, colonne, x + retraitPlateau, y, lecon - 2 * retraitPlateau,
                                 langue);
                    // Cards sit inside the plate, indented on both sides and below the head.
                    foreach (bool area in PoserLesCartes(colonne, x + retraitPlateau, y + hauteurTitreDEtagere,
                                           lecon - 2 * retraitPlateau, colonnesPlateau, tailleCarte.y, langue))
                    {
                        yield return area;
                    }
                }

                // The cursor moves past the taller plate.
                y += hauteurDesPlateaux + ecartCartes * 1.5f;
                // The loop below starts after the two shelves already laid out.
                indice = 2;
            }

            for (; indice < etageres.Count; indice++)
            {
                UI2ModeleDeLaBoutique.Etagere etagere = etageres[indice];
                bool vitrine = etagere.genre == UI2ModeleDeLaBoutique.GenreDEtagere.VitrineEnCredits;
                // The phone always uses plate columns; on PC, showcase shelves use their own
                // columns and height.
                int colonnes = telephone ? colonnesPlateau
                    : vitrine ? colonnesVitrine : colonnesPleines;
                float hauteurCarte = vitrine ? hauteurCarteVitrine : tailleCarte.y;

                PoserUneTete(indexTete++, etagere, 0, y, largeur, langue);
                int rangees = Mathf.CeilToInt((float)etagere.articles.Count / Mathf.Max(1, colonnes));
                foreach (bool area in PoserLesCartes(etagere, 0, y + hauteurTitreDEtagere, largeur, colonnes, hauteurCarte, langue))
                {
                    yield return area;
                }

                // Advance is title + rows × (card + gap) + half a gap; for example 2 rows of 236
                // give 44 + 496 + 6 = 546.
                y += hauteurTitreDEtagere + rangees * (hauteurCarte + ecartCartes) + ecartCartes * 0.5f;
            }

            // The footer stays hidden.
            Allumer(pied, false);

            // Ce qui n'a pas été posé cette fois est vidé ou éteint.
            for (int i = indexCarteDeLaPose; i < cartes.Length; i++)
            {
                if (cartes[i] != null)
                {
                    cartes[i].Vider();
                }
            }
            for (int i = indexTete; i < tetes.Length; i++)
            {
                if (tetes[i] != null && tetes[i].racine != null)
                {
                    tetes[i].racine.gameObject.SetActive(false);
                }
            }

            for (int i = indexPlateau; i < plateaux.Length; i++)
            {
                if (plateaux[i] != null)
                {
                    plateaux[i].gameObject.SetActive(false);
                }
            }

            // The empty message is centred in the viewport but never higher than 1.5 title
            // heights; for example a 600 viewport and a 132 message give (600 − 132) / 2 = 234.
            bool rayonVide = composition.Vide;
            Ecrire(vide, rayonVide ? TexteDuRayonVide(langue) : string.Empty);
            Allumer(vide, rayonVide);
            if (vide != null && rayonVide)
            {
                RectTransform conteneurDuVide = vide.rectTransform.parent as RectTransform;
                if (conteneurDuVide != null)
                {
                    float hauteurDuVide = hauteurTitreDEtagere * 3f;
                    float hauteurDuRouleau = defilement != null && defilement.viewport != null
                        ? defilement.viewport.rect.height : 0f;

                    Placer(conteneurDuVide, 0, Mathf.Max(hauteurTitreDEtagere * 1.5f,
                                                          (hauteurDuRouleau - hauteurDuVide) * 0.5f),
                           largeur, hauteurDuVide);
                }
            }

            // The sheet is hidden when the aisle has nothing to show.
            Allumer(panneauFiche, !rayonVide);

            // La hauteur du contenu est dite UNE FOIS pour les cartes et le vide.
            if (contenu != null)
            {
                // Set once here, covering both the cards and the empty message.
                Vector2 taille = contenu.sizeDelta;
                taille.y = y;
                contenu.sizeDelta = taille;
            }
        }

        private string TexteDuRayonVide(string langue)
        {
            // Other aisles get a single line; Sets adds when new sets arrive, or a come-back line
            // when there is no countdown text.
            if (rayon != UI2ModeleDeLaBoutique.Rayon.Sets)
            {
                return UI2Strings.Resolve("ui2_bq_rayon_vide", langue, "Nothing in this aisle today.");
            }

            string arrivee = UI2ModeleDeLaBoutique.TexteDEcheance(
                UI2Boutique.SecondesAvantRenouvellementDe(UI2Boutique.Surface.Vitrine), langue);
            string reviens = arrivee.Length > 0
                ? arrivee
                : UI2Strings.Resolve("ui2_bq_reviens_demain", langue, "Come back tomorrow");
            return UI2Strings.Resolve("ui2_bq_sets_vide", langue, "No set today") + "\n" + reviens;
        }

        /// <summary>
        /// Un plateau dans l'aire, derrière ses cartes.
        /// </summary>
        private void PoserUnPlateau(int index, float x, float y, float l, float h)
        {
            // Plates beyond the pool, or null, are skipped silently.
            if (index >= plateaux.Length || plateaux[index] == null)
            {
                return;
            }

            plateaux[index].gameObject.SetActive(true);
            Placer(plateaux[index].rectTransform, x, y, l, h);
        }

        private void PoserUneTete(int index, UI2ModeleDeLaBoutique.Etagere e, float x, float y, float l,
                                  string langue)
        {
            // A head beyond the pool is skipped, and its shelf is laid out without a title.
            if (index >= tetes.Length || tetes[index] == null || tetes[index].racine == null)
            {
                return;
            }

            TeteDEtagere tete = tetes[index];
            tete.racine.gameObject.SetActive(true);
            Placer(tete.racine, x, y, l, hauteurTitreDEtagere);
            // A shelf without a term shows its fallback text as is.
            Ecrire(tete.titre, string.IsNullOrEmpty(e.terme) ? e.repli : UI2Strings.Resolve(e.terme, langue, e.repli));
            Ecrire(tete.ligne, string.IsNullOrEmpty(e.termeLigne)
                ? string.Empty : UI2Strings.Resolve(e.termeLigne, langue, e.repliLigne));

            // Le filet part du bord APRÈS le titre.
            if (tete.titre != null && tete.ligne != null)
            {
                // The rule starts after the title plus a gap, but no further than 60% of the head
                // width; for example a 150 wide title gives 162.
                float largeurDuTitre = tete.titre.GetPreferredValues(tete.titre.text).x;
                RectTransform filet = tete.ligne.rectTransform;
                filet.offsetMin = new Vector2(Mathf.Min(largeurDuTitre + ecartCartes, l * 0.6f), filet.offsetMin.y);
            }
        }

        /// <summary>
        /// Pose les cartes d'une étagère en grille, une carte par unité.
        /// </summary>
        private IEnumerable<bool> PoserLesCartes(UI2ModeleDeLaBoutique.Etagere e, float x0, float y0,
                                                 float largeur, int colonnes, float hauteurCarte, string langue)
        {
            // Card width shares the span between the columns less the gaps; article i goes to
            // column i % colonnes and row i / colonnes, so with 4 columns i = 5 lands in column 1,
            // row 1.
            colonnes = Mathf.Max(1, colonnes);
            float l = (largeur - (colonnes - 1) * ecartCartes) / colonnes;
            for (int i = 0; i < e.articles.Count; i++)
            {
                // A full pool, or a null slot, ends the whole shelf, not just one card.
                if (indexCarteDeLaPose >= cartes.Length || cartes[indexCarteDeLaPose] == null)
                {
                    yield break;
                }

                UI2CarteDOffre carte = cartes[indexCarteDeLaPose++];
                int colonne = i % colonnes;
                int ligne = i / colonnes;
                float x = x0 + colonne * (l + ecartCartes);
                float y = y0 + ligne * (hauteurCarte + ecartCartes);
                carte.Poser(e.articles[i], langue);
                Placer((RectTransform)carte.transform, x, y, l, hauteurCarte);
                cartesPosees.Add(carte);
                placesDesCartes.Add(new Rect(x, y, l, hauteurCarte));
                // One card per unit, so the paced pose can stop between cards.
                yield return true;
            }
        }

        /// <summary>
        /// Pose un rectangle dans l'aire, en coordonnées de plateau (haut à gauche).
        /// </summary>
        private static void Placer(RectTransform r, float x, float y, float l, float h)
        {
            if (r == null)
            {
                return;
            }

            // Anchor and pivot at the top left, with y negated, so the layout code works downward
            // from the content's top.
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(l, h);
        }

        // -- Le survol, la désignation ---------------------------------------------------

        /// <summary>
        /// Montre les mini-scènes des cartes visibles, dans la limite du budget ; la carte
        /// désignée passe hors budget.
        /// </summary>
        public void RegarderLaVue()
        {
            // The visible band runs from the scroll offset to that plus the viewport height; a
            // card counts as visible when its rectangle overlaps the band.
            float hauteur = contenu != null ? contenu.anchoredPosition.y : 0f;
            float hauteurRepero = defilement != null && defilement.viewport != null ? defilement.viewport.rect.height : float.MaxValue;
            // A missing or flat viewport counts as endless, so every card overlaps.
            if (hauteurRepero <= 1f)
            {
                hauteurRepero = float.MaxValue;
            }

            float bas = hauteur + hauteurRepero;
            // The budget is at least one mini-scene.
            int max = Mathf.Max(1, miniScenesMax);
            int montrees = 0;

            // The designated card is shown whenever visible, whatever the budget, but it still
            // counts; with a budget of 9 it leaves 8 for the others.
            if (designee != null && cartesPosees.Contains(designee))
            {
                int indice = cartesPosees.IndexOf(designee);
                bool v = placesDesCartes[indice].yMax > hauteur && placesDesCartes[indice].y < bas;
                designee.MontrerLaMiniScene(v);
                montrees += v ? 1 : 0;
            }

            for (int i = 0; i < cartesPosees.Count; i++)
            {
                UI2CarteDOffre carte = cartesPosees[i];
                if (carte == designee)
                {
                    continue;
                }

                bool utile = placesDesCartes[i].yMax > hauteur && placesDesCartes[i].y < bas;
                bool visible = utile && montrees < max;
                carte.MontrerLaMiniScene(visible);
                montrees += visible ? 1 : 0;
            }

            VerifierLaCoherenceDesCartes();
        }

        private void VerifierLaCoherenceDesCartes()
        {
        }

        /// <summary>
        /// Après une reconstruction de l'aire, la désignation revient sur l'article portant la clé,
        /// ou sur la première carte posée.
        /// </summary>
        private void RetrouverLaDesignation()
        {
            // Looks for the card holding the saved key, compared ordinally; otherwise takes the
            // first card laid out (the featured card when there is one), or null when nothing was
            // laid out.
            UI2CarteDOffre cible = null;
            if (!string.IsNullOrEmpty(clefDesignee))
            {
                for (int i = 0; i < cartesPosees.Count; i++)
                {
                    if (cartesPosees[i].AUnArticle && string.Equals(cartesPosees[i].Article.clef, clefDesignee, StringComparison.Ordinal))
                    {
                        cible = cartesPosees[i];
                        break;
                    }
                }
            }

            if (cible == null && cartesPosees.Count > 0)
            {
                cible = cartesPosees[0];
            }

            Designer(cible, animer: false);
        }

        /// <summary>
        /// L'utilisateur clique une carte : elle est désignée et son essai est demandé.
        /// </summary>
        public void Essayer(UI2CarteDOffre carte)
        {
            // Clicks on empty cards are ignored.
            if (carte == null || !carte.AUnArticle)
            {
                return;
            }

            clefCliquee = carte.Article.clef;
            // A new click may say the fallback reason again.
            repliDitPour = null;
            // Articles that try on by click request their creation template right away.
            if (UI2ModeleDeLaBoutique.SeBasculeAuClic(carte.Article))
            {
                UI2GabaritsDeCreations.Demander(carte.Article.reference, true);
            }

            Designer(carte, animer: true);
            UI2Sons.Jouer(UI2Sons.Cran.Tic);
        }

        private void Designer(UI2CarteDOffre carte, bool animer)
        {
            // The previous card is released before the new one is taken.
            if (designee != null && designee != carte)
            {
                designee.Designer(false, animer);
            }

            designee = carte;
            clefDesignee = carte != null && carte.AUnArticle ? carte.Article.clef : null;
            if (carte != null)
            {
                carte.Designer(true, animer);
            }

            // Creature, effect card, sheet and mini-scenes all follow the designation, in that
            // order.
            HabillerLaCreature();
            MontrerLEffetDesigne();
            PoserLaFiche();
            RegarderLaVue();
        }

        // -- La fiche et ce qu'elle déclenche --------------------------------------------

        /// <summary>
        /// L'offre de la carte désignée, pour la créature qui essaie.
        /// </summary>
        public UI2ShopOffer OffreDesignee
        {
            get
            {
                if (designee == null || !designee.AUnArticle)
                {
                    return null;
                }

                // A new offer is built on each read and aimed at the trial creature.
                UI2ShopOffer offre = UI2ShopOffer.DArticle(designee.Article, null, null, null);
                offre.creatureCible = CreatureQuiEssaie;
                return offre;
            }
        }

        /// <summary>
        /// Habille la créature de la tenue d'essai de l'article désigné, ou de sa tenue réelle.
        /// </summary>
        private void HabillerLaCreature()
        {
            // The version is recorded first, so Update stops re-dressing once a dressing has run,
            // even on Credits.
            versionDesGabaritsVue = UI2GabaritsDeCreations.Version;
            if (creature == null || rayon == UI2ModeleDeLaBoutique.Rayon.Credits)
            {
                return;
            }

            string qui = CreatureQuiEssaie;
            // True only when the designated card is the one last clicked.
            bool cliquee = designee != null && designee.AUnArticle
                           && string.Equals(clefCliquee, designee.Article.clef, StringComparison.Ordinal);
            bool bascule = designee != null && designee.AUnArticle
                           && UI2ModeleDeLaBoutique.SEssaieSurLaPage(designee.Article,
                                                                     UI2Boutique.EstPossede(designee.Article), cliquee);
            // The trial outfit is used when the model lets the article try on here, given
            // ownership and the click; otherwise the creature wears its real outfit.
            UI2Tenue tenue = bascule
                ? UI2ModeleDeLaBoutique.TenueDeLaBascule(qui, designee.Article)
                : UI2Tenue.De(qui);

            // A clicked piece that is not tried on explains why.
            if (cliquee && !bascule)
            {
                DireLeRepliDeLaPiece(designee.Article);
            }

            // The plate for changing creature shows only during a trial.
            Allumer(plaque, bascule);
            creature.Poser(qui, UI2TailleCreature.Vedette, tenue);
            creature.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(qui));
        }

        /// <summary>
        /// Dit UNE FOIS par article pourquoi la pièce cliquée n'est pas essayée.
        /// </summary>
        private void DireLeRepliDeLaPiece(UI2Boutique.Article a)
        {
            // Only for articles that try on by click, and once per key.
            if (!UI2ModeleDeLaBoutique.SeBasculeAuClic(a)
                || string.Equals(repliDitPour, a.clef, StringComparison.Ordinal))
            {
                return;
            }

            UI2GabaritsDeCreations.Etat etat = UI2GabaritsDeCreations.EtatDe(a.reference);
            // Nothing is said when the template is ready or is still on its way.
            if (etat == UI2GabaritsDeCreations.Etat.Prete
                || UI2ModeleDeLaBoutique.PieceCliqueeViendra(a.reference))
            {
                return;
            }

            repliDitPour = a.clef;
            string raison = UI2GabaritsDeCreations.RaisonDuRepli(a.reference, pieceDeStudio: true);
            Debug.Log("[BBBUI2] UI2_BOUTIQUE_ESSAI resultat=repli piece=" + a.reference + " etat=" + etat
                      + " raison=" + raison + " consequence=tenue-reelle", this);
            // The reason is logged and announced in the banner.
            UI2Bandeau.AnnoncerLaRaison(raison, Wrapper);
        }

        private void PoserLaFiche()
        {
            if (fiche == null)
            {
                return;
            }

            // The sheet's last flag is set only with no backend client or an undisplayable wallet,
            // plus a provider and play mode.
            bool crus = UI2BackendClient.Courant == null || !UI2EtatVisible.DonneeAffichable("wallet");
            fiche.Poser(OffreDesignee, CreatureQuiEssaie,
                        crus && UI2Boutique.Fournisseur != null && Application.isPlaying);
            // The sheet's buttons may change, so the navigation between regions is sewn again.
            RecoudreLaNavigation();
        }

        private void RecoudreLaNavigation()
        {
            UI2CoutureDesRegions.Coudre(transform);
        }

        // -- La créature qui essaie ------------------------------------------------------

        /// <summary>
        /// Passe à la créature suivante du roster que le joueur possède.
        /// </summary>
        public void ChangerDeCreature()
        {
            // An empty or missing roster leaves everything unchanged.
            IList<UI2Stubs.CreatureDuRoster> roster = UI2Stubs.Roster;
            if (roster == null || roster.Count == 0)
            {
                return;
            }

            string actuelle = CreatureQuiEssaie;
            int indice = -1;
            for (int i = 0; i < roster.Count; i++)
            {
                if (string.Equals(roster[i].identifiant, actuelle, StringComparison.Ordinal))
                {
                    indice = i;
                    break;
                }
            }

            // Walks forward from the current creature, wrapping around, to the next owned one; for
            // example index 3 in a roster of 4 tries 0, 1, 2, then 3. A creature not in the roster
            // gives index -1, so the walk starts at 0; if none is owned, the choice stays.
            for (int pas = 1; pas <= roster.Count; pas++)
            {
                string candidate = roster[(indice + pas + roster.Count) % roster.Count].identifiant;
                if (!string.IsNullOrEmpty(candidate) && UI2Stubs.RosterPossede(candidate))
                {
                    creatureQuiEssaie = candidate;
                    break;
                }
            }

            // Plate, outfit and sheet are all redone for the new creature.
            PoserLaPlaque(UI2Strings.CurrentLanguageCode());
            HabillerLaCreature();
            PoserLaFiche();
        }

        /// <summary>
        /// Ce que l'action de la fiche déclenche.
        /// </summary>
        private void AgirSurLaFiche(UI2ModeleDeLaBoutique.ActionDeLaFiche action)
        {
            // Without a designated offer, no action runs.
            UI2ShopOffer offre = OffreDesignee;
            if (offre == null)
            {
                return;
            }

            switch (action)
            {
                case UI2ModeleDeLaBoutique.ActionDeLaFiche.Acheter:
                    CacherLInfobulle(false);
                    // The tooltip is hidden before the confirmation opens; the confirmation calls
                    // back after a purchase or gives focus back to the sheet.
                    UI2ConfirmationDAchat.Demander(offre, CreatureQuiEssaie, ApresLAchat, RendreLeFocusALaFiche);
                    break;
                case UI2ModeleDeLaBoutique.ActionDeLaFiche.Recharger:
                    // The top-up opens for the shortfall named after the offer, or else the
                    // shortfall route handles it.
                    if (!UI2Recharge.OuvrirPourUnManque(fiche.Jugement.manque, UI2CasseDePhrase.EnPhrase(offre.Nom)))
                    {
                        UI2Paiement.AllerAuManqueDeCredits(string.Empty, fiche.Jugement.manque);
                    }
                    break;
                case UI2ModeleDeLaBoutique.ActionDeLaFiche.Equiper:
                    Equiper(offre);
                    break;
                case UI2ModeleDeLaBoutique.ActionDeLaFiche.Ajuster:
                    // Sans emplacement connu, rien ne s'ouvre.
                    string emplacement = UI2Cosmetiques.EmplacementConnu(CategorieDe(offre.article));
                    if (!string.IsNullOrEmpty(emplacement) && UI2Menus.Has("UI2AjustementScreen"))
                    {
                        UI2AjustementScreen.DemanderLEmplacement(CreatureQuiEssaie, emplacement, strict: true);
                        UI2Menus.Open("UI2AjustementScreen");
                    }
                    break;
                case UI2ModeleDeLaBoutique.ActionDeLaFiche.VoirAuPasse:
                    // The pass screen is told its tier even if it cannot open.
                    UI2PassScreen.DemanderLePalier(fiche.Jugement.palier, false);
                    if (UI2Menus.Has("UI2PassScreen"))
                    {
                        UI2Menus.Open("UI2PassScreen");
                    }
                    break;
            }
        }

        /// <summary>
        /// La catégorie servie de l'article, ou celle du cosmétique connu.
        /// </summary>
        private static string CategorieDe(UI2Boutique.Article a)
        {
            // The served category wins; otherwise the known cosmetic's category, or an empty
            // string.
            return !string.IsNullOrEmpty(a.categorieServie)
                ? a.categorieServie
                : (UI2Stubs.TryGetCosmetique(a.reference, out UI2Stubs.Cosmetique c) ? c.categorie : string.Empty);
        }

        private void Equiper(UI2ShopOffer offre)
        {
            UI2Boutique.Article a = offre.article;
            string qui = CreatureQuiEssaie;
            // 3D cosmetics and studio pieces go through deduced equipment, with the worn toast on
            // success; other articles write a reward slot.
            if (a.support == UI2Boutique.SupportDArticle.Cosmetique3D
                || a.nature == UI2Boutique.NatureDArticle.PieceDeStudio)
            {
                UI2Cosmetiques.DemanderLEquipementDeduit(qui, a.reference, verdict =>
                {
                    // The callback may arrive after closing or destruction, so it checks both.
                    if (this == null || !IsOpen)
                    {
                        return;
                    }

                    Poser();
                    if (verdict.reussi)
                    {
                        MontrerLeToastPorte(offre.Nom, qui);
                    }
                });
                return;
            }

            UI2RecompensesDuCompte.EcrireLEmplacement(a.familleDeRecompense, a.reference,
                (ok, raison) =>
                {
                    if (this != null && IsOpen)
                    {
                        Poser();
                    }
                });
        }

        private void ApresLAchat(UI2RecuDAchat recu)
        {
            // The purchase callback may arrive after the component is destroyed.
            if (this == null)
            {
                return;
            }

            Poser();
            RendreLeFocusALaFiche();
            // The worn toast shows only for offers whose genre is the default value and that are
            // marked as worn.
            if (recu != null && recu.offre != null
                && recu.offre.genre == default
                && recu.offre.Porte)
            {
                MontrerLeToastPorte(recu.offre.Nom, CreatureQuiEssaie);
            }
        }

        private void RendreLeFocusALaFiche()
        {
            // Focus goes back to the sheet's button only while it is active in play mode.
            if (Application.isPlaying && EventSystem.current != null
                && fiche != null && fiche.bouton != null
                && fiche.bouton.gameObject.activeInHierarchy)
            {
                EventSystem.current.SetSelectedGameObject(fiche.bouton.gameObject);
            }
        }

        /// <summary>
        /// Ouvre la recharge, ou le manque de crédits quand elle ne s'ouvre pas.
        /// </summary>
        public void OuvrirLaRecharge()
        {
            // A refused top-up sends the player to the credits shortfall with no amount.
            if (!UI2Recharge.Ouvrir())
            {
                UI2Paiement.AllerAuManqueDeCredits(string.Empty, 0);
            }
        }

        // -- Les entrées ------------------------------------------------------------------

        public void Revenir()
        {
            // Closes only when the shop is on top, so a menu above it is never closed by mistake.
            if (IsTopMenu())
            {
                UI2Menus.CloseTop();
            }
        }

        private void PoserLeFocusDEntree()
        {
            if (!Application.isPlaying || EventSystem.current == null)
            {
                return;
            }

            // Entry focus goes to the designated card, else the sheet's button, else clears the
            // selection.
            GameObject destination = designee != null && designee.bouton != null
                ? designee.bouton.gameObject
                : null;
            if (destination == null && fiche != null && fiche.bouton != null)
            {
                destination = fiche.bouton.gameObject;
            }

            EventSystem.current.SetSelectedGameObject(destination);
        }

        // -- L'infobulle ------------------------------------------------------------------

        private void SurLeSurvol(UI2CarteDOffre carte)
        {
            // The tooltip waits 0.45 seconds in Update before showing.
            survolee = carte;
            survolDepuis = Time.unscaledTime;
        }

        private void SurLaSortie(UI2CarteDOffre carte)
        {
            // Leaving another card does not cancel the current hover.
            if (survolee == carte)
            {
                survolee = null;
                survolDepuis = -1f;
                CacherLInfobulle(true);
            }
        }

        /// <summary>
        /// L'infobulle d'une carte : son nom, son prix, sa rareté et le départ de la vitrine,
        /// à la hauteur de la carte.
        /// </summary>
        private void MontrerLInfobulleDeLaCarte(UI2CarteDOffre carte)
        {
            if (infobulle == null || carte == null || !carte.AUnArticle)
            {
                return;
            }

            string langue = UI2Strings.CurrentLanguageCode();
            UI2Boutique.Article article = carte.Article;
            // Reward offers take their name from the reward catalogue, other articles their own
            // title; credits-priced articles read as credits, everything else as coins.
            string nom = UI2OffresDeRecompenses.EstUneOffre(article)
                ? UI2OffresDeRecompenses.Nom(article, langue)
                : article.Titre(langue);
            string unite = article.monnaie == UI2Boutique.Monnaie.CristalViolet
                ? UI2Strings.Resolve("ui2_achat_unite_credits", langue, "credits")
                : UI2Strings.Resolve("ui2_achat_unite_pieces", langue, "Coins");
            Ecrire(infobulleTitre, nom + " · " + UI2TauxDAffichage.Nombre(article.prix, langue) + " " + unite);
            string rarete = article.rarete > 0
                ? UI2ModeleDeLaBoutique.Capitaliser(UI2Strings.Resolve(UI2Boutique.TermeDeRarete(article.rarete), langue, string.Empty))
                : string.Empty;
            string depart = UI2ModeleDeLaBoutique.TexteDeDepart(
                UI2Boutique.SecondesAvantRenouvellementDe(UI2Boutique.Surface.Vitrine), langue);
            // Rarity and departure are joined with a dot only when both exist; otherwise whichever
            // exists is shown alone.
            Ecrire(infobulleLigne, rarete.Length > 0 && depart.Length > 0 ? rarete + " · " + depart : rarete + depart);

            RectTransform cadre = (RectTransform)carte.transform;
            Vector3[] coins = new Vector3[4];
            cadre.GetWorldCorners(coins);
            // The tooltip keeps its x but moves to the card's vertical centre, taken in the
            // tooltip parent's space.
            Vector3 centre = (coins[0] + coins[2]) * 0.5f;
            Vector3 local = infobulle.parent.InverseTransformPoint(centre);
            infobulle.anchoredPosition = new Vector2(infobulle.anchoredPosition.x, local.y);
            MontrerLInfobulle();
        }

        /// <summary>
        /// L'infobulle de la raison de la fiche, posée sous la plaque.
        /// </summary>
        private void MontrerLInfobulleDeLaRaison()
        {
            // Only when the sheet's reason calls for a tooltip.
            if (infobulle == null || fiche == null || !fiche.RaisonAvecInfobulle)
            {
                return;
            }

            string langue = UI2Strings.CurrentLanguageCode();
            Ecrire(infobulleTitre, UI2Strings.Resolve("ui2_bq_infobulle_pieces_titre", langue, "Coins are earned by playing"));
            Ecrire(infobulleLigne, UI2Strings.Resolve("ui2_bq_infobulle_pieces_ligne", langue, "Challenges, wins, Pass tiers"));
            if (plaque != null)
            {
                RectTransform cadre = (RectTransform)plaque.transform;
                Vector3[] coins = new Vector3[4];
                cadre.GetWorldCorners(coins);
                // Placed below the plate's lower left corner by half its own height plus 16.
                Vector3 local = infobulle.parent.InverseTransformPoint(coins[0]);
                infobulle.anchoredPosition = new Vector2(infobulle.anchoredPosition.x,
                                                         local.y - infobulle.rect.height * 0.5f - 16f);
            }

            MontrerLInfobulle();
        }

        private void MontrerLInfobulle()
        {
            if (infobulleGroupe == null)
            {
                return;
            }

            // A running fade is killed so the new state is not overwritten.
            if (fonduDeLInfobulle != null)
            {
                fonduDeLInfobulle.Kill();
                fonduDeLInfobulle = null;
            }

            infobulle.gameObject.SetActive(true);
            // With motion off, the tooltip appears at once.
            if (!UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                infobulleGroupe.alpha = 1f;
            }
            else
            {
                fonduDeLInfobulle = UI2Mouvement.Preparer(infobulleGroupe.DOFade(1f, 0.12f), gameObject).SetEase(Ease.OutQuart);
            }
        }

        private void CacherLInfobulle(bool anime)
        {
            if (infobulle == null || infobulleGroupe == null)
            {
                return;
            }

            if (fonduDeLInfobulle != null)
            {
                fonduDeLInfobulle.Kill();
                fonduDeLInfobulle = null;
            }

            // Hiding keeps the object active and only brings its alpha to zero.
            if (!anime || !UI2Mouvement.Anime)
            {
                infobulleGroupe.alpha = 0f;
                return;
            }

            fonduDeLInfobulle = UI2Mouvement.Preparer(infobulleGroupe.DOFade(0f, 0.08f), gameObject).SetEase(Ease.InQuad);
        }

        // -- Le toast ---------------------------------------------------------------------

        public void MontrerLeToastPorte(string objet, string creatureId)
        {
            // The toast names the object and the creature wearing it, and stays for 3.5 seconds.
            if (toast == null || toastGroupe == null)
            {
                return;
            }

            string langue = UI2Strings.CurrentLanguageCode();
            Ecrire(toastTexte, UI2Strings.Format("ui2_bq_toast_porte", langue, "{0} · worn by {1}", objet, UI2Cosmetiques.NomDeLaCreature(creatureId)));
            toast.gameObject.SetActive(true);
            toastJusqua = Time.unscaledTime + 3.5f;
            if (fonduDuToast != null)
            {
                fonduDuToast.Kill();
            }

            // Without animation, no tween exists and the alpha is set directly.
            fonduDuToast = UI2Mouvement.Anime
                ? (Tween)UI2Mouvement.Preparer(toastGroupe.DOFade(1f, 0.22f), gameObject).SetEase(Ease.OutQuart)
                : null;
            if (fonduDuToast == null)
            {
                toastGroupe.alpha = 1f;
            }
        }

        // -- La boucle de l'affichage ------------------------------------------------------

        private void Update()
        {
            // Nothing runs outside play or while closed.
            if (!Application.isPlaying || !IsOpen)
            {
                return;
            }

            // L'échéance est relue chaque seconde.
            if (Time.unscaledTime >= prochaineLectureDEcheance)
            {
                // The deadline is read at most once a second and rewritten only when its key
                // changes.
                prochaineLectureDEcheance = Time.unscaledTime + 1f;
                PoserLEcheance(false);
            }

            // Un nouveau gabarit arrivé pour une pièce de studio désignée rhabille la créature.
            if (versionDesGabaritsVue != UI2GabaritsDeCreations.Version
                && designee != null && designee.AUnArticle
                && designee.Article.nature == UI2Boutique.NatureDArticle.PieceDeStudio)
            {
                HabillerLaCreature();
            }

            // The tooltip shows once per hover, after 0.45 seconds.
            if (survolee != null && survolDepuis >= 0f
                && Time.unscaledTime - survolDepuis >= 0.45f)
            {
                survolDepuis = -1f;
                MontrerLInfobulleDeLaCarte(survolee);
            }

            // At expiry the toast fades out; its object stays active.
            if (toastJusqua > 0f && Time.unscaledTime >= toastJusqua && toastGroupe != null)
            {
                toastJusqua = -1f;
                if (fonduDuToast != null)
                {
                    fonduDuToast.Kill();
                }

                fonduDuToast = UI2Mouvement.Preparer(toastGroupe.DOFade(0f, 0.13f), gameObject).SetEase(Ease.InQuad);
            }

            // Input is read only while the shop is the top menu.
            if (!IsTopMenu())
            {
                return;
            }

            // Focus follows after input so the ring lands on this frame's selection.
            LireLesEntrees();

            // L'anneau de focus suit APRÈS les entrées.
            SuivreLeFocus();
        }

        private void LireLesEntrees()
        {
            // While the chrome owns gestures, only the section back is passed on.
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(Wrapper);
            if (chrome != null && chrome.isActiveAndEnabled && chrome.OccupeLesGestes)
            {
                chrome.LireLeRetourDeSection(ReadCancelDown());
                return;
            }

            // Select on the gamepad first goes to the chrome's card.
            Gamepad manette = Gamepad.current;
            if (chrome != null && manette != null
                && manette.selectButton.wasPressedThisFrame && chrome.RepondreALaCarteParLaManette())
            {
                return;
            }

            // A section change read by the section loop ends input for this frame.
            if (UI2BoucleDesSections.Lire(this))
            {
                return;
            }

            // Le clavier est ignoré pendant une saisie de texte.
            Keyboard clavier = UneSaisieDeTexteALaMain() ? null : Keyboard.current;
            // The gamepad is read even while text is being typed.
            Gamepad op = Gamepad.current;
            UI2RaccourcisDeLaBoutique.Appuis appuis;
            appuis = default(UI2RaccourcisDeLaBoutique.Appuis);
            bool retour = ReadCancelDown();
            if (clavier != null)
            {
                // Escape counts only when the cancel reading also fired.
                appuis.echap = retour && clavier.escapeKey.wasPressedThisFrame;
                appuis.toucheQ = clavier.qKey.wasPressedThisFrame;
                appuis.toucheE = clavier.eKey.wasPressedThisFrame;
            }

            if (op != null)
            {
                appuis.x = op.buttonWest.wasPressedThisFrame;
                appuis.y = op.buttonNorth.wasPressedThisFrame;
                appuis.b = retour && op.buttonEast.wasPressedThisFrame;
                appuis.lt = op.leftTrigger.wasPressedThisFrame;
                appuis.rt = op.rightTrigger.wasPressedThisFrame;
            }

            // Un retour lu ailleurs que par Échap ou B vaut Échap.
            if (retour && appuis.echap == false && appuis.b == false)
            {
                appuis.echap = true;
            }

            // Maps the presses to a single page gesture, taking into account whether the sheet's
            // action is live.
            UI2RaccourcisDeLaBoutique.Geste geste = UI2RaccourcisDeLaBoutique.DeLaPage(
                appuis, fiche != null && fiche.ActionActive, entreeAuFocus: false);

            if (geste == UI2RaccourcisDeLaBoutique.Geste.Aucun)
            {
                return;
            }

            // A cancel is taken here, before the gesture runs, so it is consumed once.
            if (retour)
            {
                PrendreLeRetour();
            }

            switch (geste)
            {
                case UI2RaccourcisDeLaBoutique.Geste.Retour:
                    Revenir();
                    break;
                case UI2RaccourcisDeLaBoutique.Geste.RayonPrecedent:
                    ChangerDeRayon(-1);
                    break;
                case UI2RaccourcisDeLaBoutique.Geste.RayonSuivant:
                    ChangerDeRayon(+1);
                    break;
                case UI2RaccourcisDeLaBoutique.Geste.ActionDeLaFiche:
                    if (fiche != null)
                    {
                        fiche.Activer();
                    }
                    break;
                case UI2RaccourcisDeLaBoutique.Geste.ChangerDeCreature:
                    ChangerDeCreature();
                    break;
            }
        }

        private void AllerALaSection(UI2TableDesSections.Entree entree)
        {
            // Opens a section's screen, unless it is the shop itself or the catalogue lacks it.
            if (entree == null || entree.section == UI2TableDesSections.Section.Boutique
                || !UI2Menus.Has(entree.ecran))
            {
                return;
            }

            UI2Menus.Open(entree.ecran);
        }

        /// <summary>
        /// L'anneau de focus entoure la carte sélectionnée, ou l'objet sélectionné de l'écran.
        /// </summary>
        private void SuivreLeFocus()
        {
            if (anneauDeFocus == null)
            {
                return;
            }

            // The ring goes out when focus is hidden, nothing is selected, or the selection lies
            // outside this screen.
            GameObject selectionnee = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject : null;
            if (!UI2Peripherique.FocusVisible || selectionnee == null
                || !selectionnee.transform.IsChildOf(transform))
            {
                anneauDeFocus.Eteindre();
                return;
            }

            // A selection inside a card rings the whole card.
            UI2CarteDOffre carte = selectionnee.GetComponentInParent<UI2CarteDOffre>();
            RectTransform cible = carte != null ? carte.transform as RectTransform : selectionnee.transform as RectTransform;
            if (anneauDeFocus.cible != cible)
            {
                // The ring's radius is half the target height, capped at 22.
                anneauDeFocus.Entourer(cible, Mathf.Min(cible.rect.height * 0.5f, 22f));
            }
        }

        // -- Les primitives TEXTE + glyphe ------------------------------------

        private static void Ecrire(TMP_Text texte, string valeur)
        {
            // Writes only changed text, with null becoming empty.
            if (texte != null && texte.text != valeur)
            {
                texte.text = valeur ?? string.Empty;
            }
        }

        /// <summary>
        /// Écrit la touche et élargit son cadre à la largeur du texte.
        /// </summary>
        private static void PoserLaTouche(TMP_Text lettre, string valeur)
        {
            if (lettre == null)
            {
                return;
            }

            Ecrire(lettre, valeur);
            RectTransform cadre = lettre.rectTransform.parent as RectTransform;
            if (cadre == null)
            {
                return;
            }

            // The frame is as wide as tall at least, or the text plus 62% of the height; for
            // example a height of 32 and a 24 wide label give ceil(24 + 19.84) = 44.
            float stature = cadre.rect.height > 0f ? cadre.rect.height : cadre.sizeDelta.y;
            float voulue = Mathf.Max(stature, Mathf.Ceil(lettre.GetPreferredValues(valeur ?? string.Empty).x + stature * 0.62f));
            LayoutElement layout = cadre.GetComponent<LayoutElement>();
            if (layout != null && !Mathf.Approximately(layout.preferredWidth, voulue))
            {
                // Preferred and minimum widths are set together so a layout group cannot squeeze
                // the key.
                layout.preferredWidth = layout.minWidth = voulue;
            }

            if (!Mathf.Approximately(cadre.sizeDelta.x, voulue))
            {
                cadre.sizeDelta = new Vector2(voulue, cadre.sizeDelta.y);
            }
            // The text box takes the same width as its frame.
            lettre.rectTransform.sizeDelta = new Vector2(voulue, lettre.rectTransform.sizeDelta.y);
        }

        private static void Allumer(Component c, bool actif)
        {
            // Activation is touched only when it changes.
            if (c != null && c.gameObject.activeSelf != actif)
            {
                c.gameObject.SetActive(actif);
            }
        }

        private static void Allumer(GameObject go, bool actif)
        {
            if (go != null && go.activeSelf != actif)
            {
                go.SetActive(actif);
            }
        }

        // -- La tête d'étagère -------------------------------------------------------------

        /// <summary>
        /// La tête d'une étagère : son cadre, son titre et sa ligne.
        /// </summary>
        [Serializable]
        public sealed class TeteDEtagere
        {
            /// <summary>
            /// Deactivated when its shelf is not laid out this time.
            /// </summary>
            public RectTransform racine;
            public TextMeshProUGUI titre;
            public TextMeshProUGUI ligne;
        }
    }
}
