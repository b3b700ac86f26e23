/*
 * Builds a deterministic JSON record of a donor template. It instantiates the donor's chassis
 * under a hidden, inactive carrier and keys every node and component by full path. It then gathers
 * the assets those components reference as externals, fingerprints them, hashes each component's
 * read state, checks the rest pose and writes the document. ReleverParPas runs these phases in a
 * fixed order as FabPas steps, so a consumer can spread the work across frames; Relever drains
 * them in one go. The phases share the instance's key maps, and each phase reads maps that earlier
 * phases filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Refonte.Hermes;
using UnityEngine;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>
    /// Le relevé d'un donneur : l'ABI arrêtée par ADR-2.
    ///
    /// Le chassis du donneur est instancié sous un porteur caché, puis la hiérarchie est
    /// parcourue. Chaque nœud reçoit sa clé de chemin. Chaque composant reçoit celle du
    /// *type COMPLET* suivie de sa clé de nœud et de son rang de type parmi les composants
    /// de ce nœud. Les externes sont dédoublonnés sur l'instance, puis triés par clé.
    /// </summary>
    public sealed class FabDonneur : IDisposable
    {
        /// <summary>
        /// Written as the "schema" field of the document by Ecrire.
        /// </summary>
        public const string Schema = "solvedex.fab-donor/3";

        /// <summary>
        /// Les trois types d'animation : des externes relevés sans empreinte de contenu.
        /// </summary>
        public static readonly string[] TypesDAnimation =
        {
            "AnimationClip", "AnimatorOverrideController", "RuntimeAnimatorController",
        };

        /// <summary>
        /// Les tags de matériau relevés, nom et valeur.
        /// </summary>
        public static readonly string[] TagsDeMateriau = { "MotionVector", "RenderType" };

        /// <summary>
        /// Filled once by ReleverLaHierarchie, already sorted by ordinal key, so list order is
        /// document order.
        /// </summary>
        public readonly List<FabNoeudReleve> Noeuds = new List<FabNoeudReleve>();
        /// <summary>
        /// Sorted by ordinal component key like Noeuds. The FabComposantReleve objects here are
        /// mutated later by EtatsDesComposants, which fills EtatSha256.
        /// </summary>
        public readonly List<FabComposantReleve> Composants = new List<FabComposantReleve>();
        /// <summary>
        /// Appended in visit order by Visiter, then sorted by key at the end of
        /// ParcourirLesExternes. Until that sort the order is not meaningful.
        /// </summary>
        public readonly List<FabExterneReleve> Externes = new List<FabExterneReleve>();
        /// <summary>
        /// The distinct node tags, in ordinal order, since they come from a SortedSet.
        /// </summary>
        public readonly List<string> Etiquettes = new List<string>();

        /// <summary>
        /// Maps a node path key to its index in Noeuds. VerifierLaPoseDeRepos uses it to check that
        /// animator and bone keys belong to the chassis.
        /// </summary>
        public readonly Dictionary<string, int> IndexDesNoeuds =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Maps a component key to its index in Composants; filled right after the sort.
        /// </summary>
        public readonly Dictionary<string, int> IndexDesComposants =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Maps an external key to its index in the sorted Externes; filled after the sort, so it
        /// is empty during the walk itself.
        /// </summary>
        public readonly Dictionary<string, int> IndexDesExternes =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>L'index de l'externe d'une instance, par InstanceID.</summary>
        public readonly Dictionary<int, int> ExterneDeLObjet = new Dictionary<int, int>();

        /// <summary>
        /// Maps instance IDs of the chassis's own Transforms, GameObjects and components to their
        /// keys. Visiter uses it to refuse treating donor objects as externals, and CleDUnObjet
        /// resolves references through it first.
        /// </summary>
        private readonly Dictionary<int, string> cleDeLaHierarchie = new Dictionary<int, string>();
        /// <summary>
        /// Instance ID to the external already recorded for it, so that one asset reached from
        /// several components is recorded once, under the key of its first visit.
        /// </summary>
        private readonly Dictionary<int, FabExterneReleve> vus = new Dictionary<int, FabExterneReleve>();
        /// <summary>
        /// Every external key handed out so far; reusing a key for a different object throws.
        /// </summary>
        private readonly HashSet<string> clesPrises = new HashSet<string>(StringComparer.Ordinal);

        public FabDonneur() { }

        /// <summary>
        /// Le nombre de transforms parcourus entre deux pas (#751).
        /// </summary>
        private const int ParUnite = 16;

        /// <summary>
        /// La PoseDeRepos EST l'apparence : deux donneurs aux scalaires égaux mais aux poses
        /// différentes rendent un modèle différent, donc un autre sceau (ADR-2).
        /// </summary>
        public FabJsonValeur PoseDeRepos;
        public FabJsonValeur Document;

        /// <summary>
        /// Le GameObject caché qui porte le chassis ; détruit par <see cref="Dispose"/>,
        /// aussi à l'échec du relevé.
        /// </summary>
        public GameObject Porteur;

        /// <summary>Le chassis instancié sous le porteur.</summary>
        public Transform Chassis;

        /// <summary>
        /// True only for the exact canonical names in TypesDAnimation; those externals keep a null
        /// fingerprint.
        /// </summary>
        public static bool EstUneAnimation(string typeCanonique)
        {
            return Array.IndexOf(TypesDAnimation, typeCanonique) >= 0;
        }

        public void Dispose()
        {
            // Destroying the carrier also destroys the chassis instantiated under it. The nulling
            // that follows makes a second call a no-op.
            if (Porteur != null) UnityEngine.Object.DestroyImmediate(Porteur);
            Porteur = null;
            Chassis = null;
        }

        /// <summary>Le relevé synchrone, drainé d'un trait.</summary>
        public static FabDonneur Relever(
            HermesRuntimeDonorTemplate donneur, IFabEmpreintesDeContenu contenus)
        {
            // Stays null unless the step sequence reaches the end, because rendu is only invoked
            // after the last step.
            FabDonneur resultat = null;
            // Always uses synchronous instantiation; FabPas.Drainer is relied on to run every
            // step, waiting ones included, on the spot.
            FabPas.Drainer(ReleverParPas(donneur, contenus, false, r => resultat = r));
            return resultat;
        }

        /// <summary>
        /// Le relevé EN PAS (#751) : on ne tient plus sur le thread principal le temps du
        /// chassis entier, mais par quanta de transforms, par externe et par composant.
        /// Le résultat remonte par <paramref name="rendu"/>.
        /// </summary>
        /// <param name="instanciationAsynchrone">
        /// <c>InstantiateAsync</c> du chassis, attendu en un pas ; sinon l'instanciation
        /// synchrone.
        /// </param>
        public static IEnumerable<FabPas> ReleverParPas(
            HermesRuntimeDonorTemplate donneur,
            IFabEmpreintesDeContenu contenus,
            bool instanciationAsynchrone,
            Action<FabDonneur> rendu)
        {
            // Thrown on the first MoveNext, since an iterator body does not run until enumeration
            // starts.
            if (donneur == null) throw new InvalidOperationException("abi : donneur absent");

            // Le relevé se fait sur sa PROPRE copie, posée sous un GameObject caché et inactif.
            FabDonneur relevé = new FabDonneur();
            // The carrier is created before the try block, so from here on the finally block below
            // owns its cleanup.
            relevé.Porteur = new GameObject("~FabDonneurVierge");
            // HideAndDontSave keeps the temporary copy out of the hierarchy view and out of saved
            // scenes.
            relevé.Porteur.hideFlags = HideFlags.HideAndDontSave;
            // An inactive carrier keeps the instantiated chassis inactive in the hierarchy, so its
            // components are not enabled or run while being read.
            relevé.Porteur.SetActive(false);
            // Engagé TOUT DE SUITE : un arrêt du consommateur ou une exception passe par le
            // finally, jamais par la valeur de retour.
            bool livre = false;
            // Captured by Arreter so an instantiation still pending when enumeration is abandoned
            // can be cancelled.
            AsyncInstantiateOperation<GameObject> operation = null;
            // Cleanup for every exit that did not deliver: the consumer disposing the enumerator
            // early, or an exception from any phase.
            void Arreter()
            {
                // Once livre is set, the caller received the object through rendu and owns it,
                // including the duty to call Dispose.
                if (!livre)
                {
                    // Une instanciation encore en cours est annulée AVANT la dispose.
                    if (operation != null && !operation.isDone) operation.Cancel();
                    // Destroys the carrier with whatever part of the chassis exists.
                    relevé.Dispose();
                }
            }

            try
            {
                // Both branches place the chassis under the carrier's transform; only the async
                // one can span several steps.
                if (instanciationAsynchrone)
                {
                    // The operation is stored before the first yield so Arreter can cancel it if
                    // the consumer stops while waiting.
                    operation = donneur.InstancierLeChassisAsync(relevé.Porteur.transform);
                    // The wait step carries the completion test plus WaitForCompletion, which a
                    // draining consumer can call to block instead of polling.
                    yield return FabPas.Attente("donneur:chassis", () => operation.isDone,
                        operation.WaitForCompletion);
                    // FinirLeChassis receives the raw async result and returns the object whose
                    // transform becomes the chassis.
                    relevé.Chassis = donneur.FinirLeChassis(operation.Result).transform;
                }
                else
                {
                    relevé.Chassis = donneur.InstantiateChassis(relevé.Porteur.transform).transform;
                }
                // A step after instantiation in both modes, so the hierarchy walk never shares a
                // step with instantiation.
                yield return FabPas.Point("donneur:chassis");

                // The phase order is required. ParcourirLesExternes looks up every component key
                // in cleDeLaHierarchie, and Visiter skips donor-owned objects through it, so the
                // hierarchy must come first.
                foreach (FabPas pas in relevé.ReleverLaHierarchie()) yield return pas;
                // Fingerprints need the full, sorted external list. Material documents and
                // component states resolve references through ExterneDeLObjet, which is filled
                // only at the end of this phase.
                foreach (FabPas pas in relevé.ParcourirLesExternes(donneur)) yield return pas;
                foreach (FabPas pas in relevé.EmpreintesDesExternes(contenus)) yield return pas;
                // State hashes run after fingerprints, but both need only the maps built by the
                // two phases above.
                foreach (FabPas pas in relevé.EtatsDesComposants()) yield return pas;

                // The check needs IndexDesNoeuds, filled by the hierarchy walk. It returns the
                // pose unchanged or throws.
                relevé.PoseDeRepos = relevé.VerifierLaPoseDeRepos(contenus.PoseDeRepos(donneur, relevé.Chassis));
                yield return FabPas.Point("donneur:pose-de-repos");

                // Ecrire runs last, reading every list and hash filled above plus PoseDeRepos.
                relevé.Document = relevé.Ecrire();
                yield return FabPas.Point("donneur:document");

                // Set before rendu. If rendu throws, the finally block no longer disposes an
                // object the callback may already hold.
                livre = true;
                rendu(relevé);
            }
            finally
            {
                Arreter();
            }
        }

        /// <summary>La hiérarchie, nœuds puis composants — en quanta de transforms (#751).</summary>
        private IEnumerable<FabPas> ReleverLaHierarchie()
        {
            // Local lists collect items in walk order; the shared fields receive them only once
            // sorted.
            List<FabNoeudReleve> noeuds = new List<FabNoeudReleve>();
            List<FabComposantReleve> composants = new List<FabComposantReleve>();
            SortedSet<string> etiquettes = new SortedSet<string>(StringComparer.Ordinal);
            // Counts transforms to pace the steps. With ParUnite 16, the test below first fires
            // when the post-increment count hits 17, which is just before the 17th transform. It
            // then fires before the 33rd, the 49th, and so on.
            int traites = 0;
            foreach (Transform noeud in Chassis.GetComponentsInChildren<Transform>(true))
            {
                // The first transform never yields, and traites is incremented on every transform,
                // whether or not a step is taken.
                if (traites++ > 0 && traites % ParUnite == 1)
                    yield return FabPas.Point("donneur:hierarchie");

                // Le CHEMIN COMPLET partout : deux branches homonymes ne doivent jamais fondre
                // leurs valeurs en silence.
                string cle = HermesFabricationGardee.Chemin(noeud, Chassis);
                // The Transform and its GameObject get distinct keys. The GameObject key adds
                // "|go", so the two IDs never share a key.
                cleDeLaHierarchie[noeud.GetInstanceID()] = cle;
                // Recording GameObject IDs lets CleDUnObjet resolve references to donor
                // GameObjects, and makes Visiter ignore them.
                cleDeLaHierarchie[noeud.gameObject.GetInstanceID()] = cle + "|go";

                // Parent is null only for the chassis root; every other node stores its parent's
                // path key.
                noeuds.Add(new FabNoeudReleve
                {
                    Cle = cle,
                    Parent = noeud == Chassis ? null
                        : HermesFabricationGardee.Chemin(noeud.parent, Chassis),
                    Nom = noeud.name,
                    Etiquette = noeud.gameObject.tag,
                    Couche = noeud.gameObject.layer,
                    Actif = noeud.gameObject.activeSelf,
                    Transform = noeud,
                });
                etiquettes.Add(noeud.gameObject.tag);

                // Per-node counters, so a component's rank counts only the earlier components of
                // the exact same runtime type on that node. For example, two BoxCollider2D on node
                // "A" become "A|UnityEngine.BoxCollider2D|0" and "...|1".
                Dictionary<Type, int> rangsDesTypes = new Dictionary<Type, int>();
                Component[] surLeNoeud = noeud.GetComponents<Component>();
                for (int i = 0; i < surLeNoeud.Length; i++)
                {
                    Component comp = surLeNoeud[i];
                    // A null entry aborts the whole survey; the chassis cannot have a component
                    // that fails to resolve.
                    if (comp == null)
                        throw new InvalidOperationException(
                            "abi : composant manquant sur le donneur : " + cle);
                    // Transforms are recorded as nodes, not components. The loop index still
                    // counts them, so Emplacement is the position among all components, Transform
                    // included.
                    if (comp is Transform) continue;

                    Type type = comp.GetType();
                    int rang;
                    // TryGetValue leaves rang at 0 for the first component of a type; the stored
                    // count is then one past the rank just used.
                    rangsDesTypes.TryGetValue(type, out rang);
                    rangsDesTypes[type] = rang + 1;

                    // The full type name together with the rank keeps keys unique among same-type
                    // components and distinct across namespaces.
                    string cleDuComposant =
                        cle + "|" + type.FullName + "|" + rang.ToString(CultureInfo.InvariantCulture);
                    cleDeLaHierarchie[comp.GetInstanceID()] = cleDuComposant;

                    // Every non-Transform component must have a registry entry, since the entry
                    // supplies the canonical name and the states to read.
                    FabTypeDuRegistre reconnu = FabRegistre.ParType(type);
                    if (reconnu == null)
                        throw new InvalidOperationException(
                            "abi : composant du donneur hors registre : " + cleDuComposant);

                    // Types listed in FabRegistre.SansEnabled get a null Actif, written as JSON
                    // null. For all others EtatActif must manage to read an enabled flag or the
                    // survey throws.
                    composants.Add(new FabComposantReleve
                    {
                        Cle = cleDuComposant,
                        Noeud = cle,
                        Emplacement = i,
                        Type = reconnu,
                        Composant = comp,
                        Actif = Array.IndexOf(FabRegistre.SansEnabled, reconnu.Nom) >= 0
                            ? (bool?)null
                            : EtatActif(comp),
                    });
                }
            }

            // L'ORDRE du document est celui des clés de chemin (invariant d'ordinal).
            Noeuds.AddRange(noeuds.OrderBy(n => n.Cle, StringComparer.Ordinal));
            // Components are ordered by their full key, so they group by node path, then type
            // name, then rank.
            Composants.AddRange(composants.OrderBy(c => c.Cle, StringComparer.Ordinal));
            Etiquettes.AddRange(etiquettes);
            // The index maps are built from the sorted lists, so each value is a document
            // position.
            for (int i = 0; i < Noeuds.Count; i++) IndexDesNoeuds[Noeuds[i].Cle] = i;
            // Later passes find a component's index through these keys, so they are valid only
            // after this sort.
            for (int i = 0; i < Composants.Count; i++) IndexDesComposants[Composants[i].Cle] = i;
        }

        /// <summary>
        /// Only Behaviour, Renderer and Collider2D are read; any other component reaching this
        /// method throws instead of guessing a default.
        /// </summary>
        public static bool EtatActif(Component c)
        {
            // Renderer and Collider2D are checked on their own because neither derives from
            // Behaviour.
            if (c is Behaviour b) return b.enabled;
            if (c is Renderer r) return r.enabled;
            if (c is Collider2D k) return k.enabled;
            throw new InvalidOperationException(
                "abi : état `enabled` illisible : " + c.GetType().FullName);
        }

        /// <summary>Les externes d'un parcours en quanta qui rendent la main d'eux-mêmes.</summary>
        private IEnumerable<FabPas> ParcourirLesExternes(HermesRuntimeDonorTemplate donneur)
        {
            // Paces steps with the same counter rule as the hierarchy walk: a step before the
            // 17th, 33rd and later transforms.
            int traites = 0;
            // Walks the same chassis as ReleverLaHierarchie, so every component met here already
            // has a key.
            foreach (Transform noeud in Chassis.GetComponentsInChildren<Transform>(true))
            {
                if (traites++ > 0 && traites % ParUnite == 1)
                    yield return FabPas.Point("donneur:externes");
                foreach (Component comp in noeud.GetComponents<Component>())
                {
                    if (comp is Transform) continue;
                    // The indexer throws if the key is missing, so this phase depends on the
                    // hierarchy walk having run first.
                    string cleDuComposant = cleDeLaHierarchie[comp.GetInstanceID()];

                    // External keys extend the component key with a suffix for the slot: "#m" plus
                    // the material index, "#mesh", "#ctrl", "#avatar", "#pm", or "#f:" plus the
                    // field name. A renderer's second material on key K becomes "K#m1".
                    if (comp is Renderer r)
                    {
                        Material[] materiaux = r.sharedMaterials;
                        for (int m = 0; m < materiaux.Length; m++)
                            Visiter(materiaux[m], cleDuComposant + "#m" + m.ToString(
                                CultureInfo.InvariantCulture), true);
                        // Skinned renderers add their mesh to their materials; the continue then
                        // skips the remaining checks.
                        if (comp is SkinnedMeshRenderer peau)
                            Visiter(peau.sharedMesh, cleDuComposant + "#mesh", true);
                        continue;
                    }
                    if (comp is MeshFilter filtre)
                    {
                        // Each branch ends with continue, so a component is handled by the first
                        // matching type only.
                        Visiter(filtre.sharedMesh, cleDuComposant + "#mesh", true);
                        continue;
                    }
                    if (comp is Animator animateur)
                    {
                        Visiter(animateur.runtimeAnimatorController, cleDuComposant + "#ctrl", true);
                        Visiter(animateur.avatar, cleDuComposant + "#avatar", true);
                        continue;
                    }
                    // Collider2D and Rigidbody2D both carry a physics material, under the same
                    // "#pm" suffix on their own component keys.
                    if (comp is Collider2D boite)
                    {
                        Visiter(boite.sharedMaterial, cleDuComposant + "#pm", true);
                        continue;
                    }
                    if (comp is Rigidbody2D rigide)
                    {
                        Visiter(rigide.sharedMaterial, cleDuComposant + "#pm", true);
                        continue;
                    }
                    // Both controller fields of CharacterPlayer are visited; their values are also
                    // read back as component state by ValeurDEtat.
                    if (comp is CharacterPlayer joueur)
                    {
                        Visiter(joueur.animControllerGameplay, cleDuComposant + "#f:animControllerGameplay", true);
                        Visiter(joueur.animControllerUI, cleDuComposant + "#f:animControllerUI", true);
                        continue;
                    }
                }
            }

            // Les deux contrôleurs du donneur, gameplay et ui.
            yield return FabPas.Point("donneur:externes");
            // The donor's own controllers use fixed keys outside the chassis paths. If they are
            // the same assets already visited from a component, Visiter keeps the first key.
            Visiter(donneur.GameplayController, "donneur#gameplay", true);
            Visiter(donneur.UiController, "donneur#ui", true);
            yield return FabPas.Point("donneur:controleurs");

            // Le matériau partagé du visage.
            Visiter(CreatureFaceController.LoadOrCreateOverlayMaterial(), "visage#overlay", true);
            yield return FabPas.Point("donneur:visage");

            // La référence de tranche : les matériaux et maillages de toute sa racine.
            DeathSlice tranche = donneur.SliceReference;
            if (tranche != null)
            {
                // The walk covers the whole root of the slice's hierarchy, not only the slice
                // object and its children.
                Transform racine = tranche.transform.root;
                // The counter restarts so the slice walk is paced on its own, like the walks
                // above.
                traites = 0;
                foreach (Transform noeud in racine.GetComponentsInChildren<Transform>(true))
                {
                    if (traites++ > 0 && traites % ParUnite == 1)
                        yield return FabPas.Point("donneur:tranche");
                    // Prefixing "tranche@" keeps the slice's path keys apart from chassis keys,
                    // which come from paths under the chassis.
                    string cle = "tranche@" + HermesFabricationGardee.Chemin(noeud, racine);
                    Dictionary<Type, int> rangsDesTypes = new Dictionary<Type, int>();
                    foreach (Component comp in noeud.GetComponents<Component>())
                    {
                        // Unlike the chassis walk, null components are skipped here without error,
                        // and only renderers and mesh filters contribute.
                        if (comp == null || comp is Transform) continue;
                        int rang;
                        // Ranks follow the same per-node, per-type rule as the chassis, so
                        // component keys have the same shape.
                        rangsDesTypes.TryGetValue(comp.GetType(), out rang);
                        rangsDesTypes[comp.GetType()] = rang + 1;
                        string cleDuComposant = cle + "|" + comp.GetType().FullName
                            + "|" + rang.ToString(CultureInfo.InvariantCulture);
                        if (comp is Renderer r)
                        {
                            Material[] materiaux = r.sharedMaterials;
                            for (int m = 0; m < materiaux.Length; m++)
                                Visiter(materiaux[m], cleDuComposant + "#m" + m.ToString(
                                    CultureInfo.InvariantCulture), true);
                            if (comp is SkinnedMeshRenderer peau)
                                Visiter(peau.sharedMesh, cleDuComposant + "#mesh", true);
                            continue;
                        }
                        if (comp is MeshFilter filtre)
                            Visiter(filtre.sharedMesh, cleDuComposant + "#mesh", true);
                    }
                }
            }

            // L'ordre des externes est celui de leurs clés (ordinal), jamais celui du parcours.
            Externes.Sort((a, b) => string.CompareOrdinal(a.Cle, b.Cle));
            for (int i = 0; i < Externes.Count; i++)
            {
                IndexDesExternes[Externes[i].Cle] = i;
                // Filled only now. CleDUnObjet cannot resolve an external before this point, and
                // any later phase relying on it must come after this loop.
                ExterneDeLObjet[Externes[i].Objet.GetInstanceID()] = i;
            }
        }

        /// <summary>
        /// Records one object as an external under cle if it is new, and follows its textures
        /// through Fermer. Null, donor-owned, already seen and shader objects add nothing.
        /// </summary>
        private void Visiter(UnityEngine.Object objet, string cle, bool referencable)
        {
            if (objet == null) return;
            int id = objet.GetInstanceID();
            // Donor objects are referenced by hierarchy key, never recorded as externals.
            if (cleDeLaHierarchie.ContainsKey(id)) return; // objet du donneur lui-même
            // A repeat visit keeps the first key. It can only upgrade a non-referencable entry to
            // referencable, and then revisits its textures so they are upgraded as well.
            if (vus.TryGetValue(id, out FabExterneReleve deja))
            {
                if (referencable && !deja.Referencable)
                {
                    deja.Referencable = true;
                    Fermer(objet, deja.Cle, true);
                }
                return;
            }
            // Shaders are skipped after the dedup check, so a shader never enters vus or gets a
            // key.
            if (objet is Shader)
                return; // le shader est porté par son matériau — son nom est dans l'empreinte

            // The key is checked only for new objects; two different objects on one key means the
            // key scheme is ambiguous.
            if (clesPrises.Contains(cle))
                throw new InvalidOperationException("abi : clé d'externe en double : " + cle);

            string type = FabNoms.Canonique(objet);
            // Only canonical types in FabRegistre.TypesExternes are allowed; any other referenced
            // asset aborts the survey.
            if (Array.IndexOf(FabRegistre.TypesExternes, type) < 0)
                throw new InvalidOperationException(
                    "abi : externe d'un type hors liste : " + cle + " (" + type + ")");

            FabExterneReleve externe = new FabExterneReleve
            {
                Cle = cle, Type = type, Nom = objet.name, Referencable = referencable, Objet = objet,
            };
            // Registered before Fermer recurses, so a texture path returning to this object stops
            // at the dedup check.
            vus[id] = externe;
            clesPrises.Add(cle);
            Externes.Add(externe);
            Fermer(objet, cle, referencable);
        }

        /// <summary>
        /// Seul cas non feuille : les textures d'un matériau sont visitées à sa suite.
        /// </summary>
        private void Fermer(UnityEngine.Object objet, string cle, bool referencable)
        {
            // Anything other than a Material ends here, so externals are leaves except materials.
            Material m = objet as Material;
            if (m == null) return;
            string[] noms = m.GetTexturePropertyNames();
            // Texture keys extend the material key, e.g. "K#m0#t:" plus the property name. Null
            // textures are dropped by Visiter, and the referencable flag passes down unchanged.
            for (int i = 0; noms != null && i < noms.Length; i++)
                if (m.HasProperty(noms[i]))
                    Visiter(m.GetTexture(noms[i]), cle + "#t:" + noms[i], referencable);
        }

        /// <summary>
        /// Fingerprints each external in the sorted order, with one step after each non-animation
        /// external; animation externals take no step.
        /// </summary>
        private IEnumerable<FabPas> EmpreintesDesExternes(IFabEmpreintesDeContenu contenus)
        {
            foreach (FabExterneReleve e in Externes)
            {
                // A non-referencable external aborts this schema version's survey.
                if (!e.Referencable)
                    throw new InvalidOperationException(
                        "abi : externe non référençable dans un donneur /3 : " + e.Cle);
                if (EstUneAnimation(e.Type))
                {
                    e.Empreinte = null;
                    continue;
                }
                Material m = e.Objet as Material;
                // Materials are fingerprinted here from their own document; every other type goes
                // to the injected content provider. Both resolve nested references through
                // CleDUnObjet.
                e.Empreinte = m != null
                    ? EmpreinteDuMateriau(m, CleDUnObjet)
                    : contenus.Empreinte(e.Objet, e.Cle, e.Type, CleDUnObjet);
                // Every non-animation external must end with a value FabContenus.EstUnSha256
                // accepts; anything else, null included, throws.
                if (!FabContenus.EstUnSha256(e.Empreinte))
                    throw new InvalidOperationException(
                        "abi : empreinte de contenu absente : " + e.Cle);
                // Un pas par externe empreint — jamais en un bloc.
                yield return FabPas.Point("donneur:empreinte:" + e.Type);
            }
        }

        /// <summary>
        /// Resolves a referenced object to its document key: null gives null, a donor object gives
        /// its hierarchy key, a recorded external gives its external key. Anything else throws.
        /// </summary>
        public string CleDUnObjet(UnityEngine.Object objet)
        {
            if (objet == null) return null;
            // Hierarchy keys are checked first, matching Visiter, which never records donor
            // objects as externals.
            if (cleDeLaHierarchie.TryGetValue(objet.GetInstanceID(), out string cle)) return cle;
            // Resolves externals only after ParcourirLesExternes has filled ExterneDeLObjet.
            if (ExterneDeLObjet.TryGetValue(objet.GetInstanceID(), out int index))
                return Externes[index].Cle;
            throw new InvalidOperationException(
                "abi : référence hors du donneur : " + objet.GetType().Name + ":" + objet.name);
        }

        /// <summary>
        /// Hashes a canonical projection of each component's read states, one step per hashed
        /// component.
        /// </summary>
        private IEnumerable<FabPas> EtatsDesComposants()
        {
            foreach (FabComposantReleve c in Composants)
            {
                // Components whose type reads no state keep EtatSha256 null, which Ecrire writes
                // as JSON null.
                if (c.Type.EtatLu.Length == 0) continue; // sans projection
                c.EtatSha256 = FabCj1.Sceau(Projection(c.Composant, c.Type, CleDUnObjet));
                yield return FabPas.Point("donneur:etat:" + c.Type.Nom);
            }
        }

        /// <summary>
        /// La projection d'état d'un composant : les états lus de son type, triés par nom.
        /// </summary>
        public static FabJsonValeur Projection(Component c, FabTypeDuRegistre t,
            Func<UnityEngine.Object, string> cle)
        {
            // States are added in ordinal name order, so the sealed projection does not depend on
            // the registry's list order.
            FabJsonValeur projection = FabJson.Objet();
            foreach (string nom in t.EtatLu.OrderBy(n => n, StringComparer.Ordinal))
                projection.Poser(nom, ValeurDEtat(c, nom, cle));
            return projection;
        }

        /// <summary>
        /// Reads one named state from a component. The name picks the cast: renderer states through
        /// r, skinned ones through sr, animator ones through an, and CharacterPlayer fields by a
        /// direct cast. Enums are written as integers, floats as FabBits.F32 strings, and object
        /// references as keys through Ref.
        /// </summary>
        private static FabJsonValeur ValeurDEtat(
            Component c, string nom, Func<UnityEngine.Object, string> cle)
        {
            Renderer r = c as Renderer;
            SkinnedMeshRenderer sr = c as SkinnedMeshRenderer;
            Animator an = c as Animator;
            switch (nom)
            {
                case "allowOcclusionWhenDynamic":
                    return FabJson.Booleen(r.allowOcclusionWhenDynamic);
                case "lightProbeUsage":
                    return FabJson.Entier((int)r.lightProbeUsage);
                case "motionVectorGenerationMode":
                    return FabJson.Entier((int)r.motionVectorGenerationMode);
                case "probeAnchor":
                    return Ref(r.probeAnchor, cle);
                case "receiveShadows":
                    return FabJson.Booleen(r.receiveShadows);
                case "reflectionProbeUsage":
                    return FabJson.Entier((int)r.reflectionProbeUsage);
                case "rendererPriority":
                    return FabJson.Entier(r.rendererPriority);
                case "renderingLayerMask":
                    // renderingLayerMask is widened to long so every value of the unsigned mask is
                    // written as a non-negative integer.
                    return FabJson.Entier((long)r.renderingLayerMask);
                case "shadowCastingMode":
                    return FabJson.Entier((int)r.shadowCastingMode);
                case "sharedMaterials":
                    FabJsonValeur mats = FabJson.Tableau();
                    foreach (Material m in r.sharedMaterials) mats.Ajouter(Ref(m, cle));
                    return mats;
                case "sortingLayerID":
                    return FabJson.Entier(r.sortingLayerID);
                case "sortingOrder":
                    return FabJson.Entier(r.sortingOrder);
                case "bones":
                    FabJsonValeur os = FabJson.Tableau();
                    foreach (Transform b in sr.bones) os.Ajouter(Ref(b, cle));
                    return os;
                case "localBounds":
                    return Bornes(sr.localBounds);
                case "quality":
                    return FabJson.Entier((int)sr.quality);
                case "rootBone":
                    return Ref(sr.rootBone, cle);
                case "sharedMesh":
                    // The only state shared by two types: a SkinnedMeshRenderer's mesh, or else
                    // the component is cast to MeshFilter.
                    return Ref(sr != null ? sr.sharedMesh : ((MeshFilter)c).sharedMesh, cle);
                case "skinnedMotionVectors":
                    return FabJson.Booleen(sr.skinnedMotionVectors);
                case "updateWhenOffscreen":
                    return FabJson.Booleen(sr.updateWhenOffscreen);
                case "applyRootMotion":
                    return FabJson.Booleen(an.applyRootMotion);
                case "avatar":
                    return Ref(an.avatar, cle);
                case "cullingMode":
                    return FabJson.Entier((int)an.cullingMode);
                case "feetPivotActive":
                    // Floats become FabBits.F32 strings instead of JSON numbers, like every float
                    // in the document.
                    return FabJson.Chaine(FabBits.F32(an.feetPivotActive));
                case "fireEvents":
                    return FabJson.Booleen(an.fireEvents);
                case "keepAnimatorStateOnDisable":
                    return FabJson.Booleen(an.keepAnimatorStateOnDisable);
                case "layersAffectMassCenter":
                    return FabJson.Booleen(an.layersAffectMassCenter);
                case "logWarnings":
                    return FabJson.Booleen(an.logWarnings);
                case "runtimeAnimatorController":
                    return Ref(an.runtimeAnimatorController, cle);
                case "speed":
                    return FabJson.Chaine(FabBits.F32(an.speed));
                case "stabilizeFeet":
                    return FabJson.Booleen(an.stabilizeFeet);
                case "updateMode":
                    return FabJson.Entier((int)an.updateMode);
                case "writeDefaultValuesOnDisable":
                    return FabJson.Booleen(an.writeDefaultValuesOnDisable);
                case "animControllerGameplay":
                    return Ref(((CharacterPlayer)c).animControllerGameplay, cle);
                case "animControllerUI":
                    return Ref(((CharacterPlayer)c).animControllerUI, cle);
                // A state name in the registry with no case here aborts the survey rather than
                // being left out.
                default:
                    throw new InvalidOperationException(
                        "abi : état lu sans lecteur : " + c.GetType().Name + "." + nom);
            }
        }

        /// <summary>
        /// A null key, which the resolvers here return only for a null object, becomes JSON null;
        /// other keys become strings.
        /// </summary>
        private static FabJsonValeur Ref(UnityEngine.Object o, Func<UnityEngine.Object, string> cle)
        {
            string c = cle(o);
            return c == null ? FabJson.Nul() : FabJson.Chaine(c);
        }

        /// <summary>
        /// Six values in order: center x, y, z, then extents x, y, z.
        /// </summary>
        public static FabJsonValeur Bornes(Bounds b) => Hex(b.center.x,
            b.center.y, b.center.z,
            b.extents.x, b.extents.y, b.extents.z);

        /// <summary>
        /// The material's fingerprint is the FabCj1 seal of its document, so any change to a field
        /// of DocumentDuMateriau changes the fingerprint.
        /// </summary>
        public static string EmpreinteDuMateriau(Material m, Func<UnityEngine.Object, string> cle)
        {
            return FabCj1.Sceau(DocumentDuMateriau(m, cle));
        }

        /// <summary>
        /// Builds a material's canonical document. Top-level fields are set in name order: GI
        /// flags, instancing, keywords, passes, properties, queue, shader name and tags. Texture
        /// references resolve through cle, so the resolver must know every texture the material
        /// sets.
        /// </summary>
        public static FabJsonValeur DocumentDuMateriau(Material m, Func<UnityEngine.Object, string> cle)
        {
            Shader s = m.shader;
            if (s == null)
                throw new InvalidOperationException(
                    "abi : matériau sans shader : " + m.name);
            FabJsonValeur doc = FabJson.Objet();
            doc.Poser("double_sided_gi", FabJson.Booleen(m.doubleSidedGI));
            doc.Poser("gi", FabJson.Entier((int)m.globalIlluminationFlags));
            doc.Poser("instancing", FabJson.Booleen(m.enableInstancing));
            FabJsonValeur mots = FabJson.Tableau();
            // Keyword names are deduplicated and sorted ordinally, so the list does not depend on
            // the order they are enabled in.
            foreach (string mot in m.enabledKeywords.Select(k => k.name).Distinct()
                     .OrderBy(k => k, StringComparer.Ordinal)) mots.Ajouter(FabJson.Chaine(mot));
            doc.Poser("keywords", mots);
            // Le drapeau `enabled` des passes est lu (ABI /3) : SANS lui le matériau rendrait la
            // même empreinte, passe active ou non.
            FabJsonValeur passes = FabJson.Tableau();
            // Passes keep shader order, since their index has a meaning; only properties and
            // keywords are sorted.
            for (int pi = 0; pi < s.passCount; pi++)
            {
                string mode = ModeDeLumiere(s, pi);
                FabJsonValeur passe = FabJson.Objet();
                passe.Poser("light_mode", FabJson.Chaine(mode));
                // A pass without a LightMode tag is always written as enabled, because there is no
                // mode name to query.
                passe.Poser("enabled", FabJson.Booleen(
                    mode.Length == 0 || m.GetShaderPassEnabled(mode)));
                passes.Ajouter(passe);
            }
            doc.Poser("passes", passes);
            FabJsonValeur proprietes = FabJson.Tableau();
            int nProp = s.GetPropertyCount();
            // Property indices are visited in ordinal name order, so shader declaration order does
            // not affect the result.
            foreach (int i in Enumerable.Range(0, nProp)
                     .OrderBy(i => s.GetPropertyName(i), StringComparer.Ordinal))
            {
                string nom = s.GetPropertyName(i);
                FabJsonValeur prop = FabJson.Objet();
                prop.Poser("name", FabJson.Chaine(nom));
                // Types without a case here produce an entry that holds only the name.
                switch (s.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        prop.Poser("float", FabJson.Chaine(FabBits.F32(m.GetFloat(nom))));
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Int:
                        prop.Poser("int", FabJson.Entier(m.GetInteger(nom)));
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        prop.Poser("color", Quatre(m.GetColor(nom)));
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector:
                        prop.Poser("vector", Quatre(m.GetVector(nom)));
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        UnityEngine.Texture t = m.GetTexture(nom);
                        // A set texture must resolve through cle, or the resolver throws; an empty
                        // slot is written as JSON null.
                        prop.Poser("texture", t == null ? FabJson.Nul() : FabJson.Chaine(cle(t)));
                        // L'échelle et le décalage, toujours, texture posée ou non.
                        Vector2 e = m.GetTextureScale(nom);
                        Vector2 d = m.GetTextureOffset(nom);
                        // Packs the slot's tiling and offset as four floats: scale x, scale y,
                        // offset x, offset y.
                        prop.Poser("st", Quatre(new Vector4(e.x, e.y, d.x, d.y)));
                        break;
                }
                proprietes.Ajouter(prop);
            }
            doc.Poser("properties", proprietes);
            doc.Poser("queue", FabJson.Entier(m.renderQueue));
            doc.Poser("shader", FabJson.Chaine(s.name));
            // Nom ET valeur de chaque tag relevé (ADR-2).
            FabJsonValeur etiquettes = FabJson.Objet();
            // Each tag in TagsDeMateriau is written even when absent: GetTag with an empty-string
            // default, and no fallback search.
            foreach (string nom in TagsDeMateriau)
                etiquettes.Poser(nom, FabJson.Chaine(m.GetTag(nom, false, string.Empty)));
            doc.Poser("tags", etiquettes);
            return doc;
        }

        /// <summary>
        /// Le `light_mode` d'une passe : son tag `LightMode`, ou vide quand elle n'en porte pas.
        /// </summary>
        public static string ModeDeLumiere(Shader s, int passe) =>
            s.FindPassTagValue(passe, new UnityEngine.Rendering.ShaderTagId("LightMode")).name
                ?? string.Empty;

        /// <summary>
        /// Four values in x, y, z, w order; the Color overload below maps r, g, b, a onto them.
        /// </summary>
        private static FabJsonValeur Quatre(Vector4 v) => Hex(v.x,
            v.y, v.z, v.w);

        private static FabJsonValeur Quatre(Color c) =>
            Quatre(new Vector4(c.r, c.g, c.b, c.a));

        /// <summary>
        /// Assembles the donor document from the sorted lists. Fields in each object are set in
        /// ordinal name order, and list order is the key order set by earlier phases.
        /// </summary>
        private FabJsonValeur Ecrire()
        {
            FabJsonValeur nodes = FabJson.Tableau();
            foreach (FabNoeudReleve n in Noeuds)
            {
                FabJsonValeur o = FabJson.Objet();
                o.Poser("active", FabJson.Booleen(n.Actif));
                o.Poser("key", FabJson.Chaine(n.Cle));
                o.Poser("layer", FabJson.Entier(n.Couche));
                o.Poser("name", FabJson.Chaine(n.Nom));
                o.Poser("parent", n.Parent == null ? FabJson.Nul() : FabJson.Chaine(n.Parent));
                // Pose values are read live from the chassis transforms at write time, as local
                // position, rotation and scale.
                Vector3 p = n.Transform.localPosition;
                Vector3 s = n.Transform.localScale;
                Quaternion q = n.Transform.localRotation;
                o.Poser("position", Hex(p.x, p.y, p.z));
                o.Poser("rotation", Hex(q.x, q.y, q.z, q.w));
                o.Poser("scale", Hex(s.x, s.y, s.z));
                o.Poser("tag", FabJson.Chaine(n.Etiquette));
                nodes.Ajouter(o);
            }

            FabJsonValeur components = FabJson.Tableau();
            foreach (FabComposantReleve c in Composants)
            {
                FabJsonValeur o = FabJson.Objet();
                // Null here means the type's enabled flag is not read, not that it is off.
                o.Poser("enabled", c.Actif.HasValue ? FabJson.Booleen(c.Actif.Value) : FabJson.Nul());
                o.Poser("key", FabJson.Chaine(c.Cle));
                o.Poser("node", FabJson.Chaine(c.Noeud));
                o.Poser("slot", FabJson.Entier(c.Emplacement));
                o.Poser("state_sha256", c.EtatSha256 == null ? FabJson.Nul() : FabJson.Chaine(c.EtatSha256));
                o.Poser("type", FabJson.Chaine(c.Type.Nom));
                components.Ajouter(o);
            }

            FabJsonValeur externals = FabJson.Tableau();
            foreach (FabExterneReleve e in Externes)
            {
                FabJsonValeur o = FabJson.Objet();
                // Animation externals carry JSON null; every other external has a hash checked by
                // EmpreintesDesExternes.
                o.Poser("content_sha256", e.Empreinte == null ? FabJson.Nul() : FabJson.Chaine(e.Empreinte));
                o.Poser("key", FabJson.Chaine(e.Cle));
                o.Poser("name", FabJson.Chaine(e.Nom));
                o.Poser("referenceable", FabJson.Booleen(e.Referencable));
                o.Poser("type", FabJson.Chaine(e.Type));
                externals.Ajouter(o);
            }

            FabJsonValeur tags = FabJson.Tableau();
            foreach (string e in Etiquettes) tags.Ajouter(FabJson.Chaine(e));

            FabJsonValeur donneur = FabJson.Objet();
            donneur.Poser("components", components);
            donneur.Poser("externals", externals);
            donneur.Poser("nodes", nodes);
            // The rest pose goes in as VerifierLaPoseDeRepos accepted it.
            donneur.Poser("rest_pose", PoseDeRepos);
            donneur.Poser("schema", FabJson.Chaine(Schema));
            donneur.Poser("tags", tags);
            donneur.Poser("type_names", FabJson.Chaine("canonical-runtime/1"));
            return donneur;
        }

        /// <summary>
        /// Each float becomes its FabBits.F32 string, in argument order, inside a JSON array.
        /// </summary>
        public static FabJsonValeur Hex(params float[] valeurs)
        {
            FabJsonValeur l = FabJson.Tableau();
            foreach (float v in valeurs) l.Ajouter(FabJson.Chaine(FabBits.F32(v)));
            return l;
        }

        /// <summary>
        /// Checks a rest-pose object against this donor's nodes and returns it unchanged, or
        /// throws. Its keys must be exactly animator, clip and nodes. Without a clip, the animator
        /// is null or a chassis node and nodes is empty. With a clip, the clip name has 1 to 128
        /// characters and the animator must be a chassis node.
        /// </summary>
        public FabJsonValeur VerifierLaPoseDeRepos(FabJsonValeur pose)
        {
            if (pose == null || !pose.EstObjet)
                throw new InvalidOperationException("abi : pose de repos absente");
            HashSet<string> clefs = new HashSet<string>(pose.Paires.Select(p => p.Key), StringComparer.Ordinal);
            // Set equality, so an extra key, a missing key or a misspelled key all fail alike.
            if (!clefs.SetEquals(new[] { "animator", "clip", "nodes" }))
                throw new InvalidOperationException(
                    "abi : pose de repos hors forme : " + string.Join(",", clefs));
            FabJsonValeur clip = pose["clip"], animateur = pose["animator"], os = pose["nodes"];
            if (!os.EstTableau)
                throw new InvalidOperationException("abi : pose de repos sans tableau d'os");
            // A null clip needs an empty bone array; an animator may still be named, and if so it
            // must be a chassis node.
            if (clip.Sorte == FabJsonSorte.Nul)
            {
                // Clip ABSENT : un animateur nommé doit être du châssis, et aucun os n'est posé.
                if (animateur.Sorte != FabJsonSorte.Nul
                    && (animateur.Sorte != FabJsonSorte.Chaine
                        || !IndexDesNoeuds.ContainsKey(animateur.Chaine)))
                    throw new InvalidOperationException(
                        "abi : pose de repos animateur hors du châssis");
                if (os.Count != 0)
                    throw new InvalidOperationException(
                        "abi : pose de repos des os sans clip de repos");
                return pose;
            }
            if (clip.Sorte != FabJsonSorte.Chaine || clip.Chaine.Length == 0
                || clip.Chaine.Length > 128)
                throw new InvalidOperationException("abi : pose de repos nom de clip invalide");
            // Avec un clip, l'animateur est obligatoire et du châssis.
            if (animateur.Sorte != FabJsonSorte.Chaine
                || !IndexDesNoeuds.ContainsKey(animateur.Chaine))
                throw new InvalidOperationException(
                    "abi : pose de repos animateur hors du châssis");

            // Bone keys must increase strictly in ordinal order: "A/b" then "A/c" passes, "A/c"
            // then "A/b" fails, and a repeated "A/b" fails, since comparing equal keys gives zero.
            string precedent = null;
            foreach (FabJsonValeur noeud in os.Elements)
            {
                if (!noeud.EstObjet || !new HashSet<string>(
                        noeud.Paires.Select(p => p.Key), StringComparer.Ordinal).SetEquals(
                            new[] { "key", "position", "rotation", "scale" })
                    || noeud["key"].Sorte != FabJsonSorte.Chaine)
                    throw new InvalidOperationException("abi : pose de repos os hors forme");
                string k = noeud["key"].Chaine;
                if (!IndexDesNoeuds.ContainsKey(k))
                    throw new InvalidOperationException("abi : pose de repos os hors du châssis : " + k);
                if (precedent != null && string.CompareOrdinal(precedent, k) >= 0)
                    throw new InvalidOperationException("abi : pose de repos os non triés ou en double : " + k);
                precedent = k;
                // Each bone holds exactly three position strings, four rotation strings and three
                // scale strings.
                foreach (KeyValuePair<string, int> champ in new[]
                         {
                             new KeyValuePair<string, int>("position", 3),
                             new KeyValuePair<string, int>("rotation", 4),
                             new KeyValuePair<string, int>("scale", 3),
                         })
                {
                    FabJsonValeur v = noeud[champ.Key];
                    if (!v.EstTableau || v.Count != champ.Value)
                        throw new InvalidOperationException(
                            "abi : pose de repos " + champ.Key + " hors forme : " + k);
                    foreach (FabJsonValeur bits in v.Elements)
                        if (bits.Sorte != FabJsonSorte.Chaine || !EstUnF32(bits.Chaine))
                            throw new InvalidOperationException(
                                "abi : pose de repos " + champ.Key + " hors bits f32 : " + k);
                }
            }
            return pose;
        }

        /// <summary>
        /// Accepts exactly eight characters, each a digit or a lowercase a to f; uppercase hex and
        /// null are refused.
        /// </summary>
        private static bool EstUnF32(string s)
        {
            if (s == null || s.Length != 8) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        /// <summary>
        /// La pose de repos : l'état POSÉ du clip de repos sur une copie jetable du CHÂSSIS
        /// du donneur (ADR-2). L'animateur est celui du modèle du donneur, le clip celui que
        /// résout la factory ; il est échantillonné à t=0, puis les os liés, dédoublonnés et
        /// triés par clé ordinale, sont émis avec les bits f32 de leur position, rotation et
        /// échelle locales. Sans clip : aucun os.
        /// </summary>
        public static FabJsonValeur ReleverLaPoseDeRepos(
            HermesRuntimeDonorTemplate donneur,
            Func<Transform, Animator, AnimationClip, IList<Transform>> liesDepuisLAnimateur)
        {
            // Checked before anything is created, so a null donor leaves nothing to clean up.
            if (donneur == null) throw new InvalidOperationException("abi : donneur absent");
            GameObject porteur = new GameObject("~FabPoseDeRepos");
            porteur.hideFlags = HideFlags.HideAndDontSave;
            porteur.SetActive(false);
            try
            {
                // Uses its own throwaway chassis, so sampling the clip never moves the bones of a
                // chassis surveyed elsewhere.
                Transform chassis = donneur.InstantiateChassis(porteur.transform).transform;
                // With no model or no animator, both animator and clip stay null, and the pose is
                // written with nulls and an empty bone array.
                Transform modele = HermesRuntimeCharacterFactory.ModeleDuDonneur(chassis);
                Animator animateur = modele != null ? modele.GetComponent<Animator>() : null;
                AnimationClip clip = animateur != null
                    ? HermesRuntimeCharacterFactory.ResolveIdleClip(animateur) : null;
                FabJsonValeur pose = FabJson.Objet();
                pose.Poser("animator", animateur == null ? FabJson.Nul()
                    : FabJson.Chaine(HermesFabricationGardee.Chemin(animateur.transform, chassis)));
                pose.Poser("clip", clip == null ? FabJson.Nul() : FabJson.Chaine(clip.name));
                FabJsonValeur os = FabJson.Tableau();
                pose.Poser("nodes", os);
                // The early return still passes through finally, so the copy is destroyed on this
                // path too.
                if (clip == null) return pose;
                IList<Transform> lies =
                    liesDepuisLAnimateur(chassis, animateur, clip);
                // Samples at time 0 so the local values read below are the clip's first frame.
                HermesRuntimeCharacterFactory.RuntimeSampleClip(animateur, clip, 0f);
                // Distinct drops repeated transforms before keying, and the ordinal sort by path
                // gives the strictly increasing order VerifierLaPoseDeRepos requires.
                foreach (KeyValuePair<string, Transform> par in lies
                         .Distinct()
                         .Select(t => new KeyValuePair<string, Transform>(HermesFabricationGardee.Chemin(t, chassis), t))
                         .OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    Vector3 p = par.Value.localPosition;
                    Vector3 s = par.Value.localScale;
                    Quaternion q = par.Value.localRotation;
                    FabJsonValeur o = FabJson.Objet();
                    o.Poser("key", FabJson.Chaine(par.Key));
                    o.Poser("position", Hex(p.x, p.y, p.z));
                    o.Poser("rotation", Hex(q.x, q.y, q.z, q.w));
                    o.Poser("scale", Hex(s.x, s.y, s.z));
                    os.Ajouter(o);
                }
                return pose;
            }
            finally
            {
                // UNE voie, TOUTES les sorties : l'exception du prédicat ne fuit pas la copie.
                UnityEngine.Object.DestroyImmediate(porteur);
            }
        }

        /// <summary>
        /// Le (animateur, clip) du relevé de pose de repos. Sans modèle ou sans animateur :
        /// (null, null) nommément.
        /// </summary>
        public static KeyValuePair<string, string> IdentiteDeLaPoseDeRepos(Transform chassisVierge)
        {
            // Resolves the model, animator and idle clip with the same calls as
            // ReleverLaPoseDeRepos, without instancing or sampling anything.
            Transform modele = HermesRuntimeCharacterFactory.ModeleDuDonneur(chassisVierge);
            Animator animateur = modele != null ? modele.GetComponent<Animator>() : null;
            AnimationClip clip = animateur != null
                ? HermesRuntimeCharacterFactory.ResolveIdleClip(animateur) : null;
            // The animator path is taken relative to the chassis passed in; either half is null
            // when that part does not resolve.
            return new KeyValuePair<string, string>(
                animateur == null ? null
                    : HermesFabricationGardee.Chemin(animateur.transform, chassisVierge),
                clip == null ? null : clip.name);
        }
    }
}
