/*
 * Shared base for hub menu screens that carry a top chrome band, an optional bottom navigation and
 * a matchmaking banner. The band shows rank, XP, balances, badges and icon buttons. Init wires the
 * buttons once and paints the band, capabilities and data, each pass in its own try so a failing
 * pass is only logged through ReportFailure. It then subscribes to matchmaking, backend-state,
 * equipment and social events, resolves the initial focus and arms a deferred hydration that
 * Update consumes in the first frame the screen is on top. Resume repeats the paint and
 * matchmaking steps; Cleanup and OnDestroy drop the backend and equipment subscriptions behind
 * their own flags. Subclasses plug in through virtual hooks such as ApplyData, OnUpdate, the
 * staged layout step counts and PoserLesDonneesParUnites.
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
    /// Base writer for the persistent hub screens that share a topbar chrome
    /// (HubScreen, CollectionScreen, BoutiqueScreen, PassScreen). Adds:
    ///   - topbar wiring (rang, xp, profile, rename, settings) + capability apply
    ///   - the matchmaking banner (spinner, label, cancel / rejoin button)
    ///   - bottom-nav shortcuts (Clavier 1-4): Creatures/Collection/PasseSaison/Boutique
    ///   - the stepped layout of the screen while it opens
    /// </summary>
    public abstract class UI2HubScreen : UI2MenuBase, IUI2PiluleDesSoldes
    {
        /// <summary>
        /// Same tag that the missing-target warnings in NaviguerVersOnglet, OpenScreen and
        /// OpenScreenAsModal write at the start of their log line.
        /// </summary>
        public const string NavigationTargetMissingTag = "UI2_NAV_CIBLE_ABSENTE";

        public TextMeshProUGUI bandeauPseudo;
        public TextMeshProUGUI bandeauRang;
        public TextMeshProUGUI bandeauXp;
        /// <summary>
        /// Filled from the ratio XpCourant / XpPalier: animated through UI2Motion.RemplirLaJauge
        /// the first time in an Init, otherwise set directly through SetFill.
        /// </summary>
        public Image bandeauXpRemplissage;
        /// <summary>
        /// The nearest UI2Surface above this text is what PiluleDesSoldes returns as the balance
        /// pill. The three balance texts are written by UI2CompteurDeSolde counters, not directly.
        /// </summary>
        public TextMeshProUGUI bandeauOr;
        public TextMeshProUGUI bandeauCristalViolet;
        public TextMeshProUGUI bandeauCristalBleu;
        /// <summary>
        /// Besides the mail count, this object is the template cloned onto the social button by
        /// PoserLaPastilleSociale.
        /// </summary>
        public GameObject bandeauBadgeCourrier;
        public TextMeshProUGUI bandeauBadgeCourrierTexte;
        public GameObject bandeauBadgeDefis;            // pastille numérique des défis réclamables (journal)
        public TextMeshProUGUI bandeauBadgeDefisTexte;
        public UI2ButtonStyle bandeauBoutonSocial;
        public UI2ButtonStyle bandeauBoutonCourrier;    // possède aussi la pastille du courrier sous bandeauBadgeCourrier
        public UI2ButtonStyle bandeauBoutonJournal;     // entrée fixe du journal des défis
        public UI2ButtonStyle bandeauBoutonReglages;
        public UI2ButtonStyle bandeauBoutonProfil;      // entrée fixe vers la page de profil
        public Image bandeauPortrait;                  // portrait de la créature équipée
        /// <summary>
        /// Fallback sprite and tint handed to UI2Portrait.Poser together with the equipped creature
        /// name.
        /// </summary>
        public Sprite bandeauPortraitRepli;
        public UnityEngine.Color bandeauPortraitTeinteRepli = UnityEngine.Color.white;
        public UI2ButtonStyle bandeauBoutonRenommer;    // entrée fixe vers le renommage
        public UI2ButtonStyle bandeauBoutonPasse;       // entrée fixe vers le passe de saison

        /// <summary>
        /// Toggled active by AppliquerLeMatchmaking. Its width is bounded to the lane left of the
        /// balance pill by BornerLaBandeALaVoie.
        /// </summary>
        public RectTransform bandeauMatchmaking;       // bandeau au-dessus du chrome, pilote par UI2Matchmaking
        public Image matchmakingSpinner;
        public Image matchmakingPastille;
        public TextMeshProUGUI matchmakingTexte;
        public UI2ButtonStyle matchmakingBouton;
        public TextMeshProUGUI matchmakingBoutonLibelle;
        /// <summary>
        /// Added to each block's recorded y in DecalerLesBlocsSousLeBandeau when the band counts as
        /// visible there.
        /// </summary>
        public float decalageDuBandeau = -26f;
        /// <summary>
        /// Their y positions are captured once into yNominauxDesBlocs and used as the nominal
        /// positions from then on.
        /// </summary>
        public RectTransform[] blocsDecalesParLeBandeau;

        /// <summary>
        /// Wired to OnCancel in WireButtons; its parent, when named NomDeLaCapsuleRetour, is
        /// exposed as CapsuleRetour.
        /// </summary>
        public UI2ButtonStyle promptRetour;             // capsule de retour (pastille touche + libellé)
        public const string NomDeLaCapsuleRetour = "NavRetour";
        /// <summary>
        /// When true, DecalerLesBlocsSousLeBandeau treats the band as hidden, so the blocks listed
        /// above keep their nominal y.
        /// </summary>
        public const bool BanniereEnOverlay = true;
        /// <summary>
        /// Flag mask tested in PoserLaChromeDevantLesVitrines: a relayed chrome piece is raised in
        /// front of the showcases only if its role shares a bit with this mask.
        /// </summary>
        public const UI2RelaisDeChrome.Role RolesDevantLesVitrines =
            UI2RelaisDeChrome.Role.Profil | UI2RelaisDeChrome.Role.Soldes | UI2RelaisDeChrome.Role.File;
        /// <summary>
        /// True only while Init runs, from UI2RelaisDeChrome.PieceSeraTenue. PartiesDuBandeau reads
        /// it to skip the XP fill animation for a profile piece already held by the relay.
        /// </summary>
        private bool profilTenuALOuverture;

        /// <summary>
        /// Cache of the nominal y of blocsDecalesParLeBandeau. It is rebuilt when its length no
        /// longer matches the array, so resizing the array in the inspector re-captures the
        /// positions.
        /// </summary>
        private float[] yNominauxDesBlocs;
        public UI2ButtonStyle navCreatures;             // bottom-nav, clavier 1
        public UI2ButtonStyle navCollection;            // bottom-nav, clavier 2
        public UI2ButtonStyle navPasse;                 // bottom-nav, clavier 3
        public GameObject navPasseBadge;
        /// <summary>
        /// Reset at each Init, so the XP gauge animates at most once per opening; PartiesDuBandeau
        /// sets it before starting the tween.
        /// </summary>
        private bool jaugeXpAnimee;

        public UI2ButtonStyle navBoutique;              // bottom-nav, clavier 4
        public UI2BarreOnglet barreDOnglet;
        /// <summary>
        /// One-shot guard for WireButtonsOnce, so listeners are not added twice across reopenings.
        /// PreparerLaPremiereOuverture also refuses to run once it is set.
        /// </summary>
        private bool wiredButtons;
        /// <summary>
        /// Guards SAbonnerAuMatchmaking so the event binding is registered once per instance.
        /// </summary>
        private bool matchmakingLieAuCycle;
        /// <summary>
        /// These four fields hold the matchmaking values last painted. FaireVivreLeMatchmaking
        /// compares them with the live values each frame and repaints only when one of them
        /// differs.
        /// </summary>
        private bool droitAnnulerAffiche;
        private bool assemblageAffiche;
        private bool annulationAffichee;
        private string modeDeRechercheAffiche;
        /// <summary>
        /// Previous visibility of the band's reason, so FaireVivreLeMatchmaking can repaint exactly
        /// when a reason appears or expires.
        /// </summary>
        private bool raisonEtaitVisible;

        /// <summary>
        /// Moment labels passed to ApresHydratation: "init" from Init, "repeint" after a
        /// backend-state repaint, "sommet" when the deferred hydration is consumed on top of the
        /// stack.
        /// </summary>
        public const string InstantInit = "init";
        public const string InstantRepeint = "repeint";
        public const string InstantSommet = "sommet";
        /// <summary>
        /// Minimum gap, in realtime seconds, between two successful resume requests sent by
        /// DemanderUneRepriseSiUnDomaineEstTombe.
        /// </summary>
        public const float DelaiEntreDeuxReprises = 15f;
        /// <summary>
        /// Degrees per unscaled second used by TournerLAnneau; the negative sign turns the ring the
        /// opposite way to positive z rotation.
        /// </summary>
        public const float VitesseDeLAnneau = -360f;
        /// <summary>
        /// Localization key used for the solo search label once libelleCourtDuBandeau switches it
        /// to its short form.
        /// </summary>
        public const string TermeDeRechercheCourt = "ui2_mm_recherche_court";
        public const string RaisonListeNonClippee = "liste-non-clippee-brique-racine-d-elle-meme";

        /// <summary>
        /// Fade-in tween of the band, killed before a new one starts so two fades never overlap.
        /// </summary>
        private Tween entreeDeLaBande;
        /// <summary>
        /// The three counters are created together on the first PoserSoldesDuBandeau. This is why
        /// Cleanup checks only compteurOr before stopping all three.
        /// </summary>
        private UI2CompteurDeSolde compteurOr;
        private UI2CompteurDeSolde compteurViolet;
        private UI2CompteurDeSolde compteurBleu;
        /// <summary>
        /// One-shot guard so the token glyph request and tooltip setup run once per instance.
        /// </summary>
        private bool compteurDesJetonsPose;

        protected UI2HubScreen()
        {
        }

        /// <summary>
        /// When true, the recharge entry is grafted through UI2RechargeBalance.Greffer during band
        /// paint and first-open preparation. CoudreLeBandeau then includes its button in the band's
        /// focus row.
        /// </summary>
        public bool raccourciDesCredits = true;
        /// <summary>
        /// -1 means not yet captured. The first AjusterLaBoiteDuLibelleDuBandeau records the
        /// label's font size here as the upper bound for every later shrink.
        /// </summary>
        private float tailleNominaleDuLibelleDuBandeau = -1f;

        // Which bottom-nav entry is active on THIS screen.
        public string navActive = string.Empty;            // "" | CreaturesScreen | CollectionScreen |
                                                           // PassScreen | BoutiqueScreen
        public string renommerScreenName = "UI2RenameScreen";
        /// <summary>
        /// Target screen names are looked up in UI2Menus. A target that is not registered greys its
        /// entry in ApplyEntry and is logged once.
        /// </summary>
        public string socialScreenName = "UI2SocialScreen";
        public string courrierScreenName = "UI2MailboxScreen";
        public string passeScreenName = "UI2PassScreen";
        public string reglagesScreenName = "UI2SettingsScreen";
        public string collectionScreenName = "UI2CollectionScreen";
        public string readyCheckScreenName = "UI2ReadyCheckModal";
        public string rejoindreScreenName = "UI2RejoinModal";
        /// <summary>
        /// Starts at int.MinValue so the first whole second of a search always differs and forces a
        /// label write.
        /// </summary>
        private int derniereSecondeAffichee = int.MinValue;
        /// <summary>
        /// -1 until DimensionnerLeBoutonDuBandeau first records the button's authored width, which
        /// then acts as its minimum.
        /// </summary>
        private float largeurDAuthoringDuBoutonDuBandeau = -1f;
        /// <summary>
        /// Starts at -1 so the first open Update frame repaints the social badge whatever the
        /// current revision is.
        /// </summary>
        private int revisionLectureSociale = -1;
        /// <summary>
        /// Keeps the last matchmaking reason together with the time it was observed.
        /// RaisonDuBandeauVisible asks it whether that reason is still within its display window.
        /// </summary>
        private readonly UI2BanniereRaison raisonDuBandeau = new UI2BanniereRaison();
        /// <summary>
        /// Scratch lists reused by PoserLaChromeDevantLesVitrines and cleared after each use.
        /// chromeDuHaut and rolesDuHaut are filled in step, index for index.
        /// </summary>
        private readonly List<RectTransform> chromeDuHaut = new List<RectTransform>(6);
        private readonly List<UI2RelaisDeChrome.Role> rolesDuHaut = new List<UI2RelaisDeChrome.Role>(6);

        /// <summary>
        /// Static, so the throttle between resume requests is shared by every hub screen instance
        /// rather than kept per screen.
        /// </summary>
        private static float dernierInstantDeReprise = float.NegativeInfinity;

        /// <summary>La pilule des soldes : la surface qui porte le compteur d'or.</summary>
        public RectTransform PiluleDesSoldes
        {
            get
            {
                // Walks up from the gold counter to the nearest UI2Surface. The result is null
                // when the counter is unassigned or has no surface above it.
                UI2Surface surface = bandeauOr != null ? bandeauOr.GetComponentInParent<UI2Surface>() : null;
                return surface != null ? (RectTransform)surface.transform : null;
            }
        }

        public bool EstUneIconeDuChrome(UI2ButtonStyle style)
        {
            // True only for the six top-band icon buttons. The rename button, the back capsule and
            // the bottom-nav entries are not counted as chrome icons.
            return style != null
                && (style == bandeauBoutonSocial
                    || style == bandeauBoutonCourrier
                    || style == bandeauBoutonJournal
                    || style == bandeauBoutonReglages
                    || style == bandeauBoutonProfil
                    || style == bandeauBoutonPasse);
        }

        public string DestinationDeLIcone(UI2ButtonStyle style)
        {
            // Null for a null style and for any button outside the six chrome icons, including the
            // rename button.
            if (style == null) return null;
            if (style == bandeauBoutonSocial) return socialScreenName;
            if (style == bandeauBoutonCourrier) return courrierScreenName;
            if (style == bandeauBoutonJournal) return defisScreenName;
            if (style == bandeauBoutonReglages) return reglagesScreenName;
            if (style == bandeauBoutonProfil) return profilScreenName;
            if (style == bandeauBoutonPasse) return passeScreenName;
            return null;
        }

        public RectTransform CapsuleRetour
        {
            get
            {
                // The capsule is the parent of promptRetour, and it is returned only if its name
                // matches NomDeLaCapsuleRetour; any other parent yields null.
                Transform capsule = promptRetour != null ? promptRetour.transform.parent : null;
                return capsule != null && capsule.name == NomDeLaCapsuleRetour
                    ? capsule as RectTransform
                    : null;
            }
        }

        public string profilScreenName => "UI2PageDuProfil";

        /// <summary>
        /// Creature, challenge and shop targets come from the section table, so they follow
        /// whatever screen that table assigns to each section.
        /// </summary>
        public string defisScreenName => UI2TableDesSections.De(UI2TableDesSections.Section.Defis).ecran;

        public string creaturesScreenName => UI2TableDesSections.De(UI2TableDesSections.Section.Creatures).ecran;

        public string boutiqueScreenName => UI2TableDesSections.De(UI2TableDesSections.Section.Boutique).ecran;

        /// <summary>
        /// Pose devant les vitrines les pièces du chrome relayées (profil, soldes, file)
        /// puis les pièces propres à l'écran.
        /// </summary>
        public void PoserLaChromeDevantLesVitrines()
        {
            // Falls back to a child lookup by WrapperName when the Wrapper reference is not set
            // yet.
            RectTransform wrapper = Wrapper != null
                ? Wrapper
                : transform.Find(WrapperName) as RectTransform;
            // RacinesDeChrome fills both lists in step, so rolesDuHaut[i] is the role of
            // chromeDuHaut[i].
            UI2RelaisDeChrome.RacinesDeChrome(this, wrapper, chromeDuHaut, rolesDuHaut);
            for (int i = 0; i < chromeDuHaut.Count; i++)
            {
                // Relayed pieces whose role shares no bit with RolesDevantLesVitrines stay where
                // they are.
                if ((rolesDuHaut[i] & RolesDevantLesVitrines) == 0) continue;
                PoserDevantLesVitrines(chromeDuHaut[i]);
            }
            // Both lists are cleared before reuse. The screen's own pieces, added by subclasses
            // through AjouterLesPiecesDuHaut, are raised whatever their role.
            chromeDuHaut.Clear();
            rolesDuHaut.Clear();
            AjouterLesPiecesDuHaut(chromeDuHaut);
            for (int i = 0; i < chromeDuHaut.Count; i++)
                PoserDevantLesVitrines(chromeDuHaut[i]);
            chromeDuHaut.Clear();
        }

        protected virtual void AjouterLesPiecesDuHaut(List<RectTransform> pieces)
        {
        }

        private static void PoserDevantLesVitrines(RectTransform piece)
        {
            UI2DevantLesVitrines relay = UI2DevantLesVitrines.Assurer(piece);
            // Assurer adds or finds the relay on every piece, but Poser runs only for pieces
            // active in the hierarchy, so hidden pieces are prepared but not moved.
            if (relay != null && piece.gameObject.activeInHierarchy) relay.Poser();
        }

        private void TenirLaChromeDuRelais()
        {
            try
            {
                // A relay failure is logged and the opening goes on without held chrome.
                UI2RelaisDeChrome.TenirALEntree(this);
            }
            catch (Exception e)
            {
                ReportFailure("relais-de-chrome", e);
            }
        }

        protected internal override void AvantLaSortieAnimee()
        {
            // The base exit preparation runs first, then the relay is told to hold the chrome for
            // the animated exit.
            base.AvantLaSortieAnimee();
            UI2RelaisDeChrome.TenirALaSortie(this);
        }

        protected override void OnDisable()
        {
            try
            {
                // The relay is released before base.OnDisable, and an exception here is logged so
                // the base disable still runs.
                UI2RelaisDeChrome.Relever(this);
            }
            catch (Exception e)
            {
                ReportFailure("releve-de-chrome", e);
            }
            base.OnDisable();
        }

        protected virtual void ApresHydratation(string instant)
        {
        }

        /// <summary>
        /// Exposed so outside code can tell whether the "sommet" hydration is still pending.
        /// </summary>
        public bool HydratationDiffereeArmee => hydratationDiffereeArmee;

        private bool hydratationDiffereeArmee;

        private void ArmerLHydratationDifferee()
        {
            hydratationDiffereeArmee = true;
        }

        /// <summary>
        /// Rejoue l'hydratation une fois l'écran au sommet ; vrai si elle était armée.
        /// </summary>
        public bool ConsommerLHydratationDifferee()
        {
            // The flag is cleared before the hook runs, so a throwing hook is not retried every
            // frame; the method still returns true in that case.
            if (!hydratationDiffereeArmee) return false;
            hydratationDiffereeArmee = false;
            try
            {
                ApresHydratation(InstantSommet);
            }
            catch (Exception e)
            {
                ReportFailure("hydratation-differee", e);
            }
            return true;
        }

        public override void Init()
        {
            // Reset so this opening may animate the XP gauge once.
            jaugeXpAnimee = false;
            // Read before base.Init and the band paint, because PartiesDuBandeau consults it while
            // painting.
            profilTenuALOuverture =
                UI2RelaisDeChrome.PieceSeraTenue(this, UI2RelaisDeChrome.Role.Profil);
            base.Init();
            // Buttons are wired before the first paint; the guard inside keeps a re-Init from
            // adding duplicate listeners.
            WireButtonsOnce();
            UI2Paiement.RelireLaPorteSiFermee();
            // false selects the failure labels without the "-au-retour" suffix.
            PeindreBandeauCapacitesEtDonnees(false);
            using (UI2MarqueursDOuverture.Abonnements.Auto())
            {
                // Subscriptions come before AppliquerLeMatchmaking, so the band is painted from
                // the current state and later changes repaint it.
                SAbonnerAuMatchmaking();
                SAbonnerALEtatBackend();
                SAbonnerALEquipement();
                SAbonnerAuxDemandesDAmis();
                AppliquerLeMatchmaking();
                ResoudreEntreeInitiale();
                DemanderUneRepriseSiUnDomaineEstTombe();
                // The hook runs now with "init" and is armed to run again with "sommet" once
                // Update sees the screen on top.
                ApresHydratation(InstantInit);
                ArmerLHydratationDifferee();
            }
            using (UI2MarqueursDOuverture.Chrome.Auto())
            {
                try
                {
                    // A failure while raising chrome in front of the showcases is logged, and the
                    // relay hold below still runs.
                    PoserLaChromeDevantLesVitrines();
                }
                catch (Exception e)
                {
                    ReportFailure("chrome-devant-les-vitrines", e);
                }
                TenirLaChromeDuRelais();
            }
            // Cleared after opening so later band repaints no longer treat the profile as held by
            // the relay.
            profilTenuALOuverture = false;
        }

        private bool abonneALEtatBackend;
        private bool abonneALEquipement;

        public override void Cleanup()
        {
            // The three counters are created together, so testing one is enough before stopping
            // all three.
            if (compteurOr != null)
            {
                compteurOr.Arreter();
                compteurViolet.Arreter();
                compteurBleu.Arreter();
            }
            // Backend and equipment events are dropped here; the reason, its visibility memory and
            // a pending hydration are reset so a reopening starts clean.
            SeDesabonnerDeLEtatBackend();
            SeDesabonnerDeLEquipement();
            raisonDuBandeau.Eteindre();
            raisonEtaitVisible = false;
            hydratationDiffereeArmee = false;
            UI2CreatureCatalog.DechargerCeQuiAEteEvince();
            base.Cleanup();
        }

        protected override void OnDestroy()
        {
            // Repeats the unsubscribes for objects destroyed without Cleanup; the flags make a
            // second call harmless.
            SeDesabonnerDeLEtatBackend();
            SeDesabonnerDeLEquipement();
            base.OnDestroy();
        }

        public override void Resume()
        {
            // A failing base resume is logged and does not stop the hub repaint that follows.
            try { base.Resume(); }
            catch (Exception e) { ReportFailure("resume-legacy", e); }
            OnScreenResumed();
            UI2Paiement.RelireLaPorteSiFermee();
            TenirLaChromeDuRelais();
            // Deferred currency flights are played toward the mail button, or with a null target
            // when that button is not assigned.
            UI2VolDeMonnaie.JouerLesDifferes(
                bandeauBoutonCourrier != null ? (RectTransform)bandeauBoutonCourrier.transform : null);
        }

        private void PeindreBandeauCapacitesEtDonnees(bool auRetour)
        {
            // Three passes in fixed order: band, capabilities, data. Each runs in its own try,
            // with labels suffixed "-au-retour" on resume. InvaliderRecouvrement runs only if
            // ApplyData returned normally.
            using (UI2Stubs.GrouperLesLecturesCosmetiques())
            {
            using (UI2MarqueursDOuverture.Bandeau.Auto())
            {
            try { ApplyBandeau(); }
            catch (Exception e) { ReportFailure(auRetour ? "bandeau-au-retour" : "bandeau", e); }
            }
            using (UI2MarqueursDOuverture.Capacites.Auto())
            {
            try { ApplyCapabilities(); }
            catch (Exception e) { ReportFailure(auRetour ? "capacites-au-retour" : "capacites", e); }
            }
            using (UI2MarqueursDOuverture.Donnees.Auto())
            {
            try { ApplyData(); UI2Menus.InvaliderRecouvrement(); }
            catch (Exception e) { ReportFailure(auRetour ? "donnees-au-retour" : "donnees", e); }
            }
            }
        }

        public void OnScreenResumed()
        {
            // Resume path: matchmaking is rebound if needed, everything is repainted with resume
            // labels, focus is re-resolved and a fresh "sommet" hydration is armed.
            SAbonnerAuMatchmaking();
            PeindreBandeauCapacitesEtDonnees(true);
            AppliquerLeMatchmaking();
            ResoudreEntreeInitiale();
            DemanderUneRepriseSiUnDomaineEstTombe();
            ArmerLHydratationDifferee();
            UI2TraceAffichage.EcranRepris(this);
        }

        private void Update()
        {
            // The social badge follows read revisions whenever the screen is open and enabled,
            // even when another menu sits on top.
            if (IsOpen && isActiveAndEnabled && revisionLectureSociale != UI2FileDesDemandes.RevisionDesLectures)
                PoserLaPastilleSociale();
            // Everything below runs only in play mode while this screen is open and on top.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            bool donneesPretes;
            using (UI2MarqueursDOuverture.HubHydratation.Auto())
                donneesPretes = ConsommerLHydratationDifferee();
            // If the hydration hook put another menu on top, this frame stops here.
            if (donneesPretes && !IsTopMenu()) return;
            // A shown deletion-cancelled notice or device fallback takes over the frame, and no
            // input is read.
            if (UI2SuppressionAnnulee.MontrerSiDeclaree()) return;
            if (UI2CompteAppareil.MontrerLeRepliEcarteSiBesoin(true, !UI2Auth.EstInvite)) return;
            // The chrome is only looked up for section screens or section sub-pages; other screens
            // get null and fall through to their own input.
            UI2ChromeDuPc chrome = UI2TableDesSections.DeLEcran(ScreenName) != null
                || EstUneSousPageDeSection
                    ? UI2RelaisDeChrome.ChromeDe(Wrapper)
                    : null;
            bool chromeActif = chrome != null && chrome.isActiveAndEnabled;
            bool chromeLuSaTouche = false;
            // A chrome that occupies gestures reads the raw cancel itself, and this screen's own
            // cancel and shortcuts are skipped.
            if (chromeActif && chrome.OccupeLesGestes)
            {
                bool cancelBrut = ReadCancelDown();
                chrome.LireLeRetourDeSection(cancelBrut);
                chromeLuSaTouche = true;
            }
            else
            {
                // Otherwise the gamepad select button lets an active chrome answer with its card;
                // a true answer also counts as the chrome having read its key.
                UnityEngine.InputSystem.Gamepad manette =
                    UnityEngine.InputSystem.Gamepad.current;
                chromeLuSaTouche = chromeActif
                    && manette != null
                    && manette.selectButton.wasPressedThisFrame
                    && chrome.RepondreALaCarteParLaManette();
            }
            // Exposed to subclasses so their OnUpdate can tell whether the chrome consumed this
            // frame's input.
            GestesTenusParLeChrome = chromeLuSaTouche;
            if (!chromeLuSaTouche)
            {
                if (ReadCancelDown())
                {
                    // After OnCancel, if this screen closed or lost the top, the rest of the frame
                    // would act on a stale screen, so it returns.
                    OnCancel();
                    if (!IsOpen || !IsTopMenu()) return;
                }
                // Submit goes to OnSubmit only when no interactable entry of this screen holds
                // focus; otherwise the focused entry handles it.
                if (ReadSubmitDown() && !UneEntreeUtilisableDeCetEcranALeFocus())
                    OnSubmit();
                bool pieceDeSection = UI2TableDesSections.DeLEcran(ScreenName) != null || EstUneSousPageDeSection;
                // Plain screens use the 1-4 and F shortcuts. Section screens use the section loop
                // and the F friends key instead. Each handled shortcut re-checks the top before
                // going on.
                if (!pieceDeSection && LireLeRaccourciDeNav())
                    if (!IsOpen || !IsTopMenu()) return;
                if (pieceDeSection && UI2BoucleDesSections.Lire(this))
                    if (!IsOpen || !IsTopMenu()) return;
                if (pieceDeSection && LireLaToucheDesAmis())
                    if (!IsOpen || !IsTopMenu()) return;
            }
            // Matchmaking is ticked and the band repainted every frame this screen is on top, then
            // the subclass hook runs.
            FaireVivreLeMatchmaking();
            using (UI2MarqueursDOuverture.HubParImage.Auto())
            OnUpdate();
        }

        /// <summary>Le numéro 1..4 nomme l'entrée visible de la nav basse.</summary>
        public static int RaccourciDeNav(bool un, bool deux, bool trois, bool quatre,
            bool saisieEnCours)
        {
            // The first pressed key in 1-4 order wins and typing wins over all. For example, keys
            // 1 and 3 together give 0, and key 2 while typing gives -1.
            return saisieEnCours
                ? -1
                : un
                    ? 0
                    : deux
                        ? 1
                        : trois
                            ? 2
                            : quatre
                                ? 3
                                : -1;
        }

        /// <summary>
        /// Un champ de saisie consomme le chiffre qu'il reçoit : une recherche doit pouvoir
        /// porter un chiffre sans renvoyer le joueur ailleurs.
        /// </summary>
        public bool LesRaccourcisPeuventPartir(bool saisieEnCours)
        {
            // Shortcuts are blocked while typing or while a subclass suspends them through
            // RaccourcisSuspendus.
            return !saisieEnCours && !RaccourcisSuspendus;
        }

        /// <summary>
        /// Subclasses override this to suspend number and F shortcuts. GestesDeSectionSuspendus
        /// forwards the same value to the section gestures.
        /// </summary>
        protected virtual bool RaccourcisSuspendus => false;

        protected bool GestesTenusParLeChrome { get; private set; }

        public override bool GestesDeSectionSuspendus => RaccourcisSuspendus;

        public override void RevenirParLeRetour()
        {
            OnCancel();
        }

        public bool SuivreLeRaccourciDeNav(int rang)
        {
            // Rank 0-3 maps to creatures, collection, pass and shop entries; any other rank gives
            // null.
            UI2ButtonStyle entree = rang == 3
                ? navBoutique
                : rang == 2
                    ? navPasse
                    : rang == 1
                        ? navCollection
                        : rang == 0
                            ? navCreatures
                            : null;
            // The tab fallback applies only when all four nav entries are missing. With some
            // entries present, an unassigned one makes AppuyerSurLEntree return false.
            if (entree == null && SansEntreeDeNav)
            {
                string ecran = OngletDuRaccourci(rang);
                if (ecran == null) return false;
                NaviguerVersOnglet(ecran);
                return true;
            }
            return AppuyerSurLEntree(entree);
        }

        private bool SansEntreeDeNav =>
            navCreatures == null && navCollection == null && navPasse == null && navBoutique == null;

        /// <summary>F ouvre le rail social du chrome, ou le tiroir social sans chrome.</summary>
        private bool LireLaToucheDesAmis()
        {
            Keyboard clavier = Keyboard.current;
            // The F key counts only when shortcuts may fire; an active chrome's rail toggle is
            // pressed instead of the band's social button.
            if (clavier == null || !clavier.fKey.wasPressedThisFrame ||
                !LesRaccourcisPeuventPartir(UneSaisieDeTexteALaMain()))
                return false;
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(Wrapper);
            if (chrome != null && chrome.isActiveAndEnabled)
                return AppuyerSurLEntree(chrome.railDeplier);
            return AppuyerSurLEntree(bandeauBoutonSocial);
        }

        private bool LireLeRaccourciDeNav()
        {
            Keyboard clavier = Keyboard.current;
            if (clavier == null) return false;
            // Typing turns every digit into -1, and the same flag also blocks the F fallback
            // below.
            bool peuventPartir = LesRaccourcisPeuventPartir(
                UneSaisieDeTexteALaMain());
            int rang = RaccourciDeNav(
                clavier.digit1Key.wasPressedThisFrame || clavier.numpad1Key.wasPressedThisFrame,
                clavier.digit2Key.wasPressedThisFrame || clavier.numpad2Key.wasPressedThisFrame,
                clavier.digit3Key.wasPressedThisFrame || clavier.numpad3Key.wasPressedThisFrame,
                clavier.digit4Key.wasPressedThisFrame || clavier.numpad4Key.wasPressedThisFrame,
                !peuventPartir);
            // With no digit pressed, F presses the band's social button.
            if (rang >= 0) return SuivreLeRaccourciDeNav(rang);
            return peuventPartir
                && clavier.fKey.wasPressedThisFrame
                && AppuyerSurLEntree(bandeauBoutonSocial);
        }

        /// <summary>
        /// Sans entrée de nav, l'onglet du hub visé par le raccourci, s'il est consultable
        /// et n'est pas déjà l'onglet courant.
        /// </summary>
        public string OngletDuRaccourci(int rang)
        {
            // Only screens without any nav entry that are themselves hub tabs resolve a tab.
            if (!SansEntreeDeNav || !EstUnOngletDuHub) return null;
            string ecran = rang == 3
                ? boutiqueScreenName
                : rang == 2
                    ? passeScreenName
                    : rang == 1
                        ? collectionScreenName
                        : rang == 0
                            ? creaturesScreenName
                            : null;
            // The capability section matches the rank: 2 is season_pass, 1 collection, 0
            // creatures. Every other rank maps to shop, but the screen lookup above already gave
            // null for ranks outside 0-3.
            string section = rang == 2
                ? "season_pass"
                : rang == 1
                    ? "collection"
                    : rang == 0
                        ? "creatures"
                        : "shop";
            // Shortcutting to the tab already shown yields null, so no navigation happens.
            if (string.IsNullOrEmpty(ecran)
                || string.Equals(ecran, navActive, StringComparison.Ordinal))
            {
                return null;
            }
            // For example, rank 3 on a creatures tab returns boutiqueScreenName only if "shop" is
            // available for consultation.
            return UI2Capabilities.IsAvailableForConsultation(section) ? ecran : null;
        }

        private static bool AppuyerSurLEntree(UI2ButtonStyle entree)
        {
            // The entry must be active in the hierarchy and its Button interactable; onClick is
            // then invoked, so the same listeners run as for a click.
            if (entree == null || !entree.gameObject.activeInHierarchy) return false;
            Button bouton = entree.GetComponent<Button>();
            if (bouton == null || !bouton.IsInteractable()) return false;
            bouton.onClick.Invoke();
            return true;
        }

        private void SAbonnerALEtatBackend()
        {
            // The flag pairs each += with a single -=, so repeated Init calls add no extra
            // handlers.
            if (abonneALEtatBackend) return;
            abonneALEtatBackend = true;
            UI2EtatsDeDomaine.Change += RepeindreSurLEtatBackend;
        }

        private void SeDesabonnerDeLEtatBackend()
        {
            if (!abonneALEtatBackend) return;
            abonneALEtatBackend = false;
            UI2EtatsDeDomaine.Change -= RepeindreSurLEtatBackend;
        }

        private void SAbonnerALEquipement()
        {
            if (abonneALEquipement) return;
            abonneALEquipement = true;
            UI2Cosmetiques.Change += RepeindreSurLEquipement;
        }

        private void SeDesabonnerDeLEquipement()
        {
            if (!abonneALEquipement) return;
            abonneALEquipement = false;
            UI2Cosmetiques.Change -= RepeindreSurLEquipement;
        }

        /// <summary>
        /// Changer la créature ou le cosmétique repeint le bandeau et les données.
        /// Une instance déjà détruite est ignorée.
        /// </summary>
        private void RepeindreSurLEquipement()
        {
            // The Unity null check skips a destroyed instance still attached to the static event;
            // a disabled screen also ignores the change.
            if (this == null || !isActiveAndEnabled) return;
            try
            {
                // The subclass hook, band and data repaint run with the roster frozen; overlap is
                // invalidated after that scope closes.
                using (UI2Stubs.FigerLeRoster())
                {
                    SurEquipementChange();
                    ApplyBandeau();
                    ApplyData();
                }
                UI2Menus.InvaliderRecouvrement();
            }
            catch (Exception e)
            {
                ReportFailure("equipement", e);
            }
        }

        /// <summary>
        /// Les écrans qui dépendent de l'équipement le relisent ici.
        /// </summary>
        protected virtual void SurEquipementChange()
        {
        }

        private void RepeindreSurLEtatBackend()
        {
            if (this == null || !isActiveAndEnabled) return;
            try
            {
            ApplyBandeau();
            ApplyCapabilities();
            ApplyData();
            // While a reason shows in a visible band, the label goes back to long form and is
            // refitted, since the backend change may alter the refusal text.
            if (RaisonDuBandeauVisible && bandeauMatchmaking != null && bandeauMatchmaking.gameObject.activeSelf)
            {
                libelleCourtDuBandeau = false;
                EcrireLeLibelleDuBandeau();
                AjusterLaBoiteDuLibelleDuBandeau();
            }
            UI2Menus.InvaliderRecouvrement();
            // Focus is re-resolved only when the menu base asks for it after async repaints and
            // this screen is top of the stack.
            if (UI2MenuBase.UnRepeintAsynchroneDoitReposerLeFocus && EstAuSommetDeLaPile)
                ResoudreLEntree(false);
            DemanderUneRepriseSiUnDomaineEstTombe();
            ApresHydratation(InstantRepeint);
            }
            catch (Exception e)
            {
                ReportFailure("etat-backend", e);
            }
        }

        /// <summary>
        /// Demande une reprise au backend quand un domaine est tombé, au plus une fois
        /// par délai.
        /// </summary>
        protected void DemanderUneRepriseSiUnDomaineEstTombe()
        {
            // For example, a request that succeeds at t=3 blocks the one at t=10, since 7 < 15,
            // and allows the one at t=20.
            if (!UI2EtatsDeDomaine.AuMoinsUnTombe(UI2EtatsDeDomaine.Tous)) return;
            float maintenant = Time.realtimeSinceStartup;
            if (maintenant - dernierInstantDeReprise < DelaiEntreDeuxReprises) return;
            // The timestamp moves only on a successful request, so a refused request is retried on
            // the next call.
            if (UI2BackendClient.DemanderUneReprise()) dernierInstantDeReprise = maintenant;
        }

        /// <summary>
        /// Abonnement à UI2Matchmaking pour repeindre la bande de recherche.
        /// </summary>
        private void SAbonnerAuMatchmaking()
        {
            if (matchmakingLieAuCycle) return;
            matchmakingLieAuCycle = true;
            LierEvenement("UI2Matchmaking.Change", () =>
            {
                // Remove then add keeps a single handler even if the bind action runs more than
                // once.
                UI2Matchmaking.Change -= AppliquerLeMatchmaking;
                UI2Matchmaking.Change += AppliquerLeMatchmaking;
            }, () => UI2Matchmaking.Change -= AppliquerLeMatchmaking);
        }

        private void EntrerLaBandeDeRecherche()
        {
            float duree = UI2Motion.DureeClaire(0.22f);
            // No fade in edit mode or when UI2Motion.DureeClaire returns zero or less; the band
            // then simply appears.
            if (!Application.isPlaying || duree <= 0f) return;
            CanvasGroup groupe = bandeauMatchmaking.GetComponent<CanvasGroup>();
            // A CanvasGroup is added on demand because the fade drives its alpha.
            if (groupe == null) groupe = bandeauMatchmaking.gameObject.AddComponent<CanvasGroup>();
            if (entreeDeLaBande != null) entreeDeLaBande.Kill();
            groupe.alpha = 0f;
            // Fade from 0 to 1 on unscaled time, linked to the band object so the tween dies with
            // it.
            entreeDeLaBande = groupe.DOFade(1f, duree)
                .SetEase(Ease.OutQuart)
                .SetUpdate(true)
                .SetLink(bandeauMatchmaking.gameObject);
        }

        public bool PorteLaBanniereDuMatchmaking => bandeauMatchmaking != null;

        private void FaireVivreLeMatchmaking()
        {
            // When the boundary check returns true, nothing else of the matchmaking runs this
            // frame.
            if (UI2SearchBoundary.VerifierQueLEcranPeutPorterLaRecherche(PorteLaBanniereDuMatchmaking, ScreenName)) return;
            UI2Matchmaking.Tick(Time.unscaledDeltaTime);
            // A full repaint happens only when one of the four snapshotted values changed since
            // the last AppliquerLeMatchmaking.
            if (droitAnnulerAffiche != UI2Matchmaking.PeutAnnuler
                || assemblageAffiche != UI2Matchmaking.Assemblage
                || annulationAffichee != UI2Matchmaking.AnnulationEnCours
                || modeDeRechercheAffiche != UI2Matchmaking.ModeActif)
            {
                AppliquerLeMatchmaking();
            }
            TournerLAnneau(matchmakingSpinner);
            OuvrirLaModaleDuMatchmakingSiBesoin(UI2Matchmaking.Courant);
            bool raisonVisible = RaisonDuBandeauVisible;
            // A reason that appears or expires forces a repaint, because band visibility and label
            // both depend on it.
            if (raisonVisible != raisonEtaitVisible)
            {
                raisonEtaitVisible = raisonVisible;
                AppliquerLeMatchmaking();
            }
            // While searching with no reason shown, the label is rewritten once per whole second
            // of search time rather than every frame.
            int seconde = Mathf.FloorToInt(UI2Matchmaking.SecondesDeRecherche);
            if (UI2Matchmaking.Courant == UI2Matchmaking.Etat.Recherche
                && seconde != derniereSecondeAffichee
                && !raisonVisible)
            {
                derniereSecondeAffichee = seconde;
                EcrireLeLibelleDuBandeau();
                UI2PresentationRecherche.TenirLeRendu(bandeauMatchmaking, matchmakingTexte, matchmakingBouton);
                if (UI2VarianteCompacte.EstUneVariante(this))
                    UI2PresentationRecherche.PlacerLaBandeCompacte(this);
            }
        }

        /// <summary>Fait tourner l'anneau sur le temps non mis à l'échelle.</summary>
        public static void TournerLAnneau(Image anneau)
        {
            if (anneau == null || !anneau.gameObject.activeInHierarchy) return;
            // For example, at unscaled time 1.25 s: 1.25 × -360 = -450, and -450 % 360 = -90
            // degrees about z.
            anneau.rectTransform.localRotation =
                Quaternion.Euler(0f, 0f, (Time.unscaledTime * VitesseDeLAnneau) % 360f);
        }

        public void AppliquerLeMatchmaking()
        {
            try
            {
                // Snapshot used by FaireVivreLeMatchmaking to detect changes.
                droitAnnulerAffiche = UI2Matchmaking.PeutAnnuler;
                assemblageAffiche = UI2Matchmaking.Assemblage;
                annulationAffichee = UI2Matchmaking.AnnulationEnCours;
                modeDeRechercheAffiche = UI2Matchmaking.ModeActif;
                UI2Matchmaking.Etat etat = UI2Matchmaking.Courant;
                // The reason is observed at the current unscaled time, which starts or keeps its
                // display window.
                raisonDuBandeau.Observer(UI2Matchmaking.DerniereRaison, Maintenant());
                bool raisonVisible = RaisonDuBandeauVisible;
                // The band shows when matchmaking asks for it or while a reason is still visible.
                bool visible = UI2Matchmaking.BandeauVisible || raisonVisible;
                // On a visibility change the band is toggled, faded in when shown, and the toast
                // stack is recomposed around it.
                if (bandeauMatchmaking != null && bandeauMatchmaking.gameObject.activeSelf != visible)
                {
                    bandeauMatchmaking.gameObject.SetActive(visible);
                    if (visible) EntrerLaBandeDeRecherche();
                    UI2Toasts.RecomposerLaPile();
                }
                // Spinner during Recherche and Demarrage, static dot in every other state.
                bool enRecherche = etat == UI2Matchmaking.Etat.Recherche || etat == UI2Matchmaking.Etat.Demarrage;
                if (matchmakingSpinner != null) matchmakingSpinner.gameObject.SetActive(enRecherche);
                if (matchmakingPastille != null) matchmakingPastille.gameObject.SetActive(!enRecherche);
                // Un nouvel état remet le libellé à sa forme longue.
                libelleCourtDuBandeau = false;
                EcrireLeLibelleDuBandeau();
                AppliquerLeBoutonDuBandeau(etat);
                // The single | makes both the button sizing and the lane bounding run; the row is
                // rebuilt if either changed.
                if (DimensionnerLeBoutonDuBandeau() | BornerLaBandeALaVoie())
                    RefaireLaRangeeDuBandeau();
                AjusterLaBoiteDuLibelleDuBandeau();
                UI2PresentationRecherche.TenirLeRendu(bandeauMatchmaking, matchmakingTexte, matchmakingBouton);
                // The band's visibility is passed on to decide whether the blocks move with it.
                DecalerLesBlocsSousLeBandeau(visible);
                OnMatchmakingApplique(etat);
            }
            catch (Exception e)
            {
                ReportFailure("bandeau-matchmaking", e);
            }
        }

        protected virtual void OnMatchmakingApplique(UI2Matchmaking.Etat etat)
        {
        }

        public bool RaisonDuBandeauVisible =>
            raisonDuBandeau.EstActive(Maintenant(), UI2Matchmaking.HorlogeGelee);

        public string RaisonDuBandeau =>
            RaisonDuBandeauVisible ? raisonDuBandeau.Raison : string.Empty;

        private static float Maintenant()
        {
            return Time.unscaledTime;
        }

        private bool libelleCourtDuBandeau;
        private bool libelleDeRechercheSolo;
        private bool libelleDeRaisonAvecMessage;

        private void EcrireLeLibelleDuBandeau()
        {
            if (matchmakingTexte == null) return;
            string langue = UI2Strings.CurrentLanguageCode();
            // Both flags are recomputed on each write. AjusterLaBoiteDuLibelleDuBandeau uses them
            // to know whether a short form exists.
            libelleDeRechercheSolo = false;
            libelleDeRaisonAvecMessage = false;
            // Priority order: a visible reason, then search, start, reconnection, squad queue, and
            // finally the solo queue label.
            string raison = RaisonDuBandeau;
            if (raison.Length > 0)
            {
                string refus = UI2PresentationRecherche.TexteDuRefus(raison);
                string court = UI2Matchmaking.FormeCourteDeLaRaison(raison, refus);
                // A reason has a short form only when FormeCourteDeLaRaison differs from the
                // refusal text; that short form is used only once libelleCourtDuBandeau is set.
                libelleDeRaisonAvecMessage = !string.Equals(court, refus, StringComparison.Ordinal);
                SetText(matchmakingTexte, libelleCourtDuBandeau && libelleDeRaisonAvecMessage ? court : refus);
                return;
            }
            if (UI2Matchmaking.Courant == UI2Matchmaking.Etat.Recherche)
            {
                SetText(matchmakingTexte, UI2PresentationRecherche.Texte());
                return;
            }
            switch (UI2Matchmaking.Courant)
            {
                case UI2Matchmaking.Etat.Demarrage:
                    SetText(matchmakingTexte, UI2Strings.Resolve("ui2_mm_demarrage", langue, matchmakingTexte.text));
                    return;
                case UI2Matchmaking.Etat.Reconnexion:
                    int manche = UI2Stubs.MancheEnCours;
                    // A positive round number is formatted into the in-game label with invariant
                    // digits; otherwise the return-to-game key is used.
                    SetText(matchmakingTexte, manche > 0
                        ? UI2Strings.Format("ui2_mm_partie_en_cours", langue, matchmakingTexte.text,
                            manche.ToString(CultureInfo.InvariantCulture))
                        : UI2Strings.Resolve("ui2_mm_partie_en_cours_retour", langue, matchmakingTexte.text));
                    return;
            }
            UI2FileEscouade.Cohorte cohorte = UI2FileEscouade.Courante;
            if (cohorte != null)
            {
                // For example, 2 players queued out of 4 gives "2/4".
                string compte = cohorte.EnFile.ToString(CultureInfo.InvariantCulture)
                    + "/" + cohorte.Total.ToString(CultureInfo.InvariantCulture);
                SetText(matchmakingTexte, UI2Strings.Format("ui2_mm_recherche_escouade", langue,
                    matchmakingTexte.text, LibelleDeLaFile(), UI2Matchmaking.ChronoDeRecherche, compte));
                return;
            }
            SetText(matchmakingTexte, UI2Strings.Format(
                libelleCourtDuBandeau ? TermeDeRechercheCourt : "ui2_mm_recherche", langue,
                matchmakingTexte.text, LibelleDeLaFile(), UI2Matchmaking.ChronoDeRecherche));
            // Only this branch marks the label as solo search, which makes the short-key fallback
            // possible.
            libelleDeRechercheSolo = true;
        }

        private static string LibelleDeLaFile()
        {
            return UI2Matchmaking.LibelleDeLaFileCourante("FREE-FOR-ALL");
        }

        private void DecalerLesBlocsSousLeBandeau(bool bandeVisible)
        {
            // La bande passe en overlay : les blocs restent à leur place nominale.
            if (BanniereEnOverlay) bandeVisible = false;
            RectTransform[] blocs = blocsDecalesParLeBandeau;
            if (blocs == null || blocs.Length == 0) return;
            // Nominal positions are captured the first time or when the array size changes; a null
            // block records 0.
            if (yNominauxDesBlocs == null || yNominauxDesBlocs.Length != blocs.Length)
            {
                yNominauxDesBlocs = new float[blocs.Length];
                for (int i = 0; i < blocs.Length; i++)
                    yNominauxDesBlocs[i] = blocs[i] != null ? blocs[i].anchoredPosition.y : 0f;
            }
            for (int i = 0; i < blocs.Length; i++)
            {
                RectTransform bloc = blocs[i];
                if (bloc == null) continue;
                // For example, a nominal y of -40 with the default offset -26 gives -66 while the
                // band counts as visible.
                float y = bandeVisible ? yNominauxDesBlocs[i] + decalageDuBandeau : yNominauxDesBlocs[i];
                Vector2 position = bloc.anchoredPosition;
                // Position is written only when it actually differs, to avoid needless layout
                // dirtying.
                if (!Mathf.Approximately(position.y, y))
                    bloc.anchoredPosition = new Vector2(position.x, y);
            }
        }

        private void AppliquerLeBoutonDuBandeau(UI2Matchmaking.Etat etat)
        {
            if (matchmakingBouton == null) return;
            // Visible while searching with cancel allowed, or while reconnecting when the subclass
            // lets the band carry the rejoin.
            bool visible = (etat == UI2Matchmaking.Etat.Recherche && UI2Matchmaking.PeutAnnuler)
                || (etat == UI2Matchmaking.Etat.Reconnexion && LaBandePorteLaReprise);
            matchmakingBouton.gameObject.SetActive(visible);
            if (!visible) return;
            // Rejoin label during reconnection, cancel label otherwise.
            string cle = etat == UI2Matchmaking.Etat.Reconnexion ? "ui2_mm_rejoindre" : "ui2_mm_annuler";
            if (matchmakingBoutonLibelle != null)
                SetText(matchmakingBoutonLibelle, UI2Strings.Resolve(cle, UI2Strings.CurrentLanguageCode(), matchmakingBoutonLibelle.text));
            matchmakingBouton.SetUsable(true);
        }

        protected virtual bool LaBandePorteLaReprise => true;

        /// <summary>Élargit le bouton de la bande à son libellé, jamais sous sa largeur d'authoring.</summary>
        private bool DimensionnerLeBoutonDuBandeau()
        {
            if (matchmakingBouton == null || matchmakingBoutonLibelle == null || !matchmakingBouton.gameObject.activeSelf)
                return false;
            RectTransform bouton = matchmakingBouton.transform as RectTransform;
            RectTransform contenu = matchmakingBoutonLibelle.rectTransform.parent as RectTransform;
            HorizontalLayoutGroup groupe = contenu != null ? contenu.GetComponent<HorizontalLayoutGroup>() : null;
            LayoutElement element = bouton != null ? bouton.GetComponent<LayoutElement>() : null;
            // This requires the label's parent to be a layout-grouped content rect that is a
            // direct child of the button and a LayoutElement on the button; otherwise nothing is
            // resized.
            if (bouton == null || groupe == null || contenu.parent != bouton || element == null) return false;
            // The authored width is taken once, from preferredWidth when positive, else the
            // current rect width, and it becomes the floor.
            if (largeurDAuthoringDuBoutonDuBandeau < 0f)
                largeurDAuthoringDuBoutonDuBandeau = element.preferredWidth > 0f ? element.preferredWidth : bouton.rect.width;
            // For content stretched with left inset L and right inset R, offsetMin.x - offsetMax.x
            // is L + R. The group's horizontal padding is added to that.
            float largeur = contenu.offsetMin.x - contenu.offsetMax.x + groupe.padding.horizontal;
            int enfants = 0;
            for (int i = 0; i < contenu.childCount; i++)
            {
                RectTransform enfant = contenu.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf) continue;
                LayoutElement elementEnfant = enfant.GetComponent<LayoutElement>();
                if (elementEnfant != null && elementEnfant.ignoreLayout) continue;
                enfants++;
                // The label is measured by TextMeshPro's preferred width of its current text;
                // other children use their layout preferred width.
                largeur += enfant == matchmakingBoutonLibelle.rectTransform
                    ? matchmakingBoutonLibelle.GetPreferredValues(matchmakingBoutonLibelle.text, 0f, 0f).x
                    : LayoutUtility.GetPreferredWidth(enfant);
            }
            largeur += groupe.spacing * Mathf.Max(0, enfants - 1);
            // For example, padding 24, label 80, icon 16 and spacing 6 give 126. With an authored
            // width of 140, the target stays 140.
            float cible = Mathf.Max(largeurDAuthoringDuBoutonDuBandeau, Mathf.Ceil(largeur));
            // Returns false when both widths already match, so the caller skips the row rebuild.
            if (Mathf.Approximately(element.preferredWidth, cible) && Mathf.Approximately(element.minWidth, cible))
                return false;
            element.preferredWidth = cible;
            element.minWidth = cible;
            return true;
        }

        private void RefaireLaRangeeDuBandeau()
        {
            RectTransform rangee = matchmakingTexte != null ? matchmakingTexte.rectTransform.parent as RectTransform : null;
            // The row holding the label is rebuilt immediately, and only when it is active in the
            // hierarchy.
            if (rangee != null && rangee.gameObject.activeInHierarchy)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rangee);
        }

        /// <summary>
        /// Centre la rangée du libellé dans la place libre de la bande et réduit la police
        /// pour qu'il y tienne ; sous 12 points, le libellé passe à sa forme courte.
        /// </summary>
        private void AjusterLaBoiteDuLibelleDuBandeau()
        {
            if (matchmakingTexte == null || bandeauMatchmaking == null) return;
            RectTransform libelle = matchmakingTexte.rectTransform;
            RectTransform rangee = libelle.parent as RectTransform;
            // The label must sit in its own row under the band; a label placed directly in the
            // band is left alone.
            if (rangee == null || rangee == bandeauMatchmaking) return;
            Rect bande = bandeauMatchmaking.rect;
            if (bande.width <= 0f) return;
            if (tailleNominaleDuLibelleDuBandeau < 0f)
                tailleNominaleDuLibelleDuBandeau = matchmakingTexte.fontSize;
            float marge = 0f;
            float droite = bande.xMax;
            RectTransform bouton = matchmakingBouton != null ? matchmakingBouton.transform as RectTransform : null;
            bool boutonDansLaBande = bouton != null && bouton.parent == bandeauMatchmaking;
            // The gap between the button's right edge and the band's right edge becomes a margin
            // on both sides; an active button also moves the right limit to its left edge.
            if (boutonDansLaBande)
            {
                marge = bande.xMax - XDansLeBandeau(bouton, bouton.rect.xMax);
                if (bouton.gameObject.activeSelf) droite = XDansLeBandeau(bouton, bouton.rect.xMin);
            }
            // For example, band -280 to 280 and button 150 to 270 give margin 10, a space from
            // -270 to 140, 410 available, and centre -65.
            float gauche = bande.xMin + marge;
            float fin = droite - marge;
            float disponible = fin - gauche;
            if (disponible <= 0f) return;
            float occupe = 0f;
            int actifs = 0;
            // The other active children, plus padding and spacing, count as occupied; the label's
            // own width is what is being solved for.
            for (int i = 0; i < rangee.childCount; i++)
            {
                RectTransform enfant = rangee.GetChild(i) as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf) continue;
                actifs++;
                if (enfant != libelle) occupe += enfant.rect.width;
            }
            HorizontalLayoutGroup groupe = rangee.GetComponent<HorizontalLayoutGroup>();
            if (groupe != null)
                occupe += groupe.padding.horizontal + groupe.spacing * Mathf.Max(0, actifs - 1);
            // When the button lies outside the band and the row stretches full width, the row's
            // own insets also count as occupied.
            if (!boutonDansLaBande
                && Mathf.Approximately(rangee.anchorMin.x, 0f)
                && Mathf.Approximately(rangee.anchorMax.x, 1f))
            {
                occupe += rangee.offsetMin.x - rangee.offsetMax.x;
            }
            float place = disponible - occupe;
            if (place <= 0f) return;
            float taille = TailleQuiTientDansLaBande(place);
            // Below 12 points, a label that has a short form switches to it once and is measured
            // again; it is not switched back here.
            if (taille < 12f && (libelleDeRechercheSolo || libelleDeRaisonAvecMessage) && !libelleCourtDuBandeau)
            {
                libelleCourtDuBandeau = true;
                EcrireLeLibelleDuBandeau();
                taille = TailleQuiTientDansLaBande(place);
            }
            if (!Mathf.Approximately(matchmakingTexte.fontSize, taille))
                matchmakingTexte.fontSize = taille;
            // The row is centred between the symmetric margins computed above.
            float centre = (gauche + fin) * 0.5f;
            Vector2 position = rangee.anchoredPosition;
            if (!Mathf.Approximately(position.x, centre))
                rangee.anchoredPosition = new Vector2(centre, position.y);
        }

        private float TailleQuiTientDansLaBande(float largeur)
        {
            // The label is measured without wrapping so its width is a single line; the original
            // mode is restored even if measuring throws.
            TextWrappingModes retour = matchmakingTexte.textWrappingMode;
            float preferee;
            try
            {
                matchmakingTexte.textWrappingMode = TextWrappingModes.NoWrap;
                preferee = matchmakingTexte.GetPreferredValues(matchmakingTexte.text, float.PositiveInfinity, float.PositiveInfinity).x;
            }
            finally
            {
                matchmakingTexte.textWrappingMode = retour;
            }
            // An empty measure or zero font size returns the nominal size unchanged.
            if (preferee <= 0f || matchmakingTexte.fontSize <= 0f) return tailleNominaleDuLibelleDuBandeau;
            float parPoint = preferee / matchmakingTexte.fontSize;
            // Width scales linearly with font size. For example, 300 px at 20 pt is 15 px per
            // point. For 212 px, 212 / 15 = 14.13, floored to tenths gives 14.1, then capped by
            // the nominal size.
            return Mathf.Min(tailleNominaleDuLibelleDuBandeau, Mathf.Floor(largeur / parPoint * 10f) / 10f);
        }

        private float XDansLeBandeau(RectTransform enfant, float xLocal)
        {
            // Converts a local x of a band child into the band's own space, so edges can be
            // compared with the band rect.
            return bandeauMatchmaking.InverseTransformPoint(enfant.TransformPoint(new Vector3(xLocal, 0f, 0f))).x;
        }

        public bool LireLaVoieDuHaut(out float centreX, out float largeur)
        {
            // The lane is read in the band's parent, using the band's anchor x, or 0.5 when there
            // is no band.
            RectTransform wrapper = bandeauMatchmaking != null
                ? bandeauMatchmaking.parent as RectTransform
                : null;
            return LireLaVoieDuHaut(
                wrapper,
                bandeauMatchmaking != null ? bandeauMatchmaking.anchorMin.x : 0.5f,
                out centreX,
                out largeur);
        }

        /// <summary>
        /// La voie de la bande de recherche : 560 px centrés à -108 px de l'ancre,
        /// raccourcis à droite pour laisser 16 px devant la pilule des soldes, jamais
        /// sous 280 px.
        /// </summary>
        public bool LireLaVoieDuHaut(
            RectTransform wrapper,
            float ancreX,
            out float centreX,
            out float largeur)
        {
            // Defaults returned with false when the wrapper or pill is missing, the pill is not a
            // direct child of the wrapper, or the wrapper has no width.
            centreX = -108f;
            largeur = 560f;
            RectTransform pilule = UI2HudPilule.PiluleDe(this);
            if (wrapper == null || pilule == null || pilule.parent != wrapper ||
                wrapper.rect.width <= 0f) return false;
            float largeurDuChamp = wrapper.rect.width;
            float ancrePixel = ancreX * largeurDuChamp;
            float piluleGauche = pilule.anchorMin.x * largeurDuChamp
                - (398f - UI2Clair.Hud.x * 0.5f)
                - pilule.rect.width;
            // The lane's left edge sits 108 px left of the anchor minus half of 560. With a 1920
            // wrapper and anchor 0.5: 960 - 108 - 280 = 572.
            float gaucheLibre = ancrePixel + -108f - 280f;
            // The right edge is the nominal 572 + 560 = 1132, cut 16 px before the pill. If the
            // pill's left edge works out to 822, it becomes 806.
            float droiteLibre = Mathf.Min(gaucheLibre + 560f, piluleGauche - 16f);
            // The width is never below 280. Continuing the example, 806 - 572 = 234 is raised to
            // 280, giving a centre of 572 + 140 - 960 = -248 from the anchor.
            largeur = Mathf.Max(droiteLibre - gaucheLibre, 280f);
            centreX = gaucheLibre + largeur * 0.5f - ancrePixel;
            return true;
        }

        public void BornerLaVoieDuHaut()
        {
            // The label chain is redone only when the band width actually changed; the subclass
            // hook runs either way.
            if (BornerLaBandeALaVoie())
            {
                libelleCourtDuBandeau = false;
                EcrireLeLibelleDuBandeau();
                RefaireLaRangeeDuBandeau();
                AjusterLaBoiteDuLibelleDuBandeau();
                UI2PresentationRecherche.TenirLeRendu(bandeauMatchmaking, matchmakingTexte, matchmakingBouton);
            }
            ApresLaVoieDuHaut();
        }

        private bool BornerLaBandeALaVoie()
        {
            // Compact variants are placed by UI2PresentationRecherche instead of the lane.
            if (UI2VarianteCompacte.EstUneVariante(this))
                return UI2PresentationRecherche.PlacerLaBandeCompacte(this);
            if (bandeauMatchmaking == null || !LireLaVoieDuHaut(
                    out float centre,
                    out float voie)) return false;
            float largeurActuelle = bandeauMatchmaking.rect.width;
            // A difference under half a pixel is ignored, so the band is not resized every frame.
            if (largeurActuelle <= 0f || Mathf.Abs(largeurActuelle - voie) < 0.5f) return false;
            bandeauMatchmaking.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, voie);
            // The shift is (new - old) × pivot.x. For example, shrinking 600 to 560 with pivot 0.5
            // gives -20, the amount a pivot-centred resize moved the left edge.
            UI2ChromeTenue.Deplacer(
                bandeauMatchmaking,
                new Vector2((voie - largeurActuelle) * bandeauMatchmaking.pivot.x, 0f));
            Debug.Log("[BBBUI2] UI2_BANDE_RECHERCHE ecran=" + ScreenName
                + " largeur=" + largeurActuelle.ToString("F0") + "->" + voie.ToString("F0")
                + " raison=voie-bornee-a-la-pilule");
            return true;
        }

        protected virtual void ApresLaVoieDuHaut()
        {
        }

        private void OuvrirLaModaleDuMatchmakingSiBesoin(UI2Matchmaking.Etat etat)
        {
            // The ready-check modal opens once per found match: only when it is registered and not
            // already open, with a vibration cue.
            if (etat == UI2Matchmaking.Etat.MatchTrouve
                && UI2Menus.Has(readyCheckScreenName)
                && !UI2Menus.IsScreenOpen(UI2Menus.Get(readyCheckScreenName)))
            {
                UI2Menus.OpenModal(readyCheckScreenName);
                UI2RetourDesMenus.Vibrer(UI2RetourDesMenus.Evenement.PartieTrouvee);
            }
        }

        protected virtual void OnSubmit()
        {
        }

        /// <summary>
        /// True quand l'entrée focalisée vit dans CET écran et n'est pas grisée : Submit
        /// agit alors sur cette entrée au lieu d'appeler OnSubmit.
        /// </summary>
        private bool UneEntreeUtilisableDeCetEcranALeFocus()
        {
            GameObject focaliee = EntreeFocaliseeDeCetEcran();
            if (focaliee == null) return false;
            // A focused object without a Selectable, or one not interactable, lets OnSubmit run.
            Selectable entree = focaliee.GetComponent<Selectable>();
            return entree != null && entree.IsInteractable();
        }

        /// <summary>
        /// L'entrée sélectionnée, seulement si elle vit dans cet écran. Le try couvre un
        /// panel sans EventSystem (tests, scène partielle).
        /// </summary>
        protected GameObject EntreeFocaliseeDeCetEcran()
        {
            try
            {
                EventSystem es = EventSystem.current;
                GameObject cible = es != null ? es.currentSelectedGameObject : null;
                // Only selections under this screen's transform count; focus elsewhere returns
                // null.
                return cible != null && cible.transform.IsChildOf(transform) ? cible : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Hook post-Update overridé par chaque screen pour les effets locaux supplémentaires.
        /// </summary>
        protected virtual void OnUpdate()
        {
        }

        protected virtual void OnCancel()
        {
            // Let the menu manager close the top modal or close/pop the active screen.
            UI2Menus.CloseTop();
        }

        protected virtual void PoserSoldesDuBandeau(string domaine)
        {
            // Counters are created lazily and bound to their currency.
            if (compteurOr == null)
            {
                compteurOr = new UI2CompteurDeSolde(UI2Monnaie.Or);
                compteurViolet = new UI2CompteurDeSolde(UI2Monnaie.CristalViolet);
                compteurBleu = new UI2CompteurDeSolde(UI2Monnaie.CristalBleu);
            }
            // Each counter gets the text, the raw value and the display string. The display string
            // is the domain's mark until the wallet domain has been received.
            compteurOr.Poser(bandeauOr, UI2Stubs.Or, SoldeAffiche(domaine, UI2Stubs.Or));
            compteurViolet.Poser(bandeauCristalViolet, UI2Stubs.CristalViolet,
                SoldeAffiche(domaine, UI2Stubs.CristalViolet));
            compteurBleu.Poser(bandeauCristalBleu, UI2Stubs.CristalBleu,
                SoldeAffiche(domaine, UI2Stubs.CristalBleu));
            // Token setup and press-to-open tooltips are placed once, on the first balance paint.
            PoserLeCompteurDesJetons();
            UI2PulsationDAttente.Appliquer(bandeauOr);
            UI2PulsationDAttente.Appliquer(bandeauCristalViolet);
            UI2PulsationDAttente.Appliquer(bandeauCristalBleu);
        }

        /// <summary>
        /// Une seule fois : pose le glyphe des jetons sur l'icône du compteur bleu et
        /// le détail par palier dans son infobulle.
        /// </summary>
        private void PoserLeCompteurDesJetons()
        {
            if (compteurDesJetonsPose || bandeauCristalBleu == null) return;
            compteurDesJetonsPose = true;
            PoserLesInfobullesALAppui();
            UI2TooltipSource source = bandeauCristalBleu.GetComponentInParent<UI2TooltipSource>(true);
            RectTransform icone = UI2CompteurDeSolde.IconeDe(bandeauCristalBleu);
            UnityEngine.UI.Image image = icone != null ? icone.GetComponent<UnityEngine.UI.Image>() : null;
            // The glyph arrives through a callback; a destroyed screen or missing glyph set leaves
            // the icon untouched.
            UI2GlyphesDesJetons.Demander(glyphes =>
            {
                if (glyphes == null || this == null) return;
                if (image != null && glyphes.glyphe != null)
                {
                    image.sprite = glyphes.glyphe;
                    image.preserveAspect = true;
                    image.color = UI2Clair.Bleu;
                }
                if (source != null)
                {
                    // Tooltip rows are built when read, so token counts are current at display
                    // time rather than frozen here.
                    source.LireLesPastilles = () => DetailDesJetons(glyphes);
                    source.ouvrirALAppui = true;
                }
            });
        }

        /// <summary>Les infobulles des trois soldes s'ouvrent à l'appui.</summary>
        private void PoserLesInfobullesALAppui()
        {
            TextMeshProUGUI[] compteurs = { bandeauOr, bandeauCristalViolet, bandeauCristalBleu };
            for (int i = 0; i < compteurs.Length; i++)
            {
                UI2TooltipSource source = compteurs[i] != null
                    ? compteurs[i].GetComponentInParent<UI2TooltipSource>(true)
                    : null;
                // Counters without a tooltip source above them are skipped.
                if (source != null) source.ouvrirALAppui = true;
            }
        }

        /// <summary>
        /// Une ligne par palier, médaille devant et compte des jetons.
        /// </summary>
        private static IList<UI2Tooltip.Pastille> DetailDesJetons(UI2GlyphesDesJetons glyphes)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string[] colonnes = UI2JetonDeCreation.ColonnesExpliquees;
            List<UI2Tooltip.Pastille> pastilles =
                new List<UI2Tooltip.Pastille>(colonnes.Length);
            // Column i and token tier i are read at the same index, so the explained columns must
            // follow the tier order of JetonsDeCreation.
            for (int i = 0; i < colonnes.Length; i++)
            {
                pastilles.Add(new UI2Tooltip.Pastille
                {
                    image = glyphes != null ? glyphes.MedailleDu(colonnes[i]) : null,
                    texte = UI2Strings.Format(
                        "ui2_hud_jetons_palier", langue, "{0} ×{1}",
                        UI2JetonDeCreation.NomDuTier(colonnes[i], langue), Nombre(UI2Stubs.JetonsDeCreation(i)))
                });
            }
            return pastilles;
        }

        /// <summary>
        /// Un domaine encore jamais reçu n'a pas de solde : il affiche sa marque, pas 0.
        /// </summary>
        protected static string SoldeAffiche(string domaine, int valeur)
        {
            // For example, 1234567 in a received domain shows as "1 234 567" with no-break spaces.
            return !UI2EtatVisible.DonneeAffichable(domaine)
                ? UI2EtatVisible.MarqueDe(domaine)
                : Nombre(valeur);
        }

        /// <summary>
        /// Les entrées du bandeau reçoivent une navigation explicite de gauche à droite ;
        /// aux bouts, une voisine hors bandeau déjà posée est gardée, sinon la rangée boucle.
        /// La flèche du bas mène à la sélection initiale ou à l'entrée résolue de l'écran.
        /// </summary>
        public void CoudreLeBandeau()
        {
            List<Selectable> entrees = new List<Selectable>(8);
            // The recharge button under the violet balance joins the row only when the credits
            // shortcut is enabled.
            UI2ButtonStyle raccourci = raccourciDesCredits
                && bandeauCristalViolet != null
                && bandeauCristalViolet.transform.parent != null
                ? EntreeDuPlus(bandeauCristalViolet.transform.parent)
                : null;
            // Fixed left-to-right order; null, off-screen and duplicate entries are dropped below.
            UI2ButtonStyle[] cibles =
            {
                bandeauBoutonProfil,
                bandeauBoutonRenommer,
                bandeauBoutonPasse,
                raccourci,
                bandeauBoutonSocial,
                bandeauBoutonCourrier,
                bandeauBoutonJournal,
                bandeauBoutonReglages
            };
            for (int i = 0; i < cibles.Length; i++)
            {
                Selectable entree = cibles[i] != null
                    ? cibles[i].GetComponent<Selectable>()
                    : null;
                if (UI2GrapheDeListe.APlaceALEcran(entree) && !entrees.Contains(entree))
                    entrees.Add(entree);
            }
            // With no usable entry the existing navigation is left untouched.
            if (entrees.Count == 0) return;

            Selectable secoursHaut = null;
            Selectable initiale = initialSelection != null
                ? initialSelection.GetComponent<Selectable>()
                : null;
            Selectable resolue = entreeResolue != null
                ? entreeResolue.GetComponent<Selectable>()
                : null;
            // Down falls back to the initial selection when it is on screen and outside the band,
            // else to the resolved entry, else to null.
            if (UI2GrapheDeListe.APlaceALEcran(initiale) && !entrees.Contains(initiale))
                secoursHaut = initiale;
            else if (UI2GrapheDeListe.APlaceALEcran(resolue) && !entrees.Contains(resolue))
                secoursHaut = resolue;

            for (int i = 0; i < entrees.Count; i++)
            {
                Navigation nav = entrees[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                // At the left end, an on-screen neighbour outside the band already set is kept;
                // otherwise it loops. For entries A, B, C with no outside neighbour, A's left is C
                // and C's right is A.
                nav.selectOnLeft = i > 0
                    ? entrees[i - 1]
                    : UI2GrapheDeListe.APlaceALEcran(nav.selectOnLeft)
                        && !entrees.Contains(nav.selectOnLeft)
                    ? nav.selectOnLeft : entrees[entrees.Count - 1];
                nav.selectOnRight = i < entrees.Count - 1
                    ? entrees[i + 1]
                    : UI2GrapheDeListe.APlaceALEcran(nav.selectOnRight)
                        && !entrees.Contains(nav.selectOnRight)
                    ? nav.selectOnRight : entrees[0];
                // A down link that is off screen or points back into the band is replaced by the
                // fallback, which may be null.
                if (!UI2GrapheDeListe.APlaceALEcran(nav.selectOnDown)
                    || entrees.Contains(nav.selectOnDown))
                    nav.selectOnDown = secoursHaut;
                entrees[i].navigation = nav;
            }
        }

        private static UI2ButtonStyle EntreeDuPlus(Transform cellule)
        {
            // Includes inactive children, so the recharge button is found even before its cell is
            // shown.
            UI2RechargeBalance recharge = cellule.GetComponentInChildren<UI2RechargeBalance>(true);
            return recharge != null ? recharge.bouton : null;
        }

        /// <summary>Pose tout le bandeau en une fois.</summary>
        public void ApplyBandeau()
        {
            // Draining the enumerator runs every unit at once; the staged opening advances the
            // same units a few at a time instead.
            using (IEnumerator<bool> parties = PartiesDuBandeau().GetEnumerator())
            {
                while (parties.MoveNext())
                {
                }
            }
        }

        /// <summary>Le bandeau découpé en unités, pour la pose par étapes.</summary>
        private IEnumerable<bool> PartiesDuBandeau()
        {
            // Each yield below marks a point where the staged layout in JouerUneEtapeDePose may
            // stop and resume next frame.
            if (raccourciDesCredits) UI2RechargeBalance.Greffer(this);
            CoudreLeBandeau();
            yield return true;
            // Domain keys checked by UI2EtatVisible to tell whether data has arrived or its mark
            // should show.
            string domaineProgression = "progression";
            string domainePortefeuille = "wallet";
            SetText(bandeauRang, UI2Strings.Format(
                "ui2_bandeau_rang", UI2Strings.CurrentLanguageCode(),
                bandeauRang != null ? bandeauRang.text : null,
                UI2EtatVisible.Nombre(domaineProgression, UI2Stubs.Rang)));
            SetText(bandeauPseudo, UI2EtatVisible.Texte("account", UI2Stubs.Pseudo));
            PoserLeNumeroDuBandeau();
            SetText(
                bandeauXp,
                UI2EtatVisible.DonneeAffichable(domaineProgression)
                    ? Nombre(UI2Stubs.XpCourant) + " / " + Nombre(UI2Stubs.XpPalier)
                    : UI2EtatVisible.MarqueDe(domaineProgression)
            );
            UI2ProfilLigne ligneDeProfil = UI2ProfilLigne.Assurer(bandeauRang, bandeauXp, bandeauXpRemplissage);
            if (ligneDeProfil != null)
            {
                ligneDeProfil.PoserLesValeurs(
                    UI2EtatVisible.DonneeAffichable(domaineProgression),
                    UI2Stubs.XpCourant,
                    UI2Stubs.XpPalier);
                ligneDeProfil.Poser();
            }
            yield return true;
            PoserSoldesDuBandeau(domainePortefeuille);
            UI2HudPilule.Ajuster(this);
            yield return true;
            // For example, 250 XP of 1000 gives 0.25. An undisplayable domain or a zero tier gives
            // 0, which also prevents the animation.
            float ratio = UI2EtatVisible.DonneeAffichable(domaineProgression)
                && UI2Stubs.XpPalier > 0
                ? (float)UI2Stubs.XpCourant / UI2Stubs.XpPalier
                : 0f;
            // Un profil tenu par le relais à l'ouverture n'anime pas sa jauge.
            if (profilTenuALOuverture) jaugeXpAnimee = true;
            // The fill animates from 0 once per opening, in play mode, with a positive ratio;
            // every other paint sets the fill directly.
            if (bandeauXpRemplissage != null && !jaugeXpAnimee && Application.isPlaying && ratio > 0f)
            {
                jaugeXpAnimee = true;
                UI2Motion.RemplirLaJauge(bandeauXpRemplissage, 0f, ratio, 0.5f, 0, 0, null, gameObject);
            }
            else
            {
                SetFill(bandeauXpRemplissage, ratio);
            }
            yield return true;
            UI2Portrait.Poser(bandeauPortrait, UI2Stubs.CreatureNom, bandeauPortraitRepli, bandeauPortraitTeinteRepli, null);
            yield return true;
            UI2CarteDuBandeau.Poser(this);
            yield return true;
            PoserLaPastilleDuCourrier();
            yield return true;
            int defis = UI2Progression.DefisReclamables;
            // The badge text is left empty at zero, so no "0" shows even if the badge object stays
            // active.
            UI2Pastille.Poser(bandeauBadgeDefis, defis, "defis", false);
            SetText(bandeauBadgeDefisTexte, defis > 0 ? defis.ToString() : string.Empty);
            yield return true;
            UI2Pastille.Poser(navPasseBadge, UI2Progression.RecompensesDePasseReclamables, "passe", false);
            yield return true;
            PoserLesPastillesDeCreation();
        }

        private void PoserLesPastillesDeCreation()
        {
            // Creation badges reuse copies of the pass badge: creatures for creature creations,
            // collection for accessory creations.
            UI2Pastille.Poser(PointDeNav(ref navCreaturesPoint, navCreatures), UI2NotificationsDeCreation.Pastille(UI2Creation.Sujet.Creature), "creations-creatures", false);
            UI2Pastille.Poser(PointDeNav(ref navCollectionPoint, navCollection), UI2NotificationsDeCreation.Pastille(UI2Creation.Sujet.Accessoire), "creations-collection", false);
        }

        [NonSerialized] private GameObject navCreaturesPoint;
        [NonSerialized] private GameObject navCollectionPoint;

        /// <summary>Le point est une copie de la pastille du passe, posée sur l'icône de l'entrée.</summary>
        private GameObject PointDeNav(ref GameObject point,
            UI2ButtonStyle entree)
        {
            // A point is created once per entry. Without the pass badge or entry, the current
            // point is returned, possibly null; a missing "Contenu/Icone" child returns null.
            if (point != null || navPasseBadge == null || entree == null) return point;
            Transform icone = entree.transform.Find("Contenu/Icone");
            if (icone == null) return null;
            point = Instantiate(navPasseBadge, icone, false);
            point.name = "PastilleCreation";
            // Created hidden; UI2Pastille.Poser decides its visibility from the count.
            point.SetActive(false);
            return point;
        }

        /// <summary>Unread count drives the bandeau pastille.</summary>
        private void PoserLaPastilleDuCourrier()
        {
            int count = UI2Social.CourrierAConsulter;
            UI2Pastille.Poser(bandeauBadgeCourrier, count, "courrier", false);
            SetText(bandeauBadgeCourrierTexte, count > 0 ? count.ToString() : string.Empty);
            // Mail events also refresh the social badge, since both are fed by the same social
            // subscriptions.
            PoserLaPastilleSociale();
        }

        public bool PastilleSocialeAllumee => badgeSocial != null && badgeSocial.activeSelf;

        /// <summary>
        /// La pastille du bouton Social compte la file des demandes sociales ; elle est
        /// créée à partir de celle du courrier au premier compte non nul.
        /// </summary>
        private void PoserLaPastilleSociale()
        {
            // The revision is recorded first so Update does not repaint the same revision again.
            revisionLectureSociale = UI2FileDesDemandes.RevisionDesLectures;
            int compte = UI2FileDesDemandes.CompteurSocial(Time.realtimeSinceStartupAsDouble);
            if (badgeSocial == null)
            {
                // The social badge is cloned from the mail badge only at the first positive count;
                // until then nothing is created.
                if (compte <= 0 || bandeauBadgeCourrier == null || bandeauBoutonSocial == null) return;
                badgeSocial = Instantiate(bandeauBadgeCourrier, bandeauBoutonSocial.transform, false);
                badgeSocial.name = "PastilleSociale";
                badgeSocialTexte = badgeSocial.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            UI2Pastille.Poser(badgeSocial, compte, "social", false);
            // Counts above nine are capped: 12 shows "9+", 3 shows "3", and 0 shows nothing.
            SetText(badgeSocialTexte, compte > 9 ? "9+" : compte > 0 ? compte.ToString() : string.Empty);
        }

        private GameObject badgeSocial;
        private TextMeshProUGUI badgeSocialTexte;
        private bool abonneAuxAmis;

        private void SAbonnerAuxDemandesDAmis()
        {
            // One-shot guard. All five bindings route through LierEvenement, with a removal action
            // for each.
            if (abonneAuxAmis) return;
            abonneAuxAmis = true;
            LierEvenement("social.invitations",
                () => UI2Invitations.Change += RepeindreLaPastilleDuCourrier,
                () => UI2Invitations.Change -= RepeindreLaPastilleDuCourrier);
            LierEvenement("social.escouade",
                () => UI2Escouade.Change += RepeindreLaPastilleDuCourrier,
                () => UI2Escouade.Change -= RepeindreLaPastilleDuCourrier);
            LierEvenement("UI2Amis.Change", () =>
            {
                UI2Amis.Change -= RepeindreLaPastilleDuCourrier;
                UI2Amis.Change += RepeindreLaPastilleDuCourrier;
            }, () => UI2Amis.Change -= RepeindreLaPastilleDuCourrier);
            // Creation changes repaint the nav creation badges rather than the mail badge.
            LierEvenement("UI2Creation.Change", () =>
            {
                UI2Creation.Change -= PoserLesPastillesDeCreation;
                UI2Creation.Change += PoserLesPastillesDeCreation;
            }, () => UI2Creation.Change -= PoserLesPastillesDeCreation);
            LierEvenement("UI2MessagesPrives.Change", () =>
            {
                UI2MessagesPrives.Change -= RepeindreLaPastilleDuCourrier;
                UI2MessagesPrives.Change += RepeindreLaPastilleDuCourrier;
            }, () => UI2MessagesPrives.Change -= RepeindreLaPastilleDuCourrier);
        }

        private void RepeindreLaPastilleDuCourrier()
        {
            // Destroyed or disabled instances ignore the event, and failures are only logged.
            if (this == null || !isActiveAndEnabled) return;
            try
            {
                PoserLaPastilleDuCourrier();
            }
            catch (Exception e)
            {
                ReportFailure("pastille-courrier", e);
            }
        }

        protected virtual void ApplyCapabilities()
        {
            // The last argument chooses consultation availability, true, or full availability,
            // false; rename and settings require full availability.
            ApplyEntry(bandeauBoutonSocial, "social", socialScreenName, true);
            ApplyEntry(bandeauBoutonCourrier, "social", courrierScreenName, true);
            // Journal and settings have no capability key, so only a missing target screen can
            // grey them.
            ApplyEntry(bandeauBoutonJournal, null, defisScreenName, true);
            ApplyEntry(bandeauBoutonProfil, "social", profilScreenName, true);
            ApplyEntry(bandeauBoutonRenommer, "social", renommerScreenName, false);
            ApplyEntry(bandeauBoutonPasse, "season_pass", passeScreenName, true);
            ApplyEntry(bandeauBoutonReglages, null, reglagesScreenName, false);
            ApplyNav();
        }

        protected void ApplyNav()
        {
            ApplyEntry(navCreatures, "creatures", creaturesScreenName, true);
            ApplyEntry(navCollection, "collection", collectionScreenName, true);
            ApplyEntry(navPasse, "season_pass", passeScreenName, true);
            ApplyEntry(navBoutique, "shop", boutiqueScreenName, true);
            // Marking runs after ApplyEntry, so the current tab's entry ends up unusable whatever
            // its capability says.
            MarquerLEntreeCourante(navCreatures, creaturesScreenName);
            MarquerLEntreeCourante(navCollection, collectionScreenName);
            MarquerLEntreeCourante(navPasse, passeScreenName);
            MarquerLEntreeCourante(navBoutique, boutiqueScreenName);
            PoserLaBarreDOnglet();
        }

        private void PoserLaBarreDOnglet()
        {
            if (barreDOnglet == null) return;
            // The tab bar receives the current section index, -1 when this screen is not a tab.
            barreDOnglet.Appliquer(IndiceDeLaSectionCourante(), false);
        }

        public int IndiceDeLaSectionCourante()
        {
            // Index 0-3 in bottom-nav order, matching the ranks of SuivreLeRaccourciDeNav; -1
            // otherwise.
            if (string.IsNullOrEmpty(navActive)) return -1;
            if (string.Equals(navActive, creaturesScreenName, StringComparison.Ordinal)) return 0;
            if (string.Equals(navActive, collectionScreenName, StringComparison.Ordinal)) return 1;
            if (string.Equals(navActive, passeScreenName, StringComparison.Ordinal)) return 2;
            if (string.Equals(navActive, boutiqueScreenName, StringComparison.Ordinal)) return 3;
            return -1;
        }

        private void MarquerLEntreeCourante(UI2ButtonStyle style, string cible)
        {
            if (style == null) return;
            bool courante = !string.IsNullOrEmpty(navActive)
                && string.Equals(navActive, cible, StringComparison.Ordinal);
            // Entries that are neither current nor previously marked keep the state ApplyEntry
            // gave them.
            if (!courante && !style.actifPermanent) return;
            style.actifPermanent = courante;
            // A formerly current entry becomes usable again only if its Selectable is
            // interactable.
            style.SetUsable(!courante && EntreeUtilisable(style));
        }

        private static bool EntreeUtilisable(UI2ButtonStyle style)
        {
            Selectable entree = style != null ? style.GetComponent<Selectable>() : null;
            // An entry without a Selectable counts as usable.
            return entree == null || entree.interactable;
        }

        protected virtual void ApplyData()
        {
        }

        /// <summary>
        /// Grise l'entrée si sa capacité manque ou si son écran n'est pas construit ;
        /// renvoie le code de raison, vide si l'entrée est utilisable.
        /// </summary>
        protected string ApplyEntry(UI2ButtonStyle style, string capability, string targetScreen, bool consultation = false)
        {
            // An empty capability counts as available, and an empty target counts as built.
            bool disponible = string.IsNullOrEmpty(capability)
                || (consultation
                    ? UI2Capabilities.IsAvailableForConsultation(capability)
                    : UI2Capabilities.IsAvailable(capability));
            bool construite = string.IsNullOrEmpty(targetScreen) || UI2Menus.Has(targetScreen);
            // For example, capability missing and screen built: the entry is greyed and the
            // capability's reason code is returned. Both missing: the capability reason wins over
            // "screen_not_built".
            if (style != null) style.SetUsable(disponible && construite);
            if (!construite) DeclarerLaCibleAbsente(style, targetScreen);
            if (!disponible) return UI2Capabilities.ResolveReasonCode(capability);
            if (!construite) return "screen_not_built";
            return string.Empty;
        }

        private static void DeclarerLaCibleAbsente(UI2ButtonStyle style, string targetScreen)
        {
            // The static set makes each missing target log once per process, until
            // ResetCiblesAbsentesForTests clears it.
            if (string.IsNullOrEmpty(targetScreen) || !ciblesAbsentesDeclarees.Add(targetScreen)) return;
            Debug.Log("[BBBUI2] UI2_CIBLE_ABSENTE cible=" + targetScreen
                + " entree=" + (style != null ? style.gameObject.name : "(sans style)")
                + " raison=screen_not_built consequence=entree-grisee");
        }

        public const string CibleAbsenteTag = "UI2_CIBLE_ABSENTE";
        private static readonly HashSet<string> ciblesAbsentesDeclarees =
            new HashSet<string>(StringComparer.Ordinal);

        public static void ResetCiblesAbsentesForTests()
        {
            ciblesAbsentesDeclarees.Clear();
        }

        /// <summary>
        /// Prépare un écran encore jamais ouvert : câblage des boutons et préparation
        /// propre à l'écran. Faux si l'écran est déjà câblé, ouvert ou actif.
        /// </summary>
        public bool PreparerLaPremiereOuverture()
        {
            // Only a never-wired, closed, inactive screen is prepared; any other state returns
            // false without work.
            if (wiredButtons || IsOpen || isActiveAndEnabled) return false;
            WireButtonsOnce();
            Liens.Delier();
            try
            {
                if (raccourciDesCredits) UI2RechargeBalance.Greffer(this);
                // Failures in the subclass preparation are logged, and the method still reports
                // true.
                PreparerLaPremiereOuvertureDeLEcran();
            }
            catch (Exception e)
            {
                ReportFailure("preparation-au-titre", e);
            }
            return true;
        }

        protected virtual void PreparerLaPremiereOuvertureDeLEcran()
        {
        }

        /// <summary>
        /// One band step, the pre-data steps, and, with under-cover data, one data step plus the
        /// post-data steps. For example, 2 pre, under-cover on, 1 post gives 5.
        /// </summary>
        protected override int EtapesDePoseDeLEcran =>
            1 + EtapesAvantLesDonnees + (PoseLesDonneesSousLaCache ? 1 + EtapesApresLesDonnees : 0);

        protected virtual bool PoseLesDonneesSousLaCache => false;

        /// <summary>
        /// A screen that lays out its data under cover re-runs its layout when its identity
        /// changes.
        /// </summary>
        protected override bool ReposeSaPoseSiLIdentiteChange => PoseLesDonneesSousLaCache;

        protected virtual int EtapesAvantLesDonnees => 0;

        protected virtual bool JouerUneEtapeAvantLesDonnees(int etape)
        {
            return true;
        }

        protected virtual int EtapesApresLesDonnees => 0;

        protected virtual bool JouerUneEtapeApresLesDonnees(int etape)
        {
            return true;
        }

        protected bool PoseDesDonneesSousLaCacheEnCours { get; private set; }

        protected virtual void PreparerLesDonneesSousLaCache()
        {
        }

        protected virtual void ApresLesDonneesSousLaCache()
        {
        }

        protected override string NomDeLEtapeDePose(int etape)
        {
            // With 2 pre-data steps: 0 is bandeau, 1 and 2 are avant-donnees-0 and -1, 3 is
            // donnees, 4 is apres-donnees-0.
            if (etape == 0) return "bandeau";
            etape--;
            if (etape < EtapesAvantLesDonnees) return "avant-donnees-" + etape.ToString();
            etape -= EtapesAvantLesDonnees;
            return etape == 0 ? "donnees" : "apres-donnees-" + (etape - 1).ToString();
        }

        /// <summary>
        /// Étape 0 : le bandeau ; puis les étapes avant les données, les données sous
        /// la cache, et les étapes après elles. Rien ne se pose tant que l'instantané
        /// des domaines n'est pas complet.
        /// </summary>
        protected override bool JouerUneEtapeDePose(int etape)
        {
            // In play mode no step advances until the domain snapshot is complete.
            if (Application.isPlaying && !UI2EtatsDeDomaine.InstantaneComplet) return false;
            if (etape == 0)
            {
                using (UI2Stubs.GrouperLesLecturesCosmetiques())
                    return AvancerLesUnites(PartiesDuBandeau, 4d);
            }
            etape--;
            if (etape < EtapesAvantLesDonnees)
            {
                using (UI2MarqueursDOuverture.PreparationDeLaReserve.Auto())
                    return JouerUneEtapeAvantLesDonnees(etape);
            }
            etape -= EtapesAvantLesDonnees;
            // A positive remainder is a post-data step, offset by one for the data step itself.
            if (etape > 0)
            {
                bool faite;
                using (UI2MarqueursDOuverture.PreparationApresLesDonnees.Auto())
                using (UI2Stubs.GrouperLesLecturesCosmetiques())
                    faite = JouerUneEtapeApresLesDonnees(etape - 1);
                UI2Menus.InvaliderRecouvrement();
                return faite;
            }
            bool posees;
            using (UI2MarqueursDOuverture.PreparationDesDonnees.Auto())
            using (UI2Stubs.GrouperLesLecturesCosmetiques())
            {
                // True only while data units are laid out and post-data steps exist; the finally
                // clears it even if a unit throws.
                PoseDesDonneesSousLaCacheEnCours = EtapesApresLesDonnees > 0;
                try
                {
                    posees = AvancerLesUnites(DonneesSousLaCache, 4d);
                }
                finally
                {
                    PoseDesDonneesSousLaCacheEnCours = false;
                }
            }
            UI2Menus.InvaliderRecouvrement();
            // ApresLesDonneesSousLaCache runs only after every data unit has been placed.
            if (!posees) return false;
            ApresLesDonneesSousLaCache();
            return true;
        }

        private IEnumerable<bool> DonneesSousLaCache()
        {
            // The preparation hook runs when enumeration starts, before the first data unit.
            PreparerLesDonneesSousLaCache();
            foreach (bool unite in PoserLesDonneesParUnites())
                yield return unite;
        }

        protected virtual IEnumerable<bool> PoserLesDonneesParUnites()
        {
            // Default: all data in a single unit through ApplyData.
            ApplyData();
            yield break;
        }

        private void WireButtonsOnce()
        {
            if (wiredButtons) return;
            // The flag is set before wiring, so a throwing wiring is logged once and not retried.
            wiredButtons = true;
            try
            {
                WireButtons();
            }
            catch (Exception e)
            {
                ReportFailure("boutons", e);
            }
        }

        protected virtual void WireButtons()
        {
            // Profile, journal and settings open as screens; rename, social and mail open as
            // modals; the pass button and nav entries switch tabs.
            WireOpen(bandeauBoutonProfil, profilScreenName);
            WireOpenModal(bandeauBoutonRenommer, renommerScreenName);
            WireOpenModal(bandeauBoutonSocial, socialScreenName);
            WireOpenModal(bandeauBoutonCourrier, courrierScreenName);
            WireOpen(bandeauBoutonJournal, defisScreenName);
            WireNav(bandeauBoutonPasse, passeScreenName);
            WireOpen(bandeauBoutonReglages, reglagesScreenName);
            WireNav(navCreatures, creaturesScreenName);
            WireNav(navCollection, collectionScreenName);
            WireNav(navPasse, passeScreenName);
            WireNav(navBoutique, boutiqueScreenName);
            WireCancel(promptRetour);
            WireBandeauMatchmaking();
            CablerLesIconesDuTiroirSocial();
        }

        private void CablerLesIconesDuTiroirSocial()
        {
            // Includes inactive children, so chat icons and zones in hidden drawers are wired too.
            UI2IconeChatLobby[] iconesLobby = GetComponentsInChildren<UI2IconeChatLobby>(true);
            for (int i = 0; i < iconesLobby.Length; i++)
                if (iconesLobby[i] != null) iconesLobby[i].Cabler();
            UI2IconeChatSalon[] iconesSalon = GetComponentsInChildren<UI2IconeChatSalon>(true);
            for (int i = 0; i < iconesSalon.Length; i++)
                if (iconesSalon[i] != null) iconesSalon[i].Cabler();
            UI2ZoneChatLobby[] zones = GetComponentsInChildren<UI2ZoneChatLobby>(true);
            for (int i = 0; i < zones.Length; i++)
                if (zones[i] != null) zones[i].Cabler();
        }

        private void WireBandeauMatchmaking()
        {
            Button button = matchmakingBouton != null
                ? matchmakingBouton.GetComponent<Button>()
                : null;
            if (button == null) return;

            // One button serves both states: it rejoins during reconnection and requests a cancel
            // otherwise.
            Lier(button, () =>
            {
                if (UI2Matchmaking.Courant == UI2Matchmaking.Etat.Reconnexion)
                {
                    UI2Matchmaking.Rejoindre();
                    return;
                }
                UI2Matchmaking.DemanderAnnulation();
            });
        }

        protected void WireCancel(UI2ButtonStyle style)
        {
            Button button = style != null
                ? style.GetComponent<Button>()
                : null;
            // The lambda calls the virtual OnCancel, so subclass overrides apply.
            if (button != null) button.onClick.AddListener(() => OnCancel());
        }

        private GameObject entreeResolue;
        public GameObject EntreeResolue => entreeResolue;

        /// <summary>
        /// Ordre de focus de l'écran : la première entrée vivante reçoit la sélection
        /// quand aucune sélection initiale utilisable n'est désignée.
        /// </summary>
        protected virtual UnityEngine.UI.Selectable[] OrdreDeFocus() { return null; }

        protected void ResoudreEntreeInitiale()
        {
            ResoudreLEntree(true);
        }

        /// <summary>
        /// Rend le focus à une entrée utilisable de l'écran, sans toucher à une sélection
        /// que le joueur a déjà prise ailleurs.
        /// </summary>
        private void ResoudreLEntree(bool aLOuverture)
        {
            UnityEngine.UI.Selectable[] ordre = OrdreDeFocus();
            GameObject cible = null;
            // Without a focus order, no target is chosen and the focus is left as it is.
            if (ordre != null && ordre.Length > 0)
            {
                // L'entrée explicitement désignée l'emporte ; sinon la première entrée
                // vivante de l'ordre de focus.
                cible = EstVivante(initialSelection != null
                    ? initialSelection.GetComponent<UnityEngine.UI.Selectable>() : null)
                    ? initialSelection : null;
                for (int i = 0; cible == null && i < ordre.Length; i++)
                {
                    if (EstVivante(ordre[i])) cible = ordre[i].gameObject;
                }
                if (cible == null)
                {
                    UnityEngine.UI.Selectable repli = UI2NavigationDeSecours.EntreeDe(this);
                    cible = repli != null ? repli.gameObject : null;
                }
            }
            if (cible == null) return;
            GameObject precedente = entreeResolue;
            entreeResolue = cible;
            GameObject actuelle = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject : null;
            // If the target already has focus, nothing is set.
            if (cible == actuelle) return;
            // Le focus est remplacé s'il est vide, sur l'entrée résolue précédente, sur
            // la sélection initiale devenue inutilisable, ou, à l'ouverture, sur une
            // entrée morte de cet écran.
            bool remplacer = actuelle == null
                || actuelle == precedente
                || (actuelle == initialSelection && cible != initialSelection)
                || (aLOuverture && actuelle.transform.IsChildOf(transform) && !EstVivante(
                    actuelle.GetComponent<UnityEngine.UI.Selectable>()));
            if (remplacer) PoserLeFocus(cible);
        }

        /// <summary>Focus utilisable : entrée interactive et active.</summary>
        private static bool EstVivante(UnityEngine.UI.Selectable entree)
        {
            return entree != null && entree.interactable &&
                   entree.gameObject.activeInHierarchy;
        }

        private void PoserLeFocus(GameObject cible)
        {
            try
            {
                // Focus goes through the UIManager singleton, and only when it exists.
                if (Singleton<UIManager>.InstanceExists && cible != null) Singleton<UIManager>.Instance.SetSelectedGameObject(cible);
            }
            catch (Exception e)
            {
                ReportFailure("focus-initial", e);
            }
        }

        protected static void DetruireBrique(GameObject brique)
        {
            if (brique == null) return;
            // Destroy in play mode, DestroyImmediate in edit mode.
            if (Application.isPlaying) Destroy(brique);
            else DestroyImmediate(brique);
        }

        protected static void SetText(TextMeshProUGUI text, string value)
        {
            // Text is assigned only when it differs, but the waiting pulse is updated on every
            // call.
            if (text != null && text.text != value) text.text = value;
            UI2PulsationDAttente.Appliquer(text);
        }

        /// Le pseudo du bandeau porte aussi l'identifiant du joueur, en richText.
        private void PoserLeNumeroDuBandeau()
        {
            // Requires a displayable account domain and a known identifier; otherwise the plain
            // pseudo from PartiesDuBandeau stays.
            if (bandeauPseudo == null || !UI2EtatVisible.DonneeAffichable("account")) return;
            if (!UI2MonIdentifiant.Connu) return;
            bandeauPseudo.richText = true;
            SetText(bandeauPseudo, UI2MonIdentifiant.Tenir(bandeauPseudo, "{0}",
                bandeauPseudo.rectTransform.rect.width, UI2Clair.EncreDouce, true));
        }

        protected static void SetFill(Image image, float ratio)
        {
            UI2BarreLueur.PoserSur(image, ratio);
        }

        protected void PreparerBriqueNee(GameObject brique)
        {
            if (brique == null) return;
            // Each pass is guarded separately, so a localization failure still lets the
            // composition root be declared.
            try { UI2Strings.Apply(brique); }
            catch (Exception e) { ReportFailure("libelles-d-une-brique", e); }
            try { DeclarerLaRacineDeCompositionDeLaBrique(brique); }
            catch (Exception e) { ReportFailure("racine-de-composition-d-une-brique", e); }
        }

        /// <summary>
        /// Les coordinateurs VitreInset de la brique qui composent la couche précédente
        /// reçoivent pour racine la surface de clip au-dessus de la brique.
        /// </summary>
        public static int DeclarerLaRacineDeCompositionDeLaBrique(GameObject brique)
        {
            if (brique == null) return 0;
            UI2VitreInset[] coordinateurs = brique.GetComponentsInChildren<UI2VitreInset>(true);
            // Returns how many coordinators received a root; 0 when there are none, no clip
            // surface above, or nothing qualifies.
            if (coordinateurs.Length == 0) return 0;
            RectTransform racine = SurfaceDeClipAuDessus(brique.transform);
            if (racine == null) return 0;
            int declares = 0;
            for (int i = 0; i < coordinateurs.Length; i++)
            {
                UI2VitreInset coordinateur = coordinateurs[i];
                // Only coordinators composing the previous layer, without a root yet and inside
                // the clip surface are set. For example, two matching ones and one already rooted
                // give 2.
                if (coordinateur == null
                    || coordinateur.CoucheSource != UI2SourceVerre.CompositionPrecedente
                    || coordinateur.RacineDeComposition != null
                    || !coordinateur.transform.IsChildOf(racine)) continue;
                coordinateur.RacineDeComposition = racine;
                declares++;
            }
            return declares;
        }

        public static RectTransform SurfaceDeClipAuDessus(Transform brique)
        {
            if (brique == null) return null;
            // Starts from the parent, so the brick itself is never returned. At each level a
            // RectMask2D is checked before a Mask.
            for (Transform parent = brique.parent; parent != null; parent = parent.parent)
            {
                RectMask2D rectMask = parent.GetComponent<RectMask2D>();
                if (rectMask != null) return rectMask.transform as RectTransform;
                Mask mask = parent.GetComponent<Mask>();
                if (mask != null) return mask.transform as RectTransform;
            }
            return null;
        }

        /// <summary>
        /// Réaligne la couche d'écran des enfants nés après l'ouverture.
        /// </summary>
        protected void RealignerLesEnfantsNes()
        {
            try
            {
                // Failures are logged; children born later keep whatever layer they had.
                UI2Bootstrap.AlignScreenLayerAtOpen(this);
            }
            catch (Exception e)
            {
                ReportFailure("layer-des-enfants", e);
            }
        }

        /// <summary>
        /// A no-break space, so grouped numbers never wrap across lines.
        /// </summary>
        public const string SeparateurDeMilliers = "\u00A0";

        // Identifiants, progression, soldes, tailles et compteurs restent sans virgule.
        public static string Nombre(int value)
        {
            // Values from -999 to 999 need no separator and are returned as plain invariant
            // digits.
            if (value > -1000 && value < 1000)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            string entier = Mathf.Abs(value).ToString(CultureInfo.InvariantCulture);
            // One separator per full group of three after the first digit: 7 digits give 2, and 6
            // digits give 1.
            int groupes = (entier.Length - 1) / 3;
            int signe = value < 0 ? 1 : 0;
            char[] texte = new char[signe + entier.Length + groupes * SeparateurDeMilliers.Length];
            int ecrit = 0;
            if (signe == 1) texte[ecrit++] = '-';
            for (int i = 0; i < entier.Length; i++)
            {
                // For example, -1234567: digits "1234567", with separators inserted before indexes
                // 1 and 4, gives "-1 234 567".
                if (i > 0 && (entier.Length - i) % 3 == 0)
                {
                    for (int j = 0; j < SeparateurDeMilliers.Length; j++)
                        texte[ecrit++] = SeparateurDeMilliers[j];
                }
                texte[ecrit++] = entier[i];
            }
            return new string(texte);
        }

        // Each helper takes the target screenName as parameter, validated at
        // runtime via UI2Menus.Has.
        protected void WireOpen(UI2ButtonStyle style, string screenName)
        {
            Button button = style != null
                ? style.GetComponent<Button>()
                : null;
            if (button == null) return;

            // The lambda captures the screen name, which is checked against UI2Menus only when
            // clicked.
            button.onClick.AddListener(
                () => OpenScreen(screenName)
            );
        }

        protected void WireNav(UI2ButtonStyle style, string screenName)
        {
            Button button = style != null
                ? style.GetComponent<Button>()
                : null;
            if (button == null) return;

            button.onClick.AddListener(
                () => NaviguerVersOnglet(screenName)
            );
        }

        protected void NaviguerVersOnglet(string screenName)
        {
            // A missing target leaves the current screen shown and logs a warning instead of
            // navigating.
            if (string.IsNullOrEmpty(screenName) || !UI2Menus.Has(screenName))
            {
                Debug.LogWarning(
                    "[BBBUI2] UI2_NAV_CIBLE_ABSENTE depuis=" + ScreenName
                    + " vers=" + (string.IsNullOrEmpty(screenName) ? "(vide)" : screenName)
                    + " forme=onglet"
                    + " connus=" + UI2Menus.Count
                    + " consequence=l-ecran-courant-reste-affiche",
                    this);
                return;
            }
            // A bottom-nav entry towards another hub tab switches via Basculer;
            // any other destination is opened.
            UI2HubScreen cibleEnChantier = UI2Menus.Get(screenName) as UI2HubScreen;
            // A hub-tab target is switched to with Basculer; any other target is opened on the
            // stack.
            bool bascule = cibleEnChantier != null && cibleEnChantier.EstUnOngletDuHub;
            string ecran = screenName;
            if (!UI2SearchBoundary.EstUneFrontiere(ecran, out UI2SearchBoundary.Frontiere frontiere))
            {
                if (bascule) UI2Menus.Basculer(ecran); else UI2Menus.Open(ecran);
                return;
            }
            // A target behind a search boundary is reached only through Franchir, which runs the
            // same switch-or-open action as its callback.
            UI2SearchBoundary.Franchir(frontiere, () =>
            {
                if (bascule) UI2Menus.Basculer(ecran);
                else UI2Menus.Open(ecran);
            });
        }

        /// <summary>
        /// Un écran qui déclare une entrée active de la nav basse est un onglet du hub.
        /// </summary>
        public bool EstUnOngletDuHub => !string.IsNullOrEmpty(navActive);

        /// <summary>
        /// Any nav entry or a tab bar counts as carrying the bottom nav.
        /// </summary>
        public bool PorteLaNavBasse =>
            navCreatures != null || navCollection != null || navPasse != null
            || navBoutique != null || barreDOnglet != null;

        public override bool EstUnOngletDeNavigation => EstUnOngletDuHub;

        /// <summary>
        /// The navigation root carries the bottom nav without being one of its tabs.
        /// </summary>
        public override bool EstLaRacineDeLaNavigation =>
            PorteLaNavBasse && !EstUnOngletDuHub;

        // OpenScreenAsModal helper for the modal entries (rename, social, mailbox).
        protected void WireOpenModal(UI2ButtonStyle style, string screenName)
        {
            Button button = style != null
                ? style.GetComponent<Button>()
                : null;
            if (button == null) return;

            button.onClick.AddListener(
                () => OpenScreenAsModal(screenName)
            );
        }

        protected void OpenScreenAsModal(string screenName)
        {
            // Modals get no boundary check, unlike OpenScreen and NaviguerVersOnglet.
            if (!string.IsNullOrEmpty(screenName) && UI2Menus.Has(screenName))
            {
                UI2Menus.OpenModal(screenName);
            }
            else
            {
                Debug.LogWarning(
                    "[BBBUI2] UI2_NAV_CIBLE_ABSENTE depuis=" + ScreenName
                    + " vers=" + (string.IsNullOrEmpty(screenName) ? "(vide)" : screenName)
                    + " forme=modale"
                    + " connus=" + UI2Menus.Count
                    + " consequence=l-ecran-courant-reste-affiche",
                    this);
            }
        }

        protected void OpenScreen(string screenName)
        {
            if (!string.IsNullOrEmpty(screenName) && UI2Menus.Has(screenName))
            {
                string ecran = screenName;
                // Same boundary handling as NaviguerVersOnglet, but the target is always opened,
                // never switched.
                if (!UI2SearchBoundary.EstUneFrontiere(ecran, out UI2SearchBoundary.Frontiere frontiere))
                {
                    UI2Menus.Open(ecran);
                    return;
                }
                UI2SearchBoundary.Franchir(frontiere, () => UI2Menus.Open(ecran));
            }
            else
            {
                Debug.LogWarning(
                    "[BBBUI2] UI2_NAV_CIBLE_ABSENTE depuis=" + ScreenName
                    + " vers=" + (string.IsNullOrEmpty(screenName) ? "(vide)" : screenName)
                    + " connus=" + UI2Menus.Count
                    + " consequence=l-ecran-courant-reste-affiche",
                    this);
            }
        }

        // Each caller passes a short label so logs are greppable per contract point.
        private void ReportFailure(string what, Exception exception)
        {
            // Exceptions are logged with the screen, contract label, type and message, and never
            // rethrown, so the opening continues without that pass.
            Debug.LogError(
                "[BBBUI2] UI2_SCREEN_OPENING_CONTRACT_FAILED screen=" + ScreenName
                + " contrat=" + what
                + " type=" + exception.GetType().Name
                + " message=" + exception.Message
                + " consequence=l-ecran-s-ouvre-quand-meme-sans-cette-passe",
                this);
        }
        }
}
