/*
 * Shows one shared matchmaking search banner on top of whichever screen can host it. Preparer
 * builds the banner once from a prefab under a reserve transform. In play mode that prefab loads
 * asynchronously, so building may only succeed on a later call. Actualiser first ticks
 * matchmaking, then either hides the banner or moves it to the host through PoserChez, and opens
 * the ready-check modal once a match is found. PoserChez redraws text and layout only when a
 * watched value changes. In one layout branch, CederLaHauteur pushes page pieces down and keeps
 * snapshots, which RendreLaHauteur restores before any re-layout, host change, suspension or
 * destruction.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    public sealed class UI2RechercheVisible : MonoBehaviour
    {
        /// <summary>
        /// The single shared instance. Preparer sets it, and OnDestroy clears it only if it still
        /// points to the instance being destroyed. While it is non-null, Preparer returns at once,
        /// so a second banner is never built.
        /// </summary>
        private static UI2RechercheVisible courante;

        public TextMeshProUGUI texte;
        public UI2ButtonStyle bouton;

        private UI2RegionDeFocus region;
        private RectTransform porteur;
        /// <summary>
        /// These fields hold the values behind the last render. PoserChez compares the live values
        /// against them and rebuilds text, button and layout only on a difference. The -1 start can
        /// never equal a floored search time of zero or more.
        /// </summary>
        private int secondeMontree = -1;
        private UI2FileEscouade.Cohorte cohorteMontree;
        private UI2Matchmaking.Etat etatMontre;
        private bool annulerMontre;
        private bool annulationMontree;
        private bool assemblageMontre;
        private string modeMontre;
        private string langueMontree;
        private Vector2 tailleMontree;
        // Chargee en tache de fond : un chargement synchrone coute des
        // millisecondes visibles.
        private static UnityEngine.ResourceRequest preparation;
        private static GameObject briquePreparee;

        public static UI2RechercheVisible Courante => courante;

        /// <summary>
        /// Returns the cached prefab. In edit mode it loads synchronously through UI2Bricks.Load.
        /// In play mode the first call starts an async request and returns null until the request
        /// reports isDone. After that, the asset is cast to GameObject and cached, so Preparer
        /// simply retries on later calls.
        /// </summary>
        private static GameObject Brique()
        {
            if (briquePreparee != null) return briquePreparee;
            if (!Application.isPlaying)
                return briquePreparee = UI2Bricks.Load("BandeDeRecherche");
            if (preparation == null)
                preparation = Resources.LoadAsync<GameObject>(
                    "UI2/Prefabs/Briques/BandeDeRecherche");
            if (preparation.isDone) briquePreparee = preparation.asset as GameObject;
            return briquePreparee;
        }

        // La bande est instanciée une seule fois sous la réserve et reste
        // inactive tant que personne ne la montre.
        public static void Preparer(Transform reserve)
        {
            // Guards the single instance, and needs a parent to park the banner under.
            if (courante != null || reserve == null) return;
            var brique = Brique();
            if (brique == null) return;
            var objet = Instantiate(brique, reserve, false);
            objet.name = "BandeRecherchePartagee";
            // The banner is created inactive. OnEnable, and with it the wiring of the cancel
            // button, only runs once PoserChez activates it.
            objet.SetActive(false);
            // On the compact profile the banner is scaled to 0.8. The pill and compact-row
            // branches of Placer divide target widths by this scale so the on-screen width still
            // matches. For example, a 400-wide pill gives a 500 sizeDelta at 0.8.
            if (UI2Appareil.Courant == UI2Appareil.Profil.Compact)
            {
                const float echelle = 0.8f;
                objet.transform.localScale = new Vector3(echelle, echelle, echelle);
            }
            // La bande n'a pas l'usage du chrome de tenue porté par la brique.
            var tenue = objet.GetComponent<UI2ChromeTenue>();
            if (tenue != null)
            {
                // The component is disabled before Detruire because Destroy in play mode only
                // takes effect at the end of the frame.
                tenue.enabled = false;
                Detruire(tenue);
            }
            courante = objet.AddComponent<UI2RechercheVisible>();
            courante.texte = objet.transform.Find("Contenu/Libelle")?.GetComponent<TextMeshProUGUI>();
            courante.bouton = objet.transform.Find("Contenu/BoutonMatchmaking")?.GetComponent<UI2ButtonStyle>();
            // Both the label and the cancel button are required. If either is missing, the whole
            // object is destroyed and courante is reset, so a later call can try again.
            if (courante.texte == null || courante.bouton == null)
            {
                Detruire(objet);
                courante = null;
                return;
            }
            // The focus region starts on the cancel button, has priority -30, and does not take
            // the opening focus.
            courante.region = objet.AddComponent<UI2RegionDeFocus>();
            courante.region.nomRegion = "Recherche";
            courante.region.priorite = -30;
            courante.region.OffreLeFocusDOuverture = false;
            courante.region.premiereSelection = courante.bouton.GetComponent<UnityEngine.UI.Selectable>();
            courante.region.sortieVersLEcran = true;
            // Clears the runtime listeners on the prefab's button, so only Annuler, added later by
            // Cabler, answers clicks.
            courante.bouton.GetComponent<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
            var groupe = objet.GetComponent<CanvasGroup>();
            if (groupe != null) groupe.alpha = 1;
            var surface = objet.GetComponent<UI2Surface>();
            if (surface != null)
                surface.PoserLePreset(UI2Surface.Preset.SocialVerre, false);
        }

        public static void BattreLHorloge(float delta)
        {
            // Matchmaking is only ticked while an intention is active.
            if (UI2Matchmaking.IntentionActive) UI2Matchmaking.Tick(delta);
        }

        // L'écran qui accueille la bande. Null quand aucun écran ne
        // peut la recevoir.
        public static RectTransform HoteDeLaRecherche()
        {
            // An invitation toast's authorised host takes precedence over every other test below,
            // including the in-match check.
            var hote = UI2ToastInvitation.HoteAutorise();
            if (hote != null) return hote;
            // Une partie en cours efface la bande.
            if (UI2BattementSocial.EtatDuJoueur() == "in_match") return null;
            // Le menu gagnant, le sommet de la pile.
            var sommet = UI2Menus.SommetOuvert();
            // The top open menu qualifies only if all of the following hold: it is open and
            // enabled, it has a Wrapper, it is not a UI2EcrinScreen, it is either a section screen
            // or a section sub-page, and its wrapper is active with a CanvasGroup alpha above
            // zero.
            if (sommet == null || !sommet.IsOpen
                || !sommet.isActiveAndEnabled || sommet.Wrapper == null) return null;
            if (sommet is UI2EcrinScreen) return null;
            if (UI2TableDesSections.DeLEcran(sommet.ScreenName) == null
                && !sommet.EstUneSousPageDeSection) return null;
            var groupe = sommet.Wrapper.GetComponent<CanvasGroup>();
            if (!sommet.Wrapper.gameObject.activeInHierarchy
                || (groupe != null && groupe.alpha <= 0f)) return null;
            return sommet.Wrapper;
        }

        /// <summary>
        /// Calls Preparer every time, so an async prefab load that was not ready earlier is picked
        /// up once it finishes.
        /// </summary>
        public static void Actualiser(Transform reserve)
        {
            Preparer(reserve);
            UI2SearchBoundary.ActualiserLaTraversee();
            // Ticking happens before the host and state are read, so this call renders the state
            // produced by the tick.
            BattreLHorloge(Time.unscaledDeltaTime);
            var hote = HoteDeLaRecherche();
            // With no host or no active intention, the banner is suspended. Suspending also gives
            // back any height it had taken from the page.
            if (hote == null || !UI2Matchmaking.IntentionActive)
            {
                if (courante != null) courante.Suspendre();
                return;
            }
            // Un hub qui porte lui-même la bannière du matchmaking n'a pas
            // besoin de la bande.
            var hubHote = hote.GetComponentInParent<UI2HubScreen>();
            if (hubHote != null && hubHote.PorteLaBanniereDuMatchmaking)
            {
                if (courante != null) courante.Suspendre();
                return;
            }
            // courante may still be null if the prefab is not loaded yet. The ready-check step
            // below runs regardless.
            if (courante != null) courante.PoserChez(hote);
            // Partie trouvée : la fenêtre du ready check s'ouvre si elle ne
            // l'est pas déjà.
            if (UI2Matchmaking.Courant == UI2Matchmaking.Etat.MatchTrouve
                && UI2Menus.Has("UI2ReadyCheckModal")
                && !UI2Menus.IsScreenOpen(UI2Menus.Get("UI2ReadyCheckModal")))
            {
                UI2Menus.OpenModal("UI2ReadyCheckModal");
                UI2RetourDesMenus.Vibrer(UI2RetourDesMenus.Evenement.PartieTrouvee);
            }
        }

        public void PoserChez(RectTransform hote)
        {
            // Also true when the banner was inactive, so a return after Suspendre forces a full
            // redraw even on the same host.
            bool nouvelHote = porteur != hote || !gameObject.activeSelf;
            if (porteur != hote)
            {
                // Height ceded on the old page is restored before reparenting, because the
                // snapshots refer to pieces of that page.
                RendreLaHauteur();
                region.DelierEntreePonctuelle();
                transform.SetParent(hote, false);
                porteur = hote;
                // Au layer du porteur.
                foreach (var enfant in GetComponentsInChildren<Transform>(true))
                    enfant.gameObject.layer = hote.gameObject.layer;
            }
            gameObject.SetActive(true);
            // Hors lecture, le bouton est recâblé à chaque pose.
            if (!Application.isPlaying) Cabler();
            // Flooring means the text changes once per whole second. For example, 12.3 and 12.9
            // both give 12, so no redraw happens between them.
            int seconde = Mathf.FloorToInt(UI2Matchmaking.SecondesDeRecherche);
            var langue = UI2Strings.CurrentLanguageCode();
            if (nouvelHote || secondeMontree != seconde
                || etatMontre != UI2Matchmaking.Courant
                || annulerMontre != UI2Matchmaking.PeutAnnuler
                || annulationMontree != UI2Matchmaking.AnnulationEnCours
                || assemblageMontre != UI2Matchmaking.Assemblage
                || modeMontre != UI2Matchmaking.ModeActif
                || cohorteMontree != UI2FileEscouade.Courante
                || langueMontree != langue
                || tailleMontree != hote.rect.size)
            {
                secondeMontree = seconde;
                etatMontre = UI2Matchmaking.Courant;
                annulerMontre = UI2Matchmaking.PeutAnnuler;
                annulationMontree = UI2Matchmaking.AnnulationEnCours;
                assemblageMontre = UI2Matchmaking.Assemblage;
                modeMontre = UI2Matchmaking.ModeActif;
                cohorteMontree = UI2FileEscouade.Courante;
                langueMontree = langue;
                tailleMontree = hote.rect.size;
                // Hors recherche, le libellé bascule sur l'état serveur.
                texte.text = etatMontre == UI2Matchmaking.Etat.Recherche
                    ? UI2PresentationRecherche.Texte()
                    : UI2PresentationRecherche.Traduire(etatMontre == UI2Matchmaking.Etat.MatchTrouve
                        ? "ui2_ready_titre" : "ui2_mm_demarrage");
                // Focus is made punctual before the cancel button is hidden, because it is the
                // region's first selection.
                if (!annulerMontre) region.RendreLeFocusPonctuel();
                // Le bouton d'annulation disparait quand l'annulation n'est
                // pas possible.
                bouton.gameObject.SetActive(annulerMontre);
                bouton.SetUsable(annulerMontre);
                if (bouton.label != null) bouton.label.text =
                    UI2PresentationRecherche.Traduire("ui2_mm_annuler");
                // Placer runs before TenirLeRendu so the text is laid out at the final width. It
                // runs again afterwards because Placer's overlap test and CederLaHauteur measure
                // the banner's current rect.
                Placer();
                UI2PresentationRecherche.TenirLeRendu((RectTransform)transform, texte, bouton);
                Placer();
                UI2DevantLesVitrines.Assurer((RectTransform)transform)?.Poser();
            }
            // Runs on every call, outside the change test, because the selection can move without
            // any watched value changing.
            CoudreLeFocus();
        }

        // Largeur bornée, centrée, posée en haut de la page.
        private void Placer()
        {
            var mienne = (RectTransform)transform;
            var limites = porteur.rect;
            float gauche = limites.xMin + 16, droite = limites.xMax - 16;
            float ordonneeMax = limites.yMax - 8;
            var ecranSocial = porteur.GetComponentInParent<UI2SocialScreen>();
            var ecranParametres = porteur.GetComponentInParent<UI2SettingsScreen>();
            var toastParametres = UI2ToastInvitation.Courant;
            bool invitationParametres = toastParametres != null
                && toastParametres.transform.parent == porteur
                && toastParametres.gameObject.activeInHierarchy;
            // Beside the social panel, the banner's right edge stops 16 before the panel and its
            // top aligns with the panel top.
            if (ecranSocial != null
                && UI2Bandeau.LireLaBoite(porteur,
                    ecranSocial.contenuSocial?.parent as RectTransform,
                    out var boiteDeVolet))
            {
                droite = boiteDeVolet.xMin - 16;
                ordonneeMax = boiteDeVolet.yMax;
                // Le bouton fermer du volet ne doit pas chevaucher la bande.
                if (ecranSocial.promptFermer != null
                    && UI2Bandeau.LireLaBoite(porteur,
                        ecranSocial.promptFermer.transform as RectTransform,
                        out var boiteDeFermeture2)
                    && boiteDeFermeture2.Overlaps(new Rect(gauche,
                        ordonneeMax - mienne.rect.height, droite - gauche, mienne.rect.height)))
                    ordonneeMax = boiteDeFermeture2.yMin - 16;
                // Une invitation affichée dans le même hôte : la bande passe
                // sous sa boîte.
                if (invitationParametres
                    && UI2Bandeau.LireLaBoite(porteur,
                        toastParametres.transform as RectTransform, out var boiteDeInvitation2))
                    ordonneeMax = Mathf.Min(ordonneeMax, boiteDeInvitation2.yMin - 16);
            }
            else if (ecranParametres != null && ecranParametres.titre != null)
            {
                var titreParametres = ecranParametres.titre;
                // La bande commence après le texte du titre.
                if (titreParametres.textInfo.characterCount > 0)
                    gauche = Mathf.Max(gauche, porteur.InverseTransformPoint(titreParametres.transform.TransformPoint(
                        titreParametres.textBounds.max)).x + 16);
                if (invitationParametres
                    && UI2Bandeau.LireLaBoite(porteur, toastParametres.transform as RectTransform,
                        out var boiteDeInvitation3))
                    droite = boiteDeInvitation3.xMin - 16;
            }
            else if (UI2RelaisDeChrome.ChromeDe(porteur) is UI2ChromeDuPc chromePc
                && chromePc.capsule != null
                && UI2Bandeau.LireLaBoite(porteur, chromePc.capsule, out var bandeauPc))
            {
                // Chrome PC : la bande s'ancre sous la capsule.
                var ancrage = new Vector2(0.5f, 1f);
                mienne.anchorMin = mienne.anchorMax = ancrage;
                mienne.pivot = ancrage;
                float centrePc = bandeauPc.center.x;
                // Width is capped at 560. For example, a 700-wide capsule gives a 560 banner. The
                // top sits 24 below the capsule's bottom.
                float largeurPc = Mathf.Min(560f, bandeauPc.width);
                // Une page qui déclare sa colonne y recentre la bande.
                if (porteur.GetComponentInParent<IUI2PageQuiPlaceLaBandeAuPc>() is IUI2PageQuiPlaceLaBandeAuPc pagePc
                    && pagePc.ColonneDeLaBandeAuPc(porteur, out float gauchePc2, out float droitePc2)
                    && droitePc2 > gauchePc2)
                {
                    centrePc = (gauchePc2 + droitePc2) / 2f;
                    largeurPc = Mathf.Min(560f, droitePc2 - gauchePc2);
                }
                mienne.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeurPc);
                mienne.anchoredPosition = new Vector2(centrePc - limites.center.x,
                    bandeauPc.yMin - 24f - limites.yMax);
                return;
            }
            else
            {
                var hubCompact = porteur.GetComponentInParent<UI2HubScreen>();
                // Hors hub : la bande se pose sous la pilule des soldes.
                var pilule = hubCompact == null ? UI2BandeauHorsLigne.PiluleDesSoldes(porteur) : null;
                if (pilule != null && UI2Bandeau.LireLaBoite(porteur, pilule, out var boiteDePilule))
                {
                    // The 0.0001 floor keeps the division finite if the scale is zero.
                    float echelle = Mathf.Max(0.0001f, Mathf.Abs(mienne.localScale.x));
                    var ancrage = new Vector2(0.5f, 1f);
                    mienne.anchorMin = mienne.anchorMax = ancrage;
                    mienne.pivot = ancrage;
                    mienne.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, boiteDePilule.width / echelle);
                    mienne.anchoredPosition = new Vector2(boiteDePilule.center.x - limites.center.x,
                        boiteDePilule.yMin - 8f - limites.yMax);
                    // La page peut imposer le centre horizontal de la bande.
                    var pageQuiCede = porteur.GetComponentInParent<IUI2PageQuiCedeALaBande>();
                    // The page receives the banner's box as placed so far, and may return a
                    // different horizontal centre.
                    if (pageQuiCede != null
                        && UI2Bandeau.LireLaBoite(porteur, mienne, out var bande)
                        && pageQuiCede.PlaceDeLaBande(porteur, bande, out float centreX))
                        mienne.anchoredPosition = new Vector2(centreX - limites.center.x, mienne.anchoredPosition.y);
                    // Only this branch pushes page pieces aside. Every other branch leaves the
                    // layout untouched.
                    CederLaHauteur();
                    return;
                }
                if (hubCompact != null
                    && UI2VarianteCompacte.EstUneVariante(hubCompact)
                    && UI2PresentationRecherche.LireLaRangeeHauteCompacte(hubCompact, porteur,
                        out float gaucheRangee, out float droiteRangee, out float ordonneeRangee))
                {
                    var ancrage = new Vector2(0.5f, 1f);
                    mienne.anchorMin = mienne.anchorMax = ancrage;
                    mienne.pivot = ancrage;
                    mienne.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                        (droiteRangee - gaucheRangee) / Mathf.Max(0.0001f,
                            Mathf.Abs(mienne.localScale.x)));
                    mienne.anchoredPosition = new Vector2((gaucheRangee + droiteRangee) / 2f - limites.center.x,
                        ordonneeRangee - limites.yMax);
                    return;
                }
                // The final block below caps width at 560 and centres it. For a host spanning -500
                // to 500 with top 300, it gives a width of min(560, 968) = 560, x = 0 and y = 292
                // - 300 = -8, measured from the top-centre anchor.
                ordonneeMax = limites.yMax + UI2Bandeau.OrdonneeDeReposChez(porteur);
            }
            {
                float largeur = Mathf.Min(560f, droite - gauche);
                var ancrage = new Vector2(0.5f, 1f);
                mienne.anchorMin = mienne.anchorMax = ancrage;
                mienne.pivot = ancrage;
                mienne.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeur);
                mienne.anchoredPosition = new Vector2((gauche + droite) / 2f - limites.center.x,
                    ordonneeMax - limites.yMax);
            }
        }

        /// <summary>
        /// Links the region from the current selection only when all of these hold: the cancel
        /// button is shown, the selection lies inside the host, and no text entry has the hand.
        /// Otherwise it unlinks.
        /// </summary>
        private void CoudreLeFocus()
        {
            var selectionne = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (!bouton.gameObject.activeSelf || selectionne == null
                || !selectionne.transform.IsChildOf(porteur) || UI2MenuBase.UneSaisieDeTexteALaMain())
            {
                region.DelierEntreePonctuelle();
                return;
            }
            var toast = UI2ToastInvitation.Courant;
            // When an active toast is showing and the selection is outside it, the method returns
            // without linking or unlinking.
            if (toast != null && toast.gameObject.activeInHierarchy
                && !selectionne.transform.IsChildOf(toast.transform))
            {
                // Un toast affiché prend la main, la bande ne le recolle pas.
                return;
            }
            region.RelierDepuis(selectionne.GetComponent<UnityEngine.UI.Selectable>());
        }

        private void Annuler()
        {
            UI2Matchmaking.DemanderAnnulation();
        }

        private void Cabler()
        {
            if (bouton != null)
            {
                var jeu = bouton.GetComponent<UnityEngine.UI.Button>();
                jeu.onClick.RemoveListener(Annuler);
                jeu.onClick.AddListener(Annuler);
            }
        }

        private void OnEnable()
        {
            Cabler();
        }

        /// <summary>
        /// Besides unwiring, this makes focus punctual and unlinks, so a hidden banner keeps no
        /// focus links.
        /// </summary>
        private void OnDisable()
        {
            if (bouton != null)
                bouton.GetComponent<UnityEngine.UI.Button>().onClick.RemoveListener(Annuler);
            if (region != null)
            {
                region.RendreLeFocusPonctuel();
                region.DelierEntreePonctuelle();
            }
        }

        /// <summary>
        /// Height is given back even when the banner is already inactive. OnDisable's cleanup is
        /// run explicitly before the deactivation.
        /// </summary>
        private void Suspendre()
        {
            RendreLaHauteur();
            if (gameObject.activeSelf)
            {
                OnDisable();
                gameObject.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            RendreLaHauteur();
            OnDisable();
            if (courante == this) courante = null;
        }

        /// <summary>
        /// How far page pieces were pushed down in host units. It is zero when nothing was ceded.
        /// </summary>
        public float HauteurCedee { get; private set; }

        // La page a changé alors que la bande y est déjà posée : PoserChez ne
        // la replacerait pas (hôte inchangé), on la replace donc ici.
        public static void LaPageAChange(UI2MenuBase page)
        {
            // Acts only when the page's Wrapper is the current host and the banner is active.
            if (courante == null || page == null || courante.porteur == null
                || !courante.gameObject.activeSelf || courante.porteur != page.Wrapper) return;
            courante.Placer();
        }

        /// <summary>
        /// Restores first, so measurements start from the page's original layout and offsets never
        /// accumulate across calls.
        /// </summary>
        private void CederLaHauteur()
        {
            RendreLaHauteur();
            var cede = porteur != null ? porteur.GetComponentInParent<IUI2PageQuiCedeALaBande>() : null;
            if (cede == null) return;
            tamponDesPieces.Clear();
            cede.PiecesQuiCedent(tamponDesPieces);
            if (tamponDesPieces.Count == 0 || !UI2Bandeau.LireLaBoite(
                    porteur, (RectTransform)transform, out var bande)) { tamponDesPieces.Clear(); return; }
            // Hauteur que les graphiques visibles sous la bande débordent
            // au-dessus de son bas.
            float basBesoin = bande.yMin - 8;
            float hauteurDeva = 0f;
            for (int i = 0; i < tamponDesPieces.Count; i++)
            {
                var piece = tamponDesPieces[i].piece;
                if (piece == null || !piece.gameObject.activeInHierarchy) continue;
                tamponDesGraphiques.Clear();
                piece.GetComponentsInChildren(false, tamponDesGraphiques);
                for (int ig = 0; ig < tamponDesGraphiques.Count; ig++)
                {
                    var graph = tamponDesGraphiques[ig];
                    if (graph == null || !graph.enabled || graph.color.a < 0.05f
                        || !UI2Bandeau.LireLaBoite(porteur, graph.rectTransform, out var boite)
                        || boite.width <= 0.5f || boite.height <= 0.5f
                        || boite.xMax <= bande.xMin || boite.xMin >= bande.xMax
                        || boite.yMin >= bande.yMax) continue;
                    hauteurDeva = Mathf.Max(hauteurDeva, boite.yMax - basBesoin);
                }
            }
            tamponDesGraphiques.Clear();
            if (hauteurDeva > 0.5f)
            {
                for (int i = 0; i < tamponDesPieces.Count; i++)
                {
                    var piece = tamponDesPieces[i].piece;
                    if (piece == null) continue;
                    // The snapshot keeps the original values so RendreLaHauteur can put them back.
                    var snapshot = new PieceCedee { piece = piece,
                        position = piece.anchoredPosition, taille = piece.sizeDelta };
                    // hauteurDeva est une taille en repère de la page : elle se
                    // convertit à l'échelle des ancêtres de la pièce.
                    float echelleAncetres = piece.parent is RectTransform hoteDePiece
                        ? Mathf.Abs(porteur.InverseTransformVector(
                            hoteDePiece.TransformVector(Vector3.up)).y) : 1f;
                    float decalage = hauteurDeva / Mathf.Max(0.0001f, echelleAncetres);
                    // This case is tested before raccourcit, so it wins when both are set. The
                    // height shrinks by the offset and the position rises by offset × (1 - pivot).
                    // The math keeps the top edge fixed and raises the bottom edge by the offset.
                    // With pivot 0.5, a height of 100 and an offset of 38, the height becomes 62
                    // and the position moves up 19.
                    if (tamponDesPieces[i].basRemonte)
                    {
                        // La hauteur se retire au-dessus, le bas reste.
                        piece.sizeDelta = snapshot.taille - new Vector2(0f, decalage);
                        piece.anchoredPosition = snapshot.position
                            + new Vector2(0f, decalage * (1f - piece.pivot.y));
                    }
                    else if (tamponDesPieces[i].raccourcit)
                    {
                        // The height shrinks by the offset and the position drops by offset ×
                        // pivot. This keeps the bottom edge fixed and lowers the top edge by the
                        // offset.
                        piece.sizeDelta = snapshot.taille - new Vector2(0f, decalage);
                        piece.anchoredPosition = snapshot.position
                            - new Vector2(0f, decalage * piece.pivot.y);
                    }
                    else piece.anchoredPosition = snapshot.position - new Vector2(0f, decalage);
                    piecesCedees.Add(snapshot);
                }
                HauteurCedee = hauteurDeva;
            }
            tamponDesPieces.Clear();
        }

        /// <summary>
        /// Only the y of the position and the height are restored; the current x values are kept.
        /// Destroyed pieces are skipped. The list and HauteurCedee are then reset.
        /// </summary>
        private void RendreLaHauteur()
        {
            for (int i = 0; i < piecesCedees.Count; i++)
            {
                var p = piecesCedees[i];
                if (p.piece != null)
                {
                    p.piece.anchoredPosition = new Vector2(p.piece.anchoredPosition.x, p.position.y);
                    p.piece.sizeDelta = new Vector2(p.piece.sizeDelta.x, p.taille.y);
                }
            }
            piecesCedees.Clear();
            HauteurCedee = 0f;
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode, while DestroyImmediate is what Unity allows
        /// in edit mode.
        /// </summary>
        private static void Detruire(Object objet)
        {
            if (Application.isPlaying)
            {
                Destroy(objet);
                return;
            }
            DestroyImmediate(objet);
        }

        private readonly System.Collections.Generic.List<PieceCedee> piecesCedees
            = new System.Collections.Generic.List<PieceCedee>();
        /// <summary>
        /// Static scratch list shared by every call. CederLaHauteur clears it before filling it and
        /// again on each exit.
        /// </summary>
        private static readonly System.Collections.Generic.List<PieceQuiCede> tamponDesPieces
            = new System.Collections.Generic.List<PieceQuiCede>();
        // Tampon partagé : évite de bâtir une liste à chaque mesure.
        private static readonly System.Collections.Generic.List<UnityEngine.UI.Graphic> tamponDesGraphiques
            = new System.Collections.Generic.List<UnityEngine.UI.Graphic>();

        private struct PieceCedee
        {
            public RectTransform piece;
            public Vector2 position;
            public Vector2 taille;
        }

        // Une pièce de page qui cède sa hauteur à la bande.
        public struct PieceQuiCede
        {
            public RectTransform piece;
            public bool raccourcit;
            public bool basRemonte;

            /// <summary>
            /// Leaves basRemonte false, so the piece either shortens from the top or moves down
            /// whole.
            /// </summary>
            public PieceQuiCede(RectTransform piece, bool raccourcit)
            {
                this.piece = piece;
                this.raccourcit = raccourcit;
                this.basRemonte = false;
            }

            // Hauteur retirée au-dessus, le bas reste.
            public PieceQuiCede(RectTransform piece, bool raccourcit, bool basRemonte)
            {
                this.piece = piece;
                this.raccourcit = raccourcit;
                this.basRemonte = basRemonte;
            }
        }
        /// <summary>
        /// PiecesQuiCedent receives a list that has already been cleared, and adds the pieces to
        /// move. PlaceDeLaBande returns true to replace the banner's centre x, given in host space.
        /// </summary>
        public interface IUI2PageQuiCedeALaBande
        {
            void PiecesQuiCedent(System.Collections.Generic.List<PieceQuiCede> pieces);
            bool PlaceDeLaBande(UnityEngine.RectTransform porteur, UnityEngine.Rect bande, out float centreX);
        }

        // Page PC qui déclare la colonne libre où centrer la bande.
        public interface IUI2PageQuiPlaceLaBandeAuPc
        {
            /// <summary>
            /// Returns true with the left and right edges of the column, in the same space as the
            /// capsule box. They are used only when right exceeds left.
            /// </summary>
            bool ColonneDeLaBandeAuPc(UnityEngine.RectTransform porteur, out float gauche, out float droite);
        }
    }
}
