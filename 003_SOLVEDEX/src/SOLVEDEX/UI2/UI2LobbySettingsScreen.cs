/*
 * Runs the lobby "match settings" page as a draft editor. Tabs pick a UI2SalonReglages tab, and
 * each pick rebuilds pooled setting rows, the arena tile grid, the footer switches and explicit
 * keyboard navigation. Arena and switch choices stay in brouillonArenes and the switches until
 * Confirmer writes them into UI2LobbySession and then closes the screen or replaces the lobby
 * screen. ApplyData loads the session into the draft and opens the Partie tab, so WireButtons or
 * Init must have wired the buttons first. When no catalogue arena is in rotation, the grid panel
 * is removed for good and the row area widens into the freed space.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Écran « Match party – Settings ». La pièce est une page entière : un bandeau d’entête, des
    /// plages d’onglets conduites par le clavier, le pointeur ou la molette
    /// (le contenu d’une plage défile seul, sur place), la grille des arènes dans un panneau propre
    /// et une confirmation dans le pied.
    /// Les réglages qu’un onglet expose restent posés entre les onglets : on peut les régler sur
    /// plusieurs pages puis les confirmer d’un geste. La grille des arènes reste dans la donnée des
    /// réglages, même hors de son onglet, pour ne jamais perdre le choix fait sur une autre page.
    /// </summary>
    public sealed class UI2LobbySettingsScreen : UI2HubScreen, IScrollHandler
    {
        public const string CatalogName = "UI2LobbySettingsScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2LobbySettingsScreen";
        /// <summary>
        /// The three tags repeat the prefixes written in this screen's log lines: AppliedTag for
        /// Confirmer and OnCancel, PoseTag for each row build and OngletTag for each tab change.
        /// </summary>
        public const string AppliedTag = "UI2_REGLAGES_APPLIQUES";
        public const string PoseTag = "UI2_SALON_POSE";
        public const string OngletTag = "UI2_SALON_ONGLET";

        public TextMeshProUGUI titre;
        public TextMeshProUGUI avisLectureSeule;

        /// <summary>
        /// Maps a flat tile index to a grid row when navigation is wired: with 3 columns, tile 7
        /// sits in row 7 / 3 = 2, and only tiles 0, 3, 6 and so on start a row.
        /// </summary>
        public const int ColonnesDeLaGrille = 3;

        public TextMeshProUGUI avisArenes;
        public RectTransform piedDeLignes;
        public TextMeshProUGUI compteurArenes;
        /// <summary>
        /// When set, rows get the flat skin and text floor, and the playlist notice moves from
        /// avisArenes into avisLectureSeule.
        /// </summary>
        public bool clair;
        /// <summary>
        /// Width given to every row through PoserLaLargeurDEmploi; it grows by the freed width when
        /// the arena grid is removed.
        /// </summary>
        public float largeurDeLigneEnEmploi;

        public RectTransform soulignement;
        public RectTransform fenetreDeDefilement;
        public ScrollRect defilement;
        public RectTransform listeLignes;
        public TextMeshProUGUI etatVide;
        public RectTransform panneauCartes;
        public RectTransform tuilesArenes;
        public UI2Switch interrupteurEffetsDeTemps;
        public UI2Switch interrupteurLobbyPublic;
        /// <summary>« Salon rejoignable » : bascule montrée seulement quand la présence du salon doit battre.</summary>
        public UI2Switch interrupteurSalonRejoignable;
        public TextMeshProUGUI etiquetteSalonRejoignable;
        public UI2ButtonStyle boutonConfirmer;
        public UI2Tooltip infobulle;
        /// <summary>
        /// Sibling index the footer takes among the rows on the Partie tab; -1, or any index not
        /// below the row count, sends it to the last place.
        /// </summary>
        public int piedRangPartie = -1;
        public List<UI2ButtonStyle> onglets = new List<UI2ButtonStyle>();
        /// <summary>
        /// Tiles found under tuilesArenes by CollecterLesArenes; read by the grid refresh and by
        /// navigation wiring.
        /// </summary>
        readonly List<UI2MapTile> arenes = new List<UI2MapTile>();
        /// <summary>
        /// Row instances shown now; Vider returns each one to reserveBriques before a rebuild.
        /// </summary>
        readonly List<GameObject> lignes = new List<GameObject>();
        /// <summary>
        /// Arena keys being edited; tiles change only this list, and the session sees it only on
        /// Confirmer.
        /// </summary>
        readonly List<string> brouillonArenes = new List<string>();
        /// <summary>Briques de lignes recyclées d’une pose à l’autre.</summary>
        readonly UI2ReserveBriques reserveBriques = new UI2ReserveBriques();
        /// <summary>
        /// Tab shown now; its int value also indexes onglets, so tab buttons must be listed in enum
        /// order.
        /// </summary>
        UI2SalonReglages.Onglet ongletCourant;
        /// <summary>
        /// Set by OnCancel and cleared by Init; while set, Confirmer and OnSubmit post nothing.
        /// </summary>
        bool annule;
        /// <summary>
        /// One-way flag: once the grid is removed, nothing in this class sets it back, so later
        /// grid refreshes and wheel routing skip the grid.
        /// </summary>
        bool grilleRetiree;

        public UI2SalonReglages.Onglet OngletCourant => ongletCourant;
        /// <summary>Lignes réellement construites pour l’onglet courant.</summary>
        public int LignesAffichees => lignes.Count;
        public IList<string> BrouillonArenes => brouillonArenes;
        /// <summary>
        /// Read from the session on every access, so rights that change between rebuilds show on
        /// the next rebuild.
        /// </summary>
        public bool LectureSeule => !UI2LobbySession.PeutReglerLaPartie;

        protected override void WireButtons()
        {
            // Arena tiles are collected on every call, while tab and confirm wiring runs only once
            // thanks to the cable flag.
            base.WireButtons();
            CablerUneFois();
            CollecterLesArenes();
        }

        /// <summary>
        /// Guards CablerUneFois so that WireButtons and Init, which both call it, bind each
        /// listener only once.
        /// </summary>
        bool cable;

        /// <summary>Le câblage des onglets et de la confirmation se pose une seule fois.</summary>
        void CablerUneFois()
        {
            if (cable)
            {
                return;
            }
            cable = true;
            for (int i = 0; i < onglets.Count; i++)
            {
                Button bouton = Bouton(onglets[i]);
                if (bouton == null)
                {
                    continue;
                }
                // The tab index becomes the enum value. The local is declared inside the loop, so
                // each lambda keeps its own tab instead of the final loop value.
                UI2SalonReglages.Onglet cible = (UI2SalonReglages.Onglet)i;
                Lier(bouton, () => Choisir(cible));
            }
            Button confirmation = Bouton(boutonConfirmer);
            Lier(confirmation, Confirmer);
            UI2AttrapePointeur.AssurerSurLaFenetre(transform as RectTransform);
        }

        /// <summary>
        /// The screen catches the wheel itself and passes the event on to the ScrollRect chosen by
        /// DefilementServi; with no target the wheel does nothing.
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            ScrollRect cible = DefilementServi(eventData);
            if (cible != null)
            {
                cible.OnScroll(eventData);
            }
        }

        /// <summary>La plage qui déborde reçoit la molette ; quand les deux débordent, le pointeur choisit.
        /// Une liste ouverte garde sa molette.</summary>
        public ScrollRect DefilementServi(PointerEventData eventData)
        {
            // While a choice list is open, the screen returns null and forwards nothing, so the
            // wheel stays with the list.
            if (UI2ListeDeChoix.Ouverte != null)
            {
                return null;
            }
            ScrollRect generique = Deborde(defilement) ? defilement : null;
            // A plain rows list and a grid both qualify only when their content is taller than
            // their window.
            ScrollRect arenes = Deborde(DefilementDesArenes()) ? DefilementDesArenes() : null;
            // L'intention suit le pointeur : la molette posée sur la grille sert la grille.
            if (generique != null && arenes != null)
            {
                RectTransform panneau = arenes.transform as RectTransform;
                // The pointer test uses the event's press camera; without an event or a panel
                // rect, the wheel falls back to the rows list.
                bool surLese = eventData != null && panneau != null
                    && RectTransformUtility.RectangleContainsScreenPoint(panneau, eventData.position, eventData.pressEventCamera);
                return surLese ? arenes : generique;
            }
            // With at most one overflowing area, that area wins; with none, the result is null.
            return generique != null ? generique : arenes;
        }

        /// <summary>Le défilement qui porte la grille des arènes ; aucun quand la grille est retirée.</summary>
        ScrollRect DefilementDesArenes()
        {
            if (grilleRetiree || tuilesArenes == null)
            {
                return null;
            }
            // The search starts at tuilesArenes itself and includes inactive parents, so the
            // grid's ScrollRect is found even while it is switched off.
            return tuilesArenes.GetComponentInParent<ScrollRect>(true);
        }

        static bool Deborde(ScrollRect rect)
        {
            // Inactive, horizontal-only or content-less scroll areas never count as overflowing.
            if (rect == null || !rect.isActiveAndEnabled || !rect.vertical || rect.content == null)
            {
                return false;
            }
            // Falls back to the ScrollRect's own rect when no viewport is set. The 0.5 margin
            // absorbs rounding: content 600.3 high in a 600 window does not overflow, 600.6 does.
            RectTransform fenetre = rect.viewport != null ? rect.viewport : rect.transform as RectTransform;
            return fenetre != null && rect.content.rect.height > fenetre.rect.height + 0.5f;
        }

        static Button Bouton(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Button>() : null;
        }

        void CollecterLesArenes()
        {
            arenes.Clear();
            if (tuilesArenes != null)
            {
                // Collects inactive tiles too, so hidden tiles keep a click handler and take part
                // in navigation.
                tuilesArenes.GetComponentsInChildren(true, arenes);
            }
            for (int i = 0; i < arenes.Count; i++)
            {
                UI2MapTile carte = arenes[i];
                string cle = carte.cle;
                bool aleatoire = carte.estAleatoire;
                Button bouton = Bouton(carte.bouton);
                if (bouton == null)
                {
                    continue;
                }
                // Clearing first keeps repeated WireButtons calls from stacking several toggles on
                // one click.
                bouton.onClick.RemoveAllListeners();
                // La clé et la nature de la tuile sont figées dans le lambda.
                bouton.onClick.AddListener(() => BasculerLArene(cle, aleatoire));
            }
        }

        public override void Init()
        {
            // The cancel flag is cleared before base.Init, so a reopened screen can confirm again;
            // the tab goes back to Partie.
            annule = false;
            base.Init();
            CablerUneFois();
            ongletCourant = UI2SalonReglages.Onglet.Partie;
        }

        public override void Cleanup()
        {
            // Rows go back to the pool before the tab state is forgotten and the base teardown
            // runs.
            Vider();
            // Une lecture non confirmée ne déborde pas sur la session suivante.
            UI2SalonReglages.Oublier();
            base.Cleanup();
        }

        protected override void ApplyData()
        {
            // Une scène relancée démarre d’un brouillon sans résidu.
            UI2SalonReglages.Oublier();
            // The draft starts as a copy of the session's arena list, so tile clicks never touch
            // the session before confirmation.
            brouillonArenes.Clear();
            brouillonArenes.AddRange(UI2LobbySession.Arenes);
            // PoserSansEvenement shows the session values without raising change events while the
            // page is loading.
            PoserInterrupteur(interrupteurEffetsDeTemps, UI2LobbySession.EffetsDeTemps);
            PoserInterrupteur(interrupteurLobbyPublic, UI2LobbySession.LobbyPublic);
            PoserInterrupteur(interrupteurSalonRejoignable, UI2Presence.JoignableVoulu);
            // Runs before Choisir, so the joinable toggle's active state is final when navigation
            // is chained and ToggleVivant checks it.
            MontrerLaBasculeDeJonction();
            Choisir(UI2SalonReglages.Onglet.Partie);
        }

        /// <summary>«Salon rejoignable» n’est montré que lorsque la présence doit battre.
        /// La bascule, son étiquette et sa ligne du pied restent absentes sinon.</summary>
        void MontrerLaBasculeDeJonction()
        {
            // The joinable toggle and its label are only switched when their state differs, which
            // avoids needless activation calls.
            bool doitBattre = UI2Presence.DoitBattre;
            if (interrupteurSalonRejoignable != null
                && interrupteurSalonRejoignable.gameObject.activeSelf != doitBattre)
            {
                interrupteurSalonRejoignable.gameObject.SetActive(doitBattre);
            }
            if (etiquetteSalonRejoignable != null
                && etiquetteSalonRejoignable.gameObject.activeSelf != doitBattre)
            {
                etiquetteSalonRejoignable.gameObject.SetActive(doitBattre);
            }
            AllumerLaLigneDuPied(interrupteurSalonRejoignable, doitBattre);
            /* La ligne « Lobby public » du pied reste éteinte. */
            AllumerLaLigneDuPied(interrupteurLobbyPublic, false);
        }

        /// <summary>La bascule vit dans une fiche du pied : c’est la fiche entière qui s’allume ou s’éteint.</summary>
        void AllumerLaLigneDuPied(UI2Switch interrupteur, bool visible)
        {
            if (interrupteur == null || piedDeLignes == null)
            {
                return;
            }
            // Only a toggle whose parent is a direct child of piedDeLignes counts as a card; any
            // other layout leaves visibility unchanged.
            Transform fiche = interrupteur.transform.parent;
            if (fiche == null || fiche.parent != piedDeLignes)
            {
                return;
            }
            if (fiche.gameObject.activeSelf != visible)
            {
                fiche.gameObject.SetActive(visible);
            }
        }

        static void PoserInterrupteur(UI2Switch interrupteur, bool valeur)
        {
            if (interrupteur != null)
            {
                interrupteur.PoserSansEvenement(valeur);
            }
        }

        /// <summary>Bascule d’onglet : ne retombe jamais sur « Partie » ni ne remonte le brouillon.</summary>
        public void Choisir(UI2SalonReglages.Onglet onglet)
        {
            ongletCourant = onglet;
            RetirerLaGrilleHorsRotation();
            PoserLesOnglets();
            PoserLaGrilleDArenes();
            // Rows come from LignesVisibles for the chosen tab, while BasculerLArene rebuilds from
            // LignesDe.
            PoserLesLignes(UI2SalonReglages.LignesVisibles(onglet));
            Debug.Log("[BBBUI2] UI2_SALON_ONGLET onglet=" + onglet
                + " lignes=" + lignes.Count
                + " cartes=" + (onglet == UI2SalonReglages.Onglet.Cartes ? 1 : 0));
        }

        void PoserLesOnglets()
        {
            int visibles = 0;
            for (int i = 0; i < onglets.Count; i++)
            {
                UI2ButtonStyle bouton = onglets[i];
                if (bouton == null)
                {
                    continue;
                }
                // L'onglet courant n'est jamais masqué.
                bool montre = i == (int)ongletCourant || UI2SalonReglages.OngletVisible((UI2SalonReglages.Onglet)i);
                if (bouton.gameObject.activeSelf != montre)
                {
                    bouton.gameObject.SetActive(montre);
                }
                if (montre)
                {
                    visibles++;
                }
            }
            /* Le rang d'onglets disparaît s'il n'en montre qu'un. */
            Transform rang = onglets.Count > 0 && onglets[0] != null ? onglets[0].transform.parent : null;
            if (rang != null && rang != transform && rang.gameObject.activeSelf != (visibles > 1))
            {
                rang.gameObject.SetActive(visibles > 1);
            }
            for (int i = 0; i < onglets.Count; i++)
            {
                UI2ButtonStyle bouton = onglets[i];
                if (bouton == null)
                {
                    continue;
                }
                // C'est la donnée qui tient l'onglet actif : le survol n'a plus à le distinguer.
                bool actif = i == (int)ongletCourant;
                // Active styling is driven by actifPermanent, then ApplyVisualState redraws the
                // button at once.
                bouton.actifPermanent = actif;
                bouton.ApplyVisualState();
                if (actif)
                {
                    PoserLeSoulignement(bouton);
                }
            }
        }

        /// <summary>Le soulignement se pose sous l’onglet actif.</summary>
        void PoserLeSoulignement(UI2ButtonStyle actif)
        {
            if (soulignement == null || actif == null)
            {
                return;
            }
            // The underline is placed by the shared helper of the settings screen, aligned on the
            // active tab's button.
            UI2SettingsScreen.PoserLaPiecePartagee(soulignement, actif);
        }

        /* -- Liste des réglages ---------------------------------------------- */

        void PoserLesLignes(IList<UI2Reglages.Ligne> donnees)
        {
            // Current rows are returned to the pool first, so the loop below can reuse them.
            Vider();
            string culture = UI2Strings.CurrentLanguageCode();
            bool vide = donnees == null || donnees.Count == 0;
            // The Cartes tab builds no rows because the grid fills it. It also hides the
            // empty-state text, which is set here but only shown on other tabs.
            bool cartes = ongletCourant == UI2SalonReglages.Onglet.Cartes;
            if (cartes)
            {
                vide = true;
            }
            if (etatVide != null)
            {
                etatVide.gameObject.SetActive(vide && !cartes);
                if (vide)
                {
                    etatVide.text = UI2Strings.Resolve("ui2_salon_sans_equipes", culture,
                        "NO TEAM SETTINGS IN FREE-FOR-ALL.");
                }
            }
            string raisonDuRefus = string.Empty;
            if (donnees != null)
            {
                // Keeps the reason of the first read-only row whose reason is not empty; this
                // becomes the tab notice when the session itself is editable.
                for (int i = 0; i < donnees.Count && raisonDuRefus.Length == 0; i++)
                {
                    if (donnees[i].nature == UI2Reglages.Nature.Lecture)
                    {
                        raisonDuRefus = donnees[i].raison;
                    }
                }
            }
            if (listeLignes != null && !vide)
            {
                // One row template serves every setting; the compact variant of the screen picks
                // its own template. Reaching here means donnees is non-null.
                GameObject brique = UI2Bricks.LoadPour("LigneReglage", UI2VarianteCompacte.EstUneVariante(this));
                if (brique != null)
                {
                    for (int i = 0; i < donnees.Count; i++)
                    {
                        // Instances come from the pool under listeLignes. PreparerBriqueNee
                        // translates labels only for bricks the pool reports through
                        // naitRenseigne.
                        GameObject instance = reserveBriques.Prendre(brique, listeLignes, out bool naitRenseigne);
                        instance.name = brique.name;
                        lignes.Add(instance);
                        if (naitRenseigne)
                        {
                            PreparerBriqueNee(instance);
                        }
                        UI2LigneReglage ligne = instance.GetComponent<UI2LigneReglage>();
                        if (ligne == null)
                        {
                            continue;
                        }
                        ligne.Modele = UI2SalonReglages.Modele;
                        ligne.PoserLaLargeurDEmploi(largeurDeLigneEnEmploi);
                        // The second argument is true only for the last row, e.g. index 4 of 5.
                        ligne.Montrer(donnees[i], i == donnees.Count - 1);
                        if (clair)
                        {
                            // Peau plate : échelle propre au salon et plancher des textes.
                            ligne.PoserLaPeauPlate(
                                96f, 40f, UI2Clair.SalonStepper,
                                20f, 20f, 22f, 22f);
                            UI2VarianteCompacte.PlancherDesTextes(ligne);
                        }
                        // Tooltip wiring comes after Montrer, because it looks for whichever input
                        // Montrer left active.
                        PoserLInfobulle(ligne, donnees[i]);
                    }
                }
            }
            if (piedDeLignes != null)
            {
                // Le pied n'est montré que sur l'onglet « Partie ».
                bool piedVisible = ongletCourant == UI2SalonReglages.Onglet.Partie;
                if (piedDeLignes.gameObject.activeSelf != piedVisible)
                {
                    piedDeLignes.gameObject.SetActive(piedVisible);
                }
            }
            if (piedDeLignes != null && piedDeLignes.parent == listeLignes)
            {
                /* Dans la liste, le pied prend sa rangée sur l'onglet « Partie », sinon la dernière place. */
                if (ongletCourant == UI2SalonReglages.Onglet.Partie && piedRangPartie >= 0 && piedRangPartie < lignes.Count)
                {
                    piedDeLignes.SetSiblingIndex(piedRangPartie);
                }
                else
                {
                    piedDeLignes.SetAsLastSibling();
                }
            }
            // Notices, read-only state, layer alignment and navigation are set before the layout
            // is measured, so AjusterLeDefilement measures the final content.
            PoserLAvis(raisonDuRefus);
            AppliquerLaLectureSeule();
            RealignerLesEnfantsNes();
            ChainerLesLignes();
            bool defile = AjusterLeDefilement();
            Debug.Log("[BBBUI2] UI2_SALON_POSE onglet=" + ongletCourant
                + " lignes=" + lignes.Count + " defile=" + defile
                + " lectureSeule=" + LectureSeule);
        }

        /// <summary>Pose l’avis de la playlist et l’avis de lecture seule ou de l’onglet.</summary>
        void PoserLAvis(string raisonDeLOnglet)
        {
            // A non-empty playlist reason means the arena selection cannot be used as it stands.
            string raisonDeLaPlaylist = UI2SalonReglages.RaisonDeLaPlaylist();
            bool playlistImpossible = !string.IsNullOrEmpty(raisonDeLaPlaylist);
            // In the flat skin, avisArenes is not touched; the playlist reason is shown through
            // avisLectureSeule below instead.
            if (avisArenes != null && !clair)
            {
                avisArenes.gameObject.SetActive(playlistImpossible);
                if (playlistImpossible)
                {
                    avisArenes.text = UI2Capabilities.ReasonText(raisonDeLaPlaylist);
                }
            }
            if (avisLectureSeule == null)
            {
                return;
            }
            // A read-only session shows the session's refusal reason, which takes priority over a
            // read-only row's reason.
            string raison = LectureSeule
                ? UI2LobbySession.RaisonDeRefusDesReglages() : raisonDeLOnglet;
            // The flat skin falls back to the playlist reason only while the grid is present; once
            // the grid is removed, that reason is dropped.
            if (clair && string.IsNullOrEmpty(raison) && !grilleRetiree)
            {
                raison = raisonDeLaPlaylist;
            }
            bool visible = !string.IsNullOrEmpty(raison);
            avisLectureSeule.gameObject.SetActive(visible);
            if (visible)
            {
                avisLectureSeule.text = UI2Capabilities.ReasonText(raison);
            }
        }

        void PoserLInfobulle(UI2LigneReglage vue, UI2Reglages.Ligne ligne)
        {
            if (infobulle == null || vue == null)
            {
                return;
            }
            string description = DescriptionDe(ligne.cle);
            if (string.IsNullOrEmpty(description))
            {
                return;
            }
            // The tooltip source is the row's live input, else its read-only text, made
            // raycast-hittable so the pointer can reach it, else the row root.
            Selectable entree = EntreeDeLaLigne(vue.gameObject);
            GameObject source;
            if (entree != null)
            {
                source = entree.gameObject;
            }
            else if (vue.lecture != null)
            {
                vue.lecture.raycastTarget = true;
                source = vue.lecture.gameObject;
            }
            else
            {
                source = vue.gameObject;
            }
            // The component is added once per object. Pooled rows that are reused get their fields
            // overwritten, not a second component.
            UI2TooltipSource annonce = source.GetComponent<UI2TooltipSource>();
            if (annonce == null)
            {
                annonce = source.AddComponent<UI2TooltipSource>();
            }
            annonce.infobulle = infobulle;
            annonce.termeTitre = ligne.terme;
            annonce.termeDescription = description;
        }

        /// <summary>
        /// Maps a setting key to the string key of its description; any other key gives empty, and
        /// that row gets no tooltip.
        /// </summary>
        static string DescriptionDe(string cle)
        {
            switch (cle)
            {
                case "teamCount": return "ui2_lobby_mod_mode_desc";
                case "matchScoreGoal": return "ui2_lobby_mod_objectif_desc";
                case "powerupSpawnFrequency": return "ui2_lobby_mod_pouvoirs_desc";
                case "friendlyFire": return "ui2_lobby_mod_tir_allie_desc";
                case "disabledDeathmatchLevelPaths": return "ui2_lobby_mod_arenes_desc";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Rows are pooled, not destroyed, so a tab change reuses their objects.
        /// </summary>
        void Vider()
        {
            for (int i = 0; i < lignes.Count; i++)
            {
                reserveBriques.Rendre(lignes[i]);
            }
            lignes.Clear();
        }

        static void DetruireBrique(GameObject brique)
        {
            if (brique == null)
            {
                return;
            }
            // Destroy is deferred and only valid while playing; DestroyImmediate is used in edit
            // mode.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(brique);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(brique);
            }
        }

        /// <summary>
        /// Une brique née neuve reçoit ses libellés traduits.
        /// </summary>
        void PreparerBriqueNee(GameObject brique)
        {
            if (brique == null)
            {
                return;
            }
            // A label failure is logged with the exception type only, and the row stays shown with
            // whatever text it has.
            try
            {
                UI2Strings.Apply(brique);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[BBBUI2] UI2_SALON_LIBELLES " + exception.GetType().Name, this);
            }
        }

        /// <summary>
        /// Les enfants nés sont alignés sur la couche de l’écran.
        /// </summary>
        void RealignerLesEnfantsNes()
        {
            // A failure while aligning layers is logged by type and does not stop the rest of the
            // rebuild.
            try
            {
                UI2Bootstrap.AlignScreenLayerAtOpen(this);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[BBBUI2] UI2_SALON_LAYER " + exception.GetType().Name, this);
            }
        }

        /// <summary>
        /// Pas de défilement sur une liste courte : elle est alors centrée dans la fenêtre.
        /// Une liste qui déborde défile depuis son haut.
        /// </summary>
        bool AjusterLeDefilement()
        {
            if (listeLignes == null || fenetreDeDefilement == null)
            {
                return false;
            }
            /* La mise en page est reconstruite pour mesurer la hauteur réellement affichée. */
            LayoutRebuilder.ForceRebuildLayoutImmediate(listeLignes);
            float hauteurUtile = listeLignes.rect.height;
            float fenetre = fenetreDeDefilement.rect.height;
            // Uses the same 0.5 margin as Deborde, so the wheel routing and this decision agree.
            bool defile = hauteurUtile > fenetre + 0.5f;
            if (defilement != null)
            {
                UI2ListeDefilante.ArmerLeDefilement(defilement, defile);
                if (defile)
                {
                    // An overflowing list starts at its top (normalized 1).
                    defilement.verticalNormalizedPosition = 1f;
                }
            }
            // A short list is centred: 300 high in a 500 window gives y = -(500 - 300) * 0.5 =
            // -100; an overflowing list is pinned at zero.
            listeLignes.anchoredPosition = defile
                ? Vector2.zero
                : new Vector2(0f, -(fenetre - hauteurUtile) * 0.5f);
            return defile;
        }

        /// <summary>
        /// Chaîne verticale de la navigation : onglet actif → lignes → pied → Confirmer.
        /// </summary>
        void ChainerLesLignes()
        {
            // Rows without an active input are skipped, so navigation jumps over them.
            List<Selectable> entrees = new List<Selectable>();
            for (int i = 0; i < lignes.Count; i++)
            {
                Selectable entree = EntreeDeLaLigne(lignes[i]);
                if (entree != null)
                {
                    entrees.Add(entree);
                }
            }
            // The bounds check keeps a tab enum that has no matching button from throwing.
            Selectable ongletActif = onglets.Count > (int)ongletCourant
                && onglets[(int)ongletCourant] != null
                    ? onglets[(int)ongletCourant].GetComponent<Selectable>()
                    : null;
            Selectable confirmation = boutonConfirmer != null
                ? boutonConfirmer.GetComponent<Selectable>() : null;
            // The first live footer switch follows the rows; with none, Confirm does.
            Selectable apresLaListe = PremiereEntreeDuPied() ?? confirmation;
            for (int i = 0; i < entrees.Count; i++)
            {
                // With inputs a, b and c: a goes up to the active tab, each goes down to the next,
                // and c goes down to the footer or Confirm.
                Selectable haut = i == 0 ? ongletActif : entrees[i - 1];
                Selectable bas = i == entrees.Count - 1 ? apresLaListe : entrees[i + 1];
                Chainer(entrees[i], haut, bas);
            }
            // L'onglet actif descend vers la première ligne, ou directement vers le pied.
            if (ongletActif != null)
            {
                var navOngletActif = ongletActif.navigation;
                navOngletActif.mode = Navigation.Mode.Explicit;
                // With no rows, the tab goes straight down to the footer or Confirm.
                navOngletActif.selectOnDown = entrees.Count > 0 ? entrees[0] : apresLaListe;
                ongletActif.navigation = navOngletActif;
            }
            Selectable selecteurCourant = entrees.Count > 0 ? entrees[entrees.Count - 1] : ongletActif;
            // Only a footer switch gets its up link here; Confirm's up link is set by
            // ChainerLePied.
            if (apresLaListe != null && apresLaListe != confirmation && selecteurCourant != null)
            {
                /* Le haut du pied retombe sur la dernière ligne, ou sur l'onglet courant quand il n'y en a pas. */
                var nav = apresLaListe.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = selecteurCourant;
                apresLaListe.navigation = nav;
            }
            ChainerLePied(confirmation, selecteurCourant);
            // The grid is sewn last, because Chainer clears left and right links that the grid
            // wiring then sets again.
            CoudreLaGrilleDArenes(entrees, apresLaListe);
        }

        /// <summary>
        /// Le panneau des arènes se greffe à la colonne des lignes.
        /// A droite, chaque ligne vise la première tuile de la rangée correspondante.
        /// A gauche, la première tuile de chaque rangée revient à la ligne correspondante.
        /// Vers le bas, la dernière tuile repart vers la sortie.
        /// </summary>
        void CoudreLaGrilleDArenes(List<Selectable> colonne, Selectable sortie)
        {
            // A hidden or removed panel leaves all row links vertical only.
            if (panneauCartes == null || !panneauCartes.gameObject.activeSelf)
            {
                return;
            }
            List<Selectable> tuilesNavigables = new List<Selectable>();
            for (int i = 0; i < arenes.Count; i++)
            {
                Selectable tuile = arenes[i] != null && arenes[i].bouton != null
                    ? arenes[i].bouton.GetComponent<Selectable>() : null;
                if (tuile != null)
                {
                    tuilesNavigables.Add(tuile);
                }
            }
            if (tuilesNavigables.Count == 0)
            {
                return;
            }
            // Holds the first row when rows exist, but is only read when colonne is empty, where
            // it is the active tab's Selectable.
            Selectable ongletActif = colonne.Count > 0 ? colonne[0] : onglets.Count > (int)ongletCourant
                && onglets[(int)ongletCourant] != null ? onglets[(int)ongletCourant].GetComponent<Selectable>() : null;
            for (int i = 0; i < colonne.Count; i++)
            {
                var nav = colonne[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                // With 7 tiles, the last grid row is (7 - 1) / 3 = 2. Row 0 goes right to tile 0,
                // row 1 to tile 3, and rows 2 and beyond to tile 6; the outer Min keeps the index
                // inside the list.
                int premiereDeLaRangee = Mathf.Min(i, (tuilesNavigables.Count - 1) / ColonnesDeLaGrille);
                nav.selectOnRight = tuilesNavigables[Mathf.Min(premiereDeLaRangee * ColonnesDeLaGrille, tuilesNavigables.Count - 1)];
                colonne[i].navigation = nav;
            }
            /* Sans ligne, l'onglet actif mène à la grille. */
            if (ongletActif != null && colonne.Count == 0)
            {
                var nav = ongletActif.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnRight = tuilesNavigables[0];
                ongletActif.navigation = nav;
            }
            for (int i = 0; i < tuilesNavigables.Count; i++)
            {
                // Only the first tile of each grid row gets a left link: tile 6 goes back to row
                // min(2, rows - 1), or to the tab when there are no rows.
                if (i % ColonnesDeLaGrille == 0)
                {
                    Selectable retour = colonne.Count > 0
                        ? colonne[Mathf.Min(i / ColonnesDeLaGrille, colonne.Count - 1)]
                        : ongletActif;
                    if (retour == null)
                    {
                        continue;
                    }
                    var nav = tuilesNavigables[i].navigation;
                    nav.mode = Navigation.Mode.Explicit;
                    nav.selectOnLeft = retour;
                    tuilesNavigables[i].navigation = nav;
                }
            }
            if (sortie != null)
            {
                // Only the last tile's down link is set; other tiles keep their own down links.
                Selectable derniere = tuilesNavigables[tuilesNavigables.Count - 1];
                var nav = derniere.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnDown = sortie;
                derniere.navigation = nav;
            }
        }

        /// <summary>Le premier interrupteur réellement montré du pied.</summary>
        Selectable PremiereEntreeDuPied()
        {
            // Checks switches in the same order ChainerLePied stacks them, so the result is the
            // top of the footer stack.
            Selectable rejoignable = ToggleVivant(interrupteurSalonRejoignable);
            if (rejoignable != null)
            {
                return rejoignable;
            }
            Selectable effets = ToggleVivant(interrupteurEffetsDeTemps);
            return effets != null ? effets : ToggleVivant(interrupteurLobbyPublic);
        }

        /// <summary>Les interrupteurs montrés du pied forment leur propre pile qui descend vers *Confirmer*.</summary>
        void ChainerLePied(Selectable confirmer, Selectable retourHaut)
        {
            // The first switch's up link is left for ChainerLesLignes, which points it at the last
            // row or the tab.
            List<Selectable> montres = new List<Selectable>(3);
            Selectable rejoignable = ToggleVivant(interrupteurSalonRejoignable);
            if (rejoignable != null)
            {
                montres.Add(rejoignable);
            }
            Selectable effetsDeTemps = ToggleVivant(interrupteurEffetsDeTemps);
            if (effetsDeTemps != null)
            {
                montres.Add(effetsDeTemps);
            }
            Selectable lobbyPublic = ToggleVivant(interrupteurLobbyPublic);
            if (lobbyPublic != null)
            {
                montres.Add(lobbyPublic);
            }
            for (int i = 0; i < montres.Count; i++)
            {
                var nav = montres[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                if (i > 0)
                {
                    nav.selectOnUp = montres[i - 1];
                }
                nav.selectOnDown = i == montres.Count - 1 ? confirmer : montres[i + 1];
                montres[i].navigation = nav;
            }
            /* Une confirmation en navigation explicite remonte vers le dernier interrupteur, ou vers le haut donné. */
            if (confirmer != null && confirmer.navigation.mode == Navigation.Mode.Explicit)
            {
                // With no live switch, Confirm goes up to retourHaut: the last row, or the active
                // tab when there are none.
                Selectable apresLeNecessaire = montres.Count > 0 ? montres[montres.Count - 1] : retourHaut;
                if (apresLeNecessaire != null)
                {
                    var nav = confirmer.navigation;
                    nav.selectOnUp = apresLeNecessaire;
                    confirmer.navigation = nav;
                }
            }
        }

        static Selectable ToggleVivant(UI2Switch interrupteur)
        {
            // A toggle counts only while active in the hierarchy, so a hidden card or a hidden
            // footer takes it out of every chain.
            return interrupteur != null && interrupteur.toggle != null && interrupteur.toggle.gameObject.activeInHierarchy
                ? interrupteur.toggle : null;
        }

        static void Chainer(Selectable cible, Selectable haut, Selectable bas)
        {
            Navigation nav = cible.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = haut;
            nav.selectOnDown = bas;
            // Side links are cleared so that stale grid links from a previous build do not remain.
            nav.selectOnLeft = null;
            nav.selectOnRight = null;
            cible.navigation = nav;
        }

        /// <summary>L’entrée réellement affichée dans une ligne : sa commande, sinon son curseur, sinon
        /// son interrupteur ; une ligne sans aucun des trois n’en a pas.</summary>
        static Selectable EntreeDeLaLigne(GameObject brique)
        {
            UI2LigneReglage ligne = brique != null ? brique.GetComponent<UI2LigneReglage>() : null;
            if (ligne == null)
            {
                return null;
            }
            // Each control is tested with activeSelf, so a row hidden by a parent may still report
            // an input.
            if (ligne.commande != null && ligne.commande.gameObject.activeSelf)
            {
                return ligne.commande.GetComponent<Selectable>();
            }
            if (ligne.curseur != null && ligne.curseur.gameObject.activeSelf)
            {
                return ligne.curseur;
            }
            if (ligne.interrupteur != null && ligne.interrupteur.gameObject.activeSelf)
            {
                return ligne.interrupteur.toggle;
            }
            return null;
        }

        protected override Selectable[] OrdreDeFocus()
        {
            // The focus order is the tabs in list order, then Confirm, then the inherited back
            // prompt; missing or non-Selectable entries are skipped.
            List<Selectable> ordre = new List<Selectable>();
            for (int i = 0; i < onglets.Count; i++)
            {
                Ajouter(ordre, onglets[i]);
            }
            Ajouter(ordre, boutonConfirmer);
            Ajouter(ordre, promptRetour);
            return ordre.ToArray();
        }

        static void Ajouter(List<Selectable> ordre, UI2ButtonStyle style)
        {
            Selectable selectable = style != null ? style.GetComponent<Selectable>() : null;
            if (selectable != null)
            {
                ordre.Add(selectable);
            }
        }

        /// <summary>
        /// Vrai quand aucune arène du catalogue n’est en rotation : la grille n’a alors rien à offrir.
        /// </summary>
        public static bool GrilleHorsRotation
        {
            get
            {
                // Keys the catalogue lookup does not find are skipped. An empty catalogue also
                // gives true, since the loop never returns false.
                foreach (string cle in UI2Stubs.CatalogueDArenes)
                {
                    CarteDuCatalogue carte = OnlineRandomMapCatalog.FindCarteByKey(cle);
                    if (carte != null && carte.Rotation)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool GrilleRetiree => grilleRetiree;

        /// <summary>
        /// Retire le panneau des arènes et élargit la zone des lignes, l’avis et le pied
        /// jusqu’au bord droit qu’occupait la grille.
        /// </summary>
        void RetirerLaGrilleHorsRotation()
        {
            // Runs at most once: it needs the flag unset, both rects present and no arena in
            // rotation.
            if (grilleRetiree || panneauCartes == null || fenetreDeDefilement == null
                || !GrilleHorsRotation)
            {
                return;
            }
            RectTransform boutique = fenetreDeDefilement.parent as RectTransform;
            // The area holding the rows window must be a sibling of the grid panel, so both edges
            // are measured in the same local space; otherwise nothing changes.
            if (boutique == null || boutique.parent != panneauCartes.parent)
            {
                return;
            }
            grilleRetiree = true;
            // Example: area from -400 to 100 and panel from 120 to 400 give a span of -400 to 400,
            // width 800, and delta 800 - 500 = 300.
            float gaucheCible = Mathf.Min(BordGauche(boutique), BordGauche(panneauCartes));
            float droiteCible = Mathf.Max(BordDroit(boutique), BordDroit(panneauCartes));
            float delta = (droiteCible - gaucheCible) - boutique.rect.width;
            boutique.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, droiteCible - gaucheCible);
            Vector3 position = boutique.localPosition;
            // After resizing, the x position is set so the area's left edge lands back at the
            // target left edge, whatever its pivot.
            position.x = gaucheCible - boutique.rect.xMin;
            boutique.localPosition = position;
            panneauCartes.gameObject.SetActive(false);
            if (compteurArenes != null)
            {
                compteurArenes.text = "—";
            }
            /* Le bloc du compteur, celui de l'avis des arènes et la barre de défilement de la grille s'éteignent. */
            Eteindre(compteurArenes != null ? compteurArenes.transform.parent : null);
            Eteindre(avisArenes != null ? avisArenes.transform.parent : null);
            ScrollRect defileGrille = tuilesArenes != null ? tuilesArenes.GetComponentInParent<ScrollRect>(true) : null;
            Eteindre(defileGrille != null && defileGrille.verticalScrollbar != null
                ? defileGrille.verticalScrollbar.transform : null);
            // The row width and the dependent rects grow by the same delta, so rows built later
            // fill the new width.
            largeurDeLigneEnEmploi += delta;
            Elargir(listeLignes, delta);
            Elargir(etatVide != null ? etatVide.rectTransform : null, delta);
            if (piedDeLignes != null)
            {
                Elargir(piedDeLignes, delta);
                /* Les fiches du pied et leur filet s'élargissent aussi. */
                for (int i = 0; i < piedDeLignes.childCount; i++)
                {
                    RectTransform enfant = piedDeLignes.GetChild(i) as RectTransform;
                    Elargir(enfant, delta);
                    /* Une largeur préférée posée suit le même élargissement. */
                    LayoutElement mesure = enfant != null ? enfant.GetComponent<LayoutElement>() : null;
                    // Only a preferred width already set above zero is raised; zero or unset
                    // values are left to the layout.
                    if (mesure != null && mesure.preferredWidth > 0f)
                    {
                        mesure.preferredWidth += delta;
                    }
                    Elargir(enfant != null ? enfant.Find("Filet") as RectTransform : null, delta);
                }
            }
            if (avisLectureSeule != null)
            {
                RectTransform porteur = avisLectureSeule.transform.parent as RectTransform;
                /* La bande de l'avis s'élargit aussi, sauf si c'est la zone déjà élargie. */
                if (porteur != null && porteur != boutique)
                {
                    Elargir(porteur, delta);
                }
                Elargir(avisLectureSeule.rectTransform, delta);
            }
            Debug.Log("[BBBUI2] UI2_SALON_GRILLE_RETIREE raison=rotation-rooftop-seulement largeur="
                + (droiteCible - gaucheCible) + " delta=" + delta);
        }

        static float BordGauche(RectTransform r)
        {
            // Edges are in the parent's local space: local x plus the rect's own min or max.
            return r.localPosition.x + r.rect.xMin;
        }

        static float BordDroit(RectTransform r)
        {
            return r.localPosition.x + r.rect.xMax;
        }

        static void Eteindre(Transform t)
        {
            if (t != null && t.gameObject.activeSelf)
            {
                t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Seuls les rectangles à ancrage horizontal unique sont élargis ; le bord du côté de l’ancre
        /// (ou le centre) reste en place.
        /// </summary>
        static void Elargir(RectTransform r, float delta)
        {
            // Stretched rects are skipped because their width follows the parent; only rects whose
            // horizontal anchors coincide are resized.
            if (r == null || !Mathf.Approximately(r.anchorMin.x, r.anchorMax.x))
            {
                return;
            }
            float ancrage = r.anchorMin.x;
            float gauche = r.localPosition.x + r.rect.xMin;
            float droite = r.localPosition.x + r.rect.xMax;
            float centre = (gauche + droite) * 0.5f;
            r.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, r.rect.width + delta);
            Vector3 position = r.localPosition;
            // Anchor 0 keeps the left edge, anchor 1 the right edge, and any other anchor the
            // centre: a 200-wide rect at 0..200 with anchor 0 and delta 300 spans 0..500.
            if (Mathf.Approximately(ancrage, 0f))
            {
                position.x = gauche - r.rect.xMin;
            }
            else if (Mathf.Approximately(ancrage, 1f))
            {
                position.x = droite - r.rect.xMax;
            }
            else
            {
                position.x = centre - r.rect.center.x;
            }
            r.localPosition = position;
        }

        void PoserLaGrilleDArenes()
        {
            // A removed grid is never shown again on later tab changes.
            if (grilleRetiree)
            {
                return;
            }
            if (panneauCartes != null && !panneauCartes.gameObject.activeSelf)
            {
                panneauCartes.gameObject.SetActive(true);
            }
            for (int i = 0; i < arenes.Count; i++)
            {
                UI2MapTile carte = arenes[i];
                if (carte == null)
                {
                    continue;
                }
                // The random tile is ticked when the draft holds at least as many keys as the
                // catalogue, e.g. 8 of 8; other tiles are ticked when their key is in the draft.
                carte.SetCochee(carte.estAleatoire
                    ? brouillonArenes.Count >= UI2Stubs.CatalogueDArenes.Length
                    : brouillonArenes.Contains(carte.cle));
                /* Le nom de l'arène est repris à chaque pose. */
                if (carte.nom != null && !carte.estAleatoire)
                {
                    carte.nom.text = UI2Stubs.NomDArene(carte.cle);
                }
                // In read-only mode tiles are greyed, and BasculerLArene ignores them as well.
                Griser(carte.bouton, !LectureSeule);
            }
            if (compteurArenes != null)
            {
                // Shows draft count over catalogue size, e.g. "5 / 8" with the fallback format.
                compteurArenes.text = string.Format(
                    UI2Strings.Resolve("ui2_salon_playlist_valeur", UI2Strings.CurrentLanguageCode(), "{0} / {1}"),
                    brouillonArenes.Count,
                    UI2Stubs.CatalogueDArenes.Length);
            }
        }

        /// <summary>Tuile unitaire ou aléatoire : l’aléa remplit le brouillon de tout le catalogue, une tuile précise se bascule.</summary>
        public void BasculerLArene(string cle, bool aleatoire)
        {
            // Read-only sessions keep the draft unchanged, even if a tile is still clickable.
            if (LectureSeule)
            {
                return;
            }
            if (aleatoire)
            {
                // The random tile does not toggle: pressing it again leaves the draft filled with
                // the whole catalogue.
                brouillonArenes.Clear();
                brouillonArenes.AddRange(UI2Stubs.CatalogueDArenes);
            }
            else if (brouillonArenes.Contains(cle))
            {
                brouillonArenes.Remove(cle);
            }
            else
            {
                brouillonArenes.Add(cle);
            }
            PoserLaGrilleDArenes();
            // Rows and notices are rebuilt, so the playlist reason is checked again against the
            // new draft.
            PoserLesLignes(UI2SalonReglages.LignesDe(ongletCourant));
        }

        /// <summary>Toutes les saisies sont rendues non interactables, les textes restent lisibles (SetUsable).</summary>
        void AppliquerLaLectureSeule()
        {
            bool utilisable = !LectureSeule;
            for (int i = 0; i < lignes.Count; i++)
            {
                // Editable sessions leave row controls as Montrer set them; only read-only mode
                // forces every Selectable in each row, inactive ones included, to
                // non-interactable.
                if (utilisable)
                {
                    continue;
                }
                foreach (Selectable control in lignes[i].GetComponentsInChildren<Selectable>(true))
                {
                    control.interactable = false;
                }
            }
            // Footer switches and Confirm follow the same flag in both directions.
            GriserInterrupteur(interrupteurEffetsDeTemps, utilisable);
            GriserInterrupteur(interrupteurLobbyPublic, utilisable);
            GriserInterrupteur(interrupteurSalonRejoignable, utilisable);
            if (boutonConfirmer != null)
            {
                boutonConfirmer.SetUsable(utilisable);
            }
        }

        static void Griser(UI2ButtonStyle style, bool utilisable)
        {
            if (style != null)
            {
                style.SetUsable(utilisable);
            }
        }

        static void GriserInterrupteur(UI2Switch interrupteur, bool utilisable)
        {
            if (interrupteur != null && interrupteur.toggle != null)
            {
                interrupteur.toggle.interactable = utilisable;
            }
        }

        /// <summary>Confirmer poste le brouillon comme état de session et rafraîchit le lobby ouvert.
        /// Un écran en sortie ou annulé ne confirme plus rien.</summary>
        public void Confirmer()
        {
            // A screen that is leaving finishes the current exit instead of confirming.
            if (UI2Transitions.EstEnSortie(this))
            {
                UI2Transitions.TerminerLaSortieEnCours();
                Debug.Log("[BBBUI2] UI2_REGLAGES_APPLIQUES decision=ignoree cause=ecran-en-sortie consequence=sortie-terminee");
                return;
            }
            if (annule)
            {
                Debug.Log("[BBBUI2] UI2_REGLAGES_APPLIQUES decision=ignoree cause=ecran-annule");
                return;
            }
            if (LectureSeule)
            {
                // Lecture seule : rien n'est posé.
                return;
            }
            // A missing switch posts the session's current value, so that setting stays as it is.
            UI2LobbySession.PoserEffetsDeTemps(Lire(interrupteurEffetsDeTemps, UI2LobbySession.EffetsDeTemps));
            UI2LobbySession.PoserLobbyPublic(Lire(interrupteurLobbyPublic, UI2LobbySession.LobbyPublic));
            // PoserLeJoignable reports through its result whether the joinable choice was taken,
            // and only then is it logged.
            if (UI2Presence.PoserLeJoignable(Lire(interrupteurSalonRejoignable, UI2Presence.JoignableVoulu)))
            {
                Debug.Log("[BBBUI2] UI2_REGLAGES_APPLIQUES joignable="
                    + (UI2Presence.JoignableVoulu ? "1" : "0"));
            }
            UI2LobbySession.PoserLesArenes(brouillonArenes);
            // Returns whether confirming changed the lobby layout; the screen name is then derived
            // from the session's new layout.
            bool disposition = UI2SalonReglages.Confirmer();
            string ecran = UI2LobbyScreen.NomDEcran(UI2LobbySession.Disposition);
            Debug.Log("[BBBUI2] UI2_REGLAGES_APPLIQUES disposition=" + UI2LobbySession.Disposition
                + " remplacement=" + (disposition ? "oui" : "non")
                + " objectif=" + UI2LobbySession.Objectif
                + " arenes=" + UI2LobbySession.Arenes.Count);
            /* Un changement de disposition remplace l'écran du lobby ; à défaut, l'écran se ferme et le lobby se rafraîchit. */
            if (disposition)
            {
                // When the lobby is replaced by the new layout's screen, nothing else happens;
                // otherwise this screen closes only if it is on top, and the open lobby refreshes.
                if (UI2LobbyScreen.RemplacerParLaDisposition(ecran, this))
                {
                    return;
                }
                if (IsTopMenu())
                {
                    UI2Menus.CloseTop();
                }
                UI2LobbyScreen.RafraichirLeLobbyOuvert();
                return;
            }
            // With no layout change, the top menu closes and the open lobby refreshes in place.
            UI2Menus.CloseTop();
            UI2LobbyScreen.RafraichirLeLobbyOuvert();
        }

        static bool Lire(UI2Switch interrupteur, bool defaut)
        {
            return interrupteur != null ? interrupteur.Valeur : defaut;
        }

        protected override void OnCancel()
        {
            Debug.Log("[BBBUI2] UI2_REGLAGES_APPLIQUES decision=annulee");
            // The flag is set before closing, so a confirm arriving during the close is ignored;
            // forgetting drops any unconfirmed tab state.
            annule = true;
            UI2SalonReglages.Oublier();
            UI2Menus.CloseTop();
            UI2LobbyScreen.RafraichirLeLobbyOuvert();
        }

        protected override void OnSubmit()
        {
            // Submit passe par la même confirmation que la souris.
            Button confirmation = Bouton(boutonConfirmer);
            // When there is no button, or a guard would refuse, Confirmer is called directly so
            // its own checks run, log or finish the exit.
            if (confirmation == null || annule || LectureSeule || UI2Transitions.EstEnSortie(this))
            {
                Confirmer();
                return;
            }
            // Otherwise the click event is invoked, so keyboard submit takes the same listener
            // path as a mouse click.
            confirmation.onClick.Invoke();
        }
    }
}
