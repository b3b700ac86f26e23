using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Refonte.Hermes
{
    /// <summary>
    /// Renderer-driven face contract consumed by the auto face-plate compiler.
    ///
    /// <para>This class is a READER. It loads and validates the CERTIFIED output of
    /// <c>pipeline/face_anchor_vision.py</c>
    /// (<c>facegen_runs/&lt;slug&gt;/face_anchor.json</c>), referenced by
    /// <c>manifest.json["face_anchor"]</c>. It does NOT compute anything:
    /// the y-band comes from an automated vision pipeline. The consumer derives
    /// nothing itself.</para>
    ///
    /// <para><b>Contract-absent semantics.</b> No contract ⇒ <b>no
    /// faceplate</b>: the caller must refuse the decal with an explicit named reason.
    /// There is deliberately no universal fallback band.</para>
    ///
    /// <para><b>Byte discipline.</b> The file is read through
    /// <see cref="HermesRuntimeCompilerCore.LireMetadonnees"/> and parsed by
    /// <see cref="HermesRuntimeCompilerCore.AnalyserMetadonnees"/>; sha256 is
    /// computed over the exact bytes returned.</para>
    ///
    /// <para><b>Axes.</b> All y values are UV space in [0;1], matching the compiler's
    /// own convention.</para>
    ///
    /// <para><b>x-extent (face width).</b> When the judged contract carries a
    /// <c>target.x_lo/x_center/x_hi</c> zone (anchor_version &gt;= 3) the reader exposes
    /// it, so the compiler can place the decal across the head's width. Contracts
    /// without an x-read expose nothing and the compiler falls back to the measured
    /// silhouette radius.
    /// </para>
    /// </summary>
    public sealed class HermesFaceAnchorContract
    {
        /// <summary>
        /// Matched exactly; any other schema_version is refused before the anchor version is looked
        /// at.
        /// </summary>
        public const int ExpectedSchemaVersion = 1;
        // Accepted anchor versions: 2 publishes the band only; 3 adds the x-extent and
        // measured skin tone; 5+ widen the band-width sanity ceiling; 7 adds the head
        // measure, 8 the head depth, 10 the head.top_basis certificate.
        public const int ExpectedAnchorVersion = 2;
        public const int FaceWidthAnchorVersion = 3;
        public const int ThresholdFreezeAnchorVersion = 4;
        public const int NightCampaignAnchorVersion = 5;
        public const int V3CampaignAnchorVersion = 6;
        public const int HeadTopAnchorVersion = 7;
        public const int HeadDepthAnchorVersion = 8;
        public const int AnatomicalFlatAnchorVersion = 9;
        public const int IntegralCrownAnchorVersion = 10;
        /// <summary>
        /// These bounds apply to the x-extent width xHi - xLo, in UV units.
        /// </summary>
        public const float FaceWidthMin = 0.05f;
        public const float FaceWidthMax = 0.9f;
        /// <summary>Le MÊME plancher que la largeur faciale (5 % du bounds de la
        /// tête).</summary>
        public const float HeadWidthMin = 0.05f;
        /// <summary>
        /// This floor applies to the z_hi - z_lo span of head.depth, with the same 1e-6 slack as
        /// the other floors.
        /// </summary>
        public const float HeadDepthMin = 0.05f;
        // Frontal = the key region the faceplate must own: a frontal exclusion may
        // never overlap the judged face band.
        static readonly HashSet<string> FrontalKinds = new HashSet<string>
        {
            "hair_fringe", "hat", "brim", "beard", "mask", "other_frontal",
        };
        // Relief = protrudes toward the camera.
        static readonly HashSet<string> ReliefKinds = new HashSet<string> { "muzzle" };
        // Lateral = screen-narrow features beside the face; accepted but never
        // checked against the face's y-band.
        static readonly HashSet<string> LateralKinds = new HashSet<string>
        {
            "ears", "horns", "antlers", "crest", "spout", "other_lateral",
        };

        public string runDir;
        public float yCenter;
        public float yLo;
        public float yHi;
        public float confidence;
        public string glbSha256;
        public string contractSha256;
        public int anchorVersion;
        public List<Exclusion> exclusions;

        /// <summary>The BOUCHE ÉTEINTE default, read from the judged contract
        /// (<c>face_defaults.mouth == "off"</c>). false when the contract does not
        /// carry it.</summary>
        public bool boucheEteinteParDefaut;

        /// <summary>The face-primitive defaults the contract judges per slug, read
        /// once at load.</summary>
        public HermesDefautsDeVisage defauts;

        /// <summary>The published facial WIDTH (x) extent. Present only when the judged
        /// contract itself carries an x-read; the reader re-validates ordering and the
        /// sane width band. Absent ⇒ the compiler falls back to the measured silhouette
        /// radius.</summary>
        public bool hasFaceWidth;
        /// <summary>
        /// NaN defaults keep an unread x-extent from posing as the coordinate 0.
        /// </summary>
        public float xCenter = float.NaN;
        public float xLo = float.NaN;
        public float xHi = float.NaN;
        /// <summary>The reason the x-read was NOT consumed (probe verdict line material);
        /// null when hasFaceWidth.</summary>
        public string faceWidthIgnoredReason;
        /// <summary>The head measure (anchor_version >= 7): the TOP plane and the
        /// lateral limits of the head slice. Present whenever the "head" block parses
        /// and validates; otherwise headIgnoredReason names why.</summary>
        public bool hasHeadMeasure;
        /// <summary>
        /// The same NaN defaults apply to the head measure when it is not read.
        /// </summary>
        public float headTop = float.NaN;
        public float headXLo = float.NaN;
        public float headXHi = float.NaN;
        public string headIgnoredReason;
        /// <summary>The certificate of what headTop MEANS (anchor_version 10):
        /// "anatomy_integral", "apparel_excluded" or "apparel_base". Null for older
        /// contracts or when the block does not carry it.</summary>
        public string headTopBasis;
        /// <summary>
        /// The reader stores whatever non-empty top_basis it finds; these values are not enforced
        /// here.
        /// </summary>
        public const string HeadTopBasisAnatomyIntegral = "anatomy_integral";
        public const string HeadTopBasisApparelExcluded = "apparel_excluded";
        public const string HeadTopBasisApparelBase = "apparel_base";

        /// <summary>The judged provenance of the chosen head top (head.provenance.mesure).
        /// Null when absent.</summary>
        public string headProvenanceMesure;
        public const string HeadProvenanceRenderOnly = "render_only";

        /// <summary>The judged why (head.provenance.pourquoi). Null if absent.</summary>
        public string headProvenancePourquoi;
        /// <summary>
        /// -1 marks temoins as not read; valid reads are never negative.
        /// </summary>
        public int headProvenanceTemoins = -1;
        /// <summary>The certified HEAD FRONTAL DEPTH centre (head.depth, anchor_version
        /// >= 8), read only when its own status is ok; otherwise headDepthIgnoredReason
        /// names why. Never reconstructed.</summary>
        public bool hasHeadDepth;
        /// <summary>
        /// NaN until a depth certificate with status ok is read.
        /// </summary>
        public float headZCenter = float.NaN;
        public string headDepthIgnoredReason;

        /// <summary>True for every anchor_version this reader accepts (2 through 10).</summary>
        public static bool IsSupportedAnchorVersion(int anchorVersion)
            => anchorVersion == ExpectedAnchorVersion
            || anchorVersion == FaceWidthAnchorVersion
            || anchorVersion == ThresholdFreezeAnchorVersion
            || anchorVersion == NightCampaignAnchorVersion
            || anchorVersion == V3CampaignAnchorVersion
            || anchorVersion == HeadTopAnchorVersion
            || anchorVersion == HeadDepthAnchorVersion
            || anchorVersion == AnatomicalFlatAnchorVersion
            || anchorVersion == IntegralCrownAnchorVersion;

        /// <summary>True when the contract carries a head measure (`head` block), i.e.
        /// anchor_version >= 7.</summary>
        public static bool ConsumesHeadMeasure(int anchorVersion)
            => anchorVersion == HeadTopAnchorVersion
            || anchorVersion == HeadDepthAnchorVersion
            || anchorVersion == AnatomicalFlatAnchorVersion
            || anchorVersion == IntegralCrownAnchorVersion;

        /// <summary>True when the contract carries the head.depth certificate
        /// (anchor_version >= 8).</summary>
        public static bool ConsumesHeadDepth(int anchorVersion)
            => anchorVersion == HeadDepthAnchorVersion
            || anchorVersion == AnatomicalFlatAnchorVersion
            || anchorVersion == IntegralCrownAnchorVersion;

        /// <summary>True when the contract publishes the head.top_basis
        /// certificate (anchor_version = 10).</summary>
        public static bool PublishesHeadTopBasis(int anchorVersion)
            => anchorVersion == IntegralCrownAnchorVersion;

        /// <summary>True when the contract carries the target.x_* zone itself
        /// (anchor_version >= 3); earlier versions exposed the band only.</summary>
        public static bool ConsumesFaceWidthAndSkinTone(int anchorVersion)
            => anchorVersion == FaceWidthAnchorVersion
            || anchorVersion == ThresholdFreezeAnchorVersion
            || anchorVersion == NightCampaignAnchorVersion
            || anchorVersion == V3CampaignAnchorVersion
            || anchorVersion == HeadTopAnchorVersion
            || anchorVersion == HeadDepthAnchorVersion
            || anchorVersion == AnatomicalFlatAnchorVersion
            || anchorVersion == IntegralCrownAnchorVersion;

        /// <summary>The head width — headXHi - headXLo. NaN if the contract carries no
        /// head read: the caller names the fallback.</summary>
        public float HeadWidth => hasHeadMeasure ? (headXHi - headXLo) : float.NaN;

        /// <summary>Judged face-zone height (vertical extent of the y-band). yHi - yLo.</summary>
        public float BandWidth => yHi - yLo;

        /// <summary>Judged face-zone width (xHi - xLo); NaN when the contract carries no
        /// x-read — the caller names the fallback, never invents a number.</summary>
        public float FaceWidth => hasFaceWidth ? (xHi - xLo) : float.NaN;

        /// <summary>
        /// Unlike Prefix, this returns the value unchanged when shorter than 12 characters,
        /// including null.
        /// </summary>
        public string GlbShaPrefix
            => (glbSha256 != null && glbSha256.Length >= 12) ? glbSha256.Substring(0, 12) : glbSha256;

        /// <summary>Loads and validates <c>run_dir/face_anchor.json</c> against the
        /// actual bytes of the imported GLB. Throws with a reason naming the exact
        /// problem; a missing or partial contract never loads as "maybe fine".</summary>
        public static HermesFaceAnchorContract Load(string runDir, string importedGlbAbsPath)
        {
            // The contract is fully validated before the GLB is looked at, so a missing GLB is
            // only reported for an otherwise valid contract.
            HermesFaceAnchorContract contract = LoadSansLeGlb(runDir);
            if (string.IsNullOrEmpty(importedGlbAbsPath) || !File.Exists(importedGlbAbsPath))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : GLB importé introuvable : " + importedGlbAbsPath);
            }
            // The whole GLB is read into memory to hash it.
            string onDiskSha = Sha256Hex(File.ReadAllBytes(importedGlbAbsPath));
            // The comparison ignores case because Sha256Hex emits lower-case hex, while the
            // contract may carry upper-case.
            if (!string.Equals(onDiskSha, contract.glbSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : contrat PÉRIMÉ — glb_sha256 " + Prefix(contract.glbSha256)
                    + " != GLB importé " + Prefix(onDiskSha)
                    + " (" + Path.GetFileName(importedGlbAbsPath)
                    + "). Re-juger le contrat.");
            }
            return contract;
        }

        /// <summary>The contract's sha is compared against the manifest's DECLARED
        /// archival hash, never against any imported file.</summary>
        public static HermesFaceAnchorContract LoadContreLeShaDeclare(
            string runDir, string archivalGlbSha256Declare)
        {
            HermesFaceAnchorContract contract = LoadSansLeGlb(runDir);
            // An empty declared hash is refused outright. A non-empty contract hash is guaranteed
            // by this point, so the refusal never depends on comparing two empty values.
            if (string.IsNullOrEmpty(archivalGlbSha256Declare)
                || !string.Equals(archivalGlbSha256Declare, contract.glbSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : contrat PÉRIMÉ — glb_sha256 " + Prefix(contract.glbSha256)
                    + " != archivistique déclarée " + Prefix(archivalGlbSha256Declare)
                    + " (manifest.archival_glb). Re-juger le contrat.");
            }
            return contract;
        }

        /// <summary>The run_dir half of the loader: everything EXCEPT the final glb_sha
        /// comparison, which needs the imported file's bytes.</summary>
        static HermesFaceAnchorContract LoadSansLeGlb(string runDir)
        {
            if (string.IsNullOrEmpty(runDir) || !Directory.Exists(runDir))
            {
                throw new InvalidOperationException("FaceAnchor : dossier de run introuvable : " + runDir);
            }
            string anchorPath = Path.Combine(runDir, "face_anchor.json");
            if (!File.Exists(anchorPath))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : contrat absent (" + anchorPath + ") — lancer "
                    + "pipeline/face_anchor_vision.py --slug-dir sur ce dossier. "
                    + "Jamais de bande universelle.");
            }

            // The sha is taken over the raw bytes before parsing. Any byte change, even whitespace
            // or key order, alters it and fails the manifest comparison further down.
            byte[] rawBytes = HermesRuntimeCompilerCore.LireMetadonnees(anchorPath);
            string contractSha = Sha256Hex(rawBytes);
            JObject root;
            try { root = HermesRuntimeCompilerCore.AnalyserMetadonnees(rawBytes); }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : contrat illisible (" + ex.Message + ") : " + anchorPath);
            }

            // ReadInt requires a JSON integer token: "1" as a string, 1.0 as a float, or a value
            // beyond int range are all refused.
            int schemaVersion = ReadInt(root, "schema_version");
            if (schemaVersion != ExpectedSchemaVersion)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : schema_version " + schemaVersion + " != "
                    + ExpectedSchemaVersion + " attendu — contrat incompatible.");
            }

            int anchorVersion = ReadInt(root, "anchor_version");
            if (!IsSupportedAnchorVersion(anchorVersion))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : anchor_version " + anchorVersion + " hors des versions acceptées ("
                    + SupportedAnchorVersionsText() + ") — re-juger le contrat sous les règles courantes.");
            }

            string status = ReadString(root, "status");
            // A missing status reads as null and is refused like any non-"ok" value.
            if (!string.Equals(status, "ok", StringComparison.Ordinal))
            {
                string reason = ReadOptionalString(root, "reason") ?? "(raison absente)";
                throw new InvalidOperationException(
                    "FaceAnchor : contrat status=" + (status ?? "(absent)") + " (" + reason
                    + ") — compilation faceplate refusée.");
            }

            // target is only required once status is ok; a refused contract needs none.
            JObject target = root["target"] as JObject;
            if (target == null)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : clé target absente d'un contrat ok — schéma invalide.");
            }

            // ReadFloat01 throws on any missing or out-of-range target field, confidence included,
            // so a partial target never loads.
            HermesFaceAnchorContract contract = new HermesFaceAnchorContract
            {
                runDir = runDir,
                yCenter = ReadFloat01(target, "y_center"),
                yLo = ReadFloat01(target, "y_lo"),
                yHi = ReadFloat01(target, "y_hi"),
                confidence = ReadFloat01(target, "confidence"),
                contractSha256 = contractSha,
                anchorVersion = anchorVersion,
                exclusions = new List<Exclusion>(),
            };
            // The ordering is strict, so a zero-width band, or a centre sitting on an edge, is
            // refused.
            if (!(contract.yLo < contract.yCenter && contract.yCenter < contract.yHi))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : cible incohérente (y_lo " + F(contract.yLo) + ", y_center "
                    + F(contract.yCenter) + ", y_hi " + F(contract.yHi) + ").");
            }
            // Band-width sanity, per contract version: [0.05; 0.45] before anchor_version 5,
            // [0.05; 0.95] from 5 on.
            float maxBand = anchorVersion >= NightCampaignAnchorVersion ? 0.95f : 0.45f;
            // The 1e-6 slack absorbs decimal-to-float rounding. For example, y_lo 0.30 and y_hi
            // 0.35 give a float width of about 0.04999998, which would fail a strict 0.05 floor.
            if (contract.BandWidth < 0.05f - 1e-6f || contract.BandWidth > maxBand + 1e-6f)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : largeur de bande cible " + F(contract.BandWidth)
                    + " hors [0,05 ; " + F(maxBand) + "] (anchor_version "
                    + anchorVersion + ").");
            }
            // Face-zone x-extent: anchor_version 2 carries no x-read (hasFaceWidth stays
            // false); from 3 on an invalid x-read is recorded with its reason.
            if (ConsumesFaceWidthAndSkinTone(anchorVersion))
            {
            if (TryReadFaceWidth(target, out float fwXLo, out float fwXCenter, out float fwXHi, out string fwReason))
            {
                contract.hasFaceWidth = true;
                contract.xLo = fwXLo;
                contract.xCenter = fwXCenter;
                contract.xHi = fwXHi;
            }
            else
            {
                contract.faceWidthIgnoredReason = fwReason;
            }
            }
            // Head measure (anchor_version >= 7): absence is recorded with its reason,
            // never substituted.
            if (ConsumesHeadMeasure(anchorVersion))
            {
                // A missing or invalid head block is recorded with its reason rather than thrown,
                // so the band and exclusions still load.
                if (TryReadHeadMeasure(root["head"] as JObject, out float hTop, out float hXLo, out float hXHi, out string hReason))
                {
                    contract.hasHeadMeasure = true;
                    contract.headTop = hTop;
                    contract.headXLo = hXLo;
                    contract.headXHi = hXHi;
                }
                else
                {
                    contract.headIgnoredReason = hReason;
                }
            }
            // The certificate of what head.top MEANS (anchor_version 10).
            if (PublishesHeadTopBasis(anchorVersion))
            {
                // A null head block or a non-string top_basis gives null. An empty string is also
                // mapped to null. Any other string is kept as is, not checked against the
                // HeadTopBasis constants.
                string basis = ReadOptionalString(root["head"] as JObject, "top_basis");
                contract.headTopBasis = string.IsNullOrEmpty(basis) ? null : basis;
            }
            // Provenance of the head top, read when the head block carries it.
            if (ConsumesHeadMeasure(anchorVersion))
            {
                JObject head = root["head"] as JObject;
                JObject prov = head != null ? head["provenance"] as JObject : null;
                if (prov != null)
                {
                    string mesure = ReadOptionalString(prov, "mesure");
                    contract.headProvenanceMesure = string.IsNullOrEmpty(mesure) ? null : mesure;
                    string why = ReadOptionalString(prov, "pourquoi");
                    contract.headProvenancePourquoi = string.IsNullOrEmpty(why) ? null : why;
                    int temoins;
                    // headProvenanceTemoins stays -1 when temoins is absent, is not a JSON
                    // integer, or is negative.
                    if (TryReadInt(prov["temoins"], out temoins) && temoins >= 0) contract.headProvenanceTemoins = temoins;
                }
                // The certified head frontal depth (anchor_version >= 8), ok-gated —
                // absent numbers are a named downgrade, never a silent derivation.
                if (ConsumesHeadDepth(anchorVersion))
                {
                    // head may be null here; TryReadHeadDepth turns that into its own named
                    // reason.
                    if (TryReadHeadDepth(head, out float hZCenter, out string hDepthReason))
                    {
                        contract.hasHeadDepth = true;
                        contract.headZCenter = hZCenter;
                    }
                    else
                    {
                        contract.headDepthIgnoredReason = hDepthReason;
                    }
                }
            }
            // A malformed exclusions member is a contract defect: refused.
            JArray exList = root["exclusions"] as JArray;
            // An absent exclusions key is accepted and leaves the list empty. Any present
            // non-array value is refused, including an explicit JSON null, because the indexer
            // then returns a null-typed token, not C# null.
            if (root["exclusions"] != null && exList == null)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : exclusions doit etre un tableau — contrat refuse.");
            }
            if (exList != null)
            {
                foreach (JToken exToken in exList)
                {
                    JObject exObj = exToken as JObject;
                    if (exObj == null) throw new InvalidOperationException(
                        "FaceAnchor : exclusion non-objet dans le contrat.");
                    // A null or absent kind reaches the known-kind check as null and is refused
                    // with "(null)". A non-string kind throws inside ReadString.
                    string kind = ReadString(exObj, "kind");
                    bool frontal = kind != null && FrontalKinds.Contains(kind);
                    bool knownKind = frontal || (kind != null
                        && (LateralKinds.Contains(kind) || ReliefKinds.Contains(kind)));
                    // Unknown kind = REFUSE: drift between future vision kinds and this
                    // list fails loud.
                    if (!knownKind)
                    {
                        throw new InvalidOperationException(
                            "FaceAnchor : kind d'exclusion inconnu '" + (kind ?? "(null)")
                            + "' — contrat refusé.");
                    }
                    // The kind is validated before the coordinates are read, so an unknown kind is
                    // reported even if its y values are also broken.
                    Exclusion ex = new Exclusion
                    {
                        kind = kind,
                        yLo = ReadFloat01(exObj, "y_lo"),
                        yHi = ReadFloat01(exObj, "y_hi"),
                        frontal = frontal,
                    };
                    // Strict ordering refuses a zero-height exclusion.
                    if (!(ex.yLo < ex.yHi))
                    {
                        throw new InvalidOperationException(
                            "FaceAnchor : ordre y_lo<y_hi viole pour l'exclusion '" + kind + "' — contrat refuse.");
                    }
                    // A frontal exclusion overlapping the judged face band means the
                    // producing pipeline failed to carve the face out of its own
                    // offender band: refuse rather than carve the face from a broken
                    // contract.
                    if (ex.frontal && ex.yLo < contract.yHi && ex.yHi > contract.yLo)
                    {
                        throw new InvalidOperationException(
                            "FaceAnchor : exclusion frontale '" + kind + "' ["
                            + F(ex.yLo) + ";" + F(ex.yHi) + "] recoupe la bande cible ["
                            + F(contract.yLo) + ";" + F(contract.yHi) + "] — contrat incohérent, refusé.");
                    }
                    contract.exclusions.Add(ex);
                }
            }

            JObject provenance = root["provenance"] as JObject;
            contract.glbSha256 = provenance != null ? ReadString(provenance, "glb_sha256") : null;
            // Only presence and length (64, the hex length of a SHA-256) are checked here.
            // Equality with a real hash is left to Load or LoadContreLeShaDeclare.
            if (string.IsNullOrEmpty(contract.glbSha256) || contract.glbSha256.Length != 64)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : provenance.glb_sha256 absent ou invalide.");
            }

            // The manifest must reference THIS exact contract — a run-dir with a stale
            // contract next to swapped manifest bytes must not verify.
            string manifestPath = Path.Combine(runDir, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : manifest.json absent de " + runDir + ".");
            }
            JObject manifest;
            try { manifest = HermesRuntimeCompilerCore.LireObjetMetadonnees(manifestPath); }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : manifest.json illisible (" + ex.Message + ").");
            }
            JObject referenced = manifest["face_anchor"] as JObject;
            if (referenced == null)
            {
                throw new InvalidOperationException(
                    "FaceAnchor : le manifest ne référence aucun contrat (clé face_anchor absente) "
                    + "— lancer face_anchor_vision.py --update-manifest.");
            }
            // An absent or null contract_sha256 yields null, which never equals the computed sha,
            // so it is refused with "(absent)" as its prefix.
            string referencedSha = ReadString(referenced, "contract_sha256");
            if (!string.Equals(referencedSha, contractSha, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : face_anchor.json diverge de la référence du manifest (sha "
                    + Prefix(contractSha) + " vs référence " + Prefix(referencedSha)
                    + ") — re-synchroniser via --update-manifest.");
            }

            // Face defaults are read only after every refusal check has passed.
            contract.boucheEteinteParDefaut = LireBoucheEteinteParDefaut(root);
            // Les défauts de visage jugés par le contrat, lus une fois.
            contract.defauts = HermesDefautsDeVisage.Lire(root);
            return contract;
        }

        /// <summary>The BOUCHE ÉTEINTE default from a parsed contract:
        /// face_defaults.mouth == "off". Absent, "on", or any other value ⇒ false —
        /// the reader never invents the off-default for a contract that does not carry
        /// the key.</summary>
        public static bool LireBoucheEteinteParDefaut(JObject root)
        {
            JObject defaults = root != null ? root["face_defaults"] as JObject : null;
            JValue mouth = defaults != null ? defaults["mouth"] as JValue : null;
            // Only the exact string "off" counts. "OFF", a boolean false, or a number all give
            // false.
            return mouth != null && mouth.Type == JTokenType.String
                && string.Equals((string)mouth, "off", StringComparison.Ordinal);
        }

        /// <summary>Versions accepted by this reader, as a printable list for
        /// refusal messages (e.g. "2, 3, 4, 5").</summary>
        public static string SupportedAnchorVersionsText()
        {
            List<string> versions = new List<string>();
            // The loop runs from 1 to one past the highest constant (1..11) so unaccepted
            // neighbours are probed too; today it prints "2, 3, 4, 5, 6, 7, 8, 9, 10". A new
            // version constant above 11 would be missing from this text unless the upper bound
            // moves with it.
            for (int v = 1; v <= IntegralCrownAnchorVersion + 1; v++)
            {
                if (IsSupportedAnchorVersion(v)) versions.Add(v.ToString());
            }
            return string.Join(", ", versions.ToArray());
        }

        /// <summary>The head measure of a parsed contract document: the "head" block,
        /// validated by the same doctrine as the face zone. False with a named reason
        /// when the block is absent, not ok, or its top/x planes are invalid.</summary>
        public static bool TryReadHeadMeasure(JObject head, out float top, out float xLo, out float xHi, out string reason)
        {
            top = float.NaN;
            xLo = float.NaN;
            xHi = float.NaN;
            reason = null;
            if (head == null)
            {
                reason = "bloc head absent";
                return false;
            }
            string status = ReadOptionalString(head, "status");
            if (!string.Equals(status, "ok", StringComparison.Ordinal))
            {
                string why = ReadOptionalString(head, "reason");
                reason = "head.status=" + (status ?? "(absent ou non textuel)")
                    + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")");
                return false;
            }
            float t, lo, hi;
            if (!TryReadFloat01(head, "top", out t) || !TryReadFloat01(head, "x_lo", out lo) || !TryReadFloat01(head, "x_hi", out hi))
            {
                reason = "head.top/x_lo/x_hi absents ou non numériques dans [0;1]";
                return false;
            }
            // top is already in [0;1]; this also refuses 0 and anything at or below 1e-6.
            if (t <= 1e-6f) { reason = "head.top " + F(t) + " non strictement positif"; return false; }
            if (!(lo < hi)) { reason = "ordre head.x_lo<x_hi violé (" + F(lo) + ";" + F(hi) + ")"; return false; }
            float span = hi - lo;
            // For example, x_lo 0.40 and x_hi 0.44 give a span of 0.04, under the 0.05 floor, so
            // it is refused.
            if (span < HeadWidthMin - 1e-6f) { reason = "largeur de tête " + F(span) + " sous le plancher " + F(HeadWidthMin); return false; }
            top = t;
            xLo = lo;
            xHi = hi;
            return true;
        }

        /// <summary>The face-zone x-extent of a parsed contract document: a target
        /// carrying x_lo/x_center/x_hi (any invalid piece leaves the zone unread, never
        /// reconstructed).</summary>
        public static bool TryReadFaceWidth(JObject target, out float xLo, out float xCenter, out float xHi, out string reason)
        {
            xLo = float.NaN;
            xCenter = float.NaN;
            xHi = float.NaN;
            reason = null;
            if (target == null)
            {
                reason = "target absente";
                return false;
            }
            float lo, c, hi;
            // Reading stops at the first failing key, and the reason does not name which one
            // failed.
            if (!TryReadFloat01(target, "x_lo", out lo) || !TryReadFloat01(target, "x_center", out c) || !TryReadFloat01(target, "x_hi", out hi))
            {
                reason = "x_* absents ou non numériques dans [0;1]";
                return false;
            }
            // The centre must lie strictly inside the extent, unlike the depth centre, which may
            // sit on an edge.
            if (!(lo < c && c < hi))
            {
                reason = "ordre x_lo<x_center<x_hi violé (" + F(lo) + ";" + F(c) + ";" + F(hi) + ")";
                return false;
            }
            float width = hi - lo;
            // For example, x_lo 0.05 and x_hi 1.0 give a width of 0.95, above 0.9, so it is
            // refused. The 1e-6 slack works as in the band check.
            if (width < FaceWidthMin - 1e-6f || width > FaceWidthMax + 1e-6f)
            {
                reason = "largeur de zone " + F(width) + " hors [" + F(FaceWidthMin) + " ; " + F(FaceWidthMax) + "]";
                return false;
            }
            xLo = lo;
            xCenter = c;
            xHi = hi;
            return true;
        }

        /// <summary>Single-line report of the consumed contract for worker/stream logs —
        /// y band, confidence, anchor_version, sha prefixes and the x-extent state.</summary>
        public string ReportLine()
        {
            if (hasFaceWidth)
            {
                return "y_center " + F(yCenter) + ", bande [" + F(yLo) + ";" + F(yHi) + "]"
                    + ", confiance " + F(confidence) + ", anchor_version " + anchorVersion
                    + ", glb_sha " + GlbShaPrefix + ", contrat_sha " + Prefix(contractSha256)
                    + ", zone x [" + F(xLo) + ";" + F(xHi) + "] centre " + F(xCenter)
                    + " (largeur " + F(FaceWidth) + " de la figure)";
            }
            string widthState = faceWidthIgnoredReason != null
                ? ", largeur IGNORÉE (" + faceWidthIgnoredReason + ") — rayon facial par silhouette"
                : "";
            return "y_center " + F(yCenter) + ", bande [" + F(yLo) + ";" + F(yHi) + "]"
                + ", confiance " + F(confidence) + ", anchor_version " + anchorVersion
                + ", glb_sha " + GlbShaPrefix + ", contrat_sha " + Prefix(contractSha256)
                + widthState;
        }

        static string Sha256Hex(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                // 32 hash bytes become 64 lower-case hex characters.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Gives the first 12 characters, or "(absent)" for null or empty, so refusal messages
        /// always print something.
        /// </summary>
        static string Prefix(string sha)
            => string.IsNullOrEmpty(sha) ? "(absent)" : (sha.Length <= 12 ? sha : sha.Substring(0, 12));

        static int ReadInt(JObject obj, string key)
        {
            int value;
            if (!TryReadInt(obj[key], out value))
            {
                throw new InvalidOperationException("FaceAnchor : champ entier '" + key + "' absent ou invalide.");
            }
            return value;
        }

        static bool TryReadInt(JToken token, out int value)
        {
            value = 0;
            return token != null && token.Type == JTokenType.Integer
                && int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>The head.depth certificate of a parsed head block: the judged
        /// frontal depth centre. False with a named reason when the block carries no
        /// depth certificate, the certificate is not ok, or a piece is invalid. Never
        /// reconstructed.</summary>
        public static bool TryReadHeadDepth(JObject head, out float zCenter, out string reason)
        {
            zCenter = float.NaN;
            reason = null;
            if (head == null) { reason = "bloc head absent (donc head.depth aussi)"; return false; }
            JObject depth = head["depth"] as JObject;
            if (depth == null) { reason = "sous-bloc head.depth absent"; return false; }
            string status = ReadOptionalString(depth, "status");
            if (!string.Equals(status, "ok", StringComparison.Ordinal))
            {
                string why = ReadOptionalString(depth, "reason");
                reason = "head.depth.status=" + (status ?? "(absent ou non textuel)")
                    + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")");
                return false;
            }
            float c, lo, hi;
            if (!TryReadFloat01(depth, "z_center", out c) || !TryReadFloat01(depth, "z_lo", out lo) || !TryReadFloat01(depth, "z_hi", out hi))
            {
                reason = "head.depth.z_center/z_lo/z_hi absents ou non numériques dans [0;1]";
                return false;
            }
            if (!(lo < hi)) { reason = "ordre head.depth.z_lo<z_hi violé (" + F(lo) + ";" + F(hi) + ")"; return false; }
            // The centre may lie on either edge, or up to 1e-6 beyond it, to absorb float
            // rounding.
            if (c < lo - 1e-6f || c > hi + 1e-6f) { reason = "head.depth.z_center " + F(c) + " hors de son empreinte [" + F(lo) + ";" + F(hi) + "]"; return false; }
            float span = hi - lo;
            // For example, z_lo 0.50 and z_hi 0.53 give a depth span of 0.03, under the 0.05
            // floor, so it is refused.
            if (span < HeadDepthMin - 1e-6f) { reason = "profondeur de tête " + F(span) + " sous le plancher " + F(HeadDepthMin); return false; }
            zCenter = c;
            return true;
        }

        static bool TryReadFloat01(JObject obj, string key, out float value)
        {
            value = float.NaN;
            JToken token = obj[key];
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) return false;
            float parsed;
            // An unconvertible token returns false instead of throwing. A huge JSON number such as
            // 1e300 becomes float infinity here, and the range test below rejects it.
            try { parsed = (float)(float)token; } catch (Exception) { return false; }
            // NaN must be tested on its own: every comparison with NaN is false, so it would pass
            // the [0;1] range test.
            if (float.IsNaN(parsed) || parsed < 0f || parsed > 1f) return false;
            value = parsed;
            return true;
        }

        /// <summary>
        /// Returns null for a null object, an absent key, or a non-string value, and never throws.
        /// This is why head and provenance lookups can pass a possibly-null block.
        /// </summary>
        static string ReadOptionalString(JObject obj, string key)
        {
            JToken token = obj != null ? obj[key] : null;
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        static string ReadString(JObject obj, string key)
        {
            JToken token = obj[key];
            // Absent and JSON null both give null. Any other non-string type throws instead of
            // being coerced.
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type != JTokenType.String)
            {
                throw new InvalidOperationException("FaceAnchor : champ texte '" + key + "' invalide.");
            }
            return (string)token;
        }

        static float ReadFloat01(JObject obj, string key)
        {
            JToken token = obj[key];
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer))
            {
                throw new InvalidOperationException("FaceAnchor : champ numérique '" + key + "' absent ou invalide.");
            }
            float value = (float)(float)token;
            // Same NaN rule as TryReadFloat01. Here a bad value throws instead of returning false.
            if (value < 0f || value > 1f || float.IsNaN(value))
            {
                throw new InvalidOperationException(
                    "FaceAnchor : champ '" + key + "' hors [0;1] : " + F(value));
            }
            return value;
        }

        /// <summary>
        /// Uses the invariant culture and at most three decimals, so 0.4567 prints as "0.457"
        /// whatever the machine locale.
        /// </summary>
        static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// A struct, so entries taken from exclusions are copies, and editing one does not change
        /// the list.
        /// </summary>
        public struct Exclusion
        {
            public string kind;
            public float yLo;
            public float yHi;
            public bool frontal;
        }
    }
}
