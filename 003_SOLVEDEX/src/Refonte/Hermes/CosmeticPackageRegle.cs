/*
 * Validates a flat distribution folder for one cosmetic piece (hat, glasses or shoes) and turns it
 * into a CosmeticPackageValide report, or throws CosmeticPackageRefus carrying a code at the first
 * rule it breaks. Valider drives the whole path in a fixed order: the folder layout, the
 * self-describing manifest.json, the size and SHA-256 inventory of the other four files, the PNG
 * and GLB containers, then piece_manifest.json through ValiderLeFit, the manifest/fit cross-checks
 * and finally a folder seal. Every check goes through Refuser, which always throws, so each later
 * step can rely on what earlier steps established. JSON is read strictly: a size cap before
 * reading, duplicate keys refused and non-finite numbers rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Refonte.Hermes
{
    /// <summary>Règle PURE des paquets cosmétiques de distribution : aucune
    /// lecture du jeu, aucun effet de bord.</summary>
    ///
    /// <remarks>
    /// <list type="bullet">
    ///   <item><description>le montage se fait sur <c>piece.runtime.glb</c> ;
    ///   le GLB source et le dérivé runtime sont contrôlés contre la même
    ///   liste blanche d'extensions (<see cref="ExtensionsGlbAutorisees"/>) ;</description></item>
    ///   <item><description>l'ancre vient du manifeste de fit <c>piece_manifest.json</c> ;</description></item>
    ///   <item><description>slot et nom viennent du manifeste du paquet
    ///   (<c>slot</c>, <c>piece_id</c>).</description></item>
    /// </list>
    /// Format : <c>package_format_version</c> 1.
    /// </remarks>
    public static class CosmeticPackageRegle
    {
        public const string Tag = "COSMETIC_PACKAGE_REFUSE";

        /// <summary>
        /// package_type in manifest.json must equal this string exactly; ExigerTexte compares
        /// ordinally, and a missing or non-string value reads as null and fails.
        /// </summary>
        public const string PackageType = "solvedex-cosmetic-package";
        /// <summary>
        /// The three version numbers are checked through EgalAuNombre against
        /// package_format_version, fit_version and schema_version. So 1 and 1.0 both pass, while 2,
        /// "1" or an absent key is PACKAGE_FORMAT_UNSUPPORTED.
        /// </summary>
        public const int PackageFormatVersion = 1;
        public const int FitVersion = 1;
        public const int SchemaVersion = 1;
        /// <summary>
        /// Only a status exactly equal to this string is mounted. Any other status, including an
        /// absent or non-string one, is PACKAGE_NOT_READY.
        /// </summary>
        public const string StatutQuiSeMonte = "ready";

        /// <summary>
        /// Fixed file names of the format. Valider joins each one to the folder path, so a package
        /// can hold these names and no others.
        /// </summary>
        public const string FichierManifeste = "manifest.json";
        public const string FichierFit = "piece_manifest.json";
        public const string FichierGlbSource = "piece.glb";
        public const string FichierGlbRuntime = "piece.runtime.glb";
        public const string FichierPortrait = "portrait.png";

        /// <summary>Les cinq noms du format : le dossier doit contenir
        /// exactement ces fichiers, à plat.</summary>
        public static readonly string[] FichiersDuPaquet =
            { FichierManifeste, FichierGlbSource, FichierGlbRuntime, FichierFit, FichierPortrait };

        /// <summary>Les quatre fichiers inventoriés avec taille et sha256 ;
        /// le manifeste, auto-décrit, n'y figure pas.</summary>
        public static readonly string[] FichiersInventories =
            { FichierGlbRuntime, FichierGlbSource, FichierFit, FichierPortrait };

        /// <summary>
        /// Slots accepted in manifest.json. The array can name constants declared after it because
        /// const values are fixed at compile time, not at static initialisation.
        /// </summary>
        public static readonly string[] SlotsConnus = { SlotChapeaux, SlotLunettes, SlotChaussures };
        public const string SlotChapeaux = "hats";
        public const string SlotLunettes = "glasses";
        public const string SlotChaussures = "shoes";

        /// <summary>
        /// Piece types allowed in the fit. TypeDuSlot maps hats to hat, glasses to glasses and
        /// shoes to boots, so the glasses type reuses the slot string.
        /// </summary>
        public static readonly string[] TypesDePiece = { "hat", SlotLunettes, "boots" };
        /// <summary>
        /// forme defaults to standard when absent. monocle is legal only with glasses and sandale
        /// only with boots; ValiderLeFit enforces both rules.
        /// </summary>
        public static readonly string[] Formes = { "standard", "monocle", "sandale" };
        /// <summary>
        /// verre defaults to opaque. transparent is legal only for glasses, and it then requires
        /// lens_openings, lens_alpha and lens_color.
        /// </summary>
        public static readonly string[] Verres = { "opaque", "transparent" };
        public const string VerreOpaque = "opaque";
        public const string VerreTransparent = "transparent";
        /// <summary>
        /// lens_side values. Standard glasses must say centre and a monocle must say wearer_right;
        /// hats and boots must not carry the field at all.
        /// </summary>
        public static readonly string[] CotesDuVerre = { "centre", "wearer_right", "wearer_left" };
        public const string CoteDuMonocle = "wearer_right";

        /// <summary>Bornes de domaine du format.</summary>
        public const float LongueurMax = 8f;
        /// <summary>Plus petite valeur tenue pour non nulle.</summary>
        public const float RayonMin = 1e-6f;
        /// <summary>
        /// lens_center_x is accepted in the closed range from -1 to 1.
        /// </summary>
        public const float BorneDeLensCenterX = 1f;
        /// <summary>
        /// A transparent lens declares one or two openings, and a monocle exactly one.
        /// </summary>
        public const int OuverturesMax = 2;

        /// <summary>
        /// Whitelist of top-level keys in piece_manifest.json. Any other key, even one whose value
        /// is null, is FIT_FIELD_UNKNOWN, and all such keys are listed sorted in the message.
        /// </summary>
        public static readonly string[] ChampsDuFit =
        {
            "slug", "piece_type", "forme", "verre", "natural_radius", "dims",
            "paire_x", "hinge_depth", "arm_length", "lens_center_x", "lens_side",
            "lens_openings", "lens_alpha", "lens_color", "top_open_ratio",
            "piece_glb_sha256", "runtime_glb"
        };
        /// <summary>
        /// Every key an opening object may carry. Each key present is range-checked within plus or
        /// minus LongueurMax.
        /// </summary>
        public static readonly string[] ChampsDUneOuverture = { "cx", "cz", "r", "y", "y_median", "tube_depth" };
        /// <summary>
        /// Keys each opening must carry. Missing ones are FIT_VALUE_INVALID and are all named in
        /// the message.
        /// </summary>
        public static readonly string[] ChampsExigesDUneOuverture = { "cx", "cz", "r", "y" };
        /// <summary>
        /// paire_x of a boot pair must hold exactly these four keys, no more and no fewer, as
        /// checked by ExactementCesCles.
        /// </summary>
        public static readonly string[] ChampsDeLaPaire = { "boot_width", "gap", "offset_dx", "verts_in_gap_band" };

        /// <summary>Plafonds défensifs, AVANT tout décodage.</summary>
        public const long PlafondJsonOctets = 1048576;      // 1 Mo
        /// <summary>
        /// 64 × 1048576 bytes. A GLB larger than this is refused from its metadata size, before
        /// File.ReadAllBytes would load it.
        /// </summary>
        public const long PlafondGlbOctets = 67108864;      // 64 Mo
        /// <summary>Extensions tolérées dans <c>extensionsUsed</c> des GLB du
        /// paquet.</summary>
        public static readonly string[] ExtensionsGlbAutorisees = { "KHR_materials_specular" };

        /// <summary>
        /// Identifier rule shared by piece_id and slug: 1 to 64 ASCII characters, the first a
        /// letter or digit, the rest letters, digits, underscore or hyphen. For example 'red_hat-2'
        /// matches, while '_hat' or a 65-character name does not.
        /// </summary>
        static readonly Regex MotifDIdentifiant = new Regex(
            "^[A-Za-z0-9][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A colour is # followed by exactly six hex digits in either case. '#ff8800' passes;
        /// '#f80' and 'ff8800' fail.
        /// </summary>
        static readonly Regex MotifDeCouleur = new Regex(
            "^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// CommencePar compares this table byte for byte with the start of portrait.png. Nothing
        /// beyond these leading bytes of the image is examined.
        /// </summary>
        static readonly byte[] MagiePng = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// These constants are compared with values built by LireU32, which assembles four bytes
        /// little-endian, so they match the bytes in file order.
        /// </summary>
        const uint MagieGlb = 0x46546C67;        // "glTF" little-endian
        const uint TypeChunkJson = 0x4E4F534A;   // "JSON"
        const uint TypeChunkBin = 0x004E4942;    // "BIN\0"

        /// <summary>
        /// Size of the hashing buffer. Files are streamed into SHA-256 in 1048576-byte reads rather
        /// than loaded whole.
        /// </summary>
        const int OctetsLusParBloc = 1 << 20;

        /// <summary>Valide un DOSSIER et retourne le rapport de montage, ou
        /// jette <see cref="CosmeticPackageRefus"/>.</summary>
        /// <remarks>
        /// Ordre des vérifications : la disposition en PREMIER, puis le
        /// manifeste (format, statut, slot, piece_id), la liste déclarée,
        /// l'inventaire (tailles et sha256), le portrait, les GLB, les blocs
        /// de fichier du manifeste, le fit, le recoupement manifeste / fit et
        /// enfin le sceau du dossier, calculé par
        /// <c>HermesRuntimeCompilerCore.ComputeDistributionHash</c>.
        /// </remarks>
        /// <param name="slotAttendu">null : aucun slot exigé.</param>
        /// <param name="pieceIdAttendu">null : aucun piece_id exigé.</param>
        /// <param name="sceauAttendu">null : aucun sceau exigé.</param>
        public static CosmeticPackageValide Valider(string dossier, string slotAttendu = null,
                                                    string pieceIdAttendu = null, string sceauAttendu = null)
        {
            // An empty path or a missing folder is PACKAGE_LAYOUT. Because Refuser throws, nothing
            // below runs on such input.
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier))
                Refuser(CosmeticPackageCode.PACKAGE_LAYOUT,
                        "paquet introuvable: " + (dossier ?? "(nul)"));

            // Collects the bare name of every entry, directories included. An extra subfolder or
            // link is therefore refused here rather than silently ignored.
            List<string> entrees = new List<string>();
            foreach (string chemin in Directory.GetFileSystemEntries(dossier))
            {
                string nom = Path.GetFileName(chemin);
                // Les attributs se lisent AVANT toute lecture du contenu : une
                // entrée illisible, un lien symbolique ou un sous-dossier est
                // un refus PACKAGE_LAYOUT.
                FileAttributes attributs;
                // The rethrow after Refuser is never reached. It lets C# flow rules treat
                // attributs as definitely assigned after the try.
                try { attributs = File.GetAttributes(chemin); }
                catch (Exception exc)
                {
                    Refuser(CosmeticPackageCode.PACKAGE_LAYOUT,
                            "entrée illisible " + nom + " (" + exc.GetType().Name + ")");
                    throw;
                }
                // ReparsePoint covers symbolic links and junctions. Refusing them here means later
                // reads of these names never go through a link.
                if ((attributs & FileAttributes.ReparsePoint) != 0)
                    Refuser(CosmeticPackageCode.PACKAGE_LAYOUT, "lien symbolique dans le paquet: " + nom);
                if ((attributs & FileAttributes.Directory) != 0)
                    Refuser(CosmeticPackageCode.PACKAGE_LAYOUT, "sous-dossier dans le paquet (format plat): " + nom);
                entrees.Add(nom);
            }
            // Both lists are sorted ordinally because MemesNoms compares them position by
            // position. Names that differ only by case, such as Manifest.json, do not match.
            entrees.Sort(StringComparer.Ordinal);
            List<string> attendus = new List<string>(FichiersDuPaquet);
            attendus.Sort(StringComparer.Ordinal);
            // Exactly the five format names must be present. A missing, extra or renamed file
            // fails here, and the message shows both sorted lists.
            if (!MemesNoms(entrees, attendus))
                Refuser(CosmeticPackageCode.PACKAGE_LAYOUT,
                        "disposition du paquet: attendu [" + string.Join(", ", attendus.ToArray())
                        + "], trouvé [" + string.Join(", ", entrees.ToArray()) + "]");

            // --- manifeste auto-décrit ---
            JObject manifeste = LireJsonStrict(Path.Combine(dossier, FichierManifeste),
                                               FichierManifeste, CosmeticPackageCode.MANIFEST_UNREADABLE);
            // Format gates run right after parsing, so an unknown type or version is
            // PACKAGE_FORMAT_UNSUPPORTED before status, slot or files are looked at.
            ExigerTexte(manifeste, "package_type", PackageType, CosmeticPackageCode.PACKAGE_FORMAT_UNSUPPORTED);
            ExigerEntier(manifeste, "package_format_version", PackageFormatVersion,
                         CosmeticPackageCode.PACKAGE_FORMAT_UNSUPPORTED);
            ExigerEntier(manifeste, "fit_version", FitVersion, CosmeticPackageCode.PACKAGE_FORMAT_UNSUPPORTED);
            ExigerEntier(manifeste, "schema_version", SchemaVersion, CosmeticPackageCode.PACKAGE_FORMAT_UNSUPPORTED);
            // TexteOuNul gives null for non-strings. A numeric status is therefore refused like a
            // missing one, and Cite prints it as (absent).
            string status = TexteOuNul(manifeste["status"]);
            if (status != StatutQuiSeMonte)
                Refuser(CosmeticPackageCode.PACKAGE_NOT_READY,
                        "statut " + Cite(status) + " : seul '" + StatutQuiSeMonte + "' se monte");
            string slot = TexteOuNul(manifeste["slot"]);
            // Array.IndexOf finds no match for a null slot, so an absent slot is refused as
            // unknown.
            if (Array.IndexOf(SlotsConnus, slot) < 0)
                Refuser(CosmeticPackageCode.SLOT_MISMATCH, "slot inconnu: " + Cite(slot));
            // A null slotAttendu drops only the caller's requirement; the known-slot check above
            // still applies.
            if (slotAttendu != null && slot != slotAttendu)
                Refuser(CosmeticPackageCode.SLOT_MISMATCH,
                        "slot du paquet " + Cite(slot) + " != slot attendu " + Cite(slotAttendu));
            string pieceId = TexteOuNul(manifeste["piece_id"]);
            // piece_id is checked against the identifier rule before any comparison with
            // pieceIdAttendu, so a malformed id is MANIFEST_UNREADABLE even when it equals the
            // expected value.
            if (pieceId == null || !MotifDIdentifiant.IsMatch(pieceId))
                Refuser(CosmeticPackageCode.MANIFEST_UNREADABLE, "piece_id invalide: " + Cite(pieceId));
            if (pieceIdAttendu != null && pieceId != pieceIdAttendu)
                Refuser(CosmeticPackageCode.PIECE_ID_MISMATCH,
                        "piece_id du paquet " + Cite(pieceId) + " != attendu " + Cite(pieceIdAttendu));

            // allowlist must be an array of strings that, after an ordinal sort, equals the five
            // format names. The order in the file does not matter, but a non-string element makes
            // TextesTries return null, and a duplicate name changes the sorted list, so both fail.
            List<string> allowlist = TextesTries(manifeste["allowlist"]);
            if (allowlist == null || !MemesNoms(allowlist, attendus))
                Refuser(CosmeticPackageCode.PACKAGE_LAYOUT,
                        "allowlist déclarée non conforme aux cinq noms du format");

            // --- inventaire : les quatre fichiers hors manifeste ---
            JArray artifacts = manifeste["artifacts"] as JArray;
            // artifacts must be a JSON array. An object or string here yields null through the as
            // cast and is refused.
            if (artifacts == null)
                Refuser(CosmeticPackageCode.INVENTORY_MISMATCH, "artifacts absent du manifeste de distribution");
            // Ordinal dictionary keyed by the declared file name. Duplicates are refused
            // explicitly because the indexer assignment would otherwise keep only the last entry.
            Dictionary<string, JObject> parNom = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JToken element in artifacts)
            {
                JObject entree = element as JObject;
                string file = entree != null ? TexteOuNul(entree["file"]) : null;
                // An element that is not an object, or has no string file, is refused. Refuser
                // throwing is what keeps a null key away from ContainsKey below.
                if (entree == null || file == null)
                    Refuser(CosmeticPackageCode.INVENTORY_MISMATCH, "entrée d'inventaire invalide");
                if (parNom.ContainsKey(file))
                    Refuser(CosmeticPackageCode.INVENTORY_MISMATCH, "entrée dupliquée: " + file);
                parNom[file] = entree;
            }
            // The declared names must be exactly the four non-manifest files. Listing
            // manifest.json itself, or leaving out portrait.png, is INVENTORY_MISMATCH.
            List<string> noms = new List<string>(parNom.Keys);
            noms.Sort(StringComparer.Ordinal);
            List<string> inventoriesTries = new List<string>(FichiersInventories);
            inventoriesTries.Sort(StringComparer.Ordinal);
            if (!MemesNoms(noms, inventoriesTries))
                Refuser(CosmeticPackageCode.INVENTORY_MISMATCH,
                        "inventaire [" + string.Join(", ", noms.ToArray())
                        + "] != [" + string.Join(", ", inventoriesTries.ToArray()) + "]");

            // --- mesures des quatre fichiers inventoriés ---
            Dictionary<string, string> mesures = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each inventoried file is measured on disk: byte length first, then a streamed
            // SHA-256. The digest is kept in mesures for the block and fit cross-checks further
            // down.
            foreach (string nom in inventoriesTries)
            {
                string chemin = Path.Combine(dossier, nom);
                long octets = new FileInfo(chemin).Length;
                JObject declaration = parNom[nom];
                // bytes accepts an Integer, or a Float of exactly equal value. 1024 and 1024.0
                // match a 1024-byte file; 1024.5 and "1024" do not.
                if (!EgalAuNombre(declaration["bytes"], octets))
                    Refuser(CosmeticPackageCode.INVENTORY_MISMATCH,
                            nom + ": taille déclarée différente des " + octets + " octets réels");
                string sha = Sha256DuFichier(chemin);
                // Digests are compared as exact strings with the lowercase hex from
                // Sha256DuFichier, so a digest written in uppercase in the manifest is refused.
                if (TexteOuNul(declaration["sha256"]) != sha)
                    Refuser(CosmeticPackageCode.INVENTORY_MISMATCH, nom + ": sceau différent du contenu");
                mesures[nom] = sha;
            }

            // A file shorter than the signature also counts as not a PNG.
            if (!CommencePar(Path.Combine(dossier, FichierPortrait), MagiePng))
                Refuser(CosmeticPackageCode.FILE_KIND, "portrait.png n'est pas un PNG");
            // The source GLB and the runtime GLB go through the same container, extension and
            // external-resource checks.
            ValiderLeGlb(Path.Combine(dossier, FichierGlbSource), FichierGlbSource);
            ValiderLeGlb(Path.Combine(dossier, FichierGlbRuntime), FichierGlbRuntime);

            // --- les blocs de fichier du manifeste ---
            ExigerBlocDeFichier(manifeste, "source_glb", FichierGlbSource, mesures);
            ExigerBlocDeFichier(manifeste, "runtime_glb", FichierGlbRuntime, mesures);
            ExigerBlocDeFichier(manifeste, "fit", FichierFit, mesures);
            ExigerBlocDeFichier(manifeste, "portrait", FichierPortrait, mesures);
            // le dérivé runtime doit désigner le piece.glb mesuré.
            if (TexteOuNul(manifeste["runtime_glb"]["source_sha256"]) != mesures[FichierGlbSource])
                Refuser(CosmeticPackageCode.SEAL_MISMATCH,
                        "runtime_glb.source_sha256 ne désigne pas le piece.glb du paquet");

            // --- le fit (autorité de l'ancre et du domaine) ---
            JObject fit = LireJsonStrict(Path.Combine(dossier, FichierFit), FichierFit,
                                         CosmeticPackageCode.FIT_UNREADABLE);
            // The manifest slot is passed in, so ValiderLeFit also checks that the fit's
            // piece_type belongs to that slot.
            CosmeticPackageValide rapport = ValiderLeFit(fit, slot);

            // --- recoupement manifeste / fit : toute contradiction est refusée ---
            string fitGlbSha = TexteOuNul(fit["piece_glb_sha256"]);
            // piece_glb_sha256 is optional in the fit. When absent or non-string it is skipped;
            // otherwise it must name the measured piece.glb.
            if (fitGlbSha != null && fitGlbSha != mesures[FichierGlbSource])
                Refuser(CosmeticPackageCode.SEAL_MISMATCH,
                        "piece_manifest.json.piece_glb_sha256 ne désigne pas le piece.glb du paquet");
            JObject fitCarre = fit["runtime_glb"] as JObject;
            // Unlike piece_glb_sha256, the runtime_glb block is mandatory in the fit of a package.
            if (fitCarre == null)
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                        "piece_manifest.json.runtime_glb absent : un paquet déclare son dérivé runtime");
            // The fit's runtime block must name piece.runtime.glb and carry that file's measured
            // digest.
            if (TexteOuNul(fitCarre["file"]) != FichierGlbRuntime)
                Refuser(CosmeticPackageCode.SEAL_MISMATCH,
                        "piece_manifest.json.runtime_glb.file ne nomme pas " + FichierGlbRuntime);
            if (TexteOuNul(fitCarre["sha256"]) != mesures[FichierGlbRuntime])
                Refuser(CosmeticPackageCode.SEAL_MISMATCH,
                        "piece_manifest.json.runtime_glb.sha256 != contenu du dérivé");
            // source_sha256 inside the fit block is optional, unlike the one in manifest.json,
            // which Valider requires.
            string fitSourceSha = TexteOuNul(fitCarre["source_sha256"]);
            if (fitSourceSha != null && fitSourceSha != mesures[FichierGlbSource])
                Refuser(CosmeticPackageCode.SEAL_MISMATCH,
                        "le dérivé runtime a été émis depuis un AUTRE " + FichierGlbSource);
            // The fit slug must equal the manifest piece_id exactly, so the two identifiers cannot
            // disagree within one package.
            if (rapport.Fit.slug != pieceId)
                Refuser(CosmeticPackageCode.PIECE_ID_MISMATCH,
                        "slug du fit " + Cite(rapport.Fit.slug) + " != piece_id " + Cite(pieceId));
            // piece_type, forme and verre must agree between manifest and fit. The report already
            // holds the defaults, so a manifest that omits forme fails against the defaulted
            // 'standard'.
            if (rapport.PieceType != TexteOuNul(manifeste["piece_type"]))
                Refuser(CosmeticPackageCode.SLOT_MISMATCH,
                        "piece_type: manifeste " + Cite(TexteOuNul(manifeste["piece_type"]))
                        + " != fit " + Cite(rapport.PieceType));
            if (rapport.Forme != TexteOuNul(manifeste["forme"]))
                Refuser(CosmeticPackageCode.MANIFEST_UNREADABLE,
                        "forme: manifeste " + Cite(TexteOuNul(manifeste["forme"]))
                        + " != fit " + Cite(rapport.Forme));
            if (rapport.Verre != TexteOuNul(manifeste["verre"]))
                Refuser(CosmeticPackageCode.MANIFEST_UNREADABLE,
                        "verre: manifeste " + Cite(TexteOuNul(manifeste["verre"]))
                        + " != fit " + Cite(rapport.Verre));

            // --- le sceau du dossier ---
            string sceauDuDossier;
            // The folder seal is computed last, after every content check. Any exception from it
            // becomes PACKAGE_LAYOUT, naming only the exception type.
            try { sceauDuDossier = HermesRuntimeCompilerCore.ComputeDistributionHash(dossier); }
            catch (Exception exc)
            {
                Refuser(CosmeticPackageCode.PACKAGE_LAYOUT,
                        "sceau du dossier impossible (" + exc.GetType().Name + ")");
                throw;
            }
            // A null sceauAttendu skips only the comparison; the seal is still computed and
            // returned in the report.
            if (sceauAttendu != null && sceauDuDossier != sceauAttendu)
                Refuser(CosmeticPackageCode.DIGEST_MISMATCH,
                        "sceau du dossier " + sceauDuDossier + " != attendu " + sceauAttendu);

            // Values only Valider knows are added after ValiderLeFit. The mount path points at
            // piece.runtime.glb, and both hashes come from the measures taken earlier.
            rapport.PieceId = pieceId;
            rapport.Slot = slot;
            rapport.SceauDuDossier = sceauDuDossier;
            rapport.CheminDuGlbDeMontage = Path.Combine(dossier, FichierGlbRuntime);
            rapport.CheminDuPortrait = Path.Combine(dossier, FichierPortrait);
            rapport.Sha256DuGlbDeMontage = mesures[FichierGlbRuntime];
            rapport.Sha256DuGlbSource = mesures[FichierGlbSource];
            return rapport;
        }

        /// <summary>Variante non jetante : true + rapport, false + refus.</summary>
        public static bool TryValider(string dossier, string slotAttendu, string pieceIdAttendu, string sceauAttendu,
                                      out CosmeticPackageValide rapport, out CosmeticPackageRefus refus)
        {
            // Both outs are cleared first, so a failed call never leaves a report behind.
            rapport = null;
            refus = null;
            try
            {
                rapport = Valider(dossier, slotAttendu, pieceIdAttendu, sceauAttendu);
                return true;
            }
            catch (CosmeticPackageRefus exc)
            {
                // Only CosmeticPackageRefus becomes false. Any other exception from Valider
                // reaches the caller unchanged.
                refus = exc;
                return false;
            }
        }

        /// <summary>Contrat pur du manifeste de fit : champs connus, valeurs
        /// et domaines par type de pièce.</summary>
        public static CosmeticPackageValide ValiderLeFit(JObject fit, string slot)
        {
            // A null fit is FIT_UNREADABLE, so every later check runs on a real object.
            if (fit == null)
                Refuser(CosmeticPackageCode.FIT_UNREADABLE, "manifeste de fit: objet attendu");

            // Unknown keys are collected and sorted before refusing, so one message lists all of
            // them in a stable order.
            List<string> inconnus = new List<string>();
            foreach (KeyValuePair<string, JToken> champ in fit)
                if (Array.IndexOf(ChampsDuFit, champ.Key) < 0) inconnus.Add(champ.Key);
            if (inconnus.Count > 0)
            {
                inconnus.Sort(StringComparer.Ordinal);
                Refuser(CosmeticPackageCode.FIT_FIELD_UNKNOWN,
                        "champs hors format de distribution: [" + string.Join(", ", inconnus.ToArray()) + "]");
            }

            CosmeticPackageValide rapport = new CosmeticPackageValide();

            // The slug follows the same identifier rule as piece_id, which lets Valider compare
            // the two directly.
            string slug = TexteOuNul(fit["slug"]);
            if (slug == null || !MotifDIdentifiant.IsMatch(slug))
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID, "slug invalide: " + Cite(slug));

            string pieceType = TexteOuNul(fit["piece_type"]);
            if (Array.IndexOf(TypesDePiece, pieceType) < 0)
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                        "piece_type inconnu: " + Cite(pieceType) + " (licites " + string.Join(", ", TypesDePiece) + ")");
            // With a null slot the slot/type check is skipped. An unknown slot maps to a null type
            // and is refused here.
            if (slot != null && TypeDuSlot(slot) != pieceType)
                Refuser(CosmeticPackageCode.SLOT_MISMATCH,
                        "slot " + Cite(slot) + " attend " + Cite(TypeDuSlot(slot)) + ", fit dit " + Cite(pieceType));

            // An absent or explicit null forme means standard. Any other non-string value becomes
            // null and fails the list check.
            string forme = EstAbsent(fit, "forme") ? "standard" : TexteOuNul(fit["forme"]);
            if (Array.IndexOf(Formes, forme) < 0)
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                        "forme inconnue: " + Cite(forme) + " (licites " + string.Join(", ", Formes) + ")");
            if (forme == "monocle" && pieceType != SlotLunettes)
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID, "forme=monocle n'existe que pour glasses");
            if (forme == "sandale" && pieceType != "boots")
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID, "forme=sandale n'existe que pour boots");

            // verre follows the same rule: absent or null means opaque, and a non-string value
            // fails.
            string verre = EstAbsent(fit, "verre") ? VerreOpaque : TexteOuNul(fit["verre"]);
            if (Array.IndexOf(Verres, verre) < 0)
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                        "verre inconnu: " + Cite(verre) + " (licites " + string.Join(", ", Verres) + ")");
            if (verre == VerreTransparent && pieceType != SlotLunettes)
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID, "verre=transparent n'existe que pour glasses");

            // dims must be exactly three numbers, each in [0, 8] and not below RayonMin. dims[1]
            // later bounds hinge_depth for glasses.
            JArray dims = fit["dims"] as JArray;
            if (dims == null || dims.Count != 3)
                Refuser(CosmeticPackageCode.FIT_VALUE_INVALID, "dims doit être une liste de 3 nombres");
            for (int i = 0; i < 3; i++)
            {
                float d = Longueur(dims[i], "dims[" + i + "]", 0f, LongueurMax);
                if (d < RayonMin)
                    Refuser(CosmeticPackageCode.FIT_DOMAIN, "dims[" + i + "] nul: la pièce n'a pas d'étendue");
                rapport.Dims[i] = d;
            }

            // Boots declare one radius per foot, as an object with exactly the keys left and
            // right. Other types declare a single number, and each radius must lie in [RayonMin,
            // 8].
            JToken radius = fit["natural_radius"];
            if (pieceType == "boots")
            {
                JObject paire = radius as JObject;
                if (paire == null || !ExactementCesCles(paire, new string[] { "left", "right" }))
                    Refuser(CosmeticPackageCode.FIT_VALUE_INVALID, "natural_radius d'une paire: {left, right} attendu");
                rapport.RayonDeclareGauche = ValiderLeRayon(paire["left"], "natural_radius.left");
                rapport.RayonDeclareDroite = ValiderLeRayon(paire["right"], "natural_radius.right");
            }
            else
            {
                rapport.RayonDeclare = ValiderLeRayon(radius, "natural_radius");
            }

            // --- ancres par type de pièce : les champs étrangers au type
            // doivent être absents.
            float cxReussi = 0f, hinge = 0f, arm = 0f;
            // Defaults for the fit record: centre side, no hinge and zero lengths. Only the
            // glasses branch overwrites them.
            string cote = "centre";
            bool charniere = false;
            // A hat may carry none of the glasses or boots anchors. A key that is present with a
            // null value still counts as absent here.
            if (pieceType == "hat")
            {
                ExigerAbsents(fit, new string[] { "paire_x", "hinge_depth", "arm_length", "lens_center_x",
                                                  "lens_side", "lens_openings", "lens_alpha", "lens_color",
                                                  "top_open_ratio" },
                              "un couvre-chef n'a ni charnière, ni verre, ni paire");
            }
            else if (pieceType == SlotLunettes)
            {
                // Glasses must not carry the boot pair or the sandal ratio, and their lens_side
                // must be one of the listed sides.
                ExigerAbsents(fit, new string[] { "paire_x", "top_open_ratio" },
                              "des lunettes ne sont ni une paire miroir ni une sandale");
                cote = TexteOuNul(fit["lens_side"]);
                if (Array.IndexOf(CotesDuVerre, cote) < 0)
                    Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                            "lens_side inconnu: " + Cite(cote) + " (licites " + string.Join(", ", CotesDuVerre) + ")");
                // lens_center_x is required for every glasses form, monocle included. A missing
                // value is refused as 'nombre attendu'.
                cxReussi = Longueur(fit["lens_center_x"], "lens_center_x", -BorneDeLensCenterX, BorneDeLensCenterX);
                if (forme == "monocle")
                {
                    if (cote != CoteDuMonocle)
                        Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                                "un monocle se porte sur " + CoteDuMonocle + ", fit dit " + Cite(cote));
                    ExigerAbsents(fit, new string[] { "hinge_depth", "arm_length" },
                                  "un monocle n'a ni charnière ni branches");
                }
                else
                {
                    if (cote != "centre")
                        Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                                "des lunettes standard ne sont sur aucun œil: lens_side=" + Cite(cote));
                    // hinge_depth is bounded on both sides by the second dims value. With dims
                    // [0.2, 0.1, 0.3] it must lie in [-0.1, 0.1].
                    hinge = Longueur(fit["hinge_depth"], "hinge_depth", -rapport.Dims[1], rapport.Dims[1]);
                    // arm_length may be zero but not negative or above 8. Only standard glasses
                    // record a hinge.
                    arm = Longueur(fit["arm_length"], "arm_length", 0f, LongueurMax);
                    charniere = true;
                }
            }
            else
            {
                // Boots may carry none of the glasses fields, and paire_x must be an object with
                // exactly the four pair keys.
                ExigerAbsents(fit, new string[] { "hinge_depth", "arm_length", "lens_center_x", "lens_side",
                                                  "lens_openings", "lens_alpha", "lens_color" },
                              "une chaussure n'a ni charnière ni verre");
                JObject paire = fit["paire_x"] as JObject;
                if (paire == null || !ExactementCesCles(paire, ChampsDeLaPaire))
                    Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                            "paire_x doit porter [" + string.Join(", ", ChampsDeLaPaire) + "]");
                // Width, gap and offset must each be finite, within [0, 8] and not below RayonMin.
                rapport.BootWidth = LongueurNonNulle(paire["boot_width"], "paire_x.boot_width",
                                                     "la paire n'est pas mesurable");
                rapport.Gap = LongueurNonNulle(paire["gap"], "paire_x.gap",
                                               "la paire n'est pas mesurable");
                rapport.OffsetDx = LongueurNonNulle(paire["offset_dx"], "paire_x.offset_dx",
                                                    "la paire n'est pas mesurable");
                JToken gap = paire["verts_in_gap_band"];
                // verts_in_gap_band must be a JSON integer. 0.0 or "0" is FIT_VALUE_INVALID even
                // though it reads as zero.
                if (gap == null || gap.Type != JTokenType.Integer)
                    Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                            "paire_x.verts_in_gap_band doit être un entier >= 0");
                long vertsEnBande = (long)gap;
                if (vertsEnBande < 0)
                    Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                            "paire_x.verts_in_gap_band doit être un entier >= 0: " + vertsEnBande);
                // Only zero passes. A negative count is a value error; a positive one is a domain
                // refusal, because the pair cannot be cut at x=0.
                if (vertsEnBande != 0)
                    Refuser(CosmeticPackageCode.FIT_DOMAIN,
                            "botte non séparable: " + vertsEnBande
                            + " sommet(s) dans la bande de séparation — la coupe en x=0 ne rend pas deux moitiés");
                if (forme == "sandale")
                {
                    // top_open_ratio exists only for sandals, in [0, 1] and not below RayonMin.
                    // Closed shoes must omit it.
                    rapport.TopOpenRatio = Longueur(fit["top_open_ratio"], "top_open_ratio", 0f, 1f);
                    if (rapport.TopOpenRatio < RayonMin)
                        Refuser(CosmeticPackageCode.FIT_DOMAIN,
                                "top_open_ratio nul: le dessus de la sandale est comblé");
                }
                else
                    ExigerAbsents(fit, new string[] { "top_open_ratio" }, "une chaussure fermée n'a pas de dessus ouvert");
            }

            // --- le verre transparent : ouvertures mesurées, alpha et couleur
            // exigés, jamais de valeur par défaut.
            if (verre == VerreTransparent)
            {
                JArray ouvertures = fit["lens_openings"] as JArray;
                // The opening count is checked first. When ouvertures is null the refusal has
                // already thrown, so Count is read on a real array below.
                if (ouvertures == null || ouvertures.Count < 1 || ouvertures.Count > OuverturesMax)
                    Refuser(CosmeticPackageCode.FIT_DOMAIN,
                            "verre=transparent exige 1 à " + OuverturesMax + " ouvertures mesurées");
                // A monocle must declare exactly one opening, not two.
                if (forme == "monocle" && ouvertures.Count != 1)
                    Refuser(CosmeticPackageCode.FIT_DOMAIN,
                            "un monocle a UN verre, " + ouvertures.Count + " ouvertures déclarées");
                for (int index = 0; index < ouvertures.Count; index++)
                {
                    JObject ouverture = ouvertures[index] as JObject;
                    if (ouverture == null)
                        Refuser(CosmeticPackageCode.FIT_VALUE_INVALID, "lens_openings[" + index + "]: objet attendu");
                    List<string> intrus = new List<string>();
                    // Keys outside the six known ones are refused, all listed and sorted, before
                    // any missing required key is reported.
                    foreach (KeyValuePair<string, JToken> champ in ouverture)
                        if (Array.IndexOf(ChampsDUneOuverture, champ.Key) < 0) intrus.Add(champ.Key);
                    if (intrus.Count > 0)
                    {
                        intrus.Sort(StringComparer.Ordinal);
                        Refuser(CosmeticPackageCode.FIT_FIELD_UNKNOWN,
                                "lens_openings[" + index + "]: champs inconnus ["
                                + string.Join(", ", intrus.ToArray()) + "]");
                    }
                    // A key present with a JSON null is not counted as missing here, but Fini then
                    // refuses it as a non-number.
                    List<string> absents = new List<string>();
                    foreach (string requis in ChampsExigesDUneOuverture)
                        if (ouverture[requis] == null) absents.Add(requis);
                    if (absents.Count > 0)
                        Refuser(CosmeticPackageCode.FIT_VALUE_INVALID,
                                "lens_openings[" + index + "]: champs absents [" + string.Join(", ", absents.ToArray()) + "]");
                    // Every key present, already limited to the known six, is read as a length in
                    // [-8, 8]. valeurs["r"] exists because r was required just above.
                    Dictionary<string, float> valeurs = new Dictionary<string, float>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, JToken> champ in ouverture)
                        valeurs[champ.Key] = Longueur(champ.Value, "lens_openings[" + index + "]." + champ.Key, -LongueurMax, LongueurMax);
                    if (valeurs["r"] < RayonMin)
                        Refuser(CosmeticPackageCode.FIT_DOMAIN,
                                "lens_openings[" + index + "].r nul: aucun disque de verre à poser");
                    // Each opening is kept as a name-to-value map, in declaration order.
                    rapport.LensOpenings.Add(valeurs);
                }
                // lens_alpha must be strictly between 0 and 1. 0.5 passes, while 0 and 1 both
                // fail.
                rapport.LensAlpha = Fini(fit["lens_alpha"], CosmeticPackageCode.FIT_DOMAIN, "lens_alpha");
                if (!(rapport.LensAlpha > 0f && rapport.LensAlpha < 1f))
                    Refuser(CosmeticPackageCode.FIT_DOMAIN,
                            "lens_alpha " + rapport.LensAlpha.ToString("R", CultureInfo.InvariantCulture)
                            + " hors (0, 1) : ni opaque ni invisible");
                // lens_color must be a string matching #rrggbb. No default colour is ever
                // supplied.
                string couleur = TexteOuNul(fit["lens_color"]);
                if (couleur == null || !MotifDeCouleur.IsMatch(couleur))
                    Refuser(CosmeticPackageCode.FIT_VALUE_INVALID, "lens_color doit être #rrggbb: " + Cite(couleur));
                rapport.LensColor = couleur;
            }
            else
            {
                // opaque : jamais de disque inséré, ces trois champs doivent
                // être absents.
                ExigerAbsents(fit, new string[] { "lens_openings", "lens_alpha", "lens_color" },
                              "un verre opaque ne fabrique aucun disque inséré");
            }

            // Report fields are filled only after every check has passed. Boots get 0 for
            // naturalRadiusDeclare because their radii live in RayonDeclareGauche and
            // RayonDeclareDroite.
            rapport.PieceType = pieceType;
            rapport.Forme = forme;
            rapport.Verre = verre;
            rapport.Fit.slug = slug;
            rapport.Fit.pieceType = pieceType;
            rapport.Fit.forme = forme;
            rapport.Fit.lensSide = cote;
            rapport.Fit.lensCenterX = cxReussi;
            rapport.Fit.aUneCharniere = charniere;
            rapport.Fit.hingeDepth = hinge;
            rapport.Fit.armLength = arm;
            rapport.Fit.naturalRadiusDeclare = pieceType == "boots" ? 0f : rapport.RayonDeclare;
            rapport.Fit.tagDeJournal = "[CosmeticPackage]";
            return rapport;
        }

        /// <summary>Lecture bornée du conteneur GLB (en-tête 12 o, chunks
        /// bornés avec bourrage, exactement un JSON, au plus un BIN, objet
        /// JSON exigé) : aucune extension exigée, extensions utilisées dans
        /// <see cref="ExtensionsGlbAutorisees"/>, aucune ressource externe.</summary>
        public static void ValiderLeGlb(string chemin, string etiquette)
        {
            // The size comes from file metadata, so an oversized file is refused without being
            // loaded.
            long octets = new FileInfo(chemin).Length;
            if (octets > PlafondGlbOctets)
                Refuser(CosmeticPackageCode.GLB_INVALID,
                        etiquette + ": " + octets + " octets au-delà du plafond de lecture " + PlafondGlbOctets);
            byte[] donnees = File.ReadAllBytes(chemin);
            // 20 bytes is the 12-byte header plus one 8-byte chunk header, the smallest GLB that
            // can hold a chunk.
            if (donnees.Length < 20)
                Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": trop court pour un GLB");
            if (LireU32(donnees, 0) != MagieGlb)
                Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": ce n'est pas un GLB");
            // Only container version 2 is read.
            uint version = LireU32(donnees, 4);
            if (version != 2)
                Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": version glTF " + version + " non supportée");
            // The length in the header must equal the real byte count. Trailing bytes and
            // truncation both fail.
            long longueurDeclaree = LireU32(donnees, 8);
            if (longueurDeclaree != donnees.Length)
                Refuser(CosmeticPackageCode.GLB_INVALID,
                        etiquette + ": longueur déclarée " + longueurDeclaree + " != taille réelle " + donnees.Length);

            // Chunks start right after the 12-byte header. json holds the single JSON chunk text,
            // and blocsBin counts BIN chunks.
            int position = 12;
            string json = null;
            int blocsBin = 0;
            while (position < longueurDeclaree)
            {
                // Every chunk needs a full 8-byte header (length, then type) inside the declared
                // length.
                if (position + 8 > longueurDeclaree)
                    Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": en-tête de chunk tronqué");
                // The length is read unsigned and widened to long, so fin cannot wrap even for a
                // length close to 4 GiB.
                long longueur = LireU32(donnees, position);
                uint type = LireU32(donnees, position + 4);
                long fin = position + 8 + longueur;
                if (fin > longueurDeclaree)
                    Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": chunk qui dépasse le fichier");
                if (type == TypeChunkJson)
                {
                    if (json != null) Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": deux chunks JSON");
                    if (longueur > PlafondJsonOctets)
                        Refuser(CosmeticPackageCode.GLB_INVALID,
                                etiquette + ": chunk JSON de " + longueur + " octets au-delà du plafond " + PlafondJsonOctets);
                    // The int casts hold because fin was already checked against a length taken
                    // from a byte array.
                    json = Encoding.UTF8.GetString(donnees, (int)(position + 8), (int)longueur);
                }
                else if (type == TypeChunkBin)
                {
                    blocsBin++;
                    if (blocsBin > 1)
                        Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": plusieurs chunks BIN");
                }
                else
                {
                    Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": type de chunk inconnu 0x" + type.ToString("X8"));
                }
                // The next chunk starts on a 4-byte boundary. A 5-byte chunk at 12 ends at 25,
                // gets (4 - 1) % 4 = 3 padding bytes and moves to 28; an 8-byte chunk gets 0.
                position = (int)(fin + ((4 - (longueur % 4)) % 4));
            }
            // A GLB with no JSON chunk is refused; a BIN chunk alone is not enough.
            if (json == null) Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": chunk JSON absent");

            // The JSON chunk gets the same strict parsing as the manifest files: BOM stripped,
            // duplicate keys and non-finite numbers refused, and an object required.
            JObject gltf = AnalyserJsonStrict(json, etiquette + " JSON", CosmeticPackageCode.GLB_INVALID);

            // --- inventaire d'extensions fail-closed : jamais de mutation ---
            JToken extensionsRequired = gltf["extensionsRequired"];
            // An explicit null counts as absent, a non-array is GLB_INVALID, and any listed entry
            // is GLB_UNSAFE.
            if (extensionsRequired != null && extensionsRequired.Type != JTokenType.Null)
            {
                JArray exigees = extensionsRequired as JArray;
                if (exigees == null) Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": extensionsRequired invalide");
                // Every required extension is refused, even one on the allowed list, because only
                // extensionsUsed is compared with that list.
                if (exigees.Count > 0)
                    Refuser(CosmeticPackageCode.GLB_UNSAFE,
                            etiquette + ": extensions EXIGÉES — le montage ne dépend d'aucune capacité non garantie chez le client");
            }
            JToken extensionsUtilisees = gltf["extensionsUsed"];
            if (extensionsUtilisees != null && extensionsUtilisees.Type != JTokenType.Null)
            {
                JArray utilisees = extensionsUtilisees as JArray;
                if (utilisees == null) Refuser(CosmeticPackageCode.GLB_INVALID, etiquette + ": extensionsUsed invalide");
                // chaque extension est dans la liste blanche locale ; le
                // message liste, triées, celles qui n'y sont pas.
                List<string> horsListe = new List<string>();
                // Non-string entries are reported as (non textuel), and all unlisted entries are
                // sorted before the message is built.
                foreach (JToken jeton in utilisees)
                {
                    string mot = TexteOuNul(jeton);
                    if (mot == null || Array.IndexOf(ExtensionsGlbAutorisees, mot) < 0)
                        horsListe.Add(mot ?? "(non textuel)");
                }
                if (horsListe.Count > 0)
                {
                    horsListe.Sort(StringComparer.Ordinal);
                    Refuser(CosmeticPackageCode.GLB_UNSAFE,
                            etiquette + ": extensions hors liste locale [" + string.Join(", ", horsListe.ToArray())
                            + "] (licites " + string.Join(", ", ExtensionsGlbAutorisees) + ")");
                }
            }
            // sans ressource externe d'aucune sorte : un paquet de distribution
            // est autonome, le chemin de recherche du loader ne s'y projette pas.
            string[] avecRessources = { "buffers", "images" };
            // Only the buffers and images arrays are scanned for a uri.
            for (int i = 0; i < avecRessources.Length; i++)
            {
                JArray liste = gltf[avecRessources[i]] as JArray;
                if (liste == null) continue;
                for (int j = 0; j < liste.Count; j++)
                {
                    JObject element = liste[j] as JObject;
                    // Non-object entries are skipped. Only an entry with a non-null uri is
                    // refused, so embedded data without a uri passes.
                    if (element == null) continue;
                    JToken uri = element["uri"];
                    if (uri != null && uri.Type != JTokenType.Null)
                        Refuser(CosmeticPackageCode.GLB_UNSAFE,
                                etiquette + ": " + avecRessources[i] + "[" + j
                                + "] pointe une ressource externe (uri) — un paquet de distribution est autonome");
                }
            }
        }

        /// <summary>
        /// Maps a manifest slot to the fit piece_type, or null for an unknown slot. SlotDuType does
        /// the reverse mapping for the same three pairs.
        /// </summary>
        public static string TypeDuSlot(string slot)
        {
            if (slot == SlotChapeaux) return "hat";
            if (slot == SlotLunettes) return SlotLunettes;
            if (slot == SlotChaussures) return "boots";
            return null;
        }

        public static string SlotDuType(string pieceType)
        {
            if (pieceType == "hat") return SlotChapeaux;
            if (pieceType == SlotLunettes) return SlotLunettes;
            if (pieceType == "boots") return SlotChaussures;
            return null;
        }

        /// <summary>
        /// Always throws. Every check in this class relies on that to stop at the first failure,
        /// and later lines assume the refused condition is false.
        /// </summary>
        static void Refuser(CosmeticPackageCode code, string detail)
        {
            throw new CosmeticPackageRefus(code, detail);
        }

        /// <summary>
        /// Any exception while reading the size or the text becomes a refusal with the caller's
        /// code, naming only the exception type.
        /// </summary>
        static JObject LireJsonStrict(string chemin, string etiquette, CosmeticPackageCode code)
        {
            long octets;
            try { octets = new FileInfo(chemin).Length; }
            catch (Exception exc) { Refuser(code, etiquette + " illisible (" + exc.GetType().Name + ")"); throw; }
            // The file length in bytes is capped before the text is read.
            if (octets > PlafondJsonOctets)
                Refuser(code, etiquette + ": " + octets + " octets au-delà du plafond de lecture " + PlafondJsonOctets);
            string texte;
            try { texte = File.ReadAllText(chemin, Encoding.UTF8); }
            catch (Exception exc) { Refuser(code, etiquette + " illisible (" + exc.GetType().Name + ")"); throw; }
            return AnalyserJsonStrict(texte, etiquette, code);
        }

        /// <summary>Analyse stricte : clés dupliquées refusées
        /// (<see cref="DuplicatePropertyNameHandling.Error"/>), nombres non
        /// finis rejetés après l'analyse.</summary>
        static JObject AnalyserJsonStrict(string texte, string etiquette, CosmeticPackageCode code)
        {
            // Le BOM initial est retiré AVANT l'analyse.
            if (texte != null && texte.Length > 0 && texte[0] == '\uFEFF') texte = texte.Substring(1);
            JObject racine;
            try
            {
                // Duplicate property names raise an exception inside Parse, which the catch turns
                // into a refusal. A root that is not an object also fails to parse as JObject.
                racine = JObject.Parse(texte, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
            }
            catch (Exception exc)
            {
                Refuser(code, etiquette + " illisible (" + exc.GetType().Name + ")");
                throw;
            }
            // Non-finite numbers are looked for only after parsing succeeds; the first path found
            // is named in the refusal.
            string chemin = PremierNombreNonFini(racine);
            if (chemin != null) Refuser(code, etiquette + ": nombre non fini en " + chemin);
            return racine;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, not recursion. Objects, arrays and properties
        /// are expanded and floats checked, and the JSON path of the first NaN or infinity found is
        /// returned, or null if there is none.
        /// </summary>
        static string PremierNombreNonFini(JToken racine)
        {
            Stack<JToken> pile = new Stack<JToken>();
            pile.Push(racine);
            while (pile.Count > 0)
            {
                JToken noeud = pile.Pop();
                if (noeud.Type == JTokenType.Float)
                {
                    double v = (double)noeud;
                    if (double.IsNaN(v) || double.IsInfinity(v)) return noeud.Path;
                }
                else if (noeud.Type == JTokenType.Object || noeud.Type == JTokenType.Array || noeud.Type == JTokenType.Property)
                {
                    foreach (JToken enfant in noeud.Children()) pile.Push(enfant);
                }
            }
            return null;
        }

        /// <summary>Absent : valeur manquante OU null explicite.</summary>
        static bool EstAbsent(JObject objet, string cle)
        {
            // A missing key and an explicit JSON null are both absent, so "forme": null behaves
            // like no forme.
            JToken valeur = objet[cle];
            return valeur == null || valeur.Type == JTokenType.Null;
        }

        static void ExigerAbsents(JObject fit, string[] champs, string raison)
        {
            // Fields are checked in array order, and the first one present triggers FIT_DOMAIN
            // with the caller's reason.
            for (int i = 0; i < champs.Length; i++)
                if (!EstAbsent(fit, champs[i]))
                    Refuser(CosmeticPackageCode.FIT_DOMAIN, champs[i] + " doit être absent: " + raison);
        }

        static float Fini(JToken jeton, CosmeticPackageCode code, string etiquette)
        {
            // Only Integer and Float tokens are numbers. A numeric string such as "0.5" is refused
            // as 'nombre attendu'.
            if (jeton == null || (jeton.Type != JTokenType.Float && jeton.Type != JTokenType.Integer))
                Refuser(code, etiquette + ": nombre attendu");
            double v = (double)jeton;
            if (double.IsNaN(v) || double.IsInfinity(v)) Refuser(code, etiquette + ": valeur non finie");
            return (float)v;
        }

        /// <summary>
        /// The range is closed at both ends. With [0, 8], -0.5 fails and 8 passes; the negated test
        /// also sends NaN to a refusal.
        /// </summary>
        static float Longueur(JToken jeton, string etiquette, float minimum, float maximum)
        {
            float v = Fini(jeton, CosmeticPackageCode.FIT_DOMAIN, etiquette);
            if (!(v >= minimum && v <= maximum))
                Refuser(CosmeticPackageCode.FIT_DOMAIN,
                        etiquette + ": " + v.ToString("R", CultureInfo.InvariantCulture)
                        + " hors domaine [" + minimum.ToString("R", CultureInfo.InvariantCulture)
                        + ", " + maximum.ToString("R", CultureInfo.InvariantCulture) + "]");
            return v;
        }

        /// <summary>
        /// Length in [0, 8] that must also be at least RayonMin. 0 and 5e-7 fail, while 1e-6
        /// passes.
        /// </summary>
        static float LongueurNonNulle(JToken jeton, string etiquette, string raison)
        {
            float v = Longueur(jeton, etiquette, 0f, LongueurMax);
            if (v < RayonMin) Refuser(CosmeticPackageCode.FIT_DOMAIN, etiquette + " nul: " + raison);
            return v;
        }

        /// <summary>
        /// Same bounds as LongueurNonNulle, with a message saying no mounting scale can be derived
        /// from a zero radius.
        /// </summary>
        static float ValiderLeRayon(JToken jeton, string etiquette)
        {
            float v = Longueur(jeton, etiquette, 0f, LongueurMax);
            if (v < RayonMin)
                Refuser(CosmeticPackageCode.FIT_DOMAIN,
                        etiquette + ": rayon nul ou négatif — aucune échelle de montage ne s'en déduit");
            return v;
        }

        static void ExigerTexte(JObject objet, string cle, string attendu, CosmeticPackageCode code)
        {
            // A non-string value reads as null, so it never equals the expected text and is
            // refused.
            string valeur = TexteOuNul(objet[cle]);
            if (valeur != attendu)
                Refuser(code, cle + " " + Cite(valeur) + " != " + Cite(attendu));
        }

        static void ExigerEntier(JObject objet, string cle, int attendu, CosmeticPackageCode code)
        {
            // Delegates to EgalAuNombre, so a Float of exactly equal value is accepted as the
            // integer.
            if (!EgalAuNombre(objet[cle], attendu))
                Refuser(code, cle + " non supportée (ce lecteur lit " + attendu + ")");
        }

        /// <summary>Sur un JSON numérique : Integer exact ou Float de valeur
        /// exactement égale et finie.</summary>
        static bool EgalAuNombre(JToken jeton, long attendu)
        {
            // Integer tokens compare directly. A Float must be exactly equal, so 1.0 matches 1 and
            // 1.5 does not; strings, booleans and null give false.
            if (jeton == null) return false;
            if (jeton.Type == JTokenType.Integer) return (long)jeton == attendu;
            if (jeton.Type == JTokenType.Float)
            {
                double v = (double)jeton;
                return !double.IsNaN(v) && v == attendu;
            }
            return false;
        }

        static void ExigerBlocDeFichier(JObject manifeste, string cle, string nom,
                                        Dictionary<string, string> mesures)
        {
            // The block must be an object naming the expected file; only then is its sha256
            // compared with the measured digest.
            JObject bloc = manifeste[cle] as JObject;
            if (bloc == null || TexteOuNul(bloc["file"]) != nom)
                Refuser(CosmeticPackageCode.MANIFEST_UNREADABLE, "manifest." + cle + " ne décrit pas " + nom);
            if (TexteOuNul(bloc["sha256"]) != mesures[nom])
                Refuser(CosmeticPackageCode.SEAL_MISMATCH,
                        "manifest." + cle + ".sha256 != contenu de " + nom);
        }

        /// <summary>
        /// Returns true when every key is in cles and the key count equals cles.Length. Since the
        /// strict parser refuses duplicate keys, that means the key set is exactly cles.
        /// </summary>
        static bool ExactementCesCles(JObject objet, string[] cles)
        {
            int n = 0;
            foreach (KeyValuePair<string, JToken> champ in objet)
            {
                if (Array.IndexOf(cles, champ.Key) < 0) return false;
                n++;
            }
            return n == cles.Length;
        }

        /// <summary>
        /// Compares element by element in order, so both lists must be sorted the same way first;
        /// every caller sorts them ordinally.
        /// </summary>
        static bool MemesNoms(List<string> a, List<string> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Returns null if the token is not an array or if any element is not a string; otherwise
        /// returns the strings sorted ordinally, duplicates kept.
        /// </summary>
        static List<string> TextesTries(JToken jeton)
        {
            JArray tableau = jeton as JArray;
            if (tableau == null) return null;
            List<string> resultat = new List<string>();
            foreach (JToken element in tableau)
            {
                string texte = TexteOuNul(element);
                if (texte == null) return null;
                resultat.Add(texte);
            }
            resultat.Sort(StringComparer.Ordinal);
            return resultat;
        }

        static string TexteOuNul(JToken jeton)
        {
            // Only String tokens yield text. Numbers, booleans, null and containers all give null.
            if (jeton == null || jeton.Type != JTokenType.String) return null;
            return (string)jeton;
        }

        /// <summary>
        /// Quotes a value for messages. null, which covers missing and non-string values, prints as
        /// (absent).
        /// </summary>
        static string Cite(string valeur)
        {
            return valeur != null ? ("'" + valeur + "'") : "(absent)";
        }

        /// <summary>
        /// Little-endian read of four bytes: bytes 01 02 00 00 give 0x00000201, which is 513.
        /// </summary>
        static uint LireU32(byte[] octets, int position)
        {
            return octets[position] | ((uint)octets[position + 1] << 8)
                 | ((uint)octets[position + 2] << 16) | ((uint)octets[position + 3] << 24);
        }

        /// <summary>
        /// Reads only as many bytes as the signature has, looping because Read may return fewer
        /// than asked.
        /// </summary>
        static bool CommencePar(string chemin, byte[] magie)
        {
            using (FileStream flux = File.OpenRead(chemin))
            {
                byte[] debut = new byte[magie.Length];
                int lus = 0;
                while (lus < debut.Length)
                {
                    int n = flux.Read(debut, lus, debut.Length - lus);
                    // End of stream before the whole signature is read means the file is too
                    // short, and the result is false.
                    if (n <= 0) return false;
                    lus += n;
                }
                for (int i = 0; i < magie.Length; i++)
                    if (debut[i] != magie[i]) return false;
                return true;
            }
        }

        static string Sha256DuFichier(string chemin)
        {
            // Streams the file through SHA-256 in OctetsLusParBloc chunks, so memory use does not
            // grow with file size.
            using (SHA256 sha = SHA256.Create())
            using (FileStream flux = File.OpenRead(chemin))
            {
                byte[] morceau = new byte[OctetsLusParBloc];
                int n;
                while ((n = flux.Read(morceau, 0, morceau.Length)) > 0)
                    sha.TransformBlock(morceau, 0, n, null, 0);
                // An empty final block closes the hash after all streamed chunks have been added.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                StringBuilder sb = new StringBuilder(64);
                byte[] mesure = sha.Hash;
                // The 32 digest bytes become 64 lowercase hex characters, the exact form the
                // manifest and fit digests are compared against.
                for (int i = 0; i < mesure.Length; i++)
                    sb.Append(mesure[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
