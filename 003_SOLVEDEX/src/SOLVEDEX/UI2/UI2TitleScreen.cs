/*
 * Runs the game's title screen as a three-state machine: Connexion shows the sign-in column,
 * Attente shows the press-any-key invite, and Chargement shows a loading block while domain data
 * is not ready. When the player enters, it hands off to the screen named by nextScreenName.
 * ChoisirLEtat picks the state from the loading need and the session's liveness, and
 * AppliquerLEtat turns the matching widgets on and off and slides the logo between its two
 * anchors. UI2Auth.EtatChange calls Resynchroniser so the screen can judge its state again. Each
 * frame, Update runs only while the screen is open and on top: it feeds or fades the loading
 * block, and it holds an accepted press as a deferred transition until the domains are complete,
 * capped at AttenteMaximaleSecondes. The sign-in, guest, password-reset and social gestures share
 * the gesteEnCours lock, and a static frame number stops one press from being used twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using RectTransform = UnityEngine.RectTransform;
using DG.Tweening;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Lives as a menu in the UI2 stack; IsOpen, initialSelection, ScreenName and the Init/Cleanup
    /// lifecycle used below are inherited, not declared here.
    /// </summary>
    public sealed class UI2TitleScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2TitleScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2TitleScreen";

        // Pulsation de « press any key ».
        public const float PulseAlphaLow = 0.55f;
        public const float PulseAlphaHigh = 1f;
        /// <summary>
        /// One leg of the yoyo: the invite fades from PulseAlphaHigh down to PulseAlphaLow in 1.6 s
        /// and back in 1.6 s, so a full cycle lasts 3.2 s.
        /// </summary>
        public const float PulseDuration = 1.6f;

        /// <summary>
        /// Its GameObject is active only in Attente and its alpha is driven by the pulse. Its
        /// transform is widened by LayoutStars, and CuireLAnneau copies its anchors and parent.
        /// </summary>
        public CanvasGroup pressAnyKeyGroup;
        public Image logo;

        /// <summary>
        /// Les trois planches de lettermark que le titre sait afficher.
        /// </summary>
        public enum VarianteDeLogotype
        {
            /// <summary>La variante par défaut. L'image `logoVerrou`.</summary>
            Verrou,
            /// <summary>Les lettres ornées du boomerang. L'image `logoAvec`.</summary>
            AvecBoomerang,
            /// <summary>Les mêmes lettres sans l'ornement. L'image `logoSans`.</summary>
            SansBoomerang
        }

        /// <summary>
        /// Read only by ApplyLogo through PlancheDe. When the chosen sprite field is empty,
        /// ApplyLogo falls back to the first assigned sprite.
        /// </summary>
        [Tooltip(
             "Quel lettermark le titre affiche, et SEULEMENT là où il l'affiche (écran TITRE " +
            "et écran d'attente). Sur toutes les autres surfaces - sidebar, onglet navigateur, " +
            "icône de jeu - c'est la variante VERROU qui s'affiche, toujours, SANS réglage : la " +
            "marque a UNE identité, et la promener d'une surface à l'autre selon l'humeur du menu " +
            "ne renseigne sur rien. C'est la règle de TEXTE.md §28, posée à la frappe des planches. " +
            "Objet sélectionnable dans le studio à côté du reste.")]
        public VarianteDeLogotype varianteDeLogotype = VarianteDeLogotype.Verrou;

        /// <summary>
        /// Les trois planches de lettermark.
        /// </summary>
        public Sprite logoVerrou;
        public Sprite logoAvec;
        public Sprite logoSans;

        /// <summary>
        /// PoserLeLogotype reads this as the anchor's distance from the top: 0.3 puts the anchor at
        /// y 0.7 of the parent. A value of zero or below leaves the logo where it is and also turns
        /// off the vertical slide.
        /// </summary>
        [Tooltip("Position du logo en connexion, en fraction depuis le DESSUS de l'écran (1−y) : il s'accroche à sa colonne. Dépendante de sa TAILLE, donc RÉGLABLE (valeurs sauvées dans la carte titre et ses dérivées, §28).")]
        public float logoCentreYConnexion;
        [Tooltip("Position du logo en attente (écran d'invitation), même convention.")]
        public float logoCentreYAttente;

        public TextMeshProUGUI pressAnyKey;
        public CanvasGroup blocChargement;
        /// <summary>
        /// La barre du Chargement : elle avance pendant l'hydratation, se termine en
        /// sortant, puis le bloc s'efface en fondu.
        /// </summary>
        public UI2BarreDeChargement barreDeChargement;
        public TextMeshProUGUI version;
        public TextMeshProUGUI signIn;
        public UI2ButtonStyle lienSignIn;
        /// <summary>
        /// Ramène de la colonne vers l'attente quand un changement de compte a été demandé
        /// et que la session est encore vivante.
        /// </summary>
        public UI2ButtonStyle lienAnnulerChangement;
        /// <summary>
        /// Set by AfficherLaColonne when the sign-in link opens the column from Attente. Only then
        /// is the cancel link shown, and AppliquerLEtat clears the flag on any state other than
        /// Connexion.
        /// </summary>
        bool changementDeCompteEnCours;
        public Image signInLosange;
        /// <summary>
        /// La pastille qui coupe ou rétablit la musique, d'un appui.
        /// </summary>
        public UI2ButtonStyle boutonMuet;
        public GameObject barreMuet;
        public RectTransform colonneConnexion;
        public CanvasGroup groupeColonne;
        public UI2ButtonStyle boutonSeConnecter;
        public TextMeshProUGUI libelleSeConnecter;
        public UI2ButtonStyle lienSEnregistrer;
        public UI2ButtonStyle lienMotDePasseOublie;

        [Tooltip("Le connecteur social (`UI2ConnecteurSocial` : Facebook, Google). Garde le Titre n'a la montrer QUE si un client backend est là ; hors du studio, c'est `conduiteDuBlocSocial`. Sans lien, le bloc part toujours.")]
        public RectTransform blocSocial;

        /// <summary>
        /// La conduite du bloc social quand la capacité `social_login` est absente :
        /// le griser le garde visible, le masquer le retire.
        /// </summary>
        public enum ConduiteSiFerme
        {
            Griser,
            Masquer
        }

        /// <summary>
        /// Checked by BlocSocialVisible: when social_login is available the block shows whatever
        /// this is set to. Otherwise Griser keeps the block and Masquer removes it.
        /// </summary>
        public ConduiteSiFerme conduiteDuBlocSocial;

        /// <summary>
        /// Les plaques du bloc social, dans l'ordre du bloc : Facebook puis Google.
        /// </summary>
        public UI2ButtonStyle plaqueFacebook;

        public UI2ButtonStyle plaqueGoogle;

        /// <summary>
        /// Les mentions posées sous chaque plaque.
        /// </summary>
        public TextMeshProUGUI mentionFacebook;
        public TextMeshProUGUI mentionGoogle;

        /// <summary>
        /// Le bloc posé PENDANT le parcours social, tant que la session attend le
        /// retour du navigateur.
        /// </summary>
        public RectTransform blocAttenteSociale;
        public TextMeshProUGUI titreAttenteSociale;
        public TextMeshProUGUI consigneAttenteSociale;
        public UI2ButtonStyle boutonJAiFini;
        public UI2ButtonStyle boutonAnnulerSocial;

        [Tooltip("'Play as guest' en bas de colonne (HANDOFF-CPLUSPLUS §22.5).")]
        public UI2ButtonStyle lienJouerEnInvite;

        /// <summary>
        /// Transition sans suite ouvrable : on ne quitte PAS le titre et on le
        /// signale une seule fois dans les logs.
        /// </summary>
        public const string NextScreenMissingTag = "UI2_TITLE_NEXT_SCREEN_MISSING";
        public const string QuitTag = "UI2_TITLE_QUIT";

        /// <summary>
        /// Quel état le titre a décidé d'afficher.
        /// </summary>
        public const string EtatTag = "UI2_TITRE_ETAT";

        /// <summary>
        /// Les deux termes de la modale de sortie.
        /// </summary>
        public const string TermeTitreSortie = "ui2_modale_quitter_titre";
        public const string TermeMessageSortie = "ui2_modale_quitter_message";
        public const string TermeTitreEchec = "ui2_login_titre_connexion";
        public const string ForcerLaColonneEnvironmentVariable = "SOLVEDEX_UI2_LOGIN";

        /// <summary>
        /// Holds Connexion, the enum's first value, until AppliquerLEtat first runs. etatDejaPose
        /// tells that default apart from a real choice, so the very first state is never animated.
        /// </summary>
        public UI2TitleScreen.Etat EtatCourant { get; private set; }

        /// <summary>
        /// Kept so StartPulse refuses to start a second looping fade and StopPulse can kill the one
        /// running.
        /// </summary>
        private Tweener pulse;
        /// <summary>
        /// Latch for ReportMissingNextScreen, so the warning is logged once per instance however
        /// many presses hit a missing screen.
        /// </summary>
        private bool reportedMissingNextScreen;
        /// <summary>
        /// Latch for CablerUneFois, which is called from both OnSetup and Init; without it the
        /// buttons would be wired twice.
        /// </summary>
        private bool cable;

        // Un geste (connexion, invité, social) est en cours.
        private bool gesteEnCours;

        /// <summary>
        /// Les étoiles placées de part et d'autre de `press any key`.
        /// </summary>
        public RectTransform etoileGauche;
        public RectTransform etoileDroite;

        /// <summary>
        /// Écart minimal entre le centre de `press any key` et une étoile.
        /// </summary>
        public const float MinimumStarOffset = 300f;

        /// <summary>
        /// Air entre le mot et l'étoile, ajouté à la demi-largeur du texte.
        /// </summary>
        public const float StarGap = 70f;
        /// <summary>
        /// Tracks the UI2Auth.EtatChange subscription, so repeated Init calls never stack handlers
        /// and SeDesabonner removes only what was added.
        /// </summary>
        bool abonne;

        /// <summary>
        /// False until the first AppliquerLEtat, because a slide needs a known previous state to
        /// start from.
        /// </summary>
        bool etatDejaPose;

        // La bascule de mise en page entre colonne et attente.
        Sequence bascule;
        /// <summary>
        /// Format term for the Attente link when a player name is known. The arguments are the
        /// name, then the switch-account label, with the fallback pattern "{0} · {1}".
        /// </summary>
        public const string TermeCompteEtChangement = "ui2_titre_compte_et_changement";

        /// <summary>
        /// Le Chargement est un état de l'écran, pas un écran : le bloc est allumé tant
        /// que les domaines ne sont pas prêts, puis l'écran retombe sur l'état que
        /// `ChoisirLEtat` dit juste.
        /// </summary>
        public const string ChargementTag = "UI2_TITRE_CHARGEMENT";

        /// <summary>
        /// Only SortirDuChargement sets this, and only to true, after the fade ends. From then on
        /// LeChargementEstNecessaire is false, so the loading block does not return on this
        /// instance.
        /// </summary>
        bool chargementClos;
        /// <summary>
        /// True while the exit coroutine runs. ChoisirLEtat returns early while it is set, and
        /// LibererLaSortieDuChargement drops it when the exit overruns its budget or the screen is
        /// disabled.
        /// </summary>
        bool chargementEnSortie;
        /// <summary>
        /// Records that the bar's label was replaced by the title-step text, so the exit can put
        /// the generic loading label back.
        /// </summary>
        bool libelleDeLEtapeMontre;
        /// <summary>
        /// Unscaled time at which the exit began; SuivreLeChargement compares it with
        /// BudgetDeSortieDuChargement.
        /// </summary>
        float sortieArmeeA;
        /// <summary>
        /// Real time at which the deferred transition was armed; Update forces entry once
        /// AttenteMaximaleSecondes have passed since then.
        /// </summary>
        float differeeDepuis;
        /// <summary>
        /// Tracks the UI2EtatsDeDomaine.Complet subscription made by ArmerLaTransitionDifferee, so
        /// it is added once and removed once.
        /// </summary>
        bool abonneAuChargement;
        /// <summary>
        /// Real time from which only the home preparation still holds the entry; -1 means this
        /// clock has not started. LaRetenuePeutFinir lets the entry through 0.5 s after it starts.
        /// </summary>
        float accueilSeulDepuis = -1f;

        public const string PorteDouceTag = "UI2_TITRE_PORTE_DOUCE";

        // L'anneau posé sous l'invite pendant une transition différée.
        public const float DiametreDeLAnneau = 44f;
        /// <summary>
        /// The ring sits this many units below the invite's anchored position. With
        /// DiametreDeLAnneau it forms a 44 by 44 square.
        /// </summary>
        public const float EcartDeLAnneau = 74f;
        /// <summary>
        /// Seconds per full turn. The tween adds -360 degrees around z, which turns clockwise on
        /// screen.
        /// </summary>
        public const float DureeDunTour = 1f;
        /// <summary>
        /// Written into the tint's alpha when the ring is built, so any alpha set on
        /// teinteDeLAnneau is ignored.
        /// </summary>
        public const float OpaciteDeLAnneau = 0.55f;
        public Sprite anneauDeChargement;
        public Color teinteDeLAnneau = Color.white;

        /// <summary>
        /// La créature vedette du jour, tirée du catalogue.
        /// </summary>
        public UI2CreatureStage vedette;
        /// <summary>
        /// Its child named Anneau is hidden by EteindreLAnneauDuBloc each time the loading block is
        /// switched on.
        /// </summary>
        public UI2Chargement chargement;

        public const string VedetteTag = "UI2_TITRE_VEDETTE";

        /// <summary>
        /// Looping rotation tween. ArreterLAnneau kills it before a new one starts and on cleanup
        /// or destroy.
        /// </summary>
        Tweener rotationDeLAnneau;

        /// <summary>
        /// Le bandeau rouge posé sous la carte de connexion quand une suppression de
        /// compte est en cours.
        /// </summary>
        public const string BandeauSuppressionTag = "UI2_TITRE_BANDEAU_SUPPRESSION";

        /// <summary>
        /// Retrait de chaque côté du bandeau par rapport à la carte.
        /// </summary>
        public const float BandeauSuppressionRetraitLateral = 24f;
        /// <summary>
        /// Built lazily on the first Connexion that has a live deletion mark; later calls only
        /// show, hide or retext it.
        /// </summary>
        public RectTransform BandeauDeSuppression { get; private set; }
        public TextMeshProUGUI BandeauDeSuppressionTexte { get; private set; }

        /// <summary>
        /// Fallback width in units, used when largeurDuLogo is not above 1; the height follows the
        /// sprite's aspect.
        /// </summary>
        public const float LogoWidth = 1160f;

        /// <summary>
        /// Largeur du logotype posée par l'assembleur, prise à la place de `LogoWidth`
        /// quand elle vaut plus d'un pixel.
        /// </summary>
        public float largeurDuLogo;

        /// <summary>
        /// Looked up in UI2Menus. An empty or unknown name keeps the title on screen and is logged
        /// once.
        /// </summary>
        public string nextScreenName = string.Empty;

        /// <summary>
        /// Le titre n'est pas un écran d'attente : il a sa propre modale de sortie.
        /// </summary>
        public override bool EstUnEcranDAttente
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Numéro de la dernière image où un appui a été consommé : un même appui ne
        /// doit pas servir deux fois.
        /// </summary>
        private static int imageDuDernierAppui = -1;

        /// <summary>
        /// Vrai si un appui a déjà été consommé pendant cette image.
        /// </summary>
        public static bool UnAppuiConsommeCetteImage
        {
            get
            {
                // Static, so one record is shared by every title instance and read through
                // UnAppuiConsommeCetteImage. It holds only for the frame in which
                // NoterUnAppuiConsomme last ran.
                return imageDuDernierAppui == UnityEngine.Time.frameCount;
            }
        }

        public static void NoterUnAppuiConsomme()
        {
            // Called when a gesture is armed, when entry is attempted, and when Update reads entry
            // or cancel. Anything that checks UnAppuiConsommeCetteImage later in the same frame
            // then sees the press as spent.
            imageDuDernierAppui = UnityEngine.Time.frameCount;
        }

        /// <summary>
        /// Runs on each open. LayoutStars comes after ChoisirLEtat because entering Attente may
        /// swap the invite text, and the text's width places the stars.
        /// </summary>
        public override void Init()
        {
            CablerUneFois();
            ChoisirLEtat();
            base.Init();
            LayoutStars();
            PoserLaVersion();
            PoserLesCapacites();
            PoserLEtatDuMuet();
            StartPulse();
            SAbonnerALaResynchronisation();
            PoserLaVedetteDuJour();
        }

        private void SAbonnerALaResynchronisation()
        {
            // Guarded so that reopening the screen adds the handler only once.
            if (abonne) return;
            abonne = true;
            UI2Auth.EtatChange += Resynchroniser;
        }

        private void SeDesabonner()
        {
            // The domain-completion subscription and the ring are dropped even when the auth
            // handler was never added.
            SeDesabonnerDuChargement();
            ArreterLAnneau();
            if (!abonne) return;
            abonne = false;
            UI2Auth.EtatChange -= Resynchroniser;
        }

        public void Resynchroniser()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so a
            // handler still subscribed after destruction returns here.
            if (this == null || !IsOpen) return;
            // The previous state is kept to tell whether judging again changed anything.
            UI2TitleScreen.Etat avant = EtatCourant;
            ChoisirLEtat();
            PoserLesCapacites();
            // Focus is repaired only when the state actually changed and this screen is top of the
            // stack; in every other case the selection is left alone.
            if (avant == EtatCourant || initialSelection == null
                || !Singleton<UIManager>.InstanceExists || !EstAuSommetDeLaPile) return;

            var systeme = UnityEngine.EventSystems.EventSystem.current;
            GameObject selection = systeme != null ? systeme.currentSelectedGameObject : null;
            // If the state switch hid the selected object, or nothing is selected, focus goes back
            // to initialSelection so a controller user is not left without a selection.
            if (selection == null || !selection.activeInHierarchy)
            {
                Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);
            }
        }

        /// <summary>
        /// Checks in order of priority: an exit in progress, then an open loading state, then the
        /// need to load, then the session's liveness. Example: with domains complete, no title
        /// step, chargementClos true and a live session, the result is Attente. With the column
        /// forced by the environment variable, the result is Connexion.
        /// </summary>
        public void ChoisirLEtat()
        {
            // The exit coroutine calls this method itself when it ends, so any call made before
            // then is ignored.
            if (chargementEnSortie) return;
            if (EtatCourant == UI2TitleScreen.Etat.Chargement && !chargementClos)
            {
                // StartCoroutine runs SortirDuChargement up to its first yield at once.
                // chargementEnSortie is therefore already true when this returns, and the guard
                // above turns back a second call.
                if (!LeChargementEstNecessaire())
                {
                    StartCoroutine(SortirDuChargement());
                }
                return;
            }
            if (LeChargementEstNecessaire())
            {
                AppliquerLEtat(UI2TitleScreen.Etat.Chargement);
                return;
            }
            AppliquerLEtat(SessionVivantePourLAffichage()
                ? UI2TitleScreen.Etat.Attente
                : UI2TitleScreen.Etat.Connexion);
        }

        private static bool SessionVivantePourLAffichage()
        {
            // Outside play mode the session counts as dead, so editor previews show the column.
            return Application.isPlaying && UI2Auth.SessionVivante && !ColonneForcee();
        }

        public bool LeChargementEstNecessaire()
        {
            // Loading is needed only in play, only before the block has ever closed, only when the
            // block exists, and only while domain data is incomplete or a title-step prewarm is
            // awaited.
            return Application.isPlaying && !chargementClos && blocChargement != null
                && (!UI2EtatsDeDomaine.InstantaneComplet || UI2PrechauffageDeStudio.EtapeDuTitreAttendue);
        }

        public static bool ColonneForcee()
        {
            // Any non-empty value other than "0" forces the column: "1" or "yes" force it, while
            // "0" or no value do not.
            string valeur = UI2Dev.ReadGuardedEnvironmentVariable(ForcerLaColonneEnvironmentVariable);
            return !string.IsNullOrEmpty(valeur) && valeur != "0";
        }

        /// <summary>
        /// The slide runs only between Connexion and Attente: never on the first call, never into
        /// or out of Chargement, and never when the state is unchanged.
        /// </summary>
        public void AppliquerLEtat(UI2TitleScreen.Etat etat)
        {
            UI2TitleScreen.Etat precedent = EtatCourant;
            bool animer = etatDejaPose && precedent != etat
                          && etat != UI2TitleScreen.Etat.Chargement
                          && precedent != UI2TitleScreen.Etat.Chargement;
            etatDejaPose = true;
            EtatCourant = etat;
            bool connexion = etat == UI2TitleScreen.Etat.Connexion;
            bool attente = etat == UI2TitleScreen.Etat.Attente;
            bool enChargement = etat == UI2TitleScreen.Etat.Chargement;

            // Menu music is requested on each non-loading state; during Chargement it is left as
            // it is.
            if (!enChargement && Singleton<AudioManager>.InstanceExists)
            {
                Singleton<AudioManager>.Instance.PlayMenuMusic(false);
            }
            if (colonneConnexion != null) colonneConnexion.gameObject.SetActive(connexion);
            // The deletion banner only belongs on the column, so the method is told whether this
            // state is Connexion.
            PoserLeBandeauDeSuppression(connexion);
            if (pressAnyKeyGroup != null) pressAnyKeyGroup.gameObject.SetActive(attente);
            // The device-specific invite text is refreshed each time Attente is applied, since the
            // input device may have changed since the last time.
            if (attente) PoserLInviteDuPeripherique();

            if (blocChargement != null)
            {
                blocChargement.gameObject.SetActive(enChargement);
                if (enChargement)
                {
                    // Alpha is reset to 1 because an earlier exit fade may have left the group at
                    // 0.
                    blocChargement.alpha = 1f;
                    EteindreLAnneauDuBloc();
                    // The LOADING label is written only when entering Chargement, so a title-step
                    // text set by SuivreLeChargement is not overwritten by later calls.
                    if (precedent != UI2TitleScreen.Etat.Chargement && barreDeChargement != null
                        && barreDeChargement.libelle != null)
                    {
                        barreDeChargement.libelle.text = UI2Strings.Resolve("ui2_chargement_libelle",
                            UI2Strings.CurrentLanguageCode(), "LOADING…");
                    }
                }
            }

            // During Chargement the logo is already placed where the following state will want it.
            // That is the column anchor when there is no live session and the invite anchor
            // otherwise, so leaving loading needs no move.
            bool logoEnColonne = enChargement ? !SessionVivantePourLAffichage() : connexion;
            // departY is taken from the previous state before PoserLeLogotype moves the anchor, so
            // the slide starts from the old height.
            float departY = LogoEnColonnePourLEtat(precedent) ? logoCentreYConnexion : logoCentreYAttente;
            PoserLeLogotype(logoEnColonne);
            if (animer)
            {
                float arriveeY = logoEnColonne ? logoCentreYConnexion : logoCentreYAttente;
                RectTransform parent = logo != null ? logo.rectTransform.parent as RectTransform : null;
                // The offset is the difference between the anchors, scaled by the parent's height:
                // going from 0.6 to 0.3 in a 1000-unit parent gives -300 units.
                float decalage = parent != null ? (arriveeY - departY) * parent.rect.height : 0f;
                // Any running slide is killed first, so two sequences never fight over the logo.
                bascule = UI2Motion.Tuer(bascule);
                // The logo moves only when both anchors are set. The faded-in group is the column
                // in Connexion, the invite in Attente, and none otherwise.
                bascule = UI2Motion.BasculerLeTitre(
                    logo != null && departY > 0f && arriveeY > 0f ? logo.rectTransform : null,
                    decalage,
                    connexion ? groupeColonne : attente ? pressAnyKeyGroup : null,
                    gameObject);
            }

            if (lienSignIn != null) lienSignIn.gameObject.SetActive(attente);
            // Leaving the column ends any account switch, so the cancel link does not come back
            // later by itself.
            if (!connexion) changementDeCompteEnCours = false;
            if (lienAnnulerChangement != null)
            {
                lienAnnulerChangement.gameObject.SetActive(connexion && changementDeCompteEnCours);
            }
            if (signInLosange != null) signInLosange.gameObject.SetActive(attente);
            if (signIn != null && attente)
            {
                string langue = UI2Strings.CurrentLanguageCode();
                string changer = UI2Strings.Resolve("ui2_login_changer_de_compte", langue, "Switch account");
                // The player's name is used only in play with the backend online; otherwise the
                // link shows the switch-account label alone.
                string pseudo = Application.isPlaying && UI2Stubs.BackendEnLigne ? UI2Stubs.Pseudo : null;
                // Rich text is off, so a name holding tag-like text is shown exactly as typed.
                signIn.richText = false;
                signIn.text = string.IsNullOrEmpty(pseudo)
                    ? changer
                    : UI2Strings.Format(TermeCompteEtChangement, langue, "{0} · {1}", pseudo, changer);
            }

            Debug.Log("[BBBUI2] UI2_TITRE_ETAT etat=" + etat
                + " session=" + (Application.isPlaying && UI2Auth.SessionVivante ? 1 : 0)
                + " forcee=" + (ColonneForcee() ? 1 : 0));
        }

        public static string TermeDeLInvite(bool auDoigt)
        {
            // Touch or compact layouts get the tap wording; every other case gets the any-key
            // wording.
            return auDoigt ? "ui2_titre_touche_ecran" : "ui2_titre_press_any_key";
        }

        private void PoserLInviteDuPeripherique()
        {
            if (pressAnyKey == null) return;
            // A compact variant always uses the tap wording, whatever the current device.
            bool auDoigt = UI2VarianteCompacte.EstUneVariante(this)
                           || UI2Peripherique.Courant == UI2Peripherique.Genre.Tactile;
            string terme = TermeDeLInvite(auDoigt);
            var localize = pressAnyKey.GetComponent<I2.Loc.Localize>();
            // If the localisation component already holds this term, nothing changes, and the text
            // and star layout stay as they are.
            if (localize != null && localize.Term == terme) return;
            if (localize != null) localize.SetTerm(terme);
            // The text is also resolved directly, with an English fallback, so the label and its
            // measured width are current for LayoutStars just below.
            pressAnyKey.text = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(),
                auDoigt ? "TAP TO START" : "PRESS ANY KEY");
            LayoutStars();
        }

        private bool LogoEnColonnePourLEtat(UI2TitleScreen.Etat etat)
        {
            // Connexion maps to the column anchor and Attente to the invite anchor. Chargement
            // follows the session, matching the choice made in AppliquerLEtat.
            if (etat != UI2TitleScreen.Etat.Chargement) return etat == UI2TitleScreen.Etat.Connexion;
            return !SessionVivantePourLAffichage();
        }

        public void PoserLeLogotype(bool colonne)
        {
            float centreY = colonne ? logoCentreYConnexion : logoCentreYAttente;
            // A missing logo or a fraction of zero or below leaves the logo where the prefab
            // placed it.
            if (logo == null || centreY <= 0f) return;
            RectTransform rect = logo.rectTransform;
            // Min and max anchors meet at one point and the offset is zeroed, so the pivot sits
            // exactly at that fraction: centreY 0.25 gives anchor y 0.75.
            rect.anchorMin = new Vector2(0.5f, 1f - centreY);
            rect.anchorMax = new Vector2(0.5f, 1f - centreY);
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>Pose les capacités sur les liens et le bloc social, puis recoud la
        /// navigation.</summary>
        public void PoserLesCapacites()
        {
            // Capabilities are applied before navigation is rebuilt, because RecoudreLaNavigation
            // links only the gestures that are active at that moment.
            UI2Capabilities.ApplyTo(lienMotDePasseOublie, "password_reset");
            UI2Capabilities.ApplyTo(lienSEnregistrer, "account_register");

            if (blocSocial != null) blocSocial.gameObject.SetActive(BlocSocialVisible);
            PoserLesPlaquesSociales();
            // While a browser round-trip is pending, PoserLAttenteSociale may override the block's
            // visibility; it also stitches navigation again.
            PoserLAttenteSociale();
            RecoudreLaNavigation();
        }

        /// <summary>
        /// Les textes des plaques et leurs raisons, dans l'ordre du bloc.
        /// </summary>
        readonly List<string> textesSociaux = new List<string>();
        /// <summary>
        /// Both lists are reused and cleared at the start of PoserLesPlaquesSociales. Both follow
        /// the block order, so index 0 is the first plate and index 1 the second.
        /// </summary>
        readonly List<UI2Auth.EtatDePlaqueSociale> raisonsSociales =
            new List<UI2Auth.EtatDePlaqueSociale>();

        private void PoserLesPlaquesSociales()
        {
            raisonsSociales.Clear();
            textesSociaux.Clear();

            // D'abord tous les textes, pour que chaque mention puisse être comparée
            // aux autres.
            PourChaquePlaqueSociale(
                (plaque, mention, fournisseur) => textesSociaux.Add(
                    UI2ParcoursSocial.TexteDeLaPlaque(plaque, fournisseur)));

            // The lambda captures index and advances it after each plate, so it walks the same
            // order PourChaquePlaqueSociale used to collect the texts.
            int index = 0;
            PourChaquePlaqueSociale(
                (plaque, mention, fournisseur) =>
                {
                    string texte = textesSociaux[index];
                    // A mention judged as already said is blanked on its plate, and the plate is
                    // then recorded as having no mention of its own.
                    bool ARasDuConsolide =
                        UI2Auth.MentionEffaceeCarDejaDite(textesSociaux, index);
                    bool PartageeEnFin = UI2Auth.MentionPartagee(textesSociaux, index);
                    UI2ParcoursSocial.PoserLaMention(mention,
                                                    ARasDuConsolide ? string.Empty : texte,
                                                    plaque, PartageeEnFin, ARasDuConsolide);
                    // One record per plate, in block order; once both are filled they go to
                    // UI2Auth.VerifierLesRaisonsSociales.
                    raisonsSociales.Add(new UI2Auth.EtatDePlaqueSociale
                    {
                        fournisseur = fournisseur,
                        capacite = UI2Auth.CapaciteSocialeDe(fournisseur),
                        aSaPropreMention = mention != null && !ARasDuConsolide
                                           && !string.IsNullOrEmpty(texte),
                        fermee = !UI2ParcoursSocial.PlaqueOuverte(fournisseur),
                        raison = texte,
                    });
                    index++;
                });
            VerifierLesRaisonsSociales();
        }

        /// <summary>Les deux plaques dans l'ordre du BLOC (Facebook, puis Google).</summary>
        private void PourChaquePlaqueSociale(
            System.Action<UI2ButtonStyle, TextMeshProUGUI, string> geste)
        {
            // Order matters: both passes in PoserLesPlaquesSociales index the same lists by this
            // call order.
            geste(plaqueFacebook, mentionFacebook, "facebook");
            geste(plaqueGoogle, mentionGoogle, "google");
        }

        public void RecoudreLaNavigation() {
            // Two vertical loops share several gestures. Chainer rewrites up and down on every
            // member it keeps, so a gesture present in both lists ends with the links from the
            // second call.
            UI2TitleScreen.Chainer(new[] { boutonSeConnecter, lienSEnregistrer,
                                      plaqueFacebook, boutonJAiFini, lienJouerEnInvite, boutonMuet });
            UI2TitleScreen.Chainer(new[] { boutonSeConnecter, lienMotDePasseOublie,
                                      plaqueGoogle, boutonAnnulerSocial, lienJouerEnInvite,
                                      lienAnnulerChangement, boutonMuet });
            // On its own, the sign-in link loops onto itself for both up and down.
            UI2TitleScreen.Chainer(new[] { lienSignIn });

            // Le lien de changement de compte et la pastille muette se rejoignent quand
            // le lien est visible.
            if (lienSignIn != null && lienSignIn.gameObject.activeInHierarchy)
            {
                // Up and down then cycle between the link and the mute pill, and CoudreCoteACote
                // sets left and right.
                UI2TitleScreen.Chainer(new[] { lienSignIn, boutonMuet });
                CoudreCoteACote(lienSignIn, boutonMuet);
            }
        }

        /// <summary>Couture croisée de deux gestes côte à côte : chacun renvoie vers
        /// l'autre, en navigation explicite.</summary>
        private static void CoudreCoteACote(UI2ButtonStyle gauche, UI2ButtonStyle droite)
        {
            // The left side only has to exist, but the right side must also be active; an inactive
            // mute pill leaves the link's navigation as it was.
            var aGauche = gauche != null
                ? gauche.GetComponent<UnityEngine.UI.Selectable>() : null;
            var aDroite = droite != null && droite.gameObject.activeInHierarchy
                ? droite.GetComponent<UnityEngine.UI.Selectable>() : null;
            if (aGauche == null || aDroite == null) return;

            // Navigation is a struct: it is copied, edited and assigned back, and an edit to the
            // copy alone would be lost.
            var a = aGauche.navigation;
            a.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            a.selectOnRight = aDroite;
            aGauche.navigation = a;

            var z = aDroite.navigation;
            z.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            z.selectOnLeft = aGauche;
            aDroite.navigation = z;
        }

        /// <summary>Tous les gestes visibles d'une colonne, fermés en boucle haut/bas.</summary>
        static void Chainer(UI2ButtonStyle[] colonne)
        {
            // Nulls, inactive gestures and repeated selectables are skipped, so hidden controls
            // never join the loop.
            var selectables = new List<UnityEngine.UI.Selectable>();
            for (int i = 0; i < colonne.Length; i++)
            {
                if (colonne[i] == null || !colonne[i].gameObject.activeInHierarchy) continue;
                var sel = colonne[i].GetComponent<UnityEngine.UI.Selectable>();
                if (sel != null && !selectables.Contains(sel)) selectables.Add(sel);
            }
            for (int i = 0; i < selectables.Count; i++)
            {
                var nav = selectables[i].navigation;
                nav.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                // The ends wrap: with A, B and C visible, A goes up to C and C goes down to A,
                // while a lone selectable points to itself both ways. Left and right links are not
                // touched.
                nav.selectOnUp = i > 0 ? selectables[i - 1] : selectables[selectables.Count - 1];
                nav.selectOnDown = i < selectables.Count - 1 ? selectables[i + 1] : selectables[0];
                selectables[i].navigation = nav;
            }
        }

        private void VerifierLesRaisonsSociales()
        {
            UI2Auth.VerifierLesRaisonsSociales(raisonsSociales);
        }

        public void PoserLaVersion()
        {
            if (version == null) return;
            version.text = TexteDeVersion(Application.version, Application.buildGUID,
                                          UI2Strings.CurrentLanguageCode());
        }

        /// <summary>
        /// « v{version} build {7 premiers caractères du GUID} » ; sans GUID utilisable
        /// (vide ou tout à zéro), seulement la version.
        /// </summary>
        public static string TexteDeVersion(string versionApplication, string buildGuid, string langue)
        {
            // An empty version shows as a dash. Version "1.4.0" with build "abcdef123456" gives
            // "v1.4.0 build abcdef1" under the fallback format.
            string versionTexte = string.IsNullOrWhiteSpace(versionApplication) ? "—" : versionApplication.Trim();
            string build = string.IsNullOrWhiteSpace(buildGuid) ? string.Empty : buildGuid.Trim();
            if (build.Trim('0').Length == 0) build = string.Empty;
            if (build.Length == 0)
            {
                return string.Format(UI2Strings.Resolve("ui2_titre_version_sans_build", langue, "v{0}"),
                                     versionTexte);
            }
            // Only the first seven characters are kept; a shorter build is shown whole.
            if (build.Length > 7) build = build.Substring(0, 7);
            return string.Format(UI2Strings.Resolve("ui2_titre_version", langue, "v{0} build {1}"),
                                 versionTexte, build);
        }

        private void CablerUneFois()
        {
            if (cable) return;
            cable = true;
            Cabler(boutonSeConnecter, OuvrirLaConnexion);
            Cabler(lienSEnregistrer, OuvrirLInscription);
            Cabler(lienMotDePasseOublie, MotDePasseOublie);
            // Each closure captures its own plate and provider name, so one handler serves both
            // plates.
            PourChaquePlaqueSociale(
                (plaque, mention, fournisseur) =>
                    Cabler(plaque, () => GesteSocial(plaque, fournisseur)));
            Cabler(boutonJAiFini, JAiFiniLeSocial);
            Cabler(boutonAnnulerSocial, AnnulerLeSocial);
            Cabler(lienJouerEnInvite, JouerEnInvite);
            Cabler(lienSignIn, AfficherLaColonne);
            Cabler(lienAnnulerChangement, AnnulerLeChangementDeCompte);
            Cabler(boutonMuet, BasculerLaMusique);
        }

        public static bool LaMusiqueEstCoupee()
        {
            // Without a settings manager, the music counts as playing.
            return Singleton<SettingsManager>.InstanceExists && Singleton<SettingsManager>.Instance.MusicMuted;
        }

        public void BasculerLaMusique()
        {
            if (Singleton<SettingsManager>.InstanceExists)
            {
                // Flips the stored value, then redraws the bar from what was stored.
                Singleton<SettingsManager>.Instance.SetMusicMuted(!LaMusiqueEstCoupee());
            }
            PoserLEtatDuMuet();
            var systeme = UnityEngine.EventSystems.EventSystem.current;
            // In Attente, the selection is cleared when it sits on the mute pill.
            if (EtatCourant == UI2TitleScreen.Etat.Attente && boutonMuet != null && systeme != null
                && systeme.currentSelectedGameObject == boutonMuet.gameObject)
            {
                systeme.SetSelectedGameObject(null);
            }
        }

        public void PoserLEtatDuMuet()
        {
            if (barreMuet != null) barreMuet.SetActive(LaMusiqueEstCoupee());
        }

        public bool UnAppuiFaitEntrer(bool unBoutonEstTombe)
        {
            // Any button counts as entry unless the press is on the mute pill or the sign-in link,
            // so using those two does not also start the game.
            return unBoutonEstTombe && !LAppuiTientLeBouton(boutonMuet) && !LAppuiTientLeBouton(lienSignIn);
        }

        public bool UnDoigtFaitEntrer(bool doigtLeve, Vector2 depart)
        {
            // Finger entry is judged on where the touch started, not where it lifted.
            return doigtLeve && !LePointEstSurLeBouton(boutonMuet, depart)
                   && !LePointEstSurLeBouton(lienSignIn, depart);
        }

        private static bool LAppuiTientLeBouton(UI2ButtonStyle bouton)
        {
            // Three checks, in order: the button's own pressed state, then any mouse button
            // pressed this frame over it, then a touch beginning this frame over it.
            if (bouton == null || !bouton.gameObject.activeInHierarchy) return false;
            if (bouton.EstEnfonce) return true;

            var souris = UnityEngine.InputSystem.Mouse.current;
            if (souris != null
                && (souris.leftButton.wasPressedThisFrame || souris.rightButton.wasPressedThisFrame
                    || souris.middleButton.wasPressedThisFrame)
                && LePointEstSurLeBouton(bouton, souris.position.ReadValue()))
            {
                return true;
            }

            var ecran = UnityEngine.InputSystem.Touchscreen.current;
            return ecran != null && ecran.primaryTouch.press.wasPressedThisFrame
                   && LePointEstSurLeBouton(bouton, ecran.primaryTouch.position.ReadValue());
        }

        private static bool LePointEstSurLeBouton(UI2ButtonStyle bouton, Vector2 point)
        {
            if (bouton == null || !bouton.gameObject.activeInHierarchy) return false;
            RectTransform rect = bouton.transform as RectTransform;
            Canvas canvas = rect != null ? rect.GetComponentInParent<Canvas>() : null;
            if (canvas == null) return false;
            // Hit-testing uses the root canvas: an overlay canvas needs a null camera, and any
            // other render mode uses its world camera.
            canvas = canvas.rootCanvas;
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, point, camera);
        }

        private void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            // A style without a Button passes null on to Lier.
            Lier(style != null ? style.GetComponent<Button>() : null, action);
        }

        public void AnnulerLeChangementDeCompte()
        {
            // Without a live session there is nothing to return to, so cancelling the switch lands
            // on the column with focus reset. With a live session it returns to Attente.
            if (!SessionVivantePourLAffichage())
            {
                changementDeCompteEnCours = false;
                AppliquerLEtat(UI2TitleScreen.Etat.Connexion);
                RecoudreLaNavigation();
                if (initialSelection != null && Singleton<UIManager>.InstanceExists)
                {
                    Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);
                }
                return;
            }
            AppliquerLEtat(UI2TitleScreen.Etat.Attente);
            RecoudreLaNavigation();
        }

        public void AfficherLaColonne()
        {
            // The flag is set before AppliquerLEtat, so the cancel link shows in this very
            // application.
            changementDeCompteEnCours = true;
            AppliquerLEtat(UI2TitleScreen.Etat.Connexion);
            // Capabilities are applied again now that the column is active, and that also rebuilds
            // navigation from what is visible.
            PoserLesCapacites();
            if (initialSelection != null && Singleton<UIManager>.InstanceExists)
            {
                Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);
            }
        }

        public void OuvrirLaConnexion()
        {
            // Entrer is the success callback, so a completed sign-in moves straight to the next
            // screen.
            UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Connexion, Entrer, null, null, false);
        }

        public void OuvrirLInscription()
        {
            UI2LoginModal.Ouvrir(UI2LoginModal.Mode.Inscription, Entrer, null, null, false);
        }

        public void MotDePasseOublie()
        {
            // Ignored while another gesture is pending.
            if (gesteEnCours) return;
            if (!UI2Capabilities.IsAvailable("password_reset"))
            {
                Refuser(lienMotDePasseOublie, "password_reset");
                return;
            }
            // Opens the reset request with an empty address and Entrer as its completion. When the
            // modal cannot open, the link is marked refused and the capability's reason text is
            // shown.
            if (UI2ResetModal.OuvrirLaDemande(string.Empty, Entrer))
            {
                Debug.Log("[BBBUI2] UI2_TITRE_ETAT oubli=ouvert depuis=titre");
                return;
            }
            Debug.LogWarning("[BBBUI2] UI2_TITRE_ETAT oubli=refuse cause=modale-reset-indisponible");
            if (lienMotDePasseOublie != null) lienMotDePasseOublie.Refuse();
            UI2AlertModal.AnnoncerTexte(TermeTitreEchec,
                UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode("password_reset")),
                "password_reset");
        }

        public void GesteSocial(UI2ButtonStyle plaque, string fournisseur)
        {
            // A closed plate is refused with its own cause and reason text instead of starting the
            // flow.
            if (gesteEnCours) return;
            if (!UI2ParcoursSocial.PlaqueOuverte(fournisseur))
            {
                RefuserLaPlaqueSociale(plaque, fournisseur);
                return;
            }
            LancerLeParcoursSocial(plaque, fournisseur);
        }

        private bool BlocSocialVisible
        {
            get
            {
                // The block is hidden in only one case: social_login is unavailable and the
                // setting is Masquer.
                return UI2Capabilities.IsAvailable("social_login")
                       || conduiteDuBlocSocial == ConduiteSiFerme.Griser;
            }
        }

        private void RefuserLaPlaqueSociale(UI2ButtonStyle plaque, string fournisseur)
        {
            string cause = UI2ParcoursSocial.CauseDeLaPlaque(fournisseur);
            Debug.LogWarning("[BBBUI2] UI2_TITRE_ETAT social=refuse fournisseur=" + fournisseur + " cause=" + cause);
            if (plaque != null) plaque.Refuse();
            UI2AlertModal.AnnoncerTexte(TermeTitreEchec,
                UI2Capabilities.ReasonText(UI2ParcoursSocial.RaisonDeLaPlaque(fournisseur)), cause);
        }

        private void LancerLeParcoursSocial(UI2ButtonStyle plaque, string fournisseur)
        {
            // With no current routine there is no backend client, and the refusal is reported as
            // offline through the same path used for guest failures.
            UI2SocialRoutine routine = UI2SocialRoutine.Courante;
            if (routine == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_TITRE_ETAT social=refuse fournisseur=" + fournisseur
                    + " cause=aucun-client-backend");
                if (plaque != null) plaque.Refuse();
                AnnoncerLEchec(UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, "no-backend-client"));
                return;
            }
            // The wait is armed before launching, so the column locks at once. A launch that
            // returns false unlocks it, and the social blocks are redrawn either way.
            ArmerLAttente(true);
            if (!routine.Lancer(fournisseur, RecevoirLeVerdictSocial, PoserLAttenteSociale))
            {
                ArmerLAttente(false);
            }
            PoserLAttenteSociale();
        }

        private void RecevoirLeVerdictSocial(UI2ParcoursSocial.Verdict verdict)
        {
            // Every verdict ends the wait first.
            ArmerLAttente(false);
            PoserLAttenteSociale();
            // A pending cession question takes over from the verdict: the modal is asked instead
            // of entering or alerting.
            if (PrendreLaQuestionDeCession())
            {
                PoserLaQuestionDeCession();
                return;
            }
            if (verdict.Reussi)
            {
                UI2ParcoursSocial.AnnoncerLaReussite(verdict);
                Entrer();
                return;
            }
            string phrase = UI2ParcoursSocial.Phrase(verdict, UI2Strings.CurrentLanguageCode());
            // An empty phrase means this verdict shows no alert.
            if (string.IsNullOrEmpty(phrase)) return;
            UI2AlertModal.AnnoncerTexte(TermeTitreEchec, phrase, verdict.resultat.CodeServeur);
        }

        public bool PrendreLaQuestionDeCession()
        {
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            // The routine is asked to take the question only when one is posed, and it receives
            // this screen's verdict and redraw callbacks.
            return routine != null && routine.QuestionDeCessionPosee
                   && routine.PrendreLaQuestionDeCession(RecevoirLeVerdictSocial, PoserLAttenteSociale);
        }

        public void PoserLaQuestionDeCession()
        {
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            // Requires the question to have been taken through PrendreLaQuestionDeCession first.
            if (routine == null || !routine.QuestionDeCessionPrise) return;
            string fournisseur = routine.Fournisseur;
            // Three callbacks. The first gives up and opens the sign-in modal. The second cedes
            // and waits, unlocking if Ceder returns false. The third only gives up.
            if (UI2CessionModal.Demander(string.Empty, fournisseur,
                    () =>
                    {
                        routine.RenoncerALaCession();
                        OuvrirLaConnexion();
                    },
                    () =>
                    {
                        ArmerLAttente(true);
                        if (!routine.Ceder()) ArmerLAttente(false);
                    },
                    () => routine.RenoncerALaCession()))
            {
                return;
            }
            // If the modal cannot be shown, the cession is abandoned and the held-address refusal
            // is announced instead.
            routine.RenoncerALaCession();
            UI2AlertModal.AnnoncerTexte(TermeTitreEchec,
                UI2ParcoursLiaison.Phrase(UI2ParcoursLiaison.Refus.AdresseTenueSansPreuve, fournisseur,
                                          UI2Strings.CurrentLanguageCode()),
                "social_email_held_unverified");
        }

        public void JAiFiniLeSocial()
        {
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            if (routine != null) routine.JAiFini();
        }

        public void AnnulerLeSocial()
        {
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            // Also called from Cleanup, so a pending browser flow ends with the screen.
            if (routine != null) routine.Annuler();
        }

        private void PoserLAttenteSociale()
        {
            UI2SocialRoutine routine = UI2SocialRoutine.Existante;
            // The waiting block and the social block never show together; when not waiting, the
            // social block follows BlocSocialVisible.
            bool attend = routine != null && routine.AttendLeNavigateur;
            if (blocAttenteSociale != null) blocAttenteSociale.gameObject.SetActive(attend);
            if (blocSocial != null) blocSocial.gameObject.SetActive(!attend && BlocSocialVisible);
            // Navigation is rebuilt because buttons from both blocks belong to the chains.
            RecoudreLaNavigation();
            if (!attend) return;

            string langue = UI2Strings.CurrentLanguageCode();
            if (titreAttenteSociale != null)
            {
                titreAttenteSociale.text = UI2Strings.Resolve("ui2_connexion_sociale_attente_titre", langue,
                    "FINISH SIGNING IN IN YOUR BROWSER");
            }
            if (consigneAttenteSociale != null)
            {
                consigneAttenteSociale.text = UI2Strings.Resolve("ui2_connexion_sociale_attente_consigne", langue,
                    "We'll pick it up automatically when you come back.");
            }
        }

        private static void Refuser(UI2ButtonStyle style, string capacite)
        {
            // Does nothing when the capability is available.
            if (UI2Capabilities.IsAvailable(capacite)) return;
            if (style != null) style.Refuse();
            UI2AlertModal.AnnoncerTexte(TermeTitreEchec,
                UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode(capacite)), capacite);
        }

        public void JouerEnInvite()
        {
            // Refused while another gesture is pending. The lock is lifted inside the callback
            // before success or failure is handled.
            if (gesteEnCours) return;
            ArmerLAttente(true);
            UI2Auth.Invite(resultat =>
            {
                ArmerLAttente(false);
                if (resultat.Reussi)
                {
                    Entrer();
                    return;
                }
                AnnoncerLEchec(resultat);
            });
        }

        private void ArmerLAttente(bool actif)
        {
            // Arming also marks this frame's press as consumed, disables the whole column group
            // and swaps the sign-in label to its in-progress text. Disarming restores the group
            // and the label.
            gesteEnCours = actif;
            if (actif) NoterUnAppuiConsomme();
            if (groupeColonne != null) groupeColonne.interactable = !actif;
            if (libelleSeConnecter != null)
            {
                string langue = UI2Strings.CurrentLanguageCode();
                libelleSeConnecter.text = actif
                    ? UI2Strings.Resolve("ui2_login_en_cours", langue, "Connecting…")
                    : UI2Strings.Resolve("ui2_titre_sign_in", langue, "SIGN IN");
            }
        }

        private void AnnoncerLEchec(UI2Auth.Resultat resultat)
        {
            // A lost guest first gets a confirm modal offering to recreate one; if that modal
            // cannot open, the generic alert is shown.
            if (resultat.motif == UI2Auth.Motif.InviteIntrouvable
                && UI2ConfirmModal.DemanderAvecLibelles("ui2_auth_invite_perdu_titre",
                    "ui2_auth_invite_perdu_message", "ui2_auth_invite_perdu_creer",
                    "ui2_auth_invite_perdu_annuler", RecreerUnInvite))
            {
                return;
            }
            UI2AlertModal.AnnoncerTexte(TermeTitreEchec,
                UI2Auth.Phrase(resultat.motif, resultat.Secondes, UI2Strings.CurrentLanguageCode()),
                resultat.CodeServeur);
        }

        private void RecreerUnInvite()
        {
            // Same lock and outcome handling as JouerEnInvite, so a repeated failure can offer
            // recreation again.
            ArmerLAttente(true);
            UI2Auth.RecreerUnInvite(resultat =>
            {
                ArmerLAttente(false);
                if (resultat.Reussi)
                {
                    Entrer();
                    return;
                }
                AnnoncerLEchec(resultat);
            });
        }

        public void Entrer()
        {
            EntrerDansLEcranSuivant();
        }

        private bool EntrerDansLEcranSuivant()
        {
            // The press is marked consumed before the checks, so even a refused entry spends it.
            NoterUnAppuiConsomme();
            if (string.IsNullOrEmpty(nextScreenName) || !UI2Menus.Has(nextScreenName))
            {
                ReportMissingNextScreen();
                return false;
            }
            // Remplacer swaps this screen for the next one; a false result becomes
            // RefusedByRegistry in TryAdvance.
            return UI2Menus.Remplacer(nextScreenName, this);
        }

        public void LayoutStars()
        {
            if (pressAnyKey == null) return;
            // The mesh is rebuilt first, so preferredWidth reflects the current text.
            pressAnyKey.ForceMeshUpdate(false, false);
            // The offset is half the text width plus StarGap, never under 300. A 500-wide text
            // gives 320; a 300-wide text gives 220 and so stays at 300.
            float ecart = Mathf.Max(MinimumStarOffset, pressAnyKey.preferredWidth * 0.5f + StarGap);
            PlaceStar(etoileGauche, -ecart);
            PlaceStar(etoileDroite, ecart);
            RectTransform groupe = pressAnyKeyGroup != null ? pressAnyKeyGroup.transform as RectTransform : null;
            if (groupe != null)
            {
                // The group only grows, to twice the offset plus 80: an offset of 320 gives 720,
                // and a group already wider is left alone.
                float largeur = 2f * ecart + 80f;
                if (groupe.sizeDelta.x < largeur)
                {
                    groupe.sizeDelta = new Vector2(largeur, groupe.sizeDelta.y);
                }
            }
        }

        private static void PlaceStar(RectTransform star, float x)
        {
            if (star != null) star.anchoredPosition = new Vector2(x, star.anchoredPosition.y);
        }

        /// <summary>
        /// Outcomes of TryAdvance; Update acts only on CancelRequested, since TryAdvance already
        /// handles entry and deferral itself.
        /// </summary>
        public enum AdvanceResult
        {
            NoInput,
            NextScreenMissing,
            Opened,
            RefusedByRegistry,
            CancelRequested,
            Differee
        }

        public enum Etat
        {
            Connexion,
            Attente,
            Chargement
        }

        // Update() ne traite l'entrée que tant que l'écran est ouvert et au sommet.
        private void Update()
        {
            // Nothing is polled in edit mode.
            if (!UnityEngine.Application.isPlaying) return;
            if (!IsOpen || !IsTopMenu()) return;

            UI2SearchBoundary.VerifierQueLEcranPeutPorterLaRecherche(false, ScreenName);

            // Porte douce : passé le plafond, on entre quand même.
            if (TransitionDifferee && UnityEngine.Time.realtimeSinceStartup - differeeDepuis >= AttenteMaximaleSecondes)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_TITRE_PORTE_DOUCE etat=plafond attente="
                    + AttenteMaximaleSecondes.ToString()
                    + "s domaines " + UI2EtatsDeDomaine.Resume()
                    + " consequence=on-entre-sans-instantane-complet");
                LibererLaTransition();
                return;
            }
            // Loading and the deferred transition are both tracked before any input is read.
            SuivreLeChargement();
            SuivreLaRetenue();
            // La transition a pu s'ouvrir pendant `SuivreLaRetenue`.
            if (!IsOpen || !IsTopMenu()) return;

            // Pendant le Chargement, on ne lit aucun appui.
            if (EtatCourant == UI2TitleScreen.Etat.Chargement) return;
            // When UI2CompteAppareil shows its fallback, that takes this frame, and no entry or
            // cancel is read.
            if (UI2CompteAppareil.MontrerLeRepliEcarteSiBesoin(UI2Auth.SessionVivante, UI2Auth.SessionVivante && !UI2Auth.EstInvite)) return;

            if (EtatCourant == UI2TitleScreen.Etat.Attente)
            {
                Vector2 depart;
                bool doigtLeve = UI2PointerDriver.TryReadFingerUpThisFrame(out depart);
                bool unBoutonEstTombe = ReadAnyButtonDown();
                // The OR short-circuits: the mobile direct entry is consumed only when neither a
                // key nor a finger already produced entry.
                bool entree = UnAppuiFaitEntrer(unBoutonEstTombe)
                              || UnDoigtFaitEntrer(doigtLeve, depart)
                              || UI2RepriseMobile.ConsommerLEntreeDirecte();
                bool anulDown = UI2MenuBase.ReadCancelDown();
                if (entree || anulDown) NoterUnAppuiConsomme();

                // Hub preparation advances only in a frame with no press.
                if (LaPompeTourneAuTitre(EtatCourant, gesteEnCours, entree || anulDown,
                                         UI2PreparationDesHubs.HubsAuTitre))
                    PreparerAuRepos();
                // A cancel wins over entry here too, and opens the quit confirmation.
                if (TryAdvance(entree, anulDown) == UI2TitleScreen.AdvanceResult.CancelRequested)
                {
                    DemanderLaSortieDuJeu();
                }
            }
            else
            {
                if (LaPompeTourneAuTitre(EtatCourant, gesteEnCours, false,
                                         UI2PreparationDesHubs.HubsAuTitre))
                    PreparerAuRepos();
                // Outside Attente, cancel is the only input read, and it always asks to quit.
                if (UI2MenuBase.ReadCancelDown())
                {
                    NoterUnAppuiConsomme();
                    DemanderLaSortieDuJeu();
                }
            }
        }

        /// <summary>
        /// La préparation des hubs tourne au repos : en attente, ou sur la colonne quand
        /// les hubs sont préparés depuis le titre.
        /// </summary>
        public static bool LaPompeTourneAuTitre(UI2TitleScreen.Etat etat, bool gesteEnCours,
            bool appui, bool hubsAuTitre)
        {
            // Either flag stops the pump. Connexion without hubsAuTitre gives false; Attente with
            // no gesture and no press gives true.
            if (gesteEnCours | appui) return false;
            return etat == UI2TitleScreen.Etat.Attente
                || (etat == UI2TitleScreen.Etat.Connexion && hubsAuTitre);
        }

        /// <summary>
        /// Avance d'un pas la préparation des hubs, sauf pendant le préchauffage ou une
        /// transition différée.
        /// </summary>
        void PreparerAuRepos()
        {
            if (UI2BootstrapHost.PrechauffageEnCours
                || TransitionDifferee) return;
            try
            {
                UI2PreparationDesHubs.AvancerAuRepos(this, UI2PreparationDesHubs.OrdreDuTitre);
            }
            catch (System.Exception exc)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PREPARATION_DES_HUBS hote=titre type="
                    + exc.GetType().Name + " message=" + exc.Message
                    + " consequence=hubs-ouverts-sans-preparation");
                // Le latch se relâche : un latch bloqué bloquerait définitivement la préparation.
                UI2PreparationDesHubs.Actif = false;
            }
        }

        /// <summary>
        /// Any button down RIGHT NOW on any controller. If Rewired is unavailable we
        /// return false rather than guessing.
        /// </summary>
        public static bool ReadAnyButtonDown()
        {
            try
            {
                return Rewired.ReInput.controllers.GetAnyButtonDown();
            }
            catch (Exception)
            {
                // Rewired may be unavailable in some contexts - treat as no input.
                return false;
            }
        }

        public UI2TitleScreen.AdvanceResult TryAdvance(bool anyButtonDown, bool cancelDown)
        {
            // Cancel wins over entry in the same frame.
            if (cancelDown)
            {
                return UI2TitleScreen.AdvanceResult.CancelRequested;
            }
            if (!anyButtonDown)
            {
                return UI2TitleScreen.AdvanceResult.NoInput;
            }
            if (string.IsNullOrEmpty(nextScreenName) || !UI2Menus.Has(nextScreenName))
            {
                // Reported ONCE: an empty/unknown next screen would otherwise log
                // an F12 line every frame forever (Update keeps the press live).
                ReportMissingNextScreen();
                return UI2TitleScreen.AdvanceResult.NextScreenMissing;
            }
            // L'appui est acquis ; la transition attend que les domaines soient complets
            // et que l'accueil ne retienne plus l'entrée.
            if (!UI2EtatsDeDomaine.InstantaneComplet
                || UI2PreparationDeLAccueil.RetientLEntree)
            {
                // Arming is idempotent, so pressing again while waiting keeps the original start
                // time for the ceiling.
                ArmerLaTransitionDifferee();
                return UI2TitleScreen.AdvanceResult.Differee;
            }
            if (!EntrerDansLEcranSuivant())
            {
                return UI2TitleScreen.AdvanceResult.RefusedByRegistry;
            }
            return UI2TitleScreen.AdvanceResult.Opened;
        }

       #region Chargement et saisons

        /// <summary>
        /// `true` une fois le Chargement terminé et son bloc effacé.
        /// </summary>
        public bool ChargementClos
        {
            get { return chargementClos; }
        }

        /// <summary>
        /// Le fondu de sortie est en cours : le bloc ne disparaît pas d'un coup.
        /// </summary>
        public bool ChargementEnSortie
        {
            get { return chargementEnSortie; }
        }

        /// <summary>
        /// Public, static and mutable; the exit budget and both exit loops read it when they run.
        /// </summary>
        public static float DureeDeSortieDuChargement = 0.4f;
        /// <summary>
        /// Seconds after arming the deferred transition before Update forces entry anyway.
        /// </summary>
        public static float AttenteMaximaleSecondes = 8f;

        /// <summary>
        /// Le plafond de la sortie du Chargement : l'arrivée de la barre, le fondu,
        /// plus une seconde de marge.
        /// </summary>
        public static float BudgetDeSortieDuChargement
        {
            get
            {
                // 1 / 0.8 = 1.25 s for the bar, plus the 0.4 s fade, plus 1 s of margin: 2.65 s
                // with the default values.
                return 1f / Mathf.Max(0.01f, 0.8f) + Mathf.Max(0f, DureeDeSortieDuChargement) + 1f;
            }
        }

        public bool LibererLaSortieDuChargement(string cause)
        {
            // Returns true only when an exit was actually pending.
            if (!chargementEnSortie) return false;
            chargementEnSortie = false;
            Debug.LogWarning("[BBBUI2] UI2_TITRE_CHARGEMENT sortie=liberee cause=" + cause
                + " etat=" + EtatCourant + " clos=" + (chargementClos ? 1 : 0)
                + " consequence=l-ecran-rejuge-son-etat");
            return true;
        }

        protected override void OnDisable()
        {
            // Clearing the flag on disable stops ChoisirLEtat from staying blocked by an exit flag
            // left set.
            LibererLaSortieDuChargement("ecran-desactive");
            base.OnDisable();
        }

        private void SuivreLeChargement()
        {
            // An exit running past the budget is released, so the screen can judge its state
            // again.
            if (chargementEnSortie && Time.unscaledTime - sortieArmeeA > BudgetDeSortieDuChargement)
            {
                LibererLaSortieDuChargement("plafond-de-sortie");
            }
            if (EtatCourant != UI2TitleScreen.Etat.Chargement)
            {
                // Loading can only be re-entered before the block has ever closed, since
                // LeChargementEstNecessaire requires chargementClos to be false.
                if (!chargementEnSortie && LeChargementEstNecessaire())
                {
                    AppliquerLEtat(UI2TitleScreen.Etat.Chargement);
                }
                return;
            }
            if (barreDeChargement != null)
            {
                // While loading, the bar gets the hydration fraction every frame.
                barreDeChargement.Modele.Avancer(UI2ProgressionDeChargement.Phase.Hydratation,
                    UI2ProgressionDeChargement.FractionDHydratation());
            }
            // The title step counts only once domain data is complete; it then drives a second bar
            // phase and the label.
            bool etapeDuTitre = UI2EtatsDeDomaine.InstantaneComplet && UI2PrechauffageDeStudio.EtapeDuTitreAttendue;
            if (etapeDuTitre && !chargementEnSortie && barreDeChargement != null)
            {
                barreDeChargement.Modele.Avancer(UI2ProgressionDeChargement.Phase.Creatures,
                    UI2PrechauffageDeStudio.FractionDeLEtapeDuTitre);
                if (barreDeChargement.libelle != null)
                {
                    TextMeshProUGUI libelle = barreDeChargement.libelle;
                    // Auto-size is switched on once, with the current size as its maximum and at
                    // most 16 as its minimum, so long step texts shrink to fit.
                    if (!libelle.enableAutoSizing)
                    {
                        libelle.fontSizeMax = libelle.fontSize;
                        libelle.fontSizeMin = Mathf.Min(16f, libelle.fontSize);
                        libelle.enableAutoSizing = true;
                    }
                    string texte = UI2PrechauffageDeStudio.TexteDeLEtapeDuTitre;
                    // The ordinal comparison avoids assigning the same text again every frame.
                    if (!string.Equals(libelle.text, texte, StringComparison.Ordinal))
                    {
                        libelle.text = texte;
                    }
                    libelleDeLEtapeMontre = true;
                }
            }
            // The exit starts when data is complete and no title step is pending.
            if (!chargementEnSortie && UI2EtatsDeDomaine.InstantaneComplet && !etapeDuTitre)
            {
                StartCoroutine(SortirDuChargement());
            }
        }

        private IEnumerator SortirDuChargement()
        {
            // Both values are set before the first yield, so callers see the exit as armed as soon
            // as StartCoroutine returns.
            chargementEnSortie = true;
            sortieArmeeA = Time.unscaledTime;
            float depuis = Time.realtimeSinceStartup;
            if (libelleDeLEtapeMontre && barreDeChargement != null && barreDeChargement.libelle != null)
            {
                libelleDeLEtapeMontre = false;
                barreDeChargement.libelle.text = UI2Strings.Resolve("ui2_chargement_libelle",
                    UI2Strings.CurrentLanguageCode(), "LOADING…");
            }
            // The bar is told to finish and gets up to 1.25 s, counted in bounded steps, to arrive
            // before the fade starts.
            if (barreDeChargement != null) barreDeChargement.Modele.Terminer();

            float budget = 1f / Mathf.Max(0.01f, 0.8f);
            for (float attendu = 0f;
                 barreDeChargement != null && !barreDeChargement.EstArrivee && attendu < budget;
                 attendu += UI2BarreDeChargement.PasBorne(Time.unscaledDeltaTime))
            {
                yield return null;
            }

            float duree = Mathf.Max(0f, DureeDeSortieDuChargement);
            for (float ecoule = 0f; ecoule < duree; ecoule += Time.unscaledDeltaTime)
            {
                // A linear fade on unscaled time: 0.2 s into a 0.4 s fade, alpha is 0.5. A zero
                // duration skips straight to 0.
                if (blocChargement != null) blocChargement.alpha = 1f - Mathf.Clamp01(ecoule / duree);
                yield return null;
            }
            if (blocChargement != null) blocChargement.alpha = 0f;

            // chargementClos is set before ChoisirLEtat, which then skips loading and picks
            // Attente or Connexion without a slide, because the previous state is Chargement.
            chargementClos = true;
            chargementEnSortie = false;
            Debug.Log("[BBBUI2] UI2_TITRE_CHARGEMENT etat=clos attente="
                + (Time.realtimeSinceStartup - depuis).ToString("0.00", CultureInfo.InvariantCulture)
                + "s domaines " + UI2EtatsDeDomaine.Resume());
            ChoisirLEtat();
        }

        public bool TransitionDifferee { get; private set; }

        private void ArmerLaTransitionDifferee()
        {
            if (TransitionDifferee) return;
            TransitionDifferee = true;
            differeeDepuis = Time.realtimeSinceStartup;
            if (!abonneAuChargement)
            {
                abonneAuChargement = true;
                UI2EtatsDeDomaine.Complet += QuandLesDomainesSontComplets;
            }
            // If domain data is already complete, only the home preparation holds the entry, and
            // its 0.5 s clock starts now. Otherwise the ring shows under the invite.
            if (UI2EtatsDeDomaine.InstantaneComplet)
            {
                accueilSeulDepuis = Time.realtimeSinceStartup;
            }
            else
            {
                MontrerLAnneau(true);
            }
            Debug.Log("[BBBUI2] UI2_TITRE_PORTE_DOUCE etat=armee domaines " + UI2EtatsDeDomaine.Resume()
                + " accueil-en-preparation=" + (UI2PreparationDeLAccueil.RetientLEntree ? 1 : 0)
                + " consequence=l-appui-est-acquis-la-transition-attend");
        }

        private void QuandLesDomainesSontComplets()
        {
            // Released at once unless the home preparation still holds the entry and the screen is
            // still open and on top; in that case the half-second clock starts.
            if (!UI2PreparationDeLAccueil.RetientLEntree || !IsOpen || !IsTopMenu())
            {
                LibererLaTransition();
                return;
            }
            if (accueilSeulDepuis < 0f) accueilSeulDepuis = Time.realtimeSinceStartup;
        }

        public bool LaRetenuePeutFinir()
        {
            if (accueilSeulDepuis >= 0f)
            {
                // Once the clock runs, entry passes when the home stops holding it or after 0.5 s.
                // Before that, entry needs complete data and no hold.
                return !UI2PreparationDeLAccueil.RetientLEntree
                       || Time.realtimeSinceStartup - accueilSeulDepuis >= 0.5f;
            }
            return UI2EtatsDeDomaine.InstantaneComplet && !UI2PreparationDeLAccueil.RetientLEntree;
        }

        public void SuivreLaRetenue()
        {
            if (!TransitionDifferee) return;
            // Steps the home preparation each frame, except during studio prewarm.
            if (!UI2BootstrapHost.PrechauffageEnCours) UI2PreparationDeLAccueil.UnPas();
            if (UI2EtatsDeDomaine.InstantaneComplet && accueilSeulDepuis < 0f)
            {
                accueilSeulDepuis = Time.realtimeSinceStartup;
            }
            if (LaRetenuePeutFinir())
            {
                // Logs when entry goes through while the home preparation is still running.
                if (UI2PreparationDeLAccueil.EnCours)
                {
                    Debug.Log("[BBBUI2] UI2_TITRE_PORTE_DOUCE etat=plafond-accueil attente="
                        + 0.5f.ToString("0.00", CultureInfo.InvariantCulture)
                        + "s consequence=entree-comme-avant-l-ouverture-finit-la-preparation");
                }
                LibererLaTransition();
            }
        }

        public void LibererLaTransition()
        {
            // Idempotent. The ceiling in Update, the completion event and SuivreLaRetenue can all
            // call it.
            if (!TransitionDifferee) return;
            TransitionDifferee = false;
            accueilSeulDepuis = -1f;
            SeDesabonnerDuChargement();
            MontrerLAnneau(false);
            Debug.Log("[BBBUI2] UI2_TITRE_PORTE_DOUCE etat=liberee attente="
                + (Time.realtimeSinceStartup - differeeDepuis).ToString("0.00", CultureInfo.InvariantCulture)
                + "s domaines " + UI2EtatsDeDomaine.Resume());
            // Entry is attempted after all deferral state is cleared, so a refused entry leaves no
            // pending transition behind.
            EntrerDansLEcranSuivant();
        }

        private void SeDesabonnerDuChargement()
        {
            if (!abonneAuChargement) return;
            abonneAuChargement = false;
            UI2EtatsDeDomaine.Complet -= QuandLesDomainesSontComplets;
        }

        public RectTransform AnneauDeChargement { get; private set; }

        private void EteindreLAnneauDuBloc()
        {
            // Looks for a child named Anneau under the loading component; if there is none,
            // nothing happens.
            Transform anneau = chargement != null ? chargement.transform.Find("Anneau") : null;
            if (anneau != null && anneau.gameObject.activeSelf) anneau.gameObject.SetActive(false);
        }

        private void MontrerLAnneau(bool visible)
        {
            if (!visible)
            {
                ArreterLAnneau();
                if (AnneauDeChargement != null) AnneauDeChargement.gameObject.SetActive(false);
                return;
            }
            // Built on first use and reused after that.
            if (AnneauDeChargement == null) AnneauDeChargement = CuireLAnneau();
            if (AnneauDeChargement == null) return;

            AnneauDeChargement.gameObject.SetActive(true);
            // The rotation is reset and any old tween killed, so each showing starts upright with
            // a single spinner.
            AnneauDeChargement.localRotation = Quaternion.identity;
            ArreterLAnneau();
            // Outside play, or when motion is not allowed, the ring stays visible but still.
            if (!Application.isPlaying || !UI2Motion.DeplacementAutorise) return;

            // Adds -360 degrees on local z every DureeDunTour seconds, linear and looping forever,
            // on unscaled time so a zero time scale does not stop it.
            rotationDeLAnneau = AnneauDeChargement
                .DORotate(new Vector3(0f, 0f, -360f), DureeDunTour, RotateMode.LocalAxisAdd)
                .SetEase(Ease.Linear)
                .SetLoops(-1, LoopType.Restart)
                .SetUpdate(true);
        }

        private void PoserLeBandeauDeSuppression(bool colonne)
        {
            // Edit mode never touches the banner.
            if (!Application.isPlaying) return;
            UI2CompteAppareil.MarqueDeSuppression marque;
            bool vivante = UI2SuppressionEnCours.MarqueVivante(out marque);
            // Hidden when not on the column or when no deletion mark is live; only a banner that
            // already exists is touched.
            if (!colonne || !vivante)
            {
                if (BandeauDeSuppression != null) BandeauDeSuppression.gameObject.SetActive(false);
                return;
            }
            if (BandeauDeSuppression == null) BandeauDeSuppression = CuireLeBandeauDeSuppression();
            // Stops here when the card could not be found.
            if (BandeauDeSuppression == null || BandeauDeSuppressionTexte == null) return;

            BandeauDeSuppression.gameObject.SetActive(true);
            BandeauDeSuppressionTexte.text = UI2SuppressionEnCours.PhraseDuBandeau(marque,
                UI2Strings.CurrentLanguageCode());
            Debug.Log("[BBBUI2] UI2_TITRE_BANDEAU_SUPPRESSION bandeau=pose doute=" + (marque.Confirmee ? 0 : 1));
        }

        private RectTransform CuireLeBandeauDeSuppression()
        {
            // The card must be the grandparent of the sign-in button and a direct child of the
            // column. Any other hierarchy gives no banner and a warning.
            RectTransform rangee = boutonSeConnecter != null ? boutonSeConnecter.transform.parent as RectTransform : null;
            RectTransform carte = rangee != null ? rangee.parent as RectTransform : null;
            if (carte == null || colonneConnexion == null || carte.parent != colonneConnexion)
            {
                Debug.LogWarning("[BBBUI2] UI2_TITRE_BANDEAU_SUPPRESSION etat=carte-introuvable consequence=aucun-bandeau-la-garde-elle-tient (rejouer l'assembleur du TITRE)");
                return null;
            }
            TMP_FontAsset police = boutonSeConnecter.label != null ? boutonSeConnecter.label.font : null;

            var objet = new GameObject("BandeauDeSuppression", typeof(RectTransform));
            var bandeau = (RectTransform)objet.transform;
            bandeau.SetParent(carte, false);
            bandeau.gameObject.layer = carte.gameObject.layer;
            // Anchored at the card's bottom centre with a top pivot, so the banner hangs 16 units
            // below the card.
            bandeau.anchorMin = bandeau.anchorMax = new Vector2(0.5f, 0f);
            bandeau.pivot = new Vector2(0.5f, 1f);
            bandeau.anchoredPosition = new Vector2(0f, -16f);
            // The width is the card's width minus 24 on each side, never negative: a 600-wide card
            // gives 552. The content size fitter replaces the 64 height with the preferred height.
            bandeau.sizeDelta = new Vector2(Mathf.Max(0f, carte.rect.width - 2f * BandeauSuppressionRetraitLateral), 64f);

            Image fond = objet.AddComponent<Image>();
            fond.color = Color.white;
            fond.raycastTarget = false;
            objet.AddComponent<UI2Surface>().PoserLePreset(UI2Surface.Preset.CarteDanger, false);

            var pile = objet.AddComponent<VerticalLayoutGroup>();
            pile.childAlignment = TextAnchor.MiddleCenter;
            pile.childControlWidth = true;
            pile.childControlHeight = true;
            pile.childForceExpandWidth = true;
            pile.childForceExpandHeight = false;
            const int marge = 16;
            pile.padding = new RectOffset(marge, marge, marge, marge);
            objet.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var objetTexte = new GameObject("Texte", typeof(RectTransform));
            objetTexte.transform.SetParent(bandeau, false);
            objetTexte.layer = carte.gameObject.layer;
            TextMeshProUGUI texte = objetTexte.AddComponent<TextMeshProUGUI>();
            // Reuses the sign-in label's font when there is one.
            if (police != null) texte.font = police;
            texte.fontSize = 18f;
            texte.color = UI2Clair.DangerTexte;
            texte.alignment = TextAlignmentOptions.Center;
            texte.enableWordWrapping = true;
            texte.raycastTarget = false;
            BandeauDeSuppressionTexte = texte;
            return bandeau;
        }

        private RectTransform CuireLAnneau()
        {
            // The ring is a sibling of the invite group, under the same parent.
            Transform parent = pressAnyKeyGroup != null ? pressAnyKeyGroup.transform.parent : null;
            if (parent == null) return null;
            // Without a sprite no ring is built, and the deferred transition waits with no visual
            // cue.
            if (anneauDeChargement == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_TITRE_PORTE_DOUCE etat=anneau-non-cuit champ=anneauDeChargement consequence=la-porte-douce-retient-sans-le-dire (rejouer l'assembleur du TITRE)");
                return null;
            }
            var objet = new GameObject("AnneauDeChargement", typeof(RectTransform));
            var anneau = (RectTransform)objet.transform;
            anneau.SetParent(parent, false);
            anneau.gameObject.layer = parent.gameObject.layer;
            RectTransform invite = pressAnyKeyGroup.transform as RectTransform;
            if (invite != null)
            {
                anneau.anchorMin = invite.anchorMin;
                anneau.anchorMax = invite.anchorMax;
                anneau.pivot = invite.pivot;
                // Same anchors and pivot as the invite, pushed down by EcartDeLAnneau.
                anneau.anchoredPosition = invite.anchoredPosition + new Vector2(0f, -EcartDeLAnneau);
            }
            anneau.sizeDelta = new Vector2(DiametreDeLAnneau, DiametreDeLAnneau);

            Image image = objet.AddComponent<Image>();
            image.sprite = anneauDeChargement;
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
            image.raycastTarget = false;
            Color teinte = teinteDeLAnneau;
            teinte.a = OpaciteDeLAnneau;
            image.color = teinte;
            return anneau;
        }

        public static int IndexDeLaVedette(DateTime jour, int nombre)
        {
            // With no names the result is -1, which the caller treats as an empty cast.
            if (nombre <= 0) return -1;
            // Year times 366 plus the day of the year differs for each day, so within a year the
            // index moves forward by one per day, wrapping modulo the count.
            return (jour.Year * 366 + jour.DayOfYear) % nombre;
        }

        public void PoserLaVedetteDuJour()
        {
            if (vedette == null || !Application.isPlaying) return;
            IList<string> noms = UI2CreatureCatalog.NomsConnus();
            // Uses the UTC date, so the featured creature changes at the same moment for every
            // player.
            int index = IndexDeLaVedette(DateTime.UtcNow, noms != null ? noms.Count : 0);
            if (index < 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_TITRE_VEDETTE etat=aucun-cast consequence=scene-vide");
                vedette.gameObject.SetActive(false);
                return;
            }
            vedette.SilhouetteMasquee = true;
            bool posee = vedette.Poser(noms[index], UI2TailleCreature.Vedette, HatType.None);
            Debug.Log("[BBBUI2] UI2_TITRE_VEDETTE creature=" + noms[index] + " index=" + index
                + " sur=" + noms.Count + " posee=" + (posee ? 1 : 0));
            // A creature that fails to pose is hidden.
            if (!posee) vedette.gameObject.SetActive(false);
        }

        private void ArreterLAnneau()
        {
            if (rotationDeLAnneau == null) return;
            rotationDeLAnneau.Kill(false);
            rotationDeLAnneau = null;
        }

       #endregion

        public void DemanderLaSortieDuJeu()
        {
            // Quitting only ever goes through the confirm modal; if it cannot open, nothing quits.
            if (UI2ConfirmModal.Demander(TermeTitreSortie, TermeMessageSortie, QuitterLeJeu)) return;
            Debug.LogWarning("[BBBUI2] UI2_TITLE_QUIT etat=modale-indisponible consequence=aucune-sortie (on ne quitte JAMAIS sans confirmation)", this);
        }

        public static bool ProposerDeQuitterLeJeu(string origine)
        {
            // This static form serves other screens: it refuses when the settings forbid quitting,
            // and it reports whether a modal was shown.
            if (!UI2Reglages.QuitterLeJeuPermis) return false;
            if (UI2ConfirmModal.Demander(TermeTitreSortie, TermeMessageSortie, QuitterLeJeu)) return true;
            Debug.LogWarning("[BBBUI2] UI2_TITLE_QUIT ecran=" + origine + " etat=modale-indisponible consequence=aucune-sortie");
            return false;
        }

        public static void QuitterLeJeu()
        {
            Debug.Log("[BBBUI2] UI2_TITLE_QUIT etat=confirmee consequence=fermeture-du-jeu");
            SolvedexSortieDuJeu.Quitter();
        }

        private void ReportMissingNextScreen()
        {
            if (reportedMissingNextScreen) return;
            reportedMissingNextScreen = true;
            Debug.LogWarning("[BBBUI2] UI2_TITLE_NEXT_SCREEN_MISSING screen=" + ScreenName
                + " demande=" + (string.IsNullOrEmpty(nextScreenName) ? "(vide)" : nextScreenName)
                + " connus=" + UI2Menus.Count
                + " consequence=l-ecran-TITRE-reste-affiche (on ne depile PAS vers le menu legacy)", this);
        }

        public void ApplyLogo()
        {
            if (logo == null) return;
            Sprite planche = PlancheDe(varianteDeLogotype);
            if (planche == null)
            {
                // Fallback order when the chosen variant has no sprite: logoVerrou, then logoAvec,
                // then logoSans.
                planche = logoVerrou != null ? logoVerrou : logoAvec != null ? logoAvec : logoSans;
            }
            if (planche == null)
            {
                Debug.LogError("[BBBUI2] UI2_SCREEN_SETUP_FAILED screen=" + ScreenName
                    + " detail=aucune-planche-de-lettermark consequence=le-titre-n-a-pas-de-nom", this);
                return;
            }
            logo.sprite = planche;
            logo.type = Image.Type.Simple;
            logo.preserveAspect = true;
            // The height follows the sprite's aspect: a 2000 by 500 sprite at width 1160 gets
            // height 290. The divisor is at least 1, so a zero-width rect cannot divide by zero.
            float ratio = planche.rect.height / Mathf.Max(1f, planche.rect.width);
            float largeur = largeurDuLogo > 1f ? largeurDuLogo : LogoWidth;
            logo.rectTransform.sizeDelta = new Vector2(largeur, largeur * ratio);
        }

        public Sprite PlancheDe(VarianteDeLogotype variante)
        {
            // Any value not listed falls back to logoVerrou.
            switch (variante)
            {
                case VarianteDeLogotype.AvecBoomerang:
                    return logoAvec;
                case VarianteDeLogotype.SansBoomerang:
                    return logoSans;
                default:
                    return logoVerrou;
            }
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            // The logo is set at setup, and the wiring here and in Init is guarded by cable.
            ApplyLogo();
            CablerUneFois();
        }

        public override void Cleanup()
        {
            // Cleanup also cancels any social browser flow; OnDestroy does not.
            StopPulse();
            ArreterLAnneau();
            AnnulerLeSocial();
            SeDesabonner();
            base.Cleanup();
        }

        protected override void OnDestroy()
        {
            StopPulse();
            ArreterLAnneau();
            SeDesabonner();
            base.OnDestroy();
        }

        public void StartPulse()
        {
            // Refuses to start a second tween while one exists.
            if (pressAnyKeyGroup == null || pulse != null) return;
            ApplyRestingAlpha();
            if (!Application.isPlaying) return;
            // With motion disabled, the invite stays at full opacity.
            if (UI2Motion.RegimeClair == UI2Motion.Regime.Desactive) return;

            // Fades to 0.55 over 1.6 s and back, looping forever on unscaled time.
            pulse = pressAnyKeyGroup.DOFade(PulseAlphaLow, PulseDuration)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true);
        }

        public void StopPulse()
        {
            if (pulse != null)
            {
                pulse.Kill(false);
                pulse = null;
            }
            // Always restores full opacity, even when no tween was running.
            ApplyRestingAlpha();
        }

        public void ApplyRestingAlpha()
        {
            if (pressAnyKeyGroup != null) pressAnyKeyGroup.alpha = PulseAlphaHigh;
        }
    }
}
