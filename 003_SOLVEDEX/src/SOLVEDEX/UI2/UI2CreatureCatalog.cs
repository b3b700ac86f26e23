/*
 * Resolves creatures by display name or slug against a cast catalogue table that is loaded lazily.
 * It also loads their shell prefabs, either synchronously or through a coroutine, and keeps the
 * loaded shells in a resident cache: two parallel lists ordered from least to most recently
 * served. The cache is split into studio and cast classes, and each class has a budget derived
 * from system memory. Retaining a shell prunes its own class and spares the player's creature, the
 * shell just added, runtime forms still in use and first-place templates. Evicted shells wait in a
 * queue until DechargerCeQuiAEteEvince runs at screen exit. Then the classes are pruned again and
 * shells that no scene renderer shares release their content handles, one budgeted slice per frame
 * while playing. Under RegimeDAvantLaVagueP, eviction instead sweeps unused assets at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Refonte.Hermes;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Facade du catalogue de créatures (HermesCastCatalog) pour l'interface 2.
    /// </summary>
    public static class UI2CreatureCatalog
    {
        public const string CheminRessource = "Refonte/HermesCastCatalog";

        public const string CatalogueAbsentTag = "UI2_CAST_CATALOGUE_ABSENT";

        public const string CreatureInconnueTag = "UI2_CAST_CREATURE_INCONNUE";

        /// <summary>
        /// Cached table; null both before the first attempt and after a failed one, so
        /// chargementTente tells the two apart.
        /// </summary>
        private static HermesCastCatalog catalogue;

        /// <summary>
        /// Set once the first lookup runs, so a missing table is not looked up again until
        /// OublierLeCatalogue or ResetForTests clears it.
        /// </summary>
        private static bool chargementTente;

        /// <summary>
        /// Limits the missing-catalogue warning to one per load attempt.
        /// </summary>
        private static bool catalogueSignale;

        public const string ChargementTag = "UI2_CAST_CHARGEMENT";

        public const string EvictionTag = "UI2_CAST_EVICTION";

        /// <summary>
        /// Base figure for the cast budget; under RegimeDAvantLaVagueP it is the whole budget,
        /// otherwise it is scaled per gigabyte in BorneDeCachePour.
        /// </summary>
        public const int CoquillesPourSeizeGigaoctets = 12;

        public const int MioParCoquille = 16;

        public const int CoquillesMinimum = 8;

        public const int CoquillesMaximum = 32;

        /// <summary>
        /// Switches eviction to an immediate UnloadUnusedAssets sweep, fixes the cast budget at 12,
        /// and disables request priorities and SelectionEnVol.
        /// </summary>
        public static bool RegimeDAvantLaVagueP;

        public const int GabaritsDuStudioMinimum = 1;

        public const int GabaritsDuStudioMaximum = 24;

        /// <summary>
        /// Raised by any eviction or removal from residence; cleared only once
        /// DechargerApresLaFermeture has run.
        /// </summary>
        private static bool dechargeDue;

        public const string DechargeTag = "UI2_CAST_DECHARGE";

        /// <summary>
        /// Ensures that a burst of screen exits schedules only one deferred unload.
        /// </summary>
        private static bool sortiePlanifiee;

        /// <summary>
        /// Pending deferred unloads carry the generation they started with; ResetForTests bumps it
        /// so that an older task neither unloads nor clears a newer flag.
        /// </summary>
        private static int generationSortie;

        /// <summary>
        /// Time budget per frame for handle releases; RendreUneTranche checks it after each key, so
        /// every slice releases at least one.
        /// </summary>
        public const double BudgetDeRenduMs = 2.0;

        /// <summary>
        /// Resident addresses, parallel to coquillesEnCache by index; index 0 is the least recently
        /// served, since EnCache moves each hit to the end.
        /// </summary>
        private static readonly List<string> adressesEnCache = new List<string>();

        private static readonly List<Character> coquillesEnCache = new List<Character>();

        /// <summary>
        /// Evicted shells waiting for the next screen exit, parallel to coquillesARendre; an entry
        /// may hold a null shell when the address was not resident at removal.
        /// </summary>
        private static readonly List<string> adressesARendre = new List<string>();

        private static readonly List<Character> coquillesARendre = new List<Character>();

        /// <summary>
        /// Handle keys queued for sliced release, consumed from the head; the two lists below stay
        /// aligned with it by index.
        /// </summary>
        private static readonly List<string> clesARendre = new List<string>();

        private static readonly List<string> adressesDesClesARendre = new List<string>();

        private static readonly List<Character> coquillesDesClesARendre = new List<Character>();

        /// <summary>
        /// Shells whose instantiation is still running, parallel to fabricationsEnVol;
        /// UneInstanceLaMontre treats them as shown.
        /// </summary>
        private static readonly List<Character> coquillesEnFabrication = new List<Character>();

        private static readonly List<AsyncOperation> fabricationsEnVol = new List<AsyncOperation>();

        /// <summary>
        /// True while a RendreParTranches loop is running; Differer starts a new loop only when it
        /// is false.
        /// </summary>
        private static bool renduPlanifie;

        /// <summary>
        /// Statistics for one sliced run (frames, slices kept back, total and worst milliseconds);
        /// Differer resets them when it starts a run.
        /// </summary>
        private static int imagesDeRendu;

        private static int gardeesALaTranche;

        private static double msDeRendu;

        private static double msDeRenduMax;

        public static int CoquillesRendues;

        public static int PoigneesRendues;

        /// <summary>
        /// Totals as of the last log line, so that each log reports only the difference since then.
        /// </summary>
        private static int coquillesJournalisees;

        private static int poigneesJournalisees;

        private static string momentDuBalayage = string.Empty;

        /// <summary>
        /// The sweep started by Balayer; DechargeEnCours reads it to refuse overlapping sweeps.
        /// </summary>
        private static AsyncOperation dechargeEnVol;

        public static double MsChargement;

        public static double MsDechargement;

        public static int Dechargements;

        /// <summary>
        /// Priority given to requests marked prioritaire; all other requests get 0.
        /// </summary>
        public const int PrioriteDeLaSelection = 2;

        /// <summary>
        /// Resource requests started by Charger; ChargementEnVol drops finished ones lazily as it
        /// reads the list.
        /// </summary>
        private static readonly List<ResourceRequest> requetesEnVol = new List<ResourceRequest>();

        /// <summary>
        /// The latest prioritaire request, which is what SelectionEnVol reports on.
        /// </summary>
        private static ResourceRequest requeteDeSelection;

        /// <summary>
        /// Oublie la table chargée : le prochain accès retentera la ressource.
        /// </summary>
        public static void OublierLeCatalogue()
        {
            // Clearing both flags makes the next lookup load the table again and warn again if it
            // is still missing.
            catalogue = null;
            chargementTente = false;
            catalogueSignale = false;
        }

        /// <summary>
        /// Le catalogue, chargé une fois depuis Resources (via le registre de
        /// contenu); null si la table n'existe pas.
        /// </summary>
        private static HermesCastCatalog Catalogue()
        {
            // Only the first call queries the content registry; any later call returns the cached
            // result, even when that result is null.
            if (!chargementTente)
            {
                chargementTente = true;
                catalogue = SolvedexRegistreDeContenu.Resoudre<HermesCastCatalog>(
                    SolvedexRegistreDeContenu.AdresseDuCatalogueDeCast, CheminRessource);
            }

            // The warning fires once, and fires again only after the flags have been reset.
            if (catalogue == null && !catalogueSignale)
            {
                catalogueSignale = true;
                Debug.LogWarning($"[BBBUI2] {CatalogueAbsentTag} chemin=Resources/{CheminRessource} consequence=aucune-creature-3d-les-silhouettes-restent");
            }

            return catalogue;
        }

        /// <summary>
        /// Préfab runtime de la créature, ressource Resources en cache après
        /// le premier chargement; null si le catalogue ne la connaît pas.
        /// </summary>
        public static Character Prefab(string identifiant)
        {
            // Null or empty identifiers give null, without touching the catalogue.
            if (string.IsNullOrEmpty(identifiant))
            {
                return null;
            }

            // Un personnage généré n'est servi que si sa forme est déjà
            // résidente : il n'est jamais chargé ici.
            if (UI2PersonnagesRuntime.EstUnPersonnageGenere(identifiant))
            {
                // An empty runtime address, or one whose shell was evicted, gives null here rather
                // than starting a build.
                string adresseGeneree = UI2PersonnagesRuntime.Adresse(identifiant);
                return !string.IsNullOrEmpty(adresseGeneree) && EstResidente(adresseGeneree)
                    ? EnCache(adresseGeneree)
                    : null;
            }

            // Catalogue creatures load on demand: a cache miss blocks on a synchronous load in
            // Resoudre.
            HermesCastCatalog.Entry entree = Entree(identifiant);
            return entree == null ? null : Resoudre(entree.rosterPrefabResourcePath);
        }

        /// <summary>
        /// La coquille de l'adresse : celle de la résidence si elle y est,
        /// sinon le chargement lent habituel (la coquille y est retenue).
        /// </summary>
        private static Character Resoudre(string adresse)
        {
            // A hit is also moved to the most recent end of the cache.
            Character residente = EnCache(adresse);
            if (residente != null)
            {
                return residente;
            }

            // Chemin SYNCHRONE volontaire.
            Character coquille = HermesCastShells.LoadShellFromAddress(adresse);
            // Retaining the shell may prune the cast class at once; the new address itself is
            // never the victim.
            Retenir(adresse, coquille);
            return coquille;
        }

        /// <summary>
        /// Outside the old regime the budget follows installed RAM, as computed by
        /// BorneDeCachePour.
        /// </summary>
        public static int CoquillesEnCache => RegimeDAvantLaVagueP
            ? CoquillesPourSeizeGigaoctets
            : BorneDeCachePour(SystemInfo.systemMemorySize);

        /// <summary>
        /// La borne appliquee a une machine de memoire.
        /// </summary>
        public static int BorneDeCachePour(int mioDeRamSysteme)
        {
            // The multiplication runs before the division: 16384 MiB gives 16 GiB, and 16*12/16 =
            // 12. 8192 MiB gives 6, raised to 8. 65536 MiB gives 48, capped to 32. Below 1 GiB the
            // RAM counts as 1 GiB.
            return Mathf.Clamp(Mathf.Max(1, mioDeRamSysteme / 1024) * CoquillesPourSeizeGigaoctets / MioParCoquille, CoquillesMinimum, CoquillesMaximum);
        }

        /// <summary>
        /// L'adresse de la coquille de la créature dans le roster
        /// (rosterPrefabResourcePath); vide si elle est inconnue.
        /// </summary>
        public static string Adresse(string identifiant)
        {
            // An empty address is what Connait reads as an unknown creature.
            if (string.IsNullOrEmpty(identifiant))
            {
                return string.Empty;
            }

            // Un personnage généré n'a pas d'entrée Hermès : son adresse est
            // celle que lui donne le runtime.
            if (UI2PersonnagesRuntime.EstUnPersonnageGenere(identifiant))
            {
                return UI2PersonnagesRuntime.Adresse(identifiant);
            }

            // Entries without a path are never matched by Entree, so a non-null entry here always
            // has an address.
            HermesCastCatalog.Entry entree = Entree(identifiant);
            return entree == null ? string.Empty : entree.rosterPrefabResourcePath;
        }

        /// <summary>
        /// La coquille si l'adresse est résidente, sinon null.
        /// </summary>
        public static Character EnCache(string adresse)
        {
            if (string.IsNullOrEmpty(adresse))
            {
                return null;
            }

            // The search is linear and ordinal, so it costs at most one comparison per resident
            // shell.
            int index = adressesEnCache.IndexOf(adresse);
            if (index < 0)
            {
                return null;
            }

            Character coquille = coquillesEnCache[index];
            // A destroyed Unity object compares equal to null; its stale slot is dropped here, so
            // it counts as a miss.
            if (coquille == null)
            {
                adressesEnCache.RemoveAt(index);
                coquillesEnCache.RemoveAt(index);
                return null;
            }

            // Le servi repasse en dernier : l'éviction prend sa tête.
            adressesEnCache.RemoveAt(index);
            coquillesEnCache.RemoveAt(index);
            adressesEnCache.Add(adresse);
            coquillesEnCache.Add(coquille);
            return coquille;
        }

        /// <summary>
        /// Unlike EnCache, this leaves the order untouched, so asking whether a shell is resident
        /// does not protect it from eviction.
        /// </summary>
        public static bool EstResidente(string adresse)
        {
            if (string.IsNullOrEmpty(adresse))
            {
                return false;
            }

            int index = adressesEnCache.IndexOf(adresse);
            return index >= 0 && coquillesEnCache[index] != null;
        }

        public static void Retenir(string adresse, Character coquille)
        {
            // Null shells and empty addresses are ignored, so neither list ever holds a null when
            // a slot is created.
            if (string.IsNullOrEmpty(adresse) || coquille == null)
            {
                return;
            }

            // A duplicate address is not added a second time; the lookup only refreshes the
            // existing slot to most recent.
            if (EnCache(adresse) != null)
            {
                return;
            }

            // The shell is added before pruning, so the class may briefly go one over its budget;
            // ElaguerLaClasse brings it back within budget.
            adressesEnCache.Add(adresse);
            coquillesEnCache.Add(coquille);
            // On range sa coquille dans le perchoir.
            CosmeticPerchoirPrecuit.Retenir(adresse, coquille.gameObject);

            // Chaque classe plafonne SA borne : les créatures du studio et
            // celles du cast ne s'évincent plus l'une l'autre.
            ElaguerLaClasse(EstUneAdresseDuStudio(adresse), adresse);
        }

        /// <summary>
        /// Evince l'ancienneté d'UNE classe (celle de l'adresse ajoutée).
        /// Hors régime d'avant la vague P, la mémoire de ce qui est évincé
        /// n'est rendue qu'à la sortie d'écran.
        /// </summary>
        private static void ElaguerLaClasse(bool duStudio, string adresse)
        {
            // Both budgets are read on every prune, and each class is counted against its own
            // budget only.
            int borne = duStudio ? GabaritsDuStudioEnCache : CoquillesEnCache;
            // Computed once per prune, so the player's creature stays exempt for every victim
            // picked in this loop.
            string protegee = AdresseDeLaCreatureDuJoueur();
            // Each pass removes one victim and then counts the class again; the loop ends once the
            // class fits its budget or no eligible victim is left.
            while (true)
            {
                int victime = PlusAncienneDeLaClasse(duStudio, borne, protegee, adresse);
                if (victime < 0)
                {
                    break;
                }

                string adresseEviction = adressesEnCache[victime];
                Character coquilleEviction = coquillesEnCache[victime];
                adressesEnCache.RemoveAt(victime);
                coquillesEnCache.RemoveAt(victime);
                // Les formes runtime ne passent pas par la file de décharge :
                // le runtime les gère lui-même.
                if (!RegimeDAvantLaVagueP && !UI2PersonnagesRuntime.EstUneAdresseRuntime(adresseEviction))
                {
                    // Only non-runtime evictions are queued for a later handle release, and only
                    // outside the old regime.
                    AjouterARendre(adresseEviction, coquilleEviction);
                }
                // Every listener is told about the eviction, whatever the regime and whatever the
                // kind of address.
                UI2PersonnagesRuntime.NotifierEviction(adresseEviction);
                HermesCastShells.NotifierEviction(adresseEviction);
                CosmeticPerchoirPrecuit.Oublier(adresseEviction);
                // Set in both regimes, so the next screen exit still runs its pruning and release
                // pass.
                dechargeDue = true;
                if (RegimeDAvantLaVagueP)
                {
                    // Le balayage part des maintenant.
                    double debutBalayage = Time.realtimeSinceStartupAsDouble;
                    // Blocks the frame for the whole sweep; the measured time goes into
                    // MsDechargement and Dechargements.
                    Resources.UnloadUnusedAssets();
                    double balayageMs = (Time.realtimeSinceStartupAsDouble - debutBalayage) * 1000.0;
                    MsDechargement += balayageMs;
                    Dechargements++;
                    Debug.Log($"[BBBUI2] {EvictionTag} adresse={adresseEviction} resident={adressesEnCache.Count}/{borne} action=UnloadUnusedAssets ms={balayageMs:F1}");
                }
                else
                {
                    Debug.Log($"[BBBUI2] {EvictionTag} adresse={adresseEviction} resident={adressesEnCache.Count}/{borne} action=differee-a-la-sortie-de-l-ecran");
                }
            }
        }

        /// <summary>
        /// Le budget de la classe du studio et du jeu de test ("Gabarit" : rôle
        /// amateur).
        /// </summary>
        public static int GabaritsDuStudioEnCache => BorneDuStudioPour(SystemInfo.systemMemorySize);

        /// <summary>
        /// Le budget du studio à une machine : un gabarit sous 3 Go, deux sous
        /// 4 Go, puis la moitié des gigaoctets, entre 2 et le plafond (24).
        /// </summary>
        public static int BorneDuStudioPour(int mioDeRamSysteme)
        {
            // Integer division: 3583 MiB is 3 GiB, so it falls in the two-template tier. 16384 MiB
            // gives 8 templates, and 65536 MiB gives 32, capped at 24.
            int gigaDeRam = Mathf.Max(1, mioDeRamSysteme / 1024);
            if (gigaDeRam < 3)
            {
                return GabaritsDuStudioMinimum;
            }
            if (gigaDeRam < 4)
            {
                return 2;
            }
            return Mathf.Clamp(gigaDeRam / 2, 2, GabaritsDuStudioMaximum);
        }

        /// <summary>
        /// Vrai si l'adresse est une créature du studio : elle compte dans le
        /// SECOND budget.
        /// </summary>
        public static bool EstUneAdresseDuStudio(string adresse)
        {
            // Studio membership is decided by the identifier the runtime derives from the address;
            // an address with no such identifier counts as cast.
            string identifiant = UI2PersonnagesRuntime.IdentifiantDe(adresse);
            return !string.IsNullOrEmpty(identifiant) && UI2CreaturesDeStudio.EstConnue(identifiant);
        }

        /// <summary>Les gabarits du studio actuellement résidents.</summary>
        public static int GabaritsDuStudioResidents
        {
            get
            {
                int gabarits = 0;
                // Walks the whole cache on each read, so it is linear in the number of resident
                // shells.
                foreach (string adresse in adressesEnCache)
                {
                    if (EstUneAdresseDuStudio(adresse))
                    {
                        gabarits++;
                    }
                }

                return gabarits;
            }
        }

        /// <summary>
        /// La créature du JOUEUR (UI2Cosmetiques.CreatureDuJoueur) : son
        /// adresse, ou une chaîne vide s'il n'en a pas. Elle est PROTÉGÉE de
        /// l'éviction.
        /// </summary>
        internal static string AdresseDeLaCreatureDuJoueur()
        {
            // With no chosen creature, the empty string returned here matches no address, so no
            // shell is protected.
            string creature = UI2Cosmetiques.CreatureDuJoueur;
            if (string.IsNullOrEmpty(creature))
            {
                return string.Empty;
            }

            // Catalogue creatures get their roster path; generated ones get the address from the
            // runtime.
            if (!UI2PersonnagesRuntime.EstUnPersonnageGenere(creature))
            {
                return Adresse(creature);
            }

            return UI2PersonnagesRuntime.AdressePour(creature);
        }

        /// <summary>
        /// Index de la plus ancienne créature évinçable (ni la protégée, ni
        /// l'inscrite) d'UNE classe du cache, -1 si la classe tient dans sa
        /// borne ou s'il n'y en a pas.
        /// </summary>
        /// <remarks>
        /// La boucle n'évince que ce qu'elle PEUT évincer : une forme runtime
        /// encore montrée ou clonée n'est jamais choisie.
        /// </remarks>
        private static int PlusAncienneDeLaClasse(bool duStudio, int borne, string protegee, string inscrite)
        {
            // Counts every member of the class, eligible or not, since the budget applies to the
            // whole class.
            int recement = 0;
            int victime = -1;
            // The scan starts at the least recently served end, so the first eligible member found
            // is the oldest one.
            for (int ancien = 0; ancien < adressesEnCache.Count; ancien++)
            {
                string adresse = adressesEnCache[ancien];
                // Members of the other class are neither counted nor considered as victims.
                if (EstUneAdresseDuStudio(adresse) != duStudio)
                {
                    continue;
                }

                recement++;
                // Once a victim is found, the scan goes on only to finish the count.
                if (victime >= 0
                    || string.Equals(adresse, protegee, System.StringComparison.Ordinal)
                    || string.Equals(adresse, inscrite, System.StringComparison.Ordinal))
                {
                    continue;
                }

                // Une forme RUNTIME qui sert encore n'est pas évinçable.
                if (UI2PersonnagesRuntime.EstUneAdresseRuntime(adresse)
                    && (UI2PortraitSuivi.EstMontree(UI2PersonnagesRuntime.IdentifiantDe(adresse))
                        || UI2PersonnagesRuntime.ClonesVivants(adresse) > 0))
                {
                    continue;
                }

                // Un gabarit de première place n'est jamais choisi victime.
                if (duStudio && UI2PrechauffageDeStudio.EstUnePremierePlace(UI2PersonnagesRuntime.IdentifiantDe(adresse)))
                {
                    continue;
                }

                victime = ancien;
            }

            // With a budget of 8 and nine cast shells whose oldest is the player's, the second
            // oldest is the victim. With eight shells, or with nine that are all exempt, the
            // result is -1.
            return recement > borne ? victime : -1;
        }

        /// <summary>
        /// Vrai s'il reste du contenu à rendre par la sortie d'écran.
        /// </summary>
        public static bool DechargeDue => dechargeDue;

        /// <summary>
        /// Les coquilles évincées rendent leur Asset à la sortie d'écran : en
        /// jeu, une image plus tard; hors jeu, tout de suite.
        /// </summary>
        public static void DechargerCeQuiAEteEvince()
        {
            // The play-mode branch returns at once; the unload itself runs on a later frame.
            if (Application.isPlaying)
            {
                // Une rafale de fermetures ne paie qu'une sortie.
                if (!sortiePlanifiee)
                {
                    sortiePlanifiee = true;
                    // The task is discarded on purpose; the generation passed in lets
                    // ResetForTests orphan it.
                    _ = DechargerApresLaFermeture(generationSortie);
                }

                return;
            }

            // Editeur & bancs : le travail reste synchrone.
            DechargerApresLaFermeture();
        }

        /// <summary>
        /// Leaving play mode during the wait cancels the unload; only a matching generation runs
        /// the work.
        /// </summary>
        private static async Task DechargerApresLaFermeture(int generation)
        {
            try
            {
                // Une image pleine passe avant que le rendu des coquilles ne
                // retienne le CPU : les écrans censés s'effacer s'effacent.
                await Awaitable.NextFrameAsync();
                if (Application.isPlaying && generation == generationSortie)
                {
                    DechargerApresLaFermeture();
                }
            }
            finally
            {
                // A stale task leaves the flag alone, so it cannot re-open scheduling for a run
                // started after a reset.
                if (generation == generationSortie)
                {
                    sortiePlanifiee = false;
                }
            }
        }

        /// <summary>
        /// Le vrai départ de l'écran : les classes sont élaguées, les
        /// coquilles évincées rendent leur Asset, et la dette de mémoire est
        /// contractée.
        /// </summary>
        private static void DechargerApresLaFermeture()
        {
            // An empty added address exempts nothing beyond the player's creature and the usual
            // guards, so budgets that shrank, or that an earlier prune could not meet, are
            // enforced here.
            ElaguerLaClasse(false, string.Empty);
            ElaguerLaClasse(true, string.Empty);
            // Runtime forms release before the queue is drained; the order between these two steps
            // is kept as is.
            UI2PersonnagesRuntime.LibererCeQuiNeSertPlus();
            // Only shells that held no handles add bytes to this figure; deferred releases are not
            // counted.
            long octetsRendus = RendreLesCoquillesEvincees();
            // Cleared even when shells stay queued; they are still retried at the next exit.
            dechargeDue = false;
            UI2DetteDeMemoire.Contracter(octetsRendus, "sortie-d-ecran");
        }

        /// <summary>Les coquilles évincées attendant leur décharge.</summary>
        public static int CoquillesARendre => adressesARendre.Count;

        private static void AjouterARendre(string adresse, Character coquille)
        {
            // The queue is keyed by address, so a second eviction of the same address keeps the
            // shell recorded first.
            if (string.IsNullOrEmpty(adresse) || adressesARendre.Contains(adresse))
            {
                return;
            }

            adressesARendre.Add(adresse);
            coquillesARendre.Add(coquille);
        }

        private static long RendreLesCoquillesEvincees()
        {
            long octetsRendus = 0;
            // Built at most once per pass, and only if some shell holds handles, then shared with
            // every RaisonDeGarder call.
            Dictionary<Mesh, List<SkinnedMeshRenderer>> scene = null;
            // La creature du joueur n'est jamais rendue.
            string protegee = AdresseDeLaCreatureDuJoueur();
            // Walking backwards keeps the remaining indices valid across each RemoveAt.
            for (int cursor = adressesARendre.Count - 1; cursor >= 0; cursor--)
            {
                string adresse = adressesARendre[cursor];
                Character coquille = coquillesARendre[cursor];

                // Rallumée entre l'éviction et la décharge : rien à rendre.
                if (adressesEnCache.Contains(adresse))
                {
                    // The address is resident again, so its handles are still needed; it leaves
                    // the queue without any release.
                    adressesARendre.RemoveAt(cursor);
                    coquillesARendre.RemoveAt(cursor);
                    continue;
                }

                // Handles are counted under the shell key derived from the path, and not under the
                // path itself.
                string cle = CleDePoignee(adresse);
                // The RaisonDeGarder check runs only when handles are held; a shell with none is
                // simply dropped and counted as freed memory.
                if (SolvedexRegistreDeContenu.PoigneesTenues(cle) > 0)
                {
                    string raison = RaisonDeGarder(adresse, coquille, protegee, ref scene);
                    if (raison != null)
                    {
                        // Gardée : elle reste dans la file pour la prochaine sortie.
                        Debug.Log($"[BBBUI2] {DechargeTag} adresse={adresse} action=poignee-gardee raison={raison}");
                        continue;
                    }

                    // In play mode the release goes into the sliced queue; editor and test benches
                    // release at once and count the result directly.
                    if (Application.isPlaying)
                    {
                        Differer(cle, adresse, coquille);
                    }
                    else
                    {
                        PoigneesRendues += SolvedexRegistreDeContenu.RendreLesPoignees(cle);
                        CoquillesRendues++;
                    }
                }
                else
                {
                    // A flat estimate of 16 MiB per shell that held no handles, passed on to
                    // UI2DetteDeMemoire.
                    octetsRendus += 16L * 1024 * 1024;
                }

                // Reached for both the deferred path and the handle-free path; only kept shells
                // skip it.
                adressesARendre.RemoveAt(cursor);
                coquillesARendre.RemoveAt(cursor);
            }

            // Only the synchronous path logs here; sliced runs log when RendreParTranches ends.
            if (!Application.isPlaying && CoquillesRendues > 0)
            {
                JournaliserLesRendues(0, 0.0, 0.0);
            }

            return octetsRendus;
        }

        /// <summary>Les poignées en file, rendues par tranches.</summary>
        public static int PoigneesEnAttenteDeRendu => clesARendre.Count;

        internal static void MettreEnFileDeRendu(string cle, string adresse, Character coquille = null)
        {
            // Deduplicated by key, so the first address and shell queued for a key are the ones
            // used.
            if (clesARendre.Contains(cle))
            {
                return;
            }

            clesARendre.Add(cle);
            adressesDesClesARendre.Add(adresse);
            coquillesDesClesARendre.Add(coquille);
        }

        private static void Differer(string cle, string adresse, Character coquille)
        {
            MettreEnFileDeRendu(cle, adresse, coquille);
            // A loop that is already running picks up the new key on its next frame.
            if (renduPlanifie)
            {
                return;
            }

            // The statistics restart with each new loop, so each log line covers one run.
            renduPlanifie = true;
            imagesDeRendu = 0;
            gardeesALaTranche = 0;
            msDeRendu = 0.0;
            msDeRenduMax = 0.0;
            _ = RendreParTranches();
        }

        /// <summary>
        /// Une tranche de rendu par image, dans le budget, tant que la file
        /// n'est pas vide et que le jeu tourne.
        /// </summary>
        private static async Awaitable RendreParTranches()
        {
            try
            {
                // The check happens before each wait, so keys still queued when play mode ends
                // stay in the queue.
                while (clesARendre.Count > 0 && Application.isPlaying)
                {
                    await Awaitable.NextFrameAsync();
                    RendreUneTranche(BudgetDeRenduMs);
                }
            }
            finally
            {
                // Cleared even if a slice throws, so a later Differer can start a fresh loop.
                renduPlanifie = false;
            }

            // The log runs only when at least one slice ran during this loop.
            if (imagesDeRendu > 0)
            {
                JournaliserLesRendues(imagesDeRendu, msDeRendu, msDeRenduMax);
            }
        }

        /// <summary>
        /// Rend des poignées de la file jusqu'à épuiser le budget; renvoie ce
        /// qui reste en file.
        /// </summary>
        internal static int RendreUneTranche(double budgetMs)
        {
            // An empty queue returns early and leaves the frame statistics untouched.
            if (clesARendre.Count == 0)
            {
                return 0;
            }

            double debut = Time.realtimeSinceStartupAsDouble;
            Dictionary<Mesh, List<SkinnedMeshRenderer>> scene = null;
            string protegee = null;
            // Exits only when the queue is empty or the budget is spent; the budget is checked
            // after each key.
            while (clesARendre.Count > 0)
            {
                string cle = clesARendre[0];
                string adresse = adressesDesClesARendre[0];
                Character coquille = coquillesDesClesARendre[0];
                // The key is taken off the queue before it is examined, so a shell kept back
                // leaves this queue and goes back to the screen-exit queue.
                clesARendre.RemoveAt(0);
                adressesDesClesARendre.RemoveAt(0);
                coquillesDesClesARendre.RemoveAt(0);

                // An address that is resident again loses its queued key here without any release.
                if (!adressesEnCache.Contains(adresse))
                {
                    // Looked up lazily, once per slice, and only when some key actually needs it.
                    if (protegee == null)
                    {
                        protegee = AdresseDeLaCreatureDuJoueur();
                    }

                    // The test is on the real null reference: keys queued with no shell are
                    // released directly. A destroyed shell reaches RaisonDeGarder and comes out as
                    // releasable.
                    if (!ReferenceEquals(coquille, null) && RaisonDeGarder(adresse, coquille, protegee, ref scene) != null)
                    {
                        // Revivante : elle repasse par la sortie d'écran.
                        AjouterARendre(adresse, coquille);
                        gardeesALaTranche++;
                    }
                    else
                    {
                        // A shell is counted only when some handle was actually released.
                        int rendues = SolvedexRegistreDeContenu.RendreLesPoignees(cle);
                        if (rendues > 0)
                        {
                            PoigneesRendues += rendues;
                            CoquillesRendues++;
                        }
                    }
                }

                // With a 2 ms budget, a slice whose first key takes 3 ms releases just that key
                // and stops.
                if ((Time.realtimeSinceStartupAsDouble - debut) * 1000.0 >= budgetMs)
                {
                    break;
                }
            }

            // Time is measured once more after the loop, so the last key's cost is included in the
            // frame statistics.
            double ms = (Time.realtimeSinceStartupAsDouble - debut) * 1000.0;
            imagesDeRendu++;
            msDeRendu += ms;
            if (ms > msDeRenduMax)
            {
                msDeRenduMax = ms;
            }

            // The result is how many keys are left, which lets callers drive slices themselves.
            return clesARendre.Count;
        }

        private static void JournaliserLesRendues(int images, double ms, double msMax)
        {
            // Logged counts are differences since the last log, not running totals.
            Debug.Log($"[BBBUI2] {DechargeTag} action=poignees-rendues coquilles={CoquillesRendues - coquillesJournalisees} poignees={PoigneesRendues - poigneesJournalisees} images={images} ms={ms:F1} ms_max_image={msMax:F1} budget_ms={BudgetDeRenduMs:F1} gardees_a_la_tranche={gardeesALaTranche}");
            coquillesJournalisees = CoquillesRendues;
            poigneesJournalisees = PoigneesRendues;
        }

        public static string CleDePoignee(string adresse)
        {
            // The same key is used for counting, deferring and releasing handles.
            return SolvedexRegistreDeContenu.AdresseDeCoquilleDepuisLeChemin(adresse);
        }

        /// <summary>
        /// Pourquoi la poignée de l'adresse doit rester posée, ou null si elle
        /// peut être rendue.
        /// </summary>
        private static string RaisonDeGarder(string adresse, Character coquille, string portee, ref Dictionary<Mesh, List<SkinnedMeshRenderer>> scene)
        {
            // The player's creature is always kept, whatever the state of its shell.
            if (!string.IsNullOrEmpty(portee) && string.Equals(adresse, portee, StringComparison.Ordinal))
            {
                return "creature-portee";
            }

            // A true null reference is kept as possibly alive because there is nothing to inspect.
            // A destroyed shell is not null by reference but fails the Unity null check, so it
            // falls through to releasable.
            if (ReferenceEquals(coquille, null) || (coquille != null && UneInstanceLaMontre(coquille, ref scene)))
            {
                return "instance-vivante";
            }

            return null;
        }

        internal static void NoterUneFabrication(Character coquille, AsyncOperation fabrication)
        {
            // Operations that are already done, or null, are not recorded, so every recorded entry
            // started out pending.
            if (coquille == null || fabrication == null || fabrication.isDone)
            {
                return;
            }

            // Finished entries are purged before each add, which keeps the parallel lists short.
            OublierLesFabricationsFinies();
            coquillesEnFabrication.Add(coquille);
            fabricationsEnVol.Add(fabrication);
        }

        /// <summary>
        /// Builds its own scene table; callers checking several shells should use the ref overload
        /// to share one.
        /// </summary>
        internal static bool UneInstanceLaMontre(Character coquille)
        {
            Dictionary<Mesh, List<SkinnedMeshRenderer>> scene = null;
            return UneInstanceLaMontre(coquille, ref scene);
        }

        internal static bool EnFabrication(Character coquille)
        {
            OublierLesFabricationsFinies();
            foreach (Character enFabrication in coquillesEnFabrication)
            {
                if (ReferenceEquals(enFabrication, coquille))
                {
                    return true;
                }
            }

            return false;
        }

        private static void OublierLesFabricationsFinies()
        {
            // Walking in reverse keeps indices valid while both parallel lists are trimmed.
            for (int index = fabricationsEnVol.Count - 1; index >= 0; index--)
            {
                AsyncOperation fabrication = fabricationsEnVol[index];
                if (fabrication == null || fabrication.isDone)
                {
                    fabricationsEnVol.RemoveAt(index);
                    coquillesEnFabrication.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Vrai si la coquille est en fabrication, si un rendu d'une scène
        /// hors de la coquille partage l'un de ses maillages, ou si elle n'a
        /// aucun maillage à comparer. La table de la scène est construite une
        /// fois et partagée par l'appelant.
        /// </summary>
        internal static bool UneInstanceLaMontre(Character coquille, ref Dictionary<Mesh, List<SkinnedMeshRenderer>> scene)
        {
            if (EnFabrication(coquille))
            {
                return true;
            }

            // The table is built from every SkinnedMeshRenderer that Unity holds, active or
            // inactive, and then reused through the ref parameter.
            if (scene == null)
            {
                scene = new Dictionary<Mesh, List<SkinnedMeshRenderer>>();
                foreach (SkinnedMeshRenderer rendu in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
                {
                    Mesh maillage = rendu != null ? rendu.sharedMesh : null;
                    // Renderers without a mesh, and those that belong to no valid scene such as
                    // prefab assets, are left out.
                    if (maillage == null || !rendu.gameObject.scene.IsValid())
                    {
                        continue;
                    }

                    if (!scene.TryGetValue(maillage, out List<SkinnedMeshRenderer> rendus))
                    {
                        rendus = new List<SkinnedMeshRenderer>(1);
                        scene[maillage] = rendus;
                    }

                    rendus.Add(rendu);
                }
            }

            // Tracks whether the shell has any mesh at all; a shell without one cannot be
            // compared, so it is treated as shown.
            bool aUnMaillage = false;
            Transform racine = coquille.transform;
            foreach (SkinnedMeshRenderer propre in coquille.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Inactive children are included, so a disabled part still counts as a shared
                // mesh.
                Mesh maillage = propre.sharedMesh;
                if (maillage == null)
                {
                    continue;
                }

                aUnMaillage = true;
                if (!scene.TryGetValue(maillage, out List<SkinnedMeshRenderer> partages))
                {
                    continue;
                }

                foreach (SkinnedMeshRenderer partage in partages)
                {
                    // The shell's own renderers in a scene are excluded; only a renderer outside
                    // its hierarchy proves that another instance shows it.
                    if (partage != null && !partage.transform.IsChildOf(racine))
                    {
                        return true;
                    }
                }
            }

            // A shell with meshes that no outside renderer shares gives false, which allows its
            // release.
            return !aUnMaillage;
        }

        /// <summary>
        /// Lance UnloadUnusedAssets si aucun balayage ni chargement n'est en
        /// vol; sinon refuse en donnant la raison.
        /// </summary>
        internal static bool Balayer(string moment, out string refus)
        {
            // A sweep overlapping another sweep or a load is refused, and the reason is reported
            // through refus.
            if (DechargeEnCours)
            {
                refus = "balayage-en-vol";
                return false;
            }

            if (ChargementEnVol)
            {
                refus = "chargement-en-vol";
                return false;
            }

            refus = null;
            // Kept for the log line written when the sweep closes.
            momentDuBalayage = string.IsNullOrEmpty(moment) ? "inconnu" : moment;
            double avant = Time.realtimeSinceStartupAsDouble;
            // The operation is stored before the null check, so DechargeEnCours reflects it from
            // this point on.
            AsyncOperation balayage = Resources.UnloadUnusedAssets();
            dechargeEnVol = balayage;
            // With no operation to wait on, the sweep is closed at once and its time is measured
            // as synchronous.
            if (balayage == null)
            {
                CloreLeBalayage(avant, "synchrone");
                return true;
            }

            // The one-element array is shared by the callback and the check below it, so
            // CloreLeBalayage runs once, whichever of the two sees completion first.
            bool[] clos = new bool[1];
            balayage.completed += _ =>
            {
                if (clos[0])
                {
                    return;
                }

                clos[0] = true;
                CloreLeBalayage(avant, "acheve");
            };

            // Covers an operation that had already finished by the time the handler was attached.
            if (balayage.isDone && !clos[0])
            {
                clos[0] = true;
                CloreLeBalayage(avant, "acheve");
            }

            return true;
        }

        /// <summary>
        /// Null once CloreLeBalayage has run, so a finished sweep no longer blocks Balayer.
        /// </summary>
        public static bool DechargeEnCours => dechargeEnVol != null && !dechargeEnVol.isDone;

        private static void CloreLeBalayage(double debut, string moment)
        {
            // Cleared first, so a Balayer called from the log path would not see a sweep in
            // flight.
            dechargeEnVol = null;
            double ms = (Time.realtimeSinceStartupAsDouble - debut) * 1000.0;
            MsDechargement += ms;
            Dechargements++;
            Debug.Log($"[BBBUI2] {DechargeTag} ms={ms:F1} resident={adressesEnCache.Count}/{CoquillesEnCache} moment={momentDuBalayage} mesure={moment}");
        }

        /// <summary>
        /// Retire l'adresse de la résidence et la met en file pour la
        /// prochaine sortie d'écran (sauf forme runtime).
        /// </summary>
        public static void RetirerDeLaResidence(string adresse)
        {
            if (string.IsNullOrEmpty(adresse))
            {
                return;
            }

            // Set even when the address is not resident, so the next screen exit still runs its
            // pass.
            dechargeDue = true;
            // A missing address leaves coquille null; the queued entry is then kept for as long as
            // its handles are held.
            int index = adressesEnCache.IndexOf(adresse);
            Character coquille = null;
            if (index >= 0)
            {
                coquille = coquillesEnCache[index];
                adressesEnCache.RemoveAt(index);
                coquillesEnCache.RemoveAt(index);
            }

            // Runtime addresses are only removed from residence; their memory is left to the
            // runtime.
            if (!UI2PersonnagesRuntime.EstUneAdresseRuntime(adresse))
            {
                AjouterARendre(adresse, coquille);
            }
        }

        public static void RemettreLesCompteursDeMesure()
        {
            MsChargement = 0.0;
            MsDechargement = 0.0;
            Dechargements = 0;
        }

        public static void ViderLeCachePourLesBancs()
        {
            // The catalogue and the scheduling flags are left as they are; ResetForTests handles
            // those.
            UI2PersonnagesRuntime.ResetForTests();
            adressesEnCache.Clear();
            coquillesEnCache.Clear();
            dechargeDue = false;
            requeteDeSelection = null;
            requetesEnVol.Clear();
            dechargeEnVol = null;
            adressesARendre.Clear();
            coquillesARendre.Clear();
            clesARendre.Clear();
            adressesDesClesARendre.Clear();
            coquillesDesClesARendre.Clear();
            coquillesEnFabrication.Clear();
            fabricationsEnVol.Clear();
            momentDuBalayage = string.Empty;
            UI2DetteDeMemoire.ResetForTests();
        }

        public static int CoquillesResidentes => adressesEnCache.Count;

        /// <summary>
        /// Computed by subtraction, so every resident that is not a studio address counts as cast.
        /// </summary>
        public static int CoquillesDuCastResidentes => adressesEnCache.Count - GabaritsDuStudioResidents;

        /// <summary>
        /// Vrai si la classe de l'adresse a déjà atteint son budget.
        /// </summary>
        public static bool ClassePleinePourUnPrechauffage(string adresse, int budgetDuCast)
        {
            // The studio class is measured against its own budget; the cast class against the
            // caller's budget, which may differ from CoquillesEnCache.
            if (EstUneAdresseDuStudio(adresse))
            {
                return GabaritsDuStudioResidents >= GabaritsDuStudioEnCache;
            }

            return CoquillesDuCastResidentes >= budgetDuCast;
        }

        public static IEnumerator Charger(string adresse, Action<Character> fini)
        {
            // Defaults: the request is prioritaire and carries no abandonment check.
            return Charger(adresse, fini, true);
        }

        public static IEnumerator Charger(string adresse, Action<Character> fini, bool prioritaire)
        {
            return Charger(adresse, fini, prioritaire, null);
        }

        /// <summary>
        /// Charge la coquille de l'adresse en arrière-plan et la retient;
        /// fini reçoit la coquille, ou null si elle n'existe pas ou n'est
        /// plus voulue.
        /// </summary>
        public static IEnumerator Charger(string adresse, Action<Character> fini, bool prioritaire, Func<bool> encoreVoulue)
        {
            // The callback is always invoked, even for an empty address, so callers waiting on it
            // are never left hanging.
            if (string.IsNullOrEmpty(adresse))
            {
                fini?.Invoke(null);
                yield break;
            }

            // A hit is also refreshed to most recent, even when it is then rejected below.
            Character residente = EnCache(adresse);
            // Une forme runtime dont l'empreinte est contredite est refabriquée.
            if (residente != null
                && UI2PersonnagesRuntime.EstUneAdresseRuntime(adresse)
                && UI2PersonnagesRuntime.EmpreinteContredite(adresse))
            {
                // The rejected shell stays in the cache; the runtime path that follows rebuilds
                // it.
                residente = null;
            }

            if (residente != null)
            {
                fini?.Invoke(residente);
                yield break;
            }

            // Runtime addresses are entirely delegated: no perchoir request, no timing, no retain
            // here.
            if (UI2PersonnagesRuntime.EstUneAdresseRuntime(adresse))
            {
                yield return UI2PersonnagesRuntime.Charger(adresse, fini, prioritaire);
                yield break;
            }

            // From here on, every exit calls fini once, and the wrapper makes sure FinDuChargement
            // comes first.
            CosmeticPerchoirPrecuit.Demander(adresse);
            Action<Character> finiDemande = fini;
            fini = coquille =>
            {
                CosmeticPerchoirPrecuit.FinDuChargement(adresse);
                finiDemande?.Invoke(coquille);
            };

            double debutDuChargement = Time.realtimeSinceStartupAsDouble;
            // The content path is used when the registry is in content mode or the shell key lies
            // outside the shell set; otherwise a plain Resources request is used.
            if (SolvedexRegistreDeContenu.ParLeContenu
                || SolvedexRegistreDeContenu.HorsCoquille(SolvedexRegistreDeContenu.AdresseDeCoquilleDepuisLeChemin(adresse)))
            {
                Character parLeContenu = null;
                bool abandonnee = false;
                Func<bool> toujoursVoulue = null;
                // The wrapper records any refusal, so that a load the registry dropped midway can
                // be told apart from a missing asset.
                if (encoreVoulue != null)
                {
                    toujoursVoulue = () =>
                    {
                        bool voulue = encoreVoulue();
                        abandonnee |= !voulue;
                        return voulue;
                    };
                }

                yield return SolvedexRegistreDeContenu.ResoudreAsync<GameObject>(
                    CleDePoignee(adresse),
                    adresse,
                    objet => { parLeContenu = objet == null ? null : objet.GetComponent<Character>(); },
                    true,
                    toujoursVoulue);

                // An abandoned load neither retains its shell nor adds to MsChargement.
                if (abandonnee)
                {
                    fini?.Invoke(null);
                    yield break;
                }

                // Time is recorded for completed loads only, whether they succeeded or not.
                MsChargement += (Time.realtimeSinceStartupAsDouble - debutDuChargement) * 1000.0;
                if (parLeContenu != null)
                {
                    Retenir(adresse, parLeContenu);
                }

                fini?.Invoke(parLeContenu);
                yield break;
            }

            // The registry may decline to build a request; that case is reported as a missing
            // shell.
            ResourceRequest requete = SolvedexRegistreDeContenu.RequeteDeResources<GameObject>(
                SolvedexRegistreDeContenu.AdresseDeCoquilleDepuisLeChemin(adresse), adresse);
            if (requete == null)
            {
                fini?.Invoke(null);
                yield break;
            }

            // In the old regime the requests keep their default priority.
            if (!RegimeDAvantLaVagueP)
            {
                requete.priority = prioritaire ? PrioriteDeLaSelection : 0;
            }

            // Only the latest prioritaire request is tracked; an earlier one can still be in
            // flight unseen by SelectionEnVol.
            if (prioritaire)
            {
                requeteDeSelection = requete;
            }

            // Registered so that Balayer refuses to sweep while this request is running.
            requetesEnVol.Add(requete);
            // The coroutine polls once per frame until Unity reports the request done.
            while (!requete.isDone)
            {
                yield return null;
            }

            // Interest is checked only after completion, so an unwanted asset is still fully
            // loaded, but it is not retained.
            if (encoreVoulue != null && !encoreVoulue())
            {
                fini?.Invoke(null);
                yield break;
            }

            MsChargement += (Time.realtimeSinceStartupAsDouble - debutDuChargement) * 1000.0;
            GameObject prefab = requete.asset as GameObject;
            // A prefab without a Character component is reported as null and not retained.
            Character chargee = prefab != null ? prefab.GetComponent<Character>() : null;
            if (chargee != null)
            {
                Retenir(adresse, chargee);
            }

            fini?.Invoke(chargee);
        }

        /// <summary>
        /// Vrai tant qu'une requête de Resources ou une fabrique de
        /// personnages est en vol.
        /// </summary>
        public static bool ChargementEnVol
        {
            get
            {
                // Finished and null requests are dropped in reverse while being read, so this
                // getter also trims the list.
                for (int index = requetesEnVol.Count - 1; index >= 0; index--)
                {
                    ResourceRequest requete = requetesEnVol[index];
                    if (requete == null || requete.isDone)
                    {
                        requetesEnVol.RemoveAt(index);
                    }
                }

                // Runtime factories count too, so a sweep waits for generated characters as well.
                return requetesEnVol.Count > 0
                    || UI2PersonnagesRuntime.FabriquesEnVol > 0
                    || HermesRuntimeCharacterFactory.FabriquesActives > 0;
            }
        }

        /// <summary>
        /// False in the old regime, where priorities are not applied.
        /// </summary>
        public static bool SelectionEnVol => !RegimeDAvantLaVagueP
            && requeteDeSelection != null
            && !requeteDeSelection.isDone;

        public static Sprite PortraitCarre(string identifiant)
        {
            // Generated characters take their portrait from the runtime and never consult the
            // catalogue.
            if (UI2PersonnagesRuntime.EstUnPersonnageGenere(identifiant))
            {
                return UI2PersonnagesRuntime.Portrait(identifiant);
            }

            HermesCastCatalog.Entry entree = Entree(identifiant);
            if (entree != null && entree.scoresSpriteIdle != null)
            {
                return entree.scoresSpriteIdle;
            }

            // Without a sprite on the entry, a shell that is already resident is used; nothing is
            // ever loaded here.
            Character coquille = CoquilleDejaResidente(entree);
            return coquille != null ? coquille.scoresSpriteIdle : null;
        }

        public static Sprite PortraitEnPied(string identifiant)
        {
            if (UI2PersonnagesRuntime.EstUnPersonnageGenere(identifiant))
            {
                return UI2PersonnagesRuntime.Portrait(identifiant, VueDePortrait.EnPied);
            }

            HermesCastCatalog.Entry entree = Entree(identifiant);
            if (entree != null && entree.lobbySpriteIdle != null)
            {
                return entree.lobbySpriteIdle;
            }

            Character coquille = CoquilleDejaResidente(entree);
            return coquille != null ? coquille.lobbySpriteIdle : null;
        }

        public static bool CouleursDe(string identifiant, out Color defaut, out Color equipeUne, out Color equipeDeux)
        {
            // Outputs default to white before the lookup, so an unknown creature gives false with
            // white colors.
            defaut = Color.white;
            equipeUne = Color.white;
            equipeDeux = Color.white;
            HermesCastCatalog.Entry entree = Entree(identifiant);
            if (entree == null)
            {
                return false;
            }

            defaut = entree.colorDefault;
            equipeUne = entree.colorTeamOne;
            equipeDeux = entree.colorTeamTwo;
            return true;
        }

        /// <summary>
        /// La coquille de l'entrée si elle est déjà résidente, sans jamais la
        /// charger.
        /// </summary>
        private static Character CoquilleDejaResidente(HermesCastCatalog.Entry entree)
        {
            if (entree == null || string.IsNullOrEmpty(entree.rosterPrefabResourcePath))
            {
                return null;
            }

            // EstResidente comes first so that a miss returns null without reordering; only a hit
            // is refreshed by EnCache.
            return EstResidente(entree.rosterPrefabResourcePath)
                ? EnCache(entree.rosterPrefabResourcePath)
                : null;
        }

        public static bool Connait(string identifiant)
        {
            // Goes through Adresse, so generated characters count as known as well.
            return !string.IsNullOrEmpty(Adresse(identifiant));
        }

        public static string IdentifiantStable(string identifiant)
        {
            HermesCastCatalog.Entry entree = Entree(identifiant);
            // Null slugs become empty and surrounding spaces are trimmed; unknown creatures also
            // give an empty string.
            return entree == null ? string.Empty : (entree.slug ?? string.Empty).Trim();
        }

        public static string NomAffichable(string identifiant)
        {
            HermesCastCatalog.Entry entree = Entree(identifiant);
            return entree == null ? string.Empty : (entree.displayName ?? string.Empty).Trim();
        }

        /// <summary>
        /// Le portrait carré du type, seulement si une seule entrée du
        /// catalogue porte ce type; sinon null.
        /// </summary>
        public static Sprite PortraitCarreDuType(CharacterType type)
        {
            // None is never resolved to a portrait.
            if (type == CharacterType.None)
            {
                return null;
            }

            HermesCastCatalog table = Catalogue();
            if (table == null || table.entries == null)
            {
                return null;
            }

            Sprite portrait = null;
            foreach (HermesCastCatalog.Entry entree in table.entries)
            {
                if (entree == null || entree.characterType != type || string.IsNullOrEmpty(entree.rosterPrefabResourcePath))
                {
                    continue;
                }

                // Ambiguity is detected through the sprite already taken: once a matching entry
                // has set a non-null portrait, any further match returns null.
                if (portrait != null)
                {
                    return null;
                }

                portrait = entree.scoresSpriteIdle;
            }

            return portrait;
        }

        /// <summary>
        /// L'entrée du catalogue : d'abord par nom affiché, puis par slug,
        /// sans tenir compte de la casse.
        /// </summary>
        private static HermesCastCatalog.Entry Entree(string identifiant)
        {
            // The identifier is normalized by IdentiteClient before any blank check or comparison.
            identifiant = SolvedexRosterDeBaseUnity.IdentiteClient(identifiant);
            if (string.IsNullOrWhiteSpace(identifiant))
            {
                return null;
            }

            HermesCastCatalog table = Catalogue();
            if (table == null || table.entries == null)
            {
                return null;
            }

            // Trimmed once, and compared without case: "foo" matches an entry displayed as "Foo"
            // before any entry whose slug is "foo".
            string cherche = identifiant.Trim();
            foreach (HermesCastCatalog.Entry entree in table.entries)
            {
                if (entree != null
                    && !string.IsNullOrEmpty(entree.rosterPrefabResourcePath)
                    && string.Equals(entree.displayName, cherche, StringComparison.OrdinalIgnoreCase))
                {
                    return entree;
                }
            }

            // Slugs are searched in a second pass, so a display name match always wins over a slug
            // match.
            foreach (HermesCastCatalog.Entry entree in table.entries)
            {
                if (entree != null
                    && !string.IsNullOrEmpty(entree.rosterPrefabResourcePath)
                    && string.Equals(entree.slug, cherche, StringComparison.OrdinalIgnoreCase))
                {
                    return entree;
                }
            }

            return null;
        }

        public static IList<string> NomsConnus()
        {
            // A new list is built on every call; with no table it comes back empty, not null.
            List<string> noms = new List<string>();
            HermesCastCatalog table = Catalogue();
            if (table == null || table.entries == null)
            {
                return noms;
            }

            foreach (HermesCastCatalog.Entry entree in table.entries)
            {
                if (entree != null
                    && !string.IsNullOrEmpty(entree.rosterPrefabResourcePath)
                    && !string.IsNullOrEmpty(entree.displayName))
                {
                    noms.Add(entree.displayName);
                }
            }

            return noms;
        }

        public static void UtiliserPourTests(HermesCastCatalog table)
        {
            catalogue = table;
            // A null table leaves chargementTente false, so the next lookup loads the real table
            // from resources.
            chargementTente = table != null;
            catalogueSignale = false;
        }

        public static void ResetForTests()
        {
            // Bumping the generation orphans any pending deferred unload, so its finally block
            // leaves sortiePlanifiee alone.
            generationSortie++;
            sortiePlanifiee = false;
            catalogue = null;
            chargementTente = false;
            catalogueSignale = false;
        }
    }
}
