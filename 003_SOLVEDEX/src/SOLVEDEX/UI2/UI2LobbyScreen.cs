using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Skeleton;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le lobby, navigateur sur l'axe <see cref="UI2LobbySession"/>. Les trois
    /// dispositions partagent le même écran.
    /// </summary>
    public sealed class UI2LobbyScreen : UI2HubScreen
    {
        /// <summary>
        /// Les trois noms canoniques du catalogue, un par disposition.
        /// </summary>
        public const string CatalogNameFfa = "UI2LobbyScreen";
        /// <inheritdoc cref="CatalogNameFfa"/>
        public const string CatalogNameDuos = "UI2LobbyDuosScreen";
        /// <inheritdoc cref="CatalogNameFfa"/>
        public const string CatalogNameTrios = "UI2LobbyTriosScreen";

        /// <summary>L'étiquette des journaux de départ du salon.</summary>
        public const string LeaveTag = "UI2_LOBBY_QUITTE";

        /// <summary>
        /// The serialized fields below are set on the prefab. Any of them may be left empty, and
        /// each paint step checks for null before using it.
        /// </summary>
        public TextMeshProUGUI titre;
        public TextMeshProUGUI codeValeur;
        public TextMeshProUGUI codeEtiquette;
        public UI2ButtonStyle boutonCopier;
        public UI2ButtonStyle boutonReglages;
        public TextMeshProUGUI reglagesRaison;
        public TextMeshProUGUI notice;
        public RectTransform tuilesConteneur;
        public UI2Tooltip infobulle;
        public Image embleme;
        public TextMeshProUGUI modeNom;
        public TextMeshProUGUI modeResume;
        public TextMeshProUGUI areneNom;
        public Image areneVignette;
        public TextMeshProUGUI objectifValeur;
        public TextMeshProUGUI rotationValeur;
        public UI2ButtonStyle boutonInviterAmis;
        public UI2ButtonStyle boutonStart;
        public Image plaqueStart;
        public TextMeshProUGUI startRaison;
        public UI2ButtonStyle promptPret;
        public RectTransform chatConteneur;
        public TextMeshProUGUI chatEtatVide;
        public GameObject chatPanneau;
        public UI2IconeChatSalon chatIcone;
        public RectTransform siegesConteneur;
        public bool clair;

        /// <summary>
        /// This is the settings refusal reason from the last paint of the settings entry. It stays
        /// null until that first paint, and SuivreLeRole does nothing while it is null.
        /// </summary>
        private string refusDesReglagesPeint;

        /// <summary>Remplace la lecture de la session pour décider de la situation du départ.</summary>
        [NonSerialized]
        public Func<Depart> situationEnLigne;

        /// <summary>Le nom d'écran d'une disposition, nommée comme dans le catalogue.</summary>
        public static string NomDEcran(string disposition)
        {
            // The catalogue names "duos" and "trios" match here with ordinal case. Any other
            // value, including null, falls back to the free-for-all screen.
            switch (disposition)
            {
                case "duos": return CatalogNameDuos;
                case "trios": return CatalogNameTrios;
                default: return CatalogNameFfa;
            }
        }

        /// <summary>Emplacement Resources d'un prefab de lobby, par disposition.</summary>
        public static string PrefabResourcePath(string disposition)
        {
            return "UI2/Prefabs/" + NomDEcran(disposition);
        }

        /// <summary>Le salon survit à la navigation.</summary>
        public override bool SurvitALaNavigation { get { return true; } }

        /// <summary>
        /// These lists are filled by WireButtons and reused across paints, so the same list
        /// instances survive re-wiring.
        /// </summary>
        private readonly List<UI2SeatCard> cartes = new List<UI2SeatCard>();
        private readonly List<UI2ModifierTile> tuiles = new List<UI2ModifierTile>();
        private readonly List<GameObject> lignesDeChat = new List<GameObject>();

        /// <summary>
        /// A value of -1 means no width cap is set. TenirLaNoticeEntreLancerEtPret returns early
        /// unless PoserPretAupresDeLancer has set a positive width for this paint.
        /// </summary>
        [NonSerialized]
        private float largeurMaxDeLaNotice = -1f;
        /// <summary>
        /// This holds the notice's designed font size, captured on first use. It is restored on
        /// every paint, so repeated shrinking never compounds.
        /// </summary>
        [NonSerialized]
        private float corpsDeLaNotice = -1f;

        /// <summary>Les cases de siège collectées.</summary>
        public IList<UI2SeatCard> Cartes { get { return cartes; } }
        /// <summary>Les tuiles de modificateur collectées.</summary>
        public IList<UI2ModifierTile> Tuiles { get { return tuiles; } }

        public string disposition = "ffa";
        public UI2ButtonStyle[] boutonsJoin = new UI2ButtonStyle[0];
        public TextMeshProUGUI[] rubansEquipe = new TextMeshProUGUI[0];
        public string reglagesScreenName2 = "UI2LobbySettingsScreen";
        public string socialScreenName2 = "UI2SocialScreen";
        public Color[] teintesDEquipe = new Color[0];
        public Color[] teintesDeJoueur = new Color[0];

        protected override void WireButtons()
        {
            // Tiles and cards are collected only after the base wiring. Each of them gets its own
            // listeners.
            base.WireButtons();
            Cliquer(boutonCopier, CopierLeCode);
            WireOpenModal(boutonReglages, reglagesScreenName2);
            WireOpenModal(boutonInviterAmis, socialScreenName);
            Cliquer(boutonStart, Lancer);
            Cliquer(promptPret, BasculerPret);
            CollecterLesTuiles();
            CollecterLesCartes();
            for (int index = 0; index < boutonsJoin.Length; index++)
            {
                // The index is copied so that each lambda keeps its own team number instead of the
                // loop variable's final value.
                int equipe = index;
                Cliquer(boutonsJoin[index], () => RejoindreLEquipe(equipe));
            }
        }

        /// <summary>Déclare un bouton au style ; un style absent ne casse rien.</summary>
        private void Cliquer(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            // A missing style is passed to Lier as a null button.
            Lier(style != null ? style.GetComponent<Button>() : null, action);
        }

        private void CollecterLesTuiles()
        {
            tuiles.Clear();
            if (tuilesConteneur == null) return;
            // The collection includes inactive children, so hidden tiles are still wired and
            // painted.
            tuilesConteneur.GetComponentsInChildren(true, tuiles);
            for (int index = 0; index < tuiles.Count; index++)
            {
                var tuile = tuiles[index];
                if (tuile == null) continue;
                // Every tile shares the screen's single tooltip.
                if (tuile.source != null) tuile.source.infobulle = infobulle;
                Button bouton = tuile.bouton != null ? tuile.bouton.GetComponent<Button>() : null;
                if (bouton != null)
                {
                    // Listeners are cleared first so that wiring again does not stack duplicate
                    // handlers on the same button.
                    bouton.onClick.RemoveAllListeners();
                    bouton.onClick.AddListener(() => OpenScreenAsModal(reglagesScreenName2));
                }
            }
        }

        private void CollecterLesCartes()
        {
            cartes.Clear();
            if (siegesConteneur == null) return;
            // This also includes inactive children, so every seat card is wired even when hidden.
            siegesConteneur.GetComponentsInChildren(true, cartes);
            for (int index = 0; index < cartes.Count; index++)
            {
                UI2SeatCard carte = cartes[index];
                if (carte == null) continue;
                // The slot is copied for the closures. Clicks act on the slot the card had at
                // wiring time.
                int slot = carte.slot;
                Recabler(carte.bouton, () => ToucherLeSiege(slot));
                Recabler(carte.boutonInviter, () =>
                {
                    // The invite button asks the social screen to open on its friends tab before
                    // it opens.
                    UI2SocialScreen.ProchainOnglet = "friends";
                    OpenScreenAsModal(socialScreenName2);
                });
                Recabler(carte.boutonAjouterBot, () => AjouterUnBot(slot));
            }
        }

        private static void Recabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            Button bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton != null)
            {
                // Clearing first keeps exactly one handler per button, however often the cards are
                // re-collected.
                bouton.onClick.RemoveAllListeners();
                bouton.onClick.AddListener(action);
            }
        }

        protected override void ApplyCapabilities()
        {
            base.ApplyCapabilities();
            ApplyEntry(boutonInviterAmis, "social", socialScreenName, false);
        }

        /// <summary>
        /// L'ordre de focus : Lancer pour l'hôte, le prêt, son propre siège, les équipes,
        /// l'invitation, les actions des sièges vides, les réglages puis le retour.
        /// </summary>
        protected override UnityEngine.UI.Selectable[] OrdreDeFocus()
        {
            List<UnityEngine.UI.Selectable> ordre = new List<UnityEngine.UI.Selectable>();
            // Only the host gets the start button in the focus order.
            if (UI2LobbySession.JeSuisHote) Ajouter(ordre, boutonStart);
            Ajouter(ordre, promptPret);
            int monSiege = UI2LobbySession.MonSiege();
            for (int index = 0; index < cartes.Count; index++)
                if (cartes[index] != null && cartes[index].slot == monSiege) Ajouter(ordre, cartes[index].bouton);
            for (int index = 0; index < boutonsJoin.Length; index++) Ajouter(ordre, boutonsJoin[index]);
            Ajouter(ordre, boutonInviterAmis);
            for (int index = 0; index < cartes.Count; index++)
            {
                // Seat action buttons are offered only on empty seats.
                if (cartes[index] == null || !cartes[index].EstVide) continue;
                AjouterSiVivant(ordre, cartes[index].boutonInviter);
                AjouterSiVivant(ordre, cartes[index].boutonAjouterBot);
            }
            Ajouter(ordre, boutonReglages);
            Ajouter(ordre, promptRetour);
            return ordre.ToArray();
        }

        private static void AjouterSiVivant(List<UnityEngine.UI.Selectable> ordre, UI2ButtonStyle style)
        {
            // Inactive buttons stay out of the order, so focus never lands on a hidden button.
            if (style != null && style.gameObject.activeInHierarchy) Ajouter(ordre, style);
        }

        private static void Ajouter(List<UnityEngine.UI.Selectable> ordre, UI2ButtonStyle style)
        {
            UnityEngine.UI.Selectable s = style != null ? style.GetComponent<UnityEngine.UI.Selectable>() : null;
            // Styles without a Selectable component are skipped silently.
            if (s != null) ordre.Add(s);
        }

        protected override void ApplyData()
        {
            // L'écran impose sa disposition à la session, au lieu d'afficher les
            // réglages de la précédente.
            if (!string.Equals(UI2LobbySession.Disposition, disposition, StringComparison.Ordinal))
            {
                // The session is realigned before anything reads it, so every later step paints
                // this screen's layout.
                UI2LobbySession.AlignerLaDisposition(disposition);
            }

            // The language is read once, so every part of a single paint uses the same one.
            string langue = UI2Strings.CurrentLanguageCode();
            AppliquerLeTitre(langue);
            AppliquerLesTuiles(langue);
            AppliquerLaColonne(langue);
            AppliquerLesSieges(langue);
            AppliquerLeChat();
            AppliquerLaPorteDeLancement(langue);
            // The re-alignment of newly created children runs last, after the chat lines have been
            // created.
            RealignerLesEnfantsNes();
        }

        /// <summary>
        /// Affiche le code de partie. Public pour qu'une épreuve y donne des codes connus.
        /// </summary>
        public void AfficherLeCode(string code, string langue)
        {
            // An empty or null code shows a dash, and the copy button is disabled because there is
            // nothing to copy.
            string valeur = string.IsNullOrEmpty(code) ? "—" : code;
            // With a separate label the value stands alone. Otherwise the label and the code are
            // formatted into one text, and the current text is passed as a fallback.
            if (codeEtiquette != null)
            {
                SetText(codeValeur, valeur);
            }
            else
            {
                SetText(codeValeur, UI2Strings.Format("ui2_lobby_code", langue,
                    codeValeur != null ? codeValeur.text : null, valeur));
            }
            if (boutonCopier != null) boutonCopier.SetUsable(!string.IsNullOrEmpty(code));
        }

        private void AppliquerLeTitre(string langue)
        {
            SetText(titre, UI2Strings.Format("ui2_lobby_titre", langue, titre != null ? titre.text : null,
                UI2Strings.Resolve(UI2ModesScreen.TermeDuMode(UI2LobbySession.Disposition), langue, string.Empty)));
            AfficherLeCode(UI2LobbySession.Code, langue);

            AppliquerLEntreeDesReglages();

            if (notice != null)
            {
                // Consuming the notice clears it in the session, so a given reason shows on one
                // paint only.
                string raison = UI2LobbySession.ConsommerLaNotice();
                bool avec = !string.IsNullOrEmpty(raison);
                notice.gameObject.SetActive(avec);
                if (avec) notice.text = UI2Strings.Resolve(raison, langue, notice.text);
            }
        }

        private void AppliquerLEntreeDesReglages()
        {
            // This is the capability reason. A local refusal from the session replaces it below.
            string raison = ApplyEntry(boutonReglages, "custom_lobby", reglagesScreenName2, false);
            string refusedLocally = UI2LobbySession.RaisonDeRefusDesReglages();
            // Le refus peint est retenu : SuivreLeRole ne repeint l'entrée qu'à son changement.
            refusDesReglagesPeint = refusedLocally;
            // This expects the session to return an empty string, not null, when nothing is
            // refused.
            if (refusedLocally.Length > 0)
            {
                raison = refusedLocally;
                if (boutonReglages != null) boutonReglages.SetUsable(false);
            }
            if (reglagesRaison != null)
            {
                // The reason line is shown only when there is a reason. Its text is then rewritten
                // by ReasonText.
                reglagesRaison.gameObject.SetActive(raison.Length > 0);
                if (raison.Length > 0) reglagesRaison.text = UI2Capabilities.ReasonText(raison);
            }
        }

        /// <summary>
        /// Suit le rôle du joueur : l'entrée des réglages n'est repeinte que si le refus
        /// de la session a changé depuis le dernier repeint.
        /// </summary>
        public void SuivreLeRole()
        {
            // The entry is repainted only when the session's refusal differs from the painted one,
            // compared with ordinal case.
            if (refusDesReglagesPeint == null
                || string.Equals(refusDesReglagesPeint, UI2LobbySession.RaisonDeRefusDesReglages(), StringComparison.Ordinal)) return;
            AppliquerLEntreeDesReglages();
        }

        private void AppliquerLesTuiles(string langue)
        {
            // The tile container is hidden on every paint, but the tile values below are still
            // kept up to date.
            if (tuilesConteneur != null && tuilesConteneur.gameObject.activeSelf)
                tuilesConteneur.gameObject.SetActive(false);
            for (int index = 0; index < tuiles.Count; index++)
            {
                var tuile = tuiles[index];
                if (tuile == null) continue;
                // An unknown key gives an empty value, as ValeurDuModificateur does below.
                tuile.PoserLaValeur(ValeurDuModificateur(tuile.cle, langue));
                // Seule la fiche du mode est mise en avant.
                tuile.SetMisEnAvant(tuile.cle == "mode");
            }
        }

        /// <summary>
        /// La valeur à poser sur une fiche de modificateur ; une clé inconnue donne
        /// une chaîne vide.
        /// </summary>
        public string ValeurDuModificateur(string cle, string langue)
        {
            switch (cle)
            {
                case "mode":
                    // The lexicon key is built from the session layout. For example, "duos" gives
                    // "ui2_mode_duos_format".
                    return UI2Strings.Resolve("ui2_mode_" + UI2LobbySession.Disposition + "_format", langue, string.Empty);
                case "objectif":
                    // Culture invariante : pas de séparateur de milliers.
                    return UI2Strings.Format("ui2_lobby_objectif_valeur", langue, string.Empty,
                        UI2LobbySession.Objectif.ToString(System.Globalization.CultureInfo.InvariantCulture));
                case "pouvoirs":
                    return UI2Strings.Resolve(TermeDeFrequence(UI2LobbySession.FrequenceDesPouvoirs), langue, string.Empty);
                case "tir_allie":
                    return UI2Strings.Resolve(UI2LobbySession.TirAllie ? "ui2_lobby_actif" : "ui2_lobby_inactif", langue, string.Empty);
                case "arenes":
                    return UI2Strings.Format("ui2_lobby_rotation_valeur", langue, string.Empty,
                        ArenesDuTirageEnLigne().ToString(System.Globalization.CultureInfo.InvariantCulture));
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Combien d'arènes la rotation en ligne tire : celles du catalogue publié dont
        /// la scène n'a pas d'éléments mobiles non répliqués ; 0 sans catalogue.
        /// </summary>
        public static int ArenesDuTirageEnLigne()
        {
            IReadOnlyList<CarteDuCatalogue> cartes;
            string raison;
            // When the catalogue cannot be loaded, the count is 0. The reason is read and then
            // dropped.
            if (!OnlineRandomMapCatalog.TryLoadCartes(out cartes, out raison)) return 0;

            int comptees = 0;
            foreach (CarteDuCatalogue carte in OnlineRandomMapPolicy.RotationSortedById(cartes))
                if (!OnlineRandomMapPolicy.HasUnreplicatedMovingElements(carte.CheminDeScene)) comptees++;
            return comptees;
        }

        /// <summary>La ligne du lexique qui nomme un cran de fréquence des pouvoirs, normal lorsque l'échelle ne le connaît pas.</summary>
        public static string TermeDeFrequence(int frequence)
        {
            // The scale has three steps: 0 is rare and 2 is frequent. Step 1 and any unknown value
            // read as normal.
            switch (frequence)
            {
                case 0: return "ui2_lobby_pouvoirs_rare";
                case 2: return "ui2_lobby_pouvoirs_frequent";
                default: return "ui2_lobby_pouvoirs_normal";
            }
        }

        private void AppliquerLaColonne(string langue)
        {
            bool enEquipes = UI2LobbySession.EnEquipes;
            SetText(modeNom, UI2Strings.Resolve(enEquipes ? "ui2_lobby_mode_survie" : "ui2_lobby_mode_deathmatch", langue,
                modeNom != null ? modeNom.text : null));
            SetText(modeResume, UI2Strings.Resolve(enEquipes ? "ui2_lobby_mode_survie_resume" : "ui2_lobby_mode_deathmatch_resume", langue,
                modeResume != null ? modeResume.text : null));

            // L'aperçu du tirage : une seule arène est nommée, plusieurs se disent aléatoires.
            IList<string> arenes = UI2LobbySession.Arenes;
            // arenes[0] is read only when the list holds exactly one entry. An empty list shows a
            // dash instead.
            bool unSeulLieu = arenes.Count == 1;
            SetText(areneNom, unSeulLieu
                ? UI2Stubs.NomDArene(arenes[0])
                : (arenes.Count == 0 ? "—" : UI2Strings.Resolve("ui2_lobby_arene_aleatoire", langue,
                    areneNom != null ? areneNom.text : null)));
            if (areneVignette != null)
            {
                PoserLaVignetteDeLaRotation();
                // The thumbnail is hidden when there is no sprite or no arena in the draw.
                areneVignette.enabled = areneVignette.sprite != null && arenes.Count > 0;
                // With several arenas, outside clear mode, the thumbnail is dimmed to 45% opacity
                // to show that the arena is drawn at random.
                areneVignette.color = unSeulLieu || clair ? Color.white : new Color(1f, 1f, 1f, 0.45f);
            }
            SetText(objectifValeur, enEquipes
                ? UI2Strings.Resolve("ui2_lobby_objectif_survie", langue, objectifValeur != null ? objectifValeur.text : null)
                : UI2Strings.Format("ui2_lobby_objectif_valeur", langue, objectifValeur != null ? objectifValeur.text : null,
                    UI2LobbySession.Objectif.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The rotation count reloads the catalogue on every paint.
            SetText(rotationValeur, UI2Strings.Format("ui2_lobby_rotation_valeur", langue,
                rotationValeur != null ? rotationValeur.text : null,
                ArenesDuTirageEnLigne().ToString(System.Globalization.CultureInfo.InvariantCulture)));

            // L'emblème ne se montre que si un sprite y est posé.
            if (embleme != null) embleme.enabled = embleme.sprite != null;
        }

        private bool vignetteDeLaRotationResolue;
        private Sprite vignetteDeLaRotation;

        /// <summary>
        /// Pose sur la colonne la vignette de la rotation, résolue une fois en jeu ; le
        /// cadre parent se réajuste quand la vignette change.
        /// </summary>
        private void PoserLaVignetteDeLaRotation()
        {
            if (!vignetteDeLaRotationResolue)
            {
                vignetteDeLaRotation = VignetteDeLaRotation();
                // Outside play mode the result is final. In play mode a null result is not
                // remembered, so a LevelManager that appears later is picked up on the next paint.
                vignetteDeLaRotationResolue = vignetteDeLaRotation != null || !Application.isPlaying;
            }
            var vignette = vignetteDeLaRotation;
            // When the sprite has not changed, the parent frame is not refitted.
            if (areneVignette.sprite == vignette) return;
            areneVignette.sprite = vignette;

            var cadre = areneVignette.GetComponentInParent<UI2RemplirLeCadre>();
            if (cadre != null) cadre.Appliquer();
        }

        /// <summary>
        /// La vignette de l'arène de la rotation au plus bas id ; nulle hors du jeu ou
        /// sans gestionnaire de niveaux.
        /// </summary>
        public static Sprite VignetteDeLaRotation()
        {
            if (!Application.isPlaying) return null;
            // The singleton is preferred. Otherwise the scene is searched for a LevelManager.
            LevelManager niveaux = Singleton<LevelManager>.InstanceExists ? Singleton<LevelManager>.Instance : UnityEngine.Object.FindFirstObjectByType<LevelManager>();
            return niveaux != null ? PremiereVignetteDeLaRotation(niveaux.levelAssets) : null;
        }

        /// <summary>
        /// La vignette de l'arène de plus bas <c>id</c> parmi celles de la rotation ;
        /// les niveaux sans mapSprite ou hors rotation sont ignorés.
        /// </summary>
        private static Sprite PremiereVignetteDeLaRotation(IList<LevelAsset> niveaux)
        {
            if (niveaux == null) return null;
            Sprite meilleure = null;
            // The search starts at int.MaxValue, so any rotation id wins the first comparison. On
            // equal ids, the first level found is kept.
            int meilleurId = int.MaxValue;
            for (int index = 0; index < niveaux.Count; index++)
            {
                LevelAsset niveau = niveaux[index];
                if (niveau == null || niveau.mapSprite == null) continue;
                CarteDuCatalogue carte = OnlineRandomMapCatalog.FindCarteByScenePath(niveau.path);
                // Levels whose scene is missing from the catalogue, or that are not in the
                // rotation, are skipped.
                if (carte != null && carte.Rotation && carte.Id < meilleurId)
                {
                    meilleurId = carte.Id;
                    meilleure = niveau.mapSprite;
                }
            }
            return meilleure;
        }

        private void AppliquerLesSieges(string langue)
        {
            UI2Palette p = UI2Palette.Current;
            bool enEquipes = UI2LobbySession.EnEquipes;
            bool hote = UI2LobbySession.JeSuisHote;
            for (int index = 0; index < cartes.Count; index++)
            {
                UI2SeatCard carte = cartes[index];
                if (carte == null) continue;
                // SiegeAt is read for every card, including cards of seats that may not really
                // exist.
                UI2LobbySession.Siege siege = UI2LobbySession.SiegeAt(carte.slot);
                // En mode clair, les teintes saisies sur l'écran priment ; sinon l'équipe
                // prend son jeton de palette et le joueur sa couleur propre.
                Color teinte;
                if (clair && enEquipes && teintesDEquipe.Length != 0)
                    teinte = teintesDEquipe[Mathf.Abs(siege.equipe) % teintesDEquipe.Length];
                else if (clair && !enEquipes && teintesDeJoueur.Length != 0)
                    teinte = teintesDeJoueur[Mathf.Abs(carte.slot) % teintesDeJoueur.Length];
                else if (enEquipes)
                {
                    // A token missing from the palette falls back to white.
                    if (!p.TryGetToken(UI2LobbySession.TokenDEquipe(siege.equipe, true), out teinte))
                    {
                        teinte = Color.white;
                    }
                }
                else
                {
                    teinte = CouleurDeJoueur(carte.slot, p);
                }
                // The empty state is read before Appliquer changes it, so a seat that just filled
                // can be detected.
                bool etaitVide = carte.EstVide;
                // Only team mode passes the tint to the card. Otherwise the card receives white.
                carte.Appliquer(siege, enEquipes ? teinte : Color.white, hote, langue);
                // Hors équipes et hors mode clair, la pastille porte la couleur du joueur.
                if (!enEquipes && !clair && carte.pastille != null) carte.pastille.color = teinte;
                // En mode clair, un siège qui se remplit reçoit une petite animation.
                if (clair && etaitVide && !carte.EstVide)
                    UI2Motion.Popper((RectTransform)carte.transform, gameObject);
            }

            // On ne rejoint pas sa propre équipe, ni une équipe déjà pleine.
            for (int index = 0; index < boutonsJoin.Length; index++)
            {
                // The button is enabled only for a team other than the player's own and one that
                // is not full.
                bool possible = UI2LobbySession.MonEquipe() != index
                    && !UI2LobbySession.LEquipeEstPleine(index);
                if (boutonsJoin[index] != null) boutonsJoin[index].SetUsable(possible);
            }

            for (int index = 0; index < rubansEquipe.Length; index++)
            {
                if (rubansEquipe[index] != null)
                {
                    // The current ribbon text is the fallback when the team term does not resolve.
                    rubansEquipe[index].text = UI2Strings.Resolve(UI2LobbySession.TermeDEquipe(index), langue,
                        rubansEquipe[index].text);
                }
            }
        }

        /// <summary>
        /// La teinte propre d'un joueur selon son siège, six couleurs en boucle.
        /// </summary>
        public static Color CouleurDeJoueur(int slot, UI2Palette p)
        {
            // The colours cycle every six seats. For example, slot 7 gets teamCoralVif. A negative
            // slot gives a negative remainder and lands on the default.
            switch (slot % 6)
            {
                case 0: return p.tierS;
                case 1: return p.teamCoralVif;
                case 2: return p.teamTealVif;
                case 3: return p.teamFernVif;
                case 4: return p.parchmentHi;
                default: return p.statusOnline;
            }
        }

        /// <summary>Le mur de messages vidé puis rechargé ; un salon sans message le dit.</summary>
        private void AppliquerLeChat()
        {
            // All previous lines are destroyed first, so each paint rebuilds the wall from
            // scratch.
            for (int index = 0; index < lignesDeChat.Count; index++) DetruireBrique(lignesDeChat[index]);
            lignesDeChat.Clear();

            // Tant que le chat du salon n'a pas répondu, les messages d'exemple tiennent la place.
            bool enLigne = UI2ChatSalon.ARepondu;
            IList<UI2ChatSalon.Message> messages = UI2ChatSalon.Messages;
            IList<string[]> exemples = enLigne ? null : UI2Stubs.ChatDuLobby;
            // exemples is read only when the chat has not answered. In that case the sample list
            // must exist.
            int nombre = enLigne ? messages.Count : exemples.Count;
            if (chatEtatVide != null)
            {
                chatEtatVide.gameObject.SetActive(nombre == 0);
                if (enLigne)
                {
                    // The empty text is set only once the chat has answered. Before that, the
                    // prefab's own text stays.
                    chatEtatVide.text = UI2Strings.Resolve("ui2_chat_salon_vide", UI2Strings.CurrentLanguageCode(),
                        "No messages in this lobby yet.");
                }
            }
            // With nothing to show, no line template is loaded.
            if (chatConteneur == null || nombre == 0) return;

            GameObject modele = UI2Bricks.Load("LigneChat");
            if (modele == null) return;
            for (int index = 0; index < nombre; index++)
            {
                GameObject ligne = Instantiate(modele, chatConteneur);
                // A line is kept in the list even without a view component, so the next paint
                // still destroys it.
                lignesDeChat.Add(ligne);
                PreparerBriqueNee(ligne);
                UI2ChatLine vue = ligne.GetComponent<UI2ChatLine>();
                if (vue == null) continue;
                if (!enLigne)
                {
                    // Each sample entry is read as author at index 0 and body at index 1.
                    vue.Montrer(exemples[index][0], exemples[index][1]);
                }
                else
                {
                    UI2ChatSalon.Message message = messages[index];
                    vue.Montrer(UI2Handle.Riche(message.authorHandle, message.authorName, UI2Clair.EncreDouce, message.auteurAnonymise),
                        message.body);
                }
            }
        }

        private void PoserPretAupresDeLancer()
        {
            if (promptPret == null || boutonStart == null || UI2VarianteCompacte.EstUneVariante(this)) return;
            RectTransform marqueur = (RectTransform)promptPret.transform;
            RectTransform lancer = (RectTransform)boutonStart.transform;
            // This runs only when the prompt shares the button's parent and is at least 95.5 units
            // tall. Otherwise the prefab layout stays as designed.
            if (marqueur.parent != lancer.parent || marqueur.sizeDelta.y < 95.5f) return;

            // Le prompt se pose à droite du bouton Lancer, sur le même axe, dans le repère
            // des ancres du bouton.
            marqueur.anchorMin = new Vector2(lancer.anchorMin.x, lancer.anchorMin.y);
            marqueur.anchorMax = new Vector2(lancer.anchorMax.x, lancer.anchorMax.y);

            // anchoredPosition is where the pivot sits, so the scaled width to the right of the
            // pivot is added. For example, at x 100 with width 200 and pivot 0.5, the right edge
            // is 200.
            float droiteDuBouton = lancer.anchoredPosition.x
                + lancer.sizeDelta.x * (1f - lancer.pivot.x) * Mathf.Abs(lancer.localScale.x);
            float largeurDuMarqueur = marqueur.sizeDelta.x * Mathf.Abs(marqueur.localScale.x);
            float ancreDuBouton = lancer.anchoredPosition.y
                + (0.5f - lancer.pivot.y) * lancer.sizeDelta.y * Mathf.Abs(lancer.localScale.x);
            float bordDroitDeLaMarge = BordDroitDeLaMarge(lancer);
            // The prompt is placed 16 units right of the button, but no further than the margin
            // edge minus its own width. For example, min(300 + 16, 800 - 200) gives 316.
            float bordGauche = Mathf.Min(droiteDuBouton + 16f, bordDroitDeLaMarge - largeurDuMarqueur);
            // The cap is reset before every placement, so a notice that no longer sits on the
            // button's axis is not capped.
            largeurMaxDeLaNotice = -1f;

            // Une notice posée sur l'axe du bouton, à sa droite, se cale juste après ce qui
            // est visible du bouton ; le prompt part alors au bord droit et la notice
            // garde la place entre les deux.
            RectTransform notice = startRaison != null ? startRaison.transform.parent as RectTransform : null;
            if (notice != null && notice.parent == lancer.parent)
            {
                float centreDeLaNotice = notice.anchoredPosition.y + (0.5f - notice.pivot.y) * notice.rect.height;
                float gaucheDeLaNotice = notice.anchoredPosition.x - notice.rect.width * notice.pivot.x;
                // The notice counts as beside the button when its centre is within half the
                // button's scaled height of the button's axis, and its left edge is at or past the
                // button's right edge, with 0.5 units of tolerance.
                if (Mathf.Abs(centreDeLaNotice - ancreDuBouton) < lancer.sizeDelta.y * Mathf.Abs(lancer.localScale.x) * 0.5f
                    && gaucheDeLaNotice >= droiteDuBouton - 0.5f)
                {
                    // In that case the prompt goes to the margin edge, leaving the space between
                    // the two for the notice.
                    bordGauche = bordDroitDeLaMarge - largeurDuMarqueur;
                    float gaucheVoulue = DroiteVisibleDeLancer(lancer, droiteDuBouton) + 12f;
                    notice.anchorMin = notice.anchorMax = lancer.anchorMin;
                    notice.pivot = new Vector2(0f, notice.pivot.y);
                    notice.anchoredPosition = new Vector2(gaucheVoulue, notice.anchoredPosition.y);
                    // The notice may use the width up to 16 units short of the prompt. For
                    // example, with the prompt at 600 and the notice starting at 330, the cap is
                    // 254.
                    largeurMaxDeLaNotice = bordGauche - 16f - gaucheVoulue;
                }
            }

            marqueur.anchoredPosition = new Vector2(
                bordGauche + largeurDuMarqueur * marqueur.pivot.x,
                ancreDuBouton - (0.5f - marqueur.pivot.y) * marqueur.sizeDelta.y);

            // The notice is refitted with the cap computed just above.
            TenirLaNoticeEntreLancerEtPret();
        }

        /// <summary>
        /// Le bord droit visible du bouton Lancer : le plus à droite de ses graphiques
        /// actifs, enfants compris, jamais moins que le bord du bouton lui-même.
        /// </summary>
        private static float DroiteVisibleDeLancer(RectTransform lancer, float droiteDuBouton)
        {
            RectTransform parent = lancer.parent as RectTransform;
            if (parent == null) return droiteDuBouton;
            // This is the x of the button's anchor in parent space. Subtracting it puts values in
            // the same frame as anchoredPosition.
            float borneGauche = parent.rect.xMin + lancer.anchorMin.x * parent.rect.width;
            float droite = droiteDuBouton;
            Vector3[] coins = new Vector3[4];
            foreach (RectTransform enfant in lancer.GetComponentsInChildren<RectTransform>(false))
            {
                Graphic graphique = enfant.GetComponent<Graphic>();
                if (graphique == null || !graphique.enabled) continue;
                enfant.GetWorldCorners(coins);
                // GetWorldCorners fills index 2 with the top-right corner. Only enabled graphics
                // of active children push the edge rightwards.
                droite = Mathf.Max(droite, parent.InverseTransformPoint(coins[2]).x - borneGauche);
            }
            return droite;
        }

        private float BordDroitDeLaMarge(RectTransform lancer)
        {
            RectTransform parent = lancer.parent as RectTransform;
            // Without a parent there is no margin, so the prompt simply sits 16 units past the
            // button.
            if (parent == null) return float.MaxValue;
            float borneGauche = parent.rect.xMin + lancer.anchorMin.x * parent.rect.width;

            // On s'arrime sur le bord réel du bouton Réglages quand il est visible.
            RectTransform reglages = boutonReglages != null
                ? boutonReglages.transform as RectTransform : null;
            if (reglages != null && reglages.gameObject.activeInHierarchy)
            {
                Vector3[] coins = new Vector3[4];
                reglages.GetWorldCorners(coins);
                // The settings button's right edge serves as the margin edge, not its left, so the
                // prompt's right edge lines up with it.
                return parent.InverseTransformPoint(coins[2]).x - borneGauche;
            }
            // When the settings button is not visible, the margin is 64 units inside the parent's
            // right edge.
            return parent.rect.xMax - 64f - borneGauche;
        }

        /// <summary>
        /// Tient la notice de lancement dans la largeur libre : corps réduit d'abord,
        /// puis texte borné et tronqué.
        /// </summary>
        private void TenirLaNoticeEntreLancerEtPret()
        {
            RectTransform notice = startRaison != null ? startRaison.transform.parent as RectTransform : null;
            LayoutElement largeur = startRaison != null ? startRaison.GetComponent<LayoutElement>() : null;
            if (notice == null || largeur == null) return;

            // The designed font size is captured only on the first call.
            if (corpsDeLaNotice < 0f) corpsDeLaNotice = startRaison.fontSize;
            // Any earlier width cap is cleared before measuring, so the preferred width reflects
            // the full text.
            if (largeur.preferredWidth >= 0f) largeur.preferredWidth = -1f;
            startRaison.fontSize = corpsDeLaNotice;
            // Only the size reset above applies when no cap is set or the notice is hidden.
            if (largeurMaxDeLaNotice <= 0f || !startRaison.gameObject.activeSelf) return;

            LayoutRebuilder.ForceRebuildLayoutImmediate(notice);
            float voulue = LayoutUtility.GetPreferredWidth(notice);
            // The first step shrinks the font to 18, and only when the designed size is larger
            // than 18.
            if (voulue > largeurMaxDeLaNotice && corpsDeLaNotice > 18f)
            {
                startRaison.fontSize = 18f;
                LayoutRebuilder.ForceRebuildLayoutImmediate(notice);
                voulue = LayoutUtility.GetPreferredWidth(notice);
            }
            if (voulue > largeurMaxDeLaNotice)
            {
                // The text's width is cut by exactly the overflow, never below 0. For example, a
                // preferred width of 500 against a cap of 420 cuts 80. The ellipsis then marks the
                // cut.
                largeur.preferredWidth = Mathf.Max(0f,
                    LayoutUtility.GetPreferredWidth(startRaison.rectTransform)
                    - (voulue - largeurMaxDeLaNotice));
                startRaison.overflowMode = TextOverflowModes.Ellipsis;
                LayoutRebuilder.ForceRebuildLayoutImmediate(notice);
            }
        }

        private void AppliquerLaPorteDeLancement(string langue)
        {
            // Placement runs first, because the fit of the refusal text depends on the cap
            // computed there.
            PoserPretAupresDeLancer();

            string sortieVersLobby = UI2LobbySession.RaisonDeRefusDeLancement();
            // An empty reason means the match can start. The session must not return null here.
            bool lancable = sortieVersLobby.Length == 0;
            if (boutonStart != null) boutonStart.SetUsable(lancable);
            // The plate's tint follows the same state as the button.
            if (plaqueStart != null) plaqueStart.color = UI2ButtonStyle.TeinteDePlanche(lancable);
            if (startRaison != null)
            {
                startRaison.gameObject.SetActive(!lancable);
                if (!lancable)
                {
                    startRaison.text = UI2Capabilities.ReasonText(sortieVersLobby);
                    // The notice is refitted after the new text is set, so the measurement uses
                    // the new reason.
                    TenirLaNoticeEntreLancerEtPret();
                }
            }

            if (promptPret != null)
            {
                // Ready can be toggled only by a player who holds a seat.
                promptPret.SetUsable(UI2LobbySession.MonSiege() >= 0);
                if (promptPret.label != null)
                {
                    // The label names the action the click will take, so a player who is ready
                    // sees "not ready".
                    promptPret.label.text = UI2Strings.Resolve(UI2LobbySession.JeSuisPret() ? "ui2_lobby_pas_pret" : "ui2_lobby_pret",
                        langue, promptPret.label.text);
                }
            }

        }

        /// <summary>Copie le code de partie dans le presse-papiers système.</summary>
        public void CopierLeCode()
        {
            string code = UI2LobbySession.Code;
            // Nothing is copied without a code.
            if (string.IsNullOrEmpty(code)) return;
            try
            {
                // A clipboard failure is swallowed, and only the copy is lost.
                GUIUtility.systemCopyBuffer = code;
            }
            catch (Exception)
            {
                // Sans presse-papiers, seule la copie système n'a pas lieu.
            }
        }

        /// <summary>Repeint après une modification extérieure de la session.</summary>
        public void Repeindre()
        {
            ApplyData();
        }

        /// <summary>Bascule le prêt du joueur et repeint.</summary>
        public void BasculerPret()
        {
            // The screen repaints only when the session accepted the toggle.
            if (UI2LobbySession.ABasculerPret()) ApplyData();
        }

        /// <summary>Rejoint une équipe puis repeint.</summary>
        public void RejoindreLEquipe(int equipe)
        {
            // Like the other session changes below, a successful change repaints and then resolves
            // the initial focus again against the new layout.
            if (UI2LobbySession.RejoindreLEquipe(equipe)) { ApplyData(); ResoudreEntreeInitiale(); }
        }

        /// <summary>
        /// Occupe la place libre par un bot, repeint, met la case en avant et joue le son.
        /// </summary>
        public void AjouterUnBot(int slot)
        {
            if (UI2LobbySession.AjouterUnBot(slot))
            {
                ApplyData();
                ResoudreEntreeInitiale();
                // Only the first card with that slot is highlighted.
                for (int index = 0; index < cartes.Count; index++)
                    if (cartes[index] != null && cartes[index].slot == slot)
                    { UI2Cascade.Ajouter(cartes[index].transform as RectTransform); break; }
                UI2Sons.SiegeDeBot(true);
            }
        }

        /// <summary>
        /// Le clic d'une prise de place : sa propre case bascule le prêt, un adversaire
        /// en équipes propose l'échange, sur confirmation.
        /// </summary>
        public void ToucherLeSiege(int slot)
        {
            int monSiege = UI2LobbySession.MonSiege();
            // Clicking the player's own seat toggles ready, in any mode.
            if (slot == monSiege)
            {
                BasculerPret();
                return;
            }
            // Outside team mode, clicking another seat does nothing.
            if (!UI2LobbySession.EnEquipes) return;
            UI2LobbySession.Siege siege = UI2LobbySession.SiegeAt(slot);
            // An empty seat, or a seat on the player's own team, offers no swap.
            if (!siege.occupe || siege.equipe == UI2LobbySession.MonEquipe()) return;

            // The slot is copied for the confirmation callback.
            int cible = slot;

            // Sans modale disponible, le salon le dit en console et n'agit pas.
            if (!UI2ConfirmModal.DemanderAvecLibelles("ui2_lobby_echange_titre", "ui2_lobby_echange_message",
                    "ui2_confirm_echanger", null, () => ConfirmerLEchange(cible)))
            {
                Debug.LogWarning("[BBBUI2] UI2_LOBBY_QUITTE echange=refuse cause=modale-absente");
            }
        }

        private void ConfirmerLEchange(int slot)
        {
            if (UI2LobbySession.EchangerAvec(slot)) { ApplyData(); ResoudreEntreeInitiale(); }
        }

        /// <summary>
        /// Lance la partie si la session le permet ; pour l'instant seul le journal le note.
        /// </summary>
        public void Lancer()
        {
            if (!UI2LobbySession.PeutLancer()) return;
            Debug.Log("[BBBUI2] UI2_LOBBY_LANCEMENT disposition=" + UI2LobbySession.Disposition
                + " joueurs=" + UI2LobbySession.NombreDOccupants()
                + " arenes=" + UI2LobbySession.Arenes.Count
                + " consequence=aucune-transition (l-ecran de match arrive au lot F)");
        }

        /// <summary>
        /// Retour système : demande confirmation avant de quitter le salon, avec un
        /// message selon la situation du départ.
        /// </summary>
        protected override void OnCancel()
        {
            // Un retour pendant la sortie la termine sans redemander.
            if (UI2Transitions.EstEnSortie(this))
            {
                // The exit in progress is finished without opening the modal again.
                UI2Transitions.TerminerLaSortieEnCours();
                Debug.Log("[BBBUI2] UI2_LOBBY_QUITTE retour=pendant-la-sortie consequence=sortie-terminee-sans-confirmation");
                return;
            }
            if (!UI2ConfirmModal.Demander("ui2_lobby_quitter_titre",
                    TermeDuMessageDeDepart(SituationDuDepart()), Quitter))
            {
                Debug.LogWarning("[BBBUI2] UI2_LOBBY_QUITTE sortie=refusee cause=modale-absente");
            }
        }

        /// <summary>Quitte le lobby une fois confirmé.</summary>
        public void Quitter()
        {
            // Any exit in progress is finished first, even when the close below is abandoned.
            UI2Transitions.TerminerLaSortieEnCours();
            // Le salon ne se ferme que s'il est au sommet : CloseTop fermerait sinon un autre écran.
            if (!IsTopMenu())
            {
                Debug.LogWarning("[BBBUI2] UI2_LOBBY_QUITTE fermeture=abandonnee cause=salon-plus-au-sommet consequence=aucun-autre-ecran-ferme");
                return;
            }
            Debug.Log("[BBBUI2] UI2_LOBBY_QUITTE disposition=" + UI2LobbySession.Disposition
                + " depart=" + SituationDuDepart());
            // This closes the top screen, which the check above has just shown to be this lobby.
            UI2Menus.CloseTop();
        }

        /// <summary>
        /// La situation du départ : celle fournie par <see cref="situationEnLigne"/> si
        /// elle est posée, sinon celle de la session.
        /// </summary>
        public Depart SituationDuDepart()
        {
            // A supplied delegate fully replaces the session reading.
            return situationEnLigne != null ? situationEnLigne() : SituationDeLaSession();
        }

        /// <summary>
        /// La situation du départ, sans Unity : invité, hôte seul, hôte dont le salon ne
        /// survit pas, ou hôte accompagné.
        /// </summary>
        public static Depart DepartDe(bool couronne, bool autresJoueurs, bool leSalonSurvit)
        {
            // The order decides the result: a non-host is always Invite, whatever the other values
            // are.
            if (!couronne) return Depart.Invite;
            if (!autresJoueurs) return Depart.HoteSeul;
            if (!leSalonSurvit) return Depart.HoteAvecUnSeulAutre;
            return Depart.HoteAccompagne;
        }

        /// <summary>
        /// La situation du départ depuis la session : le masque des sièges occupés par
        /// des humains décide s'il reste d'autres joueurs et si le salon survit à l'hôte.
        /// </summary>
        public static Depart SituationDeLaSession()
        {
            int monSiege = UI2LobbySession.MonSiege();
            int masque = 0;
            // At most six seats go into the mask, because it must fit the byte passed below. Bots
            // are left out.
            for (int slot = 0; slot < UI2LobbySession.NombreDeSiegesReels && slot < 6; slot++)
            {
                UI2LobbySession.Siege siege = UI2LobbySession.SiegeAt(slot);
                // For example, humans in seats 0 and 2 give a mask of 5.
                if (siege.occupe && !siege.bot) masque |= 1 << slot;
            }
            byte sieges = (byte)masque;
            return DepartDe(UI2LobbySession.JeSuisHote,
                NetworkMenuRuntimeController.AutresSiegesOccupes(monSiege, sieges) > 0,
                NetworkMenuRuntimeController.LeSalonSurvitAuDepartDeLHote(monSiege, sieges));
        }

        /// <summary>
        /// Le terme du corps de la modale de sortie pour une situation du départ.
        /// </summary>
        public static string TermeDuMessageDeDepart(Depart depart)
        {
            switch (depart)
            {
                case Depart.HoteSeul: return TermeMessageDepartHoteSeul;
                case Depart.HoteAccompagne: return TermeMessageDepartHoteAccompagne;
                case Depart.HoteAvecUnSeulAutre: return TermeMessageDepartHoteAvecUnSeulAutre;
                default: return TermeMessageDepartInvite;
            }
        }

        /// <summary>Terme du corps de la modale quand un invité quitte le salon.</summary>
        public const string TermeMessageDepartInvite = "ui2_lobby_quitter_message";
        /// <summary>Terme du corps de la modale quand l'hôte quitte un salon où il est seul.</summary>
        public const string TermeMessageDepartHoteSeul = "ui2_lobby_quitter_message_hote_seul";
        /// <summary>Terme du corps de la modale quand l'hôte quitte et que le salon lui survit.</summary>
        public const string TermeMessageDepartHoteAccompagne = "ui2_lobby_quitter_message_hote_accompagne";
        /// <summary>Terme du corps de la modale quand l'hôte quitte et que le salon ne lui survit pas.</summary>
        public const string TermeMessageDepartHoteAvecUnSeulAutre = "ui2_lobby_quitter_message_hote_un_seul_autre";

        /// <summary>
        /// Remplace le lobby visible et la modale de réglages par la disposition demandée ;
        /// en cas d'échec, l'ancien salon est gardé et le journal le dit.
        /// </summary>
        public static bool RemplacerParLaDisposition(string cible, UI2MenuBase reglages)
        {
            UI2LobbyScreen ancien = LobbyOuvert();
            // On failure the old lobby stays open and keeps aligning the session to its own
            // layout.
            if (UI2Menus.RemplacerLaModaleEtLeRecouvert(cible, reglages, ancien)) return true;
            Debug.LogWarning("[BBBUI2] UI2_NAV_CIBLE_ABSENTE depuis=reglages vers=" + cible
                + " ancien=" + (ancien != null ? ancien.ScreenName : "(aucun)")
                + " consequence=ancien-salon-garde disposition=realignee-par-l-ancien-salon");
            return false;
        }

        /// <summary>Le salon ouvert le plus haut dans la pile, toutes dispositions confondues.</summary>
        public static UI2LobbyScreen LobbyOuvert()
        {
            UI2LobbyScreen top = null;
            int topRank = -1;
            // A layout whose screen is missing or closed is skipped. The result is null when no
            // lobby is open.
            for (int index = 0; index < UI2LobbySession.Dispositions.Length; index++)
            {
                var screen = UI2Menus.Get(NomDEcran(UI2LobbySession.Dispositions[index])) as UI2LobbyScreen;
                if (screen == null || !screen.IsOpen) continue;
                int rank = UI2Menus.RangDansLaPile(screen);
                // The highest rank in the stack wins. On equal ranks, the earlier layout is kept.
                if (top == null || rank > topRank) { top = screen; topRank = rank; }
            }
            return top;
        }

        /// <summary>Repeint chaque salon ouvert.</summary>
        public static void RafraichirLeLobbyOuvert()
        {
            for (int index = 0; index < UI2LobbySession.Dispositions.Length; index++)
            {
                var screen = UI2Menus.Get(NomDEcran(UI2LobbySession.Dispositions[index])) as UI2LobbyScreen;
                // Every open lobby is repainted, not only the topmost one.
                if (screen != null && screen.IsOpen) screen.OnScreenResumed();
            }
        }

        /// <summary>La situation du joueur qui quitte le salon.</summary>
        public enum Depart
        {
            /// <summary>
            /// The values are explicit, so the numbers stay fixed if members are reordered.
            /// </summary>
            Invite = 0,
            HoteSeul = 1,
            HoteAccompagne = 2,
            HoteAvecUnSeulAutre = 3,
        }
    }
}
