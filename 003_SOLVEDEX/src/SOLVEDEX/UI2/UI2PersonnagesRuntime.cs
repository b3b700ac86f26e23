/*
 * Builds and caches generated characters and their portrait sprites behind one static class, keyed
 * by "chr:" addresses. Charger sends base-roster slugs to the creature catalog. Any other address
 * is served from a resident template whose recorded fingerprint still matches the ready package,
 * or else from a single in-flight build task for that address; that task reads a derived body, a
 * kept build or an import. Each finished task is harvested once into gabarits, which also takes
 * its portrait and hands its Character to the catalog. Release of a resident is deferred while
 * clones or descriptions still use it, and LibererCeQuiNeSertPlus frees it later. Portraits sit in
 * an ordered cache of active sprites plus a waiting set, both counted against a per-device byte
 * ceiling, and a waiting sprite is destroyed only once no active Image shows it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le pont entre les créatures SOLVEDEX du paquet et le runtime fermé de Hermes.
    /// Il reçoit une racine validée, la confie au runtime, et garde un seul
    /// exemplaire du résultat pour la page, le framing et l'écran de choix.
    ///
    /// L'adresse est la clé de cache. Deux personnages distincts ne doivent
    /// jamais partager une adresse, ni ne doivent hériter d'un chemin à la
    /// place de leur adresse quand cette dernière manque.
    /// </summary>
    public static class UI2PersonnagesRuntime
    {
        /// <summary>
        /// EstUnPersonnageGenere requires this prefix, compared without regard to case.
        /// </summary>
        public const string PrefixeIdentifiant = "chr_";
        /// <summary>
        /// An address is this scheme followed by the raw identifier, so "chr_a" becomes
        /// "chr:chr_a". EstUneAdresseRuntime checks the scheme with case-sensitive comparison.
        /// </summary>
        public const string SchemaAdresse = "chr:";
        public const string PoseTag = "UI2_CHR_POSE";
        public const string RefusTag = "UI2_CHR_REFUS";
        /// <summary>
        /// InscrireLeSprite evicts the oldest unshown sprite while portraitsOrdonnes holds more
        /// keys than this.
        /// </summary>
        public const int PortraitsMaximum = 256;
        /// <summary>
        /// Byte ceiling for portraits on non-mobile devices (67108864 bytes, that is 64 MiB).
        /// BudgetPortraitsDuPoste picks between this and the phone value.
        /// </summary>
        public const long BudgetPortraitsOctets = 67108864L;
        /// <summary>
        /// Phone ceiling, half the desktop one (33554432 bytes, that is 32 MiB).
        /// </summary>
        public const long BudgetPortraitsTelephoneOctets = 33554432L;
        public const long PortraitsBudgetOctets = 67108864L;
        /// <summary>
        /// Fixed byte cost added to every portrait weight estimate, whether for a reservation, a
        /// sheet or a measured texture.
        /// </summary>
        private const long SurcoutNatifPortrait = 4096L;
        public const string RetenuTag = "UI2_CHR_EVICTION_RETENUE";
        /// <summary>
        /// Reason string a failed build template carries when the cache folder for the fingerprint
        /// cannot be resolved.
        /// </summary>
        public const string MotifLectureRefusee = "paquet-illisible-a-la-lecture";
        /// <summary>
        /// Target for the longest side of a studio thumbnail; PasDeReduction derives the integer
        /// downscale step from it.
        /// </summary>
        public const int CoteDeLaVignette = 256;
        /// <summary>
        /// Side of the square GPU reduction that silhouette framing reads. ShaDuDossier also uses
        /// it as the exact length a fingerprint folder name must have.
        /// </summary>
        public const int CoteDeLaLecture = 64;
        public const float JourDuCadre = 0.05f;
        public const byte SeuilDeLaSilhouette = 8;

        /// <summary>
        /// Hidden parent object for every built template. Porteur creates it lazily and creates it
        /// again if it has been destroyed.
        /// </summary>
        private static GameObject porteur;
        /// <summary>
        /// Diagnostic counters that only grow, exposed through read-only properties and zeroed only
        /// by ResetForTests.
        /// </summary>
        private static int decodagesDeVignettes;
        private static int tentativesDeVignettes;
        private static int reservationsDePortraits;
        private static int balayagesDesImages;

        /// <summary>
        /// Resident templates by address. This dictionary owns them: each one is Disposed when
        /// evicted, released or reset.
        /// </summary>
        private static readonly Dictionary<string, Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> gabarits =
            new Dictionary<string, Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>(StringComparer.Ordinal);
        /// <summary>
        /// Last progress value each build reported for its address. It is written by the progress
        /// callbacks and cleared only by ResetForTests.
        /// </summary>
        private static readonly Dictionary<string, float> progressions = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of portraits in least-recently-used order, oldest first. Eviction scans from the
        /// front for the first key whose sprite no Image shows.
        /// </summary>
        private static readonly List<string> portraitsOrdonnes = new List<string>();
        /// <summary>
        /// Active portrait sprites. Keys are either a bare identifier, a full-length fallback key
        /// or a rendered-sheet key, and they compare without regard to case, unlike the address
        /// dictionaries.
        /// </summary>
        private static readonly Dictionary<string, Sprite> portraits = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Build tasks still in flight, keyed by address, with at most one per address. Recolter
        /// removes an entry only when the task it is given is the one registered.
        /// </summary>
        private static readonly Dictionary<string, System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>> constructions =
            new Dictionary<string, System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>>(StringComparer.Ordinal);
        /// <summary>
        /// Clone objects declared for each address. Destroyed clones are pruned only when
        /// ClonesVivants counts them.
        /// </summary>
        private static readonly Dictionary<string, List<GameObject>> clones = new Dictionary<string, List<GameObject>>(StringComparer.Ordinal);
        /// <summary>
        /// Addresses whose release NotifierEviction deferred because a clone or a description still
        /// used the template.
        /// </summary>
        private static readonly HashSet<string> enAttenteDeLiberation = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Stale residents that EstPerime took out of gabarits while still in use.
        /// LibererCeQuiNeSertPlus disposes each one once nothing holds it.
        /// </summary>
        private static readonly List<KeyValuePair<string, Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>> perimesRetenus =
            new List<KeyValuePair<string, Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>>();
        /// <summary>
        /// The distribution fingerprint each resident, or the build in progress, was made from.
        /// EstPerime and EmpreinteContredite compare it to the ready fingerprint.
        /// </summary>
        private static readonly Dictionary<string, string> empreintesDeFabrication = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Rendered-sheet keys known to be missing or unreadable on disk. This stops repeated
        /// synchronous reads until OublierLAbsence or AccueillirUnRendu clears the key.
        /// </summary>
        private static readonly HashSet<string> absentsDuDisque = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scratch set reused by OctetsDesPortraits so that a texture shared by two sprites is
        /// counted only once.
        /// </summary>
        private static readonly HashSet<Texture2D> texturesComptees = new HashSet<Texture2D>();
        /// <summary>
        /// Identifiers whose sprite was created uncropped during a game. RecadrerUnEnAttente crops
        /// them one at a time.
        /// </summary>
        private static readonly HashSet<string> aRecadrer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sprites evicted from the active cache that an Image may still show. They still count
        /// toward the byte ceiling and are destroyed only once no active Image uses them.
        /// </summary>
        private static readonly Dictionary<string, Sprite> portraitsEnAttente = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Budget des portraits du poste: réduit sur mobile.</summary>
        public static long BudgetPortraitsDuPoste => MobilePlateforme.EstMobile ? BudgetPortraitsTelephoneOctets : BudgetPortraitsOctets;

        /// <summary>Progression de la fabrication: 1 pour un résident à jour,
        /// 0 quand aucune construction n'a encore rapporté.</summary>
        public static float ProgressionDe(string identifiant)
        {
            // Progress is reported against the address, because builds record it under the address
            // and not under the identifier.
            string adresse = AdressePour(identifiant);
            // A resident whose fingerprint is not contradicted reports 1 whatever progress value
            // is stored.
            if (GabaritResident(adresse) != null && !EmpreinteContredite(adresse)) return 1f;
            return progressions.TryGetValue(adresse, out float valeur) ? valeur : 0f;
        }

        public static bool EstUnPersonnageGenere(string identifiant)
        {
            // A name counts as generated only if it is non-empty, is not a base-roster slug and
            // carries the prefix.
            return !string.IsNullOrEmpty(identifiant)
                   && !SolvedexRosterDeBaseUnity.TrySlug(identifiant, out _)
                   && identifiant.StartsWith(PrefixeIdentifiant, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EstUneAdresseRuntime(string adresse)
        {
            return !string.IsNullOrEmpty(adresse) && adresse.StartsWith(SchemaAdresse, StringComparison.Ordinal);
        }

        public static string AdressePour(string identifiant)
        {
            // Nothing is validated here: any string, including one that is not generated, gets the
            // scheme prepended.
            return SchemaAdresse + identifiant;
        }

        public static string IdentifiantDe(string adresse)
        {
            // A string without the scheme yields null rather than an empty identifier.
            if (!EstUneAdresseRuntime(adresse)) return null;
            return adresse.Substring(SchemaAdresse.Length);
        }

        public static string Adresse(string identifiant)
        {
            // The result is empty, never null, both for a name that is not generated and for a
            // package that is not ready.
            if (!EstUnPersonnageGenere(identifiant)) return string.Empty;
            // L'adresse n'existe que pour le dossier d'un paquet prêt.
            if (!string.IsNullOrEmpty(UI2PaquetsDePersonnage.DossierPret(identifiant))) return AdressePour(identifiant);
            return string.Empty;
        }

        /// <summary>Nombre de constructions en vol.</summary>
        public static int FabriquesEnVol => constructions.Count;

        /// <summary>
        /// Callers that give no priority are treated as displayed, that is, prioritized.
        /// </summary>
        public static IEnumerator Charger(string adresse, Action<Character> fini)
        {
            return Charger(adresse, fini, true);
        }

        /// <summary>
        /// Livre le personnage: les créatures de base passent par le catalogue,
        /// les personnages générés par un résident à jour ou par la
        /// construction de leur adresse.
        /// </summary>
        public static IEnumerator Charger(string adresse, Action<Character> fini, bool prioritaire)
        {
            // The identifier is recovered from the address so that base-roster creatures can be
            // recognized and sent to the shared catalog path.
            string identifiant = IdentifiantDe(adresse);
            if (SolvedexRosterDeBaseUnity.TrySlug(identifiant, out string slugDeBase))
            {
                // Le même chemin mutualisé que le reste du studio.
                yield return UI2CreatureCatalog.Charger(UI2CreatureCatalog.Adresse(identifiant), fini, prioritaire);
                yield break;
            }
            // Finished tasks are harvested first, so that a build that has just completed becomes
            // the resident checked below instead of being joined again.
            RecolterLesConstructionsFinies();
            string identifiantDemande = IdentifiantDe(adresse);
            Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit residentPret = GabaritResident(adresse);
            // A resident is served only if it is usable and not stale. EstPerime has a side
            // effect: when the fingerprint differs it evicts the resident, so execution falls
            // through to a fresh build.
            if (residentPret != null && residentPret.Ok && residentPret.Character != null
                && !EstPerime(adresse, identifiantDemande))
            {
                // The resident is being served again, so any deferred release is cancelled and the
                // catalog retains its Character.
                enAttenteDeLiberation.Remove(adresse);
                UI2CreatureCatalog.Retenir(adresse, residentPret.Character);
                Rendre(fini, residentPret.Character);
                yield break;
            }
            System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> tacheDemarree =
                DemarrerOuRejoindreAvecLecture(adresse, identifiantDemande, prioritaire);
            // A null task means there was no identifier, no ready fingerprint or no readable root;
            // the callback still runs, with null.
            if (tacheDemarree == null)
            {
                Rendre(fini, null);
                yield break;
            }
            while (!tacheDemarree.IsCompleted) yield return null;
            // RecolterACompletion may already have harvested this task. In that case Recolter
            // takes its second branch and returns the current resident's Character.
            Rendre(fini, Recolter(adresse, tacheDemarree));
        }

        public static bool EnRoute(string adresse)
        {
            // True only while a build for the address is registered and not yet harvested.
            return !string.IsNullOrEmpty(adresse) && constructions.ContainsKey(adresse);
        }

        // ---------------- Fabrication du personnage (sans singleton) -----------

        /// <summary>
        /// Rejoint la construction de cette adresse ou la démarre depuis
        /// l'empreinte prête du paquet et la racine du cache.
        /// </summary>
        private static System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>
            DemarrerOuRejoindreAvecLecture(string adresse, string identifiant, bool prioritaire)
        {
            // A second caller joins the running build. A prioritized caller promotes its
            // identifier in the admission queue, so a background build gets displayed priority.
            if (constructions.TryGetValue(adresse, out var enVol) && enVol != null)
            {
                if (prioritaire) SOLVEDEX.CreationDerivatives.CreationDerivativesAdmission.Promouvoir(identifiant);
                return enVol;
            }
            // No identifier or no ready fingerprint means there is nothing to read, and the caller
            // receives null.
            if (string.IsNullOrEmpty(identifiant)) return null;
            string sha = UI2PaquetsDePersonnage.ShaPret(identifiant);
            if (sha.Length == 0) return null;
            string racine;
            // Reading the cache root can throw, and that case is handled the same way as a missing
            // package.
            try { racine = UI2PaquetsDePersonnage.Racine; }
            catch (Exception) { return null; }
            System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> tache =
                LireEtConstruire(adresse, identifiant, racine, sha, Porteur(), null, prioritaire);
            // The task is registered before harvesting is attached. If LireEtConstruire completed
            // synchronously, the harvest then finds its own task registered and removes it instead
            // of leaving a completed entry behind.
            constructions[adresse] = tache;
            RecolterACompletion(adresse, tache);
            return tache;
        }

        /// <summary>
        /// Lit le paquet sous son empreinte puis fabrique: le dérivé quand le
        /// mode le permet, sinon une fabrication gardée, sinon l'import du
        /// dossier résolu. Une fabrique de test remplace l'import.
        /// </summary>
        private static async System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>
            LireEtConstruire(string adresse, string identifiant, string racine, string sha, Transform parent,
                Func<string, string, Transform, System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>> fabrique,
                bool prioritaire = true)
        {
            // The derived-body path replaces both other paths whenever the policy allows it.
            if (fabrique == null && SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable)
                return await LireEtRejouerLeDerive(adresse, identifiant, sha, parent, prioritaire);
            // A kept build for this fingerprint is reloaded before any import.
            // RangerUneFoisParSession runs first, so the store is tidied before the first reload
            // of the session.
            if (fabrique == null && UI2FabricationsGardees.Existe(sha))
            {
                UI2FabricationsGardees.RangerUneFoisParSession();
                Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit recharge =
                    await UI2FabricationsGardees.RechargerAsync(sha, UI2PaquetsDePersonnage.DossierDuLienSansHacher(sha),
                        parent, Agent(true), (valeur) => { progressions[adresse] = valeur; });
                if (recharge != null && recharge.Ok)
                {
                    // The ready fingerprint may change while the reload is awaited. A mismatch
                    // discards the reloaded template so that no stale body is stored under the
                    // address.
                    if (!string.Equals(UI2PaquetsDePersonnage.ShaPret(identifiant), sha, StringComparison.OrdinalIgnoreCase))
                    {
                        recharge.Dispose();
                        return new Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit
                            { Ok = false, Raison = "empreinte-changee-pendant-la-lecture" };
                    }
                    empreintesDeFabrication[adresse] = sha;
                    return recharge;
                }
            }
            // Resolving the cache folder runs on the thread pool so that the calling frame is not
            // blocked by disk work.
            string dossier = await System.Threading.Tasks.Task.Run(
                () => UI2PaquetsDePersonnage.ResoudreLeCacheSurLaRacine(racine, sha));
            if (string.IsNullOrEmpty(dossier))
            {
                // A fingerprint with no resolvable folder is recorded as a refused read before the
                // failed template is returned.
                UI2PaquetsDePersonnage.NoterUneLectureRefusee(identifiant, sha);
                return new Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit
                    { Ok = false, Raison = MotifLectureRefusee };
            }
            // The same fingerprint check as above is repeated after the folder lookup, because the
            // lookup was also awaited.
            if (!string.Equals(UI2PaquetsDePersonnage.ShaPret(identifiant), sha, StringComparison.OrdinalIgnoreCase))
            {
                return new Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit
                    { Ok = false, Raison = "empreinte-changee-pendant-la-lecture" };
            }
            // The fingerprint is recorded before building, so EmpreinteDeFabrication already
            // reports it while the import runs.
            empreintesDeFabrication[adresse] = sha;
            // This is null unless the folder name is a 64-character hex string; the import
            // receives it as given.
            string shaDuDossier = ShaDuDossier(dossier);
            if (fabrique != null) return await fabrique(dossier, shaDuDossier, parent);
            Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit gabarit =
                await ConstruireSousBail(adresse, dossier, shaDuDossier, parent);
            if (gabarit != null && gabarit.Ok)
            {
                // Failing to keep the build is only logged; the usable template is still returned.
                try { UI2FabricationsGardees.Garder(sha, gabarit); }
                catch (Exception exception)
                { Debug.LogWarning($"[BBBUI2] UI2_FABRICATION_GARDEE etat=non-gardee raison={exception.GetType().Name}"); }
            }
            return gabarit;
        }

        /// <summary>
        /// Charge le corps dérivé acquis pour ce personnage. Un dérivé absent
        /// ou une lecture refusée est noté contre l'empreinte; une empreinte
        /// changée pendant la lecture rend le résultat caduc.
        /// </summary>
        private static async System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>
            LireEtRejouerLeDerive(string adresse, string identifiant, string sha, UnityEngine.Transform parent,
                bool prioritaire)
        {
            // No acquired derived body counts as a refused read against this fingerprint.
            SOLVEDEX.CreationDerivatives.CreationDerivativesChargeur.Acquis acquis =
                UI2PaquetsDePersonnage.DeriveAcquis(identifiant);
            if (acquis == null)
            {
                UI2PaquetsDePersonnage.NoterUneLectureRefusee(identifiant, sha);
                return new Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit
                    { Ok = false, Raison = "derive-absent" };
            }
            // The callback writes progress under the address, so ProgressionDe can report it while
            // the body loads.
            Action<float> progresser = (valeur) => { progressions[adresse] = valeur; };
            // Displayed requests are queued at Affichee priority and neighbour prefetches at
            // Voisine.
            Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit derive =
                await SOLVEDEX.CreationDerivatives.CreationDerivativesChargeur.ChargerUnCorpsAsync(
                    acquis, parent, Agent(true), progresser, null,
                    prioritaire
                        ? SOLVEDEX.CreationDerivatives.CreationDerivativesAdmission.Priorite.Affichee
                        : SOLVEDEX.CreationDerivatives.CreationDerivativesAdmission.Priorite.Voisine);
            if (derive == null || !derive.Ok)
            {
                // A null result is given the reason "gabarit-nul" so that a failure reason always
                // exists to inspect and return.
                string raisonLue = derive == null ? "gabarit-nul" : (derive.Raison ?? string.Empty);
                // Only failures whose reason contains ":lecture:" are recorded as refused reads;
                // other failures are returned without that note.
                if (raisonLue.IndexOf(":lecture:", StringComparison.Ordinal) >= 0)
                    UI2PaquetsDePersonnage.NoterUneLectureRefusee(identifiant, sha);
                return derive ?? new Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit
                    { Ok = false, Raison = raisonLue };
            }
            // If the ready fingerprint changed during the load, the body is disposed and a failure
            // is returned in its place.
            if (!string.Equals(UI2PaquetsDePersonnage.ShaPret(identifiant), sha, StringComparison.OrdinalIgnoreCase))
            {
                derive.Dispose();
                return new Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit
                    { Ok = false, Raison = "empreinte-changee-pendant-la-lecture" };
            }
            // The fingerprint is recorded only for a body that loaded successfully and is still
            // current.
            empreintesDeFabrication[adresse] = sha;
            return derive;
        }

        /// <summary>
        /// Starts a build from a folder that has already been resolved, or joins the running one;
        /// it does not read the package or check fingerprints.
        /// </summary>
        private static System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> DemarrerOuRejoindre(
            string adresse,
            string dossier,
            string shaDeDistribution)
        {
            // Une seule construction par adresse.
            if (constructions.TryGetValue(adresse, out System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> enVol) && enVol != null)
                return enVol;

            // The build fingerprint comes from the folder name, while the distribution fingerprint
            // recorded for the address comes from the caller.
            string sha = ShaDuDossier(dossier);
            // An empty distribution fingerprint clears the recorded one, so EmpreinteContredite
            // reports a mismatch until the next build records one.
            if (!string.IsNullOrEmpty(shaDeDistribution)) empreintesDeFabrication[adresse] = shaDeDistribution;
            else empreintesDeFabrication.Remove(adresse);
            System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> tache =
                ConstruireSousBail(adresse, dossier, sha, Porteur());
            // The task is registered before harvesting is attached, for the same reason as in
            // DemarrerOuRejoindreAvecLecture.
            constructions[adresse] = tache;
            RecolterACompletion(adresse, tache);
            return tache;
        }

        /// <summary>
        /// The using block encloses the await, so the read lease is held until the import finishes
        /// or throws, and is released in both cases.
        /// </summary>
        private static async System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> ConstruireSousBail(
            string adresse, string dossier, string sha, UnityEngine.Transform parent)
        {
            // Le bail de lecture protège les octets pendant l'import.
            using (UI2CachePaquetsBorne.RetenirLecture(dossier))
            {
                Action<float> progresser = (valeur) => { progressions[adresse] = valeur; };
                // Import builds use a non-priority agent; only derived bodies and kept builds ask
                // for priority.
                return await Refonte.Hermes.HermesRuntimeCharacterFactory.CreerAsync(
                    dossier, sha, parent, Agent(), false, progresser);
            }
        }

        /// <summary>
        /// La cadence de l'import: un budget de trame qui laisse au jeu le
        /// reste de ses millisecondes.
        /// </summary>
        private static GLTFast.IDeferAgent Agent(bool prioritaire = false)
        {
            // Each call makes a new agent, so builds do not share pacing state through this
            // method.
            return new Refonte.Hermes.HermesFrameBudgetDeferAgent(0.002f, prioritaire);
        }

        /// <summary>
        /// Récolte toute construction à sa fin, annulation ou échec compris,
        /// sans jamais propager d'exception.
        /// </summary>
        private static async System.Threading.Tasks.Task RecolterACompletion(
            string adresse,
            System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> tache)
        {
            // Fault and cancellation are swallowed here because Recolter inspects the task status
            // itself. Callers never await this task, so nothing may escape from it.
            try { await tache; }
            catch (Exception) { }
            // A throwing harvest is logged with the exception type and is not rethrown.
            try { Recolter(adresse, tache); }
            catch (Exception exception)
            { Debug.LogWarning($"[BBBUI2] {RefusTag} raison=recolte-{exception.GetType().Name}"); }
        }

        private static void RecolterLesConstructionsFinies()
        {
            if (constructions.Count == 0) return;
            // The keys are copied because Recolter removes entries from constructions during the
            // loop.
            List<string> adresses = new List<string>(constructions.Keys);
            for (int i = 0; i < adresses.Count; i++)
            {
                if (constructions.TryGetValue(adresses[i], out System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> tache)
                    && tache != null
                    && tache.IsCompleted)
                    Recolter(adresses[i], tache);
            }
        }

        private static Character Recolter(string adresse, System.Threading.Tasks.Task<Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit> tache)
        {
            // Only the registered task is harvested in full. Any other task, whether stale,
            // already harvested or forgotten by OublierLesFabriquesEnVol, takes the second branch.
            if (constructions.TryGetValue(adresse, out var enregistree) && enregistree == tache)
                constructions.Remove(adresse);
            else
            {
                Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit residentExistant = GabaritResident(adresse);
                // A successful result that is not the resident is disposed, so a superseded build
                // does not leak. The current resident is then returned, or null if it is unusable.
                if (tache.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                    && tache.Result != null
                    && tache.Result != residentExistant)
                    tache.Result.Dispose();
                if (residentExistant == null || !residentExistant.Ok) return null;
                return residentExistant.Character;
            }

            string identifiant = IdentifiantDe(adresse);
            // A cancelled build returns null without a log entry.
            if (tache.IsCanceled) return null;
            if (tache.IsFaulted)
            {
                // A fault is logged with the base exception message, or "?" when there is none.
                Debug.LogWarning($"[BBBUI2] {RefusTag} creature={identifiant} raison=exception-de-la-fabrique detail={(tache.Exception != null ? tache.Exception.GetBaseException().Message : "?")}");
                return null;
            }

            Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit gabarit = tache.Result;
            // An unusable result is logged with its reason and disposed, so no partial template
            // stays alive.
            if (gabarit == null || !gabarit.Ok || gabarit.Character == null)
            {
                Debug.LogWarning($"[BBBUI2] {RefusTag} creature={identifiant} raison={(gabarit != null ? gabarit.Raison : "gabarit-nul")}");
                gabarit?.Dispose();
                return null;
            }

            // If another template is already resident under the address, the resident wins and the
            // fresh one is disposed.
            if (gabarits.TryGetValue(adresse, out var gabaritRetenu) && gabaritRetenu != null && !ReferenceEquals(gabaritRetenu, gabarit))
            {
                // Le résident retenu prime, le gabarit frais est libéré.
                gabarit.Dispose();
                return gabaritRetenu.Character;
            }
            // The order matters: the template is stored, then its portrait is taken from it, then
            // rendering is planned using the fingerprint recorded for this address.
            gabarits[adresse] = gabarit;
            RetenirLePortrait(identifiant, gabarit);
            UI2PortraitsRendus.Planifier(identifiant, adresse, EmpreinteDeFabrication(adresse));
            Debug.Log(
                $"[BBBUI2] {PoseTag} creature={identifiant}" +
                $" slug={gabarit.Slug} importSeconds={gabarit.ImportSeconds.ToString("0.000")}" +
                $" buildSeconds={gabarit.BuildSeconds.ToString("0.000")} passeLaPlusLongue={gabarit.PasseLaPlusLongue}@{gabarit.PasseLaPlusLongueSeconds.ToString("0.000")}s" +
                $" octets={gabarit.OctetsTotal} recharge={(gabarit.Recharge ? 1 : 0)}");
            // The catalog retains the Character only after the template is stored, so that catalog
            // and residency agree.
            UI2CreatureCatalog.Retenir(adresse, gabarit.Character);
            return gabarit.Character;
        }

        // --------------------------- Éviction et clones ----------------------

        public static void NotifierEviction(string adresse)
        {
            // Addresses with no resident are ignored.
            if (!gabarits.TryGetValue(adresse, out var gabarit)) return;
            // While a clone or a running description still uses the template, release is deferred;
            // LibererCeQuiNeSertPlus retries it later.
            if (ClonesVivants(adresse) > 0 || UI2FabricationsGardees.DescriptionEnCours(gabarit))
            {
                // Le résident encore utilisé est relâché à la dernière copie.
                enAttenteDeLiberation.Add(adresse);
                Debug.Log($"[BBBUI2] {RetenuTag} adresse={adresse} clones={ClonesVivants(adresse)} action=differee-a-la-sortie-d-ecran");
                return;
            }
            // With nothing using it, the template leaves every table and is disposed at once.
            gabarits.Remove(adresse);
            empreintesDeFabrication.Remove(adresse);
            enAttenteDeLiberation.Remove(adresse);
            gabarit?.Dispose();
        }

        public static void DeclarerUnClone(string adresse, GameObject clone)
        {
            // Only runtime addresses with a live clone are tracked; base-roster addresses are
            // ignored.
            if (string.IsNullOrEmpty(adresse) || clone == null || !EstUneAdresseRuntime(adresse)) return;
            if (!clones.TryGetValue(adresse, out var vivants))
            {
                vivants = new List<GameObject>();
                clones[adresse] = vivants;
            }
            // Declaring the same clone twice keeps a single entry, so one destroyed clone is
            // counted once.
            if (!vivants.Contains(clone)) vivants.Add(clone);
        }

        public static int ClonesVivants(string adresse)
        {
            if (string.IsNullOrEmpty(adresse) || !clones.TryGetValue(adresse, out var vivants)) return 0;
            // The loop runs backwards so that RemoveAt keeps the remaining indexes valid. Unity's
            // null check also matches clones that have been destroyed.
            for (int i = vivants.Count - 1; i >= 0; i--)
            {
                if (vivants[i] == null) vivants.RemoveAt(i);
            }
            return vivants.Count;
        }

        /// <summary>
        /// Relâche les résidents différés qui n'ont plus de clone, puis les
        /// portraits qu'aucune scène ne montre.
        /// </summary>
        public static int LibererCeQuiNeSertPlus()
        {
            // The returned count includes disposed deferred residents, disposed stale residents
            // and destroyed waiting portraits.
            int liberes = 0;
            if (enAttenteDeLiberation.Count > 0)
            {
                // The set is copied because entries are removed while it is scanned.
                var restants = new List<string>(enAttenteDeLiberation);
                for (int i = 0; i < restants.Count; i++)
                {
                    string adresse = restants[i];
                    // Addresses that are still in use stay pending and are retried on a later
                    // call.
                    if (ClonesVivants(adresse) > 0) continue;
                    if (gabarits.TryGetValue(adresse, out var gabarit) && UI2FabricationsGardees.DescriptionEnCours(gabarit))
                        continue;
                    // A missing template still clears the address from every table but does not
                    // add to the count.
                    if (gabarits.TryGetValue(adresse, out gabarit) && gabarit != null)
                    {
                        gabarit.Dispose();
                        liberes++;
                    }
                    gabarits.Remove(adresse);
                    empreintesDeFabrication.Remove(adresse);
                    clones.Remove(adresse);
                    enAttenteDeLiberation.Remove(adresse);
                }
            }
            // Stale residents set aside for a rebuild are released once no clone or description
            // still uses them.
            for (int i = perimesRetenus.Count - 1; i >= 0; i--)
            {
                var perime = perimesRetenus[i];
                // The loop runs backwards so that RemoveAt does not skip entries; a stale template
                // still in use is kept for a later pass.
                if (ClonesVivants(perime.Key) > 0 || UI2FabricationsGardees.DescriptionEnCours(perime.Value)) continue;
                perimesRetenus.RemoveAt(i);
                perime.Value?.Dispose();
                liberes++;
            }
            liberes += LibererLesPortraitsInutilises();
            // The decoding queues are told that room may have been freed, even when nothing was
            // released.
            UI2PortraitsRendus.PlaceLiberee();
            UI2VignettesDeStudio.PlaceLiberee();
            UI2VignettesLocales.PlaceLiberee();
            return liberes;
        }

        public static Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit GabaritResident(string adresse)
        {
            // A resident is returned even if it failed or is stale; callers check Ok and the
            // fingerprint themselves.
            return gabarits.TryGetValue(adresse, out var gabarit) ? gabarit : null;
        }

        /// <summary>
        /// Le nom d'affichage lu dans le paquet qu'on vient de fabriquer, vide
        /// quand il manque ou ne fait que redire l'identifiant ou le slug.
        /// </summary>
        public static string NomDuPaquet(string identifiant)
        {
            if (!EstUnPersonnageGenere(identifiant)) return string.Empty;
            string adresse = AdressePour(identifiant);
            Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit gabarit = GabaritResident(adresse);
            // When there is no usable resident the name is empty, so the test below stops at its
            // first clause and never reads Slug from a null template.
            string nom = gabarit != null && gabarit.Ok ? (gabarit.DisplayName ?? string.Empty).Trim() : string.Empty;
            // Le nom lu qui ne fait que redire le slug ou l'identifiant n'est
            // pas un nom propre: l'identifiant d'origine fait foi.
            if (nom.Length == 0
                || string.Equals(nom, identifiant, StringComparison.OrdinalIgnoreCase)
                || string.Equals(nom, gabarit.Slug ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            return nom;
        }

        /// <summary>
        /// L'empreinte de distribution derrière ce qu'on sert ou qu'on va
        /// fabriquer pour l'adresse; vide quand aucune n'est connue.
        /// </summary>
        public static string EmpreinteDeFabrication(string adresse)
        {
            // An unknown address and a stored null both yield an empty string.
            return !string.IsNullOrEmpty(adresse)
                   && empreintesDeFabrication.TryGetValue(adresse, out string sha)
                ? (sha ?? string.Empty)
                : string.Empty;
        }

        /// <summary>
        /// Vrai quand le résident a été fabriqué depuis une empreinte autre
        /// que celle que le paquet prêt annonce.
        /// </summary>
        public static bool EmpreinteContredite(string adresse)
        {
            // False when there is no ready fingerprint or no resident. A resident with no recorded
            // fingerprint against a non-empty ready one counts as contradicted.
            string attendue = UI2PaquetsDePersonnage.ShaPret(IdentifiantDe(adresse));
            return attendue.Length > 0
                   && GabaritResident(adresse) != null
                   && !string.Equals(EmpreinteDeFabrication(adresse), attendue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Vrai quand le résident vient d'une autre empreinte et a pu
        /// être libéré pour être refabriqué.</summary>
        private static bool EstPerime(string adresse, string identifiant)
        {
            // With no ready fingerprint there is nothing to compare against, and the resident is
            // kept.
            string attendueEmpreinte = UI2PaquetsDePersonnage.ShaPret(identifiant);
            if (attendueEmpreinte.Length == 0) return false;
            if (string.Equals(EmpreinteDeFabrication(adresse), attendueEmpreinte, StringComparison.OrdinalIgnoreCase))
                return false;
            Debug.Log(
                $"[BBBUI2] {RefusTag} creature={identifiant}" +
                $" raison=gabarit-d-une-autre-empreinte resident={UI2Loadout.Prefixe(EmpreinteDeFabrication(adresse))}" +
                $" attendue={UI2Loadout.Prefixe(attendueEmpreinte)} action=liberer-et-refabriquer");
            // If the release is deferred because clones are still alive, the old resident leaves
            // the cache now and is kept aside until LibererCeQuiNeSertPlus can release it.
            NotifierEviction(adresse);
            // A deferred stale resident is moved out of gabarits into perimesRetenus, so the
            // address becomes free for a rebuild while clones keep using the old body.
            if (enAttenteDeLiberation.Remove(adresse) && gabarits.TryGetValue(adresse, out var perime))
            {
                perimesRetenus.Add(new KeyValuePair<string, Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit>(adresse, perime));
                gabarits.Remove(adresse);
                empreintesDeFabrication.Remove(adresse);
            }
            // The catalog stops treating the address as resident, so that its next load goes
            // through this class again.
            UI2CreatureCatalog.RetirerDeLaResidence(adresse);
            // Reports whether the address now has no resident, which lets Charger fall through to
            // a rebuild.
            return GabaritResident(adresse) == null;
        }

        // ------------------------------- Portraits -----------------------

        public static Sprite Portrait(string identifiant)
        {
            // Square view by default.
            return Portrait(identifiant, VueDePortrait.Carre);
        }

        /// <summary>
        /// Le portrait à la vue demandée: le repli de catalogue quand le paquet
        /// est refusé ou fermé, sinon la planche rendue, sinon le portrait du
        /// paquet.
        /// </summary>
        public static Sprite Portrait(string identifiant, VueDePortrait vue)
        {
            // Names that are not generated get no portrait from this class.
            if (!EstUnPersonnageGenere(identifiant)) return null;
            // Only a permanent refusal counts as missing; a temporary refusal still goes on to the
            // package portrait.
            bool visuelLocalAbsent = UI2PaquetsDePersonnage.EtatDe(identifiant)
                                     == UI2PaquetsDePersonnage.Etat.Refuse
                                     && !UI2PaquetsDePersonnage.EstUnRefusTemporaire(identifiant);
            string repliDeCreature = UI2PaquetsDePersonnage.RepliDe(identifiant);
            // The catalog fallback is used when packages are closed and the name is not a known
            // studio character, or when the package was refused permanently. The fallback must
            // itself not be generated, which keeps the lookup from looping.
            if (((!UI2PaquetsDePersonnage.Ouvert && !UI2CreaturesDeStudio.EstConnue(identifiant))
                 || visuelLocalAbsent)
                && !string.IsNullOrEmpty(repliDeCreature)
                && !EstUnPersonnageGenere(repliDeCreature))
                return vue == VueDePortrait.EnPied
                    ? UI2CreatureCatalog.PortraitEnPied(repliDeCreature)
                    : UI2CreatureCatalog.PortraitCarre(repliDeCreature);
            // A rendered sheet for the served fingerprint is preferred over the package portrait.
            Sprite rendu = PortraitRendu(identifiant, vue);
            if (rendu != null) return rendu;
            Sprite paquet = PortraitDuPaquet(identifiant);
            // The full-length view has no package image of its own, so it is built from the bust
            // on the same texture.
            if (paquet != null && vue == VueDePortrait.EnPied) return RepliEnPied(identifiant, paquet);
            return paquet;
        }

        /// <summary>Vrai quand le décodage du portrait est différé hors de
        /// l'appel, c'est-à-dire en jeu.</summary>
        private static bool PortraitsDifferes => Application.isPlaying;

        private static Sprite PortraitDuPaquet(string identifiant)
        {
            // An active hit becomes the most recently used entry.
            if (portraits.TryGetValue(identifiant, out Sprite sprite))
            {
                RafraichirLOrdre(identifiant);
                return sprite;
            }
            // A waiting sprite is returned but left waiting, so it can still be freed once no
            // Image shows it.
            if (portraitsEnAttente.TryGetValue(identifiant, out sprite) && sprite != null)
                return sprite;
            // Un personnage de studio dont le paquet n'est pas prêt est servi
            // par sa vignette.
            if (UI2CreaturesDeStudio.EstConnue(identifiant))
            {
                // A studio character is served by its thumbnail when its package is not ready, or
                // when derived mode is on.
                if (UI2PaquetsDePersonnage.EtatDe(identifiant) != UI2PaquetsDePersonnage.Etat.Pret
                    || SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable)
                    return PortraitDeLaVignette(identifiant);
            }
            else UI2PaquetsDePersonnage.AcquerirParIdentifiant(identifiant);
            // The active cache is checked again after the calls above, before any decoding is
            // requested.
            if (portraits.TryGetValue(identifiant, out sprite) && sprite != null) return sprite;
            // Derived mode reads no package portrait here.
            if (SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable) return null;
            // In play mode the ready folder is sent to the local thumbnail queue and the call
            // returns null. In the editor the validated folder is decoded synchronously.
            bool differes = PortraitsDifferes;
            string dossierPortrait = differes
                ? UI2PaquetsDePersonnage.DossierPret(identifiant)
                : UI2PaquetsDePersonnage.DossierValidePourLecture(identifiant);
            if (string.IsNullOrEmpty(dossierPortrait)) return null;
            // En jeu, le décodage est demandé aux vignettes locales.
            if (differes)
            {
                UI2VignettesLocales.Demander(identifiant, dossierPortrait,
                    UI2PaquetsDePersonnage.ShaPret(identifiant));
                return null;
            }
            // The budget estimate is the full mip chain doubled plus overhead. For 256x256 the
            // chain is 349524 bytes, doubled to 699048, plus 4096, giving 703144.
            Texture2D texture = Refonte.Hermes.HermesRuntimeCharacterFactory.ChargerLePortraitSousBudget(
                dossierPortrait, null,
                (largeur, hauteur) => ReserverUnPortrait(PoidsDesPixels(largeur, hauteur) * 2L + SurcoutNatifPortrait));
            if (texture == null) return null;
            return RetenirLeSprite(identifiant, texture);
        }

        // -------------- Vignettes du studio ------

        public static int DecodagesDeVignettes => decodagesDeVignettes;
        public static int TentativesDeVignettes => tentativesDeVignettes;
        public static int ReservationsDePortraits => reservationsDePortraits;
        public static int BalayagesDesImages => balayagesDesImages;

        /// <summary>
        /// La vignette du paquet, décodée à sa place de décodage; nulle pendant
        /// la partie ou hors budget.
        /// </summary>
        private static Sprite PortraitDeLaVignette(string identifiant)
        {
            // No thumbnail is decoded during a game, and none for a name already marked over
            // budget.
            if (UI2PortraitsRendus.PartieEnCours) return null;
            if (UI2VignettesDeStudio.EstHorsBudget(identifiant)) return null;
            string dossier = UI2VignettesDeStudio.DossierPret(identifiant);
            if (dossier.Length == 0) return null;
            // Sans place de décodage libre, la vignette est différée.
            if (!UI2VignettesDeStudio.PrendreLeDecodage())
            {
                UI2VignettesDeStudio.Differer(identifiant);
                return null;
            }
            return DecoderLaVignette(identifiant, dossier);
        }

        /// <summary>
        /// Décode la vignette différée d'un personnage de studio, hors partie
        /// et quand aucun portrait du paquet ne la rend inutile.
        /// </summary>
        internal static Sprite DecoderUneVignetteDifferee(string identifiant)
        {
            // Nothing is decoded during a game, for a non-studio name, when a package portrait is
            // already cached, when a ready package will supply the portrait, or when the name is
            // over budget.
            if (UI2PortraitsRendus.PartieEnCours
                || !UI2CreaturesDeStudio.EstConnue(identifiant)
                || PortraitDePaquetEnCache(identifiant)
                || (UI2PaquetsDePersonnage.EtatDe(identifiant) == UI2PaquetsDePersonnage.Etat.Pret
                    && !SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable)
                || UI2VignettesDeStudio.EstHorsBudget(identifiant)) return null;
            string dossier = UI2VignettesDeStudio.DossierPret(identifiant);
            return dossier.Length == 0 ? null : DecoderLaVignette(identifiant, dossier);
        }

        internal static bool PortraitDePaquetEnCache(string identifiant)
        {
            // A null value in either cache counts as absent.
            return (portraits.TryGetValue(identifiant, out Sprite sprite)
                    && sprite != null)
                   || (portraitsEnAttente.TryGetValue(identifiant, out sprite) && sprite != null);
        }

        /// <summary>
        /// Décode la vignette dont le dossier a déjà été acquis, à sa place de
        /// décodage déjà prise.
        /// </summary>
        private static Sprite DecoderLaVignette(string identifiant, string dossier)
        {
            // Attempts are counted before decoding and successes after, so the gap between the two
            // counters is the number of failures.
            tentativesDeVignettes++;
            if (!ChargerUneVignette(dossier, out Texture2D texture, out Rect cadre,
                out bool refuseeParLeBudget, out HashSet<Sprite> employes))
            {
                // Une image refusée par la mémoire reste notée hors budget; un
                // fichier malsain est oublié.
                if (refuseeParLeBudget) UI2VignettesDeStudio.NoterHorsBudget(identifiant);
                else UI2VignettesDeStudio.Oublier(identifiant);
                return null;
            }
            decodagesDeVignettes++;
            Sprite sprite = Sprite.Create(texture, cadre, new Vector2(0.5f, 0.5f), 100f);
            sprite.name = $"ChrPortrait_{identifiant}";
            // The set of shown sprites measured during the reservation is passed on, which avoids
            // a second scan of the scene.
            InscrireLeSprite(identifiant, sprite, employes);
            return sprite;
        }

        /// <summary>
        /// Accueille une vignette déjà réduite, à sa taille native, si le
        /// budget des portraits la tient.
        /// </summary>
        internal static Sprite AccueillirUneVignette(string identifiant,
            Refonte.Hermes.HermesImagesEnFond.PortraitReduit portrait)
        {
            // A thumbnail that arrives after a package portrait is already cached is dropped.
            if (PortraitDePaquetEnCache(identifiant)) return null;
            if (!ReserverUnPortrait(PoidsDuPortrait(portrait.texture))) return null;
            // Only a square thumbnail is cropped, using its own texels as the reduction; a
            // non-square one uses the whole texture.
            Rect cadre = portrait.largeur == portrait.hauteur
                ? CadreDepuisLaReduction(portrait.texels, portrait.largeur,
                    portrait.largeur, portrait.hauteur)
                : new Rect(0f, 0f, portrait.largeur, portrait.hauteur);
            Sprite sprite = Sprite.Create(portrait.texture, cadre, new Vector2(0.5f, 0.5f), 100f);
            sprite.name = $"ChrPortrait_{identifiant}";
            InscrireLeSprite(identifiant, sprite);
            return sprite;
        }

        /// <summary>Lit le portrait du paquet, contrôle sa taille et ses
        /// dimensions, réserve son poids et le réduit en vignette.</summary>
        private static bool ChargerUneVignette(string dossier, out Texture2D vignette, out Rect cadre,
            out bool refuseeParLeBudget, out HashSet<Sprite> employes)
        {
            // Every out value is set first, so each early return leaves defined results.
            vignette = null;
            cadre = default;
            refuseeParLeBudget = false;
            employes = null;
            Texture2D source = null;
            try
            {
                string chemin = System.IO.Path.Combine(dossier, "portrait.png");
                System.IO.FileInfo info = new System.IO.FileInfo(chemin);
                // Files over 2097152 bytes (2 MiB) or that do not exist are rejected before they
                // are read.
                if (!info.Exists || info.Length > 2097152L) return false;
                byte[] octets = System.IO.File.ReadAllBytes(chemin);
                // Les dimensions se relisent AVANT le décodeur.
                if (!Refonte.Hermes.HermesGlbPreControle.TryLireLesDimensions(octets, 0, octets.Length, out int largeurSource, out int hauteurSource)
                    || largeurSource > 1024
                    || hauteurSource > 1024) return false;
                // The reservation uses the reduced size, doubled, plus overhead. For 1000x600 the
                // step is (1000+255)/256 = 4, giving 250*150*4*2 + 4096 = 304096 bytes.
                int pasDeReduction = PasDeReduction(largeurSource, hauteurSource, CoteDeLaVignette);
                // A reservation only evicts until the request fits; no amount is recorded, so a
                // failure after this point has nothing to give back.
                if (!ReserverAvecUsage(
                        (long)Math.Max(1, largeurSource / pasDeReduction) * Math.Max(1, hauteurSource / pasDeReduction) * 4L * 2L + SurcoutNatifPortrait,
                        out employes))
                {
                    refuseeParLeBudget = true;
                    return false;
                }
                source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the 2x2 placeholder to the decoded image; a decode failure
                // returns false and the finally block destroys the placeholder.
                if (!UnityEngine.ImageConversion.LoadImage(source, octets, false)) return false;
                Color32[] toutes = source.GetPixels32();
                // The step is computed again from the decoded size rather than trusting the
                // header.
                int taille = PasDeReduction(source.width, source.height, CoteDeLaVignette);
                Color32[] reduction = ReduireLesTexels(toutes, source.width, source.height, taille,
                    out int largeur, out int hauteur);
                vignette = new Texture2D(largeur, hauteur, TextureFormat.RGBA32, false);
                vignette.name = "ChrPortrait";
                vignette.wrapMode = TextureWrapMode.Clamp;
                vignette.SetPixels32(reduction);
                // Apply with makeNoLongerReadable frees the CPU copy, so PoidsDuPortrait later
                // counts this texture once instead of twice.
                vignette.Apply(false, true);
                cadre = largeur == hauteur
                    ? CadreDepuisLaReduction(reduction, largeur, largeur, hauteur)
                    : new Rect(0f, 0f, largeur, hauteur);
                return true;
            }
            catch (Exception)
            {
                // A partly built thumbnail is destroyed so that the caller never receives it.
                DetruireObjetUnity(vignette);
                vignette = null;
                return false;
            }
            finally
            {
                // The full-size source is always destroyed; only the reduced texture survives.
                DetruireObjetUnity(source);
            }
        }

        /// <summary>Le pas entier qui ramène le plus grand côté au plafond.</summary>
        public static int PasDeReduction(int largeur, int hauteur, int coteMax)
        {
            // For example, 1000x600 capped at 256 gives (1000+255)/256 = 4, while a side of 200 or
            // a cap of 0 gives 1.
            int cote = Math.Max(largeur, hauteur);
            if (coteMax > 0 && cote > coteMax) return (cote + coteMax - 1) / coteMax;
            return 1;
        }

        public static Color32[] ReduireLesTexels(Color32[] source, int largeur, int hauteur, int pas,
            out int l, out int h)
        {
            // The reduction is done entirely by the Hermes image helper.
            return Refonte.Hermes.HermesImagesEnFond.ReduireLesTexels(source, largeur, hauteur, pas, out l, out h);
        }

        /// <summary>Clé du repli en pied d'un personnage.</summary>
        public static string CleDuRepliEnPied(string identifiant)
        {
            // The "|repli-pied" suffix keeps the full-length fallback in the same caches without
            // colliding with the bare identifier.
            return identifiant + "|repli-pied";
        }

        /// <summary>Poids d'une planche carrée de côté donné: RGBA32 résident
        /// et surcoût natif.</summary>
        public static long PoidsDUnePlanche(int cote)
        {
            // For example, a 512 sheet weighs 512*512*4 + 4096 = 1052672 bytes.
            return (long)cote * cote * 4L + SurcoutNatifPortrait;
        }

        /// <summary>Portrait servi par la planche rendue sur le disque pour
        /// l'empreinte du personnage. Nul sans empreinte ou sans planche.</summary>
        private static Sprite PortraitRendu(string identifiant, VueDePortrait vue)
        {
            // The ready package fingerprint is preferred; the studio's served fingerprint is the
            // fallback.
            string empreinte = UI2PaquetsDePersonnage.ShaPret(identifiant);
            if (empreinte.Length == 0)
                empreinte = UI2CreaturesDeStudio.ShaServi(identifiant);
            string cle = UI2PortraitsRendus.Cle(identifiant, vue, empreinte);
            // An active sheet becomes the most recently used entry.
            if (portraits.TryGetValue(cle, out Sprite accueilli) && accueilli != null)
            {
                RafraichirLOrdre(cle);
                return accueilli;
            }
            // A waiting sheet is promoted back into the active cache because it is being shown
            // again.
            if (portraitsEnAttente.TryGetValue(cle, out accueilli) && accueilli != null)
            {
                portraitsEnAttente.Remove(cle);
                InscrireLeSprite(cle, accueilli);
                return accueilli;
            }
            // Without a fingerprint, or with a sheet known to be missing, nothing is read.
            if (string.IsNullOrEmpty(empreinte) || absentsDuDisque.Contains(cle)) return null;
            // During a game with an unknown recipe, and in play mode generally, the sheet is
            // queued for an asynchronous read and null is returned for now.
            if (!UI2PortraitsRendus.RecetteConnue && UI2PortraitsRendus.PartieEnCours)
            {
                UI2PortraitsRendus.Relire(identifiant, vue, empreinte, false);
                return null;
            }
            // En jeu, la planche est relue hors de l'appel.
            if (PortraitsDifferes)
            {
                UI2PortraitsRendus.Relire(identifiant, vue, empreinte, false);
                return null;
            }
            Texture2D texture;
            Sprite sprite;
            UI2PortraitsRendus.Lecture lecture =
                UI2PortraitsRendus.Lire(identifiant, vue, empreinte,
                    new Func<long, bool>(ReserverUnPortrait), out texture);
            if (lecture != UI2PortraitsRendus.Lecture.Lue)
            {
                // Un refus du budget est relu plus tard; toute autre lecture
                // ratée est notée absente.
                if (lecture == UI2PortraitsRendus.Lecture.RefuseeParLeBudget)
                {
                    // A budget refusal is queued for a retry rather than marked missing.
                    UI2PortraitsRendus.Relire(identifiant, vue, empreinte, true);
                    return null;
                }
                absentsDuDisque.Add(cle);
                return null;
            }
            sprite = SpriteDUnePlancheRelue(texture);
            InscrireLeSprite(cle, sprite);
            // A zero-byte reservation after insertion trims the cache back under the ceiling if
            // the new sheet pushed it over.
            ReserverUnPortrait(0L);
            return sprite;
        }

        /// <summary>La planche entière, sans recadrage.</summary>
        private static Sprite SpriteDUnePlancheRelue(Texture2D texture)
        {
            // FullRect meshing with the whole texture as the rect means the sheet is shown as
            // rendered, uncropped.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = texture.name;
            return sprite;
        }

        /// <summary>Vrai quand la planche est en mémoire ou présente sur le
        /// disque pour cette empreinte.</summary>
        public static bool PortraitRenduDisponible(string identifiant, VueDePortrait vue, string empreinte)
        {
            // The disk check runs only for a non-empty fingerprint, and only when the sheet is not
            // already in memory.
            return PlancheEnMemoire(identifiant, vue, empreinte)
                   || (!string.IsNullOrEmpty(empreinte) && UI2PortraitsRendus.ExisteSurLeDisque(identifiant, vue, empreinte));
        }

        public static bool PlancheEnMemoire(string identifiant, VueDePortrait vue, string empreinte)
        {
            string cle = UI2PortraitsRendus.Cle(identifiant, vue, empreinte);
            // Both the active and the waiting cache count as in memory, but only for a non-null
            // sprite.
            return (portraits.TryGetValue(cle, out Sprite sprite) || portraitsEnAttente.TryGetValue(cle, out sprite))
                   && sprite != null;
        }

        /// <summary>Relit la planche du disque et l'accueille; une lecture
        /// ratée hors budget est notée absente.</summary>
        public static UI2PortraitsRendus.Lecture RelireUnePlanche(string identifiant, VueDePortrait vue, string empreinte)
        {
            UI2PortraitsRendus.Lecture lecture = UI2PortraitsRendus.Lire(identifiant, vue, empreinte,
                new Func<long, bool>(ReserverUnPortrait), out Texture2D texture);
            // A budget refusal is neither marked missing nor accepted, so the sheet can be read
            // again later.
            if (lecture == UI2PortraitsRendus.Lecture.RefuseeParLeBudget) return lecture;
            if (lecture != UI2PortraitsRendus.Lecture.Lue)
            {
                absentsDuDisque.Add(UI2PortraitsRendus.Cle(identifiant, vue, empreinte));
                return lecture;
            }
            // AccueillirUnRendu can still reject the sheet for a fingerprint change or for budget;
            // both cases are reported as a budget refusal.
            return AccueillirUnRendu(identifiant, vue, empreinte, texture, SpriteDUnePlancheRelue(texture)) != null
                ? UI2PortraitsRendus.Lecture.Lue
                : UI2PortraitsRendus.Lecture.RefuseeParLeBudget;
        }

        /// <summary>Relit la planche hors du fil; le résultat est jeté quand
        /// l'autorisation ou l'appelant ne sont plus valides.</summary>
        internal static async System.Threading.Tasks.Task<UI2PortraitsRendus.Lecture> RelireUnePlancheAsync(
            string identifiant, VueDePortrait vue, string empreinte, Func<bool> encoreValide)
        {
            // The authorization is captured before the await so that a fingerprint change during
            // the read can be detected.
            UI2PortraitsRendus.Autorisation autorisation = new UI2PortraitsRendus.Autorisation(identifiant, empreinte);
            var resultat = await UI2PortraitsRendus.LireAsync(identifiant, vue, empreinte,
                new Func<long, bool>(ReserverUnPortrait));
            UI2PortraitsRendus.Lecture lecture = resultat.Item1;
            Texture2D texture = resultat.Item2;
            // A result that is out of date, or whose caller has gone, is destroyed and reported as
            // unavailable.
            if (!autorisation.EstValide || !encoreValide())
            {
                DetruireObjetUnity(texture);
                return UI2PortraitsRendus.Lecture.Indisponible;
            }
            if (lecture == UI2PortraitsRendus.Lecture.Lue)
                return AccueillirUnRendu(identifiant, vue, empreinte, texture, SpriteDUnePlancheRelue(texture)) != null
                    ? UI2PortraitsRendus.Lecture.Lue
                    : UI2PortraitsRendus.Lecture.RefuseeParLeBudget;
            // Only sheets that are absent or unreadable are marked missing; other outcomes remain
            // eligible for a retry.
            if (lecture == UI2PortraitsRendus.Lecture.Absente
                || lecture == UI2PortraitsRendus.Lecture.Illisible)
                absentsDuDisque.Add(UI2PortraitsRendus.Cle(identifiant, vue, empreinte));
            return lecture;
        }

        /// <summary>L'empreinte servie du portrait: empreinte prête du paquet,
        /// ou celle du personnage de studio servi. Vide sinon.</summary>
        internal static string EmpreinteServieDuPortrait(string identifiant)
        {
            // The same preference order as PortraitRendu applies, so the fingerprint being
            // accepted matches the one a lookup would use.
            string sha = UI2PaquetsDePersonnage.ShaPret(identifiant);
            if (!string.IsNullOrEmpty(sha)) return sha;
            return UI2CreaturesDeStudio.ShaServi(identifiant) ?? string.Empty;
        }

        /// <summary>Oublie le portrait du paquet et son repli en pied: les
        /// sprites en attente passent sous une clé périmée propre à chacun.</summary>
        internal static void OublierLePortraitDuPaquet(string identifiant)
        {
            // Both the bust key and its full-length fallback key are cleared.
            foreach (string cle in new[] { identifiant, CleDuRepliEnPied(identifiant) })
            {
                // Eviction moves any active sprite into the waiting set, where it stays until no
                // Image shows it.
                EvincerLeSprite(cle);
                if (portraitsEnAttente.TryGetValue(cle, out Sprite enFin))
                {
                    portraitsEnAttente.Remove(cle);
                    // The waiting sprite is rekeyed with its instance id, for example
                    // "chr_a|perime|<id>". A new portrait under the old key then cannot overwrite
                    // it, and it is still destroyed once unused.
                    portraitsEnAttente[$"{cle}|perime|{enFin.GetInstanceID()}"] = enFin;
                }
            }
        }

        /// <summary>Retire une absence constatée sur le disque.</summary>
        public static void OublierLAbsence(string identifiant, VueDePortrait vue, string empreinte)
        {
            absentsDuDisque.Remove(UI2PortraitsRendus.Cle(identifiant, vue, empreinte));
        }

        /// <summary>La vue en pied fabriquée depuis le buste, sur la même
        /// texture.</summary>
        private static Sprite RepliEnPied(string identifiant, Sprite buste)
        {
            string cle = CleDuRepliEnPied(identifiant);
            // A cached full-length sprite is reused only if it sits on the current bust's texture;
            // otherwise it is stale.
            if (portraits.TryGetValue(cle, out Sprite  sprite) && sprite != null && sprite.texture == buste.texture)
            {
                RafraichirLOrdre(cle);
                return sprite;
            }
            if (portraitsEnAttente.TryGetValue(cle, out sprite) && sprite != null && sprite.texture == buste.texture)
            {
                portraitsEnAttente.Remove(cle);
                InscrireLeSprite(cle, sprite);
                return sprite;
            }
            // Any stale full-length sprite is moved to the waiting set before it is replaced.
            EvincerLeSprite(cle);
            // The new sprite shares the bust's texture and rect, so it adds no texture bytes.
            Sprite piedReduit = Sprite.Create(buste.texture, buste.rect, new Vector2(0.5f, 0.5f), 100f);
            piedReduit.name = $"ChrPortrait_{identifiant}_pied";
            InscrireLeSprite(cle, piedReduit);
            return piedReduit;
        }

        /// <summary>
        /// Adopte une planche rendue pour l'empreinte servie: elle remplace le
        /// portrait du paquet dans les images qui le montrent.
        /// </summary>
        public static Sprite AccueillirUnRendu(string identifiant, VueDePortrait vue, string empreinte,
            Texture2D texture, Sprite sprite)
        {
            // The texture and sprite are owned by this method: if the name is not generated or the
            // fingerprint is not the served one, both are destroyed and null is returned.
            if (texture == null || sprite == null || !EstUnPersonnageGenere(identifiant)
                || !string.Equals(EmpreinteServieDuPortrait(identifiant), empreinte ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
            {
                DetruireObjetUnity(sprite);
                DetruireObjetUnity(texture);
                return null;
            }
            // A sheet that does not fit the budget is destroyed, and the package portrait stays in
            // use.
            if (!ReserverUnPortrait(PoidsDuPortrait(texture)))
            {
                Debug.LogWarning(
                    $"[BBBUI2] UI2_PORTRAIT_RENDU creature={identifiant} raison=budget-des-portraits consequence=repli-du-paquet");
                DetruireObjetUnity(sprite);
                DetruireObjetUnity(texture);
                return null;
            }
            string cle = UI2PortraitsRendus.Cle(identifiant, vue, empreinte);
            // Any older sprite under the same key is kept so that Images showing it can be moved
            // to the new sheet.
            Sprite ancien = SpriteEnCache(cle);
            EvincerLeSprite(cle);
            InscrireLeSprite(cle, sprite);
            absentsDuDisque.Remove(cle);
            // Images showing the package bust, or its full-length fallback for the full-length
            // view, or the older sheet are switched to the new sprite. The older sprite is passed
            // as null when it is the same object.
            RemplacerDansLesImages(
                SpriteEnCache(vue == VueDePortrait.EnPied ? CleDuRepliEnPied(identifiant) : identifiant),
                ReferenceEquals(ancien, sprite) ? null : ancien, sprite);
            UI2PortraitSuivi.NotifierUnRendu(identifiant);
            // Quand les deux vues rendues sont là, le portrait du paquet et
            // son repli en pied ne servent plus.
            if (SpriteEnCache(UI2PortraitsRendus.Cle(identifiant,
                    vue == VueDePortrait.EnPied ? VueDePortrait.Carre : VueDePortrait.EnPied, empreinte)) != null)
            {
                EvincerLeSprite(identifiant);
                EvincerLeSprite(CleDuRepliEnPied(identifiant));
            }
            // A zero-byte reservation trims the cache after the insertion.
            ReserverUnPortrait(0L);
            return sprite;
        }

        /// <summary>Le sprite en cache, accueilli ou attendant de l'être.</summary>
        private static Sprite SpriteEnCache(string cle)
        {
            // The active cache is checked before the waiting one; a waiting entry can still return
            // null.
            if (portraits.TryGetValue(cle, out Sprite s) && s != null) return s;
            return portraitsEnAttente.TryGetValue(cle, out s) ? s : null;
        }

        /// <summary>Substitue le nouveau sprite au repli ou à l'ancien dans
        /// toute Image qui les tient; seule une planche reçoit le détourage.</summary>
        public static int RemplacerDansLesImages(Sprite repli, Sprite ancien, Sprite nouveau)
        {
            // Nothing is done without a new sprite or without at least one sprite to replace.
            if (nouveau == null || (repli == null && ancien == null)) return 0;
            int remplacees = 0;
            // FindObjectsOfTypeAll also finds inactive Images, so hidden screens get the new
            // sprite too.
            UnityEngine.UI.Image[] images = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>();
            for (int i = 0; i < images.Length; i++)
            {
                UnityEngine.UI.Image image = images[i];
                if (image == null || image.sprite == null) continue;
                if (image.sprite != repli && image.sprite != ancien) continue;
                image.sprite = nouveau;
                // Only rendered sheets get the sticker cut-out; package portraits are swapped
                // without it.
                if (UI2PortraitsRendus.EstUnePlanche(nouveau))
                    UI2PieceDetouree.Poser(image, UI2PieceDetouree.Style.Sticker, false);
                remplacees++;
            }
            return remplacees;
        }

        private static void DetruireObjetUnity(UnityEngine.Object objet)
        {
            if (objet == null) return;
            // Destroy is deferred and only allowed in play mode, so the editor needs
            // DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(objet);
            else UnityEngine.Object.DestroyImmediate(objet);
        }

        public static void OublierLesFabriquesEnVol()
        {
            // The tasks are forgotten, not cancelled. When each one finishes, Recolter finds no
            // matching entry and disposes its result unless that result is the resident.
            constructions.Clear();
        }

        /// <summary>Remet à zéro le cache et les constructions en vol, en
        /// détruisant les portraits. Réservé aux tests.</summary>
        public static void ResetForTests()
        {
            // Templates are disposed before their tables are cleared, so no Unity object outlives
            // the reset.
            UI2VignettesLocales.ResetForTests();
            foreach (var paire in gabarits)
                if (paire.Value != null) paire.Value.Dispose();
            gabarits.Clear();
            foreach (var paire in perimesRetenus)
                if (paire.Value != null) paire.Value.Dispose();
            perimesRetenus.Clear();
            progressions.Clear();
            empreintesDeFabrication.Clear();
            clones.Clear();
            enAttenteDeLiberation.Clear();
            constructions.Clear();
            // Sprites are collected before the caches are cleared and destroyed afterwards. A
            // texture shared by two sprites is then destroyed with the first one and skipped for
            // the second by Unity's null check.
            List<Sprite> restants = new List<Sprite>(portraits.Values);
            restants.AddRange(portraitsEnAttente.Values);
            portraitsOrdonnes.Clear();
            portraits.Clear();
            portraitsEnAttente.Clear();
            for (int i = 0; i < restants.Count; i++) DetruireLeCouple(restants[i]);
            absentsDuDisque.Clear();
            aRecadrer.Clear();
            decodagesDeVignettes = 0;
            tentativesDeVignettes = 0;
            reservationsDePortraits = 0;
            balayagesDesImages = 0;
            UI2PortraitsRendus.ResetForTests();
        }

        // --------------------------- Méthodes internes ------------------

        private static void Rendre(Action<Character> fini, Character coquille)
        {
            // A null callback is allowed and simply skipped.
            fini?.Invoke(coquille);
        }

        /// <summary>
        /// Le nom du dossier de cache quand c'est une empreinte hexadécimale de
        /// 64 caractères; null sinon.
        /// </summary>
        private static string ShaDuDossier(string dossier)
        {
            // Trailing separators are trimmed first, so "…/<64 hex>/" still yields the folder
            // name.
            string nom = System.IO.Path.GetFileName(dossier.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            // The name must be exactly 64 characters; any other length yields null.
            if (string.IsNullOrEmpty(nom) || nom.Length != CoteDeLaLecture) return null;
            for (int i = 0; i < nom.Length; i++)
            {
                char c = nom[i];
                // Hex digits in either case are accepted.
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return null;
            }
            return nom;
        }

        private static Transform Porteur()
        {
            // Unity's null check also catches a destroyed holder, which is then created again.
            if (porteur == null)
            {
                porteur = new GameObject("~UI2GabaritsRuntime");
                // The holder is hidden in the hierarchy and never saved with the scene.
                porteur.hideFlags = HideFlags.HideAndDontSave;
                // DontDestroyOnLoad is only valid in play mode, which lets templates survive scene
                // loads there.
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(porteur);
            }
            return porteur.transform;
        }

        private static void RetenirLePortrait(string identifiant, Refonte.Hermes.HermesRuntimeCharacterFactory.Gabarit gabarit)
        {
            // The texels are detached from the template before any return, so the template never
            // keeps them alive.
            Color32[] texels = gabarit.TexelsDuPortrait;
            gabarit.TexelsDuPortrait = null;
            if (gabarit.Portrait == null) return;
            // An existing portrait, active or waiting, wins, and the texture from the new build is
            // destroyed.
            if (portraits.ContainsKey(identifiant) || portraitsEnAttente.ContainsKey(identifiant))
            {
                // Un portrait déjà en cache prime, le frais est détruit.
                if (Application.isPlaying) UnityEngine.Object.Destroy(gabarit.Portrait);
                else UnityEngine.Object.DestroyImmediate(gabarit.Portrait);
                gabarit.Portrait = null;
                return;
            }
            var texture = gabarit.Portrait;
            gabarit.Portrait = null;
            // Un buste carré avec ses texels prend son cadre sur la réduction.
            RetenirLeSpriteDansCadre(identifiant, texture, texels != null && texture.width == texture.height
                ? CadreDepuisLaReduction(texels, texture.width, texture.width, texture.height)
                : (Rect?)null);
        }

        private static Sprite RetenirLeSprite(string identifiant, Texture2D texture)
        {
            // No known frame, so the crop is taken from the silhouette, or deferred.
            return RetenirLeSpriteDansCadre(identifiant, texture, null);
        }

        private static Sprite RetenirLeSpriteDansCadre(string identifiant, Texture2D texture, Rect? cadreConnu)
        {
            // This method owns the texture: a budget refusal destroys it and returns null.
            if (!ReserverUnPortrait(PoidsDuPortrait(texture)))
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
                else UnityEngine.Object.DestroyImmediate(texture);
                return null;
            }
            // Sans cadre connu, le portrait est recadré sur sa silhouette;
            // pendant une partie le recadrage est différé.
            bool differe = UI2PortraitsRendus.PartieEnCours;
            Rect cadre = cadreConnu ?? (differe
                ? new Rect(0f, 0f, texture.width, texture.height)
                : CadreDeLaSilhouette(texture));
            Sprite sprite = Sprite.Create(texture, cadre, new Vector2(0.5f, 0.5f), 100f);
            sprite.name = $"ChrPortrait_{identifiant}";
            InscrireLeSprite(identifiant, sprite);
            // Only sprites created without a known frame are queued for a later crop, and the
            // render system is woken to process them.
            if (differe && cadreConnu == null)
            {
                aRecadrer.Add(identifiant);
                UI2PortraitsRendus.Reveiller();
            }
            // A zero-byte reservation trims the cache after the insertion.
            ReserverUnPortrait(0L);
            return sprite;
        }

        /// <summary>
        /// Cadre du portrait sur la silhouette réelle, lue sur une réduction
        /// 64 de la texture. La texture entière quand elle est trop petite ou
        /// qu'il n'y a pas de GPU.
        /// </summary>
        public static Rect CadreDeLaSilhouette(Texture2D texture)
        {
            // The whole texture is the fallback, and it is also what a null texture yields (a 0x0
            // rect).
            Rect tout = new Rect(0f, 0f, texture != null ? texture.width : 0f, texture != null ? texture.height : 0f);
            // Textures smaller than 8 on a side, and runs without a graphics device, are not
            // cropped.
            if (texture == null || texture.width < 8 || texture.height < 8
                || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return tout;
            Color32[] petit;
            try
            {
                // Each GPU read is counted before it runs; a failing read falls back to the whole
                // texture.
                UI2PortraitsRendus.NoterUneLectureGpu();
                petit = LireUneReduction(texture, CoteDeLaLecture);
            }
            catch (Exception) { return tout; }
            // The 64x64 reduction is scaled back onto the full texture size.
            return CadreDepuisLaReduction(petit, CoteDeLaLecture, texture.width, texture.height);
        }

        /// <summary>Portraits à recadrer à la première trame libre d'une partie.</summary>
        public static int RecadragesEnAttente => aRecadrer.Count;

        /// <summary>Recadre le premier portrait en attente: le sprite est
        /// refait sur la même texture.</summary>
        public static bool RecadrerUnEnAttente()
        {
            // Returns false only when nothing is queued; every other path consumes one entry.
            if (aRecadrer.Count == 0) return false;
            string identifiant = null;
            // The first element of a HashSet has no set order, so which portrait is cropped first
            // is not defined.
            foreach (string suivant in aRecadrer)
            {
                identifiant = suivant;
                break;
            }
            aRecadrer.Remove(identifiant);
            Sprite ancien = SpriteEnCache(identifiant);
            // A portrait that has already gone still counts as processed.
            if (ancien == null || ancien.texture == null) return true;
            Texture2D texture = ancien.texture;
            Rect cadre = CadreDeLaSilhouette(texture);
            // When the crop is unchanged there is nothing to swap, so no new sprite is made.
            if (cadre == ancien.rect) return true;
            Sprite sprite = Sprite.Create(texture, cadre, new Vector2(0.5f, 0.5f), 100f);
            sprite.name = ancien.name;
            // The new sprite goes into whichever cache held the old one, keeping its waiting or
            // active status.
            RemplacerLeSpriteEnCache(identifiant, sprite);
            RemplacerDansLesImages(ancien, null, sprite);
            // La vue pied sur la même texture reprend le même cadre.
            string cleRepli = CleDuRepliEnPied(identifiant);
            Sprite piedReduit = SpriteEnCache(cleRepli);
            // A full-length fallback on the same texture gets the same crop, then its old sprite
            // is destroyed.
            if (piedReduit != null && piedReduit.texture == texture)
            {
                Sprite reduit = Sprite.Create(texture, cadre, new Vector2(0.5f, 0.5f), 100f);
                reduit.name = piedReduit.name;
                RemplacerLeSpriteEnCache(cleRepli, reduit);
                RemplacerDansLesImages(piedReduit, null, reduit);
                DetruireObjetUnity(piedReduit);
            }
            // Only the old sprite is destroyed; the texture stays, because the new sprites use it.
            DetruireObjetUnity(ancien);
            return true;
        }

        private static void RemplacerLeSpriteEnCache(string cle, Sprite nouveau)
        {
            // The key's position in the usage order is left unchanged.
            if (portraits.ContainsKey(cle)) portraits[cle] = nouveau;
            else portraitsEnAttente[cle] = nouveau;
        }

        /// <summary>
        /// Le cadre carré des texels opaques de la réduction, élargi d'un
        /// dixième et borné à la texture; la texture entière quand le sujet la
        /// remplit déjà.
        /// </summary>
        public static Rect CadreDepuisLaReduction(Color32[] texels, int cote, int largeur, int hauteur)
        {
            // The whole texture is returned when the texels do not cover a full cote-by-cote
            // square, or when the size is not positive.
            Rect tout = new Rect(0f, 0f, largeur, hauteur);
            if (texels == null || texels.Length < cote * cote || largeur <= 0 || hauteur <= 0) return tout;
            int boiteGauche = cote, boiteBas = cote, boiteDroite = -1, boiteHaut = -1;
            for (int y = 0; y < cote; y++)
            {
                for (int x = 0; x < cote; x++)
                {
                    // Only texels with alpha above 8 count as subject.
                    if (texels[y * cote + x].a <= 8) continue;
                    if (x < boiteGauche) boiteGauche = x;
                    if (x > boiteDroite) boiteDroite = x;
                    if (y < boiteBas) boiteBas = y;
                    if (y > boiteHaut) boiteHaut = y;
                }
            }
            // A fully transparent reduction has no box, and the whole texture is returned.
            if (boiteDroite < 0) return tout;
            // La réduction est un carré sur la texture éventuellement non
            // carrée: mise à l'échelle par axe.
            float ameX = (float)largeur / cote, ameY = (float)hauteur / cote;
            // Example: cote 64 on a 512x512 texture with box x 16..47 and y 16..52 gives a scale
            // of 8, so gauche 128, droite 384, bas 128 and haut 424.
            float gauche = boiteGauche * ameX, droite = (boiteDroite + 1) * ameX;
            float bas = boiteBas * ameY, haut = (boiteHaut + 1) * ameY;
            // Le dixième de l'empan en marge.
            float cote2 = Mathf.Max(droite - gauche, haut - bas);
            // Continuing the example: the larger span is 296, and 296*1.1 = 325.6 rounds up to
            // 326, below the smaller texture side of 512.
            float coteSprite = Mathf.Min(Mathf.Min(largeur, hauteur), Mathf.Ceil(cote2 * 1.1f));
            // Pas de recadrage quand le sujet remplit déjà presque tout le
            // carré.
            if (coteSprite >= Mathf.Min(largeur, hauteur) - 1f) return tout;
            float centreX = (gauche + droite) / 2f, centreY = (bas + haut) / 2f;
            // Continuing the example: the centre is (256, 276), so x = 256-163 = 93 and y =
            // 276-163 = 113, both within 0..186, giving Rect(93, 113, 326, 326).
            float x2 = Mathf.Clamp(Mathf.Round(centreX - coteSprite / 2f), 0f, largeur - coteSprite);
            float y2 = Mathf.Clamp(Mathf.Round(centreY - coteSprite / 2f), 0f, hauteur - coteSprite);
            return new Rect(x2, y2, coteSprite, coteSprite);
        }

        /// <summary>
        /// Lit une réduction carrée de la texture par un blit dans une
        /// RenderTexture temporaire puis `Texture2D.ReadPixels`.
        /// </summary>
        private static Color32[] LireUneReduction(Texture2D texture, int cote)
        {
            // A temporary render texture of the reduction size receives the blit, which scales the
            // texture on the GPU.
            RenderTexture temporaire = RenderTexture.GetTemporary(cote, cote, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // The active render target is saved so the finally block can restore it whatever
            // happens.
            RenderTexture actif = RenderTexture.active;
            Texture2D extraction = null;
            try
            {
                Graphics.Blit(texture, temporaire);
                RenderTexture.active = temporaire;
                extraction = new Texture2D(cote, cote, TextureFormat.RGBA32, false, true);
                extraction.ReadPixels(new Rect(0, 0, cote, cote), 0, 0, false);
                return extraction.GetPixels32();
            }
            finally
            {
                // The active target is restored and the temporary released even when the blit or
                // the read throws.
                RenderTexture.active = actif;
                RenderTexture.ReleaseTemporary(temporaire);
                if (extraction != null)
                {
                    if (Application.isPlaying) UnityEngine.Object.Destroy(extraction);
                    else UnityEngine.Object.DestroyImmediate(extraction);
                }
            }
        }

        private static void InscrireLeSprite(string identifiant, Sprite sprite, HashSet<Sprite> employes = null)
        {
            // Adding or re-adding a key moves it to the most recent end of the order.
            portraits[identifiant] = sprite;
            portraitsOrdonnes.Remove(identifiant);
            portraitsOrdonnes.Add(identifiant);
            // Above 256 keys the oldest unshown sprites are evicted to the waiting set. If every
            // sprite is shown, the loop stops and the cap is exceeded.
            while (portraitsOrdonnes.Count > PortraitsMaximum)
            {
                // The set of shown sprites is measured at most once per call, or taken from the
                // caller.
                employes = employes ?? PortraitsEmployes();
                HashSet<Sprite> usage = employes;
                int index = portraitsOrdonnes.FindIndex((cle) => portraits.TryGetValue(cle, out Sprite s) && !usage.Contains(s));
                if (index < 0) break;
                string evincee = portraitsOrdonnes[index];
                portraitsOrdonnes.RemoveAt(index);
                EvincerLeSprite(evincee);
            }
        }

        private static bool ReserverUnPortrait(long poids)
        {
            // The shown set measured during the reservation is discarded.
            return ReserverAvecUsage(poids, out _);
        }

        /// <summary>Même réservation en rendant l'ensemble employé déjà mesuré.</summary>
        private static bool ReserverAvecUsage(long poids, out HashSet<Sprite> employes)
        {
            employes = null;
            // This is a fit check, not a ledger: nothing is recorded for the weight, and every
            // call re-measures live bytes.
            long plafond = UI2PersonnagesRuntime.BudgetPortraitsDuPoste;
            // A weight above the ceiling can never fit, so nothing is evicted for it.
            if (poids > plafond) return false;
            reservationsDePortraits++;
            // Les portraits en attente que plus aucune scène ne tient partent
            // d'abord.
            if (portraitsEnAttente.Count > 0)
            {
                employes = PortraitsEmployes();
                LibererPortraitsHorsUsage(employes);
            }
            // Puis les plus anciens portraits non montrés, jusqu'au plafond.
            while (portraitsOrdonnes.Count > 0 && OctetsDesPortraits() + poids > plafond)
            {
                employes = employes ?? PortraitsEmployes();
                HashSet<Sprite> usage = employes;
                int index = portraitsOrdonnes.FindIndex((cle) => portraits.TryGetValue(cle, out Sprite s) && !usage.Contains(s));
                // When every active sprite is shown, the loop stops and the final check decides.
                if (index < 0) break;
                string evincee = portraitsOrdonnes[index];
                portraitsOrdonnes.RemoveAt(index);
                EvincerLeSprite(evincee);
                LibererPortraitsHorsUsage(employes);
            }
            return OctetsDesPortraits() + poids <= plafond;
        }

        /// <summary>
        /// Poids d'une pyramide complète de mips en RGBA32.
        /// </summary>
        private static long PoidsDesPixels(int largeur, int hauteur)
        {
            // The weight of every mip level is summed down to 1x1. For 4x2: 32 + 8 + 4 = 44 bytes.
            long poids = 0L;
            while (true)
            {
                poids += (long)largeur * hauteur * 4L;
                if (largeur == 1 && hauteur == 1) return poids;
                largeur = Math.Max(1, largeur / 2);
                hauteur = Math.Max(1, hauteur / 2);
            }
        }

        /// <summary>
        /// Octets du portrait: le poids résident, doublé pour une texture
        /// lisible, plus le surcoût natif, ou la mesure du profileur quand elle
        /// est plus grande.
        /// </summary>
        private static long PoidsDuPortrait(Texture2D texture)
        {
            if (texture == null) return 0L;
            // A readable texture also keeps a CPU copy, so its weight is doubled. A non-readable
            // 256x256 texture with one mip weighs 262144 + 4096 = 266240 bytes, unless the
            // profiler reports more.
            return Math.Max(PoidsResident(texture) * (texture.isReadable ? 2 : 1) + SurcoutNatifPortrait,
                UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(texture));
        }

        /// <summary>Octets RGBA32 de la texture sur tous ses niveaux de mip.</summary>
        public static long PoidsResident(Texture2D texture)
        {
            if (texture == null) return 0L;
            long octets = 0L;
            int largeur = texture.width;
            int hauteur = texture.height;
            // The loop follows the texture's actual mip count, so a texture without mips counts
            // only its top level.
            for (int i = 0; i < texture.mipmapCount; i++)
            {
                octets += (long)largeur * hauteur * 4L;
                largeur = Math.Max(1, largeur / 2);
                hauteur = Math.Max(1, hauteur / 2);
            }
            return octets;
        }

        /// <summary>Déplace la clé au rang le plus récent.</summary>
        private static void RafraichirLOrdre(string identifiant)
        {
            int index = portraitsOrdonnes.IndexOf(identifiant);
            // A missing key, or one that is already last, is left as it is.
            if (index < 0 || index == portraitsOrdonnes.Count - 1) return;
            portraitsOrdonnes.RemoveAt(index);
            portraitsOrdonnes.Add(identifiant);
        }

        public static long OctetsDesPortraits()
        {
            // Both caches are counted, with each texture counted once however many sprites share
            // it.
            long octets = 0L;
            texturesComptees.Clear();
            foreach (Sprite s in portraits.Values)
            {
                if (s == null || s.texture == null || !texturesComptees.Add(s.texture)) continue;
                octets += PoidsDuPortrait(s.texture);
            }
            foreach (Sprite s in portraitsEnAttente.Values)
            {
                if (s == null || s.texture == null || !texturesComptees.Add(s.texture)) continue;
                octets += PoidsDuPortrait(s.texture);
            }
            texturesComptees.Clear();
            return octets;
        }

        /// <summary>Retire la clé du cache actif: le sprite rejoint l'attente
        /// et sera libéré s'il n'est montré nulle part.</summary>
        private static void EvincerLeSprite(string identifiant)
        {
            // A sprite is moved, not destroyed. A null value just drops the key.
            if (!portraits.TryGetValue(identifiant, out Sprite sprite)) return;
            portraits.Remove(identifiant);
            if (sprite != null) portraitsEnAttente[identifiant] = sprite;
        }

        /// <summary>Libère les portraits en attente qu'aucune scène ne montre.</summary>
        private static int LibererLesPortraitsInutilises()
        {
            // With nothing waiting, the scene scan is skipped.
            if (portraitsEnAttente.Count == 0) return 0;
            return LibererPortraitsHorsUsage(PortraitsEmployes());
        }

        /// <summary>Ensemble des sprites montrés par une Image active, plus
        /// ceux que les vignettes du studio retiennent.</summary>
        private static HashSet<Sprite> PortraitsEmployes()
        {
            // Every scan is counted, because scanning all Images is costly.
            balayagesDesImages++;
            HashSet<Sprite> employes = new HashSet<Sprite>();
            UnityEngine.UI.Image[] images = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>();
            for (int i = 0; i < images.Length; i++)
            {
                UnityEngine.UI.Image image = images[i];
                // Inactive Images, and Images under a disabled canvas, do not hold their sprite.
                if (image == null || !image.isActiveAndEnabled) continue;
                // Une image sous un canevas désactivé ne compte pas.
                if (image.canvas != null && !image.canvas.isActiveAndEnabled) continue;
                if (image.sprite != null) employes.Add(image.sprite);
                // Both the sprite and the override sprite count as shown.
                if (image.overrideSprite != null) employes.Add(image.overrideSprite);
            }
            // Thumbnails that the studio thumbnail system retains are added so they are never
            // destroyed here.
            UI2VignettesDeStudio.AjouterLesRetenus(employes);
            return employes;
        }

        /// <summary>Détruit les portraits en attente qu'aucune scène ne montre.</summary>
        private static int LibererPortraitsHorsUsage(HashSet<Sprite> employes)
        {
            int liberes = 0;
            // The keys are copied because entries are removed during the loop; null sprites are
            // removed too.
            foreach (string cle in new List<string>(portraitsEnAttente.Keys))
            {
                Sprite sprite = portraitsEnAttente[cle];
                if (sprite != null && employes.Contains(sprite)) continue;
                portraitsEnAttente.Remove(cle);
                DetruireLeCouple(sprite);
                liberes++;
            }
            // The decoding queues are notified only when something was actually freed.
            if (liberes > 0)
            {
                UI2PortraitsRendus.PlaceLiberee();
                UI2VignettesDeStudio.PlaceLiberee();
                UI2VignettesLocales.PlaceLiberee();
            }
            return liberes;
        }

        private static void DetruireLeSprite(string identifiant)
        {
            // The sprite is destroyed at once, bypassing the waiting set and its in-use check.
            if (!portraits.TryGetValue(identifiant, out Sprite sprite)) return;
            portraits.Remove(identifiant);
            DetruireLeCouple(sprite);
        }

        /// <summary>
        /// La texture est détruite avec le sprite, sauf quand un autre sprite
        /// en cache la partage.
        /// </summary>
        private static void DetruireLeCouple(Sprite sprite)
        {
            if (sprite == null) return;
            Texture2D partagee = sprite.texture;
            // A texture that another cached sprite still uses is kept, and only the sprite is
            // destroyed.
            if (partagee != null && TextureTenueAilleurs(partagee, sprite)) partagee = null;
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(sprite);
                if (partagee != null) UnityEngine.Object.Destroy(partagee);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(sprite);
                if (partagee != null) UnityEngine.Object.DestroyImmediate(partagee);
            }
        }

        private static bool TextureTenueAilleurs(Texture2D texture, Sprite sauf)
        {
            // Both caches are searched for another sprite on the same texture, excluding the
            // sprite being destroyed.
            foreach (Sprite s in portraits.Values)
                if (s != null && s != sauf && s.texture == texture) return true;
            foreach (Sprite s in portraitsEnAttente.Values)
                if (s != null && s != sauf && s.texture == texture) return true;
            return false;
        }
    }
}
