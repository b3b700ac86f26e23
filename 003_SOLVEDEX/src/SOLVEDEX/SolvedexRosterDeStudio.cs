using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Refonte.Hermes;
using UnityEngine;
using UnityEngine.Networking;
using SOLVEDEX.Online;
using SOLVEDEX.UI2;
using SOLVEDEX.CreationDerivatives;

namespace SOLVEDEX
{
    /// <summary>
    /// La liste des créatures du Studio, publiée par le serveur.
    ///
    /// <para>Le serveur annonce dans <c>/capabilities</c> où aller chercher le manifeste de cette liste,
    /// avec son empreinte et sa taille. Le lecteur le relit quand l'empreinte a changé, le vérifie,
    /// épingle les paquets qu'il nomme et purge ceux qui n'y figurent plus.</para>
    ///
    /// <para>Un paquet dont le format n'est pas lu par ce lecteur est compté à part et sa créature n'est
    /// pas retenue. Une panne du stockage est mémorisée sur le disque pour que les démarrages suivants
    /// patientent jusqu'à son échéance.</para>
    /// </summary>
    public static class SolvedexRosterDeStudio
    {
        public const string Tag = "[SolvedexRosterDeStudio]";

        /// <summary>Le membre de <c>/capabilities</c> : l'emplacement de la liste, sa signature et sa
        /// taille.</summary>
        public const string ChampEnveloppe = "studio_roster";

        public const string SchemaDuManifeste = "solvedex.studio-roster/1";

        /// <summary>
        /// L'en-tête qui annonce la coquille du client.
        /// </summary>
        public const string EnTeteDeLaCoquille = "X-SOLVEDEX-Client-Shell";

        public const long PlafondDuManifesteOctets = 4L * 1024 * 1024;
        public const int MaximumDeCreatures = 256;

        public sealed class Enveloppe
        {
            public bool Servie;
            public string UrlDuManifeste;
            public string EmpreinteDuManifeste;
            public long OctetsDuManifeste = -1;
            public string Revision;
            public long OctetsAnnonces = -1;
            public string Refus;

            /// <summary>
            /// The size must be within (0, 4 MiB]. The download below uses this value both as the
            /// byte cap and as the expected length, so a zero or oversized announcement never
            /// starts a download.
            /// </summary>
            public bool Exploitable =>
                Servie
                && Refus == null
                && UrlDuManifeste != null
                && EmpreinteDuManifeste != null
                && OctetsDuManifeste > 0
                && OctetsDuManifeste <= PlafondDuManifesteOctets;

            /// <summary>
            /// La clé de relecture : la révision quand elle est saine, sinon le début de l'empreinte.
            /// </summary>
            public string Zone
            {
                get
                {
                    if (ContentStore.IsSafeReleaseId(Revision)) return Revision;
                    if (EmpreinteDuManifeste == null) return "inconnue";
                    // Reached only when the revision is not a safe release id. The envelope's hash
                    // has passed NormaliserLEmpreinte, and the shown code assumes it has at least
                    // 16 characters; a shorter value would throw here.
                    return EmpreinteDuManifeste.Substring(0, 16);
                }
            }
        }

        /// <summary>Lit <c>studio_roster</c> dans le corps de <c>/capabilities</c>. Le résultat n'est
        /// appliqué que sous le drapeau <see cref="ContentUpdateFlag"/>.</summary>
        /// <param name="autoriserLaBoucleLocaleEnClair">Pour les bancs qui portent leur annonce sur
        /// 127.0.0.1. En production, seul https passe.</param>
        public static Enveloppe LireLEnveloppe(string corpsCapacites, bool autoriserLaBoucleLocaleEnClair = false)
        {
            var enveloppe = new Enveloppe();
            // A cheap ordinal search runs before the JSON parse, so a capabilities body that never
            // names the field costs no parse. The result is then an envelope with Servie false.
            if (string.IsNullOrEmpty(corpsCapacites) || corpsCapacites.IndexOf(ChampEnveloppe, StringComparison.Ordinal) < 0)
            {
                return enveloppe;
            }

            JObject racine;
            try
            {
                racine = JObject.Parse(corpsCapacites);
            }
            catch (Exception)
            {
                return enveloppe;
            }

            var champ = racine[ChampEnveloppe];
            if (champ == null || champ.Type == JTokenType.Null)
            {
                return enveloppe;
            }

            // From here on, the server has served the field. A wrong shape now yields a refusal
            // naming the field, not a silent absence.
            enveloppe.Servie = true;
            var objet = champ as JObject;
            if (objet == null) { enveloppe.Refus = ChampEnveloppe; return enveloppe; }

            enveloppe.UrlDuManifeste = SolvedexUrlDeContenu.Normaliser(Texte(objet, "manifest_url"), autoriserLaBoucleLocaleEnClair);
            enveloppe.EmpreinteDuManifeste = SolvedexUrlDeContenu.NormaliserLEmpreinte(Texte(objet, "manifest_sha256"));
            enveloppe.OctetsDuManifeste = Entier(objet, "manifest_bytes");
            enveloppe.Revision = Texte(objet, "revision");
            enveloppe.OctetsAnnonces = Entier(objet, "total_bytes");

            // Only the first failing field is recorded, checked in this order: url, hash, size. A
            // size of -1 from Entier (missing, non-integer or negative) falls into the
            // "manifest_bytes" refusal.
            if (enveloppe.UrlDuManifeste == null) enveloppe.Refus = "manifest_url";
            else if (enveloppe.EmpreinteDuManifeste == null) enveloppe.Refus = "manifest_sha256";
            else if (enveloppe.OctetsDuManifeste <= 0 || enveloppe.OctetsDuManifeste > PlafondDuManifesteOctets)
                enveloppe.Refus = "manifest_bytes";

            return enveloppe;
        }

        /// <summary>Les routes dont les demandes portent les formats que ce lecteur lit.</summary>
        public static bool LaRouteLitLeLecteur(string chemin)
        {
            if (string.IsNullOrEmpty(chemin))
            {
                return false;
            }

            return chemin.StartsWith("/capabilities", StringComparison.Ordinal)
                || chemin.StartsWith("/studio/creatures", StringComparison.Ordinal)
                || chemin.StartsWith("/content/studio-roster/", StringComparison.Ordinal)
                || chemin.StartsWith("/content/characters/", StringComparison.Ordinal);
        }

        public static List<KeyValuePair<string, string>> EnTetesDuLecteur()
        {
            var entetes = new List<KeyValuePair<string, string>>(2);
            entetes.Add(new KeyValuePair<string, string>(
                "X-SOLVEDEX-Package-Formats",
                HermesPackageFormats.ValeurDEnTete));

            // La coquille annoncée par le client, quand il en a une.
            var coquille = UI2BackendClient.CoquilleAnnoncee;
            if (coquille.Length > 0) entetes.Add(new KeyValuePair<string, string>(EnTeteDeLaCoquille, coquille));
            return entetes;
        }

        public static void PoserLesEnTetesDuLecteur(UnityWebRequest requete)
        {
            if (requete == null) return;
            var entetes = EnTetesDuLecteur();
            for (int i = 0; i < entetes.Count; i++) requete.SetRequestHeader(entetes[i].Key, entetes[i].Value);
        }

        public sealed class Creature
        {
            public string Id;
            public string Slug;
            public string PackageSha256;
            /// <summary>La version de paquet annoncée par le manifeste. Le lecteur ne retient que les
            /// formats que <see cref="HermesPackageFormats"/> sait lire.</summary>
            public int Format;
            public string NomFr;
            public string NomEn;
            public string Chemin;
            public string Url;
            /// <summary>Le préfixe de <see cref="Url"/>, sans <see cref="Chemin"/>.</summary>
            public string Racine;
            public string Sha256DuFichier;
            public long Octets;
        }

        public sealed class Manifeste
        {
            public bool Absent;
            public string Empreinte;
            public string Revision;
            public readonly List<Creature> Creatures = new List<Creature>();
            public int Ecartees;
            public int FormatsNonLus;
            public SolvedexTelechargementBorne.PolitiqueDeSchema Schema;

            public Creature Trouver(string id)
            {
                for (int i = 0; i < Creatures.Count; i++)
                    if (string.Equals(Creatures[i].Id, id, StringComparison.Ordinal)) return Creatures[i];
                return null;
            }

            public List<KeyValuePair<string, string>> Cibles()
            {
                var cibles = new List<KeyValuePair<string, string>>(Creatures.Count);
                for (int i = 0; i < Creatures.Count; i++) cibles.Add(new KeyValuePair<string, string>(Creatures[i].Id, Creatures[i].PackageSha256));
                return cibles;
            }
        }

        public static Manifeste Tenu { get; private set; }

        public static void Tenir(Manifeste manifeste) { Tenu = manifeste; }

        /// <summary>Le fichier d'une création, sur le manifeste tenu. Faux sans manifeste, quand
        /// l'empreinte demandée n'y figure plus pour cet identifiant, quand ce paquet a déjà échoué ou
        /// quand le stockage est en panne.</summary>
        public static bool TryFichier(
            string id,
            string packageSha256,
            out string url,
            out string sha256DuFichier,
            out long octets,
            out SolvedexTelechargementBorne.PolitiqueDeSchema schema)
        {
            url = null; sha256DuFichier = null; octets = 0;
            schema = SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsSeul;
            var manifeste = Tenu;
            // Four things each refuse the file before any lookup: a package hash already marked as
            // failed, a storage outage still within its deadline, an empty argument, and no
            // manifest held. s_echoues ignores case, so a hash marked in any case stays refused.
            if (manifeste == null || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(packageSha256) || s_echoues.Contains(packageSha256) || StockageEnPanne) return false;
            var creature = manifeste.Trouver(id);
            // The id must still name the same package in the held manifest. A roster that moved
            // the id to a new package makes older requests for the old hash fail.
            if (creature == null || !string.Equals(creature.PackageSha256, packageSha256, StringComparison.OrdinalIgnoreCase)) return false;
            url = creature.Url;
            sha256DuFichier = creature.Sha256DuFichier;
            octets = creature.Octets;
            schema = manifeste.Schema;
            return true;
        }

        public static bool Livre(string id, string packageSha256) { string unUrl, unSha; long octets; SolvedexTelechargementBorne.PolitiqueDeSchema schema; return TryFichier(id, packageSha256, out unUrl, out unSha, out octets, out schema); }
        #region État de l'espace de cache

        /// <summary>
        /// Compared against UTC now, so an outage clears by itself with no call to reset it.
        /// s_panneJusqua starts at DateTime.MinValue, meaning no outage.
        /// </summary>
        public static bool StockageEnPanne => DateTime.UtcNow < s_panneJusqua;

        /// <summary>
        /// Le cadenas d'un démarrage en panne : posé par l'échec, lu au démarrage d'après, levé quand
        /// son échéance est passée ou quand le serveur a été relu.
        /// </summary>
        public static string CheminDeLEchec(string racineDuCache)
        {
            // The marker is a sibling of the cache root, not a file inside it. Trailing separators
            // are trimmed first, so "cache/" and "cache" give the same "cache.roster-echec".
            return (racineDuCache ?? string.Empty).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + SuffixeDeLEchec;
        }

        /// <summary>
        /// L'espace où les paquets s'écrivent est en panne. C'est un état du média, pas la panne d'un
        /// paquet : aucun fichier n'est servi avant la reprise.
        /// </summary>
        public static void NoterUnePanneDuStockage(string racineDuCache, string raison)
        {
            // Only the in-memory deadline is set here. Memoriser writes the same deadline to disk
            // so that a restart inside the window still holds back.
            s_panneJusqua = DateTime.UtcNow.AddSeconds(DelaiDeRepriseSecondes);
            Debug.LogWarning(Tag
                + " STOCKAGE_EN_PANNE raison=" + (raison ?? "-")
                + " reprise_dans=" + DelaiDeRepriseSecondes.ToString("0", CultureInfo.InvariantCulture) + "s"
                + " consequence=route-avec-compte");
            // Mémorisée aussi sur le disque, pour les démarrages suivants.
            Memoriser(racineDuCache, "panne", raison);
        }

        /// <summary>
        /// Mémorise un échec du démarrage, pour que les démarrages suivants patientent jusqu'à son
        /// échéance.
        /// </summary>
        public static void MemoriserUnEchecDuDemarrage(string racineDuCache, string raison)
        {
            Memoriser(racineDuCache, "echec", raison);
        }

        private static void Memoriser(string racineDuCache, string sorte, string raison)
        {
            try
            {
                var chemin = CheminDeLEchec(racineDuCache);
                var dossier = System.IO.Path.GetDirectoryName(chemin);
                if (!string.IsNullOrEmpty(dossier)) System.IO.Directory.CreateDirectory(dossier);
                // C'est l'échéance qui est écrite, en ticks UTC, pas l'heure d'écriture.
                System.IO.File.WriteAllLines(chemin, new[]
                {
                    DateTime.UtcNow.AddSeconds(DelaiDeRepriseSecondes).Ticks.ToString(CultureInfo.InvariantCulture),
                    sorte,
                    (raison ?? "-").Replace('\n', ' ').Replace('\r', ' '),
                });
            }
            catch (Exception error)
            {
                Debug.LogWarning(Tag + " ROSTER_ECHEC_NON_MEMORISE raison=" + error.GetType().Name);
            }
        }

        public static bool UnEchecDuDemarrageEstMemorise(string racineDuCache, out string raison)
        {
            raison = null;
            try
            {
                var chemin = CheminDeLEchec(racineDuCache);
                // The 4096-byte cap keeps an oversized or foreign file from being read whole. Such
                // a file is left in place and counts as no memorized failure.
                if (!System.IO.File.Exists(chemin) || new System.IO.FileInfo(chemin).Length > 4096) return false;
                var lignes = System.IO.File.ReadAllLines(chemin);
                // Un fichier illisible est effacé.
                if (lignes.Length < 2
                    || !long.TryParse(lignes[0], NumberStyles.None, CultureInfo.InvariantCulture, out var echeance)
                    || echeance < DateTime.MinValue.Ticks || echeance > DateTime.MaxValue.Ticks)
                {
                    System.IO.File.Delete(chemin);
                    return false;
                }
                var quand = new DateTime(echeance, DateTimeKind.Utc);
                if (DateTime.UtcNow >= quand)
                {
                    // Échéance passée : le cadenas est levé.
                    System.IO.File.Delete(chemin);
                    return false;
                }
                // Une panne du stockage mémorisée est reprise jusqu'à son échéance.
                if (string.Equals(lignes[1], "panne", StringComparison.Ordinal) && quand > s_panneJusqua) s_panneJusqua = quand;
                // For example, with a 600 s delay written 100 s ago, this shows
                // "reprise_dans=500s".
                raison = lignes[1] + ":" + (lignes.Length > 2 ? lignes[2] : "-") + " reprise_dans=" + (quand - DateTime.UtcNow).TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + "s";
                return true;
            }
            catch (Exception) { return false; }
        }

        public static void OublierLEchecDuDemarrage(string racineDuCache)
        {
            try
            {
                var chemin = CheminDeLEchec(racineDuCache);
                if (System.IO.File.Exists(chemin)) System.IO.File.Delete(chemin);
            }
            catch (Exception)
            {
                // Resté en place : son échéance le lèvera.
            }
        }

        #endregion

        public static void NoterUnEchec(string packageSha256, string raison)
        {
            if (string.IsNullOrEmpty(packageSha256)) return;
            s_echoues.Add(packageSha256);
            Debug.LogWarning(Tag + " STUDIO_FICHIER_ECARTE sha=" + Prefixe(packageSha256) + " raison=" + (raison ?? "-") + " consequence=route-avec-compte");
        }

        public static string CheminDuMarqueur(string racineDuCache)
        {
            return (racineDuCache ?? string.Empty).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + SuffixeDuMarqueur;
        }

        public static Manifeste LireLeMarqueurSiAJour(string racineDuCache, Enveloppe enveloppe, bool autoriserLaBoucleLocaleEnClair)
        {
            try
            {
                var chemin = CheminDuMarqueur(racineDuCache);
                // The size is checked before the file is hashed, so a stale marker of the wrong
                // length is rejected without being read.
                if (!System.IO.File.Exists(chemin) || new System.IO.FileInfo(chemin).Length != enveloppe.OctetsDuManifeste) return null;
                var octets = System.IO.File.ReadAllBytes(chemin);
                // The hash is compared ordinally against the envelope's normalized hash. The
                // comparison relies on Sha256Hex producing lowercase hex.
                if (!string.Equals(Sha256Hex(octets), enveloppe.EmpreinteDuManifeste, StringComparison.Ordinal)) return null;
                Manifeste manifeste;
                string raison;
                if (!TryLireLeManifeste(Encoding.UTF8.GetString(octets), enveloppe.EmpreinteDuManifeste, autoriserLaBoucleLocaleEnClair, out manifeste, out raison)) return null;
                // Un paquet sans son dossier sur le disque est un paquet à reconstruire : le marqueur
                // n'est alors pas retenu.
                for (int i = 0; i < manifeste.Creatures.Count; i++)
                    if (UI2PaquetsDePersonnage.DossierDuLienSansHacher(manifeste.Creatures[i].PackageSha256).Length == 0) return null;
                return manifeste;
            }
            catch (Exception) { return null; }
        }

        public static void EcrireLeMarqueur(string racineDuCache, string cheminDuManifesteRecu)
        {
            try
            {
                var chemin = CheminDuMarqueur(racineDuCache);
                var dossier = System.IO.Path.GetDirectoryName(chemin);
                if (!string.IsNullOrEmpty(dossier)) System.IO.Directory.CreateDirectory(dossier);
                // Le manifeste est copié tel quel : c'est sous ses octets que l'empreinte prend sens.
                var temporaire = chemin + ".tmp";
                // The copy goes first to ".tmp" and is then swapped in with Replace or Move, so a
                // crash part-way leaves either the old marker or none, never a half-written one.
                System.IO.File.Copy(cheminDuManifesteRecu, temporaire, true);
                if (System.IO.File.Exists(chemin)) System.IO.File.Replace(temporaire, chemin, null);
                else System.IO.File.Move(temporaire, chemin);
            }
            catch (Exception error)
            {
                Debug.LogWarning(Tag + " ROSTER_MARQUEUR_NON_ECRIT raison=" + error.GetType().Name + " consequence=manifeste-relu-au-prochain-lancement");
            }
        }

        /// <summary>Vrai quand toutes les créatures du manifeste sont déjà sur le disque : aucun
        /// téléchargement n'est utile.</summary>
        public static bool ToutEstSurLeDisque(Manifeste manifeste)
        {
            if (manifeste == null) return false;
            for (int i = 0; i < manifeste.Creatures.Count; i++)
                if (UI2PaquetsDePersonnage.DossierDuLienSansHacher(manifeste.Creatures[i].PackageSha256).Length == 0) return false;
            return true;
        }

        /// <summary>Épingle les paquets de la liste et purge ceux qui n'y figurent plus.</summary>
        public static int EpinglerEtPurger(Manifeste manifeste)
        {
            if (manifeste == null) return 0;
            var cibles = manifeste.Cibles();
            // EpinglerLeRoster returns the (id, sha) pairs that no longer appear in the roster.
            // Only those are purge candidates here.
            var vises = UI2PaquetsDePersonnage.EpinglerLeRoster(cibles);
            int purges = 0;
            for (int i = 0; i < vises.Count; i++)
            {
                var id = vises[i].Key;
                var sha = vises[i].Value;
                // Un paquet encore servi par la liste des créatures du Studio est gardé.
                string shaActif = UI2CreaturesDeStudio.EstServie(id) ? UI2CreaturesDeStudio.ShaServi(id) : null;
                // Compared ignoring case. shaActif is null when the creature is not served, and
                // such an entry then falls through to the purge.
                if (string.Equals(shaActif, sha, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log(Tag + " ROSTER_RETRAIT id=" + id + " sha=" + Prefixe(sha) + " paquet=garde-servi-par-la-liste");
                    continue;
                }
                var purge = UI2PaquetsDePersonnage.PurgerUnPaquetDuRoster(id, sha);
                purges += purge ? 1 : 0;
                Debug.Log(Tag + " ROSTER_RETRAIT id=" + id + " sha=" + Prefixe(sha) + " paquet=" + (purge ? "purge" : "retenu"));
            }

            return purges;
        }

        /// <summary>Point d'entrée : à appeler après chaque <c>/capabilities</c> avec le corps reçu.</summary>
        /// <param name="source">boot | health | session | session-debug | preflight — pour les traces.</param>
        public static void NoterLesCapacites(string corpsCapacites, string source)
        {
            // Le corps lu au démarrage n'est pas relu ici.
            if (!ContentUpdateFlag.Enabled || !Application.isPlaying || string.Equals(source, "boot", StringComparison.Ordinal)) return;

            CreationDerivativesPolitique.NoterLeCorpsDesCapacites(corpsCapacites);
            // In capable mode the derivative policy owns the roster, and this reader stands aside.
            if (CreationDerivativesPolitique.ModeCapable) return;

            var enveloppe = LireLEnveloppe(corpsCapacites, BoucleLocalePourLesBancs);
            if (!enveloppe.Exploitable) return;
            var tenu = Tenu;
            // The same hash as the held manifest means the same bytes, so nothing is re-read. Tenu
            // is set even when the manifest is Absent, which stops repeated 404 fetches for one
            // envelope.
            if (tenu != null && string.Equals(tenu.Empreinte, enveloppe.EmpreinteDuManifeste, StringComparison.Ordinal)) return;

            // Only the latest envelope is kept. A newer one announced while a re-read is running
            // replaces the pending one, and the running loop picks it up.
            s_enveloppeEnAttente = enveloppe;
            s_sourceEnAttente = source;
            // One coroutine at a time. The flag is cleared in AttendrePuisRelire's finally, and it
            // is set only after a host is found, so a missing host leaves the flag down.
            if (s_relectureEnVol) return;
            var hote = HoteDeRelecture.Courant();
            if (hote == null) return;
            s_relectureEnVol = true;
            hote.StartCoroutine(AttendrePuisRelire());
        }

        // ------------------------------------------------------------------------------------------

        private static readonly HashSet<string> s_echoues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool s_relectureEnVol;
        private static Enveloppe s_enveloppeEnAttente;
        private static string s_sourceEnAttente;
        private static bool s_boucleLocalePourLesBancs;

        private static IEnumerator AttendrePuisRelire()
        {
            try
            {
                // Tous les clients ne relisent pas le roster dans la même seconde : une gigue est tirée
                // avant la première relecture.
                yield return new WaitForSecondsRealtime(TirerUneGigue());
                // The loop drains the pending envelope. A deferred re-read puts its envelope back,
                // and the loop waits once more for the menus before it retries.
                while (true)
                {
                    // Polls once per second of real time, so a paused timeScale does not stall the
                    // wait.
                    while (RaisonDAttendreLaRelecture() != null)
                        yield return new WaitForSecondsRealtime(1f);
                    var enveloppe = s_enveloppeEnAttente;
                    var source = s_sourceEnAttente;
                    // The slot is cleared before the yield, so an envelope noted during the
                    // download is not lost: the next pass reads it.
                    s_enveloppeEnAttente = null;
                    if (enveloppe == null) break;
                    // Déjà tenu : rien à relire pour cette enveloppe.
                    var tenu = Tenu;
                    if (tenu != null && string.Equals(tenu.Empreinte, enveloppe.EmpreinteDuManifeste, StringComparison.Ordinal))
                        continue;
                    yield return RelireEnSession(enveloppe, source);
                }
            }
            finally
            {
                // Dans `finally` : une exception pendant la relecture ne doit pas laisser le drapeau levé.
                s_relectureEnVol = false;
            }
        }

        public static string RaisonDAttendreLaRelecture()
        {
            // Pas pendant une mise à jour de contenu.
            if (ContentUpdateService.ExecutionEnCours || ContentUpdateBarriere.RetientLeDemarrage)
                return "mise-a-jour-de-contenu";
            // Pas tant que la file des paquets doit être cédée.
            if (UI2PrechauffageDeStudio.DoitCederLaFileDesPaquets)
                return "hors-des-menus";
            return null;
        }

        public static float TirerUneGigue()
        {
            // From 1 to 20 seconds, so re-reads from many clients are spread over that window.
            return UnityEngine.Random.Range(1f, 20f);
        }

        /// <summary>Les bancs parlent leur boucle locale en clair. En production, seul https passe, ici
        /// comme au téléchargement.</summary>
        public static bool BoucleLocalePourLesBancs
        {
            get { return s_boucleLocalePourLesBancs; }
            set { s_boucleLocalePourLesBancs = value; }
        }

        public static Enveloppe EnveloppeEnAttente { get { return s_enveloppeEnAttente; } }
        public static bool RelectureEnVol { get { return s_relectureEnVol; } }

        public static IEnumerator RelireEnSession(Enveloppe enveloppe, string source)
        {
            var racine = UI2PaquetsDePersonnage.Racine;
            var zone = ContentReceptionArea.ZoneDuRoster(enveloppe.Zone);
            var chemin = System.IO.Path.Combine(zone, "manifest-session.json");
            SolvedexTelechargementBorne.Resultat resultat = null;
            try
            {
                System.IO.Directory.CreateDirectory(zone);
                // An old file from an earlier attempt is deleted so the download cannot append to
                // it or be taken for a finished one. A failure here is left for the download to
                // report.
                if (System.IO.File.Exists(chemin)) System.IO.File.Delete(chemin);
            }
            catch (Exception) { }

            // 3 attempts with a factor of 1.5. Without authentication, the reader headers are the
            // only identification sent.
            yield return SolvedexTelechargementBorne.RecevoirAvecReprises(
                new SolvedexTelechargementBorne.Demande
                {
                    UrlAbsolue = enveloppe.UrlDuManifeste,
                    Destination = chemin,
                    PlafondOctets = enveloppe.OctetsDuManifeste,
                    LongueurAttendue = enveloppe.OctetsDuManifeste,
                    DelaiSecondes = 20,
                    Bearer = null,
                    EnTetes = EnTetesDuLecteur(),
                    Schema = s_boucleLocalePourLesBancs
                        ? SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsOuBoucleLocale
                        : SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsSeul,
                },
                3, 1.5f, null, null,
                r => resultat = r);

            Manifeste manifesteRecu;
            string raison;
            if (!LireLeManifesteRecu(resultat, chemin, enveloppe, s_boucleLocalePourLesBancs, out manifesteRecu, out raison))
            {
                Debug.LogWarning(Tag + " STUDIO_ROSTER_IGNORE source=" + (source ?? "-") + " cause=" + raison + " consequence=route-avec-compte");
                yield break;
            }

            if (manifesteRecu.Absent)
            {
                // Le serveur n'a pas de liste : rien à faire.
                Tenir(manifesteRecu);
                OublierLEchecDuDemarrage(racine);
                Debug.Log(Tag + " STUDIO_ROSTER_ABSENT consequence=rien-a-faire");
                yield break;
            }

            // The download may have taken long enough for a content update to start. The manifest
            // is not applied while it runs.
            var attente = RaisonDAttendreLaRelecture();
            if (attente != null)
            {
                // Relu trop tard : l'enveloppe est remise en attente pour la reprise.
                if (s_enveloppeEnAttente == null)
                {
                    s_enveloppeEnAttente = enveloppe;
                    s_sourceEnAttente = source;
                }
                Debug.Log(Tag + " ROSTER_RELECTURE_DIFFEREE source=" + (source ?? "-") + " attente=" + attente + " consequence=reprise-aux-menus");
                yield break;
            }

            Tenir(manifesteRecu);
            var purges = EpinglerEtPurger(manifesteRecu);
            var complet = ToutEstSurLeDisque(manifesteRecu);
            // The marker is written only when every package is already on disk. Otherwise the next
            // launch fetches the manifest again rather than trusting a partial cache.
            if (complet) EcrireLeMarqueur(racine, chemin);
            Debug.Log(Tag + " ROSTER_RELU source=" + (source ?? "-")
                + " revision=" + (manifesteRecu.Revision ?? "-")
                + " creatures=" + manifesteRecu.Creatures.Count
                + " purges=" + purges
                + " complet=" + (complet ? 1 : 0)
                + " consequence=" + (complet ? "rien-a-telecharger" : "ajouts-par-la-pompe-du-prechargement"));
            // Le préchargement est réveillé pour les paquets que la liste vient de faire apparaître.
            UI2PrechauffageDeStudio.Reveiller();
        }

        public static bool LireLeManifesteRecu(
            SolvedexTelechargementBorne.Resultat resultat,
            string chemin,
            Enveloppe enveloppe,
            bool autoriserLaBoucleLocaleEnClair,
            out Manifeste manifeste,
            out string raison)
        {
            manifeste = null;
            // Both the code and the failure label must say 404. Any other failure, including other
            // 4xx codes, is a refusal that leaves the held manifest as it was.
            if (resultat != null && resultat.CodeHttp == 404 && resultat.Echec == "http-404")
            {
                // Le serveur n'a pas de liste. C'est un état légitime, pas une panne : on tient le manifeste pour ABSENT.
                manifeste = new Manifeste { Absent = true, Empreinte = enveloppe?.EmpreinteDuManifeste, Revision = enveloppe?.Revision };
                raison = null;
                return true;
            }

            if (resultat == null || !resultat.Reussi)
            {
                raison = "manifeste-non-recu:" + (resultat != null ? resultat.Echec : "-");
                return false;
            }

            try
            {
                var octets = System.IO.File.ReadAllBytes(chemin);
                var empreinte = Sha256Hex(octets);
                // L'empreinte annoncée par l'enveloppe fait foi.
                if (!string.Equals(empreinte, enveloppe.EmpreinteDuManifeste, StringComparison.Ordinal))
                {
                    // A file with the wrong hash is deleted so it cannot be reused. The lowercase
                    // hash from Sha256Hex must match the normalized announcement exactly.
                    System.IO.File.Delete(chemin);
                    raison = "manifeste-empreinte-differente";
                    return false;
                }
                if (!TryLireLeManifeste(Encoding.UTF8.GetString(octets), empreinte, autoriserLaBoucleLocaleEnClair, out manifeste, out raison))
                {
                    raison = "manifeste-illisible:" + raison;
                    return false;
                }
                return true;
            }
            catch (Exception error)
            {
                raison = "manifeste-illisible:" + error.GetType().Name;
                return false;
            }
        }

        public static bool TryLireLeManifeste(string json, string empreinte, bool autoriserLaBoucleLocaleEnClair, out Manifeste manifeste, out string raison)
        {
            manifeste = null;
            raison = null;
            JObject racine;
            try { racine = JObject.Parse(json ?? string.Empty); }
            catch (Exception) { raison = "json-illisible"; return false; }

            if (!string.Equals(Texte(racine, "schema"), SchemaDuManifeste, StringComparison.Ordinal))
            {
                raison = "schema";
                return false;
            }
            var creatures = racine["creatures"] as JArray;
            if (creatures == null) { raison = "creatures"; return false; }

            var resultat = new Manifeste
            {
                Empreinte = empreinte,
                Revision = Texte(racine, "revision"),
                Schema = autoriserLaBoucleLocaleEnClair
                    ? SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsOuBoucleLocale
                    : SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsSeul,
            };
            var vus = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < creatures.Count; i++)
            {
                // The cap is counted on retained creatures, not on entries read. For example, 300
                // valid entries give 256 kept and 44 added to Ecartees.
                if (resultat.Creatures.Count >= MaximumDeCreatures)
                {
                    resultat.Ecartees += creatures.Count - i;
                    Debug.LogWarning(Tag + " ROSTER_BORNE_ATTEINTE servies=" + creatures.Count + " lues=" + MaximumDeCreatures);
                    break;
                }
                Creature creature;
                string motif;
                int format;
                string slugRefuse;
                // A duplicate id counts as set aside. The first occurrence wins, and motif stays
                // null, so the log reads "doublon".
                if (!TryLireUneCreature(creatures[i] as JObject, autoriserLaBoucleLocaleEnClair, out creature, out format, out motif) || !vus.Add(creature.Id))
                {
                    resultat.Ecartees++;
                    Debug.LogWarning(Tag + " ROSTER_CREATURE_ECARTEE rang=" + i + " raison=" + (motif ?? "doublon") + " consequence=route-avec-compte");
                    continue;
                }
                // Un format que le lecteur ne lit pas est compté à part, sans retenir la créature.
                if (!HermesPackageFormats.Lit(format))
                {
                    resultat.FormatsNonLus++;
                    Debug.Log(Tag + " ROSTER_FORMAT_NON_LU id=" + creature.Id + " format=" + format + " consequence=route-avec-compte");
                    continue;
                }
                // An id that SolvedexRosterDeBaseUnity.TrySlug accepts is not added, and it is not
                // counted in Ecartees either.
                if (!SolvedexRosterDeBaseUnity.TrySlug(creature.Id, out slugRefuse)) resultat.Creatures.Add(creature);
            }
            manifeste = resultat;
            return true;
        }

        private static bool TryLireUneCreature(JObject brute, bool autoriserLaBoucleLocaleEnClair, out Creature creature, out int format, out string raison)
        {
            creature = null;
            format = 0;
            raison = null;
            if (brute == null) { raison = "element-non-objet"; return false; }

            var id = Texte(brute, "id");
            if (!UI2CreaturesDeStudio.EstDeLaFormeStudio(id)) { raison = "identifiant-hors-grammaire"; return false; }
            var sha = Texte(brute, "package_sha256");
            if (!HexMinuscules(sha, 64)) { raison = "empreinte-hors-grammaire"; return false; }
            var formatLu = Entier(brute, "format");
            // Un format absent, négatif ou hors des entiers est écarté.
            if (formatLu < 1 || formatLu > int.MaxValue) { raison = "format"; return false; }

            var noms = brute["names"] as JObject;
            var nomFr = noms != null ? (Texte(noms, "fr") ?? string.Empty).Trim() : string.Empty;
            var nomEn = noms != null ? (Texte(noms, "en") ?? string.Empty).Trim() : string.Empty;
            if (nomFr.Length == 0 && nomEn.Length == 0) { raison = "noms-absents"; return false; }

            var fichier = brute["file"] as JObject;
            if (fichier == null) { raison = "fichier-absent"; return false; }
            string chemin;
            try { chemin = ContentReleaseManifest.RequireRelativePath(Texte(fichier, "path"), "studio_roster.file.path"); }
            catch (Exception) { raison = "chemin-hors-contrat"; return false; }
            var url = SolvedexUrlDeContenu.Normaliser(Texte(fichier, "url"), autoriserLaBoucleLocaleEnClair);
            if (url == null || !url.EndsWith("/" + chemin, StringComparison.Ordinal)) { raison = "url-hors-contrat"; return false; }
            var sha256DuFichier = Texte(fichier, "sha256");
            if (!HexMinuscules(sha256DuFichier, 64)) { raison = "empreinte-du-fichier-hors-grammaire"; return false; }
            var octets = Entier(fichier, "bytes");
            // Au plus 64 Mo par fichier.
            if (octets <= 0 || octets > 64 * 1024 * 1024) { raison = "taille-hors-bornes"; return false; }

            format = (int)formatLu;
            creature = new Creature
            {
                Id = id,
                Slug = (Texte(brute, "slug") ?? string.Empty).Trim(),
                PackageSha256 = sha,
                Format = format,
                NomFr = nomFr,
                NomEn = nomEn,
                Chemin = chemin,
                Url = url,
                Racine = url.Substring(0, url.Length - chemin.Length),
                Sha256DuFichier = sha256DuFichier,
                Octets = octets,
            };
            return true;
        }

        private static string Texte(JObject objet, string cle)
        {
            var jeton = objet[cle];
            if (jeton == null || jeton.Type != JTokenType.String) return null;
            return (string)jeton;
        }

        private static long Entier(JObject objet, string cle)
        {
            var valeur = objet[cle] as JValue;
            // Floats, strings and null are all -1, the same as absent. Callers therefore treat -1
            // as "not a usable count".
            if (valeur == null || valeur.Type != JTokenType.Integer || valeur.Value == null) return -1;
            try
            {
                var brut = Convert.ToInt64(valeur.Value, CultureInfo.InvariantCulture);
                // Negatives become -1 so that every invalid value has a single form. An integer
                // too large for long makes Convert throw, and that also gives -1.
                return brut >= 0 ? brut : -1;
            }
            catch (Exception) { return -1; }
        }

        private static bool HexMinuscules(string valeur, int longueur)
        {
            if (valeur == null || valeur.Length != longueur) return false;
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                // Uppercase is rejected on purpose for the hashes in the manifest. Later hash
                // comparisons are ordinal against this lowercase form.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        public static string Sha256Hex(byte[] octets)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(octets);
                var sb = new StringBuilder(hash.Length * 2);
                // "x2" gives lowercase hex, which matches the form that HexMinuscules requires.
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private static string Prefixe(string sha)
        {
            // Only the first 12 characters go into the logs, enough to tell packages apart.
            return string.IsNullOrEmpty(sha) ? "-" : sha.Substring(0, Math.Min(12, sha.Length));
        }

        public static void ResetForTests()
        {
            Tenu = null;
            s_echoues.Clear();
            s_relectureEnVol = false;
            s_boucleLocalePourLesBancs = false;
            s_enveloppeEnAttente = null;
            s_sourceEnAttente = null;
            s_panneJusqua = DateTime.MinValue;
            DelaiDeRepriseSecondes = DelaiDeRepriseParDefautSecondes;
        }

        #region L'état du cache du démarrage d'avant

        /// <summary>
        /// Le suffixe du cadenas d'un démarrage en panne, à côté de la racine du cache.
        /// </summary>
        public const string SuffixeDeLEchec = ".roster-echec";
        public const double DelaiDeRepriseParDefautSecondes = 600.0;
        /// <summary>
        /// This field can be changed from outside. Both the in-memory deadline and the one on disk
        /// are computed from its value at the time of the failure.
        /// </summary>
        public static double DelaiDeRepriseSecondes = DelaiDeRepriseParDefautSecondes;

        private static DateTime s_panneJusqua = DateTime.MinValue;

        #endregion

        /// <summary>Le suffixe du manifeste conservé à côté de la racine du cache.</summary>
        public const string SuffixeDuMarqueur = ".roster.json";

        /// <summary>
        /// Héberge les coroutines de relecture sur un GameObject persistant, qui survit aux changements
        /// de scène.
        /// </summary>
        private sealed class HoteDeRelecture : MonoBehaviour
        {
            private static HoteDeRelecture s_courant;

            public static HoteDeRelecture Courant()
            {
                // A Unity-destroyed object compares equal to null here, so a destroyed host is
                // recreated. OnDestroy also clears the field.
                if (s_courant != null) return s_courant;
                var go = new GameObject("SolvedexRosterDeStudio");
                // The host survives scene loads, so a re-read is not cut off by a scene change.
                DontDestroyOnLoad(go);
                s_courant = go.AddComponent<HoteDeRelecture>();
                return s_courant;
            }

            private void OnDestroy() { if (s_courant == this) s_courant = null; }
        }
    }
}
