/*
 * Drives the PC menu chrome: a tab capsule, two balance chips, an identity plate and a social rail
 * that expands into a friends panel, plus a timed invitation card. Awake wires button listeners
 * once; OnEnable registers with the host menu, subscribes to data, device and language events and
 * runs a full Poser; Update then drives hover, the expand animation, the offline strip check and
 * invitation expiry each frame. Data events funnel into SurLesDonnees, which repaints badges,
 * balances, rail and plate, or sets a flag to repaint once the host leaves the cache. The actif
 * field is shared state: -1 is the plate, 0 is home, and 1 upward maps to
 * UI2TableDesSections.Sections shifted by one. The invitation fields are set together by the two
 * Montrer methods and cleared together by RetirerLInvitation.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using I2.Loc;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le chrome PC : la capsule des onglets, les soldes, la plaque d'identité
    /// et le rail social, avec son déplié et la carte d'invitation.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ChromeDuPc : MonoBehaviour, IUI2SuspenduParLaCache
    {
        /// <summary>
        /// « La table qu'on voit » : la plaque — l'actif de la capsule.
        /// </summary>
        public const int ActifPlaque = -1;

        /// <summary>
        /// plaque is the plate button: OuvrirLeProfil is bound to it, and SuivreLaPuceHorsLigne
        /// hides it while the offline strip shows. PoserLaPlaque fills the fields below and skips
        /// all of them when plaque is unassigned.
        /// </summary>
        [Header("La plaque d'identité (A0 bis, AUD-3)")]
        public UI2ButtonStyle plaque;
        /// <summary>
        /// Hover glow driven every frame by SuivreLaLueurDeLaPlaque; it is held at rest while the
        /// plate is the active table.
        /// </summary>
        public UI2EntreeVivante plaqueLueur;
        /// <summary>
        /// Highlight toggled to match PlaqueActive by both PoserLActif and PoserLaPlaque. A local
        /// in PoserLaPlaque shares the name, hence the this. prefix there.
        /// </summary>
        public GameObject plaqueActive;
        public Image plaquePortrait;
        /// <summary>
        /// Fallback sprite passed to UI2Portrait.Poser for the plate portrait; the rail, the panel
        /// and the invitation card pass railPortraitRepli instead.
        /// </summary>
        public Sprite plaquePortraitRepli;
        public TextMeshProUGUI plaquePseudo;
        public TextMeshProUGUI plaqueNiveau;
        /// <summary>
        /// Tier emblem whose sprite comes from emblemesPetits at the index returned by
        /// UI2PaliersDuClasse.Indice; it is tinted white whenever shown.
        /// </summary>
        public Image plaqueEmbleme;
        /// <summary>
        /// Attention badge fed the claimable-achievement count, the same count that
        /// railPastilleSucces receives.
        /// </summary>
        public GameObject plaquePastille;
        public TextMeshProUGUI plaquePastilleTexte;

        [Header("A0 bis : le rail")]
        public UI2ButtonStyle railQuitter;
        /// <summary>
        /// Second achievement badge, painted from PoserLaPlaque with its own tag, so it is also
        /// skipped when plaque is unassigned.
        /// </summary>
        public GameObject railPastilleSucces;
        public TextMeshProUGUI railPastilleSuccesTexte;

        [Header("Le social déplié (§ 2.4)")]
        public CanvasGroup contenuDuRail;
        /// <summary>
        /// Panel content fade. In full motion it stays at 0 until progress passes 0.33, then rises
        /// linearly to 1 at progress 1.
        /// </summary>
        public CanvasGroup contenuDuDeplie;
        /// <summary>
        /// Animated collapse that restores the pre-expand focus; the other panel buttons below
        /// collapse dry before opening a screen.
        /// </summary>
        public UI2ButtonStyle deplieReplier;
        /// <summary>
        /// Like courrier, réglages, et-autres, ajouter and chat: the click collapses the panel with
        /// no animation and no focus change, then opens a screen (see CablerLeSocial).
        /// </summary>
        public UI2ButtonStyle depliePortrait;
        public Image depliePortraitImage;
        public TextMeshProUGUI depliePseudo;
        /// <summary>
        /// Crown shown for a leader of a squad with two or more members; the rail crown uses the
        /// same rule but is left untouched under a UI2EcrinScreen host.
        /// </summary>
        public UI2CouronneDeMeneur deplieCouronne;
        public UI2ButtonStyle deplieCourrier;
        public UI2ButtonStyle deplieReglages;
        public TextMeshProUGUI deplieNiveau;
        /// <summary>
        /// Experience gauge; PoserLeDeplie sets its second child's anchorMax.x to XpCourant /
        /// XpPalier, so the child order matters.
        /// </summary>
        public RectTransform deplieJauge;
        public TextMeshProUGUI titreEscouade;
        public TextMeshProUGUI titreEnLigne;
        public TextMeshProUGUI titreHorsLigne;
        /// <summary>
        /// Shown only when the friend list has loaded and no online friend outside the squad
        /// qualifies.
        /// </summary>
        public TextMeshProUGUI aucunEnLigne;
        /// <summary>
        /// "and N more" button. N adds the online and offline friends that did not fit their row
        /// arrays; a click opens the social screen.
        /// </summary>
        public UI2ButtonStyle deplieEtAutres;
        /// <summary>
        /// Also the fallback focus target on expand when no online row is active.
        /// </summary>
        public UI2ButtonStyle deplieAjouter;
        public UI2ButtonStyle deplieChat;
        /// <summary>
        /// Active only while the panel is open from a click (Deplier with parSurvol false); Replier
        /// always turns it off.
        /// </summary>
        public GameObject clicHorsDuSocial;

        [Header("La carte d'invitation (§ 2.6)")]
        public Image invitationPortrait;
        /// <summary>
        /// Capped at two visible lines each time an invitation is shown.
        /// </summary>
        public TextMeshProUGUI invitationTexte;
        /// <summary>
        /// Both card buttons route to RepondreALInvitation. They show for mouse users or in gamepad
        /// answer mode; otherwise invitationAideManette shows in their place.
        /// </summary>
        public UI2ButtonStyle invitationRejoindre;
        public UI2ButtonStyle invitationRefuser;
        public GameObject invitationAideManette;
        /// <summary>La plaque occupe la table : le chrome le rend publique.</summary>
        public bool PlaqueActive => actif == ActifPlaque;
        /// <summary>
        /// Does nothing when the plate is already the active table; otherwise opens the profile
        /// page as a non-modal screen.
        /// </summary>
        public void OuvrirLeProfil()
        {
            if (PlaqueActive) return;
            Ouvrir("UI2PageDuProfil", false);
        }
        /// <summary>
        /// Hands the quit prompt to the title screen with the source label "chrome-pc".
        /// </summary>
        public void ProposerDeQuitterLeJeu() => UI2TitleScreen.ProposerDeQuitterLeJeu("chrome-pc");
        /// <summary>
        /// Repaints the plate from account and progression data; called at the end of every
        /// PoserLesDonnees. An unassigned plaque returns at once, which also skips the rail's
        /// achievement badge.
        /// </summary>
        void PoserLaPlaque()
        {
            if (plaque == null) return;
            // Language read once and reused for the level format below.
            var langue = UI2Strings.CurrentLanguageCode();
            if (plaquePortrait != null) UI2Portrait.Poser(plaquePortrait, UI2Stubs.CreatureNom, plaquePortraitRepli, Color.white, null);
            // Shows the visible account text, with UI2Stubs.Pseudo as second argument, passed
            // through UI2Handle.Neutraliser; unlike PseudoEntier it never appends a discriminator.
            Ecrire(plaquePseudo, UI2Handle.Neutraliser(UI2EtatVisible.Texte("account", UI2Stubs.Pseudo)));
            // The level line shows only when progression data is displayable. The rank is floored
            // at 1, so a rank of 0 reads as "Level 1", with invariant-culture digits.
            bool niveauServi = UI2EtatVisible.DonneeAffichable("progression");
            Montrer(plaqueNiveau, niveauServi);
            if (niveauServi) Ecrire(plaqueNiveau, UI2Strings.Format("ui2_pc_niveau", langue, "Level {0}",
                Mathf.Max(1, UI2Stubs.Rang).ToString(CultureInfo.InvariantCulture)));
            // Passes niveauServi so the tier key is only read when progression is displayable.
            PoserLEmblemeDeLaPlaque(niveauServi);
            // Les succès à réclamer : la pastille de la plaque et celle du rail.
            var reclamables = UI2PageDuProfil.SuccesAReclamer;
            // One count, read once, feeds both badges so they agree within a repaint; each gets
            // its own tag.
            PoserUnePastille(plaquePastille, plaquePastilleTexte, reclamables, "chrome-plaque-succes");
            PoserUnePastille(railPastilleSucces, railPastilleSuccesTexte, reclamables, "chrome-rail-succes");
            // La lueur qui signale la table choisie.
            bool plaqueActive = PlaqueActive;
            // Toggled only on a state difference, avoiding a SetActive call on every repaint.
            if (this.plaqueActive != null && this.plaqueActive.activeSelf != plaqueActive)
                this.plaqueActive.SetActive(plaqueActive);
            if (plaquePseudo != null)
                plaquePseudo.color = plaqueActive ? UI2Clair.EcrinHybride.Accent : UI2Clair.Encre;
        }

        /// <summary>
        /// L'emblème du palier de la plaque : caché tant que le niveau n'est pas
        /// servi ou que le palier n'a pas d'emblème.
        /// </summary>
        void PoserLEmblemeDeLaPlaque(bool niveauServi)
        {
            // Nothing to do without an emblem image.
            if (plaqueEmbleme == null) return;
            // The key is only looked up when the level is served; otherwise null is passed to
            // Indice. The result must fall inside emblemesPetits: for example index 3 with three
            // sprites gives a null sprite and hides the emblem.
            int indice = UI2PaliersDuClasse.Indice(niveauServi ? UI2PageDuProfil.CleDuPalierDuJoueur() : null);
            var sprite = indice >= 0 && emblemesPetits != null && indice < emblemesPetits.Length
                ? emblemesPetits[indice] : null;
            // The emblem also stays hidden when there is no level label assigned, even with a
            // sprite.
            bool visible = sprite != null && plaqueNiveau != null;
            if (plaqueEmbleme.gameObject.activeSelf != visible)
                plaqueEmbleme.gameObject.SetActive(visible);
            if (!visible) return;
            plaqueEmbleme.sprite = sprite;
            // Tint reset to white only when it differs, so a shown emblem never keeps a tint from
            // elsewhere.
            if (plaqueEmbleme.color != Color.white) plaqueEmbleme.color = Color.white;
        }

        /// <summary>Une pastille d'attention : le compte servi.</summary>
        static void PoserUnePastille(GameObject pastille, TextMeshProUGUI texte, int compte, string tag)
        {
            // Text is skipped when the badge object is missing.
            if (pastille == null) return;
            // Visibility is delegated to UI2Pastille.Poser with the tag; the count text below is
            // written for any count, zero included.
            UI2Pastille.Poser(pastille, compte, tag, false);
            if (texte != null) texte.text = UI2EcrinScreen.Chiffre(compte);
        }

        /// <summary>
        /// La sortie du jeu du rail : masquée là où quitter le jeu n'est pas permis.
        /// </summary>
        void PoserLaSortieDuJeu()
        {
            // Quit button optional.
            if (railQuitter == null) return;
            // Shown or hidden each rail repaint from UI2Reglages.QuitterLeJeuPermis.
            bool permis = UI2Reglages.QuitterLeJeuPermis;
            if (railQuitter.gameObject.activeSelf != permis) railQuitter.gameObject.SetActive(permis);
        }
        /// <summary>La case de la plaque cède la place à la puce tant que le jeu est hors ligne.</summary>
        public void SuivreLaPuceHorsLigne()
        {
            // No plate, nothing to swap.
            if (plaque == null) return;
            // transform.Find with a plain name searches direct children only, so the strip must
            // sit directly under this chrome under that name.
            var puce = transform.Find("BandeauHorsLigne");
            bool horsLigne = puce != null && puce.gameObject.activeSelf;
            // Acts only when the plate's visibility disagrees with the offline state. Example:
            // strip turns on while the plate is active, so true == true, focus is handed off and
            // the plate hides.
            if (plaque.gameObject.activeSelf == horsLigne)
            {
                // On rend le focus avant de retirer la plaque.
                if (horsLigne && regionDeLaPlaque != null) RendreLeFocusDeLaPlaque();
                // The plate shows again as soon as the strip goes away.
                plaque.gameObject.SetActive(!horsLigne);
                // La région de la plaque n'élit que les cases présentes.
                if (regionDeLaPlaque != null && Hote != null)
                    UI2CoutureDesRegions.Coudre(Hote.transform);
            }
        }

        /// <summary>
        /// Le focus posé sur la plaque passe à sa voisine du dessous (ou de droite)
        /// quand la puce la masque.
        /// </summary>
        void RendreLeFocusDeLaPlaque()
        {
            // Only acts when the plate itself holds the selection.
            var etatMajor = EventSystem.current;
            if (etatMajor == null || etatMajor.currentSelectedGameObject != plaque.gameObject) return;
            var selectable = plaque.GetComponent<Selectable>();
            // Prefers the explicit down neighbour, then right. If the chosen one is missing,
            // inactive or not interactable, the selection is cleared to null rather than left on
            // the plate.
            var repli = selectable != null
                ? selectable.navigation.selectOnDown != null ? selectable.navigation.selectOnDown : selectable.navigation.selectOnRight
                : null;
            etatMajor.SetSelectedGameObject(repli != null && repli.IsActive() && repli.IsInteractable() ? repli.gameObject : null);
        }

        /// <summary>
        /// La lueur de la plaque : allumée au survol quand elle n'occupe pas la table.
        /// </summary>
        void SuivreLaLueurDeLaPlaque()
        {
            // Needs both the glow and its button.
            if (plaqueLueur == null || plaqueLueur.bouton == null) return;
            // Rest when the plate is the active table or not hovered, Survol otherwise.
            var voulu = PlaqueActive || !plaqueLueur.bouton.IsHovered
                ? UI2EntreeVivante.Etat.Repos
                : UI2EntreeVivante.Etat.Survol;
            // Designer is called only on a state change, once per change rather than every frame.
            if (voulu != plaqueLueur.EtatCourant) plaqueLueur.Designer(voulu);
        }
        /// <summary>
        /// Le pseudo complet : <c>pseudo#code</c> quand le handle du service se
        /// découpe, sinon le pseudo seul.
        /// </summary>
        public static string PseudoEntier()
        {
            // The visible account text is used only when the handle cannot be split.
            var pseudo = UI2EtatVisible.Texte("account", UI2Stubs.Pseudo);
            var code = UI2MonIdentifiant.Handle;
            // No handle, or one TryDecouper rejects, gives the neutralized pseudo alone.
            if (string.IsNullOrEmpty(code) || !UI2Handle.TryDecouper(code, out var nom, out var discriminant))
                return UI2Handle.Neutraliser(pseudo);
            // Only the name part is neutralized; the discriminant is appended after "#" as
            // TryDecouper returned it.
            return UI2Handle.Neutraliser(nom) + "#" + discriminant;
        }

        /// <summary>
        /// Adapter so the leaderboard change event, which carries a mode string, triggers the same
        /// full repaint; the mode is ignored.
        /// </summary>
        void SurLeClassement(string mode)
        {
            SurLesDonnees();
        }

        /// <summary>
        /// Read-only views of private state. Avancement is the current 0..1 progress, not the
        /// target that Deplie gives.
        /// </summary>
        public bool Deplie => estDeplie;
        public float Avancement => avancement;
        /// <summary>
        /// Counts only repaints SurLesDonnees actually performs; deferred ones and direct
        /// PoserLesDonnees calls are not counted.
        /// </summary>
        public int PosesDesDonnees { get; private set; }
        public bool Abonne => abonne;
        /// <summary>
        /// Null whenever no card is shown; RepondreALaCarteParLaManette checks it before taking the
        /// card.
        /// </summary>
        public string InvitationCourante => invitationCourante;

        /// <summary>L'abonnement aux données, à l'appareil et à la langue.</summary>
        public void Abonner()
        {
            // The abonne flag makes subscribing idempotent. OnEnable and ReprendreApresLaCache
            // both call Abonner, and without the flag each handler would be added twice and every
            // event would repaint twice.
            if (abonne) return;
            abonne = true;
            // Domain, squad and friend changes all trigger the same full data repaint.
            UI2EtatsDeDomaine.Change += SurLesDonnees;
            UI2Escouade.Change += SurLesDonnees;
            UI2Amis.Change += SurLesDonnees;
            // The leaderboard event goes through SurLeClassement because its signature takes a
            // mode.
            UI2ClassementParMode.Change += SurLeClassement;
            UI2Peripherique.Change += SurLAppareil;
            // Language changes come from the localization manager and remeasure the capsule as
            // well as repainting data.
            LocalizationManager.OnLocalizeEvent += SurLaLangue;
        }

        public void Desabonner()
        {
            // Mirror of Abonner: every handler removed must be the exact one added,
            // SurLeClassement included, or it stays attached.
            if (!abonne) return;
            abonne = false;
            UI2EtatsDeDomaine.Change -= SurLesDonnees;
            UI2Escouade.Change -= SurLesDonnees;
            UI2Amis.Change -= SurLesDonnees;
            UI2ClassementParMode.Change -= SurLeClassement;
            UI2Peripherique.Change -= SurLAppareil;
            LocalizationManager.OnLocalizeEvent -= SurLaLangue;
        }

        public void SuspendreSousLaCache()
        {
            // While the host is under the cache: stop listening, snap the panel shut without
            // touching focus, and drop any invitation card.
            Desabonner();
            Replier(false, true);
            RetirerLInvitation();
        }

        public void ReprendreApresLaCache()
        {
            // Listening resumes before the repaint so changes during Poser are not missed.
            Abonner();
            // Cleared because Poser repaints everything, so Update does not repaint a second time.
            aRepeindre = false;
            Poser();
        }

        /// <summary>
        /// False when there is no host menu, so a hostless chrome always runs.
        /// </summary>
        bool HoteCache => Hote != null && Hote.EstCache;

        // ------------------------------------------------------------------
        // Le social sur la table
        // ------------------------------------------------------------------
        [NonSerialized] bool estDeplie;
        /// <summary>
        /// Le social s'est déplié au survol : il se replie au retrait de la
        /// souris. Un dépliage par le clic, lui, ne se referme que par lui.
        /// </summary>
        [NonSerialized] bool ouvertAuSurvol;
        /// <summary>Le geste en cours vient du survol : il se joue sec.</summary>
        [NonSerialized] bool gesteAuSurvol;
        public const bool LeSurvolPoseLaForme = true;
        /// <summary>L'avancement posé : le rail au repos, le social déplié.</summary>
        [NonSerialized] float avancement;
        /// <summary>Le focus au dépliage, pour le rendre au repli.</summary>
        [NonSerialized] GameObject focusAvantLeDeplie;
        /// <summary>L'invitation affichée, et l'adresse de son inviteur.</summary>
        [NonSerialized] string invitationCourante;
        /// <summary>
        /// Account id of the inviter, compared with railAmisComptes to light the ring on the
        /// matching rail friend.
        /// </summary>
        [NonSerialized] string inviteurCourant;
        /// <summary>
        /// True while an accept or ignore request awaits the service. RepondreALInvitation ignores
        /// further presses until the callback clears it; a new invitation id also clears it.
        /// </summary>
        [NonSerialized] bool gesteDInvitationEnVol;
        /// <summary>L'abonnement posé (<see cref="Abonner"/>/<see cref="Desabonner"/>).</summary>
        [NonSerialized] bool abonne;
        /// <summary>
        /// Les données ont changé pendant que l'hôte était sous le cache : on
        /// repeint au retour.
        /// </summary>
        [NonSerialized] bool aRepeindre;
        /// <summary>
        /// La carte d'invitation maniée à la manette : on y choisit Accepter ou
        /// Décliner sans souris.
        /// </summary>
        [NonSerialized] bool enReponseManette;
        /// <summary>La durée de vie de la carte d'invitation, en secondes.</summary>
        public const float VieDeLInvitation = 8f;
        /// <summary>Le focus d'avant la réponse à la manette, rendu à son retrait.</summary>
        [NonSerialized] GameObject focusAvantLaReponse;
        /// <summary>Le code du salon, quand la carte porte une invitation à un lobby : nul, c'est une invitation d'escouade.</summary>
        [NonSerialized] string codeDeSalon;
        /// <summary>L'invitation dont la carte a expiré : on ne la remontre pas.</summary>
        [NonSerialized] string invitationEcoulee;
        /// <summary>
        /// Prefix of the warnings this component logs.
        /// </summary>
        public const string Tag = "[BBBUI2] UI2_CHROME_PC";
        public const string NomDuNoeud = "ChromeDuPc";
        /// <summary>Les six cases de la capsule.</summary>
        public const int NombreDOnglets = 6;

        /// <summary>
        /// onglets, mots, gouttes, pastilles, points and lueurs, declared at the end, are parallel
        /// arrays indexed like actif, with 0 the home tab.
        /// </summary>
        [Header("La capsule")]
        public RectTransform capsule;
        public UI2OngletsClair nav;
        /// <summary>
        /// Bumper glyphs placed just outside the capsule ends by PoserLesGlyphesAuxBouts and shown
        /// only on gamepad.
        /// </summary>
        public Image glypheLB;
        public Image glypheRB;
        /// <summary>
        /// Active tab: ActifPlaque (-1) for the plate, 0 for home, 1 to onglets.Length-1 for
        /// sections. Serialized, so the scene value holds until ChangerLActif replaces it.
        /// </summary>
        public int actif;
        /// <summary>
        /// Both fonts must be assigned or ChangerLActif refuses to switch tabs and logs a warning.
        /// Widths are always measured in the inactive font.
        /// </summary>
        public TMP_FontAsset policeDuMotActif;
        public TMP_FontAsset policeDuMotInactif;

        [Header("Les soldes")]
        public RectTransform soldes;
        /// <summary>
        /// Coins chip: its width follows the displayed text, and its x is set 12 units left of the
        /// credits chip's left edge. A click opens the balance sheet.
        /// </summary>
        public UI2ButtonStyle pucePieces;
        public UI2ButtonStyle puceCredits;
        /// <summary>
        /// Top-up button on the credits chip, shown only when UI2Paiement.RechargeProposee is true;
        /// while shown the chip widens by 28.
        /// </summary>
        public UI2ButtonStyle plusCredits;
        /// <summary>
        /// Both number labels get a lazily created UI2CompteurDeSolde, which receives the label,
        /// the raw amount and the text to display.
        /// </summary>
        public TextMeshProUGUI chiffrePieces;
        public TextMeshProUGUI chiffreCredits;

        [Header("Le rail social")]
        public RectTransform rail;
        /// <summary>
        /// Click-to-expand button; the rail also expands on its own after half a second of hover.
        /// </summary>
        public UI2ButtonStyle railDeplier;
        /// <summary>
        /// Opens the profile, like the plate.
        /// </summary>
        public UI2ButtonStyle railProfil;
        public Image railPortrait;
        public Sprite railPortraitRepli;
        /// <summary>
        /// Crown for a leader of two or more, left alone when the host is a UI2EcrinScreen.
        /// </summary>
        public UI2CouronneDeMeneur railCouronne;
        /// <summary>
        /// Opens the mailbox as a modal; its badge shows UI2Social.CourrierAConsulter.
        /// </summary>
        public UI2ButtonStyle railCourrier;
        /// <summary>Du courrier à consulter : le compte du courrier.</summary>
        public GameObject railPastilleCourrier;
        /// <summary>
        /// Written via UI2EcrinScreen.Chiffre whatever the count.
        /// </summary>
        public TextMeshProUGUI railPastilleCourrierTexte;
        public UI2ButtonStyle railReglages;
        /// <summary>
        /// "+N" label for friends outside the squad not shown on the rail, placed 56 units below
        /// the last friend slot shown.
        /// </summary>
        public TextMeshProUGUI railPlusN;
        public UI2ButtonStyle railAjouter;
        public UI2ButtonStyle railChat;
        /// <summary>
        /// The panel, the invitation card and the toast column; the toast column also hosts error
        /// banners from invitation replies.
        /// </summary>
        [Header("Le social déplié, l'invitation, les toasts, la feuille")]
        public RectTransform deplie;
        /// <summary>Le groupe du social déplié.</summary>
        public CanvasGroup groupeDuDeplie;
        /// <summary>
        /// Card root, activated by PresenterLaCarte and deactivated by RetirerLInvitation.
        /// </summary>
        public RectTransform invitation;
        /// <summary>
        /// Takes raycasts only while the card's buttons are visible.
        /// </summary>
        public CanvasGroup groupeDeLInvitation;
        /// <summary>
        /// ColonneDesToastsDe finds it from any element under a chrome, and Poster prefers it over
        /// the host's toast host.
        /// </summary>
        public RectTransform colonneDesToasts;
        /// <summary>
        /// Fixed row pools. Squad row 0 is always the player. Online and offline rows show the
        /// first friends that fit, and the rest count toward "and N more".
        /// </summary>
        public UI2LigneDAmiDeLEcrin[] lignesEscouade = Array.Empty<UI2LigneDAmiDeLEcrin>();
        public UI2LigneDAmiDeLEcrin[] lignesEnLigne = Array.Empty<UI2LigneDAmiDeLEcrin>();
        public UI2LigneDAmiDeLEcrin[] lignesHorsLigne = Array.Empty<UI2LigneDAmiDeLEcrin>();
        /// <summary>
        /// Les pièces du repos qui s'effacent sous le déplié.
        /// </summary>
        public CanvasGroup[] piecesSousLeDeplie = Array.Empty<CanvasGroup>();

        /// <summary>
        /// Unscaled time when the mouse entered the rail, -1 while it is outside; reset on every
        /// expand.
        /// </summary>
        [NonSerialized] float debutDuSurvol = -1f;
        /// <summary>L'heure où la carte d'invitation expire.</summary>
        [NonSerialized] float finDeLInvitation = -1f;
        /// <summary>
        /// Scratch list reused by PoserLeDeplie for the online pass and then the offline pass, and
        /// cleared at the end so it holds nothing between repaints.
        /// </summary>
        readonly System.Collections.Generic.List<UI2Amis.Ami> amisDuDeplie = new System.Collections.Generic.List<UI2Amis.Ami>(16);
        /// <summary>Le compte de chaque ami du rail, case pour case : l'anneau de l'inviteur s'y allume.</summary>
        [NonSerialized] string[] railAmisComptes = Array.Empty<string>();
        /// <summary>
        /// Rings parallel to railAmis; a ring lights where railAmisComptes matches inviteurCourant.
        /// </summary>
        public GameObject[] railAmisAnneaux = Array.Empty<GameObject>();

        public UI2Tooltip infobulle;
        public UI2Tooltip infobulleDesOnglets;
        /// <summary>
        /// Sheet owned by this chrome when the host is not a UI2EcrinScreen; with that host, every
        /// sheet call goes to the host's own sheet.
        /// </summary>
        public UI2FeuilleDesSoldes feuilleDesSoldes;

        /// <summary>
        /// Created lazily on the first balance repaint and stopped in OnDisable.
        /// </summary>
        UI2CompteurDeSolde compteurDesPieces;
        UI2CompteurDeSolde compteurDesCredits;
        /// <summary>
        /// Cached host menu, resolved by Hote.
        /// </summary>
        UI2MenuBase hote;

        /// <summary>Les régions des soldes et de la plaque, pour la manette.</summary>
        public UI2RegionDeFocus regionDesSoldes;
        /// <summary>
        /// When assigned, hiding the plate first hands off its focus and then re-stitches the
        /// regions under the host.
        /// </summary>
        public UI2RegionDeFocus regionDeLaPlaque;
        /// <summary>L'écran hôte du chrome, le premier parent qui est un menu.</summary>
        public UI2MenuBase Hote
        {
            // Resolved lazily because the parent chain is only needed once a caller asks.
            get
            {
                // true includes inactive parents. The search repeats while the result is null, so
                // a chrome with no menu parent searches on every access.
                if (hote == null) hote = GetComponentInParent<UI2MenuBase>(true);
                return hote;
            }
        }
        /// <summary>La section de l'onglet actif, nulle pour l'accueil ou la plaque.</summary>
        public UI2TableDesSections.Section? SectionActive =>
            actif > 0 ? UI2TableDesSections.Sections[actif - 1].section : (UI2TableDesSections.Section?)null;
        /// <summary>La feuille des soldes au premier plan.</summary>
        public bool FeuilleOuverte => feuilleDesSoldes != null && feuilleDesSoldes.gameObject.activeSelf;
        /// <summary>Le social déplié, la feuille ou la carte maniée à la manette : le retour leur revient.</summary>
        public bool OccupeLesGestes => Deplie || FeuilleOuverte || EnReponseManette;
        /// <summary>
        /// Le retour de la manette : quand le chrome consomme un niveau, il
        /// rend vrai.
        /// </summary>
        public bool LireLeRetourDeSection(bool retour)
        {
            // A back press is consumed by the first open layer, in this order: gamepad answer on
            // the card, then the panel, then the sheet. With none open it returns false and the
            // host handles it.
            if (!retour) return false;
            if (EnReponseManette) { QuitterLaReponseManette(); return true; }
            if (Deplie) return LireLeRetour(true);
            if (FeuilleOuverte) { FermerLaFeuille(); return true; }
            return false;
        }
        void Awake()
        {
            // Listeners are added once per instance here; Cabler's own flag guards against a
            // second call.
            Cabler();
        }
        void OnEnable()
        {
            // Registers with the host menu as cache-suspendable; OnDisable unregisters it.
            UI2MenuBase.InscrireSousLaCache(this, this);
            // La capsule se remesure à la prochaine image.
            capsuleARemesurer = true;
            // Sous le cache, l'abonnement attend la reprise.
            if (!HoteCache) { Abonner(); Poser(); }
        }

        void OnDisable()
        {
            // Teardown mirrors SuspendreSousLaCache, then stops both balance counters.
            var s = Hote;
            if (s != null) s.DesinscrireSousLaCache(this);
            Desabonner();
            Replier(false, true);
            RetirerLInvitation();
            if (compteurDesPieces != null) compteurDesPieces.Arreter();
            if (compteurDesCredits != null) compteurDesCredits.Arreter();
            // La feuille, fille du chrome hors de l'Écrin, se ferme avec lui.
            if (!(Hote is UI2EcrinScreen)) FermerLaFeuille();
            // Tab glows return to rest, since Update no longer runs to do it.
            for (int i = 0; i < lueurs.Length; i++)
                if (lueurs[i] != null) lueurs[i].RemettreAuRepos();
        }

        void Update()
        {
            // Under the cache nothing runs, including invitation expiry and hover expansion.
            if (HoteCache) return;             // l'hôte sous le cache : rien ne tourne
            // Repaints once for a data change flagged while cached.
            if (aRepeindre) { aRepeindre = false; SurLesDonnees(); }
            // Clearing langueDeLaCapsule forces PoserLaCapsule past its language guard, so the
            // first frame after OnEnable remeasures even in the same language.
            if (capsuleARemesurer) { capsuleARemesurer = false; langueDeLaCapsule = null; PoserLaCapsule(); }
            // Also advances the expand animation, handles rail hover, expires the invitation card
            // and tracks the gamepad answer mode.
            SuivreLeSocial();
            SuivreLaPuceHorsLigne();            // la puce hors ligne masque la case de la plaque
            SuivreLaLueurDeLaPlaque();
            // La lueur des onglets suit le survol, sauf sur l'onglet actif.
            for (int i = 0; i < lueurs.Length; i++)
            {
                var onglet = lueurs[i];
                if (onglet == null || onglet.bouton == null) continue;
                // Example: actif 2 with the mouse on tab 2 gives Repos; on tab 3 it gives Survol.
                var etat = i != actif && onglet.bouton.IsHovered ? UI2EntreeVivante.Etat.Survol
                                                                 : UI2EntreeVivante.Etat.Repos;
                if (etat != onglet.EtatCourant) onglet.Designer(etat);
            }
        }

        /// <summary>
        /// Une donnée a changé : les pastilles, les soldes, le rail et la plaque
        /// se reposent, et le déplié s'il est ouvert.
        /// </summary>
        public void SurLesDonnees()
        {
            // Le délégué peut survivre à l'objet Unity détruit.
            if (this == null) return;
            // Sous le cache : on note la donnée, on repeindra au retour.
            if (HoteCache) { aRepeindre = true; return; }
            // Counted only for repaints actually performed.
            PosesDesDonnees++;
            PoserLesDonnees();
            // The panel is repainted only when expanded; Deplier repaints it when opening, so a
            // closed panel cannot open stale.
            if (estDeplie) PoserLeDeplie();
        }

        /// <summary>
        /// Le changement de langue : la capsule et les données se reposent.
        /// </summary>
        void SurLaLangue()
        {
            // Skipped when destroyed or inactive; OnEnable's Poser covers the missed change.
            if (this == null || !isActiveAndEnabled) return;
            // Remeasures because the language code now differs from langueDeLaCapsule.
            PoserLaCapsule();
            PoserLesDonnees();
        }

        /// <summary>
        /// Le périphérique change : les glyphes LB/RB ne valent que sur manette.
        /// </summary>
        void SurLAppareil()
        {
            // Same guard as SurLaLangue.
            if (this == null || !isActiveAndEnabled) return;
            // The glyphs skip work when the device kind matches appareilPose.
            PoserLesGlyphes();
        }

        /// <summary>La pose complète du chrome PC.</summary>
        public void Poser()
        {
            // Active state first, since PoserLaCapsule and PoserLesDonnees read actif; the
            // tooltips last, holding getters that read live values.
            PoserLActif();
            PoserLaCapsule();
            appareilPose = -1;       // les glyphes se reposent à coup sûr
            PoserLesGlyphes();
            PoserLesDonnees();
            PoserLesInfobulles();
        }

        /// <summary>L'onglet actif : le bouton posé et la goutte signalent l'adresse.</summary>
        public void PoserLActif()
        {
            // onglets drives the loop; a shorter gouttes array is tolerated.
            for (int i = 0; i < onglets.Length; i++)
            {
                var actifPermanent = i == actif;
                // Only the tab at actif is permanently active, so with actif -1 no tab is.
                if (onglets[i] != null) onglets[i].actifPermanent = actifPermanent;
                // La goutte sous l'onglet actif.
                if (i < gouttes.Length && gouttes[i] != null && gouttes[i].activeSelf != actifPermanent)
                    gouttes[i].SetActive(actifPermanent);
            }
            // The plate highlight follows the same active state.
            if (plaqueActive != null && plaqueActive.activeSelf != PlaqueActive) plaqueActive.SetActive(PlaqueActive);
        }

        /// <summary>
        /// Change l'onglet actif : la police et la couleur des mots suivent,
        /// puis la capsule se remesure.
        /// </summary>
        public void ChangerLActif(int i)
        {
            // Without both fonts the tab does not change at all.
            if (policeDuMotActif == null || policeDuMotInactif == null)
            {
                Debug.LogWarning(Tag + " UI2_CHROME_ACTIF_FIGE voulu=" + i + " actif=" + actif, this);
                return;
            }
            // Negative maps to ActifPlaque; otherwise clamped into the tab range. With six tabs, 9
            // gives 5 and -3 gives -1; with no tabs, Max(0,-1) gives 0.
            i = i < 0 ? ActifPlaque : Mathf.Clamp(i, 0, Mathf.Max(0, onglets.Length - 1));
            // Re-selecting the same tab is a no-op only once the capsule has been measured; while
            // langueDeLaCapsule is null the full restyle still runs.
            if (i == actif && langueDeLaCapsule != null) return;
            actif = i;
            // With actif -1 no word index matches, so every word gets the inactive font and ink
            // colour.
            for (int m = 0; m < mots.Length; m++)
            {
                var mot = mots[m];
                if (mot == null) continue;
                var motActif = m == this.actif;
                // Font and material swap only when the font differs; the material is taken from
                // the chosen font asset so it matches that font.
                if (mot.font != (motActif ? policeDuMotActif : policeDuMotInactif))
                {
                    mot.font = motActif ? policeDuMotActif : policeDuMotInactif;
                    mot.fontSharedMaterial = (motActif ? policeDuMotActif : policeDuMotInactif).material;
                }
                // Colour is set on every word each time.
                mot.color = motActif ? UI2Clair.EcrinHybride.Accent : UI2Clair.Encre;
            }
            PoserLActif();
            // The cleared language is what lets PoserLaCapsule run again in the same language.
            langueDeLaCapsule = null;        // la capsule s'est resserrée ou élargie
            PoserLaCapsule();
            // Badges are repainted because the active tab's count is forced to 0.
            PoserLesDonnees();
        }

        /// <summary>
        /// La capsule se mesure aux mots des onglets : les cellules se posent
        /// côte à côte, l'écart s'élargit jusqu'à la largeur minimale.
        /// </summary>
        public void PoserLaCapsule()
        {
            var langue = UI2Strings.CurrentLanguageCode();
            // Cached by language: a second call in the same language does nothing. Callers that
            // need a remeasure for another reason null langueDeLaCapsule first.
            if (capsule == null || string.Equals(langue, langueDeLaCapsule, StringComparison.Ordinal)) return;
            langueDeLaCapsule = langue;
            float[] largeurs = LargeursDesCellules();
            float somme = 0f;
            for (int j = 0; j < largeurs.Length; j++) somme += largeurs[j];
            // n cells have n-1 gaps; none with a single tab.
            int ecarts = Mathf.Max(0, onglets.Length - 1);
            float marges = 16f;
            float ecart = 4f;
            // Example: six cells totalling 600 give 600 + 4*5 + 16 = 636.
            float largeur = somme + ecart * ecarts + marges;
            float minimum = UI2Clair.EcrinHybride.Taille(UI2Clair.EcrinHybride.Capsule).x;
            // Shorter than the theme minimum: the gap grows instead. With minimum 700 and sum 600,
            // ecart = (700-600-16)/5 = 16.8 and largeur = 700.
            if (largeur < minimum)
            {
                if (ecarts > 0) ecart = (minimum - somme - marges) / ecarts;
                largeur = minimum;
            }
            // Publishes the gap actually used, 4 or the widened value.
            EcartDesEntrees = ecart;
            // A half-unit tolerance avoids resizing for rounding noise.
            if (Mathf.Abs(capsule.sizeDelta.x - largeur) > 0.5f)
                capsule.sizeDelta = new Vector2(largeur, capsule.sizeDelta.y);
            // Cells start 8 units in from the left edge, half the 16 margin. Each centre is x +
            // width/2, then x moves by width + gap.
            float x = -largeur * 0.5f + 8f;
            for (int k = 0; k < onglets.Length; k++)
            {
                if (onglets[k] == null) continue;
                var cellule = (RectTransform)onglets[k].transform;
                var voulue = new Vector2(x + largeurs[k] * 0.5f, cellule.anchoredPosition.y);
                // Size and position are rewritten together only when either drifted.
                if ((cellule.anchoredPosition - voulue).sqrMagnitude > 0.01f || Mathf.Abs(cellule.sizeDelta.x - largeurs[k]) > 0.5f)
                {
                    cellule.sizeDelta = new Vector2(largeurs[k], cellule.sizeDelta.y);
                    cellule.anchoredPosition = voulue;
                }
                // The drop is recentred even when the cell did not move.
                PoserLaGoutte(k, largeurs[k]);
                x += largeurs[k] + ecart;
            }
            // Glyphs follow the final width.
            PoserLesGlyphesAuxBouts(largeur);
        }

        public float EcartDesEntrees { get; private set; }

        /// <summary>La largeur de chaque cellule : l'icône et le mot mesuré dans la police inactive.</summary>
        float[] LargeursDesCellules()
        {
            // One width per tab, parallel to onglets.
            var largeurs = new float[onglets.Length];
            for (int i = 0; i < onglets.Length; i++)
            {
                // Default from theme sizes, with the index clamped to the last entry when there
                // are more tabs than sizes.
                float largeur = UI2Clair.EcrinHybride.Taille(
                    UI2Clair.EcrinHybride.Onglets[Mathf.Min(i, UI2Clair.EcrinHybride.Onglets.Length - 1)]).x;
                var mot = i < mots.Length ? mots[i] : null;
                if (mot != null)
                {
                    var police = mot.font;
                    var materiel = mot.fontSharedMaterial;
                    // Measures in the inactive font, swapping it in temporarily and restoring font
                    // and material, so the capsule width does not change when the active tab
                    // changes font.
                    bool emprunte = policeDuMotInactif != null && police != policeDuMotInactif;
                    if (emprunte) mot.font = policeDuMotInactif;
                    float texte = mot.GetPreferredValues(mot.text).x;
                    if (emprunte)
                    {
                        mot.font = police;
                        mot.fontSharedMaterial = materiel;
                    }
                    // Width = ceil(54 + text width); text 73.2 gives 128. The theme default
                    // applies only when the word is missing.
                    largeur = Mathf.Ceil(54f + texte);
                }
                largeurs[i] = largeur;
            }
            return largeurs;
        }

        /// <summary>La goutte d'une cellule se centre sous son mot.</summary>
        void PoserLaGoutte(int i, float largeur)
        {
            // Missing drops are skipped.
            var goutte = i < gouttes.Length ? gouttes[i] : null;
            if (goutte == null) return;
            var rect = (RectTransform)goutte.transform;
            // Only drops anchored at the bottom-left corner (both anchors zero) are moved; any
            // other anchoring is left as placed.
            if (rect.anchorMin != Vector2.zero || rect.anchorMax != Vector2.zero) return;
            float icone = 54f;
            // Centre of the text part after the 54-unit icon: a cell of 128 gives 54 + 37 = 91.
            float x = icone + (largeur - icone) * 0.5f;
            if (Mathf.Abs(rect.anchoredPosition.x - x) > 0.01f)
                rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
        }

        /// <summary>Les glyphes LB/RB aux deux bouts de la capsule.</summary>
        void PoserLesGlyphesAuxBouts(float largeur)
        {
            // Example: a capsule 636 wide gives 318 + 12 + 20 = 350, so LB sits at -350 and RB at
            // +350.
            float x = largeur * 0.5f + 12f + 20f;
            if (glypheLB != null)
                glypheLB.rectTransform.anchoredPosition = new Vector2(-x, glypheLB.rectTransform.anchoredPosition.y);
            if (glypheRB != null)
                glypheRB.rectTransform.anchoredPosition = new Vector2(x, glypheRB.rectTransform.anchoredPosition.y);
        }

        /// <summary>Les glyphes LB/RB se montrent sur manette seulement.</summary>
        public void PoserLesGlyphes()
        {
            // appareilForce >= 0 overrides the detected device. The int is cached in appareilPose
            // so repeated calls for the same device do nothing; Poser resets the cache to -1 to
            // force a pass.
            int appareil = (int)(appareilForce >= 0 ? (UI2Peripherique.Genre)appareilForce : UI2Peripherique.Courant);
            if (appareil == appareilPose) return;
            appareilPose = appareil;
            // Gamepad test follows the same override.
            bool manette = appareilForce >= 0 ? appareilForce == (int)UI2Peripherique.Genre.Manette
                                              : UI2Peripherique.ManetteActive;
            PoserUnGlyphe(glypheLB, manette, UI2PadElement.LB);
            PoserUnGlyphe(glypheRB, manette, UI2PadElement.RB);
        }

        static void PoserUnGlyphe(Image glyphe, bool manette, UI2PadElement bouton)
        {
            if (glyphe == null) return;
            if (manette)
            {
                // The sprite is only replaced when one is found; otherwise the glyph keeps its
                // previous sprite but is still shown.
                var sprite = UI2PadGlyphes.Current != null
                    ? UI2PadGlyphes.Current.SpritePourElement(bouton, UI2PadGlyphes.Disposition) : null;
                if (sprite != null) glyphe.sprite = sprite;
            }
            // Hidden on mouse and keyboard.
            if (glyphe.gameObject.activeSelf != manette) glyphe.gameObject.SetActive(manette);
        }

        /// <summary>Les pastilles et les points des onglets, puis les soldes, le rail et la plaque.</summary>
        public void PoserLesDonnees()
        {
            // Tab 0 (home) has no section and no badge. Tab i maps to Sections[i-1], and the loop
            // stops when either onglets or Sections runs out.
            for (int i = 1; i < onglets.Length && i - 1 < UI2TableDesSections.Sections.Length; i++)
            {
                var entree = UI2TableDesSections.Sections[i - 1];
                var pastille = i < pastilles.Length ? pastilles[i] : null;
                if (pastille != null)
                {
                    // The active tab's badge count is always 0.
                    int compte = i == actif ? 0 : UI2EcrinScreen.CompteDe(entree.pastille);
                    // Tag built from the section's enum name.
                    UI2Pastille.Poser(pastille, compte, "chrome-" + entree.section.ToString(), false);
                    if (i < pastillesTexte.Length && pastillesTexte[i] != null)
                        pastillesTexte[i].text = UI2EcrinScreen.Chiffre(compte);
                }
                var point = i < points.Length ? points[i] : null;
                // The info point is independent of the badge and also shows on the active tab.
                if (point != null) point.Poser(PointAllume(entree.section));
            }
            // Then balances, rail and plate, in that order; PoserLaPlaque also paints the rail's
            // achievement badge.
            PoserLesSoldes();
            PoserLeRail();
            PoserLaPlaque();
        }

        /// <summary>Le point d'information d'une section : une création prête, un accessoire neuf, une vitrine qui tourne.</summary>
        public static bool PointAllume(UI2TableDesSections.Section section)
        {
            switch (section)
            {
                case UI2TableDesSections.Section.Creatures:
                    // Creatures: lit when a creation is ready.
                    return UI2EcrinScreen.UneCreationEstPrete();
                case UI2TableDesSections.Section.Collection:
                    // Collection: lit when any of three accessory categories has something new.
                    return UI2NouveautesDesAccessoires.CategorieANouveau("hats")
                        || UI2NouveautesDesAccessoires.CategorieANouveau("glasses")
                        || UI2NouveautesDesAccessoires.CategorieANouveau("shoes");
                case UI2TableDesSections.Section.Boutique:
                    // Shop: lit while the vitrine reports a positive countdown.
                    return UI2Boutique.SecondesAvantRenouvellementDe(UI2Boutique.Surface.Vitrine) > 0;
                default:
                    // Pass and challenges never light the point.
                    return false;
            }
        }

        /// <summary>Les soldes d'Or et de cristaux, et la largeur de leurs puces.</summary>
        void PoserLesSoldes()
        {
            const string domaine = "wallet";
            // One "wallet" check covers both balances. When not displayable, each shows the domain
            // marker text, while its counter still receives the raw amount.
            bool servi = UI2EtatVisible.DonneeAffichable(domaine);
            if (chiffrePieces != null)
            {
                // Coin counter created on first use.
                if (compteurDesPieces == null) compteurDesPieces = new UI2CompteurDeSolde(UI2Monnaie.Or);
                string affiche = servi ? UI2HubScreen.Nombre(UI2Stubs.Or) : UI2EtatVisible.MarqueDe(domaine);
                compteurDesPieces.Poser(chiffrePieces, UI2Stubs.Or, affiche);
                // The chip width is measured on the text actually displayed, marker included.
                AjusterLaPuce(pucePieces, chiffrePieces, affiche, 0f);
            }
            if (chiffreCredits != null)
            {
                // Violet crystals feed the credits counter.
                if (compteurDesCredits == null) compteurDesCredits = new UI2CompteurDeSolde(UI2Monnaie.CristalViolet);
                string affiche = servi ? UI2HubScreen.Nombre(UI2Stubs.CristalViolet) : UI2EtatVisible.MarqueDe(domaine);
                compteurDesCredits.Poser(chiffreCredits, UI2Stubs.CristalViolet, affiche);
                // Top-up visibility also adds 28 to the credits chip width.
                bool recharge = UI2Paiement.RechargeProposee;
                if (plusCredits != null && plusCredits.gameObject.activeSelf != recharge)
                    plusCredits.gameObject.SetActive(recharge);
                AjusterLaPuce(puceCredits, chiffreCredits, affiche, recharge ? 28f : 0f);
            }
            // Coins chip goes left of credits: x = credits.x - width*pivot.x - 12. Credits at -20,
            // width 140, pivot 1 gives -172.
            if (pucePieces != null && puceCredits != null)
            {
                var pieces = (RectTransform)pucePieces.transform;
                var credits = (RectTransform)puceCredits.transform;
                float x = credits.anchoredPosition.x - credits.sizeDelta.x * credits.pivot.x - 12f;
                if (Mathf.Abs(pieces.anchoredPosition.x - x) > 0.01f)
                    pieces.anchoredPosition = new Vector2(x, pieces.anchoredPosition.y);
            }
        }

        static void AjusterLaPuce(UI2ButtonStyle puce, TextMeshProUGUI chiffre, string affiche, float plus)
        {
            if (puce == null) return;
            var rect = (RectTransform)puce.transform;
            // Width = ceil(52 + text + 12 + plus): text 40.3 gives 105, or 133 with the top-up.
            // chiffre is not null-checked; both callers check it first.
            float largeur = Mathf.Ceil(52f + chiffre.GetPreferredValues(affiche).x + 12f + plus);
            if (Mathf.Abs(rect.sizeDelta.x - largeur) > 0.5f)
                rect.sizeDelta = new Vector2(largeur, rect.sizeDelta.y);
        }

        /// <summary>Le rail au repos : portrait, couronne, courrier, places de l'escouade et amis en ligne.</summary>
        void PoserLeRail()
        {
            // Rail portrait uses the player's creature with the rail fallback sprite.
            if (railPortrait != null) UI2Portrait.Poser(railPortrait, UI2Stubs.CreatureNom, railPortraitRepli, Color.white, null);
            // Under a UI2EcrinScreen host the rail crown is left untouched.
            if (railCouronne != null && !(Hote is UI2EcrinScreen))
                railCouronne.Poser(UI2Escouade.EstMeneur && UI2Escouade.Membres.Count >= 2, false);
            // The quit button is re-evaluated with every rail repaint.
            PoserLaSortieDuJeu();
            if (railPastilleCourrier != null)
            {
                // Mail badge count comes from UI2Social.
                int courrier = UI2Social.CourrierAConsulter;
                UI2Pastille.Poser(railPastilleCourrier, courrier, "chrome-courrier", false);
                if (railPastilleCourrierTexte != null) railPastilleCourrierTexte.text = UI2EcrinScreen.Chiffre(courrier);
            }

            // Squad slots list every member except the local account, in member order; members
            // beyond railPlaces are dropped.
            var membres = UI2Escouade.Membres;
            var monCompte = UI2Escouade.MonCompte;
            int place = 0;
            // Null members are skipped and do not use a slot.
            for (int i = 0; i < membres.Count && place < railPlaces.Length; i++)
            {
                var membre = membres[i];
                if (membre == null || string.Equals(membre.solvedex_id, monCompte, StringComparison.Ordinal)) continue;
                PoserUnePlace(place, UI2LoadoutsDAutrui.Creature(membre.solvedex_id, membre.display_name, membre.selected_creature));
                place++;
            }
            // Remaining slots are emptied.
            for (; place < railPlaces.Length; place++)
                PoserUnePlace(place, null);

            // Les amis en ligne hors de l'escouade : les joignables d'abord.
            amisDuRail.Clear();
            // Two passes: the first keeps joinable friends, the second the rest, so joinable ones
            // come first and list order holds within each group. Only online, non-anonymised
            // friends outside the squad qualify.
            var amis = UI2Amis.Liste;
            int horsEscouade = 0;
            for (int passe = 0; passe < 2; passe++)
                for (int i = 0; i < amis.Count; i++)
                {
                    var ami = amis[i];
                    if (!ami.anonymise && ami.presence.online && !EstDansLEscouade(ami.solvedexId)
                        && (passe == 0) == UI2Presence.Rejoignable(ami.presence))
                        amisDuRail.Add(ami);
                }
            // horsEscouade counts every friend outside the squad, online or offline, anonymised or
            // not, unlike the rail filter above.
            for (int i = 0; i < amis.Count; i++)
                if (!EstDansLEscouade(amis[i].solvedexId)) horsEscouade++;
            // Reallocated only when railAmis changes length; each entry records the account shown
            // in that slot, or null.
            if (railAmisComptes.Length != railAmis.Length) railAmisComptes = new string[railAmis.Length];
            for (int i = 0; i < railAmis.Length; i++)
            {
                bool occupe = i < amisDuRail.Count;
                railAmisComptes[i] = occupe ? amisDuRail[i].solvedexId : null;
                // Unused slots hide.
                if (railAmis[i] != null && railAmis[i].gameObject.activeSelf != occupe)
                    railAmis[i].gameObject.SetActive(occupe);
                // Portrait written only for filled slots that have an image.
                if (occupe && i < railAmisPortraits.Length && railAmisPortraits[i] != null)
                {
                    var ami = amisDuRail[i];
                    UI2Portrait.Poser(railAmisPortraits[i],
                        UI2LoadoutsDAutrui.Creature(ami.solvedexId, ami.displayName, string.Empty), null, Color.white, null);
                }
            }
            // Ring recomputed after the slots change, since the inviter may have moved slot or
            // left the rail.
            PoserLAnneauDeLInviteur();

            // Example: 10 friends outside the squad, 7 qualifying, 4 slots: restants = 10 - 4 = 6,
            // shown as "+6".
            int restants = horsEscouade - Mathf.Min(amisDuRail.Count, railAmis.Length);
            if (railPlusN != null)
            {
                // Hidden until the friend list has loaded.
                bool visible = UI2Amis.ListeChargee && restants > 0;
                if (railPlusN.gameObject.activeSelf != visible) railPlusN.gameObject.SetActive(visible);
                if (visible)
                {
                    railPlusN.text = "+" + restants.ToString(CultureInfo.InvariantCulture);
                    // Placed under the last friend actually shown.
                    PoserLePlusN(Mathf.Min(amisDuRail.Count, railAmis.Length));
                }
            }
        }

        /// <summary>Le « +N » se pose sous le dernier ami montré.</summary>
        void PoserLePlusN(int montres)
        {
            // Called only while the label is visible.
            var plus = railPlusN.rectTransform;
            // Only a label anchored at top-centre (0.5, 1) is moved, and only when rail slots
            // exist.
            if (railAmis.Length == 0 || plus.anchorMin != new Vector2(0.5f, 1f)) return;
            float y;
            // Last shown slot at y -200 puts the label at -256; with none shown it takes the first
            // slot's y.
            if (montres > 0 && railAmis[montres - 1] != null)
                y = ((RectTransform)railAmis[montres - 1].transform).anchoredPosition.y - 56f;
            else
                y = railAmis[0] != null ? ((RectTransform)railAmis[0].transform).anchoredPosition.y : plus.anchoredPosition.y;
            // A quarter-unit tolerance avoids rewriting the position every repaint.
            if (Mathf.Abs(plus.anchoredPosition.y - y) > 0.25f)
                plus.anchoredPosition = new Vector2(plus.anchoredPosition.x, y);
        }

        /// <summary>Une place d'escouade du rail : le portrait de la créature, ou le creux.</summary>
        void PoserUnePlace(int place, string creature)
        {
            // Out-of-range slots give null image and hollow.
            var image = place < railPlaces.Length ? railPlaces[place] : null;
            var creux = place < railPlacesCreux.Length ? railPlacesCreux[place] : null;
            // Null or empty creature means an empty slot: the portrait hides and the hollow shows.
            bool occupee = !string.IsNullOrEmpty(creature);
            if (image != null)
            {
                if (image.gameObject.activeSelf != occupee) image.gameObject.SetActive(occupee);
                if (occupee) UI2Portrait.Poser(image, creature, null, Color.white, null);
            }
            // The hollow shows exactly when the slot is empty.
            if (creux != null && creux.activeSelf == occupee) creux.SetActive(!occupee);
        }

        static bool EstDansLEscouade(string compte)
        {
            // Linear ordinal scan, run once per friend in each filter pass.
            var membres = UI2Escouade.Membres;
            for (int i = 0; i < membres.Count; i++)
                if (membres[i] != null && string.Equals(membres[i].solvedex_id, compte, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>Le langue de la capsule posée : sa largeur en dépend.</summary>
        [NonSerialized] string langueDeLaCapsule;
        /// <summary>
        /// La capsule se remesure à la prochaine image.
        /// </summary>
        [NonSerialized] bool capsuleARemesurer;
        /// <summary>
        /// Déplie le social. Hors jeu (éditeur), l'avancement se pose aussitôt ;
        /// en jeu, <see cref="SuivreLeSocial"/> le fait avancer.
        /// </summary>
        public void Deplier(bool parSurvol)
        {
            // Already open, or no container: nothing opens.
            if (estDeplie || deplieConteneur == null)
            {
                // Déplié au survol puis cliqué : il ne se replie plus au retrait.
                if (estDeplie && !parSurvol) ouvertAuSurvol = false;
                return;
            }
            // Expanded target set; SuivreLeSocial animates avancement toward it.
            estDeplie = true;
            ouvertAuSurvol = parSurvol;
            // A hover-opened panel plays the short, dry gesture.
            gesteAuSurvol = parSurvol;
            // Hover timer reset so a later hover starts fresh after closing.
            debutDuSurvol = -1f;
            // Lists painted before activation so the first visible frame is current.
            PoserLeDeplie();
            // Activated here and also by PoserLAvancement once progress leaves 0.
            deplieConteneur.gameObject.SetActive(true);
            if (groupeDuDeplie != null)
            {
                groupeDuDeplie.interactable = true;
                groupeDuDeplie.blocksRaycasts = true;
            }
            // Le clic hors du social ne ferme qu'un dépliage par le clic.
            if (clicHorsDuSocial != null) clicHorsDuSocial.SetActive(!parSurvol);
            // Closes the balance sheet, the host's own when the host is a UI2EcrinScreen.
            FermerLaFeuilleSiOuverte();
            // On garde le focus, et on amène celui de la manette dans le déplié.
            var etatMajor = EventSystem.current;
            // Remembered even for mouse users; it is only reapplied on gamepad or keyboard.
            focusAvantLeDeplie = etatMajor != null ? etatMajor.currentSelectedGameObject : null;
            // Gamepad and keyboard users get focus on the first online friend, or on Ajouter.
            if (UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier)
            {
                var cible = PremiereCibleDuDeplie();
                if (cible != null && etatMajor != null) etatMajor.SetSelectedGameObject(cible.gameObject);
            }
            // In edit mode Update does not run, so progress jumps straight to 1.
            if (!Application.isPlaying) PoserLAvancement(1f);
        }

        /// <summary>
        /// Referme le social.
        /// </summary>
        /// <param name="rendreLeFocus">Faux : on ne touche pas au focus.</param>
        /// <param name="sec">Le repli se pose en un coup, sans geste.</param>
        public void Replier(bool rendreLeFocus = true, bool sec = false)
        {
            // Already closed.
            if (!estDeplie)
            {
                // Un repli sec sur un état déjà replié ne repose que si l'avancement n'y est pas.
                if (sec && avancement > 0f) PoserLAvancement(0f);
                return;
            }
            // Closed target set; the container stays until progress reaches 0.
            estDeplie = false;
            // Only a hover-opened panel closed without focus restore, as when the mouse leaves,
            // uses the dry gesture; other closes animate.
            gesteAuSurvol = ouvertAuSurvol && !rendreLeFocus;
            ouvertAuSurvol = false;
            // Panel stops taking input at once, before the animation ends.
            if (groupeDuDeplie != null)
            {
                groupeDuDeplie.interactable = false;
                groupeDuDeplie.blocksRaycasts = false;
            }
            if (clicHorsDuSocial != null) clicHorsDuSocial.SetActive(false);
            // Dry or edit-mode closes snap to 0 now; otherwise SuivreLeSocial animates down.
            if (sec || !Application.isPlaying)
            {
                PoserLAvancement(0f);
            }
            // On rend le focus d'avant le dépliage.
            var etatMajor = EventSystem.current;
            // Focus returns only if the saved object is still active in the hierarchy, and only
            // for gamepad or keyboard.
            if (rendreLeFocus && etatMajor != null && focusAvantLeDeplie != null
                && focusAvantLeDeplie.activeInHierarchy)
            {
                if (UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier)
                    etatMajor.SetSelectedGameObject(focusAvantLeDeplie);
            }
            // Cleared in every case so a later collapse cannot restore an old object.
            focusAvantLeDeplie = null;
        }
        /// <summary>L'ouverture et la fermeture par le clic.</summary>
        public void Basculer()
        {
            // A click on an open panel collapses it with focus restore.
            if (estDeplie) Replier();
            else Deplier(false);
        }

        /// <summary>Le conteneur du déplié.</summary>
        RectTransform deplieConteneur => deplie;

        /// <summary>
        /// La cible du focus au dépliage : le premier ami en ligne, sinon l'ajout.
        /// </summary>
        public UnityEngine.UI.Selectable PremiereCibleDuDeplie()
        {
            // Rows are active only once PoserLeDeplie has laid them out, which Deplier does first.
            for (int i = 0; i < lignesEnLigne.Length; i++)
                if (lignesEnLigne[i] != null && lignesEnLigne[i].gameObject.activeSelf && lignesEnLigne[i].bouton != null)
                    return lignesEnLigne[i].bouton.GetComponent<UnityEngine.UI.Selectable>();
            // Ajouter is the fallback; null if unassigned.
            return deplieAjouter != null ? deplieAjouter.GetComponent<UnityEngine.UI.Selectable>() : null;
        }

        /// <summary>
        /// Pose l'avancement du social : la largeur du déplié, le fondu du rail,
        /// celui du contenu déplié et des pièces du repos.
        /// </summary>
        public void PoserLAvancement(float t)
        {
            // Progress kept within 0..1.
            avancement = Mathf.Clamp01(t);
            // Dry when the motion regime is not Complet, or when the gesture is hover-driven.
            bool sec = UI2Motion.RegimeClair != UI2Motion.Regime.Complet || gesteAuSurvol;
            // Dry: f is 1 whenever progress is above 0, so width jumps to full at the first step
            // and back only at exactly 0. Otherwise the progress is eased by
            // UI2Motion.Progression.
            float f = sec
                ? (avancement > 0f ? 1f : 0f)
                : UI2Motion.Progression(avancement);
            float largeurRepliee = UI2Clair.EcrinHybride.Taille(UI2Clair.EcrinHybride.RailReplie).x;
            float largeurDeployee = UI2Clair.EcrinHybride.Taille(UI2Clair.EcrinHybride.SocialDeplie).x;

            var deplie = deplieConteneur;
            if (deplie != null)
            {
                // Width interpolates between the two theme widths; with 80 and 320, f 0.5 gives
                // 200.
                float largeur = Mathf.Lerp(largeurRepliee, largeurDeployee, f);
                if (Mathf.Abs(deplie.sizeDelta.x - largeur) > 0.01f)
                    deplie.sizeDelta = new Vector2(largeur, deplie.sizeDelta.y);
                // The container is inactive only at exactly 0.
                bool visible = avancement > 0f;
                if (deplie.gameObject.activeSelf != visible) deplie.gameObject.SetActive(visible);
            }
            // Le rail s'efface sur le premier tiers, le contenu déplié paraît sur la suite.
            float pieces = sec ? avancement : Mathf.Clamp01(avancement * 3f);
            float contenu = sec ? avancement : Mathf.Clamp01((avancement - 0.33f) / 0.67f);
            // Group alpha is all-or-nothing; the gradual fades happen in the child groups.
            if (groupeDuDeplie != null) groupeDuDeplie.alpha = avancement > 0f ? 1f : 0f;
            if (contenuDuRail != null)
            {
                contenuDuRail.alpha = 1f - pieces;
                // The rail stays clickable only while fully closed.
                contenuDuRail.interactable = contenuDuRail.blocksRaycasts = avancement <= 0f;
            }
            if (contenuDuDeplie != null) contenuDuDeplie.alpha = contenu;
            for (int i = 0; i < piecesSousLeDeplie.Length; i++)
            {
                var piece = piecesSousLeDeplie[i];
                if (piece == null) continue;
                // Pieces under the panel fade with the eased f, not the linear tiers above.
                piece.alpha = 1f - f;
                bool lisible = avancement <= 0f;
                piece.interactable = lisible;
                piece.blocksRaycasts = lisible;
            }
            // The component on the container is re-posed on each step while playing and active.
            var devant = deplie != null ? deplie.GetComponent<UI2DevantLesVitrines>() : null;
            if (devant != null && deplie.gameObject.activeInHierarchy && Application.isPlaying) devant.Poser();
        }

        /// <summary>
        /// Click duration by default.
        /// </summary>
        public static float DureeDuGeste() { return DureeDuGeste(false); }
        /// <summary>
        /// La durée du geste du social : bref hors du régime de jeu ou au survol.
        /// </summary>
        public static float DureeDuGeste(bool parSurvol)
        {
            // Short duration when motion is reduced or on hover.
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet || parSurvol)
                return UI2Motion.Duree(0.16f);
            // Full motion: 0.22 s, also passed through UI2Motion.Duree.
            return UI2Motion.Duree(0.22f);
        }

        void SuivreLeSocial()
        {
            // Target for avancement: 1 open, 0 closed.
            float cible = estDeplie ? 1f : 0f;
            if (!Mathf.Approximately(avancement, cible))
            {
                float duree = DureeDuGeste(gesteAuSurvol);
                // Step per frame on unscaled time, so pause or timeScale do not stall it. At 60
                // fps, 0.22 s gives about 0.076 per frame, some 13 frames; a zero duration jumps
                // in one step.
                float pas = duree > 0f ? Time.unscaledDeltaTime / duree : 1f;
                PoserLAvancement(Mathf.MoveTowards(avancement, cible, pas));
            }

            // Hover expansion applies only while closed and with a rail.
            if (!estDeplie && rail != null)
            {
                // Une demi-seconde de survol du rail le déplie.
                if (Hote == null || Hote.IsTopMenu())
                {
                    // The timer runs only while the host is top menu, or when there is no host.
                    // The first frame inside stores the time; expansion happens once 0.5 s have
                    // elapsed.
                    if (UI2ZoneDeSurvol.LaSourisEstDans(rail))
                    {
                        // On its first frame inside the rail the timer only records the time.
                        if (debutDuSurvol < 0f) debutDuSurvol = Time.unscaledTime;
                        else if (Time.unscaledTime - debutDuSurvol >= 0.5f) Deplier(true);
                    }
                    else debutDuSurvol = -1f;
                }
            }
            else if (estDeplie && ouvertAuSurvol && deplieConteneur != null
                     && !UI2ZoneDeSurvol.LaSourisEstDans(deplieConteneur)
                     && !UI2ZoneDeSurvol.LaSourisEstDans(rail))
            {
                // Ouvert au survol : la souris hors du déplié et du rail le referme.
                Replier(false);
            }
            // La carte d'invitation expirée se retire.
            if (invitationCourante != null && finDeLInvitation > 0f && Time.unscaledTime >= finDeLInvitation && !enReponseManette)
            {
                // Remembered so MontrerLInvitation refuses the same id after expiry. Expiry waits
                // while the card is answered by gamepad.
                invitationEcoulee = invitationCourante;
                RetirerLInvitation();
            }
            // Ends gamepad answer mode when focus leaves the card.
            SuivreLaReponseManette();
            // Shows or hides Inviter on the online rows.
            SuivreLeSurvolDesRangees();
        }

        /// <summary>
        /// Au survol ou au focus d'une ligne en ligne, le bouton Inviter paraît
        /// quand l'invitation est possible.
        /// </summary>
        void SuivreLeSurvolDesRangees()
        {
            // Rows are only tracked while the panel is open.
            if (!estDeplie) return;
            // The current selection counts as the keyboard and gamepad form of hover.
            var survolEnCours = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            for (int i = 0; i < lignesEnLigne.Length; i++)
            {
                var ligne = lignesEnLigne[i];
                if (ligne == null || ligne.inviter == null || ligne.bouton == null) continue;
                // Inviter appears on an active, laid-out row that is hovered or selected, and only
                // when RefusAffiche gives no refusal text.
                bool voulu = ligne.gameObject.activeSelf
                    && (ligne.bouton.IsHovered || (survolEnCours != null && survolEnCours == ligne.bouton.gameObject))
                    && ligne.Posee
                    && string.IsNullOrEmpty(UI2EscouadeActions.RefusAffiche(ligne.ami));
                MontrerInviter(ligne, voulu);
            }
        }
        public static void MontrerInviter(UI2LigneDAmiDeLEcrin ligne, bool voulu)
        {
            // No-op when already in the wanted state, so the status width is not recalculated
            // every frame.
            if (ligne == null || ligne.inviter == null || ligne.inviter.gameObject.activeSelf == voulu) return;
            ligne.inviter.gameObject.SetActive(voulu);
            // The status width shrinks to make room for Inviter, or regains full width.
            ReserverLaPlaceDInviter(ligne, voulu);
        }
        public bool LireLeRetour(bool retour)
        {
            // Consumes back only when expanded.
            if (!estDeplie || !retour) return false;
            // Closes with the animation and focus restore.
            Replier();
            return true;
        }

        void FermerLaFeuilleSiOuverte()
        {
            // Closes whichever sheet is in play, the host's when the host is a UI2EcrinScreen.
            if (Hote is UI2EcrinScreen ecrin && ecrin.FeuilleOuverte) ecrin.FermerLaFeuille();
            else FermerLaFeuille();
        }

        /// <summary>
        /// While true, card expiry is suspended and LireLeRetourDeSection leaves the mode on back.
        /// </summary>
        public bool EnReponseManette => enReponseManette;

        /// <summary>
        /// La carte d'invitation prise à la manette : ses deux boutons se montrent
        /// et se relient, le focus va sur Rejoindre.
        /// </summary>
        public bool RepondreALaCarteParLaManette()
        {
            // Requires a visible card holding an invitation, and a Rejoindre selectable.
            if (invitation == null || !invitation.gameObject.activeInHierarchy || string.IsNullOrEmpty(InvitationCourante))
                return false;
            var rejoindre = invitationRejoindre != null ? invitationRejoindre.GetComponent<Selectable>() : null;
            var refuser = invitationRefuser != null ? invitationRefuser.GetComponent<Selectable>() : null;
            if (rejoindre == null) return false;
            // Focus is saved only on entering the mode and only if it lies outside the card, so
            // re-entering cannot overwrite it with a card button.
            if (!enReponseManette)
            {
                var selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                focusAvantLaReponse = selection != null && !selection.transform.IsChildOf(invitation.transform) ? selection : null;
            }
            enReponseManette = true;
            // Buttons shown and the hint hidden, as for mouse users.
            Montrer(invitationRejoindre, true);
            Montrer(invitationRefuser, true);
            if (invitationAideManette != null && invitationAideManette.activeSelf) invitationAideManette.SetActive(false);
            if (groupeDeLInvitation != null)
            {
                groupeDeLInvitation.interactable = true;
                groupeDeLInvitation.blocksRaycasts = true;
            }
            // Explicit left and right both go to the other button, so either direction toggles.
            // Without Refuser, Rejoindre's neighbours are null.
            rejoindre.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnRight = refuser,
                selectOnLeft = refuser,
            };
            if (refuser != null)
                refuser.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnLeft = rejoindre,
                    selectOnRight = rejoindre,
                };
            // Focus lands on Rejoindre.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(rejoindre.gameObject);
            return true;
        }

        /// <summary>La carte rendue à la souris : ses boutons se cachent, le focus d'avant revient.</summary>
        public void QuitterLaReponseManette()
        {
            // Not in gamepad mode, nothing to undo.
            if (!enReponseManette) return;
            enReponseManette = false;
            // Buttons revert to hidden only if the card still holds an invitation; when called
            // from RetirerLInvitation, the card is already cleared.
            if (invitation != null && invitation.gameObject.activeSelf && !string.IsNullOrEmpty(invitationCourante))
            {
                Montrer(invitationRejoindre, false);
                Montrer(invitationRefuser, false);
                if (invitationAideManette != null && !invitationAideManette.activeSelf) invitationAideManette.SetActive(true);
                if (groupeDeLInvitation != null)
                {
                    groupeDeLInvitation.interactable = false;
                    groupeDeLInvitation.blocksRaycasts = false;
                }
            }
            var focus = focusAvantLaReponse;
            focusAvantLaReponse = null;
            var etatMajor = EventSystem.current;
            if (etatMajor == null) return;
            var selection = etatMajor.currentSelectedGameObject;
            // Focus returns only if the current selection is gone, inactive or inside the card, so
            // a selection made elsewhere meanwhile is kept.
            if ((selection == null || !selection.activeInHierarchy
                 || (invitation != null && selection.transform.IsChildOf(invitation.transform)))
                && focus != null && focus.activeInHierarchy)
                etatMajor.SetSelectedGameObject(focus);
        }

        /// <summary>Le focus sorti de la carte met fin à la réponse à la manette.</summary>
        void SuivreLaReponseManette()
        {
            // Checked every frame while the mode is on.
            if (!enReponseManette) return;
            var selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            bool dansLaCarte = invitation != null && invitation.gameObject.activeInHierarchy && selection != null
                && selection.transform.IsChildOf(invitation.transform);
            // Any selection outside the card, none included, ends the mode.
            if (!dansLaCarte) QuitterLaReponseManette();
        }

        /// <summary>
        /// Le social déplié : la plaque du joueur, son niveau, l'escouade, les
        /// amis en ligne et hors ligne.
        /// </summary>
        public void PoserLeDeplie()
        {
            // Language read once for every label below.
            var langue = UI2Strings.CurrentLanguageCode();
            // Panel portrait uses the player's creature and the rail fallback sprite.
            if (depliePortraitImage != null)
                UI2Portrait.Poser(depliePortraitImage, UI2Stubs.CreatureNom, railPortraitRepli, Color.white, null);
            Ecrire(depliePseudo, UI2Handle.Neutraliser(
                UI2EtatVisible.Texte("account", UI2Stubs.Pseudo)));
            // Panel crown always follows the leader rule, whatever the host.
            if (deplieCouronne != null)
                deplieCouronne.Poser(UI2Escouade.EstMeneur && UI2Escouade.Membres.Count >= 2, false);

            // Le niveau ne se montre que servi.
            bool niveauAffiche = UI2EtatVisible.DonneeAffichable("progression");
            // Label and gauge show or hide together.
            Montrer(deplieNiveau, niveauAffiche);
            Montrer(deplieJauge, niveauAffiche);
            if (niveauAffiche)
            {
                // Same format key as the plate label, with invariant-culture digits.
                Ecrire(deplieNiveau, UI2Strings.Format("ui2_pc_niveau", langue, "Level {0}",
                    UI2Stubs.Rang.ToString(CultureInfo.InvariantCulture)));
                // La jauge d'expérience : la voie est le deuxième enfant.
                var voie = deplieJauge != null && deplieJauge.childCount > 1 ? deplieJauge.GetChild(1) as RectTransform : null;
                // Nothing to fill without a second gauge child.
                if (voie != null)
                {
                    // Fill = XpCourant / XpPalier clamped to 0..1: 350/500 gives 0.7. A zero or
                    // negative XpPalier gives 0.
                    float fraction = UI2Stubs.XpPalier > 0
                        ? Mathf.Clamp01((float)UI2Stubs.XpCourant / UI2Stubs.XpPalier) : 0f;
                    voie.anchorMax = new Vector2(fraction, 1f);
                }
            }

            // Squad count floored at 1 for the player: with 0 members and four rows it reads
            // "SQUAD 1 / 4".
            int itemsEscouade = Mathf.Max(1, UI2Escouade.Membres.Count);
            Ecrire(titreEscouade, UI2Strings.Format("ui2_pc_escouade", langue, "SQUAD {0} / {1}",
                itemsEscouade.ToString(CultureInfo.InvariantCulture),
                lignesEscouade.Length.ToString(CultureInfo.InvariantCulture)));

            // Les lignes de l'escouade : la première est le joueur.
            int surLaListe = 1;
            // Row 0 is the player. The status reads leader when leading or alone (under two
            // members), member otherwise.
            if (lignesEscouade.Length > 0 && lignesEscouade[0] != null)
            {
                var plaque = lignesEscouade[0];
                UI2Portrait.Poser(plaque.portrait, UI2Stubs.CreatureNom, plaque.portraitRepli, Color.white, null);
                Ecrire(plaque.pseudo, UI2Handle.Neutraliser(UI2EtatVisible.Texte("account", UI2Stubs.Pseudo)));
                Ecrire(plaque.statut, UI2Strings.Resolve(UI2Escouade.EstMeneur || UI2Escouade.Membres.Count < 2 ? "ui2_pc_meneur_toi" : "ui2_pc_membre_toi", langue, "Leader · you"));
            }
            // Other members fill rows from 1 in order, skipping the player's own account; members
            // beyond the rows are dropped.
            foreach (var membre in UI2Escouade.Membres)
            {
                if (membre == null || string.Equals(membre.solvedex_id, UI2Escouade.MonCompte, StringComparison.Ordinal)) continue;
                if (surLaListe >= lignesEscouade.Length) break;
                var plaque = lignesEscouade[surLaListe++];
                if (plaque == null) continue;
                UI2Portrait.Poser(plaque.portrait,
                    UI2LoadoutsDAutrui.Creature(membre.solvedex_id, membre.display_name, membre.selected_creature),
                    plaque.portraitRepli, Color.white, null);
                // Rich handle with its size tags reset to 100%.
                Ecrire(plaque.pseudo, TagAuCorps(UI2Handle.Riche(membre.handle, membre.display_name, UI2Clair.Ecrin.TagDuPseudo, membre.anonymized)));
                Ecrire(plaque.statut, UI2Strings.Resolve(membre.is_leader ? "ui2_pc_meneur" : "ui2_pc_dans_l_escouade", langue, membre.is_leader ? "Leader" : "In the squad"));
            }
            // Remaining rows become open slots: fallback portrait, "Open slot" text, empty status.
            for (; surLaListe < lignesEscouade.Length; surLaListe++)
            {
                var plaque = lignesEscouade[surLaListe];
                if (plaque == null) continue;
                plaque.portrait.sprite = plaque.portraitRepli;
                Ecrire(plaque.pseudo, UI2Strings.Resolve("ui2_pc_place_libre", langue, "Open slot"));
                Ecrire(plaque.statut, string.Empty);
            }
            // After all texts are final, rows with an empty status recentre their pseudo.
            for (int i = 0; i < lignesEscouade.Length; i++)
                CentrerSansPresence(lignesEscouade[i]);

            // Les amis en ligne hors de l'escouade : les joignables d'abord.
            bool listeChargee = UI2Amis.ListeChargee;
            // Online pass: same two-pass joinable-first filter as the rail.
            amisDuDeplie.Clear();
            var amis = UI2Amis.Liste;
            for (int passe = 0; passe < 2; passe++)
                for (int i = 0; i < amis.Count; i++)
                {
                    var ami = amis[i];
                    if (!ami.anonymise && ami.presence.online && !EstDansLEscouade(ami.solvedexId)
                        && (passe == 0) == UI2Presence.Rejoignable(ami.presence))
                        amisDuDeplie.Add(ami);
                }
            // Counts every qualifying friend, including those without a row.
            int totalEnLigne = amisDuDeplie.Count;
            // Online title hidden until the list loads; the offline title also needs at least one
            // offline friend.
            Montrer(titreEnLigne, listeChargee);
            Ecrire(titreEnLigne, UI2Strings.Format("ui2_pc_en_ligne", langue, "ONLINE {0}",
                totalEnLigne.ToString(CultureInfo.InvariantCulture)));
            Montrer(aucunEnLigne, listeChargee && totalEnLigne == 0);
            for (int i = 0; i < lignesEnLigne.Length; i++)
            {
                var ligne = lignesEnLigne[i];
                if (ligne == null) continue;
                // Rows past the count hide, and their ami is reset so a hidden row holds no stale
                // friend for the Inviter check.
                bool visible = listeChargee && i < totalEnLigne;
                if (ligne.gameObject.activeSelf != visible) ligne.gameObject.SetActive(visible);
                if (visible) PoserUneRangee(ligne, amisDuDeplie[i], langue);
                else ligne.ami = default(UI2Social.Ami);
            }

            // Les amis hors ligne.
            amisDuDeplie.Clear();
            // Offline pass: one pass, list order, non-anonymised friends outside the squad.
            for (int i = 0; i < amis.Count; i++)
            {
                var ami = amis[i];
                if (!ami.anonymise && !ami.presence.online && !EstDansLEscouade(ami.solvedexId))
                    amisDuDeplie.Add(ami);
            }
            int horsLigne = amisDuDeplie.Count;
            Montrer(titreHorsLigne, listeChargee && horsLigne > 0);
            Ecrire(titreHorsLigne, UI2Strings.Format("ui2_pc_hors_ligne", langue, "OFFLINE {0}",
                horsLigne.ToString(CultureInfo.InvariantCulture)));
            for (int i = 0; i < lignesHorsLigne.Length; i++)
            {
                var ligne = lignesHorsLigne[i];
                if (ligne == null) continue;
                // Offline rows keep their previous ami when hidden.
                bool visible = listeChargee && i < horsLigne;
                if (ligne.gameObject.activeSelf != visible) ligne.gameObject.SetActive(visible);
                if (visible) PoserUneRangee(ligne, amisDuDeplie[i], langue);
            }
            // The offline block moves up by the unused online rows, counting at least one row as
            // used.
            RemonterLesHorsLigne(Mathf.Max(1, Mathf.Min(totalEnLigne, lignesEnLigne.Length)));

            // « et N autres » : les amis qui n'ont pas eu de ligne.
            int autres = Mathf.Max(0, totalEnLigne - lignesEnLigne.Length) + Mathf.Max(0, horsLigne - lignesHorsLigne.Length);
            // Example: 7 online with 5 rows and 3 offline with 4 rows gives 2 + 0 = 2, shown as
            // "and 2 more".
            if (deplieEtAutres != null)
            {
                bool visible = listeChargee && autres > 0;
                if (deplieEtAutres.gameObject.activeSelf != visible) deplieEtAutres.gameObject.SetActive(visible);
                if (visible && deplieEtAutres.label != null)
                    Ecrire(deplieEtAutres.label, autres == 1
                        ? UI2Strings.Resolve("ui2_pc_et_autre", langue, "and 1 more ›")
                        : UI2Strings.Format("ui2_pc_et_autres", langue, "and {0} more ›", autres.ToString(CultureInfo.InvariantCulture)));
            }
            // Left empty between repaints.
            amisDuDeplie.Clear();
        }

        /// <summary>Les balises de taille d'un pseudo riche reviennent à la taille du corps.</summary>
        static string TagAuCorps(string riche)
        {
            // Every percentage size tag, such as <size=80%> or <size=62.5%>, becomes <size=100%>;
            // null or empty passes through.
            return string.IsNullOrEmpty(riche) ? riche
                : Regex.Replace(riche, @"<size=[0-9.]+%>", "<size=100%>");
        }

        /// <summary>
        /// Le statut cède sa place à Inviter ; sans Inviter, il reprend toute la largeur.
        /// </summary>
        static void ReserverLaPlaceDInviter(UI2LigneDAmiDeLEcrin ligne, bool reserver)
        {
            // Nothing to size without a status label.
            if (ligne.statut == null) return;
            var place = ligne.statut.rectTransform;
            var rangee = (RectTransform)ligne.transform;
            // Full width: row width minus the status x minus an 8-unit margin.
            float pleine = rangee.rect.width - place.anchoredPosition.x - 8f;
            float voulue = pleine;
            if (reserver && ligne.inviter != null)
            {
                // Inviter's left edge is taken from its world corners into row space; the status
                // stops 12 units before it. Full 300, Inviter left at 220, status left edge 20
                // gives min(300, 188) = 188.
                var coins = new Vector3[4];
                ((RectTransform)ligne.inviter.transform).GetWorldCorners(coins);
                float gauche = ((Transform)rangee).InverseTransformPoint(coins[0]).x;
                float bordReel = place.localPosition.x + place.rect.xMin;
                voulue = Mathf.Min(pleine, gauche - 12f - bordReel);
            }
            // Resized only past a half-unit difference.
            if (Mathf.Abs(place.sizeDelta.x - voulue) > 0.5f) place.sizeDelta = new Vector2(voulue, place.sizeDelta.y);
        }

        /// <summary>Les positions de repos du bloc des hors-ligne.</summary>
        [NonSerialized] float[] yDesHorsLigne;

        /// <summary>Le bloc des hors-ligne remonte des lignes en ligne inoccupées.</summary>
        void RemonterLesHorsLigne(int occupees)
        {
            // Needs two online rows to measure the row step.
            if (lignesEnLigne == null || lignesEnLigne.Length < 2 || lignesEnLigne[0] == null || lignesEnLigne[1] == null) return;
            var cases = new System.Collections.Generic.List<RectTransform>();
            // Moved in order: offline title, offline rows, then the "more" button; missing ones
            // stay null and are skipped.
            cases.Add(titreHorsLigne != null ? titreHorsLigne.rectTransform : null);
            for (int i = 0; i < lignesHorsLigne.Length; i++) cases.Add(lignesHorsLigne[i] != null ? (RectTransform)lignesHorsLigne[i].transform : null);
            cases.Add(deplieEtAutres != null ? (RectTransform)deplieEtAutres.transform : null);
            // Rest positions are captured the first time, or when the count changes, and used as
            // the base so repeated calls do not accumulate.
            if (yDesHorsLigne == null || yDesHorsLigne.Length != cases.Count)
            {
                yDesHorsLigne = new float[cases.Count];
                for (int i = 0; i < cases.Count; i++) yDesHorsLigne[i] = cases[i] != null ? cases[i].anchoredPosition.y : 0f;
            }
            // Step = distance between the first two online rows. With 5 rows, 2 occupied and a
            // step of 56, the block rises by 168.
            float pas = Mathf.Abs(((RectTransform)lignesEnLigne[1].transform).anchoredPosition.y - ((RectTransform)lignesEnLigne[0].transform).anchoredPosition.y);
            float remontee = (lignesEnLigne.Length - occupees) * pas;
            for (int i = 0; i < cases.Count; i++)
            {
                if (cases[i] == null) continue;
                float voulue = yDesHorsLigne[i] + remontee;
                if (Mathf.Abs(cases[i].anchoredPosition.y - voulue) > 0.01f)
                    cases[i].anchoredPosition = new Vector2(cases[i].anchoredPosition.x, voulue);
            }
        }

        /// <summary>
        /// Une ligne d'ami posée depuis le service : portrait, pseudo, phrase de
        /// présence et Inviter.
        /// </summary>
        static void PoserUneRangee(UI2LigneDAmiDeLEcrin ligne, UI2Amis.Ami servi, string langue)
        {
            // Builds the row's UI2Social.Ami from the service record, with an empty characterId
            // and presence marked known and served.
            ligne.ami = new UI2Social.Ami
            {
                accountId = servi.solvedexId,
                displayName = servi.displayName,
                handle = servi.handle,
                characterId = string.Empty,
                enLigne = servi.presence.online,
                presenceConnue = true,
                presenceServie = true,
                dmRoom = servi.dmRoom,
                presence = servi.presence,
                anonymise = servi.anonymise,
            };
            // Refusal text cached on the row, empty when none.
            ligne.refus = UI2EscouadeActions.RefusAffiche(ligne.ami) ?? string.Empty;
            // La phrase de présence dans la langue courante.
            ligne.presence = UI2Presence.PhraseDeLaPresence(servi.presence, langue);
            // Rich text enabled so the handle's tags render.
            if (ligne.pseudo != null)
            {
                ligne.pseudo.richText = true;
                Ecrire(ligne.pseudo, TagAuCorps(UI2Handle.Riche(servi.handle, servi.displayName, UI2Clair.Ecrin.TagDuPseudo, servi.anonymise)));
            }
            // The status line shows the presence phrase.
            Ecrire(ligne.statut, ligne.presence);
            // Portrait uses the row's own fallback sprite and fallback tint.
            if (ligne.portrait != null)
                UI2Portrait.Poser(ligne.portrait,
                    UI2LoadoutsDAutrui.Creature(servi.solvedexId, servi.displayName, string.Empty),
                    ligne.portraitRepli, ligne.portraitTeinteRepli, null);
            // Repaints the row's Inviter after the ami and refusal are set.
            ligne.PeindreInviter();
        }

        /// <summary>Sans statut, le pseudo se centre dans sa ligne.</summary>
        static void CentrerSansPresence(UI2LigneDAmiDeLEcrin ligne)
        {
            // Needs a row with both labels.
            if (ligne == null || ligne.pseudo == null || ligne.statut == null) return;
            bool sansStatut = string.IsNullOrEmpty(ligne.statut.text);
            if (ligne.statut.gameObject.activeSelf == sansStatut) ligne.statut.gameObject.SetActive(!sansStatut);
            var pseudo = ligne.pseudo.rectTransform;
            // Pseudo at y 0 without a status; otherwise raised by 18% of the row height, a 60-unit
            // row giving 10.8.
            float y = sansStatut ? 0f : ((RectTransform)ligne.transform).sizeDelta.y * 0.18f;
            if (Mathf.Abs(pseudo.anchoredPosition.y - y) > 0.01f)
                pseudo.anchoredPosition = new Vector2(pseudo.anchoredPosition.x, y);
        }

        static void Ecrire(TextMeshProUGUI texte, string valeur)
        {
            // Unassigned labels are ignored.
            if (texte == null) return;
            // Null written as empty; assigned only on change, so an unchanged text does not mark
            // the label dirty.
            if (!string.Equals(texte.text, valeur ?? string.Empty, StringComparison.Ordinal))
                texte.text = valeur ?? string.Empty;
        }

        static void Montrer(Component piece, bool visible)
        {
            // Toggled only on a difference.
            if (piece != null && piece.gameObject.activeSelf != visible) piece.gameObject.SetActive(visible);
        }

        /// <summary>Les libellés des bulles du chrome.</summary>
        public void PoserLesInfobulles()
        {
            for (int i = 0; i < onglets.Length; i++)
            {
                // Copies the index so each lambda captures its own tab rather than the shared loop
                // variable.
                int indice = i;
                // Getters rather than strings, so a bubble shows the current language and counts
                // when read.
                Source(onglets[i],
                    () => TitreDeLOnglet(indice),
                    () => LigneDeLOnglet(indice),
                    () => ToucheDeLOnglet(indice));
            }
            Source(pucePieces, () => Terme("ui2_pc_bulle_pieces", "Coins · see your balances"), null, null);
            Source(plusCredits, () => Terme("ui2_pc_bulle_credits", "Credits · top up"), null, null);
            // Social button shows "F" as its shortcut.
            Source(railDeplier, () => Terme("ui2_pc_bulle_social", "Open social"), null, () => "F");
            Source(railProfil, () => Terme("ui2_pc_bulle_profil", "Profile"), null, null);
            Source(railCourrier, () => Terme("ui2_pc_bulle_courrier", "Mail"), null, null);
            Source(railReglages, () => Terme("ui2_pc_bulle_reglages", "Settings"), null, null);
            Source(railQuitter, () => Terme("ui2_accueil_quitter_jeu", "Quit the game"), null, null);
            // The plate bubble's description is the full pseudo#code.
            Source(plaque, () => Terme("ui2_pc_bulle_profil", "Profile"), PseudoEntier, null);
            Source(railAjouter, () => Terme("ui2_pc_bulle_ajouter", "Add a friend"), null, null);
            Source(railChat, () => Terme("ui2_pc_bulle_chat", "Chat"), null, null);
        }

        /// <summary>La pièce reçoit ses libellés : le titre, la description, le raccourci.</summary>
        static void Source(UI2ButtonStyle piece, Func<string> titre, Func<string> description, Func<string> touche)
        {
            // Pieces without a UI2TooltipSource are skipped.
            var source = piece != null ? piece.GetComponent<UI2TooltipSource>() : null;
            if (source == null) return;
            // All three getters are overwritten, nulls included.
            source.LireLeTitre = titre;
            source.LireLaDescription = description;
            source.LireLaTouche = touche;
        }

        /// <summary>Un terme traduit dans la langue courante, avec repli.</summary>
        static string Terme(string terme, string repli)
        {
            // Resolves in the language current at call time.
            return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
        }

        /// <summary>Le titre de l'onglet : l'accueil, puis le titre de sa section.</summary>
        public static string TitreDeLOnglet(int i)
        {
            // Tab 0 and below is Home.
            if (i <= 0) return Terme("ui2_pc_bulle_accueil", "Home");
            switch (UI2TableDesSections.Sections[i - 1].section)
            {
                case UI2TableDesSections.Section.Creatures:
                    return Terme("ui2_ecrin_titre_creatures", "Creatures");
                case UI2TableDesSections.Section.Collection:
                    return Terme("ui2_ecrin_titre_collection", "Collection");
                case UI2TableDesSections.Section.Passe:
                    return Terme("ui2_ecrin_titre_passe", "Pass");
                case UI2TableDesSections.Section.Defis:
                    return Terme("ui2_ecrin_titre_defis", "Challenges");
                default:
                    // Any section not listed falls through to Shop.
                    return Terme("ui2_ecrin_titre_boutique", "Shop");
            }
        }

        /// <summary>Le raccourci de l'onglet : Échap pour l'accueil, puis le chiffre de la section.</summary>
        public static string ToucheDeLOnglet(int i)
        {
            // Sections show their digit; home shows the Esc label.
            return i > 0
                ? UI2TableDesSections.Sections[i - 1].chiffre.ToString(CultureInfo.InvariantCulture)
                : Terme("ui2_pc_touche_echap", "Esc");
        }

        /// <summary>La ligne de la bulle de l'onglet : ce que la section propose.</summary>
        public static string LigneDeLOnglet(int i)
        {
            // Home has no description line.
            if (i <= 0) return string.Empty;
            var langue = UI2Strings.CurrentLanguageCode();
            var entree = UI2TableDesSections.Sections[i - 1];
            switch (entree.section)
            {
                case UI2TableDesSections.Section.Creatures:
                case UI2TableDesSections.Section.Collection:
                    // Creatures and Collection take their line from UI2EcrinScreen.
                    return UI2EcrinScreen.LigneServie(entree.section, langue);
                case UI2TableDesSections.Section.Passe:
                    // Pass and Challenges use their badge count.
                    return LigneACompte(UI2EcrinScreen.CompteDe(entree.pastille),
                        "ui2_pc_bulle_passe_un", "ui2_pc_bulle_passe_plusieurs", langue);
                case UI2TableDesSections.Section.Defis:
                    return LigneACompte(UI2EcrinScreen.CompteDe(entree.pastille),
                        "ui2_pc_bulle_defis_un", "ui2_pc_bulle_defis_plusieurs", langue);
                default:
                    // Shop line empty once the countdown is zero or negative.
                    int secondes = UI2Boutique.SecondesAvantRenouvellementDe(UI2Boutique.Surface.Vitrine);
                    return secondes <= 0 ? string.Empty
                        : UI2Strings.Format("ui2_pc_bulle_boutique", langue, "Daily offers · changes in {0}",
                            UI2EcrinScreen.DureeCourte(secondes, langue));
            }
        }

        /// <summary>L'étiquette à compte : au singulier pour un, au pluriel au-delà.</summary>
        static string LigneACompte(int compte, string un, string plusieurs, string langue)
        {
            // 0 gives empty, 1 the singular key, 4 the plural key with "4".
            if (compte <= 0) return string.Empty;
            return compte == 1 ? UI2Strings.Resolve(un, langue, "1")
                               : UI2Strings.Format(plusieurs, langue, "{0}", compte.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Les écoutes mises en place : recâbler doublerait chacune.</summary>
        [NonSerialized] bool cable;
        void Cabler()
        {
            // Listeners added twice would fire twice per click.
            if (cable) return;
            cable = true;
            for (int i = 0; i < onglets.Length; i++)
            {
                int indice = i;
                // Each tab opens its own index through a captured copy.
                Lier(onglets[i], () => OuvrirLOnglet(indice));
            }
            // Coins chip opens the sheet; the top-up button recharges.
            Lier(pucePieces, OuvrirLaFeuilleDesSoldes);
            Lier(plusCredits, Recharger);
            // La feuille est fille du chrome hors de l'Écrin : ses cases se câblent ici.
            if (!(Hote is UI2EcrinScreen) && feuilleDesSoldes != null)
                foreach (var ligneDeFeuille in feuilleDesSoldes.lignes)
                    if (ligneDeFeuille != null) Lier(ligneDeFeuille.plus, Recharger);
            // Profile, mail, settings, add and chat open their screens; mail, add and chat open as
            // modals.
            Lier(railProfil, OuvrirLeProfil);
            Lier(plaque, OuvrirLeProfil);
            Lier(railQuitter, ProposerDeQuitterLeJeu);
            Lier(railCourrier, () => Ouvrir("UI2MailboxScreen", true));
            Lier(railReglages, () => Ouvrir("UI2SettingsScreen", false));
            Lier(railAjouter, () => Ouvrir("UI2SocialScreen", true));
            Lier(railChat, () => Ouvrir("UI2SocialScreen", true));

            // Panel, row and card buttons are wired next.
            CablerLeSocial();
        }

        /// <summary>Le clic du bouton de la pièce mène au geste.</summary>
        static void Lier(UI2ButtonStyle piece, UnityEngine.Events.UnityAction geste)
        {
            // Pieces without a Button are skipped.
            var bouton = piece != null ? piece.GetComponent<Button>() : null;
            // AddListener appends, so a second call would double the handler.
            if (bouton != null) bouton.onClick.AddListener(geste);
        }

        /// <summary>Ouvre l'onglet : l'accueil, ou une section ; l'onglet actif ramène à sa racine.</summary>
        public void OuvrirLOnglet(int i)
        {
            var centre = Hote;
            // souspage: the host is a section sub-page; retour: not a sub-page, but it can return
            // home.
            bool souspage = UI2BoucleDesSections.RacineDeLaSousPage(centre) != null;
            bool retour = !souspage && UI2BoucleDesSections.RevientALAccueil(centre);
            // Clicking the active tab: a sub-page goes back to its section root, otherwise home if
            // allowed, otherwise nothing.
            if (i == actif)
            {
                if (souspage)
                {
                    // Une sous-page revient à la racine de sa section.
                    UI2BoucleDesSections.RevenirALaRacine(centre);
                }
                else if (retour)
                {
                    UI2BoucleDesSections.RevenirALAccueil(centre);
                }
                return;
            }
            // Home: return home when possible, otherwise close the top menu if this host is above
            // the bottom of the stack.
            if (i <= 0)
            {
                if (souspage || retour)
                    UI2BoucleDesSections.RevenirALAccueil(centre);
                else if (centre != null && UI2Menus.RangDansLaPile(centre) > 0)
                    UI2Menus.CloseTop();
                return;
            }
            var entree = UI2TableDesSections.Sections[i - 1];
            // A section opens through a UI2EcrinScreen host, otherwise through the section loop.
            if (Hote is UI2EcrinScreen ecrin) ecrin.OuvrirLaSection(entree.section);
            else if (centre != null) UI2BoucleDesSections.Ouvrir(centre, entree);
        }
        /// <summary>
        /// Friend slots on the rail; a click on any one expands the panel.
        /// </summary>
        public UI2ButtonStyle[] railAmis = new UI2ButtonStyle[0];
        /// <summary>
        /// Portraits parallel to railAmis, filled with each friend's creature.
        /// </summary>
        public Image[] railAmisPortraits = new Image[0];

        /// <summary>
        /// Une invitation d'escouade se pose sur la carte : portrait et texte de l'inviteur.
        /// </summary>
        public bool MontrerLInvitation(UI2Escouade.Invitation invitation)
        {
            // Refused when null, without an id, without a card, or when the id just expired.
            if (invitation == null || string.IsNullOrEmpty(invitation.invitation_id)
                || this.invitation == null || string.Equals(invitationEcoulee, invitation.invitation_id, StringComparison.Ordinal)) return false;
            // Same id: the timer and the in-flight flag are kept. New id: the 8 s timer restarts
            // and the flag clears.
            bool neuve = !string.Equals(invitationCourante, invitation.invitation_id, StringComparison.Ordinal);
            invitationCourante = invitation.invitation_id;
            inviteurCourant = invitation.from != null ? invitation.from.solvedex_id : null;
            // A null lobby code marks a squad invitation for RepondreALInvitation.
            codeDeSalon = null;
            if (neuve) { gesteDInvitationEnVol = false; finDeLInvitation = Time.unscaledTime + VieDeLInvitation; }
            // "—" stands in the text when there is no sender.
            var pseudo = invitation.from != null
                ? UI2Handle.Riche(invitation.from.handle, invitation.from.display_name, UI2Clair.Ecrin.TagDuPseudo, invitation.from.anonymized)
                : "—";
            if (invitationTexte != null) invitationTexte.maxVisibleLines = 2;
            Ecrire(invitationTexte, UI2Strings.Format("ui2_pc_invitation", UI2Strings.CurrentLanguageCode(),
                "{0} invites you to their squad", pseudo));
            // La créature de l'inviteur.
            if (invitationPortrait != null && invitation.from != null) UI2Portrait.Poser(invitationPortrait,
                UI2LoadoutsDAutrui.Creature(invitation.from.solvedex_id, invitation.from.display_name, invitation.from.selected_creature),
                railPortraitRepli, Color.white, null);
            // Shows the card and lights the inviter's ring.
            PresenterLaCarte();
            return true;
        }

        /// <summary>
        /// L'invitation à un salon : la même carte, répondue par le code du salon.
        /// </summary>
        public bool MontrerLInvitationDeSalon(UI2Invitations.Invitation salon)
        {
            // Same refusals as MontrerLInvitation, minus the null check on a struct-like argument.
            if (string.IsNullOrEmpty(salon.invitationId) || invitation == null
                || string.Equals(invitationEcoulee, salon.invitationId, StringComparison.Ordinal)) return false;
            bool neuve = !string.Equals(invitationCourante, salon.invitationId, StringComparison.Ordinal);
            invitationCourante = salon.invitationId;
            inviteurCourant = salon.solvedexId;
            // A null code becomes empty, so codeDeSalon is non-null and replies go to
            // RepondreAuSalon.
            codeDeSalon = salon.code ?? string.Empty;
            if (neuve) { gesteDInvitationEnVol = false; finDeLInvitation = Time.unscaledTime + VieDeLInvitation; }
            if (invitationTexte != null) invitationTexte.maxVisibleLines = 2;
            Ecrire(invitationTexte, UI2Strings.Format("ui2_social_invitation_toast", UI2Strings.CurrentLanguageCode(),
                "{0} invites you to their lobby", salon.TexteRiche()));
            // Portrait uses the inviter's creature with a null selection.
            if (invitationPortrait != null) UI2Portrait.Poser(invitationPortrait,
                UI2LoadoutsDAutrui.Creature(salon.solvedexId, salon.displayName, null), railPortraitRepli, Color.white, null);
            PresenterLaCarte();
            return true;
        }

        /// <summary>La carte se montre : ses boutons à la souris, l'aide sur manette.</summary>
        void PresenterLaCarte()
        {
            // Buttons show for non-gamepad users or while in gamepad answer mode; otherwise only
            // the hint shows and the group ignores raycasts.
            bool vousLisezLesGestes = !(appareilForce >= 0 ? appareilForce == (int)UI2Peripherique.Genre.Manette
                                                           : UI2Peripherique.ManetteActive) || enReponseManette;
            Montrer(invitationRejoindre, vousLisezLesGestes);
            Montrer(invitationRefuser, vousLisezLesGestes);
            if (invitationAideManette != null && invitationAideManette.activeSelf != !vousLisezLesGestes)
                invitationAideManette.SetActive(!vousLisezLesGestes);
            // Card activated on every show, repeats included.
            invitation.gameObject.SetActive(true);
            if (groupeDeLInvitation != null)
            {
                // Alpha forced to 1 whatever the group held before.
                groupeDeLInvitation.alpha = 1f;
                groupeDeLInvitation.interactable = vousLisezLesGestes;
                groupeDeLInvitation.blocksRaycasts = vousLisezLesGestes;
            }
            // Ring lit for the new inviter, if the inviter sits on the rail.
            PoserLAnneauDeLInviteur();
        }

        /// <summary>L'invitation retirée.</summary>
        public void RetirerLInvitation()
        {
            // Clears every invitation field except gesteDInvitationEnVol and invitationEcoulee.
            invitationCourante = null;
            inviteurCourant = null;
            finDeLInvitation = -1f;
            codeDeSalon = null;
            // Card hidden only if shown.
            if (invitation != null && invitation.gameObject.activeSelf) invitation.gameObject.SetActive(false);
            // Leaves gamepad mode and restores the saved focus.
            QuitterLaReponseManette();
            // All rings go dark now that inviteurCourant is null.
            PoserLAnneauDeLInviteur();
        }

        /// <summary>L'anneau s'allume autour de l'ami du rail qui a invité.</summary>
        void PoserLAnneauDeLInviteur()
        {
            // One ring per rail slot.
            for (int i = 0; i < railAmisAnneaux.Length; i++)
            {
                bool voulu = false;
                // No inviter lights nothing; otherwise only the matching slot lights.
                if (!string.IsNullOrEmpty(inviteurCourant) && i < railAmisComptes.Length)
                    voulu = string.Equals(railAmisComptes[i], inviteurCourant, StringComparison.Ordinal);
                if (railAmisAnneaux[i] != null && railAmisAnneaux[i].activeSelf != voulu) railAmisAnneaux[i].SetActive(voulu);
            }
        }

        /// <summary>Accepter ou Décliner : le service tranche, la carte se retire à sa réponse.</summary>
        public void RepondreALInvitation(bool accepter)
        {
            // A reply already in flight or no invitation: ignored.
            if (gesteDInvitationEnVol || string.IsNullOrEmpty(invitationCourante)) return;
            // Lobby invitations are answered by code instead of through the backend.
            if (codeDeSalon != null) { RepondreAuSalon(accepter); return; }
            var service = UI2BackendClient.Courant;
            var hote = colonneDesToasts;
            // No backend: announces the unreachable reason and leaves the card up.
            if (service == null)
            {
                UI2Bandeau.AnnoncerLaRaison("backend_unreachable", hote);
                return;
            }
            // Blocks further presses until the reply arrives.
            gesteDInvitationEnVol = true;
            // The id and session generation are captured so a late reply after a session change,
            // or after destruction, is ignored.
            string identifiant = invitationCourante;
            int generation = UI2Stubs.GenerationDeSession;
            System.Action<UI2VerdictSocial> reponse = verdict =>
            {
                // Stale or destroyed: the flag is left as is.
                if (generation != UI2Stubs.GenerationDeSession || this == null) return;
                gesteDInvitationEnVol = false;
                // The verdict is announced in the toast column.
                UI2EscouadeActions.Verdict(verdict, hote);
                // L'invitation expirée ou introuvable se retire aussi.
                if ((verdict.Reussi || verdict.Raison == "party_invitation_expired" || verdict.Raison == "party_invitation_not_found")
                    && string.Equals(invitationCourante, identifiant, StringComparison.Ordinal))
                    RetirerLInvitation();
            };
            // Accept or ignore, with the same callback.
            if (accepter)
                service.AccepterInvitationEscouade(identifiant, reponse);
            else
                service.IgnorerInvitationEscouade(identifiant, reponse);
        }

        /// <summary>La réponse à une invitation de salon : rejoindre par le code, puis retirer l'invitation.</summary>
        void RepondreAuSalon(bool accepter)
        {
            // Captured before RetirerLInvitation clears it.
            string identifiant = invitationCourante;
            // Accepting joins by code first; if the bridge refuses, its reason is announced and
            // the invitation stays.
            if (accepter && !UI2GameBridge.DemanderARejoindreParCode(codeDeSalon, out string raison))
            {
                UI2Bandeau.AnnoncerLaRaison(raison, colonneDesToasts);
                return;
            }
            var service = UI2BackendClient.Courant;
            // Removal is sent without waiting (null callback), noted locally, and the card is
            // removed; declining goes straight here.
            if (service != null) service.RetirerUneInvitation(identifiant, null);
            UI2Invitations.NoterLeRetrait(identifiant);
            RetirerLInvitation();
        }
        void CablerLeSocial()
        {
            // The rail button and every rail friend slot expand by click.
            Lier(railDeplier, () => Deplier(false));
            for (int i = 0; i < railAmis.Length; i++)
                Lier(railAmis[i], () => Deplier(false));
            // Only this panel button restores focus on collapse.
            Lier(deplieReplier, () => Replier());
            // Each button below collapses dry, then opens its screen.
            Lier(depliePortrait, () => { Replier(false, true); Ouvrir("UI2PageDuProfil", false); });
            Lier(deplieCourrier, () => { Replier(false, true); Ouvrir("UI2MailboxScreen", true); });
            Lier(deplieReglages, () => { Replier(false, true); Ouvrir("UI2SettingsScreen", false); });
            Lier(deplieEtAutres, () => { Replier(false, true); Ouvrir("UI2SocialScreen", true); });
            // Sets the social screen's next tab to "add" before opening it.
            Lier(deplieAjouter, () => { Replier(false, true); UI2SocialScreen.ProchainOnglet = "add"; Ouvrir("UI2SocialScreen", true); });
            Lier(deplieChat, () => { Replier(false, true); Ouvrir("UI2SocialScreen", true); });
            // Un ami en ligne s'invite d'un clic sur sa ligne.
            for (int i = 0; i < lignesEnLigne.Length; i++)
            {
                var ligne = lignesEnLigne[i];
                // The row is captured through a per-iteration local.
                if (ligne != null) Lier(ligne.bouton, () => InviterDepuisLeDeplie(ligne));
            }
            // Card buttons answer the current invitation.
            Lier(invitationRejoindre, () => RepondreALInvitation(true));
            Lier(invitationRefuser, () => RepondreALInvitation(false));
        }

        /// <summary>L'invitation d'un ami : par l'Écrin s'il est l'hôte, sinon par l'écran social.</summary>
        void InviterDepuisLeDeplie(UI2LigneDAmiDeLEcrin ligne)
        {
            // A UI2EcrinScreen host handles the invite itself.
            if (Hote is UI2EcrinScreen ecrin)
            {
                ecrin.InviterLAmi(ligne);
                return;
            }
            // Otherwise the social screen opens on the friends tab, flagged for a squad invite.
            UI2SocialScreen.ProchaineInvitationDEscouade = true;
            UI2SocialScreen.ProchainOnglet = "friends";
            Ouvrir("UI2SocialScreen", true);
        }

        /// <summary>La colonne des toasts du chrome qui porte l'élément, sinon l'élément lui-même.</summary>
        public static RectTransform ColonneDesToastsDe(RectTransform wrapper)
        {
            // Finds the owning chrome through UI2RelaisDeChrome.
            var chrome = UI2RelaisDeChrome.ChromeDe(wrapper);
            // Falls back to the element itself when no chrome or column is found.
            if (chrome == null || chrome.colonneDesToasts == null) return wrapper;
            return chrome.colonneDesToasts;
        }

        /// <summary>
        /// La feuille des soldes : celle de l'Écrin s'il est l'hôte, sinon celle du chrome.
        /// </summary>
        public void OuvrirLaFeuilleDesSoldes()
        {
            // A UI2EcrinScreen host shows its own balances.
            var ecran = Hote as UI2EcrinScreen;
            if (ecran != null) { ecran.VoirLesSoldes(); return; }
            if (feuilleDesSoldes == null) return;
            // Sheet repainted before activation and its alpha forced to 1.
            feuilleDesSoldes.Poser();
            feuilleDesSoldes.gameObject.SetActive(true);
            if (feuilleDesSoldes.groupe != null) feuilleDesSoldes.groupe.alpha = 1f;
        }
        public void FermerLaFeuille()
        {
            // Same host routing as opening.
            var ecran = Hote as UI2EcrinScreen;
            if (ecran != null) { ecran.FermerLaFeuille(); return; }
            // Already closed: nothing to stop.
            if (feuilleDesSoldes == null || !feuilleDesSoldes.gameObject.activeSelf) return;
            feuilleDesSoldes.Arreter();
            feuilleDesSoldes.gameObject.SetActive(false);
        }
        public void Recharger()
        {
            // A UI2EcrinScreen host handles top-up itself.
            var ecran = Hote as UI2EcrinScreen;
            if (ecran != null) { ecran.Recharger(); return; }
            // The chrome's own sheet closes before the top-up opens.
            FermerLaFeuille();
            UI2Recharge.Ouvrir();
        }

        /// <summary>Ouvre un écran depuis le chrome, en modale ou non.</summary>
        void Ouvrir(string ecran, bool modale)
        {
            // Unknown or empty screen names are logged and ignored.
            if (string.IsNullOrEmpty(ecran) || !UI2Menus.Has(ecran))
            {
                Debug.LogWarning(Tag + " CIBLE_ABSENTE vers=" + (ecran ?? "(vide)"), this);
                return;
            }
            // Modal screens go through OpenModal.
            if (modale) UI2Menus.OpenModal(ecran);
            else UI2Menus.Open(ecran);
        }

        /// <summary>
        /// Un toast : dans la colonne du chrome, sinon chez l'hôte.
        /// </summary>
        public bool Poster(UI2Toast.Type type, string titre, string texte = null)
            => UI2Toasts.Montrer(type, titre, texte,
                colonneDesToasts != null ? colonneDesToasts : (Hote != null ? Hote.HoteDesToasts : null));

        /// <summary>
        /// Indexed by the tier index from UI2PaliersDuClasse.Indice.
        /// </summary>
        public Sprite[] emblemesPetits = new Sprite[0];
        /// <summary>
        /// Tab buttons; the length sets the tab count used throughout.
        /// </summary>
        public UI2ButtonStyle[] onglets = new UI2ButtonStyle[0];
        /// <summary>
        /// Tab words; measured for widths and restyled by ChangerLActif.
        /// </summary>
        public TextMeshProUGUI[] mots = new TextMeshProUGUI[0];
        public RectTransform[] icones = new RectTransform[0];
        /// <summary>
        /// Drop under each tab; only the active one is shown.
        /// </summary>
        public GameObject[] gouttes = new GameObject[0];
        /// <summary>
        /// Index 0 is home and never painted.
        /// </summary>
        public GameObject[] pastilles = new GameObject[0];
        public TextMeshProUGUI[] pastillesTexte = new TextMeshProUGUI[0];
        /// <summary>
        /// Info points per tab, index 0 unused.
        /// </summary>
        public UI2PointDInformation[] points = new UI2PointDInformation[0];
        /// <summary>
        /// Hover glows per tab, reset to rest in OnDisable.
        /// </summary>
        public UI2EntreeVivante[] lueurs = new UI2EntreeVivante[0];
        /// <summary>
        /// Squad portrait slots on the rail, with railPlacesCreux as their parallel hollows.
        /// </summary>
        public Image[] railPlaces = new Image[0];
        public GameObject[] railPlacesCreux = new GameObject[0];
        /// <summary>
        /// Last device kind painted; -1 forces the next PoserLesGlyphes to run.
        /// </summary>
        [NonSerialized] int appareilPose = -1;
        /// <summary>
        /// Forced device kind as an int, -1 to follow detection; read by PoserLesGlyphes and
        /// PresenterLaCarte.
        /// </summary>
        [NonSerialized] public int appareilForce = -1;
        /// <summary>
        /// Rail friend list rebuilt on every rail repaint.
        /// </summary>
        readonly System.Collections.Generic.List<UI2Amis.Ami> amisDuRail = new System.Collections.Generic.List<UI2Amis.Ami>(8);
    }
}
