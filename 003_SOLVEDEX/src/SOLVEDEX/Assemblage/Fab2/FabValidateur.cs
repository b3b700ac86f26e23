/*
 * Checks a binary asset file stage by stage and returns its decoded content as a FabFichierLu, or
 * throws FabRefus with the code of the first stage that fails. Valider checks its arguments and
 * hands the bytes to a single-use Validation object. Its Executer runs each stage through Etape,
 * which turns any unexpected exception into a refusal carrying that stage's code. The stages share
 * state and must run in order: the header fills h, the section table fills parSorte, the structure
 * decode fills st, and the graph, component, reference, material, mesh, texture and profile stages
 * then read those fields. Lecteur is a bounds-checked little-endian cursor over one section, used
 * by every decoder. The FabContrats object supplies the outside tables that decoded values are
 * checked against: tags, component types, shaders, donor nodes and donor components, and external
 * objects.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>
    /// Holds only static members: the code tables, the entry points and the shared helpers that the
    /// nested Lecteur and Validation classes call.
    /// </summary>
    public static class FabValidateur
    {
        /// <summary>
        /// Hard cap on file size, equal to 2^28 bytes; Plafond applies it even when the caller
        /// allows more.
        /// </summary>
        public const long MaxStructurel = 268435456L;      // 256 MiB
        /// <summary>
        /// Cap in bytes (512 KiB) on each component's JSON payload, checked in Composants before
        /// the payload is parsed.
        /// </summary>
        public const int ChargeMaximaleDUnComposant = 524288;
        /// <summary>
        /// Sentinel for "no origin" and "no payload". The decoders require it to appear exactly
        /// when the matching origin kind or mode is 0.
        /// </summary>
        public const uint Aucun = 0xFFFFFFFFu;

        // ---- tables codifiées ------------------------------------------------

        private static readonly byte[] Magie = new byte[] { 66, 66, 66, 70, 65, 66, 48, 50 };   // "BBBFAB02"

        /// <summary>
        /// Maps the factory algorithm code in header byte 21 to its name. Body files must use code
        /// 1 or 2, equal to their package format version. Pieces must use code 3. Identite compares
        /// the name with the descriptor.
        /// </summary>
        private static readonly Dictionary<int, string> Algos = new Dictionary<int, string>
        {
            { 1, "hermes-character-package-v1" }, { 2, "hermes-character-package-v2" }, { 3, "solvedex-directory-v1" },
        };
        /// <summary>
        /// Maps header byte 18. The header requires this code to equal the GPU code, so platform 1
        /// always pairs with bc7 and platform 2 with astc. The name selects the texture policy in
        /// ControlerTextures.
        /// </summary>
        private static readonly Dictionary<int, string> Plateformes = new Dictionary<int, string> { { 1, "windows" }, { 2, "android" } };
        /// <summary>
        /// Maps header byte 19. Identite compares the name with the descriptor's GPU format.
        /// </summary>
        private static readonly Dictionary<int, string> Gpus = new Dictionary<int, string> { { 1, "bc7" }, { 2, "astc" } };
        /// <summary>
        /// Maps header byte 16, which must also equal the sort byte. The resulting name, "body" or
        /// "piece", chooses the profile-specific branches in every later stage.
        /// </summary>
        private static readonly Dictionary<int, string> Profils = new Dictionary<int, string> { { 1, "body" }, { 2, "piece" } };

        // code de format de texture -> (nom du format, bloc_x, bloc_y)
        private static readonly Dictionary<int, (string, int, int)> Formats = new Dictionary<int, (string, int, int)>
        {
            { 1, ("bc7", 4, 4) }, { 2, ("astc4x4", 4, 4) }, { 3, ("astc5x5", 5, 5) },
        };
        /// <summary>
        /// Maps the texture usage code. The name indexes the platform texture policy and is
        /// compared with the shader property's usage.
        /// </summary>
        private static readonly Dictionary<int, string> Usages = new Dictionary<int, string>
        {
            { 1, "color" }, { 2, "normal" }, { 3, "mask" },
        };
        /// <summary>
        /// Maps part roles. Profil requires slot 3 to have exactly "left" then "right", and every
        /// other slot a single "single" part.
        /// </summary>
        private static readonly Dictionary<int, string> Roles = new Dictionary<int, string>
        {
            { 1, "single" }, { 2, "left" }, { 3, "right" },
        };
        /// <summary>
        /// Maps a slot code to its slot name (Item1) and piece type name (Item2). Profil reads
        /// Item1 through the block's Slot and Item2 through its PieceType, which must hold the same
        /// code.
        /// </summary>
        private static readonly Dictionary<int, (string, string)> Slots = new Dictionary<int, (string, string)>
        {
            { 1, ("hats", "hat") }, { 2, ("glasses", "glasses") }, { 3, ("shoes", "boots") },
        };
        /// <summary>
        /// Maps the piece's shape code. The name must match the "forme" field of the piece_info
        /// payload and of the descriptor's mount.
        /// </summary>
        private static readonly Dictionary<int, string> Formes = new Dictionary<int, string>
        {
            { 1, "standard" }, { 2, "monocle" }, { 3, "sandale" },
        };

        // Grammaire des références écrites dans les charges des composants.
        private static readonly Regex RefJson = new Regex(
            @"\A(go:(0|[1-9][0-9]{0,6})|c:(0|[1-9][0-9]{0,6}):(0|[1-9][0-9]{0,6})|mesh:(0|[1-9][0-9]{0,6})"
            + @"|mat:(0|[1-9][0-9]{0,6})|tex:(0|[1-9][0-9]{0,6})|ext:(0|[1-9][0-9]{0,6}))\z", RegexOptions.CultureInvariant);

        // ---- arithmétique et lecture brute -----------------------------------

        public static long Plafond(long? maxOctets)
        {
            // Example: null gives 268435456; 1000 gives 1000; 10^9 is clamped to 268435456. A
            // negative allowance makes every file fail the size stage.
            return maxOctets == null ? MaxStructurel : Math.Min((long)maxOctets, MaxStructurel);
        }

        public static FabFichierLu Valider(byte[] d, FabAttendu attendu, long? maxOctets, FabContrats contrats, string abi = null)
        {
            if (d == null) throw new ArgumentNullException("d");
            // The whole array is treated as the file.
            return Valider(d, d.Length, attendu, maxOctets, contrats, abi);
        }

        /// <summary>
        /// longueur lets the caller pass a buffer larger than the file. Only the first longueur
        /// bytes count for the size, the digest and all offsets, because the header and table
        /// checks compare everything against that length.
        /// </summary>
        public static FabFichierLu Valider(byte[] d, int longueur, FabAttendu attendu, long? maxOctets, FabContrats contrats, string abi = null)
        {
            if (d == null) throw new ArgumentNullException("d");
            if (longueur < 0 || longueur > d.Length) throw new ArgumentOutOfRangeException("longueur");
            if (contrats == null) throw new ArgumentNullException("contrats");
            // A null or empty abi falls back to the contract's expected ABI. A fresh Validation is
            // built for each call because its fields carry state from one stage to the next.
            return new Validation(d, longueur, attendu, maxOctets, contrats,
                string.IsNullOrEmpty(abi) ? contrats.AbiAttendue : abi).Executer();
        }

        internal static void Exiger(bool condition, string code, string garde, string detail = "")
        {
            // Example: Exiger(false, "x", "g", "d") throws FabRefus("x", "g : d"). With an empty
            // detail, the message is just the guard name.
            if (!condition) throw new FabRefus(code, garde + (string.IsNullOrEmpty(detail) ? "" : " : " + detail));
        }

        // Nom de la classe d'exception que Python aurait relevée.
        internal static string NomPython(Exception e)
        {
            // Maps common .NET exceptions to the names KeyError, IndexError, and so on, for
            // Etape's refusal text. ArgumentOutOfRangeException, which a span constructor throws
            // for a bad range, reports as IndexError.
            if (e is KeyNotFoundException) return "KeyError";
            if (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException) return "IndexError";
            if (e is OverflowException) return "OverflowError";
            if (e is FormatException) return "ValueError";
            if (e is InvalidCastException || e is NullReferenceException || e is InvalidOperationException) return "TypeError";
            if (e is DivideByZeroException) return "ZeroDivisionError";
            if (e is OutOfMemoryException) return "MemoryError";
            // Any exception not matched above reports its own .NET class name, for example
            // ArgumentException.
            return e.GetType().Name;
        }

        /// <summary>
        /// Rounds up to the next multiple of 16: 37 becomes 37 + 11 = 48, and 48 stays 48. Overflow
        /// throws OverflowException, which Etape reports as OverflowError.
        /// </summary>
        private static long A16(long n) { return checked(n + ((16 - (n & 15)) & 15)); }

        /// <summary>
        /// Counts the bits needed to write x: 0 gives 0, 1 gives 1, 1000 gives 10 and 1024 gives
        /// 11. DecoderTexture uses it as the length of a full mip chain.
        /// </summary>
        private static int LongueurEnBits(uint x)
        {
            int n = 0;
            while (x != 0) { n += 1; x >>= 1; }
            return n;
        }

        /// <summary>
        /// A cursor over the window [debut, debut + Longueur) of the shared file array. P is the
        /// position relative to debut, and every read advances it through Prendre, so no read can
        /// leave the section.
        /// </summary>
        private sealed class Lecteur
        {
            private readonly byte[] d;
            private readonly int debut;
            public readonly int Longueur;
            /// <summary>
            /// The refusal code used by every check this cursor makes, so a fault in a mesh section
            /// reports fab_mesh_invalid, for example.
            /// </summary>
            public readonly string Code;
            /// <summary>
            /// Relative position, kept public so decoders can compute expected block sizes from it
            /// and so the weight loop can skip records.
            /// </summary>
            public int P;

            public Lecteur(byte[] d, int debut, int longueur, string code)
            {
                this.d = d;
                this.debut = debut;
                Longueur = longueur;
                Code = code;
            }

            /// <summary>
            /// Reserves n bytes and returns their absolute offset in the shared array. The bound is
            /// checked in long arithmetic, so P + n cannot wrap. Prendre(0) returns the current
            /// absolute offset without moving, which the decoders use to mark where a block starts.
            /// </summary>
            public int Prendre(long n)
            {
                Exiger(n >= 0 && P + n <= Longueur, Code, "lecture_hors_section");
                int a = debut + P;
                P += (int)n;
                return a;
            }

            /// <summary>
            /// All multi-byte reads are little-endian. The span built over the reserved bytes
            /// cannot reach past them.
            /// </summary>
            public byte U8() { return d[Prendre(1)]; }
            public ushort U16() { return BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(d, Prendre(2), 2)); }
            public uint U32() { return BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(d, Prendre(4), 4)); }
            public int I32() { return BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(d, Prendre(4), 4)); }
            public long I64() { return BinaryPrimitives.ReadInt64LittleEndian(new ReadOnlySpan<byte>(d, Prendre(8), 8)); }

            // Un flottant dont l'exposant est tout à un (infini ou NaN) est refusé.
            public float F32()
            {
                int b = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(d, Prendre(4), 4));
                // Checks the eight exponent bits (23 to 30). For example, 0x7F800000, positive
                // infinity, has exponent 0xFF and is refused. Zeros and subnormals pass.
                Exiger(((b >> 23) & 0xFF) != 0xFF, Code, "flottant_non_fini");
                return BitConverter.Int32BitsToSingle(b);
            }

            public float[] Fs(int n)
            {
                // Reads n consecutive floats, each checked for finiteness by F32.
                var a = new float[n];
                for (int i = 0; i < n; i++) a[i] = F32();
                return a;
            }

            // Vérifie les flottants d'un bloc et rend l'offset absolu de son début.
            public int VerifierLesFlottants(int n)
            {
                // Reads the n floats only to check them and discards the values. The caller keeps
                // the returned start offset so the floats can be read later from the shared array
                // through the mesh view.
                int a = Prendre(0);
                for (int i = 0; i < n; i++) F32();
                return a;
            }

            public bool Booleen()
            {
                byte b = U8();
                // Only 0 and 1 are accepted; a byte of 2 is refused with "booleen".
                Exiger(b == 0 || b == 1, Code, "booleen");
                return b == 1;
            }

            public string Nom()
            {
                // The length is a u32 prefix of at most 128. A length of 0 yields the empty
                // string.
                uint n = U32();
                Exiger(n <= 128, Code, "nom_long");
                int a = Prendre(n);
                var caracteres = new char[n];
                bool ascii = true;
                for (int i = 0; i < n; i++)
                {
                    byte b = d[a + i];
                    // Each byte must be printable ASCII (32 to 126). It is copied straight into a
                    // char, so the string has one character per byte.
                    if (b < 32 || b > 126) ascii = false;
                    caracteres[i] = (char)b;
                }
                Exiger(ascii, Code, "nom_ascii");
                return new string(caracteres);
            }

            public FabRef Ref()
            {
                // A reference is three u32 values: a kind, a first index and a second index.
                uint k = U32(), a = U32(), b = U32();
                // Kind must be 0 to 6. Only kind 2 may carry a nonzero second index. Kind 0 is the
                // null reference and must have a first index of 0.
                Exiger(k <= 6, Code, "ref_sorte");
                Exiger(k == 2 || b == 0, Code, "ref_b");
                Exiger(k != 0 || a == 0, Code, "ref_nulle");
                return new FabRef(k, a, b);
            }

            public void Zero(int n)
            {
                // Reserved bytes must all be zero.
                int a = Prendre(n);
                bool nul = true;
                for (int i = 0; i < n; i++) if (d[a + i] != 0) nul = false;
                Exiger(nul, Code, "reserve_non_nul");
            }

            public void Aligner()
            {
                // Pads up to the next multiple of 16 relative to the section start. For example, P
                // = 37 gives 11 padding bytes, and P = 48 gives none. Because the table stage puts
                // every section at a multiple of 16, relative alignment here is also absolute
                // alignment.
                int n = 16 - (P & 15) & 15;
                int a = Prendre(n);
                bool nul = true;
                for (int i = 0; i < n; i++) if (d[a + i] != 0) nul = false;
                Exiger(nul, Code, "bourrage_interne");
            }

            /// <summary>
            /// Requires the section to be consumed exactly; any trailing byte is refused.
            /// </summary>
            public void Fin() { Exiger(P == Longueur, Code, "octets_en_trop"); }

            public uint Borne(uint n, uint maximum)
            {
                // Returns n unchanged after the cap check, so it can wrap a count as it is read.
                Exiger(n <= maximum, Code, "bornes");
                return n;
            }

            /// <summary>
            /// The whole shared array, not a slice. Offsets returned by Prendre index it directly.
            /// </summary>
            public byte[] Octets { get { return d; } }

            public byte[] Copie(int offsetAbsolu, int n)
            {
                var o = new byte[n];
                // offsetAbsolu is an offset into the whole array, not relative to the section.
                Buffer.BlockCopy(d, offsetAbsolu, o, 0, n);
                return o;
            }
        }

        // ---- validation ------------------------------------------------------

        private sealed class Validation
        {
            private readonly byte[] d;
            /// <summary>
            /// The logical file length. Bytes of d beyond it are never read as part of the file.
            /// </summary>
            private readonly int octetsDuFichier;
            private readonly FabAttendu attendu;
            private readonly long? maxOctets;
            private readonly FabContrats K;
            private readonly string abi;

            /// <summary>
            /// The result object. Stages add to it in order, and it is returned only after every
            /// stage has passed.
            /// </summary>
            private readonly FabFichierLu f = new FabFichierLu();
            private FabEntete h;
            private string profil;
            private string plateforme;
            private FabStructure st;
            /// <summary>
            /// Reference strings found in component payloads. Composants fills it, and References
            /// uses it to seed its set of used references, so an object referenced only from JSON
            /// does not count as orphaned.
            /// </summary>
            private List<string> refsJson;

            /// <summary>
            /// Table entries grouped by section kind, indexes 1 to 4; slot 0 is unused. Kind 1 is
            /// the structure, 2 meshes, 3 textures and 4 component payloads, as the count check
            /// after the structure decode shows.
            /// </summary>
            private readonly List<FabEntreeDeTable>[] parSorte = new List<FabEntreeDeTable>[5];

            public Validation(byte[] d, int longueur, FabAttendu attendu, long? maxOctets, FabContrats contrats, string abi)
            {
                this.d = d; octetsDuFichier = longueur; this.attendu = attendu;
                this.maxOctets = maxOctets; K = contrats; this.abi = abi;
            }

            private static void Etape(string code, Action action)
            {
                // A FabRefus passes through with its own code. Any other exception becomes a
                // refusal with this stage's code. For example, a KeyNotFoundException in the mesh
                // stage becomes fab_mesh_invalid with "exception : KeyError".
                try { action(); }
                catch (FabRefus) { throw; }
                catch (Exception e) { throw new FabRefus(code, "exception : " + NomPython(e)); }
            }

            /// <summary>
            /// Stage order matters. Each stage relies on facts proved by earlier ones, such as
            /// table bounds before the section hashes and the structure before the graph.
            /// </summary>
            public FabFichierLu Executer()
            {
                Etape("fab_size_invalid", () =>
                {
                    // The size cap is checked first. When the descriptor gives a byte count, the
                    // length must equal it exactly.
                    Exiger(octetsDuFichier <= Plafond(maxOctets), "fab_size_invalid", "plafond");
                    if (attendu != null && attendu.Bytes != null) Exiger((long)octetsDuFichier == (long)attendu.Bytes, "fab_size_invalid", "taille_du_descripteur");
                });
                Etape("fab_digest_mismatch", () =>
                {
                    // The digest covers only the first octetsDuFichier bytes. It is compared with
                    // the descriptor as an ordinal string, so both must use the same textual form.
                    if (attendu != null && attendu.Sha256 != null) Exiger(FabCj1.Sha256Hex(d, 0, octetsDuFichier) == attendu.Sha256, "fab_digest_mismatch", "empreinte_du_descripteur");
                });
                Etape("fab_magic_invalid", () =>
                {
                    // Files shorter than 8 bytes fail here.
                    bool magie = octetsDuFichier >= 8;
                    for (int i = 0; magie && i < 8; i++) magie = d[i] == Magie[i];
                    Exiger(magie, "fab_magic_invalid", "magie");
                });
                Etape("fab_version_unsupported", () =>
                {
                    // Format 2.0 is the only version accepted. Files with fewer than 12 bytes skip
                    // this check and are refused by the header's 256-byte minimum.
                    if (octetsDuFichier >= 12)
                    {
                        ushort major = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(d, 8, 2));
                        ushort minor = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(d, 10, 2));
                        Exiger(major == 2 && minor == 0, "fab_version_unsupported", "version");
                    }
                });
                Etape("fab_header_invalid", Entete);
                // Compares the header's ABI hash with the argument, or with the contract default
                // when the argument is empty.
                Etape("fab_abi_mismatch", () => Exiger(h.RuntimeAbiSha256 == abi, "fab_abi_mismatch", "abi"));
                // These lookups run outside Etape, but the header stage has already required both
                // codes to be in their tables.
                plateforme = Plateformes[h.Plateforme];
                profil = Profils[h.Profil];
                Etape("fab_identity_mismatch", Identite);
                byte[] table = null;
                Etape("fab_table_hash_mismatch", () =>
                {
                    // The header stage has bounded SectionCount and checked that 256 + 64 × count
                    // fits in the file, so this copy stays in range. For example, 3 sections copy
                    // 192 bytes starting at offset 256. The hash is taken over the raw table
                    // bytes.
                    table = new byte[64 * (int)h.SectionCount];
                    Buffer.BlockCopy(d, 256, table, 0, table.Length);
                    Exiger(FabCj1.Sha256Hex(table) == h.SectionTableSha256, "fab_table_hash_mismatch", "empreinte_de_table");
                });
                Etape("fab_table_invalid", () => Table(table));
                Etape("fab_section_hash_mismatch", () =>
                {
                    // Each section's bounds were checked by the table stage. The detail names the
                    // kind of the first section whose hash differs.
                    foreach (var e in f.Entrees) Exiger(FabCj1.Sha256Hex(d, (int)e.Offset, (int)e.Bytes) == e.Sha256, "fab_section_hash_mismatch", "empreinte_de_section", e.Kind.ToString(CultureInfo.InvariantCulture));
                });
                Etape("fab_structure_invalid", () =>
                {
                    // The table stage guarantees exactly one structure section.
                    var e = parSorte[1][0];
                    st = DecoderStructure(new Lecteur(d, (int)e.Offset, (int)e.Bytes, "fab_structure_invalid"));
                    // The structure's own counts must match the number of mesh, texture and
                    // payload sections in the table.
                    Exiger(st.MeshCount == parSorte[2].Count && st.TextureCount == parSorte[3].Count && st.PayloadCount == parSorte[4].Count, "fab_structure_invalid", "comptes_de_la_table");
                });
                // Published before the graph stage, which reads and extends st.TypesDuDonneur.
                f.Structure = st;
                Etape("fab_graph_invalid", Graphe);
                Etape("fab_component_invalid", () =>
                {
                    foreach (var e in parSorte[4])
                    {
                        // Payload sections are copied in ordinal order, so Charges[i] is payload
                        // i. Composants indexes them by the component's payload number and checks
                        // that every one is used.
                        var c = new byte[(int)e.Bytes];
                        Buffer.BlockCopy(d, (int)e.Offset, c, 0, c.Length);
                        f.Charges.Add(c);
                    }
                    Composants();
                });
                Etape("fab_reference_invalid", References);
                Etape("fab_material_invalid", Materiaux);
                Etape("fab_mesh_invalid", () =>
                {
                    // Meshes are decoded in ordinal order, so Maillages[i] is the mesh that kind 3
                    // references index. ControlerMaillages runs only after every mesh is decoded
                    // because it reads them through component references.
                    foreach (var e in parSorte[2]) f.Maillages.Add(DecoderMaillage(new Lecteur(d, (int)e.Offset, (int)e.Bytes, "fab_mesh_invalid")));
                    ControlerMaillages();
                });
                Etape("fab_texture_invalid", () =>
                {
                    // Textures are decoded in ordinal order, which matches the index that kind 5
                    // references use in ControlerTextures.
                    foreach (var e in parSorte[3]) f.Textures.Add(DecoderTexture(new Lecteur(d, (int)e.Offset, (int)e.Bytes, "fab_texture_invalid")));
                    ControlerTextures();
                });
                // Runs last because it reads parsed payloads and the decoded structure.
                Etape("fab_profile_invalid", Profil);
                return f;
            }

            // ---- l'en-tête

            private static string HexDe(byte[] d, int o) { return FabCj1.Hex(d, o, 32); }

            private void Entete()
            {
                // Every header field is read from a fixed offset within the first 256 bytes.
                Exiger(octetsDuFichier >= 256, "fab_header_invalid", "entete_tronque");
                var t = new ReadOnlySpan<byte>(d, 0, 256);
                h = new FabEntete
                {
                    FormatMajor = BinaryPrimitives.ReadUInt16LittleEndian(t.Slice(8)),
                    FormatMinor = BinaryPrimitives.ReadUInt16LittleEndian(t.Slice(10)),
                    HeaderBytes = BinaryPrimitives.ReadUInt32LittleEndian(t.Slice(12)),
                    Profil = d[16], Sorte = d[17], Plateforme = d[18], FormatGpu = d[19],
                    PackageFormatVersion = d[20], FactoryAlgorithm = d[21],
                    ContentVersion = BinaryPrimitives.ReadUInt32LittleEndian(t.Slice(24)),
                    Flags = BinaryPrimitives.ReadUInt32LittleEndian(t.Slice(28)),
                    SectionCount = BinaryPrimitives.ReadUInt32LittleEndian(t.Slice(68)),
                    SectionTableOffset = BinaryPrimitives.ReadUInt64LittleEndian(t.Slice(72)),
                    FileBytes = BinaryPrimitives.ReadUInt64LittleEndian(t.Slice(80)),
                    SourceDistributionSha256 = HexDe(d, 96),
                    SourceFactorySha256 = HexDe(d, 128),
                    RecipeSha256 = HexDe(d, 160),
                    RuntimeAbiSha256 = HexDe(d, 192),
                    SectionTableSha256 = HexDe(d, 224),
                };
                // Reserved fields at offsets 22 (2 bytes) and 88 (8 bytes) must be zero.
                ushort reserved1 = BinaryPrimitives.ReadUInt16LittleEndian(t.Slice(22));
                ulong reserved6 = BinaryPrimitives.ReadUInt64LittleEndian(t.Slice(88));
                f.Entete = h;
                Exiger(h.HeaderBytes == 256 && h.Flags == 0 && reserved1 == 0 && reserved6 == 0, "fab_header_invalid", "champs_fixes");
                // Sort must be 1 or 2 and must equal the profile code, so sort 1 always means a
                // body and sort 2 a piece.
                Exiger(Profils.ContainsKey(h.Profil) && (h.Sorte == 1 || h.Sorte == 2)
                       && Plateformes.ContainsKey(h.Plateforme) && Gpus.ContainsKey(h.FormatGpu), "fab_header_invalid", "codes");
                Exiger(h.Profil == h.Sorte, "fab_header_invalid", "profil_et_sorte");
                // Platform and GPU codes must be equal, tying windows to bc7 and android to astc.
                Exiger(h.Plateforme == h.FormatGpu, "fab_header_invalid", "plateforme_et_gpu");
                Exiger(Algos.ContainsKey(h.FactoryAlgorithm) && (h.PackageFormatVersion == 1 || h.PackageFormatVersion == 2), "fab_header_invalid", "algorithme");
                // A body's algorithm code equals its package format version (1 or 2). A piece
                // needs algorithm 3, package format 1, and identical factory and distribution
                // hashes.
                if (h.Sorte == 1)
                    Exiger(h.FactoryAlgorithm == h.PackageFormatVersion, "fab_header_invalid", "algorithme_du_corps");
                else
                    Exiger(h.FactoryAlgorithm == 3 && h.PackageFormatVersion == 1 && h.SourceFactorySha256 == h.SourceDistributionSha256, "fab_header_invalid", "algorithme_de_la_piece");
                bool idOk = true;
                // The 36 id bytes at offsets 32 to 67 must be printable ASCII before they are
                // turned into a string.
                for (int i = 32; i < 68; i++) if (d[i] < 32 || d[i] > 126) idOk = false;
                Exiger(idOk, "fab_header_invalid", "identifiant");
                var car = new char[36];
                for (int i = 0; i < 36; i++) car[i] = (char)d[32 + i];
                h.Id = new string(car);
                // `^(chr_|cos_)[0-9a-f]{32}$`.
                string prefixe = h.Sorte == 1 ? "chr_" : "cos_";
                bool motif = h.Id.StartsWith(prefixe, StringComparison.Ordinal);
                // After the 4-character prefix, all 32 characters must be lowercase hex. For
                // example, "chr_" followed by 32 of 0-9a-f is valid for a body, while an uppercase
                // "A" is refused.
                for (int i = 4; motif && i < 36; i++)
                    motif = (h.Id[i] >= '0' && h.Id[i] <= '9') || (h.Id[i] >= 'a' && h.Id[i] <= 'f');
                Exiger(motif, "fab_header_invalid", "identifiant");
                // The content version must be 1 to 2147483647, so it fits a signed 32-bit integer.
                Exiger(1 <= h.ContentVersion && h.ContentVersion <= 2147483647, "fab_header_invalid", "version_de_contenu");
                // The upper limit 353 equals 1 structure + 64 meshes + 32 textures + 256 payloads,
                // the largest counts the table stage allows. The table must start right after the
                // header.
                Exiger(2 <= h.SectionCount && h.SectionCount <= 353 && h.SectionTableOffset == 256, "fab_header_invalid", "table");
                Exiger((long)h.FileBytes == octetsDuFichier, "fab_header_invalid", "file_bytes");
                // Guarantees the table lies inside the file before the table-hash stage copies it.
                Exiger(256 + 64 * (long)h.SectionCount <= octetsDuFichier, "fab_header_invalid", "table_hors_fichier");
            }

            private void Identite()
            {
                // Without a descriptor there is nothing to compare.
                if (attendu == null) return;
                // Sort 1 must be described as "creature" and sort 2 as "cosmetic". Each group of
                // fields has its own guard name, so the refusal says which part differed.
                Exiger(h.Id == attendu.Id && (h.Sorte == 1 ? "creature" : "cosmetic") == attendu.Kind, "fab_identity_mismatch", "identite_id");
                Exiger((long)h.ContentVersion == attendu.ContentVersion, "fab_identity_mismatch", "identite_version");
                Exiger((long)h.PackageFormatVersion == attendu.PackageFormatVersion
                       && Algos[h.FactoryAlgorithm] == attendu.Algorithm
                       && h.SourceDistributionSha256 == attendu.DistributionSha256
                       && h.SourceFactorySha256 == attendu.FactorySha256, "fab_identity_mismatch", "identite_source");
                Exiger(h.RecipeSha256 == attendu.RecipeSha256, "fab_identity_mismatch", "identite_recette");
                Exiger(h.RuntimeAbiSha256 == attendu.RuntimeAbiSha256, "fab_identity_mismatch", "identite_abi");
                Exiger(plateforme == attendu.Platform && Gpus[h.FormatGpu] == attendu.GpuFormat, "fab_identity_mismatch", "identite_cible");
            }

            private bool Nuls(long de, long a)
            {
                // An empty range, where de is at least a, counts as all zero.
                for (long i = de; i < a; i++) if (d[i] != 0) return false;
                return true;
            }

            // ---- la table des sections

            private void Table(byte[] table)
            {
                int n = (int)h.SectionCount;
                for (int i = 0; i < n; i++)
                {
                    // Each 64-byte entry holds kind (u16), codec (u16), ordinal (u32), offset
                    // (u64) and byte count (u64), then a 32-byte hash at 24. Bytes 56 to 63 are
                    // reserved.
                    var e = new ReadOnlySpan<byte>(table, 64 * i, 64);
                    var entree = new FabEntreeDeTable
                    {
                        Kind = BinaryPrimitives.ReadUInt16LittleEndian(e),
                        Codec = BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(2)),
                        Ordinal = BinaryPrimitives.ReadUInt32LittleEndian(e.Slice(4)),
                        Offset = BinaryPrimitives.ReadUInt64LittleEndian(e.Slice(8)),
                        Bytes = BinaryPrimitives.ReadUInt64LittleEndian(e.Slice(16)),
                        Sha256 = FabCj1.Hex(table, 64 * i + 24, 32),
                    };
                    // The entry is recorded before its own checks run.
                    f.Entrees.Add(entree);
                    Exiger(BinaryPrimitives.ReadUInt64LittleEndian(e.Slice(56)) == 0, "fab_table_invalid", "reserve");
                    // Only kinds 1 to 4 with codec 0 and at least one byte are allowed.
                    Exiger(1 <= entree.Kind && entree.Kind <= 4, "fab_table_invalid", "sorte_inconnue");
                    Exiger(entree.Codec == 0, "fab_table_invalid", "codec");
                    Exiger(entree.Bytes >= 1, "fab_table_invalid", "section_vide");
                }
                // Trié strictement par (sorte, ordinal).
                bool trie = true;
                for (int i = 1; i < n; i++)
                {
                    FabEntreeDeTable p = f.Entrees[i - 1], q = f.Entrees[i];
                    // Strict ordering by (kind, ordinal) also rules out duplicate entries.
                    if (!(p.Kind < q.Kind || (p.Kind == q.Kind && p.Ordinal < q.Ordinal))) trie = false;
                }
                Exiger(trie, "fab_table_invalid", "ordre");
                for (int k = 1; k <= 4; k++)
                {
                    parSorte[k] = new List<FabEntreeDeTable>();
                    foreach (var e in f.Entrees) if (e.Kind == k) parSorte[k].Add(e);
                }
                for (int k = 1; k <= 4; k++)
                {
                    bool ordinaux = true;
                    // Within each kind, ordinals must run 0, 1, 2 and so on with no gap.
                    for (int i = 0; i < parSorte[k].Count; i++) if (parSorte[k][i].Ordinal != i) ordinaux = false;
                    Exiger(ordinaux, "fab_table_invalid", "ordinaux");
                }
                Exiger(parSorte[1].Count == 1, "fab_table_invalid", "une_structure");
                // At most 64 meshes, 32 textures and 256 payloads.
                Exiger(parSorte[2].Count <= 64 && parSorte[3].Count <= 32 && parSorte[4].Count <= 256, "fab_table_invalid", "bornes");
                // Sections must be packed in table order. The first starts right after the table,
                // and each later one starts at the 16-aligned end of the one before, with
                // zero-filled gaps. For example, with 2 sections the first starts at 384. If it is
                // 100 bytes long it ends at 484, so the next starts at 496 and bytes 484 to 495
                // must be zero.
                long fin = octetsDuFichier;
                long attenduOffset = 256 + 64L * n;
                long courant = attenduOffset;
                foreach (var e in f.Entrees)
                {
                    Exiger((long)e.Offset == attenduOffset, "fab_table_invalid", "offset");
                    // The unsigned comparison and subtraction keep a huge offset or length from
                    // wrapping past the file end.
                    Exiger(e.Offset <= (ulong)fin && e.Bytes <= (ulong)(fin - (long)e.Offset), "fab_table_invalid", "section_hors_fichier");
                    Exiger(Nuls(courant, (long)e.Offset), "fab_table_invalid", "bourrage");
                    // courant marks the true end of the section; attenduOffset is its aligned
                    // successor.
                    courant = checked((long)e.Offset + (long)e.Bytes);
                    attenduOffset = A16(courant);
                }
                // The file must end exactly at the aligned end of the last section, and the tail
                // padding must be zero.
                Exiger(attenduOffset == fin, "fab_table_invalid", "longueur_finale");
                Exiger(Nuls(courant, fin), "fab_table_invalid", "bourrage_final");
            }

            // ---- la STRUCTURE

            private FabComposant DecoderComposant(Lecteur r)
            {
                string code = r.Code;
                // Every component starts with type (u32), origin kind (u8) and enabled (u8), then
                // 2 zero bytes and the origin (u32).
                var c = new FabComposant { Type = r.U32(), OriginKind = r.U8(), Enabled = r.U8() };
                r.Zero(2);
                c.Origin = r.U32();
                // Enabled 2 is later required exactly for the types listed in
                // FabContrats.SansEnabled.
                Exiger(c.OriginKind <= 2 && c.Enabled <= 2, code, "codes_du_composant");
                // The origin must be Aucun exactly when the origin kind is 0.
                Exiger((c.OriginKind == 0) == (c.Origin == Aucun), code, "origine_du_composant");
                // Types 1 and 2 carry a renderer block. Type 1 also carries a mesh reference,
                // skinning data and bones. Type 3 carries only a mesh reference, 4 animator
                // fields, 5 a radius and two floats, and 6 a damping value. Type 0 has no body,
                // types 100 and up carry a payload number, and types 7 to 99 are refused.
                if (c.Type == 1)
                {
                    c.Rendu = Rendu(r);
                    c.Mesh = r.Ref();
                    c.Quality = r.U8();
                    c.UpdateWhenOffscreen = r.Booleen();
                    c.SkinnedMotionVectors = r.Booleen();
                    r.Zero(1);
                    c.RootBone = r.Ref();
                    // At most 256 bones per skinned renderer.
                    uint os = r.Borne(r.U32(), 256);
                    c.Bones = new List<FabRef>((int)os);
                    for (int i = 0; i < os; i++) c.Bones.Add(r.Ref());
                    c.LocalBounds = r.Fs(6);
                    // Quality must be 0 to 3. The bounds' last three floats, the extents, must not
                    // be negative.
                    Exiger(c.Quality <= 3 && Math.Min(Math.Min(c.LocalBounds[3], c.LocalBounds[4]), c.LocalBounds[5]) >= 0, code, "peau_du_renderer");
                }
                else if (c.Type == 2) c.Rendu = Rendu(r);
                else if (c.Type == 3) c.Mesh = r.Ref();
                else if (c.Type == 4)
                {
                    c.Controller = r.Ref();
                    c.Avatar = r.Ref();
                    c.Culling = r.U8();
                    c.Update = r.U8();
                    c.Flags = r.U8();
                    r.Zero(1);
                    c.Speed = r.F32();
                    c.FeetPivot = r.F32();
                    Exiger(c.Culling <= 2 && c.Update <= 2, code, "animateur_enums");
                    // The top bit of the animator flags must be clear.
                    Exiger((c.Flags & 128) == 0, code, "animateur_drapeaux");
                    // The feet pivot must lie in [0, 1].
                    Exiger(0 <= c.FeetPivot && c.FeetPivot <= 1, code, "pied_pivot");
                }
                else if (c.Type == 5)
                {
                    c.Radius = r.F32();
                    c.Offset = r.Fs(2);
                    Exiger(c.Radius > 0, code, "rayon");
                }
                else if (c.Type == 6)
                {
                    c.LinearDamping = r.F32();
                    Exiger(c.LinearDamping >= 0, code, "amortissement");
                }
                else if (c.Type >= 100)
                {
                    // Mode must be 0 to 3. The payload number must be Aucun exactly when the mode
                    // is 0. Composants later checks that the mode fits the component's origin.
                    c.Mode = r.U8();
                    r.Zero(3);
                    c.Payload = r.U32();
                    Exiger(c.Mode <= 3, code, "mode");
                    Exiger((c.Mode == 0) == (c.Payload == Aucun), code, "charge");
                }
                else if (c.Type != 0) throw new FabRefus(code, "type_reserve");
                return c;
            }

            private static FabRendu Rendu(Lecteur r)
            {
                string code = r.Code;
                var m = new FabRendu();
                // At most 32 material references per renderer.
                uint n = r.Borne(r.U32(), 32);
                for (int i = 0; i < n; i++) m.Materials.Add(r.Ref());
                m.ShadowCasting = r.U8(); m.ReceiveShadows = r.Booleen();
                m.LightProbeUsage = r.U8(); m.ReflectionProbeUsage = r.U8();
                m.MotionVectors = r.U8(); m.DynamicOcclusion = r.Booleen();
                r.Zero(2);
                m.RenderingLayerMask = r.U32(); m.SortingLayerId = r.I32();
                m.SortingOrder = r.I32(); m.RendererPriority = r.I32();
                m.ProbeAnchor = r.Ref();
                Exiger(m.ShadowCasting <= 3 && m.LightProbeUsage <= 3 && m.ReflectionProbeUsage <= 3 && m.MotionVectors <= 2, code, "rendu_enums");
                // The sorting layer must be 0, and the sorting order must fit a signed 16-bit
                // value.
                Exiger(m.SortingLayerId == 0 && -32768 <= m.SortingOrder && m.SortingOrder <= 32767, code, "tri");
                return m;
            }

            private FabStructure DecoderStructure(Lecteur r)
            {
                string code = r.Code;
                var s = new FabStructure();
                // The section opens with seven u32 counts and 4 zero bytes. Then come the nodes,
                // the removed-node and removed-component lists, the materials and a
                // profile-specific block, and the section must end exactly there.
                s.NodeCount = r.U32();
                s.MaterialCount = r.U32();
                uint removedNodes = r.U32();
                uint removedComponents = r.U32();
                s.MeshCount = r.U32();
                s.TextureCount = r.U32();
                s.PayloadCount = r.U32();
                r.Zero(4);
                // Between 1 and 2048 nodes are required; the other counts have the caps shown.
                Exiger(1 <= s.NodeCount && s.NodeCount <= 2048 && s.MaterialCount <= 128
                       && removedNodes <= 4096 && removedComponents <= 4096 && s.MeshCount <= 64
                       && s.TextureCount <= 32 && s.PayloadCount <= 256, code, "comptes");
                int totalComposants = 0;
                for (int i = 0; i < s.NodeCount; i++)
                {
                    // Each node holds its name, tag, parent (signed, -1 for a root), sibling
                    // index, layer, active flag and origin kind, then a zero byte, the origin, and
                    // position, rotation and scale floats. Its component count and components
                    // follow.
                    var node = new FabNoeud { Nom = r.Nom(), Tag = r.U32(), Parent = r.I32(), Sibling = r.U32(), Layer = r.U8(), Active = r.Booleen(), OriginKind = r.U8() };
                    r.Zero(1);
                    node.Origin = r.U32();
                    node.Position = r.Fs(3); node.Rotation = r.Fs(4); node.Scale = r.Fs(3);
                    // The tag must index the contract's tag table, and the layer must be 0 to 31.
                    // A node's origin kind is only 0 or 1, because nodes cannot be substitutions.
                    Exiger((long)node.Tag < K.NombreDeTags && node.Layer <= 31 && node.OriginKind <= 1, code, "noeud_codes");
                    Exiger((node.OriginKind == 0) == (node.Origin == Aucun), code, "origine_du_noeud");
                    double norme = 0;
                    foreach (var q in node.Rotation) norme += (double)q * q;
                    // The quaternion's squared norm, computed in double, must be within 0.001 of
                    // 1. For example, (0, 0, 0, 1) passes, while (0, 0, 0, 0.9) gives 0.81 and is
                    // refused.
                    Exiger(Math.Abs(norme - 1.0) <= 1E-3, code, "quaternion");
                    uint nc = r.U32();
                    // Each node has 1 to 64 components. Graphe relies on there being at least one,
                    // since it reads component 0 as the Transform.
                    Exiger(1 <= nc && nc <= 64, code, "composants_par_noeud");
                    for (uint j = 0; j < nc; j++) node.Composants.Add(DecoderComposant(r));
                    totalComposants += (int)nc;
                    s.Noeuds.Add(node);
                }
                Exiger(totalComposants <= 4096, code, "composants_au_total");
                // The removed lists are read as stored. Graphe compares them with the lists it
                // derives from the donor contract.
                for (uint i = 0; i < removedNodes; i++) s.NoeudsRetires.Add(r.U32());
                for (uint i = 0; i < removedComponents; i++) s.ComposantsRetires.Add(r.U32());
                for (int i = 0; i < s.MaterialCount; i++)
                {
                    var m = new FabMateriau { Nom = r.Nom(), Shader = r.U32(), Queue = r.I32(), Gi = r.U8(), DoubleSidedGi = r.Booleen(), Instancing = r.Booleen() };
                    r.Zero(1);
                    m.PassMask = r.U32();
                    // Caps per material: 16 tags, 64 keywords and 256 entries in each property
                    // list. Materiaux checks the entries against the shader.
                    uint n = r.Borne(r.U32(), 16);
                    for (uint j = 0; j < n; j++) m.Tags.Add(new FabTagDeMateriau { Tag = r.U32(), Valeur = r.U32() });
                    n = r.Borne(r.U32(), 64);
                    for (uint j = 0; j < n; j++) m.Keywords.Add(r.U32());
                    n = r.Borne(r.U32(), 256);
                    for (uint j = 0; j < n; j++) m.Floats.Add(new FabProprieteFloat { Prop = r.U32(), Valeur = r.F32() });
                    n = r.Borne(r.U32(), 256);
                    for (uint j = 0; j < n; j++) m.Ints.Add(new FabProprieteInt { Prop = r.U32(), Valeur = r.I32() });
                    n = r.Borne(r.U32(), 256);
                    for (uint j = 0; j < n; j++) m.Colors.Add(new FabPropriete4 { Prop = r.U32(), Valeur = r.Fs(4) });
                    n = r.Borne(r.U32(), 256);
                    for (uint j = 0; j < n; j++) m.Vectors.Add(new FabPropriete4 { Prop = r.U32(), Valeur = r.Fs(4) });
                    n = r.Borne(r.U32(), 256);
                    for (uint j = 0; j < n; j++) m.Textures.Add(new FabProprieteTexture { Prop = r.U32(), Ref = r.Ref(), Scale = r.Fs(2), Offset = r.Fs(2) });
                    s.Materiaux.Add(m);
                }
                // A body ends with an anchors reference, a hat fit radius and size measurements,
                // none of which may be negative.
                if (profil == "body")
                {
                    var b = new FabBlocCorps { Anchors = r.Ref(), HatFitRadius = r.F32() };
                    b.SommetsBruts = r.I32(); b.SommetsSoudes = r.I32(); b.Triangles = r.I32();
                    b.TextureLargeur = r.I32(); b.TextureHauteur = r.I32();
                    b.OctetsTextures = r.I64(); b.OctetsMeshes = r.I64(); b.OctetsTotal = r.I64();
                    Exiger(b.HatFitRadius >= 0 && b.SommetsBruts >= 0 && b.SommetsSoudes >= 0 && b.Triangles >= 0 && b.TextureLargeur >= 0 && b.TextureHauteur >= 0 && b.OctetsTextures >= 0 && b.OctetsMeshes >= 0 && b.OctetsTotal >= 0, code, "mesures_du_corps");
                    s.Corps = b;
                }
                else
                {
                    // A piece ends with slot, piece type and shape codes (each 1 to 3), then 1 or
                    // 2 parts. Each part is a role, 3 zero bytes and a node index.
                    var p = new FabBlocPiece { Slot = r.U8(), PieceType = r.U8(), Forme = r.U8() };
                    byte parties = r.U8();
                    Exiger(1 <= p.Slot && p.Slot <= 3 && 1 <= p.PieceType && p.PieceType <= 3 && 1 <= p.Forme && p.Forme <= 3 && (parties == 1 || parties == 2), code, "bloc_de_piece");
                    for (int i = 0; i < parties; i++)
                    {
                        byte role = r.U8();
                        r.Zero(3);
                        p.Parties.Add(new FabPartie { Role = role, Noeud = r.U32() });
                        Exiger(1 <= role && role <= 3, code, "role");
                    }
                    p.OctetsTextures = r.I64(); p.OctetsMeshes = r.I64();
                    p.Triangles = r.I32(); p.TrianglesPlusGrossePiece = r.I32();
                    Exiger(p.OctetsTextures >= 0 && p.OctetsMeshes >= 0 && p.Triangles >= 0 && p.TrianglesPlusGrossePiece >= 0, code, "mesures");
                    s.Piece = p;
                }
                r.Fin();
                return s;
            }

            // ---- le graphe

            private void Graphe()
            {
                var noeuds = st.Noeuds;
                var enfants = new Dictionary<int, List<int>>();
                var parents = new List<int>();
                for (int i = 0; i < noeuds.Count; i++)
                {
                    FabNoeud n = noeuds[i];
                    // A parent must be -1 or an earlier node. This keeps nodes in topological
                    // order and rules out cycles.
                    Exiger(n.Parent == -1 || (0 <= n.Parent && n.Parent < i), "fab_graph_invalid", "parent", "noeud " + i);
                    List<int> frere;
                    // Children are grouped by parent in file order. The parents list keeps parents
                    // in first-seen order.
                    if (!enfants.TryGetValue(n.Parent, out frere))
                    {
                        frere = new List<int>();
                        enfants[n.Parent] = frere;
                        parents.Add(n.Parent);
                    }
                    frere.Add(i);
                }
                foreach (int p in parents)
                {
                    List<int> fratrie = enfants[p];
                    // Les enfants d'un parent sont dans l'ordre `sibling`.
                    bool ok = true;
                    // Each parent's children, taken in file order, must have sibling indexes 0, 1,
                    // 2 and so on.
                    for (int i = 0; i < fratrie.Count; i++) if (noeuds[fratrie[i]].Sibling != (uint)i) ok = false;
                    Exiger(ok, "fab_graph_invalid", "fratrie");
                }
                // Un seul Transform par noeud, en tête.
                for (int i = 0; i < noeuds.Count; i++)
                {
                    FabNoeud n = noeuds[i];
                    var cs = n.Composants;
                    // Component 0 must be the Transform, carrying the same origin as its node. No
                    // other component on the node may have type 0.
                    Exiger(cs[0].Type == 0, "fab_graph_invalid", "transform_premier", "noeud " + i);
                    Exiger(cs[0].OriginKind == n.OriginKind && cs[0].Origin == n.Origin, "fab_graph_invalid", "transform_et_noeud");
                    bool seul = true;
                    for (int j = 1; j < cs.Count; j++) if (cs[j].Type == 0) seul = false;
                    Exiger(seul, "fab_graph_invalid", "un_seul_transform");
                }

                // Rebuilt on every run. It maps (node index, component index) to the donor type
                // name for each component taken from the donor.
                st.TypesDuDonneur.Clear();

                // A piece may not take anything from the donor or remove anything, and it skips
                // all donor checks below.
                if (profil == "piece")
                {
                    bool sansDonneur = true;
                    foreach (FabNoeud n in noeuds) { if (n.OriginKind != 0) sansDonneur = false; }
                    Exiger(sansDonneur, "fab_graph_invalid", "piece_sans_donneur");
                    foreach (FabNoeud n in noeuds) foreach (FabComposant c in n.Composants) if (c.OriginKind != 0) sansDonneur = false;
                    Exiger(sansDonneur, "fab_graph_invalid", "piece_sans_donneur");
                    Exiger(st.NoeudsRetires.Count == 0 && st.ComposantsRetires.Count == 0, "fab_graph_invalid", "retraits_en_piece");
                    return;
                }

                // Corps : une seule racine, reprise de la racine du chassis.
                List<int> racines;
                // A body has exactly one root, and it must be node 0.
                Exiger(enfants.TryGetValue(-1, out racines) && racines.Count == 1 && racines[0] == 0, "fab_graph_invalid", "une_racine");
                // The root must come from a donor node that is itself a root in the donor.
                Exiger(noeuds[0].OriginKind == 1 && (long)noeuds[0].Origin < K.Noeuds.Count && K.Noeuds[(int)noeuds[0].Origin].Parent == -1,
                    "fab_graph_invalid", "racine_du_chassis");

                // lignes maps each donor node index to the file node that takes it. denguaines
                // holds every donor component index already taken. Each donor node and each donor
                // component may be taken only once.
                var lignes = new Dictionary<uint, int>();
                var denguaines = new HashSet<uint>();
                for (int i = 0; i < noeuds.Count; i++)
                {
                    FabNoeud n = noeuds[i];
                    if (n.OriginKind == 1)
                    {
                        Exiger((long)n.Origin < K.Noeuds.Count, "fab_graph_invalid", "origine_de_noeud");
                        Exiger(!lignes.ContainsKey(n.Origin), "fab_graph_invalid", "noeud_repris_deux_fois");
                        lignes[n.Origin] = i;
                        st.TypesDuDonneur[(i, 0)] = "Transform";
                    }
                    var cs = n.Composants;
                    // On a node, donor components (origin 1) must all come before any new or
                    // substituted one, in strictly increasing donor slot order. Because dernier
                    // starts at 0, slots must be at least 1. For example, slots 1 then 3 pass, and
                    // 3 then 1 are refused.
                    long dernier = 0;
                    bool comp = false;
                    for (int j = 1; j < cs.Count; j++)
                    {
                        FabComposant c = cs[j];
                        if (c.OriginKind == 1)
                        {
                            Exiger(n.OriginKind == 1, "fab_graph_invalid", "composant_du_donneur_sur_noeud_neuf");
                            Exiger(!comp, "fab_graph_invalid", "donneur_apres_ajout");
                            Exiger((long)c.Origin < K.Composants.Count, "fab_graph_invalid", "origine_de_composant");
                            FabComposantDuDonneur od = K.Composants[(int)c.Origin];
                            Exiger(od.Noeud == n.Origin, "fab_graph_invalid", "composant_hors_noeud");
                            Exiger(od.Slot > dernier, "fab_graph_invalid", "ordre_du_donneur");
                            dernier = od.Slot;
                            Exiger(!denguaines.Contains(c.Origin), "fab_graph_invalid", "composant_repris_deux_fois");
                            denguaines.Add(c.Origin);
                            st.TypesDuDonneur[(i, j)] = od.Type;
                        }
                        else if (c.OriginKind == 2)
                        {
                            // A substitution must replace a component of this node's own donor
                            // node. It counts as an added component for the ordering rule.
                            comp = true;
                            Exiger((long)c.Origin < K.Composants.Count, "fab_graph_invalid", "origine_de_composant");
                            FabComposantDuDonneur od = K.Composants[(int)c.Origin];
                            Exiger(n.OriginKind == 1 && od.Noeud == n.Origin, "fab_graph_invalid", "substitution_hors_noeud");
                            Exiger(!denguaines.Contains(c.Origin), "fab_graph_invalid", "composant_repris_deux_fois");
                            denguaines.Add(c.Origin);
                            st.TypesDuDonneur[(i, j)] = od.Type;
                        }
                        else comp = true;
                    }
                }

                // Ce qui manque aux déclarations est exactement ce qui est retiré.
                var retires = new List<uint>();
                for (int k = 0; k < K.Noeuds.Count; k++)
                {
                    FabNoeudDuDonneur no = K.Noeuds[k];
                    if (!lignes.ContainsKey((uint)k) && no.Parent != -1 && lignes.ContainsKey((uint)no.Parent)) retires.Add((uint)k);
                }
                var retiresC = new List<uint>();
                // A donor component must be listed as removed exactly when it was not taken but
                // its donor node was.
                for (int k = 0; k < K.Composants.Count; k++)
                    if (!denguaines.Contains((uint)k) && lignes.ContainsKey((uint)K.Composants[k].Noeud)) retiresC.Add((uint)k);
                Exiger(MemesListes(st.NoeudsRetires, retires), "fab_graph_invalid", "noeuds_retires");
                Exiger(MemesListes(st.ComposantsRetires, retiresC), "fab_graph_invalid", "composants_retires");
            }

            private static bool MemesListes(List<uint> a, List<uint> b)
            {
                // The comparison is order-sensitive, so the stored removal lists must also be in
                // ascending order.
                if (a.Count != b.Count) return false;
                for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
                return true;
            }

            // ---- les composants

            private void Composants()
            {
                // Counts the components that carry a payload, in node and component order.
                int ordinal = 0;
                for (int n = 0; n < st.Noeuds.Count; n++)
                {
                    FabNoeud noeud = st.Noeuds[n];
                    // Type names already seen on this node, for the uniqueness rule.
                    var nus = new HashSet<string>(StringComparer.Ordinal);
                    for (int j = 0; j < noeud.Composants.Count; j++)
                    {
                        FabComposant c = noeud.Composants[j];
                        FabTypeDeComposant type;
                        // The type must exist in the contracts and must be allowed for the current
                        // profile.
                        Exiger(K.Types.TryGetValue(c.Type, out type), "fab_component_invalid", "type_inconnu", c.Type.ToString(CultureInfo.InvariantCulture));
                        Exiger(type.Profils.Contains(profil), "fab_component_invalid", "type_hors_profil");
                        string origine = c.OriginKind == 0 ? "new" : (c.OriginKind == 1 ? "chassis" : "substitution");
                        if (c.OriginKind == 2)
                            Exiger(K.Substitutions.Contains((st.TypesDuDonneur[(n, j)], type.Nom)), "fab_component_invalid", "substitution_non_declaree");
                        Exiger(type.Origines.Contains(origine), "fab_component_invalid", "origine_non_permise", type.Nom + " " + origine);
                        if (c.OriginKind == 1)
                        {
                            // A component taken from the donor keeps the donor's type, and that
                            // type must not be one that requires substitution.
                            Exiger(st.TypesDuDonneur[(n, j)] == type.Nom, "fab_component_invalid", "type_du_donneur");
                            Exiger(type.ChassisMode != "substituted", "fab_component_invalid", "substitution_obligatoire");
                        }
                        if (type.Unique) Exiger(!nus.Contains(type.Nom), "fab_component_invalid", "type_unique");
                        nus.Add(type.Nom);
                        // Enabled must be 2 exactly for the types in FabContrats.SansEnabled.
                        Exiger((c.Enabled == 2) == ((ICollection<string>)FabContrats.SansEnabled).Contains(type.Nom), "fab_component_invalid", "enabled");
                        if (type.Kind == "engine")
                        {
                            string attendu;
                            // An engine type must be listed under the same code in
                            // FabContrats.Moteur. It carries no mode or payload, so the remaining
                            // checks are skipped.
                            Exiger(FabContrats.Moteur.TryGetValue(c.Type, out attendu) && attendu == type.Nom, "fab_component_invalid", "type_moteur");
                            continue;
                        }
                        int mode;
                        // The expected mode is 1 for a new component, 3 for a substitution, and 0
                        // or 2 for a donor component depending on whether its type is "inherited".
                        // For a non-engine type below 100, ModeDe throws KeyNotFoundException,
                        // which reports as KeyError.
                        if (c.OriginKind == 0) mode = 1;
                        else if (c.OriginKind == 2) mode = 3;
                        else mode = (type.ChassisMode == "inherited") ? 0 : 2;
                        Exiger(ModeDe(c) == mode, "fab_component_invalid", "mode");
                        if (c.Mode == 0) continue;
                        // Les charges sont prises dans l'ordre de lecture des composants.
                        Exiger((long)c.Payload == ordinal, "fab_component_invalid", "ordinal_de_charge");
                        ordinal += 1;
                    }
                }
                // Every payload section must be used by some component.
                Exiger(ordinal == f.Charges.Count, "fab_component_invalid", "charges_orphelines");
                // A donor component may not be removed if its type requires substitution.
                foreach (uint k in st.ComposantsRetires)
                    Exiger(K.TypesParNom[K.Composants[(int)k].Type].ChassisMode != "substituted", "fab_component_invalid", "retrait_sans_substitution");
                refsJson = new List<string>();
                for (int n = 0; n < st.Noeuds.Count; n++)
                {
                    FabNoeud noeud = st.Noeuds[n];
                    for (int j = 0; j < noeud.Composants.Count; j++)
                    {
                        FabComposant c = noeud.Composants[j];
                        // Second pass: the payload of every component of type 100 or more with a
                        // nonzero mode is checked and parsed.
                        if (c.Type < 100 || c.Mode == 0) continue;
                        FabTypeDeComposant type = K.Types[c.Type];
                        byte[] charge = f.Charges[(int)c.Payload];
                        Exiger(charge.Length <= ChargeMaximaleDUnComposant, "fab_component_invalid", "charge_trop_longue");
                        bool ascii = true;
                        foreach (byte b in charge) if (b < 32 || b > 126) { ascii = false; break; }
                        Exiger(ascii, "fab_component_invalid", "charge_non_ascii");
                        // Each payload must be printable ASCII with a nesting depth of at most 16.
                        // The depth is measured before the full parse.
                        Exiger(FabJson.Profondeur(charge, 0, charge.Length) <= 16, "fab_component_invalid", "profondeur_json");
                        FabJsonValeur valeur;
                        try { valeur = FabJson.AnalyserCharge(charge, 0, charge.Length); }
                        catch (FabJsonErreur refus) { throw new FabRefus("fab_component_invalid", refus.Garde + (string.IsNullOrEmpty(refus.Detail) ? "" : " : " + refus.Detail)); }
                        Exiger(valeur.EstObjet, "fab_component_invalid", "objet_attendu");
                        var champs = ChampsParNom(type.Champs);
                        // The object must have exactly the type's declared field names, and then
                        // each value is checked against its field.
                        Exiger(MemesCles(valeur, champs), "fab_component_invalid", "champs_de_charge", type.Nom);
                        foreach (var kv in valeur.Paires) Valeur(kv.Value, champs[kv.Key], 0);
                        // Stored by (node, component) so Profil can read piece_info fields.
                        f.ChargesAnalysees[(n, j)] = valeur;
                    }
                }
            }

            private static int ModeDe(FabComposant c)
            {
                if (c.Type < 100) throw new KeyNotFoundException("mode");
                return c.Mode;
            }

            private static Dictionary<string, FabChamp> ChampsParNom(List<FabChamp> champs)
            {
                if (champs == null) throw new InvalidOperationException("champs nuls");
                var r = new Dictionary<string, FabChamp>(StringComparer.Ordinal);
                // If two fields share a name, the later one wins.
                foreach (FabChamp c in champs) r[c.Nom] = c;
                return r;
            }

            private static bool MemesCles(FabJsonValeur obj, Dictionary<string, FabChamp> champs)
            {
                // Equal counts plus every key known means exactly the declared fields, as long as
                // the parsed object has distinct keys.
                if (obj.Count != champs.Count) return false;
                foreach (var kv in obj.Paires) if (!champs.ContainsKey(kv.Key)) return false;
                return true;
            }

            private static bool MemesClesQue(FabJsonValeur v, params string[] cles)
            {
                // Requires an object whose keys are exactly the given names.
                if (!v.EstObjet || v.Count != cles.Length) return false;
                foreach (string c in cles) if (!v.Contient(c)) return false;
                return true;
            }

            // Un nombre JSON fini qui reste fini une fois ramené en 32 bits.
            private static bool Float32Ok(FabJsonValeur x)
            {
                double f;
                if (x.Sorte == FabJsonSorte.Entier)
                {
                    // An integer must survive the conversion to double and then to float. For
                    // example, 1e39 fits a double but overflows a float and is refused, while 3e38
                    // passes. Strings, booleans and other values fail.
                    f = FabJson.EntierVersDouble(x.Entier);
                    if (double.IsInfinity(f)) return false;
                }
                else if (x.Sorte == FabJsonSorte.Flottant)
                {
                    f = x.Double;
                    if (double.IsNaN(f) || double.IsInfinity(f)) return false;
                }
                else return false;
                return !float.IsInfinity((float)f);
            }

            private static bool Membre(List<FabJsonValeur> valeurs, FabJsonValeur v)
            {
                // Membership uses FabJson.Egal.
                foreach (FabJsonValeur c in valeurs) if (FabJson.Egal(c, v)) return true;
                return false;
            }

            private static readonly FabJsonValeur Zero = FabJson.Entier(0);
            private static readonly BigInteger Deux31 = BigInteger.One << 31;
            private static readonly BigInteger Deux64 = BigInteger.One << 64;
            private static readonly FabChamp Vecteur3 = new FabChamp { Json = "vector3" };

            private void Valeur(FabJsonValeur v, FabChamp champ, int prof)
            {
                // prof counts nesting through bounds, arrays and records, and is capped at 16.
                Exiger(prof <= 16, "fab_component_invalid", "profondeur");
                switch (champ.Json)
                {
                    case "bool": Exiger(v.Sorte == FabJsonSorte.Booleen, "fab_component_invalid", "bool"); break;
                    case "int32":
                        // The range is [-2^31, 2^31). An optional IntMin sets a lower bound.
                        Exiger(v.Sorte == FabJsonSorte.Entier && -Deux31 <= v.Entier && v.Entier < Deux31, "fab_component_invalid", "int32");
                        Exiger(champ.IntMin == null || FabJson.Comparer(v, champ.IntMin) >= 0, "fab_component_invalid", "int32_minimum");
                        break;
                    case "uint64":
                        // The range is [0, 2^64).
                        Exiger(v.Sorte == FabJsonSorte.Entier && 0 <= v.Entier && v.Entier < Deux64, "fab_component_invalid", "uint64");
                        break;
                    case "enum_int":
                    {
                        // An integer value checked against a field with no value list throws
                        // InvalidOperationException, reported as TypeError.
                        if (v.Sorte == FabJsonSorte.Entier && champ.Valeurs == null) throw new InvalidOperationException("values nul");
                        Exiger(v.Sorte == FabJsonSorte.Entier && Membre(champ.Valeurs, v), "fab_component_invalid", "enum_int");
                        break;
                    }
                    case "float":
                        Exiger(Float32Ok(v), "fab_component_invalid", "float32");
                        // "non_negative" accepts 0. "positive" requires a value strictly greater
                        // than 0.
                        if (champ.Contrainte == "non_negative") Exiger(FabJson.Comparer(v, Zero) >= 0, "fab_component_invalid", "float_contrainte");
                        else if (champ.Contrainte == "positive") Exiger(FabJson.Comparer(v, Zero) > 0, "fab_component_invalid", "float_contrainte");
                        break;
                    case "string":
                        // The string must be one of the field's enumerated values; a field with no
                        // list rejects every string.
                        Exiger(v.Sorte == FabJsonSorte.Chaine && champ.Valeurs != null && Membre(champ.Valeurs, v), "fab_component_invalid", "chaine_hors_enumeration");
                        break;
                    case "vector2": case "vector3": case "vector4": case "quaternion": case "color":
                    {
                        // The keys are xy for vector2, xyz for vector3, rgba for color, and xyzw
                        // for vector4 and quaternion. Every component must pass Float32Ok; a
                        // quaternion's norm is not checked here.
                        string composantes = champ.Json == "vector2" ? "xy" : (champ.Json == "vector3" ? "xyz" : (champ.Json == "color" ? "rgba" : "xyzw"));
                        var cles = new string[composantes.Length];
                        for (int i = 0; i < composantes.Length; i++) cles[i] = composantes[i].ToString();
                        Exiger(MemesClesQue(v, cles), "fab_component_invalid", "vecteur");
                        foreach (var kv in v.Paires) Exiger(Float32Ok(kv.Value), "fab_component_invalid", "float32");
                        break;
                    }
                    case "bounds":
                        // Both members are checked as vector3 values one level deeper.
                        Exiger(MemesClesQue(v, "m_Center", "m_Extent"), "fab_component_invalid", "bounds");
                        foreach (var kv in v.Paires) Valeur(kv.Value, Vecteur3, prof + 1);
                        break;
                    case "object_ref":
                    {
                        Exiger(MemesClesQue(v, "instanceID"), "fab_component_invalid", "reference_forme");
                        FabJsonValeur r = v["instanceID"];
                        // Integer 0 is the null reference. Any other value must be a string
                        // matching RefJson whose resolved type K.Compatible accepts for one of the
                        // field's RefTypes. The string is then added to refsJson.
                        if (r.Sorte == FabJsonSorte.Entier && r.Entier.IsZero) break;   // référence nulle
                        Exiger(r.Sorte == FabJsonSorte.Chaine && RefJson.IsMatch(r.Chaine), "fab_component_invalid", "reference_grammaire");
                        string cible = CibleDeReference(r.Chaine, "fab_component_invalid");
                        if (champ.RefTypes == null) throw new InvalidOperationException("ref_types nul");
                        bool compatible = false;
                        foreach (string t in champ.RefTypes) if (K.Compatible(cible, t)) { compatible = true; break; }
                        Exiger(compatible, "fab_component_invalid", "reference_type", r.Chaine + " -> " + (cible ?? "None"));
                        refsJson.Add(r.Chaine);
                        break;
                    }
                    case "array":
                        if (v.EstTableau && champ.MaxCount == null) throw new InvalidOperationException("max_count nul");
                        // The array length is compared with MaxCount as JSON numbers, and every
                        // element is checked against the field's element description.
                        Exiger(v.EstTableau && FabJson.Comparer(FabJson.Entier(v.Count), champ.MaxCount) <= 0, "fab_component_invalid", "tableau");
                        foreach (FabJsonValeur e in v.Elements) Valeur(e, champ.Element, prof + 1);
                        break;
                    case "record":
                    {
                        // A record is an object with exactly its own declared fields, each checked
                        // one level deeper.
                        var sous = ChampsParNom(champ.Champs);
                        Exiger(v.EstObjet && MemesCles(v, sous), "fab_component_invalid", "enregistrement");
                        foreach (var kv in v.Paires) Valeur(kv.Value, sous[kv.Key], prof + 1);
                        break;
                    }
                    default: throw new FabRefus("fab_component_invalid", "sorte_json_inconnue");
                }
            }

            /// <summary>
            /// Returns null for a type code missing from the contracts; callers show that as
            /// "None".
            /// </summary>
            private string NomDeType(FabComposant c)
            {
                FabTypeDeComposant t;
                return K.Types.TryGetValue(c.Type, out t) ? t.Nom : null;
            }

            // Le type d'objet que désigne une référence.
            private string CibleDeReference(string x, string code)
            {
                // The string splits at its first colon. "go:n" names node n and resolves to
                // "GameObject". "c:n:m" resolves to the type name of component m on node n. For
                // example, "c:0:1" gives the type of node 0's second component.
                int i = x.IndexOf(':');
                string genre = i < 0 ? x : x.Substring(0, i);
                string corps = i < 0 ? "" : x.Substring(i + 1);
                if (genre == "go") { Exiger(EntierPython(corps) < st.NodeCount, code, "noeud_hors_table"); return "GameObject"; }
                if (genre == "c")
                {
                    string[] p = corps.Split(':');
                    // "c" without exactly two numbers throws FormatException, reported as
                    // ValueError.
                    if (p.Length != 2) throw new FormatException("c:");
                    long noeud = EntierPython(p[0]), ordinal = EntierPython(p[1]);
                    Exiger(noeud < st.NodeCount && ordinal < st.Noeuds[(int)noeud].Composants.Count, code, "composant_hors_table");
                    return NomDeType(st.Noeuds[(int)noeud].Composants[(int)ordinal]);
                }
                long v = EntierPython(corps);
                // mesh, mat and tex indexes are checked against the structure counts. Any other
                // prefix is treated as an external object: only a body may use one, and the index
                // must name a referencable entry in the contract's registry, whose type is
                // returned.
                if (genre == "mesh") { Exiger(v < st.MeshCount, code, "maillage_hors_table"); return "Mesh"; }
                if (genre == "mat") { Exiger(v < st.MaterialCount, code, "materiau_hors_table"); return "Material"; }
                if (genre == "tex") { Exiger(v < st.TextureCount, code, "texture_hors_table"); return "Texture2D"; }
                Exiger(profil == "body", code, "externe_en_piece");
                Exiger(v < K.Externes.Count, code, "externe_hors_registre");
                Exiger(K.Externes[(int)v].Referencable, code, "externe_non_referencable", K.Externes[(int)v].Cle);
                return K.Externes[(int)v].Type;
            }

            // Entier décimal non signé, chiffres ASCII seulement.
            private static long EntierPython(string s)
            {
                // NumberStyles.None rejects signs, spaces and separators. A value too large for
                // long throws OverflowException. JSON references are limited to 7 digits by
                // RefJson before they get here.
                return long.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture);
            }

            // ---- les références ----

            private void References()
            {
                // Starts from the payload references, so an object referenced only from JSON still
                // counts as used.
                var utilises = new HashSet<string>(refsJson, StringComparer.Ordinal);
                void Verifier(FabRef r, string attenduType)
                {
                    // Null references are skipped. Every other reference is resolved,
                    // type-checked, and recorded by its text form.
                    if (r.Kind == 0) return;
                    string texte = r.Texte;
                    string cible = CibleDeReference(texte, "fab_reference_invalid");
                    Exiger(K.Compatible(cible, attenduType), "fab_reference_invalid", "reference_type", texte + " -> " + (cible ?? "None"));
                    utilises.Add(texte);
                }
                foreach (FabNoeud noeud in st.Noeuds)
                    foreach (FabComposant c in noeud.Composants)
                    {
                        // Renderer materials must resolve to Material types and the probe anchor
                        // to Transform. Mesh, bone and animator references are checked by
                        // component type.
                        if (c.Rendu != null) { foreach (FabRef m in c.Rendu.Materials) Verifier(m, "Material"); Verifier(c.Rendu.ProbeAnchor, "Transform"); }
                        if (c.Type == 1 || c.Type == 3) Verifier(c.Mesh, "Mesh");
                        if (c.Type == 1) { Verifier(c.RootBone, "Transform"); foreach (FabRef b in c.Bones) Verifier(b, "Transform"); }
                        if (c.Type == 4) { Verifier(c.Controller, "RuntimeAnimatorController"); Verifier(c.Avatar, "Avatar"); }
                    }
                foreach (FabMateriau m in st.Materiaux)
                    foreach (FabProprieteTexture t in m.Textures) Verifier(t.Ref, "Texture");
                if (profil == "body")
                {
                    // A non-null anchors reference must be kind 2 and resolve to a component type
                    // whose role is "anchors".
                    FabRef a = st.Corps.Anchors;
                    if (a.Kind != 0)
                    {
                        Exiger(a.Kind == 2, "fab_reference_invalid", "ancres", "");
                        string texte = a.Texte;
                        string cible = CibleDeReference(texte, "fab_reference_invalid");
                        FabTypeDeComposant type;
                        Exiger(cible != null && K.TypesParNom.TryGetValue(cible, out type) && type.Role == "anchors", "fab_reference_invalid", "ancres", "");
                        utilises.Add(texte);
                    }
                }
                // Every mesh, material and texture must be referenced at least once by text form.
                // For example, a MeshCount of 2 requires both "mesh:0" and "mesh:1" among the used
                // references.
                foreach (var categorie in new[] { ("mesh", st.MeshCount), ("mat", st.MaterialCount), ("tex", st.TextureCount) })
                    for (uint i = 0; i < categorie.Item2; i++)
                    {
                        string texte = categorie.Item1 + ":" + i.ToString(CultureInfo.InvariantCulture);
                        Exiger(utilises.Contains(texte), "fab_reference_invalid", "orphelin", texte);
                    }
            }

            // Triée et sans doublon.
            private static bool StrictementCroissant(List<uint> l)
            {
                // Strictly increasing order rules out both disorder and duplicates; an empty or
                // one-item list passes.
                for (int i = 1; i < l.Count; i++) if (l[i - 1] >= l[i]) return false;
                return true;
            }

            // ---- les matériaux

            private void Materiaux()
            {
                foreach (FabMateriau m in st.Materiaux)
                {
                    // The shader index must be inside the contract table, and the shader must
                    // allow the current profile.
                    Exiger(m.Shader < (uint)K.Shaders.Count, "fab_material_invalid", "shader_hors_contrat");
                    FabShader shader = K.Shaders[(int)m.Shader];
                    Exiger(shader.Profils.Contains(profil), "fab_material_invalid", "shader_hors_profil");
                    // The render queue must be 0 to 5000 and the GI mode 0 to 4.
                    Exiger(0 <= m.Queue && m.Queue <= 5000 && m.Gi <= 4, "fab_material_invalid", "file_ou_gi");
                    // Keywords must be strictly increasing and below the shader's keyword count.
                    bool cles = StrictementCroissant(m.Keywords);
                    foreach (uint k in m.Keywords) if (k >= shader.NombreDeMotsCles) cles = false;
                    Exiger(cles, "fab_material_invalid", "mots_cles");
                    // There must be one tag per shader tag, in order 0 to n-1, and each value must
                    // be below that tag's value count.
                    bool tags = m.Tags.Count == shader.Tags.Count;
                    for (int i = 0; tags && i < m.Tags.Count; i++) if (m.Tags[i].Tag != (uint)i) tags = false;
                    for (int i = 0; tags && i < m.Tags.Count; i++) if (m.Tags[i].Valeur >= shader.Tags[(int)m.Tags[i].Tag].NombreDeValeurs) tags = false;
                    Exiger(tags, "fab_material_invalid", "tags");
                    int passes = shader.NombreDePasses;
                    // Mask bits must lie below the pass count. For example, 3 passes allow masks
                    // up to 7. C# masks a uint shift count to 5 bits, so the 32-or-more case is
                    // handled separately and any mask passes there.
                    Exiger(passes >= 32 || (m.PassMask >> passes) == 0, "fab_material_invalid", "passes");
                    var lus = new HashSet<uint>();
                    // Each of the five property lists must be strictly sorted, and each id must
                    // name a shader property of the matching type.
                    foreach (var groupe in new[] {
                        ("floats", "float", Ids(m.Floats, x => x.Prop)),
                        ("ints", "int", Ids(m.Ints, x => x.Prop)),
                        ("colors", "color", Ids(m.Colors, x => x.Prop)),
                        ("vectors", "vector", Ids(m.Vectors, x => x.Prop)),
                        ("textures", "texture", Ids(m.Textures, x => x.Prop)),
                    })
                    {
                        Exiger(StrictementCroissant(groupe.Item3), "fab_material_invalid", "proprietes_triees");
                        foreach (uint p in groupe.Item3)
                            Exiger(p < (uint)shader.Proprietes.Count && shader.Proprietes[(int)p].Type == groupe.Item2, "fab_material_invalid", "propriete_type", groupe.Item1);
                        lus.UnionWith(groupe.Item3);
                    }
                    // Together the lists must cover every shader property. Since each property has
                    // one type, no id can appear in two lists.
                    bool complet = lus.Count == shader.Proprietes.Count;
                    foreach (uint i in lus) if (i >= shader.Proprietes.Count) complet = false;
                    Exiger(complet, "fab_material_invalid", "proprietes_incompletes");
                }
            }

            private static List<uint> Ids<T>(List<T> l, Func<T, uint> prop)
            {
                var r = new List<uint>(l.Count);
                foreach (T x in l) r.Add(prop(x));
                return r;
            }

            // ---- les maillages

            private static FabMaillage DecoderMaillage(Lecteur r)
            {
                string code = r.Code;
                // The mesh header is the name, the counts, the index format, the readable flag,
                // the colour format, the normal and tangent flags, 8 UV dimensions and 3 zero
                // bytes.
                var m = new FabMaillage { Nom = r.Nom(), VertexCount = r.U32(), IndexCount = r.U32(), IndexFormat = r.U8(), Readable = r.Booleen(), ColorFormat = r.U8(), HasNormal = r.Booleen(), HasTangent = r.Booleen() };
                for (int i = 0; i < 8; i++) m.UvDims[i] = r.U8();
                r.Zero(3);
                long n = m.VertexCount;
                // 1 to 1,048,576 vertices and 3 to 6,291,456 indices, the index count being a
                // multiple of 3.
                Exiger(1 <= n && n <= 1048576 && 3 <= m.IndexCount && m.IndexCount <= 6291456 && m.IndexCount % 3 == 0, code, "comptes");
                bool dims = true;
                foreach (byte d in m.UvDims) if (d > 4) dims = false;
                // Index format 1 means 2-byte indices and 2 means 4-byte indices. The colour
                // format is 0 (none), 1 (4 bytes per vertex) or 2 (4 floats per vertex). Each UV
                // set has 0 to 4 dimensions.
                Exiger((m.IndexFormat == 1 || m.IndexFormat == 2) && m.ColorFormat <= 2 && dims, code, "codes");
                uint nsm = r.U32();
                // 1 to 32 submeshes, each five integers and six bound floats.
                Exiger(1 <= nsm && nsm <= 32, code, "sous_maillages");
                for (uint i = 0; i < nsm; i++)
                    m.SousMaillages.Add(new FabSousMaillage { IndexStart = r.U32(), IndexCount = r.U32(), BaseVertex = r.I32(), FirstVertex = r.U32(), VertexCount = r.U32(), Bounds = r.Fs(6) });
                m.Bounds = r.Fs(6);
                m.BoneWeightCount = r.U32();
                m.BindposeCount = r.U32();
                m.BlendshapeCount = r.U32();
                // Blend shapes are not allowed. Bone weights and bindposes must be both present or
                // both absent, with at most 256 bindposes.
                Exiger(m.BlendshapeCount == 0, code, "formes_de_melange");
                Exiger(m.BindposeCount <= 256 && ((m.BoneWeightCount == 0) == (m.BindposeCount == 0)), code, "peau");
                long poids = m.BoneWeightCount;
                // Allows 1 to 4 influences per vertex, so the weight count lies between n and 4n.
                Exiger(poids == 0 || (n <= poids && poids <= 4 * n), code, "nombre_de_poids");
                // Predicts the section length, each block starting 16-aligned: positions 12n,
                // normals 12n, tangents 16n, colours 4n or 16n, each UV set 4·dim·n, then the
                // indices. For example, header end P = 100, n = 10 and 30 two-byte indices give
                // 112 + 120 = 232, then 240 + 60 = 300.
                long taille = r.P;
                taille = checked(A16(taille) + 12 * n);
                if (m.HasNormal) taille = checked(A16(taille) + 12 * n);
                if (m.HasTangent) taille = checked(A16(taille) + 16 * n);
                if (m.ColorFormat != 0) taille = checked(A16(taille) + (m.ColorFormat == 1 ? 4 : 16) * n);
                foreach (byte d in m.UvDims) if (d != 0) taille = checked(A16(taille) + 4 * (long)d * n);
                taille = checked(A16(taille) + (m.IndexFormat == 1 ? 2 : 4) * (long)m.IndexCount);
                // A skinned mesh adds n bytes of bones per vertex, 8 bytes per weight (a float and
                // an int), and 64 bytes per bindpose, each block aligned.
                if (poids != 0) taille = checked(A16(A16(A16(taille) + n) + 8 * poids) + 64 * (long)m.BindposeCount);
                Exiger(taille == r.Longueur, code, "taille_des_blocs");
                int vc = (int)n;
                // The view stores absolute offsets into the shared file array instead of copies.
                // The blocks are walked in the same order the size was computed, and each Aligner
                // checks that the padding is zero.
                var vue = new FabVueDeMaillage { Source = r.Octets };
                m.Vue = vue;
                r.Aligner();
                vue.Positions = r.VerifierLesFlottants(3 * vc);
                if (m.HasNormal) { r.Aligner(); vue.Normales = r.VerifierLesFlottants(3 * vc); }
                if (m.HasTangent) { r.Aligner(); vue.Tangentes = r.VerifierLesFlottants(4 * vc); }
                // Byte colours (format 1) are only reserved, not checked as floats.
                if (m.ColorFormat == 1) { r.Aligner(); vue.Couleurs = r.Prendre(4 * vc); }
                else if (m.ColorFormat == 2) { r.Aligner(); vue.Couleurs = r.VerifierLesFlottants(4 * vc); }
                for (int i = 0; i < 8; i++) if (m.UvDims[i] != 0) { r.Aligner(); vue.Uvs[i] = r.VerifierLesFlottants((int)m.UvDims[i] * vc); }
                r.Aligner();
                int ic = (int)m.IndexCount;
                vue.Indices = r.Prendre((m.IndexFormat == 1 ? 2 : 4) * ic);
                if (poids != 0)
                {
                    r.Aligner(); vue.OsParSommet = r.Prendre(vc);
                    r.Aligner();
                    int pc = (int)poids;
                    // Records where the weight records start. The loop then reads each 8-byte
                    // record so that its float is checked for finiteness.
                    vue.Poids = r.Prendre(0);
                    for (int i = 0; i < pc; i++) { r.F32(); r.I32(); }
                    r.Aligner(); vue.Bindposes = r.VerifierLesFlottants(16 * (int)m.BindposeCount);
                    long influences = 0;
                    bool parSommet = true;
                    // Every vertex's bone count must be 1 to 4, and the counts must add up to the
                    // weight count.
                    for (int s = 0; s < vc; s++)
                    {
                        byte o = m.OsParSommetDe(s);
                        if (o < 1 || o > 4) parSommet = false;
                        influences += o;
                    }
                    Exiger(parSommet && influences == poids, code, "influences");
                    int k = 0;
                    // Each vertex's weights are read from its own slice [lo, k). Each weight must
                    // lie in [0, 1], the weights must not increase, their sum must be within 0.001
                    // of 1, and each bone index must be below the bindpose count. For example, 0.7
                    // then 0.3 passes, while 0.3 then 0.7 fails poids_tries.
                    for (int s = 0; s < vc; s++)
                    {
                        int nset = m.OsParSommetDe(s), lo = k;
                        k += nset;
                        bool bornes = true, tries = true, somme = true;
                        double total = 0;
                        for (int j = lo; j < k; j++)
                        {
                            float w = m.PoidsDe(j);
                            if (!(0 <= w && w <= 1)) bornes = false;
                            if (j + 1 < k && !(w >= m.PoidsDe(j + 1))) tries = false;
                            total += w;
                            if (m.OsDe(j) < 0 || m.OsDe(j) >= (long)m.BindposeCount) somme = false;
                        }
                        Exiger(bornes, code, "poids_bornes");
                        Exiger(tries, code, "poids_tries");
                        Exiger(Math.Abs(total - 1.0) <= 1E-3, code, "somme_des_poids");
                        Exiger(somme, code, "indice_d_os");
                    }
                }
                r.Fin();
                // The extents of the overall bounds must not be negative.
                Exiger(m.Bounds[3] >= 0 && m.Bounds[4] >= 0 && m.Bounds[5] >= 0, code, "etendue");
                {
                    // Non-empty submeshes must tile the index buffer in order, each starting where
                    // the previous ended. An empty submesh must have zero first vertex, vertex
                    // count and bounds, and does not advance the position.
                    long a = 0;
                    foreach (FabSousMaillage sm in m.SousMaillages)
                    {
                        Exiger((long)sm.IndexStart == a && sm.IndexCount % 3 == 0 && sm.BaseVertex >= 0, code, "partition");
                        if (sm.IndexCount == 0)
                        {
                            bool canonical = true; foreach (float v in sm.Bounds) if (v != 0) canonical = false;
                            Exiger(sm.FirstVertex == 0 && sm.VertexCount == 0 && canonical, code, "sous_maillage_canonique");
                        }
                        else
                        {
                            // Every index plus BaseVertex must be below the vertex count.
                            // FirstVertex must be the smallest resulting vertex and VertexCount
                            // must be max − min + 1. For example, indices 4, 5 and 6 with base 0
                            // need first 4 and count 3.
                            long fin = (long)sm.IndexStart + sm.IndexCount, premier = long.MaxValue, dernier = long.MinValue;
                            bool borne = fin <= ic;
                            if (borne)
                                for (long i = sm.IndexStart; i < fin; i++)
                                {
                                    long v = m.IndiceDe((int)i) + sm.BaseVertex;
                                    if (v >= n) borne = false;
                                    if (v < premier) premier = v;
                                    if (v > dernier) dernier = v;
                                }
                            Exiger(borne, code, "indice_hors_maillage");
                            Exiger(sm.FirstVertex == premier && sm.VertexCount == dernier - premier + 1, code, "premier_sommet");
                            Exiger(sm.Bounds[3] >= 0 && sm.Bounds[4] >= 0 && sm.Bounds[5] >= 0, code, "etendue_sous_maillage");
                            a += sm.IndexCount;
                        }
                    }
                    // The submeshes together must cover every index.
                    Exiger(a == (long)m.IndexCount, code, "partition_incomplete");
                }
                return m;
            }

            private void ControlerMaillages()
            {
                foreach (FabNoeud noeud in st.Noeuds)
                    foreach (FabComposant c in noeud.Composants)
                        if (c.Type == 1 && c.Mesh.Kind == 3)
                        {
                            // Le maillage d'un rendu à peau porte des poids et autant
                            // de bindposes que le rendu a d'os ; un os utilisé n'est
                            // jamais nul.
                            FabMaillage peau = f.Maillages[(int)c.Mesh.A];
                            // Every weight's bone index was bounded by the bindpose count in
                            // DecoderMaillage. Since the bindpose count must equal the bone count,
                            // each index into Bones stays in range.
                            Exiger(peau.BoneWeightCount > 0 && peau.BindposeCount == c.Bones.Count, "fab_mesh_invalid", "peau_et_os");
                            bool sansOsNul = true;
                            for (int k = 0; k < peau.BoneWeightCount; k++)
                                if (peau.PoidsDe(k) > 0 && c.Bones[peau.OsDe(k)].Kind == 0) sansOsNul = false;
                            Exiger(sansOsNul, "fab_mesh_invalid", "os_utilise_nul");
                        }
            }

            // ---- les textures

            private static FabTexture DecoderTexture(Lecteur r)
            {
                string code = r.Code;
                // The texture header is the name, ten one-byte codes and flags, 2 zero bytes, then
                // width, height and mip bias.
                var t = new FabTexture { Nom = r.Nom(), Format = r.U8(), ColorSpace = r.U8(), Usage = r.U8(), Filter = r.U8(), WrapU = r.U8(), WrapV = r.U8(), WrapW = r.U8(), Aniso = r.U8(), Readable = r.Booleen(), MipCount = r.U8() };
                r.Zero(2);
                t.Width = r.U32(); t.Height = r.U32(); t.MipBias = r.F32();
                Exiger(Formats.ContainsKey(t.Format) && (t.ColorSpace == 1 || t.ColorSpace == 2)
                       && Usages.ContainsKey(t.Usage) && t.Filter <= 2 && Math.Max(t.WrapU, Math.Max(t.WrapV, t.WrapW)) <= 3 && t.Aniso <= 16, code, "codes");
                // Width and height must be 1 to 1024.
                Exiger(1 <= t.Width && t.Width <= 1024 && 1 <= t.Height && t.Height <= 1024, code, "dimensions");
                // Either one level or a full chain. For example, 1024×512 needs 11 levels.
                Exiger(t.MipCount == 1 || t.MipCount == LongueurEnBits(Math.Max(t.Width, t.Height)), code, "chaine_de_mips");
                var f_ = Formats[t.Format];
                int bx = f_.Item2, by = f_.Item3;
                long total = 0;
                // Each level is max(1, w >> i) by max(1, h >> i) pixels, stored as ceil-divided
                // blocks of 16 bytes each. For example, 8×8 bc7 with 4 levels needs 4 + 1 + 1 + 1
                // blocks, 112 bytes in total.
                for (int i = 0; i < t.MipCount; i++)
                {
                    long niv = Math.Max(1u, t.Width >> i), niv2 = Math.Max(1u, t.Height >> i);
                    total = checked(total + ((niv + bx - 1) / bx) * ((niv2 + by - 1) / by) * 16);
                }
                // Texel data starts at the aligned position after the header and must fill the
                // rest of the section exactly.
                Exiger(A16(r.P) + total == r.Longueur, code, "taille_des_blocs");
                r.Aligner();
                // Stores the absolute offset and length into the shared array rather than copying
                // the data.
                t.PoserLaVue(r.Octets, r.Prendre(total), (int)total);
                r.Fin();
                return t;
            }

            private void ControlerTextures()
            {
                // For the current platform, the policy maps a usage name to the format names it
                // allows.
                var politique = K.PolitiqueDeTextures[plateforme];
                foreach (FabTexture t in f.Textures)
                {
                    string g = Formats[t.Format].Item1;
                    Exiger(politique[Usages[t.Usage]].Contains(g), "fab_texture_invalid", "politique_de_cible");
                    // Only colour textures (usage 1) may use colour space 1; every other usage
                    // needs colour space 2.
                    Exiger(t.Usage == 1 || t.ColorSpace == 2, "fab_texture_invalid", "espace_de_couleur");
                    // A bc7 texture's width and height must be multiples of 4.
                    if (g == "bc7") Exiger(t.Width % 4 == 0 && t.Height % 4 == 0, "fab_texture_invalid", "bc7_multiple_de_4");
                }
                foreach (FabMateriau m in st.Materiaux)
                {
                    FabShader shader = K.Shaders[(int)m.Shader];
                    foreach (FabProprieteTexture t in m.Textures)
                    {
                        // Only references of kind 5, which index Textures directly, are checked.
                        // The texture's usage must equal the usage declared by the shader
                        // property.
                        if (t.Ref.Kind != 5) continue;
                        Exiger(Usages[f.Textures[(int)t.Ref.A].Usage] == shader.Proprietes[(int)t.Prop].Usage, "fab_texture_invalid", "usage");
                    }
                }
            }

            // ---- les invariants de profil

            private void Profil()
            {
                var noeuds = st.Noeuds;
                if (profil == "body")
                {
                    // The body root must be active. Exactly one component in the whole body may
                    // have the "character" role, and it must sit on node 0; two such components on
                    // the root are also refused.
                    Exiger(noeuds[0].Active, "fab_profile_invalid", "racine_du_corps_inactive");
                    var personnages = new List<int>();
                    for (int n = 0; n < noeuds.Count; n++)
                        foreach (FabComposant c in noeuds[n].Composants)
                            if (K.Types[c.Type].Role == "character") personnages.Add(n);
                    Exiger(personnages.Count == 1 && personnages[0] == 0, "fab_profile_invalid", "role_character");
                    return;
                }
                FabBlocPiece bloc = st.Piece;
                // The slot must equal the piece type. Slot 3 needs the parts "left" then "right";
                // every other slot needs a single "single" part.
                Exiger(bloc.Slot == bloc.PieceType, "fab_profile_invalid", "slot_et_type");
                var roles = new List<string>();
                foreach (FabPartie p in bloc.Parties) roles.Add(Roles[p.Role]);
                Exiger(bloc.Slot == 3 ? (roles.Count == 2 && roles[0] == "left" && roles[1] == "right") : (roles.Count == 1 && roles[0] == "single"), "fab_profile_invalid", "parties");
                // Shape 1 is allowed in any slot, shape 2 only in slot 2, and shape 3 only in slot
                // 3.
                Exiger((bloc.Forme == 1 || (bloc.Forme == 2 && bloc.Slot == 2) || (bloc.Forme == 3 && bloc.Slot == 3)), "fab_profile_invalid", "forme_du_bloc");
                var racines = new List<int>();
                // The roots, in order, must be exactly the part nodes, and every node must be a
                // root, so a piece has no child nodes.
                for (int n = 0; n < noeuds.Count; n++) if (noeuds[n].Parent == -1) racines.Add(n);
                bool meme = racines.Count == bloc.Parties.Count;
                for (int i = 0; meme && i < racines.Count; i++) if (racines[i] != bloc.Parties[i].Noeud) meme = false;
                Exiger(meme, "fab_profile_invalid", "racines_et_parties");
                Exiger(racines.Count == noeuds.Count, "fab_profile_invalid", "piece_avec_enfant");
                var meshes = new HashSet<uint>();
                foreach (FabPartie p in bloc.Parties)
                {
                    int r = (int)p.Noeud;
                    // Each part root must be inactive and hold exactly Transform, MeshFilter,
                    // MeshRenderer, a piece_info component and a piece_bake component, in that
                    // order.
                    Exiger(!noeuds[r].Active, "fab_profile_invalid", "racine_de_piece_active");
                    var cs = noeuds[r].Composants;
                    var types = new List<FabTypeDeComposant>();
                    foreach (FabComposant c in cs) types.Add(K.Types[c.Type]);
                    Exiger(types.Count == 5 && types[0].Nom == "Transform" && types[1].Nom == "MeshFilter"
                           && types[2].Nom == "MeshRenderer" && types[3].Role == "piece_info" && types[4].Role == "piece_bake", "fab_profile_invalid", "composants_d_une_partie");
                    FabRef mesh = cs[1].Mesh;
                    // Each part's MeshFilter must reference its own mesh section, not one shared
                    // with another part.
                    Exiger(mesh.Kind == 3 && !meshes.Contains(mesh.A), "fab_profile_invalid", "maillage_propre");
                    meshes.Add(mesh.A);
                    // Reads the "forme" field of the piece_info payload at component index 3,
                    // which must equal this shape's name.
                    Exiger(EstChaine(f.ChargesAnalysees[(r, 3)]["forme"], Formes[bloc.Forme]), "fab_profile_invalid", "forme_de_l_info");
                }
                if (attendu != null && attendu.Mount != null)
                {
                    FabJsonValeur m = attendu.Mount;
                    // The descriptor's mount must give the same slot, piece type and shape names,
                    // and its parts' roles in the same order.
                    bool ok = EstChaine(m["slot"], Slots[bloc.Slot].Item1) && EstChaine(m["piece_type"], Slots[bloc.PieceType].Item2) && EstChaine(m["forme"], Formes[bloc.Forme]);
                    if (ok)
                    {
                        var rolesDuDescripteur = new List<FabJsonValeur>();
                        foreach (FabJsonValeur q in m["parts"].Elements) rolesDuDescripteur.Add(q["role"]);
                        ok = rolesDuDescripteur.Count == roles.Count;
                        for (int i = 0; ok && i < roles.Count; i++) ok = EstChaine(rolesDuDescripteur[i], roles[i]);
                    }
                    Exiger(ok, "fab_profile_invalid", "montage_du_descripteur");
                }
            }

            /// <summary>
            /// True only for a JSON string equal to s under ordinal comparison.
            /// </summary>
            private static bool EstChaine(FabJsonValeur v, string s) { return v.Sorte == FabJsonSorte.Chaine && v.Chaine == s; }
        }
    }
}
