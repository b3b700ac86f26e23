/*
 * Validates a GLB file before it is imported, working only on its raw bytes, its parsed JSON and
 * its image headers, and throws an InvalidOperationException whose message starts with RefusTag at
 * the first budget or structure it rejects. Verifier checks file size and then the GLB chunk
 * layout, and only then parses the JSON chunk. The JSON checks run in a fixed sequence: array
 * counts, compression extensions, primitives, buffers and bufferViews, accessors and decoded
 * geometry, images, and the node hierarchy. A Budgets value chooses the limits, either Corps or
 * Piece. An accepted file makes Verifier return without a result.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Refonte.Hermes
{
    // Précontrôle du GLB d'entrée AVANT import : budgets de taille, de structure,
    // de géométrie et d'images, refus tracé `CHR_GLB_PRECONTROLE_REFUSE`.
    //
    // Il s'exécute SUR OCTETS, JSON et IMAGES — jamais `JsonUtility.FromJson`, qui ne
    // lit que les champs directs d'un objet et ignorerait une extension imbriquée.
    public static class HermesGlbPreControle
    {
        /// <summary>
        /// Every refusal message starts with this tag, and Verifier relies on that prefix to tell a
        /// refusal apart from any other exception.
        /// </summary>
        public const string RefusTag = "CHR_GLB_PRECONTROLE_REFUSE";

        /// <summary>
        /// These defaults feed Budgets.Corps: 64 MB for the whole file, 4 MB for the JSON chunk,
        /// and 32 MB for the estimated decoded size of all accessors.
        /// </summary>
        public const long BudgetFichierOctets = 64L * 1024 * 1024;
        public const int BudgetJsonOctets = 4 * 1024 * 1024;
        public const int BudgetNoeuds = 512;
        public const int BudgetProfondeur = 32;
        public const int BudgetMeshes = 64;
        public const int BudgetPrimitives = 128;
        public const int BudgetImages = 8;
        public const int BudgetAccessors = 512;
        public const int BudgetBufferViews = 512;
        public const int BudgetBuffers = 2;
        public const int BudgetSkins = 4;
        /// <summary>
        /// Caps each accessor's count, and also the running totals of POSITION vertices and of
        /// indices across all primitives.
        /// </summary>
        public const int BudgetElementsAccessor = 180000;
        public const long BudgetAccessorsOctets = 32L * 1024 * 1024;

        /// <summary>
        /// Compared with little-endian values read by LireU32: the header word at offset 0 and the
        /// type word of each chunk.
        /// </summary>
        const uint MagieGlb = 0x46546C67u;
        const uint TypeChunkJson = 0x4E4F534Au;
        const uint TypeChunkBin = 0x004E4942u;

        // Budgets PARAMÉTRIQUES :
        //   « corps »  — budgets par défaut, textures décodées bornées à 8 Mo,
        //                4096 px de rive source ;
        //   « piece »  — textures décodées bornées à 16 Mo et éléments d'accessor
        //                doublés, le reste comme le corps.
        public struct Budgets { public string nom; public long fichierOctets; public int jsonOctets;
            public int noeuds; public int profondeur; public int meshes; public int primitives;
            public int images; public int accessors; public int bufferViews; public int buffers; public int skins;
            public long elementsAccessor; public long accessorsOctets;
            public long texturesDecodeesOctets; public int textureSourceMaxEdgePx;
            /// <summary>
            /// Corps copies every default constant and adds the two texture limits, which have no
            /// constant of their own.
            /// </summary>
            public static Budgets Corps { get { return new Budgets { nom = "corps",
                fichierOctets = BudgetFichierOctets, jsonOctets = BudgetJsonOctets, noeuds = BudgetNoeuds,
                profondeur = BudgetProfondeur, meshes = BudgetMeshes, primitives = BudgetPrimitives,
                images = BudgetImages, accessors = BudgetAccessors, bufferViews = BudgetBufferViews,
                buffers = BudgetBuffers, skins = BudgetSkins, elementsAccessor = BudgetElementsAccessor,
                accessorsOctets = BudgetAccessorsOctets, texturesDecodeesOctets = 8L * 1024 * 1024,
                textureSourceMaxEdgePx = 4096 }; } }
            /// <summary>
            /// Budgets is a struct, so b is a copy and changing it leaves Corps as it was; only the
            /// name, the decoded-texture limit and the element limit differ.
            /// </summary>
            public static Budgets Piece { get { Budgets b = Corps; b.nom = "piece";
                b.texturesDecodeesOctets = 16L * 1024 * 1024; b.elementsAccessor = 360000; return b; } }
        }

        public const int CartesDUnDerivePiece = 3;
        public const int MoitiesDUnePaire = 2;

        /// <summary>
        /// Validates against the Corps budgets.
        /// </summary>
        public static void Verifier(string glbPath)
        {
            Verifier(glbPath, Budgets.Corps);
        }
        /// <summary>
        /// The size check comes before ReadAllBytes, so an oversized file is never loaded into
        /// memory, and the chunk layout must pass before any JSON is parsed.
        /// </summary>
        public static void Verifier(string glbPath, Budgets budgets)
        {
            if (string.IsNullOrEmpty(glbPath) || !System.IO.File.Exists(glbPath))
                throw new InvalidOperationException(RefusTag + " : GLB introuvable (" + (glbPath ?? "(nul)") + ").");
            var info = new System.IO.FileInfo(glbPath);
            if (info.Length > budgets.fichierOctets)
                throw new InvalidOperationException(RefusTag + " : GLB de " + info.Length + " octets au-delà du budget de "
                    + budgets.fichierOctets + ".");
            var octets = System.IO.File.ReadAllBytes(glbPath);
            string json; long tailleBinaire;
            LireLesChunks(octets, out json, out tailleBinaire, budgets);
            try { VerifierLeJson(json, octets, tailleBinaire, budgets); }
            catch (Exception e)
            {
                // A refusal passes through unchanged; any other exception, such as a failed cast
                // when an animation or skin is not an object, becomes a refusal that names only
                // the exception type.
                if (e.Message.StartsWith(RefusTag, StringComparison.OrdinalIgnoreCase)) throw;
                Refuser("structure glTF illisible : " + e.GetType().Name);
            }
        }

        static void LireLesChunks(byte[] octets, out string json, out long tailleBinaire, Budgets budgets)
        {
            json = null; tailleBinaire = 0;
            // The GLB header is 12 bytes: the magic word at 0, the version at 4 and the declared
            // total length at 8.
            if (octets.Length < 12) throw new InvalidOperationException(RefusTag + " : en-tête GLB tronqué.");
            if (LireU32(octets, 0) != MagieGlb)
                throw new InvalidOperationException(RefusTag + " : ce fichier n'est pas un GLB.");
            long total = LireU32(octets, 8);
            // The version must be 2, and the declared length must equal the real byte count
            // exactly, so a file with trailing or missing bytes is refused.
            if (LireU32(octets, 4) != 2 || total != octets.Length)
            {
                Refuser("le GLB annonce " + total + " octets et n'en porte que " + octets.Length + ".");
            }
            int position = 12;
            // Each chunk starts with an 8-byte length and type header; if fewer than 8 bytes
            // remain after the last chunk, they are ignored.
            while (position + 8 <= octets.Length)
            {
                long longueur = LireU32(octets, position);
                uint type = LireU32(octets, position + 4);
                position += 8;
                // The sum is computed as a long, so a huge declared length cannot wrap around
                // before it is compared with the file size.
                if (longueur < 0 || position + longueur > octets.Length)
                {
                    Refuser("chunk GLB qui déborde du fichier (longueur=" + longueur + ").");
                }
                if (type == TypeChunkJson)
                {
                    // A second JSON chunk is refused rather than allowed to replace the first.
                    if (json != null) Refuser("deux chunks JSON.");
                    if (longueur > budgets.jsonOctets)
                        throw new InvalidOperationException(RefusTag + " : chunk JSON de " + longueur + " octets au-delà du budget de " + budgets.jsonOctets + ".");
                    json = System.Text.Encoding.UTF8.GetString(octets, position, (int)longueur);
                }
                else if (type == TypeChunkBin)
                {
                    // A second BIN chunk is refused once a non-empty one has been recorded; chunks
                    // of any other type are skipped without checks.
                    if (tailleBinaire != 0) Refuser("plusieurs chunks binaires");
                    tailleBinaire = longueur;
                }
                position += (int)longueur;
                // Chunks are padded to 4 bytes; for example, 13 data bytes starting at 20 end at
                // 33, and reading continues at 36.
                int alignement = position % 4;
                if (alignement != 0) position += 4 - alignement;
            }
            // A JSON chunk that is missing, or that decodes to an empty string, is refused.
            if (string.IsNullOrEmpty(json))
                throw new InvalidOperationException(RefusTag + " : GLB sans chunk JSON.");
        }

        static void VerifierLeJson(string json, byte[] octets, long tailleBinaire, Budgets budgets)
        {
            JObject racine;
            // Duplicate property names make parsing fail, so two keys with the same name cannot
            // hide one value behind another.
            try { racine = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); }
            catch (Exception e)
            {
                throw new InvalidOperationException(RefusTag + " : JSON glTF illisible (" + e.GetType().Name + ").");
            }
            // Every top-level array must be absent or an array within its budget; textures and
            // samplers share the images limit, materials uses the meshes limit, and animations and
            // scenes use the skins limit.
            Borner(racine, "nodes", budgets.noeuds); Borner(racine, "meshes", budgets.meshes);
            Borner(racine, "images", budgets.images); Borner(racine, "accessors", budgets.accessors);
            Borner(racine, "bufferViews", budgets.bufferViews); Borner(racine, "buffers", budgets.buffers);
            Borner(racine, "skins", budgets.skins);
            Borner(racine, "textures", budgets.images); Borner(racine, "materials", budgets.meshes);
            Borner(racine, "animations", budgets.skins); Borner(racine, "scenes", budgets.skins);
            Borner(racine, "samplers", budgets.images);
            // Aucune extension de COMPRESSION sans budget de décompression explicite.
            foreach (var token in racine.Descendants())
            {
                // Descendants walks the tree at every depth and only property names are matched,
                // so one of these extension objects nested inside a mesh primitive or a texture is
                // caught as well.
                var prop = token as JProperty;
                if (prop == null) continue;
                if (prop.Name == "KHR_draco_mesh_compression"
                    || prop.Name == "EXT_meshopt_compression"
                    || prop.Name == "KHR_texture_basisu")
                    Refuser("compression sans budget de décompression : " + prop.Name);
            }
            // Primitives are summed over all meshes, and a mesh without a primitives array adds 0.
            var meshes = racine["meshes"] as JArray;
            if (meshes != null)
            {
                int primitives = 0;
                foreach (var mesh in meshes)
                {
                    var primitive = mesh["primitives"] as JArray;
                    primitives += primitive != null ? primitive.Count : 0;
                }
                if (primitives > budgets.primitives)
                    throw new InvalidOperationException(RefusTag + " : " + primitives + " primitives au-delà du budget de " + budgets.primitives + ".");
            }
            // Each check throws at its first failure, so a later check only sees JSON that passed
            // the earlier ones.
            VerifierLesBuffers(racine, tailleBinaire, budgets);
            VerifierLesAccessors(racine, budgets);
            VerifierLesImages(racine, octets, budgets);
            VerifierLeGrapheDeNoeuds(racine, budgets);
        }

        /// <summary>
        /// An absent key passes; a key whose value is not an array is refused, and so is an array
        /// longer than the budget.
        /// </summary>
        static void Borner(JObject racine, string tableau, int budget)
        {
            var valeur = racine[tableau] as JArray;
            if (racine[tableau] != null && valeur == null)
                Refuser(tableau + " doit être un tableau");
            if (valeur != null && valeur.Count > budget)
                throw new InvalidOperationException(RefusTag + " : " + valeur.Count + " « " + tableau + " » au-delà du budget de " + budget + ".");
        }

        static void VerifierLesBuffers(JObject racine, long tailleBinaire, Budgets budgets)
        {
            var buffers = racine["buffers"] as JArray;
            if (buffers != null)
                for (int i = 0; i < buffers.Count; i++)
                {
                    // byteLength defaults to 0 when absent, and a negative value is refused.
                    long longueur = LireEntier(buffers[i], "byteLength", 0);
                    if (longueur < 0) Refuser("buffer de longueur négative");
                    // A buffer with a uri must hold an inline base64 data URI that decodes to at
                    // least its declared byteLength.
                    if (buffers[i]["uri"] != null && LireDataUri(buffers[i]["uri"], budgets).Length < longueur)
                        Refuser("buffer data: tronqué");
                    // A buffer without a uri points into the BIN chunk, so its byteLength may not
                    // exceed that chunk's length.
                    if (longueur > budgets.fichierOctets || (buffers[i]["uri"] == null && longueur > tailleBinaire))
                        throw new InvalidOperationException(RefusTag + " : buffer[" + i + "] annonce " + longueur + " octets pour un chunk binaire de " + tailleBinaire + ".");
                }
            var views = racine["bufferViews"] as JArray;
            if (views == null) return;
            for (int i = 0; i < views.Count; i++)
            {
                long depart = LireEntier(views[i], "byteOffset", 0);
                long longueur = LireEntier(views[i], "byteLength", 0);
                long indexBuffer = LireEntier(views[i], "buffer", -1);
                if (buffers == null || indexBuffer < 0 || indexBuffer >= buffers.Count) Refuser("bufferView sans buffer");
                // The capacity is the buffer's declared byteLength, which the loop above has
                // already bounded.
                long capacite = LireEntier(buffers[(int)indexBuffer], "byteLength", 0);
                // The end is checked as longueur > capacite - depart, so no addition can overflow;
                // with a capacity of 100, offset 90 and length 20, 20 > 10 refuses the view.
                if (depart < 0 || longueur < 0 || depart > capacite || longueur > capacite - depart)
                    throw new InvalidOperationException(RefusTag + " : bufferView[" + i + "] sort du chunk binaire (" + depart + "+" + longueur + " > " + tailleBinaire + ").");
            }
        }

        /// <summary>
        /// Always throws, so no code after a call to it runs.
        /// </summary>
        static void Refuser(string raison)
        {
            throw new InvalidOperationException(RefusTag + " : " + raison);
        }

        static byte[] LireDataUri(JToken token, Budgets budgets)
        {
            string uri = token != null && token.Type == JTokenType.String ? (string)token : null;
            if (string.IsNullOrEmpty(uri) || !uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                Refuser("URI externe interdite avant import");
            int virgule = uri.IndexOf(',');
            // The header before the first comma must end in ";base64", and the payload may have at
            // most jsonOctets characters.
            if (virgule < 0 || !uri.Substring(0, virgule).EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                || uri.Length - virgule - 1 > budgets.jsonOctets)
                Refuser("URI data: non bornée ou hors format");
            try { return Convert.FromBase64String(uri.Substring(virgule + 1)); }
            catch (FormatException) { Refuser("URI data: base64 illisible"); return null; }
        }

        static void VerifierLesAccessors(JObject racine, Budgets budgets)
        {
            var accessors = racine["accessors"] as JArray;
            var views = racine["bufferViews"] as JArray;
            long acc = 0;
            if (accessors != null)
                foreach (var accessor in accessors)
                {
                    long count = LireEntier(accessor, "count", 0);
                    // Every accessor needs a count from 1 to elementsAccessor, so an absent or
                    // zero count is refused.
                    if (count <= 0 || count > budgets.elementsAccessor) Refuser("accessor.count hors budget");
                    string type = (string)accessor["type"];
                    // Number of components per element for each glTF accessor type; any other type
                    // gives 0 and is refused.
                    int composants = type == "SCALAR" ? 1 : type == "VEC2" ? 2 : type == "VEC3" ? 3
                        : type == "VEC4" || type == "MAT2" ? 4 : type == "MAT3" ? 9 : type == "MAT4" ? 16 : 0;
                    long composant = LireEntier(accessor, "componentType", 0);
                    // Component byte size for each glTF componentType code: 1 for the byte types,
                    // 2 for the short types, 4 for unsigned int and float.
                    int octetsComposant = composant == 5120 || composant == 5121 ? 1
                        : composant == 5122 || composant == 5123 ? 2
                        : composant == 5125 || composant == 5126 ? 4 : 0;
                    if (composants == 0 || octetsComposant == 0) Refuser("accessor de type inconnu");
                    // The decoded estimate counts 4 bytes per component whatever the
                    // componentType; a VEC3 accessor with a count of 1000 adds 12,000 bytes.
                    acc += count * composants * 4L;
                    if (acc > budgets.accessorsOctets) Refuser("accessors décodés hors budget");
                    // Sparse accessors are refused outright rather than measured.
                    if (accessor["sparse"] != null) Refuser("accessor sparse non pris en charge par ce précontrôle");
                    long depart = LireEntier(accessor, "byteOffset", 0);
                    if (depart < 0) Refuser("accessor.byteOffset négatif");
                    if (accessor["bufferView"] != null)
                    {
                        long indexView = LireEntier(accessor, "bufferView", -1);
                        if (views == null || indexView < 0 || indexView >= views.Count) Refuser("accessor.bufferView inexistant");
                        var view = views[(int)indexView];
                        // Element size in bytes; MAT2 and MAT3 columns are padded to 4 bytes, so
                        // MAT2 with 1-byte components gives 2 * 4 = 8 bytes instead of 4.
                        long lignee = composants * octetsComposant;
                        if (type == "MAT2" || type == "MAT3")
                        {
                            int colonne = type == "MAT2" ? 2 : 3;
                            lignee = colonne * ((colonne * octetsComposant + 3) / 4 * 4);
                        }
                        // byteStride defaults to the element size and must lie between that size
                        // and 252; the last element must end inside the view, so 100 float VEC3
                        // elements with stride 12 need 99 * 12 + 12 = 1200 bytes after the offset.
                        long enjambee = LireEntier(view, "byteStride", lignee);
                        long longueur = LireEntier(view, "byteLength", 0);
                        if (enjambee < lignee || enjambee > 252 || depart > longueur || (count - 1) * enjambee + lignee > longueur - depart)
                            Refuser("accessor sort de son bufferView");
                    }
                }
            // The vertex and index totals are summed across all primitives of all meshes.
            var meshes = racine["meshes"] as JArray;
            long sommetsDecodes = 0, trianglesDecodes = 0;
            if (meshes != null)
                foreach (var mesh in meshes)
                {
                    var primitives = mesh["primitives"] as JArray;
                    if (primitives == null) continue;
                    foreach (var primitive in primitives)
                    {
                        var attributs = primitive["attributes"] as JObject;
                        long sommets = CompteAccessor(accessors, attributs != null ? attributs["POSITION"] : null);
                        sommetsDecodes += sommets;
                        // A primitive without indices adds its vertex count to the index tally
                        // instead.
                        trianglesDecodes += primitive["indices"] != null ? CompteAccessor(accessors, primitive["indices"]) : sommets;
                        var morphs = primitive["targets"] as JArray;
                        if (morphs != null)
                        {
                            if (morphs.Count > 8) Refuser("trop de cibles de morphing");
                            // Each morph target adds three 12-byte attributes per vertex; 1000
                            // vertices with 2 targets add 1000 * 2 * 36 = 72,000 bytes.
                            acc += sommets * morphs.Count * 3 * 4L * 3;
                        }
                        // The totals are cumulative and are checked after each primitive, so the
                        // first primitive that crosses a limit stops the scan.
                        if (sommetsDecodes > budgets.elementsAccessor || trianglesDecodes > budgets.elementsAccessor || acc > budgets.accessorsOctets)
                            Refuser("géométrie brute décodée hors budget");
                    }
                }
            // Channels and samplers of each animation are bounded by the primitives budget.
            var animations = racine["animations"] as JArray;
            if (animations != null)
                foreach (JObject animation in animations)
                {
                    Borner(animation, "channels", budgets.primitives);
                    Borner(animation, "samplers", budgets.primitives);
                }
            var skins = racine["skins"] as JArray;
            // The joints of each skin are bounded by the node budget.
            if (skins != null) foreach (JToken token in skins) Borner((JObject)token, "joints", budgets.noeuds);
        }

        /// <summary>
        /// Returns the count of the referenced accessor, or 0 when there is no reference; a
        /// reference that is not an integer index into accessors is refused.
        /// </summary>
        static long CompteAccessor(JArray accessors, JToken reference)
        {
            if (reference == null) return 0;
            long index;
            if (reference.Type != JTokenType.Integer || !long.TryParse(reference.ToString(), out index) || accessors == null || index < 0 || index >= accessors.Count)
            {
                Refuser("index d'accessor invalide");
                return 0;
            }
            return LireEntier(accessors[(int)index], "count", 0);
        }

        static void VerifierLesImages(JObject racine, byte[] octets, Budgets budgets)
        {
            var images = racine["images"] as JArray;
            var views = racine["bufferViews"] as JArray;
            var buffers = racine["buffers"] as JArray;
            if (images == null) return;
            long pixels = 0;
            // The start of the BIN chunk is found once, because several images may point into it.
            int binaire = TrouverLeDebutDuChunkBinaire(octets);
            for (int depart = 0; depart < images.Count; depart++)
            {
                byte[] source = octets; long position, longueur;
                // An image's bytes come from three places: its own data URI, a bufferView into a
                // data-URI buffer, or a bufferView into the BIN chunk.
                if (images[depart]["uri"] != null) { source = LireDataUri(images[depart]["uri"], budgets); position = 0; longueur = source.Length; }
                else
                {
                    long index = LireEntier(images[depart], "bufferView", -1);
                    if (views == null || index < 0 || index >= views.Count) Refuser("image sans bufferView valide");
                    var view = views[(int)index];
                    int indexBuffer = (int)LireEntier(view, "buffer", -1);
                    if (buffers == null || indexBuffer < 0 || indexBuffer >= buffers.Count) Refuser("image sans buffer valide");
                    if (buffers[indexBuffer]["uri"] != null) { source = LireDataUri(buffers[indexBuffer]["uri"], budgets); position = LireEntier(view, "byteOffset", 0); }
                    else { if (binaire < 0) Refuser("image sans chunk binaire"); position = binaire + LireEntier(view, "byteOffset", 0); }
                    longueur = LireEntier(view, "byteLength", 0);
                }
                // The range is checked against the source it will be read from before any header
                // byte is read.
                if (position < 0 || longueur < 0 || position > source.Length || longueur > source.Length - position) Refuser("image hors buffer");
                int largeur, hauteur;
                // Only PNG and JPEG headers give dimensions here; any other format is refused.
                if (!TryLireLesDimensions(source, (int)position, (int)longueur, out largeur, out hauteur)) Refuser("image de format non borné (PNG/JPEG requis)");
                int ligne = budgets.textureSourceMaxEdgePx;
                if (largeur > ligne || hauteur > ligne) Refuser("image[" + depart + "] déclare " + largeur + "x" + hauteur + " au-delà du budget");
                // Decoded size is estimated at 4 bytes per pixel times 4/3: one 1024x1024 image
                // counts 5,592,405 bytes, so two of them exceed the 8 MB of Corps but fit within
                // the 16 MB of Piece.
                pixels += (long)largeur * hauteur * 4 * 4 / 3;
                if (pixels > budgets.texturesDecodeesOctets) Refuser("cumul des images décodées hors budget");
            }
        }

        /// <summary>
        /// Walks the chunks with the same padding as LireLesChunks and returns the data offset of
        /// the first BIN chunk, or -1 if there is none or a chunk overruns the file.
        /// </summary>
        static int TrouverLeDebutDuChunkBinaire(byte[] octets)
        {
            int position = 12;
            while (position + 8 <= octets.Length)
            {
                long longueur = LireU32(octets, position);
                uint type = LireU32(octets, position + 4);
                position += 8;
                if (longueur < 0 || position + longueur > octets.Length) return -1;
                if (type == TypeChunkBin) return position;
                position += (int)longueur;
                int reste = position % 4;
                if (reste != 0) position += 4 - reste;
            }
            return -1;
        }

        /// <summary>
        /// Reads width and height from the image header alone, without decoding, and returns false
        /// for anything it cannot place inside the given range.
        /// </summary>
        public static bool TryLireLesDimensions(byte[] octets, int depart, int longueur, out int largeur, out int hauteur)
        {
            largeur = 0; hauteur = 0;
            if (octets == null || depart < 0 || longueur <= 0 || (long)depart + longueur > octets.Length) return false;
            // For PNG, the width and height of the IHDR chunk sit big-endian at offsets 16 and 20;
            // a value above int range becomes negative and fails the positivity test.
            if (longueur >= 24 && octets[depart] == 137 && octets[depart + 1] == 'P' && octets[depart + 2] == 'N' && octets[depart + 3] == 'G')
            {
                largeur = (int)LireU32BigEndian(octets, depart + 16);
                hauteur = (int)LireU32BigEndian(octets, depart + 20);
                return largeur > 0 && hauteur > 0;
            }
            // For JPEG, segments are walked from just after the start marker until a frame header
            // is found.
            if (longueur >= 4 && octets[depart] == 0xff && octets[depart + 1] == 0xd8)
            {
                int position = depart + 2, fin = depart + longueur;
                while (position + 4 <= fin)
                {
                    if (octets[position] != 0xff) return false;
                    byte marqueur = octets[position + 1];
                    // Standalone markers carry no length field and are skipped two bytes at a
                    // time.
                    if (marqueur == 0xd8 || marqueur == 0x01 || (marqueur >= 0xd0 && marqueur <= 0xd7)) { position += 2; continue; }
                    // The big-endian length includes its own two bytes, which is why a value below
                    // 2 is invalid.
                    int taille = (octets[position + 2] << 8) | octets[position + 3];
                    if (taille < 2 || position + 2 + taille > fin) return false;
                    // Frame header markers; the ranges skip C4, C8 and CC, which do not carry
                    // dimensions.
                    bool cadre = marqueur >= 0xc0 && marqueur <= 0xc3 || marqueur >= 0xc5 && marqueur <= 0xc7 || marqueur >= 0xc9 && marqueur <= 0xcb || marqueur >= 0xcd && marqueur <= 0xcf;
                    if (cadre)
                    {
                        if (position + 9 > fin) return false;
                        // After the length comes one precision byte, then the height and then the
                        // width, each 16-bit big-endian.
                        hauteur = (octets[position + 5] << 8) | octets[position + 6];
                        largeur = (octets[position + 7] << 8) | octets[position + 8];
                        return largeur > 0 && hauteur > 0;
                    }
                    // Skips the whole segment: 2 marker bytes plus its length.
                    position += 2 + taille;
                }
            }
            return false;
        }

        static void VerifierLeGrapheDeNoeuds(JObject racine, Budgets budgets)
        {
            var noeuds = racine["nodes"] as JArray;
            if (noeuds == null || noeuds.Count == 0) return;
            // Counts how often each node is listed as a child; the hierarchy must be a forest.
            int[] parents = new int[noeuds.Count];
            foreach (var noeud in noeuds)
            {
                var children = noeud["children"] as JArray;
                if (noeud["children"] != null && children == null) Refuser("children doit être un tableau");
                if (children == null) continue;
                if (children.Count > budgets.noeuds) Refuser("trop d'enfants");
                for (int enfant = 0; enfant < children.Count; enfant++)
                {
                    long index = LireEntier(children, enfant, -1);
                    if (index < 0 || index >= noeuds.Count) Refuser("nœud enfant inexistant");
                    // A node listed under two parents, or twice under the same parent, is refused.
                    if (++parents[index] > 1) Refuser("nœud à plusieurs parents");
                }
            }
            // Colors are 0 for unvisited, 1 for on the current path and 2 for measured; hauteurs
            // keeps the height of each measured subtree.
            byte[] couleurs = new byte[noeuds.Count];
            int[] hauteurs = new int[noeuds.Count];
            // Starting from every node, and not only from roots, makes a cycle that no root
            // reaches still get visited and refused.
            for (int depart = 0; depart < noeuds.Count; depart++) Descendre(noeuds, depart, couleurs, hauteurs, 0, budgets);
        }

        /// <summary>
        /// Returns the height of the subtree under index, meaning the longest chain of children
        /// below it.
        /// </summary>
        static int Descendre(JArray noeuds, int index, byte[] couleurs, int[] hauteurs, int profondeur, Budgets budgets)
        {
            // With the default limit of 32, a root is at depth 0 and any node at depth 33 is
            // refused.
            if (profondeur > budgets.profondeur) Refuser("hiérarchie de profondeur hors budget");
            if (couleurs[index] == 1) Refuser("hiérarchie glTF CYCLIQUE");
            // Mémoïsation : un sous-arbre déjà mesuré n'est pas réexploré, seule sa
            // hauteur est reportée sur la profondeur courante.
            if (couleurs[index] == 2)
            {
                // If node 0 is a leaf that was measured first at depth 0, reaching it later at
                // depth 33 from its real root is still refused here.
                if (profondeur + hauteurs[index] > budgets.profondeur) Refuser("hiérarchie de profondeur hors budget");
                return hauteurs[index];
            }
            couleurs[index] = 1;
            int remontee = 0;
            var enfants = noeuds[index]["children"] as JArray;
            if (enfants != null)
                for (int position = 0; position < enfants.Count; position++)
                    remontee = Math.Max(remontee, 1 + Descendre(noeuds, (int)LireEntier(enfants, position, -1), couleurs, hauteurs, profondeur + 1, budgets));
            // A subtree taller than the budget is refused even when its start was measured at
            // depth 0.
            if (remontee > budgets.profondeur) Refuser("hiérarchie de profondeur hors budget");
            couleurs[index] = 2;
            hauteurs[index] = remontee;
            return remontee;
        }

        /// <summary>
        /// Returns the default when the key is absent; a non-integer value or one that does not fit
        /// a long is refused.
        /// </summary>
        static long LireEntier(JToken conteneur, string clef, long defaut)
        {
            var valeur = conteneur != null ? conteneur[clef] : null;
            if (valeur == null) return defaut;
            // The refusal raised for a non-integer value is itself caught here, so it surfaces as
            // the out-of-capacity message naming the key.
            try { if (valeur.Type != JTokenType.Integer) Refuser("entier attendu : " + clef); return valeur.Value<long>(); }
            catch (Exception) { throw new InvalidOperationException(RefusTag + " : « " + clef + " » hors capacité — valeur illisible, refusée."); }
        }

        /// <summary>
        /// This array variant does not refuse: a non-integer entry or an index out of range returns
        /// the default, and callers treat -1 as invalid.
        /// </summary>
        static long LireEntier(JArray tableau, int index, long defaut)
        {
            if (tableau == null || index < 0 || index >= tableau.Count || tableau[index].Type != JTokenType.Integer) return defaut;
            try { return tableau[index].Value<long>(); }
            catch (Exception) { throw new InvalidOperationException(RefusTag + " : index de nœud hors capacité — valeur illisible, refusée."); }
        }

        /// <summary>
        /// GLB header fields are little-endian.
        /// </summary>
        static uint LireU32(byte[] octets, int position)
        {
            return (uint)octets[position] | (uint)octets[position + 1] << 8 | (uint)octets[position + 2] << 16 | (uint)octets[position + 3] << 24;
        }

        /// <summary>
        /// PNG header fields are big-endian.
        /// </summary>
        static uint LireU32BigEndian(byte[] octets, int position)
        {
            return (uint)(octets[position] << 24 | octets[position + 1] << 16 | octets[position + 2] << 8 | octets[position + 3]);
        }
    }
}
