using System;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Etat du matchmaking COTE INTERFACE. Aucune autorité : le SERVEUR fait le
    /// matchmaking du vrai multijoueur et dit où en est chaque joueur, le CLIENT
    /// ne fait qu'afficher ce qu'il sert. Le jeton SOLVEDEX_UI2_ETAT permet de forcer
    /// un état pour les captures ; il n'est lu que derrière
    /// UI2Dev.ReadGuardedEnvironmentVariable.
    ///
    ///   Inactif     — on n'a rien demandé.
    ///
    ///   Recherche   — on a DEMANDÉ un match et rien n'a encore été refusé.
    ///
    ///   MatchTrouve — le serveur a servi le ready-check : CHAQUE joueur confirme
    ///                 ou refuse. La durée du décompte est SERVIE.
    ///
    ///   Demarrage, Reconnexion, MatchPret — servis eux aussi par le serveur.
    ///
    /// Le temps d'attente reste SCREEN-ONLY : il ne pilote la difficulté d'aucun
    /// palier ni d'aucun bot.
    /// </summary>
    public static class UI2Matchmaking
    {
        public enum Etat { Inactif, Recherche, MatchTrouve, Demarrage, Reconnexion, MatchPret }
        public enum TypeDeFile { Casual, Classee }

        public const int SiegesDeLaFile = 6;
        public const float SecondesDuReadyCheck = 12f;
        public const string EnvironmentVariable = "SOLVEDEX_UI2_ETAT";
        public const string ForceTag = "UI2_MATCHMAKING_FORCE";
        public const string TransitionTag = "UI2_MATCHMAKING";
        public const string RaisonAnnulee = "mm_cancelled";
        public const string RaisonRefusJoueur = "mm_declined";
        public const string RaisonExpiree = "mm_ready_check_expired";
        public const string RaisonPairAbsent = "mm_peer_timeout";
        public const string RaisonPartieEnCours = "match_in_progress";
        public const string CapaciteFileCasual = "casual_queue";
        public const string RaisonConnexionEnAttente = "queue_connexion_v36";
        public const string RaisonConnexionEchouee = "queue_connexion_echouee";
        public const string RaisonPartieTermineeSansToi = "queue_partie_terminee_sans_toi";
        public const int ImageInconnue = -1;

        private static string modeActif = string.Empty;
        private static TypeDeFile typeDeFileActif = TypeDeFile.Casual;
        private static string searchStartedAt = string.Empty;
        private static string derniereFileJouee = string.Empty;
        private static string derniereRaison = string.Empty;

        private static bool assemblage;
        private static bool droitsServis;
        private static bool peutAnnulerServi;
        private static bool annulationDemandee;
        private static bool serveursPleins;

        private static Etat courant;
        private static float secondesDeRecherche;
        private static float secondesRestantes;
        private static int acceptations;
        private static bool jAiAccepte;
        private static bool horlogeGelee;
        private static bool forcageResolu;
        private static int derniereAttente;

        /// Prédicat branché par le JEU : vrai quand il occupe encore le poste.
        public static Func<bool> EngagementDeJeuEnCours;

        /// Appelée quand une vraie recherche quitte la file.
        public static Action NettoyageDeLaFile;

        /// Vrai en Recherche quand le serveur signale qu'aucun serveur de jeu n'est libre.
        public static bool ServeursPleins
        {
            get
            {
                ResoudreLeForcageUneFois();
                // True only in Recherche. A full-servers flag left over in another state is not
                // shown.
                return courant == Etat.Recherche && serveursPleins;
            }
        }

        /// Vrai tant qu'une demande de match est en cours côté interface.
        public static bool IntentionActive => courant == Etat.Recherche || courant == Etat.MatchTrouve || courant == Etat.Demarrage || courant == Etat.MatchPret;

        /// Le mode de la file en cours ; hors demande, le mode choisi dans la
        /// session, sinon "ffa".
        public static string ModeActif
        {
            get
            {
                // Outside an active intent, a stale modeActif is ignored and the session's choice
                // is shown, or "ffa" when none is chosen.
                if (!IntentionActive || string.IsNullOrEmpty(modeActif))
                {
                    return string.IsNullOrEmpty(UI2Session.ModeSelectionne) ? "ffa" : UI2Session.ModeSelectionne;
                }
                return modeActif;
            }
        }

        public static string SearchStartedAt => searchStartedAt;
        public static TypeDeFile TypeDeFileActif => IntentionActive ? typeDeFileActif : TypeDeFile.Casual;
        public static bool FileClassee => TypeDeFileActif == TypeDeFile.Classee;
        public static string LibelleDeLaFileCourante(string repli) => UI2ModesScreen.LibelleDeLaFile(TypeDeFileActif, ModeActif, repli);

        /// Le mode de la DERNIÈRE PARTIE RÉELLE jouée dans cette session, posé
        /// seulement pour une partie attestée, sinon `Rejouer` pointerait une
        /// partie qui n'a jamais eu lieu.
        public static string DerniereFileJouee => derniereFileJouee;

        /// La nature (classée ou non) du dernier match attesté. Sans elle,
        /// «Rejouer» sur une classée ouvrirait une file casual.
        private static bool derniereFileJoueeClassee = false;
        public static bool DerniereFileJoueeClassee => derniereFileJoueeClassee;

        public static void NoterLaPartieAttestee(bool appariee, string mode)
        {
            // Only a matched game in a casual queue mode is recorded. Anything else empties the
            // replay target.
            derniereFileJouee = appariee && UI2ModesScreen.EstFileCasual(mode) ? mode : string.Empty;
            // Outside an active intent TypeDeFileActif reports Casual, so ranked is recorded only
            // while the ranked intent is still active.
            derniereFileJoueeClassee = derniereFileJouee.Length > 0 && FileClassee;
        }

        /// Rejouer n'est proposé que pour une file disponible de la même nature,
        /// et, en escouade, seulement au meneur.
        public static bool PeutRejouer
        {
            get
            {
                string mode = derniereFileJouee;
                bool classee = derniereFileJoueeClassee;
                // Replay needs a recorded mode and an open capability for the same queue type that
                // was played.
                if (!UI2ModesScreen.EstFileCasual(mode) || !UI2Capabilities.IsAvailable(UI2ModesScreen.CapaciteDeLaFile(classee ? TypeDeFile.Classee : TypeDeFile.Casual, mode)))
                {
                    return false;
                }
                // A solo player or a one-member party may always replay. A larger party may replay
                // only from its leader.
                return UI2Escouade.Party == null || UI2Escouade.Membres.Count <= 1 || UI2Escouade.EstMeneur;
            }
        }

        /// True pendant la PHASE D'ASSEMBLAGE d'une cohorte servie : l'écran
        /// affiche alors où en sont les joueurs plutôt qu'un chrono.
        public static bool Assemblage => IntentionActive && assemblage;

        /// Le serveur certifie-t-il le droit d'annuler ? Faux tant qu'aucune
        /// réponse servie ne l'a posé, et hors Recherche / MatchTrouve.
        internal static bool DroitAnnulationServeur => droitsServis && peutAnnulerServi && (courant == Etat.Recherche || courant == Etat.MatchTrouve);

        /// Un second clic pendant que le serveur tranche ne part plus.
        public static bool PeutAnnuler => !annulationDemandee && DroitAnnulationServeur;
        /// True entre la demande d'annulation et la réponse du serveur.
        public static bool AnnulationEnCours => annulationDemandee;
        /// True quand le JEU occupe encore le poste. Résolu côté JEU via
        /// EngagementDeJeuEnCours ; absent : personne n'occupe.
        public static bool OccupeDansLeJeu => SOLVEDEX.Echauffement.EchauffementLocal.OccupeLePoste
            || (EngagementDeJeuEnCours != null && EngagementDeJeuEnCours.Invoke());
        /// Le jeu signale qu'il s'est libéré : les abonnés relisent l'état.
        public static void SignalerUnChangementDOccupation() => Notifier("occupation-finie");

        /// Les gardes que CE client peut vérifier tout seul, sans le serveur.
        public static string RaisonLocaleDeLancement()
        {
            return RaisonLocaleDeLancementPour(TypeDeFile.Casual, UI2Session.ModeSelectionne);
        }

        public static string RaisonLocaleDeLancementPour(TypeDeFile type, string modeDemande)
        {
            // Returns the first failing code, or an empty string when the launch may go ahead. An
            // empty mode is treated as "ffa".
            string mode = string.IsNullOrEmpty(modeDemande) ? "ffa" : modeDemande;
            if (!UI2ModesScreen.EstFileCasual(mode))
                return "queue_invalid_request";
            // En escouade, seul le meneur lance, l'équipe doit tenir dans le mode
            // et la file d'escouade doit être ouverte.
            if (UI2Escouade.Party != null && UI2Escouade.Membres.Count > 1)
            {
                if (string.IsNullOrEmpty(UI2Escouade.MonCompte))
                    return "client_escouade_identite_absente";
                if (!UI2Escouade.EstMeneur)
                    return "party_not_leader";
                // For example, 4 members in a mode with a team size of 2 are refused before
                // anything is sent.
                if (UI2Escouade.Membres.Count > UI2ModesScreen.TailleDEquipe(mode))
                    return "party_too_large_for_mode";
                if (!UI2Capabilities.IsAvailable(UI2FileEscouade.CapabiliteDe(type)))
                    return "party_queue_disabled";
            }
            if (OccupeDansLeJeu) return "party_member_busy";
            return UI2Capabilities.IsAvailable(UI2ModesScreen.CapaciteDeLaFile(type, mode)) ? string.Empty : "queue_mode_unavailable";
        }

        /// Le lancement RÉELLEMENT remis au serveur. Retourne false sans le
        /// moindre effet si la raison locale ci-dessus existe : l'interface
        /// dit alors pourquoi elle n'a pas fait partir le client, plutôt que
        /// d'attendre bêtement une expiration.
        public static bool Lancer()
        {
            string raison = RaisonLocaleDeLancement();
            if (raison.Length > 0)
            {
                SignalerUnRefusSansQuitter(raison);
                return false;
            }
            return LancerInterne(TypeDeFile.Casual, ModeDemandeParLaSession(), null);
        }

        public static bool LancerLeClasse(string mode)
        {
            string modeDemande = string.IsNullOrEmpty(mode) ? "ffa" : mode;
            string raison = RaisonLocaleDuClasse(modeDemande);
            if (raison.Length > 0)
            {
                SignalerUnRefusSansQuitter(raison);
                return false;
            }
            return LancerInterne(TypeDeFile.Classee, modeDemande, null);
        }

        /// Le motif EXACT qui fera refuser la file classée : quand le mode est
        /// fermé, la raison publiée par la capacité remplace le code générique.
        public static string RaisonLocaleDuClasse(string mode)
        {
            string modeDemande = string.IsNullOrEmpty(mode) ? "ffa" : mode;
            string raison = RaisonLocaleDeLancementPour(TypeDeFile.Classee, modeDemande);
            // Only the generic unavailable code is replaced by the capability's own reason. Party
            // and busy codes pass through unchanged.
            if (raison == "queue_mode_unavailable")
            {
                string plainte = UI2Capabilities.ResolveReasonCode(UI2ModesScreen.CapaciteDeLaFile(TypeDeFile.Classee, modeDemande));
                // If the capability publishes no reason, the generic code is kept.
                if (!string.IsNullOrEmpty(plainte)) return plainte;
            }
            return raison;
        }

        private static string ModeDemandeParLaSession()
        {
            return string.IsNullOrEmpty(UI2Session.ModeSelectionne) ? "ffa" : UI2Session.ModeSelectionne;
        }

        public static bool SuivreLaFileDEscouade(UI2FileEscouade.Cohorte cohorte)
        {
            // Chaque membre rejoint la même file que la cohorte servie ; le
            // serveur reste l'unique autorité.
            if (cohorte == null || !cohorte.Porte(UI2Escouade.MonCompte) || UI2Escouade.Party == null
                || UI2Escouade.Party.party_id != cohorte.PartyId
                || !UI2ModesScreen.EstFileCasual(cohorte.Mode) || OccupeDansLeJeu)
                return false;
            return LancerInterne(cohorte.TypeDeFile, cohorte.Mode, cohorte);
        }

        private static void PreparerIntention(TypeDeFile type, string mode, UI2FileEscouade.Cohorte cohorte)
        {
            // A cohort overrides the requested type and mode. Its values come from the server.
            modeActif = cohorte == null ? mode : cohorte.Mode;
            typeDeFileActif = cohorte == null ? type : cohorte.TypeDeFile;
            searchStartedAt = cohorte == null ? string.Empty : cohorte.SearchStartedAt;
            assemblage = cohorte != null && cohorte.Statut == "assembling";
            // Cancel rights are served only with a cohort. A solo launch has no cancel right until
            // PoserLeContratDuTicket sets one.
            droitsServis = cohorte != null;
            peutAnnulerServi = cohorte != null && cohorte.PeutAnnuler;
            // A new intent drops any pending cancel request and any servers-full flag left over
            // from the previous one.
            annulationDemandee = false;
            serveursPleins = false;
        }

        public static void PoserLeContratDuTicket(UI2FileCasual.Ticket ticket)
        {
            // A null ticket leaves the whole contract as it was.
            if (ticket == null) return;
            modeActif = ticket.Mode;
            typeDeFileActif = ticket.TypeDeFile;
            searchStartedAt = ticket.SearchStartedAt;
            droitsServis = true; peutAnnulerServi = ticket.PeutAnnuler;
            assemblage = ticket.Cohorte != null && ticket.Cohorte.Statut == "assembling";
            // Servers-full is raised only while the ticket is still Searching. Any other ticket
            // status clears it.
            PoserLesServeursPleins(ticket.ServeursPleins && ticket.Statut == UI2FileCasual.Statut.Searching);
        }

        public static void PoserLesServeursPleins(bool pleins)
        {
            // Nothing is notified when the value does not change, so repeated tickets do not
            // redraw the screen.
            if (serveursPleins == pleins) return;
            serveursPleins = pleins;
            Notifier(pleins ? "serveurs-pleins" : "serveurs-libres");
        }

        public static bool DemanderAnnulation()
        {
            ResoudreLeForcageUneFois();
            // Without the close hook the request is not marked. Otherwise the flag would block
            // PeutAnnuler forever, since no answer could ever clear it.
            if (!PeutAnnuler || FermetureDeLaFile == null) return false;
            // Set before the hook runs, so a click that arrives during the call is rejected by
            // PeutAnnuler.
            annulationDemandee = true;
            FermetureDeLaFile();
            Notifier("annulation-demandee");
            return true;
        }

        public static void SignalerUnRefusSansQuitter(string raison)
        {
            // A refusal ends any pending cancel, which lets the player try again.
            annulationDemandee = false;
            // These three codes withdraw the served cancel right until a new contract sets it
            // again.
            if (string.Equals(raison, "party_not_leader", StringComparison.Ordinal)
                || string.Equals(raison, "queue_start_in_progress", StringComparison.Ordinal)
                || string.Equals(raison, RaisonPartieEnCours, StringComparison.Ordinal))
                peutAnnulerServi = false;
            // A null reason is stored as empty, so readers never see null.
            derniereRaison = raison ?? string.Empty;
            Notifier("commande-refusee:" + derniereRaison);
        }

        private static void EffacerLeContratDeFile()
        {
            modeActif = string.Empty; typeDeFileActif = TypeDeFile.Casual; searchStartedAt = string.Empty; assemblage = false;
            droitsServis = false; peutAnnulerServi = false; annulationDemandee = false; serveursPleins = false;
        }
        public static event Action Change;

        public static Etat Courant { get { ResoudreLeForcageUneFois(); return courant; } }

        /// Le bandeau est visible en Recherche, Demarrage, Reconnexion et MatchPret.
        public static bool BandeauVisible
        {
            get
            {
                Etat etat = Courant;
                return etat == Etat.Recherche || etat == Etat.Demarrage || etat == Etat.Reconnexion || etat == Etat.MatchPret;
            }
        }

        /// Temps écoulé depuis la demande de match.
        public static float SecondesDeRecherche { get { ResoudreLeForcageUneFois(); return secondesDeRecherche; } }

        /// Décompte de CONSENTEMENT quand un match est trouvé, 0 ailleurs. Il a
        /// sa propre horloge, distincte du temps de recherche.
        public static float SecondesRestantes { get { ResoudreLeForcageUneFois(); return secondesRestantes; } }

        /// Où en est l'accord, SERVI (`ready_check.accepted`).
        public static int Acceptations { get { ResoudreLeForcageUneFois(); return acceptations; } }

        /// Ce serveur dit-il que CE joueur a déjà répondu ?
        public static bool JAiAccepte { get { ResoudreLeForcageUneFois(); return jAiAccepte; } }

        /// Pourquoi le dernier passage en Inactif s'est fait — un code serveur
        /// (mm_cancelled, mm_peer_timeout, match_in_progress…).
        public static string DerniereRaison { get { ResoudreLeForcageUneFois(); return derniereRaison; } }
        /// Secondes d'attente publiées avec le dernier refus, 0 sinon.
        public static int DerniereAttente { get { ResoudreLeForcageUneFois(); return derniereAttente; } }
        /// Texte lisible d'un code de refus.
        public static string TexteDeLaRaison(string code)
        {
            if (string.IsNullOrEmpty(code)) return string.Empty;
            ResoudreLeForcageUneFois();
            // Pour le dernier refus, une variante avec le délai est utilisée
            // quand le libellé existe.
            string attente = string.Equals(code, derniereRaison, StringComparison.Ordinal)
                ? UI2FileCasual.AttenteLisible(derniereAttente) : string.Empty;
            string retard;
            // The label key is the reason term followed by "_delai", and "{0}" in it is replaced
            // with the readable wait.
            if (attente.Length > 0 && UI2Strings.TryGetLabel(UI2Capabilities.ReasonTerm(code) + "_delai", UI2Strings.CurrentLanguageCode(), out retard)
                && !string.IsNullOrEmpty(retard))
                return retard.Replace("{0}", attente);
            return UI2ModesDeJeu.TexteDeLaRaison(code, CapaciteDeLaFileCourante());
        }
        /// Ce que l'écran affiche dans sa LIGNE UNIQUE : pour un refus de mode
        /// fermé, le texte court s'il ouvre le texte long ; le texte long sinon.
        public static string FormeCourteDeLaRaison(string code, string texteLong)
        {
            // Codes other than closed-mode refusals, and an empty long text, come back unchanged.
            // Null comes back as an empty string.
            if (string.IsNullOrEmpty(texteLong) || !UI2ModesDeJeu.EstUnRefusDeModeFerme(code)) return texteLong ?? string.Empty;
            string court = UI2Capabilities.ReasonText(code);
            // The short text is chosen only when the long text starts with it followed by a space.
            // "Mode fermé." inside "Mode fermé. Revenez plus tard" gives "Mode fermé.".
            return court.Length > 0 && texteLong.Length > court.Length && texteLong.StartsWith(court + " ", StringComparison.Ordinal) ? court : texteLong;
        }

        /// Vrai sous un état forcé : l'horloge reste figée pour des captures
        /// reproductibles.
        public static bool HorlogeGelee { get { ResoudreLeForcageUneFois(); return horlogeGelee; } }

        /// Chronomètre au format m:ss, calculé dans UNE culture figée.
        public static string ChronoDeRecherche
        {
            get
            {
                // Calcul sur les secondes entières, pas sur des minutes flottantes.
                int total = Mathf.Max(0, Mathf.FloorToInt(SecondesDeRecherche));
                // For example, 125.7 s floors to 125, which is 2 minutes and 5 seconds and prints
                // as "2:05".
                int minutes = total / 60;
                int secondes = total % 60;
                return minutes.ToString(CultureInfo.InvariantCulture) + ":" + secondes.ToString("00", CultureInfo.InvariantCulture);
            }
        }

        /// Entier affiché dans le décompte, arrondi vers le haut sur SecondesRestantes.
        public static int DecompteAffiche => Mathf.Max(0, Mathf.CeilToInt(SecondesRestantes));

        public static string CapaciteDeLaFileCourante()
        {
            return UI2ModesScreen.CapaciteDeLaFile(TypeDeFileActif, ModeActif);
        }

        public static bool FileReelle()
        {
            return UI2ModesScreen.EstFileCasual(ModeActif);
        }

        /// La télémétrie hérite de la nature de la file : "custom" hors mode
        /// classé, puis "ranked" ou "casual".
        public static string ModeCourantPourTelemetrie() => !UI2ModesScreen.EstClasse(ModeActif) ? "custom" : FileClassee ? "ranked" : "casual";
        public static bool ModeClassePourTelemetrie() => string.Equals(ModeCourantPourTelemetrie(), "ranked", StringComparison.Ordinal);

        public static bool ModePersonnalisePourTelemetrie() => string.Equals(ModeCourantPourTelemetrie(), "custom", StringComparison.Ordinal);

        /// Le chemin commun du premier lancement et de la cohorte suivie.
        private static bool LancerInterne(TypeDeFile type, string modeDemande, UI2FileEscouade.Cohorte suivi)
        {
            ResoudreLeForcageUneFois();
            // On device, with no adapter attached to open the queue, launching is refused with a
            // reason instead of showing a search that nothing backs.
            if (UI2Stubs.Current == UI2Stubs.Profile.Off && OuvertureDeLaFile == null)
            {
                SignalerUnRefusSansQuitter("casual_queue_unavailable");
                return false;
            }
            if (!UI2ModesScreen.EstFileCasual(modeDemande)) { SignalerUnRefusSansQuitter("queue_invalid_request"); return false; }
            // A followed cohort the server already reports as starting or matched skips the
            // capability check. Joining must not be blocked by a queue that has just closed.
            if (!(suivi != null && (suivi.Statut == "starting" || suivi.Statut == "matched"))
                && !UI2Capabilities.IsAvailable(UI2ModesScreen.CapaciteDeLaFile(type, modeDemande))) return false;
            UI2ModesDeJeu.DemanderUneRelecture("lancement", true);
            // Déjà en cours ou déjà traitée : pas deux fils de recherche. Une
            // notification répétée ne redémarre donc pas le chrono du joueur.
            if (courant == Etat.Recherche || courant == Etat.MatchTrouve || courant == Etat.Demarrage) return false;
            if (courant == Etat.Reconnexion || courant == Etat.MatchPret) return false;
            if (Echauffement.EchauffementLocal.OccupeLePoste)
            {
                Debug.Log("[BBBUI2] UI2_MATCHMAKING_ENTREE_REFUSEE cause=echauffement");
                return false;
            }
            // Mise à jour OBLIGATOIRE non traitée : l'entrée est FERMÉE
            // et l'écran voué au sujet (re)ouvert.
            if (UI2MiseAJour.BlocageEnCours)
            {
                bool reouvert = UI2MiseAJour.RejouerLeBlocage();
                Debug.LogWarning("[BBBUI2] UI2_MATCHMAKING_ENTREE_REFUSEE cause=mise-a-jour-bloquante ecran="
                    + (reouvert ? "ouvert" : "absent"));
                return false;
            }
            if (UI2PreparationDuContenu.EntreeEnLigneRefusee("UI2_MATCHMAKING.Lancer"))
                return false;
            // The intent is prepared only after every guard has passed, so a refused launch leaves
            // the previous contract untouched.
            PreparerIntention(type, modeDemande, suivi);
            // Une cohorte servie garde l'attente publiée par le serveur.
            secondesDeRecherche = suivi == null ? 0f : suivi.WaitedSeconds;
            derniereRaison = string.Empty;
            Basculer(Etat.Recherche, suivi == null ? "lancement" : "cohorte-servie");
            UI2TelemetrieAccroches.FileRejointe(ModeCourantPourTelemetrie());
            // The adapter opens the queue only for a real casual mode. Telemetry above is sent
            // either way.
            if (FileReelle() && OuvertureDeLaFile != null) OuvertureDeLaFile();
            return true;
        }

        /// Sans raison ni durée connue : demande l'annulation au serveur.
        public static void Annuler() => DemanderAnnulation();
        public static void Annuler(string raison) => Annuler(raison, 0);
        public static void Annuler(string raison, int attenteSecondes)
        {
            ResoudreLeForcageUneFois();
            // Tout chemin qui quitte la recherche dit sa cause à la mise à jour.
            UI2MiseAJour.SignalerUnRefus(raison);
            // Contrat de contenu refusé : signalé, jamais rejoué en silence.
            UI2PreparationDuContenu.SignalerUnRefusDeContenu(raison, null);
            // Idempotent quand on est déjà Inactif : un second refus ne touche à rien.
            if (courant == Etat.Inactif || courant == Etat.Reconnexion) return;
            // Read before the contract is cleared. Once modeActif is emptied, ModeActif returns
            // the session mode and would no longer describe the queue that was left.
            bool restreignireLeRepliALaFileCasual = FileReelle();
            // The reason is stored before Basculer so the queue exit telemetry carries the cancel
            // cause instead of an empty code.
            derniereRaison = raison;
            // A zero or negative wait is stored as 0, which means no delay variant of the text is
            // shown.
            derniereAttente = attenteSecondes > 0 ? attenteSecondes : 0;
            ReinitialiserLeReadyCheck();
            Basculer(Etat.Inactif, "annulation:" + raison);
            // Cleared after Basculer so telemetry still sees the queue mode and type during the
            // transition.
            EffacerLeContratDeFile();
            // L'adaptateur en ligne quitte alors vraiment la file, sans
            // attendre l'expiration du serveur.
            if (restreignireLeRepliALaFileCasual
                && NettoyageDeLaFile != null) NettoyageDeLaFile();
        }

        // --- Partie trouvée ---------------------------------------------------

        /// Le joueur DIT OUI. Le serveur lancera quand tout le monde aura
        /// accepté. Un second Accepter est ignoré.
        public static void Accepter()
        {
            ResoudreLeForcageUneFois();
            // Only a player who has not yet answered in a real queue may accept. No local state
            // changes, and the served ready check reports the result.
            if (courant != Etat.MatchTrouve || jAiAccepte || !FileReelle())
            {
                return;
            }
            Consentement?.Invoke("accept");
        }

        /// Le joueur DIT NON.
        public static void Refuser()
        {
            ResoudreLeForcageUneFois();
            // Declining needs the served cancel right, so a player who lost it through a refusal
            // cannot decline either.
            if (!FileReelle() || !PeutAnnuler)
            {
                return;
            }
            if (courant != Etat.MatchTrouve)
            {
                return;
            }
            Consentement?.Invoke("decline");
        }

        /// Le serveur répond « match_in_progress » : ce compte a déjà une partie
        /// EN COURS. Ce n'est pas un refus de plus, c'est un état À PART qui
        /// propose de la rejoindre.
        public static void DeclarerPartieEnCours()
        {
            ResoudreLeForcageUneFois();
            // Ready check figures from the interrupted match are cleared before the reconnect
            // offer is shown.
            ReinitialiserLeReadyCheck();
            derniereRaison = string.Empty;
            Basculer(Etat.Reconnexion, "partie-en-cours");
        }

        public static void Rejoindre()
        {
            ResoudreLeForcageUneFois();
            if (courant != Etat.Reconnexion) return;
            // La reprise branchée décide elle-même de la suite.
            System.Func<string, bool> reprise = RepriseDeLaPartie;
            // When a resume hook is attached the state stays Reconnexion, and the hook's own
            // follow-up moves it on.
            if (reprise != null) { reprise("bande"); return; }
            derniereRaison = string.Empty;
            Basculer(Etat.Inactif, "rejoint");
        }
        public static void RetirerLaPartieEnCours()
        {
            ResoudreLeForcageUneFois();
            if (courant != Etat.Reconnexion) return;
            derniereRaison = string.Empty;
            Basculer(Etat.Inactif, "partie-retiree");
        }

        /// Pose le ready-check SERVI. Retourne false hors de Recherche et
        /// MatchTrouve. On NOTIFIE aussi quand l'état ne change pas, pour que
        /// le compte des acceptations se rafraîchisse.
        public static bool PoserLeReadyCheckServeur(int acceptes, bool jAiRepondu, float restant)
        {
            ResoudreLeForcageUneFois();
            if (courant != Etat.Recherche && courant != Etat.MatchTrouve) return false;
            // Clamped to the 6 seats. A served 8 shows as 6 and a negative value shows as 0.
            acceptations = Mathf.Clamp(acceptes, 0, SiegesDeLaFile);
            jAiAccepte = jAiRepondu;
            // A negative remaining time from the server is shown as 0.
            secondesRestantes = Mathf.Max(0f, restant);
            derniereRaison = string.Empty;
            // The first served check switches state. Later ones only notify, so the accept count
            // updates on screen.
            if (courant != Etat.MatchTrouve)
                Basculer(Etat.MatchTrouve, "ready-check-servi acceptes=" + acceptations);
            else Notifier("ready-check-rafraichi acceptes=" + acceptations);
            return true;
        }

        /// Le serveur annonce le démarrage du match.
        public static void PoserLeDemarrageServeur()
        {
            ResoudreLeForcageUneFois();
            derniereRaison = string.Empty;
            Basculer(Etat.Demarrage, "starting-servi");
        }
        // Le match est prêt ; la connexion reste en attente de confirmation.
        public static void PoserLeMatchPret()
        {
            ResoudreLeForcageUneFois();
            ReinitialiserLeReadyCheck();
            // MatchPret carries the connection-pending reason for display. It is not a refusal.
            derniereRaison = RaisonConnexionEnAttente;
            Basculer(Etat.MatchPret, "matched-servi");
        }

        /// La connexion au match a échoué. Retourne false hors de MatchPret.
        public static bool PoserLEchecDeLaConnexion()
        {
            ResoudreLeForcageUneFois();
            if (courant != Etat.MatchPret) return false;
            derniereRaison = RaisonConnexionEchouee;
            derniereAttente = 0;
            // MatchPret to MatchPret only notifies, which redraws with the failure reason and no
            // delay.
            Basculer(Etat.MatchPret, "connexion-matchmade-echouee");
            return true;
        }

        /// Quitte MatchPret vers Inactif ; retourne false ailleurs.
        public static bool QuitterLeMatchPret(string pourquoi)
        {
            ResoudreLeForcageUneFois();
            if (courant != Etat.MatchPret) return false;
            ReinitialiserLeReadyCheck();
            derniereRaison = string.Empty;
            Basculer(Etat.Inactif, "match-pret-quitte:" + pourquoi);
            return true;
        }

        /// Le serveur dit que TOUT LE MONDE est reparti en file après un refus du
        /// ready check. L'interface repasse en Recherche avec l'attente servie
        /// et la raison pour l'afficher.
        public static void PoserLeRetourEnFile(string raison, float attenteServeur)
        {
            ResoudreLeForcageUneFois();
            ReinitialiserLeReadyCheck();
            derniereRaison = raison ?? string.Empty;
            // The server's wait replaces the local count. Any negative value becomes 0.
            secondesDeRecherche = Mathf.Max(0f, attenteServeur);
            Basculer(Etat.Recherche, "retour-en-file:" + (string.IsNullOrEmpty(raison) ? "-" : raison));
        }

        /// Durée de l'attente telle que le serveur la compte. Ne fait rien hors
        /// Recherche.
        public static void PoserLAttenteServeur(float secondes)
        {
            ResoudreLeForcageUneFois();
            // Outside Recherche the served wait is ignored, so a late answer cannot change a
            // finished search.
            if (courant != Etat.Recherche) return;
            secondesDeRecherche = Mathf.Max(0f, secondes);
        }


        /// Avance le temps. L'adaptateur l'appelle avec Time.unscaledDeltaTime.
        public static void Tick(float deltaSecondes)
        {
            // In play mode the frame number serves as the tick token. Outside play mode -1 is
            // passed, so every call counts, as in tests and the editor.
            Tick(deltaSecondes, UnityEngine.Application.isPlaying ? UnityEngine.Time.frameCount : -1);
        }

        /// Une image n'avance le temps qu'une fois. Sans jeton d'image (-1),
        /// chaque Tick compte.
        public static void Tick(float deltaSecondes, int image)
        {
            ResoudreLeForcageUneFois();
            // A forced state freezes the search clock so captures stay identical. A zero or
            // negative delta never moves the clock backwards.
            if (horlogeGelee || deltaSecondes <= 0f) return;
            // Two callers ticking in the same frame advance the clock once. Two calls at frame 120
            // with 0.016 each add 0.016 in total, not 0.032.
            if (image != -1 && !PeutTiquer(image)) return;
            // Only Recherche accumulates time. The ready check countdown is set by the server and
            // is never ticked here.
            if (courant == Etat.Recherche)
            {
                secondesDeRecherche += deltaSecondes;
            }
        }

        /// Vrai à la première passe de cette image, faux aux suivantes.
        public static bool PeutTiquer(int frame)
        {
            // The first call for a frame records it and returns true. Any later call with the same
            // frame returns false until the frame number changes.
            if (frame == derniereFrameTiquee) return false;
            derniereFrameTiquee = frame;
            return true;
        }

        private static int derniereFrameTiquee = -1;

        /// Le forçage d'environnement n'est résolu qu'une fois, au premier accès.
        private static void ResoudreLeForcageUneFois()
        {
            // The flag is set before the variable is read. AppliquerLEtatForce reads
            // ChronoDeRecherche, which goes through SecondesDeRecherche back into this method, and
            // the early return stops that from resolving again.
            if (forcageResolu) return;
            forcageResolu = true;
            string valeur = UI2Dev.ReadGuardedEnvironmentVariable(EnvironmentVariable);
            // With the variable unset or empty, the state stays as the code left it and the clock
            // is not frozen.
            if (string.IsNullOrEmpty(valeur)) return;
            AppliquerLEtatForce(valeur);
        }

        /// Pose un état forcé pour les captures et gèle l'horloge.
        public static bool AppliquerLEtatForce(string valeur)
        {
            // The value is trimmed and lowercased, so " Trouve " selects the same state as
            // "trouve".
            string etat = (valeur ?? string.Empty).Trim().ToLowerInvariant();
            switch (etat)
            {
                case "inactif":
                case "off":
                    courant = Etat.Inactif; break;
                case "recherche":
                    courant = Etat.Recherche; secondesDeRecherche = 42f; break;
                case "trouve":
                    // 3 accepted out of 6, with 12 − 4 = 8 s left, and this player has not yet
                    // answered.
                    courant = Etat.MatchTrouve; secondesDeRecherche = 42f; acceptations = 3; jAiAccepte = false; secondesRestantes = SecondesDuReadyCheck - 4f; break;
                case "accepte":
                    // 4 accepted, this player included, with 12 − 7 = 5 s left.
                    courant = Etat.MatchTrouve; secondesDeRecherche = 42f; acceptations = 4; jAiAccepte = true; secondesRestantes = SecondesDuReadyCheck - 7f; break;
                case "refus":
                    courant = Etat.Inactif; derniereRaison = RaisonRefusJoueur; break;
                case "refus_pair":
                    // Un pair absent renvoie les autres en Recherche.
                    courant = Etat.Recherche; secondesDeRecherche = 3f; derniereRaison = RaisonPairAbsent; break;
                case "demarrage":
                    courant = Etat.Demarrage; acceptations = 6; jAiAccepte = true; break;
                case "reco":
                    courant = Etat.Reconnexion; break;
                case "match_pret":
                    courant = Etat.MatchPret; secondesDeRecherche = 42f; acceptations = SiegesDeLaFile; jAiAccepte = true; derniereRaison = RaisonConnexionEnAttente; break;
                case "serveurs_pleins":
                    // File valide mais aucun serveur de jeu disponible.
                    courant = Etat.Recherche; secondesDeRecherche = 72f; serveursPleins = true; break;
                default:
                    // An unknown value changes nothing, does not freeze the clock and does not
                    // notify.
                    Debug.LogWarning("[BBBUI2] UI2_MATCHMAKING_FORCE valeur=" + valeur + " consequence=valeur-ignoree (attendu : inactif | recherche | trouve | accepte | refus | refus_pair | demarrage | reco | match_pret | serveurs_pleins)");
                    return false;
            }

            // Every forced state except serveurs_pleins clears the flag, so it cannot carry over
            // from an earlier force.
            if (etat != "serveurs_pleins") serveursPleins = false;
            // The clock stays frozen for the rest of the session, even for inactif. Only
            // ResetForTests unfreezes it.
            horlogeGelee = true;
            Debug.Log("[BBBUI2] UI2_MATCHMAKING_FORCE etat=" + courant
                + " acceptes=" + acceptations
                + " restantes=" + secondesRestantes
                + " chrono=" + ChronoDeRecherche
                + " raison=" + (string.IsNullOrEmpty(derniereRaison) ? "-" : derniereRaison)
                + " horloge=gelee (capture reproductible)");
            // Le forçage notifie comme un passage réel.
            Notifier("forcage");
            return true;
        }

        private static void ReinitialiserLeReadyCheck()
        {
            acceptations = 0;
            jAiAccepte = false;
            secondesRestantes = 0f;
        }

        private static void Basculer(Etat vers, string pourquoi)
        {
            // Re-entering the same state only notifies. It writes no transition log and sends no
            // queue exit telemetry.
            if (courant == vers)
            {
                // Même état : on notifie seulement.
                Notifier(pourquoi);
                return;
            }
            Etat depuis = courant;
            // Le mode est lu avant la bascule, pour la télémétrie de sortie.
            string modeDeLaFile = ModeCourantPourTelemetrie();
            courant = vers;
            Debug.Log("[BBBUI2] UI2_MATCHMAKING " + depuis + " -> " + vers + " cause=" + pourquoi);
            SignalerLaSortieDeFile(depuis, vers, modeDeLaFile);
            Notifier(pourquoi);
        }

        private static bool EstDansLaFile(Etat etat)
        {
            return etat == Etat.Recherche || etat == Etat.MatchTrouve;
        }

        private static void SignalerLaSortieDeFile(Etat depuis, Etat vers, string modeDeLaFile)
        {
            // Telemetry fires only when leaving Recherche or MatchTrouve for a state outside both.
            // A refresh inside the queue, or Recherche to MatchTrouve, reports nothing.
            if (!EstDansLaFile(depuis) || EstDansLaFile(vers)) return;
            // Demarrage and MatchPret count as a found match. Any other exit reports
            // derniereRaison, so callers must set the reason before calling Basculer.
            bool trouvee = vers == Etat.Demarrage || vers == Etat.MatchPret;
            UI2TelemetrieAccroches.FileQuittee(modeDeLaFile, trouvee ? "matched" : derniereRaison, secondesDeRecherche);
            if (trouvee) UI2TelemetrieAccroches.EntreeEnSalon();
        }

        private static void Notifier(string pourquoi)
        {
            if (Change == null)
            {
                return;
            }
            // Un abonné qui plante est journalisé au lieu de rester silencieux.
            try { Change(); }
            catch (Exception erreur)
            {
                Debug.LogError("[BBBUI2] UI2_MATCHMAKING_ABONNE_EN_ERREUR cause=" + pourquoi
                    + " type=" + erreur.GetType().Name + " message=" + erreur.Message);
            }
        }

        /// <summary>
        /// Clears the hooks and subscribers too and allows the forced state to be read again.
        /// derniereAttente is left as it is.
        /// </summary>
        public static void ResetForTests()
        {
            EffacerLeContratDeFile();
            EngagementDeJeuEnCours = null;
            NettoyageDeLaFile = null;
            courant = Etat.Inactif;
            secondesDeRecherche = 0f;
            secondesRestantes = 0f;
            acceptations = 0;
            jAiAccepte = false;
            derniereRaison = string.Empty;
            horlogeGelee = false;
            forcageResolu = false;
            derniereFrameTiquee = -1;
            Change = null;
            Consentement = null;
            OuvertureDeLaFile = null;
            FermetureDeLaFile = null;
            RepriseDeLaPartie = null;
        }

        /// Appelée une fois quand on ENTRE en recherche réelle.
        public static Action OuvertureDeLaFile;

        /// Appelée quand l'utilisateur demande l'annulation.
        public static Action FermetureDeLaFile;

        /// Appelé par Accepter/Refuser. L'adaptateur envoie alors la réponse
        /// au ready check du serveur.
        public static Action<string> Consentement;

        /// Reprise d'une partie en cours, branchée par l'adaptateur. Absent
        /// en test.
        public static Func<string, bool> RepriseDeLaPartie;
    }
}
