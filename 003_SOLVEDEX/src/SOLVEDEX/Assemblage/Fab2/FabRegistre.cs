/*
 * Builds a JSON document that describes each component type the instantiation log carries: its
 * numeric id, origins, profiles, role and, for script components, a closed description of each
 * carried field. `Types` is the table everything reads; `Document(Releves)` walks it by `Id` and
 * describes fields by reflection through `ChampsSerialises` and `DecrireUnChamp`. For entries
 * whose `ChargeComplete` is set, it also checks that description against the `JsonUtility` output
 * of a throwaway instance. A `Releves` object is the shared state: `ReleverParPas` must be
 * enumerated to the end to fill its face cells and reference instances before `Document(Releves)`
 * reads them. Any unsupported field type, string without a closed list, name collision or
 * reflection/JsonUtility mismatch throws `InvalidOperationException` instead of producing a
 * partial document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>Registre des types transportés par le journal d'instantiation : il nomme les types dont le
    /// journal transporte la disposition et décrit cette disposition depuis la réflexion et JsonUtility.</summary>
    public static class FabRegistre
    {
        /// <summary>
        /// Written as the value of the root "schema" key by `Document(Releves)`.
        /// </summary>
        public const string Schema = "solvedex.fab-component-schema/2";

        /// <summary>
        /// The same seven names, in the same order, as the entries with `Moteur = true` in `Types`
        /// (ids 0 to 6).
        /// </summary>
        public static readonly string[] NomsMoteur = { "Transform", "SkinnedMeshRenderer", "MeshRenderer", "MeshFilter", "Animator", "CircleCollider2D", "Rigidbody2D" };

        /// <summary>Composants du moteur sans indicateur `enabled`.</summary>
        public static readonly string[] SansEnabled = { "Transform", "MeshFilter", "Rigidbody2D" };

        /// <summary>
        /// Each of these asset type names is also in the engine set that `TypesDeReference` accepts
        /// directly as a reference target.
        /// </summary>
        public static readonly string[] TypesExternes =
        {
            "AnimationClip", "AnimatorOverrideController", "Avatar", "Material", "Mesh",
            "PhysicsMaterial2D", "RuntimeAnimatorController", "Texture2D"
        };

        /// <summary>
        /// Used as `ChampsNommes` for `DeathSlice` (id 106). `Champs` then carries exactly these
        /// fields in this order, and throws if one is not a serialized field of the type.
        /// </summary>
        public static readonly string[] DeathSliceFabrication =
            { "speed", "speedZ", "gravityMod", "bounciness", "floorThreshold", "speedLimit",
              "spinSpeedStart", "spinSpeedBounce", "lifetimeDuration", "vanishDuration",
              "isSticky", "orientUpwards", "orientRandom", "debrisInitZ" };

        /// <summary>
        /// Used as `ChampsNommes` for `HermesCharacter` (id 107). Several of these are list fields
        /// whose maximum sizes come from `MaxParChamp` rather than `MaxParDefaut`.
        /// </summary>
        public static readonly string[] HermesCharacterFabrication =
            { "animControllerGameplay", "animControllerUI", "colorDefault", "colorableBits",
              "lobbySpriteIdle", "lobbySpriteHappy", "scoresSpriteIdle", "_bodyMatNormal",
              "visibleBits", "faceplate", "leftHandJoint", "rightHandJoint", "hatJoint",
              "squishableBits", "bodySquished", "bodyNormal", "bodySliced", "useImpactSliceDirection",
              "_bodyMatTeamOne", "_bodyMatTeamTwo", "_discColor", "generatedFaceController" };

        /// <summary>
        /// Becomes `EtatLu` for `SkinnedMeshRenderer`. `Document` sorts `EtatLu` ordinally into
        /// "abi_state", so the order written in these arrays does not change the output.
        /// </summary>
        static readonly string[] EtatSkinnedMeshRenderer = { "allowOcclusionWhenDynamic", "bones", "lightProbeUsage", "localBounds", "motionVectorGenerationMode", "probeAnchor", "quality", "receiveShadows", "reflectionProbeUsage", "rendererPriority", "renderingLayerMask", "rootBone", "shadowCastingMode", "sharedMaterials", "sharedMesh", "skinnedMotionVectors", "sortingLayerID", "sortingOrder", "updateWhenOffscreen" };
        static readonly string[] EtatMeshRenderer = { "allowOcclusionWhenDynamic", "lightProbeUsage", "motionVectorGenerationMode", "probeAnchor", "receiveShadows", "reflectionProbeUsage", "rendererPriority", "renderingLayerMask", "shadowCastingMode", "sharedMaterials", "sortingLayerID", "sortingOrder" };
        static readonly string[] EtatAnimator = { "applyRootMotion", "avatar", "cullingMode", "feetPivotActive", "fireEvents", "keepAnimatorStateOnDisable", "layersAffectMassCenter", "logWarnings", "runtimeAnimatorController", "speed", "stabilizeFeet", "updateMode", "writeDefaultValuesOnDisable" };
        /// <summary>
        /// These small arrays are shared as `Origines` and `Profils` by several entries, so
        /// changing an element of one changes it for every entry that uses it.
        /// </summary>
        static readonly string[] Chassis = { "chassis" }, ChassisEtNeuf = { "chassis", "new" }, Neuf = { "new" }, Corps = { "body" }, CorpsEtPiece = { "body", "piece" }, Piece = { "piece" };

        /// <summary>
        /// The registry table: ids 0–6 are engine components and ids 100–110 are script components.
        /// `Document` emits them sorted by `Id`, so array order does not matter, but `ParType` and
        /// `ParId` return the first match. A `ChampsNommes` of `new string[0]` carries no fields at
        /// all, whereas a null `ChampsNommes` makes `Champs` carry every serialized field.
        /// </summary>
        public static readonly FabTypeDuRegistre[] Types = new[]
        {
            new FabTypeDuRegistre{Id = 0, Type = typeof(Transform), Moteur = true, Origines = ChassisEtNeuf, Unique = true, Profils = CorpsEtPiece },
            new FabTypeDuRegistre{Id = 1, Type = typeof(SkinnedMeshRenderer), Moteur = true, Origines = ChassisEtNeuf, Unique = true, Profils = Corps, EtatLu = EtatSkinnedMeshRenderer },
            new FabTypeDuRegistre{Id = 2, Type = typeof(MeshRenderer), Moteur = true, Origines = ChassisEtNeuf, Unique = true, Profils = CorpsEtPiece, EtatLu = EtatMeshRenderer },
            new FabTypeDuRegistre{Id = 3, Type = typeof(MeshFilter), Moteur = true, Origines = ChassisEtNeuf, Unique = true, Profils = CorpsEtPiece, EtatLu = new[] { "sharedMesh" } },
            new FabTypeDuRegistre{Id = 4, Type = typeof(Animator), Moteur = true, Origines = Chassis, Unique = true, Profils = Corps, EtatLu = EtatAnimator },
            new FabTypeDuRegistre{Id = 5, Type = typeof(CircleCollider2D), Moteur = true, Origines = Chassis, Unique = false, Profils = Corps },
            new FabTypeDuRegistre{Id = 6, Type = typeof(Rigidbody2D), Moteur = true, Origines = Chassis, Unique = true, Profils = Corps },
            new FabTypeDuRegistre{Id = 100, Type = typeof(AnimatorFootsteps), Origines = Chassis, Unique = true, Profils = Corps,
                ModeDeChassis = "inherited", ChampsNommes = new string[0] },
            new FabTypeDuRegistre{Id = 101, Type = typeof(CharacterPlayer), Origines = Chassis, Unique = true, Profils = Corps,
                ModeDeChassis = "substituted", EtatLu = new[] { "animControllerGameplay", "animControllerUI" }, ChampsNommes = new string[0] },
            new FabTypeDuRegistre{Id = 102, Type = typeof(CosmeticAnchors), Origines = Neuf, Unique = true, Profils = Corps, Role = "anchors" },
            new FabTypeDuRegistre{Id = 103, Type = typeof(CosmeticPieceBake), Origines = Neuf, Unique = true, Profils = Piece, Role = "piece_bake" },
            new FabTypeDuRegistre{Id = 104, Type = typeof(CosmeticPieceInfo), Origines = Neuf, Unique = true, Profils = Piece, Role = "piece_info" },
            new FabTypeDuRegistre{Id = 105, Type = typeof(CreatureFaceController), Origines = Neuf, Unique = true, Profils = Corps },
            new FabTypeDuRegistre{Id = 106, Type = typeof(DeathSlice), Origines = Chassis, Unique = true, Profils = Corps,
                ModeDeChassis = "fabrication", ChampsNommes = DeathSliceFabrication },
            new FabTypeDuRegistre{Id = 107, Type = typeof(Refonte.Hermes.HermesCharacter), Origines = new[] { "substitution" }, Unique = true, Profils = Corps,
                Role = "character", ChampsNommes = HermesCharacterFabrication },
            new FabTypeDuRegistre{Id = 108, Type = typeof(CreatureAvatar), Origines = Neuf, Unique = true, Profils = Corps },
            new FabTypeDuRegistre{Id = 109, Type = typeof(Refonte.Hermes.HermesExtremityFollower), Origines = Neuf, Unique = false, Profils = Corps },
            new FabTypeDuRegistre{Id = 110, Type = typeof(Refonte.Hermes.CanonicalSecondaryMotion), Origines = Neuf, Unique = false, Profils = Corps },
        };

        /// <summary>
        /// Each pair is (source, target). `Document` requires the target to derive from the source
        /// and both to be registered, then emits them by registry name. This one matches the
        /// "substituted" chassis mode of `CharacterPlayer` and the "substitution" origin of
        /// `HermesCharacter`.
        /// </summary>
        public static readonly KeyValuePair<Type, Type>[] Substitutions =
        {
            new KeyValuePair<Type, Type>(typeof(CharacterPlayer), typeof(Refonte.Hermes.HermesCharacter)),
        };

        /// <summary>
        /// Linear search on exact type equality, not assignability; returns null for an
        /// unregistered type, which `TypesDeReference` uses to fall back to `FabNoms.Canonique`.
        /// </summary>
        public static FabTypeDuRegistre ParType(Type type)
        {
            for (var k = 0; k < Types.Length; k++) if (Types[k].Type == type) return Types[k];
            return null;
        }

        /// <summary>
        /// Linear search on `Id`; returns null when no entry has that id.
        /// </summary>
        public static FabTypeDuRegistre ParId(int id)
        {
            for (var k = 0; k < Types.Length; k++) if (Types[k].Id == id) return Types[k];
            return null;
        }

        /// <summary>
        /// The "max_count" given to any array or list field whose path is not a key of
        /// `MaxParChamp`.
        /// </summary>
        public const int MaxParDefaut = 256;

        /// <summary>
        /// The number of indices per prefix in the soft-chain labels: three prefixes times 32 gives
        /// 96 allowed labels, from ear_0 to tail_31.
        /// </summary>
        public const int ChainesSouplesMax = 32;

        /// <summary>Les tailles maximales des listes, par chemin `Composant.champ` ; `MaxParDefaut`
        /// pour les autres.</summary>
        static readonly Dictionary<string, int> MaxParChamp = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "HermesCharacter.colorableBits", 64 },
            { "HermesCharacter.squishableBits", 64 },
            { "HermesCharacter.bodyNormal", 64 },
            { "HermesCharacter.bodySliced", 64 },
            { "HermesCharacter.visibleBits", MaxParDefaut },
            { "CosmeticPieceBake.silhouetteBasse", 64 * 64 },
        };

        /// <summary>Énumérations fermées par chemin : une chaîne transportée sans liste est un refus.</summary>
        public static string[] ValeursPermises(string chemin)
        {
            // Without cached cells, the `currentCell` path reads the `CellST` table by reflection
            // again on every call.
            return ValeursPermises(chemin, null);
        }

        static string[] ValeursPermises(string chemin, string[] cellules)
        {
            // Paths are matched exactly as `DecrireUnChamp` builds them: "Type.field", with "[]"
            // appended for list elements and ".member" for record members. For example,
            // "CanonicalSecondaryMotion.chains[].label" is the label field of each element of
            // `chains`.
            switch (chemin)
            {
                case "CreatureFaceController.currentCell":
                    // Cells read once into `Releves` take priority, so building the document
                    // reuses what `ReleverParPas` read.
                    return cellules ?? CellulesDuVisage();
                case "CanonicalSecondaryMotion.chains[].label":
                    return EtiquettesDeChaines();
                case "CosmeticPieceBake.calotteVerdict":
                    return CosmeticHatCrown.CategoriesDeVerdict;
                case "CosmeticPieceInfo.forme":
                    return new[] { "monocle", "sandale", "standard" };
                case "CosmeticPieceInfo.lensSide":
                    return new[] { "centre", "wearer_left", "wearer_right" };
            }
            // Any other string under `CreatureAvatar` may only hold the empty string. Every
            // remaining path gets null, which makes `DecrireUnChamp` throw for a string field.
            return chemin.StartsWith("CreatureAvatar.", StringComparison.Ordinal) ? new[] { "" } : null;
        }

        /// <summary>Les cellules du visage, clés de la table privée `CellST`, lue par réflexion faute de
        /// membre accessible.</summary>
        static string[] CellulesDuVisage()
        {
            // Looks up a static non-public property. `GetProperty` yields null when no such
            // property exists, and that case ends in the exception below.
            var membre = typeof(CreatureFaceController).GetProperty(
                "CellST", System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic);
            // A value that is not an `IDictionary` also leaves `table` null and throws.
            var table = membre != null ? membre.GetValue(null, null) as System.Collections.IDictionary : null;
            if (table == null)
                throw new InvalidOperationException(
                    "registre : table des cellules du visage introuvable "
                    + "(CreatureFaceController.CellST)");
            var noms = new List<string>();
            // Each key is cast to string, so a non-string key throws `InvalidCastException`.
            foreach (var cle in table.Keys) noms.Add((string)cle);
            // The ordinal sort makes the list independent of the dictionary's enumeration order.
            noms.Sort(StringComparer.Ordinal);
            return noms.ToArray();
        }

        // Étiquettes des chaînes souples : `ear_N`, `side_N`, `tail_N`.
        static string[] EtiquettesDeChaines()
        {
            var noms = new List<string>();
            // Ordinal sorting puts "ear_10" before "ear_2" because '1' sorts before '2', so the
            // order runs ear_0, ear_1, ear_10, ear_11, and so on.
            foreach (var prefixe in new[] { "ear", "side", "tail" })
                for (var v = 0; v < ChainesSouplesMax; v++)
                    noms.Add(prefixe + "_" + v.ToString(CultureInfo.InvariantCulture));
            noms.Sort(StringComparer.Ordinal);
            return noms.ToArray();
        }

        /// <summary>Champs sérialisés d'un type, de la base vers le type dérivé, dans l'ordre des
        /// déclarations (MetadataToken).</summary>
        public static List<System.Reflection.FieldInfo> ChampsSerialises(Type type)
        {
            // Collects the type and its base classes, stopping at the first framework or engine
            // base listed here, so fields declared on `MonoBehaviour`, `Component` and the others
            // are never collected.
            var chaine = new List<Type>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject)
                 && t != typeof(object) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(UnityEngine.Object) && t != typeof(ValueType); t = t.BaseType)
                chaine.Add(t);
            // Reversed so base-class fields come before those of derived classes.
            chaine.Reverse();

            var eleves = new List<System.Reflection.FieldInfo>();
            // `DeclaredOnly` makes each class in the chain contribute only its own fields,
            // avoiding duplicates. Ordering by `MetadataToken` recovers declaration order within
            // one class.
            foreach (var t in chaine)
                foreach (var c in t.GetFields(System.Reflection.BindingFlags.Instance
                                              | System.Reflection.BindingFlags.Public
                                              | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                             .OrderBy(f => f.MetadataToken))
                    if (!c.IsInitOnly && !c.IsLiteral && !c.IsNotSerialized)
                    {
                        // This check runs on every mutable, non-`NonSerialized` field, even a
                        // private one without `[SerializeField]`, so any `[SerializeReference]`
                        // field aborts the whole description.
                        if (c.GetCustomAttributes(typeof(SerializeReference), true).Length != 0)
                            throw new InvalidOperationException("registre : [SerializeReference] non décrit : " + t.FullName + "." + c.Name);
                        // A field is kept only if it is public or marked `[SerializeField]` and
                        // its type passes `TypeSerialisable`; other fields are skipped without
                        // error.
                        if ((c.IsPublic || c.GetCustomAttributes(typeof(SerializeField), true).Length != 0)
                            && TypeSerialisable(c.FieldType))
                            eleves.Add(c);
                    }
            // Base-first, declaration-ordered list; `Champs`, `Disposition` and the record branch
            // of `DecrireUnChamp` all rely on this order.
            return eleves;
        }

        /// <summary>Un champ transportable sans ambiguïté : primitifs, chaînes, énumérations, objets
        /// Unity, structures du moteur, tableaux et listes à une dimension, classes [Serializable].</summary>
        static bool TypeSerialisable(Type t)
        {
            // Every primitive passes here, but `DecrireUnChamp` only describes bool, int, ulong,
            // float and double; a field of any other primitive type reaches its final throw.
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return true;   // Unity le sérialise toujours, null permis
            // Only single-dimension arrays pass, and their element type must itself pass
            // `ElementSerialisable`.
            if (t.IsArray) return t.GetArrayRank() == 1 && ElementSerialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return ElementSerialisable(t.GetGenericArguments()[0]);
            // Engine types are accepted before the abstract/generic rejection below is reached.
            if (EstUnStructDuMoteur(t)) return true;
            if (t.IsAbstract || t.IsInterface || t.IsGenericType) return false;
            // `[Serializable]` must be declared on the type itself, because the inherit flag is
            // false.
            return t.GetCustomAttributes(typeof(SerializableAttribute), false).Length != 0;
        }

        static bool ElementSerialisable(Type t)
        {
            // Rejects nested collections: for `int[][]` or `List<int[]>` the element is an array,
            // so the field is dropped.
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))) return false;
            return TypeSerialisable(t);
        }

        /// <summary>
        /// The engine types treated as leaf values. Only `Vector2`, `Vector3`, `Vector4`,
        /// `Quaternion`, `Color`, `Bounds` and `Rect` have a kind in `DecrireUnChamp`; a field of
        /// any other type listed here reaches its final throw.
        /// </summary>
        static bool EstUnStructDuMoteur(Type t)
        {
            return t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Quaternion)
                || t == typeof(Color) || t == typeof(Bounds) || t == typeof(Color32) || t == typeof(Rect)
                || t == typeof(Matrix4x4) || t == typeof(LayerMask) || t == typeof(Vector2Int)
                || t == typeof(Vector3Int) || t == typeof(AnimationCurve) || t == typeof(Gradient)
                || t == typeof(RectInt) || t == typeof(BoundsInt);
        }

        /// <summary>La description d'un champ : {name,json,constraint,int_min,values,ref_types,
        /// element,max_count,fields}.</summary>
        public static FabJsonValeur DecrireUnChamp(string chemin, string nom, Type type, bool element = false)
        {
            // Passes no cached cells, so a `currentCell` field is resolved by reading `CellST`
            // through reflection.
            return DecrireUnChamp(chemin, nom, type, null, element);
        }

        static FabJsonValeur DecrireUnChamp(string chemin, string nom, Type type, string[] cellules, bool element)
        {
            // Array element descriptions (`element` true) get no "name" key, because the element
            // is described under its parent.
            var d = FabJson.Objet();
            if (!element) d.Poser("name", FabJson.Chaine(nom));
            string genre;
            // Each nullable key starts as JSON null; only the branch for the matching kind fills
            // its own keys.
            var connu = FabJson.Nul();
            var existant = FabJson.Nul(); var valeurs = FabJson.Nul(); var refs = FabJson.Nul();
            var elem = FabJson.Nul(); var capacite = FabJson.Nul(); var champs = FabJson.Nul();
            // Only exact type matches are recognised: int maps to int32 and ulong to uint64, while
            // long, short or byte fields fall through to the final throw.
            if (type == typeof(bool)) genre = "bool";
            else if (type == typeof(int)) genre = "int32";
            else if (type == typeof(ulong)) genre = "uint64";
            else if (type == typeof(float) || type == typeof(double))
            {
                genre = "float";
                connu = FabJson.Chaine("finite");
            }
            else if (type == typeof(string))
            {
                genre = "string";
                // A carried string must have a closed list of values, otherwise the whole document
                // build fails.
                var liste = ValeursPermises(chemin, cellules);
                if (liste == null)
                    throw new InvalidOperationException("registre : chaîne transportée sans énumération fermée : " + chemin);
                valeurs = FabJson.Tableau();
                // The values are deduplicated and sorted ordinally; for a `CreatureAvatar` string
                // field the result is [""].
                foreach (var v in liste.Distinct().OrderBy(v => v, StringComparer.Ordinal))
                    valeurs.Ajouter(FabJson.Chaine(v));
            }
            else if (type.IsEnum)
            {
                // Only int-backed enums are allowed, because their values are written as JSON
                // integers.
                if (Enum.GetUnderlyingType(type) != typeof(int))
                    throw new InvalidOperationException("registre : énumération non int32 : " + chemin);
                genre = "enum_int"; valeurs = FabJson.Tableau();
                // Values are converted to int, deduplicated and sorted numerically, so aliases
                // collapse: an enum {A=2, B=0, C=2} gives [0, 2].
                foreach (var v in Enum.GetValues(type).Cast<object>().Select(o => Convert.ToInt32(o, CultureInfo.InvariantCulture)).Distinct().OrderBy(v => v))
                    valeurs.Ajouter(FabJson.Entier(v));
            }
            else if (type == typeof(Vector2)) genre = "vector2";
            else if (type == typeof(Vector3)) genre = "vector3";
            else if (type == typeof(Vector4)) genre = "vector4";
            else if (type == typeof(Quaternion)) genre = "quaternion";
            else if (type == typeof(Color)) genre = "color";
            else if (type == typeof(Bounds)) genre = "bounds";
            else if (type == typeof(Rect)) { genre = "record"; champs = FabJson.Tableau();
                // A `Rect` becomes a record whose first member is a hand-built "serializedVersion"
                // entry. It carries all nine keys and allows only "2", followed by four floats;
                // `ControlerLaForme` then expects exactly these five keys on the JSON object.
                var v = FabJson.Objet();
                v.Poser("name", FabJson.Chaine("serializedVersion"));
                v.Poser("json", FabJson.Chaine("string"));
                v.Poser("constraint", FabJson.Nul()); v.Poser("int_min", FabJson.Nul());
                var vals = FabJson.Tableau(); vals.Ajouter(FabJson.Chaine("2"));
                v.Poser("values", vals);
                v.Poser("ref_types", FabJson.Nul()); v.Poser("element", FabJson.Nul());
                v.Poser("max_count", FabJson.Nul()); v.Poser("fields", FabJson.Nul());
                champs.Ajouter(v);
                foreach (var n in new[] { "x", "y", "width", "height" })
                    champs.Ajouter(DecrireUnChamp(chemin + "." + n, n, typeof(float), cellules, false)); }
            else if (typeof(UnityEngine.Object).IsAssignableFrom(type))
            {
                // `ref_types` lists the registry or engine names a reference field may point to,
                // as chosen by `TypesDeReference`.
                genre = "object_ref"; refs = FabJson.Tableau();
                foreach (var r in TypesDeReference(type, chemin)) refs.Ajouter(FabJson.Chaine(r));
            }
            else if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                genre = "array";
                var element2 = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                // The element is described under the path with "[]" appended, which is how
                // `ValeursPermises` finds label paths inside lists.
                elem = DecrireUnChamp(chemin + "[]", null, element2, cellules, true);
                // Max explicite si le chemin est dans MaxParChamp, `MaxParDefaut` sinon.
                int mItems;
                // The lookup uses the list's own path, not the "[]" path. For example,
                // "HermesCharacter.colorableBits" gives 64, "CosmeticPieceBake.silhouetteBasse"
                // gives 4096, and any other list gives 256.
                capacite = FabJson.Entier(MaxParChamp.TryGetValue(chemin, out mItems) ? mItems : MaxParDefaut);
            }
            else if (!type.IsPrimitive && !EstUnStructDuMoteur(type)
                     && type.GetCustomAttributes(typeof(SerializableAttribute), false).Length > 0)
            {
                // A `[Serializable]` type is described as a record by recursing over its own
                // serialized fields, so string members inside it also need a closed list under
                // their dotted path.
                genre = "record";
                champs = FabJson.Tableau();
                foreach (var c in ChampsSerialises(type))
                    champs.Ajouter(DecrireUnChamp(chemin + "." + c.Name, c.Name, c.FieldType, cellules, false));
            }
            else throw new InvalidOperationException("registre : genre non décrit : " + chemin + " (" + type.FullName + ")");
            // Apart from "name" on elements, every description carries the same key set. Unused
            // keys stay null, and "int_min" is always null here.
            d.Poser("json", FabJson.Chaine(genre));
            d.Poser("constraint", connu);
            d.Poser("int_min", FabJson.Nul());
            d.Poser("values", valeurs); d.Poser("ref_types", refs);
            d.Poser("element", elem); d.Poser("max_count", capacite); d.Poser("fields", champs);
            return d;
        }

        static IEnumerable<string> TypesDeReference(Type declare, string chemin)
        {
            // The canonical name is the registry name for a registered type and
            // `FabNoms.Canonique` otherwise.
            var decl = ParType(declare);
            var canon = decl != null ? decl.Nom : FabNoms.Canonique(declare);
            var moteur = new HashSet<string>(StringComparer.Ordinal)
                { "GameObject", "Transform", "Mesh", "Material", "Texture2D", "Texture", "Renderer",
                  "Sprite", "Avatar", "AnimationClip", "AnimatorOverrideController",
                  "RuntimeAnimatorController", "PhysicsMaterial2D", "Component" };
            // Adding the registry names means a field typed as a registered component points to
            // exactly that one name.
            moteur.UnionWith(Types.Select(t => t.Nom));
            // A field typed `Material` gives ["Material"]. A declared type whose name is outside
            // this set instead gets every registered type assignable to it, sorted ordinally.
            if (moteur.Contains(canon)) return new[] { canon };
            // Sinon : tous les types du registre assignables au type déclaré, triés par nom.
            var assignables = Types.Where(t => declare.IsAssignableFrom(t.Type)).Select(t => t.Nom)
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
            // A reference that no registered type can satisfy stops the build.
            if (assignables.Count == 0)
                throw new InvalidOperationException("registre : référence vers un type hors registre : " + chemin + " (" + declare.FullName + ")");
            return assignables;
        }

        /// <summary>La disposition sérialisée du type, récursive sur les champs structurés.</summary>
        public static FabJsonValeur Disposition(Type type)
        {
            // Unlike `Champs`, this ignores `ChampsNommes` and covers every serialized field,
            // giving only its name and CLR spelling. `Document` turns the result into the
            // "serialized_layout_sha256" value through `FabCj1.Sceau`.
            var champs = FabJson.Tableau();
            foreach (var c in ChampsSerialises(type))
            {
                var d = FabJson.Objet();
                d.Poser("name", FabJson.Chaine(c.Name));
                d.Poser("clr", FabJson.Chaine(NomClrDeChamp(c.FieldType)));
                var elementType = c.FieldType.IsArray ? c.FieldType.GetElementType()
                    : (c.FieldType.IsGenericType && c.FieldType.GetGenericTypeDefinition() == typeof(List<>)
                        ? c.FieldType.GetGenericArguments()[0] : c.FieldType);
                // `ChampsSerialises` has already filtered the fields, so anything left that is not
                // a leaf (primitive, enum, string, engine type or Unity object) is a
                // `[Serializable]` type and is expanded recursively.
                var recors = !elementType.IsPrimitive && !elementType.IsEnum && elementType != typeof(string)
                    && !EstUnStructDuMoteur(elementType) && !typeof(UnityEngine.Object).IsAssignableFrom(elementType);
                d.Poser("fields", recors ? Disposition(elementType) : FabJson.Nul());
                champs.Ajouter(d);
            }
            var racine = FabJson.Objet();
            // The root name has the form "AssemblyName::Namespace.Type".
            racine.Poser("clr", FabJson.Chaine(type.Assembly.GetName().Name + "::" + type.FullName));
            racine.Poser("fields", champs);
            return racine;
        }

        static string NomClrDeChamp(Type t)
        {
            // An int array gives "System.Int32[]", a list of a nested type Outer+Inner gives
            // "List<Outer.Inner>", and Unity objects use `FabNoms.Canonique`.
            if (t.IsArray) return NomClrDeChamp(t.GetElementType()) + "[]";
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return "List<" + NomClrDeChamp(t.GetGenericArguments()[0]) + ">";
            return typeof(UnityEngine.Object).IsAssignableFrom(t) ? FabNoms.Canonique(t) : (t.FullName ?? t.Name).Replace('+', '.');
        }

        /// <summary>
        /// Carries what `ReleverParPas` reads to `Document(Releves)`; it must be fully filled
        /// before the document is built.
        /// </summary>
        public sealed class Releves
        {
            public string[] Cellules;
            /// <summary>
            /// Holds, per component type, the parsed `JsonUtility` output of a freshly added
            /// instance; `Champs` indexes it directly, so a missing entry throws
            /// `KeyNotFoundException`.
            /// </summary>
            public readonly Dictionary<Type, FabJsonValeur> Temoins = new Dictionary<Type, FabJsonValeur>();
        }

        /// <summary>Le document en un tirage unique.</summary>
        public static FabJsonValeur Document()
        {
            var lus = new Releves();
            // `ReleverParPas` is an iterator and fills `lus` only as it is advanced, so it must be
            // run to the end before `Document(lus)` reads it.
            FabPas.Drainer(ReleverParPas(lus));
            return Document(lus);
        }

        // Les relevés par pas : les cellules du visage, puis un exemplaire témoin par type à charge complète.
        public static IEnumerable<FabPas> ReleverParPas(Releves lus)
        {
            // Nothing in this method runs until the first `MoveNext`, and the cells are read
            // before the first step is yielded.
            lus.Cellules = CellulesDuVisage();
            yield return FabPas.Point("registre:cellules");
            // Reference instances are taken in `Id` order, one step each. This covers exactly the
            // entries `Champs` later indexes: non-engine entries with `ChargeComplete` set.
            foreach (var t in Types.OrderBy(t => t.Id))
                if (!t.Moteur && t.ChargeComplete)
                {
                    lus.Temoins[t.Type] = JsonDeLInstanceTemoin(t);
                    yield return FabPas.Point("registre:temoin:" + t.Id);
                }
        }

        public static FabJsonValeur Document(Releves lus)
        {
            // Name validity and uniqueness are checked before anything is emitted, so a bad or
            // duplicate name stops the build with no output.
            VerifierLesIdentifiants(Types.Select(t => new KeyValuePair<string, Type>(t.Nom, t.Type)));
            var types = FabJson.Tableau();
            // Each type object receives its keys in alphabetical order, as does the root (schema,
            // substitutions, types).
            foreach (var t in Types.OrderBy(t => t.Id))
            {
                var d = FabJson.Objet();
                // `EtatLu` is sorted ordinally, so the declaration order in the registry does not
                // affect "abi_state".
                d.Poser("abi_state", Chaines(t.EtatLu.OrderBy(n => n, StringComparer.Ordinal)));
                d.Poser("chassis_mode", t.ModeDeChassis != null ? FabJson.Chaine(t.ModeDeChassis) : FabJson.Nul());
                d.Poser("clr", FabJson.Chaine(FabNoms.Clr(t.Type)));
                // Engine types carry "fields": null; only script components get a field list from
                // `Champs`.
                d.Poser("fields", t.Moteur ? FabJson.Nul() : Champs(t, lus));
                d.Poser("kind", FabJson.Chaine(t.Moteur ? "engine" : "mono"));
                d.Poser("name", FabJson.Chaine(t.Nom));
                d.Poser("origins", Chaines(t.Origines));
                d.Poser("profiles", Chaines(t.Profils));
                d.Poser("role", t.Role != null ? FabJson.Chaine(t.Role) : FabJson.Nul());
                // Only `ChargeComplete` entries get a layout value; the others get null.
                d.Poser("serialized_layout_sha256", t.ChargeComplete
                    ? FabJson.Chaine(FabCj1.Sceau(Disposition(t.Type))) : FabJson.Nul());
                d.Poser("type_id", FabJson.Entier(t.Id));
                d.Poser("unique", FabJson.Booleen(t.Unique));
                types.Ajouter(d);
            }
            var subs = FabJson.Tableau();
            foreach (var s in Substitutions)
            {
                // Reversed or unrelated pairs are rejected before any name lookup.
                if (!s.Key.IsAssignableFrom(s.Value)) throw new InvalidOperationException("registre : la cible d'une substitution ne dérive pas de sa source");
                var de = ParType(s.Key); var vers = ParType(s.Value);
                // Both ends must be exact registry entries, because `ParType` matches on type
                // equality.
                if (de == null || vers == null) throw new InvalidOperationException("registre : substitution entre des types hors registre");
                var d = FabJson.Objet();
                d.Poser("from", FabJson.Chaine(de.Nom)); d.Poser("to", FabJson.Chaine(vers.Nom));
                subs.Ajouter(d);
            }
            var racine = FabJson.Objet();
            racine.Poser("schema", FabJson.Chaine(Schema));
            racine.Poser("substitutions", subs);
            racine.Poser("types", types);
            return racine;
        }

        /// <summary>Résolution sans ambiguïté gardée avant tout usage d'identifiant — une collision
        /// poserait un `type_id` double dans le document.</summary>
        public static void VerifierLesIdentifiants(IEnumerable<KeyValuePair<string, Type>> identifiants)
        {
            // Names are compared ordinally, so two names differing only in case count as distinct.
            var vus = new Dictionary<string, Type>(StringComparer.Ordinal);
            foreach (var nom in identifiants)
            {
                // Each name must match the identifier pattern of `FabNoms`, otherwise the build is
                // refused.
                if (!FabNoms.FormeDIdentifiant.IsMatch(nom.Key))
                    throw new InvalidOperationException("registre : identifiant de contrat invalide : " + nom.Key);
                Type deja;
                // The message names both CLR types so the collision can be located in `Types`.
                if (vus.TryGetValue(nom.Key, out deja))
                    throw new InvalidOperationException("registre : identifiant de contrat en collision : "
                        + nom.Key + " (" + deja.FullName + " et " + nom.Value.FullName + ") — nommer l'un des deux explicitement dans le registre");
                vus[nom.Key] = nom.Value;
            }
        }


        /// <summary>Les champs transportés : ceux nommés par le registre, sinon tous les champs
        /// sérialisés dans l'ordre des déclarations.</summary>
        static FabJsonValeur Champs(FabTypeDuRegistre t, Releves lus)
        {
            // A base class and a derived class that both declare a serialized field with the same
            // name make `ToDictionary` throw `ArgumentException`.
            var parNom = ChampsSerialises(t.Type).ToDictionary(f => f.Name, f => f, StringComparer.Ordinal);
            // The reference instance is checked against the full reflected field set, not just the
            // named fields, so an extra or missing key fails even for a field that is not carried.
            var controle = t.ChargeComplete
                ? ControlerParJsonUtility(t, parNom.Keys, lus.Temoins[t.Type]) : null;
            var d = FabJson.Tableau();
            // The cast lets `??` combine `string[]` with an `IEnumerable<string>`: a null
            // `ChampsNommes` carries every serialized field in declaration order, while an empty
            // array carries none.
            foreach (var nom in (IEnumerable<string>)t.ChampsNommes ?? ChampsSerialises(t.Type).Select(f => f.Name))
            {
                System.Reflection.FieldInfo c;
                if (!parNom.TryGetValue(nom, out c))
                    throw new InvalidOperationException("registre : champ transporté absent du type : " + t.Nom + "." + nom);
                // `lus.Cellules` is passed so `currentCell` reuses the cells read once in
                // `ReleverParPas`.
                var v = DecrireUnChamp(t.Nom + "." + nom, nom, c.FieldType, lus.Cellules, false);
                // `controle[nom]` is the value `JsonUtility` wrote for that field, and it is
                // checked against the kind just described.
                if (controle != null) ControlerLaForme(v, controle[nom], t.Nom + "." + nom);
                d.Ajouter(v);
            }
            return d;
        }

        /// <summary>La réflexion et `JsonUtility` doivent nommer le même jeu de champs.</summary>
        static FabJsonValeur ControlerParJsonUtility(FabTypeDuRegistre t, IEnumerable<string> attendues, FabJsonValeur lu)
        {
            // Both lists are sorted ordinally and compared; for example, reflection [a,b] against
            // JSON [a,b,c] throws and lists both sides.
            var lus = new List<string>();
            foreach (var p in lu.Paires) lus.Add(p.Key);
            var reflexion = attendues.OrderBy(n => n, StringComparer.Ordinal).ToList();
            lus.Sort(StringComparer.Ordinal);
            if (!reflexion.SequenceEqual(lus))
                throw new InvalidOperationException("registre : la réflexion et JsonUtility divergent pour " + t.Nom
                    + " : réflexion [" + string.Join(",", reflexion) + "] json [" + string.Join(",", lus) + "]");
            return lu;
        }

        /// <summary>L'exemplaire témoin : on crée un hôte inactif caché, on y ajoute le composant, on le
        /// relit par `JsonUtility.ToJson` et on le détruit.</summary>
        static FabJsonValeur JsonDeLInstanceTemoin(FabTypeDuRegistre t)
        {
            // The host is hidden, not saved, and set inactive before the component is added, so
            // `OnEnable` does not run on the new component.
            var hote = new GameObject("~FabRegistreTemoin");
            hote.hideFlags = HideFlags.HideAndDontSave;
            hote.SetActive(false);
            // `finally` destroys the host even when `ToJson` or parsing throws, so no host object
            // is left behind.
            try { return FabJson.AnalyserDocument(JsonUtility.ToJson(hote.AddComponent(t.Type))); }
            finally { UnityEngine.Object.DestroyImmediate(hote); }
        }

        /// <summary>Vérifie que la forme JsonUtility d'une valeur est celle du genre décrit.</summary>
        static void ControlerLaForme(FabJsonValeur d, FabJsonValeur v, string chemin)
        {
            // `d` is a description built by `DecrireUnChamp`; `v` is the matching `JsonUtility`
            // value.
            var genre = d["json"].Chaine;
            // Any failed check throws with the path, the expected kind and the value found.
            Action<bool> exige = ok =>
            {
                if (!ok) throw new InvalidOperationException("registre : la forme JsonUtility de " + chemin
                    + " n'est pas celle du genre " + genre + " : " + v?.ToString());
            };
            string[] membres = null;
            switch (genre)
            {
                case "bool": exige(v.Sorte == FabJsonSorte.Booleen); return;
                case "int32": case "uint64": case "enum_int": exige(v.Sorte == FabJsonSorte.Entier); return;
                // A float may also be read as an integer, because a whole number such as 0 can be
                // written without a decimal point.
                case "float": exige(v.Sorte == FabJsonSorte.Entier || v.Sorte == FabJsonSorte.Flottant); return;
                case "string": exige(v.Sorte == FabJsonSorte.Chaine); return;
                case "vector2": membres = new[] { "x", "y" }; break;
                case "vector3": membres = new[] { "x", "y", "z" }; break;
                case "vector4": case "quaternion": membres = new[] { "x", "y", "z", "w" }; break;
                case "color": membres = new[] { "r", "g", "b", "a" }; break;
                // Bounds are expected as an object with exactly `m_Center` and `m_Extent`.
                case "bounds": membres = new[] { "m_Center", "m_Extent" }; break;
                // A Unity object reference is expected as an object holding only `instanceID`.
                case "object_ref": membres = new[] { "instanceID" }; break;
                case "array":
                    exige(v.Sorte == FabJsonSorte.Tableau);
                    // Each element is checked against the element description; an empty list
                    // passes without any element check.
                    foreach (var e in v.Elements) ControlerLaForme(d["element"], e, chemin + "[]");
                    return;
                case "record":
                    // The expected keys of a record are the member names in its description, which
                    // for `Rect` includes "serializedVersion".
                    membres = d["fields"].Elements.Select(f => f["name"].Chaine).ToArray(); break;
                // An unknown kind always fails.
                default: exige(false); return;
            }
            // For vectors, colors, bounds, references and records, the value must be an object
            // whose sorted keys equal the expected names exactly.
            exige(v.Sorte == FabJsonSorte.Objet);
            var lus = v.Paires.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
            exige(lus.SequenceEqual(membres.OrderBy(k => k, StringComparer.Ordinal)));
            // Only record members are checked recursively; the members of vectors, colors and the
            // like are checked by name only.
            if (genre == "record") foreach (var n in d["fields"].Elements) ControlerLaForme(n, v[n["name"].Chaine], chemin + "." + n["name"].Chaine);
        }

        /// <summary>
        /// Keeps the order of its input, so callers sort first wherever a stable order is needed.
        /// </summary>
        static FabJsonValeur Chaines(IEnumerable<string> valeurs)
        {
            var d = FabJson.Tableau();
            foreach (var v in valeurs) d.Ajouter(FabJson.Chaine(v));
            return d;
        }
    }
}
