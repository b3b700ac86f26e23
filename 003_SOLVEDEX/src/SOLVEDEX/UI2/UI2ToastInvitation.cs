/*
 * Shows one shared toast for a lobby or squad invitation on top of the open menu, and sizes and
 * places it so it stays clear of the HUD. Montrer and MontrerLEscouade pick a host menu through
 * HoteDeLInvitation. If a PC chrome owns that host, they pass the invitation to it. Otherwise
 * Instancier reuses, moves or creates the single Courant toast, and Poser or PoserLEscouade fills
 * it in. ReposerChez computes the size and position and records its inputs, and LateUpdate runs it
 * again when any input changes. Update fades the toast in and keeps button state and focus in
 * sync. The join and ignore buttons either go through the game bridge and Consommer (lobby) or
 * send a backend squad request guarded by an in-flight flag.
 */
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>T18 — invitation de salon reçue par le backend.</summary>
    [DisallowMultipleComponent]
    public sealed class UI2ToastInvitation : MonoBehaviour
    {
        /// <summary>
        /// These four fields hold the inputs of the last ReposerChez run: host size, device
        /// profile, HUD pill width and matchmaking banner visibility. LateUpdate compares against
        /// them so the layout only runs again when one changes.
        /// </summary>
        private Vector2 tailleDuPorteur;
        private float largeurDuHud;
        private bool placementCompact;
        private bool fileVisible;
        /// <summary>
        /// Four-corner buffer reused by every BoiteChez call; UI2DevantLesVitrines.CoinsDeBase
        /// fills it, so no array is allocated per measurement.
        /// </summary>
        private readonly Vector3[] coinsDePlacement = new Vector3[4];
        public const string Tag = "UI2_TOAST_INVITATION";
        public const float DureeEntree = 0.2f;
        public const float EcartAuBord = 24f;
        /// <summary>
        /// Localisation key for the first button's label when the toast sits under a
        /// UI2EcrinScreen.
        /// </summary>
        public const string TermeRejoindreDeLEcrin = "ui2_pc_rejoindre";
        public CanvasGroup groupe;
        public TextMeshProUGUI libelle;
        public UI2ButtonStyle boutonRejoindre;
        public UI2ButtonStyle boutonIgnorer;
        public UnityEngine.UI.Image avatar;
        public UnityEngine.UI.Image camee;
        /// <summary>
        /// Set while a squad accept or ignore request is waiting for its callback; GesteDEscouade
        /// returns early while it is true, so a second click sends nothing.
        /// </summary>
        private bool gesteDEscouadeEnVol;
        /// <summary>
        /// Seconds of unscaled time since the fade-in started; reset to zero only when a different
        /// invitation id is posed.
        /// </summary>
        private float chrono;
        private UI2RegionDeFocus region;
        /// <summary>
        /// These static fields are shared by every instance. The two load requests start once, and
        /// prefabPrepare is only filled after both have finished.
        /// </summary>
        private static ResourceRequest preparation;
        private static ResourceRequest preparationVerre;
        private static GameObject prefabPrepare;
        /// <summary>
        /// Compared ordinally against each incoming id to tell a new invitation from a refresh of
        /// the one already shown.
        /// </summary>
        private string invitationCourante = string.Empty;
        private string codeCourant = string.Empty;
        public bool EstEscouade { get; private set; }

        /// <summary>
        /// Gathers the same four inputs that ReposerChez records and re-lays out only when one
        /// differs. A toast whose parent is not a RectTransform is left untouched.
        /// </summary>
        private void LateUpdate()
        {
            RectTransform hote = transform.parent as RectTransform;
            if (hote == null)
            {
                return;
            }
            UI2HubScreen hub = hote.GetComponentInParent<UI2HubScreen>();
            RectTransform piluleDuHud = hub != null ? UI2HudPilule.PiluleDe(hub) : null;
            bool filePresente = hub != null && hub.bandeauMatchmaking != null
                && hub.bandeauMatchmaking.gameObject.activeInHierarchy;
            // These are exact float comparisons, so any change in host size or pill width, however
            // small, triggers a new layout.
            if (tailleDuPorteur != hote.rect.size
                || placementCompact != (UI2Appareil.Courant == UI2Appareil.Profil.Compact)
                || largeurDuHud != (piluleDuHud != null ? piluleDuHud.rect.width : 0f)
                || fileVisible != filePresente)
            {
                ReposerChez(hote);
            }
        }

        /// <summary>
        /// Sizes the toast, lays out its body and footer, then picks a top-center point in
        /// host-local space, stepping around screen-specific obstacles. It does nothing without a
        /// host or a libelle. It ends by recording its inputs for LateUpdate.
        /// </summary>
        private void ReposerChez(RectTransform hote)
        {
            if (hote == null || libelle == null)
            {
                return;
            }
            RectTransform cadre = (RectTransform)transform;
            bool compact = UI2Appareil.Courant == UI2Appareil.Profil.Compact;
            // Inner margin: 4 on the compact profile, 12 otherwise; it also sets the compact
            // toast's height and default top gap.
            float marge = compact ? 4f : 12f;
            float largeur = UI2Clair.Toast.x;
            // The left 84 units are kept for the picture strip, so the text column width utile is
            // the toast width minus 84 and 16 more; for a 400-wide toast that is 300.
            const float piece = 84f;
            float utile = largeur - piece - 16f;
            // The compact lobby pose covers only a compact device, inside a UI2EcrinScreen, with
            // no chrome relay for the host.
            bool poseEscouadeCompacteDuVestibule = compact
                && hote.GetComponentInParent<UI2EcrinScreen>() != null
                && UI2RelaisDeChrome.ChromeDe(hote) == null;
            // Auto-sizing is turned off right after choosing 21, 14 or 18 points, so that
            // GetPreferredValues below measures at that fixed size.
            libelle.fontSize = poseEscouadeCompacteDuVestibule
                ? 21f
                : compact ? 14f : 18f;
            libelle.enableAutoSizing = false;
            // Text height ceiling: the fixed toast height minus the 24 edge gap and 40 plus 8 more
            // units.
            float plafondInvitation = UI2Clair.Toast.y
                - UI2ToastInvitation.EcartAuBord
                - 40f - 8f;
            // Three cases. The compact lobby pose takes the full measured text height, rounded up.
            // Other compact poses cap the measured height at the ceiling scaled by 14/18, the font
            // ratio; a 90 ceiling gives a 70 cap. Non-compact poses always use the ceiling.
            float hauteurInvitation = poseEscouadeCompacteDuVestibule
                ? Mathf.Ceil(libelle.GetPreferredValues(libelle.text,
                    utile, float.PositiveInfinity).y)
                : compact
                    ? Mathf.Min(plafondInvitation * 14f / 18f,
                        libelle.GetPreferredValues(libelle.text, utile,
                            float.PositiveInfinity).y)
                    : plafondInvitation;
            // A compact toast grows with its text: text height plus the 44 footer plus three
            // margins, rounded up. For example, 40 + 44 + 3×4 gives 96. Non-compact keeps the
            // fixed UI2Clair.Toast height.
            float hauteurToast = compact
                ? Mathf.Ceil(hauteurInvitation + 44f + marge * 3f)
                : UI2Clair.Toast.y;
            cadre.sizeDelta = new Vector2(largeur, hauteurToast);

            RectTransform corps = libelle.transform.parent as RectTransform;
            if (corps != null)
            {
                // The body is anchored at the toast's top-left corner. Its center sits at piece +
                // utile/2 across and marge + half its height down, so its top edge is one margin
                // below the toast top.
                corps.anchorMin = corps.anchorMax = new Vector2(0f, 1f);
                corps.anchoredPosition = new Vector2(piece + utile / 2f,
                    -marge - hauteurInvitation / 2f);
                corps.sizeDelta = new Vector2(utile, hauteurInvitation);
            }
            // Forcing both min and preferred height stops a parent layout group from resizing the
            // text away from the computed height.
            UnityEngine.UI.LayoutElement hauteurDuTexte = libelle.GetComponent<UnityEngine.UI.LayoutElement>();
            if (hauteurDuTexte != null)
            {
                hauteurDuTexte.minHeight = hauteurDuTexte.preferredHeight = hauteurInvitation;
            }
            RectTransform pied = transform.Find("Pied") as RectTransform;
            if (pied != null)
            {
                // The footer shares the body's horizontal center and is 44 high. It is placed at
                // marge + 22, half its height above the margin.
                pied.anchoredPosition = new Vector2(piece + utile / 2f, marge + 22f);
                pied.sizeDelta = new Vector2(utile, 44f);
            }
            UnityEngine.UI.Image portrait = transform.Find("Avatar")?.GetComponent<UnityEngine.UI.Image>();
            if (portrait != null)
            {
                // The portrait Image under "Avatar" is disabled in every layout.
                portrait.enabled = false;
            }

            // Default spot: right edge 16 inside the host's right edge, top one margin (compact)
            // or 24 (otherwise) below the host top.
            Rect zone = hote.rect;
            float x = zone.xMax - 16f - largeur / 2f;
            float y = zone.yMax - (compact ? marge : EcartAuBord);
            UI2SocialScreen social = hote.GetComponentInParent<UI2SocialScreen>();
            UI2EcrinScreen ecrin = hote.GetComponentInParent<UI2EcrinScreen>();
            // On an Ecrin screen with a pieces button and no chrome, the toast right-aligns with
            // that button and sits 8 below it. Nulling social skips the social branch below.
            if (ecrin != null && ecrin.boutonPieces != null
                && UI2RelaisDeChrome.ChromeDe(hote) == null)
            {
                Rect pieces = BoiteChez(
                    hote,
                    (RectTransform)ecrin.boutonPieces.transform);
                x = pieces.xMax - largeur / 2f;
                y = pieces.yMin - 8f;
                social = null;
            }
            UI2HubScreen piluleEtRackHub = hote.GetComponentInParent<UI2HubScreen>();
            RectTransform pilule = piluleEtRackHub != null
                ? UI2HudPilule.PiluleDe(piluleEtRackHub)
                : null;
            // On the social screen, the toast goes 16 to the left of the social content's parent,
            // but never past host left + 16, with its top level with that panel. If the visible
            // close prompt overlaps that rectangle, the toast drops to 16 below the prompt.
            if (social != null && social.contenuSocial != null)
            {
                Rect plateau = BoiteChez(hote, social.contenuSocial.parent as RectTransform);
                x = Mathf.Max(zone.xMin + 16f + largeur / 2f,
                    plateau.xMin - 16f - largeur / 2f);
                y = plateau.yMax;
                if (social.promptFermer != null && social.promptFermer.gameObject.activeInHierarchy)
                {
                    Rect fermer = BoiteChez(hote, social.promptFermer.transform as RectTransform);
                    if (fermer.Overlaps(new Rect(x - largeur / 2f, y - hauteurToast,
                            largeur, hauteurToast)))
                    {
                        y = fermer.yMin - 16f;
                    }
                }
            }
            else if (piluleEtRackHub != null && pilule != null && pilule.gameObject.activeInHierarchy)
            {
                Rect boitePilule = BoiteChez(hote, pilule);
                float gauche = zone.xMin + 16f;
                float droite = boitePilule.xMin - 16f;
                RectTransform profil = piluleEtRackHub.bandeauBoutonProfil != null
                    ? piluleEtRackHub.bandeauBoutonProfil.transform.parent as RectTransform : null;
                if (profil != null && profil.gameObject.activeInHierarchy)
                {
                    gauche = Mathf.Max(gauche, BoiteChez(hote, profil).xMax + 16f);
                }
                // Only active texts are scanned. The toast's own texts, empty ones and those whose
                // effective alpha is under 0.05 are skipped.
                foreach (TextMeshProUGUI texte in hote.GetComponentsInChildren<TextMeshProUGUI>(false))
                {
                    if (texte.transform.IsChildOf(transform)
                        || texte.textInfo.characterCount == 0
                        || UI2Menus.AlphaEfficace(texte, piluleEtRackHub) < 0.05f)
                    {
                        continue;
                    }
                    // Text bounds are local to each text; they go through world space into
                    // host-local space so they can be compared with x, y and zone.
                    Bounds bornes = texte.textBounds;
                    Vector3 min = hote.InverseTransformPoint(
                        texte.transform.TransformPoint(bornes.min));
                    Vector3 max = hote.InverseTransformPoint(
                        texte.transform.TransformPoint(bornes.max));
                    // A text pushes the left limit only when its bottom is at or above the toast's
                    // bottom line and it ends left of the host center. Each hit keeps the largest
                    // right edge plus 16.
                    if (min.y >= y - hauteurToast && max.x < zone.center.x)
                    {
                        gauche = Mathf.Max(gauche, max.x + 16f);
                    }
                }
                bool fileDessousLaPilule = piluleEtRackHub.bandeauMatchmaking != null
                    && piluleEtRackHub.bandeauMatchmaking.gameObject.activeInHierarchy;
                // If the band fits the width and no matchmaking banner shows, the toast is
                // centered and clamped into the band at the default height. With gauche 100,
                // droite 600, width 300 and center 0, x becomes 250. Otherwise it drops 16 below
                // the pill, and below the banner too when it is visible.
                if (droite - gauche >= largeur && !fileDessousLaPilule)
                {
                    x = Mathf.Clamp(zone.center.x, gauche + largeur / 2f, droite - largeur / 2f);
                }
                else
                {
                    y = boitePilule.yMin - 16f;
                    if (fileDessousLaPilule)
                    {
                        y = Mathf.Min(y, BoiteChez(hote,
                            piluleEtRackHub.bandeauMatchmaking).yMin - 16f);
                    }
                }
            }
            // The anchor and pivot are both top-center, so the computed host-local point becomes
            // an offset from the host's top center: x minus center.x and y minus yMax.
            RectTransform estrade = cadre;
            estrade.anchorMin = estrade.anchorMax = new Vector2(0.5f, 1f);
            estrade.pivot = new Vector2(0.5f, 1f);
            estrade.anchoredPosition = new Vector2(x - zone.center.x,
                y - zone.yMax);
            // This records what LateUpdate compares. largeurDuHud takes the pill width whenever a
            // pill exists, even when the hub branch did not run.
            tailleDuPorteur = hote.rect.size;
            placementCompact = compact;
            largeurDuHud = pilule != null ? pilule.rect.width : 0f;
            fileVisible = piluleEtRackHub != null && piluleEtRackHub.bandeauMatchmaking != null
                && piluleEtRackHub.bandeauMatchmaking.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Returns the axis-aligned box, in host-local space, around the four corners CoinsDeBase
        /// gives for piece. Rotated or scaled pieces still give a bounding box. A null piece gives
        /// the default zero rect.
        /// </summary>
        private Rect BoiteChez(RectTransform hote, RectTransform piece)
        {
            if (piece == null)
            {
                return default;
            }
            UI2DevantLesVitrines.CoinsDeBase(piece, coinsDePlacement);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 coin in coinsDePlacement)
            {
                Vector2 local = hote.InverseTransformPoint(coin);
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>Charge à l'avance la brique du toast et son matériau verre.</summary>
        public static void Preparer()
        {
            // Outside play mode this does nothing, and once the prefab is ready further calls
            // return at once.
            if (!Application.isPlaying || prefabPrepare != null)
            {
                return;
            }
            // Each load starts only once; later calls just poll for completion.
            if (preparation == null)
            {
                preparation = Resources.LoadAsync<GameObject>("UI2/Prefabs/Briques/ToastInvitation");
            }
            if (preparationVerre == null)
            {
                preparationVerre = Resources.LoadAsync<Material>("UI2/Materiaux/UI2Surface_SocialVerre");
            }
            // The prefab counts as ready only once the glass material has loaded too. Until then
            // Instancier gets a null prefab and shows nothing.
            if (preparation.isDone && preparationVerre.isDone)
            {
                prefabPrepare = preparation.asset as GameObject;
            }
        }

        /// <summary>
        /// Returns the top menu's wrapper only for these five screen types. It returns null while
        /// the player state is "in_match", while social toasts are turned off, or when the top menu
        /// is missing, closed, inactive or has no wrapper.
        /// </summary>
        public static RectTransform HoteAutorise()
        {
            if (UI2BattementSocial.EtatDuJoueur() == "in_match")
            {
                return null;
            }
            if (!UI2PreferencesDeNotification.Allumee(UI2CategorieDeToast.Social))
            {
                return null;
            }
            UI2MenuBase sommet = UI2Menus.SommetOuvert();
            if (sommet == null || !sommet.IsOpen || !sommet.isActiveAndEnabled || sommet.Wrapper == null)
            {
                return null;
            }
            if (!(sommet is UI2HubScreen || sommet is UI2SocialScreen || sommet is UI2SettingsScreen
                  || sommet is UI2MailboxScreen || sommet is UI2AccountScreen))
            {
                return null;
            }
            return PorteurVisible(sommet);
        }

        /// <summary>
        /// Tries HoteAutorise first. Failing that, it repeats the same gates and also accepts an
        /// Ecrin screen, or any screen for which UI2PassageDeSection.PorteLePassage holds.
        /// </summary>
        public static RectTransform HoteDeLInvitation()
        {
            RectTransform autorise = HoteAutorise();
            if (autorise != null)
            {
                return autorise;
            }
            if (UI2BattementSocial.EtatDuJoueur() == "in_match")
            {
                return null;
            }
            if (!UI2PreferencesDeNotification.Allumee(UI2CategorieDeToast.Social))
            {
                return null;
            }
            UI2MenuBase sommet = UI2Menus.SommetOuvert();
            if (sommet == null || !sommet.IsOpen || !sommet.isActiveAndEnabled || sommet.Wrapper == null)
            {
                return null;
            }
            if (!(sommet is UI2EcrinScreen) && !UI2PassageDeSection.PorteLePassage(sommet))
            {
                return null;
            }
            return PorteurVisible(sommet);
        }

        /// <summary>
        /// The wrapper counts only if it is active in the hierarchy and any CanvasGroup on it has
        /// alpha above zero. The negated test also rejects a NaN alpha.
        /// </summary>
        private static RectTransform PorteurVisible(UI2MenuBase sommet)
        {
            CanvasGroup fondu = sommet.Wrapper.GetComponent<CanvasGroup>();
            if (!sommet.Wrapper.gameObject.activeInHierarchy
                || (fondu != null && !(fondu.alpha > 0f)))
            {
                return null;
            }
            return sommet.Wrapper;
        }

        /// <summary>
        /// Re-checks where the current toast belongs. With no host it is only hidden and kept. With
        /// a chrome-owned host it is destroyed. Otherwise Instancier shows it, moving it onto the
        /// host if needed.
        /// </summary>
        public static void SuivreLePorteur()
        {
            if (Courant == null)
            {
                return;
            }
            RectTransform hote = HoteDeLInvitation();
            if (hote == null)
            {
                Courant.gameObject.SetActive(false);
                return;
            }
            if (ChromeDeLHote(hote) != null)
            {
                Retirer();
                return;
            }
            Instancier(hote);
        }

        /// <summary>
        /// Le toast multijoueur véritablement affiché.
        /// </summary>
        public static UI2ToastInvitation Courant { get; private set; }
        public string InvitationMontree => invitationCourante;

        /// <summary>
        /// Clears Courant only when it still points at this instance, so destroying an older toast
        /// does not drop a newer one.
        /// </summary>
        private void OnDestroy()
        {
            DecoudreLeFocus();
            if (Courant == this)
            {
                Courant = null;
            }
        }

        /// <summary>
        /// Unlinks the focus region whenever the toast is hidden, for example by SuivreLePorteur.
        /// </summary>
        private void OnDisable()
        {
            DecoudreLeFocus();
        }

        /// <summary>
        /// A null host is resolved for the chrome lookup here and again inside Instancier. When a
        /// chrome is active it handles the invitation and its result is returned without any toast.
        /// </summary>
        public static bool Montrer(UI2Invitations.Invitation invitation, RectTransform hote)
        {
            UI2ChromeDuPc chrome = ChromeDeLHote(hote
                                                 ?? HoteDeLInvitation());
            if (chrome != null && chrome.isActiveAndEnabled)
            {
                return chrome.MontrerLInvitationDeSalon(invitation);
            }
            UI2ToastInvitation instance = Instancier(hote);
            if (instance == null)
            {
                return false;
            }
            instance.Poser(invitation);
            return true;
        }

        /// <summary>
        /// Focus goes back before the region is unlinked. The object is deactivated first because
        /// Destroy in play mode takes effect only later. Courant is cleared so the next Instancier
        /// builds a fresh toast.
        /// </summary>
        public static void Retirer()
        {
            if (Courant != null)
            {
                Courant.RendreLeFocus();
                Courant.DecoudreLeFocus();
                Courant.gameObject.SetActive(false);
                Detruire(Courant.gameObject);
                Courant = null;
            }
        }

        /// <summary>
        /// There are three paths. If the toast already sits on this host it is reactivated. If it
        /// sits elsewhere it is moved and laid out again. Otherwise a new one is built from the
        /// prefab.
        /// </summary>
        public static UI2ToastInvitation Instancier(RectTransform hoteDemande)
        {
            RectTransform hote = hoteDemande;
            if (hote == null)
            {
                hote = HoteDeLInvitation();
            }
            if (hote == null || !hote.gameObject.activeInHierarchy)
            {
                return null;
            }
            if (Courant != null && Courant.transform.parent == hote)
            {
                Courant.gameObject.SetActive(true);
                return Courant;
            }
            if (Courant != null)
            {
                Courant.DecoudreLeFocus();
                // Moving keeps local values (false). The right-edge anchored position set here is
                // overwritten by ReposerChez, which resets the anchors and position.
                Courant.transform.SetParent(hote, false);
                Courant.gameObject.SetActive(true);
                AlignerLeLayer(Courant.gameObject, hote.gameObject.layer);
                ((RectTransform)Courant.transform).anchoredPosition =
                    new Vector2(-UI2ToastInvitation.EcartAuBord,
                        UI2Bandeau.OrdonneeDeReposChez(hote));
                // The toast becomes the host's last child so it draws above the host's other
                // children.
                Courant.transform.SetAsLastSibling();
                Courant.ReposerChez(hote);
                return Courant;
            }
            // While the async loads are still pending in play mode, prefabPrepare stays null and
            // this returns null.
            UI2ToastInvitation.Preparer();
            GameObject prefab = Application.isPlaying ? prefabPrepare
                                                        : UI2Bricks.Load("ToastInvitation");
            if (prefab == null)
            {
                return null;
            }
            GameObject objet = Object.Instantiate(prefab, hote, false);
            objet.name = prefab.name;
            RectTransform rect = objet.transform as RectTransform;
            if (rect != null)
            {
                // A new toast starts pinned 24 from the host's top-right corner. It is only laid
                // out properly when Poser or PoserLEscouade calls ReposerChez.
                rect.anchorMin = new Vector2(1f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(1f, 1f);
                rect.anchoredPosition = new Vector2(-UI2ToastInvitation.EcartAuBord,
                    UI2Bandeau.OrdonneeDeReposChez(hote));
                UI2DevantLesVitrines plancher = UI2DevantLesVitrines.Assurer(rect);
                if (plancher != null)
                {
                    plancher.Poser();
                }
            }
            // The whole tree takes the host's layer so that it renders with the host.
            AlignerLeLayer(objet, hote.gameObject.layer);
            // A failure while applying localised strings is logged and ignored, so the toast still
            // appears with its prefab texts.
            try { UI2Strings.Apply(objet); }
            catch (System.Exception defaillance)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " statut=libelles-refuses cause="
                    + defaillance.GetType().Name);
            }
            UI2ToastInvitation toast = objet.GetComponent<UI2ToastInvitation>();
            // A prefab without this component is destroyed at once and no toast is returned.
            if (toast == null)
            {
                Debug.LogError("[BBBUI2] " + Tag + " statut=brique-sans-composant");
                Detruire(objet);
                return null;
            }
            // Courant is set before wiring so that later static calls see the new toast. Cabler
            // runs only on this creation path, not on reuse.
            Courant = toast;
            Transform carte = objet.transform.Find("Carte");
            UI2Surface surface = carte != null
                ? carte.GetComponent<UI2Surface>() : objet.GetComponent<UI2Surface>();
            if (surface != null)
            {
                surface.PoserLePreset(UI2Surface.Preset.SocialVerre, false);
            }
            toast.Cabler();
            return toast;
        }

        /// <summary>
        /// Recursively sets the layer on racine and all its descendants, depth first.
        /// </summary>
        private static void AlignerLeLayer(GameObject racine, int layer)
        {
            racine.layer = layer;
            Transform parent = racine.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                AlignerLeLayer(parent.GetChild(i).gameObject, layer);
            }
        }

        /// <summary>Branche les gestes une seule fois à partir de la racine du prefab.</summary>
        private void Cabler()
        {
            // Brancher removes all listeners before adding one, so each button ends up with
            // exactly one action.
            Brancher(boutonRejoindre, Rejoindre);
            Brancher(boutonIgnorer, Ignorer);
            region = GetComponent<UI2RegionDeFocus>();
            if (region == null)
            {
                region = gameObject.AddComponent<UI2RegionDeFocus>();
            }
            region.nomRegion = "Invitation";
            // Priority -20, and the region offers no focus on opening. Its first selection is the
            // join button when there is one.
            region.priorite = -20;
            region.OffreLeFocusDOuverture = false;
            region.premiereSelection = boutonRejoindre != null
                ? boutonRejoindre.GetComponent<UnityEngine.UI.Selectable>()
                : null;
            region.sortieVersLEcran = true;
            if (boutonIgnorer != null && boutonIgnorer.label != null)
            {
                boutonIgnorer.label.text = UI2Strings.Resolve(
                    "ui2_social_refuser",
                    UI2Strings.CurrentLanguageCode(), "DECLINE");
            }
            // Both buttons get at least 44 units of height, both in their UI2ActionLayout minimum
            // and in their RectTransform.
            foreach (UI2ButtonStyle bouton in new[] { boutonRejoindre, boutonIgnorer })
            {
                if (bouton == null)
                {
                    continue;
                }
                UI2ActionLayout reponse = bouton.GetComponent<UI2ActionLayout>();
                if (reponse != null)
                {
                    reponse.minimum = new Vector2(reponse.minimum.x,
                        Mathf.Max(reponse.minimum.y, 44f));
                }
                RectTransform cible = (RectTransform)bouton.transform;
                cible.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    Mathf.Max(cible.rect.height, 44f));
            }
        }

        private static void Brancher(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            UnityEngine.UI.Button bouton = style != null
                ? style.GetComponent<UnityEngine.UI.Button>() : null;
            if (bouton != null)
            {
                bouton.onClick.RemoveAllListeners();
                bouton.onClick.AddListener(action);
            }
        }

        /// <summary>
        /// Shows a lobby invitation. The newness test runs before the stored id is overwritten.
        /// Re-posing the same id refreshes text, layout and buttons without restarting the fade or
        /// logging.
        /// </summary>
        public void Poser(UI2Invitations.Invitation invitation)
        {
            // Resets squad mode, so Rejoindre and Ignorer take the lobby path again.
            EstEscouade = false;
            PoserLeLibelleDuPremierGeste("ui2_social_rejoindre_ami", "JOIN");
            bool nouvelleInvitation = !string.Equals(invitationCourante,
                invitation.invitationId, System.StringComparison.Ordinal);
            invitationCourante = invitation.invitationId ?? string.Empty;
            codeCourant = invitation.code ?? string.Empty;
            if (libelle != null)
            {
                libelle.text = UI2Strings.Format("ui2_social_invitation_toast",
                    UI2Strings.CurrentLanguageCode(),
                    "{0} invites you to their lobby", invitation.TexteRiche());
            }
            // The avatar is always set with an empty identifier here.
            UI2AmiLigne.PoserLAvatar(avatar, camee, string.Empty);
            ReposerChez(transform.parent as RectTransform);
            PoserLesGestes();
            if (nouvelleInvitation)
            {
                chrono = 0f;
                if (groupe != null)
                {
                    groupe.alpha = 0f;
                }
                Debug.Log("[BBBUI2] " + Tag
                          + " invitation=" + invitationCourante
                          + " code=" + codeCourant);
            }
        }

        /// <summary>Le geste social reçoit son vocabulaire canonique à chaque changement.</summary>
        private void PoserLeLibelleDuPremierGeste(string terme, string repli)
        {
            if (boutonRejoindre == null || boutonRejoindre.label == null)
            {
                return;
            }
            boutonRejoindre.label.text = UI2Strings.Resolve(
                terme, UI2Strings.CurrentLanguageCode(), repli);
        }

        /// <summary>
        /// Looks for a chrome relay on the host, then on the host's parent.
        /// </summary>
        private static UI2ChromeDuPc ChromeDeLHote(RectTransform hote)
        {
            if (hote == null)
            {
                return null;
            }
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(hote);
            if (chrome == null)
            {
                chrome = UI2RelaisDeChrome.ChromeDe(hote.parent as RectTransform);
            }
            return chrome;
        }

        public static bool MontrerLEscouade(UI2Escouade.Invitation invitation,
            RectTransform hote)
        {
            // A missing invitation or an empty id is rejected before any host or chrome lookup.
            if (invitation == null || string.IsNullOrEmpty(invitation.invitation_id))
            {
                return false;
            }
            UI2ChromeDuPc chrome = ChromeDeLHote(hote
                                                 ?? HoteDeLInvitation());
            if (chrome != null && chrome.isActiveAndEnabled)
            {
                return chrome.MontrerLInvitation(invitation);
            }
            UI2ToastInvitation instance = Instancier(hote);
            if (instance == null)
            {
                return false;
            }
            instance.PoserLEscouade(invitation);
            return true;
        }

        /// <summary>
        /// Shows a squad invitation. A different id clears the in-flight flag, so a request still
        /// pending for the old invitation does not lock the new one.
        /// </summary>
        public void PoserLEscouade(UI2Escouade.Invitation invitation)
        {
            bool nouvelleInvitation = !string.Equals(invitationCourante,
                invitation.invitation_id, System.StringComparison.Ordinal);
            EstEscouade = true;
            if (nouvelleInvitation)
            {
                gesteDEscouadeEnVol = false;
            }
            invitationCourante = invitation.invitation_id ?? string.Empty;
            codeCourant = string.Empty;
            // Under a UI2EcrinScreen the first button reads as join; elsewhere it reads as accept.
            bool versLEcran = transform.parent != null
                && transform.parent.GetComponentInParent<UI2EcrinScreen>() != null;
            PoserLeLibelleDuPremierGeste(
                versLEcran ? UI2ToastInvitation.TermeRejoindreDeLEcrin
                    : "ui2_party_accepter",
                versLEcran ? "JOIN" : "ACCEPT");
            if (libelle != null)
            {
                // A dash stands in for the name when the invitation has no sender.
                string meneur = invitation.from != null
                    ? UI2Handle.Riche(invitation.from.handle,
                        invitation.from.display_name, UI2Clair.EncreDouce,
                        invitation.from.anonymized)
                    : "—";
                libelle.text = UI2Strings.Format("ui2_party_toast",
                    UI2Strings.CurrentLanguageCode(), "{0} invites you to their squad", meneur);
            }
            UI2AmiLigne.PoserLAvatar(avatar, camee, string.Empty);
            ReposerChez(transform.parent as RectTransform);
            PoserLesGestes();
            if (nouvelleInvitation)
            {
                chrono = 0f;
                if (groupe != null)
                {
                    groupe.alpha = 0f;
                }
                Debug.Log("[BBBUI2] " + Tag
                          + " famille=escouade invitation=" + invitationCourante);
            }
        }

        /// <summary>
        /// Sends accept or decline for the shown squad invitation, once at a time. Without a
        /// backend client it only announces backend_unreachable and leaves the flag clear.
        /// </summary>
        private void GesteDEscouade(bool accepter)
        {
            if (gesteDEscouadeEnVol)
            {
                return;
            }
            RectTransform hote = transform.parent as RectTransform;
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                UI2Bandeau.AnnoncerLaRaison("backend_unreachable", hote);
                return;
            }
            gesteDEscouadeEnVol = true;
            // The id and session generation are captured now. The callback compares against them,
            // not against whatever the toast shows later.
            string identifiant = invitationCourante;
            int generation = UI2Stubs.GenerationDeSession;
            System.Action<UI2VerdictSocial> quandHonore = verdict =>
            {
                // A reply from an earlier session is dropped entirely.
                if (generation != UI2Stubs.GenerationDeSession)
                {
                    return;
                }
                // this != null uses Unity's destroyed-object check, so a reply after destruction
                // does not touch the fields.
                if (this != null)
                {
                    gesteDEscouadeEnVol = false;
                }
                UI2EscouadeActions.Verdict(verdict, HoteDeLInvitation());
                // The toast is removed on success, or when the invitation expired or is not found.
                // This happens only if the toast still shows that same squad invitation.
                if ((verdict.Reussi || verdict.Raison == "party_invitation_expired"
                    || verdict.Raison == "party_invitation_not_found")
                    && Courant != null && Courant.EstEscouade
                    && string.Equals(Courant.invitationCourante, identifiant,
                        System.StringComparison.Ordinal))
                {
                    Retirer();
                }
            };
            if (accepter)
            {
                client.AccepterInvitationEscouade(identifiant, quandHonore);
            }
            else
            {
                client.IgnorerInvitationEscouade(identifiant, quandHonore);
            }
        }

        /// <summary>
        /// Lobby buttons are always usable. Squad buttons are disabled while UI2Escouade reports a
        /// reply in flight for this id. Update calls this every frame.
        /// </summary>
        public void PoserLesGestes()
        {
            bool libre = !EstEscouade || !UI2Escouade.ReponseEnVol(invitationCourante);
            PoserLeGeste(boutonRejoindre, libre);
            PoserLeGeste(boutonIgnorer, libre);
        }

        private static void PoserLeGeste(UI2ButtonStyle bouton, bool libre)
        {
            if (bouton == null)
            {
                return;
            }
            bouton.SetUsable(libre);
            // In play mode only SetUsable runs; in edit mode UI2BoutonClair is also refreshed.
            if (Application.isPlaying)
            {
                return;
            }
            UI2BoutonClair clair = bouton.GetComponent<UI2BoutonClair>();
            if (clair != null)
            {
                clair.Rafraichir();
            }
        }

        /// <summary>
        /// Alpha rises linearly over DureeEntree in unscaled time, so it still runs when the time
        /// scale is zero. After 0.1 s the alpha is 0.5.
        /// </summary>
        private void Update()
        {
            PoserLesGestes();
            if (groupe != null && groupe.alpha < 1f)
            {
                chrono += Time.unscaledDeltaTime;
                groupe.alpha = Mathf.Clamp01(chrono / DureeEntree);
            }
            CoudreLeFocus();
        }

        /// <summary>
        /// Links the focus region from the current selection when it lies under the toast's parent.
        /// It unlinks when nothing is selected, the selection is outside, or a text field has
        /// input.
        /// </summary>
        private void CoudreLeFocus()
        {
            if (region == null)
            {
                return;
            }
            GameObject actuel = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                : null;
            if (actuel == null
                || !actuel.transform.IsChildOf(transform.parent)
                || UI2MenuBase.UneSaisieDeTexteALaMain())
            {
                region.DelierEntreePonctuelle();
                return;
            }
            region.RelierDepuis(actuel.GetComponent<UnityEngine.UI.Selectable>());
        }

        private void DecoudreLeFocus()
        {
            if (region != null)
            {
                region.DelierEntreePonctuelle();
            }
        }

        private void RendreLeFocus()
        {
            if (region != null)
            {
                region.RendreLeFocusPonctuel();
            }
        }

        /// <summary>
        /// Squad invitations go to the backend. Lobby ones ask the game bridge to join by code. On
        /// failure a reason banner is shown and the toast stays.
        /// </summary>
        public void Rejoindre()
        {
            if (EstEscouade)
            {
                GesteDEscouade(true);
                return;
            }
            string raison;
            if (!UI2GameBridge.DemanderARejoindreParCode(codeCourant, out raison))
            {
                UI2Bandeau.AnnoncerLaRaison(
                    raison, transform.parent as RectTransform);
                return;
            }
            Consommer("rejoindre");
        }

        public void Ignorer()
        {
            if (EstEscouade)
            {
                GesteDEscouade(false);
                return;
            }
            Consommer("ignorer");
        }

        /// <summary>Ferme puis retire l'invitation de son état et de ses bannières.</summary>
        private void Consommer(string geste)
        {
            string id = invitationCourante;
            Debug.Log("[BBBUI2] " + Tag + " geste=" + geste
                      + " invitation=" + id);
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client != null)
            {
                client.RetirerUneInvitation(id, null);
            }
            else
            {
                UI2Invitations.NoterLeRetrait(id);
            }
            UI2Invitations.NoterLeRetrait(id);
            Retirer();
        }

        /// <summary>
        /// Play mode uses deferred Destroy; edit mode needs DestroyImmediate.
        /// </summary>
        private static void Detruire(GameObject objet)
        {
            if (objet == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                Object.Destroy(objet);
            }
            else
            {
                Object.DestroyImmediate(objet);
            }
        }

        /// <summary>Fixture de test : retirer n'engage pas <c>Rejoindre</c> réel.</summary>
        public static void ResetForTests()
        {
            Detruire(Courant != null ? Courant.gameObject : null);
            Courant = null;
        }

    }
}
