/*
 * Provides CPU reads of textures while a GPU-free build mode is on, so unreadable textures can
 * still be sampled from mip levels captured earlier. Activer loads those captured levels into a
 * static table keyed by texture instance and level, and Desactiver clears it. LireNiveau takes a
 * level either from a readable Texture2D or from that table. LireTexels resamples one or two
 * levels with fixed-point kernels that follow wrap modes and mip bias. EnteteDesTexelsFiges builds
 * the header and byte blob for captured levels, and LierLesTexelsFiges checks them against live
 * textures before handing the result to Activer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLVEDEX.Assemblage.Fab2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Refonte.Hermes
{
    /// <summary>
    /// Lectures de textures sans carte graphique pendant la fabrique. Les niveaux de mip
    /// figés au build remplacent les lectures GPU des textures non lisibles. Des noyaux CPU
    /// en virgule fixe rééchantillonnent en point, en bilinéaire ou en trilinéaire, dans
    /// l'espace Gamma seulement.
    /// </summary>
    public static class HermesFabriqueSansGpu
    {
        /// <summary>
        /// The same literal also starts the messages thrown by ExigerLEspaceGamma, LireNiveau and
        /// Echantillonner, so callers matching this prefix catch those refusals too.
        /// </summary>
        public const string PrefixeDuRefus = "lecture-gpu-sous-fabrique-sans-gpu:";

        /// <summary>
        /// Set only by Activer, after all its input has passed validation, and cleared by
        /// Desactiver.
        /// </summary>
        static bool actif;
        public static bool Actif => actif;

        /// Un niveau de mip figé au build : ses texels RGBA8, repérés par le couple
        /// (instance de texture, niveau).
        public sealed class TexelsFiges
        {
            public readonly Texture Texture;
            public readonly int Niveau;
            internal readonly Color32[] Texels;

            /// <summary>
            /// A level's size is the texture size shifted right by the level, with a floor of 1 per
            /// axis. For example, a 100x30 texture at level 5 is 3x1 (100&gt;&gt;5=3, and
            /// 30&gt;&gt;5=0 becomes 1), so exactly 3 texels are required.
            /// </summary>
            public TexelsFiges(Texture texture, int niveau, Color32[] texels)
            {
                if (texture == null) throw new ArgumentNullException("texture");
                if (texels == null) throw new ArgumentNullException("texels");
                if (niveau < 0 || niveau >= Math.Max(1, texture.mipmapCount))
                    throw new ArgumentOutOfRangeException("niveau");
                var l = Math.Max(1, texture.width >> niveau);
                var h = Math.Max(1, texture.height >> niveau);
                if (texels.Length != l * h)
                    throw new ArgumentException("texels figés de " + texture.name + " : " + texels.Length
                        + " texels pour " + l + "x" + h);
                Texture = texture; Niveau = niveau; Texels = texels;
            }
        }

        /// <summary>
        /// Replaced as a whole by Activer and emptied by Desactiver; keys come from Cle.
        /// </summary>
        static readonly Dictionary<long, TexelsFiges> figes = new Dictionary<long, TexelsFiges>();

        /// <summary>
        /// Requires Gamma first, then builds into a temporary dictionary. A null entry or a
        /// duplicate (texture, level) therefore throws before the live table, the declared set or
        /// the flag change. A null source activates the mode with no captured levels.
        /// </summary>
        public static void Activer(IEnumerable<TexelsFiges> source)
        {
            ExigerLEspaceGamma();
            var d = new Dictionary<long, TexelsFiges>();
            foreach (var f in source ?? Enumerable.Empty<TexelsFiges>())
            {
                if (f == null) throw new ArgumentException("texels figés : entrée nulle");
                var cle = Cle(f.Texture, f.Niveau);
                if (d.ContainsKey(cle)) throw new ArgumentException(
                    "texels figés : niveau " + f.Niveau + " de " + f.Texture.name + " en double");
                d[cle] = f;
            }
            figes.Clear();
            foreach (var kv in d) figes[kv.Key] = kv.Value;
            // Declarations from an earlier activation are dropped, so each activation starts with
            // every texture reported readable as Unity says.
            nonLisiblesDeclarees.Clear();
            actif = true;
        }

        /// <summary>
        /// Clears the flag first, so every mode-dependent check (InterdireLeGpu, RendreNonLisible,
        /// LisibleDeclaree) reverts at once.
        /// </summary>
        public static void Desactiver()
        {
            actif = false;
            figes.Clear();
            nonLisiblesDeclarees.Clear();
        }

        /// <summary>
        /// Refuse une lecture GPU tant que le mode est actif.
        /// </summary>
        public static void InterdireLeGpu(string site)
        {
            // Does nothing outside the mode, so GPU call sites can call it unconditionally.
            if (actif) throw new InvalidOperationException(PrefixeDuRefus + site);
        }

        static void ExigerLEspaceGamma()
        {
            // Linear or any other color space is refused, because the kernels blend the stored
            // bytes as they are, with no color-space conversion.
            if (QualitySettings.activeColorSpace != ColorSpace.Gamma)
                throw new InvalidOperationException("lecture-gpu-sous-fabrique-sans-gpu:"
                    + "espace-de-couleur-" + QualitySettings.activeColorSpace
                    + " (les noyaux CPU n'émulent que l'espace Gamma)");
        }

        static long Cle(Texture t, int niveau)
        {
            // The level occupies the low 8 bits and the instance ID the bits above. For example,
            // ID 5 at level 2 gives 5·256+2 = 1282, and IDs stay distinct for any level below 256.
            return ((long)t.GetInstanceID() << 8) | (uint)niveau;
        }
        /// <summary>
        /// Instance IDs of textures treated as unreadable while the mode is on; only
        /// LisibleDeclaree consults them.
        /// </summary>
        static readonly HashSet<int> nonLisiblesDeclarees = new HashSet<int>();


        /// Hors du mode, c'est un Apply qui rend la texture non lisible. Dans le mode, la
        /// texture reste lisible et elle est seulement déclarée non lisible.
        public static void RendreNonLisible(Texture2D t, bool mips)
        {
            // Outside the mode, Apply with makeNoLongerReadable true drops the CPU copy. Inside
            // it, the upload happens but the CPU copy is kept, and only the ID is recorded.
            if (!actif) { t.Apply(mips, true); return; }
            t.Apply(mips, false);
            nonLisiblesDeclarees.Add(t.GetInstanceID());
        }

        public static void DeclarerNonLisible(Texture t)
        {
            // Ignored outside the mode and for null.
            if (actif && t != null) nonLisiblesDeclarees.Add(t.GetInstanceID());
        }

        /// <summary>isReadable, en tenant compte des textures déclarées non lisibles.</summary>
        public static bool LisibleDeclaree(Texture t)
        {
            // True only when Unity reports the texture readable and, while the mode is on, its ID
            // has not been declared.
            return t.isReadable && !(actif && nonLisiblesDeclarees.Contains(t.GetInstanceID()));
        }

        /// Les formats non compressés dont les texels se lisent directement en RGBA8.
        static bool FormatLuParLeProcesseur(TextureFormat f)
        {
            // LireNiveau reads a readable texture with GetPixels32 only for these four formats;
            // any other format throws even when readable.
            return f == TextureFormat.RGBA32 || f == TextureFormat.ARGB32
                || f == TextureFormat.BGRA32 || f == TextureFormat.RGB24;
        }// --- Lire : les octets du niveau -----------------------------------------------------

        /// Les texels RGBA du niveau. Ils sont lus sur la texture si elle est lisible.
        /// Sinon, ils viennent des niveaux figés, avec pour clé (instance, niveau). S'il n'y
        /// a pas de niveau figé, c'est une exception.
        public static Color32[] LireNiveau(Texture source, int niveau)
        {
            if (source == null) throw new ArgumentNullException("source");
            // A texture without mips still has level 0, hence the floor of 1.
            var n = Math.Max(1, source.mipmapCount);
            if (niveau < 0 || niveau >= n)
                throw new ArgumentOutOfRangeException("niveau",
                    source.name + " : niveau " + niveau + " sur " + n);
            // Anything that is not a readable Texture2D falls through to the captured table,
            // including other texture types.
            var t2 = source as Texture2D;
            if (t2 != null && t2.isReadable)
            {
                if (!FormatLuParLeProcesseur(t2.format))
                    throw new InvalidOperationException("lecture-gpu-sous-fabrique-sans-gpu:format-"
                        + t2.format + ":" + source.name);
                return t2.GetPixels32(niveau);
            }
            TexelsFiges f;
            // Returns a copy, so callers cannot alter the stored captured texels.
            if (figes.TryGetValue(Cle(source, niveau), out f)) return (Color32[])f.Texels.Clone();
            throw new InvalidOperationException("lecture-gpu-sous-fabrique-sans-gpu:texture-non-lisible:"
                + source.name + ":niveau-" + niveau);
        }

        // --- Rééchantillonner ---------------------------------------------------------------

        /// <summary>
        /// Rééchantillonne la texture en largeur x hauteur texels, avec l'origine Unity en
        /// bas à gauche.
        /// </summary>
        public static Color32[] LireTexels(Texture source, int largeur, int hauteur)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (largeur < 1 || hauteur < 1) throw new ArgumentOutOfRangeException("largeur",
                largeur + "x" + hauteur);
            // Checked on every call as well as in Activer, because the color space can change in
            // between.
            ExigerLEspaceGamma();

            var n = Math.Max(1, source.mipmapCount);
            var filtre = source.filterMode;
            // Without mips the LOD is forced to 0, so only level 0 is ever sampled.
            var lod = n > 1 ? Lod(source.width, source.height, largeur, hauteur, source.mipMapBias) : 0;
            var sortie = new Color32[largeur * hauteur];

            // Blends two levels only for Trilinear, a positive LOD, a lower level that is not the
            // last, and a non-zero fraction. For example, LOD 384 (1.5 levels) blends levels 1 and
            // 2 with weight 128. Every other case uses the single-level path below.
            if (filtre == FilterMode.Trilinear && lod > 0 && (lod >> 8) < n - 1 && (lod & 255) != 0)
            {
                // Trilinéaire : deux niveaux entiers, mélangés selon la fraction du LOD.
                var a = lod >> 8;
                var b = a + 1;
                var ea = Echantillonner(source, a, largeur, hauteur, filtre);
                var eb = Echantillonner(source, b, largeur, hauteur, filtre);
                for (var i = 0; i < sortie.Length; i++)
                {
                    var k = i * 4;
                    // Each channel of ea and eb is a Q16 sum; Melange weights them by the Q8
                    // fraction and rounds back to a byte.
                    sortie[i] = new Color32(Melange(ea[k], eb[k], lod & 255),
                                            Melange(ea[k + 1], eb[k + 1], lod & 255),
                                            Melange(ea[k + 2], eb[k + 2], lod & 255),
                                            Melange(ea[k + 3], eb[k + 3], lod & 255));
                }
                return sortie;
            }

            // Rounds the LOD to the nearest level and clamps it to the last one. For example, 384
            // gives (384+128)>>8 = 2, and 383 gives 1. A LOD at or below 0 (magnification or
            // negative bias) uses level 0.
            var niveau = lod <= 0 ? 0 : Math.Min(n - 1, (lod + 128) >> 8);
            var e = Echantillonner(source, niveau, largeur, hauteur, filtre);
            for (var i = 0; i < sortie.Length; i++)
            {
                var k = i * 4;
                // Each channel is a Q16 weighted sum, so EnUnorm rounds it back to 0..255.
                sortie[i] = new Color32(EnUnorm(e[k]), EnUnorm(e[k + 1]), EnUnorm(e[k + 2]),
                                        EnUnorm(e[k + 3]));
            }
            return sortie;
        }

        /// <summary>Le LOD de la réduction, en Q8 (256 par niveau), biais de mip compris.</summary>
        static int Lod(int ws, int hs, int wd, int hd, float biais)
        {
            // The axes are compared by cross-multiplying in long, which avoids division and
            // overflow. For example, 512x256 down to 64x64 gives 512·64 > 256·64, so the width
            // ratio 8 is used and the LOD is 3·256 = 768.
            long p, q;
            // Le rapport est pris sur l'axe le plus réduit.
            if ((long)ws * hd >= (long)hs * wd) { p = ws; q = wd; } else { p = hs; q = hd; }
            // The bias is converted to Q8 and rounded away from zero; for example, -0.5 becomes
            // -128.
            return Log2En256es(p, q) + (int)Math.Round(biais * 256f, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Computes log2(p/q) in Q8, truncated; p and q must be positive. The integer part comes
        /// from doubling q or p until p/q lies in [1,2). Each fraction bit comes from squaring the
        /// Q30 ratio: a square of at least 2 gives bit 1 and is halved. For example, p=3, q=1 gives
        /// x=1 and ratio 1.5, about 405 (1.585 levels) in all.
        /// </summary>
        static int Log2En256es(long p, long q)
        {
            var x = 0;
            while (p >= 2 * q) { q <<= 1; x++; }   // p/q ∈ [1,2)
            while (p < q) { p <<= 1; x--; }
            // In Q30, 1<<30 is 1.0 and 1<<31 is 2.0, so the test below checks for a square of at
            // least 2.
            var frac = (ulong)((p << 30) / q);      // p/q en Q30
            var f = 0;
            for (var i = 0; i < 8; i++)                 // 8 bits de fraction
            {
                frac = (frac * frac) >> 30;
                f <<= 1;
                if (frac >= (1UL << 31)) { frac >>= 1; f |= 1; }
            }
            return x * 256 + f;
        }

        static int[] Echantillonner(Texture source, int niveau, int largeur, int hauteur,
                                    FilterMode filtre)
        {
            // Gets the level from a readable texture or the captured table, then rechecks its size
            // before indexing with the computed dimensions.
            var octets = LireNiveau(source, niveau);
            var L = Math.Max(1, source.width >> niveau);
            var H = Math.Max(1, source.height >> niveau);
            if (octets.Length != L * H) throw new InvalidOperationException(
                "lecture-gpu-sous-fabrique-sans-gpu:niveau-incomplet:" + source.name + ":" + niveau);

            // In point mode Axe gives a second weight of 0, so w00 is 65536 and each sum is
            // exactly the texel times 65536.
            var point = filtre == FilterMode.Point;
            int[] x0, x1, fx;
            int[] y0, y1, fy;
            Axe(L, largeur, source.wrapModeU, point, out x0, out x1, out fx);
            Axe(H, hauteur, source.wrapModeV, point, out y0, out y1, out fy);

            // Four ints per output texel (r, g, b, a), each a Q16 weighted sum.
            var sortie = new int[4 * largeur * hauteur];
            for (var j = 0; j < hauteur; j++)
            {
                // y0 and y1 are source rows, and both arrays are row-major from the bottom row,
                // matching the origin in LireTexels.
                var ligneBas = y0[j] * L;
                var ligneHaut = y1[j] * L;
                var av = fy[j];
                var bv = 256 - av;
                for (var i = 0; i < largeur; i++)
                {
                    var ax = fx[i];
                    var bx = 256 - ax;
                    // The four Q8·Q8 weights always sum to 65536, so a uniform color v returns
                    // v·65536 and converts back to exactly v.
                    var w00 = bx * bv;
                    var w10 = ax * bv;
                    var w01 = bx * av;
                    var w11 = ax * av;
                    var p00 = octets[ligneBas + x0[i]];
                    var p10 = octets[ligneBas + x1[i]];
                    var p01 = octets[ligneHaut + x0[i]];
                    var p11 = octets[ligneHaut + x1[i]];
                    var o = 4 * (j * largeur + i);
                    for (var c = 0; c < 4; c++)
                        sortie[o + c] = w00 * Canal(p00, c) + w10 * Canal(p10, c)
                                      + w01 * Canal(p01, c) + w11 * Canal(p11, c);
                }
            }
            return sortie;
        }

        /// <summary>
        /// Pour chaque sortie i de l'axe, donne les deux texels source et le poids du second,
        /// en Q8. En point, il n'y a qu'un texel, de poids nul pour le second.
        /// </summary>
        static void Axe(int n, int m, TextureWrapMode adressage, bool point,
                        out int[] i0, out int[] i1, out int[] f)
        {
            i0 = new int[m]; i1 = new int[m]; f = new int[m];
            for (var i = 0; i < m; i++)
            {
                // The output texel's centre, in Q8 source texels and rounded to nearest. For
                // example, n=4, m=2, i=0 gives (1024+2)/4 = 256, which is position 1.0, the middle
                // of source texels 0 to 2.
                var s = DivPlancher(256L * (2 * i + 1) * n + m, 2L * m); // (i + 0,5) · n / m en Q8, arrondi
                // Bilinear moves the position half a texel down so that p and p+1 are the
                // neighbouring texel centres. At an edge s can go negative: n=2, m=4, i=0 gives
                // 64-128 = -64, so p = -1 and f = 192, and the wrap mode resolves texel -1.
                if (!point) s -= 128;
                var p = s >> 8;
                i0[i] = Adresser(p, n, adressage);
                if (point) { i1[i] = i0[i]; f[i] = 0; }
                else { i1[i] = Adresser(p + 1, n, adressage); f[i] = (int)(s & 255); }
            }
        }

        static long DivPlancher(long a, long b)
        {
            // Rounds toward negative infinity for a positive b; for example, -5 over 2 gives -3
            // where plain C# division gives -2.
            return a < 0 ? -((-a + b - 1) / b) : a / b;
        }

        /// Clamp, Mirror et MirrorOnce. Repeat est le cas par défaut.
        static int Adresser(long i, int n, TextureWrapMode adressage)
        {
            // Examples with n=4. Clamp maps -1 to 0 and 5 to 3. Mirror repeats with period 8, so
            // -1 maps to 0 and 4 maps to 3. MirrorOnce reflects once around 0 and then clamps, so
            // -3 maps to 2 and 5 maps to 3. Repeat, and any other mode, maps -1 to 3.
            switch (adressage)
            {
                case TextureWrapMode.Clamp: return (int)(i < 0 ? 0 : (i >= n ? n - 1 : i));
                case TextureWrapMode.Mirror:
                    var a = 2L * n;
                    var r = ((i % a) + a) % a;
                    return (int)(r < n ? r : a - 1 - r);
                case TextureWrapMode.MirrorOnce:
                    var m = i < 0 ? -i - 1 : i;
                    return (int)(m >= n ? n - 1 : m);
                default: return (int)(((i % n) + n) % n);
            }
        }

        static byte Melange(int a, int b, int g)
        {
            // Q16 inputs times Q8 weights give Q24; adding 1<<23 rounds half up before the shift.
            // For example, 200·65536 and 100·65536 blended at g=128 give 150.
            return (byte)(((long)(256 - g) * a + (long)g * b + (1 << 23)) >> 24);
        }

        /// Une somme pondérée en Q16, ramenée à l'octet et arrondie.
        static byte EnUnorm(int somme) { return (byte)((somme + 32768) >> 16); }
        /// <summary>
        /// Index 0 to 2 gives r, g, b; any other index gives alpha.
        /// </summary>
        static int Canal(Color32 c, int i)
        {
            return i == 0 ? c.r : i == 1 ? c.g : i == 2 ? c.b : c.a;
        }

        // --- En couleurs flottantes -------------------------------------------------------------

        /// Le noyau travaille sur les octets, puis il fait une seule conversion en /255.
        public static Color[] LireCouleurs(Texture source, int largeur, int hauteur, bool sansAlpha)
        {
            // Bytes go through the integer kernels first, so the floats are exactly byte/255.
            return EnCouleurs(LireTexels(source, largeur, hauteur), sansAlpha);
        }

        public static Color[] EnCouleurs(Color32[] octets, bool sansAlpha)
        {
            var c = new Color[octets.Length];
            for (var i = 0; i < c.Length; i++)
            {
                var o = octets[i];
                // With sansAlpha the alpha is forced to 1 and the stored alpha is ignored.
                c[i] = new Color(o.r * (1 / 255f), o.g * (1 / 255f), o.b * (1 / 255f),
                                 sansAlpha ? 1f : o.a * (1 / 255f));
            }
            return c;
        }

        // --- Le format de fichier des texels figés ---------------------------------------------
        public const string SchemaDesTexelsFiges = "solvedex.fab-donor-texels/1";
        /// <summary>
        /// Written into each header and required unchanged by LierLesTexelsFiges.
        /// </summary>
        public const string CibleDesTexelsFiges = "StandaloneWindows64";


        /// Un niveau à figer. Il porte la clé et l'empreinte de l'externe, la texture, le
        /// numéro du niveau et ses octets RGBA8.
        public sealed class NiveauAFiger
        {
            /// <summary>
            /// Cle and Empreinte are matched against the donor's externals when the file is loaded
            /// again. Octets must hold exactly 4·width·height bytes for that level.
            /// </summary>
            public string Cle;
            public string Empreinte;
            public Texture Texture;
            public int Niveau;
            public byte[] Octets;
        }

        /// Rend l'entête des niveaux figés. Les octets des niveaux, mis bout à bout dans
        /// l'ordre donné, sortent dans texels.
        public static FabJsonValeur EnteteDesTexelsFiges(IList<NiveauAFiger> niveaux, out byte[] texels)
        {
            // Each level's offset is the running total of bytes already appended. For example,
            // levels 0 and 1 of an 8x8 texture take 256 and 64 bytes at offsets 0 and 256, so the
            // file totals 320 bytes. The texture settings recorded here are compared on load, so a
            // texture whose settings changed is refused.
            var B = new List<byte>();
            var ja = FabJson.Tableau();
            foreach (var n in niveaux)
            {
                var t = n.Texture;
                var w = Math.Max(1, t.width >> n.Niveau);
                var h = Math.Max(1, t.height >> n.Niveau);
                if (n.Octets == null || n.Octets.Length != 4 * w * h)
                    throw new ArgumentException("texels figés de " + t.name + " : taille du niveau "
                        + n.Niveau);
                ja.Ajouter(FabJson.Objet()
                    .Poser("key", FabJson.Chaine(n.Cle))
                    .Poser("content_sha256", FabJson.Chaine(n.Empreinte))
                    .Poser("type", FabJson.Chaine("Texture2D"))
                    .Poser("name", FabJson.Chaine(t.name))
                    .Poser("source_width", FabJson.Entier(t.width))
                    .Poser("source_height", FabJson.Entier(t.height))
                    .Poser("source_mips", FabJson.Entier(Math.Max(1, t.mipmapCount)))
                    .Poser("filter", FabJson.Entier((int)t.filterMode))
                    .Poser("wrap_u", FabJson.Entier((int)t.wrapModeU))
                    .Poser("wrap_v", FabJson.Entier((int)t.wrapModeV))
                    .Poser("mip_bias", FabJson.Chaine(FabBits.F32(t.mipMapBias)))
                    .Poser("level", FabJson.Entier(n.Niveau))
                    .Poser("width", FabJson.Entier(w))
                    .Poser("height", FabJson.Entier(h))
                    .Poser("format", FabJson.Chaine("rgba8"))
                    .Poser("offset", FabJson.Entier(B.Count))
                    .Poser("bytes", FabJson.Entier(n.Octets.Length))
                    .Poser("sha256", FabJson.Chaine(FabCj1.Sha256Hex(n.Octets))));
                B.AddRange(n.Octets);
            }
            texels = B.ToArray();
            return FabJson.Objet()
                .Poser("schema", FabJson.Chaine(SchemaDesTexelsFiges))
                .Poser("build_target", FabJson.Chaine(CibleDesTexelsFiges))
                .Poser("bytes", FabJson.Entier(texels.Length))
                .Poser("sha256", FabJson.Chaine(FabCj1.Sha256Hex(texels)))
                .Poser("texels", ja);
        }

        /// <summary>Lie les niveaux figés aux textures externes du donneur. Une texture est
        /// reconnue par sa clé et son empreinte.</summary>
        public static List<TexelsFiges> LierLesTexelsFiges(byte[] entete, byte[] texels, FabDonneur donneur)
        {
            // The lookup yields a texture only when the key is known, the external is a Texture2D
            // and its fingerprint matches; otherwise null, which the other overload turns into a
            // refusal.
            if (donneur == null) throw Refus("donneur-non-releve");
            return LierLesTexelsFiges(entete, texels, (cle, empreinte) =>
            {
                int i;
                if (!donneur.IndexDesExternes.TryGetValue(cle, out i)) return null;
                var x = donneur.Externes[i];
                return x.Type == "Texture2D" && x.Empreinte == empreinte
                    ? x.Objet as Texture : null;
            });
        }


        /// <summary>Vérifie l'entête : forme canonique, schéma, cible, tailles et sha256. Rend
        /// ensuite les niveaux figés, liés à leurs textures.</summary>
        public static List<TexelsFiges> LierLesTexelsFiges(byte[] entete, byte[] texels,
                                                           Func<string, string, Texture> texture)
        {
            if (entete == null || texels == null) throw Refus("temoin-absent");
            if (texture == null) throw new ArgumentNullException("texture");

            FabJsonValeur e;
            try { e = FabJson.AnalyserDocument(entete); }
            catch (Exception ex) { throw Refus("entete-illisible:" + ex.Message); }
            byte[] re;
            try { re = FabCj1.Octets(e); }
            catch (Exception ex) { throw Refus("entete-hors-cj1:" + ex.Message); }

            // The parsed header must re-encode to exactly the input bytes, so only one byte form
            // of a given header is accepted.
            if (!re.SequenceEqual(entete)) throw Refus("entete-non-canonique");
            // Refusals built by Refus carry the "texels-du-donneur:" prefix and pass through the
            // filter unchanged. Any other InvalidOperationException, missing key or overflow
            // raised in this block is rewrapped as a refusal.
            try
            {
                // Checks that apply to the whole file come before any level is read.
                if (e["schema"].Chaine != SchemaDesTexelsFiges)
                    throw Refus("schema:" + e["schema"].Chaine);
                if (e["build_target"].Chaine != CibleDesTexelsFiges)
                    throw Refus("cible:" + e["build_target"].Chaine);
                if (e["bytes"].EntierLong != texels.Length)
                    throw Refus("taille:" + texels.Length + " attendue:" + e["bytes"].EntierLong);
                if (e["sha256"].Chaine != FabCj1.Sha256Hex(texels))
                    throw Refus("sha256-du-fichier");

                var sortie = new List<TexelsFiges>();
                // End of the previous level. Each level must begin exactly there, so levels are
                // contiguous, in order, and never overlap; the check after the loop rejects
                // trailing bytes.
                long fin = 0;
                foreach (var a in e["texels"].Elements)
                {
                    var cle = a["key"].Chaine;
                    if (a["type"].Chaine != "Texture2D" || a["format"].Chaine != "rgba8")
                        throw Refus("sorte:" + cle);
                    var t = texture(cle, a["content_sha256"].Chaine);
                    if (t == null) throw Refus("externe-introuvable-ou-autre-contenu:" + cle);
                    // Every recorded setting must match the live texture, so captured texels are
                    // only used with the sampling they were captured for.
                    if (t.name != a["name"].Chaine || t.width != a["source_width"].EntierLong
                        || t.height != a["source_height"].EntierLong
                        || Math.Max(1, t.mipmapCount) != a["source_mips"].EntierLong
                        || (int)t.filterMode != a["filter"].EntierLong
                        || (int)t.wrapModeU != a["wrap_u"].EntierLong
                        || (int)t.wrapModeV != a["wrap_v"].EntierLong
                        || FabBits.F32(t.mipMapBias) != a["mip_bias"].Chaine)
                        throw Refus("reglages-de-la-texture:" + cle + " (" + t.name + " " + t.width
                            + "x" + t.height + " mips=" + t.mipmapCount + " filtre=" + t.filterMode
                            + " adressage=" + t.wrapModeU + "/" + t.wrapModeV + ")");
                    var lvl = (int)a["level"].EntierLong;
                    if (lvl < 0 || lvl >= Math.Max(1, t.mipmapCount))
                        throw Refus("niveau:" + cle + ":" + lvl);
                    var l = Math.Max(1, t.width >> lvl);
                    var h = Math.Max(1, t.height >> lvl);
                    var off = a["offset"].EntierLong;
                    var n = a["bytes"].EntierLong;
                    if (a["width"].EntierLong != l || a["height"].EntierLong != h
                        || n != 4L * l * h || off != fin || off + n > texels.Length)
                        throw Refus("niveau:" + cle + ":" + lvl);
                    // off+n has already been bounded by the blob length, so the int casts fit.
                    if (a["sha256"].Chaine != FabCj1.Sha256Hex(texels, (int)off, (int)n))
                        throw Refus("sha256-du-niveau:" + cle + ":" + lvl);
                    var octets = new Color32[l * h];
                    for (var i = 0; i < octets.Length; i++)
                    {
                        // Four consecutive bytes make one texel, in r, g, b, a order.
                        var o = (int)off + 4 * i;
                        octets[i] = new Color32(texels[o], texels[o + 1], texels[o + 2], texels[o + 3]);
                    }
                    // The constructor checks the level range and texel count again.
                    sortie.Add(new TexelsFiges(t, lvl, octets));
                    fin = off + n;
                }
                if (fin != texels.Length) throw Refus("octets-hors-des-niveaux");
                return sortie;
            }
            catch (KeyNotFoundException ex) { throw Refus("champ-absent:" + ex.Message); }
            catch (OverflowException ex) { throw Refus("entier-hors-bornes:" + ex.Message); }
            catch (InvalidOperationException ex)
                when (!ex.Message.StartsWith("texels-du-donneur:", StringComparison.Ordinal))
            { throw Refus("champ-mal-type:" + ex.Message); }
        }


        /// <summary>
        /// Returns the exception instead of throwing it, so call sites write throw Refus(...) and
        /// the compiler sees the throw.
        /// </summary>
        static InvalidOperationException Refus(string raison)
        {
            return new InvalidOperationException("texels-du-donneur:" + raison);
        }
    }
}
