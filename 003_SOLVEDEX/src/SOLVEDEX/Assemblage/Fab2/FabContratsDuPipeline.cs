/*
 * Builds and reads the contracts a Fab build consults. FabContratDeRendu inspects live Unity
 * shaders and turns each one into a JSON entry with sorted properties, filtered keywords, tags and
 * passes. It throws on an unsupported shader, an unknown property type or a texture missing from
 * the usage table. Document then sorts those entries and adds the texture policy, and VueDuLien
 * narrows a document to one binding. FabContrats takes the donor, component schema, render
 * contract and runtime ABI documents, copies them into typed lists and lookup tables, and can
 * rebuild the ABI document to compare it byte for byte with the one supplied. The last three
 * classes hold what is read from a donor inside Unity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SOLVEDEX.Assemblage.Fab2
{
    // -------------------------------------------------------------------------------- rendu

    /// <summary>
    /// Le contrat de rendu §6.1 tel que Unity l'observe, et sa table d'usages commitée :
    /// regénérer ne devine pas, un type de propriété ou un usage de texture inconnu casse.
    /// </summary>
    public static class FabContratDeRendu
    {
        /// <summary>
        /// Document writes this value under "schema".
        /// </summary>
        public const string Schema = "solvedex.fab-render-contract/2";

        /// <summary>Les shaders personnalisés des donneurs.</summary>
        public static readonly string[] ShadersDuDonneur =
        {
            "SOLVEDEX/Visage/TroisElements",
            "Toony Colors Pro 2/User/Characters",
            "UU/Refonte/CreatureToon",
            "UU/Refonte/CreatureToonTextured",
        };

        /// <summary>
        /// LienDe searches this array before the donor array, so a shader name listed in both would
        /// be bound as "pieces".
        /// </summary>
        public static readonly string[] ShadersDesPieces = { "Shader Graphs/glTF-pbrMetallicRoughness" };

        // usage de chaque texture, par shader et propriété (§6.1)
        public static readonly Dictionary<string, string> Usages = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "SOLVEDEX/Visage/TroisElements|_MainTex", "color" },
            { "SOLVEDEX/Visage/TroisElements|_MasqueVisage", "mask" },
            { "Toony Colors Pro 2/User/Characters|_MainTex", "color" },
            { "Toony Colors Pro 2/User/Characters|_Ramp", "color" },
            { "UU/Refonte/CreatureToonTextured|_MainTex", "color" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|baseColorTexture", "color" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|emissiveTexture", "color" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|metallicRoughnessTexture", "mask" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|normalTexture", "normal" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|occlusionTexture", "mask" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|transmissionTexture", "mask" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|unity_Lightmaps", "color" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|unity_LightmapsInd", "mask" },
            { "Shader Graphs/glTF-pbrMetallicRoughness|unity_ShadowMasks", "mask" },
        };

        /// <summary>
        /// Empty pass list used for every entry whose binding is not "pieces".
        /// </summary>
        private static readonly string[] AucunePasse = new string[0];

        // valeurs possibles des tags des pièces
        private static readonly KeyValuePair<string, string[]>[] TagsDesPieces =
            {
                new KeyValuePair<string, string[]>("MotionVector", new[] { "", "User" }),
                new KeyValuePair<string, string[]>("RenderType", new[] { "Opaque", "Transparent", "TransparentCutout" }),
            };

        // les passes déclarées pour le shader des pièces
        private static readonly string[] PassesDesPieces =
            {
                "DepthOnly", "MOTIONVECTORS", "RayTracingPrepass",
                "TransparentBackface", "TransparentDepthPostpass", "TransparentDepthPrepass",
            };

        /// <summary>
        /// Allow-list for "pieces" entries. Entree drops any keyword of a pieces shader that is not
        /// listed here, so generator keywords outside this set never reach the contract.
        /// </summary>
        private static readonly string[] MotsClesDuGenerateurDesPieces =
            {
                "_ALPHATEST_ON", "_CLEARCOAT", "_DISABLE_SSR_TRANSPARENT", "_EMISSIVE",
                "_ENABLE_FOG_ON_TRANSPARENT", "_OCCLUSION", "_SPECULAR_SETUP",
                "_SURFACE_TYPE_TRANSPARENT", "_TEXTURE_TRANSFORM", "_TRANSMISSION", "_UV_CHANNEL_SELECT",
            };

        // propriétés propres à la cible, ignorées au relevé des propriétés
        public static readonly string[] ProprietesPropresALaCible = { "_XRMotionVectorsPass" };

        /// <summary>Le lien avec lequel un shader est compilé, ou null s'il ne l'est d'aucun.</summary>
        public static string LienDe(string nomDuShader)
        {
            // Ordinal, exact matching. "UU/Refonte/CreatureToon" gives "donor", the glTF shader
            // gives "pieces", and a name in neither array gives null.
            if (Array.IndexOf(ShadersDesPieces, nomDuShader) >= 0) return "pieces";
            if (Array.IndexOf(ShadersDuDonneur, nomDuShader) >= 0) return "donor";
            return null;
        }

        /// <summary>Les profils d'exécution du lien (§6.1) : « piece » pour les pièces, « body » sinon.</summary>
        public static string[] ProfilsDuLien(string lien)
        {
            // Only the exact string "pieces" yields "piece". Any other value, including "donor"
            // and null, yields "body".
            return lien == "pieces" ? new[] { "piece" } : new[] { "body" };
        }

        /// <summary>La politique de format de textures par plateforme et par usage (§6.2).</summary>
        public static FabJsonValeur PolitiqueDeTextures()
        {
            // The usage keys are the same three values the Usages table assigns (color, mask,
            // normal), so each texture usage has one format list per platform.
            FabJsonValeur android = FabJson.Objet();
            android.Poser("color", Liste("astc4x4"));
            android.Poser("mask", Liste("astc5x5"));
            android.Poser("normal", Liste("astc4x4"));
            FabJsonValeur windows = FabJson.Objet();
            windows.Poser("color", Liste("bc7"));
            windows.Poser("mask", Liste("bc7"));
            windows.Poser("normal", Liste("bc7"));
            FabJsonValeur politique = FabJson.Objet();
            politique.Poser("android", android);
            politique.Poser("windows", windows);
            return politique;
        }

        /// <summary>
        /// Float and Range both map to "float". Any other member of the enum throws, so a new
        /// property kind stops generation instead of being written with a guessed type.
        /// </summary>
        public static string TypeDePropriete(UnityEngine.Rendering.ShaderPropertyType t)
        {
            switch (t)
            {
                case UnityEngine.Rendering.ShaderPropertyType.Float:
                case UnityEngine.Rendering.ShaderPropertyType.Range: return "float";
                case UnityEngine.Rendering.ShaderPropertyType.Int: return "int";
                case UnityEngine.Rendering.ShaderPropertyType.Color: return "color";
                case UnityEngine.Rendering.ShaderPropertyType.Vector: return "vector";
                case UnityEngine.Rendering.ShaderPropertyType.Texture: return "texture";
                default: throw new InvalidOperationException("contrat de rendu : type de propriété inconnu : " + t);
            }
        }

        /// <summary>
        /// Preconditions: the shader is non-null and supported on the current device, or this
        /// throws before anything is built. sorteDeSource and empreinteDeSource are written as
        /// given, without checks.
        /// </summary>
        public static FabJsonValeur Entree(
            Shader s, string lien, string[] profils, string sorteDeSource, string empreinteDeSource)
        {
            if (s == null) throw new InvalidOperationException("contrat de rendu : shader absent");
            if (!s.isSupported) throw new InvalidOperationException("contrat de rendu : shader non supporté par ce périphérique : " + s.name);
            FabJsonValeur proprietes = FabJson.Tableau();
            int n = s.GetPropertyCount();
            HashSet<string> vues = new HashSet<string>(StringComparer.Ordinal);
            // Indices are visited in ordinal order of property name, so the output does not depend
            // on declaration order. For example "_Ramp" and "_MainTex" come out as _MainTex then
            // _Ramp, because 'M' sorts before 'R'.
            foreach (int i in Enumerable.Range(0, n).OrderBy((i) => s.GetPropertyName(i), StringComparer.Ordinal))
            {
                string nom = s.GetPropertyName(i);
                // Target-only properties are skipped before the duplicate check, so they are
                // neither recorded nor counted as duplicates.
                if (Array.IndexOf(ProprietesPropresALaCible, nom) >= 0) continue;
                // HashSet.Add returns false on a second occurrence of a name, which turns a
                // repeated property name into an exception.
                if (!vues.Add(nom)) throw new InvalidOperationException("contrat de rendu : propriété en double : " + s.name + "." + nom);
                string type = TypeDePropriete(s.GetPropertyType(i));
                FabJsonValeur p = FabJson.Objet();
                p.Poser("name", FabJson.Chaine(nom));
                p.Poser("type", FabJson.Chaine(type));
                string usage = null;
                // Only textures are looked up, under the key "shader name|property name". For
                // example "Toony Colors Pro 2/User/Characters|_Ramp" gives "color". A texture with
                // no key throws, and non-texture properties keep usage null, which is written as
                // JSON null.
                if (type == "texture" && !Usages.TryGetValue(s.name + "|" + nom, out usage))
                    throw new InvalidOperationException("contrat de rendu : texture sans usage dans la table commitée : " + s.name + "|" + nom);
                p.Poser("usage", usage == null ? FabJson.Nul() : FabJson.Chaine(usage));
                proprietes.Ajouter(p);
            }
            FabJsonValeur motsCles = FabJson.Tableau();
            UnityEngine.Rendering.LocalKeywordSpace espace = s.keywordSpace;
            // Distinct drops repeated keyword names. For pieces the allow-list filter follows,
            // then an ordinal sort that makes the array order stable.
            IEnumerable<string> kws = espace.keywordNames.Distinct();
            if (lien == "pieces")
                kws = kws.Where((k) => Array.IndexOf(MotsClesDuGenerateurDesPieces, k) >= 0);
            foreach (string k in kws.OrderBy((k) => k, StringComparer.Ordinal))
                motsCles.Ajouter(FabJson.Chaine(k));
            FabJsonValeur tags = FabJson.Tableau();
            if (lien == "pieces")
            {
                // Tags of pieces entries come from the fixed TagsDesPieces table, not from the
                // shader itself.
                foreach (KeyValuePair<string, string[]> cle in TagsDesPieces)
                {
                    FabJsonValeur t = FabJson.Objet();
                    t.Poser("name", FabJson.Chaine(cle.Key));
                    t.Poser("values", Liste(cle.Value));
                    tags.Ajouter(t);
                }
            }
            else
            {
                // un shader de donneur ne porte que le tag RenderType de son premier sous-shader
                FabJsonValeur t = FabJson.Objet();
                t.Poser("name", FabJson.Chaine("RenderType"));
                // Reads RenderType from subshader index 0 only. A null tag name is written as an
                // empty string, so the values array always holds exactly one string.
                t.Poser("values", Liste(s.FindSubshaderTagValue(0, new UnityEngine.Rendering.ShaderTagId("RenderType")).name ?? string.Empty));
                tags.Ajouter(t);
            }
            // Keys are set in alphabetical order: binding, keywords, name, passes, profiles,
            // properties, source_kind, source_sha256, tags.
            FabJsonValeur document = FabJson.Objet();
            document.Poser("binding", FabJson.Chaine(lien));
            document.Poser("keywords", motsCles);
            document.Poser("name", FabJson.Chaine(s.name));
            // Pieces entries list the fixed PassesDesPieces names. Every other binding gets an
            // empty array.
            document.Poser("passes", Liste(lien == "pieces" ? PassesDesPieces : AucunePasse));
            FabJsonValeur profs = FabJson.Tableau();
            foreach (string profil in profils) profs.Ajouter(FabJson.Chaine(profil));
            document.Poser("profiles", profs);
            document.Poser("properties", proprietes);
            document.Poser("source_kind", FabJson.Chaine(sorteDeSource));
            document.Poser("source_sha256", FabJson.Chaine(empreinteDeSource));
            document.Poser("tags", tags);
            return document;
        }

        /// <summary>La vue du rendu propre à un lien : seules les entrées de ce lien subsistent,
        /// les autres clés du document se répétant telles quelles.</summary>
        public static FabJsonValeur VueDuLien(FabJsonValeur rendu, string lien)
        {
            // Entries without a "binding" key, or whose binding differs by ordinal comparison, are
            // left out of the view.
            FabJsonValeur shaders = FabJson.Tableau();
            foreach (FabJsonValeur e in rendu["shaders"].Elements)
            {
                if (e.Contient("binding") && string.Equals(e["binding"].Chaine, lien, StringComparison.Ordinal))
                    shaders.Ajouter(e);
            }
            FabJsonValeur vue = FabJson.Objet();
            // Every top-level key of the document is repeated in its original order. Only the
            // value under "shaders" is swapped for the filtered array.
            foreach (KeyValuePair<string, FabJsonValeur> paire in rendu.Paires)
                vue.Poser(paire.Key, paire.Key == "shaders" ? shaders : paire.Value);
            return vue;
        }

        /// <summary>
        /// Entries are sorted by their "name" string in ordinal order, so each entry must carry a
        /// name. The texture policy is rebuilt on every call rather than taken from the entries.
        /// </summary>
        public static FabJsonValeur Document(IEnumerable<FabJsonValeur> entrees)
        {
            FabJsonValeur shaders = FabJson.Tableau();
            foreach (FabJsonValeur e in entrees.OrderBy((e) => e["name"].Chaine, StringComparer.Ordinal)) shaders.Ajouter(e);
            FabJsonValeur document = FabJson.Objet();
            document.Poser("schema", FabJson.Chaine(Schema));
            document.Poser("shaders", shaders);
            document.Poser("texture_policy", PolitiqueDeTextures());
            return document;
        }

        /// <summary>
        /// Wraps each given string as a JSON string in a new array, keeping argument order.
        /// </summary>
        private static FabJsonValeur Liste(params string[] valeurs)
        {
            FabJsonValeur a = FabJson.Tableau();
            foreach (string v in valeurs) a.Ajouter(FabJson.Chaine(v));
            return a;
        }
    }

    // ================================================= Schéma de composants ==

    /// <summary>Un champ d'un type de composant §11.2 : le nom du champ, le type JSON, la
    /// contrainte et ses bornes éventuelles.</summary>
    public sealed class FabChamp
    {
        /// <summary>
        /// Nom stays null when "name" is absent or JSON null.
        /// </summary>
        public string Nom;
        public string Json;
        public string Contrainte;
        /// <summary>
        /// IntMin and MaxCount keep the raw JSON value, so the numeric kind is not fixed here.
        /// </summary>
        public FabJsonValeur IntMin;
        public List<FabJsonValeur> Valeurs;
        public FabJsonValeur MaxCount;
        public List<string> RefTypes;
        /// <summary>
        /// Element describes the items of an array field and Champs the members of an object field,
        /// both parsed recursively.
        /// </summary>
        public FabChamp Element;
        public List<FabChamp> Champs;

        /// <summary>
        /// Only "json" is read without a presence check. Every other key is optional, and a field
        /// whose key is absent or JSON null keeps its member null.
        /// </summary>
        internal static FabChamp De(FabJsonValeur f)
        {
            FabChamp c = new FabChamp();
            FabJsonValeur v;
            if (f.Essayer("name", out v) && !v.EstNul) c.Nom = v.Chaine;
            c.Json = f["json"].Chaine;
            if (f.Essayer("constraint", out v) && !v.EstNul) c.Contrainte = v.Chaine;
            if (f.Essayer("int_min", out v) && !v.EstNul) c.IntMin = v;
            if (f.Essayer("values", out v) && !v.EstNul) c.Valeurs = new List<FabJsonValeur>(v.Elements);
            if (f.Essayer("max_count", out v) && !v.EstNul) c.MaxCount = v;
            if (f.Essayer("ref_types", out v) && !v.EstNul)
            {
                c.RefTypes = new List<string>();
                foreach (FabJsonValeur r in v.Elements) c.RefTypes.Add(r.Chaine);
            }
            // Recursion goes through De for "element" and through Liste for "fields", so nested
            // schemas of any depth become a tree of FabChamp.
            if (f.Essayer("element", out v) && !v.EstNul) c.Element = De(v);
            if (f.Essayer("fields", out v) && !v.EstNul) c.Champs = Liste(v);
            return c;
        }

        /// <summary>
        /// One FabChamp per array element, in array order.
        /// </summary>
        internal static List<FabChamp> Liste(FabJsonValeur v)
        {
            List<FabChamp> liste = new List<FabChamp>();
            foreach (FabJsonValeur f in v.Elements) liste.Add(De(f));
            return liste;
        }
    }

    /// <summary>Un type du schéma de composants §11.2.</summary>
    public sealed class FabTypeDeComposant
    {
        /// <summary>
        /// Key of the type in FabContrats.Types.
        /// </summary>
        public long TypeId;
        public string Nom;
        public string Kind;
        public string ChassisMode;
        public bool Unique;
        public string Role;
        public List<FabChamp> Champs;
        /// <summary>
        /// Profils and Origines start empty, so they are never null after construction.
        /// </summary>
        public List<string> Profils = new List<string>();
        public List<string> Origines = new List<string>();
    }

    /// <summary>Un nœud de l'arbre du donneur, avec l'indice de son parent (-1 à la racine).</summary>
    public sealed class FabNoeudDuDonneur
    {
        public string Cle;
        /// <summary>
        /// Index into FabContrats.Noeuds, or -1 when the JSON parent is null.
        /// </summary>
        public int Parent;
    }

    /// <summary>Un composant du donneur.</summary>
    public sealed class FabComposantDuDonneur
    {
        public string Cle;
        /// <summary>
        /// Index of the owning node in the donor's nodes array, resolved through FabContrats.NI.
        /// </summary>
        public int Noeud;
        public long Slot;
        public string Type;
    }

    /// <summary>Un objet externe déclaré par le donneur.</summary>
    public sealed class FabExterne
    {
        public string Cle;
        public string Type;
        public bool Referencable;
    }

    public sealed class FabTagDeShader
    {
        public string Nom;
        /// <summary>
        /// Set from the JSON array length, so it equals Valeurs.Count once filled.
        /// </summary>
        public int NombreDeValeurs;
        public List<string> Valeurs = new List<string>();
    }

    public sealed class FabProprieteDeShader
    {
        public string Nom;
        public string Type;
        public string Usage;      // null hors textures
    }

    /// <summary>Une entrée de la liste des shaders du contrat de rendu.</summary>
    public sealed class FabShader
    {
        public string Nom;
        /// <summary>
        /// Both counts are taken from the JSON arrays that also fill MotsCles and Passes.
        /// </summary>
        public int NombreDeMotsCles;
        public int NombreDePasses;
        public List<string> Profils = new List<string>();
        public List<string> MotsCles = new List<string>();
        public List<FabTagDeShader> Tags = new List<FabTagDeShader>();
        public List<string> Passes = new List<string>();
        public List<FabProprieteDeShader> Proprietes = new List<FabProprieteDeShader>();
    }

    /// <summary>Décrit tous les contrats qu'un Fab consulte pendant sa fabrication.</summary>
    public sealed class FabContrats
    {
        /// <summary>Les types du moteur, par identifiant.</summary>
        public static readonly IReadOnlyDictionary<long, string> Moteur = new Dictionary<long, string>
        {
            { 0L, "Transform" }, { 1L, "SkinnedMeshRenderer" }, { 2L, "MeshRenderer" },
            { 3L, "MeshFilter" },
            { 4L, "Animator" }, { 5L, "CircleCollider2D" }, { 6L, "Rigidbody2D" },
        };

        /// <summary>Les types du moteur sans champ `enabled` (§11.5).</summary>
        public static readonly IReadOnlyList<string> SansEnabled = new[] { "Transform", "MeshFilter", "Rigidbody2D" };

        /// <summary>
        /// The four source documents are kept as received. AbiDe seals the schema and render
        /// contract from these members.
        /// </summary>
        public readonly FabJsonValeur Donneur;
        public readonly FabJsonValeur SchemaDesComposants;
        public readonly FabJsonValeur ContratDeRendu;
        public readonly FabJsonValeur DocumentAbi;
        /// <summary>
        /// Seal of the supplied ABI document, computed once in the constructor.
        /// </summary>
        public readonly string AbiAttendue;
        /// <summary>
        /// Both maps point to the same instances. A repeated type_id or name silently replaces the
        /// earlier type.
        /// </summary>
        public readonly Dictionary<long, FabTypeDeComposant> Types = new Dictionary<long, FabTypeDeComposant>();
        public readonly Dictionary<string, FabTypeDeComposant> TypesParNom = new Dictionary<string, FabTypeDeComposant>(StringComparer.Ordinal);
        /// <summary>
        /// Node key to position in the donor's nodes array. With duplicate keys the last position
        /// wins.
        /// </summary>
        public readonly Dictionary<string, int> NI = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// (from, to) pairs from the schema's "substitutions" array.
        /// </summary>
        public readonly HashSet<(string, string)> Substitutions = new HashSet<(string, string)>();
        /// <summary>
        /// Supertype name to the set of type names Compatible accepts in its place.
        /// </summary>
        public readonly Dictionary<string, HashSet<string>> Super = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        public readonly List<FabNoeudDuDonneur> Noeuds = new List<FabNoeudDuDonneur>();
        public readonly List<FabComposantDuDonneur> Composants = new List<FabComposantDuDonneur>();
        public readonly List<FabExterne> Externes = new List<FabExterne>();
        public readonly List<FabShader> Shaders = new List<FabShader>();
        public readonly Dictionary<string, Dictionary<string, List<string>>> PolitiqueDeTextures = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
        /// <summary>
        /// Length of the donor's "tags" array. The tags themselves are not parsed.
        /// </summary>
        public readonly int NombreDeTags;

        /// <summary>
        /// The order of the steps matters. Types must be loaded before Super["Component"] is built
        /// from TypesParNom. NI must be filled completely before nodes and components resolve their
        /// keys, so a parent may appear after its child in the list.
        /// </summary>
        public FabContrats(FabJsonValeur donneur, FabJsonValeur schemaDesComposants, FabJsonValeur contratDeRendu, FabJsonValeur documentAbi)
        {
            Donneur = donneur ?? throw new ArgumentNullException("donneur");
            SchemaDesComposants = schemaDesComposants
                ?? throw new ArgumentNullException("schemaDesComposants");
            ContratDeRendu = contratDeRendu ?? throw new ArgumentNullException("contratDeRendu");
            DocumentAbi = documentAbi ?? throw new ArgumentNullException("documentAbi");
            // Computed from the document as given, before any parsing that could throw further
            // down.
            AbiAttendue = FabCj1.Sceau(documentAbi);
            foreach (FabJsonValeur t in schemaDesComposants["types"].Elements)
            {
                FabTypeDeComposant t2 = new FabTypeDeComposant
                {
                    TypeId = t["type_id"].EntierLong, Nom = t["name"].Chaine,
                    Kind = t["kind"].Chaine, ChassisMode = t["chassis_mode"].EstNul ? null : t["chassis_mode"].Chaine,
                    Unique = t["unique"].Vrai, Role = t["role"].EstNul ? null : t["role"].Chaine,
                    Champs = t["fields"].EstNul ? null : FabChamp.Liste(t["fields"]),
                };
                foreach (FabJsonValeur p in t["profiles"].Elements) t2.Profils.Add(p.Chaine);
                foreach (FabJsonValeur p in t["origins"].Elements) t2.Origines.Add(p.Chaine);
                // Indexer assignment, so duplicates overwrite rather than throw.
                Types[t2.TypeId] = t2;
                TypesParNom[t2.Nom] = t2;
            }
            foreach (FabJsonValeur s in schemaDesComposants["substitutions"].Elements)
                Substitutions.Add((s["from"].Chaine, s["to"].Chaine));
            Super["Renderer"] = new HashSet<string>(StringComparer.Ordinal) { "SkinnedMeshRenderer", "MeshRenderer" };
            Super["Texture"] = new HashSet<string>(StringComparer.Ordinal) { "Texture2D" };
            Super["RuntimeAnimatorController"] = new HashSet<string>(StringComparer.Ordinal) { "AnimatorOverrideController" };
            // "Component" accepts every type name in the schema. It must come after the types loop
            // or this set would be empty.
            Super["Component"] = new HashSet<string>(TypesParNom.Keys, StringComparer.Ordinal);

            IReadOnlyList<FabJsonValeur> lesNoeuds = donneur["nodes"].Elements;
            // First pass: index every key before any parent lookup.
            for (int i = 0; i < lesNoeuds.Count; i++) NI[lesNoeuds[i]["key"].Chaine] = i;
            foreach (FabJsonValeur n in lesNoeuds)
            {
                int p = -1;
                // A null parent leaves p at -1 without any lookup. A non-null parent key that is
                // not in NI throws.
                if (!n["parent"].EstNul && !NI.TryGetValue(n["parent"].Chaine, out p))
                    throw new InvalidOperationException("donneur : parent inconnu de " + n["key"].Chaine);
                Noeuds.Add(new FabNoeudDuDonneur { Cle = n["key"].Chaine, Parent = p });
            }
            foreach (FabJsonValeur c in donneur["components"].Elements)
            {
                int noeud;
                // A component whose node key is unknown throws instead of being stored with an
                // invalid index.
                if (!NI.TryGetValue(c["node"].Chaine, out noeud))
                    throw new InvalidOperationException("donneur : nœud inconnu du composant " + c["key"].Chaine);
                Composants.Add(new FabComposantDuDonneur
                {
                    Cle = c["key"].Chaine, Noeud = noeud, Slot = c["slot"].EntierLong,
                    Type = c["type"].Chaine,
                });
            }
            foreach (FabJsonValeur e in donneur["externals"].Elements)
                Externes.Add(new FabExterne { Cle = e["key"].Chaine, Type = e["type"].Chaine, Referencable = e["referenceable"].Vrai });
            NombreDeTags = donneur["tags"].Count;
            foreach (FabJsonValeur shader in contratDeRendu["shaders"].Elements)
            {
                // Each entry is copied field by field into the typed FabShader form, in document
                // order.
                FabShader abstrait = new FabShader { Nom = shader["name"].Chaine, NombreDeMotsCles = shader["keywords"].Count, NombreDePasses = shader["passes"].Count };
                foreach (FabJsonValeur p in shader["profiles"].Elements) abstrait.Profils.Add(p.Chaine);
                foreach (FabJsonValeur p in shader["keywords"].Elements) abstrait.MotsCles.Add(p.Chaine);
                foreach (FabJsonValeur p in shader["passes"].Elements) abstrait.Passes.Add(p.Chaine);
                foreach (FabJsonValeur t in shader["tags"].Elements)
                {
                    FabTagDeShader tag = new FabTagDeShader { Nom = t["name"].Chaine, NombreDeValeurs = t["values"].Count };
                    foreach (FabJsonValeur v in t["values"].Elements) tag.Valeurs.Add(v.Chaine);
                    abstrait.Tags.Add(tag);
                }
                foreach (FabJsonValeur p in shader["properties"].Elements)
                    abstrait.Proprietes.Add(new FabProprieteDeShader
                    {
                        Nom = p["name"].Chaine, Type = p["type"].Chaine,
                        Usage = p["usage"].EstNul ? null : p["usage"].Chaine,
                    });
                Shaders.Add(abstrait);
            }
            // Two levels: platform, then usage, then the list of formats. For example "windows" →
            // "color" → ["bc7"] with the policy Document writes.
            foreach (KeyValuePair<string, FabJsonValeur> paire in contratDeRendu["texture_policy"].Paires)
            {
                Dictionary<string, List<string>> politique = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, FabJsonValeur> usage in paire.Value.Paires)
                {
                    List<string> contract_formats = new List<string>();
                    foreach (FabJsonValeur f in usage.Value.Elements) contract_formats.Add(f.Chaine);
                    politique[usage.Key] = contract_formats;
                }
                PolitiqueDeTextures[paire.Key] = politique;
            }
        }

        /// <summary>
        /// Rebuilds the ABI document from fixed strings, the seal of the given donor, the seals of
        /// the stored schema and render contract, and "targets" copied from the supplied ABI
        /// document. Because the donor is a parameter, the ABI can be computed for another donor.
        /// </summary>
        public FabJsonValeur AbiDe(FabJsonValeur donneur) => FabJson.Objet()
            .Poser("schema", FabJson.Chaine("solvedex.creation-runtime-abi/3"))
            .Poser("fab_format", FabJson.Chaine("solvedex-fab/2.0"))
            .Poser("type_names", FabJson.Chaine("canonical-runtime/1"))
            .Poser("donor_sha256", FabJson.Chaine(FabCj1.Sceau(donneur)))
            .Poser("component_schema_sha256", FabJson.Chaine(FabCj1.Sceau(SchemaDesComposants)))
            .Poser("render_contract_sha256", FabJson.Chaine(FabCj1.Sceau(ContratDeRendu)))
            .Poser("mount_schema", FabJson.Chaine("solvedex.cosmetic-mount/1"))
            .Poser("targets", DocumentAbi["targets"]);

        /// <summary>
        /// Serializes the rebuilt ABI and the supplied one with FabCj1.Octets and compares them
        /// byte by byte. A length mismatch returns false before the loop, and any differing byte
        /// returns false.
        /// </summary>
        public bool AbiCoherente
        {
            get
            {
                byte[] recalcule = FabCj1.Octets(AbiDe(Donneur));
                byte[] embarque = FabCj1.Octets(DocumentAbi);
                if (recalcule.Length != embarque.Length) return false;
                for (int i = 0; i < recalcule.Length; i++) if (recalcule[i] != embarque[i]) return false;
                return true;
            }
        }

        /// <summary>
        /// Exact ordinal equality wins first, so two nulls match. Otherwise reel must be listed
        /// under attendu in Super. Compatible("MeshRenderer", "Renderer") is true and
        /// Compatible("Renderer", "MeshRenderer") is false. A non-null reel with a null attendu
        /// reaches Dictionary.TryGetValue(null), which throws ArgumentNullException.
        /// </summary>
        public bool Compatible(string reel, string attendu)
        {
            if (string.Equals(reel, attendu, StringComparison.Ordinal)) return true;
            HashSet<string> sur;
            return reel != null && Super.TryGetValue(attendu, out sur) && sur.Contains(reel);
        }

        /// <summary>Contrats depuis l'enveloppe unique qui réunit les quatre documents.</summary>
        public static FabContrats DepuisContractsJson(byte[] octets)
        {
            // A single JSON document whose four keys hold the donor, component schema, render
            // contract and runtime ABI.
            FabJsonValeur enveloppe = FabJson.AnalyserDocument(octets);
            return new FabContrats(
                enveloppe["donor"], enveloppe["component_schema"],
                enveloppe["render_contract"], enveloppe["runtime_abi"]);
        }

        /// <summary>
        /// Each array is parsed on its own, then passed to the same constructor.
        /// </summary>
        public static FabContrats DepuisDocuments(byte[] donneur, byte[] schemaDesComposants, byte[] contratDeRendu, byte[] documentAbi)
        {
            return new FabContrats(
                FabJson.AnalyserDocument(donneur), FabJson.AnalyserDocument(schemaDesComposants),
                FabJson.AnalyserDocument(contratDeRendu), FabJson.AnalyserDocument(documentAbi));
        }
    }

    // ========================================================== vue Unity =====

    /// <summary>Un nœud relevé sur un donneur dans Unity.</summary>
    public sealed class FabNoeudReleve
    {
        public string Cle;
        /// <summary>
        /// Unlike FabNoeudDuDonneur, the parent is kept as a key string, not an index.
        /// </summary>
        public string Parent;
        public string Nom;
        public string Etiquette;
        public int Couche;
        public bool Actif;
        public Transform Transform;
    }

    public sealed class FabComposantReleve
    {
        public string Cle;
        public string Noeud;
        /// <summary>
        /// Int here, whereas the contract side stores the slot as a long.
        /// </summary>
        public int Emplacement;
        public FabTypeDuRegistre Type;
        public UnityEngine.Component Composant;
        /// <summary>
        /// Nullable, so it can stay unset.
        /// </summary>
        public bool? Actif;
        public string EtatSha256;
    }

    public sealed class FabExterneReleve
    {
        public string Cle;
        public string Type;
        public string Nom;
        /// <summary>
        /// Kept as a string, with no format enforced by this class.
        /// </summary>
        public string Empreinte;
        public bool Referencable;
        public UnityEngine.Object Objet;
    }
}
