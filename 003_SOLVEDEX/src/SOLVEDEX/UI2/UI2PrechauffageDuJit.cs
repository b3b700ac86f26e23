/*
 * Warms method compilation for the UI2 menu path over many frames. Etape runs one step of a fixed
 * sequence of collection phases, in this order: home-opening roots, named types, hub roots,
 * component types from live menus, then showcase and pose types. Within a 2 ms budget it then
 * drains three queues in priority order. First it compiles pending method handles through
 * GetFunctionPointer. Next it expands queued types into root methods. Last it decodes method IL to
 * find callees down to ProfondeurMax and queues them back. All state is static and persists
 * between calls; Fini turns true once every phase and queue is exhausted, and exceptions are
 * counted in Echecs rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using DG.Tweening;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Compile and prepare the reachable UI2 menu path in small per-frame slices so navigation does not wait on method compile.
    /// </summary>
    public static class UI2PrechauffageDuJit
    {
        /// <summary>
        /// Setting this false makes Etape return false at once without losing progress, so the walk
        /// resumes when it is set back.
        /// </summary>
        public static bool Actif = true;

        /// <summary>
        /// Per-call time budget, converted to Stopwatch ticks in Etape.
        /// </summary>
        public const float BudgetParImageMs = 2.0f;
        /// <summary>
        /// Explorer reads no IL for a method at this depth; roots sit at 0, so callees at depth 6
        /// are still queued and compiled but not explored further.
        /// </summary>
        public const int ProfondeurMax = 6;

        /// <summary>
        /// Resolved one per step by TrouverLeType; each type gets its declared methods and
        /// constructors, and those of nested types up to three levels, added for compilation only,
        /// with no IL exploration.
        /// </summary>
        public static readonly string[] Types =
        {
            "SOLVEDEX.UI2.UI2MenuBase",
            "SOLVEDEX.UI2.UI2HubScreen",
            "SOLVEDEX.UI2.UI2EcrinScreen",
            "SOLVEDEX.UI2.UI2PageDesCreatures",
            "SOLVEDEX.UI2.UI2Menus",
            "SOLVEDEX.UI2.UI2Transitions",
            "SOLVEDEX.UI2.UI2Strings",
            "SOLVEDEX.UI2.UI2Layout",
            "SOLVEDEX.UI2.UI2EtatVide",
            "SOLVEDEX.UI2.UI2RelaisDeChrome",
            "UIManager",
            "UIMenuBase",
            "SOLVEDEX.UI2.UI2CarteBoutique",
            "SOLVEDEX.UI2.UI2ReserveBriques",
            "SOLVEDEX.UI2.UI2Cascade",
            "SOLVEDEX.UI2.UI2GrapheDeListe",
            "SOLVEDEX.UI2.UI2ButtonStyle",
            "SOLVEDEX.UI2.UI2BoutonClair",
            "SOLVEDEX.UI2.UI2Surface",
            "SOLVEDEX.UI2.UI2PortraitSuivi",
            "SOLVEDEX.UI2.UI2Portrait",
            "SOLVEDEX.UI2.UI2VarianteCompacte",
            "SOLVEDEX.UI2.UI2PieceDetouree",
            "SOLVEDEX.UI2.UI2CreatureStage",
            "SOLVEDEX.UI2.UI2CreatureCatalog",
            "SOLVEDEX.UI2.UI2Cosmetiques",
            "SOLVEDEX.UI2.UI2Tenue",
            "SOLVEDEX.UI2.UI2Stubs",
            "SOLVEDEX.UI2.UI2Resultat",
            "SOLVEDEX.UI2.UI2PlaqueDuSocle",
            "SOLVEDEX.UI2.UI2EclairageDeVitrine",
            "SOLVEDEX.UI2.UI2PoseVitrine",
            "SOLVEDEX.UI2.UI2CreatureTeinte",
            "SOLVEDEX.UI2.UI2Visages",
            "SOLVEDEX.UI2.UI2FermetureDeBoucle",
            "Character",
            "SOLVEDEX.UI2.UI2TraceAffichage",
            "SOLVEDEX.UI2.UI2TraceAffichagePilote",
            "SOLVEDEX.UI2.UI2TraceAffichageFenetre",
            "SOLVEDEX.UI2.UI2AtelierPile",
            "SOLVEDEX.UI2.UI2AtelierPresentation",
            "SOLVEDEX.UI2.UI2LigneDAtelier",
            "SOLVEDEX.UI2.UI2JalonDAtelier",
            "SOLVEDEX.UI2.UI2Propositions",
            "SOLVEDEX.UI2.UI2PresentationPropositions",
            "SOLVEDEX.UI2.UI2VueProposition",
        };

        /// <summary>
        /// Rooted in a single step after the Types phase, using the method names in
        /// MethodesDesHubs.
        /// </summary>
        public static readonly Type[] TypesDesHubs =
        {
            typeof(UI2EcrinScreen),
            typeof(UI2PageDesCreatures),
            typeof(UI2CollectionScreen),
            typeof(UIManager),
            typeof(UI2Menus),
            typeof(UI2PassScreen),
            typeof(UI2JoinScreen),
            typeof(UI2PageDuProfil),
            typeof(UI2PageDesDefis),
            typeof(UI2CarteDeJoueurScreen),
            typeof(UI2InspectScreen),
            typeof(UI2SocialScreen),
            typeof(UI2MailboxScreen),
            typeof(UI2AtelierScreen),
            typeof(UI2ApercuAtelierScreen),
            typeof(UI2AjustementScreen),
        };

        /// <summary>
        /// Matched by exact name on a hub type and its tracked base types, so every overload with a
        /// listed name becomes a root.
        /// </summary>
        public static readonly string[] MethodesDesHubs =
        {
            "Setup",
            "Init",
            "Cleanup",
            "Suspend",
            "Resume",
            "OnScreenResumed",
            "ApplyData",
            "Equiper",
            "Previsualiser",
            "PushMenu",
            "PopMenu",
            "Open",
            "Basculer",
            "OuvrirOuRevenir",
            "CloseTop",
            "Remplacer",
            "RepeindreSurLEtatBackend",
            "RepeindreSurLEquipement",
            "SurEquipementChange",
            "ApplyCapabilities",
            "ApplyBandeau",
        };

        /// <summary>
        /// Resolved in the last phase and expanded by PoserLeTypeSeul, so every declared method
        /// becomes an explored root.
        /// </summary>
        public static readonly string[] TypesRacinesEntieres =
        {
            "SOLVEDEX.UI2.UI2PointerDriver",
            "SOLVEDEX.Recompenses.ChargeurDeRecompenses",
            "SOLVEDEX.Recompenses.CoureurDeRecompenses",
            "SOLVEDEX.Recompenses.ApercusEnJeu",
            "SOLVEDEX.Recompenses.VfxCosmetiques",
            "SOLVEDEX.UI2.UI2StudioDeMiniatures",
            "SOLVEDEX.UI2.UI2StudioPilote",
            "SOLVEDEX.UI2.UI2MiniScene",
        };

        public static readonly string[] TypesDeLaPose =
        {
            "CosmeticAttach",
            "CosmeticPoseDecoupeePompe",
            "OnlineSeatTenue",
            "OnlineSeatPieces",
            "SOLVEDEX.CreationDerivatives.CreationDerivativesChargeur",
            "SOLVEDEX.Assemblage.Fab2.FabRejeu",
            "SOLVEDEX.Assemblage.Fab2.FabChargeDuMoteur",
        };

        /// <summary>
        /// Looked up through UI2Menus.Get one name per step; the behaviour types found under each
        /// menu are queued for expansion.
        /// </summary>
        public static readonly string[] EcransBalayes =
        {
            "UI2EcrinScreen",
            "UI2PageDesCreatures",
            "UI2CollectionScreen",
            "UI2PassScreen",
            "UI2JoinScreen",
            "UI2PageDuProfil",
            "UI2PageDesDefis",
            "UI2CarteDeJoueurScreen",
            "UI2InspectScreen",
            "UI2SocialScreen",
            "UI2MailboxScreen",
            "UI2AtelierScreen",
            "UI2ApercuAtelierScreen",
            "UI2AjustementScreen",
        };

        /// <summary>
        /// Noted as component types directly, without needing a live menu instance.
        /// </summary>
        public static readonly string[] TypesDeLaVitrine =
        {
            "CreatureFaceController",
            "Refonte.Hermes.CanonicalSecondaryMotion",
            "Refonte.Hermes.HermesCharacter",
            "Refonte.Hermes.HermesExtremityFollower",
            "CosmeticAnchors",
            "VisageDuCast",
            "HandIdleLoopSmoother",
            "SOLVEDEX.UI2.UI2ChromeTenue",
            "SOLVEDEX.UI2.UI2OmbreDeSocle",
            "SOLVEDEX.UI2.UI2SoclePeint",
            "SOLVEDEX.UI2.UI2DevantLesVitrines",
        };

        /// <summary>
        /// Enfiler, PoserLesRacines and PoserLeTypeSeul act only on types whose assembly has one of
        /// these simple names; everything else is left alone.
        /// </summary>
        public static readonly string[] AssemblagesSuivis =
        {
            "Assembly-CSharp",
            "Assembly-CSharp-firstpass",
            "UnityEngine.UI",
            "Unity.TextMeshPro",
            "DOTween",
            "DOTweenPro",
            "Coffee.UIEffect",
        };

        /// <summary>
        /// Append-only list in discovery order; prochaine is the index of the next handle to
        /// compile.
        /// </summary>
        static readonly List<RuntimeMethodHandle> aCompiler = new List<RuntimeMethodHandle>();
        static int prochaine;

        /// <summary>
        /// Rooted on the very first step; the walk finishes this closure before any later phase
        /// starts.
        /// </summary>
        public static readonly Type[] TypesDeLOuvertureDeLAccueil =
        {
            typeof(UI2EcrinScreen),
            typeof(UI2Menus),
            typeof(UIManager),
        };

        /// <summary>
        /// Pending explorations paired with the depth they were queued at; one method can appear
        /// several times when shallower routes to it are found later.
        /// </summary>
        static readonly Queue<KeyValuePair<MethodBase, int>> aExplorer = new Queue<KeyValuePair<MethodBase, int>>();
        /// <summary>
        /// Members whose handle is already in aCompiler, so each handle is compiled at most once.
        /// </summary>
        static readonly HashSet<MethodBase> enCompilation = new HashSet<MethodBase>();
        /// <summary>
        /// Methods rooted or reached through Enfiler; members added only by RelevenLeType are not
        /// recorded here.
        /// </summary>
        static readonly HashSet<MethodBase> atteintes = new HashSet<MethodBase>();
        /// <summary>
        /// Smallest depth each method has been queued at, used both to refuse deeper re-queues and
        /// to skip stale queue entries.
        /// </summary>
        static readonly Dictionary<MethodBase, int> profondeurs = new Dictionary<MethodBase, int>();
        static readonly HashSet<Type> typesDeComposants = new HashSet<Type>();
        static readonly Queue<Type> typesAPoser = new Queue<Type>();
        /// <summary>
        /// Shared dedupe for typesAPoser, so each type is expanded at most once whichever way it
        /// was found.
        /// </summary>
        static readonly HashSet<Type> typesPoses = new HashSet<Type>();
        /// <summary>
        /// Cache of EstSuivi results per assembly, avoiding repeated GetName calls.
        /// </summary>
        static readonly Dictionary<Assembly, bool> suivis = new Dictionary<Assembly, bool>();

        static int typeSuivant;
        static bool racinesPosees;
        static bool accueilPose;
        static bool accueilFini;
        static int ecranSuivant;
        static bool vitrinePosee;
        /// <summary>
        /// Byte-indexed opcode tables with matching known flags, built lazily by PreparerLesCodes.
        /// </summary>
        static OpCode[] codesSimples;
        static OpCode[] codesDoubles;
        static bool[] codesSimplesConnus;
        static bool[] codesDoublesConnus;

        /// <summary>
        /// DeclaredOnly leaves out inherited members, which is why PoserLesRacines walks base types
        /// itself and PoserLeTypeSeul queues BaseType.
        /// </summary>
        const BindingFlags Tout = BindingFlags.Instance | BindingFlags.Static |
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Counts only handles whose GetFunctionPointer call returned without throwing.
        /// </summary>
        public static int MethodesCompilees { get; private set; }

        /// <summary>Methods named.</summary>
        public static int MethodesRelevees
        {
            get { return aCompiler.Count; }
        }

        /// <summary>
        /// Counts every Explorer call, including those stopped by the depth limit or a missing IL
        /// body.
        /// </summary>
        public static int MethodesExplorees { get; private set; }

        /// <summary>Closure reached from the home opening, completed first.</summary>
        public static int MethodesDeLAccueil { get; private set; }

        public static bool AccueilFini
        {
            get { return accueilFini; }
        }

        /// <summary>Distinct component types named.</summary>
        public static int TypesDeComposantsReleves
        {
            get { return typesDeComposants.Count; }
        }

        /// <summary>
        /// Wall time summed over all Etape calls, including the collection step outside the budget
        /// loop.
        /// </summary>
        public static double MsTotal { get; private set; }
        public static int Echecs { get; private set; }

        public static bool Fini
        {
            get
            {
                // Each check is needed: typesAPoser refills aExplorer, and Explorer refills
                // aCompiler, so every queue and phase must be empty at the same moment.
                return typeSuivant >= Types.Length && racinesPosees &&
                       ecranSuivant >= EcransBalayes.Length && vitrinePosee &&
                       typesAPoser.Count == 0 && aExplorer.Count == 0 &&
                       prochaine >= aCompiler.Count;
            }
        }

        /// <summary>
        /// True only for methods queued through Enfiler; those collected by RelevenLeType return
        /// false.
        /// </summary>
        public static bool AEteAtteinte(MethodBase methode)
        {
            return methode != null && atteintes.Contains(methode);
        }

        public static bool Etape()
        {
            return Etape(true);
        }

        /// <summary>
        /// With compiler false the cursor still advances past each handle without compiling it, so
        /// those handles are never compiled later.
        /// </summary>
        internal static bool Etape(bool compiler)
        {
            // Returning false lets the caller stop calling once the walk is done or disabled.
            if (!Actif || Fini) return false;
            var debut = Stopwatch.GetTimestamp();
            // With a Stopwatch.Frequency of 10,000,000 ticks per second, the limit is 2.0 *
            // 10,000,000 / 1000 = 20,000 ticks.
            var limite = (long)(BudgetParImageMs * Stopwatch.Frequency / 1000.0);
            try
            {
                // The phase step runs once before the budget loop and is not counted against it,
                // so a heavy step such as scanning a menu hierarchy can push a call past 2 ms.
                UnPasDeReleve();
            }
            catch (Exception)
            {
                Echecs++;
            }
            // The budget is checked only between items, so one slow compile or exploration can
            // overrun it.
            while (Stopwatch.GetTimestamp() - debut < limite)
            {
                // Compiling drains first, so methods already found are prepared before exploration
                // adds more.
                if (prochaine < aCompiler.Count)
                {
                    if (compiler)
                    {
                        try
                        {
                            aCompiler[prochaine].GetFunctionPointer();
                            MethodesCompilees++;
                        }
                        catch (Exception)
                        {
                            Echecs++;
                        }
                    }
                    // The cursor advances even when compilation threw, so a failing handle is not
                    // retried.
                    prochaine++;
                    continue;
                }
                if (typesAPoser.Count > 0)
                {
                    try
                    {
                        PoserLeTypeSeul(typesAPoser.Dequeue());
                    }
                    catch (Exception)
                    {
                        Echecs++;
                    }
                    continue;
                }
                // With all three queues empty the loop ends early and the rest of the budget goes
                // unused.
                if (aExplorer.Count <= 0) break;
                var tache = aExplorer.Dequeue();
                int ecart;
                // Drops stale entries. If a method was queued at 3 and later at 1, profondeurs
                // holds 1: the (m,3) entry fails 1 >= 3 and is skipped, while (m,1) passes and is
                // explored.
                if (!profondeurs.TryGetValue(tache.Key, out ecart) || ecart >= tache.Value)
                {
                    try
                    {
                        Explorer(tache.Key, tache.Value);
                    }
                    catch (Exception)
                    {
                        Echecs++;
                    }
                }
            }
            MsTotal += (Stopwatch.GetTimestamp() - debut) * 1000.0 / Stopwatch.Frequency;
            return !Fini;
        }

        /// <summary>One bounded step of the walk.</summary>
        static void UnPasDeReleve()
        {
            // The first step only roots the home opening and notes two component types, then
            // returns so the budget loop can start on that closure.
            if (!accueilPose)
            {
                accueilPose = true;
                for (int i = 0; i < TypesDeLOuvertureDeLAccueil.Length; i++)
                {
                    PoserLesRacines(TypesDeLOuvertureDeLAccueil[i], MethodesDesHubs);
                }
                NoterUnTypeDeComposant(typeof(UI2Tooltip));
                NoterUnTypeDeComposant(typeof(TMPro.TextMeshProUGUI));
                return;
            }
            if (!accueilFini)
            {
                // Later phases wait until the home closure is fully compiled, expanded and
                // explored, so home-opening methods are handled first.
                if (aExplorer.Count > 0 || typesAPoser.Count > 0 ||
                    prochaine < aCompiler.Count)
                {
                    return;
                }
                accueilFini = true;
                // Snapshot of the compile count at the moment the home closure drained.
                MethodesDeLAccueil = MethodesCompilees;
            }
            // One named type per step keeps this phase spread across frames.
            if (typeSuivant < Types.Length)
            {
                Relever(Types[typeSuivant]);
                typeSuivant++;
                return;
            }
            if (!racinesPosees)
            {
                // All hub roots are posted in one step; their exploration then runs through the
                // budget loop.
                racinesPosees = true;
                for (int i = 0; i < TypesDesHubs.Length; i++)
                {
                    PoserLesRacines(TypesDesHubs[i], MethodesDesHubs);
                }
                return;
            }
            if (ecranSuivant < EcransBalayes.Length)
            {
                var nom = EcransBalayes[ecranSuivant];
                ecranSuivant++;
                // A menu that Get does not return is skipped, and the cursor still advances, so it
                // is not retried.
                var menu = UI2Menus.Get(nom);
                if (menu != null)
                {
                    RelevenLesComposants(menu.gameObject);
                }
                return;
            }
            if (!vitrinePosee)
            {
                // Last phase; once it is set, UnPasDeReleve does nothing more.
                vitrinePosee = true;
                for (int i = 0; i < TypesDeLaVitrine.Length; i++)
                {
                    var type = TrouverLeType(TypesDeLaVitrine[i]);
                    if (type != null)
                    {
                        NoterUnTypeDeComposant(type);
                    }
                }
                for (int i = 0; i < TypesRacinesEntieres.Length; i++)
                {
                    var type = TrouverLeType(TypesRacinesEntieres[i]);
                    if (type != null)
                    {
                        NoterUnTypeAPoser(type);
                    }
                }
                for (int i = 0; i < TypesDeLaPose.Length; i++)
                {
                    var type = TrouverLeType(TypesDeLaPose[i]);
                    if (type != null)
                    {
                        NoterUnTypeAPoser(type);
                    }
                }
            }
        }

        static void Relever(string nom)
        {
            var type = TrouverLeType(nom);
            if (type != null) RelevenLeType(type, 0);
        }

        static Type TrouverLeType(string nom)
        {
            // Searches the assembly holding this class first, then falls back to Type.GetType;
            // when both fail the result is null, which callers skip.
            return typeof(UI2PrechauffageDuJit).Assembly.GetType(nom, false) ??
                   Type.GetType(nom, false);
        }

        static void RelevenLeType(Type type, int profondeur)
        {
            // Open generic types are skipped because their methods cannot be compiled without type
            // arguments; depths 0 to 3 are handled, so at most three levels of nesting.
            if (type.ContainsGenericParameters || profondeur > 3) return;
            try
            {
                var methodes = type.GetMethods(Tout);
                for (int i = 0; i < methodes.Length; i++)
                {
                    if (methodes[i].IsAbstract || methodes[i].ContainsGenericParameters)
                    {
                        continue;
                    }
                    // InternalCall methods have no IL to compile, so their handles are left out.
                    if ((methodes[i].MethodImplementationFlags &
                         MethodImplAttributes.InternalCall) != 0)
                    {
                        continue;
                    }
                    // Handles only: these members are not queued for exploration and not recorded
                    // in profondeurs or atteintes.
                    if (enCompilation.Add(methodes[i]))
                    {
                        aCompiler.Add(methodes[i].MethodHandle);
                    }
                }
                var constructeurs = type.GetConstructors(
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                for (int i = 0; i < constructeurs.Length; i++)
                {
                    if (constructeurs[i].ContainsGenericParameters) continue;
                    if (enCompilation.Add(constructeurs[i]))
                    {
                        aCompiler.Add(constructeurs[i].MethodHandle);
                    }
                }
                var imbriques = type.GetNestedTypes(
                    BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < imbriques.Length; i++)
                {
                    RelevenLeType(imbriques[i], profondeur + 1);
                }
            }
            catch (Exception)
            {
                Echecs++;
            }
        }

        /// <summary>Roots the named methods of the type and of its tracked base types.</summary>
        static void PoserLesRacines(Type type, string[] noms)
        {
            // Stops at MonoBehaviour, at object, or at the first base type in an untracked
            // assembly; because this is a break, tracked types above an untracked base are not
            // reached.
            for (var courant = type; courant != null && courant != typeof(MonoBehaviour) &&
                                     courant != typeof(object); courant = courant.BaseType)
            {
                if (!EstSuivi(courant.Assembly)) break;
                var methodes = courant.GetMethods(Tout);
                for (int i = 0; i < methodes.Length; i++)
                {
                    if (Array.IndexOf(noms, methodes[i].Name) < 0) continue;
                    Enfiler(methodes[i], 0);
                }
            }
        }

        static void NoterUnTypeDeComposant(Type type)
        {
            // HashSet.Add returns false for a repeat, so each component type is counted and queued
            // once.
            if (type == null || !typesDeComposants.Add(type)) return;
            NoterUnTypeAPoser(type);
        }

        static void NoterUnTypeAPoser(Type type)
        {
            // A null BaseType from PoserLeTypeSeul lands here and is ignored.
            if (type != null && typesPoses.Add(type)) typesAPoser.Enqueue(type);
        }

        static void PoserLeTypeSeul(Type type)
        {
            // The MonoBehaviour, object and untracked-assembly checks end the base-type walk that
            // the BaseType call below continues one type per dequeue.
            if (type == null || type == typeof(MonoBehaviour) || type == typeof(object) ||
                !EstSuivi(type.Assembly) || type.ContainsGenericParameters)
            {
                return;
            }
            var methodes = type.GetMethods(Tout);
            for (int i = 0; i < methodes.Length; i++)
            {
                Enfiler(methodes[i], 0);
            }
            var imbriques = type.GetNestedTypes(
                BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < imbriques.Length; i++)
            {
                // Nested compiler-generated iterator and async state machines hold the bodies of
                // such methods, so their MoveNext is rooted as well.
                EnfilerLeMoveNext(imbriques[i], 0);
            }
            NoterUnTypeAPoser(type.BaseType);
        }

        /// <summary>
        /// Notes the type of every behaviour under a menu's hierarchy.
        /// </summary>
        static void RelevenLesComposants(UnityEngine.GameObject racine)
        {
            // Passing true includes inactive children, so behaviours on hidden parts of a menu are
            // noted too.
            var composants = racine.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
            for (int i = 0; i < composants.Length; i++)
            {
                if (composants[i] != null)
                {
                    NoterUnTypeDeComposant(composants[i].GetType());
                }
            }
        }

        static bool EstSuivi(Assembly assemblage)
        {
            bool suivi;
            if (!suivis.TryGetValue(assemblage, out suivi))
            {
                // Matched on the assembly's simple name only.
                suivi = Array.IndexOf(AssemblagesSuivis, assemblage.GetName().Name) >= 0;
                suivis[assemblage] = suivi;
            }
            return suivi;
        }

        /// <summary>Deduplicated enqueue of one compilable method.</summary>
        static void Enfiler(MethodBase methode, int profondeur)
        {
            if (methode == null || methode.IsAbstract || methode.ContainsGenericParameters ||
                methode.DeclaringType == null || !EstSuivi(methode.DeclaringType.Assembly))
            {
                return;
            }
            int deja;
            // Re-queued only at a strictly smaller depth: with 2 recorded, a new depth of 4 or 2
            // is ignored, while 1 overwrites it and queues another entry.
            if (profondeurs.TryGetValue(methode, out deja) && deja <= profondeur) return;
            profondeurs[methode] = profondeur;
            atteintes.Add(methode);
            // The compile dedupe is separate from the depth record, so re-queuing at a shallower
            // depth does not add a second handle.
            if ((methode.MethodImplementationFlags & MethodImplAttributes.InternalCall) == 0 &&
                enCompilation.Add(methode))
            {
                aCompiler.Add(methode.MethodHandle);
            }
            aExplorer.Enqueue(new KeyValuePair<MethodBase, int>(methode, profondeur));
        }

        static void Explorer(MethodBase methode, int profondeur)
        {
            MethodesExplorees++;
            // Methods at ProfondeurMax are counted but their callees are not read.
            if (profondeur >= ProfondeurMax) return;
            var corps = methode.GetMethodBody();
            var il = corps != null ? corps.GetILAsByteArray() : null;
            if (il == null || il.Length == 0) return;
            PreparerLesCodes();
            var declarant = methode.DeclaringType;
            // Generic arguments of the declaring type and method give ResolveMethod the context
            // for tokens that refer to generic parameters.
            Type[] lesTypesDeClasse = null;
            if (declarant != null && declarant.IsGenericType)
            {
                lesTypesDeClasse = declarant.GetGenericArguments();
            }
            Type[] lesTypesDeMethode = null;
            var methodeInfo = methode as MethodInfo;
            if (methodeInfo != null && methodeInfo.IsGenericMethod)
            {
                lesTypesDeMethode = methodeInfo.GetGenericArguments();
            }
            var module = methode.Module;
            int i = 0;
            while (i < il.Length)
            {
                OpCode code;
                // A 0xFE prefix marks a two-byte opcode whose second byte indexes codesDoubles; an
                // unknown byte ends the scan of this method rather than misreading operands.
                if (il[i] == 0xFE)
                {
                    if (i + 1 >= il.Length || !codesDoublesConnus[il[i + 1]]) return;
                    code = codesDoubles[il[i + 1]];
                    i += 2;
                }
                else
                {
                    if (!codesSimplesConnus[il[i]]) return;
                    code = codesSimples[il[i]];
                    i += 1;
                }
                int taille;
                switch (code.OperandType)
                {
                    case OperandType.InlineNone:
                        taille = 0;
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        taille = 1;
                        break;
                    case OperandType.InlineVar:
                        taille = 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        taille = 8;
                        break;
                    case OperandType.InlineSwitch:
                        if (i + 4 > il.Length) return;
                        // A switch operand is a 4-byte count N followed by N 4-byte targets; with
                        // N = 3 it is 4 + 12 = 16 bytes.
                        taille = 4 + 4 * BitConverter.ToInt32(il, i);
                        break;
                    default:
                        taille = 4;
                        break;
                }
                // A truncated operand ends the scan of this method.
                if (i + taille > il.Length) return;
                if (code.OperandType == OperandType.InlineMethod)
                {
                    MethodBase cible = null;
                    try
                    {
                        // Tokens that fail to resolve are ignored and the scan continues with the
                        // next instruction.
                        cible = module.ResolveMethod(BitConverter.ToInt32(il, i),
                            lesTypesDeClasse, lesTypesDeMethode);
                    }
                    catch (Exception)
                    {
                    }
                    if (cible != null)
                    {
                        Enfiler(cible, profondeur + 1);
                        // When the callee belongs to a compiler-generated iterator or async state
                        // machine, such as a constructor called through newobj, its MoveNext is
                        // rooted as well.
                        EnfilerLeMoveNext(cible.DeclaringType, profondeur + 1);
                    }
                }
                else if (code.OperandType == OperandType.InlineType && code.Value == OpCodes.Initobj.Value)
                {
                    try
                    {
                        // initobj names a value type; when that type is a compiler-generated async
                        // state machine struct, its MoveNext is rooted.
                        EnfilerLeMoveNext(module.ResolveType(BitConverter.ToInt32(il, i),
                            lesTypesDeClasse, lesTypesDeMethode), profondeur + 1);
                    }
                    catch (Exception)
                    {
                    }
                }
                i += taille;
            }
        }

        static void EnfilerLeMoveNext(Type type, int profondeur)
        {
            // Only compiler-generated types that implement IEnumerator or IAsyncStateMachine pass;
            // any other type is ignored.
            if (type == null || type.ContainsGenericParameters ||
                !type.IsDefined(typeof(CompilerGeneratedAttribute), false) ||
                (!typeof(System.Collections.IEnumerator).IsAssignableFrom(type) &&
                 !typeof(IAsyncStateMachine).IsAssignableFrom(type)))
            {
                return;
            }
            var evt = type.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic);
            if (evt != null) Enfiler(evt, profondeur);
        }

        static void PreparerLesCodes()
        {
            // Built once; codesSimples is assigned last, so once it is non-null the other three
            // tables are already in place.
            if (codesSimples != null) return;
            var simples = new OpCode[256];
            var doubles = new OpCode[256];
            var connusSimples = new bool[256];
            var connusDoubles = new bool[256];
            var champs = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < champs.Length; i++)
            {
                var code = (OpCode)champs[i].GetValue(null);
                // OpCode.Value is a short, so two-byte codes are negative; the ushort cast keeps
                // the 0xFE high byte for the test below.
                var valeur = (ushort)code.Value;
                if (code.Size == 1)
                {
                    simples[valeur & 0xFF] = code;
                    connusSimples[valeur & 0xFF] = true;
                }
                else if ((valeur & 0xFF00) == 0xFE00)
                {
                    doubles[valeur & 0xFF] = code;
                    connusDoubles[valeur & 0xFF] = true;
                }
            }
            codesDoubles = doubles;
            codesSimplesConnus = connusSimples;
            codesDoublesConnus = connusDoubles;
            codesSimples = simples;
        }
    }
}
