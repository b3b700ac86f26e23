/*
 * Fills the credits balance and purchase screen of a Unity UI: a balance line, one banner chosen
 * among several kinds, one card per credit pack, creation-token cards and a footer. Poser is the
 * entry point: it wires the buttons once, works out the refusal reason, debt, highlighted pack and
 * pass pack, and keeps them in fields. It then fills the cards, banner, tokens and footer, and
 * finally moves the rows to fill space left by a hidden balance line or banner. Click handlers
 * read the fields set by the last Poser and hand the choice to subscribers through events.
 * LateUpdate keeps the bottom fade in step with scrolling, and the static helpers can be used
 * without any drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Le corps de l'écran « Solde et achats ».</summary>
    public sealed class UI2ContenuDesCredits : MonoBehaviour
    {
        /// <summary>Ce que le bandeau annonce ; un seul à la fois.</summary>
        public enum GenreDeBandeau
        {
            /// <summary>
            /// PoserLeBandeau resets to this value at the start of every call; the banner object is
            /// shown only when another kind is chosen.
            /// </summary>
            Aucun = 0,

            /// <summary>L'offre de départ, une fois par compte.</summary>
            OffreDeDepart = 1,

            /// <summary>L'écran a été ouvert pour un besoin précis : le passe premium.</summary>
            ViseeDuPasse = 2,

            /// <summary>Un refus du serveur, mot à mot.</summary>
            Refus = 3,

            /// <summary>Le compte doit encore des crédits.</summary>
            Dette = 4,

            /// <summary>Un paiement attend sa confirmation : on le reprend.</summary>
            Reprise = 5,

            /// <summary>L'écran a été ouvert pour un objet précis : fond + cosmétique.</summary>
            ViseeDUnObjet = 6,
        }

        /// <summary>
        /// Why the screen was opened: PassePremium takes the shortfall from the pass price, Achat
        /// takes the caller's shortfall, and Aucune counts no shortfall at all.
        /// </summary>
        public enum Visee
        {
            Aucune = 0,
            Achat = 1,
            PassePremium = 2,
        }

        /// <summary>
        /// Raison returns this while no current reading exists. It gets no refusal banner, but
        /// since it is non-empty and not the provider reason, Poser still dims purchases for it.
        /// </summary>
        public const string RaisonLecture = "paiement_lecture";

        /// <summary>La raison que porte le bandeau de reprise d'un paiement en attente.</summary>
        public const string RaisonReprise = "paiement_reprise";

        /// <summary>Le vide après le bandeau et avant la première rangée, en points du canevas.</summary>
        public const float AirSousLeBandeau = 12f;

        // --- La tête ---

        [Header("La tête")]
        public TextMeshProUGUI soldeLigne;

        // --- Le bandeau (une seule teinte) ---

        [Header("Le bandeau (une seule teinte)")]
        public RectTransform bandeau;
        public Image bandeauIcone;
        public TextMeshProUGUI bandeauTitre;
        public TextMeshProUGUI bandeauLigne;
        public TextMeshProUGUI bandeauPrix;
        public TextMeshProUGUI bandeauApres;
        /// <summary>
        /// Its Button is wired once to AgirSurLeBandeau. The label sits in bandeauActionMot and is
        /// shrunk by TenirLeMotDansLeBouton when it does not fit.
        /// </summary>
        public UI2ButtonStyle bandeauAction;
        public TextMeshProUGUI bandeauActionMot;

        /// <summary>
        /// PoserLeBandeau picks one of these per banner kind. The gift and credits icons keep white
        /// tint, and the others are tinted with EncreDouce.
        /// </summary>
        public Sprite iconeCadeau;
        public Sprite iconeEnveloppe;
        public Sprite iconeCadenas;
        public Sprite iconePasse;
        public Sprite iconeAttention;
        public Sprite iconeHorloge;
        public Sprite iconeCredits;

        // --- Les packs ---

        [Header("Les packs")]
        public RectTransform grille;

        /// <summary>Une carte par pack montré ; le reste est caché.</summary>
        public UI2CarteDePack[] cartes = new UI2CarteDePack[0];

        /// <summary>Le plus petit à gauche, le plus gros à droite.</summary>
        public Sprite[] tas = new Sprite[0];

        // --- Les jetons de création ---

        [Header("Les jetons de création")]
        public RectTransform jetons;
        public TextMeshProUGUI jetonsTitre;
        /// <summary>
        /// Card i shows UI2Boutique.ProduitsDeJeton[i], and clicking it calls ChoisirLeJeton(i).
        /// Cards beyond the product count are hidden.
        /// </summary>
        public CarteDeJeton[] cartesDeJeton = new CarteDeJeton[0];

        /// <summary>
        /// One token card's scene objects. The whole card is switched through racine.
        /// </summary>
        [Serializable]
        public sealed class CarteDeJeton
        {
            public GameObject racine;
            public TextMeshProUGUI nom;
            public TextMeshProUGUI prixCredits;
            public TextMeshProUGUI ouPieces;
            public Button bouton;
        }

        // --- Le fondu du bas (R2 visuelle) ---

        [Header("Le fondu du bas (R2 visuelle)")]
        public Image fonduDuBas;

        // --- Le pied ---

        [Header("Le pied")]
        public UI2ButtonStyle lienFactures;
        public UI2ButtonStyle lienConditions;
        /// <summary>
        /// Shown only while the current display rate is valid; its text is the rate's base
        /// sentence.
        /// </summary>
        public TextMeshProUGUI baseDuTaux;
        public TextMeshProUGUI phrasePuissance;

        // --- ce qui a été posé, gardé pour replier ---

        [NonSerialized] private GenreDeBandeau bandeauPose = GenreDeBandeau.Aucun;
        /// <summary>
        /// Passed to ActionDuBandeau. Only the refusal and resume banners set it; the other banners
        /// leave it null.
        /// </summary>
        [NonSerialized] private string raisonDuBandeau;
        /// <summary>
        /// Set by Poser only when server offers exist and their starter offer says it is to be
        /// shown; the banner button buys it through PackChoisi.
        /// </summary>
        [NonSerialized] private UI2PaiementContrat.Offre offreDeDepart;
        /// <summary>
        /// Clamped to zero or more, and zero when there is no server response.
        /// </summary>
        [NonSerialized] private int dette;
        [NonSerialized] private string objetVise;
        /// <summary>
        /// While true, pack card clicks and the starter-offer button are ignored, and cards are
        /// drawn dimmed.
        /// </summary>
        [NonSerialized] private bool achatsEstompes;
        /// <summary>
        /// Guards Cabler so listeners are added once. Without it, each Poser would stack another
        /// listener and a click would fire several times.
        /// </summary>
        [NonSerialized] private bool cable;
        /// <summary>
        /// The first layout pass records the designed positions in the fields below. Later passes
        /// offset from those, so moves never pile up.
        /// </summary>
        [NonSerialized] private bool placesRelevees;
        [NonSerialized] private Vector2 placeDeLaGrille;
        [NonSerialized] private Vector2 placeDesJetons;
        [NonSerialized] private Vector2 placeDuPied;
        [NonSerialized] private float placeDuBandeau;
        [NonSerialized] private float placeDuSolde;
        [NonSerialized] private float hauteurDuContenu;
        /// <summary>
        /// Index into montrees and cartes, or -1 when no pack is highlighted.
        /// </summary>
        [NonSerialized] private int rangMisEnAvant = -1;
        [NonSerialized] private int rangPourLePasse = -1;
        /// <summary>
        /// Reused across calls and exposed through Montrees; index i matches cartes[i].
        /// </summary>
        [NonSerialized] private readonly List<UI2PaiementContrat.Offre> montrees = new List<UI2PaiementContrat.Offre>();

        // --- Les appels ---

        public event Action<UI2PaiementContrat.Offre> PackChoisi;
        /// <summary>
        /// The flag is true when the product can be paid in coins, credits fall short and coins
        /// suffice (see ChoisirLeJeton).
        /// </summary>
        public event Action<UI2Boutique.ProduitDeJeton, bool> JetonChoisi;
        public event Action FacturesDemandees;
        public event Action<string> ConditionsDemandees;
        /// <summary>
        /// Receives raisonDuBandeau, so only the refusal and resume banners raise it.
        /// </summary>
        public event Action<string> ActionDuBandeau;

        // --- Les décisions à lire sans passer par le dessin ---

        /// <summary>Ce que le bandeau annonce présentement.</summary>
        public GenreDeBandeau Bandeau { get { return bandeauPose; } }

        /// <summary>La raison d'un refus, ou rien.</summary>
        public string RaisonDuBandeau { get { return raisonDuBandeau ?? string.Empty; } }

        /// <summary>Le rang du pack mis en avant, ou -1.</summary>
        public int RangMisEnAvant { get { return rangMisEnAvant; } }

        /// <summary>Le rang du plus petit pack qui passe le seuil, ou -1.</summary>
        public int RangPourLePasseMontre { get { return rangPourLePasse; } }

        /// <summary>Le manque du moment, avec la dette qui s'ajoute.</summary>
        public static int ManqueAvecLaDette(int manque, int dette)
        {
            // Debt is added only when there is a real shortfall. Example: manque 30, dette 20
            // gives 50; manque 0 gives 0 whatever the debt; a negative debt counts as 0.
            return manque > 0 ? manque + Math.Max(0, dette) : 0;
        }

        /// <summary>Le solde du moment une fois l'achat reçu, la dette payée d'abord.</summary>
        public static long ApresLAchat(int solde, int creditsTotal, int dette)
        {
            long credits = Math.Max(0, creditsTotal);
            // The purchase pays the debt first, up to the credits bought. Example: solde 100, 500
            // credits, dette 50 gives 550; with dette 800 only 500 is taken, giving 100. A long
            // result keeps the sum from overflowing int.
            return Math.Max(0, solde) + credits - Math.Min(Math.Max(0, dette), credits);
        }

        /// <summary>Le rang du plus petit pack qui passe le passe premium une fois la dette payée.</summary>
        public static int RangPourLePasse(System.Collections.Generic.IList<UI2PaiementContrat.Offre> packs, int prixDuPasse, int dette)
        {
            // A missing list or a price of zero or less means no pack qualifies.
            if (packs == null || prixDuPasse <= 0)
            {
                return -1;
            }

            int rang = -1;
            for (int i = 0; i < packs.Count; i++)
            {
                UI2PaiementContrat.Offre offre = packs[i];
                // Starter offers are skipped, and so is any pack whose credits, once the debt is
                // paid, fall short. Example: price 1000, dette 200, a 1100-credit pack leaves 900
                // and is skipped.
                if (offre == null || offre.offreDeDepart || offre.creditsTotal - Math.Max(0, dette) < prixDuPasse)
                {
                    continue;
                }

                // Keeps the smallest creditsTotal among qualifying packs; on equal totals the
                // earlier rank wins.
                if (rang < 0 || offre.creditsTotal < packs[rang].creditsTotal)
                {
                    rang = i;
                }
            }

            return rang;
        }

        /// <summary>
        /// The live list filled by Poser, not a copy.
        /// </summary>
        public IList<UI2PaiementContrat.Offre> Montrees { get { return montrees; } }

        public bool AchatsEstompes { get { return achatsEstompes; } }

        /// <summary>La carte mise en avant, sinon la première visible, ou rien.</summary>
        public UI2CarteDePack CarteDuFocus
        {
            get
            {
                // The highlighted card wins only if it exists and is active; otherwise the first
                // active card is returned.
                if (rangMisEnAvant >= 0 && rangMisEnAvant < cartes.Length
                    && cartes[rangMisEnAvant] != null && cartes[rangMisEnAvant].gameObject.activeSelf)
                {
                    return cartes[rangMisEnAvant];
                }

                for (int i = 0; i < cartes.Length; i++)
                {
                    if (cartes[i] != null && cartes[i].gameObject.activeSelf)
                    {
                        return cartes[i];
                    }
                }

                return null;
            }
        }

        // -------------------------------------------------------------------
        // Les appels
        // -------------------------------------------------------------------

        private void Cabler()
        {
            if (cable)
            {
                return;
            }

            cable = true;

            for (int i = 0; i < cartes.Length; i++)
            {
                UI2CarteDePack carte = cartes[i];
                // carte is declared inside the loop, so each listener captures its own card. The
                // card's Offre is read at click time and so reflects the latest Poser.
                var bouton = carte != null ? carte.Bouton : null;
                if (bouton != null)
                {
                    bouton.onClick.AddListener(() =>
                    {
                        // A dimmed screen or a card without an offer drops the click.
                        if (carte.Offre != null && !achatsEstompes && PackChoisi != null)
                        {
                            PackChoisi(carte.Offre);
                        }
                    });
                }
            }

            for (int i = 0; i < cartesDeJeton.Length; i++)
            {
                // Copy the index so each listener keeps its own rank instead of the loop variable.
                int rang = i;
                CarteDeJeton carte = cartesDeJeton[i];
                if (carte != null && carte.bouton != null)
                {
                    carte.bouton.onClick.AddListener(() => ChoisirLeJeton(rang));
                }
            }

            // The footer links are style components; their click comes from a Button on the same
            // object, if any.
            var factures = lienFactures != null ? lienFactures.GetComponent<Button>() : null;
            if (factures != null)
            {
                factures.onClick.AddListener(() =>
                {
                    if (FacturesDemandees != null)
                    {
                        FacturesDemandees();
                    }
                });
            }

            var conditions = lienConditions != null ? lienConditions.GetComponent<Button>() : null;
            if (conditions != null)
            {
                conditions.onClick.AddListener(() =>
                {
                    if (ConditionsDemandees != null)
                    {
                        // The offers are read at click time, so the terms URL follows the latest
                        // payment response and is null when there is none.
                        UI2PaiementContrat.Offres courantes = UI2Paiement.Offres;
                        ConditionsDemandees(courantes != null ? courantes.cgvUrl : null);
                    }
                });
            }

            var action = bandeauAction != null ? bandeauAction.GetComponent<Button>() : null;
            if (action != null)
            {
                action.onClick.AddListener(AgirSurLeBandeau);
            }
        }

        /// <summary>
        /// Reads the product list at click time. An out-of-range rank or no subscriber drops the
        /// click.
        /// </summary>
        private void ChoisirLeJeton(int rang)
        {
            IList<UI2Boutique.ProduitDeJeton> jetons = UI2Boutique.ProduitsDeJeton;
            if (rang < 0 || jetons == null || rang >= jetons.Count || JetonChoisi == null)
            {
                return;
            }

            UI2Boutique.ProduitDeJeton produit = jetons[rang];
            // Example: price 50 credits or 400 coins, with 30 credits and 500 coins held, gives
            // true; with 60 credits it gives false.
            bool versLaBoutique = produit.achetableEnBaps
                && UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet) < produit.prixCredits
                && UI2Boutique.Solde(UI2Boutique.Monnaie.Or) >= produit.prixBaps;
            JetonChoisi(produit, versLaBoutique);
        }

        private void AgirSurLeBandeau()
        {
            // The starter offer is bought like a pack card, under the same dimming rule. It never
            // falls through to ActionDuBandeau.
            if (bandeauPose == GenreDeBandeau.OffreDeDepart)
            {
                if (offreDeDepart != null && !achatsEstompes && PackChoisi != null)
                {
                    PackChoisi(offreDeDepart);
                }

                return;
            }

            // Only a banner with a reason (refusal or resume) raises ActionDuBandeau.
            if (ActionDuBandeau != null && !string.IsNullOrEmpty(raisonDuBandeau))
            {
                ActionDuBandeau(raisonDuBandeau);
            }
        }

        // -------------------------------------------------------------------
        // Le rendu
        // -------------------------------------------------------------------

        public void Poser(Visee visee, int manque, bool avecLeSolde)
        {
            // Same as the full overload with no targeted object named in the banner.
            Poser(visee, manque, avecLeSolde, null);
        }

        public void Poser(Visee visee, int manque, bool avecLeSolde, string objetVise)
        {
            // Kept for the banner text of an Achat visit; the short overload clears it.
            this.objetVise = objetVise;
            // Wiring must come before drawing, and Cabler itself does nothing after the first
            // call.
            Cabler();

            string langue = UI2Strings.CurrentLanguageCode();
            int solde = UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet);
            // When the wallet may not be shown, the balance line shows a marker, the shortfall
            // counts as zero and cards receive -1 as balance.
            bool avecLeCompte = UI2EtatVisible.DonneeAffichable("wallet");

            if (soldeLigne != null)
            {
                soldeLigne.gameObject.SetActive(avecLeSolde);
                Ecrire(soldeLigne, UI2Strings.Format("ui2_recharge6_tes_credits", langue, "Your credits: {0}",
                    avecLeCompte ? UI2TauxDAffichage.Nombre(solde, langue) : UI2EtatVisible.MarqueDe("wallet")));
            }

            // --- Les achats ---

            UI2PaiementContrat.Offres offres = UI2Paiement.Ouvert ? UI2Paiement.Offres : null;
            // Offers are null when payments are not open, and Raison then reports the closure
            // reason.
            string refus = Raison(offres);
            // Any non-empty reason dims purchases, except an unavailable payment provider, which
            // leaves the cards active.
            achatsEstompes = !string.IsNullOrEmpty(refus) && refus != "payment_provider_unavailable";

            // Cleared in place so callers holding Montrees see the new content.
            montrees.Clear();
            if (offres != null)
            {
                montrees.AddRange(offres.packs);
            }
            else
            {
                // Pas de réponse : les packs du catalogue local.
                foreach (var offre in PacksDuCatalogue())
                {
                    montrees.Add(offre);
                }
            }

            // offres.depart is read only when the response exists.
            offreDeDepart = offres != null && offres.depart != null && offres.depart.AMontrer ? offres.depart : null;
            int seuilDuPasse = UI2Progression.PrixDuPassePremium;
            dette = offres != null ? Math.Max(0, offres.detteDeCredits) : 0;

            // Example: PassePremium with a pass price of 1000, a balance of 700 and a debt of 100
            // gives 300 + 100 = 400. An Achat with a negative manque gives 0.
            int manqueAffiche = ManqueAvecLaDette(
                !avecLeCompte ? 0
                : visee == Visee.PassePremium ? Math.Max(0, seuilDuPasse - solde)
                : visee == Visee.Achat ? Math.Max(0, manque)
                : 0, dette);

            // A pack is highlighted only when purchases are live, something is missing and no
            // payment awaits resumption.
            bool mettreEnAvant = !achatsEstompes && manqueAffiche > 0
                && (string.IsNullOrEmpty(refus) || refus == RaisonLecture)
                && UI2Paiement.CommandeAReprendre == null;

            rangMisEnAvant = mettreEnAvant ? UI2PaiementContrat.RangLePlusUtile(montrees, manqueAffiche) : -1;
            // Worked out whatever the visit, so cards can mark the pass pack even without a pass
            // visit.
            rangPourLePasse = RangPourLePasse(montrees, seuilDuPasse, dette);

            for (int i = 0; i < cartes.Length; i++)
            {
                UI2CarteDePack carte = cartes[i];
                if (carte == null)
                {
                    continue;
                }

                // Cards beyond the shown packs are hidden, and packs beyond the number of cards
                // are not drawn.
                bool poser = i < montrees.Count;
                if (carte.gameObject.activeSelf != poser)
                {
                    carte.gameObject.SetActive(poser);
                }

                if (!poser)
                {
                    continue;
                }

                UI2PaiementContrat.Offre offre = montrees[i];
                // The balance goes as -1 when the wallet may not be shown; the pile sprite depends
                // on the pack's rank among all shown packs.
                carte.Poser(offre, avecLeCompte ? solde : -1, dette, i == rangMisEnAvant, achatsEstompes,
                    i == rangPourLePasse, TasDe(i, montrees.Count), langue);
            }

            // The banner comes after the cards because it reads rangMisEnAvant and
            // rangPourLePasse. The layout comes after the banner because it depends on whether the
            // banner is active and where the card badges sit.
            PoserLeBandeau(visee, manqueAffiche, refus, offres, avecLeCompte ? solde : -1, langue);
            PoserLesJetons(langue);
            PoserLePied(langue);
            ReplierLaPlaceDuBandeau();
            SuivreLeFondu();
        }

        /// <summary>Le fondu ne va que là où il reste des rangées qu'on ne voit pas seules.</summary>
        public void SuivreLeFondu()
        {
            // Turns the bottom fade on only while content remains below the visible window.
            if (fonduDuBas == null)
            {
                return;
            }

            RectTransform contenu = (RectTransform)transform;
            RectTransform fenetre = contenu.parent as RectTransform;
            if (fenetre == null)
            {
                return;
            }

            // How far the content exceeds its parent window. Example: content 1200 tall, window
            // 800 gives 400, and the fade stays while the scroll position is under 399. The
            // 1-point margins absorb rounding.
            float hors = contenu.rect.height - fenetre.rect.height;
            bool reste = hors > 1f && contenu.anchoredPosition.y < hors - 1f;
            if (fonduDuBas.enabled != reste)
            {
                fonduDuBas.enabled = reste;
            }
        }

        /// <summary>
        /// Runs each frame after scrolling so the fade follows the scroll position.
        /// </summary>
        private void LateUpdate()
        {
            SuivreLeFondu();
        }

        /// <summary>
        /// Ce qui ne sert pas reste à sa place, collé au haut. Avec le solde il revient au maquetté.
        /// </summary>
        private void ReplierLaPlaceDuBandeau()
        {
            // The footer row is the parent of the invoices link.
            RectTransform pied = lienFactures != null ? lienFactures.transform.parent as RectTransform : null;
            if (bandeau == null || grille == null)
            {
                return;
            }

            // Records the designed positions and content height once; every later pass starts from
            // them.
            if (!placesRelevees)
            {
                placesRelevees = true;
                placeDuBandeau = bandeau.anchoredPosition.y;
                RectTransform ligneDuSolde = soldeLigne != null ? soldeLigne.rectTransform.parent as RectTransform : null;
                placeDuSolde = ligneDuSolde != null ? ligneDuSolde.anchoredPosition.y : placeDuBandeau;
                hauteurDuContenu = ((RectTransform)transform).sizeDelta.y;
                placeDeLaGrille = grille.anchoredPosition;
                placeDesJetons = jetons != null ? jetons.anchoredPosition : Vector2.zero;
                placeDuPied = pied != null ? pied.anchoredPosition : Vector2.zero;
            }

            // With the balance line hidden, the banner moves up to the balance row's place.
            // Example: balance row at -20, banner at -80 gives a move of 60, putting the banner at
            // -20. The Max keeps moves upward only.
            float deplacement = soldeLigne != null && !soldeLigne.gameObject.activeSelf
                ? Mathf.Max(0f, placeDuSolde - placeDuBandeau)
                : 0f;
            bandeau.anchoredPosition = new Vector2(bandeau.anchoredPosition.x, placeDuBandeau + deplacement);

            // A hidden banner also gives up the gap between its place and the grid, so the rows
            // rise by that much more.
            float avalement = deplacement + (bandeau.gameObject.activeSelf ? 0f : Mathf.Max(0f, placeDuBandeau - placeDeLaGrille.y));
            if (bandeau.gameObject.activeSelf)
            {
                // With the banner shown, the rise is cut back so the first row's top, badges
                // included, stays AirSousLeBandeau below the banner's bottom. Example: banner
                // bottom -120, row top -114 gives a limit of -132 and a cut of 18.
                float bas = bandeau.anchoredPosition.y - bandeau.rect.height;
                float rangee = placeDeLaGrille.y + avalement + DepassementDesPastilles();
                avalement -= Mathf.Max(0f, rangee - (bas - AirSousLeBandeau));
            }

            RectTransform contenu = (RectTransform)transform;
            // The content shrinks by the same amount so the scroll range matches the rows; it is
            // clamped at zero.
            contenu.sizeDelta = new Vector2(contenu.sizeDelta.x, Mathf.Max(0f, hauteurDuContenu - avalement));
            grille.anchoredPosition = placeDeLaGrille + new Vector2(0f, avalement);
            if (jetons != null)
            {
                jetons.anchoredPosition = placeDesJetons + new Vector2(0f, avalement);
            }
            if (pied != null)
            {
                pied.anchoredPosition = placeDuPied + new Vector2(0f, avalement);
            }
        }

        // -------------------------------------------------------------------
        // Ce qui est imposé et ce qui est proposé
        // -------------------------------------------------------------------

        /// <summary>Pour quoi les boutons n'emmènent pas au paiement. Vide : ils y emmènent.</summary>
        public static string Raison(UI2PaiementContrat.Offres offres)
        {
            // Checked in order: no current reading, payments closed, purchase not permitted, then
            // any block the server served. An empty result means the buttons lead to payment.
            if (!UI2Paiement.ReleveCourant)
            {
                return RaisonLecture;
            }

            if (offres == null)
            {
                string fermeture = UI2Paiement.RaisonDeFermeture;
                return !string.IsNullOrEmpty(fermeture) ? fermeture : "payments_disabled";
            }

            if (!offres.achatPermis)
            {
                // A refusal without a stated reason is reported as an unreadable response.
                return !string.IsNullOrEmpty(offres.raisonDeBlocage) ? offres.raisonDeBlocage : "paiement_reponse_illisible";
            }

            string relevé = UI2Paiement.BlocageServi;
            return !string.IsNullOrEmpty(relevé) ? relevé : string.Empty;
        }

        /// <summary>Les packs tels que le catalogue les annonce et que le serveur prendra.</summary>
        public static List<UI2PaiementContrat.Offre> PacksDuCatalogue()
        {
            var packs = new List<UI2PaiementContrat.Offre>();
            IList<UI2Boutique.Offre> catalogue = UI2Boutique.Offres;
            if (catalogue == null)
            {
                return packs;
            }

            for (int i = 0; i < catalogue.Count; i++)
            {
                UI2Boutique.Offre offre = catalogue[i];
                // Skips starter offers, entries not marked authoritative, and entries that are
                // free or give no credits.
                if (offre.offreDeDepart || !offre.autoritaire || offre.centimes <= 0 || offre.cristaux <= 0)
                {
                    continue;
                }

                // Local packs are built with kind credit_pack and currency EUR. The catalogue's
                // crystal count becomes creditsTotal.
                packs.Add(new UI2PaiementContrat.Offre
                {
                    sku = offre.clef,
                    kind = "credit_pack",
                    centimes = offre.centimes,
                    devise = "EUR",
                    creditsDeBase = offre.creditsDeBase,
                    creditsBonus = offre.creditsBonus,
                    creditsTotal = offre.cristaux,
                });
            }

            return packs;
        }

        /// <summary>
        /// Spreads the pile sprites over the pack ranks in proportion. Example: 3 packs and 5
        /// sprites map ranks 0, 1, 2 to sprites 0, 2, 4. A lone pack takes sprite 1, or sprite 0
        /// when only one exists.
        /// </summary>
        private Sprite TasDe(int rang, int nombre)
        {
            if (tas == null || tas.Length == 0)
            {
                return null;
            }

            if (nombre <= 1)
            {
                return tas[Math.Min(1, tas.Length - 1)];
            }

            int indice = Mathf.Clamp(
                Mathf.RoundToInt(rang / (float)(nombre - 1) * (tas.Length - 1)),
                0, tas.Length - 1);
            return tas[indice];
        }

        // -------------------------------------------------------------------
        // Le bandeau
        // -------------------------------------------------------------------

        private void PoserLeBandeau(Visee visee, int manqueVise, string raison, UI2PaiementContrat.Offres offres,
            int solde, string langue)
        {
            // Reset on every call, so a banner from an earlier visit never lingers.
            bandeauPose = GenreDeBandeau.Aucun;
            raisonDuBandeau = null;

            string titre = string.Empty;
            string ligne = string.Empty;
            string apres = string.Empty;
            string action = string.Empty;
            Sprite icone = null;
            bool avecLAction = false;

            // Priority order: refusal, payment to resume, targeted shortfall, debt, starter offer.
            // The reading reason gets no banner here.
            if (!string.IsNullOrEmpty(raison) && raison != RaisonLecture)
            {
                // Le dire d'abord : vendre un pack qui sera refusé déçoit à coup sûr.
                bandeauPose = GenreDeBandeau.Refus;
                raisonDuBandeau = raison;
                ligne = UI2Strings.Resolve(UI2PaiementContrat.TermeDeRaison(raison), langue, raison);
                // Email verification gets the envelope, platform or account blocks get the
                // padlock, and anything else gets the warning sign.
                icone = raison == "payments_verified_email_required" ? iconeEnveloppe
                    : (raison == "payments_unavailable_on_platform" || raison == "payments_blocked") ? iconeCadenas
                    : iconeAttention;
                // Only reasons with a known action get a button; the others show the text alone.
                action = MotDeLActionDuRefus(raison, langue);
                avecLAction = action.Length > 0;
            }
            else if (UI2Paiement.CommandeAReprendre != null)
            {
                // Without a known amount, a sentence with no number is used instead.
                UI2PaiementContrat.Commande commande = UI2Paiement.CommandeAReprendre;
                bandeauPose = GenreDeBandeau.Reprise;
                raisonDuBandeau = RaisonReprise;
                ligne = commande.creditsTotal > 0
                    ? UI2Strings.Format("ui2_recharge6_reprise", langue, "A payment of {0} credits is awaiting confirmation.",
                        UI2TauxDAffichage.Nombre(commande.creditsTotal, langue))
                    : UI2Strings.Resolve("ui2_recharge6_reprise_sans_montant", langue, "A payment is awaiting confirmation.");
                icone = iconeHorloge;
                action = UI2Strings.Resolve("ui2_recharge6_reprise_action", langue, "REOPEN");
                avecLAction = true;
            }
            else if ((visee == Visee.PassePremium || visee == Visee.Achat) && manqueVise > 0)
            {
                string manque = UI2TauxDAffichage.Nombre(manqueVise, langue);
                string due = UI2TauxDAffichage.Nombre(dette, langue);
                if (visee == Visee.PassePremium)
                {
                    bandeauPose = GenreDeBandeau.ViseeDuPasse;
                    // Sans dette, le pack mis en avant peut couvrir le manque tout juste.
                    bool colleALaDette = dette <= 0 && rangMisEnAvant >= 0 && rangMisEnAvant == rangPourLePasse
                        && rangMisEnAvant < montrees.Count && montrees[rangMisEnAvant].creditsTotal == manqueVise;
                    string seuil = UI2TauxDAffichage.Nombre(UI2Progression.PrixDuPassePremium, langue);
                    // Three sentences: one naming the debt; one saying the highlighted pack covers
                    // the shortfall exactly (no debt, the highlighted pack is the pass pack and
                    // its credits equal the shortfall); and a short one otherwise.
                    ligne = dette > 0
                        ? UI2Strings.Format("ui2_recharge6_visee_passe_dette", langue,
                            "For the premium pass ({0} credits), you need {1} more credits, including a {2}-credit debt.",
                            seuil, manque, due)
                        : (colleALaDette
                            ? UI2Strings.Format("ui2_recharge6_visee_passe", langue,
                                "For the premium pass ({0} credits), you need {1} more credits: the “Pass” pack covers it exactly.",
                                seuil, manque)
                            : UI2Strings.Format("ui2_recharge6_visee_passe_court", langue,
                                "For the premium pass ({0} credits), you need {1} more credits.", seuil, manque));
                    icone = iconePasse;
                }
                else
                {
                    bandeauPose = GenreDeBandeau.ViseeDUnObjet;
                    // Names the targeted object when one was given, and mentions the debt when
                    // there is one.
                    ligne = !string.IsNullOrEmpty(objetVise)
                        ? (dette > 0
                            ? UI2Strings.Format("ui2_recharge6_manque_objet_dette", langue,
                                "You need {0} more credits for {1}, including a {2}-credit debt.",
                                manque, objetVise, due)
                            : UI2Strings.Format("ui2_recharge6_manque_objet", langue,
                                "You need {0} more credits for {1}.", manque, objetVise))
                        : (dette > 0
                            ? UI2Strings.Format("ui2_recharge6_manque_dette", langue,
                                "You need {0} more credits, including a {1}-credit debt.", manque, due)
                            : UI2Strings.Format("ui2_recharge6_manque", langue, "You need {0} more credits.", manque));
                    icone = iconeCredits;
                }
            }
            else
            {
                // Reads the debt from the response itself; without a response there is no debt
                // banner.
                if (offres != null && offres.detteDeCredits > 0)
                {
                    // La dette est l'avertissement du moment : elle passe avant le cadeau.
                    bandeauPose = GenreDeBandeau.Dette;
                    ligne = UI2Strings.Format("ui2_recharge6_dette", langue,
                        "After a refund, your account still owes {0} credits. Your next credits, earned or bought, pay this debt first.",
                        UI2TauxDAffichage.Nombre(offres.detteDeCredits, langue));
                    icone = iconeAttention;
                }
                else if (offreDeDepart != null)
                {
                    bandeauPose = GenreDeBandeau.OffreDeDepart;
                    titre = UI2Strings.Format("ui2_recharge6_depart_titre", langue, "Starter offer · {0} credits",
                        UI2TauxDAffichage.Nombre(offreDeDepart.creditsTotal, langue));
                    // Shows the closing date only when the offer carries one.
                    ligne = offreDeDepart.affichageExpireLe.HasValue
                        ? UI2Strings.Format("ui2_recharge6_depart_ligne", langue, "Once per account · until {0}",
                            DateCourte(offreDeDepart.affichageExpireLe.Value, langue))
                        : UI2Strings.Resolve("ui2_recharge6_depart_une_fois", langue, "Once per account");
                    string euros = UI2TauxDAffichage.Euros(offreDeDepart.centimes, langue);
                    // The after-purchase line is left out when the balance is unknown (-1);
                    // otherwise it uses ApresLAchat, so the debt is taken first.
                    apres = solde < 0 ? string.Empty
                        : UI2Strings.Format("ui2_recharge6_apres", langue, "After: {0}",
                            UI2TauxDAffichage.Nombre(ApresLAchat(solde, offreDeDepart.creditsTotal, dette), langue));
                    icone = iconeCadeau;
                    // The button text is the price in euros; the button is hidden while purchases
                    // are dimmed.
                    action = euros;
                    avecLAction = !achatsEstompes;
                }
            }

            bool visible = bandeauPose != GenreDeBandeau.Aucun;
            if (bandeau != null && bandeau.gameObject.activeSelf != visible)
            {
                bandeau.gameObject.SetActive(visible);
            }

            if (!visible)
            {
                return;
            }

            if (bandeauIcone != null)
            {
                bandeauIcone.sprite = icone;
                bandeauIcone.enabled = icone != null;
                // Le cadeau et les crédits gardent leurs propres couleurs ; les autres prennent l'encre douce.
                bool dessinProviseur = icone != null && (icone == iconeCadeau || icone == iconeCredits);
                // Gift and credits icons keep their own colours; the other icons take the soft
                // ink.
                bandeauIcone.color = dessinProviseur ? Color.white : UI2Clair.EncreDouce;
            }

            Ecrire(bandeauTitre, titre);
            Allumer(bandeauTitre, titre.Length > 0);
            Ecrire(bandeauLigne, ligne);
            // The line row moves to the centre when there is no title and returns to its recorded
            // place when there is one.
            CentrerLaLigneSansTitre(titre.Length > 0);
            // Le prix est dit dans le mot de l'action ; ce cadre ne sert plus.
            Ecrire(bandeauPrix, string.Empty);
            Allumer(bandeauPrix, false);
            Ecrire(bandeauApres, apres);
            Allumer(bandeauApres, apres.Length > 0);

            if (bandeauAction != null)
            {
                // Text and sizing run even when the button is hidden, so it shows correctly once
                // turned back on.
                Allumer(bandeauAction, avecLAction);
                Ecrire(bandeauActionMot, action);
                TenirLeMotDansLeBouton();
                // The yellow style is applied only to the email-verification refusal and removed
                // for any other banner.
                UI2FicheDOffre.PoserLeJaune(bandeauAction,
                    bandeauPose == GenreDeBandeau.Refus && raison == "payments_verified_email_required");
            }
        }

        /// <summary>
        /// Le court dépassement des pastilles au-dessus de la première rangée : la réserve est
        /// relevée pour lui, au lieu de compter sur un air qui change avec la police et le DPI.
        /// </summary>
        private float DepassementDesPastilles()
        {
            if (grille == null)
            {
                return 0f;
            }

            // The top of the grid in its own local space; badge corners are measured against it.
            float hautDeLaRangee = grille.rect.yMax;
            float depassement = 0f;
            var coins = new Vector3[4];
            for (int i = 0; i < cartes.Length; i++)
            {
                UI2CarteDePack carte = cartes[i];
                if (carte == null || !carte.gameObject.activeSelf || carte.puce == null || !carte.puce.gameObject.activeSelf)
                {
                    continue;
                }

                // World corners are brought into the grid's space, and the highest one above the
                // grid's top is kept. Inactive cards and badges are ignored, and the result is at
                // least zero.
                carte.puce.GetWorldCorners(coins);
                for (int c = 0; c < coins.Length; c++)
                {
                    depassement = Mathf.Max(depassement, grille.InverseTransformPoint(coins[c]).y - hautDeLaRangee);
                }
            }

            return depassement;
        }

        /// <summary>
        /// Avec le titre, la rangée de la ligne garde sa place relevée ; sans titre, elle est centrée
        /// dans le bandeau. Si la rangée n'est pas ancrée en haut du bandeau, rien ne bouge.
        /// </summary>
        private void CentrerLaLigneSansTitre(bool avecTitre)
        {
            RectTransform rangee = bandeauLigne != null ? bandeauLigne.rectTransform.parent as RectTransform : null;
            // Acts only when the row is a direct child of the banner, anchored and pivoted at its
            // top; any other setup is left alone.
            if (rangee == null || bandeau == null || rangee.parent != bandeau
                || !Mathf.Approximately(rangee.pivot.y, 1f) || !Mathf.Approximately(rangee.anchorMin.y, 1f)
                || !Mathf.Approximately(rangee.anchorMax.y, 1f))
            {
                return;
            }

            // The designed place is recorded on the first call, so returning to the titled layout
            // restores it.
            if (!placeDeLaLigneRelevee)
            {
                placeDeLaLigneRelevee = true;
                placeDeLaLigne = rangee.anchoredPosition.y;
            }

            // Without a title the row sits halfway down the free height. Example: banner 120 tall,
            // row 40 tall gives -40.
            float hauteur = avecTitre ? placeDeLaLigne : -Mathf.Max(0f, bandeau.rect.height - rangee.rect.height) * 0.5f;
            rangee.anchoredPosition = new Vector2(rangee.anchoredPosition.x, hauteur);
        }

        /// <summary>Un mot trop long rétrécit pour tenir dans le bouton, jusqu'aux deux tiers du corps.</summary>
        private void TenirLeMotDansLeBouton()
        {
            if (bandeauActionMot == null || bandeauAction == null || string.IsNullOrEmpty(bandeauActionMot.text))
            {
                return;
            }

            // The designed font size is captured once and reapplied each call, so shrinking never
            // compounds across texts.
            if (corpsDuMot <= 0f)
            {
                corpsDuMot = bandeauActionMot.fontSize;
            }

            bandeauActionMot.fontSize = corpsDuMot;
            // The width left for the text is the button width minus 1.2 times the font size.
            // Example: width 200, size 30 gives 164; text 246 wide becomes 30 × 164 / 246 = 20,
            // above the 19.8 floor.
            float place = ((RectTransform)bandeauAction.transform).rect.width - 1.2f * corpsDuMot;
            float largeur = bandeauActionMot.GetPreferredValues(bandeauActionMot.text).x;
            if (place > 0f && largeur > place)
            {
                bandeauActionMot.fontSize = Mathf.Max(corpsDuMot * 0.66f, corpsDuMot * place / largeur);
            }
        }

        [NonSerialized] private float corpsDuMot;
        [NonSerialized] private bool placeDeLaLigneRelevee;
        [NonSerialized] private float placeDeLaLigne;

        /// <summary>Le mot du bouton quand le serveur a parlé.</summary>
        public static string MotDeLActionDuRefus(string raison, string langue)
        {
            // Maps a server reason to its button word; reasons not listed get an empty word and so
            // no button.
            switch (raison)
            {
                case "payments_verified_email_required":
                    return UI2Strings.Resolve("ui2_recharge6_verifier_adresse", langue, "VERIFY MY ADDRESS");
                case "account_required":
                    return UI2Strings.Resolve("ui2_recharge6_creer_compte", langue, "CREATE MY ACCOUNT");
                case "payments_blocked":
                    return UI2Strings.Resolve("ui2_recharge6_contacter_assistance", langue, "CONTACT SUPPORT");
                case "paiement_reseau":
                case "payment_provider_unavailable":
                case "paiement_reponse_illisible":
                    return UI2Strings.Resolve("ui2_recharge6_reessayer", langue, "TRY AGAIN");
                default:
                    return string.Empty;
            }
        }

        /// <summary>L'assistance reliée : l'écran d'origine y est transmis.</summary>
        public static bool OuvrirLAssistance()
        {
            // Returns false when no feedback screen is registered; otherwise it records the screen
            // name on top and returns the result of opening the modal.
            if (!UI2Menus.Has("UI2FeedbackScreen"))
            {
                return false;
            }

            UI2MenuBase sommet = UI2Menus.SommetOuvert();
            UI2FeedbackScreen.EcranDOrigine = sommet != null && !string.IsNullOrEmpty(sommet.ScreenName)
                ? sommet.ScreenName
                : string.Empty;
            return UI2Menus.OpenModal("UI2FeedbackScreen");
        }

        // -------------------------------------------------------------------
        // Les jetons et le pied
        // -------------------------------------------------------------------

        public static string DateCourte(DateTime utc, string langue)
        {
            // French codes get day-then-month in the fr-FR culture; any other language gets
            // month-then-day in en-US.
            bool french = UI2Strings.IsFrenchLanguageCode(langue);
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo(french ? "fr-FR" : "en-US");
            return utc.ToString(french ? "d MMMM" : "MMMM d", cultureInfo);
        }

        private void PoserLesJetons(string langue)
        {
            IList<UI2Boutique.ProduitDeJeton> produits = UI2Boutique.ProduitsDeJeton;
            int nombre = produits != null ? produits.Count : 0;
            // The whole token block hides when there are no products.
            bool avecLeBloc = nombre > 0;
            if (jetons != null && jetons.gameObject.activeSelf != avecLeBloc)
            {
                jetons.gameObject.SetActive(avecLeBloc);
            }

            Ecrire(jetonsTitre, UI2Strings.Resolve("ui2_recharge6_jetons_titre", langue, "Creation tokens"));

            for (int i = 0; i < cartesDeJeton.Length; i++)
            {
                CarteDeJeton carte = cartesDeJeton[i];
                if (carte == null || carte.racine == null)
                {
                    continue;
                }

                // Card i shows product i; extra cards are hidden, and products beyond the card
                // count are not drawn.
                bool poser = i < nombre;
                if (carte.racine.activeSelf != poser)
                {
                    carte.racine.SetActive(poser);
                }

                if (!poser)
                {
                    continue;
                }

                UI2Boutique.ProduitDeJeton produit = produits[i];
                Ecrire(carte.nom, UI2Strings.Format("ui2_recharge6_jeton_nom", langue, "{0} token", produit.nom));
                Ecrire(carte.prixCredits, UI2TauxDAffichage.Nombre(produit.prixCredits, langue));
                // Products payable in coins show the coin price; the others say they are sold in
                // credits.
                Ecrire(carte.ouPieces, produit.achetableEnBaps
                    ? UI2Strings.Format("ui2_recharge6_ou_pieces", langue, "or {0} Coins",
                        UI2TauxDAffichage.Nombre(produit.prixBaps, langue))
                    : UI2Strings.Resolve("ui2_recharge6_en_credits", langue, "in credits"));
            }
        }

        private void PoserLePied(string langue)
        {
            Ecrire(baseDuTaux, UI2TauxDAffichage.Courant.Base(langue));
            Allumer(baseDuTaux, UI2TauxDAffichage.Courant.Valide);

            // La phrase de puissance reste cachée ici.
            Allumer(phrasePuissance, false);

            if (lienFactures != null && lienFactures.label != null)
            {
                Ecrire(lienFactures.label,
                    UI2Strings.Resolve("ui2_recharge6_mes_factures", langue, "My invoices") + " ›");
            }
            if (lienConditions != null && lienConditions.label != null)
            {
                Ecrire(lienConditions.label,
                    UI2Strings.Resolve("ui2_recharge6_conditions", langue, "Terms of sale") + " ›");
            }
        }

        /// <summary>
        /// Skips writes when the text is unchanged, avoiding a text rebuild. A null value is
        /// written as an empty string.
        /// </summary>
        private static void Ecrire(TMP_Text texte, string valeur)
        {
            if (texte != null && texte.text != valeur)
            {
                texte.text = valeur ?? string.Empty;
            }
        }

        /// <summary>
        /// Changes the object's active state only when it differs; a null component is ignored.
        /// </summary>
        private static void Allumer(Component c, bool actif)
        {
            if (c != null && c.gameObject.activeSelf != actif)
            {
                c.gameObject.SetActive(actif);
            }
        }
    }
}
