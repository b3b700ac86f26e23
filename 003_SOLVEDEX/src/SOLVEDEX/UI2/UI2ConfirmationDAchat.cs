/*
 * Asks the player to confirm a purchase in a modal window. The static Demander hands an offer to
 * the single catalogued instance, and Preparer resets the per-opening state. Init then lays out
 * the title, preview studio, price, balances and actions from the offer and from a recap built by
 * UI2GardeDAchat. Confirmer re-reads a copy of the offer and gets an authorization from the guard,
 * then passes it to an executor whose verdict is accepted only while the generation counter still
 * matches. The flags enVol, decisionPrise and raisonCourante decide which actions are usable.
 * While the window is on top, Update follows balance changes, template versions, shortcuts and the
 * focus ring every frame.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Demande la confirmation d'un achat. Les chiffres du serveur donnent le prix, le solde et les
    /// raisons de refus; l'ecran n'a pas le droit de les deviner.
    ///
    /// Il ne parle pas au serveur lui-meme : l'executeur envoie la demande et rend un verdict.
    /// </summary>
    public sealed class UI2ConfirmationDAchat : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>
        /// Created lazily by PoserLaCarteDEffet on the first filmed-effect offer and then reused
        /// for later offers on this instance.
        /// </summary>
        [NonSerialized] private UI2CarteDEffetEnJeu carteDEffet;
        /// <summary>
        /// Set once, so the card's change event is bound a single time per instance.
        /// </summary>
        [NonSerialized] private bool changementDeLaCarteLie;
        /// <summary>Ce qui a ete montre en plein format, pour le comparer a l'article.</summary>
        [NonSerialized] private string kindDuClip;
        /// <summary>
        /// With kindDuClip, recorded on every PoserLaCarteDEffet call so EcartDuClip can compare
        /// what is shown. Both are null when the offer is not a filmed effect.
        /// </summary>
        [NonSerialized] private string cleDuClip;

        /// <summary>
        /// Returns true only when the effect card exists, shows the clip and actually occupies its
        /// place. PoserLeStudio then hides the 2D object and tells the reward art that a clip is
        /// showing.
        /// </summary>
        private bool PoserLaCarteDEffet()
        {
            string grande = null;
            string petite = null;
            bool carte = offre != null && offre.genre == UI2ShopOffer.Genre.Article &&
                studio != null && UI2ModeleDeLaBoutique.EstUnEffetFilme(offre.article, out grande, out petite);

            // The reference is written before the early returns. A non-effect offer therefore
            // clears it, and any card still visible is then reported by EcartDuClip.
            kindDuClip = carte ? grande : null;
            cleDuClip = carte ? petite : null;

            if (!carte)
            {
                // Stops a card left running by an earlier offer, because this screen instance is
                // reused.
                if (carteDEffet != null) carteDEffet.Arreter();
                return false;
            }
            if (carteDEffet == null)
            {
                // If Assurer gives nothing, the method returns false and the studio falls back to
                // the 2D object.
                carteDEffet = UI2CarteDEffetEnJeu.Assurer(studio, titre != null ? titre.font : null, true);
                if (carteDEffet == null) return false;
            }
            // Bound only after the card exists, because the subscribe lambda does nothing while
            // carteDEffet is null.
            LierLeChangementDeLaCarte();
            carteDEffet.Montrer(grande, petite);
            // A card that does not take its place leaves the 2D visual as the fallback instead of
            // an empty studio.
            if (!carteDEffet.OccupeSaPlace) return false;
            PoserLaCarteDansLeStudio();
            return true;
        }

        /// <summary>La hauteur du studio borne la carte : jamais d'image collee au bord.</summary>
        private void PoserLaCarteDansLeStudio()
        {
            // Example: a 500×300 studio with a 24 margin gives width min(400, 452) = 400. The free
            // height is 300 − 48 = 252. If HauteurPour(400) exceeds 252, the width is recomputed
            // from 252 instead, and the rect is centred on the studio.
            Rect r = studio.rect;
            float echelle = 24f;
            // Max(0) keeps the width from going negative when the studio is narrower than both
            // margins.
            float largeur = Mathf.Max(0f, Mathf.Min(400f, r.width - 2f * echelle));
            float hauteur = UI2CarteDEffetEnJeu.HauteurPour(largeur);
            float auSol = Mathf.Max(0f, r.height - 2f * echelle);
            if (hauteur > auSol)
            {
                largeur = UI2CarteDEffetEnJeu.LargeurPour(auSol);
                hauteur = auSol;
            }
            carteDEffet.Poser(new Rect(r.center.x - largeur * 0.5f, r.center.y - hauteur * 0.5f, largeur, hauteur), true);
        }

        private void LierLeChangementDeLaCarte()
        {
            if (changementDeLaCarteLie) return;
            changementDeLaCarteLie = true;
            // The subscribe lambda removes before it adds, so binding again never doubles the
            // handler.
            LierEvenement("carte-effet-en-jeu",
                () => { if (carteDEffet != null) { carteDEffet.Changement -= QuandLaCarteDEffetChange; carteDEffet.Changement += QuandLaCarteDEffetChange; } },
                () => { if (carteDEffet != null) carteDEffet.Changement -= QuandLaCarteDEffetChange; });
        }

        /// <summary>
        /// Acts only once the card has given up its place. It then brings back the 2D object,
        /// keeping an existing sprite or else trying the reward art without a clip.
        /// </summary>
        private void QuandLaCarteDEffetChange(UI2CarteDEffetEnJeu carte)
        {
            if (carte == null || carte.OccupeSaPlace || objet2D == null) return;
            // The sprite check short-circuits, so the reward art is posed only when there is no
            // sprite.
            bool tambour = objet2D.sprite != null || PoserLArtDeLaRecompense(false);
            objet2D.enabled = objet2D.sprite != null;
            if (objet2D.gameObject.activeSelf != tambour) objet2D.gameObject.SetActive(tambour);
        }

        /// <summary>
        /// Hosted on objet2D's rect and created lazily by PoserLArtDeLaRecompense.
        /// </summary>
        [NonSerialized] private UI2ArtDeRecompense artDeLaRecompense;

        public UI2ArtDeRecompense ArtDeLaRecompense { get { return artDeLaRecompense; } }

        /// <param name="pieceDeRepli">N'est vrai que quand il n'y a rien d'autre a montrer que la piece.</param>
        private bool PoserLArtDeLaRecompense(bool clip, bool pieceDeRepli = false)
        {
            // A thumbnail needs a non-clip call and an article offer with no visual of its own. A
            // face is shown for reward-supported articles that are not studio pieces. The piece is
            // shown only when the caller asks for the fallback.
            bool vignette = !clip && objet2D != null && offre != null
                && offre.genre == UI2ShopOffer.Genre.Article && offre.visuel == null;
            bool visage = vignette && offre.article.support == UI2Boutique.SupportDArticle.Recompense
                && !UI2OffresDeRecompenses.EstUnePieceDeStudio(offre.article);
            bool piece = vignette && pieceDeRepli;
            if (!visage && !piece)
            {
                // Empties art left from a previous offer, so an old face does not stay under the
                // new one.
                if (artDeLaRecompense != null) artDeLaRecompense.Vider();
                return false;
            }
            if (artDeLaRecompense == null)
            {
                artDeLaRecompense = UI2ArtDeRecompense.Assurer(
                    objet2D.rectTransform, titre != null ? titre.font : null);
                if (artDeLaRecompense == null) return false;
            }
            artDeLaRecompense.SurGrandeCarte = true;
            if (piece)
            {
                UI2Boutique.Article article = offre.article;
                // The family falls back to categorieServie when the article has no
                // familleDeRecompense.
                artDeLaRecompense.PoserUnePieceDeStudio(
                    article.reference, string.IsNullOrEmpty(article.familleDeRecompense) ? article.categorieServie : article.familleDeRecompense, article.rarete);
                return true;
            }
            // Uses the same Entree lookup that EcartDeLArt later compares against.
            UI2EditeurDeCarte.Entree entree = UI2OffresDeRecompenses.Entree(offre.article);
            artDeLaRecompense.Poser(entree.kind, entree.cle, entree.forme, entree.rang, false, UI2CartesDeJoueurs.Locale, 0f, UI2Strings.CurrentLanguageCode());
            return true;
        }

        private bool EstUnePieceDeStudio()
        {
            // An article of nature PieceDeStudio whose reference UI2Cosmetiques reports as
            // generated.
            return offre != null && offre.genre == UI2ShopOffer.Genre.Article &&
                offre.article.nature == UI2Boutique.NatureDArticle.PieceDeStudio &&
                UI2Cosmetiques.EstUnePieceGeneree(offre.article.reference);
        }

        /// <summary>Vrai tant qu'on n'a ni le gabarit de la piece ni sa miniature.</summary>
        private bool AttendSonGabarit()
        {
            // SuivreLesGabarits redraws the studio only while this holds: the piece is not owned
            // yet and it toggles on the creature.
            return EstUnePieceDeStudio() && !UI2Boutique.EstPossede(offre.article) &&
                UI2ModeleDeLaBoutique.SeBasculeSurLaCreature(offre.article);
        }

        /// <summary>Ce qui est montre sur cette carte, contre ce que dit l'offre.</summary>
        private string EcartDeLArt()
        {
            // Null means nothing comparable is shown: no art, a hidden object, an empty Kind, or
            // an offer that is not an article.
            if (artDeLaRecompense == null || objet2D == null || !objet2D.gameObject.activeSelf ||
                string.IsNullOrEmpty(artDeLaRecompense.Kind) || offre == null || offre.genre != UI2ShopOffer.Genre.Article)
            {
                return null;
            }
            // La piece revient en portrait du studio, jamais a son article : on compare donc au repli.
            if (UI2OffresDeRecompenses.EstUnePieceDeStudio(offre.article))
            {
                // For a studio piece the art must be of kind "studio" with the article reference
                // as its key.
                return string.Equals(artDeLaRecompense.Kind, "studio", StringComparison.Ordinal) &&
                    string.Equals(artDeLaRecompense.Cle, offre.article.reference, StringComparison.Ordinal)
                    ? null
                    : "portrait « " + artDeLaRecompense.Kind + "/" + artDeLaRecompense.Cle + " » montré pour la pièce « " + offre.article.reference + " »";
            }
            // Otherwise the expected art comes from the same Entree lookup used when posing it, so
            // any difference means the art changed afterwards.
            UI2EditeurDeCarte.Entree attendu = UI2OffresDeRecompenses.Entree(offre.article);
            return string.Equals(artDeLaRecompense.Kind, attendu.kind, StringComparison.Ordinal) &&
                string.Equals(artDeLaRecompense.Cle, attendu.cle, StringComparison.Ordinal)
                ? null
                : "art « " + artDeLaRecompense.Kind + "/" + artDeLaRecompense.Cle + " » montré pour « " + attendu.kind + "/" + attendu.cle + " »";
        }

        /// <summary>
        /// Ce que la carte montre en grand contre ce que l'article doit montrer.
        /// La reference est posee par PoserLaCarteDEffet.
        /// </summary>
        private string EcartDuClip()
        {
            // Only an active card that holds its place is checked; a stopped or displaced card is
            // not a discrepancy.
            if (carteDEffet == null || !carteDEffet.gameObject.activeSelf || !carteDEffet.OccupeSaPlace) return null;
            // A null kindDuClip means the last layout decided there should be no card, so a
            // visible one is a mismatch.
            if (kindDuClip == null) return "carte d'effet « " + carteDEffet.KindMontre + "/" + carteDEffet.CleMontree + " » montrée pour un article qui n'en est pas un";
            return string.Equals(carteDEffet.KindMontre, kindDuClip, StringComparison.Ordinal) &&
                string.Equals(carteDEffet.CleMontree, cleDuClip, StringComparison.Ordinal)
                ? null
                : "clip « " + carteDEffet.KindMontre + "/" + carteDEffet.CleMontree + " » montré pour « " + kindDuClip + "/" + cleDuClip + " »";
        }

        /// <summary>
        /// Reports a ring being assigned, whether or not it is currently lit.
        /// </summary>
        public bool MarqueDeSelectionActive { get { return anneauDeFocus != null; } }

        /// <summary>
        /// Demander looks the screen up and opens it as a modal under this name.
        /// </summary>
        public const string CatalogName = "UI2ConfirmationDAchat";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2ConfirmationDAchat";
        public const string Tag = "UI2_CONFIRMATION_ACHAT";

        /// <summary>
        /// Receives the guard's authorization and the copy re-read at confirmation, and reports
        /// through fini. Confirmer drops the report when the generation has moved on.
        /// ExecuteurParDefaut serves when none is given.
        /// </summary>
        public delegate void Executeur(UI2GardeDAchat.Autorisation autorisation, UI2ShopOffer offre, Action<UI2Boutique.VerdictDAchat> fini);

        [Header("La carte")]
        public RectTransform carte;

        [Header("Le petit studio")]
        public RectTransform studio;
        /// <summary>
        /// Shown only when the article is worn, so there is a before/after to compare.
        /// </summary>
        public UI2CreatureStage creature;
        /// <summary>L'article en 2D, dans son propre repere.</summary>
        public Image objet2D;
        /// <summary>Porte sa seule opacite : les autres freres du studio ne bougent pas.</summary>
        public CanvasGroup groupeDeLObjet;

        [Header("La bascule")]
        public UI2ButtonStyle bascule;
        public UI2Surface basculeSurface;
        public Image basculeIcone;
        public TextMeshProUGUI basculeMot;
        public GameObject glypheBascule;
        public GameObject toucheBascule;
        public RectTransform infobulleBascule;
        public CanvasGroup infobulleBasculeGroupe;
        public TextMeshProUGUI infobulleBasculeTexte;
        public const UI2Surface.Preset PresetDeLaBasculeAuRepos = UI2Surface.Preset.ChipPeint;
        public const UI2Surface.Preset PresetDeLInfobulleDeLaBascule = UI2Surface.Preset.CartePleine;
        public const UI2Surface.Preset PresetDeLaBasculeActive = UI2Surface.Preset.ChipPeint;
        public static readonly Color TeinteDeLaBasculeActive = UI2Clair.Premium;
        /// <summary>
        /// Inner margin on each side of the tooltip text. At zero or below, the tooltip width is
        /// not refitted.
        /// </summary>
        public float margeDeLInfobulleDeLaBascule;
        /// <summary>La taille posee dans le prefab.</summary>
        [NonSerialized] private Vector2 tailleDeLObjet2D;
        /// <summary>
        /// The prefab size is read once on first layout, so later non-pass offers can restore it.
        /// </summary>
        [NonSerialized] private bool objet2DConnu;

        [Header("Les textes")]
        public TextMeshProUGUI titre;
        public Image etiquette;
        public TextMeshProUGUI etiquetteMot;
        public TextMeshProUGUI famille;
        /// <summary>Le corps de depart du titre.</summary>
        [NonSerialized] private float corpsDuTitre;
        /// <summary>La reduction toleree avant de passer a la ligne.</summary>
        public const float ReductionMaxDuTitre = 0.12f;
        /// <summary>
        /// The title is measured against 99% of its rect width.
        /// </summary>
        private const float MargeDeLaMesure = 0.99f;
        /// <summary>Le vide entre la raison du refus et les actions.</summary>
        public const float AirSousLaRaison = 16f;
        /// <summary>
        /// Captured once, before any shift, so the buttons return to their prefab height when the
        /// reason empties.
        /// </summary>
        [NonSerialized] private bool placeDesBoutonsRelevee;
        [NonSerialized] private float placeDesBoutons;

        [Header("Le prix")]
        public RectTransform cartePrix;
        public Image prixPiece;
        public TextMeshProUGUI prixMontant;
        public TextMeshProUGUI prixUnite;
        /// <summary>Le meme prix en euros. Reste eteint des que le serveur ne sait pas le donner.</summary>
        public TextMeshProUGUI prixEuros;
        public TextMeshProUGUI soldeLigne;
        public TextMeshProUGUI raison;

        [Header("Les actions")]
        public UI2ButtonStyle boutonAnnuler;
        public UI2ButtonStyle boutonConfirmer;
        public UI2ButtonStyle boutonFermer;
        public GameObject glypheAnnuler;
        public GameObject glypheConfirmer;
        public UI2AnneauDAttente attente;
        public UI2AnneauDeFocus anneauDeFocus;

        [Header("La partie trouvée")]
        public RectTransform piluleDePartie;
        public TextMeshProUGUI piluleDePartieTexte;

        [Header("Les monnaies")]
        public Sprite pieceOr;
        public Sprite pieceCristal;

        /// <summary>
        /// Holds the result of o.Copier() from Preparer and is cleared by Oublier. While it is
        /// null, Confirmer and EcartDeCoherence do nothing.
        /// </summary>
        [NonSerialized] private UI2ShopOffer offre;
        /// <summary>
        /// The target creature resolved by UI2Cosmetiques from the caller's creature.
        /// </summary>
        [NonSerialized] private string creatureDOrigine;
        [NonSerialized] private Action<UI2RecuDAchat> apres;
        [NonSerialized] private Action annule;
        [NonSerialized] private Executeur executeur;
        /// <summary>
        /// The recap that was shown. Poser and ReposerLeRecapitulatif replace it, and Confirmer
        /// asks the guard to compare it with a fresh one.
        /// </summary>
        [NonSerialized] private UI2GardeDAchat.Recapitulatif montre;
        /// <summary>
        /// Set on opening and whenever the recap is reposed. Inerte is measured from it.
        /// </summary>
        [NonSerialized] private double ouverteLe;
        /// <summary>
        /// True from dispatch to verdict. It blocks confirm, cancel, close, the toggle and balance
        /// following.
        /// </summary>
        [NonSerialized] private bool enVol;
        /// <summary>
        /// Once set, confirm stays disabled until the next Preparer.
        /// </summary>
        [NonSerialized] private bool decisionPrise;
        /// <summary>
        /// When set, it is displayed in place of the guard's own refusal.
        /// </summary>
        [NonSerialized] private string raisonCourante;
        /// <summary>
        /// Bumped by Preparer, Cleanup and each dispatch. A verdict is applied only if it still
        /// carries the latest value.
        /// </summary>
        [NonSerialized] private int generation;
        /// <summary>
        /// A fresh 32-hex-digit id for each Preparer, handed to the guard with each authorization
        /// request.
        /// </summary>
        [NonSerialized] private string gesteDeLOuverture;
        /// <summary>
        /// The current view: true means the creature wears the item, false means the item alone.
        /// </summary>
        [NonSerialized] private bool surLaCreature;
        /// <summary>
        /// True only when the creature stage is shown and the mini-scene was placed.
        /// </summary>
        [NonSerialized] private bool basculeDisponible;
        /// <summary>
        /// Whether the creature stage is shown for this offer.
        /// </summary>
        [NonSerialized] private bool objetPorte;
        /// <summary>
        /// The running object fade, killed before any new fade and on Cleanup.
        /// </summary>
        [NonSerialized] private Tween fonduDeLaBascule;
        [NonSerialized] private string infobulleVersLaCreature;
        [NonSerialized] private string infobulleVersLObjet;

        public UI2CarteDEffetEnJeu CarteDEffet
        {
            get { return carteDEffet; }
        }

        /// <summary>
        /// When set, Maintenant reads this clock instead of Time.unscaledTimeAsDouble.
        /// </summary>
        public static Func<double> HorlogePourLesBancs;
        /// <summary>
        /// Called with each offer passed to Demander, before the instance checks.
        /// </summary>
        public static Action<UI2ShopOffer, string> DemandePourLesBancs;

        public UI2ShopOffer Offre { get { return offre; } }
        public UI2GardeDAchat.Recapitulatif Recapitulatif { get { return montre; } }
        public bool AchatEnVol { get { return enVol; } }
        /// <summary>
        /// Never null; the empty string means no reason is held.
        /// </summary>
        public string Raison { get { return raisonCourante ?? string.Empty; } }
        /// <summary>
        /// Example: opened at 10.0, the window is inert at 10.3 (gap 0.3 &lt; 0.4) and responsive
        /// from 10.4.
        /// </summary>
        public bool Inerte { get { return Maintenant() - ouverteLe < 0.4f; } }

        public static bool Demander(UI2ShopOffer offre, string creature, Action<UI2RecuDAchat> apres, Action annule = null,
            Executeur executeurDuPointDAchat = null)
        {
            // A null offer is rejected before the observer hook runs.
            if (offre == null) return false;
            if (DemandePourLesBancs != null) DemandePourLesBancs(offre, creature);
            UI2ConfirmationDAchat piece = UI2Menus.Get(CatalogName) as UI2ConfirmationDAchat;
            // Only one confirmation at a time: an already open instance refuses a new request.
            if (piece == null || piece.IsOpen) return false;
            // State is prepared before OpenModal, so it is in place when the menu opens.
            piece.Preparer(offre, creature, apres, annule, executeurDuPointDAchat);
            if (!UI2Menus.OpenModal(CatalogName))
            {
                // On failure, the offer and callbacks are dropped so they are not held by a closed
                // window.
                piece.Oublier();
                return false;
            }
            return true;
        }

        public static bool Disponible { get { return UI2Menus.Has(CatalogName); } }

        public void Preparer(UI2ShopOffer o, string creature, Action<UI2RecuDAchat> fini, Action siAnnule, Executeur e)
        {
            // The bump makes any verdict still coming back from a previous opening stale.
            generation++;
            offre = o != null ? o.Copier() : null;
            creatureDOrigine = UI2Cosmetiques.CreatureCibleDe(creature);
            apres = fini;
            annule = siAnnule;
            executeur = e;
            enVol = false;
            decisionPrise = false;
            raisonCourante = null;
            surLaCreature = false;
            // Starts the inert period, so a press carried over from the previous screen cannot
            // confirm at once.
            ouverteLe = Maintenant();
            gesteDeLOuverture = "confirmation-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Drops only the offer and callbacks. montre and the flags stay until the next Preparer or
        /// Poser.
        /// </summary>
        private void Oublier()
        {
            offre = null;
            apres = null;
            annule = null;
            executeur = null;
        }

        private static double Maintenant()
        {
            return HorlogePourLesBancs != null ? HorlogePourLesBancs() : Time.unscaledTimeAsDouble;
        }

        public override void Init()
        {
            // Buttons and events are wired before the layout, and the inert clock is restarted
            // just before it.
            base.Init();
            Cabler();
            ouverteLe = Maintenant();
            Poser();
            // Confirm gets the initial selection, so Enter or the gamepad acts on it once the
            // inert period ends.
            PoserLaSelection(boutonConfirmer != null ? boutonConfirmer.gameObject : null);
        }

        public override void Cleanup()
        {
            // The bump means a verdict arriving after close is ignored, and its callbacks never
            // run.
            generation++;
            enVol = false;
            // Kills the fade, hides the tooltip, stops the spinner and empties the creature before
            // the callbacks are forgotten.
            fonduDeLaBascule = UI2Motion.TuerLeTween(fonduDeLaBascule);
            MontrerLInfobulleDeLaBascule(false);
            if (attente != null) attente.Demander(false);
            if (creature != null) creature.Vider();
            Oublier();
            base.Cleanup();
        }

        private void Cabler()
        {
            // Cancel and close lead to the same Annuler.
            Lier(Bouton(boutonAnnuler), Annuler);
            Lier(Bouton(boutonFermer), Annuler);
            Lier(Bouton(boutonConfirmer), Confirmer);
            Lier(Bouton(bascule), Basculer);
            // Both event bindings remove before they add, so repeated binding leaves a single
            // handler.
            LierEvenement("UI2Peripherique.Change",
                () => { UI2Peripherique.Change -= SurLAppareil; UI2Peripherique.Change += SurLAppareil; },
                () => { UI2Peripherique.Change -= SurLAppareil; });
            LierEvenement("UI2Matchmaking.Change",
                () => { UI2Matchmaking.Change -= SurLaRecherche; UI2Matchmaking.Change += SurLaRecherche; },
                () => { UI2Matchmaking.Change -= SurLaRecherche; });
            if (anneauDeFocus != null) anneauDeFocus.Eteindre();
        }

        private static Button Bouton(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Button>() : null;
        }

        private void SurLAppareil()
        {
            // this != null guards against a destroyed object still subscribed to the static event.
            if (this != null && isActiveAndEnabled) PoserLesTouches();
        }

        private void SurLaRecherche()
        {
            if (this != null && isActiveAndEnabled) PoserLaPiluleDePartie();
        }

        /// <summary>
        /// Tout se pose d'un coup depuis les seules donnees de l'offre et du serveur.
        /// </summary>
        public void Poser()
        {
            // montre is rebuilt first because price, balances and actions read it. The studio
            // comes before the toggle because it sets basculeDisponible.
            string langue = UI2Strings.CurrentLanguageCode();
            montre = UI2GardeDAchat.De(offre);
            PoserLeTitre(langue);
            PoserLeStudio();
            PoserLaBascule(langue);
            PoserLePrix(langue);
            PoserLesSoldes(langue);
            PoserLesTouches();
            PoserLaPiluleDePartie();
            PoserLesActions();
        }

        /// <summary>Le titre dit quoi acheter; la famille garde le nom de la ligne.</summary>
        private void PoserLeTitre(string langue)
        {
            // offre.Nom in sentence case, used in the title and checked by EcartDeCoherence.
            string nom = offre != null ? UI2CasseDePhrase.EnPhrase(offre.Nom) : string.Empty;
            int rarete;
            if (offre != null && offre.genre == UI2ShopOffer.Genre.Passe)
            {
                // The pass title is split at the first space into a verb and the rest, which is
                // kept unbroken. Example: "Buy the premium pass?" becomes "Buy" + "<nobr>the
                // premium pass?</nobr>", or "Buy\nthe premium pass?" when TenirLeTitre asks for a
                // wrap.
                string gabarit = UI2Strings.Resolve("ui2_achat_titre_passe", langue, "Buy the premium pass?");
                int blanc = gabarit.IndexOf(' ');
                // With no space, or a leading one, the template is written whole and only
                // shrinking is tried.
                if (blanc <= 0)
                {
                    Ecrire(titre, gabarit);
                    TenirLeTitre(string.Empty);
                }
                else
                {
                    string tete = gabarit.Substring(0, blanc);   // le verbe : le premier mot du gabarit
                    string queue = gabarit.Substring(blanc + 1);
                    string ligneDuNom = "<nobr>" + queue + "</nobr>";
                    Ecrire(titre, tete + " " + ligneDuNom);
                    if (TenirLeTitre(ligneDuNom)) Ecrire(titre, tete + "\n" + queue);
                }
            }
            else
            {
                // Example: with "Buy {0}?" the substitution index is 4, so the tail is the nobr
                // name plus "?". A wrap gives "Buy\n" + name + "?", because TrimEnd drops the
                // space before {0}. A template without {0} gives an empty tail, and no wrap
                // happens.
                string gabarit = UI2Strings.Resolve("ui2_achat_titre", langue, "Buy {0}?");
                rarete = offre != null ? offre.Rarete : 0;
                // A rarity of 0 or below adds no colour tags.
                string rouge = rarete > 0 ? "<color=#" + ColorUtility.ToHtmlStringRGB(UI2EtiquetteDeRarete.CouleurDuNom(rarete)) + ">" : string.Empty;
                string fin = rarete > 0 ? "</color>" : string.Empty;
                // On borne la LIGNE du nom, pas le mot.
                string ligneDuNom = "<nobr>" + rouge + nom + fin + "</nobr>";
                Ecrire(titre, UI2Strings.Format("ui2_achat_titre", langue, "Buy {0}?", ligneDuNom));
                int substitution = gabarit.IndexOf("{0}", StringComparison.Ordinal);
                string apres = substitution >= 0 ? ligneDuNom + gabarit.Substring(substitution + 3) : string.Empty;
                if (TenirLeTitre(apres) && substitution >= 0)
                {
                    Ecrire(titre, gabarit.Substring(0, substitution).TrimEnd() + "\n" + rouge + nom + fin + gabarit.Substring(substitution + 3));
                }
            }

            // Read again because the pass branch never sets rarete.
            rarete = offre != null ? offre.Rarete : 0;
            if (etiquette != null)
            {
                bool montree = rarete > 0;
                // The rarity label is shown only for a positive rarity.
                if (etiquette.gameObject.activeSelf != montree) etiquette.gameObject.SetActive(montree);
                if (montree)
                {
                    Ecrire(etiquetteMot, UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rarete), langue, string.Empty));
                    UI2EtiquetteDeRarete.Peindre(etiquette, etiquetteMot, rarete, UI2EtiquetteDeRarete.Variante.Pleine);
                }
            }
            Ecrire(famille, LigneDeFamille(langue));
            if (famille != null && etiquette != null)
                PoserSousLEtiquette(famille.transform.parent as RectTransform, famille, etiquette.rectTransform, 12f);
        }

        /// <summary>
        /// Pose un bloc de texte sous une etiquette, a un air de son glyphe — pas de sa boite.
        /// L'air se calcule sur l'encre de la premiere ligne, lue dans la police.
        /// </summary>
        public static void PoserSousLEtiquette(RectTransform boite, TMP_Text texte, RectTransform etiquette, float air)
        {
            if (boite == null || texte == null || texte.font == null || etiquette == null) return;
            // The label's bottom edge in its parent: y minus height × pivot.y.
            float bordBasDeLEtiquette = etiquette.anchoredPosition.y - etiquette.rect.height * etiquette.pivot.y;
            FaceInfo face = texte.font.faceInfo;
            // Converts font units to pixels. Example: size 20, point size 100 and scale 1 give
            // 0.2.
            float corps = texte.fontSize / face.pointSize * face.scale;
            // Worked: label bottom −50 and air 12 give −62. A cap line of 70 → 14 gives −76.
            // Ascent 90 and descent −25 add 65 × 0.2 × 0.5 = 6.5, so y = −69.5 with zero margins
            // and a 0.5 pivot. The margin and pivot terms shift the box so its line centre lands
            // there.
            float y = bordBasDeLEtiquette - air - face.capLine * corps
                + (face.ascentLine + face.descentLine) * corps * 0.5f
                + (texte.margin.y - texte.margin.w) * 0.5f
                + boite.rect.height * (boite.pivot.y - 0.5f);
            // Written only on change, to avoid marking the layout dirty on every pass.
            if (!Mathf.Approximately(boite.anchoredPosition.y, y)) boite.anchoredPosition = new Vector2(boite.anchoredPosition.x, y);
        }

        /// <summary>
        /// La ligne sous le titre : la famille officielle pour le catalogue, le surtitre pour les
        /// autres offres.
        /// </summary>
        private string LigneDeFamille(string langue)
        {
            // A pass with a title reads "Surtitre · title". Other non-articles show the surtitle,
            // and articles show the catalogue family.
            if (offre == null) return string.Empty;
            if (offre.genre == UI2ShopOffer.Genre.Passe && !string.IsNullOrWhiteSpace(offre.passe.titre))
                return UI2ModeleDeLaBoutique.Capitaliser(offre.Surtitre) + " · " + offre.passe.titre.Trim();
            if (offre.genre != UI2ShopOffer.Genre.Article) return UI2ModeleDeLaBoutique.Capitaliser(offre.Surtitre);
            return UI2ModeleDeLaBoutique.Famille(offre.article, langue);
        }

        /// <summary>Vrai si l'article vit sur la creature, et qu'il a donc un avant/apres.</summary>
        private bool SePorte()
        {
            // True for an article that UI2ModeleDeLaBoutique says toggles onto the creature.
            return offre != null && offre.genre == UI2ShopOffer.Genre.Article &&
                UI2ModeleDeLaBoutique.SeBasculeSurLaCreature(offre.article);
        }

        /// <summary>Vrai tant qu'on ne possède pas encore cette piece de studio.</summary>
        private bool MontreLaPiece()
        {
            // An unowned studio-piece article still gets the 3D treatment even when it is not
            // worn.
            return offre != null && offre.genre == UI2ShopOffer.Genre.Article
                && offre.article.nature == UI2Boutique.NatureDArticle.PieceDeStudio
                && !UI2Boutique.EstPossede(offre.article);
        }

        private void PoserLeStudio()
        {
            // Records the template version, so SuivreLesGabarits redraws only after it changes.
            versionDesGabaritsVue = UI2GabaritsDeCreations.Version;
            bool article = offre != null && offre.genre == UI2ShopOffer.Genre.Article;
            bool creatureDuStudio = SePorte() && creature != null;
            bool repliMisEnScene = false;
            // The effect card is decided first. When it shows, the 2D object is hidden and the
            // reward art is told a clip is playing.
            bool carteDEffet = PoserLaCarteDEffet();
            bool artPose = false;
            if (objet2D != null)
            {
                // A 3D mini-scene is wanted for worn articles and for unowned studio pieces.
                bool sur3d = article && (creatureDuStudio || MontreLaPiece());
                Sprite sprite = offre != null ? offre.visuel : null;
                objet2D.sprite = sprite;
                objet2D.color = Color.white;
                // Only a pass with a sprite is rescaled to the card; everything else gets the
                // prefab size back.
                PoserLaTailleDuVisuel(offre != null && offre.genre == UI2ShopOffer.Genre.Passe && sprite != null);
                objet2D.enabled = sprite != null;
                if (sur3d)
                {
                    string modele = offre.article.reference;
                    // Reports whether the mini-scene could be placed on the fallback for this
                    // reference.
                    repliMisEnScene = UI2MiniScene.PoserSurLeRepli(objet2D, modele, UI2Stubs.ChapeauDuCosmetique(modele));
                }
                else
                {
                    UI2MiniScene.ViderSur(objet2D);
                }
                // The studio-piece art is the last resort: no sprite, a 3D view wanted, and the
                // mini-scene not placed.
                artPose = PoserLArtDeLaRecompense(carteDEffet, sprite == null && sur3d && !repliMisEnScene);
                // The 2D object shows only when no effect card is playing and it has a sprite, a
                // mini-scene or art.
                bool tambour = !carteDEffet && (sprite != null || repliMisEnScene || artPose);
                if (objet2D.gameObject.activeSelf != tambour) objet2D.gameObject.SetActive(tambour);
            }

            if (article && EstUnePieceDeStudio())
            {
                // Le gabarit possede, ou resident.
                creatureDuStudio = creatureDuStudio && repliMisEnScene &&
                    (UI2Boutique.EstPossede(offre.article) || UI2GabaritsDeCreations.GabaritResident(offre.article.reference) != null);
            }
            objetPorte = creatureDuStudio;
            basculeDisponible = creatureDuStudio && repliMisEnScene;
            // Without a toggle, the view falls back to the item alone, so a later offer never
            // opens on the creature.
            if (!basculeDisponible) surLaCreature = false;
            if (creature != null && creature.gameObject.activeSelf != creatureDuStudio) creature.gameObject.SetActive(creatureDuStudio);
            if (creatureDuStudio)
            {
                creature.Poser(creatureDOrigine, UI2TailleCreature.Vedette,
                    UI2ModeleDeLaBoutique.TenueDeLaBascule(creatureDOrigine, offre.article));
                creature.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(creatureDOrigine));
            }
            // Applied without animation, so the first view is right at once.
            MontrerLaVue(false);
        }

        public bool BasculeDisponible { get { return basculeDisponible; } }
        public bool SurLaCreature { get { return surLaCreature; } }

        public void Basculer()
        {
            // Ignored while a purchase is in flight.
            if (!basculeDisponible || enVol) return;
            surLaCreature = !surLaCreature;
            MontrerLaVue(true);
            PoserLEtatDeLaBascule();
        }

        /// <param name="anime">Faux a l'ouverture, pour que la vue soit la bonne du premier coup
        /// sans voir le fondu se faire.</param>
        private void MontrerLaVue(bool anime)
        {
            fonduDeLaBascule = UI2Motion.TuerLeTween(fonduDeLaBascule);
            // Cases: not worn means no creature. Worn without a toggle shows the creature
            // alongside the object at full opacity. Worn with the toggle shows the creature only
            // in creature view, where the object fades to 0.
            bool creatureVisible = objetPorte && (!basculeDisponible || surLaCreature);
            float apres = basculeDisponible && surLaCreature ? 0f : 1f;
            // No animation at opening, without a canvas group, or when the motion regime is not
            // Complet.
            if (!anime || groupeDeLObjet == null || UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                if (groupeDeLObjet != null) groupeDeLObjet.alpha = apres;
                TenirLaRetenue(!creatureVisible);
                return;
            }
            if (creatureVisible)
            {
                // D'abord la creature se libere, puis l'objet s'estompe.
                TenirLaRetenue(false);
                fonduDeLaBascule = Suivre(UI2Mouvement.Preparer(groupeDeLObjet.DOFade(apres, 0.1f).SetEase(Ease.OutQuad),
                    gameObject).OnComplete(() => fonduDeLaBascule = null));
            }
            else
            {
                // Going back to the object, the fade-in takes 0.16 s, and the creature is held
                // only once it ends.
                fonduDeLaBascule = Suivre(UI2Mouvement.Preparer(groupeDeLObjet.DOFade(apres, 0.16f).SetEase(Ease.OutQuart), gameObject).OnComplete(() =>
                {
                    fonduDeLaBascule = null;
                    // La 3D n'est retenue qu'une fois la 2D revenue.
                    TenirLaRetenue(!basculeDisponible || !surLaCreature);
                }));
            }
        }

        private void TenirLaRetenue(bool retenir)
        {
            // Nothing to hold when the creature stage is missing or hidden.
            if (creature == null || !creature.gameObject.activeSelf) return;
            // Outside play mode, a hold is preceded by a release, so Retenir(true) always follows
            // Retenir(false) there.
            if (retenir && !Application.isPlaying) creature.Retenir(false);
            creature.Retenir(retenir);
        }

        private void PoserLaBascule(string langue)
        {
            if (bascule == null) return;
            // Visible seulement s'il y a une 3D a comparer.
            if (bascule.gameObject.activeSelf != basculeDisponible)
                bascule.gameObject.SetActive(basculeDisponible);
            // When hidden, the tooltip is forced off too, so it cannot linger without its button.
            if (!basculeDisponible) { MontrerLInfobulleDeLaBascule(false); return; }

            string nomDeLaCreature = UI2Cosmetiques.NomDeLaCreature(creatureDOrigine);
            Ecrire(basculeMot, UI2Strings.Format("ui2_achat_bascule_sur", langue, "On {0}", nomDeLaCreature));
            // Both tooltip texts are prepared here. PoserLEtatDeLaBascule shows the one for the
            // opposite view.
            infobulleVersLaCreature = UI2Strings.Format("ui2_vitrine_porte_par", langue, "Worn by {0}", nomDeLaCreature);
            infobulleVersLObjet = UI2Strings.Resolve("ui2_achat_bascule_objet_seul", langue, "See the item alone");
            PoserLEtatDeLaBascule();
        }

        private void PoserLEtatDeLaBascule()
        {
            if (bascule == null || !basculeDisponible) return;
            if (basculeSurface != null)
            {
                UI2Surface.Preset voulu = surLaCreature
                    ? UI2Surface.Preset.ChipPeint : UI2Surface.Preset.ChipPeint;
                if (basculeSurface.preset != voulu) basculeSurface.PoserLePreset(voulu, true);
            }
            // Active: the premium colour, with a hover 20% of the way to white. Idle: 0.96 grey,
            // with a white hover.
            UI2TeinteDeFond teinte = bascule.GetComponent<UI2TeinteDeFond>();
            if (teinte != null)
            {
                // Actif, le bouton prend la teinte premium et s'eclaircit au survol.
                Color repos = surLaCreature ? TeinteDeLaBasculeActive : new Color(0.96f, 0.96f, 0.96f, 1f);
                Color survol = surLaCreature ? Color.Lerp(repos, Color.white, 0.2f) : Color.white;
                // Background and button refresh happen only when a colour actually changes.
                if (teinte.repos != repos || teinte.survol != survol)
                {
                    teinte.repos = repos;
                    teinte.survol = survol;
                    Image fond = basculeSurface != null ? basculeSurface.GetComponent<Image>() : null;
                    if (fond != null) fond.color = repos;
                    UI2BoutonClair clair = bascule.GetComponent<UI2BoutonClair>();
                    if (clair != null) clair.Rafraichir();
                }
            }
            Ecrire(infobulleBasculeTexte, surLaCreature ? infobulleVersLObjet : infobulleVersLaCreature);
            // The tooltip text just changed, so its width is refitted.
            TenirLesLargeursDeLaBascule();
        }

        /// <summary>
        /// La largeur de la bascule et de son infobulle se lit sur les largeurs preferees de leurs
        /// enfants visibles.
        /// </summary>
        private void TenirLesLargeursDeLaBascule()
        {
            // Example: visible children 20 and 60 wide, spacing 8 and padding 12 give 80 + 8 + 12
            // = 100. Offsets +10 and −10 add 20, so the toggle is 120 wide.
            RectTransform rangee = bascule != null ? bascule.transform.Find("Contenu") as RectTransform : null;
            if (rangee != null)
            {
                HorizontalLayoutGroup ligne = rangee.GetComponent<HorizontalLayoutGroup>();
                float mots = 0f;
                int visibles = 0;
                // Hidden children, such as the glyph or key not in use, do not count.
                for (int i = 0; i < rangee.childCount; i++)
                {
                    RectTransform fils = rangee.GetChild(i) as RectTransform;
                    if (fils == null || !fils.gameObject.activeSelf) continue;
                    mots += LayoutUtility.GetPreferredWidth(fils);
                    visibles++;
                }
                float entredeux = ligne != null ? ligne.spacing * Mathf.Max(0, visibles - 1) + ligne.padding.horizontal : 0f;
                float marges = rangee.offsetMin.x - rangee.offsetMax.x; // son retrait sur chaque bord
                float voulu = Mathf.Ceil(mots + entredeux + marges);
                RectTransform legende = (RectTransform)bascule.transform;
                if (!Mathf.Approximately(legende.sizeDelta.x, voulu))
                    legende.sizeDelta = new Vector2(voulu, legende.sizeDelta.y);
            }
            if (infobulleBascule != null && infobulleBasculeTexte != null && margeDeLInfobulleDeLaBascule > 0f)
            {
                // Example: a 10 margin around 87.4 of text gives ceil(107.4) = 108.
                float voulue = Mathf.Ceil(2f * margeDeLInfobulleDeLaBascule
                    + infobulleBasculeTexte.GetPreferredValues(infobulleBasculeTexte.text).x);
                if (!Mathf.Approximately(infobulleBascule.sizeDelta.x, voulue))
                    infobulleBascule.sizeDelta = new Vector2(voulue, infobulleBascule.sizeDelta.y);
            }
        }

        /// <summary>
        /// Montree au survol ou au focus seulement.
        /// </summary>
        public void MontrerLInfobulleDeLaBascule(bool montrer)
        {
            if (infobulleBasculeGroupe == null) return;
            // Never shown without a toggle or with empty text, whatever the caller asks.
            montrer = montrer && basculeDisponible && infobulleBasculeTexte != null &&
                !string.IsNullOrEmpty(infobulleBasculeTexte.text);
            float voulu = montrer ? 1f : 0f;
            if (!Mathf.Approximately(infobulleBasculeGroupe.alpha, voulu)) infobulleBasculeGroupe.alpha = voulu;
        }

        /// <summary>
        /// Ce que la carte montre contre ce que l'offre dit : le titre, le prix, le studio par son
        /// nom, le clip de l'effet filme, l'art de la recompense et la tenue portee a la bascule.
        /// Null quand rien ne ment, ou quand il n'y a pas d'offre.
        /// </summary>
        public string EcartDeCoherence()
        {
            // Checks run in order (title, price, 3D piece, clip, art, outfit), and the first
            // mismatch found is returned.
            if (offre == null) return null;
            string langue = UI2Strings.CurrentLanguageCode();
            string nom = UI2CasseDePhrase.EnPhrase(offre.Nom);
            // The name must appear verbatim in the title, and an empty name also counts as a
            // mismatch.
            if (titre != null && (string.IsNullOrEmpty(nom) || titre.text.IndexOf(nom, StringComparison.Ordinal) < 0))
                return "titre « " + titre.text + " » sans le nom « " + nom + " »";
            // Formatted exactly as PoserLePrix does, so any difference means the label is out of
            // date.
            string prix = UI2TauxDAffichage.Nombre(Math.Max(0, montre.prix), langue);
            if (prixMontant != null && !string.Equals(prixMontant.text, prix, StringComparison.Ordinal))
                return "prix « " + prixMontant.text + " » au lieu de « " + prix + " »";
            // Offers that are not articles stop after the price.
            if (offre.genre != UI2ShopOffer.Genre.Article) return null;
            string attendu = offre.article.reference;
            UI2MiniScene scene = objet2D != null ? objet2D.GetComponentInChildren<UI2MiniScene>(true) : null;
            if (scene != null && !string.IsNullOrEmpty(scene.Piece) && !string.Equals(scene.Piece, attendu, StringComparison.Ordinal))
                return "objet « " + scene.Piece + " » montré pour « " + attendu + " »";
            // The clip is checked before the art; the first non-null result wins.
            string clipOuArt = EcartDuClip() ?? EcartDeLArt();
            if (clipOuArt != null) return clipOuArt;
            if (basculeDisponible && creature != null)
            {
                UI2Tenue habille = UI2ModeleDeLaBoutique.TenueDeLaBascule(creatureDOrigine, offre.article);
                // Checked only while the toggle is offered, against the same outfit PoserLeStudio
                // put on.
                if (!creature.TenuePosee.Equals(habille))
                    return "créature habillée de « " + creature.TenuePosee + " » au lieu de « " + habille + " »";
            }
            return null;
        }

        /// <summary>Le visuel d'un passe se met a l'echelle de la carte.</summary>
        private void PoserLaTailleDuVisuel(bool passe)
        {
            RectTransform rt = objet2D.rectTransform;
            // The first call records the prefab size that the other cases restore.
            if (!objet2DConnu) { tailleDeLObjet2D = rt.sizeDelta; objet2DConnu = true; }
            float haute = carte != null ? carte.rect.height : 0f;
            // Not a pass, or a card not laid out yet (height 0), means the prefab size is
            // restored.
            if (!passe || haute <= 0f) { rt.sizeDelta = tailleDeLObjet2D; return; }

            // Example: a card 890 high gives 890 × 0.42 / 0.89 = 420, a square 420 × 420.
            float taille = haute * 0.42f / 0.89f;
            rt.sizeDelta = new Vector2(taille, taille);
        }

        private void PoserLePrix(string langue)
        {
            bool credits = montre.EnCredits;
            if (prixPiece != null)
            {
                // Credits use the crystal sprite, coins the gold one. A missing sprite hides the
                // icon.
                prixPiece.sprite = credits ? pieceCristal : pieceOr;
                prixPiece.enabled = prixPiece.sprite != null;
            }
            // A negative price is shown as 0.
            Ecrire(prixMontant, UI2TauxDAffichage.Nombre(Math.Max(0, montre.prix), langue));
            Ecrire(prixUnite, credits ? UI2Strings.Resolve("ui2_achat_unite_credits", langue, "credits")
                                     : UI2Strings.Resolve("ui2_achat_unite_pieces", langue, "Coins"));
            // L'unité reste collée au chiffre.
            RectTransform rangee = prixMontant != null ? prixMontant.rectTransform.parent as RectTransform : null;
            RectTransform colonne = prixUnite != null ? prixUnite.rectTransform.parent as RectTransform : null;
            if (rangee != null && colonne != null)
            {
                float montant = prixMontant.GetPreferredValues(prixMontant.text).x;
                // Example: an amount 60 wide at size 40 puts the unit column at row x + 60 + 12.
                colonne.anchoredPosition = new Vector2(rangee.anchoredPosition.x + montant + prixMontant.fontSize * 0.3f, colonne.anchoredPosition.y);
            }
            // La depense en credits s'annonce aussi en euros quand le serveur les donne.
            string conversion = credits && montre.centimesDuPrix >= 0
                ? UI2Strings.Format("ui2_achat_soit", langue, "i.e. {0}", UI2TauxDAffichage.Euros(montre.centimesDuPrix, langue))
                : string.Empty;
            Ecrire(prixEuros, conversion);
            Allumer(prixEuros, conversion.Length > 0);
        }

        /// <summary>
        /// Tient le titre dans sa largeur : une petite reduction du corps d'abord, puis, si la
        /// ligne du nom ne tient toujours pas, un corps borne par CorpsMinDuTitre. Vrai quand il
        /// faut passer le nom a la ligne.
        /// </summary>
        private bool TenirLeTitre(string ligneDuNom)
        {
            if (titre == null) return false;
            // On remet le corps de depart avant de mesurer.
            if (corpsDuTitre <= 0f) corpsDuTitre = titre.fontSize;
            // Resetting to the starting size first keeps repeated calls from compounding the
            // shrink.
            titre.fontSize = corpsDuTitre;
            float dispo = titre.rectTransform.rect.width * MargeDeLaMesure;
            // A rect that is not laid out yet measures nothing, so the title is left as it is.
            if (dispo <= 1f) return false;   // pas encore dimensionne : on ne mesure pas du vide
            float largeur = titre.GetPreferredValues(titre.text, float.PositiveInfinity, float.PositiveInfinity).x;
            if (largeur <= dispo) return false;
            // Example: 495 available and 540 measured give 0.917, within the 0.12 tolerance, so
            // the size is scaled and there is no wrap.
            float scale = dispo / largeur;
            if (scale >= 1f - ReductionMaxDuTitre) { titre.fontSize = corpsDuTitre * scale; return false; }

            // Beyond tolerance, only the name line is measured. If it fits alone, the starting
            // size stays and false is returned.
            float sansMot = string.IsNullOrEmpty(ligneDuNom)
                ? 0f : titre.GetPreferredValues(ligneDuNom, float.PositiveInfinity, float.PositiveInfinity).x;
            if (sansMot <= dispo) return false;
            // Example: size 30 and a 550 name line give 27, no wrap. A 900 line gives 16.5, below
            // the floor of 18, so 18 is set and a wrap is asked for.
            float voulu = corpsDuTitre * dispo / sansMot;
            titre.fontSize = Mathf.Max(CorpsMinDuTitre, voulu);
            return voulu < CorpsMinDuTitre;
        }

        /// <summary>
        /// Le sol de la reduction du titre, jamais au-dessus du corps de depart.
        /// </summary>
        public float CorpsMinDuTitre
        {
            get
            {
                // The floor is 21 in the compact variant and 18 otherwise. A smaller starting size
                // becomes the floor itself, e.g. 16.
                float sol = UI2VarianteCompacte.EstUneVariante(this) ? 21f : 18f;
                return corpsDuTitre > 0f ? Mathf.Min(sol, corpsDuTitre) : sol;
            }
        }

        private void PoserLesSoldes(string langue)
        {
            bool credits = montre.EnCredits;
            // Un solde non lu montre la marque partagee.
            string moiCol = UI2EtatVisible.MarqueDe("wallet");
            // An unread balance shows the shared wallet mark for both before and after; after is
            // never shown below 0.
            string avant = montre.soldeNonLu ? moiCol : UI2TauxDAffichage.Nombre(montre.soldeAvant, langue);
            string apres = montre.soldeNonLu ? moiCol : UI2TauxDAffichage.Nombre(Math.Max(0, montre.soldeApres), langue);
            Ecrire(soldeLigne, credits
                ? UI2Strings.Format("ui2_achat_solde_credits", langue, "Your credits: {0} → {1}", avant, apres)
                : UI2Strings.Format("ui2_achat_solde_pieces", langue, "Your Coins: {0} → {1}", avant, apres));
        }

        /// <summary>
        /// L'air sous la raison du refus : les actions descendent sous le texte de la raison,
        /// seulement quand elles partagent le parent de la raison et sont ancrees par le haut.
        /// </summary>
        private void TenirLAirSousLaRaison(string texte)
        {
            // The reason's container and the confirm button must share a parent and both pivot at
            // the top, or nothing moves.
            RectTransform rayon = raison != null ? raison.rectTransform.parent as RectTransform : null;
            RectTransform actionsBasses = boutonConfirmer != null ? boutonConfirmer.transform as RectTransform : null;
            RectTransform annuler = boutonAnnuler != null ? boutonAnnuler.transform as RectTransform : null;
            if (rayon == null || actionsBasses == null
                || actionsBasses.parent != rayon.parent
                || !Mathf.Approximately(rayon.pivot.y, 1f)
                || !Mathf.Approximately(actionsBasses.pivot.y, 1f))
                return;
            if (!placeDesBoutonsRelevee) { placeDesBoutonsRelevee = true; placeDesBoutons = actionsBasses.anchoredPosition.y; }
            float voulu = placeDesBoutons;
            if (!string.IsNullOrEmpty(texte))
            {
                // Example: container at −200, reason 40 high and 16 air give −256. Buttons
                // originally at −240 move down to −256; buttons at −300 stay.
                float hauteur = raison.GetPreferredValues(texte, raison.rectTransform.rect.width, float.PositiveInfinity).y;
                voulu = Mathf.Min(placeDesBoutons, rayon.anchoredPosition.y - hauteur - AirSousLaRaison);
            }
            actionsBasses.anchoredPosition = new Vector2(actionsBasses.anchoredPosition.x, voulu);
            // Cancel follows only when it shares that parent and pivot.
            if (annuler != null && annuler.parent == actionsBasses.parent && Mathf.Approximately(annuler.pivot.y, 1f))
                annuler.anchoredPosition = new Vector2(annuler.anchoredPosition.x, voulu);
        }

        private void PoserLesActions()
        {
            // The guard's refusal is computed fresh; the displayed text prefers raisonCourante.
            string refus = UI2GardeDAchat.Juger(montre);
            string refusAffiche = raisonCourante ?? refus;
            if (raison != null)
            {
                string texte = string.IsNullOrEmpty(refusAffiche) ? string.Empty : TexteDeLaRaison(refusAffiche);
                Ecrire(raison, texte);
                raison.color = UI2Clair.DangerTexte;
                Allumer(raison, texte.Length > 0);
                TenirLAirSousLaRaison(texte);
            }
            // Only the guard's refusal disables confirm. A held reason alone leaves it usable
            // unless a decision was taken.
            if (boutonConfirmer != null) boutonConfirmer.SetUsable(refus == null && !enVol && !decisionPrise);
            // Cancel and close are blocked only while a purchase is in flight.
            if (boutonAnnuler != null) boutonAnnuler.SetUsable(!enVol);
            if (boutonFermer != null) boutonFermer.SetUsable(!enVol);
            if (attente != null) attente.Demander(enVol);
        }

        /// <summary>Le texte d'un code de raison, dans la langue du joueur.</summary>
        public static string TexteDeLaRaison(string raison)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string terme = UI2GardeDAchat.TermeDeRaison(raison);
            // A known term is localized, with the code itself as the fallback. Other codes go to
            // UI2Capabilities.
            return terme != null ? UI2Strings.Resolve(terme, langue, raison) : UI2Capabilities.ReasonText(raison);
        }

        public void PoserLesTouches()
        {
            // Gamepad glyphs and the keyboard key are shown by device, and the toggle width is
            // refitted to what is visible.
            bool manette = UI2Peripherique.Courant == UI2Peripherique.Genre.Manette;
            Allumer(glypheAnnuler, manette);
            Allumer(glypheConfirmer, manette);
            Allumer(glypheBascule, manette);
            Allumer(toucheBascule, UI2Peripherique.Courant == UI2Peripherique.Genre.ClavierSouris);
            TenirLesLargeursDeLaBascule();
        }

        private void PoserLaPiluleDePartie()
        {
            // The pill shows only while a match is found or ready.
            bool visible = UI2Matchmaking.Courant == UI2Matchmaking.Etat.MatchTrouve ||
                UI2Matchmaking.Courant == UI2Matchmaking.Etat.MatchPret;
            if (piluleDePartie != null && piluleDePartie.gameObject.activeSelf != visible)
                piluleDePartie.gameObject.SetActive(visible);
            if (visible)
                Ecrire(piluleDePartieTexte, UI2Strings.Resolve("ui2_achat_partie_trouvee",
                    UI2Strings.CurrentLanguageCode(), "Match found · finish your purchase"));
        }

        public void Confirmer()
        {
            // Ignored with no offer, in flight, after a decision, while inert, or when another
            // menu is on top.
            if (offre == null || enVol || decisionPrise || Inerte || !IsTopMenu()) return;

            // L'offre est copiee et relue : l'achat part du catalogue actuel.
            UI2ShopOffer courante = offre.Copier();
            // An offer that no longer reads back from the catalogue is refused as expired, without
            // closing.
            if (!courante.Relire()) { Refuser("boutique_article_expire"); return; }
            string refus;
            // The guard compares the recap that was shown with a fresh one built from the re-read
            // copy.
            UI2GardeDAchat.Autorisation autorisation = UI2GardeDAchat.Autoriser(
                montre, UI2GardeDAchat.De(courante), Maintenant(), gesteDeLOuverture, out refus);
            if (autorisation == null)
            {
                if (refus == "achat_solde_change")
                {
                    // Le solde a bouge : le recapitulatif est relu maintenant.
                    ReposerLeRecapitulatif(UI2GardeDAchat.De(offre));
                    return;
                }
                if (refus == "boutique_prix_change")
                {
                    // Le prix a bouge : rien n'a ete pris, on ferme en le disant.
                    FermerSurUnPrixChange(refus);
                    return;
                }
                Refuser(refus);
                return;
            }

            // The buttons are locked before dispatch, so a second press cannot send the purchase
            // twice.
            enVol = true;
            raisonCourante = null;
            PoserLesActions();
            // This dispatch gets its own token. Cleanup, Preparer or another dispatch bump
            // generation and make this verdict stale.
            int tour = ++generation;
            Executeur pour = executeur ?? ExecuteurParDefaut;
            Debug.Log("[BBBUI2] UI2_CONFIRMATION_ACHAT achat offre=" + courante.Clef + " monnaie=" +
                courante.Monnaie + " prix=" + courante.Prix);
            pour(autorisation, courante, verdict =>
            {
                // this == null catches a destroyed screen.
                if (this == null || tour != generation) return;
                Recevoir(autorisation, courante, verdict);
            });
        }

        /// <summary>
        /// Le prix a bouge : la fenetre se ferme et le dit. La sortie n'est jamais « annulee » au
        /// sens d'un achat reussi — rien n'a ete pris. Si la fenetre n'est pas au premier plan,
        /// la raison reste affichee.
        /// </summary>
        private void FermerSurUnPrixChange(string raison)
        {
            // When not on top, it cannot close itself: the reason stays shown and confirm is
            // locked.
            if (!IsTopMenu())
            {
                raisonCourante = raison;
                decisionPrise = true;
                PoserLesActions();
                return;
            }
            // The cancel callback is captured before Oublier clears it, and it runs only after the
            // window closes.
            Action annuleRendu = annule;
            decisionPrise = true;
            Oublier();
            UI2Menus.CloseTop();
            UI2Toasts.MontrerQuandLaPileSePose(
                UI2Toast.Type.Info, TexteDeLaRaison(raison), null);
            if (annuleRendu != null) annuleRendu();
        }

        private void Refuser(string code)
        {
            // Only displays the reason. Confirm stays usable unless the guard itself refuses.
            raisonCourante = code;
            PoserLesActions();
        }

        /// <summary>
        /// Compare le solde du serveur a celui qui est montre, et repose le recapitulatif s'il a
        /// bouge. Vrai quand il a ete repose.
        /// </summary>
        public bool SuivreLeSolde()
        {
            if (offre == null || enVol) return false;
            // The balance note lives through the inert period that follows a repose, then clears
            // on the next pass.
            if (raisonCourante == "achat_solde_change" && !Inerte)
            {
                raisonCourante = null;
                PoserLesActions();
            }
            // A balance that becomes readable, or unreadable, also counts as a change.
            bool soldeNonLu = !UI2EtatVisible.DonneeAffichable("wallet");
            // Compared with the balance of the offer's own currency that was shown.
            if (UI2Boutique.Solde(offre.Monnaie) == montre.soldeAvant && soldeNonLu == montre.soldeNonLu) return false;
            ReposerLeRecapitulatif(UI2GardeDAchat.De(offre));
            return true;
        }

        private void ReposerLeRecapitulatif(UI2GardeDAchat.Recapitulatif courant)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            montre = courant;
            // Restarting the inert clock keeps a press made just as the figures change from
            // confirming.
            ouverteLe = Maintenant();
            // Une décision déjà prise reste la raison de la boîte.
            if (!decisionPrise && (raisonCourante == null || UI2GardeDAchat.TermeDeRaison(raisonCourante) != null))
                raisonCourante = UI2GardeDAchat.Juger(montre) == null ? "achat_solde_change" : null;
            PoserLePrix(langue);
            PoserLesSoldes(langue);
            PoserLesActions();
        }

        private void Recevoir(UI2GardeDAchat.Autorisation autorisation, UI2ShopOffer achetee, UI2Boutique.VerdictDAchat verdict)
        {
            // Cleared first, so every branch below leaves the buttons usable again.
            enVol = false;
            // Le prix a bouge cote serveur : rien n'a ete pris, on ferme sur le prix relu.
            if (!verdict.reussi && (verdict.raison == "boutique_prix_change"
                || verdict.raison == "set_price_changed"))
            {
                Debug.Log("[BBBUI2] UI2_CONFIRMATION_ACHAT refus offre=" + achetee.Clef +
                    " raison=" + verdict.raison + " consequence=fermee-sur-le-prix-relu");
                FermerSurUnPrixChange(verdict.raison);
                return;
            }

            if (!verdict.reussi)
            {
                Debug.Log("[BBBUI2] UI2_CONFIRMATION_ACHAT refus offre=" + achetee.Clef + " raison=" + verdict.raison + " retentable=" + verdict.retentable);
                // An empty reason is shown as expired. A non-retriable refusal locks confirm for
                // this opening.
                raisonCourante = string.IsNullOrEmpty(verdict.raison) ? "boutique_article_expire" : verdict.raison;
                decisionPrise = !verdict.retentable;
                PoserLesActions();
                return;
            }

            decisionPrise = true;
            UI2RecuDAchat recu = UI2RecuDAchat.DuVerdict(autorisation, achetee, verdict, creatureDOrigine);
            // The success callback is captured before Oublier and handed to Celebrer after the
            // close.
            Action<UI2RecuDAchat> suite = apres;
            Oublier();
            // Closes only if the window is still open.
            if (IsOpen) UI2Menus.CloseTop();
            Celebrer(recu, suite);
        }

        /// <summary>
        /// Le rituel de l'achat : un achat rejoue, un jeton ou un passe ne disent qu'un toast;
        /// les articles passent par la file des moments, et la suite vient apres.
        /// </summary>
        public static void Celebrer(UI2RecuDAchat recu, Action<UI2RecuDAchat> suite)
        {
            if (recu == null) return;
            // Every branch ends by running suite once with the receipt, if a callback was given.
            Action apresRouter = () =>
            {
                if (suite != null) suite(recu);
            };
            // A replayed purchase, a token and a pass each get only a toast.
            if (recu.rejoue)
            {
                UI2Toasts.MontrerQuandLaPileSePose(UI2Toast.Type.Info,
                    UI2Strings.Resolve("ui2_boutique_achat_retrouve", UI2Strings.CurrentLanguageCode(),
                        "Purchase already confirmed."), null);
                apresRouter();
                return;
            }
            if (recu.offre != null && recu.offre.genre == UI2ShopOffer.Genre.Jeton)
            {
                UI2Toasts.MontrerQuandLaPileSePose(UI2Toast.Type.Info,
                    UI2Strings.Format("ui2_boutique_jeton_ajoute", UI2Strings.CurrentLanguageCode(),
                        "{0} token added.", recu.offre.Nom), null);
                apresRouter();
                return;
            }
            if (recu.offre != null && recu.offre.genre == UI2ShopOffer.Genre.Passe)
            {
                UI2Toasts.MontrerQuandLaPileSePose(UI2Toast.Type.Info,
                    UI2Strings.Resolve("ui2_boutique_passe_active", UI2Strings.CurrentLanguageCode(),
                        "Premium pass activated."), null);
                apresRouter();
                return;
            }
            // AjouterLAchat rend zero s'il n'y a rien a montrer : la suite vient alors tout de suite.
            if (UI2FileDesMoments.AjouterLAchat(recu) == 0 || !UI2MomentDeRecompenseScreen.OuvrirLaFile(apresRouter))
                apresRouter();
        }

        public void Annuler()
        {
            // Refused in flight and when another menu is on top.
            if (enVol || !IsTopMenu()) return;
            // The callback is captured before Oublier, and it runs after the window has closed.
            Action annuleRendu = annule;
            decisionPrise = true;
            Oublier();
            UI2Menus.CloseTop();
            if (annuleRendu != null) annuleRendu();
        }

        public static void ExecuteurParDefaut(UI2GardeDAchat.Autorisation autorisation, UI2ShopOffer offre, Action<UI2Boutique.VerdictDAchat> fini)
        {
            // Without an authorization or an offer, the refusal is reported as expired and not
            // retriable.
            if (autorisation == null || offre == null)
            {
                Rendre(fini, UI2Boutique.VerdictDAchat.Refus("boutique_article_expire", false));
                return;
            }
            switch (offre.genre)
            {
                case UI2ShopOffer.Genre.Article:
                    UI2Boutique.DemanderLAchat(autorisation, offre.article, fini);
                    break;
                case UI2ShopOffer.Genre.Passe:
                    // The pass verdict is converted to a shop verdict: success with an empty
                    // string, or a refusal keeping its reason and retry flag.
                    UI2Progression.DemanderLAchatDuPasse(autorisation, v => Rendre(fini,
                        v.reussi ? UI2Boutique.VerdictDAchat.Succes(string.Empty, v.rejoue)
                                 : UI2Boutique.VerdictDAchat.Refus(v.raison, v.retentable)));
                    break;
                case UI2ShopOffer.Genre.Jeton:
                    // A token is bought through an article built from its product and jetonEnBaps.
                    UI2Boutique.Article jeton = UI2Boutique.ArticleDuJeton(offre.produit, offre.jetonEnBaps);
                    UI2Boutique.DemanderLAchat(autorisation, jeton, fini);
                    break;
                default:
                    Rendre(fini, UI2Boutique.VerdictDAchat.Refus("boutique_article_expire", false));
                    break;
            }
        }

        private static void Rendre(Action<UI2Boutique.VerdictDAchat> fini, UI2Boutique.VerdictDAchat verdict)
        {
            // Tolerates a null callback.
            if (fini != null) fini(verdict);
        }

        private void Update()
        {
            // Runs only in play mode, while open and on top. A covered window neither polls nor
            // takes input.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            SuivreLeSolde();
            SuivreLesGabarits();
            LireLesEntrees();
            SuivreLeFocus();
        }

        /// <summary>
        /// Repose le studio quand les gabarits changent pendant qu'on attend celui d'une piece.
        /// </summary>
        public void SuivreLesGabarits()
        {
            // Redraws once per version change, and only while an unowned studio piece still waits
            // for its template.
            if (versionDesGabaritsVue == UI2GabaritsDeCreations.Version || !AttendSonGabarit()) return;
            PoserLeStudio();
            PoserLaBascule(UI2Strings.CurrentLanguageCode());
            // The studio may turn the toggle on or off, so its label, state and key glyphs are
            // redone.
            PoserLesTouches();
        }

        private void LireLesEntrees()
        {
            // The keyboard is ignored while a text field is being typed in.
            Keyboard clavier = UneSaisieDeTexteALaMain() ? null : Keyboard.current; // pas de raccourci sous une frappe
            Gamepad manette = Gamepad.current;
            UI2RaccourcisDeLaBoutique.Appuis appuis = default(UI2RaccourcisDeLaBoutique.Appuis);
            bool retour = ReadCancelDown();
            if (clavier != null)
            {
                appuis.entree = clavier.enterKey.wasPressedThisFrame || clavier.numpadEnterKey.wasPressedThisFrame;
                // Escape and B count only when the shared cancel read reports a press this frame.
                appuis.echap = retour && clavier.escapeKey.wasPressedThisFrame;
                // V : la voie clavier de la bascule.
                appuis.toucheV = clavier.vKey.wasPressedThisFrame;
            }
            if (manette != null)
            {
                appuis.x = manette.buttonWest.wasPressedThisFrame;
                appuis.y = manette.buttonNorth.wasPressedThisFrame;
                appuis.b = retour && manette.buttonEast.wasPressedThisFrame;
            }
            // Le retour annule d'ou qu'il vienne.
            if (retour && !appuis.echap && !appuis.b) appuis.echap = true;

            GameObject selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            bool surAnnuler = boutonAnnuler != null && selection == boutonAnnuler.gameObject;
            bool surBascule = bascule != null && selection == bascule.gameObject;
            // UI2RaccourcisDeLaBoutique picks one gesture from the presses, the inert and flight
            // flags, and the current selection.
            switch (UI2RaccourcisDeLaBoutique.DeLaConfirmation(appuis, Inerte, enVol, surAnnuler, basculeDisponible, surBascule))
            {
                case UI2RaccourcisDeLaBoutique.Geste.BasculerLaVue:
                    Basculer();
                    break;
                case UI2RaccourcisDeLaBoutique.Geste.Annuler:
                    // The return is claimed before Annuler closes the window.
                    if (retour) PrendreLeRetour(); // au Cleanup ce serait trop tard
                    Annuler();
                    break;
                case UI2RaccourcisDeLaBoutique.Geste.Confirmer:
                    Confirmer();
                    break;
            }
        }

        /// <summary>
        /// L'infobulle et l'anneau de focus suivent la selection des boutons, mais seulement s'il y a
        /// un focus visible; le curseur montre l'infobulle des qu'il survole le bouton.
        /// </summary>
        private void SuivreLeFocus()
        {
            if (anneauDeFocus == null) return;
            GameObject selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // The tooltip shows on hover, or when the toggle is selected with a visible focus.
            MontrerLInfobulleDeLaBascule(bascule != null &&
                (bascule.IsHovered || (UI2Peripherique.FocusVisible && selection == bascule.gameObject)));
            // The ring turns off when focus is not visible or the selection lies outside this
            // window.
            if (!UI2Peripherique.FocusVisible || selection == null || !selection.transform.IsChildOf(transform))
            {
                anneauDeFocus.Eteindre();
                return;
            }
            RectTransform cible = (RectTransform)selection.transform;
            // The ring is re-targeted only on change, with a corner radius of half the selected
            // height.
            if (anneauDeFocus.cible != cible) anneauDeFocus.Entourer(cible, cible.rect.height * 0.5f);
        }

        private static void PoserLaSelection(GameObject cible)
        {
            // Selection is set only in play mode with an EventSystem present.
            if (cible != null && EventSystem.current != null && Application.isPlaying)
                EventSystem.current.SetSelectedGameObject(cible);
        }

        /// <summary>N'ecrit que si le texte change.</summary>
        private static void Ecrire(TextMeshProUGUI texte, string valeur)
        {
            // A null value is written as the empty string.
            if (texte != null && texte.text != valeur) texte.text = valeur ?? string.Empty;
        }

        private static void Allumer(Component c, bool actif)
        {
            // Toggles active state only when it differs, and tolerates a null component.
            if (c != null && c.gameObject.activeSelf != actif) c.gameObject.SetActive(actif);
        }

        private static void Allumer(GameObject go, bool actif)
        {
            if (go != null && go.activeSelf != actif) go.SetActive(actif);
        }
        /// <summary>
        /// Starts at int.MinValue until PoserLeStudio records the first template version.
        /// </summary>
        [NonSerialized]
        private int versionDesGabaritsVue = int.MinValue;
    }
}
