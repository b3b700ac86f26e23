/*
 * Runs one purchase as a state machine. Preparer or PreparerAvecLesTroisCases sets up the
 * confirmation step, and the Accepter methods record the ticks. Payer builds the order body and
 * asks the transport to create the order, and the reply moves the flow to waiting, paid, ended,
 * refused or failure. While waiting, the caller's Tick rereads the order on a delay from
 * UI2PaiementContrat until it settles or the stop rule fires, and Verifier forces a reread. Each
 * request captures the generation counter, and any newer request or Clore bumps it so late replies
 * are dropped; every state change raises Change.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// Le parcours d'achat : confirmation, creation de la commande, attente du paiement dans le
    /// navigateur et relectures de la commande jusqu'a son issue.
    public sealed class UI2ParcoursDePaiement
    {
        public const string Tag = "UI2_PAIEMENT";

        readonly ITransport transport;
        readonly IHorloge horloge;
        /// <summary>
        /// A null value is stored as an empty string and goes into every order body.
        /// </summary>
        readonly string coquille;
        /// <summary>
        /// The horloge.Secondes value taken on entering Attente; Tick measures the elapsed wait
        /// from it against TtlSecondes.
        /// </summary>
        double debutDeLAttente;
        /// <summary>
        /// The earliest horloge.Secondes for the next automatic reread. It is set on entering
        /// Attente and after each reread reply.
        /// </summary>
        double prochaineRelecture;
        /// <summary>
        /// Bumped by each request and by Clore. A callback whose captured value no longer matches
        /// ignores its reply.
        /// </summary>
        int generation;
        /// <summary>
        /// Idempotency key, created lazily and reused on every retry. It is cleared by Preparer or
        /// by a definitive reply.
        /// </summary>
        string cle;

        public UI2PaiementContrat.Offre Offre { get; private set; }
        public string RenonciationVersion { get; private set; }
        public string RenonciationTexte { get; private set; }
        public int TtlSecondes { get; private set; }
        public Phase PhaseCourante { get; private set; }
        public bool Accepte { get; private set; }
        public DateTime AccepteLeUtc { get; private set; }
        /// <summary>
        /// True while a request is outstanding. It blocks Payer, Verifier and Tick.
        /// </summary>
        public bool EnVol { get; private set; }
        public UI2PaiementContrat.Commande Commande { get; private set; }
        public string Raison { get; private set; }
        public UI2PaiementContrat.Refus DernierRefus { get; private set; }
        /// <summary>
        /// Set when the server reports an outdated text; a fresh acceptance of the waiver clears
        /// it.
        /// </summary>
        public bool RenonciationRenouvelee { get; private set; }
        /// <summary>
        /// Set when the stop rule ends automatic rereads. Verifier clears it.
        /// </summary>
        public bool RelectureArretee { get; private set; }
        public bool NavigateurEnEchec { get; private set; }
        public bool Clos { get; private set; }
        /// <summary>
        /// Rereads sent since entering Attente; both the delay and the stop rule read it.
        /// </summary>
        public int Relectures { get; private set; }

        /// Vrai quand la page montre aussi les cases des CGV et de l'age.
        public bool TroisCases { get; private set; }
        public string CgvVersion { get; private set; }
        public string CgvUrl { get; private set; }
        public string AgeVersion { get; private set; }
        public string AgeTexte { get; private set; }
        public bool AgeRequis { get; private set; }
        public bool CgvAcceptees { get; private set; }
        public bool AgeAccepte { get; private set; }
        public DateTime AgeAccepteLeUtc { get; private set; }
        public string Langue { get; private set; }

        public bool CaseCgvMontree
        {
            get { return TroisCases && !string.IsNullOrEmpty(CgvVersion); }
        }

        /// <summary>
        /// The age box needs both a version and a text, whereas the CGV box needs only a version.
        /// </summary>
        public bool CaseAgeMontree
        {
            get { return TroisCases && !string.IsNullOrEmpty(AgeVersion) && !string.IsNullOrEmpty(AgeTexte); }
        }

        /// <summary>
        /// The waiver tick is required in every mode, while the CGV and age ticks count only when
        /// their box is shown. For example, in three-box mode with a CGV version but an empty age
        /// text, only Accepte and CgvAcceptees decide.
        /// </summary>
        public bool CasesCochees
        {
            get
            {
                if (!Accepte) return false;
                if (CaseCgvMontree && !CgvAcceptees) return false;
                if (CaseAgeMontree && !AgeAccepte) return false;
                return true;
            }
        }

        /// Comme Preparer, avec en plus les cases des CGV et de l'age, montrees seulement si les
        /// offres en donnent la version (et le texte, pour l'age).
        public void PreparerAvecLesTroisCases(UI2PaiementContrat.Offre offre, UI2PaiementContrat.Offres offres, string langue)
        {
            // Preparer must come first because it resets TroisCases and the ticks. Its own Change
            // fires with TroisCases still false, and the final Signaler reports the three-box
            // state.
            Preparer(offre, offres);
            TroisCases = true;
            Langue = langue;
            PoserLesTextesDesCases(offres);
            Signaler();
        }

        /// <summary>
        /// A null offres clears every text, which hides both extra boxes.
        /// </summary>
        void PoserLesTextesDesCases(UI2PaiementContrat.Offres offres)
        {
            CgvVersion = offres != null ? offres.cgvVersion : null;
            CgvUrl = offres != null ? offres.cgvUrl : null;
            AgeVersion = offres != null ? offres.ageVersion : null;
            AgeTexte = offres != null ? offres.ageTexte : null;
            AgeRequis = offres != null && offres.ageRequis;
        }

        public void AccepterLesCgv(bool accepte)
        {
            // Ticks can change only during confirmation and before Clore; once the order is sent,
            // calls are ignored.
            if (PhaseCourante != Phase.Confirmation || Clos) return;
            CgvAcceptees = accepte;
            Signaler();
        }

        public void AccepterLAge(bool accepte)
        {
            if (PhaseCourante != Phase.Confirmation || Clos) return;
            AgeAccepte = accepte;
            // Unticking keeps the old timestamp, but Payer sends the age version only while
            // AgeAccepte is true.
            if (accepte) AgeAccepteLeUtc = horloge.MaintenantUtc;
            Signaler();
        }

        public event Action Change;

        public UI2ParcoursDePaiement(ITransport transport, IHorloge horloge, string coquille)
        {
            this.transport = transport;
            this.horloge = horloge;
            this.coquille = coquille ?? string.Empty;
        }

        /// <summary>
        /// Resets for a new offer, including the key, so a new purchase never reuses a previous
        /// key. The CGV and age texts are left as they are, but TroisCases false hides them.
        /// </summary>
        public void Preparer(UI2PaiementContrat.Offre offre, UI2PaiementContrat.Offres offres)
        {
            TroisCases = false;
            CgvAcceptees = false;
            AgeAccepte = false;
            Offre = offre;
            RenonciationVersion = offres != null ? offres.renonciationVersion : null;
            RenonciationTexte = offres != null ? offres.renonciationTexte : null;
            TtlSecondes = offres != null ? offres.ttlSecondes : 0;
            Commande = null;
            Accepte = false;
            RenonciationRenouvelee = false;
            Raison = string.Empty;
            DernierRefus = null;
            PhaseCourante = Phase.Confirmation;
            Clos = false;
            cle = null;
            Signaler();
        }

        /// La duree d'attente est donnee par l'appelant.
        public void Reprendre(UI2PaiementContrat.Commande commande, int ttlSecondes)
        {
            // With Offre null, PeutPayer stays false; the order's state alone decides the phase,
            // and the page is not reopened.
            Offre = null;
            TtlSecondes = ttlSecondes;
            Accepte = false;
            Clos = false;
            Appliquer(commande, false);
        }

        public void Accepter(bool accepte)
        {
            if (PhaseCourante != Phase.Confirmation || Clos) return;
            Accepte = accepte;
            if (accepte)
            {
                RenonciationRenouvelee = false;
                // This timestamp is sent with the waiver version in the order body.
                AccepteLeUtc = horloge.MaintenantUtc;
            }
            Signaler();
        }

        /// Toutes les cases montrees cochees, une offre et une renonciation connues, rien en vol.
        /// Apres une panne on peut reessayer, avec la meme cle.
        public bool PeutPayer
        {
            get
            {
                // Panne is accepted alongside Confirmation, so a failed creation can be retried
                // with the kept key.
                return !Clos && !EnVol && CasesCochees && Offre != null
                    && !string.IsNullOrEmpty(RenonciationVersion)
                    && (PhaseCourante == Phase.Confirmation || PhaseCourante == Phase.Panne);
            }
        }

        public void Payer()
        {
            if (!PeutPayer) return;
            // The key is taken before the phase changes, so a retry from Panne sends the same key.
            string key = CleDuPaiement();
            // In three-box mode the age version is sent only when that box is shown and ticked.
            // The CGV version is sent whenever its box is shown, and CasesCochees has already
            // ensured it is ticked.
            string corps = TroisCases
                ? UI2PaiementContrat.CorpsDeCommande(Offre.sku,
                    coquille, RenonciationVersion, AccepteLeUtc,
                    CaseAgeMontree && AgeAccepte ? AgeVersion : null,
                    AgeAccepteLeUtc,
                    CaseCgvMontree ? CgvVersion : null,
                    Langue)
                : UI2PaiementContrat.CorpsDeCommande(Offre.sku,
                    coquille, RenonciationVersion, AccepteLeUtc);
            PhaseCourante = Phase.Creation;
            Raison = string.Empty;
            EnVol = true;
            int geste = ++generation;
            Signaler();
            UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT creation sku=" + Offre.sku + " cle=" + Abreger(key));
            transport.CreerLaCommande(corps, key, delegate (UI2PaiementContrat.Reponse reponse)
            {
                // The reply is ignored if Clore or another request came after this one.
                if (geste != generation) return;
                EnVol = false;
                QuandLaCommandeEstCreee(reponse);
            });
        }

        // La meme cle sert tant qu'aucune reponse definitive n'est venue : un nouvel essai ne
        // cree pas une deuxieme commande.
        public string CleDuPaiement()
        {
            if (string.IsNullOrEmpty(cle)) cle = UI2PaiementContrat.NouvelleCle();
            return cle;
        }

        public string CleEnCours { get { return cle; } }

        /// <summary>
        /// The checks run in a fixed order: key release, session change, success, lost transport,
        /// 401, then refusal codes. For example, a 503 with no code becomes
        /// Pannes("paiement_reseau") and a 503 with payment_provider_unavailable becomes Pannes
        /// with that code. A 400 with no code becomes Refuser("paiement_reponse_illisible").
        /// </summary>
        void QuandLaCommandeEstCreee(UI2PaiementContrat.Reponse reponse)
        {
            // Reponse definitive : la cle ne resservira pas.
            if (UI2PaiementContrat.ReponseDefinitive(reponse)) cle = null;
            // La session a change pendant l'achat : on n'enchaine pas.
            if (reponse != null && reponse.sessionChangee)
            {
                // The reason records whether the request had been sent before the session changed.
                Refuser(reponse.envoyee ? "paiement_session_changee" : "paiement_session_changee_avant_envoi", null);
                return;
            }
            if (reponse != null && reponse.Reussie)
            {
                UI2PaiementContrat.Creation creation;
                if (!UI2PaiementContrat.CreationExploitable(reponse.corps, out creation))
                {
                    // A success with an unreadable body is a failure, so Payer can retry with the
                    // same key.
                    Pannes("paiement_creation_illisible", null);
                    return;
                }
                UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT commande=" + creation.commande.id
                    + " etat=" + creation.commande.etatBrut
                    + " rejeu=" + (creation.rejeu ? 1 : 0)
                    + " reprise=" + (creation.reprise ? 1 : 0));
                // True opens the payment page when the new order is pending.
                Appliquer(creation.commande, true);
                return;
            }
            if (reponse == null || reponse.transportPerdu)
            {
                Pannes("paiement_reseau", null);
                return;
            }
            if (reponse.statut == 401)
            {
                Refuser("paiement_session", null);
                return;
            }
            var refus = UI2PaiementContrat.LireRefus(reponse.statut, reponse.corps);
            // Texte ou contrat change depuis l'affichage : la coche saute et on relit les offres, le choix est garde.
            if (refus.code == "withdrawal_waiver_outdated" || TroisCases
                && (refus.code == "age_attestation_outdated" || refus.code == "terms_of_sale_outdated" || refus.code == "age_attestation_required"))
            {
                RenouvelerLaRenonciation(refus);
                return;
            }
            if (refus.code == "payment_provider_unavailable" || (reponse.statut >= 500 && string.IsNullOrEmpty(refus.code)))
            {
                Pannes(string.IsNullOrEmpty(refus.code) ? "paiement_reseau" : refus.code, refus);
                return;
            }
            Refuser(string.IsNullOrEmpty(refus.code) ? "paiement_reponse_illisible" : refus.code, refus);
        }

        /// <summary>
        /// Returns to confirmation with every tick cleared and no waiver version, so PeutPayer
        /// stays false until fresh offers arrive. EnVol blocks payment meanwhile.
        /// </summary>
        void RenouvelerLaRenonciation(UI2PaiementContrat.Refus refus)
        {
            PhaseCourante = Phase.Confirmation;
            Accepte = false;
            CgvAcceptees = false;
            AgeAccepte = false;
            RenonciationRenouvelee = true;
            RenonciationVersion = null;
            RenonciationTexte = null;
            DernierRefus = refus;
            Raison = refus != null && !string.IsNullOrEmpty(refus.code) ? refus.code : "withdrawal_waiver_outdated";
            EnVol = true;
            int geste = ++generation;
            Signaler();
            transport.LireLesOffres(delegate (UI2PaiementContrat.Reponse reponse)
            {
                if (geste != generation) return;
                EnVol = false;
                UI2PaiementContrat.Offres offres;
                string code;
                // Any verdict other than Ouverte ends the flow with the code given by
                // JugerLesOffres.
                if (UI2PaiementContrat.JugerLesOffres(reponse, out offres, out code) != UI2PaiementContrat.Porte.Ouverte)
                {
                    Refuser(code, null);
                    return;
                }
                RenonciationVersion = offres.renonciationVersion;
                RenonciationTexte = offres.renonciationTexte;
                TtlSecondes = offres.ttlSecondes;
                if (TroisCases) PoserLesTextesDesCases(offres);
                // The same sku is looked up in the fresh offers. After Reprendre, Offre is null,
                // which leads to payment_sku_unknown.
                UI2PaiementContrat.Offre offre = Offre != null ? offres.Trouver(Offre.sku) : null;
                if (offre == null)
                {
                    Refuser("payment_sku_unknown", null);
                    return;
                }
                Offre = offre;
                Signaler();
            });
        }

        void Appliquer(UI2PaiementContrat.Commande commande, bool ouvrirLaPage)
        {
            // Read before Commande is replaced, so the wallet reread runs only on the transition
            // into Payee.
            bool dejaPayee = Commande != null && Commande.etat == UI2PaiementContrat.EtatDeCommande.Payee;
            Commande = commande;
            Raison = string.Empty;
            switch (commande.etat)
            {
                case UI2PaiementContrat.EtatDeCommande.EnAttente:
                    // The clock, counter and schedule start only on entering Attente; later
                    // pending rereads keep them running.
                    if (PhaseCourante != Phase.Attente)
                    {
                        PhaseCourante = Phase.Attente;
                        debutDeLAttente = horloge.Secondes;
                        Relectures = 0;
                        RelectureArretee = false;
                        ProgrammerLaRelecture();
                    }
                    // Seule une commande qui vient d'etre creee ouvre la page ; une relecture ne la rouvre pas.
                    if (ouvrirLaPage) OuvrirLaPage();
                    break;
                case UI2PaiementContrat.EtatDeCommande.Payee:
                    PhaseCourante = Phase.Payee;
                    // Le portefeuille n'est relu qu'une fois, au passage en Payee.
                    if (!dejaPayee) transport.RelireLePortefeuilleApresUnPaiement();
                    break;
                case UI2PaiementContrat.EtatDeCommande.Inconnu:
                    // Refuser already raises Change, hence return rather than break.
                    Refuser("paiement_reponse_illisible", null);
                    return;
                default:
                    // Tout autre etat met fin au parcours.
                    PhaseCourante = Phase.Terminee;
                    break;
            }
            Signaler();
        }

        /// <summary>
        /// Public so the page can be reopened by hand. Nothing happens after Clore or when the
        /// order has no address.
        /// </summary>
        public void OuvrirLaPage()
        {
            string adresse = Commande != null ? Commande.adresseDePaiement : null;
            if (Clos || string.IsNullOrEmpty(adresse)) return;
            NavigateurEnEchec = !transport.OuvrirLaPage(adresse);
            Signaler();
        }

        public void Verifier()
        {
            // Clearing RelectureArretee lets Tick resume its schedule after this manual reread.
            if (Clos || PhaseCourante != Phase.Attente || EnVol || Commande == null) return;
            RelectureArretee = false;
            Relire();
        }

        public void RetourAuPremierPlan()
        {
            Verifier();
        }

        /// <summary>
        /// Must be called regularly by the caller, because nothing here schedules itself.
        /// </summary>
        public void Tick()
        {
            if (Clos || PhaseCourante != Phase.Attente || EnVol || RelectureArretee || Commande == null) return;
            if (horloge.Secondes < prochaineRelecture) return;
            if (!UI2PaiementContrat.RelectureContinue(Relectures, horloge.Secondes - debutDeLAttente, TtlSecondes, false))
            {
                RelectureArretee = true;
                UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT relecture-arretee commande=" + Commande.id + " relectures=" + Relectures);
                Signaler();
                return;
            }
            Relire();
        }

        void Relire()
        {
            EnVol = true;
            // Counted before sending, so both the next delay and the stop rule include this
            // reread.
            Relectures++;
            int geste = ++generation;
            Signaler();
            transport.LireLaCommande(Commande.id, delegate (UI2PaiementContrat.Reponse reponse)
            {
                if (geste != generation) return;
                EnVol = false;
                if (reponse != null && reponse.sessionChangee)
                {
                    Refuser("paiement_session_changee", null);
                    return;
                }
                UI2PaiementContrat.Commande commande;
                if (reponse != null && reponse.Reussie && UI2PaiementContrat.LireCommande(reponse.corps, out commande))
                {
                    Appliquer(commande, false);
                }
                else
                {
                    // Commande introuvable : relire n'y changera rien.
                    if (CommandeIntrouvable(reponse))
                    {
                        Refuser("payment_order_not_found", UI2PaiementContrat.LireRefus(reponse.statut, reponse.corps));
                        return;
                    }
                    UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT relecture-echouee statut="
                        + (reponse != null ? reponse.statut : 0)
                        + " transport=" + (reponse != null && reponse.transportPerdu ? 1 : 0));
                    // Other failures only signal; the schedule below still plans a new try.
                    Signaler();
                }
                // Le cadencement attend la reponse : l'appel suivant ne part jamais a cote de celui ci.
                if (PhaseCourante == Phase.Attente) ProgrammerLaRelecture();
            });
        }

        /// Un 404 avec le code payment_order_not_found.
        public static bool CommandeIntrouvable(UI2PaiementContrat.Reponse reponse)
        {
            // A lost transport or a changed session never counts as a missing order.
            if (reponse == null || reponse.transportPerdu || reponse.sessionChangee) return false;
            if (reponse.statut != 404) return false;
            return UI2PaiementContrat.LireRefus(reponse.statut, reponse.corps).code == "payment_order_not_found";
        }

        void ProgrammerLaRelecture()
        {
            prochaineRelecture = horloge.Secondes + UI2PaiementContrat.DelaiDeRelecture(Relectures);
        }

        /// <summary>
        /// A second call does nothing. Bumping generation drops any pending reply, and no Change is
        /// raised.
        /// </summary>
        public void Clore()
        {
            if (Clos) return;
            Clos = true;
            generation++;
            EnVol = false;
            UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT clos phase=" + PhaseCourante
                + " commande=" + (Commande != null ? Commande.id + ":" + Commande.etatBrut : "aucune"));
        }

        /// <summary>
        /// Refusee ends the flow, since PeutPayer rejects that phase.
        /// </summary>
        void Refuser(string raison, UI2PaiementContrat.Refus refus)
        {
            PhaseCourante = Phase.Refusee;
            Raison = raison;
            DernierRefus = refus;
            UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT refus raison=" + raison);
            Signaler();
        }

        /// <summary>
        /// Panne keeps the key, and PeutPayer allows Payer again from this phase.
        /// </summary>
        void Pannes(string raison, UI2PaiementContrat.Refus refus)
        {
            PhaseCourante = Phase.Panne;
            Raison = raison;
            DernierRefus = refus;
            UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT panne raison=" + raison + " cle=gardee");
            Signaler();
        }

        void Signaler()
        {
            // Copies the delegate before testing it, so the test and the call use the same
            // handlers.
            Action a = Change;
            if (a != null) a();
        }

        // Jamais le jeton entier : la trace dit juste lequel est suivi, et ne sert pas a requeter.
        static string Abreger(string cle)
        {
            // Keys shorter than 12 characters are returned whole; a longer one keeps its first 12
            // characters followed by an ellipsis.
            if (string.IsNullOrEmpty(cle) || cle.Length < 12) return cle;
            return cle.Substring(0, 12) + "…";
        }

        public enum Phase
        {
            Confirmation,
            Creation,
            Attente,
            Payee,
            Terminee,
            Refusee,
            Panne
        }

        /// L'heure est fournie par l'appelant.
        public interface IHorloge
        {
            /// <summary>
            /// Gives the acceptance timestamps sent in the order body.
            /// </summary>
            DateTime MaintenantUtc { get; }
            /// <summary>
            /// Drives the reread schedule and the elapsed wait compared with TtlSecondes.
            /// </summary>
            double Secondes { get; }
        }

        /// Les requetes et le navigateur, fournis par l'appelant.
        public interface ITransport
        {
            /// <summary>
            /// A null reply passed to fini is treated as a network failure.
            /// </summary>
            void CreerLaCommande(string corps, string cle, Action<UI2PaiementContrat.Reponse> fini);

            void LireLesOffres(Action<UI2PaiementContrat.Reponse> fini);
            void LireLaCommande(string id, Action<UI2PaiementContrat.Reponse> fini);
            bool OuvrirLaPage(string adresse);

            /// Appele une seule fois, au passage en Payee.
            void RelireLePortefeuilleApresUnPaiement();
        }
    }
}
