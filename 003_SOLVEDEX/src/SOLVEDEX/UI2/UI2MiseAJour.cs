using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'état durable de la porte de mise à jour UI2 : la politique reçue du serveur,
    /// le blocage, la disponibilité servie une fois, la journalisation.
    /// Les décisions sont de SOLVEDEX.Online ; ce fichier-ci montre ou non l'écran.
    /// </summary>
    public static class UI2MiseAJour
    {
        public const string Tag = "UI2_MISE_A_JOUR";

        public const string RaisonProtocole = "maj_protocole";
        public const string RaisonContenu = "maj_contenu";
        public const string RaisonCoquille = "maj_coquille";
        public const string RaisonDisponible = "maj_disponible";
        public const string RaisonPartieInjouable = "maj_partie_injouable";

        public const string TermeTitreRefus = "ui2_alerte_titre_refus";
        public const string TermeMessagePartieInjouable = "ui2_maj_partie_injouable";

        private static SOLVEDEX.Online.SolvedexPolitiqueDeCoquille politique = SOLVEDEX.Online.SolvedexPolitiqueDeCoquille.NonRecue();

        // Vrai : la « disponible » a déjà paru — elle n'est servie qu'une fois par exécution.
        private static bool disponibleDejaMontree;

        /// <summary>Vrai tant qu'un blocage est en vigueur : la file est refusée, le suivi coupé.</summary>
        private static bool blocageDurable;
        /// <summary>Le motif du blocage en vigueur — pour le rejouer au sommet des menus.</summary>
        private static SOLVEDEX.Online.SolvedexDecisionDeMiseAJour decisionDuBlocage;

        /// <summary>
        /// Vrai pendant une phase de partie ou un échauffement local : les écrans de mise à jour
        /// sont alors retenus jusqu'au retour aux menus.
        /// </summary>
        public static bool FenetresRetenuesEnPartie
        {
            get
            {
                // A local warm-up holds screens just like a match phase.
                return EstUnePhaseDePartie(NetworkMenuSessionRuntime.Phase)
                       || SOLVEDEX.Echauffement.EchauffementLocal.EnCours;
            }
        }

        public static bool EstUnePhaseDePartie(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            // Reconnecting counts as in a match, so screens stay held until the session is back in
            // the menus.
            return phase == NetworkMenuSessionRuntime.SessionPhase.MatchStarting
                   || phase == NetworkMenuSessionRuntime.SessionPhase.Playing
                   || phase == NetworkMenuSessionRuntime.SessionPhase.Reconnecting;
        }

        /// <summary>
        /// La « disponible » repérée alors que l'écran ne pouvait pas l'ouvrir : on l'a retenue
        /// pour la montrer plus tard.
        /// </summary>
        private static bool disponibiliteRetenue;
        private static SOLVEDEX.Online.SolvedexDecisionDeMiseAJour decisionDisponibleRetenue;
        private static bool blocageRetenuJournalise;

        public static bool BlocageEnCours { get { return blocageDurable; } }
        public static SOLVEDEX.Online.SolvedexDecisionDeMiseAJour DecisionDuBlocage { get { return decisionDuBlocage; } }

        /// <summary>Vrai quand une « disponible » attend d'être montrée.</summary>
        public static bool DisponibiliteRetenue { get { return disponibiliteRetenue; } }

        /// <summary>
        /// Vrai tant que l'entrée dans les menus est attendue : l'écran d'un blocage ou d'une
        /// « disponible » est alors retenu et ouvert juste après l'entrée.
        /// </summary>
        private static bool entreeDesMenusAttendue;

        /// <summary>Marque posée une fois pour la tentative ; un état par exécution, pas un compteur.</summary>
        private static bool retenueAvantLEntreeJournalisee;

        public static bool FenetresRetenuesAvantLEntree { get { return entreeDesMenusAttendue; } }

        /// <summary>Commence l'attente de l'entrée dans les menus.</summary>
        public static void AttendreLEntreeDesMenus()
        {
            entreeDesMenusAttendue = true;
            // Restarting the wait re-arms the single pre-menu log.
            retenueAvantLEntreeJournalisee = false;
        }

        /// <summary>Cesse d'attendre l'entrée dans les menus, sans rien rejouer.</summary>
        public static void OublierLEntreeDesMenusPourLesBancs()
        {
            entreeDesMenusAttendue = false;
            retenueAvantLEntreeJournalisee = false;
        }

        /// <summary>
        /// L'issue du démarrage maintenant connue : les écrans retenus avant l'entrée des menus
        /// s'ouvrent tout de suite, au sommet.
        /// </summary>
        public static void EntreeDesMenusFaite(string issue)
        {
            // Only these two outcomes report a successful start-up.
            if (issue == "entree-poussee" || issue == "entree-deja-ouverte")
            {
                SolvedexMiseAJourMac.SuccesDuDemarrage("ecran-titre");
            }

            // The start-up success call above runs even when no entry was being awaited; only the
            // replays below depend on the wait.
            if (!entreeDesMenusAttendue)
            {
                return;
            }

            entreeDesMenusAttendue = false;
            retenueAvantLEntreeJournalisee = false;

            // Le blocage d'abord : s'il est en vigueur, la disponible retenue est abandonnée.
            bool blocageEnAttente = blocageDurable;
            bool disponibleEnAttente = disponibiliteRetenue;
            // The block is replayed before the held invitation, so a block in force makes
            // RejouerLaDisponibiliteRetenue drop the invitation instead of opening it.
            bool ouvert = RejouerLeBlocage();
            ouvert |= RejouerLaDisponibiliteRetenue();
            // The automatic-update result notice is replayed on every completed entry, after both
            // update screens.
            bool avisDeResultatOuvert = UI2MiseAJourAutomatique.RejouerLAvisDeResultat();

            // Tracé même vide : le journal dit l'ordre réel, et l'issue des deux verrous.
            Debug.Log("[BBBUI2] " + Tag + " entree=faite issue=" + issue
                      + " blocage=" + (blocageEnAttente ? 1 : 0)
                      + " invitation_retenue=" + (disponibleEnAttente ? 1 : 0)
                      + " ecran=" + (ouvert ? "au-sommet" : "aucun")
                      + " avis_de_l_echange=" + (avisDeResultatOuvert ? "au-sommet" : "aucun"));
        }

        private static void JournaliserLaRetenueAvantLEntree(string source, SOLVEDEX.Online.SolvedexCauseDeMiseAJour cause)
        {
            // One log per wait for menu entry, whichever screen triggers it first.
            if (retenueAvantLEntreeJournalisee)
            {
                return;
            }

            retenueAvantLEntreeJournalisee = true;
            Debug.Log("[BBBUI2] " + Tag + " source=" + source + " ecran=retenu-avant-l-entree cause=" + cause
                      + " consequence=ouvert-au-sommet-juste-apres-l-entree-des-menus");
        }

        /// <summary>La coquille embarquée — Application.version.</summary>
        public static string CoquilleEmbarquee { get { return Application.version; } }

        /// <summary>La politique reçue (non recue si aucune lecture n'a abouti).</summary>
        public static SOLVEDEX.Online.SolvedexPolitiqueDeCoquille Politique { get { return politique; } }

        /// <summary>
        /// Stocke une lecture parsée et applique le blocage au-boot. Sur un verdict non bloquant
        /// (à jour ou disponible), un blocage en vigueur est levé.
        /// </summary>
        public static SOLVEDEX.Online.SolvedexDecisionDeMiseAJour PoserLaPolitique(string corps)
        {
            SOLVEDEX.Online.SolvedexPolitiqueDeCoquille lue = SOLVEDEX.Online.SolvedexLecteurDePolitiqueDeCoquille.Lire(corps);

            // Une lecture RATÉE ne remplace pas une politique déjà reçue.
            if (!lue.Recue && politique.Recue)
            {
                derniereLectureRatee = true;
                SOLVEDEX.Online.SolvedexDecisionDeMiseAJour gardee = Evaluer(lue);
                Debug.Log("[BBBUI2] " + Tag + " source=politique lecture=ratee consequence=politique-recue-gardee"
                          + " protocole_actif=" + politique.ProtocoleActif
                          + " lien=" + (string.IsNullOrEmpty(politique.LienDeTelechargement) ? "(aucun)" : "servi"));
                return gardee;
            }

            politique = lue;
            derniereLectureRatee = false;

            SOLVEDEX.Online.SolvedexDecisionDeMiseAJour decision = EvaluerAuBoot();
            // A blocking verdict sets the block; only an up-to-date or available verdict lifts it.
            // Any other non-blocking verdict leaves an existing block in place.
            if (decision.Bloque)
            {
                PoserLeBlocage(decision, "politique");
            }
            else if (decision.Verdict == SOLVEDEX.Online.SolvedexVerdictDeMiseAJour.AJour
                     || decision.Verdict == SOLVEDEX.Online.SolvedexVerdictDeMiseAJour.Disponible)
            {
                LeverLeBlocage("politique-non-bloquante");
            }

            Debug.Log("[BBBUI2] " + Tag + " source=politique verdict=" + decision.Verdict + " cause=" + decision.Cause
                      + " protocole_actif=" + politique.ProtocoleActif
                      + " protocole_embarque=" + 35
                      + " coquille=" + CoquilleEmbarquee
                      + " lien=" + (string.IsNullOrEmpty(decision.Lien) ? "(aucun)" : "servi"));
            return decision;
        }

        /// <summary>
        /// L'oubli complet, pour repartir propre : ces statiques survivent aux scènes.
        /// </summary>
        public static void Oublier()
        {
            politique = SOLVEDEX.Online.SolvedexPolitiqueDeCoquille.NonRecue();
            blocageDurable = false;
            decisionDuBlocage = default;
            disponibleDejaMontree = false;
            disponibiliteRetenue = false;
            decisionDisponibleRetenue = default;
            blocageRetenuJournalise = false;
            derniereLectureRatee = false;
        }

        /// <summary>
        /// Montre (ou non) la « mise à jour disponible » du verdict — jamais deux fois, jamais en
        /// partie. Un blocage l'emporte toujours.
        /// </summary>
        public static bool MontrerLaDisponibiliteUneFois(SOLVEDEX.Online.SolvedexDecisionDeMiseAJour decision)
        {
            if (decision.Bloque || decision.Verdict != SOLVEDEX.Online.SolvedexVerdictDeMiseAJour.Disponible
                || disponibleDejaMontree)
            {
                return false;
            }

            // En partie : retenue jusqu'au retour aux menus.
            if (FenetresRetenuesEnPartie)
            {
                // Logged only on the first hold; later calls overwrite the held decision silently,
                // so the most recent one is replayed.
                if (!disponibiliteRetenue)
                {
                    Debug.Log("[BBBUI2] " + Tag + " source=disponible ecran=retenu phase="
                              + NetworkMenuSessionRuntime.Phase
                              + " cause=" + decision.Cause
                              + " consequence=montree-au-premier-instantane-apres-la-partie");
                }
                disponibiliteRetenue = true;
                decisionDisponibleRetenue = decision;
                return false;
            }

            // Avant l'entrée des menus : retenue jusqu'à EntreeDesMenusFaite.
            if (FenetresRetenuesAvantLEntree)
            {
                JournaliserLaRetenueAvantLEntree("disponible", decision.Cause);
                disponibiliteRetenue = true;
                decisionDisponibleRetenue = decision;
                return false;
            }

            // If the modal cannot open, nothing is held: the invitation is retried only when a
            // later read calls this again.
            if (!UI2MiseAJourModal.Ouvrir(decision))
            {
                Debug.Log("[BBBUI2] " + Tag + " source=disponible ecran=absent "
                          + "consequence=reessai-a-la-prochaine-lecture");
                return false;
            }

            // L'écran ouvert mais pas au sommet et visible : la disponible reste retenue
            // et sera rejouée au prochain instantané.
            if (!UI2MiseAJourModal.EstAuSommetEtVisible())
            {
                if (!disponibiliteRetenue)
                {
                    Debug.Log("[BBBUI2] " + Tag + " source=disponible ecran=pas-au-sommet cause=" + decision.Cause
                              + " consequence=rejouee-au-prochain-instantane");
                }
                disponibiliteRetenue = true;
                decisionDisponibleRetenue = decision;
                return false;
            }

            // Only here, when the modal is on top and visible, is the invitation marked as shown
            // for the rest of the run.
            disponibleDejaMontree = true;
            disponibiliteRetenue = false;
            decisionDisponibleRetenue = default;
            Debug.Log("[BBBUI2] " + Tag + " source=disponible ecran=ouvert cause=" + decision.Cause
                      + " version=" + (string.IsNullOrEmpty(decision.VersionProposee) ? "(tue)" : decision.VersionProposee));
            return true;
        }

        /// <summary>
        /// Ouvre la « disponible » retenue dès que rien ne la retient plus.
        /// Un blocage tombé entre-temps l'emporte et la « disponible » est abandonnée.
        /// </summary>
        public static bool RejouerLaDisponibiliteRetenue()
        {
            // While a match or pre-menu hold applies, the held invitation is kept untouched for a
            // later replay.
            if (!disponibiliteRetenue || FenetresRetenuesEnPartie || FenetresRetenuesAvantLEntree)
            {
                return false;
            }

            // A block in force, or an invitation already shown, discards the held one for good.
            if (blocageDurable || disponibleDejaMontree)
            {
                disponibiliteRetenue = false;
                decisionDisponibleRetenue = default;
                return false;
            }

            return MontrerLaDisponibiliteUneFois(decisionDisponibleRetenue);
        }

        /// <summary>
        /// Garde une décision de blocage : file refusée, suivi coupé.
        /// </summary>
        private static void PoserLeBlocage(SOLVEDEX.Online.SolvedexDecisionDeMiseAJour decision, string source)
        {
            // The stored decision is always replaced so the newest reason is the one replayed, but
            // the warning is logged only when the block first goes on.
            decisionDuBlocage = decision;
            if (blocageDurable)
            {
                return;
            }

            blocageDurable = true;
            Debug.LogWarning("[BBBUI2] " + Tag + " blocage=pose source=" + source + " cause=" + decision.Cause
                             + " consequence=file-refusee-et-suivi-coupe");
        }

        private static void LeverLeBlocage(string cause)
        {
            if (!blocageDurable)
            {
                return;
            }

            blocageDurable = false;
            decisionDuBlocage = default;
            Debug.Log("[BBBUI2] " + Tag + " blocage=leve cause=" + cause);
        }

        /// <summary>Rejoue l'écran du blocage en vigueur, sauf en partie ou avant l'entrée des menus.</summary>
        public static bool RejouerLeBlocage()
        {
            if (!blocageDurable)
            {
                return false;
            }

            // Une partie en cours : l'écran attend le retour aux menus.
            if (FenetresRetenuesEnPartie)
            {
                // Logged once per hold; the flag is cleared below as soon as no match holds the
                // screen, so the next match hold logs again.
                if (!blocageRetenuJournalise)
                {
                    blocageRetenuJournalise = true;
                    Debug.LogWarning("[BBBUI2] " + Tag + " blocage=retenu phase=" + NetworkMenuSessionRuntime.Phase
                                     + " cause=" + decisionDuBlocage.Cause
                                     + " consequence=ecran-ouvert-au-premier-instantane-apres-la-partie");
                }
                return false;
            }

            blocageRetenuJournalise = false;

            // Avant l'entrée des menus : EntreeDesMenusFaite rejouera le blocage.
            if (FenetresRetenuesAvantLEntree)
            {
                // Pre-menu holds share a single log flag with the invitation, reset by
                // AttendreLEntreeDesMenus and by the entry itself.
                JournaliserLaRetenueAvantLEntree("blocage", decisionDuBlocage.Cause);
                return false;
            }

            return UI2MiseAJourModal.Ouvrir(decisionDuBlocage);
        }

        private static bool derniereLectureRatee;

        /// <summary>Verdict au démarrage : la politique reçue, ou non recue après une lecture ratée.</summary>
        public static SOLVEDEX.Online.SolvedexDecisionDeMiseAJour EvaluerAuBoot()
        {
            // After a failed read the verdict uses an empty policy, not the stored one, so a boot
            // check never rests on a policy the last fetch could not confirm.
            return Evaluer(derniereLectureRatee ? SOLVEDEX.Online.SolvedexPolitiqueDeCoquille.NonRecue() : politique);
        }

        private static SOLVEDEX.Online.SolvedexDecisionDeMiseAJour Evaluer(SOLVEDEX.Online.SolvedexPolitiqueDeCoquille politiqueEvaluee)
        {
            return SOLVEDEX.Online.SolvedexPorteDeMiseAJour.Evaluer(
                politiqueEvaluee, 35, CoquilleEmbarquee);
        }

        /// <summary>
        /// Un refus du bord des files — stocké, puis montré sauf en partie ou avant l'entrée des menus.
        /// </summary>
        public static bool SignalerUnRefus(string motifBrut)
        {
            // -1 means the server gave no expected protocol; the log prints it as "(absent)".
            return SignalerUnRefus(motifBrut, -1);
        }

        /// <summary>
        /// La même porte, verdict résolu contre le protocole que le serveur attend quand il le dit.
        /// </summary>
        public static bool SignalerUnRefus(string motifBrut, int protocoleAttendu)
        {
            SOLVEDEX.Online.SolvedexDecisionDeMiseAJour decision = SOLVEDEX.Online.SolvedexPorteDeMiseAJour.EvaluerUnRefus(
                motifBrut, politique, protocoleAttendu, 35);

            // Partie injouable : une alerte simple, sans blocage.
            if (decision.PartieInjouable)
            {
                bool annoncee = UI2AlertModal.Annoncer(
                    TermeTitreRefus,
                    TermeMessagePartieInjouable,
                    RaisonPartieInjouable);
                Debug.Log("[BBBUI2] " + Tag + " source=refus motif=" + motifBrut + " cause=" + decision.Cause
                          + " attendu=" + (protocoleAttendu == -1 ? "(absent)" : protocoleAttendu.ToString())
                          + " notre=" + 35
                          + " annonce=" + (annoncee ? "ouverte" : "absente")
                          + " consequence=partie-injouable-sans-blocage");
                return annoncee;
            }

            // A refusal that neither blocks nor marks the match unplayable has no effect here.
            if (!decision.Bloque)
            {
                return false;
            }

            // The block is set before the screen is considered, so matchmaking stays refused even
            // when the screen is held or cannot open.
            PoserLeBlocage(decision, "refus:" + (string.IsNullOrEmpty(motifBrut) ? "-" : motifBrut));

            bool enPartie = FenetresRetenuesEnPartie;
            // Only one hold reason is reported: a match hold takes precedence over the pre-menu
            // hold.
            bool retenueAvantLEntree = !enPartie && FenetresRetenuesAvantLEntree;
            // The modal is attempted only when nothing holds it; a false return here still leaves
            // the block in force.
            bool ouverte = !enPartie && !retenueAvantLEntree && UI2MiseAJourModal.Ouvrir(decision);
            Debug.LogWarning("[BBBUI2] " + Tag + " source=refus motif=" + motifBrut + " cause=" + decision.Cause
                             + " ecran=" + (ouverte ? "ouvert"
                                : enPartie ? "retenu-en-partie"
                                : retenueAvantLEntree ? "retenu-avant-l-entree" : "absent"));
            return ouverte;
        }

        public static string CodeDeRaison(SOLVEDEX.Online.SolvedexCauseDeMiseAJour cause)
        {
            switch (cause)
            {
                case SOLVEDEX.Online.SolvedexCauseDeMiseAJour.Content: return RaisonContenu;
                case SOLVEDEX.Online.SolvedexCauseDeMiseAJour.Coquille: return RaisonCoquille;
                case SOLVEDEX.Online.SolvedexCauseDeMiseAJour.Disponible: return RaisonDisponible;
                case SOLVEDEX.Online.SolvedexCauseDeMiseAJour.PartieInjouable: return RaisonPartieInjouable;
                // Both unplayable causes share one reason code.
                case SOLVEDEX.Online.SolvedexCauseDeMiseAJour.PartieInjouableContenu: return RaisonPartieInjouable;
                // Every cause not listed, protocol included, maps to the protocol reason.
                default: return RaisonProtocole;
            }
        }
    }
}
