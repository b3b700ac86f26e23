using System.Collections;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Branche la consommation de <see cref="ContentUpdateService"/> sur l'écran de
    /// préparation (<see cref="UI2PreparationContenuModal"/>), derrière
    /// <see cref="ContentUpdateFlag"/>.
    ///
    /// Sémantique imposée : ce n'est PAS une porte. La flotte joue pendant la préparation
    /// (SSO/contexts/chat/session), et la partie n'est retenue que parce que le serveur la
    /// refuse sans release visée CHARGÉE (session-en-retard-de-contenu) ou sur une flotte
    /// sans release visée (flotte-sans-release). Donc l'écran s'ouvre tout seul quand
    /// l'état n'est plus pret+installed, et UNIQUEMENT alors : en lot 1 la garde des
    /// parties n'existe pas encore, ouvrir de force dès le boot ajouterait une friction
    /// que le dossier interdit sans justifier le contrat.
    ///
    /// Ce fichier ne contient que la colle service ↔ écran — jamais de vérité produit ni
    /// de décision réseau (ContentUpdateService l'a déjà prise). Lot 0 propre.
    /// </summary>
    public static class UI2PreparationDuContenu
    {
        /// <summary>Émis une fois à l'accroche réelle (assertion NotifierLesConsommateurs).</summary>
        public const string Tag = "UI2_PREPARATION_ACCROCHE";
        /// <summary>
        /// Set once by Accrocher and cleared only by ReinitialiserPourTests, so the Change
        /// subscription is added at most once per run.
        /// </summary>
        static bool accrochee;
        static MonoBehaviour porteur;
        static bool fermetureEnAttente;
        static bool ouvertureRetenue;
        /// <summary>
        /// int.MinValue stands for "nothing painted yet", so the first non-forced Peindre always
        /// goes through whatever revision the service reports.
        /// </summary>
        static int derniereRevision = int.MinValue;

        /// <summary>Émis une fois quand le serveur refuse l'entrée en ligne sur le
        /// contrat (contexte de salon ou session de match).</summary>
        public const string TagRefus = "UI2_CONTENU_ENTREE_REFUSEE";

        /// <summary>Émis quand le backend authentifié refuse pour le CONTENU et qu'une
        /// famille canonique l'explique (liste extensible des parseurs).</summary>
        public const string TagRefusDeContenu = "UI2_CONTENU_REFUS_BACKEND";

        /// <summary>
        /// Le blocage a ete retenu en partie, la meme decision que le lot 0 sur
        /// son propre ecran. Faux si le service est eteint ou s'il ne s'est rien
        /// passe d'inattendu.
        /// </summary>
        public static bool OuvertureRetenue { get { return ouvertureRetenue; } }

        /// <summary>Vrai une fois accrochée — évite le double-abonnement à chaque rendu.</summary>
        public static bool Accrochee { get { return accrochee; } }

        /// <summary>
        /// À appeler depuis MainMenu une fois le flux du lot 0 fini (ses fichiers sont
        /// déjà figés), ou depuis UI2 lui-même selon l'ordre que le lot 0 retient.
        /// Idempotent. No-op flag-off.
        /// </summary>
        public static void Accrocher(MonoBehaviour hote)
        {
            // With the flag off nothing is subscribed or stored, so every later call that checks
            // accrochee stays a no-op too.
            if (!ContentUpdateFlag.Enabled || accrochee)
            {
                return;
            }
            // The flag is set before subscribing and before the first Reagir, so a re-entrant call
            // to Accrocher from inside the paint returns early instead of subscribing twice.
            accrochee = true;
            porteur = hote;
            ContentUpdateService.Change += Reagir;
            Debug.Log("[BBBUI2] " + Tag + " accrochee=1 etat=" + ContentUpdateService.Etat.Etat +
                      " source_drapeau=" + ContentUpdateFlag.Source);
            // The current state is painted right away because Change only fires on later
            // transitions; without this an already-blocked state would never open the screen.
            Reagir(ContentUpdateService.Etat);
        }

        /// <summary>
        /// Branche le boot de contenu sans ouvrir l'ecran. Ce n'est UI2 que
        /// ca regarde : l'hote garde le porteur vivant, et c'est de lui que
        /// decoulent l'accroche a l'UI (l'auto-boot) et la consequence unique
        /// quand une session reseau s'ouvre hors UI. Sans ceci, le boot n'etait
        /// demarre qu'avec l'UI, et les entrees en ligne arrivaient
        /// depot-inconnu sur un adoptant. No-op flag-off et sans porteur.
        /// </summary>
        public static void PoserLePorteurDeBoot(MonoBehaviour hote)
        {
            // Once attached, the host given to Accrocher stays the carrier; a later boot host
            // cannot replace it.
            if (!ContentUpdateFlag.Enabled || accrochee || hote == null)
            {
                return;
            }
            // Pas d'abonnement, pas de Debug.Log a l'accroche : l'ecran suit le
            // service, c'est lui qui dit quand il change. Seul le porteur change.
            porteur = hote;
        }

        public static void RetirerLePorteurDeBoot(MonoBehaviour hote)
        {
            // Only the host that is currently the carrier can clear it, so a stale host being torn
            // down cannot drop a newer one.
            if (hote != null && ReferenceEquals(porteur, hote))
            {
                porteur = null;
            }
        }

        /// <summary>
        /// Relance le contrôle depuis l'écran quand aucun boot n'est en cours. Sans ça,
        /// l'utilisateur n'avait pas d'action possible : seule la reprise automatique
        /// au retour de foreground, qui exige une pause/reprise.
        /// </summary>
        public static void Relancer()
        {
            // The replay coroutine needs a living MonoBehaviour; without a carrier there is
            // nothing to run it on, so the request is logged and dropped.
            if (!ContentUpdateFlag.Enabled || porteur == null)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " relance=refusee raison=" +
                                 (!ContentUpdateFlag.Enabled ? "drapeau-eteint" : "sans-porteur"));
                return;
            }
            Debug.Log("[BBBUI2] " + Tag + " relance=demandee depuis=" + ContentUpdateService.Etat.Etat +
                      " deja_en_cours=" + ContentUpdateBoot.RelanceEnCours);
            // Several calls start several coroutines; overlap is not prevented here, only logged
            // through deja_en_cours.
            porteur.StartCoroutine(Rejouer());
        }

        static IEnumerator Rejouer()
        {
            yield return ContentUpdateBoot.Rejouer();
            Debug.Log("[BBBUI2] " + Tag + " relance=terminee etat=" + ContentUpdateService.Etat.Etat);
            // Forced, because a replay that lands on the same revision must still repaint the
            // screen the user acted on.
            Peindre(ContentUpdateService.Etat, force: true);
        }

        /// <summary>
        /// L'entree dans le salon a ete refusee sur le contrat : on le dit et on
        /// ouvre l'ecran, qui porte la sortie. No-op flag-off.
        /// </summary>
        public static bool EntreeEnLigneRefusee(string site)
        {
            string raison;
            if (!ContentUpdateService.RefuseLEntreeEnLigne(out raison))
            {
                return false;
            }
            // The return value only says whether the screen ended up open; the method reports true
            // as soon as the service refuses, even when no screen could be shown.
            bool ecranOuvert = RejouerLEtat();
            Debug.LogWarning("[BBBUI2] " + TagRefus + " site=" + site + " raison=" + raison +
                             " ecran=" + (ecranOuvert ? "ouvert" : "absent"));
            return true;
        }

        /// <summary>
        /// Recoit le corps d'un refus du backend EXPLICITE pour le contenu :
        /// motif connu, garde forme respectee, contrat reellement expline.
        /// ContentUpdateService prend la sortie UNIQUE (l'etat est peint par la
        /// voie normale, le stamp d'entree est invalide) ; l'ecran s'ouvre ici,
        /// comme pour les autres causes de blocage de contenu. La bascule est
        /// renvoyee pour que l'appelant retire ses propres marques (fenetre au
        /// lancement, gate de manche). Sans effet sur le drapeau : il decide avant.
        /// </summary>
        public static bool SignalerUnRefusDeContenu(string motifBrut, string corpsDuRefus)
        {
            SolvedexCauseDeContenuRefuse cause = SolvedexMotifsDeContenuRefuse.Classer(motifBrut);
            // A reason that matches no content family is left for the caller to handle as an
            // ordinary refusal.
            if (cause == SolvedexCauseDeContenuRefuse.Aucune)
            {
                return false;
            }
            string code = CodeDuRefusDeContenu(cause);
            string attendue = SolvedexMotifsDeContenuRefuse.LireLaReleaseAttendue(corpsDuRefus);
            // The service is told first, so the forced repaint on the next line reads the state it
            // has just set.
            bool bascule = ContentUpdateService.RefuserLEntreePourContenu(code, attendue);
            bool ecranOuvert = RejouerLEtat();
            Debug.LogWarning("[BBBUI2] " + TagRefusDeContenu + " motif=" + motifBrut + " cause=" + cause +
                             " code=" + code + " attendue=" + (attendue ?? "(absente)") +
                             " jouee=" + (ContentUpdateSession.ReleaseADeclarer ?? "(aucune)") +
                             " bascule=" + bascule + " ecran=" + (ecranOuvert ? "ouvert" : "absent") +
                             " phrase=" + UI2PreparationContenuModal.FamilleDuCode(code));
            // True if either the service switched or the screen is showing, meaning the caller
            // should withdraw its own markers.
            return bascule || ecranOuvert;
        }

        public static string CodeDuRefusDeContenu(SolvedexCauseDeContenuRefuse cause)
        {
            switch (cause)
            {
                case SolvedexCauseDeContenuRefuse.ReleaseVisee:
                    return "release-refusee-par-le-backend";
                case SolvedexCauseDeContenuRefuse.RejoueAuContrat:
                    return "session-en-retard-de-contenu";
                case SolvedexCauseDeContenuRefuse.FlotteSansRelease:
                    return "flotte-sans-release";
                // Aucune and any unmapped cause give null, which is passed on to
                // RefuserLEntreePourContenu and FamilleDuCode as it is.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Repeint l'état courant sans attendre un changement, puis dit si l'écran
        /// est ouvert. flag-off et non accrochée : false, aucun effet.
        /// </summary>
        public static bool RejouerLEtat()
        {
            // Without accrochee no paint has ever run, so opening from here would go around the
            // match hold and revision tracking.
            if (!ContentUpdateFlag.Enabled || !accrochee)
            {
                return false;
            }
            Peindre(ContentUpdateService.Etat, force: true);
            var ecran = UI2Menus.Get("UI2PreparationContenuModal") as UI2PreparationContenuModal;
            return ecran != null && UI2Menus.IsScreenOpen(ecran);
        }

        static void Reagir(EtatDeLaPreparation etat)
        {
            Peindre(etat, force: false);
        }

        /// <summary>
        /// <paramref name="force"/> quand l'appelant demande une action explicite :
        /// l'état est repeint même si sa révision n'a pas changé.
        /// </summary>
        static void Peindre(EtatDeLaPreparation etat, bool force)
        {
            if (etat == null)
            {
                return;
            }
            // The service can fire Change without a new revision; skipping equal revisions keeps
            // the screen from being repainted or reopened twice.
            if (!force && etat.Revision == derniereRevision)
            {
                return;
            }
            // The revision is recorded before any early return, so a state handed to lot 0 or held
            // back during a match is not replayed by the next same-revision Change.
            derniereRevision = etat.Revision;

            if (etat.Etat == EtatDeMiseAJourDeContenu.CoquillePerimee)
            {
                // Chemin pris par ce lot : interdit d'afficher un succès ou de
                // fabriquer ici un deuxième parcours de migration.
                RenvoyerAuLot0();
                return;
            }

            // An Inactif state during a boot replay means a check is running, so the screen stays
            // up instead of flickering shut until the result arrives.
            bool relanceEnCoursDepuisLeBoot = etat.Etat == EtatDeMiseAJourDeContenu.Inactif && ContentUpdateBoot.RelanceEnCours;
            if (etat.Etat == EtatDeMiseAJourDeContenu.Pret || (etat.Etat == EtatDeMiseAJourDeContenu.Inactif && !relanceEnCoursDepuisLeBoot))
            {
                // A close clears any held-back opening, so a state that became Pret during the
                // match does not open the screen afterwards.
                ouvertureRetenue = false;
                Fermer();
                return;
            }

            var ecran = Ecran();
            if (ecran == null)
            {
                return;
            }
            if (!UI2Menus.IsScreenOpen(ecran))
            {
                // Only a screen that is not yet open is held back; a screen already open keeps
                // being painted during a match.
                if (UI2MiseAJour.FenetresRetenuesEnPartie)
                {
                    // Une partie est en cours : l'état peint reste exact, mais
                    // l'écran ne se déroule pas par-dessus la partie.
                    if (!ouvertureRetenue)
                    {
                        Debug.Log("[BBBUI2] " + Tag + " ecran=retenu phase=" + NetworkMenuSessionRuntime.Phase +
                                  " etat=" + etat.Etat + " consequence=ouvert-au-premier-instantane-apres-la-partie");
                    }
                    // Set on every held-back paint but logged only once, so repeated Changes
                    // during a match do not flood the log.
                    ouvertureRetenue = true;
                    return;
                }
                ouvertureRetenue = false;
                // A failed open returns before painting, and ouvertureRetenue is already false, so
                // only a later Change or an explicit replay retries.
                if (!UI2Menus.OpenModal("UI2PreparationContenuModal"))
                {
                    // Relâché à dessein : le prochain changement réessaiera.
                    Debug.LogWarning("[BBBUI2] " + Tag + " ouverture=refusee etat=" + etat.Etat +
                                     " consequence=reessai-au-prochain-changement");
                    return;
                }
                Debug.Log("[BBBUI2] " + Tag + " ecran=ouvert etat=" + etat.Etat +
                          " release_visee=" + (etat.ReleaseVisee ?? "(aucune)") +
                          " release_installee=" + (etat.ReleaseInstallee ?? "(aucune)"));
            }
            // Reached both right after opening and when the screen was already open, so every new
            // revision updates the screen in place.
            ecran.Peindre(etat);

            if (etat.Etat == EtatDeMiseAJourDeContenu.Echec ||
                etat.Etat == EtatDeMiseAJourDeContenu.ServiceIndisponible)
            {
                // La phrase est produite par l'écran (UI2PreparationContenuModal.FamilleDuCode) :
                // ici on ne fait que le dire.
                Debug.LogWarning("[BBBUI2] " + Tag + " echec=" + (etat.Echec ?? "(nul)") +
                                 " fichier=" + (etat.FichierRefuse ?? "(aucun)") +
                                 " retentable=" + etat.Retentable +
                                 " a_liberer=" + etat.OctetsALiberer +
                                 " phrase=" + UI2PreparationContenuModal.FamilleDuCode(etat.Echec));
            }
        }

        static void RenvoyerAuLot0()
        {
            // This screen is closed first so the two overlays never stack.
            Fermer();
            // Le chemin reste attribué au lot 0 : sans blocage posé, il ouvrira
            // son écran à la pose du blocage.
            if (!UI2MiseAJour.BlocageEnCours)
            {
                Debug.Log("[BBBUI2] " + Tag + " coquille=perimee blocage=absent consequence=lot0-ouvrira-a-la-pose-du-blocage");
                return;
            }
            // The return value only feeds the log; whether lot 0 actually opens its screen is up
            // to UI2MiseAJour.
            bool ecranLot0Ouvert = UI2MiseAJour.RejouerLeBlocage();
            Debug.LogWarning("[BBBUI2] " + Tag + " coquille=perimee cause=" +
                             UI2MiseAJour.DecisionDuBlocage.Cause +
                             " ecran_lot0=" + (ecranLot0Ouvert ? "ouvert" : "absent"));
        }

        /// <summary>
        /// Ferme seulement si l'écran est au SOMMET de la pile. Si l'écran est enfoui
        /// sous une autre page parce que l'utilisateur a déjà navigué, CloseTop
        /// fermerait la page — pas l'overlay promis : la fermeture est alors différée
        /// jusqu'au retour de l'écran au sommet.
        /// </summary>
        static void Fermer()
        {
            var ecran = Ecran();
            if (ecran == null || !UI2Menus.IsScreenOpen(ecran))
            {
                return;
            }
            // CloseTop only closes the top screen, so closing while another page sits above would
            // close the wrong page.
            if (UI2Menus.SommetOuvert() != ecran)
            {
                // fermetureEnAttente ensures at most one waiting coroutine; without a carrier the
                // close is dropped until the next paint.
                if (!fermetureEnAttente && porteur != null)
                {
                    fermetureEnAttente = true;
                    Debug.Log("[BBBUI2] " + Tag + " fermeture=differee raison=pas-au-sommet");
                    porteur.StartCoroutine(FermerDesQueLeSommetRevient(ecran));
                }
                return;
            }
            Debug.Log("[BBBUI2] " + Tag + " ecran=ferme etat=" + ContentUpdateService.Etat.Etat);
            UI2Menus.CloseTop();
        }

        /// <summary>
        /// Observe seulement la pile des écrans, pas l'état du contenu, puis relit
        /// l'état une fois l'écran revenu au sommet avant de le fermer.
        /// </summary>
        static IEnumerator FermerDesQueLeSommetRevient(UI2PreparationContenuModal ecran)
        {
            while (UI2Menus.IsScreenOpen(ecran) && UI2Menus.SommetOuvert() != ecran)
            {
                yield return null;
            }
            // Cleared before the checks below, so a later Fermer can start a new wait even if this
            // one ends without closing.
            fermetureEnAttente = false;
            // The screen may have been closed elsewhere, or the wait may have ended on the first
            // condition; both cases stop here.
            if (!UI2Menus.IsScreenOpen(ecran) || UI2Menus.SommetOuvert() != ecran)
            {
                yield break;
            }
            var etat = ContentUpdateService.Etat.Etat;
            // The state is read again, since it may have become blocking during the wait; the
            // screen then stays open.
            if (etat != EtatDeMiseAJourDeContenu.Pret && etat != EtatDeMiseAJourDeContenu.Inactif)
            {
                yield break;
            }
            Debug.Log("[BBBUI2] " + Tag + " ecran=ferme etat=" + etat + " apres=attente-de-sommet");
            UI2Menus.CloseTop();
        }

        static UI2PreparationContenuModal Ecran()
        {
            var ecran = UI2Menus.Get("UI2PreparationContenuModal") as UI2PreparationContenuModal;
            if (ecran == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_PREPARATION_CONTENU_ABSENT demandeur=UI2PreparationContenuModal" +
                                 " connus=" + UI2Menus.Count + " consequence=preparation-invisible");
            }
            return ecran;
        }

        /// <summary>
        /// Ouvre l'écran si une partie a retenu l'ouverture et qu'aucune n'est plus en
        /// cours. L'état est relu tel quel à la première pose hors partie.
        /// Aucun effet flag-off ni sans décision en attente.
        /// </summary>
        public static bool RejouerSiRetenue()
        {
            // While a match is still holding windows the flag is kept, so the next call made
            // outside a match still opens the screen.
            if (!ouvertureRetenue || UI2MiseAJour.FenetresRetenuesEnPartie)
            {
                return false;
            }
            // Cleared before the replay, because Peindre sets it again if it holds the opening
            // back once more.
            ouvertureRetenue = false;
            return RejouerLEtat();
        }

        /// <summary>
        /// Tests Edit Mode uniquement : accrochages accumulés entre fixtures
        /// renverraient plusieurs fois au lot 0 et feraient échouer les preuves
        /// de non-double-rendu sans vrai défaut produit.
        /// </summary>
        public static void ReinitialiserPourTests()
        {
            if (accrochee)
            {
                // Unsubscribed only when attached, which keeps it matched with the single += in
                // Accrocher.
                ContentUpdateService.Change -= Reagir;
            }
            accrochee = false;
            porteur = null;
            fermetureEnAttente = false;
            ouvertureRetenue = false;
            derniereRevision = int.MinValue;
        }
    }
}
