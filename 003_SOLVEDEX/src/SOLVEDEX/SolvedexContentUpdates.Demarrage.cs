using System;
using System.Collections;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// La barrière de démarrage. Elle retient le jeu tant que la mise à jour de contenu n'a pas
    /// rendu son verdict. Elle décide aussi si le transport peut s'ouvrir.
    /// </summary>
    public static class ContentUpdateBarriere
    {
        public const string Tag = "SOLVEDEX_BARRIERE_DE_BOOT";

        /// <summary>Le site d'amorçage côté client.</summary>
        public const string SiteDuDemarrage = "startup";

        /// <summary>Le site du listener.</summary>
        public const string SiteDuListener = "listener";

        /// <summary>Les états terminaux de la mise à jour de contenu : l'attente s'arrête sur eux.</summary>
        public static bool EstUnVerdict(EtatDeMiseAJourDeContenu etat)
        {
            return etat == EtatDeMiseAJourDeContenu.Pret || etat == EtatDeMiseAJourDeContenu.CoquillePerimee
                || etat == EtatDeMiseAJourDeContenu.Echec || etat == EtatDeMiseAJourDeContenu.Abandonne
                || etat == EtatDeMiseAJourDeContenu.ServiceIndisponible || etat == EtatDeMiseAJourDeContenu.Desactivee;
        }

        /// <summary>
        /// La barrière existe-t-elle sur cette version ? Drapeau éteint, elle ne pose rien :
        /// aucun blocage, aucune attente.
        /// </summary>
        public static bool Posee => ContentUpdateFlag.Enabled;

        /// <summary>True quand il n'y a plus rien à attendre.</summary>
        public static bool Franchie
        {
            get
            {
                // With the flag off there is never anything to wait for.
                if (!Posee) return true;
                // Une relance en cours retient le passage.
                if (ContentUpdateBoot.RelanceEnCours) return false;
                var etat = ContentUpdateService.Etat.Etat;
                return EstUnVerdict(etat);
            }
        }

        /// <summary>
        /// La barrière retient le jeu tant qu'elle est posée, que le boot est armé, que le magasin
        /// n'est pas monté côté serveur et qu'aucun verdict n'est arrivé.
        /// </summary>
        public static bool RetientLeDemarrage => RetenueDeDeveloppementEnCours
            || (Posee && !ContentUpdateServeur.Monte && ContentUpdateBoot.Arme && !AttenteJournalisee && !Franchie);

        /// <summary>L'attente sur cette machine est-elle une retenue de développement ?</summary>
        public static bool RetenueDeDeveloppementEnCours => false;

        /// <summary>
        /// La décision transport. <paramref name="raison"/> est le motif du refus, ou null.
        /// Drapeau éteint, seul un refus hors drapeau du serveur ferme le transport ; drapeau
        /// allumé, le transport ne s'ouvre que sur l'état <see cref="EtatDeMiseAJourDeContenu.Pret"/>.
        /// </summary>
        public static bool AutoriseLeTransport(out string raison)
        {
            raison = null;
            if (!Posee)
            {
                var refus = ContentUpdateServeur.RefusHorsDrapeau;
                if (!string.IsNullOrEmpty(refus))
                {
                    raison = refus;
                    return false;
                }
                return true;
            }
            var preparation = ContentUpdateService.Etat;
            if (preparation.Etat == EtatDeMiseAJourDeContenu.Pret)
                return true;
            // The reason is the state name, or "State:failure" when a failure reason exists, for
            // example "Echec:fichier-non-declare".
            raison = string.IsNullOrEmpty(preparation.Echec) ? preparation.Etat.ToString() : preparation.Etat + ":" + preparation.Echec;
            return false;
        }

        public static void ResetForTests()
        {
            AttenteJournalisee = false;
        }

        /// <summary>Le franchissement de la barrière a-t-il déjà été écrit dans le journal ?</summary>
        public static bool AttenteJournalisee { get; private set; }

        /// <summary>
        /// La routine d'attente du verdict pour <paramref name="site"/>, ou null quand il n'y a
        /// rien à attendre.
        /// </summary>
        public static IEnumerator Attendre(string site)
        {
            return AttendreLeVerdict(site);
        }

        private static IEnumerator AttendreLeVerdict(string site)
        {
            // Returning null in place of an empty coroutine means "nothing to wait for". Callers
            // must handle a null enumerator.
            if (!Posee)
                return null;
            // Le montage serveur du même processus a déjà posé le magasin.
            if (ContentUpdateServeur.Monte)
            {
                Debug.Log($"[SolvedexContentUpdates] {Tag} site={site} franchissement=immediat cause=magasin-serveur-monte verdict={ContentUpdateService.Etat.Etat}");
                return null;
            }
            if (!ContentUpdateBoot.Arme)
            {
                // Aucun amorçage n'a été lancé : aucun verdict ne viendra.
                Debug.LogWarning($"[SolvedexContentUpdates] {Tag} site={site} franchissement=immediat cause=boot-non-arme consequence=le-jeu-part-sur-le-contenu-de-sa-coquille");
                return null;
            }
            return RoutineDAttente(site);
        }

        private static IEnumerator RoutineDAttente(string site)
        {
            var depart = Time.realtimeSinceStartup;
            var frames = 0;
            while (!Franchie)
            {
                frames++;
                yield return null;
            }
            Debug.Log($"[SolvedexContentUpdates] {Tag} site={site} franchie=oui verdict={ContentUpdateService.Etat.Etat} echec={ContentUpdateService.Etat.Echec ?? "-"} frames={frames} secondes={(Time.realtimeSinceStartup - depart).ToString("F2")}");
            // The flag is set only after the loop ends, and it then keeps RetientLeDemarrage false
            // from here on.
            AttenteJournalisee = true;
        }
    }

    /// <summary>
    /// L'amorçage du client contrôlé par le drapeau, exécuté avant le premier chargement de scène.
    /// Drapeau éteint, rien n'est posé.
    /// </summary>
    public static class ContentUpdateBoot
    {
        private static bool s_demarre;
        private static bool s_relanceEnCours;

        /// <summary>
        /// Le boot est-il armé sur ce processus ? Sans lui, aucun amorçage client ne tourne et
        /// aucun verdict ne peut venir.
        /// </summary>
        public static bool Arme => s_demarre;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            if (!ContentUpdateFlag.Enabled)
                return;
            // Entering twice in the same process creates only one driver.
            if (s_demarre)
                return;
            string causeDIgnorance;
            if (LeBootClientEstIgnore(out causeDIgnorance))
            {
                Debug.Log($"[SolvedexContentUpdates] BOOT_CLIENT_IGNORE cause={causeDIgnorance} etat={ContentUpdateService.Etat.Etat}");
                return;
            }
            // The boot is armed before the driver starts, so the barrier waits from the first
            // scene on.
            s_demarre = true;
            Debug.Log($"[SolvedexContentUpdates] FLAG_ON source={ContentUpdateFlag.Source}");
            var driver = new GameObject("SolvedexContentUpdateDriver");
            // The driver survives scene loads so the boot coroutine is not cut short.
            UnityEngine.Object.DontDestroyOnLoad(driver);
            driver.AddComponent<Driver>().routine = RoutineDeBoot();
        }

        public sealed class Driver : MonoBehaviour
        {
            internal IEnumerator routine;

            private void Start()
            {
                if (routine != null)
                {
                    StartCoroutine(routine);
                    // The routine is cleared after its first start so that a repeated Start cannot
                    // run it a second time.
                    routine = null;
                }
            }
        }

        /// <summary>
        /// Le boot client est ignoré quand le magasin est déjà monté côté serveur dans ce
        /// processus. La raison est rendue dans <paramref name="cause"/>.
        /// </summary>
        public static bool LeBootClientEstIgnore(out string cause)
        {
            cause = null;
            if (ContentUpdateServeur.Monte)
            {
                cause = "magasin-serveur-monte";
                return true;
            }
            return false;
        }

        public static IEnumerator RoutineDeBoot()
        {
            if (!SolvedexOnlineServiceClient.TryCreateConfigured(out var client))
            {
                Debug.Log("[SolvedexContentUpdates] PAS_DE_BACKEND_CONFIGURE — politique non lue.");
                // With no backend, the service still runs with no policy and no shell check, so a
                // verdict is always reached.
                yield return ContentUpdateService.Executer(null, SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsSeul, null, null);
                yield break;
            }

            var coquilleSousLeMinimum = false;
            string capacites = null;
            yield return LireLaPorteDeCoquille(
                client,
                sousLeMinimum => coquilleSousLeMinimum = sousLeMinimum,
                brut => capacites = brut);

            yield return ContentUpdateService.Executer(
                pose => PoserLesCapacites(capacites, pose),
                SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsSeul,
                () => coquilleSousLeMinimum,
                null);
            Debug.Log($"[SolvedexContentUpdates] BOOT_TERMINE {ContentUpdateService.Etat}");
            // The session is not installed for an out-of-date shell, or while the state is still
            // not consulted.
            if (ContentUpdateService.Etat.Etat != EtatDeMiseAJourDeContenu.CoquillePerimee
                && ContentUpdateService.Etat.Etat != EtatDeMiseAJourDeContenu.Inactif)
            {
                ContentUpdateSession.Installer();
            }
        }

        /// <summary>
        /// Relance manuelle d'un diagnostic non résolu (échec, abandon ou service indisponible),
        /// sans relancer le jeu.
        /// </summary>
        public static IEnumerator Rejouer()
        {
            if (!ContentUpdateFlag.Enabled)
                yield break;
            if (s_relanceEnCours)
                yield break;
            var etat = ContentUpdateService.Etat.Etat;
            // Only unresolved failures can be retried. A ready, disabled or out-of-date-shell
            // state is left as it is.
            if (etat != EtatDeMiseAJourDeContenu.Echec && etat != EtatDeMiseAJourDeContenu.Abandonne
                && etat != EtatDeMiseAJourDeContenu.ServiceIndisponible)
                yield break;
            if (ContentUpdateService.ExecutionEnCours)
                yield break;
            s_relanceEnCours = true;
            try
            {
                // The state is reset before boot runs again, so the barrier stops seeing the old
                // verdict as crossed.
                ContentUpdateService.ReinitialiserLEtat();
                yield return RoutineDeBoot();
            }
            finally
            {
                // The finally block clears the flag even if the coroutine is stopped or throws,
                // which keeps the barrier from staying held.
                s_relanceEnCours = false;
            }
        }

        /// <summary>Une relance manuelle est en cours.</summary>
        public static bool RelanceEnCours => s_relanceEnCours;

        /// <summary>Arme ou désarme le boot sans bootstrap Unity.</summary>
        public static void ArmerPourTests(bool arme) => s_demarre = arme;

        /// <summary>
        /// La lecture de la porte de coquille : lit la politique client du service, la transmet au
        /// contenu retiré, et rend si la coquille est sous le minimum ainsi que les capacités brutes.
        /// </summary>
        public static IEnumerator LireLaPorteDeCoquille(
            SolvedexOnlineServiceClient client,
            Action<bool> sousLeMinimum,
            Action<string> capacitesBrutes = null)
        {
            string capacites = null;

            if (client != null)
                yield return client.GetClientPolicyRaw(resultat =>
                {
                    if (resultat != null && resultat.Success)
                        capacites = resultat.Value;
                });

            // The policy is passed on only when it was actually read. A failed call still reports
            // a shell decision made on null.
            if (capacites != null)
                UI2.UI2ContenuRetire.Recevoir(capacites, "boot", false);
            if (sousLeMinimum != null)
                sousLeMinimum(CoquilleSousLeMinimum(capacites));
            if (capacitesBrutes != null)
                capacitesBrutes(capacites);
        }

        /// <summary>Pose les capacités lues sur le moteur de décision.</summary>
        public static IEnumerator PoserLesCapacites(string capacites, Action<string> pose)
        {
            pose(capacites);
            yield break;
        }

        /// <summary>
        /// La coquille du binaire qui tourne est-elle sous le minimum du service ? Le verdict et sa
        /// cause sont écrits dans le journal.
        /// </summary>
        public static bool CoquilleSousLeMinimum(string capacitesBrutes)
        {
            var decision = UI2.UI2MiseAJour.PoserLaPolitique(capacitesBrutes);
            Debug.Log($"[SolvedexContentUpdates] POLITIQUE_COQUILLE verdict={decision.Verdict} cause={decision.Cause} blocage={UI2.UI2MiseAJour.BlocageEnCours} lien={(string.IsNullOrEmpty(decision.Lien) ? "(aucun)" : "servi")}");
            // Only the out-of-date-shell verdict counts as below the minimum. Every other verdict
            // lets the shell through.
            return decision.Verdict == SolvedexVerdictDeMiseAJour.Obsolete && decision.Cause == SolvedexCauseDeMiseAJour.Coquille;
        }
    }

    /// <summary>
    /// Le drapeau de la mise à jour de contenu Addressables.
    ///
    /// <para>Ordre de résolution : ligne de commande
    /// (<c>-solvedex-content-updates</c> ou <c>-solvedex-no-content-updates</c>), puis variable
    /// d'environnement <c>SOLVEDEX_CONTENT_UPDATES</c>, puis ressource embarquée
    /// <c>Resources/content-updates.json</c>, puis défaut éteint.</para>
    /// </summary>
    public static class ContentUpdateFlag
    {
        public const string EnableFlag = "-solvedex-content-updates";
        public const string DisableFlag = "-solvedex-no-content-updates";
        public const string EnvironmentVariable = "SOLVEDEX_CONTENT_UPDATES";
        /// <summary>Le chemin passé à Resources.Load, sans extension.</summary>
        public const string CheminDeLaRessourceEmbarquee = "content-updates";
        /// <summary>Le fichier de la ressource embarquée dans le projet.</summary>
        public const string FichierDeLaRessourceEmbarquee = "Assets/Resources/content-updates.json";
        /// <summary>La charge utile qui allume le drapeau.</summary>
        public const string ChargeUtileQuiAllume = "{\"enabled\":true}";

        public const string SourceLigneDeCommande = "ligne-de-commande";
        public const string SourceEnvironnement = "environnement";
        public const string SourceEnvironnementIllisible = "environnement-illisible";
        public const string SourceRessourceEmbarquee = "ressource-embarquee";
        public const string SourceDefaut = "defaut";
        public const string SourceForceParBanc = "force-par-banc";

        /// <summary>La ressource n'a jamais été consultée : le drapeau a été tranché plus tôt.</summary>
        public const string RessourceNonConsultee = "non-consultee";
        /// <summary>Aucune ressource embarquée sur ce processus.</summary>
        public const string RessourceAbsente = "absente";
        /// <summary>La ressource embarquée allume le drapeau.</summary>
        public const string RessourceActive = "active";
        /// <summary>La ressource embarquée éteint le drapeau de façon lisible.</summary>
        public const string RessourceInactive = "inactive";
        /// <summary>
        /// La ressource est là mais inexploitable : chargement refusé ou JSON sans champ
        /// enabled lisible.
        /// </summary>
        public const string RessourceIllisible = "illisible";
        /// <summary>Dans l'Editor, la ressource embarquée n'est pas consultée.</summary>
        public const string RessourceIgnoreeEditeur = "ignoree-editeur";

        private static bool? s_resolved;
        private static string s_source = SourceDefaut;
        private static string s_etatDeLaRessource = RessourceNonConsultee;

        /// <summary>
        /// The decision is made once per process and cached. Changing the arguments, environment or
        /// resource afterwards has no effect until ResetForTests.
        /// </summary>
        public static bool Enabled => s_resolved ??= Resolve();

        /// <summary>L'origine de la décision, pour le diagnostic (<see cref="SourceLigneDeCommande"/>…).</summary>
        public static string Source => s_source;

        /// <summary>
        /// L'état de la ressource embarquée au moment de la décision, pour le diagnostic.
        /// </summary>
        public static string EtatDeLaRessource => s_etatDeLaRessource;

        static bool Resolve()
        {
            bool resultat = Resoudre(
                ContentStore.HasCommandLineFlag,
                LireLaVariableDEnvironnement,
                LireLaRessourceEmbarquee,
                Application.isEditor,
                out var source,
                out var etat);
            s_source = source;
            s_etatDeLaRessource = etat;
            if (etat == RessourceIllisible)
                Debug.LogError($"[SolvedexContentUpdates] DEFAUT_EMBARQUE_ILLISIBLE ressource={CheminDeLaRessourceEmbarquee} consequence=mises-a-jour-de-contenu-eteintes remede=reconstruire-le-client-avec-Build-AlphaGame-EmbarquerLeDefautDeContenu");
            else if (etat == RessourceIgnoreeEditeur)
                Debug.Log($"[SolvedexContentUpdates] DEFAUT_EMBARQUE_IGNORE contexte=editeur raison=le-defaut-produit-appartient-au-build consequence=drapeau-decide-par-ligne-de-commande-ou-environnement-seulement");
            return resultat;
        }

        /// <summary>
        /// La décision de drapeau avec toutes ses entrées prises de l'extérieur (en retour :
        /// <paramref name="source"/> et <paramref name="etatDeLaRessource"/>). Aucune lecture
        /// Unity n'a lieu dans cette fonction.
        ///
        /// <para><paramref name="estEditeur"/> : dans l'Editor, la ressource embarquée n'est pas
        /// appliquée, l'état porté est <see cref="RessourceIgnoreeEditeur"/>.</para>
        /// </summary>
        public static bool Resoudre(
            Func<string, bool> drapeauDeLaLigneDeCommande,
            Func<string, string> variableDEnvironnement,
            Func<string> ressourceEmbarquee,
            bool estEditeur,
            out string source,
            out string etatDeLaRessource)
        {
            // The state stays "not consulted" whenever the command line or environment decides,
            // because the resource is only read after both are absent.
            etatDeLaRessource = RessourceNonConsultee;
            if (drapeauDeLaLigneDeCommande != null)
            {
                // When both arguments are given, disabling wins because it is checked first.
                if (drapeauDeLaLigneDeCommande(DisableFlag))
                {
                    source = SourceLigneDeCommande;
                    return false;
                }
                if (drapeauDeLaLigneDeCommande(EnableFlag))
                {
                    source = SourceLigneDeCommande;
                    return true;
                }
            }
            string miseEnEnvironnement = null;
            if (variableDEnvironnement != null)
            {
                // Jamais d'exception depuis cette couche. Une valeur présente mais non
                // booléenne tranche l'état comme illisible.
                try { miseEnEnvironnement = variableDEnvironnement(EnvironmentVariable); }
                catch (Exception) { }
            }
            // An empty or missing variable falls through to the bundled resource. A present value
            // that is not one of the eight recognised words turns the flag off and does not fall
            // through.
            if (!string.IsNullOrEmpty(miseEnEnvironnement))
            {
                // Matching ignores case and surrounding spaces, so " TRUE " turns the flag on.
                string normalisee = miseEnEnvironnement.Trim().ToLowerInvariant();
                if (normalisee == "1" || normalisee == "true" || normalisee == "on" || normalisee == "yes")
                {
                    source = SourceEnvironnement;
                    return true;
                }
                if (normalisee == "0" || normalisee == "false" || normalisee == "off" || normalisee == "no")
                {
                    source = SourceEnvironnement;
                    return false;
                }
                source = SourceEnvironnementIllisible;
                return false;
            }

            string json = null;
            bool accesRefuse = false;
            if (ressourceEmbarquee != null)
            {
                try { json = ressourceEmbarquee(); }
                catch (Exception) { accesRefuse = true; }
            }
            // A resource whose load throws is treated as unreadable, which Resolve reports as an
            // error. A resource that is only missing is reported as absent.
            if (accesRefuse)
            {
                etatDeLaRessource = RessourceIllisible;
                source = SourceDefaut;
                return false;
            }
            if (json == null)
            {
                etatDeLaRessource = RessourceAbsente;
                source = SourceDefaut;
                return false;
            }
            // The Editor check comes after the existence check, so the Editor still reports absent
            // when there is no resource, and reports ignored only when there is one.
            if (estEditeur)
            {
                etatDeLaRessource = RessourceIgnoreeEditeur;
                source = SourceDefaut;
                return false;
            }
            if (!TryLireLaCharge(json, out var allume))
            {
                etatDeLaRessource = RessourceIllisible;
                source = SourceDefaut;
                return false;
            }
            etatDeLaRessource = allume ? RessourceActive : RessourceInactive;
            source = SourceRessourceEmbarquee;
            return allume;
        }

        /// <summary>Lecture pure de la charge utile : un JSON illisible n'a rien établi.</summary>
        public static bool TryLireLaCharge(string json, out bool allume)
        {
            allume = false;
            // Blank or whitespace-only text is reported as unreadable, not as "off".
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                var charge = JsonUtility.FromJson<ChargeDuDefautEmbarque>(json);
                if (charge == null)
                    return false;
                allume = charge.enabled;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string LireLaVariableDEnvironnement(string nom)
            => System.Environment.GetEnvironmentVariable(nom);

        public static string LireLaRessourceEmbarquee()
        {
            var actif = Resources.Load<TextAsset>(CheminDeLaRessourceEmbarquee);
            return actif != null ? actif.text : null;
        }

        public static void ResetForTests()
        {
            s_resolved = null;
            s_source = SourceDefaut;
            s_etatDeLaRessource = RessourceNonConsultee;
        }

        /// <summary>Force le drapeau pour un banc de test.</summary>
        public static void ForceForTests(bool enabled)
        {
            s_resolved = enabled;
            s_source = SourceForceParBanc;
            s_etatDeLaRessource = RessourceNonConsultee;
        }

        [Serializable]
        sealed class ChargeDuDefautEmbarque
        {
            public bool enabled;
        }
    }

    /// <summary>
    /// La frontière « magasin préinstallé → montage serveur ». Elle lit le magasin renseigné de
    /// l'extérieur, vérifie le manifeste actif et ses fichiers, ouvre le contenu Addressables et
    /// pose l'état de la mise à jour de contenu d'après la décision.
    /// </summary>
    public static class ContentUpdateServeur
    {
        /// <summary>Le marqueur du montage serveur dans le journal.</summary>
        public const string Tag = "SOLVEDEX_MONTAGE_SERVEUR";

        public const string EchecMagasinAbsent = "magasin-preinstalle-absent";
        public const string EchecPointeurAbsent = "pointeur-d-activation-absent";
        /// <summary>Le manifeste actif déclare une autre plateforme que celle qui tourne.</summary>
        public const string EchecManifesteAutrePlateforme = "manifeste-d-une-autre-plateforme";
        public const string EchecFichierNonDeclare = "fichier-non-declare";
        public const string EchecMontage = "montage-serveur-impossible";
        /// <summary>Le manifeste actif ne déclare pas de plateforme : rien ne lie le pack à une cible.</summary>
        public const string EchecCibleNonDeclaree = "cible-non-declaree";
        /// <summary>Le manifeste actif ne déclare pas un seul catalogue, celui de la cible.</summary>
        public const string EchecManifesteMultiCible = "manifeste-multi-cible";
        /// <summary>Un fichier est hors du dossier de la plateforme montée.</summary>
        public const string EchecFichierHorsPlateforme = "fichier-hors-plateforme";

        /// <summary>
        /// Le drapeau est éteint alors qu'un magasin est configuré : le serveur refuse plutôt que
        /// de servir une coquille amputée.
        /// </summary>
        public const string EchecDrapeauEteintAvecMagasin = "drapeau-eteint-avec-magasin";

        static bool s_monte;
        static string s_refusHorsDrapeau;

        /// <summary>La variable d'environnement qui porte l'attestation du magasin.</summary>
        public const string AttestationEnvironmentVariable = "SOLVEDEX_CONTENT_STORE_ATTESTATION";
        public const string AttestationVersion = "v1";
        public const string AttestationTag = "CONTENT_STORE_ATTESTATION";
        public const string AttestationAbsente = "absente";
        public const string AttestationIllisible = "illisible";
        public const string AttestationAutreVersion = "autre-version";
        public const string AttestationAutreRelease = "autre-release";
        public const string AttestationAutreManifeste = "autre-manifeste";
        public const string AttestationAutreCompte = "autre-compte-de-fichiers";
        public const string AttestationAutresOctets = "autre-somme-d-octets";
        public const string AttestationAutreProcessus = "autre-processus";
        public const string AttestationProcessusIllisible = "processus-illisible";
        public const string AttestationAutreMagasin = "autre-magasin";

        /// <summary>Le motif du refus « magasin sans drapeau », ou null.</summary>
        public static string RefusHorsDrapeau => s_refusHorsDrapeau;

        /// <summary>Le magasin est monté et ses ressources sont autorisées à servir.</summary>
        public static bool Monte => s_monte;

        /// <summary>
        /// Monte le magasin actif avant le transport. Seul le listener
        /// (<paramref name="listener"/> vrai) monte ; rend vrai quand une décision a été posée.
        /// </summary>
        public static bool MonterAvantLeTransport(bool listener)
        {
            if (!listener)
                return false;
            if (!ContentUpdateFlag.Enabled)
            {
                // With the flag off and no externally configured store, nothing is decided and the
                // transport stays open. A configured store instead records a refusal that
                // AutoriseLeTransport turns into a closed transport.
                if (!ContentStore.MagasinConfigureParLExterieur)
                    return false;
                s_refusHorsDrapeau = EchecDrapeauEteintAvecMagasin;
                Debug.LogError($"[SolvedexContentUpdates] {Tag} CONTENT_STORE_REFUSED release=(aucune) reason={EchecDrapeauEteintAvecMagasin} store={ContentStore.Base} drapeau_source={ContentUpdateFlag.Source} consequence=le-serveur-refuse-plutot-que-servir-une-coquille-amputee");
                return true;
            }
            // Mounting happens only from Inactif. Any state already set, including one from an
            // earlier mount, is left alone and reported as "not decided here".
            if (ContentUpdateService.Etat.Etat != EtatDeMiseAJourDeContenu.Inactif)
            {
                Debug.Log($"[SolvedexContentUpdates] {Tag} ignore=oui cause=etat-deja-pose etat={ContentUpdateService.Etat.Etat}");
                return false;
            }

            var chrono = System.Diagnostics.Stopwatch.StartNew();
            string release = null;
            string verdict;
            string fichier;
            ContentReleaseManifest manifeste;
            try
            {
                manifeste = Verifier(out release, out verdict, out fichier);
            }
            catch (Exception ex)
            {
                manifeste = null;
                verdict = EchecMontage;
                fichier = null;
                Debug.LogError($"[SolvedexContentUpdates] {Tag} exception={ex.GetType().Name} message={ex.Message}");
            }

            // A null manifest carries the reason from Verifier, or EchecMontage if Verifier threw.
            // In both cases the state becomes Echec and true is returned, because a decision was
            // still made.
            if (manifeste == null)
            {
                ContentUpdateService.PoserLeVerdictDuMontage(release, EtatDeMiseAJourDeContenu.Echec, verdict, fichier);
                Debug.LogError($"[SolvedexContentUpdates] {Tag} CONTENT_STORE_REFUSED release={release ?? "(aucune)"} reason={verdict} file={fichier ?? "-"} store={ContentStore.Base}");
                return true;
            }

            ContentUpdateService.PoserLeVerdictDuMontage(release, EtatDeMiseAJourDeContenu.Verification, null, null);
            // Une attestation acceptée permet de ne vérifier que les longueurs ; sinon SHA-256 complet.
            var attestation = AttestationDeCeDemarrage(release, manifeste);
            // A null attestation means it was accepted, and only then does verification drop to
            // lengths. Every refusal reason, including an exception while reading it, leads to
            // full SHA-256.
            var verification = attestation == null
                ? AddressablesContentGate.VerificationDesOctets.LongueursAttestees
                : AddressablesContentGate.VerificationDesOctets.Complete;
            VerificationDuDernierMontage = verification;
            Debug.Log($"[SolvedexContentUpdates] {Tag} CONTENT_STORE_ATTESTATION release={release} verdict={(attestation == null ? "acceptee" : "refusee raison=" + attestation)} verification={(attestation == null ? "longueurs-attestees" : "sha256-complete")}");

            AddressablesContentGate.Resultat resultat;
            try { resultat = AddressablesContentGate.Ouvrir(manifeste, verification); }
            catch (Exception ex)
            {
                resultat = new AddressablesContentGate.Resultat { Echec = EchecMontage, AddressablesTouche = true };
                Debug.LogError($"[SolvedexContentUpdates] {Tag} exception={ex.GetType().Name} message={ex.Message}");
            }

            if (resultat == null || !resultat.Reussi)
            {
                // A failure with no reason given falls back to EchecMontage, so the state never
                // carries an empty failure reason.
                var motif = resultat == null || string.IsNullOrEmpty(resultat.Echec) ? EchecMontage : resultat.Echec;
                ContentUpdateService.PoserLeVerdictDuMontage(release, EtatDeMiseAJourDeContenu.Echec, motif, resultat == null ? null : resultat.FichierRefuse);
                Debug.LogError($"[SolvedexContentUpdates] {Tag} CONTENT_STORE_REFUSED release={release} reason={motif} file={(resultat != null ? resultat.FichierRefuse ?? "-" : "-")} addressables={(resultat != null && resultat.AddressablesTouche ? "touche" : "jamais")}");
                return true;
            }

            // s_monte is set before the Pret state is published. A reader that sees Pret therefore
            // also sees Monte, which lets the boot barrier pass immediately.
            s_monte = true;
            ContentUpdateService.PoserLeVerdictDuMontage(release, EtatDeMiseAJourDeContenu.Pret, null, null);
            chrono.Stop();
            Debug.Log($"[SolvedexContentUpdates] {Tag} CONTENT_STORE_READY release={release} platform={manifeste.platform} files={manifeste.files.Count} bytes={manifeste.TotalLength} catalog={(resultat.CatalogueCharge ?? "(banc)")} verification={(verification == AddressablesContentGate.VerificationDesOctets.LongueursAttestees ? "longueurs-attestees" : "sha256-complete")} verifyMs={resultat.VerificationMs} catalogMs={resultat.CatalogueMs} totalMs={chrono.ElapsedMilliseconds} store={ContentStore.Base}");
            return true;
        }

        /// <summary>
        /// Les vérifications du magasin et du manifeste actif, dans l'ordre des motifs. Rend le
        /// manifeste, ou null avec le motif dans <paramref name="echec"/>.
        /// </summary>
        public static ContentReleaseManifest Verifier(out string release, out string echec, out string fichier)
        {
            release = null;
            echec = null;
            fichier = null;
            string plateforme;
            // The target platform is resolved first. Every later check (platform, single catalog,
            // file prefix) compares against it.
            try { plateforme = ContentBuildTarget.Name(); }
            catch (Exception) { echec = "plateforme-sans-cible-de-contenu"; return null; }
            if (!System.IO.Directory.Exists(ContentStore.Base)) { echec = EchecMagasinAbsent; return null; }

            release = ContentStore.ActiveRelease;
            if (string.IsNullOrEmpty(release)) { echec = EchecPointeurAbsent; return null; }
            var dossier = ContentStore.ReleaseDirectory(release);
            var manifestePath = System.IO.Path.Combine(dossier, "manifest.json");
            if (!System.IO.Directory.Exists(dossier) || !System.IO.File.Exists(manifestePath))
            {
                echec = "manifeste-illisible";
                fichier = "manifest.json";
                return null;
            }

            ContentReleaseManifest manifeste;
            try { manifeste = ContentReleaseManifest.Load(manifestePath); }
            catch (Exception ex)
            {
                Debug.LogError($"[SolvedexContentUpdates] {Tag} manifeste-illisible : {ex.Message}");
                echec = "manifeste-illisible";
                fichier = "manifest.json";
                return null;
            }
            // The active pointer and the manifest it points to must name the same release,
            // compared exactly with case.
            if (!string.Equals(manifeste.release, release, StringComparison.Ordinal)) { echec = "manifeste-d-une-autre-release"; return null; }
            if (string.IsNullOrEmpty(manifeste.platform)) { echec = EchecCibleNonDeclaree; fichier = "manifest.json"; return null; }
            // Un manifeste d'une autre cible n'est jamais monté.
            if (!string.Equals(manifeste.platform, plateforme, StringComparison.Ordinal)) { echec = EchecManifesteAutrePlateforme; return null; }
            // Un seul catalogue, celui de la cible, et tous les fichiers sous <cible>/.
            if (manifeste.catalogs.Count != 1 || !manifeste.catalogs.ContainsKey(plateforme)) { echec = EchecManifesteMultiCible; return null; }
            // Each declared path must start with "<platform>/". A file under another target's
            // folder is refused even if it is declared.
            for (int i = 0; i < manifeste.files.Count; i++)
                if (!manifeste.files[i].path.StartsWith(plateforme + "/", StringComparison.Ordinal)) { echec = EchecFichierHorsPlateforme; fichier = manifeste.files[i].path; return null; }
            try { manifeste.CatalogFor(plateforme); }
            catch (Exception) { echec = "catalogue-absent-du-manifeste"; return null; }
            // Un manifeste qui publie un hash de catalogue est refusé avant tout montage.
            if (AddressablesContentGate.DeclareUnHashDeCatalogue(manifeste, out var pathDuHash)) { echec = "hash-de-catalogue-publie"; fichier = pathDuHash; return null; }
            // This runs last, after the manifest is confirmed consistent. Any file on disk that
            // the manifest does not declare blocks the mount.
            var extra = PremierFichierNonDeclare(dossier, manifeste);
            if (extra != null) { echec = EchecFichierNonDeclare; fichier = extra; return null; }
            return manifeste;
        }

        /// <summary>
        /// Premier fichier présent dans la release et non déclaré par le manifeste, dans un ordre
        /// déterministe (ordinal, récursif).
        /// </summary>
        static string PremierFichierNonDeclare(string dossier, ContentReleaseManifest manifeste)
        {
            var declares = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < manifeste.files.Count; i++) declares.Add(manifeste.files[i].path);
            // The trailing separator is removed so that racine.Length + 1 lands exactly on the
            // first character of each relative path.
            var racine = System.IO.Path.GetFullPath(dossier).TrimEnd(System.IO.Path.DirectorySeparatorChar, '/');
            var trouves = System.IO.Directory.GetFiles(racine, "*", System.IO.SearchOption.AllDirectories);
            // Sorting ordinally makes the reported extra file the same on every run and
            // filesystem.
            System.Array.Sort(trouves, StringComparer.Ordinal);
            for (int i = 0; i < trouves.Length; i++)
            {
                var chemin = System.IO.Path.GetFullPath(trouves[i]);
                // Paths are compared with '/' separators, the same form the manifest's declared
                // paths use.
                var rel = chemin.Length > racine.Length + 1 ? chemin.Substring(racine.Length + 1).Replace('\\', '/') : chemin.Replace('\\', '/');
                // The manifest itself is never declared in its own file list, so it is skipped.
                if (string.Equals(rel, "manifest.json", StringComparison.Ordinal)) continue;
                if (!declares.Contains(rel)) return rel;
            }
            return null;
        }

        /// <summary>Le niveau de vérification du dernier montage (SHA-256 intégral ou longueurs attestées).</summary>
        public static AddressablesContentGate.VerificationDesOctets VerificationDuDernierMontage { get; private set; }

        /// <summary>
        /// Évalue l'attestation du magasin : null quand elle est acceptée, sinon le motif du refus.
        /// Elle doit porter la même release, le même manifeste, le même compte de fichiers et
        /// d'octets, le même magasin et l'identité de ce processus.
        /// </summary>
        public static string EvaluerLAttestation(string attestation, string release, string sha256DuManifeste, int fichiers, long octets, string magasin, string identiteDuProcessus)
        {
            if (string.IsNullOrEmpty(attestation)) return AttestationAbsente;
            var segments = attestation.Split(';');
            // The string must split into exactly the version plus one segment per key in
            // ClesDAttestation, so eight segments for the seven keys. An extra or missing ';'
            // makes it unreadable instead of partly matched.
            if (segments.Length != ClesDAttestation.Length + 1) return AttestationIllisible;
            if (!string.Equals(segments[0], AttestationVersion, StringComparison.Ordinal)) return AttestationAutreVersion;
            var valeurs = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < segments.Length; i++)
            {
                var signe = segments[i].IndexOf('=');
                // A segment needs a non-empty key and a non-empty value: "=x" and "release=" are
                // both rejected as unreadable.
                if (signe <= 0 || signe == segments[i].Length - 1) return AttestationIllisible;
                var cle = segments[i].Substring(0, signe);
                // Unknown keys and repeated keys are both rejected. With the segment count fixed,
                // this means every key is present exactly once, so the dictionary lookups below
                // cannot miss.
                if (System.Array.IndexOf(ClesDAttestation, cle) < 0 || valeurs.ContainsKey(cle)) return AttestationIllisible;
                valeurs[cle] = segments[i].Substring(signe + 1);
            }
            if (!string.Equals(valeurs["release"], release, StringComparison.Ordinal)) return AttestationAutreRelease;
            // The manifest hash compares case-insensitively, so a hex digest in upper or lower
            // case matches. A null or empty computed hash never matches, even against an empty
            // attested value.
            if (string.IsNullOrEmpty(sha256DuManifeste) || !string.Equals(valeurs["manifest_sha256"], sha256DuManifeste, StringComparison.OrdinalIgnoreCase)) return AttestationAutreManifeste;
            // Counts compare as invariant-culture decimal text, so "0042" or "42 " does not match
            // 42.
            if (!string.Equals(valeurs["files"], fichiers.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)) return AttestationAutreCompte;
            if (!string.Equals(valeurs["bytes"], octets.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)) return AttestationAutresOctets;
            var magasinAtteste = NormaliserLeMagasin(valeurs["store"]);
            // Both sides are normalised first, so "C:\\store\\" and "C:/store" are equal. An
            // attested store that normalises to empty is always refused.
            if (magasinAtteste.Length == 0 || !string.Equals(magasinAtteste, NormaliserLeMagasin(magasin), StringComparison.Ordinal)) return AttestationAutreMagasin;
            if (string.IsNullOrEmpty(identiteDuProcessus)) return AttestationProcessusIllisible;
            // The attested pid and start are rebuilt into the same "pid=..;start=.." form that
            // IdentiteDuProcessusCourant returns. An attestation is therefore only accepted by the
            // process it names.
            if (!string.Equals("pid=" + valeurs["pid"] + ";start=" + valeurs["start"], identiteDuProcessus, StringComparison.Ordinal)) return AttestationAutreProcessus;
            return null;
        }

        /// <summary>Le magasin avec des séparateurs '/' et sans slash final.</summary>
        static string NormaliserLeMagasin(string chemin)
            => string.IsNullOrEmpty(chemin) ? string.Empty : chemin.Replace('\\', '/').TrimEnd('/');

        /// <summary>
        /// L'identité de ce processus (pid et heure de démarrage lue dans /proc/self/stat), ou
        /// null quand elle n'est pas lisible.
        /// </summary>
        public static string IdentiteDuProcessusCourant()
        {
            try
            {
                if (!System.IO.File.Exists("/proc/self/stat"))
                    return null;
                var statContenu = System.IO.File.ReadAllText("/proc/self/stat");
                // The command name sits in parentheses and may itself contain spaces or ')', so
                // splitting starts after the last ')'. The +2 skips ") " to reach the state field.
                var finDeLaCommande = statContenu.LastIndexOf(')');
                if (finDeLaCommande < 0 || finDeLaCommande + 2 > statContenu.Length)
                    return null;
                var champs = statContenu.Substring(finDeLaCommande + 2).Split(' ');
                // champs[19] est starttime.
                if (champs.Length <= 19 || string.IsNullOrEmpty(champs[19]))
                    return null;
                return "pid=" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";start=" + champs[19];
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string AttestationDeCeDemarrage(string release, ContentReleaseManifest manifeste)
        {
            try
            {
                var attestation = System.Environment.GetEnvironmentVariable(AttestationEnvironmentVariable);
                if (string.IsNullOrEmpty(attestation))
                    return AttestationAbsente;
                var manifestePath = System.IO.Path.Combine(ContentStore.ReleaseDirectory(release), "manifest.json");
                return EvaluerLAttestation(
                    attestation,
                    release, VerifiedContentStore.ComputeSha256(manifestePath), manifeste.files.Count, manifeste.TotalLength,
                    ContentStore.Base, IdentiteDuProcessusCourant());
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[SolvedexContentUpdates] {Tag} CONTENT_STORE_ATTESTATION exception={ex.GetType().Name} consequence=verification-complete");
                return AttestationIllisible;
            }
        }

        /// <summary>Remet la frontière à zéro.</summary>
        public static void ResetForTests()
        {
            s_monte = false;
            s_refusHorsDrapeau = null;
            VerificationDuDernierMontage = AddressablesContentGate.VerificationDesOctets.Complete;
        }

        /// <summary>
        /// The order does not matter for parsing, but the count sets how many segments the
        /// attestation must have.
        /// </summary>
        static readonly string[] ClesDAttestation = {"release", "manifest_sha256", "files", "bytes", "store", "pid", "start"};
    }
}
