using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le courrier (UI2_COURRIER_ONGLET) — trois onglets ; les demandes ne sont plus le répertoire : le courrier les montre.
    /// </summary>
    public sealed class UI2MailboxScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2MailboxScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2MailboxScreen";

        public const string OngletDemandes = "requests";
        public const string OngletLivraisons = "deliveries";
        public const string OngletActualites = "news";

        public const string OngletTag = "UI2_COURRIER_ONGLET";
        public const string RefusTag = "UI2_COURRIER_REFUS";
        public const string SuiteTag = "UI2_COURRIER_SUITE";

        /// <summary>Invité + capacité, liste absente : phrase propre, pas emptyMessage:invite.</summary>
        public const string TermeVideLegitime = "ui2_courrier_vide";
        public const string TermeAutresPages = "ui2_courrier_autres_pages";
        public const string TermeSuiteEnCours = "ui2_courrier_suite_en_cours";

        public TextMeshProUGUI titre;

        public UI2ButtonStyle ongletDemandes;
        public UI2ButtonStyle ongletLivraisons;
        public UI2ButtonStyle ongletActualites;

        /// <summary>Le compteur sur l'onglet Demandes — le chiffre du répertoire, en besogne.</summary>
        public GameObject badgeDemandes;
        public TextMeshProUGUI badgeDemandesTexte;
        /// <summary>Le compteur sur l'onglet Livraisons — l'or et la gemme encore sur le capitaine (UI2 Correction 9).</summary>
        public GameObject badgeLivraisons;
        public TextMeshProUGUI badgeLivraisonsTexte;

        public RectTransform liste;
        public TextMeshProUGUI etatVide;
        public TextMeshProUGUI raison;
        public TextMeshProUGUI mentionSuite;
        public UI2ButtonStyle boutonVoirPlus;

        /// <summary>Le trait de fin de liste : la césure du dernier page, légitime — elle le dit, la liste ne se paie pas en silence.</summary>
        public GameObject finDeListe;

        public const float EcartFinDeListe = 33f;

        public UI2ButtonStyle promptFermer;
        /// <summary>Sprites cuits par l'éditeur, dans l'ordre des noms du prefab.</summary>
        public Sprite[] bannieresCuites;
        public string[] nomsDeBannieres;

        public override bool SeFermeAuClicHorsDuPanneau => false;

        private string onglet = OngletDemandes;
        public string OngletCourant => onglet;

        public int CellulesAffichees
        {
            get
            {
                int n = 0;
                for (int i = 0; i < cellules.Count; i++)
                    if (cellules[i] == null || cellules[i].name != "NavigationDesDemandes") n++;
                return n;
            }
        }

        private bool cable;
        private bool inviteAffiche;
        /// <summary>Vrai quand le lien en tête de liste de l'onglet Demandes a pu prendre sa place.</summary>
        [NonSerialized]
        private bool liaisonPeinte;
        private FocusDeLaListe focusDiffere;
        /// <summary>Le clic vide qui portait le focus à reposer. Sans lui, une réponse rapide validée sur une autre ligne pourrait attribuer l'ancien index à celle-ci.</summary>
        private GameObject ancreDuFocusDiffere;
        private readonly List<GameObject> cellules = new List<GameObject>();
        private string signatureAffichee = string.Empty;
        private string signatureDesDemandes = string.Empty;

        private readonly Dictionary<GameObject, string> identitesDesDemandes = new Dictionary<GameObject, string>();
        private readonly List<string> demandesDeLaPage = new List<string>(50);
        private readonly Queue<Action> demandesAPresenter = new Queue<Action>();
        private readonly UI2ReserveBriques reserveDemandes = new UI2ReserveBriques(50);
        private readonly UI2ReserveBriques reserveNavigation = new UI2ReserveBriques(1);
        private readonly HashSet<GameObject> lignesDeNavigation = new HashSet<GameObject>();
        private readonly HashSet<Button> boutonsDesDemandes = new HashSet<Button>();
        private readonly Dictionary<Button, UnityEngine.Events.UnityAction> actionsDesDemandes =
            new Dictionary<Button, UnityEngine.Events.UnityAction>();

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();

            string imposee = UI2Social.OngletCourrierForce;
            // A forced tab skips the urgency choice and also the tab focus below.
            bool voyageImpose = !string.IsNullOrEmpty(imposee);
            if (voyageImpose)
            {
                // La passerelle d'assemblage : l'entrée au sens du catalogue en retour de capture.
                onglet = imposee;
            }
            else
            {
                // Priorité au chantier : le capitaine qui ouvre le panneau rouge veut voir pourquoi.
                onglet = OngletALOuverture(onglet);
            }
            UI2CourrierEnDirect.OublierLesTentatives();
            // The screen is painted before focus is placed, so the tab button exists and is active
            // when selected.
            Poser();
            if (!voyageImpose)
            {
                PoserLeFocusSurLOnglet();
            }
            // Le livre est relu ici, le focus étant déjà à sa place.
            UI2CourrierEnDirect.DemanderUneRelecture();
            DemanderLesDemandes();
        }

        /// <summary>
        /// Les demandes ne sont plus demandées à l'ouverture du répertoire : le courrier les montre, donc les
        /// demande. Mais elles ne reviennent pas avec le livre : l'amitié a son droit, et le refus est silencieux
        /// (UI2_AMIS_DROIT : ne pas dire non à l'avance, se donner droit avant).
        /// </summary>
        private static void DemanderLesDemandes()
        {
            if (!UI2Capabilities.IsAvailable("social_friends")) return;
            UI2SocialEnDirect.Demander("amis-demandes-recues");

            UI2BackendClient backend = UI2BackendClient.Courant;
            if (backend == null || UI2Amis.Droit.servi) return;
            backend.LireLeDroitDAmitie(null);
        }

        /// <summary>Les demandes répondent après le rendu (UI2_AMIS_DROIT) : s'il en arrive, on les pose — seulement dans l'onglet affiché.</summary>
        private void SurLInstantanePublie()
        {
            // Unity's overloaded == makes this true for a destroyed component, so late events
            // after teardown are ignored.
            if (this == null || !IsOpen || !isActiveAndEnabled) return;
            // No repaint while a claim is in flight or a row is animating out; the request is
            // noted and honoured when that finishes.
            if (reclamationEnVol || repliEnCours)
            {
                repeinteDifferee = true;
                return;
            }
            // Skips the repaint when nothing visible would change: same mailbox signature, same
            // guest state, and for guests the same link-open state that the bottom prompt was
            // painted with.
            if (string.Equals(signatureAffichee, UI2Social.SignatureDuCourrier(), StringComparison.Ordinal)
                && inviteAffiche == UI2Auth.EstInvite
                && (!inviteAffiche || liaisonPeinte == UI2ParcoursLiaison.LiaisonOuverte))
            {
                return;
            }
            Poser();
        }

        public override void Cleanup()
        {
            // Le livre se ferme avant que les Amis ne s'ouvrent : le retour de la pile a déjà levé le drapeau.
            repliEnCours = false;
            repeinteDifferee = false;
            focusAvantSuspension = default;
            Vider();
            base.Cleanup();
        }

        private FocusDeLaListe focusAvantSuspension;

        public override void Suspend()
        {
            // Le panneau plein écran masque celui-ci et le MenuManager prendra le focus sur ce qu'il pose :
            // la ligne où le capitaine répondait trouve donc sa place avec lui. Sinon l'erreur d'un refus
            // serait lue deux fois.
            focusAvantSuspension = RetenirLeFocusDeLaListe();
            base.Suspend();
        }

        protected override void OnDisable()
        {
            // Le prefab est désactivé entre les ouvertures : sans ce vidage, la pile resterait entière.
            Vider();
            base.OnDisable();
        }

        public override void Resume()
        {
            // The snapshot is read and cleared before base.Resume, so a nested suspend cannot
            // reuse it.
            FocusDeLaListe focus = focusAvantSuspension;
            focusAvantSuspension = default;
            base.Resume();
            // Le premier geste au retour porte sur l'onglet au trait, comme à l'ouverture — mais seulement si
            // le capitaine était dans les demandes quand il s'est absenté.
            if (focus.retenu && onglet == OngletDemandes && EstAuSommetDeLaPile)
            {
                // Selection is placed on the tab first as a fallback. The repaint then tries to
                // restore the exact row.
                Selectable premier = Entree(ongletDemandes) ?? Entree(promptFermer);
                if (premier != null) PoserLaSelection(premier.gameObject);
            }
            Poser();
            RetablirLeFocusDeLaListe(focus);
        }

        /// <summary>Les attributs sont montés sur un seul MenuScreen : les écouteurs vivent sur cette page, pas sur le conteneur.</summary>
        private void CablerUneFois()
        {
            if (cable) return;
            cable = true;
            Brancher(ongletDemandes, () => ChoisirLOnglet(OngletDemandes));
            Brancher(ongletLivraisons, () => ChoisirLOnglet(OngletLivraisons));
            Brancher(ongletActualites, () => ChoisirLOnglet(OngletActualites));
            Brancher(promptFermer, Fermer);
            Brancher(boutonVoirPlus, DemanderLaSuite);

            LierEvenement("courrier-relu", () =>
            {
                // Removing before adding keeps exactly one subscription when the bind callback
                // runs more than once.
                UI2EtatsDeDomaine.Change -= SurLInstantanePublie;
                UI2EtatsDeDomaine.Change += SurLInstantanePublie;
            }, () => UI2EtatsDeDomaine.Change -= SurLInstantanePublie);

            // Les demandes reviennent après leur livre : c'est ici qu'on en tire le droit et les lignes.
            LierEvenement("demandes-relues", () =>
            {
                UI2Amis.Change -= SurLesDemandesPubliees;
                UI2Amis.Change += SurLesDemandesPubliees;
            }, () => UI2Amis.Change -= SurLesDemandesPubliees);
        }

        private void SurLesDemandesPubliees()
        {
            if (this == null || !IsOpen || !isActiveAndEnabled) return;
            string signature = UI2Social.SignatureDesDemandes();
            // Same requests signature as last painted: nothing to do. This also filters the
            // duplicate raises from the unsubscribe/subscribe pattern.
            if (string.Equals(signature, signatureDesDemandes, StringComparison.Ordinal)) return;

            if (string.Equals(onglet, OngletDemandes)) Poser();
            else
            {
                // Le chiffre vit toujours : il dit qu'une demande attend là-bas, sur l'autre onglet aussi.
                signatureDesDemandes = signature;
                PoserLesBadges();
            }
        }

        private void Brancher(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            Lier(style != null ? style.GetComponent<Button>() : null, action);
        }

        private void Update()
        {
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            // Two request rows are built per frame while queued, so a long page does not stall one
            // frame.
            EtapeDePresentationDesDemandes(2);
            if (ReadCancelDown()) Fermer();
        }

        public void Fermer()
        {
            UI2Menus.CloseTop();
        }

        /// <summary>La rubrique à l'ouverture : l'affaire chaude d'abord — une demande, puis une livraison. Exposé pour les tests.</summary>
        public static string OngletALOuverture(string courant)
        {
            // Opening tab by urgency: pending requests, then deliveries, then unread news.
            // Otherwise the previous tab is kept, or Requests when none is set.
            if (UI2Social.DemandesEnAttente > 0) return OngletDemandes;
            if (UI2Social.LivraisonsEnAttente > 0) return OngletLivraisons;
            if (UI2Social.AvisNonLusServis().Count > 0) return OngletActualites;
            return string.IsNullOrEmpty(courant) ? OngletDemandes : courant;
        }

        /// <summary>Le focus moteur : sans lui, les flèches sélectionnent rarement l'onglet. SELECTABLE_FOCUS. On prend le bouton de l'onglet courant.</summary>
        private void PoserLeFocusSurLOnglet()
        {
            Selectable premier = Entree(string.Equals(onglet, OngletActualites) ? ongletActualites
                : string.Equals(onglet, OngletLivraisons) ? ongletLivraisons : ongletDemandes);
            if (premier == null || !premier.interactable || !premier.gameObject.activeInHierarchy) return;
            PoserLaSelection(premier.gameObject);
        }

        private void PoserLaSelection(GameObject cible)
        {
            if (cible == null) return;
            initialSelection = cible;
            if (!Application.isPlaying || !Singleton<UIManager>.InstanceExists) return;
            try { Singleton<UIManager>.Instance.SetSelectedGameObject(cible); }
            catch (Exception ex) { Debug.LogWarning("[BBBUI2] " + OngletTag + " focus=echec type=" + ex.GetType().Name, this); }
        }

        /// <summary>
        /// Mémorise le bouton de la liste où le focus se trouve. La liste se reconstruit à chaque retour
        /// d'écran : sans cette note, le focus ne serait qu'à l'onglet et les flèches ne retrouveraient pas
        /// la colonne où le capitaine travaillait.
        /// </summary>
        private FocusDeLaListe RetenirLeFocusDeLaListe()
        {
            // Starts as "nothing held" (rangee -1) and carries the current generation, so a
            // restore after the session generation has moved on is ignored.
            FocusDeLaListe focus = new FocusDeLaListe { rangee = -1, generation = generationDesDemandes };
            if (onglet != OngletDemandes || !UI2MenuBase.UnRepeintAsynchroneDoitReposerLeFocus ||
                !EstAuSommetDeLaPile)
                return focus;

            EventSystem systeme = EventSystem.current;
            GameObject selection = systeme != null ? systeme.currentSelectedGameObject : null;
            if (selection == null) return focus;

            // If the focus is still on the anchor chosen while waiting for rows, the waiting
            // snapshot is the real position. Returning it keeps the intended row instead of the
            // tab anchor.
            if (focusDiffere.retenu && selection == ancreDuFocusDiffere) return focusDiffere;

            // The pager row is checked first. Its accept and refuse buttons map to -1 and 1 and
            // are restored by gesture, not by row index.
            focus.navigation = PasDeLaNavigation(selection);
            if (focus.navigation != 0)
            {
                focus.retenu = true;
                return focus;
            }

            List<List<Selectable>> rangees = RangeesDesReponses();
            for (int i = 0; i < rangees.Count; i++)
                for (int j = 0; j < rangees[i].Count; j++)
                    if (rangees[i][j] != null && rangees[i][j].gameObject == selection)
                    {
                        focus.retenu = true;
                        focus.rangee = i;
                        focus.colonne = j;
                        UI2LigneDemande ligne = selection.GetComponentInParent<UI2LigneDemande>();
                        // The request id is kept with the index. After a refresh the row is found
                        // by id first, so accepting an earlier request does not move focus onto a
                        // different one.
                        if (ligne != null) identitesDesDemandes.TryGetValue(ligne.gameObject, out focus.demande);
                        return focus;
                    }
            return focus;
        }

        private void RetablirLeFocusDeLaListe(FocusDeLaListe focus)
        {
            if (!focus.retenu || focus.generation != UI2Stubs.GenerationDeSession ||
                onglet != OngletDemandes || !UI2MenuBase.UnRepeintAsynchroneDoitReposerLeFocus ||
                !EstAuSommetDeLaPile || !isActiveAndEnabled)
                return;

            if (focus.navigation != 0)
            {
                Selectable destination = GesteDeNavigation(focus.navigation) ?? Entree(ongletDemandes);
                if (destination != null && destination.gameObject.activeInHierarchy)
                    PoserLaSelection(destination.gameObject);
                Debug.Log("[BBBUI2] UI2_DEMANDES_PAGE ecran=courrier focus=navigation retour=" +
                    (destination != null ? destination.name : "-"), this);
                return;
            }

            if (focus.rangee < 0) return;
            // Row lookup by id first. If the id is gone (the request was answered), the old index
            // is clamped to the new page: focus at row 4 of a page that now has 3 rows goes to row
            // 2.
            int nouvelleRangee = string.IsNullOrEmpty(focus.demande)
                ? -1
                : demandesDeLaPage.IndexOf(focus.demande);
            if (nouvelleRangee < 0) nouvelleRangee = Mathf.Min(focus.rangee, demandesDeLaPage.Count - 1);
            List<List<Selectable>> rangees = RangeesDesReponses();
            // Rows still queued for progressive display may not exist yet. Focus waits on the tab
            // button, and the snapshot is replayed by ReprendreLeFocusApresUneTranche once a batch
            // is placed.
            if (demandesAPresenter.Count > 0 && rangees.Count <= nouvelleRangee)
            {
                Selectable ancre = Entree(ongletDemandes) ?? Entree(promptFermer);
                if (ancre != null && ancre.gameObject.activeInHierarchy)
                {
                    focusDiffere = focus;
                    ancreDuFocusDiffere = ancre.gameObject;
                    PoserLaSelection(ancre.gameObject);
                }
                return;
            }
            Selectable destinationNoyee = null;
            if (rangees.Count > 0 && nouvelleRangee >= 0)
            {
                List<Selectable> ligne = rangees[Mathf.Min(nouvelleRangee, rangees.Count - 1)];
                // The column is clamped as well, since rows may expose a different number of
                // buttons.
                destinationNoyee = ligne[Mathf.Clamp(focus.colonne, 0, ligne.Count - 1)];
            }
            // Accepter l'a effacée de l'écran : les flèches retrouvent l'onglet au trait.
            if (destinationNoyee == null) destinationNoyee = Entree(ongletDemandes);
            if (destinationNoyee != null && destinationNoyee.gameObject.activeInHierarchy)
                PoserLaSelection(destinationNoyee.gameObject);
        }

        /// <summary>La suite du réveil efface la sentinelle dès que le prochain lot est posé. Cette ligne attend qu'elle le soit.</summary>
        private void ReprendreLeFocusApresUneTranche()
        {
            if (!focusDiffere.retenu) return;
            EventSystem systeme = EventSystem.current;
            // The deferred restore only applies while the user has not moved focus away from the
            // anchor. Any other selection drops it.
            if (systeme == null || systeme.currentSelectedGameObject != ancreDuFocusDiffere ||
                !UI2MenuBase.UnRepeintAsynchroneDoitReposerLeFocus)
            {
                // Le capitaine a relu ou fermé pendant l'attente.
                focusDiffere = default;
                ancreDuFocusDiffere = null;
                return;
            }
            // Not on top of the stack: the snapshot is kept for a later batch rather than dropped.
            if (!EstAuSommetDeLaPile) return;
            FocusDeLaListe focus = focusDiffere;
            focusDiffere = default;
            ancreDuFocusDiffere = null;
            RetablirLeFocusDeLaListe(focus);
        }

        public void ChoisirLOnglet(string cle)
        {
            if (string.Equals(onglet, cle)) return;
            onglet = cle;
            Debug.Log("[BBBUI2] " + OngletTag + " onglet=" + onglet);
            Poser();
        }

        public void Poser()
        {
            PoserSelonLaCadence(Application.isPlaying);
        }

        /// <summary>Les tests déroulent la consommation synchrone de la file; le panneau suit toujours.</summary>
        private void PoserSelonLaCadence(bool progressive)
        {
            // A disabled object in Play mode is not painted; the next enable or Init paints it.
            if (Application.isPlaying && !isActiveAndEnabled) return; // Bootstrap PlayerLoop.
            repliEnCours = false;
            repeinteDifferee = false;
            // Signatures are taken before painting so change handlers can compare against what is
            // shown.
            signatureAffichee = UI2Social.SignatureDuCourrier();
            inviteAffiche = UI2Auth.EstInvite;
            signatureDesDemandes = UI2Social.SignatureDesDemandes();
            // Focus has to be read before Vider destroys or recycles the rows it points at.
            FocusDeLaListe focus = RetenirLeFocusDeLaListe();
            string langue = UI2Strings.CurrentLanguageCode();
            SetOngletActif(ongletDemandes, string.Equals(onglet, OngletDemandes));
            SetOngletActif(ongletLivraisons, string.Equals(onglet, OngletLivraisons));
            SetOngletActif(ongletActualites, string.Equals(onglet, OngletActualites));
            PoserLesBadges();
            // Le carré de filtre est mort : personne ne le voyait et il ne faisait rien. La raison qu'il
            // occupait se tait désormais — une phrase qui ne concerne que l'onglet Actualités (hors prestation)
            // s'affichait sous Demandes. RefusTag n'est posé que dans le panneau.
            if (raison != null) { raison.text = string.Empty; raison.gameObject.SetActive(false); }
            // Old rows go back to their pools or are destroyed before the new ones are built.
            // cellules must only hold rows of the current paint.
            Vider();

            int n;
            if (string.Equals(onglet, OngletDemandes)) n = PoserLesDemandes(langue, progressive);
            else if (string.Equals(onglet, OngletLivraisons)) n = PoserLesLivraisons(langue);
            else
            {
                n = PoserLesActualites(langue);
                // Seule visite qui nourrit le chiffre : la lecture nouvelle s'envoie à l'ouverture de l'onglet.
                if (IsOpen) UI2CourrierEnDirect.DemanderLaLecture(UI2Social.AvisNonLusServis());
            }
            AssurerLesFantomes();
            // Le silence et la vérité ne sont pas la même phrase : au démarrage, liste absente, le fantôme
            // part d'abord ; une fin légitime n'a ni fantôme, ni faux message.
            bool enChargement = n == 0 && !string.Equals(onglet, OngletDemandes)
                                && UI2EtatVisible.ListeEnAttente("mailbox");
            if (fantomes != null) fantomes.DeclarerLeChargement(enChargement);
            if (etatVide != null)
            {
                etatVide.gameObject.SetActive(n == 0 && !enChargement);
                string phrase = string.Equals(onglet, OngletDemandes)
                    ? PhraseDeVideDesDemandes(langue)
                    : UI2EtatVisible.PhraseDeListeVide("mailbox");
                // An empty sentence falls back to the generic "nothing new" term.
                etatVide.text = string.IsNullOrEmpty(phrase) ? UI2Strings.Resolve(TermeVideLegitime, langue, "Nothing new here.") : phrase;
            }
            if (finDeListe != null)
            {
                finDeListe.SetActive(string.Equals(onglet, OngletDemandes) && n > 0
                    && UI2PagesDeDemandes.EstLaDerniere(pageDesDemandes, n));
                PoserLaFinDeListe();
            }
            PoserLaMentionDeSuite(langue);
            RecoudreLaNavigation();
            // Focus is restored after navigation is rewired, so the arrow links of the restored
            // target are already set.
            RetablirLeFocusDeLaListe(focus);
            // Le livre se rebâtit en dernier : ces écritures le trahissent.
            RealignerLesEnfantsNes();
        }

        /// <summary>
        /// Câble les réponses après peinture, ferme les bords et ouvre le focus sur la requête la plus urgente.
        /// En Play, le hors-fil rapide attend <see cref="UI2MailboxScreen.EtapeDePresentationDesDemandes"/>.
        /// </summary>
        public void RecoudreLaNavigation()
        {
            Selectable depart = Entree(boutonVoirPlus);
            Selectable fin = Entree(promptFermer);
            bool suiteAffichee = depart != null && depart.gameObject.activeInHierarchy;
            Selectable premierRetour = suiteAffichee ? depart : fin;

            Descendre(ongletDemandes, premierRetour);
            Descendre(ongletLivraisons, premierRetour);
            Descendre(ongletActualites, premierRetour);

            List<List<Selectable>> rangees = RangeesDesDemandes();
            // Les liens de la liste ne se posent que si on peut aussi en sortir — une liste qui ne saurait pas finir.
            bool listeLienne = string.Equals(onglet, OngletActualites) && rangees.Count > 0;
            // Rows are only linked when the list can be left in both directions: news links back
            // to its own tab, everything else to the Requests tab. The down exit is SEE MORE only
            // for news with SEE MORE shown.
            RangeesCousues = UI2GrapheDeListe.CoudreLesLignes(rangees, Entree(listeLienne ? ongletActualites : ongletDemandes), listeLienne && suiteAffichee ? depart : fin);
            if (RangeesCousues > 0)
            {
                // Les onglets atterrissent sur la première demande, pas sur le bouton menu laissé en dernier secours.
                Selectable premiere = rangees[0][0];
                Descendre(ongletDemandes, premiere);
                Descendre(ongletLivraisons, premiere);
                Descendre(ongletActualites, premiere);
            }

            if (suiteAffichee)
            {
                Navigation nav = depart.navigation;
                nav.mode = Navigation.Mode.Explicit;
                // Up from SEE MORE goes to the last news row when rows are linked, otherwise to a
                // tab button.
                nav.selectOnUp = listeLienne && RangeesCousues > 0 ? rangees[rangees.Count - 1][0] : Entree(string.Equals(onglet, OngletActualites) ? ongletActualites : ongletLivraisons);
                nav.selectOnDown = fin;
                depart.navigation = nav;
            }

            if (fin != null)
            {
                Navigation nav = fin.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = suiteAffichee ? depart : RangeesCousues > 0 ? rangees[rangees.Count - 1][0] : Entree(ongletDemandes);
                fin.navigation = nav;
            }

            CoudreLaCroix();
        }

        /// <summary>
        /// Le prefab lie la croix à l'onglet Amis ; la croix de l'onglet Actualités déclarait qu'il n'y avait
        /// rien plus bas, rien d'au-dessus et rien à gauche. Elle revient à l'onglet où elle est, et l'onglet
        /// où l'on est revient à la croix — sans jamais écraser une liaison qui existe.
        /// </summary>
        private void CoudreLaCroix()
        {
            Transform croix = transform.Find("Wrapper/Cartouche/Croix");
            Selectable sortie = croix != null ? croix.GetComponent<Selectable>() : null;
            Selectable actualites = Entree(ongletActualites);
            if (!UI2GrapheDeListe.APlaceALEcran(sortie) || !UI2GrapheDeListe.APlaceALEcran(actualites)) return;

            Navigation vers = actualites.navigation;
            // Existing links are only filled where empty or off-screen, never overwritten.
            if (!UI2GrapheDeListe.APlaceALEcran(vers.selectOnUp))
            {
                vers.mode = Navigation.Mode.Explicit;
                vers.selectOnUp = sortie;
                actualites.navigation = vers;
            }

            Navigation retour = sortie.navigation;
            retour.mode = Navigation.Mode.Explicit;
            if (!UI2GrapheDeListe.APlaceALEcran(retour.selectOnDown)) retour.selectOnDown = actualites;
            if (!UI2GrapheDeListe.APlaceALEcran(retour.selectOnLeft)) retour.selectOnLeft = actualites;
            sortie.navigation = retour;
        }

        /// <summary>Le nombre de rangées reliées par les boucles.</summary>
        public int RangeesCousues { get; private set; }

        /// <summary>
        /// Les boutons de la liste, dans l'ordre des enfants posés.
        /// En onglet demandes, les rangées viennent des lignes ; en onglet actualités, des cartes.
        /// </summary>
        private List<List<Selectable>> RangeesDesDemandes()
        {
            List<List<Selectable>> rangees = new List<List<Selectable>>();
            bool demandes = string.Equals(onglet, OngletDemandes);
            bool actualites = string.Equals(onglet, OngletActualites);
            if (!demandes && !actualites) return rangees;

            for (int i = 0; i < cellules.Count; i++)
            {
                GameObject ligne = cellules[i];
                if (ligne == null || !ligne.activeInHierarchy) continue;
                bool demande = ligne.GetComponent<UI2LigneDemande>() != null;
                bool carte = ligne.GetComponent<UI2CarteActualite>() != null;
                if (!(demandes ? demande : carte)) continue;

                List<Selectable> actions = UI2GrapheDeListe.ActionsDe(ligne.transform);
                if (actions.Count > 0) rangees.Add(actions);
            }
            return rangees;
        }

        /// <summary>La liste de l'ordre croissant, sans la ligne de navigation et sans repasser par un layout de la vue.</summary>
        private List<List<Selectable>> RangeesDesReponses()
        {
            List<List<Selectable>> rangees = new List<List<Selectable>>();
            if (!string.Equals(onglet, OngletDemandes)) return rangees;
            for (int i = 0; i < cellules.Count; i++)
            {
                // Unlike RangeesDesDemandes, this skips the pager row by name, so row indices
                // count only real request rows.
                GameObject ligne = cellules[i];
                if (ligne == null || !ligne.activeInHierarchy) continue;
                if (ligne.name == "NavigationDesDemandes") continue;
                if (ligne.GetComponent<UI2LigneDemande>() == null) continue;
                List<Selectable> actions = UI2GrapheDeListe.ActionsDe(ligne.transform);
                if (actions.Count > 0) rangees.Add(actions);
            }
            return rangees;
        }

        private UI2LigneDemande LigneDeNavigation()
        {
            for (int i = 0; i < cellules.Count; i++)
            {
                GameObject objet = cellules[i];
                if (objet != null && objet.activeInHierarchy &&
                    objet.name == "NavigationDesDemandes")
                    return objet.GetComponent<UI2LigneDemande>();
            }
            return null;
        }

        private int PasDeLaNavigation(GameObject selection)
        {
            UI2LigneDemande ligne = LigneDeNavigation();
            if (ligne == null || selection == null) return 0;
            // Accept on the pager row is "previous page" (-1) and refuse is "next page" (+1),
            // matching PoserLaNavigationDesDemandes.
            if (ligne.boutonAccepter != null && selection == ligne.boutonAccepter.gameObject) return -1;
            if (ligne.boutonRefuser != null && selection == ligne.boutonRefuser.gameObject) return 1;
            return 0;
        }

        private Selectable GesteDeNavigation(int pas)
        {
            UI2LigneDemande ligne = LigneDeNavigation();
            if (ligne == null) return null;
            Selectable principal = Entree(pas < 0 ? ligne.boutonAccepter : ligne.boutonRefuser);
            if (principal != null && principal.gameObject.activeInHierarchy) return principal;
            // If the button for that direction is hidden (for example at the first or last page),
            // the opposite one is used.
            Selectable secours = Entree(pas < 0 ? ligne.boutonRefuser : ligne.boutonAccepter);
            return secours != null && secours.gameObject.activeInHierarchy ? secours : null;
        }

        private static Selectable Entree(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Selectable>() : null;
        }

        private static void Descendre(UI2ButtonStyle depuis, Selectable vers)
        {
            Selectable bouton = Entree(depuis);
            if (bouton == null) return;
            Navigation nav = bouton.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnDown = vers;
            bouton.navigation = nav;
        }

        /// <summary>
        /// Rétablit l'écart de la queue et son forfait, puis garde le trait en dernière écriture de la liste.
        /// À refaire à chaque dérouleur : le prefab porte aussi des réglages de balisage.
        /// </summary>
        private void PoserLaFinDeListe()
        {
            RectTransform fin = finDeListe != null ? finDeListe.transform as RectTransform : null;
            if (fin == null || liste == null) return;
            // The marker is reparented into the list and kept as the last child so it sits under
            // the newest row, including after each progressive batch.
            if (fin.parent != liste) fin.SetParent(liste, false);
            fin.SetAsLastSibling();

            TextMeshProUGUI ecriture = finDeListe.GetComponent<TextMeshProUGUI>();
            LayoutElement forfait = fin.GetComponent<LayoutElement>();
            if (forfait == null) forfait = fin.gameObject.AddComponent<LayoutElement>();
            VerticalLayoutGroup colonne = liste.GetComponent<VerticalLayoutGroup>();
            float ecartAvant = colonne != null ? colonne.spacing : 0f;
            float hauteurVisible = ecriture != null ? UI2LigneRendue.Hauteur(ecriture) : fin.rect.height;
            // Le LayoutElement écrase la RectTransform : 33 unités visibles au total, le même écart
            // que la dernière requête → son cartouche.
            forfait.minHeight = forfait.preferredHeight = hauteurVisible + Mathf.Max(0f, EcartFinDeListe - ecartAvant);
            if (ecriture != null) ecriture.alignment = TextAlignmentOptions.Bottom;
            if (!finDeListe.activeSelf) return;

            // La hauteur arrive au prochain layout — et elle compte : c'est le dernier mètre du panneau.
            LayoutRebuilder.ForceRebuildLayoutImmediate(liste);
        }

        private static void SetOngletActif(UI2ButtonStyle style, bool actif)
        {
            if (style == null) return;
            style.ApplyVisualState();
            // Pas de soulignement sous un onglet absent : ses écritures tombent déjà à nulle part.
            Selectable sur = style.GetComponent<Selectable>();
            // A button without a Selectable counts as usable. Non-interactable tabs get no
            // underline and keep their label colour.
            bool saisissable = sur == null || sur.interactable;
            style.AllumerLeSoulignement(actif && saisissable);
            if (saisissable && style.label != null) style.label.color = style.CouleurDuLibelle(actif, true);
        }

        /// <summary>Les compteurs du courrier — la même lecture que la colonne mobile, par le même chemin commun.</summary>
        private void PoserLesBadges()
        {
            PoserUnBadge(badgeDemandes, badgeDemandesTexte, UI2Social.DemandesEnAttente);
            PoserUnBadge(badgeLivraisons, badgeLivraisonsTexte, UI2Social.LivraisonsEnAttente);
        }

        private static void PoserUnBadge(GameObject racine, TextMeshProUGUI texte, int n)
        {
            if (racine != null) racine.SetActive(n > 0);
            // At zero the badge is hidden and its text is left unchanged.
            if (texte != null && n > 0) texte.text = n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>La phrase de l'onglet vide : droit manquant, versée une fois ; capability_unknown / illisible ; invite.</summary>
        private static string PhraseDeVideDesDemandes(string langue)
        {
            if (UI2Auth.EstInvite)
            {
                // Invité sur l'onglet Demandes : le terme l'invite à créer un compte ; la raison d'une liaison
                // fermée s'y ajoute sur une seconde ligne (UI2_PARCOURS_LIAISON).
                string panne = UI2ParcoursLiaison.RaisonDeLaLiaisonFermee();
                string terme = UI2Strings.Resolve("ui2_courrier_invite_vide", langue, "Create an account to receive friend requests.");
                // For guests, a closed-link reason is added on a second line.
                return string.IsNullOrEmpty(panne) ? terme : terme + "\n" + panne;
            }

            string t = UI2EtatVisible.PhraseDeListeVideParCapacite("social_friends");
            if (!string.IsNullOrEmpty(t)) return t;

            return UI2Strings.Resolve(TermeAucuneDemande, langue, "No pending requests.");
        }

        /// <summary>Le libellé du vide légitime (liste jouable, aucune demande) — UI2_DENSITE_DES_ECRANS.</summary>
        public const string TermeAucuneDemande = "ui2_social_aucune_demande";

        /// <summary>La génération de session des demandes posées sur l'écran.</summary>
        private int generationDesDemandes;
        private int pageDesDemandes;
        private bool reclamationEnVol;
        private bool repliEnCours;
        /// <summary>Le couvrir a réveillé l'ouvreur pendant le repli : son rafraîchissement passe par cette porte et ne faisait rien.</summary>
        private bool repeinteDifferee;

        /// <summary>Un seul « Voir plus » en vol à la fois.</summary>
        private bool suiteEnVol;
        private UI2RangeeFantome fantomes;

        private void AssurerLesFantomes()
        {
            // Même prefab que le hall : le trait gris de pierre — rien à envier au courrier.
            if (fantomes == null) fantomes = UI2RangeeFantome.Installer(liste, UI2RangeeFantome.Silhouette.De(
                173f, 96f, 0.55f, 0.35f), 3);
        }

        private int PoserLesDemandes(string langue, bool progressive)
        {
            IList<UI2Amis.Demande> demandes = UI2Amis.Entrantes;
            // The generation is stamped so batches queued now are discarded if the session
            // changes.
            generationDesDemandes = UI2Stubs.GenerationDeSession;
            GameObject brique = UI2Bricks.LoadPour("LigneDemande", UI2VarianteCompacte.EstUneVariante(this));
            if (brique == null || liste == null) return demandes.Count;
            // The page is clamped to the current count, since requests may have shrunk since the
            // last paint.
            pageDesDemandes = UI2PagesDeDemandes.Borner(pageDesDemandes, demandes.Count);
            PoserLaNavigationDesDemandes(brique, demandes.Count, langue);

            int debut = UI2PagesDeDemandes.Debut(pageDesDemandes, demandes.Count);
            int fin = UI2PagesDeDemandes.Fin(pageDesDemandes, demandes.Count);
            for (int i = debut; i < fin; i++)
            {
                UI2Amis.Demande capture = demandes[i];
                // Ids are recorded now, even for rows still queued, so focus restore can find a
                // row by id before it is built.
                demandesDeLaPage.Add(capture.requestId);
                // La pile poussée hors-fil est consommée hors-fil à lots ; les tests (non-Play) gardent la boucle synchrone.
                Action poser = () =>
                {
                    GameObject ligne = Naitre(brique);
                    UI2LigneDemande vue = ligne.GetComponent<UI2LigneDemande>();
                    if (vue == null) return;
                    identitesDesDemandes[ligne] = capture.requestId;
                    vue.Montrer(capture, langue);
                    BrancherReponse(vue.boutonAccepter, capture, true);
                    BrancherReponse(vue.boutonRefuser, capture, false);
                };
                // In Play mode rows are queued and built in frame batches. Outside Play mode they
                // are built at once so tests can see them.
                if (progressive) demandesAPresenter.Enqueue(poser);
                else poser();
            }
            // Returns the full incoming count, not the page size. That value drives the empty
            // state and the last-page check.
            return demandes.Count;
        }

        /// <summary>
        /// Une tranche de la liste qui arrive. L'état de la session est revu, pas le résultat d'une liste d'attente
        /// périmée : le panneau doit être ouvert, au sommet de la pile, et de la même session que celle qui a
        /// répondu.
        /// </summary>
        public int EtapeDePresentationDesDemandes(int lot)
        {
            // A session change, a tab change or a disabled object drops the queue and any deferred
            // focus.
            if (!isActiveAndEnabled || generationDesDemandes != UI2Stubs.GenerationDeSession ||
                onglet != OngletDemandes)
            {
                AnnulerLaPresentationDesDemandes();
                return 0;
            }
            // Paused while covered or closed; the queue is kept and the remaining count is
            // returned.
            if (Application.isPlaying && (!IsOpen || !IsTopMenu())) return demandesAPresenter.Count;
            int depose = 0;
            while (depose < lot && demandesAPresenter.Count > 0)
            {
                demandesAPresenter.Dequeue()();
                depose++;
            }
            if (depose > 0)
            {
                RealignerLesEnfantsNes();
                RecoudreLaNavigation();
                PoserLaFinDeListe();
            }
            ReprendreLeFocusApresUneTranche();
            return demandesAPresenter.Count;
        }

        private void AnnulerLaPresentationDesDemandes()
        {
            demandesAPresenter.Clear();
            focusDiffere = default;
            ancreDuFocusDiffere = null;
        }

        public int PageDesDemandes => pageDesDemandes;

        private void PoserLaNavigationDesDemandes(GameObject brique, int total, string langue)
        {
            if (!UI2PagesDeDemandes.APlusieursPages(total)) return;
            GameObject ligne = Naitre(brique, true);
            UI2LigneDemande vue = ligne.GetComponent<UI2LigneDemande>();
            if (vue == null) return;
            if (vue.mention != null) vue.mention.gameObject.SetActive(false);
            UI2PagesDeDemandes.Habiller(ligne.transform, vue.pseudo, vue.boutonAccepter, vue.boutonRefuser,
                pageDesDemandes, total, langue);
            // Pager row: the accept button goes back a page and the refuse button goes forward.
            BrancherSurLaLigne(vue.boutonAccepter, () => ChangerDePageDeDemandes(-1));
            BrancherSurLaLigne(vue.boutonRefuser, () => ChangerDePageDeDemandes(1));
        }

        public void ChangerDePageDeDemandes(int pas)
        {
            int total = UI2Amis.Entrantes.Count;
            int cible = UI2PagesDeDemandes.Borner(pageDesDemandes + pas, total);
            // Already at the first or last page: no repaint.
            if (cible == pageDesDemandes) return;
            pageDesDemandes = cible;
            Debug.Log("[BBBUI2] UI2_DEMANDES_PAGE ecran=courrier page=" + (cible + 1) +
                "/" + UI2PagesDeDemandes.NombreDePages(total) + " demandes=" + total, this);
            Poser();
            // Focus goes back to the same direction's button on the rebuilt pager row so repeated
            // presses keep paging.
            Selectable destination = GesteDeNavigation(pas);
            if (destination != null && EventSystem.current != null)
                PoserLaSelection(destination.gameObject);
        }

        private void BrancherReponse(UI2ButtonStyle style, UI2Amis.Demande capture, bool accepter)
        {
            UI2Amis.Demande demande = capture;
            BrancherSurLaLigne(style, () => RepondreALaDemande(demande, accepter));
        }

        private void BrancherSurLaLigne(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
        {
            Button bouton = style != null ? style.GetComponent<Button>() : null;
            if (bouton == null) return;
            // Pooled buttons keep one stable listener that calls the action stored in this map.
            // Rebinding only swaps the action, so listeners never pile up across reuse; Vider
            // clears the map so stale actions do nothing.
            actionsDesDemandes[bouton] = action;
            if (!boutonsDesDemandes.Add(bouton)) return;
            Lier(bouton, () =>
            {
                UnityEngine.Events.UnityAction vivante;
                if (actionsDesDemandes.TryGetValue(bouton, out vivante)) vivante();
            });
        }

        /// <summary>Accepter ou refuser depuis le courrier — la même porte que l'ouvreur (UI2_AMIS_FLUX). Le refus est dit, jamais silencieux.</summary>
        public void RepondreALaDemande(UI2Amis.Demande demande, bool accepter)
        {
            UI2Amis.Demande capture = demande;
            UI2Amis.RepondreALaDemande(demande, accepter, (string refus) => ApresLaReponse(capture, accepter, refus));
        }

        /// <summary>Suite d'une réponse résolue. En cas de refus, la rangée reste — le capitaine peut réessayer. Exposé pour les tests.</summary>
        public void ApresLaReponse(UI2Amis.Demande demande, bool accepter, string refus)
        {
            if (this == null) return;
            string geste = accepter ? "accepter" : "refuser";

            // On failure nothing is repainted, so the row stays for another try.
            if (!string.IsNullOrEmpty(refus))
            {
                MontrerLaRaison(refus, geste);
                return;
            }

            // La rangée quitte la liste *après* l'accusé : le compteur du levier est repeint avant.
            Debug.Log("[BBBUI2] UI2_COURRIER_ONGLET geste=" + geste + " consequence=repeinte demandes=" + UI2Social.DemandesEnAttente, this);
            Poser();
        }

        /// <summary>
        /// Livraisons en récompenses nommées par un dossier (UI2_COURRIER_RECOMPENSES). Pas encore revendiquées :
        /// la ligne le dit par sa mention, et arrive avec le geste qui la réclame.
        /// </summary>
        private int PoserLesLivraisons(string langue)
        {
            IList<UI2Social.Livraison> livraisons = UI2Social.Livraisons;
            GameObject brique = UI2Bricks.LoadPour("LigneLivraison", UI2VarianteCompacte.EstUneVariante(this));
            if (brique == null || liste == null) return livraisons.Count;

            for (int i = 0; i < livraisons.Count; i++)
            {
                GameObject ligne = Naitre(brique);
                UI2LigneLivraison vue = ligne.GetComponent<UI2LigneLivraison>();
                if (vue == null) continue;
                UI2Social.Livraison capture = livraisons[i];
                vue.Montrer(capture, langue);
                bool saitRendre = vue.SaitRendre(capture);

                if (vue.boutonReclamer != null)
                {
                    Button bouton = vue.boutonReclamer.GetComponent<Button>();
                    // These listeners are added on freshly created delivery rows, which are
                    // destroyed in Vider, so they do not accumulate.
                    if (bouton != null) bouton.onClick.AddListener(() => Reclamer(capture, saitRendre, vue));
                    // Le refus d'un bouton visible est capté là où il arrive — aucun chemin ne se tait
                    // (UI2_RECLAMATION_FLUIDE : la raison est lue, jamais médiée par un message serveur brut).
                    vue.boutonReclamer.onRefuse += (UI2ButtonStyle refuse) => Reclamer(capture, saitRendre, vue);
                }
            }
            return livraisons.Count;
        }

        /// <summary>Revendiquer une vraie livraison.</summary>
        public void Reclamer(UI2Social.Livraison livraison)
        {
            Reclamer(livraison, true);
        }

        public void Reclamer(UI2Social.Livraison livraison, bool laLigneSaitRendre)
        {
            Reclamer(livraison, laLigneSaitRendre, null);
        }

        /// <summary>
        /// Le <paramref name="ligne"/> est celle d'où part le geste : sa mention de valeur est le départ de la
        /// gerbe, et la rangée se retire avant que la liste ne soit repeinte.
        /// </summary>
        public void Reclamer(UI2Social.Livraison livraison, bool laLigneSaitRendre, UI2LigneLivraison ligne)
        {
            // Only one claim at a time; a second press shows the in-progress reason.
            if (reclamationEnVol) { MontrerLaRaison("mailbox_claim_en_cours", "reclamer"); return; }
            reclamationEnVol = true;
            string identite = livraison.itemId;

            // Le bouton reste figé jusqu'au verdict.
            UI2Reclamation.Attente attente = UI2Reclamation.Attendre(ligne != null ? ligne.boutonReclamer : null);
            UI2Social.DemanderLaReclamation(livraison, laLigneSaitRendre, (UI2Social.VerdictDeReclamation verdict) =>
            {
                // The flag and the frozen button are released before any early return, so a failed
                // claim can be retried.
                reclamationEnVol = false;
                attente.Rendre();
                if (!verdict.reussi)
                {
                    // A repaint blocked during the claim is run now on failure. On success, the
                    // Poser calls below cover it.
                    if (repeinteDifferee && this != null && IsOpen)
                    {
                        repeinteDifferee = false;
                        Poser();
                    }
                    MontrerLaRaison(string.IsNullOrEmpty(verdict.raison) ? "capability_unknown" : verdict.raison, "reclamer");
                    return;
                }

                Debug.Log("[BBBUI2] UI2_COURRIER_RECLAMATION ecran item=" + identite
                    + " credite=" + (verdict.credite ? 1 : 0) + " rejoue=" + (verdict.rejoue ? 1 : 0) + " consequence=repeinte");

                // La ligne d'où part le geste fête son gain, puis se retire.
                if (verdict.credite && ligne != null && ligne.gameObject.activeInHierarchy && ligne.boutonReclamer != null)
                {
                    // La gerbe part du panier, comme dans le panneau mobile — le jeton tombe de la ligne, pas du pied de l'écran.
                    UI2Reclamation.Feter((RectTransform)ligne.boutonReclamer.transform,
                        ligne.vignette != null ? ligne.vignette.rectTransform : null,
                        ligne.vignette != null ? ligne.vignette.sprite : null,
                        MonnaieDe(livraison.nature),
                        MonnaieDe(livraison.nature).HasValue ? livraison.quantite : 0,
                        ligne.valeur != null ? "+" + ligne.valeur.text : null, null);
                    // La marée ne se pose pas sous une gerbe encore vivante : elle attend que le ciel soit vide.
                    repliEnCours = true;
                    UI2Reclamation.Retirer((RectTransform)ligne.transform, () =>
                    {
                        repliEnCours = false;
                        repeinteDifferee = false;
                        if (this != null && IsOpen) Poser();
                    });
                    return;
                }
                if (verdict.credite && liste != null) UI2Particules.Celebrer(liste.parent as RectTransform, 0f, 28);
                Poser();
            });
        }

        /// <summary>La monnaie d'une récompense — les monnaies seules se fêtent ailleurs (HUD) ; le reste a son sigle.</summary>
        private static UI2Monnaie? MonnaieDe(UI2Progression.NatureDeValeur nature)
        {
            switch (nature)
            {
                case UI2Progression.NatureDeValeur.Or: return UI2Monnaie.Or;
                case UI2Progression.NatureDeValeur.CristalViolet: return UI2Monnaie.CristalViolet;
                case UI2Progression.NatureDeValeur.JetonDeCreation: return UI2Monnaie.CristalBleu;
                default: return null;
            }
        }

        /// <summary>
        /// « Voir d'autres ... » — la prestation de la rubrique en cours. Le palier n'avance que sur une
        /// vraie lecture, donc deux appuis gemellés ne vont pas plus loin en cassant le cachet
        /// (CLOUD_REPONSE_PERIMEE) : un seul geste en vol, et la page du drapeau se tourne au succès seul.
        /// </summary>
        public void DemanderLaSuite()
        {
            if (string.Equals(onglet, OngletDemandes) && UI2Auth.EstInvite)
            {
                string motif;
                if (!UI2ParcoursLiaison.OuvrirPourUnInvite(boutonVoirPlus, () => { if (this != null && gameObject.activeInHierarchy) ChoisirLOnglet(OngletDemandes); }, out motif))
                    if (!string.IsNullOrEmpty(motif)) MontrerLaRaison(UI2Capabilities.ResolveReasonCode("account_link"), "liaison");
                return;
            }

            // A single load at a time, and only when the server reports another page.
            if (suiteEnVol || !UI2Stubs.CourrierAUneSuite) return;

            UI2BackendClient backend = UI2BackendClient.Courant;
            if (backend == null) { MontrerLaRaison("mailbox_claim_offline", "suite"); return; }

            suiteEnVol = true;
            // Repainted now so the pending text shows and the button is disabled while loading.
            PoserLaMentionDeSuite(UI2Strings.CurrentLanguageCode()); // État transitoire affiché.
            backend.ChargerLaSuiteDuCourrier((bool ok) =>
            {
                suiteEnVol = false;
                if (!ok) { MontrerLaRaison("mailbox_claim_offline", "suite"); PoserLaMentionDeSuite(UI2Strings.CurrentLanguageCode()); return; }
                Poser();
            });
        }

        /// <summary>Actualités.</summary>
        private int PoserLesActualites(string langue)
        {
            IList<UI2Social.Actualite> actualites = UI2Social.Actualites;
            GameObject brique = UI2Bricks.LoadPour("CarteActualite", UI2VarianteCompacte.EstUneVariante(this));
            if (brique == null || liste == null) return actualites.Count;

            for (int i = 0; i < actualites.Count; i++)
            {
                GameObject ligne = Naitre(brique);
                UI2CarteActualite vue = ligne.GetComponent<UI2CarteActualite>();
                if (vue == null) continue;
                vue.ouvrirUneCreation = OuvrirUneCreationDuCourrier;
                vue.Montrer(actualites[i], langue, Banniere(actualites[i].illustration));
            }
            return actualites.Count;
        }

        private void OuvrirUneCreationDuCourrier(string creationId)
        {
            if (!IsOpen || !IsTopMenu() || string.IsNullOrEmpty(creationId)) return;
            UI2AtelierScreen.OuvrirLeDossier(UI2AtelierPresentation.Origine.Courrier, creationId);
        }

        /// <summary>La bannière cuite du même nom que l'asset; sinon rien, et la carte tient sa place sans image.</summary>
        private Sprite Banniere(string nom)
        {
            if (string.IsNullOrEmpty(nom) || bannieresCuites == null || nomsDeBannieres == null) return null;
            // Stops at the shorter of the two arrays, so mismatched lengths return null instead of
            // throwing.
            for (int i = 0; i < nomsDeBannieres.Length && i < bannieresCuites.Length; i++)
                if (string.Equals(nomsDeBannieres[i], nom)) return bannieresCuites[i];
            return null;
        }

        /// <summary>
        /// Quelques briques par réveil, tant que le panneau n'est pas ouvert : le chargement est borné et
        /// remplit la réserve.
        /// </summary>
        public int PrechaufferLesDemandes(int lot)
        {
            // Prewarming runs only while the screen is closed, so it never adds rows under a
            // visible list.
            if (liste == null || UI2Menus.IsScreenOpen(this)) return 0;
            // Target pool: up to 50 request rows (one page at most) less rows already free; one
            // extra pager row when there are several pages and none is pooled.
            int attendues = Mathf.Min(50,
                UI2Amis.Entrantes.Count) - reserveDemandes.NombreLibres;
            bool navigation = UI2PagesDeDemandes.APlusieursPages(UI2Amis.Entrantes.Count)
                && reserveNavigation.NombreLibres == 0;
            if (attendues <= 0 && !navigation) return 0;
            GameObject brique = UI2Bricks.LoadPour("LigneDemande", UI2VarianteCompacte.EstUneVariante(this));
            if (brique == null) return 0;
            // At least one and at most lot rows per call. The pager row is warmed only when this
            // call built fewer than the lot.
            int demandes = reserveDemandes.Prechauffer(brique, liste,
                Mathf.Min(Mathf.Max(1, lot), Mathf.Max(0, attendues)));
            if (navigation && demandes < Mathf.Max(1, lot))
                reserveNavigation.Prechauffer(brique, liste, 1);
            // Returns the work left, so the caller keeps calling until it reaches 0.
            return Mathf.Max(0, attendues - demandes) + (navigation
                && reserveNavigation.NombreLibres == 0 ? 1 : 0);
        }

        private GameObject Naitre(GameObject brique, bool navigation = false)
        {
            GameObject ligne;
            bool dansLaReserve;
            // Request rows come from the pools; other bricks are instantiated and later destroyed.
            if (brique.GetComponent<UI2LigneDemande>() != null)
                ligne = (navigation ? reserveNavigation : reserveDemandes).Prendre(brique, liste, out dansLaReserve);
            else ligne = Instantiate(brique, liste, false);
            if (navigation) lignesDeNavigation.Add(ligne);
            // The clone name must equal the brick name, because the pager row is found by the name
            // "NavigationDesDemandes".
            ligne.name = brique.name; // Sans le suffixe (Clone) : les lignes se reconnaissent par leur nom.
            cellules.Add(ligne);
            try { UI2Strings.Apply(ligne); }
            catch (Exception ex) { Debug.LogWarning("[BBBUI2] UI2_COURRIER_LIBELLES " + ex.GetType().Name, this); }
            return ligne;
        }

        private void PoserLaMentionDeSuite(string langue)
        {
            if (mentionSuite == null) return;
            bool suiteServie = string.Equals(onglet, OngletLivraisons) || string.Equals(onglet, OngletActualites);
            bool peut = suiteServie && UI2Stubs.CourrierAUneSuite;

            // L'invité sur les demandes : la mention du bas devient l'invitation à créer un compte.
            if (string.Equals(onglet, OngletDemandes) && UI2Auth.EstInvite)
            {
                (boutonVoirPlus != null ? boutonVoirPlus.gameObject : mentionSuite.gameObject).SetActive(true);
                mentionSuite.text = UI2Strings.Resolve("ui2_invite_creer_compte", langue, "CREATE MY ACCOUNT AND KEEP MY PROGRESS");
                liaisonPeinte = UI2ParcoursLiaison.LiaisonOuverte;
                // Même grammaire que SEE MORE : un mot, un geste, un retour — jamais deux lectures interactives sur
                // la même rangée. Le verrou ouvre le concierge (UI2ParcoursLiaison) ; il ne rend pas la main.
                if (boutonVoirPlus != null) boutonVoirPlus.SetUsable(liaisonPeinte);
                return;
            }

            (boutonVoirPlus != null ? boutonVoirPlus.gameObject : mentionSuite.gameObject).SetActive(peut);
            // Only deliveries and news have further pages; elsewhere the prompt is hidden and its
            // text is cleared.
            if (!peut) { mentionSuite.text = string.Empty; return; }

            // SEE MORE sans fonds et corail : la mention du bas ne sert plus qu'à l'attente de page.
            if (suiteEnVol) mentionSuite.text = UI2Strings.Resolve(TermeSuiteEnCours, langue, "…");
            else mentionSuite.text = UI2Strings.Resolve(TermeAutresPages, langue, "SEE MORE");
            if (boutonVoirPlus != null) boutonVoirPlus.SetUsable(!suiteEnVol);
            Debug.Log("[BBBUI2] " + SuiteTag + " onglet=" + onglet + " has_next=1 page=" + UI2Stubs.CourrierPageServie + " enVol=" + (suiteEnVol ? 1 : 0), this);
        }

        private void MontrerLaRaison(string code, string geste)
        {
            if (raison != null)
            {
                raison.gameObject.SetActive(true);
                raison.text = UI2Capabilities.ReasonText(code);
                UI2Motion.Secouer(raison.transform.parent as RectTransform, gameObject);
            }
            Debug.Log("[BBBUI2] " + RefusTag + " geste=" + geste + " raison=" + code + " texte=" + UI2Capabilities.ReasonText(code), this);
        }

        private void Vider()
        {
            AnnulerLaPresentationDesDemandes();
            demandesDeLaPage.Clear();
            identitesDesDemandes.Clear();
            actionsDesDemandes.Clear();
            for (int i = 0; i < cellules.Count; i++)
            {
                if (cellules[i] == null) continue;
                // Request rows return to the pool they came from, and pager rows to their own
                // pool.
                if (cellules[i].GetComponent<UI2LigneDemande>() != null)
                    (lignesDeNavigation.Contains(cellules[i])
                        ? reserveNavigation : reserveDemandes).Rendre(cellules[i]);
                else if (Application.isPlaying)
                {
                    // La même brique prend un identifiant stable : un Destroy différé chargé de la récupérer
                    // peut supprimer la ligne réutilisée lors d'une reconstruction dans le même cycle.
                    cellules[i].SetActive(false);
                    Destroy(cellules[i]);
                }
                else DestroyImmediate(cellules[i]);
            }
            cellules.Clear();
        }

        /// <summary>
        /// Le concierge avance, l'ardoise se lit devant le registre, puis le courrier pose ses briques : leurs
        /// grilles reprennent les sommets intérieurs que ces ecritures ont enfin livrés — sans toucher à ceux
        /// de la queue ni mouiller le ventre.
        /// </summary>
        private void RealignerLesEnfantsNes()
        {
            // Runs last after each build; an exception is logged instead of breaking the paint.
            try { UI2Bootstrap.AlignScreenLayerAtOpen(this); }
            catch (Exception ex) { Debug.LogWarning("[BBBUI2] UI2_COURRIER_LAYER " + ex.GetType().Name, this); }
        }

        /// <summary>
        /// Focus snapshot for the requests tab. retenu marks a valid capture; navigation is -1 or 1
        /// when the pager row held focus, otherwise 0; rangee and colonne locate the button, with
        /// rangee -1 meaning none; demande is the request id; generation is the session generation
        /// at capture time.
        /// </summary>
        private struct FocusDeLaListe
        {
            public bool retenu;
            public int rangee;
            public int colonne;
            public int navigation;
            public string demande;
            public int generation;
        }
    }
}
