/*
 * Shows a queue of reward moments one at a time, each played along an animated timeline, and
 * switches to a summary page once two have been shown from a queue of at least three. OuvrirLaFile
 * stores a static completion callback and counters, then opens the menu; Init wires buttons and
 * input buses and calls MontrerLaTete, which peeks at the queue head and poses either that moment,
 * the summary, or finishes. Poser fills texts, subject, actions, balances and input hints, then
 * restarts the timeline. Each frame Update advances time through PoserAuTemps, which drives every
 * visual from the timeline state and arms the actions at its end. Suivant removes the head and
 * loops, Fermer drains the queue, and Finir clears the static callback before closing the top menu
 * and running it, so a later OuvrirLaFile replaces any stored callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écran qui présente une récompense (P-01) et le résumé qui groupe les
    /// suivantes d'un même retour (P-10).
    /// </summary>
    public sealed class UI2MomentDeRecompenseScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>Les familles d'objets de carte, cherchées dans le catalogue des récompenses.</summary>
        private static readonly string[] FamillesDeCarte =
            { "icon", "frame", "banner", "title", "medal" };

        /// <summary>Carte d'effet jouable du moment, ou <c>null</c>.</summary>
        [NonSerialized] private UI2CarteDEffetEnJeu carteDEffet;
        /// <summary>
        /// Guards LierLeChangementDeLaCarte so the card-change binding is registered once per
        /// instance.
        /// </summary>
        [NonSerialized] private bool changementDeLaCarteLie;
        /// <summary>
        /// The moment last given to PoserLaCarteDEffet; PoserLArtDuMoment paints from it, so the
        /// static fallback started by a card change repaints the moment the card was showing.
        /// </summary>
        [NonSerialized] private UI2Moment momentDeLArt;

        /// <summary>
        /// Key checked with UI2Menus.Has and used by UI2Menus.Open in OuvrirLaFile.
        /// </summary>
        public const string CatalogName = "UI2MomentDeRecompenseScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2MomentDeRecompenseScreen";
        /// <summary>
        /// Same text as the marker that Poser writes at the start of its log line.
        /// </summary>
        public const string PoseTag = "UI2_MOMENT_POSE";

        [Header("La scène")]
        public UI2DioramaDeVitrine studio;
        /// <summary>
        /// Scaled every frame by the timeline's camera value in PoserAuTemps.
        /// </summary>
        public RectTransform plateau;
        /// <summary>
        /// Flash image whose alpha is set from the timeline and which is deactivated once that
        /// alpha drops to 0.001 or below.
        /// </summary>
        public Image eclair;
        public Image creux;
        /// <summary>
        /// When assigned, Poser calls its Poser, and the reveal burst switches to the phone
        /// particle count.
        /// </summary>
        public UI2CadreDeComposition cadreDuTelephone;
        /// <summary>
        /// Its alpha and scale follow the timeline, and it anchors the reveal particles;
        /// PoserLeResume hides it and Poser turns it back on.
        /// </summary>
        public Image halo;
        /// <summary>
        /// Rays whose alpha and rotation follow the timeline; they stay hidden for coin moments.
        /// </summary>
        public Image rayons;
        /// <summary>
        /// Pedestal shown only under a creature or an achievement medal, scaled with the subject
        /// and lifted from its remembered rest position.
        /// </summary>
        public RectTransform socle;

        [Header("Les sujets")]
        public UI2CreatureStage creature;
        /// <summary>
        /// Silhouette of a worn item; PoserLeSujet always empties and hides it, and
        /// DemarrerLaChronologie loads it again only in the full motion regime.
        /// </summary>
        public UI2CosmeticStage objetSeul;
        /// <summary>
        /// Card view used only for card-object moments.
        /// </summary>
        public UI2CarteDeJoueurEnGrand carte;
        /// <summary>
        /// Host of the playable effect card or of the static art for effect moments; its rect
        /// height sizes the card.
        /// </summary>
        public RectTransform hoteArt;
        public Image medaille;
        /// <summary>
        /// Day strip shown only for comeback moments whose day is above zero.
        /// </summary>
        public RectTransform jours;

        [Header("Les textes")]
        public TextMeshProUGUI titre;
        /// <summary>
        /// Pill behind the source line, resized to the source text in Poser.
        /// </summary>
        public RectTransform pastilleSource;
        public TextMeshProUGUI source;
        public TextMeshProUGUI nom;
        public Image etiquette;
        public TextMeshProUGUI etiquetteMot;
        public TextMeshProUGUI famille;
        public TextMeshProUGUI objectif;
        /// <summary>
        /// Skip hint whose visibility comes from the timeline state.
        /// </summary>
        public RectTransform passer;
        public TextMeshProUGUI passerTexte;
        public RectTransform soldes;
        public TextMeshProUGUI soldesTexte;
        /// <summary>
        /// Currency icon, set to the crystal sprite only for a spend paid in violet crystal,
        /// otherwise to the gold sprite.
        /// </summary>
        public Image soldesPiece;
        /// <summary>
        /// Shows the negative price of a spend until the reveal.
        /// </summary>
        public TextMeshProUGUI soldesDepense;
        public Sprite soldesArtOr;
        public Sprite soldesArtCristal;

        [Header("Les actions")]
        public UI2ButtonStyle boutonPrimaire;
        /// <summary>
        /// Second line under the primary button naming where the item will be equipped.
        /// </summary>
        public TextMeshProUGUI primaireLigne2;
        /// <summary>
        /// Offered only for a worn item whose slot is adjustable.
        /// </summary>
        public UI2ButtonStyle boutonAjuster;
        public UI2ButtonStyle boutonContinuer;
        public UI2ButtonStyle lien;
        /// <summary>
        /// Bound to Fermer, which drains the rest of the queue.
        /// </summary>
        public UI2ButtonStyle boutonFermer;
        /// <summary>
        /// Button glyphs lit only when the current or forced device is a gamepad.
        /// </summary>
        public GameObject glyphePrimaire;
        public GameObject glypheAjuster;
        public GameObject glypheContinuer;
        public GameObject glypheLien;

        [Header("Le résumé (P-10)")]
        public RectTransform resume;
        /// <summary>
        /// Shows "+N more" when the remaining moments outnumber the summary tiles.
        /// </summary>
        public TextMeshProUGUI resumePlus;
        /// <summary>
        /// Tile icons chosen by moment kind in PoserLaTuile; any worn category other than glasses
        /// or shoes uses the hat icon.
        /// </summary>
        public Sprite iconeChapeau;
        public Sprite iconeLunettes;
        public Sprite iconeChaussures;
        public Sprite iconeSucces;
        public Sprite iconePieces;

        [Header("Le focus")]
        public UI2AnneauDeFocus anneauDeFocus;
        public UI2Tooltip infobulle;

        /// <summary>
        /// Completion callback shared by all instances, taken and cleared by Finir so it runs at
        /// most once.
        /// </summary>
        private static Action finDeLaFile;
        /// <summary>
        /// Moments removed by Suivant since OuvrirLaFile; it gives the 1-based rank and drives
        /// DoitResumer.
        /// </summary>
        private static int montresDansLaFile;
        /// <summary>
        /// Queue size recorded at opening, after MettreLesPlusRaresEnPlein has run.
        /// </summary>
        private static int totalDeLaFile;

        /// <summary>
        /// The moment on screen; the timeline, the spend counter and the action methods all read
        /// it.
        /// </summary>
        private UI2Moment moment;
        /// <summary>
        /// True from Poser until the summary or Finir; Primaire and RecalerLaDepense do nothing
        /// while it is false.
        /// </summary>
        private bool aUnMoment;
        /// <summary>
        /// Timeline length from UI2ChronologieDuMoment.Total; Update clamps time to it only during
        /// an accelerated pass.
        /// </summary>
        private float total;
        /// <summary>
        /// Timeline seconds per real second during an accelerated pass; 0 means the timeline plays
        /// in real time.
        /// </summary>
        private float vitesseDePassage;
        /// <summary>
        /// Ensures the reveal burst and sound play once per moment.
        /// </summary>
        private bool salveJouee;
        private bool enResume;
        /// <summary>
        /// Seconds of the current qualifying hold; SuivreLeMaintien closes the screen at 0.5.
        /// </summary>
        private float maintien;
        /// <summary>
        /// Set on the first frame with nothing held, so a press carried in from before the screen
        /// opened cannot start a hold.
        /// </summary>
        private bool relacheDepuisLOuverture;
        /// <summary>
        /// Decided on each rising edge: whether the current hold may count toward closing.
        /// </summary>
        private bool maintienValide;
        /// <summary>
        /// Previous frame's held state, used to detect the rising edge; Cabler starts it true.
        /// </summary>
        private bool tenuAvant;
        /// <summary>
        /// Timeline state from the last PoserAuTemps; visuals, Revelation and hold gating all read
        /// it.
        /// </summary>
        private UI2EtatDuMoment etat;
        /// <summary>
        /// Canvas groups cached in DemarrerLaChronologie so PoserLeSujet2D can fade each subject;
        /// null when the object has no group.
        /// </summary>
        private CanvasGroup groupeCarte;
        private CanvasGroup groupeArt;
        private CanvasGroup groupeMedaille;
        /// <summary>
        /// True while an equip request is pending, blocking a second request.
        /// </summary>
        private bool equipementEnCours;
        /// <summary>
        /// True after a successful equip; the primary button then stays disabled for this moment.
        /// </summary>
        private bool equipe;
        /// <summary>
        /// Last selection seen by SuivreLeFocus, compared with its visibility to skip redundant
        /// ring updates.
        /// </summary>
        private GameObject selectionSuivie;
        private bool focusSuiviVisible;
        /// <summary>
        /// Static art painter created lazily on hoteArt the first time an effect moment is posed.
        /// </summary>
        private UI2ArtDeRecompense art;
        /// <summary>
        /// Whether the worn-item silhouette loaded; it changes the timeline length and which
        /// creature scale is used.
        /// </summary>
        private bool objetSeulDisponible;
        /// <summary>
        /// Ensures the creature's joy trigger fires once per moment.
        /// </summary>
        private bool joieJouee;
        /// <summary>
        /// True for creature and achievement moments, the only ones that show the pedestal.
        /// </summary>
        private bool socleDuSujet;
        /// <summary>
        /// Set once the pedestal's rest position is captured, so each lift is an offset from that
        /// rest and never accumulates.
        /// </summary>
        private bool socleMemorise;
        private Vector2 reposDuSocle;

        // --- L'ouverture -------------------------------------------------------

        public UI2CarteDEffetEnJeu CarteDEffet => carteDEffet;
        public UI2ArtDeRecompense ArtDuSujet => art;

        /// <summary>
        /// Monte la carte d'un apercu dans le sujet du moment, ou rend la main a la
        /// peinture statique.
        /// </summary>
        private bool PoserLaCarteDEffet(UI2Moment m, bool effet)
        {
            // Stored before any early return, so the static art always paints this moment even
            // when no card shows.
            momentDeLArt = m;
            // Falls back to static art when no effect is asked for, there is no host, the key is
            // empty, or ApercusEnJeu does not film this kind; any running card is stopped first.
            if (!effet || hoteArt == null || string.IsNullOrEmpty(m.cle)
                || !SOLVEDEX.Recompenses.ApercusEnJeu.EstFilme(m.kind))
            {
                CacherLaCarteDEffet();
                return false;
            }

            // The card is built lazily with the name font; if it cannot be built the caller uses
            // static art.
            if (carteDEffet == null)
            {
                carteDEffet = UI2CarteDEffetEnJeu.Assurer(
                    hoteArt, nom != null ? nom.font : null, false);
                if (carteDEffet == null)
                {
                    return false;
                }
            }
            // Bound before Montrer so a change raised while the card loads already reaches
            // QuandLaCarteDEffetChange.
            LierLeChangementDeLaCarte();
            carteDEffet.Montrer(m.kind, m.cle);

            // A card that does not take its place after Montrer leaves the frame to the static
            // art.
            if (!carteDEffet.OccupeSaPlace)
            {
                return false;
            }

            // La carte occupe la HAUTEUR du rectangle de l'art et s'adapte a son
            // propre rapport.
            Rect zone = hoteArt.rect;
            // The card keeps the host height and its own aspect, centred: for a host rect of
            // height 400 centred at the origin, the card rect starts at y = -200 and at x = -large
            // / 2, with width large = LargeurPour(400).
            float haut = zone.height;
            float large = UI2CarteDEffetEnJeu.LargeurPour(haut);
            carteDEffet.Poser(new Rect(
                zone.center.x - large * 0.5f, zone.center.y - haut * 0.5f,
                large, haut), true);
            // True tells PoserLeSujet to empty the static art so the card stands alone.
            return true;
        }

        /// <summary>Peint l'art STATIQUE du moment, ou le vide (faux-apercu).</summary>
        private void PoserLArtDuMoment(bool clip)
        {
            // Nothing to paint until PoserLeSujet has created the painter.
            if (art == null)
            {
                return;
            }
            // With a live card the static art is emptied instead of painted underneath.
            if (clip)
            {
                art.Vider();
                return;
            }
            UI2Moment m = momentDeLArt;
            // Rarity is clamped to 0, so a moment of unknown rarity (-1) paints as the lowest
            // rarity.
            art.Poser(m.kind, m.cle, string.Empty,
                Mathf.Max(0, m.rarete), false,
                UI2CartesDeJoueurs.Locale, 0f, UI2Strings.CurrentLanguageCode());
        }

        /// <summary>
        /// Pose une seule fois l'ecoute du changement de l'apercu courant.
        /// </summary>
        private void LierLeChangementDeLaCarte()
        {
            // Only the first call registers the binding; later calls return at once.
            if (changementDeLaCarteLie)
            {
                return;
            }
            changementDeLaCarteLie = true;
            // The two delegates attach and detach QuandLaCarteDEffetChange; removing before adding
            // keeps at most one subscription if the attach delegate runs more than once.
            LierEvenement("carte-effet-en-jeu",
                delegate
                {
                    if (carteDEffet != null)
                    {
                        carteDEffet.Changement -= QuandLaCarteDEffetChange;
                        carteDEffet.Changement += QuandLaCarteDEffetChange;
                    }
                }, delegate
                {
                    if (carteDEffet != null)
                    {
                        carteDEffet.Changement -= QuandLaCarteDEffetChange;
                    }
                });
        }

        /// <summary>
        /// La carte n'est plus la ; la peinture statique prend le cadre.
        /// </summary>
        private void QuandLaCarteDEffetChange(UI2CarteDEffetEnJeu carte)
        {
            // The static art is painted only when the card has lost its place; while the card
            // holds, nothing is redrawn.
            if (carte != null && !carte.OccupeSaPlace)
            {
                PoserLArtDuMoment(false);
            }
        }

        /// <summary>Le moment ne montre pas d'apercu : plus de bande en fond.</summary>
        private void CacherLaCarteDEffet()
        {
            if (carteDEffet != null)
            {
                // Stopping the card keeps a preview from an earlier effect moment from running
                // behind a different subject.
                carteDEffet.Arreter();
            }
        }

        /// <summary>
        /// True while the spend counter shows the unavailable-wallet mark; it makes
        /// RecalerLaDepense pose the mark once and pose a number again when the wallet returns,
        /// even if the amount equals the last target.
        /// </summary>
        [System.NonSerialized] private bool depenseEnMarque;
        public bool MarqueDeSelectionActive => anneauDeFocus != null;

        public UI2Moment Moment => moment;
        /// <summary>
        /// True while the timeline runs and the actions are not yet armed; the summary sets time to
        /// -1, so it is false there. Primaire, Ajuster and Lien ignore calls while it holds.
        /// </summary>
        public bool Revelation => temps >= 0f && !etat.actionsArmees;
        public UI2EtatDuMoment Etat => etat;
        public bool EnResume => enResume;

        public static bool OuvrirLaFile(Action fin)
        {
            // With an empty queue or no catalog entry it returns false without storing the
            // callback, so the caller keeps control.
            if (UI2FileDesMoments.Compte == 0 || !UI2Menus.Has(CatalogName))
            {
                return false;
            }

            // PeutSOuvrir is told whether matchmaking is intended or not idle; when it refuses, no
            // state is changed.
            if (!UI2FileDesMoments.PeutSOuvrir(
                    UI2Matchmaking.IntentionActive
                    || UI2Matchmaking.Courant
                       != UI2Matchmaking.Etat.Inactif,
                    false))
            {
                return false;
            }

            // Kept in a static field so the screen opened just below can reach it through Finir.
            finDeLaFile = fin;
            montresDansLaFile = 0;
            // Runs before the count is taken, so totalDeLaFile reflects the queue after it.
            UI2FileDesMoments.MettreLesPlusRaresEnPlein(2);
            totalDeLaFile = UI2FileDesMoments.Compte;

            // Opening leads to Init, which calls MontrerLaTete.
            UI2Menus.Open(CatalogName);
            return true;
        }

        /// <summary>
        /// Retrouve <c>kind</c>/<c>cle</c> depuis l'identifiant d'un objet.
        /// </summary>
        public static UI2Moment MomentDeLObjet(string id)
        {
            // Defaults: rarity -1 (unknown) and the card-object kind, with kind and key unset when
            // nothing matches.
            UI2Moment m = new UI2Moment { objet = id, rarete = -1,
                genre = UI2GenreDeMoment.ObjetDeCarte };
            UI2EditeurDeCarte.Entree offerte;
            // The offers table wins first; its kind decides the genre, so "frame" gives a card
            // object and a kind outside EstDeCarte, such as "aura", gives an effect.
            if (UI2OffresDeRecompenses.TryEntreeDIdentite(id, out offerte) && offerte != null)
            {
                m.kind = offerte.kind;
                m.cle = offerte.cle;
                m.rarete = offerte.rang;
                m.genre = EstDeCarte(offerte.kind)
                    ? UI2GenreDeMoment.ObjetDeCarte : UI2GenreDeMoment.Effet;
            }
            else
            {
                // Otherwise the reward catalogue is searched in FamillesDeCarte order; the first
                // family that holds the id returns with the id as key and rarity still -1.
                SOLVEDEX.Recompenses.CatalogueDeRecompenses offres = SOLVEDEX.Recompenses.CatalogueDeRecompenses.Actuel;
                if (offres != null)
                {
                    foreach (string famille in FamillesDeCarte)
                    {
                        SOLVEDEX.Recompenses.EntreeDeRecompense offre;
                        if (offres.TryTrouver(famille, id, out offre))
                        {
                            m.kind = famille;
                            m.cle = id;
                            return m;
                        }
                    }
                }
                // A cosmetic match makes a worn item with an empty kind and its own key and
                // rarity.
                UI2Stubs.Cosmetique cosmetique;
                if (UI2Stubs.TryGetCosmetique(id, out cosmetique))
                {
                    m.genre = UI2GenreDeMoment.ObjetPorte;
                    m.kind = string.Empty;
                    m.cle = cosmetique.cle;
                    m.rarete = cosmetique.rarete;
                }
            }
            // Reached with the defaults unchanged when neither the catalogue nor the cosmetics
            // know the id.
            return m;
        }


        /// <summary>Une famille dont l'identifiant décide d'une carte d'effet.</summary>
        public static bool EstDeCarte(string kind)
        {
            // Lists the same five families as FamillesDeCarte; the two must change together.
            return kind == "icon" || kind == "frame"
                || kind == "banner" || kind == "title"
                || kind == "medal";
        }

        // --- Cycle -------------------------------------------------------------

        public override void Init()
        {
            // Wiring comes before MontrerLaTete, which may call Finir at once when the queue is
            // empty.
            base.Init();
            Cabler();
            MontrerLaTete();
        }

        public override void Cleanup()
        {
            // The spend counter is stopped and dropped so it does not keep updating a closed
            // screen.
            ViderLesSujets();
            if (compteurDeDepense != null)
            {
                compteurDeDepense.Arreter();
                compteurDeDepense = null;
            }
            base.Cleanup();
        }

        /// <summary>
        /// Câblage des boutons et des bus.
        /// </summary>
        private void Cabler()
        {
            // Buttons call the same methods that keyboard and gamepad gestures reach through
            // Executer and Appuyer.
            Lier(BoutonDe(boutonPrimaire), Primaire);
            Lier(BoutonDe(boutonAjuster), Ajuster);
            Lier(BoutonDe(boutonContinuer), Suivant);
            Lier(BoutonDe(lien), Lien);
            Lier(BoutonDe(boutonFermer), Fermer);

            // A device change reposes the glyphs and skip text; removing before adding keeps one
            // subscription.
            LierEvenement(
                "UI2Peripherique.Change",
                delegate
                {
                    UI2Peripherique.Change -= SurLAppareil;
                    UI2Peripherique.Change += SurLAppareil;
                },
                delegate { UI2Peripherique.Change -= SurLAppareil; });

            // A domain state change recomputes the spend counter.
            LierEvenement(
                "UI2EtatsDeDomaine.Change",
                delegate
                {
                    UI2EtatsDeDomaine.Change -= SurLaPublication;
                    UI2EtatsDeDomaine.Change += SurLaPublication;
                },
                delegate { UI2EtatsDeDomaine.Change -= SurLaPublication; });

            // -1 marks the input hints as not posed for any device yet.
            appareilPose = -1;
            // Starting as already held means a press carried from the previous screen is no rising
            // edge and must be released before a hold can close this screen.
            relacheDepuisLOuverture = false;
            maintienValide = false;
            tenuAvant = true;
            // Les données portées par l'instance se réinitialisent à l'ouverture.
            maintien = 0f;
            // Forgetting the tracked selection makes SuivreLeFocus redraw the ring on its first
            // frame.
            selectionSuivie = null;
            focusSuiviVisible = false;
            if (anneauDeFocus != null)
            {
                anneauDeFocus.Eteindre();
            }
        }

        private static Button BoutonDe(UI2ButtonStyle style)
        {
            // Returns null when no style is assigned.
            return style != null ? style.GetComponent<Button>() : null;
        }

        private void SurLAppareil()
        {
            // The Unity null check catches a destroyed screen still subscribed to the static
            // device event.
            if (this == null || !isActiveAndEnabled)
            {
                return;
            }
            PoserLesTouches();
        }



        /// <summary>Montre la récompense en tête de file, ou rend la main.</summary>
        private void MontrerLaTete()
        {
            UI2Moment m;
            // Regarder reads the head without removing it; only Suivant removes moments.
            if (!UI2FileDesMoments.Regarder(out m))
            {
                Finir();
                return;
            }
            // The total is the larger of the opening count and shown plus remaining; opened with 5
            // and 2 shown, DoitResumer(2, 5) is true and the remaining 3 go to the summary.
            if (DoitResumer(montresDansLaFile, Math.Max(totalDeLaFile, montresDansLaFile + UI2FileDesMoments.Compte)))
            {
                PoserLeResume();
                return;
            }
            // Rank is 1-based: with 0 shown and 3 queued, the first moment is posed as 1 of 3.
            Poser(m, montresDansLaFile + 1, montresDansLaFile + UI2FileDesMoments.Compte);
        }

        // --- P-01, mode L : la pose -------------------------------------------

        public void Poser(UI2Moment m, int rang, int total)
        {
            // Leaves summary mode and hides the summary before the moment is laid out.
            moment = m;
            aUnMoment = true;
            enResume = false;
            if (resume != null)
            {
                resume.gameObject.SetActive(false);
            }
            if (halo != null)
            {
                // Le halo est le pied de l'ouverture ; le résumé l'a caché.
                halo.gameObject.SetActive(true);
            }
            // Equip state resets for each moment, so a button disabled by an earlier equip is
            // usable again.
            equipe = false;
            equipementEnCours = false;
            string langue = UI2Strings.CurrentLanguageCode();

            if (cadreDuTelephone != null)
            {
                cadreDuTelephone.Poser();
            }

            // The title comes from TitreDe and the source line from SourceDe for the moment's
            // genre and source.
            Ecrire(titre, TitreDe(m, langue));
            string elementDeSource = SourceDe(m, langue);
            // Un lot affiche le rang du moment dans la file.
            if (total > 1)
            {
                // With a source of "Bought in the Shop" at rank 2 of 3 the line reads "Bought in
                // the Shop · 2 / 3"; with an empty source it is the rank alone.
                string rangTexte = UI2Strings.Format(
                    "ui2_moment_rang_dans_la_file", langue, "{0} / {1}",
                    UI2ModeleDesResultats.Chiffre(rang), UI2ModeleDesResultats.Chiffre(total));
                elementDeSource = elementDeSource.Length > 0 ? elementDeSource + " · " + rangTexte
                    : rangTexte;
            }
            Ecrire(source, elementDeSource);
            if (pastilleSource != null && source != null)
            {
                // La pastille derriere la source suit la longueur du texte.
                pastilleSource.gameObject.SetActive(elementDeSource.Length > 0);
                // Width is the text's preferred width plus 1.6 font sizes, rounded up: 200 px of
                // text at size 20 gives 232; the height is kept.
                pastilleSource.sizeDelta = new Vector2(
                    Mathf.Ceil(source.GetPreferredValues(elementDeSource).x + source.fontSize * 1.6f),
                    pastilleSource.sizeDelta.y);
            }

            // Order matters: PoserLeSujet empties the silhouette that DemarrerLaChronologie then
            // reloads, and the timeline reads the canvas groups of the subjects just shown.
            PoserLeNom(m, langue);
            PoserLeSujet(m);
            PoserLesActions(m, langue);
            PoserLesSoldes();
            PoserLesTouches();
            DemarrerLaChronologie(m);

            // The primary button is the initial selection only when visible, which it is not for
            // coin moments.
            if (boutonPrimaire != null && boutonPrimaire.gameObject.activeInHierarchy)
            {
                initialSelection = boutonPrimaire.gameObject;
            }

            Debug.Log("[BBBUI2] UI2_MOMENT_POSE genre=" + m.genre
                + " source=" + m.source
                + " objet=" + (m.objet ?? "")
                + " rang=" + rang + "/" + total);
        }

        /// <summary>
        /// Le corps du mot d'un bouton se TAILLE pour tenir dans 80 % de sa largeur,
        /// sans jamais dépasser son corps d'origine.
        /// </summary>
        private void AjusterLeMotAuBouton(UI2ButtonStyle bouton)
        {
            // The original size is captured on the first call and restored each time, so repeated
            // calls never shrink the text further.
            TextMeshProUGUI mot = bouton.label;
            if (corpsDuMotPrimaire < 0f)
            {
                corpsDuMotPrimaire = mot.fontSize;
            }
            mot.fontSize = corpsDuMotPrimaire;
            // Example: original size 40 on a 300 px button gives 240 px of room; text 320 px wide
            // becomes floor(40 × 240 / 320) = 30.
            float utile = ((RectTransform)bouton.transform).rect.width * 0.8f;
            float largeur = mot.GetPreferredValues(mot.text).x;
            // A button of zero width leaves the original size.
            if (utile > 0f && largeur > utile)
            {
                mot.fontSize = Mathf.Floor(corpsDuMotPrimaire * utile / largeur);
            }
        }

        /// <summary>
        /// Le titre affiché pour un moment.
        /// </summary>
        public static string TitreDe(UI2Moment m, string langue)
        {
            // Achievements and coins have fixed titles; coins from a comeback read as a comeback
            // bonus.
            switch (m.genre)
            {
                case UI2GenreDeMoment.Succes:
                    return UI2Strings.Resolve("ui2_moment_succes", langue, "Achievement unlocked");
                case UI2GenreDeMoment.Pieces:
                    return m.source == UI2SourceDuMoment.Reprise
                        ? UI2Strings.Resolve("ui2_moment_bonus_reprise", langue, "Comeback bonus")
                        : UI2Strings.Resolve("ui2_moment_pieces", langue, "Coins");
                default:
                    // Other moments: a level reward with a level above zero names the level, then
                    // a comeback bonus, else "New item".
                    if (m.source == UI2SourceDuMoment.Niveau && m.niveau > 0)
                    {
                        return UI2Strings.Format("ui2_ecrin_plaque_niveau", langue, "Level {0}",
                            UI2ModeleDesResultats.Chiffre(m.niveau));
                    }
                    if (m.source == UI2SourceDuMoment.Reprise)
                    {
                        return UI2Strings.Resolve("ui2_moment_bonus_reprise", langue, "Comeback bonus");
                    }
                    return UI2Strings.Resolve("ui2_moment_nouvel_objet", langue, "New item");
            }
        }

        /// <summary>
        /// La ligne de source sous le titre.
        /// </summary>
        public static string SourceDe(UI2Moment m, string langue)
        {
            // Only pass, shop, level, match and comeback sources produce a line; any other source
            // gives an empty string, which hides the line.
            switch (m.source)
            {
                case UI2SourceDuMoment.Passe:
                    return m.premium
                        ? UI2Strings.Format("ui2_moment_source_passe_premium", langue,
                            "Pass · tier {0} · premium", UI2ModeleDesResultats.Chiffre(m.palier))
                        : UI2Strings.Format("ui2_moment_source_passe", langue,
                            "Pass · tier {0}", UI2ModeleDesResultats.Chiffre(m.palier));
                case UI2SourceDuMoment.Boutique:
                    return UI2Strings.Resolve("ui2_moment_source_boutique", langue, "Bought in the Shop");
                case UI2SourceDuMoment.Niveau:
                    return UI2Strings.Resolve("ui2_moment_source_niveau", langue, "Level reward");
                case UI2SourceDuMoment.Partie:
                    return UI2Strings.Resolve("ui2_moment_source_partie", langue, "During your match");
                case UI2SourceDuMoment.Reprise:
                    // Days before the seventh read "Day N of 7", with day 0 shown as day 1; day 7
                    // or more switches to the all-claimed line.
                    return m.jour < 7
                        ? UI2Strings.Format("ui2_moment_source_jour", langue,
                            "Day {0} of 7", UI2ModeleDesResultats.Chiffre(Math.Max(1, m.jour)))
                        : UI2Strings.Resolve("ui2_moment_source_jour7", langue, "Day 7 of 7 · all claimed");
                default:
                    return string.Empty;
            }
        }

        private void PoserLeNom(UI2Moment m, string langue)
        {
            bool succes = m.genre == UI2GenreDeMoment.Succes;
            string famille = string.Empty;
            string objectif = string.Empty;

            string nomAffiche;
            // An achievement takes its name and conditions from the served texts with empty
            // fallbacks, so no generic name stands in for it.
            if (succes)
            {
                // Un succès se reconnaît à son titre, pas à un repli.
                nomAffiche = UI2TextesServis.Resoudre(
                    m.succesTitres, langue, () => string.Empty);
                string conditions = UI2TextesServis.Resoudre(
                    m.succesLibelles, langue, () => string.Empty);
                // The moment's own amount wins; otherwise the tier's amount is read from the
                // served achievement catalogue.
                int baps = m.succesBaps > 0 ? m.succesBaps
                    : BapsDuSucces(m.succes, m.succesPalier);
                // The collect line is added under the conditions only when the amount is positive.
                objectif = baps > 0
                    ? conditions + "\n" + UI2Strings.Format("ui2_moment_succes_a_recuperer", langue,
                        "To collect in your Achievements: +{0}", UI2HubScreen.Nombre(baps))
                    : conditions;
            }
            else if (m.genre == UI2GenreDeMoment.Pieces)
            {
                // Coins show "+" and the amount as the name.
                nomAffiche = "+" + UI2HubScreen.Nombre(m.baps);
            }
            else if (m.genre == UI2GenreDeMoment.ObjetPorte)
            {
                // A worn item's family line combines its category with the creature it is tried
                // on, or shows the category alone when either is missing.
                nomAffiche = UI2Stubs.NomDuCosmetique(m.cle);
                string terme;
                UI2Stubs.Cosmetique porte;
                terme = UI2Stubs.TryGetCosmetique(m.cle, out porte)
                    ? TermeDeFamille(porte.categorie) : null;
                if (terme == null)
                {
                    terme = string.Empty;
                }
                string categorie = terme;
                string categorieTexte = categorie.Length > 0
                    ? Phrase(UI2Strings.Resolve(categorie, langue, string.Empty)) : string.Empty;
                string creatureNom = UI2Cosmetiques.NomDeLaCreature(CreatureDuMoment(m));
                famille = categorieTexte.Length > 0 && creatureNom.Length > 0
                    ? UI2Strings.Format("ui2_moment_essaye_sur", langue,
                        "{0} · tried on {1}", categorieTexte, creatureNom)
                    : categorieTexte;
            }
            else
            {
                // Other moments are named by NomDeLObjet; when that name is only the fallback, the
                // family is dropped so the same word is not shown twice.
                nomAffiche = NomDeLObjet(m, langue, out famille, out string nomDeRepli);
                // Un nom qui n'est que le repli ne répète pas la famille.
                if (string.Equals(nomAffiche, nomDeRepli, StringComparison.Ordinal))
                {
                    famille = string.Empty;
                }
            }

            Ecrire(nom, nomAffiche);
            // Achievements and coins paint the name at rarity 0.
            UI2EtiquetteDeRarete.PeindreLeNom(
                nom, !succes && m.genre != UI2GenreDeMoment.Pieces ? m.rarete : 0);
            Ecrire(this.famille, famille);
            Ecrire(this.objectif, objectif);

            // La rareté se dit deux fois : au nom, et sur une étiquette. Un succès
            // et des pièces n'ont pas de rareté.
            bool etageDeRarete = !succes && m.genre != UI2GenreDeMoment.Pieces && m.rarete >= 0;
            if (etiquette != null)
            {
                etiquette.gameObject.SetActive(etageDeRarete);
            }
            if (etageDeRarete && etiquette != null && etiquetteMot != null)
            {
                etiquetteMot.text = UI2Strings.Resolve(
                    UI2Boutique.TermeDeRarete(m.rarete), langue, string.Empty);
                UI2EtiquetteDeRarete.Peindre(
                    etiquette, etiquetteMot, m.rarete,
                    UI2EtiquetteDeRarete.Variante.Pleine);
            }
        }

        /// <summary>
        /// Les baps d'un palier de succès, lus dans le catalogue servi des succès.
        /// Seul le palier demandé sort de la famille.
        /// </summary>
        private static int BapsDuSucces(string id, int palier)
        {
            // Needs a non-empty id and a served catalogue; the first tier with the requested
            // number gives the amount.
            UI2FamilleDeSucces famille;
            if (!string.IsNullOrEmpty(id) && UI2Succes.Courant.Servi
                && UI2Succes.Courant.EssayerLaFamille(id, out famille) && famille.paliers != null)
            {
                for (int i = 0; i < famille.paliers.Count; i++)
                {
                    if (famille.paliers[i].palier == palier)
                    {
                        return famille.paliers[i].baps;
                    }
                }
            }
            // 0 means no collect line is added.
            return 0;
        }

        /// <summary>« creature » → « Creature ».</summary>
        public static string Phrase(string texte)
        {
            if (string.IsNullOrEmpty(texte))
            {
                return string.Empty;
            }
            // The whole text is lowered, then the first letter raised: "NEW HAT" becomes "New
            // hat"; both use the invariant culture.
            string bas = texte.ToLowerInvariant();
            return char.ToUpperInvariant(bas[0]) + bas.Substring(1);
        }

        /// <summary>
        /// La créature du moment, sinon celle du joueur.
        /// </summary>
        private static string CreatureDuMoment(UI2Moment m)
        {
            // Falls back to the player's own creature when the moment names none.
            return string.IsNullOrEmpty(m.creature) ? UI2Cosmetiques.CreatureDuJoueur : m.creature;
        }



        /// <summary>
        /// Branche uniquement le sujet du moment ; les autres sujets sont cachés.
        /// </summary>
        private void PoserLeSujet(UI2Moment m)
        {
            // One flag per genre; coin moments set none of them, so no subject shows for them.
            bool creatureVisible = m.genre == UI2GenreDeMoment.ObjetPorte;
            bool carteVisible = m.genre == UI2GenreDeMoment.ObjetDeCarte;
            bool effet = m.genre == UI2GenreDeMoment.Effet;
            bool succes = m.genre == UI2GenreDeMoment.Succes;

            if (creature != null)
            {
                // The studio is told to follow whenever a creature stage exists, whether or not it
                // is shown.
                creature.gameObject.SetActive(creatureVisible);
                if (studio != null)
                {
                    studio.SuivreMaintenant();
                }
                if (creatureVisible)
                {
                    string creatureId = CreatureDuMoment(m);
                    // The creature is dressed with the outfit from TenueDeLaBascule for this item
                    // and tinted with its own colour.
                    creature.Poser(creatureId, UI2TailleCreature.Vedette,
                        UI2ModeleDeLaBoutique.TenueDeLaBascule(creatureId, m.cle));
                    creature.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(creatureId));
                }
                else
                {
                    creature.Vider();
                }
            }
            if (objetSeul != null)
            {
                // Always emptied and hidden here; DemarrerLaChronologie reloads it when the full
                // regime allows.
                objetSeul.Vider();
                objetSeul.gameObject.SetActive(false);
            }
            if (carte != null)
            {
                carte.gameObject.SetActive(carteVisible);
                if (carteVisible)
                {
                    carte.Poser(m.kind, m.cle, m.baps);
                }
            }
            if (hoteArt != null)
            {
                // PoserLaCarteDEffet runs for every moment, so a non-effect moment also stops a
                // card left from a previous effect.
                hoteArt.gameObject.SetActive(effet);
                bool clip = PoserLaCarteDEffet(m, effet);
                if (effet)
                {
                    if (art == null)
                    {
                        art = UI2ArtDeRecompense.Assurer(
                            hoteArt, nom != null ? nom.font : null);
                    }
                    // The static art is emptied when a card shows, painted otherwise.
                    PoserLArtDuMoment(clip);
                }
            }
            if (medaille != null)
            {
                medaille.gameObject.SetActive(succes);
            }
            if (jours != null)
            {
                bool reprise = m.source == UI2SourceDuMoment.Reprise && m.jour > 0;
                jours.gameObject.SetActive(reprise);
                for (int i = 0; i < coches.Length; i++)
                {
                    if (coches[i] != null)
                    {
                        // Un jour déjà gagné reste allumé.
                        coches[i].color = i < m.jour
                            ? Color.white
                            : new Color(1f, 1f, 1f, 0.35f);
                    }
                }
            }
            socleDuSujet = creatureVisible || succes;
            if (socle != null)
            {
                socle.gameObject.SetActive(socleDuSujet);
            }

            if (studio != null)
            {
                // Unknown rarity tints as 0; the second argument is whether the application is
                // playing.
                studio.Teinter(m.rarete >= 0 ? m.rarete : 0, Application.isPlaying);
            }
        }

        /// <summary>Vide les sujets posés.</summary>
        private void ViderLesSujets()
        {
            if (creature != null)
            {
                // Subjects are emptied before the base cleanup runs.
                creature.Vider();
            }
            if (objetSeul != null)
            {
                objetSeul.Vider();
            }
        }

        private void PoserLesActions(UI2Moment m, string langue)
        {
            bool succes = m.genre == UI2GenreDeMoment.Succes;
            // Les pièces s'encaissent à l'ouverture : rien à confirmer.
            bool primaireUtile = m.genre != UI2GenreDeMoment.Pieces;

            if (boutonPrimaire != null)
            {
                boutonPrimaire.gameObject.SetActive(primaireUtile);
                // Re-enabled here because a successful equip on the previous moment left it
                // disabled.
                boutonPrimaire.SetUsable(true);
                if (boutonPrimaire.label != null)
                {
                    boutonPrimaire.label.text = succes
                        ? UI2Strings.Resolve("ui2_moment_voir_succes", langue, "SEE ACHIEVEMENT")
                        : UI2Strings.Resolve("ui2_moment_equiper", langue, "EQUIP");
                    // The label is sized after its text is set, since sizing measures that text.
                    AjusterLeMotAuBouton(boutonPrimaire);
                }
            }
            if (primaireLigne2 != null)
            {
                // Stays empty for achievements and coins, which hides the second line through
                // Ecrire.
                string ligne2 = string.Empty;
                if (m.genre == UI2GenreDeMoment.ObjetPorte)
                {
                    ligne2 = UI2Strings.Format("ui2_moment_equiper_sur", langue, "on {0}",
                        UI2Cosmetiques.NomDeLaCreature(CreatureDuMoment(m)));
                }
                else if (m.genre == UI2GenreDeMoment.ObjetDeCarte)
                {
                    ligne2 = UI2Strings.Resolve("ui2_moment_equiper_carte", langue, "on your card");
                }
                else if (m.genre == UI2GenreDeMoment.Effet)
                {
                    ligne2 = UI2Strings.Resolve("ui2_moment_equiper_parties", langue, "for your matches");
                }
                Ecrire(primaireLigne2, ligne2);
                primaireLigne2.color = UI2Clair.Ecrin.EncreDeJouer;
            }
            if (boutonAjuster != null)
            {
                // Le réglage ne s'offre que pour un objet porté dont l'emplacement est réglable.
                bool reglable = m.genre == UI2GenreDeMoment.ObjetPorte
                    && EmplacementReglable(m.cle).Length > 0;
                boutonAjuster.gameObject.SetActive(reglable);
                if (boutonAjuster.label != null)
                {
                    boutonAjuster.label.text = UI2Strings.Resolve("ui2_moment_ajuster", langue, "ADJUST");
                }
            }
            if (boutonContinuer != null && boutonContinuer.label != null)
            {
                boutonContinuer.label.text = UI2Strings.Resolve("ui2_deblocage_continuer", langue, "CONTINUE");
            }
            if (lien != null)
            {
                // Worn items and effects link to the collection, card objects to the player card;
                // achievements and coins get no link, so it is hidden.
                string termeDuLien = (m.genre == UI2GenreDeMoment.ObjetPorte
                    || m.genre == UI2GenreDeMoment.Effet)
                        ? UI2Strings.Resolve("ui2_moment_voir_collection", langue, "See in Collection")
                        : m.genre == UI2GenreDeMoment.ObjetDeCarte
                            ? UI2Strings.Resolve("ui2_moment_voir_carte", langue, "See in My card")
                            : string.Empty;
                lien.gameObject.SetActive(termeDuLien.Length > 0);
                if (lien.label != null)
                {
                    lien.label.text = termeDuLien;
                }
            }
            UI2CoutureDesRegions.Coudre(transform);
        }



        /// <summary>
        /// La catégorie réglable d'un cosmétique, ou une chaîne vide (pas de réglage
        /// à offrir).
        /// </summary>
        private static string EmplacementReglable(string cle)
        {
            UI2Stubs.Cosmetique cosmetique;
            // Empty when the key is empty or no cosmetic has it.
            if (string.IsNullOrEmpty(cle) || !UI2Stubs.TryGetCosmetique(cle, out cosmetique))
            {
                return string.Empty;
            }
            // Empty when the placement slots say the category cannot be adjusted.
            if (!SOLVEDEX.Net.Skeleton.CosmeticPlacementSlots.EstReglable(cosmetique.categorie))
            {
                return string.Empty;
            }
            return cosmetique.categorie;
        }

        /// <summary>
        /// Le montant que le compteur de la dépense doit porter maintenant. Le solde
        /// SERVI prime ; sinon le solde d'après la dépense.
        /// </summary>
        public static int CibleDuSoldeDepense(bool portefeuilleServi, int servi, int apresDuRecapitulatif)
        {
            // The served balance wins when the wallet is served; either value is floored at 0, so
            // (false, 900, -50) gives 0.
            return portefeuilleServi ? Math.Max(0, servi) : Math.Max(0, apresDuRecapitulatif);
        }

        /// <summary>
        /// Recale le compteur de la dépense sur le portefeuille SERVI. Appelable : à
        /// l'ouverture comme dès qu'un état arrive ou change.
        /// </summary>
        public void RecalerLaDepense()
        {
            // Only a paid moment with a positive price and a running counter is recalculated.
            if (!aUnMoment || !moment.depense || moment.depensePrix <= 0
                || compteurDeDepense == null || soldesTexte == null)
            {
                return;
            }

            // Le portefeuille indisponible s'affiche par sa marque.
            string domaine = "wallet";
            // With the wallet unavailable the counter shows the wallet mark once; the target
            // resets so the next available amount is posed again.
            if (UI2EtatsDeDomaine.Indisponible(domaine))
            {
                if (!depenseEnMarque)
                {
                    depenseEnMarque = true;
                    cibleDeLaDepense = int.MinValue;
                    compteurDeDepense.Poser(soldesTexte, 0, UI2EtatVisible.MarqueDe(domaine));
                }
                return;
            }

            // The target is the served balance of the paying currency, or the after-spend balance
            // from the moment.
            int cible = CibleDuSoldeDepense(
                UI2EtatsDeDomaine.Servi(domaine),
                UI2Boutique.Solde(moment.depenseMonnaie), moment.depenseApres);
            // An unchanged target is skipped, so calling this every frame does not re-pose the
            // counter.
            if (cible == cibleDeLaDepense && !depenseEnMarque)
            {
                return;
            }
            depenseEnMarque = false;
            cibleDeLaDepense = cible;
            compteurDeDepense.Poser(soldesTexte, cible, UI2HubScreen.Nombre(cible));
        }

        private void SurLaPublication()
        {
            // Ignores publications once the screen is destroyed or inactive.
            if (this != null && isActiveAndEnabled)
            {
                RecalerLaDepense();
            }
        }

        /// <summary>Pose les soldes du moment à l'ouverture.</summary>
        private void PoserLesSoldes()
        {
            // Without a balance text there is nothing to show.
            if (soldesTexte == null)
            {
                return;
            }
            // A previous moment's counter is stopped so each moment starts its own.
            if (compteurDeDepense != null)
            {
                compteurDeDepense.Arreter();
                compteurDeDepense = null;
            }

            // A spend needs both the flag and a positive price.
            bool depense = moment.depense && moment.depensePrix > 0;

            // Le media de la monnaie qui paie (or OU cristal) et sa depense.
            if (soldesPiece != null)
            {
                Sprite art = depense && moment.depenseMonnaie == UI2Boutique.Monnaie.CristalViolet
                    ? soldesArtCristal : soldesArtOr;
                // The sprite is assigned only when it differs.
                if (art != null && soldesPiece.sprite != art)
                {
                    soldesPiece.sprite = art;
                }
            }
            if (soldesDepense != null)
            {
                // The price is shown negative, formatted by TexteDuDelta with the text's font.
                soldesDepense.text =
                    depense
                        ? UI2CoteDuClasse.TexteDuDelta(
                            "−" + UI2HubScreen.Nombre(moment.depensePrix),
                            soldesDepense.font)
                        : string.Empty;
                soldesDepense.gameObject.SetActive(depense);
            }

            if (depense)
            {
                // The counter uses the currency that paid and starts at the balance before the
                // spend.
                compteurDeDepense = new UI2CompteurDeSolde(
                    moment.depenseMonnaie == UI2Boutique.Monnaie.CristalViolet
                        ? UI2Monnaie.CristalViolet : UI2Monnaie.Or);
                compteurDeDepense.Poser(
                    soldesTexte, moment.depenseAvant,
                    UI2HubScreen.Nombre(moment.depenseAvant));
                // The sentinel forces RecalerLaDepense to pose the served or after-spend target on
                // its first call.
                cibleDeLaDepense = int.MinValue;
                depenseEnMarque = false;
                RecalerLaDepense();
                return;
            }

            string portefeuille = "wallet";
            // Without a spend the gold balance is shown as a number, or as the wallet mark when it
            // is not displayable.
            soldesTexte.text = UI2EtatVisible.DonneeAffichable(portefeuille)
                ? UI2HubScreen.Nombre(UI2Stubs.Or)
                : UI2EtatVisible.MarqueDe(portefeuille);
        }

        private void TenirLaDepense()
        {
            // Only moments with a spend have a delta to hide.
            if (soldesDepense == null || !moment.depense)
            {
                return;
            }
            // The negative price is shown only until the timeline reaches the reveal.
            bool visible = !etat.revele;
            if (soldesDepense.gameObject.activeSelf != visible)
            {
                soldesDepense.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Pose les touches sur l'appareil MESURE, ou sur <c>appareilForce</c>.
        ///   GAMEPAD  : un glyphe de manette et les mots de manette ;
        ///   TOUCH    : pas de glyphe + « tap to skip » ;
        ///   KEYBOARD : pas de glyphe + « click to skip ».
        /// Le glyphe de selection est allume/eteint, pas masque.
        /// </summary>
        public void PoserLesTouches()
        {
            // A forced device, when zero or above, replaces the measured one for display only.
            int appareil = appareilForce >= 0 ? appareilForce : (int)UI2Peripherique.Courant;
            appareilPose = appareil;
            bool manette = appareil == (int)UI2Peripherique.Genre.Manette;

            // Glyphs are turned on or off, never re-laid out.
            Allumer(glyphePrimaire, manette);
            Allumer(glypheAjuster, manette);
            Allumer(glypheContinuer, manette);
            Allumer(glypheLien, manette);
            if (passerTexte != null)
            {
                string langue = UI2Strings.CurrentLanguageCode();
                // Gamepad reads "Skip", touch reads "Tap to skip", and any other device reads the
                // click text.
                passerTexte.text = manette
                    ? UI2Strings.Resolve("ui2_moment_passer", langue, "Skip")
                    : appareil == (int)UI2Peripherique.Genre.Tactile
                        ? UI2Strings.Resolve("ui2_moment_passer_toucher", langue, "Tap to skip")
                        : UI2Strings.Resolve("ui2_moment_passer_clic", langue, "Click to skip");
            }
        }



        /// <summary>Le régime de mouvement courant.</summary>
        private static UI2Motion.Regime Regime
        {
            get { return UI2Motion.RegimeClair; }
        }

        /// <summary>
        /// Remet la chronologie du moment au début ; hors jeu, elle est posée
        /// au-delà de son dernier repère.
        /// </summary>
        private void DemarrerLaChronologie(UI2Moment m)
        {
            // Canvas groups are fetched once per moment and reused on every frame.
            groupeCarte = carte != null ? carte.GetComponent<CanvasGroup>() : null;
            groupeArt = hoteArt != null ? hoteArt.GetComponent<CanvasGroup>() : null;
            groupeMedaille = medaille != null ? medaille.GetComponent<CanvasGroup>() : null;

            bool silhouetteChargee = false;
            // The silhouette is tried only for worn items in the full motion regime; whether it
            // loads changes the timeline.
            if (objetSeul != null && m.genre == UI2GenreDeMoment.ObjetPorte
                && UI2Motion.RegimeClair == UI2Motion.Regime.Complet)
            {
                silhouetteChargee = objetSeul.Poser(UI2Stubs.ChapeauDuCosmetique(m.cle));
            }
            objetSeulDisponible = silhouetteChargee;

            // Total length depends on rarity, genre, regime and the silhouette.
            total = UI2ChronologieDuMoment.Total(m.rarete, m.genre, UI2Motion.RegimeClair, silhouetteChargee);
            // Per-moment one-shots and speed reset so the new moment plays from the start.
            salveJouee = false;
            joieJouee = false;
            vitesseDePassage = 0f;
            maintien = 0f;

            // In play the timeline starts at 0; outside play it jumps past its last step so the
            // final layout shows.
            PoserAuTemps(Application.isPlaying ? 0f : total + 1f);
        }

        /// <summary>
        /// Pose la chronologie au temps donné, déterministe. Appelable depuis
        /// les tests et depuis un scénario préconditionné.
        /// </summary>
        public void PoserAuTemps(float t)
        {
            // Stored time is never negative; the summary sets -1 elsewhere to mark that no
            // timeline runs.
            temps = Mathf.Max(0f, t);
            etat = UI2ChronologieDuMoment.A(
                t, moment.rarete, moment.genre, UI2Motion.RegimeClair,
                moment.source == UI2SourceDuMoment.Reprise ? moment.jour : 0, objetSeulDisponible);
            // Everything below only reads the state just computed, so the same time always gives
            // the same frame; the day count is passed only for comeback moments.
            TenirLaDepense();

            if (halo != null)
            {
                // Halo alpha and scale come straight from the state.
                Color tinte = halo.color;
                tinte.a = etat.halo;
                halo.color = tinte;
                halo.rectTransform.localScale = Vector3.one * etat.haloEchelle;
            }

            bool objetSeulVisible = moment.genre == UI2GenreDeMoment.ObjetPorte;
            if (objetSeul != null)
            {
                // The silhouette shows only for a worn item whose silhouette loaded, during its
                // step.
                bool grisVisible = objetSeulVisible && objetSeulDisponible && etat.objetSeul;
                Allumer(objetSeul.gameObject, grisVisible);
                objetSeul.transform.localScale = Vector3.one * etat.objetEchelle;
            }
            if (creature != null & objetSeulVisible)
            {
                // With a silhouette the creature follows its own step; without one it appears at
                // the reveal.
                bool creatureVisible = objetSeulDisponible ? etat.creature : etat.revele;
                Allumer(creature.gameObject, creatureVisible);
                // Without a silhouette the creature never drops below 0.85 before its step: an
                // object scale of 0.6 gives 0.85. Any scale is capped at 1.15.
                float base_ = objetSeulDisponible ? etat.creatureEchelle : (etat.creature ? 1f : Mathf.Max(0.85f, etat.objetEchelle));
                echelleDuSocle = Mathf.Min(base_, 1.15f);
                creature.transform.localScale = Vector3.one * echelleDuSocle;
            }
            else
            {
                // Other subjects give the pedestal the subject's scale.
                echelleDuSocle = etat.sujetEchelle;
            }
            // Le socle grandit avec le sujet ; seul son ancrage est rehaussé.
            if (socle != null)
            {
                // The rest position is captured on the first call only.
                if (!socleMemorise)
                {
                    reposDuSocle = socle.anchoredPosition;
                    socleMemorise = true;
                }
                // The pedestal shows after the reveal and only for creature or achievement
                // moments.
                Allumer(socle.gameObject, socleDuSujet && etat.revele);
                socle.localScale = Vector3.one * echelleDuSocle;
                float rehaussement = 0f;
                if (objetSeulVisible && creature != null)
                {
                    RectTransform cible = (RectTransform)creature.transform;
                    // Lift = (scale - 1) × creature height × 0.125: scale 1.15 on a 400 px
                    // creature lifts it 7.5 px; it is only applied for worn items.
                    rehaussement = (echelleDuSocle - 1f) * cible.rect.height * 0.125f;
                }
                socle.anchoredPosition = reposDuSocle + new Vector2(0f, rehaussement);
            }
            if (creux != null)
            {
                // Hollow image hidden once its alpha is 0.001 or less.
                Allumer(creux.gameObject, etat.creux > 0.001f);
                Color tinte = creux.color;
                tinte.a = etat.creux;
                creux.color = tinte;
            }
            // La joie se joue UNE fois sur la créature, à la révélation.
            if (objetSeulVisible && etat.creature && !joieJouee && Application.isPlaying)
            {
                joieJouee = true;
                JouerLaJoie();
            }
            // Card, art and medal share one opacity and scale from the state.
            PoserLeSujet2D(groupeCarte, carte != null ? carte.transform : null);
            PoserLeSujet2D(groupeArt, hoteArt);
            PoserLeSujet2D(groupeMedaille, medaille != null ? medaille.transform : null);
            if (rayons != null)
            {
                // Coin moments never show rays.
                bool rayonsVisibles = etat.rayons > 0.001f
                    && moment.genre != UI2GenreDeMoment.Pieces;
                Allumer(rayons.gameObject, rayonsVisibles);
                Color tinte = rayons.color;
                tinte.a = 1f * etat.rayons;
                rayons.color = tinte;
                rayons.rectTransform.localEulerAngles = new Vector3(0f, 0f, etat.rayonsAngle);
            }
            if (eclair != null)
            {
                Allumer(eclair.gameObject, etat.eclair > 0.001f);
                // The flash is plain white with the state's alpha.
                eclair.color = new Color(1f, 1f, 1f, etat.eclair);
            }
            if (plateau != null)
            {
                plateau.localScale = Vector3.one * etat.camera;
            }
            // Overrides the day checks set by PoserLeSujet, lighting them step by step from the
            // state.
            for (int i = 0; i < coches.Length; i++)
            {
                if (coches[i] != null)
                {
                    coches[i].color = i < etat.coches
                        ? Color.white
                        : new Color(1f, 1f, 1f, 0.35f);
                }
            }
            Allumer(passer != null ? passer.gameObject : null, etat.passer);
            // Action opacity and armed state come from the timeline.
            ArmerLesActions(etat.actions, etat.actionsArmees);
        }

        /// <summary>
        /// Le déclencheur de joie, joué une fois sur la créature du moment s'il existe.
        /// </summary>
        private const string DeclencheurDeJoie = "Hero";

        private void JouerLaJoie()
        {
            // Uses the first Animator under the creature; without one or without a controller
            // nothing plays.
            Animator animateur = creature != null
                ? creature.GetComponentInChildren<Animator>() : null;
            if (animateur == null || animateur.runtimeAnimatorController == null)
                return;

            // The trigger is set only when the controller declares a Trigger parameter of that
            // name; otherwise the creature is left untouched.
            foreach (AnimatorControllerParameter param in animateur.parameters)
            {
                if (param.type == AnimatorControllerParameterType.Trigger
                    && param.name == DeclencheurDeJoie)
                {
                    animateur.SetTrigger(DeclencheurDeJoie);
                    return;
                }
            }
        }

        /// <summary>Opacité et échelle d'un sujet, heritees par chacun de ses enfants.</summary>
        private void PoserLeSujet2D(CanvasGroup groupe, Transform sujet)
        {
            // The group's opacity passes to every child; a missing group leaves opacity alone.
            if (groupe != null)
            {
                groupe.alpha = etat.sujetOpacite;
            }
            if (sujet != null)
            {
                sujet.localScale = Vector3.one * etat.sujetEchelle;
            }
        }

        private void Update()
        {
            // Runs only in play, while open and on top of the menu stack.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu())
            {
                return;
            }
            // A hold that closed the screen ends the frame.
            if (SuivreLeMaintien())
            {
                return;
            }
            // The spend counter is rechecked every frame; it returns early when nothing changed.
            RecalerLaDepense();
            // Timeline runs until the actions arm; unscaled time keeps it independent of the time
            // scale.
            if (temps >= 0f && !enResume && !etat.actionsArmees)
            {
                float delta = Time.unscaledDeltaTime;
                // Accelerated: FinirLaRevelation at time 1.0 of 2.5 sets 10 s/s, so a 0.016 s
                // frame adds 0.16 and the end is reached in about 0.15 s, clamped at total. Real
                // time is not clamped.
                float suivant = vitesseDePassage > 0f
                    ? Mathf.Min(total, temps + vitesseDePassage * delta)
                    : temps + delta;
                PoserAuTemps(suivant);
                // Checked after every step so the burst fires on the first frame past the reveal.
                JouerLaRevelationSiPassee();
                // La sélection arrive des que les boutons s'arment.
                if (etat.actionsArmees && boutonPrimaire != null
                    && boutonPrimaire.gameObject.activeInHierarchy)
                {
                    // The primary button is selected as soon as the actions arm.
                    PoserLaSelection(boutonPrimaire.gameObject);
                }
                // Un clic ou un tap accélère la révélation.
                var souris = UnityEngine.InputSystem.Pointer.current;
                // Any pointer press during the reveal starts the accelerated pass.
                if (souris != null && souris.press.wasPressedThisFrame)
                {
                    FinirLaRevelation();
                }
            }
            else if (temps >= 0f && etat.actions < 1f)
            {
                PoserAuTemps(temps + Time.unscaledDeltaTime);
            }

            // A gesture that ran skips the focus update for this frame.
            if (LireLesEntrees())
            {
                return;
            }

            SuivreLeFocus();
        }

        private void JouerLaRevelationSiPassee()
        {
            // Once per moment, and only after the reveal point.
            if (salveJouee || !etat.revele)
            {
                return;
            }
            salveJouee = true;
            // The rarity settings give the particle amounts and the sound layer rank.
            UI2Rarete.Reglage cadence = UI2Rarete.Juice(moment.rarete);
            if (UI2Motion.RegimeClair == UI2Motion.Regime.Complet && halo != null)
            {
                // Dans le cadre du téléphone, la salve prend sa quantité de particules.
                if (cadreDuTelephone != null)
                {
                    // Inside the phone frame the burst uses the phone particle count.
                    cadence.particules = cadence.particulesTelephone;
                }
                UI2Particules.Celebrer(halo.rectTransform, cadence, 0f);
            }
            // Sound and rarity layer play even when reduced motion skips the particles.
            UI2Sons.Jouer("event:/ui/unlock_item");
            UI2Rarete.JouerLaCouche(cadence.rang);
        }

        /// <summary>
        /// Accélère la chronologie jusqu'au dernier repère en 0,15 s, en gardant
        /// toutes les étapes visibles.
        /// </summary>
        public void FinirLaRevelation()
        {
            // Ignored in the summary or once the actions are armed.
            if (temps < 0f || etat.actionsArmees)
            {
                return;
            }
            // Speed = remaining / 0.15; with nothing left it is MaxValue, so the next frame
            // reaches the end.
            float reste = Mathf.Max(0f, total - temps);
            vitesseDePassage = reste > 0f
                ? reste / 0.15f
                : float.MaxValue;

            // Outside play there is no Update, so the final frame is posed at once.
            if (!Application.isPlaying)
            {
                PoserAuTemps(total + 1f);
            }
        }

        /// <summary>
        /// Un appui tenu une demi-seconde ferme l'écran. Un appui tenu AVANT
        /// l'ouverture doit d'abord être relâché.
        /// </summary>
        private bool SuivreLeMaintien()
        {
            // Clavier sans saisie de texte, comme tous les menus.
            var clavier = UnityEngine.InputSystem.Keyboard.current;
            // The keyboard is ignored while a text field has input, as in other menus.
            if (UI2MenuBase.UneSaisieDeTexteALaMain()) clavier = null;
            UnityEngine.InputSystem.Gamepad manette = UnityEngine.InputSystem.Gamepad.current;
            var souris = UnityEngine.InputSystem.Pointer.current;
            // Space, Enter, the gamepad south button or a pointer press all count as held.
            bool tenu = (clavier != null
                    && (clavier.spaceKey.isPressed || clavier.enterKey.isPressed))
                || (manette != null && manette.buttonSouth.isPressed)
                || (souris != null && souris.press.isPressed);

            // On ignore une tenue préexistante jusqu'à un relâcher franc.
            if (!tenu)
            {
                // Any frame with nothing held records a release, after which rising edges may
                // count.
                relacheDepuisLOuverture = true;
            }
            else if (!tenuAvant)
            {
                // Front montant : armé uniquement depuis un relâcher après l'ouverture.
                maintienValide = relacheDepuisLOuverture
                    && (enResume || !etat.actionsArmees);
            }
            tenuAvant = tenu;

            // Any release or a disqualified hold resets the count to zero.
            maintien = tenu && maintienValide ? maintien + Time.unscaledDeltaTime : 0f;
            if (maintien < 0.5f)
            {
                return false;
            }
            // After 0.5 s the count resets and Fermer drains the rest of the queue.
            maintien = 0f;
            Fermer();
            return true;
        }

        /// <summary>
        /// Pose l'opacité et l'armement de toutes les actions.
        /// </summary>
        private void ArmerLesActions(float opacite, bool armees)
        {
            // The four actions always share one opacity and armed state; the close button is not
            // part of it.
            Armer(boutonPrimaire, opacite, armees);
            Armer(boutonAjuster, opacite, armees);
            Armer(boutonContinuer, opacite, armees);
            Armer(lien, opacite, armees);
        }

        private static void Armer(UI2ButtonStyle bouton, float opacite, bool armees)
        {
            // A button without a CanvasGroup is left as it is.
            CanvasGroup groupe = bouton != null ? bouton.GetComponent<CanvasGroup>() : null;
            if (groupe != null)
            {
                groupe.alpha = opacite;
                // While unarmed the buttons neither take clicks nor block raycasts, and Appuyer
                // refuses them because they are not interactable.
                groupe.interactable = armees;
                groupe.blocksRaycasts = armees;
            }
        }

        // --- P-10 : le résumé --------------------------------------------------

        /// <summary>
        /// Le résumé prend la suite après deux récompenses montrées, dans une file
        /// d'au moins trois.
        /// </summary>
        public static bool DoitResumer(int dejaMontres, int totalDeLaFile)
        {
            // (2, 3) is true, so the third moment goes to the summary; (2, 2) and (1, 5) are
            // false.
            return totalDeLaFile >= 3 && dejaMontres >= 2;
        }

        /// <summary>
        /// La page qui tient les récompenses restantes d'un même retour.
        /// </summary>
        public void PoserLeResume()
        {
            // Time -1 stops the timeline and clears Revelation; aUnMoment false makes Primaire
            // ignore calls.
            enResume = true;
            aUnMoment = false;
            temps = -1f;
            string langue = UI2Strings.CurrentLanguageCode();

            // Le sujet, son décor et ses textes se cachent derrière le résumé.
            foreach (Component sujet in new Component[] { creature, objetSeul, carte, hoteArt, medaille,
                jours, socle, halo, creux, rayons, eclair, passer, etiquette, famille, objectif })
            {
                if (sujet != null)
                {
                    sujet.gameObject.SetActive(false);
                }
            }
            if (creature != null)
            {
                creature.Vider();
            }

            Ecrire(titre, UI2Strings.Resolve("ui2_moment_resume", langue, "Also received"));
            Ecrire(source, string.Empty);
            if (pastilleSource != null)
            {
                pastilleSource.gameObject.SetActive(false);
            }
            Ecrire(nom, string.Empty);

            // The head was not removed, so the count includes every moment not yet shown.
            int total = UI2FileDesMoments.Compte;
            // With 7 remaining and 4 tiles, 4 tiles show and the extra line reads "+3 more".
            int affiches = Mathf.Min(total, tuilesDuResume.Length);
            for (int i = 0; i < tuilesDuResume.Length; i++)
            {
                UI2MomentDeRecompenseScreen.TuileDeResume tuile = tuilesDuResume[i];
                if (tuile == null || tuile.racine == null)
                {
                    continue;
                }
                // Tiles without a root are skipped; extra tiles are hidden.
                tuile.racine.gameObject.SetActive(i < affiches);
                if (i < affiches)
                {
                    // Each tile is filled from UI2FileDesMoments.A called with its index.
                    PoserLaTuile(tuile, UI2FileDesMoments.A(i), langue);
                }
            }

            if (resumePlus != null)
            {
                resumePlus.text = total > affiches
                    ? UI2Strings.Format("ui2_moment_resume_plus", langue,
                        "+{0} more", UI2ModeleDesResultats.Chiffre(total - affiches))
                    : string.Empty;
                resumePlus.gameObject.SetActive(total > affiches);
            }
            if (resume != null)
            {
                resume.gameObject.SetActive(true);
            }

            // Une seule action, armée : « CONTINUE » ferme la file.
            Allumer(boutonPrimaire != null ? boutonPrimaire.gameObject : null, false);
            Allumer(boutonAjuster != null ? boutonAjuster.gameObject : null, false);
            Allumer(lien != null ? lien.gameObject : null, false);
            // Armed at full opacity straight away, since the summary has no timeline.
            ArmerLesActions(1f, true);
            if (boutonContinuer != null)
            {
                PoserLaSelection(boutonContinuer.gameObject);
            }
        }

        /// <summary>
        /// L'emblème d'une tuile par famille, ou l'art d'un objet de carte ou d'effet.
        /// </summary>
        private void PoserLaTuile(TuileDeResume tuile, UI2Moment m, string langue)
        {
            Sprite icone = null;
            bool de_carte = false;
            string terme;
            // Achievements use their served title, coins the "+" amount.
            if (m.genre == UI2GenreDeMoment.Succes)
            {
                icone = iconeSucces;
                terme = UI2TextesServis.Resoudre(m.succesTitres, langue, () => string.Empty);
            }
            else if (m.genre == UI2GenreDeMoment.Pieces)
            {
                icone = iconePieces;
                terme = "+" + UI2HubScreen.Nombre(m.baps);
            }
            else if (m.genre == UI2GenreDeMoment.ObjetPorte)
            {
                UI2Stubs.Cosmetique c;
                string famille = UI2Stubs.TryGetCosmetique(m.cle, out c)
                    ? c.categorie : string.Empty;
                // Glasses and shoes have their own icons; every other worn category gets the hat
                // icon.
                icone = famille == "glasses" ? iconeLunettes
                    : famille == "shoes" ? iconeChaussures
                    : iconeChapeau;
                terme = UI2Stubs.NomDuCosmetique(m.cle);
            }
            else
            {
                // Card and effect moments show art when the tile has an art host, named by
                // NomDeLObjet.
                de_carte = tuile.hoteArt != null;
                string categorie, repli;
                terme = NomDeLObjet(m, langue, out categorie, out repli);
            }

            if (tuile.icone != null)
            {
                tuile.icone.sprite = icone;
                // The icon is hidden when the art replaces it or when there is no sprite.
                tuile.icone.gameObject.SetActive(!de_carte && icone != null);
            }
            // L'art d'une carte remplace le glyphe.
            if (tuile.hoteArt != null)
            {
                tuile.hoteArt.gameObject.SetActive(de_carte);
                if (de_carte)
                {
                    // The tile's art painter is created or reused on its host, with rarity clamped
                    // to 0.
                    UI2ArtDeRecompense.Assurer(tuile.hoteArt,
                        nom != null ? nom.font : null).Poser(
                            m.kind, m.cle, string.Empty,
                            Mathf.Max(0, m.rarete), false,
                            UI2CartesDeJoueurs.Locale, 0f, langue);
                }
            }

            Ecrire(tuile.nom, terme);
            // Same rarity rule as PoserLeNom: no tag for unknown rarity, achievements or coins.
            bool etage = m.rarete >= 0
                && m.genre != UI2GenreDeMoment.Succes && m.genre != UI2GenreDeMoment.Pieces;
            UI2EtiquetteDeRarete.PeindreLeNom(tuile.nom, etage ? m.rarete : 0);
            if (tuile.etiquette != null)
            {
                tuile.etiquette.gameObject.SetActive(etage);
                if (etage && tuile.etiquetteMot != null)
                {
                    tuile.etiquetteMot.text = UI2Strings.Resolve(
                        UI2Boutique.TermeDeRarete(m.rarete), langue, string.Empty);
                    UI2EtiquetteDeRarete.Peindre(
                        tuile.etiquette, tuile.etiquetteMot, m.rarete,
                        UI2EtiquetteDeRarete.Variante.Pleine);
                }
            }
        }

        /// <summary>
        /// Lit le clavier et la manette et les traduit en geste.
        /// </summary>
        private bool LireLesEntrees()
        {
            // Only presses made this frame count, so holds do not repeat gestures.
            var clavier = UnityEngine.InputSystem.Keyboard.current;
            if (UI2MenuBase.UneSaisieDeTexteALaMain()) clavier = null;
            UnityEngine.InputSystem.Gamepad manette = UnityEngine.InputSystem.Gamepad.current;
            UI2RaccourcisDesResultats.Appuis appuis =
                new UI2RaccourcisDesResultats.Appuis();
            // The shared cancel read decides whether Escape and the east button count.
            bool retour = UI2MenuBase.ReadCancelDown();
            if (clavier != null)
            {
                appuis.entree = clavier.enterKey.wasPressedThisFrame
                    || clavier.numpadEnterKey.wasPressedThisFrame;
                appuis.espace = clavier.spaceKey.wasPressedThisFrame;
                appuis.echap = retour && clavier.escapeKey.wasPressedThisFrame;
            }
            if (manette != null)
            {
                appuis.a = manette.buttonSouth.wasPressedThisFrame;
                appuis.x = manette.buttonWest.wasPressedThisFrame;
                appuis.y = manette.buttonNorth.wasPressedThisFrame;
                appuis.b = retour && manette.buttonEast.wasPressedThisFrame;
            }

            // Un retour venu d'une autre source vaut échap.
            if (retour && !appuis.echap && !appuis.b)
            {
                appuis.echap = true;
            }

            // DuMoment maps the presses using the reveal state, which of adjust and link are
            // shown, and whether a control has focus.
            UI2RaccourcisDesResultats.Geste geste = UI2RaccourcisDesResultats.DuMoment(
                appuis, Revelation,
                boutonAjuster != null && boutonAjuster.gameObject.activeInHierarchy,
                lien != null && lien.gameObject.activeInHierarchy,
                UneEntreeALeFocus());
            if (geste == UI2RaccourcisDesResultats.Geste.Aucun)
            {
                return false;
            }
            // The cancel is consumed only when it produced a gesture.
            if (retour)
            {
                UI2MenuBase.PrendreLeRetour();
            }
            return Executer(geste);
        }

        /// <summary>
        /// Le chemin commun à la souris et aux touches : chaque geste appelle la
        /// méthode même du bouton.
        /// </summary>
        public bool Executer(UI2RaccourcisDesResultats.Geste geste)
        {
            // Each gesture reaches the same method as the matching button's click.
            switch (geste)
            {
                case UI2RaccourcisDesResultats.Geste.PasserLAnimation:
                    FinirLaRevelation();
                    return true;
                case UI2RaccourcisDesResultats.Geste.MomentSuivant:
                    return Appuyer(boutonContinuer);
                case UI2RaccourcisDesResultats.Geste.Ajuster:
                    return Appuyer(boutonAjuster);
                case UI2RaccourcisDesResultats.Geste.Lien:
                    return Appuyer(lien);
                case UI2RaccourcisDesResultats.Geste.Primaire:
                    return Appuyer(boutonPrimaire);
                default:
                    return false;
            }
        }

        private static bool Appuyer(UI2ButtonStyle piece)
        {
            // Hidden buttons refuse the gesture and return false.
            if (piece == null || !piece.gameObject.activeInHierarchy)
            {
                return false;
            }
            UnityEngine.UI.Button bouton = piece.GetComponent<UnityEngine.UI.Button>();
            // An unarmed button is not interactable because its CanvasGroup blocks interaction.
            if (bouton == null || !bouton.IsInteractable())
            {
                return false;
            }
            bouton.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Vrai quand la sélection courante est un contrôle actif de cette fenêtre.
        /// </summary>
        private bool UneEntreeALeFocus()
        {
            // True only when the selection is an active, interactable control inside this screen.
            GameObject selection = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (selection == null || !selection.activeInHierarchy
                || !selection.transform.IsChildOf(transform))
            {
                return false;
            }
            UnityEngine.UI.Selectable selectable = selection.GetComponent<UnityEngine.UI.Selectable>();
            return selectable != null && selectable.IsInteractable();
        }

        /// <summary>
        /// La sélection passe par l'UIManager s'il vit, sinon par l'<c>EventSystem</c>.
        /// </summary>
        private static void PoserLaSelection(GameObject cible)
        {
            // The UIManager handles selection when its singleton exists; otherwise the current
            // EventSystem does.
            if (Singleton<UIManager>.InstanceExists)
            {
                Singleton<UIManager>.Instance.SetSelectedGameObject(cible);
                return;
            }
            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(cible);
            }
        }

        /// <summary>
        /// Entoure le bouton sélectionné de l'anneau de focus, à la manette ou en
        /// navigation clavier seulement.
        /// </summary>
        private void SuivreLeFocus()
        {
            // The ring shows only with a gamepad or keyboard navigation, on an active selection
            // inside this screen.
            GameObject courant = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            bool visible = (UI2Peripherique.ManetteActive
                    || UI2Peripherique.NavigationClavier)
                && courant != null && courant.activeInHierarchy
                && courant.transform.IsChildOf(transform);
            // Nothing changes when both the selection and its visibility are the same as last
            // frame.
            if (courant == selectionSuivie && visible == focusSuiviVisible)
            {
                return;
            }
            selectionSuivie = courant;
            focusSuiviVisible = visible;
            if (anneauDeFocus == null)
            {
                return;
            }
            if (visible)
            {
                // A radius of -1 leaves the ring's default radius.
                anneauDeFocus.Entourer((RectTransform)courant.transform, rayonDesBoutons);
            }
            else
            {
                anneauDeFocus.Eteindre();
            }
        }

        /// <summary>
        /// Le geste primaire : un succès ouvre sa page dans le profil, le reste
        /// s'équipe.
        /// </summary>
        public void Primaire()
        {
            // Ignored in the summary and during the reveal.
            if (!aUnMoment || Revelation)
            {
                return;
            }

            if (moment.genre == UI2GenreDeMoment.Succes)
            {
                if (UI2Menus.Has("UI2PageDuProfil"))
                {
                    // An achievement asks the profile for its achievements tab; if opening fails,
                    // the request is forgotten so it is not replayed later.
                    UI2PageDuProfil.Demander(UI2PageDuProfil.Onglet.Succes,
                        null, moment.succes);
                    if (!UI2Menus.Open("UI2PageDuProfil"))
                    {
                        UI2PageDuProfil.OublierLaDemande();
                    }
                }
                return;
            }

            Equiper();
        }

        /// <summary>
        /// Demande l'équipement du moment au serveur ; le bouton se désarme pendant
        /// la demande et reste désarmé une fois l'objet équipé.
        /// </summary>
        private void Equiper()
        {
            // A pending or completed equip, or a missing button, blocks a new request.
            if (equipementEnCours || equipe || boutonPrimaire == null)
            {
                return;
            }
            equipementEnCours = true;
            boutonPrimaire.SetUsable(false);
            // The moment is captured so the reply can be matched to it.
            UI2Moment montre = moment;
            Action<bool, string> fini = (bool ok, string raison) =>
            {
                // A reply is dropped when the screen is gone, closed, or already on another moment
                // with a different key.
                if (this == null || !IsOpen
                    || !string.Equals(moment.Cle, montre.Cle,
                        StringComparison.Ordinal))
                {
                    return;
                }
                equipementEnCours = false;
                equipe = ok;
                if (ok && boutonPrimaire.label != null)
                {
                    boutonPrimaire.label.text = UI2Strings.Resolve(
                        "ui2_moment_equipe", UI2Strings.CurrentLanguageCode(), "Equipped");
                }
                // Success leaves the button disabled and labelled "Equipped"; failure re-enables
                // it and announces the reason.
                boutonPrimaire.SetUsable(!ok);
                if (!ok)
                {
                    UI2Bandeau.AnnoncerLaRaison(
                        UI2Capabilities.ReasonText(raison), Wrapper);
                }
            };
            if (montre.genre == UI2GenreDeMoment.ObjetPorte)
            {
                // Worn items are equipped on their creature; other moments write their kind and
                // object id into the account slot.
                UI2Cosmetiques.DemanderLEquipementDeduit(
                    CreatureDuMoment(montre), montre.cle,
                    verdict => fini(verdict.reussi, verdict.raison));
                return;
            }
            UI2RecompensesDuCompte.EcrireLEmplacement(montre.kind, montre.objet, fini);
        }

        /// <summary>
        /// Ouvre l'écran d'ajustement sur l'emplacement réglable de l'objet.
        /// </summary>
        public void Ajuster()
        {
            // Ignored during the reveal or when the item has no adjustable slot.
            string emplacement = EmplacementReglable(moment.cle);
            if (Revelation || emplacement.Length == 0)
            {
                return;
            }
            // The adjustment screen is told the creature and slot before it opens.
            UI2AjustementScreen.DemanderLEmplacement(
                CreatureDuMoment(moment), emplacement, true);
            UI2Menus.Open("UI2AjustementScreen");
        }

        /// <summary>
        /// Renvoie vers la collection pour un objet porté ou un effet, sinon vers
        /// la carte du joueur.
        /// </summary>
        public void Lien()
        {
            if (Revelation)
            {
                return;
            }
            // Worn items and effects open the collection; anything else opens the player card,
            // when that menu exists.
            string cible = (moment.genre == UI2GenreDeMoment.ObjetPorte
                || moment.genre == UI2GenreDeMoment.Effet)
                    ? "UI2CollectionScreen"
                    : "UI2CarteDeJoueurScreen";
            if (UI2Menus.Has(cible))
            {
                UI2Menus.Open(cible);
            }
        }

        /// <summary>Passe au moment suivant, ou au résumé, ou referme.</summary>
        public void Suivant()
        {
            // In the summary, Continue closes the whole queue.
            if (enResume)
            {
                Fermer();
                return;
            }

            UI2Moment consomme;
            // The head is removed and counted, so the next MontrerLaTete sees the next moment;
            // with 3 queued, the second Suivant leads to the summary.
            UI2FileDesMoments.Prendre(out consomme);
            montresDansLaFile++;

            if (UI2FileDesMoments.Compte > 0)
            {
                MontrerLaTete();
                return;
            }
            Finir();
        }

        /// <summary>Vide ce qui reste non montré, parce que la récompense est déjà servie.</summary>
        public void Fermer()
        {
            // Clears the rest of the queue before finishing.
            UI2FileDesMoments.Fermer();
            Finir();
        }

        private void Finir()
        {
            aUnMoment = false;
            // The callback is taken and cleared before use, so it runs once even if Finir is
            // called again.
            Action retour = finDeLaFile;
            finDeLaFile = null;
            // On top, the menu closes and then runs the callback; otherwise the callback runs
            // directly.
            if (IsOpen && IsTopMenu())
            {
                UI2Menus.FermerLeSommetPuis(retour);
            }
            else if (retour != null)
            {
                retour();
            }
        }

        // --- Détails -----------------------------------------------------------

        /// <summary>
        /// Le nom d'un objet offert : l'offre d'abord, puis le catalogue des
        /// récompenses, sinon le repli.
        /// </summary>
        /// <returns>Le nom affiché ; la famille et le mot de repli sortent par les
        /// arguments.</returns>
        private static string NomDeLObjet(UI2Moment m, string langue, out string famille, out string repli)
        {
            // An unknown kind gives no family; the fallback name is the family or "New item".
            string terme = TermeDeFamille(m.kind) ?? string.Empty;
            famille = terme.Length > 0
                ? UI2MomentDeRecompenseScreen.Phrase(UI2Strings.Resolve(terme, langue, string.Empty))
                : string.Empty;
            repli = famille.Length > 0
                ? famille
                : UI2Strings.Resolve("ui2_moment_nouvel_objet", langue, "New item");

            // The offer name wins; NomDIdentite returns the fallback when it finds none.
            string nommeParOffre = UI2OffresDeRecompenses.NomDIdentite(m.objet, langue, repli);

            SOLVEDEX.Recompenses.CatalogueDeRecompenses offres = SOLVEDEX.Recompenses.CatalogueDeRecompenses.Actuel;
            bool nommeParUnCatalogue = string.Equals(nommeParOffre, repli, StringComparison.Ordinal);
            // Only when no offer named it does the catalogue name apply, and only if it is
            // non-empty and not just the raw key.
            if (nommeParUnCatalogue && offres != null && !string.IsNullOrEmpty(m.kind) && !string.IsNullOrEmpty(m.cle))
            {
                string nomCarte = offres.Nom(m.kind, m.cle, langue);
                if (!string.IsNullOrEmpty(nomCarte) && !string.Equals(nomCarte, m.cle, StringComparison.Ordinal))
                {
                    nommeParOffre = nomCarte;
                }
            }
            return nommeParOffre;
        }

        /// <summary>La clé du nom de famille d'un identifiant de catégorie.</summary>
        private static string TermeDeFamille(string famille)
        {
            // "boomerang" and "boomerangs" share one key; unknown categories return null, which
            // callers turn into an empty string.
            switch (famille)
            {
                case "icon":
                    return "ui2_boutique_famille_icone";
                case "frame":
                    return "ui2_boutique_famille_cadre";
                case "banner":
                    return "ui2_boutique_famille_banniere";
                case "title":
                    return "ui2_boutique_famille_titre";
                case "emote":
                    return "ui2_boutique_famille_emote";
                case "boomerang":
                    return "ui2_boutique_famille_frisbee";
                case "aura":
                    return "ui2_boutique_famille_aura";
                case "dash_trail":
                    return "ui2_boutique_famille_trainee";
                case "spawn_effect":
                    return "ui2_boutique_famille_apparition";
                case "victory_effect":
                    return "ui2_boutique_famille_victoire";
                case "medal":
                    return "ui2_boutique_famille_medaille";
                case "palette":
                    return "ui2_boutique_famille_palette";
                case "faceplate":
                    return "ui2_boutique_famille_visage";
                case "hats":
                    return "ui2_boutique_famille_chapeau";
                case "glasses":
                    return "ui2_boutique_famille_lunettes";
                case "shoes":
                    return "ui2_boutique_famille_chaussures";
                case "boomerangs":
                    return "ui2_boutique_famille_frisbee";
                default:
                    return null;
            }
        }

        private static void Ecrire(TextMeshProUGUI t, string texte)
        {
            if (t == null)
            {
                return;
            }
            // A null or empty text hides the label so empty lines collapse.
            bool montre = !string.IsNullOrEmpty(texte);
            t.text = montre ? texte : string.Empty;
            t.gameObject.SetActive(montre);
        }

        private static void Allumer(GameObject go, bool allume)
        {
            // Toggles only on change, so the per-frame calls do not call SetActive every frame.
            if (go != null && go.activeSelf != allume)
            {
                go.SetActive(allume);
            }
        }

        /// <summary>Les coches du bandeau de reprise, de gauche à droite.</summary>
        public Image[] coches = new Image[0];

        /// <summary>Les tuiles du résumé.</summary>
        public TuileDeResume[] tuilesDuResume = new TuileDeResume[0];

        /// <summary>
        /// Rayon de l'anneau de focus autour des boutons. -1 laisse la valeur par défaut.
        /// </summary>
        public float rayonDesBoutons = -1f;

        /// <summary>
        /// Force la représentation SANS changer l'appareil mesuré (-1 = mesuré).
        /// </summary>
        [NonSerialized] public int appareilForce = -1;

        // Le temps de la chronologie ; négatif hors révélation.
        private float temps = -1f;

        // Ce qui a été posé. -1 au départ force la première pose.
        private int appareilPose = -1;

        // Le corps d'origine du mot primaire : voir AjusterLeMotAuBouton.
        private float corpsDuMotPrimaire = -1f;


        /// <summary>
        /// Une tuile du résumé.
        /// </summary>
        [Serializable]
        public sealed class TuileDeResume
        {
            /// <summary>
            /// Turned on only for tiles with a moment to show.
            /// </summary>
            public RectTransform racine;
            /// <summary>
            /// Hosts the art that replaces the icon for card and effect moments.
            /// </summary>
            public RectTransform hoteArt;
            public Image icone;
            public TextMeshProUGUI nom;
            /// <summary>
            /// Rarity tag, shown under the same rule as the main screen.
            /// </summary>
            public Image etiquette;
            public TextMeshProUGUI etiquetteMot;
        }

        /// <summary>Le compteur de la dépense, distinct de celui du total du solde.</summary>
        [NonSerialized] private UI2CompteurDeSolde compteurDeDepense;

        /// <summary>
        /// Le dernier montant posé sur le compteur de la dépense ; la sentinelle
        /// force la pose suivante.
        /// </summary>
        [NonSerialized] private int cibleDeLaDepense = int.MinValue;


        /// <summary>L'échelle qu'a reçue le socle.</summary>
        private float echelleDuSocle = 1f;
    }
}
