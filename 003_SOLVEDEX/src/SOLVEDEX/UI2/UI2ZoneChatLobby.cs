using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // LA ZONE DE CHAT DU LOBBY : le panneau flottant ou le tiroir integre, ouvert depuis le rail
    // d'icones.
    [DefaultExecutionOrder(-100)]
    public sealed class UI2ZoneChatLobby : MonoBehaviour, IUI2SuspenduParLaCache
    {
        public const string ResourcePath = "UI2/Prefabs/Briques/ZoneChatLobby";

        // L'ETAT VIDE PARLE : ce sont des cles de traduction, pas des textes en dur.
        public const string TermeSansSalon = "ui2_chat_lobby_sans_salon";
        public const string TermeSansEscouade = "ui2_chat_lobby_sans_escouade";
        // La version courte qui tient dans un tiroir compact.
        public const string TermeSansEscouadeCompact = "ui2_chat_sans_escouade_compact";
        // Le fil d'escouade vide n'est pas le salon vide : il le dit.
        public const string TermeFilDEscouadeVide = "ui2_chat_escouade_vide";
        // Les trois etats de la carte du fil du salon : connexion en cours, reessai, salon sans chat.
        public const string TermeSalonConnexion = "ui2_chat_salon_connexion";
        public const string TermeSalonReessai = "ui2_chat_salon_reessai";
        public const string TermeSalonSansChat = "ui2_chat_salon_absent";

        // Le relais du poll qui patine : la ligne de refus parle, le fil des messages reste a sa hauteur.
        public const string TermeReconnexion = "ui2_chat_salon_reconnexion";

        // Le titre de la carte d'etat par defaut.
        public const string TermeTitreDuFilVide = "ui2_chat_vide_titre";

        public RectTransform panneau;
        public CanvasGroup groupe;
        public ScrollRect defilement;
        public RectTransform lignes;
        public UI2ChatLine modeleLigne;
        public TMPro.TMP_InputField champ;
        public UI2ButtonStyle envoyer;
        public TMPro.TextMeshProUGUI etatVide;
        public TMPro.TextMeshProUGUI refus;
        public Selectable icone;
        public bool compacte;

        // Le tiroir integre dans l'ecran : il ne se ferme ni par un tap dehors ni par le retour.
        public bool integree;

        // Le signifiant de poignee : un chevron ferme quand le tiroir est replie, ouvert sinon.
        public TMPro.TextMeshProUGUI chevron;

        bool cable;
        bool envoiEnCours;

        // L'EMISSION EST UNE COUTURE : en production elle parle au backend ; ailleurs elle peut
        // repondre par un verdict sans socket.
        internal Action<string, string, Action<UI2VerdictSocial>> transport;
        float progression;

        UnityEngine.UI.Navigation navigationIcone;
        bool navigationMemorisee;

        // Le menu qui porte le tiroir, et la room affichee au dernier Repeindre.
        UI2MenuBase hote;
        string roomAffichee;
        UI2ChatSalon.EtatDuChatDeSalon etatSansRoomAffiche;

        public bool Ouverte { get; private set; }

        // Le chat ouvert : un seul a la fois, l'ouverture d'un autre ferme le precedent.
        public static UI2ZoneChatLobby Active { get; private set; }

        // Le retour est consomme par un seul canal a la fois : ce marqueur de frame le signale.
        static int retourConsomme = -1;
        public static bool RetourConsommeCetteFrame
            => retourConsomme == Time.frameCount;

        // Le fil est visible : un chat actif, ouvert, actif en scene et non suspendu.
        public static bool FilVisible
            => Active != null && Active.Ouverte && Active.isActiveAndEnabled && !Active.suspendue;

        // LES CONTROLES DE L'ECRAN QUE LE CHAT COUVRE sont eteints le temps qu'il est ouvert —
        // on memorise leur etat, la fermeture le rend.
        struct Verrou
        {
            public CanvasGroup groupe;
            public bool interactif;
            public bool bloqueLesClics;
        }

        const float DebordDuClicHors = 256f;

        /// <summary>
        /// This corner buffer is shared and static. BoiteMonde and CouvrirLEcran overwrite it on
        /// each call, so it must never be held across calls.
        /// </summary>
        static readonly Vector3[] coinsDuTiroir = new Vector3[4];

        readonly List<Verrou> verrous = new List<Verrou>();

        // Les liens de navigation qui visaient la tuile : ils sont redirigés vers l'entree vivante
        // du tiroir quand il est ouvert.
        readonly List<KeyValuePair<Selectable, int>> liensVersLaTuile
            = new List<KeyValuePair<Selectable, int>>();
        bool liensReleves;

        UnityEngine.UI.Button boutonReessayer;
        UI2HoteDEcran hoteDEcran;

        // La position du fil quand il a ete colle au bas : il y reste tant que l'operateur y est.
        float poseDuFil = float.NaN;

        void Awake() => Cabler();

        void OnEnable()
        {
            Cabler();
            UI2ChatSalon.Change += Repeindre;
            if (integree) Ouvrir();
            // The cache host may be null, and OnDisable checks for that before unregistering.
            hoteDeCache = UI2MenuBase.InscrireSousLaCache(this, this);
        }

        void OnDisable()
        {
            if (hoteDeCache != null) hoteDeCache.DesinscrireSousLaCache(this);
            hoteDeCache = null;
            // Clearing this flag means a later OnEnable starts listening for Change again.
            suspendue = false;
            UI2ChatSalon.Change -= Repeindre;
            Fermer(rendreFocus: false);
        }

        // Sous la cache, le fil n'ecoute plus `Change` ; a la reprise il se reabonne et se repeint.
        bool suspendue;
        UI2MenuBase hoteDeCache;

        public void SuspendreSousLaCache()
        {
            if (suspendue) return;
            suspendue = true;
            UI2ChatSalon.Change -= Repeindre;
        }

        public void ReprendreApresLaCache()
        {
            if (!suspendue) return;
            suspendue = false;
            // A disabled component stays unsubscribed. OnEnable subscribes it again later.
            if (!isActiveAndEnabled) return;
            // Removing the handler before adding it keeps it from being subscribed twice.
            UI2ChatSalon.Change -= Repeindre;
            UI2ChatSalon.Change += Repeindre;
            if (Ouverte) Repeindre();
        }

        public void Cabler()
        {
            // This runs only once. Awake, OnEnable and Ouvrir all call it, and the guard keeps
            // listeners from being added twice. If the field or the send button is missing,
            // nothing is wired and a later call tries again.
            if (cable || champ == null || envoyer == null) return;
            cable = true;

            UI2MenuBase.SaisieDesLOuverture(champ);

            // Entree envoie seulement quand la saisie a le focus.
            champ.onSubmit.AddListener(UI2MenuBase.EnSaisieSeulement(champ, Envoyer));

            envoyer.GetComponent<Button>().onClick.AddListener(Envoyer);
            // A refused press on the button still goes through Envoyer, so its guards decide and a
            // refusal reason can be shown.
            envoyer.onRefuse += _ => Envoyer();

            UI2ChampTexte.Poser(champ, "ui2_chat_salon_ouvrir", "LOBBY CHAT", "ui2_social_saisie", UI2Metrics.Current.chatLobbyLongueurMaxi, null);
            progression = 0f;
            AppliquerAnimation();
        }

        // Le clic du rail ; le panneau ouvert, un nouveau clic le ferme.
        public void Basculer()
        {
            if (Ouverte) Fermer();
            else Ouvrir();
        }

        // PANNEAU SANS FONDU : l'image complete tout de suite.
        public void OuvrirSansFondu()
        {
            Ouvrir();
            progression = 1f;
            AppliquerAnimation();
        }

        public void Ouvrir()
        {
            Cabler();

            // Only one chat is Active at a time. The previous one closes without taking focus, so
            // this panel keeps it.
            if (Active != null && Active != this) Active.Fermer(rendreFocus: false);
            Active = this;
            Ouverte = true;

            hote = GetComponentInParent<UI2MenuBase>();

            if (panneau != null)
                panneau.gameObject.SetActive(true);

            // Integre, l'ouverture ne deplace pas le tiroir parmi ses freres.
            if (!integree)
                transform.SetAsLastSibling();
            // The panel is brought to the front first, so the overlap test and the outside-tap
            // layer see the final order.
            PoserDevantLesVitrines();

            TenirLeClicHors();

            // Integrated drawers never lock what is around them. VerrouillerCeQueJeCouvre also
            // returns early in that case.
            if (!integree) VerrouillerCeQueJeCouvre();
            MontrerLaTuileSiReplie();

            Repeindre();
            // Opening always scrolls to the bottom, which is where the newest message is. This
            // happens after Repeindre so the content is already laid out.
            if (defilement != null) defilement.verticalNormalizedPosition = 0f;

            // La navigation propre de l'icone est sauvee, elle est rendue a la fermeture.
            if ((icone != null) && !navigationMemorisee)
            {
                navigationIcone = icone.navigation;
                navigationMemorisee = true;
            }
            if (icone != null)
            {
                // Le graphe est ECRIT : l'icone monte au champ, champ et envoi se relient entre eux.
                UI2GrapheDeListe.RelierVersLeHaut(icone, champ);
                UI2GrapheDeListe.Ecrire(champ, icone, envoyer.GetComponent<Selectable>(), icone, icone);
                UI2GrapheDeListe.Ecrire(envoyer.GetComponent<Selectable>(), champ, icone, champ, icone);
            }

            var duree = compacte ? UI2Motion.DureeBoutique(0.2f) : UI2Motion.Duree(UI2Metrics.Current.modalePanneauDuree);
            // With zero duration Update would never move the value smoothly, so the end state is
            // applied straight away.
            if (duree <= 0f) { progression = 1f; AppliquerAnimation(); }
            Acquitter();
        }

        public void Fermer(bool rendreFocus = true)
        {
            // Les controles couverts retrouvent leur etat.
            Deverrouiller();

            bool etaitOuverte = Ouverte;
            Ouverte = false;
            TenirLeClicHors();

            if (Active == this) Active = null;
            // La navigation de l'icone est restituee.
            if ((icone != null) && navigationMemorisee)
            {
                icone.navigation = navigationIcone;
                navigationMemorisee = false;
            }
            MontrerLaTuileSiReplie();

            // Le focus revient a l'icone seulement si on le demande et qu'elle est visible.
            if (rendreFocus && etaitOuverte && (EventSystem.current != null) && (icone != null)
                && icone.gameObject.activeInHierarchy)
            {
                EventSystem.current.SetSelectedGameObject(icone.gameObject);
            }

            // Inactif, ou sans animation, le panneau se replie tout de suite.
            var duree = compacte ? UI2Motion.DureeBoutique(0.2f) : UI2Motion.Duree(UI2Metrics.Current.modalePanneauDuree);
            // Update does not run while inactive, so the animation is snapped closed here.
            // Otherwise the panel would stay visible.
            if (!isActiveAndEnabled || duree <= 0f) { progression = 0f; AppliquerAnimation(); }
        }

        // Le compte de controles neutralises.
        public int BoutonsNeutralises => verrous.Count;

        // Le fond du panneau passe devant les vitrines de l'ecran.
        void PoserDevantLesVitrines()
        {
            if (panneau == null) return;
            var devant = UI2DevantLesVitrines.Assurer(panneau);
            if (devant != null) devant.Poser();
        }

        // LES CONTROLES DE L'ECRAN SOUS LE PANNEAU S'ETEIGNENT le temps que le chat est ouvert.
        void VerrouillerCeQueJeCouvre()
        {
            // Locks from an earlier open are released first. Without this, the saved state would
            // be the locked state and would never be restored.
            Deverrouiller();
            if (integree || panneau == null) return;

            var menu = hote != null ? hote : GetComponentInParent<UI2MenuBase>();
            if (menu == null) return;

            var cameraDuPanneau = CameraDuCanevas(panneau);
            var boite = BoiteMonde(panneau, cameraDuPanneau);
            // A panel with zero size covers nothing, so nothing is locked.
            if (boite.width <= 0f || boite.height <= 0f) return;

            foreach (var selectable in menu.GetComponentsInChildren<Selectable>(false))
            {
                // The icon and the chat's own controls are never locked.
                if (selectable == null || selectable == icone || selectable.transform.IsChildOf(transform)) continue;

                var rect = selectable.transform as RectTransform;
                if (rect == null || !boite.Overlaps(BoiteMonde(rect, cameraDuPanneau))) continue;

                var groupeCouvert = selectable.GetComponent<CanvasGroup>();
                // A CanvasGroup is added when a control lacks one. It stays after unlocking,
                // restored to the values it was created with.
                if (groupeCouvert == null) groupeCouvert = selectable.gameObject.AddComponent<CanvasGroup>();

                verrous.Add(new Verrou
                {
                    groupe = groupeCouvert,
                    interactif = groupeCouvert.interactable,
                    bloqueLesClics = groupeCouvert.blocksRaycasts
                });
                groupeCouvert.interactable = false;
                groupeCouvert.blocksRaycasts = false;
            }
        }

        void Deverrouiller()
        {
            for (int i = 0; i < verrous.Count; i++)
            {
                var verrou = verrous[i];
                if (verrou.groupe == null) continue;
                verrou.groupe.interactable = verrou.interactif;
                verrou.groupe.blocksRaycasts = verrou.bloqueLesClics;
            }
            verrous.Clear();
        }

        // La boite d'un rect, en coordonnees ecran si le canvas a une camera.
        static Rect BoiteMonde(RectTransform rect, Camera cameraDuCanevas)
        {
            rect.GetWorldCorners(coinsDuTiroir);
            if (cameraDuCanevas != null)
            {
                // With a camera, both boxes are compared in screen space. With no camera (an
                // overlay canvas), world corners are already in pixels.
                for (int i = 0; i < 4; i++)
                    coinsDuTiroir[i] = RectTransformUtility.WorldToScreenPoint(cameraDuCanevas, coinsDuTiroir[i]);
            }

            float xMin = coinsDuTiroir[0].x;
            float xMax = xMin;
            float yMin = coinsDuTiroir[0].y;
            float yMax = yMin;
            for (int i = 1; i < 4; i++)
            {
                xMin = Mathf.Min(xMin, coinsDuTiroir[i].x);
                xMax = Mathf.Max(xMax, coinsDuTiroir[i].x);
                yMin = Mathf.Min(yMin, coinsDuTiroir[i].y);
                yMax = Mathf.Max(yMax, coinsDuTiroir[i].y);
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        static Camera CameraDuCanevas(RectTransform rect)
        {
            var canvas = rect != null ? rect.GetComponentInParent<Canvas>() : null;
            var racine = canvas != null ? canvas.rootCanvas : null;
            // An overlay canvas has no camera, and null tells BoiteMonde to keep world
            // coordinates.
            if (racine == null || racine.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return racine.worldCamera;
        }

        // Integre, la tuile du rail se cache tant que le tiroir est ouvert.
        void MontrerLaTuileSiReplie()
        {
            // This tile toggle only applies to an integrated drawer that is active in the scene.
            if (!integree || icone == null || !gameObject.activeInHierarchy) return;

            bool visible = !Ouverte;
            if (icone.gameObject.activeSelf != visible) icone.gameObject.SetActive(visible);
            RelierLeGrapheALEntree();
        }

        // Les liens qui visaient la tuile visent l'entree vivante du tiroir, et celle-ci les relie
        // en retour.
        void RelierLeGrapheALEntree()
        {
            if (!integree || icone == null) return;

            // Links that target the tile are collected only once, from the menu's Explicit-mode
            // selectables. Later calls only retarget those links.
            if (!liensReleves)
            {
                var menu = hote != null ? hote : GetComponentInParent<UI2MenuBase>(true);
                if (menu == null) return;
                liensReleves = true;

                foreach (var selectable in menu.GetComponentsInChildren<Selectable>(true))
                {
                    if (selectable == null || selectable == icone || selectable.transform.IsChildOf(transform)) continue;
                    if (selectable.navigation.mode != UnityEngine.UI.Navigation.Mode.Explicit) continue;

                    for (int sens = 0; sens < 4; sens++)
                    {
                        if (Lien(selectable.navigation, sens) == icone)
                            liensVersLaTuile.Add(new KeyValuePair<Selectable, int>(selectable, sens));
                    }
                }
            }

            var entree = EntreeVivante();
            // When the drawer has no reachable entry, the links point back at the tile.
            var cible = entree != null ? entree : icone;

            for (int i = 0; i < liensVersLaTuile.Count; i++)
            {
                var source = liensVersLaTuile[i].Key;
                if (source == null) continue;
                var navigation = source.navigation;
                if (Lien(navigation, liensVersLaTuile[i].Value) != cible)
                    source.navigation = AvecLien(navigation, liensVersLaTuile[i].Value, cible);
            }

            if (entree == null) return;

            var retour = entree.navigation;
            retour.mode = UnityEngine.UI.Navigation.Mode.Explicit;
            for (int i = 0; i < liensVersLaTuile.Count; i++)
            {
                if (liensVersLaTuile[i].Key == null) continue;
                // The entry gets the reverse link for each source. For example, a source whose
                // Down (1) pointed at the tile becomes the entry's Up (0).
                retour = AvecLien(retour, Oppose(liensVersLaTuile[i].Value), liensVersLaTuile[i].Key);
            }
            entree.navigation = retour;
        }

        // L'entree joignable du tiroir : le bouton de reessai d'abord, sinon le champ.
        internal Selectable EntreeVivante()
        {
            if (!Ouverte) return null;

            // The retry button takes precedence over the field when it can be reached.
            if (boutonReessayer != null && boutonReessayer.interactable && boutonReessayer.gameObject.activeInHierarchy)
                return boutonReessayer;

            if (champ != null && champ.interactable && champ.gameObject.activeInHierarchy)
                return champ;

            return null;
        }

        static Selectable Lien(UnityEngine.UI.Navigation navigation, int sens)
        {
            switch (sens)
            {
                case 0: return navigation.selectOnUp;
                case 1: return navigation.selectOnDown;
                case 2: return navigation.selectOnLeft;
                default: return navigation.selectOnRight;
            }
        }

        static UnityEngine.UI.Navigation AvecLien(UnityEngine.UI.Navigation navigation, int sens, Selectable cible)
        {
            switch (sens)
            {
                case 0: navigation.selectOnUp = cible; break;
                case 1: navigation.selectOnDown = cible; break;
                case 2: navigation.selectOnLeft = cible; break;
                default: navigation.selectOnRight = cible; break;
            }
            return navigation;
        }

        /// <summary>
        /// Direction indices are 0 up, 1 down, 2 left, 3 right. 3 and any other value map to 2.
        /// </summary>
        static int Oppose(int sens)
        {
            switch (sens)
            {
                case 2: return 3;
                case 1: return 0;
                case 0: return 1;
            }
            return 2;
        }

        // Le chat est porte par l'ecran de lobby.
        bool SurUnSalon()
        {
            // Once a host is known, it decides the answer with no search through parents.
            if (hote != null) return hote is UI2LobbyScreen;
            return GetComponentInParent<UI2LobbyScreen>(true) != null;
        }

        // La carte d'etat devient un bouton de reessai quand le chat du salon est indisponible.
        void PoserLeBoutonReessayer(bool actif)
        {
            if (etatVide == null) return;

            if (boutonReessayer == null)
            {
                // The button is never created just to be switched off.
                if (!actif) return;

                var carte = UI2EtatVide.Cible(etatVide);
                if (carte == null) return;

                var graphique = carte.GetComponent<Graphic>();
                if (graphique == null) graphique = etatVide;
                graphique.raycastTarget = true;

                boutonReessayer = carte.GetComponent<Button>();
                if (boutonReessayer == null) boutonReessayer = carte.AddComponent<Button>();
                // With no transition, the card keeps its own look when it is pressed.
                boutonReessayer.transition = Selectable.Transition.None;

                var navigation = boutonReessayer.navigation;
                navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                boutonReessayer.navigation = navigation;

                boutonReessayer.onClick.AddListener(Reessayer);
            }

            boutonReessayer.interactable = actif;
        }

        public void Reessayer()
        {
            UI2ChatSalon.Rafraichir();
            Repeindre();
        }

        void Update()
        {
            // This stops while the screen host hides this panel.
            if (hoteDEcran.EstCache(this)) return;

            var duree = compacte ? UI2Motion.DureeBoutique(0.2f) : UI2Motion.Duree(UI2Metrics.Current.modalePanneauDuree);
            var cible = Ouverte ? 1f : 0f;
            // MoveTowards advances by dt/duree each frame. With duree 0.2 s at 60 fps, that is
            // about 0.083 per frame, so about 12 frames from 0 to 1.
            progression = duree <= 0f
                ? cible
                : Mathf.MoveTowards(progression, cible, Time.unscaledDeltaTime / duree);
            AppliquerAnimation();

            if (!Ouverte) return;

            // Une autre room : le brouillon ne la suit pas.
            if (roomAffichee != UI2ChatSalon.Room)
            {
                // The draft is cleared when the room changes, so text typed for one room is never
                // sent to another.
                champ.text = string.Empty;
                Repeindre();
            }
            else if (string.IsNullOrEmpty(roomAffichee) && SurUnSalon()
                && UI2ChatSalon.EtatSansRoomAuSalon() != etatSansRoomAffiche)
            {
                Repeindre();
            }

            TenirLaCarteDEtat();

            // Le retour n'est entendu que si le menu qui porte le chat est au sommet.
            if (hote != null && UI2Menus.SommetOuvert() != hote) return;

            bool echap = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
            if (!integree && (echap || UI2MenuBase.ReadCancelDown()))
            {
                // Marking the frame lets other listeners for cancel ignore the same press.
                retourConsomme = Time.frameCount;
                Fermer();
            }
        }

        // L'attrape-pointeur du clic hors du tiroir.
        UI2AttrapePointeur clicHors;

        // Raycastable seulement quand le chat flottant est ouvert.
        public UnityEngine.UI.Graphic ClicHorsDuTiroir => clicHors;

        // LA ZONE DU CLIC HORS COUVRE L'ECRAN, creee au premier besoin comme premier enfant.
        void TenirLeClicHors()
        {
            if (clicHors == null)
            {
                // The outside-tap layer is built only for a floating chat that is open and in a
                // valid scene.
                if (!Ouverte || integree || !gameObject.scene.IsValid()) return;
                var host = new GameObject("ClicHorsDuTiroir", typeof(RectTransform));
                host.layer = gameObject.layer;
                var rect = host.transform as RectTransform;
                rect.SetParent(transform, false);
                // As the first child it sits behind the panel, so only taps outside the panel
                // reach it.
                rect.SetAsFirstSibling();
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                clicHors = UI2AttrapePointeur.AssurerSurLaFenetre(rect) as UI2AttrapePointeur;
                host.AddComponent<UI2ClicHorsDuTiroir>().zone = this;
                if (clicHors == null) return;
            }
            if (Ouverte && !integree) CouvrirLEcran((RectTransform)clicHors.transform);
            clicHors.raycastTarget = Ouverte && !integree;
        }

        // LA COUVERTURE SE MESURE AU CANVAS RACINE, avec un debord de chaque cote.
        void CouvrirLEcran(RectTransform boite)
        {
            var canvas = GetComponentInParent<Canvas>();
            var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (root == null) return;
            var coins = coinsDuTiroir;
            root.GetWorldCorners(coins);
            var bas = transform.InverseTransformPoint(coins[0]);
            var haut = transform.InverseTransformPoint(coins[2]);
            // The layer is centred on the root canvas and overhangs each side by 256 units. A
            // 1920×1080 root gives 2432×1592.
            boite.localPosition = new Vector3((bas.x + haut.x) / 2f, (bas.y + haut.y) / 2f, 0f);
            boite.sizeDelta = new Vector2(
                Mathf.Abs(haut.x - bas.x) + DebordDuClicHors * 2f,
                Mathf.Abs(haut.y - bas.y) + DebordDuClicHors * 2f);
        }

        // Le tap dehors ne ferme le chat flottant que si son menu est au sommet.
        internal void FermerParUnTapDehors()
        {
            // An integrated drawer never closes from a tap outside it.
            if (!Ouverte || integree) return;
            if (hote != null && UI2Menus.SommetOuvert() != hote) return;
            Fermer(rendreFocus: false);
        }

        void AppliquerAnimation()
        {
            if (groupe == null || panneau == null) return;

            float lisse = Mathf.SmoothStep(0f, 1f, progression);
            groupe.alpha = lisse;
            // Le signifiant de poignee : ⌄ ferme, ⌃ ouvert.
            if (chevron != null) chevron.text = Ouverte ? "⌃" : "⌄";
            // Clicks and input only follow Ouverte. During the fade-out the panel is visible but
            // cannot be used.
            groupe.interactable = groupe.blocksRaycasts = Ouverte;
            // The panel stays active until progression falls to 0, so the fade-out can finish.
            panneau.gameObject.SetActive(Ouverte || progression > 0f);
        }

        // Le texte et le titre poses sur la carte d'etat, et la langue de leur pose.
        string texteAttendu;
        string titreAttendu;
        string langueAttendue;
        TMPro.TextMeshProUGUI titreDeLaCarte;
        bool titreDeLaCarteCherche;

        public void Repeindre()
        {
            // Un fil ferme, suspendu ou sans modele ne se peint pas.
            if (!Ouverte || suspendue || lignes == null || modeleLigne == null) return;

            // Si l'operateur etait colle au bas, il y reste.
            bool etaitAuBas = UI2FilColle.DoitSuivre(defilement, poseDuFil, UI2Metrics.Current.chatLobbySeuilBas);
            float positionEn = defilement != null ? defilement.verticalNormalizedPosition : 0f;

            roomAffichee = UI2ChatSalon.Room;

            // Borne a 200 messages rendus.
            var messages = UI2ChatSalon.Messages;
            // Only the newest 200 messages get a line. With 250 messages, horsDe is 50 and lines
            // show messages 50 to 249. With 30 messages, horsDe is 0 and all 30 are shown.
            var horsDe = Math.Max(0, messages.Count - 200);
            var rendus = messages.Count - horsDe;

            // Surplus lines are removed from the end, so the remaining instances keep their order
            // and are reused in place. Each one is deactivated before Destroy, because Destroy
            // only takes effect at the end of the frame.
            for (int i = instances.Count - 1; i >= rendus; i--)
            {
                var vieux = instances[i];
                instances.RemoveAt(i);
                vieux.gameObject.SetActive(false);
                Detruire(vieux.gameObject);
            }

            for (int i = 0; i < rendus; i++)
            {
                // A line is only ever appended at index Count, so the list grows one slot at a
                // time and never has gaps.
                if (i == instances.Count)
                    instances.Add(Instantiate(modeleLigne, lignes));

                var ligne = instances[i];
                ligne.gameObject.SetActive(true);
                var message = messages[horsDe + i];
                ligne.MontrerLobby(message);
            }

            bool room = UI2ChatSalon.RoomValide(roomAffichee);

            // Liste vide ou room invalide → carte d'etat.
            UI2EtatVide.Allumer(etatVide, !room || rendus == 0);
            PoserLEtatVide(room);
            PoserLaLigneDeRefus(room);

            // The field is open only with a valid room, a visible icon, writing allowed and no
            // send in flight.
            champ.interactable = room && UI2ChatSalon.IconeVisible
                && UI2ChatSalon.EcritureAutorisee && !envoiEnCours;

            envoyer.SetUsable(champ.interactable);

            // Le graphe de navigation suit la saisie qui vient de basculer.
            RelierLeGrapheALEntree();

            // On batit la pile des lignes AVANT de mesurer le defilement.
            UI2Layout.Rebatir(lignes);

            if ((defilement != null)
                && (defilement.content != null)
                && (defilement.content != lignes))
            {
                // The scroll content is rebuilt separately when the lines sit inside a larger
                // content.
                UI2Layout.Rebatir(defilement.content);
            }

            if (defilement != null)
            {
                if (etaitAuBas) CollerAuBas();
                else defilement.verticalNormalizedPosition = positionEn;
            }

            Acquitter();
        }

        void CollerAuBas()
        {
            var posee = UI2FilColle.CollerAuBas(defilement);
            if (!float.IsNaN(posee)) poseDuFil = posee;
        }

        void PoserLEtatVide(bool room)
        {
            string id;
            string fallback;
            bool reessai = false;
            string cleTitre = TermeTitreDuFilVide;
            string fallbackTitre = "It's quiet here";
            if (room)
            {
                bool escouade = string.Equals(UI2ChatSalon.Provenance, "escouade",
                    StringComparison.Ordinal);
                id = escouade ? TermeFilDEscouadeVide : "ui2_chat_salon_vide";
                fallback = escouade ? "No messages in your squad yet." : "No messages in this lobby yet.";
            }
            else if (SurUnSalon())
            {
                // Un salon sans room : la carte de connexion, de reessai ou du salon sans chat.
                etatSansRoomAffiche = UI2ChatSalon.EtatSansRoomAuSalon();

                switch (etatSansRoomAffiche)
                {
                    case UI2ChatSalon.EtatDuChatDeSalon.Reessai:
                        id = TermeSalonReessai;
                        fallback = "Retrying by itself… Press here to retry now.";
                        cleTitre = "ui2_chat_salon_titre_reessai";
                        fallbackTitre = "Chat unavailable";
                        reessai = true;
                        break;
                    case UI2ChatSalon.EtatDuChatDeSalon.Absent:
                        id = TermeSalonSansChat;
                        fallback = "There's no chat in this lobby.";
                        cleTitre = "ui2_chat_salon_titre_absent";
                        fallbackTitre = "No chat here";
                        break;
                    default:
                        id = TermeSalonConnexion;
                        fallback = "Connecting to the lobby chat…";
                        cleTitre = "ui2_chat_salon_titre_connexion";
                        fallbackTitre = "One moment";
                        break;
                }
            }
            else if (integree)
            {
                // Sans escouade : la version longue, ou la courte dans un tiroir compact.
                id = compacte ? TermeSansEscouadeCompact : TermeSansEscouade;
                fallback = "Invite friends to your squad to chat";
            }
            else
            {
                id = TermeSansSalon;
                fallback = "Open a room or join friends to chat";
            }

            var langue = UI2Strings.CurrentLanguageCode();
            langueAttendue = langue;
            texteAttendu = UI2Strings.Resolve(id, langue, fallback);
            etatVide.text = texteAttendu;

            var titre = TitreDeLaCarte();
            titreAttendu = null;
            if (titre != null)
            {
                titreAttendu = UI2Strings.Resolve(cleTitre, langue, fallbackTitre);
                titre.text = titreAttendu;
            }
            PoserLeBoutonReessayer(reessai);
        }

        // La carte d'etat garde le texte qu'on lui a pose, et se repeint si la langue change.
        void TenirLaCarteDEtat()
        {
            var langue = UI2Strings.CurrentLanguageCode();
            // A language change repaints everything, titles included.
            if (texteAttendu != null && !string.Equals(langueAttendue, langue, StringComparison.Ordinal))
            {
                Repeindre();
                return;
            }

            // Text set from elsewhere is put back each frame while the card is shown.
            if (etatVide != null && texteAttendu != null
                && etatVide.gameObject.activeInHierarchy
                && !string.Equals(etatVide.text, texteAttendu, StringComparison.Ordinal))
            {
                etatVide.text = texteAttendu;
            }

            if (titreDeLaCarte != null && titreAttendu != null
                && !string.Equals(titreDeLaCarte.text, titreAttendu, StringComparison.Ordinal))
            {
                titreDeLaCarte.text = titreAttendu;
            }

            // L'invite du champ suit la meme loi.
            if (inviteAttendue != null && champ != null && champ.placeholder is TMPro.TMP_Text form
                && !string.Equals(form.text, inviteAttendue, StringComparison.Ordinal))
            {
                form.text = inviteAttendue;
            }
        }

        // Le titre de la carte d'etat, recherche une seule fois.
        TMPro.TextMeshProUGUI TitreDeLaCarte()
        {
            if (titreDeLaCarteCherche || etatVide == null) return titreDeLaCarte;
            titreDeLaCarteCherche = true;

            var disque = UI2EtatVide.Cible(etatVide);
            // If the card target is the text itself, there is no separate title. The search is not
            // repeated either way.
            if (disque == null || disque == etatVide.gameObject) return null;
            var porteur = disque.transform.Find("Titre");
            if (porteur == null) return null;
            titreDeLaCarte = porteur.GetComponent<TMPro.TextMeshProUGUI>();
            return titreDeLaCarte;
        }

        static void Detruire(GameObject objet)
        {
            if (objet == null) return;
            // Outside play mode Destroy is not allowed, so DestroyImmediate is used.
            if (Application.isPlaying) Destroy(objet);
            else DestroyImmediate(objet);
        }

        public void Envoyer()
        {
            if (!Ouverte || envoiEnCours || champ == null) return;

            // Surrounding whitespace is trimmed away. A field with only spaces sends nothing and
            // shows no refusal.
            string texte = champ.text.Trim();
            if (texte.Length == 0) return;

            // La raison dit POURQUOI la saisie est close.
            if (!UI2ChatSalon.IconeVisible) { MontrerRefus("chat_room_not_found"); return; }
            if (!UI2ChatSalon.EcritureAutorisee) { MontrerRefus(UI2ChatSalon.RaisonDEcriture); return; }

            var backend = UI2BackendClient.Courant;
            if (backend == null && transport == null) { MontrerRefus("backend_unreachable"); return; }

            // La room visee au moment de l'envoi : le verdict d'une autre room ne touche pas au champ.
            string room = UI2ChatSalon.Room;

            // LA CLE D'IDEMPOTENCE ; sans elle, rien ne part.
            if (!UI2Amis.TryClefDIdempotence("chat", room + "|" + texte, out var cle, out var raisonCle))
            { MontrerRefus(raisonCle); return; }

            // An injected transport takes precedence over the backend. The earlier check
            // guarantees that at least one of the two is non-null here.
            var envoi = transport ?? new Action<string, string, Action<UI2VerdictSocial>>(backend.EnvoyerAuChatDeSalon);

            // Focus is read before Repeindre runs, because Repeindre makes the field
            // non-interactable while a send is in flight.
            bool revenirEnSaisie = champ.isFocused;

            // envoiEnCours makes a second Envoyer a no-op until the verdict arrives. Every path
            // through the callback clears it.
            envoiEnCours = true;
            // Any earlier refusal is cleared before sending, which also lets the reconnection
            // notice come back.
            refusAffiche = string.Empty;
            Repeindre();
            envoi(texte,
                cle,
                verdict =>
                {
                    // The callback can arrive after this component has been destroyed. Unity's
                    // overloaded == on a destroyed object makes this check true.
                    if (this == null) return;
                    envoiEnCours = false;

                    // If the room changed while the send was in flight, the verdict is dropped.
                    // Neither the refusal line nor the draft is touched.
                    if (room != UI2ChatSalon.Room) { Repeindre(); return; }

                    if (!verdict.Reussi)
                    {
                        MontrerRefus(UI2ChatSalon.RaisonDuRefus(verdict.Raison));
                        Repeindre();
                        RevenirEnSaisie(revenirEnSaisie);
                        return;
                    }

                    // Le champ n'est vide QUE SI LE TEXTE EST LE NOTRE : un message tape
                    // pendant le vol ne s'efface pas.
                    if (champ.text.Trim() == texte) champ.text = string.Empty;
                    Repeindre();
                    RevenirEnSaisie(revenirEnSaisie);
                });
        }

        // LE FOCUS NE REVIENT QUE SI L'OPERATEUR L'AVAIT, et jamais sous le pied d'un autre controle.
        void RevenirEnSaisie(bool demande)
        {
            if (!demande || champ == null || !Ouverte || !champ.interactable
                || !champ.gameObject.activeInHierarchy) return;

            var actuel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // If another control took focus during the send, the field does not take it back.
            if (actuel != null && actuel != champ.gameObject) return;

            champ.ActivateInputField();
        }

        // La ligne de refus sous le fil, et sa couleur d'origine.
        Color couleurDuRefus;
        bool couleurDuRefusLue;
        readonly List<UI2ChatLine> instances = new List<UI2ChatLine>();
        string refusAffiche = string.Empty;

        void PoserLaLigneDeRefus(bool room)
        {
            // Le poll qui echoue parle ici, en encre douce : on retente.
            bool reconnexion = string.IsNullOrEmpty(refusAffiche) && room && UI2ChatSalon.PollEnEchec;

            if (refus == null)
            {
                PoserLInviteDeReconnexion(reconnexion);
                return;
            }

            // The original colour is read once, before the soft ink ever overwrites it.
            if (!couleurDuRefusLue)
            {
                couleurDuRefus = refus.color;
                couleurDuRefusLue = true;
            }

            var texte = reconnexion
                ? UI2Strings.Resolve(TermeReconnexion, UI2Strings.CurrentLanguageCode(), "Reconnecting to the chat…")
                : refusAffiche;

            refus.gameObject.SetActive(!string.IsNullOrEmpty(texte));
            if (!string.Equals(refus.text, texte, StringComparison.Ordinal)) refus.text = texte;

            var encre = reconnexion ? UI2Clair.EncreDouce : couleurDuRefus;
            if (refus.color != encre) refus.color = encre;
        }

        // Sans ligne de refus, la reconnexion s'annonce dans l'invite du champ.
        string inviteDOrigine;
        string inviteAttendue;

        void PoserLInviteDeReconnexion(bool reconnexion)
        {
            if (!(champ != null && champ.placeholder is TMPro.TMP_Text placeholder)) return;

            if (reconnexion)
            {
                // The original placeholder is saved only at the first notice, so repeated notices
                // do not save the notice text as the original.
                if (inviteAttendue == null) inviteDOrigine = placeholder.text;
                inviteAttendue = UI2Strings.Resolve(TermeReconnexion, UI2Strings.CurrentLanguageCode(), "Reconnecting to the chat…");
                if (!string.Equals(placeholder.text, inviteAttendue, StringComparison.Ordinal))
                    placeholder.text = inviteAttendue;
            }
            else if (inviteAttendue != null)
            {
                inviteAttendue = null;
                placeholder.text = inviteDOrigine ?? string.Empty;
            }
        }

        void MontrerRefus(string raison)
        {
            refusAffiche = UI2Capabilities.ReasonText(raison);
            if (refus != null)
            {
                refus.text = refusAffiche;
                refus.gameObject.SetActive(true);
                // La couleur d'origine n'est rendue que si elle a ete lue.
                if (couleurDuRefusLue) refus.color = couleurDuRefus;
            }
        }

        // L'accuse de lecture n'est demande que si le fil est ouvert et non suspendu.
        void Acquitter()
        {
            if (Ouverte && !suspendue && UI2ChatSalon.DemandeUnAcquittement)
                UI2BattementSocial.DemanderUnAcquittement();
        }
    }
}
