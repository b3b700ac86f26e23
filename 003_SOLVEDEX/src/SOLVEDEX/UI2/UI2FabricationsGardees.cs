using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Refonte.Hermes;
namespace SOLVEDEX.UI2
{
    // [BBBUI2] Cache binaire durable des personnages fabriqués ; le binaire suit l’identité de fabrication.
    public static class UI2FabricationsGardees
    {
        /// <summary>
        /// Prefix written at the start of every log line from this class, so its messages can be
        /// filtered together.
        /// </summary>
        public const string Tag = "UI2_FABRICATION_GARDEE";

        public const string DossierDeCache = "characters-fabrique";
        public const string Extension = ".fab";
        /// <summary>
        /// Desktop limits are 1 GiB and 64 files; phone limits are 512 MiB and 32 files. Pinned
        /// files of the current identity are not counted against them.
        /// </summary>
        public const long PlafondOctetsDuPoste = 1024L * 1024L * 1024L;
        public const int PlafondFichiersDuPoste = 64;
        public const long PlafondOctetsDuTelephone = 512L * 1024L * 1024L;
        public const int PlafondFichiersDuTelephone = 32;
        public const int AutresIdentitesGardees = 2;

        private static string identite;
        private static string codeDeLIdentite;
        private static bool rangeCetteSession;
        /// <summary>
        /// Only positive answers are remembered here. A missing file is checked on disk again at
        /// each call, because another path can create it.
        /// </summary>
        private static readonly HashSet<string> presents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These hashes have a write in flight, which keeps a second Garder on the same hash from
        /// starting a parallel write.
        /// </summary>
        private static readonly HashSet<string> enEcriture = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<HermesRuntimeCharacterFactory.Gabarit> descriptions =
            new HashSet<HermesRuntimeCharacterFactory.Gabarit>();

        public static bool DescriptionEnCours(HermesRuntimeCharacterFactory.Gabarit gabarit)
        {
            // True only while the description phase runs. The entry is dropped before the disk
            // write starts.
            return gabarit != null && descriptions.Contains(gabarit);
        }

        public static int Rechargees { get; private set; }
        public static int Gardees { get; private set; }
        public static int Refusees { get; private set; }
        public static double DernierRechargementMs { get; private set; }

        public static double DerniereDescriptionMs { get; private set; }
        public static double DernierSegmentMaxMs { get; private set; }

        private static string racineForcee = string.Empty;
        public static string Racine =>
            string.IsNullOrEmpty(racineForcee)
                ? System.IO.Path.Combine(SOLVEDEX.Online.SolvedexRacineDeDonnees.Racine, DossierDeCache)
                : racineForcee;
        public static void ForcerLaRacine(string racine)
        {
            // A null or empty root falls back to the default data folder. Memory tied to the old
            // root is dropped so that neither stale presence nor the old refusal record leaks
            // across.
            racineForcee = racine ?? string.Empty;
            presents.Clear();
            rangeCetteSession = false;
            racineDeLaMarqueLue = null;
        }

        /// <summary>
        /// Outside play mode the cache only works with a forced root. It also always needs a valid
        /// factory version.
        /// </summary>
        public static bool Disponible => (UnityEngine.Application.isPlaying || !string.IsNullOrEmpty(racineForcee))
            && HermesVersionDeFabrique.Valide;

        public static string Identite
        {
            get
            {
                string version = HermesVersionDeFabrique.Courante;
                // Without a valid SHA-256 version, no file name can be built, so callers must
                // check Disponible first.
                if (!HermesRuntimeCompilerCore.IsSha256(version))
                    throw new InvalidOperationException("FABRICATION_VERSION_ABSENTE");
                if (identite == null || codeDeLIdentite != version)
                {
                    // [BBBUI2] Les versions purgées emportent leurs .fab : l’ancienne décision de garde
                    // doit céder au profit d’une nouvelle fabrication encore sans fichier.
                    presents.Clear();
                    rangeCetteSession = false;
                    racineDeLaMarqueLue = null; // le même signal invalide la lecture de la marque.
                    // The identity is the first 16 hex characters of SHA-256 over "1|" plus the
                    // version. Changing the leading 1 invalidates every stored file without a
                    // version bump.
                    string material = 1.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                        + "|" + version;
                    identite = HermesFabricationGardee.Sha256Hex(
                        System.Text.Encoding.UTF8.GetBytes(material)).Substring(0, 16);
                    codeDeLIdentite = version;
                }
                return identite;
            }
        }

        /// <summary>
        /// File names look like "&lt;lowercase sha&gt;.&lt;identity&gt;.fab". RangerSurLaRacine
        /// relies on this exact three-part shape and deletes anything else.
        /// </summary>
        public static string Chemin(string racine, string sha) =>
            System.IO.Path.Combine(racine,
                sha.ToLowerInvariant() + "." + Identite + Extension);

        public const string PrefixeDeLaMarque = "refus";
        public const string ExtensionDeLaMarque = ".marque";
        private const string CleDArret = "*";
        private const string PrefixeDAvertissement = "~";
        /// <summary>
        /// There is one refusal record per identity, so a new version starts with a clean record.
        /// </summary>
        public static string CheminDeLaMarque(string racine) =>
            System.IO.Path.Combine(racine, PrefixeDeLaMarque + "." + Identite + ExtensionDeLaMarque);

        // [BBBUI2] Le premier refus rebâtira quand même ; le second referme le cache pour cette identité.
        private static string racineDeLaMarqueLue;
        private static bool arrete;
        private static string raisonDeLArret = string.Empty;
        private static readonly HashSet<string> avertis =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> nonGardables =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These are refusals where the file itself is unreadable or stale. They get one second
        /// chance per hash; any other reason stops the cache at once.
        /// </summary>
        private static bool EstUneInvalidation(string raison)
        {
            string let = raison ?? string.Empty;
            string prefixe = "CHR_FABRICATION_GARDEE:";
            if (let.StartsWith(prefixe, StringComparison.Ordinal))
                let = let.Substring(prefixe.Length);
            return let == "donneur-change"
                || let == "magique" || let == "longueur"
                || let == "empreinte-de-la-charge"
                || let.StartsWith("version-du-format", StringComparison.Ordinal)
                || let.StartsWith("lecture:", StringComparison.Ordinal);
        }

        public static bool Existe(string sha)
        {
            // A stopped identity reports nothing as present, so every caller falls back to
            // building.
            if (!Disponible || !UI2Loadout.ShaValide(sha) || ArretePourCetteIdentite) return false;
            if (presents.Contains(sha)) return true;
            try
            {
                if (System.IO.File.Exists(Chemin(Racine, sha)))
                {
                    presents.Add(sha);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public static void Oublier(string shaDistribution)
        {
            if (!UI2Loadout.ShaValide(shaDistribution)) return;
            presents.Remove(shaDistribution);
            try
            {
                string racine = Racine;
                if (!System.IO.Directory.Exists(racine)) return;
                // This deletes the hash's files under every identity, not only the current one.
                foreach (string fichier in System.IO.Directory.GetFiles(
                    racine, shaDistribution.ToLowerInvariant() + ".*" + Extension))
                    System.IO.File.Delete(fichier);
            }
            catch (Exception) { }
        }

        public static Task Garder(string sha, HermesRuntimeCharacterFactory.Gabarit gabarit)
        {
            // Returns null, not a finished Task, when there is nothing to write; callers must
            // check for null before awaiting.
            if (!Disponible || !UI2Loadout.ShaValide(sha) || gabarit == null || !gabarit.Ok
                || gabarit.Recharge || ArretePourCetteIdentite
                || nonGardables.Contains(sha)
                || Existe(sha) || enEcriture.Contains(sha))
                return null;
            // The hash is reserved before the first await so that a second call in the same frame
            // is turned away.
            enEcriture.Add(sha);
            return GarderAsync(sha, gabarit);
        }

        private static async Task GarderAsync(string sha, HermesRuntimeCharacterFactory.Gabarit gabarit)
        {
            descriptions.Add(gabarit);
            var chrono = Stopwatch.StartNew();
            try
            {
                // [BBBUI2] La description tourne sur le fil principal avec un budget de trame de deux millisecondes.
                var agent = new HermesFrameBudgetDeferAgent(0.002f, false);
                HermesFabricationGardee.Modele modele =
                    await HermesFabricationGardee.DecrireAsync(
                        gabarit, () => agent.BreakPoint(), agent);
                // The gabarit is released as soon as the description is done, so
                // DescriptionEnCours reads false during the slow write.
                descriptions.Remove(gabarit);
                double descriptionMurale = chrono.Elapsed.TotalMilliseconds;

                // Root, identity, platform and pinned set are read here on the calling thread, so
                // the background job below touches none of this class's static state except
                // through RangerSurLaRacine's arguments.
                string racine = Racine;
                string chemin = Chemin(racine, sha);
                bool telephone = MobilePlateforme.EstMobile;
                string courante = Identite;
                HashSet<string> epingles = UI2PaquetsDePersonnage.ShasEpingles();
                HermesFabricationGardee.Modele decrit = modele;
                int ecrits = await System.Threading.Tasks.Task.Run(() =>
                {
                    byte[] octets = HermesFabricationGardee.Ecrire(decrit);
                    System.IO.Directory.CreateDirectory(racine);
                    // [BBBUI2] Le nom en .tmp-… est exclu des ensembles valides.
                    string temporaire = chemin + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    try
                    {
                        // The bytes are written to a temporary name and then moved into place, so
                        // a reader never finds a half-written .fab under the real name.
                        System.IO.File.WriteAllBytes(temporaire, octets);
                        if (System.IO.File.Exists(chemin)) System.IO.File.Delete(chemin);
                        System.IO.File.Move(temporaire, chemin);
                    }
                    finally
                    {
                        // Runs when the move did not happen, so a failed write leaves no temporary
                        // file behind. Anything missed is swept after an hour by
                        // RangerSurLaRacine.
                        try { if (System.IO.File.Exists(temporaire)) System.IO.File.Delete(temporaire); }
                        catch (Exception) { }
                    }
                    // Pruning runs after each write, so the device limits hold even in a session
                    // that never calls RangerUneFoisParSession.
                    RangerSurLaRacine(racine, telephone, courante, epingles);
                    return octets.Length;
                });
                presents.Add(sha);
                Gardees++;
                DerniereDescriptionMs = modele.descriptionMs;
                DernierSegmentMaxMs = modele.segmentMaxMs;
                UnityEngine.Debug.Log("[BBBUI2] " + Tag + " sha=" + UI2Loadout.Prefixe(sha)
                    + " slug=" + modele.slug + " etat=gardee octets=" + ecrits
                    + " descriptionMs=" + modele.descriptionMs.ToString("0.0",
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " segmentMaxMs=" + modele.segmentMaxMs.ToString("0.0",
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " descriptionMuraleMs=" + descriptionMurale.ToString("0",
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " ecriture=hors-du-fil");
            }
            catch (Exception ex)
            {
                Refusees++;
                // Only a durable capture refusal marks the hash as never to be kept under this
                // identity. Other errors allow a retry next launch.
                bool definitif = HermesFabricationGardee.EstUnRefusDeCaptureDurable(ex);
                if (definitif) Marquer(sha.ToLowerInvariant(), "capture:" + ex.GetBaseException().Message);
                UnityEngine.Debug.LogWarning("[BBBUI2] " + Tag + " sha=" + UI2Loadout.Prefixe(sha)
                    + " etat=non-gardee raison=" + ex.GetBaseException().Message + " consequence="
                    + (definitif ? "plus-gardee-sous-cette-identite" : "refabrication-au-prochain-lancement"));
            }
            finally
            {
                enEcriture.Remove(sha);
                descriptions.Remove(gabarit);
                // Runs on success and on failure alike, once the gabarit is no longer held by the
                // description set.
                UI2PersonnagesRuntime.LibererCeQuiNeSertPlus();
            }
        }

        public static async Task<HermesRuntimeCharacterFactory.Gabarit> RechargerAsync(
            string sha, string dossierDuPaquet, UnityEngine.Transform porteur,
            GLTFast.IDeferAgent agent, Action<float> progression = null)
        {
            CreationDerivativesGarde.Entree(
                CreationDerivativesGarde.Porte.RejeuFabV1,
                "UI2FabricationsGardees.RechargerAsync");
            return await HermesPrioriteDeRejeu.Executer(
                () => RechargerCoreAsync(sha, dossierDuPaquet, porteur, agent, progression));
        }

        private static async Task<HermesRuntimeCharacterFactory.Gabarit> RechargerCoreAsync(
            string sha, string dossierDuPaquet, UnityEngine.Transform porteur,
            GLTFast.IDeferAgent agent, Action<float> progression = null)
        {
            // A missing file, a stopped cache or an invalid hash all return null here without
            // counting a refusal.
            if (!Existe(sha)) return null;
            var chrono = Stopwatch.StartNew();
            bool porteurFourni = porteur != null;
            string chemin = Chemin(Racine, sha);
            string raison = string.Empty;
            HermesFabricationGardee.Modele modele = null;
            // [BBBUI2] La lecture est le seul travail hors du fil principal.
            try
            {
                modele = await System.Threading.Tasks.Task.Run(() =>
                {
                    string let;
                    var lu = HermesFabricationGardee.Lire(System.IO.File.ReadAllBytes(chemin), out let);
                    raison = let;
                    return lu;
                });
            }
            catch (Exception ex)
            {
                // Named with the "lecture:" prefix so that EstUneInvalidation treats a read
                // failure as a one-time invalidation.
                raison = "lecture:" + ex.GetType().Name;
            }
            double lectureMs = chrono.Elapsed.TotalMilliseconds;
            if (modele == null)
            {
                Refuser(sha, raison);
                return null;
            }
            // Past this point the work is rebuilding Unity objects, which is why the read above
            // was the only part moved off the main thread.
            await HermesFrameBudgetDeferAgent.PorteDEntree();
            HermesRuntimeCharacterFactory.Gabarit gabarit =
                await HermesFabricationGardee.Reconstruire(
                    modele, dossierDuPaquet, porteur, agent, progression);
            if (gabarit == null || !gabarit.Ok)
            {
                string pourquoi = gabarit != null ? gabarit.Raison : "reconstruction";
                // The porteur was non-null when the call began but compares equal to null now, so
                // it was destroyed during the await. That is not the file's fault, so no refusal
                // is recorded.
                if (porteurFourni && porteur == null)
                {
                    // [BBBUI2] Le porteur a disparu pendant l’await : le fichier reste gardé.
                    Refusees++;
                    UnityEngine.Debug.LogWarning("[BBBUI2] " + Tag + " sha=" + UI2Loadout.Prefixe(sha)
                        + " etat=interrompue raison=" + pourquoi + " consequence=fichier-garde");
                    return null;
                }
                // [BBBUI2] Jamais d’exception montante : l’appelant retombe sur son constructeur.
                Refuser(sha, pourquoi);
                return null;
            }
            Rechargees++;
            DernierRechargementMs = chrono.Elapsed.TotalMilliseconds;
            // Refreshing the write time marks the file as recently used, so pruning keeps it ahead
            // of files that have not been reloaded.
            Toucher(chemin);
            UnityEngine.Debug.Log("[BBBUI2] " + Tag + " sha=" + UI2Loadout.Prefixe(sha) + " slug=" + modele.slug
                + " etat=rechargee ms=" + DernierRechargementMs.ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture)
                + " lectureHorsFilMs=" + lectureMs.ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture)
                + " rejeuMs=" + (gabarit.BuildSeconds * 1000.0).ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture)
                + " fabrication=evitee");
            return gabarit;
        }

        private static void Refuser(string sha, string raison)
        {
            Refusees++;
            LireLaMarque();
            bool invalide = EstUneInvalidation(raison);
            string suite;
            // The first invalidation for a hash only records a warning; the file is deleted below
            // and rebuilt. A second invalidation for the same hash, or any other kind of reason,
            // stops the cache for the whole identity.
            if (invalide && !avertis.Contains(sha))
            {
                Marquer(PrefixeDAvertissement + sha.ToLowerInvariant(), raison);
                suite = "fichier-efface-la-fabrique-reprend";
            }
            else
            {
                Marquer(CleDArret, (invalide ? "second-refus:" : string.Empty) + raison
                    + " sha=" + UI2Loadout.Prefixe(sha));
                suite = "cache-arrete-pour-cette-identite";
            }
            UnityEngine.Debug.LogWarning("[BBBUI2] " + Tag + " sha=" + UI2Loadout.Prefixe(sha) + " etat=refusee"
                + " raison=" + raison + " consequence=" + suite);
            // Runs in both branches: a refused file is never offered again.
            OublierSousLIdentiteCourante(sha);
        }

        private static void OublierSousLIdentiteCourante(string sha)
        {
            presents.Remove(sha);
            try
            {
                string chemin = Chemin(Racine, sha);
                if (System.IO.File.Exists(chemin)) System.IO.File.Delete(chemin);
            }
            catch (Exception) { }
        }

        private static void Toucher(string chemin)
        {
            try { System.IO.File.SetLastWriteTimeUtc(chemin, DateTime.UtcNow); }
            catch (Exception) { }
        }

        public static bool ArretePourCetteIdentite
        {
            get { if (!Disponible) return false; LireLaMarque(); return arrete; }
        }

        public static string RaisonDeLArret
        {
            get { LireLaMarque(); return raisonDeLArret; }
        }

        private static void LireLaMarque()
        {
            string racine = Racine;
            // The record is read from disk once per root. Identite and ForcerLaRacine reset the
            // remembered root to force a fresh read.
            if (string.Equals(racine, racineDeLaMarqueLue, StringComparison.Ordinal)) return;
            racineDeLaMarqueLue = racine;
            arrete = false;
            raisonDeLArret = string.Empty;
            avertis.Clear();
            nonGardables.Clear();
            try
            {
                string chemin = CheminDeLaMarque(racine);
                if (!System.IO.File.Exists(chemin)) return;
                foreach (string ligne in System.IO.File.ReadAllLines(chemin))
                {
                    int tab = ligne.IndexOf('\t');
                    string cle = (tab >= 0 ? ligne.Substring(0, tab) : ligne).Trim();
                    string raison = tab >= 0 ? ligne.Substring(tab + 1).Trim() : string.Empty;
                    // Each line is "key<TAB>reason". Only the first "*" line sets the stop reason,
                    // matching Marquer, which never writes a second one.
                    if (cle == CleDArret) { if (!arrete) { arrete = true; raisonDeLArret = raison; } }
                    else if (cle.StartsWith(PrefixeDAvertissement, StringComparison.Ordinal))
                        avertis.Add(cle.Substring(PrefixeDAvertissement.Length));
                    else if (cle.Length > 0) nonGardables.Add(cle);
                }
            }
            catch (Exception) { }
        }

        private static void Marquer(string cle, string raison)
        {
            LireLaMarque();
            // Tabs and line breaks are flattened and the text is capped at 200 characters, so each
            // record stays one parseable line.
            string let = (raison ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            if (let.Length > 200) let = let.Substring(0, 200);
            // The in-memory state is updated even if the disk append fails, so the decision still
            // holds for the rest of the session.
            if (cle == CleDArret)
            {
                if (arrete) return; // la première cause de panne est celle qui dit vrai
                arrete = true;
                raisonDeLArret = let;
            }
            else if (cle.StartsWith(PrefixeDAvertissement, StringComparison.Ordinal))
                avertis.Add(cle.Substring(PrefixeDAvertissement.Length));
            else
                nonGardables.Add(cle);
            try
            {
                string racine = Racine;
                System.IO.Directory.CreateDirectory(racine);
                // [BBBUI2] Un ajout en fin de fichier : la marque survit à une session coupée net.
                System.IO.File.AppendAllText(CheminDeLaMarque(racine), cle + "\t" + let + "\n");
            }
            catch (Exception) { }
        }

        public static void ResetForTests()
        {
            codeDeLIdentite = null; descriptions.Clear();
            racineForcee = string.Empty;
            identite = null; rangeCetteSession = false; presents.Clear(); enEcriture.Clear();
            Rechargees = 0; Gardees = 0; Refusees = 0; DernierRechargementMs = 0;
            DerniereDescriptionMs = 0; DernierSegmentMaxMs = 0;
            racineDeLaMarqueLue = null; arrete = false; raisonDeLArret = string.Empty;
            avertis.Clear(); nonGardables.Clear();
        }

        // [BBBUI2] Anciennes identités abandonnées, temporaires laissés par une écriture interrompue,
        // et seuils propres à l’appareil.
        public static void RangerSurLaRacine(string racine, bool telephone,
            string identiteCourante, System.Collections.Generic.HashSet<string> epingles)
        {
            try
            {
                if (!System.IO.Directory.Exists(racine)) return;
                var binairesParIdentite = new System.Collections.Generic.Dictionary<string,
                    System.Collections.Generic.List<System.IO.FileInfo>>(
                    System.StringComparer.Ordinal);
                var activiteParIdentite = new System.Collections.Generic.Dictionary<string, DateTime>(
                    System.StringComparer.Ordinal);
                foreach (string chemin in System.IO.Directory.GetFiles(racine))
                {
                    var fichier = new System.IO.FileInfo(chemin);
                    string nom = fichier.Name;
                    // A temporary file less than an hour old may belong to a write still in
                    // progress, so only older ones are removed.
                    if (nom.Contains(".tmp-"))
                    {
                        if (fichier.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1.0)) fichier.Delete();
                        continue;
                    }
                    string[] morceaux = nom.Split('.');
                    bool marque = morceaux.Length == 3 && morceaux[0] == PrefixeDeLaMarque
                        && "." + morceaux[2] == ExtensionDeLaMarque;
                    bool binaire = morceaux.Length == 3 && "." + morceaux[2] == Extension;
                    // Anything not named like a .fab or a refusal record is deleted, including
                    // files from other tools placed in this folder.
                    if (!marque && !binaire) { fichier.Delete(); continue; }
                    string appartenance = morceaux[1];
                    System.Collections.Generic.List<System.IO.FileInfo> groupe;
                    if (!binairesParIdentite.TryGetValue(appartenance, out groupe))
                    {
                        groupe = new System.Collections.Generic.List<System.IO.FileInfo>();
                        binairesParIdentite[appartenance] = groupe;
                        // Refusal records are grouped with their identity too. Their write time
                        // counts as activity, and they are deleted along with a purged identity.
                        activiteParIdentite[appartenance] = DateTime.MinValue;
                    }
                    groupe.Add(fichier);
                    if (fichier.LastWriteTimeUtc > activiteParIdentite[appartenance])
                        activiteParIdentite[appartenance] = fichier.LastWriteTimeUtc;
                }
                var aPurger = new System.Collections.Generic.List<string>();
                foreach (string identiteSansGarde in binairesParIdentite.Keys)
                    if (!string.Equals(identiteSansGarde, identiteCourante, StringComparison.Ordinal))
                        aPurger.Add(identiteSansGarde);
                aPurger.Sort((a, b) => activiteParIdentite[b].CompareTo(activiteParIdentite[a]));
                // Old identities are sorted newest first. Index 0 and 1 survive, so the current
                // identity plus the two most recently active others remain.
                for (int garde = 2; garde < aPurger.Count; garde++)
                {
                    foreach (var fichier in binairesParIdentite[aPurger[garde]]) fichier.Delete();
                    binairesParIdentite.Remove(aPurger[garde]);
                }

                var identites = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<bool,
                    System.IO.FileInfo>>();
                foreach (var groupe in binairesParIdentite)
                {
                    bool conservee = string.Equals(groupe.Key, identiteCourante, StringComparison.Ordinal);
                    foreach (var fichier in groupe.Value)
                    {
                        var morceaux = fichier.Name.Split('.');
                        if ("." + morceaux[2] != Extension) continue;
                        // Pinned files of the current identity are skipped, so they are never
                        // deleted and do not use up the quota.
                        if (conservee && epingles != null && epingles.Contains(morceaux[0])) continue;
                        identites.Add(new System.Collections.Generic.KeyValuePair<bool, System.IO.FileInfo>(conservee, fichier));
                    }
                }
                // Current-identity files come first, then newest first. Older identities' files
                // and the oldest current files are therefore the first to go.
                identites.Sort((a, b) =>
                {
                    if (a.Key != b.Key) return a.Key ? -1 : 1;
                    return b.Value.LastWriteTimeUtc.CompareTo(a.Value.LastWriteTimeUtc);
                });
                long plafond = telephone ? PlafondOctetsDuTelephone : PlafondOctetsDuPoste;
                int compteMax = telephone ? PlafondFichiersDuTelephone : PlafondFichiersDuPoste;
                long cumul = 0;
                for (int i = 0; i < identites.Count; i++)
                {
                    cumul += identites[i].Value.Length;
                    // The running total keeps deleted files in the sum. Once it passes the byte
                    // limit, every later file is deleted even if small. With a 32-file limit, the
                    // 33rd file in sort order is always deleted.
                    if (i >= compteMax || cumul > plafond) identites[i].Value.Delete();
                }
            }
            catch (Exception) { }
        }

        // [BBBUI2] Un balayage par session, sur un fil de fond.
        public static void RangerUneFoisParSession()
        {
            // The flag is set before the task starts, so repeated calls in one session schedule a
            // single sweep. A root or version change clears the flag.
            if (rangeCetteSession || !Disponible) return;
            rangeCetteSession = true;
            var racine = Racine;
            var telephone = MobilePlateforme.EstMobile;
            var courante = Identite;
            var epingles = UI2PaquetsDePersonnage.ShasEpingles();
            System.Threading.Tasks.Task.Run(() =>
            {
                RangerSurLaRacine(racine, telephone, courante, epingles);
            });
        }
    }
}
