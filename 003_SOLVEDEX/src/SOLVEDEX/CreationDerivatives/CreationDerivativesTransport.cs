/*
 * Downloads and installs one creation derivative inside a Unity coroutine. Acquerir waits for the
 * reader preparation and fetches the descriptor through Obtenir. It then picks the platform
 * variant and stops early if the object is already installed or its marker can be restored. Next
 * it checks the caller's gate and any known budget suspension, streams the package through
 * Recevoir into a reception file, and installs it on a worker task. Every return path of Acquerir
 * ends in Rendre, which sets the outcome and calls the callback. Static state shared by all calls
 * holds interlocked counters and an in-memory map of suspensions, which 429 refusals fill and
 * later acquisitions consult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Assemblage.Fab2;
using SOLVEDEX.UI2;
using Refonte.Hermes;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>Transport HTTP des dérivés de créations.</summary>
    public static class CreationDerivativesTransport
    {
        public const string Tag = "UI2_CREATION_DERIVE";
        /// <summary>
        /// Applied as the UnityWebRequest timeout by Obtenir, so it bounds both the descriptor and
        /// the edge-guard requests. Recevoir sets no timeout of its own.
        /// </summary>
        public const int DelaiDuDescripteurSecondes = 20;

        /// <summary>
        /// Incremented once per package download attempt in Acquerir, whatever the outcome. A 401
        /// replay inside Recevoir still counts once.
        /// </summary>
        private static long requetesDeContenu;
        /// <summary>
        /// Sums the bytes written to the reception file, clamped at zero, including partial or
        /// failed receptions, because Acquerir adds them before checking success.
        /// </summary>
        private static long octetsDeContenu;
        /// <summary>
        /// Incremented after every descriptor fetch, even when the body overflowed or the transport
        /// failed.
        /// </summary>
        private static long requetesDeDescripteur;

        /// <summary>
        /// Set as Motif by Obtenir when the bounded memory handler overflowed. Acquerir tests it
        /// before the transport flag, because that case reports Transport false and Statut 0.
        /// </summary>
        public const string MotifDescripteurTropGros = "descripteur-trop-gros";

        /// <summary>Sorties propres pendant l'initialisation de l'ABI du lecteur.</summary>
        /// <remarks>Le téléchargement est un travail d'intervalle : il ne doit pas attendre indéfiniment si cette préparation
        /// native ne revient pas. La demande de céder reste vérifiée pendant cette attente.</remarks>
        public const double AttenteMaximaleDeLaPreparationSecondes = 45.0;
        /// <summary>
        /// Acquerir prefixes it with "cede:" when the caller asks to yield while the reader is
        /// still preparing.
        /// </summary>
        public const string CodeLecteurEnPreparation = "lecteur-en-preparation";

        /// <summary>Compteurs d'essai de bout en bout.</summary>
        public static long RequetesDeContenu { get { return Interlocked.Read(ref requetesDeContenu); } }
        public static long OctetsDeContenu { get { return Interlocked.Read(ref octetsDeContenu); } }
        public static long RequetesDeDescripteur { get { return Interlocked.Read(ref requetesDeDescripteur); } }
        /// <summary>Octets réellement téléchargés pour le descripteur reçu en dernier.</summary>
        public static long DernierDescripteurOctetsTransferes { get; private set; }
        /// <summary>
        /// Resets only the traffic counters. Budget suspensions are kept and are cleared separately
        /// by OublierLesBudgetsSuspendus.
        /// </summary>
        public static void RemettreLesCompteursAZero()
        {
            Interlocked.Exchange(ref requetesDeContenu, 0L);
            Interlocked.Exchange(ref octetsDeContenu, 0L);
            Interlocked.Exchange(ref requetesDeDescripteur, 0L);
            DernierDescripteurOctetsTransferes = 0L;
        }

        /// <summary>Familles de budget connues localement.</summary>
        public const string BudgetCompte = "compte";
        /// <summary>
        /// These local family names are what FamilleNommee returns and what CleDuBudget puts before
        /// the colon.
        /// </summary>
        public const string BudgetContexte = "contexte";
        public const string BudgetStudio = "studio";
        public const string BudgetAffichage = "affichage";
        /// <summary>En-tête de réponse du descripteur qui nomme le budget servi.</summary>
        public const string EnTeteDuBudget = "X-SOLVEDEX-Creation-Budget";

        /// <summary>Code lisible d'un refus de débit.</summary>
        public const string CodeQuota = "creation_derivative_download_quota";
        /// <summary>Code SYNTHÉTIQUE, posé par le client et jamais émis par le serveur : il donne aux anneaux et aux
        /// journaux le même vocabulaire que les refus réels pour un budget déjà connu suspendu.</summary>
        public const string CodeBudgetSuspendu = CodeQuota + ":budget-suspendu";
        /// <summary>Code synthétique, lui aussi jamais émis par le serveur : cette création attend encore la fin d'un
        /// refus précédent.</summary>
        public const string CodeCreationSuspendue = CodeQuota + ":creation-suspendue";
        /// <summary>Famille locale d'un nom de budget servi par le serveur, null s'il est inconnu.</summary>
        public static string FamilleNommee(string nomServi)
        {
            // Exact, case-sensitive match on the server's name. For example "studio" gives
            // BudgetStudio, while "Studio" or a missing header gives null. With null, Acquerir
            // skips the family check, and a 429 falls back to the per-creation key.
            switch (nomServi)
            {
                case "account": return BudgetCompte;
                case "context": return BudgetContexte;
                case "studio": return BudgetStudio;
                case "display": return BudgetAffichage;
                default: return null;
            }
        }
        /// <summary>
        /// Real time since startup, unaffected by time scale. Suspension end times are stored as
        /// absolute values on this clock.
        /// </summary>
        private static double Horloge() { return Time.realtimeSinceStartupAsDouble; }
        /// <summary>Clé composée d'une famille et d'un compte.</summary>
        public static string CleDuBudget(string famille, string compte) { return famille + ":" + (compte ?? string.Empty); }
        /// <summary>Clé propre à une création : compte, sorte et identifiant.</summary>
        public static string CleDeLaCreation(DemandeDeDerive d) { return "creation:" + (d.Compte ?? string.Empty) + ":" + d.Sorte + ":" + d.Id; }

        /// <summary>Clé OPAQUE de famille d'un budget, extraite du préfixe avant <c>:</c>.</summary>
        public static string FamilleDuBudget(string cle)
        {
            // An empty or null key counts as the account family. "studio:u1" gives "studio", and a
            // key without a colon is returned whole.
            if (string.IsNullOrEmpty(cle)) return BudgetCompte;
            int p = cle.IndexOf(':');
            return p < 0 ? cle : cle.Substring(0, p);
        }
        /// <summary>
        /// Maps a budget or creation key to the absolute Horloge time at which its suspension ends.
        /// Expired entries are removed lazily, when SecondesDeSuspension reads them.
        /// </summary>
        private static readonly Dictionary<string, double> budgetsSuspendus = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>Attente maximale après un refus de quota : une heure.</summary>
        public const int AttenteMaximaleDuQuotaSecondes = 3600;
        /// <summary>Attente par défaut quand aucune consigne n'est donnée.</summary>
        public const int AttenteParDefautDuQuotaSecondes = 30;
        /// <summary>Plafond du corps lu pour y trouver le code d'un refus et son <c>retry_after_seconds</c>.</summary>
        public const int CorpsMaximalDUnRefusDeQuota = 4096;
        /// <summary>Plafond d'octets pour la garde du bord.</summary>
        public const int OctetsMaximauxDeLaGardeDuBord = 65536;

        /// <summary>Secondes restantes avant que ce budget puisse servir un nouveau paquet, 0 s'il n'est pas suspendu.</summary>
        public static double SecondesDeSuspension(string cle)
        {
            double fin;
            if (string.IsNullOrEmpty(cle) || !budgetsSuspendus.TryGetValue(cle, out fin)) return 0.0;
            // Example: an end of 100.0 with the clock at 70.0 returns 30.0. At 100.0 or later the
            // entry is dropped and 0 is returned.
            double reste = fin - Horloge();
            if (reste > 0.0) return reste;
            budgetsSuspendus.Remove(cle);
            return 0.0;
        }

        /// <summary>Ne raccourcit jamais une suspension déjà connue.</summary>
        public static void SuspendreLeBudget(string cle, int secondes)
        {
            // Empty keys and non-positive durations are ignored.
            if (string.IsNullOrEmpty(cle) || secondes <= 0) return;
            double fin = Horloge() + secondes;
            double connue;
            // Keeps the later end: if 500.0 is stored and the new end is 400.0, the stored value
            // stays.
            if (!budgetsSuspendus.TryGetValue(cle, out connue) || connue < fin)
            {
                budgetsSuspendus[cle] = fin;
            }
        }

        /// <summary>Oublie toutes les suspensions connues.</summary>
        public static void OublierLesBudgetsSuspendus() { budgetsSuspendus.Clear(); }

        /// <summary>
        /// Coroutine for one acquisition. The issue fields (Http, Budget, Debite, Telecharge,
        /// Acquis) are filled along the way, and each exit calls Rendre once before yield break.
        /// </summary>
        public static IEnumerator Acquerir(IContexteDesDerives ctx, DemandeDeDerive d, Action<IssueDeDerive> fini)
        {
            IssueDeDerive issue = new IssueDeDerive();
            // The preparation task is polled once per frame rather than awaited, so the coroutine
            // never blocks the main loop.
            Task<bool> preparation = CreationDerivativesLecteur.PreparerAsync();
            double debutDeLAttente = HermesRuntimeCharacterFactory.HorlogeDuDonneur();
            // Each frame first honours the caller's yield request, then the 45-second bound
            // measured on the donor clock. Reaching the bound yields EnAttente with a 30-second
            // retry, not a refusal.
            while (!preparation.IsCompleted)
            {
                if (d.Ceder != null && d.Ceder()) { Rendre(fini, issue, IssueDeDerive.Statut.Interrompu, "cede:" + CodeLecteurEnPreparation); yield break; }
                if (HermesRuntimeCharacterFactory.HorlogeDuDonneur() - debutDeLAttente >= AttenteMaximaleDeLaPreparationSecondes)
                {
                    issue.ReprendreApresSecondes = AttenteParDefautDuQuotaSecondes;
                    Rendre(fini, issue, IssueDeDerive.Statut.EnAttente, "lecteur-en-preparation:echeance");
                    yield break;
                }
                yield return null;
            }
            // A faulted or cancelled task, or a false result, refuses the derivative outright.
            if (preparation.Status != TaskStatus.RanToCompletion || !preparation.Result)
            { Rendre(fini, issue, IssueDeDerive.Statut.Refuse, "creation_reader_abi_self_check_failed"); yield break; }

            FabContrats contrats = CreationDerivativesLecteur.Contrats;
            string abi = contrats.AbiAttendue;
            string plateforme = CreationDerivativesPolitique.Plateforme;
            CreationDerivativesMagasin magasin = CreationDerivativesLecteur.Magasin;
            // The route prefix, the sort, the id and the expected ABI are passed to LireLaReponse
            // to validate the descriptor body.
            string prefixe = CreationDerivativeDescripteur.PrefixeDeLaRoute(d.RouteDuDescripteur);

            CreationDerivativeDescripteur descripteur = null;
            ReponseHttp reponse = null;
            // Body cap of 64 KiB plus 4096, that is 69632 bytes. Passing true records the
            // transferred bytes in DernierDescripteurOctetsTransferes.
            yield return Obtenir(ctx, d.RouteDuDescripteur, 64L * 1024 + 4096,
                r => reponse = r, true);
            Interlocked.Increment(ref requetesDeDescripteur);
            if (reponse.Motif == MotifDescripteurTropGros)
            {
                Rendre(fini, issue, IssueDeDerive.Statut.Refuse, "descripteur_invalide:" + MotifDescripteurTropGros);
                yield break;
            }
            // Transport means a connection or data-processing error, or no response code. This
            // case is retried after 30 seconds instead of being classified.
            if (reponse.Transport)
            {
                issue.ReprendreApresSecondes = AttenteParDefautDuQuotaSecondes;
                Rendre(fini, issue, IssueDeDerive.Statut.EnAttente, "transport:" + (reponse.Motif ?? "-"));
                yield break;
            }
            // Http is recorded before classification so that Rendre's log line shows the status.
            issue.Http = reponse.Statut;
            // Any status other than 200, including 202, goes to ClasserUnRefus, which fills Etat,
            // Code and the retry delay. Rendre then rewrites the same state and code.
            if (reponse.Statut != 200)
            {
                ClasserUnRefus(reponse, issue);
                Rendre(fini, issue, issue.Etat, issue.Code);
                yield break;
            }
            try
            {
                // LireLaReponse signals a failed check by throwing Refus, whose Garde names the
                // check and becomes part of the refusal code.
                descripteur = CreationDerivativeDescripteur.LireLaReponse(reponse.Corps, d.Sorte, d.Id, prefixe, abi);
            }
            catch (CreationDerivativeDescripteur.Refus refus)
            { Rendre(fini, issue, IssueDeDerive.Statut.Refuse, "descripteur_invalide:" + refus.Garde); yield break; }
            CreationDerivativeDescripteur.Variante variante = descripteur.Pour(plateforme);
            if (variante == null)
            { Rendre(fini, issue, IssueDeDerive.Statut.Refuse, "creation_derivative_platform_unavailable"); yield break; }
            // The comparison ignores case. A mismatch is only logged, and acquisition continues
            // with the descriptor's source.
            if (!string.Equals(descripteur.SourceDistribution, d.EmpreinteProjetee, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_SOURCE_TRADUITE id=" + d.Id + " projetee=" + Prefixe(d.EmpreinteProjetee)
                          + " descripteur=" + Prefixe(descripteur.SourceDistribution));
            }
            // Acquis is built before the install checks so that the edge-guard task can later
            // store its result in the same object.
            CreationDerivativesChargeur.Acquis acquis = new CreationDerivativesChargeur.Acquis
            {
                Descripteur = descripteur, Variante = variante,
                Objet = magasin.CheminDeLObjet(variante.FabSha256),
                EmpreinteProjetee = d.EmpreinteProjetee
            };
            // La garde du bord d'un corps est lancée avant toute installation et attendue plus tard.
            if (descripteur.EstUnCorps) acquis.GardeDuBordEnVol = PomperAsync(ObtenirLaGardeDuBord(ctx, d, acquis));
            // Already installed for this ABI and hash: only the projection is noted, on a worker
            // task. No download happens, so Debite and Telecharge stay false.
            if (magasin.Installe(abi, variante.FabSha256))
            {
                // The projected fingerprint is read here, and the worker task receives this copy
                // instead of reading d itself.
                string projetee0 = d.EmpreinteProjetee;
                Task noter = Task.Run(() => magasin.NoterLaProjection(descripteur, variante, projetee0));
                while (!noter.IsCompleted) yield return null;
                issue.Acquis = acquis;
                Rendre(fini, issue, IssueDeDerive.Statut.Pret, "deja-installe");
                yield break;
            }
            // Objet déjà présent sans marqueur : il est revérifié localement avant d'être confirmé, sans trafic
            // ni débit. Si la restauration échoue, l'acquisition ordinaire continue ci-dessous.
            if (File.Exists(acquis.Objet))
            {
                // The restore cap is the smaller of the variant's declared size and the policy
                // ceiling.
                long plafondR = Math.Min(variante.FabOctets, CreationDerivativesPolitique.PlafondDuFab);
                string projeteeR = d.EmpreinteProjetee;
                Task<CreationDerivativesMagasin.Verdict> restauration = Task.Run(
                    () => magasin.RestaurerLeMarqueur(descripteur, variante, contrats, plafondR, projeteeR));
                while (!restauration.IsCompleted) yield return null;
                // Only a task that ran to completion with an Ok verdict confirms the object. A
                // faulted task or a failed verdict falls through to a normal download.
                if (restauration.Status == TaskStatus.RanToCompletion && restauration.Result.Ok)
                {
                    acquis.FichierValide = restauration.Result.Fichier;
                    issue.Acquis = acquis;
                    Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_MARQUEUR_RESTAURE id=" + d.Id
                              + " fab=" + Prefixe(variante.FabSha256) + " octets_transferes=0");
                    Rendre(fini, issue, IssueDeDerive.Statut.Pret, "marqueur-restaure");
                    yield break;
                }
            }
            long plafond = Math.Min(variante.FabOctets, CreationDerivativesPolitique.PlafondDuFab);
            // Once this check passes, plafond equals FabOctets. Example: a 10 MB variant against
            // an 8 MB ceiling is refused before any traffic.
            if (variante.FabOctets > CreationDerivativesPolitique.PlafondDuFab)
            { Rendre(fini, issue, IssueDeDerive.Statut.Refuse, "fab_size_invalid:plafond"); yield break; }

            // Dernière porte avant le téléchargement : si l'appelant la ferme, on cède sans débit.
            string porteAvant = d.PorteDuTelechargement != null ? d.PorteDuTelechargement() : null;
            // A non-empty string from the gate names the reason and ends the acquisition as
            // Interrompu with "cede:" and that reason.
            if (!string.IsNullOrEmpty(porteAvant)) { Rendre(fini, issue, IssueDeDerive.Statut.Interrompu, "cede:" + porteAvant); yield break; }

            // Budget déjà connu suspendu : aucune écriture, aucun trafic, code LOCAL synthétique.
            string nom = FamilleNommee(reponse.Budget);
            // Budget comes from the descriptor's response header. A 429 on the package later
            // replaces it with the family named in the refusal body.
            issue.Budget = nom;
            string cleDeLaCreation = CleDeLaCreation(d);
            // Suspension de la famille nommée par le descripteur, puis celle propre à cette création.
            double suspendu = nom != null ? SecondesDeSuspension(CleDuBudget(nom, d.Compte)) : 0.0;
            double suspenduParCreation = SecondesDeSuspension(cleDeLaCreation);
            if (suspendu > 0.0 || suspenduParCreation > 0.0)
            {
                double attente = Math.Max(suspendu, suspenduParCreation);
                // Example: 12.3 s left on the family and 0 on the creation gives 13. The value is
                // capped at 3600 and floored at 1. The family code wins when both suspensions are
                // active.
                issue.ReprendreApresSecondes = (int)Math.Max(1.0, Math.Ceiling(Math.Min(attente, AttenteMaximaleDuQuotaSecondes)));
                Rendre(fini, issue, IssueDeDerive.Statut.EnAttente,
                       suspendu > 0.0 ? CodeBudgetSuspendu : CodeCreationSuspendue);
                yield break;
            }
            string reception;
            // NouvelleReception supplies the path of the file that receives the package. If it
            // throws, the acquisition waits 30 seconds with the exception's type name in the code.
            try { reception = magasin.NouvelleReception(); }
            catch (Exception e)
            {
                // Stockage absent ou refusé : aucun paquet n'existe encore, aucun jeton n'a été débité.
                issue.ReprendreApresSecondes = AttenteParDefautDuQuotaSecondes;
                Rendre(fini, issue, IssueDeDerive.Statut.EnAttente,
                       "creation_derivative_storage_unavailable:" + e.GetType().Name);
                yield break;
            }
            ReceptionHttp recu = null;
            // Streams the package into the reception file, bounded by plafond and checked against
            // the declared size.
            yield return Recevoir(ctx, variante.FabUrl, reception, plafond, variante.FabOctets, d, r => recu = r);
            Interlocked.Increment(ref requetesDeContenu);
            Interlocked.Add(ref octetsDeContenu, Math.Max(0L, recu.Octets));
            // Debite also counts a 206 response, although Recevoir accepts only 200 as a full
            // success. Either way the flag stays set even if a later step fails.
            issue.Debite = recu.Statut == 200 || recu.Statut == 206;
            // Interruption is tested before success, and the partial file is deleted first.
            if (recu.Interrompu) { Effacer(reception); Rendre(fini, issue, IssueDeDerive.Statut.Interrompu, "interrompu"); yield break; }
            if (!recu.Reussi)
            {
                Effacer(reception);
                issue.Http = recu.Statut;
                // A full disk waits 60 seconds locally. No refusal body is read.
                if (recu.DisquePlein)
                {
                    // Disque plein : attente locale d'une minute, sans lecture du corps.
                    issue.ReprendreApresSecondes = 60;
                    Rendre(fini, issue, IssueDeDerive.Statut.EnAttente, "creation_derivative_storage_unavailable");
                    yield break;
                }
                if (recu.Statut == 429)
                {
                    // The delay comes from Retry-After or from the body, as read by
                    // LireLeRefusDeQuota, capped at 3600. Without one it is 30. Example:
                    // Retry-After 7200 gives 3600.
                    int attente = recu.RetryAfterSecondes >= 1 ? Math.Min(recu.RetryAfterSecondes, AttenteMaximaleDuQuotaSecondes) : AttenteParDefautDuQuotaSecondes;
                    // Sous la famille NOMMÉE quand le paquet refusé l'était, sinon sous la clé de cette création.
                    string nomme = FamilleNommee(recu.BudgetNomme);
                    // With a named family, every creation of that family and account waits.
                    // Otherwise only this creation's key is suspended.
                    SuspendreLeBudget(nomme != null ? CleDuBudget(nomme, d.Compte) : cleDeLaCreation, attente);
                    issue.Budget = nomme;
                    issue.ReprendreApresSecondes = attente;
                    Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_BUDGET_SUSPENDU id=" + d.Id + " budget=" + (nomme != null ? nomme : "non-nomme")
                              + " attente=" + attente + "s nomme=" + (recu.CodeDuRefus != null ? 1 : 0)
                              + " consequence=" + (nomme != null ? "aucun-fab-de-ce-budget-avant-la-fin" : "cette-creation-seule-attend"));
                    // The code is CodeQuota when the body carried it. Otherwise it is the
                    // reception reason, for example "fab_reception:http-429".
                    Rendre(fini, issue, IssueDeDerive.Statut.EnAttente, recu.CodeDuRefus ?? "fab_reception:" + recu.Motif);
                    yield break;
                }
                // Transport failures, a 401 left after the token refresh, 408 and 5xx wait 30
                // seconds. Anything else is refused with no retry, including size overflow and a
                // length mismatch, since those clear the transport flag.
                bool attendre = recu.Transport || recu.Statut == 401 || recu.Statut == 408 || recu.Statut >= 500;
                issue.ReprendreApresSecondes = attendre ? AttenteParDefautDuQuotaSecondes : 0;
                Rendre(fini, issue, attendre ? IssueDeDerive.Statut.EnAttente : IssueDeDerive.Statut.Refuse, "fab_reception:" + recu.Motif);
                yield break;
            }
            // Set only after a complete, length-checked reception.
            issue.Telecharge = true;
            string projeteeI = d.EmpreinteProjetee;
            // Installation hors du fil principal, attendue sans bloquer la coroutine.
            Task<CreationDerivativesMagasin.Verdict> installation = Task.Run(
                () => magasin.Installer(reception, descripteur, variante, contrats, plafond, projeteeI));
            while (!installation.IsCompleted) yield return null;
            // A faulted or cancelled installation deletes the reception file and waits 30 seconds.
            if (installation.Status != TaskStatus.RanToCompletion) { Effacer(reception); /* pas de marqueur */ issue.ReprendreApresSecondes = AttenteParDefautDuQuotaSecondes; Rendre(fini, issue, IssueDeDerive.Statut.EnAttente, "installation-exception"); yield break; }
            CreationDerivativesMagasin.Verdict v = installation.Result;
            // A failed verdict is never final. A storage code waits 60 seconds with the bare code,
            // and any other code waits 30 seconds as "fab_refuse:" plus the code and the guard.
            if (!v.Ok)
            {
                // Disque plein à la déclaration finale : attente locale bornée, jamais un refus comme un autre.
                bool disque = v.Code == "creation_derivative_storage_unavailable";
                issue.ReprendreApresSecondes = disque ? 60 : AttenteParDefautDuQuotaSecondes;
                Rendre(fini, issue, IssueDeDerive.Statut.EnAttente, (disque ? string.Empty : "fab_refuse:") + v.Code + ":" + v.Garde);
                yield break;
            }
            // The validated file comes from the verdict, and the shared Acquis becomes the issue's
            // result.
            acquis.FichierValide = v.Fichier; issue.Acquis = acquis;
            Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_INSTALLE id=" + d.Id + " fab=" + Prefixe(variante.FabSha256) + " octets=" + v.Octets
                      + " shaMs=" + F(v.ShaMs) + " validationMs=" + F(v.ValidationMs) + " deja=" + (v.DejaInstalle ? 1 : 0) + " fil=hors-principal");
            // Rendre does not log Pret outcomes, so the install log above is the only trace of
            // this one.
            Rendre(fini, issue, IssueDeDerive.Statut.Pret, "installe");
        }

        /// <summary>Classe un refus par son <c>reason_code</c> JSON et par son statut HTTP.</summary>
        private static void ClasserUnRefus(ReponseHttp r, IssueDeDerive issue)
        {
            // Stays null, and the delay stays 0, when the body is missing, unparsable or lacks
            // detail.reason_code.
            string code = null;
            int attente = 0;
            try
            {
                // A null body is parsed as an empty array. Any parse exception leaves
                // classification to the status alone.
                FabJsonValeur racine = FabJson.AnalyserDocument(r.Corps ?? new byte[0]);
                if (racine.EstObjet && racine.Essayer("detail", out var detail) && detail.EstObjet)
                {
                    if (detail.Essayer("reason_code", out var c) && c.Sorte == FabJsonSorte.Chaine) code = c.Chaine;
                    // Only an integer value is taken, clamped to the range 0 to 3600.
                    if (detail.Essayer("retry_after_seconds", out var s) && s.Sorte == FabJsonSorte.Entier)
                        attente = (int)Math.Min(AttenteMaximaleDuQuotaSecondes, Math.Max(0L, s.EntierLong));
                }
            }
            catch (Exception) { /* corps illisible : classement par statut seul */ }
            // For example, a 404 without a reason code gives "http-404".
            issue.Code = code ?? "http-" + r.Statut.ToString(CultureInfo.InvariantCulture);
            switch (r.Statut)
            {
                // The ternary always picks 5 within this case, so the wait is max(body delay, 5).
                // A delay of 2 gives 5, and 20 gives 20.
                case 202:                // dérivé en préparation : reprise rapide
                    issue.Etat = IssueDeDerive.Statut.EnAttente;
                    issue.ReprendreApresSecondes = Math.Max(attente,
                        r.Statut == 202 ? 5 : AttenteParDefautDuQuotaSecondes);
                    break;
                // Reaching here means Obtenir's single token refresh failed or was already used.
                // The wait is a fixed 30 seconds and ignores the body.
                case 401:                // reprise de jeton en cours
                    issue.Etat = IssueDeDerive.Statut.EnAttente;
                    issue.ReprendreApresSecondes = AttenteParDefautDuQuotaSecondes;
                    break;
                case 408: case 429: case 503:
                    issue.Etat = IssueDeDerive.Statut.EnAttente;
                    // Example: a body delay of 10 gives 30, and 120 gives 120.
                    issue.ReprendreApresSecondes = Math.Max(attente, AttenteParDefautDuQuotaSecondes);
                    break;
                default:
                    // Other 5xx statuses wait like 503. All remaining statuses are refused,
                    // including status 0 from a failed route resolution, whose synthesized body
                    // supplies the code.
                    if (r.Statut >= 500) { issue.Etat = IssueDeDerive.Statut.EnAttente; issue.ReprendreApresSecondes = Math.Max(attente, AttenteParDefautDuQuotaSecondes); }
                    else issue.Etat = IssueDeDerive.Statut.Refuse;
                    break;
            }
        }

        /// <summary>
        /// Route de la garde du bord, DÉDUITE de la route du descripteur : <c>.../derivatives/descriptor</c> devient
        /// <c>.../derivatives/edge-guard</c>. Toute autre route n'a pas de garde.
        /// </summary>
        public static string RouteDeLaGardeDuBord(string routeDuDescripteur)
        {
            // The suffix match is ordinal and case-sensitive. Example:
            // "/api/c/9/derivatives/descriptor" becomes "/api/c/9/derivatives/edge-guard".
            if (string.IsNullOrEmpty(routeDuDescripteur) || !routeDuDescripteur.EndsWith("/derivatives/descriptor", StringComparison.Ordinal))
                return null;
            return routeDuDescripteur.Substring(0, routeDuDescripteur.Length - "descriptor".Length) + "edge-guard";
        }

        /// <summary>
        /// Pompe une coroutine en tâche, en attendant aussi les opérations asynchrones Unity qu'elle rend.
        /// </summary>
        private static async Task PomperAsync(IEnumerator routine)
        {
            // The stack holds nested coroutines. A yielded IEnumerator is pushed and run to its
            // end before its parent resumes, which mirrors Unity's nested coroutine behaviour.
            Stack<IEnumerator> pile = new Stack<IEnumerator>();
            pile.Push(routine);
            while (pile.Count > 0)
            {
                IEnumerator courant = pile.Peek();
                bool suite;
                // The first MoveNext calls run synchronously inside PomperAsync, so the edge-guard
                // request is already sent before the task is returned to Acquerir.
                try { suite = courant.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogWarning("[BBBUI2] UI2_CREATION_DERIVE_GARDE_DU_BORD etat=interrompue raison=" + e.GetType().Name
                                     + " consequence=chapeau-d-aujourd-hui");
                    // An exception stops the pumping and is logged. The task still completes
                    // normally, leaving GardeDuBord unset.
                    break;
                }
                if (!suite) { pile.Pop(); continue; }
                IEnumerator sousRoutine = courant.Current as IEnumerator;
                if (sousRoutine != null) { pile.Push(sousRoutine); continue; }
                AsyncOperation operation = courant.Current as AsyncOperation;
                while (operation != null && !operation.isDone) await Task.Yield();
                // Any other yielded value, null included, costs exactly one Task.Yield.
                if (operation == null) await Task.Yield();
            }
        }

        /// <summary>
        /// Lecture SÉPARÉE de la garde du bord, lancée à l'acquisition et attendue au chargement avant la mise
        /// en scène.
        /// </summary>
        private static IEnumerator ObtenirLaGardeDuBord(IContexteDesDerives ctx, DemandeDeDerive d, CreationDerivativesChargeur.Acquis acquis)
        {
            // Without a guard route, nothing is fetched and Acquis is not touched.
            string routeDeLaGarde = RouteDeLaGardeDuBord(d.RouteDuDescripteur);
            if (routeDeLaGarde == null) yield break;
            ReponseHttp reponse = null;
            // Les octets ne sont pas relevés : le compte du dernier descripteur reste intact.
            yield return Obtenir(ctx, routeDeLaGarde, OctetsMaximauxDeLaGardeDuBord, r => reponse = r, false);
            string etat;
            // A missing response, a transport failure, a non-200 status or a null body all leave
            // GardeDuBord unread. A 404 is logged as absent, and anything else as unavailable with
            // its status.
            if (reponse == null || reponse.Transport || reponse.Statut != 200 || reponse.Corps == null)
            {
                etat = reponse != null && reponse.Statut == 404
                    ? "absente"
                    : "indisponible:" + (reponse != null ? reponse.Statut.ToString(CultureInfo.InvariantCulture) : "-");
            }
            else
            {
                try
                {
                    // An exception while parsing resets GardeDuBord to null and is logged as
                    // unreadable.
                    acquis.GardeDuBord = CosmeticGardeDuBord.Lire(reponse.Corps);
                    etat = "lue octets=" + reponse.Corps.Length;
                }
                catch (Exception e) { acquis.GardeDuBord = null; etat = "illisible:" + e.GetType().Name; }
            }
            Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_GARDE_DU_BORD id=" + d.Id + " etat=" + etat
                      + (acquis.GardeDuBord == null ? " consequence=chapeau-d-aujourd-hui" : string.Empty));
        }

        /// <summary>
        /// Always ends by calling fini with a ReponseHttp, including after a route-resolution
        /// failure.
        /// </summary>
        private static IEnumerator Obtenir(IContexteDesDerives ctx, string route, long plafond, Action<ReponseHttp> fini, bool releverLesOctetsDuDescripteur = true)
        {
            ReponseHttp resultat = new ReponseHttp();
            if (!UI2BackendClient.TryResoudreLaRouteDuPaquet(ctx.BaseUrl, route, out string cible, out string echec))
            {
                // Builds a JSON refusal body with reason_code set to the failure, so
                // ClasserUnRefus reports that code. Status 0 then makes it a refusal.
                resultat.Transport = false; resultat.Statut = 0; resultat.Corps = Encoding.ASCII.GetBytes("{\"detail\":{\"reason_code\":\"" + echec + "\"}}"); resultat.Motif = echec; fini(resultat); yield break;
            }
            // Allows at most one token refresh per call.
            bool rotationFaite = false;
            while (true)
            {
                bool tourne;
                // The token used for the request is the one passed to Rafraichir, so the context
                // can tell which token was rejected.
                string jeton = ctx.Jeton; // capturé à l'envoi, pour ne combiner ni jetons ni réponses
                // The request is disposed at the end of each pass. Everything needed is copied
                // into resultat before that.
                using (UnityWebRequest requete = new UnityWebRequest(cible, "GET"))
                {
                    requete.redirectLimit = 0; // un lien renvoyé par le serveur n'est jamais suivi aveuglément
                    // The bounded memory handler flags Depassee instead of keeping a body larger
                    // than plafond.
                    SolvedexReceptionMemoireBornee reception = new SolvedexReceptionMemoireBornee(plafond);
                    requete.downloadHandler = reception;
                    requete.timeout = DelaiDuDescripteurSecondes;
                    if (!string.IsNullOrEmpty(jeton)) requete.SetRequestHeader("Authorization", "Bearer " + jeton);
                    ctx.PoserLesEnTetes(requete, route);
                    yield return requete.SendWebRequest();
                    // Recorded after every pass. A retry after a 401 overwrites the first
                    // attempt's count.
                    if (releverLesOctetsDuDescripteur) DernierDescripteurOctetsTransferes = (long)requete.downloadedBytes;
                    if (reception.Depassee)
                    {
                        // Jamais un descripteur partiel : un corps trop gros est traité comme absent.
                        resultat.Corps = null; resultat.Statut = 0; resultat.Motif = MotifDescripteurTropGros; resultat.Transport = false;
                    }
                    else
                    {
                        resultat.Statut = requete.responseCode;
                        // HTTP error statuses (4xx, 5xx) are not transport failures. Only
                        // connection or data-processing errors, or a missing response code, are.
                        resultat.Transport = requete.result == UnityWebRequest.Result.ConnectionError || requete.result == UnityWebRequest.Result.DataProcessingError || requete.responseCode <= 0;
                        resultat.Motif = requete.error;
                        // The body is never null in this branch, so later parsers get at least an
                        // empty array.
                        resultat.Corps = reception.Corps() ?? new byte[0];
                        resultat.Budget = requete.GetResponseHeader(EnTeteDuBudget);
                    }
                }
                // A second 401, or a refresh that reports false, is returned as is.
                if (resultat.Statut == 401 && !rotationFaite)
                {
                    rotationFaite = true;
                    tourne = false;
                    yield return ctx.Rafraichir(jeton, route, r => tourne = r);
                    if (tourne) continue;
                }
                break;
            }
            fini(resultat);
        }

        /// <summary>
        /// Streams the package into destination. fini receives a ReceptionHttp whose flags Acquerir
        /// reads in the order Interrompu, Reussi, DisquePlein, 429.
        /// </summary>
        private static IEnumerator Recevoir(IContexteDesDerives ctx, string route, string destination, long plafond, long tailleAttendue, DemandeDeDerive d, Action<ReceptionHttp> fini)
        {
            ReceptionHttp resultat = new ReceptionHttp();
            // A resolution failure leaves Statut 0, Transport false and Reussi false, so Acquerir
            // refuses with "fab_reception:" and the failure.
            if (!UI2BackendClient.TryResoudreLaRouteDuPaquet(ctx.BaseUrl, route, out string cible, out string echec))
            { resultat.Motif = echec; fini(resultat); yield break; }
            bool rotationFaite = false;
            // Valeur portée hors de la requête, qui la dispose avant de rendre la main.
            string retryAfter = null;
            while (true)
            {
                bool tourne;
                // Each attempt starts from an empty file, so a replay after a 401 never appends to
                // the first body.
                Effacer(destination);
                string jeton = ctx.Jeton;      // capturé à l'envoi
                bool interrompu = false;
                SolvedexTransfertSurveille.Issue transfert = null;
                retryAfter = null;
                using (UnityWebRequest requete = new UnityWebRequest(cible, "GET"))
                {
                    SolvedexReceptionFichierBornee reception = new SolvedexReceptionFichierBornee(destination, plafond) { SynchroniserALaFin = false };
                    requete.downloadHandler = reception;
                    // A handler that cannot write from the start ends the call. A full disk is not
                    // a transport failure, and any other write failure is one, which makes
                    // Acquerir wait 30 seconds.
                    if (reception.EcritureEchouee) { resultat.DisquePlein = reception.MotifDEcriture == "disque-plein"; resultat.Motif = reception.MotifDEcriture ?? "ecriture-impossible"; resultat.Transport = !resultat.DisquePlein; fini(resultat); yield break; }
                    requete.redirectLimit = 0; // un lien renvoyé par le serveur n'est jamais suivi aveuglément
                    if (!string.IsNullOrEmpty(jeton)) requete.SetRequestHeader("Authorization", "Bearer " + jeton);
                    ctx.PoserLesEnTetes(requete, route);
                    UnityWebRequest suivie = requete;
                    // The watcher callback reports progress and stops the transfer by returning
                    // true, either on the caller's yield request (marked interrupted) or once the
                    // file handler overflows.
                    yield return SolvedexTransfertSurveille.Envoyer(requete, tailleAttendue, plafond,
                        () => { if (d.Progression != null) d.Progression((long)suivie.downloadedBytes); if (d.Ceder != null && d.Ceder()) { interrompu = true; return true; } return reception.Depassee;},
                        t => transfert = t);
                    resultat.Octets = reception.OctetsEcrits;
                    resultat.Statut = requete.responseCode;
                    resultat.Interrompu = interrompu;
                    // Retry-After is read only for a 429.
                    if (requete.responseCode == 429) retryAfter = requete.GetResponseHeader("Retry-After");
                    string motifDuTransfert = SolvedexTransfertSurveille.Motif(transfert);
                    resultat.Transport = motifDuTransfert != null
                        || requete.result == UnityWebRequest.Result.ConnectionError || requete.result == UnityWebRequest.Result.DataProcessingError || requete.responseCode <= 0;
                    // Priority of reasons: write failure, overflow, watcher reason, non-200
                    // status, length mismatch. Example: 998 bytes written against 1000 declared
                    // gives "longueur-differente-du-descripteur", not a transport failure.
                    if (reception.EcritureEchouee)
                    {
                        resultat.DisquePlein = reception.MotifDEcriture == "disque-plein";
                        resultat.Motif = reception.MotifDEcriture;
                    }
                    else if (reception.Depassee) { resultat.Motif = "taille-au-dessus-du-descripteur"; resultat.Transport = false; }
                    else if (motifDuTransfert != null) { resultat.Motif = motifDuTransfert; }
                    else if (requete.responseCode != 200) { resultat.Motif = "http-" + requete.responseCode.ToString(CultureInfo.InvariantCulture); }
                    else if (reception.OctetsEcrits != tailleAttendue)
                    { resultat.Motif = "longueur-differente-du-descripteur"; resultat.Transport = false; }
                    else { resultat.Reussi = true; }
                }
                // An interrupted transfer is never replayed, even on a 401.
                if (!resultat.Reussi && !resultat.Interrompu
                    && resultat.Statut == 401 && !rotationFaite)
                {
                    // Un 401 rejoue la même requête, une seule fois, avec le nouveau jeton.
                    rotationFaite = true;
                    tourne = false;
                    yield return ctx.Rafraichir(jeton, route, r => tourne = r);
                    if (tourne) continue;
                }
                break;
            }
            // After a 429 the destination file holds the refusal body, which is parsed here for
            // the code, the family and the delay.
            if (resultat.Statut == 429) LireLeRefusDeQuota(destination, retryAfter, resultat);
            fini(resultat);
        }

        /// <summary>Code du refus de quota et délai proposé, dans le corps ou l'en-tête de réessai.</summary>
        private static void LireLeRefusDeQuota(string fichier, string enTete, ReceptionHttp r)
        {
            long attente = 0L;
            // The header wins when it is a whole number of seconds of at least 1.
            // NumberStyles.None rejects signs, so "+30" or a date falls back to the body.
            if (!string.IsNullOrEmpty(enTete) && long.TryParse(enTete.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long secondes) && secondes >= 1) attente = secondes;
            try
            {
                FileInfo info = new FileInfo(fichier);
                // The body is parsed only when it holds between 1 and 4096 bytes.
                if (info.Exists && info.Length > 0 && info.Length <= CorpsMaximalDUnRefusDeQuota)
                {
                    FabJsonValeur racine = FabJson.AnalyserDocument(File.ReadAllBytes(fichier));
                    if (racine.EstObjet && racine.Essayer("detail", out var detail) && detail.EstObjet)
                    {
                        // CodeDuRefus is set only when reason_code equals CodeQuota exactly.
                        if (detail.Essayer("reason_code", out var c) && c.Sorte == FabJsonSorte.Chaine && c.Chaine == CodeQuota) r.CodeDuRefus = CodeQuota;
                        if (detail.Essayer("budget", out var b) && b.Sorte == FabJsonSorte.Chaine) r.BudgetNomme = b.Chaine;
                        // The body delay is used only when the header gave none.
                        if (attente == 0L && detail.Essayer("retry_after_seconds", out var s) && s.Sorte == FabJsonSorte.Entier && s.EntierLong >= 1L) attente = s.EntierLong;
                    }
                }
            }
            catch (Exception) { /* corps illisible */ }
            // Clamped to int range. Acquerir applies the 3600-second cap later.
            r.RetryAfterSecondes = (int)Math.Min(attente, int.MaxValue);
        }

        /// <summary>
        /// Statut 0 with Transport false marks either a resolution failure or an oversized body,
        /// and Motif tells the two apart.
        /// </summary>
        private sealed class ReponseHttp { public long Statut; public byte[] Corps; public bool Transport; public string Motif; public string Budget; }
        private sealed class ReceptionHttp { public bool Reussi; public bool Interrompu; public bool Transport; public bool DisquePlein; public long Statut; public long Octets; public string Motif; public int RetryAfterSecondes; public string CodeDuRefus; public string BudgetNomme; }

        /// <summary>
        /// Overwrites Etat and Code. Only outcomes other than Pret are logged. A null callback is
        /// tolerated.
        /// </summary>
        private static void Rendre(Action<IssueDeDerive> fini, IssueDeDerive issue, IssueDeDerive.Statut etat, string code)
        {
            issue.Etat = etat; issue.Code = code;
            if (etat != IssueDeDerive.Statut.Pret)
                Debug.Log("[BBBUI2] UI2_CREATION_DERIVE_ISSUE etat=" + etat + " code=" + code + " http=" + issue.Http
                          + (issue.ReprendreApresSecondes > 0 ? " reprise_dans=" + issue.ReprendreApresSecondes + "s" : string.Empty)
                          + " consequence=" + (etat == IssueDeDerive.Statut.Refuse ? "indisponible-aucune-fabrique" : "attente"));
            if (fini != null) fini(issue);
        }

        private static void Effacer(string chemin)
        {
            // Deletion failures are swallowed, so callers may call this on paths that do not
            // exist.
            try { if (!string.IsNullOrEmpty(chemin) && File.Exists(chemin)) File.Delete(chemin); }
            catch (Exception) { /* déjà absent */ }
        }

        /// <summary>
        /// Logs show at most the first 12 characters, or "-" when the value is empty.
        /// </summary>
        private static string Prefixe(string sha) { return string.IsNullOrEmpty(sha) ? "-" : sha.Substring(0, Math.Min(12, sha.Length)); }
        /// <summary>
        /// Invariant format with one decimal, for example 3.14159 gives "3.1".
        /// </summary>
        private static string F(double ms) { return ms.ToString("0.0", CultureInfo.InvariantCulture); }
    }
}
