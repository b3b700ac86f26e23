#pragma warning disable CS0436
using System;
using SOLVEDEX.UI2;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La routine sociale: le parcours de connexion ou de liaison par navigateur, singleton MonoBehaviour rattaché au GameObject de
    /// <see cref="UI2BackendClient"/> pour survivre aux changements d’écran.
    ///
    /// Le départ obtient l’adresse à ouvrir; la routine sonde ensuite le serveur (première sonde 2 s après l’ouverture) jusqu’à ce que
    /// le flux soit prêt, refusé, en erreur, ou que l’échéance (900 s par défaut) tombe. Un flux prêt est conclu; si le serveur
    /// demande une cession, la question reste posée au joueur jusqu’à sa réponse ou l’échéance.
    /// </summary>
    public sealed class UI2SocialRoutine : MonoBehaviour
    {
        /// <summary>
        /// Prefix carried by every log line of this routine.
        /// </summary>
        public const string GesteTag = "UI2_SOCIAL_ROUTINE";
        public const string NomDuPorteur = "UI2SocialRoutine";

        /// <summary>Étapes du parcours, de l’état de repos à la question de cession.</summary>
        public enum Etape
        {
            Repos,
            Depart,
            Attente,
            Conclusion,
            Cession
        }

        public Etape EtapeCourante { get; private set; }
        public string Fournisseur { get; private set; }

        /// <summary>Nombre de sondes envoyées depuis le départ de la routine — lu par les bancs.</summary>
        public int NombreDeSondes { get; private set; }

        /// <summary>Instant de la prochaine sonde — permet aux bancs de calculer l’échéance.</summary>
        public float ProchaineSonde { get; private set; }

        public bool SondeEnVol { get; private set; }

        public bool EnCours
        {
            get
            {
                return EtapeCourante == Etape.Depart
                    || EtapeCourante == Etape.Attente
                    || EtapeCourante == Etape.Conclusion;
            }
        }

        public bool AttendLeNavigateur
        {
            get { return EtapeCourante == Etape.Attente; }
        }

        public bool QuestionDeCessionPosee
        {
            get { return EtapeCourante == Etape.Cession; }
        }

        public bool QuestionDeCessionPrise
        {
            get { return EtapeCourante == Etape.Cession && questionPrise; }
        }

        /// <summary>Connexion ou liaison: la branche de la conclusion.</summary>
        public string Intention { get; private set; }

        /// <summary>Vrai quand la dernière conclusion a transmis un mot de passe.</summary>
        public bool MotDePasseEnvoye { get; private set; }

        /// <summary>Numéro du dernier appel de conclusion.</summary>
        public int NumeroDeLAppel { get; private set; }

        /// <summary>Horloge injectable pour les bancs; par défaut le temps non mis à l’échelle.</summary>
        public Func<float> Horloge;

        /// <summary>Bancs: obtention du départ hors backend.</summary>
        public Action<string, string, Action<UI2ParcoursSocial.Depart>> TransportDuDepart;

        /// <summary>Bancs: sonde hors backend.</summary>
        public Action<string, string, string, Action<UI2ParcoursSocial.ReponseDeSonde>> TransportDeLaSonde;

        /// <summary>Bancs: conclusion hors backend.</summary>
        public Action<string, string, string, string, bool, Action<UI2ParcoursSocial.Verdict>> TransportDeLaConclusion;

        /// <summary>État du flux rendu par le départ.</summary>
        private string etat;

        /// <summary>Mot de passe courant d’une liaison, effacé à chaque conclusion.</summary>
        private string motDePasse;

        private string jeton;
        private float debut;
        private float echeance;

        /// <summary>Le joueur a accepté la cession: l’appel suivant la demande.</summary>
        private bool cessionAcceptee;
        private bool questionPrise;
        private Action<UI2ParcoursSocial.Verdict> surVerdict;
        private Action surEtape;
        private int generation;

        /// <summary>Instant courant en secondes.</summary>
        private float Maintenant
        {
            // Unscaled time so pausing or slowing the game does not stretch probe intervals or the
            // deadline.
            get { return Horloge != null ? Horloge() : UnityEngine.Time.unscaledTime; }
        }

        /// <summary>Ouvre la routine sur son GameObject, ou la retrouve.</summary>
        public static UI2SocialRoutine Ouvrir(GameObject hote)
        {
            if (hote == null)
            {
                return null;
            }
            UI2SocialRoutine existante = hote.GetComponent<UI2SocialRoutine>();
            // Reuses an existing component so a GameObject never carries two routines.
            return existante != null ? existante : hote.AddComponent<UI2SocialRoutine>();
        }

        /// <summary>La routine du client courant, montée s’il le faut.</summary>
        public static UI2SocialRoutine Courante
        {
            get
            {
                // A test substitute overrides the client's routine in both accessors.
                if (substituee != null)
                {
                    return substituee;
                }
                UI2BackendClient client = UI2BackendClient.Courant;
                return client != null ? Ouvrir(client.gameObject) : null;
            }
        }

        /// <summary>La routine du client courant sans la créer.</summary>
        public static UI2SocialRoutine Existante
        {
            get
            {
                if (substituee != null)
                {
                    return substituee;
                }
                UI2BackendClient client = UI2BackendClient.Courant;
                return client != null ? client.GetComponent<UI2SocialRoutine>() : null;
            }
        }

        /// <summary>Substitue la routine pour les bancs.</summary>
        public static void SubstituerPourLesBancs(UI2SocialRoutine routine)
        {
            substituee = routine;
        }

        private static UI2SocialRoutine substituee;

        /// <summary>Lance la connexion sociale du fournisseur.</summary>
        public bool Lancer(string fournisseur, Action<UI2ParcoursSocial.Verdict> fini)
        {
            return Lancer(fournisseur, "login", null, fini, null);
        }

        public bool Lancer(string fournisseur, Action<UI2ParcoursSocial.Verdict> fini, Action surChangementDEtape)
        {
            return Lancer(fournisseur, "login", null, fini, surChangementDEtape);
        }

        /// <summary>Lance la liaison sociale d’un compte déjà ouvert — le mot de passe reste en mémoire.</summary>
        public bool LancerUneLiaison(string fournisseur, string motDePasseCourant, Action<UI2ParcoursSocial.Verdict> fini)
        {
            return Lancer(fournisseur, "link", motDePasseCourant, fini, null);
        }

        public bool LancerUneLiaison(string fournisseur, string motDePasseCourant, Action<UI2ParcoursSocial.Verdict> fini, Action surChangementDEtape)
        {
            return Lancer(fournisseur, "link", motDePasseCourant, fini, surChangementDEtape);
        }

        private bool Lancer(string fournisseur, string intention, string motDePasseCourant, Action<UI2ParcoursSocial.Verdict> fini, Action surChangementDEtape)
        {
            // Depart, Attente and Conclusion count as running; a Cession question does not block a
            // new launch.
            if (EnCours)
            {
                // Un seul parcours à la fois.
                Debug.LogWarning("[BBBUI2] " + GesteTag + " lancement=refuse cause=parcours-en-cours fournisseur=" + Fournisseur);
                return false;
            }
            if (!UI2ParcoursSocial.LaPlateformeSaitOuvrirUnNavigateur)
            {
                Debug.LogWarning("[BBBUI2] " + GesteTag + " lancement=refuse cause=aucun-navigateur plateforme=" + Application.platform);
                // Reports through the caller's callback even though false is returned, and the
                // previous flow's state is cleared too.
                Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.NavigateurIndisponible, fournisseur), fini);
                return false;
            }
            // Each launch gets a new generation; callbacks from an earlier launch or from after
            // Conclure compare unequal and return.
            generation++;
            int mienne = generation;
            Fournisseur = fournisseur;
            // Null or empty intention falls back to login; only "link" routes the conclusion to
            // the link call.
            Intention = string.IsNullOrEmpty(intention) ? "login" : intention;
            motDePasse = motDePasseCourant;
            MotDePasseEnvoye = false;
            NumeroDeLAppel = 0;
            cessionAcceptee = false;
            questionPrise = false;
            surVerdict = fini;
            surEtape = surChangementDEtape;
            NombreDeSondes = 0;
            SondeEnVol = false;
            etat = null;
            jeton = null;
            Debug.Log("[BBBUI2] " + GesteTag + " lancement=parti fournisseur=" + fournisseur + " intention=" + Intention + " mot-de-passe=" + UI2ParcoursLiaison.TraceDuMotDePasse(motDePasse));
            PasserA(Etape.Depart);
            Depart(fournisseur, Intention, delegate(UI2ParcoursSocial.Depart depart)
            {
                if (mienne != generation)
                {
                    return;
                }
                RecevoirLeDepart(depart);
            });
            return true;
        }

        private void RecevoirLeDepart(UI2ParcoursSocial.Depart depart)
        {
            // Guards against a start reply arriving after the step has already moved on.
            if (EtapeCourante != Etape.Depart)
            {
                return;
            }
            if (!depart.Reussi)
            {
                Conclure(depart.verdict, surVerdict);
                return;
            }
            if (!UI2ParcoursSocial.OuvrirLeNavigateur(depart.url))
            {
                Debug.LogWarning("[BBBUI2] " + GesteTag + " navigateur=refuse fournisseur=" + Fournisseur + " flux=" + UI2ParcoursSocial.EmpreinteDeFlux(depart.etat));
                Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.NavigateurIndisponible, Fournisseur), surVerdict);
                return;
            }
            etat = depart.etat;
            jeton = depart.jeton;
            debut = Maintenant;
            // A server value of 0 or less means the 900 s default, e.g. starting at 10 s gives a
            // deadline of 910 s.
            echeance = debut + (depart.secondesAvantEcheance > 0 ? depart.secondesAvantEcheance : 900f);
            // First probe 2 s after the browser opens, leaving time for the player to act.
            ProchaineSonde = debut + 2f;
            Debug.Log("[BBBUI2] " + GesteTag + " attente=armee fournisseur=" + Fournisseur + " flux=" + UI2ParcoursSocial.EmpreinteDeFlux(etat)
                      + " echeance_s=" + Mathf.RoundToInt(echeance - debut));
            PasserA(Etape.Attente);
        }

        /// <summary>Le pas de cadence: conclut à l’échéance, sinon sonde quand la prochaine sonde est due.</summary>
        public void Battre(float maintenant)
        {
            // Only one probe at a time; the deadline is not checked while a probe is in flight.
            if (EtapeCourante != Etape.Attente || SondeEnVol)
            {
                return;
            }
            if (maintenant >= echeance)
            {
                Debug.Log("[BBBUI2] " + GesteTag + " attente=echeance fournisseur=" + Fournisseur + " sondes=" + NombreDeSondes);
                Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.DelaiEcoule, Fournisseur), surVerdict);
                return;
            }
            if (maintenant < ProchaineSonde)
            {
                return;
            }
            Sonder(maintenant);
        }

        /// <summary>Le joueur dit avoir fini: sonde immédiate.</summary>
        public void JAiFini()
        {
            if (EtapeCourante != Etape.Attente || SondeEnVol)
            {
                return;
            }
            Debug.Log("[BBBUI2] " + GesteTag + " sonde=immediate cause=jai-fini");
            Sonder(Maintenant);
        }

        /// <summary>Quitte le parcours en cours, ou une question de cession que personne n’a prise.</summary>
        public void Annuler()
        {
            // A question already taken by a screen can only be answered through Ceder or
            // RenoncerALaCession.
            bool cessionDePrise = EtapeCourante == Etape.Cession && !questionPrise;
            if (!EnCours && !cessionDePrise)
            {
                return;
            }
            Debug.Log("[BBBUI2] " + GesteTag + " annulation=joueur fournisseur=" + Fournisseur + " flux=" + UI2ParcoursSocial.EmpreinteDeFlux(etat) + " sondes=" + NombreDeSondes + " route-d-abandon=aucune");
            Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.AnnuleDansLeJeu, Fournisseur), surVerdict);
        }

        private void Sonder(float maintenant)
        {
            // Raised before sending so a synchronous reply can lower it in the callback.
            SondeEnVol = true;
            NombreDeSondes++;
            int mienne = generation;
            // Captured so the request keeps this flow's provider even if the routine is concluded
            // meanwhile.
            string fournisseurDuChoc = Fournisseur;
            Sonde(fournisseurDuChoc, etat, jeton, delegate(UI2ParcoursSocial.ReponseDeSonde reponse)
            {
                if (mienne != generation)
                {
                    return;
                }
                // Not reset for a stale generation; Conclure or a new launch has already lowered
                // it.
                SondeEnVol = false;
                RecevoirLaSonde(reponse);
            });
        }

        private void RecevoirLaSonde(UI2ParcoursSocial.ReponseDeSonde reponse)
        {
            if (EtapeCourante != Etape.Attente)
            {
                return;
            }
            if (!reponse.Servie)
            {
                // Transport, session expirée ou réponse invalide: le parcours se conclut.
                Conclure(reponse.verdict, surVerdict);
                return;
            }
            switch (reponse.etat)
            {
                case UI2ParcoursSocial.EtatDuFlux.Pret:
                    Terminer();
                    break;
                case UI2ParcoursSocial.EtatDuFlux.Annule:
                    Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.RefusDuJoueur, Fournisseur), surVerdict);
                    break;
                case UI2ParcoursSocial.EtatDuFlux.ErreurFournisseur:
                    Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.FournisseurMuet, Fournisseur), surVerdict);
                    break;
                default:
                    // Toujours en attente: la prochaine sonde suit la cadence tenant compte du délai suggéré par le serveur.
                    float maintenantReponse = Maintenant;
                    // The next interval depends on time elapsed since debut and the server
                    // suggestion, measured at reply time not send time.
                    ProchaineSonde = maintenantReponse + UI2ParcoursSocial.SecondesAvantLaProchaineSonde(maintenantReponse - debut, reponse.secondesDuServeur);
                    break;
            }
        }

        private void Terminer()
        {
            PasserA(Etape.Conclusion);
            int mienne = generation;
            string fournisseurDuChoc = Fournisseur;
            string monEtat = etat;
            string monJeton = jeton;
            // The call number is incremented here; the cession flag depends on it and on the
            // player's consent.
            bool ceder = UI2ParcoursLiaison.DrapeauDeCession(++NumeroDeLAppel, cessionAcceptee);
            // Recorded before the call; the password itself is only cleared by Conclure.
            MotDePasseEnvoye = !string.IsNullOrEmpty(motDePasse);
            Debug.Log("[BBBUI2] " + GesteTag + " conclusion=partie fournisseur=" + fournisseurDuChoc + " intention=" + Intention + " appel=" + NumeroDeLAppel
                      + " cession=" + ceder + " mot-de-passe=" + UI2ParcoursLiaison.TraceDuMotDePasse(motDePasse) + " sondes=" + NombreDeSondes);
            Conclusion(fournisseurDuChoc, monEtat, monJeton, motDePasse, ceder, delegate(UI2ParcoursSocial.Verdict verdict)
            {
                if (mienne != generation)
                {
                    return;
                }
                // The question is asked only on the first call; the second call, made after
                // consent, concludes with its verdict.
                if (UI2ParcoursLiaison.LaisseLeFluxVivant(UI2ParcoursLiaison.RefusDunResultat(verdict.resultat)) && NumeroDeLAppel < 2)
                {
                    RetenirLaQuestionDeCession(verdict);
                    return;
                }
                if (verdict.issue == UI2ParcoursSocial.Issue.CodePasEncoreArrive)
                {
                    // La conclusion est revenue trop tôt: retour à l’attente, les sondes continuent.
                    ReprendreLAttente();
                    return;
                }
                Conclure(verdict, surVerdict);
            });
        }

        private void ReprendreLAttente()
        {
            // The probe flag is lowered because no probe is actually in flight during the
            // conclusion call.
            SondeEnVol = false;
            // The early call does not count, so the next conclusion keeps the same call number.
            NumeroDeLAppel--;
            float maintenantReprise = Maintenant;
            // Server suggestion is 0 here, so only elapsed time sets the delay.
            ProchaineSonde = maintenantReprise + UI2ParcoursSocial.SecondesAvantLaProchaineSonde(maintenantReprise - debut, 0);
            PasserA(Etape.Attente);
            Debug.Log("[BBBUI2] " + GesteTag + " conclusion=trop-tot fournisseur=" + Fournisseur + " consequence=on-continue-de-sonder sondes=" + NombreDeSondes);
        }

        /// <summary>
        /// Pose la question de cession: le flux reste vivant et aucune sonde ne part tant que le joueur n’a pas répondu.
        /// Si personne ne prend la question pendant le rappel, le parcours se conclut.
        /// </summary>
        private void RetenirLaQuestionDeCession(UI2ParcoursSocial.Verdict verdict)
        {
            SondeEnVol = false;
            questionPrise = false;
            PasserA(Etape.Cession);
            Debug.Log("[BBBUI2] " + GesteTag + " cession=question-posee fournisseur=" + Fournisseur + " flux=" + UI2ParcoursSocial.EmpreinteDeFlux(etat)
                      + " consequence=flux-vivant-en-attente-de-reponse");
            // The question is handed to the caller with the verdict; it must take it inside this
            // call through PrendreLaQuestionDeCession.
            surVerdict?.Invoke(verdict);
            // If no screen took the question during the callback, the flow ends instead of waiting
            // for the deadline.
            if (EtapeCourante == Etape.Cession && !questionPrise)
            {
                Debug.LogWarning("[BBBUI2] " + GesteTag + " cession=sans-preneur fournisseur=" + Fournisseur + " consequence=question-conclue-mot-de-passe-efface");
                Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.AnnuleDansLeJeu, Fournisseur), surVerdict);
            }
        }

        /// <summary>Un écran prend en charge la question de cession et ses rappels.</summary>
        public bool PrendreLaQuestionDeCession(Action<UI2ParcoursSocial.Verdict> fini, Action surChangementDEtape)
        {
            if (EtapeCourante != Etape.Cession)
            {
                Debug.LogWarning("[BBBUI2] " + GesteTag + " cession=prise-refusee cause=hors-question etape=" + EtapeCourante);
                return false;
            }
            // Null arguments keep the current callbacks rather than clearing them.
            if (fini != null) surVerdict = fini;
            if (surChangementDEtape != null) surEtape = surChangementDEtape;
            questionPrise = true;
            Debug.Log("[BBBUI2] " + GesteTag + " cession=prise fournisseur=" + Fournisseur);
            return true;
        }

        /// <summary>Réponse oui à la question de cession: la conclusion repart avec la cession.</summary>
        public bool Ceder()
        {
            if (EtapeCourante != Etape.Cession)
            {
                Debug.LogWarning("[BBBUI2] " + GesteTag + " cession=refusee cause=hors-question etape=" + EtapeCourante);
                return false;
            }
            cessionAcceptee = true;
            Debug.Log("[BBBUI2] " + GesteTag + " cession=acceptee fournisseur=" + Fournisseur);
            // Reuses etat and jeton for a second conclusion call carrying the cession flag.
            Terminer();
            return true;
        }

        /// <summary>Réponse non à la question de cession: le parcours se conclut comme une annulation.</summary>
        public bool RenoncerALaCession()
        {
            if (EtapeCourante != Etape.Cession)
            {
                return false;
            }
            Debug.Log("[BBBUI2] " + GesteTag + " cession=refusee-par-le-joueur fournisseur=" + Fournisseur + " consequence=retour-a-la-connexion");
            Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.AnnuleDansLeJeu, Fournisseur), surVerdict);
            return true;
        }

        /// <summary>Seul passage vers Repos; l’état et les rappels sont effacés avant d’appeler le rappel.</summary>
        private void Conclure(UI2ParcoursSocial.Verdict verdict, Action<UI2ParcoursSocial.Verdict> rappel)
        {
            // Bumped first so any reply still in flight is dropped.
            generation++;
            SondeEnVol = false;
            etat = null;
            jeton = null;
            motDePasse = null;
            NumeroDeLAppel = 0;
            cessionAcceptee = false;
            questionPrise = false;
            Intention = string.Empty;
            surVerdict = null;
            // The step callback is read and cleared before state changes, then called with the
            // state already at Repos.
            Action preneur = surEtape;
            surEtape = null;
            EtapeCourante = Etape.Repos;
            Fournisseur = string.Empty;
            preneur?.Invoke();
            // The verdict callback runs last, so it may start a new flow without clashing with
            // this one.
            rappel?.Invoke(verdict);
        }

        /// <summary>Change d’étape et prévient l’écran; un passage à Repos hors de Conclure efface quand même le mot de passe.</summary>
        private void PasserA(Etape etape)
        {
            if (etape == Etape.Repos)
            {
                Debug.LogError("[BBBUI2] " + GesteTag + " etape=repos-hors-conclure consequence=mot-de-passe-efface-quand-meme");
                motDePasse = null;
            }
            EtapeCourante = etape;
            surEtape?.Invoke();
        }

        private void Depart(string fournisseur, string intention, Action<UI2ParcoursSocial.Depart> fini)
        {
            if (TransportDuDepart != null)
            {
                TransportDuDepart(fournisseur, intention, fini);
                return;
            }
            UI2Auth.DemarrerUneConnexionSociale(fournisseur, intention, fini);
        }

        private void Sonde(string fournisseur, string monEtat, string monJeton, Action<UI2ParcoursSocial.ReponseDeSonde> fini)
        {
            if (TransportDeLaSonde != null)
            {
                TransportDeLaSonde(fournisseur, monEtat, monJeton, fini);
                return;
            }
            UI2Auth.SonderUneConnexionSociale(fournisseur, monEtat, monJeton, fini);
        }

        private void Conclusion(string fournisseur, string monEtat, string monJeton, string monMotDePasse, bool ceder, Action<UI2ParcoursSocial.Verdict> fini)
        {
            if (TransportDeLaConclusion != null)
            {
                TransportDeLaConclusion(fournisseur, monEtat, monJeton, monMotDePasse, ceder, fini);
                return;
            }
            // Only the link call receives the password; login never sends it.
            if (Intention == "link")
            {
                UI2Auth.TerminerUneLiaisonSociale(fournisseur, monEtat, monJeton, monMotDePasse, ceder, fini);
            }
            else
            {
                UI2Auth.TerminerUneConnexionSociale(fournisseur, monEtat, monJeton, ceder, fini);
            }
        }

        private void Update()
        {
            if (EtapeCourante == Etape.Attente)
            {
                Battre(Maintenant);
                return;
            }
            // The cession question shares the wait deadline; Update is the only thing that expires
            // it.
            if (EtapeCourante == Etape.Cession && Maintenant >= echeance)
            {
                // Question restée sans réponse jusqu’à l’échéance: le parcours se conclut et le mot de passe s’efface.
                Debug.Log("[BBBUI2] " + GesteTag + " cession=expiree fournisseur=" + Fournisseur + " consequence=mot-de-passe-efface");
                Conclure(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.DelaiEcoule, Fournisseur), surVerdict);
            }
        }

        private void OnApplicationFocus(bool focus)
        {
            // Only on regaining focus during the wait, and never while a probe is already out.
            if (!focus || EtapeCourante != Etape.Attente || SondeEnVol)
            {
                return;
            }
            // Retour dans l’application: sonde immédiate.
            Debug.Log("[BBBUI2] " + GesteTag + " sonde=immediate cause=retour-d-application");
            Sonder(Maintenant);
        }

        /// <summary>Remet la routine au repos et retire horloge et transports injectés.</summary>
        public void ResetForTests()
        {
            // Invalidates callbacks that are still pending, as Conclure does, but without calling
            // any callback.
            generation++;
            EtapeCourante = Etape.Repos;
            Fournisseur = string.Empty;
            NombreDeSondes = 0;
            SondeEnVol = false;
            ProchaineSonde = 0f;
            etat = null;
            jeton = null;
            motDePasse = null;
            MotDePasseEnvoye = false;
            NumeroDeLAppel = 0;
            cessionAcceptee = false;
            questionPrise = false;
            Intention = string.Empty;
            surVerdict = null;
            surEtape = null;
            Horloge = null;
            TransportDuDepart = null;
            TransportDeLaSonde = null;
            TransportDeLaConclusion = null;
        }
    }
}
