/*
 * Drives a pre-payment screen that shows one credit pack, three acknowledgement boxes and a pay
 * button, then swaps to a waiting panel and a receipt panel as a payment flow advances. Preparer
 * or Reprendre builds a fresh flow with UI2Paiement.NouveauParcours, subscribes SurLeParcours to
 * its Change event and calls Poser, so each change of the flow redraws the screen. Poser picks the
 * visible panels from the flow's phase and ends by recording the wallet balance, its readability
 * and the statement counter, which SuivreLePortefeuille compares to decide whether to redraw.
 * Clore unsubscribes and closes the flow, keeping a pending order for later resumption or
 * forgetting any other; OnDisable calls it. ReprendreEtRouvrir arms a one-shot reopening of the
 * payment page that is decided only once the re-check it starts has finished.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Le script de l'écran « À lire avant de payer ». Les morceaux y sont remplis
    // (le pack, misé sur l'offre reçue), allumés et éteints selon la phase du
    // parcours (le recapitulatif, l'attente, le recu), et câblés (les cases,
    // Payer, les packs, la page rouverte, Continuer).
    public sealed class UI2AvantDePayer : MonoBehaviour
    {
        /// <summary>
        /// The widgets of one tick-box row, filled in the Unity inspector; PoserLaCase shows or
        /// hides the row, colours the border and fill, and toggles the tick.
        /// </summary>
        [Serializable]
        public sealed class Case
        {
            public GameObject racine;
            public Button bouton;       // la grande zone cliquable de la ligne, avec le texte
            public Image bord;          // le contour carré de la case, en noir si elle est cochée
            /// <summary>
            /// The inside of the square, ink-coloured when ticked and white otherwise.
            /// </summary>
            public Image dedans;
            public Image coche;         // la coche noire au milieu, quand elle est cochée
            public TextMeshProUGUI texte;
            /// <summary>
            /// Only the link of caseCgv is wired and shown by this script.
            /// </summary>
            public UI2ButtonStyle lien; // l'ouvreur des conditions, dans la case qui en parle
        }

        [Header("Le pack")]
        public RectTransform recapitulatif;   // le contour, les credits, le prix
        public Image illustration;            // le tas de cristaux
        public TextMeshProUGUI credits;       // « 100 credits »
        public TextMeshProUGUI prixTtc;       // « dont 20 % de TVA »
        public TextMeshProUGUI apres;         // « Après l'achat : … crédits »

        [Header("Les trois cases")]
        public RectTransform panneauDesCases;
        public TextMeshProUGUI titre;         // « Avant de payer »
        public Case caseCgv;                  // les conditions generales
        public Case caseAge;                  // la condition d'âge
        public Case caseRenonciation;         // la phrase de retractation
        public UI2ButtonStyle boutonPayer;
        public TextMeshProUGUI boutonPayerMot;
        public GameObject glyphePayer;        // pour la manette
        public UI2AnneauDAttente attenteDePayer;
        public TextMeshProUGUI note;          // « La page de paiement s'ouvre ensuite. »
        public TextMeshProUGUI raison;        // la raison du service, ou la phrase qui manque
        public UI2ButtonStyle boutonPacks;

        [Header("L'attente")]
        public RectTransform panneauAttente;
        public UI2AnneauDAttente tourniquet;  // l'anneau qui tourne pendant l'attente
        public TextMeshProUGUI attenteTitre;  // « Paiement en cours de vérification… »
        public TextMeshProUGUI attentePhrase; // « Crédits ajoutés dès confirmation du service de paiement. »
        public TextMeshProUGUI attenteNavigateur;
        public UI2ButtonStyle boutonRouvrir;

        [Header("Le paiement reçu")]
        public RectTransform panneauRecu;
        public TextMeshProUGUI recuCredits;   // « +1 000 crédits »
        public TextMeshProUGUI recuSolde;     // « Tes crédits : 1 500 »
        public UI2ButtonStyle boutonContinuer;

        // Le retour aux packs (bouton ou blocage servi), et Continuer après le paiement reçu.
        public event Action RetourAuxPacks;
        public event Action Termine;

        // Suit le porte-monnaie : true si le solde, sa lisibilite ou le releve ont
        // change depuis la derniere pose, et que l'ecran vient d'etre repose.
        public bool SuivreLePortefeuille()
        {
            // The three values compared here are the ones Poser records at its end, so a true
            // result means the screen drew from stale wallet or statement data.
            if (UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet) == soldePose && UI2EtatVisible.DonneeAffichable("wallet") == soldeLuPose && UI2Paiement.Releve == relevePose) { return false; }
            Poser();
            return true;
        }

        /// <summary>
        /// The flow currently shown; null before the first Preparer or Reprendre and after Clore,
        /// and replaced by a new one on each of those calls.
        /// </summary>
        [NonSerialized] private UI2ParcoursDePaiement parcours;
        /// <summary>
        /// Keeps Cabler to a single pass; without it each Preparer would add a second listener, and
        /// one click on a box would toggle it twice, leaving it unchanged.
        /// </summary>
        [NonSerialized] private bool cable;
        /// <summary>
        /// Chooses the secure-page wording over the browser wording in the note and in the waiting
        /// panel; Reprendre leaves it as the last Preparer set it.
        /// </summary>
        [NonSerialized] private bool telephone;
        /// <summary>
        /// Sentinel start value, so the first SuivreLePortefeuille call redraws unless Poser has
        /// already recorded a real balance.
        /// </summary>
        [NonSerialized] private int soldePose = int.MinValue;
        [NonSerialized] private bool soldeLuPose;
        [NonSerialized] private int relevePose = -1;
        /// <summary>
        /// Set only by ReprendreEtRouvrir, consumed once by RouvrirSiEncoreEnAttente, and cleared
        /// by Clore.
        /// </summary>
        [NonSerialized] private bool pageARouvrir;
        /// <summary>
        /// The order object held before Verifier; compared by reference afterwards to tell whether
        /// the re-check produced a new order.
        /// </summary>
        [NonSerialized] private UI2PaiementContrat.Commande commandeAvantLaRelecture;
        /// <summary>
        /// Expiry of the resumed order; when it has no value the page never counts as expired.
        /// </summary>
        [NonSerialized] private DateTime? echeanceDeLaPage;
        [NonSerialized] private DateTime instantDeLaReprise;

        public UI2ParcoursDePaiement Parcours => parcours;
        public bool PeutPayer => parcours != null && parcours.PeutPayer;
        /// <summary>
        /// False with no flow; while true the Packs button is greyed and its click is ignored.
        /// </summary>
        public bool CreationEnVol => parcours != null && parcours.PhaseCourante == UI2ParcoursDePaiement.Phase.Creation;

        private void Cabler()
        {
            if (cable) { return; }
            cable = true;
            // Each box flips its own acceptance by negating the flow's current value, so the flow
            // stays the only holder of the ticked state.
            CablerLaCase(caseCgv, () => { if (parcours != null) { parcours.AccepterLesCgv(!parcours.CgvAcceptees); } });
            CablerLaCase(caseAge, () => { if (parcours != null) { parcours.AccepterLAge(!parcours.AgeAccepte); } });
            CablerLaCase(caseRenonciation, () => { if (parcours != null) { parcours.Accepter(!parcours.Accepte); } });
            Lier(boutonPayer, Payer);
            // Checked again at click time, because SetUsable in Poser only reflects the phase as
            // of the last redraw.
            Lier(boutonPacks, () => { if (!CreationEnVol) { RetourAuxPacks?.Invoke(); } });
            Lier(boutonRouvrir, () => { if (parcours != null) { parcours.OuvrirLaPage(); } });
            Lier(boutonContinuer, () => { Termine?.Invoke(); });
            // The terms address is read when the link is clicked, so it follows whichever flow is
            // current; an empty or missing address does nothing.
            if (caseCgv != null && caseCgv.lien != null)
            {
                Lier(caseCgv.lien, () => { var lien = parcours != null ? parcours.CgvUrl : null; if (!string.IsNullOrEmpty(lien)) { UI2Paiement.OuvrirDansLeNavigateur(lien); } });
            }
        }

        // La case cliquable est presque toute la ligne, pas sa seule petite pastille.
        private static void CablerLaCase(Case c, UnityAction geste)
        {
            // The listener goes on the row's large button, so a click anywhere on the line toggles
            // the box; a missing case or button is skipped without error.
            if (c != null && c.bouton != null) { c.bouton.onClick.AddListener(geste); }
        }

        private static void Lier(UI2ButtonStyle b, UnityAction geste)
        {
            // The Button is looked up on the same GameObject as the style component; without one
            // the action is simply not wired.
            var bouton = b != null ? b.GetComponent<Button>() : null;
            if (bouton != null) { bouton.onClick.AddListener(geste); }
        }

        // L'offre et les cases vierges, dans la langue courante.
        // `auTelephone` choisit le libelle de la note et de la page ouverte.
        public void Preparer(UI2PaiementContrat.Offre offre, UI2PaiementContrat.Offres offres, Sprite tas, bool auTelephone)
        {
            // Listeners are attached before any flow exists, and Clore runs before the new flow
            // replaces the old one so a pending order of the previous flow is saved or forgotten.
            Cabler();
            telephone = auTelephone;
            Clore();
            parcours = UI2Paiement.NouveauParcours();
            // Subscribing before PreparerAvecLesTroisCases lets changes raised during preparation
            // reach SurLeParcours.
            parcours.Change += SurLeParcours;
            parcours.PreparerAvecLesTroisCases(offre, offres, UI2Strings.CurrentLanguageCode());
            // A null sprite disables the Image, which would otherwise draw a plain rectangle.
            if (illustration != null) { illustration.sprite = tas; illustration.enabled = tas != null; }
            Poser();
        }

        // On rouvre un achat encore en cours, celui d'un demarrage ou d'un retour au
        // premier plan. C'est une relecture, pas un nouvel achat.
        public void Reprendre(UI2PaiementContrat.Commande commande, int ttl)
        {
            Cabler();
            Clore();
            parcours = UI2Paiement.NouveauParcours();
            // With no flow or no order the screen falls back to the no-flow state: Poser treats
            // that as the Creation phase, so the recap panels show with empty texts.
            if (parcours == null || commande == null) { parcours = null; Poser(); return; }
            parcours.Change += SurLeParcours;
            parcours.Reprendre(commande, ttl);
            Poser();
        }

        // Reprend la commande ; si elle est encore en attente, on la fait verifier
        // et la page de paiement sera rouverte apres la relecture. Vrai si un
        // parcours est la.
        public bool ReprendreEtRouvrir(UI2PaiementContrat.Commande commande, int ttl, DateTime maintenantUtc)
        {
            // Reprendre may leave no flow; when one exists its order is non-null, so reading
            // commande.expireLe below is valid.
            Reprendre(commande, ttl);
            if (parcours != null && parcours.PhaseCourante == UI2ParcoursDePaiement.Phase.Attente)
            {
                pageARouvrir = true;
                commandeAvantLaRelecture = parcours.Commande;
                echeanceDeLaPage = commande.expireLe;
                // The caller's instant is kept, so expiry is judged against the moment of
                // resumption rather than when the re-check ends.
                instantDeLaReprise = maintenantUtc;
                // The outcome comes back through Change, which calls SurLeParcours and then
                // RouvrirSiEncoreEnAttente.
                parcours.Verifier();
            }
            return parcours != null;
        }

        // Le retour n'ouvre la page que si la relecture a rendu une nouvelle
        // commande, toujours en attente, et pas deja echue a l'instant de la reprise.
        private void RouvrirSiEncoreEnAttente()
        {
            // While the flow is still in flight the flag stays set, so the decision waits for a
            // later Change.
            if (!pageARouvrir || parcours == null || parcours.EnVol) { return; }
            // Cleared before deciding, so the page is opened at most once per resumption.
            pageARouvrir = false;
            var nouvelle = parcours.Commande != null && !ReferenceEquals(parcours.Commande, commandeAvantLaRelecture);
            // Example: an order expiring at 12:00 resumed at 12:05 counts as expired, and the page
            // stays closed even if the new order is still pending.
            var echue = echeanceDeLaPage.HasValue && echeanceDeLaPage.Value <= instantDeLaReprise;
            commandeAvantLaRelecture = null;
            if (nouvelle && !echue && parcours.PhaseCourante == UI2ParcoursDePaiement.Phase.Attente && !parcours.Commande.EstFinale)
            {
                parcours.OuvrirLaPage();
            }
        }

        /// <summary>
        /// Can be called repeatedly: with no flow it only resets the reopen state and stops both
        /// spinners.
        /// </summary>
        public void Clore()
        {
            pageARouvrir = false;
            commandeAvantLaRelecture = null;
            if (parcours != null)
            {
                // Une commande encore en attente est gardee pour etre reprise ;
                // toute autre commande est oubliee.
                var commande = parcours.Commande;
                if (commande != null && !commande.EstFinale && parcours.PhaseCourante == UI2ParcoursDePaiement.Phase.Attente)
                {
                    // A non-final order in the waiting phase is handed to UI2Paiement for a later
                    // Reprendre.
                    UI2Paiement.CommandeAReprendre = commande;
                }
                else if (commande != null)
                {
                    UI2Paiement.OublierLaCommande(commande.id);
                }
                // Unsubscribing before closing keeps any Change raised by parcours.Clore from
                // redrawing this screen.
                parcours.Change -= SurLeParcours;
                parcours.Clore();
                parcours = null;
            }
            if (attenteDePayer != null) { attenteDePayer.Demander(false); }
            if (tourniquet != null) { tourniquet.Demander(false); }
        }

        public void Payer()
        {
            // Repeats the usability check of the pay button, so a call from a controller or
            // another script cannot skip unticked boxes.
            if (parcours == null || !parcours.PeutPayer) { return; }
            parcours.Payer();
        }

        /// <summary>
        /// The screen has no Update of its own, so the flow only steps forward when the owner calls
        /// this.
        /// </summary>
        public void Avancer()
        {
            if (parcours != null) { parcours.Tick(); }
        }

        public void RetourAuPremierPlan()
        {
            if (parcours != null) { parcours.RetourAuPremierPlan(); }
        }

        private void SurLeParcours()
        {
            // Unity's equality makes this true once the component is destroyed, while the flow may
            // still hold the delegate.
            if (this == null) { return; }
            var phase = parcours != null ? parcours.PhaseCourante : UI2ParcoursDePaiement.Phase.Creation;
            // Un paiement a son terme (paye, termine, refuse) est oublie.
            if (parcours != null && parcours.Commande != null)
            {
                if (phase == UI2ParcoursDePaiement.Phase.Payee || phase == UI2ParcoursDePaiement.Phase.Terminee || phase == UI2ParcoursDePaiement.Phase.Refusee)
                {
                    UI2Paiement.OublierLaCommande(parcours.Commande.id);
                }
            }
            // A refusal whose reason is retained as a served block sends the player back to the
            // packs and skips the redraw; with no listener on RetourAuxPacks the screen redraws
            // and shows the reason instead.
            if (parcours != null && phase == UI2ParcoursDePaiement.Phase.Refusee && UI2Paiement.RetenirLeBlocageServi(parcours.Raison))
            {
                var retour = RetourAuxPacks;
                if (retour != null)
                {
                    retour.Invoke();
                    return;
                }
            }
            // The reopen decision runs before Poser, so the redraw already reflects the page
            // state.
            RouvrirSiEncoreEnAttente();
            Poser();
        }

        public void Poser()
        {
            var langue = UI2Strings.CurrentLanguageCode();
            var phase = parcours != null ? parcours.PhaseCourante : UI2ParcoursDePaiement.Phase.Creation;
            var attente = phase == UI2ParcoursDePaiement.Phase.Attente;
            var payee = phase == UI2ParcoursDePaiement.Phase.Payee;
            // Exactly one of the three panel groups is on; the recap covers every phase other than
            // waiting and paid, including refused, failed and finished.
            var recapitulation = !attente && !payee;

            Allumer(recapitulatif, recapitulation);
            Allumer(panneauDesCases, recapitulation);
            Allumer(panneauAttente, attente);
            Allumer(panneauRecu, payee);

            var offre = parcours != null ? parcours.Offre : null;
            var commande = parcours != null ? parcours.Commande : null;
            // Credits and price come from the offer when there is one, else from the order; zero
            // blanks the text.
            var nombre = offre != null ? offre.creditsTotal : (commande != null ? commande.creditsTotal : 0);
            var cents = offre != null ? offre.centimes : (commande != null ? commande.centimes : 0);
            var compteLu = UI2EtatVisible.DonneeAffichable("wallet");
            Ecrire(credits, nombre > 0 ? UI2Strings.Format("ui2_recharge6_n_credits", langue, "{0} credits", UI2TauxDAffichage.Nombre(nombre, langue)) : string.Empty);
            Ecrire(prixTtc, cents > 0 ? UI2Strings.Format("ui2_recharge6_ttc", langue, "{0} incl. VAT", UI2TauxDAffichage.Euros(cents, langue)) : string.Empty);
            var offres = UI2Paiement.Ouvert ? UI2Paiement.Offres : null;
            // The after-purchase line needs credits and a readable wallet; ApresLAchat gets the
            // balance, the pack credits and the credit debt from the offers, or 0 when payment is
            // not open.
            Ecrire(apres, nombre > 0 && compteLu
                ? UI2Strings.Format("ui2_recharge6_apres_achat", langue, "After purchase: {0} credits",
                    UI2TauxDAffichage.Nombre(UI2ContenuDesCredits.ApresLAchat(
                        UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet), nombre,
                        offres != null ? offres.detteDeCredits : 0), langue))
                : string.Empty);
            // The pay label uses the offer's price only, so a flow with only an order leaves it
            // empty.
            Ecrire(boutonPayerMot, offre != null ? UI2Strings.Format("ui2_recharge6_payer", langue, "PAY {0}", UI2TauxDAffichage.Euros(offre.centimes, langue)) : string.Empty);
            Ecrire(titre, UI2Strings.Resolve("ui2_recharge6_avant_de_payer", langue, "Before paying"));
            Ecrire(note, telephone
                ? UI2Strings.Resolve("ui2_recharge6_note_securisee", langue, "The secure payment page opens next.")
                : UI2Strings.Resolve("ui2_recharge6_note_navigateur", langue, "Payment opens in your browser"));

            PoserLaCase(caseCgv, parcours != null && parcours.CaseCgvMontree, parcours != null && parcours.CgvAcceptees, UI2Strings.Resolve("ui2_recharge6_case_cgv", langue, "I accept the general terms of sale."));
            PoserLaCase(caseAge, parcours != null && parcours.CaseAgeMontree, parcours != null && parcours.AgeAccepte, parcours != null ? parcours.AgeTexte : string.Empty);
            PoserLaCase(caseRenonciation, parcours != null && !string.IsNullOrEmpty(parcours.RenonciationTexte), parcours != null && parcours.Accepte, parcours != null ? parcours.RenonciationTexte : string.Empty);
            if (caseCgv != null && caseCgv.lien != null)
            {
                Allumer(caseCgv.lien, parcours != null && parcours.CaseCgvMontree && !string.IsNullOrEmpty(parcours.CgvUrl));
                if (caseCgv.lien.label != null)
                {
                    Ecrire(caseCgv.lien.label, UI2Strings.Resolve("ui2_recharge6_lire_conditions", langue, "Read the terms") + " ›");
                }
            }

            var volPhase = parcours != null && parcours.EnVol;
            if (boutonPayer != null)
            {
                // The pay button is visible whenever there is an offer but usable only when the
                // flow allows payment, so unticked boxes show it greyed.
                Allumer(boutonPayer, offre != null);
                boutonPayer.SetUsable(parcours != null && parcours.PeutPayer);
            }
            Allumer(note, offre != null);
            // The small spinner on the pay area turns only while a request is in flight during the
            // Creation phase.
            if (attenteDePayer != null) { attenteDePayer.Demander(volPhase && phase == UI2ParcoursDePaiement.Phase.Creation); }
            Allumer(glyphePayer, offre != null && UI2Peripherique.Courant == UI2Peripherique.Genre.Manette);
            if (boutonPacks != null)
            {
                // Hidden on the receipt, where Continuer is the only way out.
                Allumer(boutonPacks, recapitulation || attente);
                boutonPacks.SetUsable(!CreationEnVol);
                if (boutonPacks.label != null) { Ecrire(boutonPacks.label, "‹ " + UI2Strings.Resolve("ui2_recharge6_les_packs", langue, "The packs")); }
            }
            // Outside the recap the reason line is hidden.
            PoserLaRaison(langue, recapitulation);

            if (attente)
            {
                Ecrire(attenteTitre, UI2Strings.Resolve("ui2_recharge6_attente_titre", langue, "Payment being confirmed…"));
                Ecrire(attentePhrase, UI2Strings.Resolve("ui2_recharge6_attente_phrase", langue, "Your credits arrive as soon as the payment service confirms it."));
                Ecrire(attenteNavigateur, telephone
                    ? UI2Strings.Resolve("ui2_recharge6_page_securisee", langue, "The secure payment page is open.")
                    : UI2Strings.Resolve("ui2_recharge6_page_navigateur", langue, "The payment page is open in your browser."));
                if (boutonRouvrir != null && boutonRouvrir.label != null) { Ecrire(boutonRouvrir.label, UI2Strings.Resolve("ui2_recharge6_rouvrir", langue, "REOPEN THE PAYMENT PAGE")); }
            }
            // The large spinner turns only while waiting; it is set on every redraw, so leaving
            // the waiting phase stops it.
            if (tourniquet != null) { tourniquet.Demander(attente); }

            if (payee)
            {
                var gagnes = commande != null ? commande.creditsTotal : 0;
                Ecrire(recuCredits, gagnes > 0 ? UI2Strings.Format("ui2_recharge6_recu", langue, "+{0} credits", UI2TauxDAffichage.Nombre(gagnes, langue)) : string.Empty);
                // When the wallet is not readable the balance is replaced by the placeholder from
                // MarqueDe.
                Ecrire(recuSolde, UI2Strings.Format("ui2_recharge6_tes_credits", langue, "Your credits: {0}", compteLu
                    ? UI2TauxDAffichage.Nombre(UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet), langue)
                    : UI2EtatVisible.MarqueDe("wallet")));
            }
            // Recorded after drawing, as the baseline that SuivreLePortefeuille compares against.
            soldePose = UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet);
            soldeLuPose = compteLu;
            relevePose = UI2Paiement.Releve;
            UI2Recharge.RecoudreDepuis(this);
        }

        /// <summary>
        /// Priority: an explicit reason on refusal, failure or renewed renunciation, translated
        /// with the raw reason as fallback; then the text of a finished order's state; then the
        /// prompt to tick the boxes. With no flow, or outside the recap, the line is blank and
        /// hidden.
        /// </summary>
        private void PoserLaRaison(string langue, bool cases)
        {
            if (raison == null) { return; }
            var texte = string.Empty;
            if (parcours != null && cases)
            {
                var phase = parcours.PhaseCourante;
                if (!string.IsNullOrEmpty(parcours.Raison) && (phase == UI2ParcoursDePaiement.Phase.Refusee || phase == UI2ParcoursDePaiement.Phase.Panne || parcours.RenonciationRenouvelee))
                {
                    texte = UI2Strings.Resolve(UI2PaiementContrat.TermeDeRaison(parcours.Raison), langue, parcours.Raison);
                }
                else if (phase == UI2ParcoursDePaiement.Phase.Terminee && parcours.Commande != null)
                {
                    texte = UI2Strings.Resolve(UI2PaiementContrat.TermeDEtat(parcours.Commande.etat), langue, string.Empty);
                }
                else if (!parcours.CasesCochees)
                {
                    texte = UI2Strings.Resolve("ui2_recharge6_cocher_les_cases", langue, "Tick the three boxes to pay");
                }
            }
            Ecrire(raison, texte);
            // The colour is set even when the text is empty; the line is then hidden anyway.
            raison.color = UI2Clair.DangerTexte;
            Allumer(raison, texte.Length > 0);
        }

        // Case cochée : bord et fond à l'encre, coche visible.
        private static void PoserLaCase(Case c, bool montree, bool cochee, string texte)
        {
            // A hidden row is not recoloured, and its text is left as it was.
            if (c == null || c.racine == null) { return; }
            if (c.racine.activeSelf != montree) { c.racine.SetActive(montree); }
            if (!montree) { return; }
            if (c.bord != null) { c.bord.color = cochee ? UI2Clair.Encre : UI2Clair.Boutique6.BordDeCaseAuRepos; }
            if (c.dedans != null) { c.dedans.color = cochee ? UI2Clair.Encre : UI2Clair.Blanc; }
            if (c.coche != null) { c.coche.enabled = cochee; }
            Ecrire(c.texte, texte);
        }

        private static void Ecrire(TMP_Text texte, string valeur)
        {
            // Comparing first avoids reassigning identical text on each redraw; a null value is
            // written as empty.
            if (texte != null && texte.text != valeur) { texte.text = valeur ?? string.Empty; }
        }

        private static void Allumer(Component c, bool actif)
        {
            // Checking activeSelf first skips a SetActive call that would change nothing.
            if (c != null && c.gameObject.activeSelf != actif) { c.gameObject.SetActive(actif); }
        }

        private static void Allumer(GameObject go, bool actif)
        {
            if (go != null && go.activeSelf != actif) { go.SetActive(actif); }
        }

        private void OnDisable()
        {
            // Disabling the screen closes the flow, so showing it again requires a new Preparer or
            // Reprendre.
            Clore();
        }
    }
}
