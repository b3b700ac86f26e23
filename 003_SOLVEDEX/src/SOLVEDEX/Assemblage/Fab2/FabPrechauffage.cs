/*
 * Runs static constructors and forces JIT compilation of the listed types and their nested types.
 * It then performs a dry run of the generics, regex, binary writing, hashing and ordinal LINQ
 * sorting that later timed work uses, so first-use costs are paid beforehand.
 * `InitialiserLesClasses` is meant to run before the timers start, then `Prechauffer`, as in
 * `FabAbi.ControleDeDemarrage.Etapes`. `Methodes` reports how many methods the last precompilation
 * reached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using SOLVEDEX.NewDA;
using UnityEngine;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>
    /// Initialise les classes de la chaîne FAB/2 et précompile ses méthodes avant les mesures
    /// chronométrées, pour que leur premier appel ne pèse pas sur le vol.
    /// </summary>
    public static class FabPrechauffage
    {
        /// <summary>Les types de la chaîne FAB/2, précompilés avec leurs types imbriqués.</summary>
        private static readonly Type[] Compiles = new[] { typeof(FabAbi), typeof(FabDonneur), typeof(FabRegistre), typeof(FabNoms), typeof(FabContratDeRendu), typeof(FabContenus), typeof(FabJson), typeof(FabCj1), typeof(FabBits), typeof(FabPas) };

        /// <summary>Constructeurs statiques exécutés au démarrage, hors du tour chronométré.
        /// À appeler avant de tirer les chronomètres du vol.</summary>
        public static void InitialiserLesClasses()
        {
            // `RunClassConstructor` runs each static constructor at most once. Two types outside
            // `Compiles` are added explicitly.
            foreach (var tipo in Compiles) RuntimeHelpers.RunClassConstructor(tipo.TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(CreatureFaceController).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(Refonte.Hermes.HermesFabricationGardee).TypeHandle);
        }

        /// <summary>Le nombre de méthodes précompilées par le dernier préchauffage.</summary>
        public static int Methodes { get; private set; }

        public static void Prechauffer()
        {
            var n = 0;
            foreach (var type in Compiles) n += Compiler(type);
            // Les membres du visage et de la fabrication gardée empruntés par le vol.
            n += Compiler(typeof(CreatureFaceController).GetProperty("CellST", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetGetMethod(true));
            n += Compiler(typeof(CreatureFaceController).GetMethod("BuildFallbackGrid", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
            n += Compiler(typeof(Refonte.Hermes.HermesFabricationGardee).GetMethod("Chemin", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
            // Stored here, so it counts only compiled methods and nothing from the dry run below.
            Methodes = n;

            // Les génériques et les analyseurs que le vol touche pour la première fois : un tour à blanc.
            string val;
            // Matches a literal sample purely to exercise the regex engine and float parsing.
            // Results go to `val` or are discarded.
            var uv = Regex.Match(
                "{\"content\": {\"uv\": [0, 0.75, 0.25, 1]}}",
                "\"content\"\\s*:\\s*\\{[^{}]*?\"uv\"\\s*:\\s*\\[\\s*([-\\d.]+)\\s*,\\s*([-\\d.]+)",
                RegexOptions.Singleline);
            if (uv.Success) float.Parse(uv.Groups[1].Value, CultureInfo.InvariantCulture);
            FabNoms.FormeDIdentifiant.IsMatch("Transform");
            var bâti = new SortedDictionary<string, string>(StringComparer.Ordinal) { { "b", "1" }, { "a", "2" } };
            bâti.TryGetValue("a", out val);
            foreach (var paire in bâti) val = paire.Value;
            using (var flux = new MemoryStream())
            using (var ecrivain = new BinaryWriter(flux, Encoding.UTF8))
            {
                ecrivain.Write(1f);
                ecrivain.Write(1);
                ecrivain.Write(true);
                ecrivain.Write((byte)1);
                ecrivain.Write(new byte[] { 1 });
                ecrivain.Flush();
                FabContenus.Sha256(flux.ToArray());
            }
            var vecteurs = new List<Vector4>();
            vecteurs.Add(new Vector4(1f, 2f, 3f, 4f));
            foreach (var v in vecteurs) val = v[0].ToString(CultureInfo.InvariantCulture);
            new List<KeyValuePair<UnityEngine.Object, UnityEngine.Object>>(1).Add(new KeyValuePair<UnityEngine.Object, UnityEngine.Object>(null, null));
            foreach (var r in Enumerable.OrderBy(Enumerable.Range(0, 3), i => (2 - i).ToString(CultureInfo.InvariantCulture), StringComparer.Ordinal)) n += r;
            foreach (var k in Enumerable.OrderBy(Enumerable.Distinct(Enumerable.Select(new[] { "b", "a", "b" }, k => k)), k => k, StringComparer.Ordinal)) val = k;
            new Dictionary<Type, int>()[typeof(FabPas)] = 1;
            var ensemble = new SortedSet<string>(StringComparer.Ordinal);
            ensemble.Add("b"); ensemble.Add("a");
            foreach (var x in ensemble) val = x;
            var stile = new Dictionary<string, Vector4>();
            stile.Add("content", Vector4.zero);
            stile["content"] = new Vector4(0.25f, 0.25f, 0f, 0.75f);
            stile.TryGetValue("content", out Vector4 lu);
            foreach (var cle in new List<string>(stile.Keys)) val = cle;
        }

        private static int Compiler(MethodInfo methode)
        {
            // Abstract and open generic methods have no body to compile, so they count 0.
            // `GetFunctionPointer` forces compilation, and a failure counts 0.
            if (methode == null || methode.IsAbstract || methode.ContainsGenericParameters) return 0;
            try
            {
                methode.MethodHandle.GetFunctionPointer();
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static int Compiler(Type type)
        {
            var n = 0;
            var types = new List<Type>();
            types.Add(type);
            // `GetNestedTypes` returns only directly nested types, so types nested two levels deep
            // are not compiled.
            types.AddRange(type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic));
            foreach (var t in types)
            {
                // Open generic types cannot be compiled without type arguments and are skipped
                // with all their methods.
                if (t.ContainsGenericParameters) continue;
                foreach (var methode in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (methode.IsAbstract || methode.ContainsGenericParameters) continue;
                    try
                    {
                        methode.MethodHandle.GetFunctionPointer();
                        n++;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return n;
        }
    }
}
