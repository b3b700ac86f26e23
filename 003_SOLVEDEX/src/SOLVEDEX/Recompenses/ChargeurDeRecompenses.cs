using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// Charge les assets des récompenses depuis Addressables et les garde en cache par adresse.
    /// </summary>
    public static class ChargeurDeRecompenses
    {
        /// <summary>
        /// Until fini is set, asset is null and attentes collects the callbacks to run. After that,
        /// attentes is set to null.
        /// </summary>
        private sealed class Entree
        {
            public bool fini;
            public UnityEngine.Object asset;
            public List<Action<UnityEngine.Object>> attentes;
        }

        /// <summary>
        /// The cache is keyed by address and shared by Prefab and Asset, so both see one load per
        /// address.
        /// </summary>
        private static readonly Dictionary<string, Entree> s_entrees = new Dictionary<string, Entree>(StringComparer.Ordinal);

        /// <summary>
        /// Les entrées des prefabs, rangées par famille puis par clé de contenu ; elles partagent celles de <see cref="s_entrees"/>.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Entree>> s_parCle = new Dictionary<string, Dictionary<string, Entree>>(StringComparer.Ordinal);

        /// <summary>
        /// A single finished entry with no asset is shared by every content whose address is empty,
        /// so Prefab stops asking for those contents.
        /// </summary>
        private static readonly Entree s_absente = new Entree { fini = true };

        /// <summary>Le prefab d'un contenu ; nul s'il n'est pas (encore) chargé.</summary>
        public static GameObject Prefab(string kind, string contentKey)
        {
            if (VfxCosmetiques.SurLeServeur || kind == null || contentKey == null) return null;
            Dictionary<string, Entree> parCle;
            Entree entree;
            // A cached entry that is still loading returns null here. Later calls read the same
            // entry and get the prefab once its load ends.
            if (s_parCle.TryGetValue(kind, out parCle) && parCle.TryGetValue(contentKey, out entree)) return entree.asset as GameObject;
            // When TryGetValue fails, parCle is null, so the family's table is created here.
            if (parCle == null) { parCle = new Dictionary<string, Entree>(StringComparer.Ordinal); s_parCle.Add(kind, parCle); }
            string adresse = RecompenseFamilles.Adresse(kind, contentKey);
            if (adresse.Length == 0)
            {
                parCle[contentKey] = s_absente;
                return null;
            }
            if (!s_entrees.TryGetValue(adresse, out entree)) entree = ChargerLePrefab(adresse);
            parCle[contentKey] = entree;
            return entree.asset as GameObject;
        }

        private static Entree ChargerLePrefab(string adresse)
        {
            Entree e = new Entree();
            s_entrees.Add(adresse, e);
            // A failed load still marks the entry finished with a null asset, so the address is
            // never requested again.
            Lancer(SolvedexRegistreDeContenu.ResoudreRecompenseAsync<GameObject>(adresse, go =>
            {
                e.fini = true;
                e.asset = go;
                if (go != null) ObjectPool.CreatePool(go, 0);
                // Piece caches are cleared after every prefab arrives, so they rebuild with the
                // new prefab.
                CachesDesPieces.Oublier();
                List<Action<UnityEngine.Object>> attentes = e.attentes;
                // The list is detached before the callbacks run, so a callback that asks again
                // sees a finished entry and runs at once.
                e.attentes = null;
                if (attentes != null) for (int i = 0; i < attentes.Count; i++)
                    {
                        // Each callback has its own try block, so one failing callback does not
                        // stop the others.
                        try { attentes[i](go); }
                        catch (Exception exception) { VfxCosmetiques.DireLEchec("chargeur", exception); }
                    }
            }));
            return e;
        }

        /// <summary>
        /// Charge n'importe quel asset d'une famille de récompenses et le rend tel quel ; les demandes faites pendant
        /// le chargement attendent sa fin.
        /// </summary>
        public static void Asset<T>(string kind, string contentKey, Action<T> pret) where T : UnityEngine.Object
        {
            if (VfxCosmetiques.SurLeServeur || pret == null) return;
            string adresse = RecompenseFamilles.Adresse(kind, contentKey);
            // An address that cannot be built answers null at once instead of waiting.
            if (adresse.Length == 0) { pret(null); return; }
            Entree entree;
            if (s_entrees.TryGetValue(adresse, out entree))
            {
                // A finished entry answers at once, inside this call. A load in progress queues
                // the callback, cast to T when it runs.
                if (entree.fini) pret(entree.asset as T);
                else (entree.attentes ?? (entree.attentes = new List<Action<UnityEngine.Object>>())).Add(o => pret(o as T));
                return;
            }
            entree = new Entree { attentes = new List<Action<UnityEngine.Object>> { o => pret(o as T) } };
            s_entrees.Add(adresse, entree);
            // If another address type already loaded this address, the cast `as T` gives null.
            Lancer(SolvedexRegistreDeContenu.ResoudreRecompenseAsync<T>(adresse, asset =>
            {
                entree.fini = true;
                entree.asset = asset;
                List<Action<UnityEngine.Object>> attentes = entree.attentes;
                entree.attentes = null;
                if (attentes != null) for (int i = 0; i < attentes.Count; i++)
                    {
                        try { attentes[i](asset); }
                        catch (Exception exception) { VfxCosmetiques.DireLEchec("chargeur", exception); }
                    }
            }));
        }

        /// <summary>Tests : pose un asset d'effet sans Addressables.</summary>
        public static void PoserUnAssetPourTests(string kind, string contentKey, UnityEngine.Object asset)
        {
            string adresse = RecompenseFamilles.Adresse(kind, contentKey);
            if (adresse.Length == 0) return;
            s_entrees[adresse] = new Entree { fini = true, asset = asset };
            // Clearing s_parCle makes Prefab look up the address again and find the newly placed
            // asset.
            s_parCle.Clear();
            CachesDesPieces.Oublier();
        }

        /// <summary>Charge le catalogue de récompenses.</summary>
        public static void ChargerLeCatalogue(Action<TextAsset> fini)
        {
            if (VfxCosmetiques.SurLeServeur) return;
            Lancer(SolvedexRegistreDeContenu.ResoudreRecompenseAsync<TextAsset>(SolvedexRegistreDeContenu.AdresseDuCatalogueDeRecompenses, fini));
        }

        /// <summary>Tests : pose un prefab sans Addressables.</summary>
        public static void PoserPourTests(string kind, string contentKey, GameObject prefab)
        {
            string adresse = RecompenseFamilles.Adresse(kind, contentKey);
            if (adresse.Length == 0) return;
            s_entrees[adresse] = new Entree { fini = true, asset = prefab };
            s_parCle.Clear();
            CachesDesPieces.Oublier();
            if (prefab != null) ObjectPool.CreatePool(prefab, 0);
        }

        /// <summary>
        /// Tests : oublie tout sans décharger les assets.
        /// </summary>
        public static void OublierPourTests()
        {
            s_entrees.Clear();
            s_parCle.Clear();
            CachesDesPieces.Oublier();
        }

        /// <summary>
        /// Lance une routine sur un coureur masqué qui survit aux changements de scène. Hors du mode jeu, la routine
        /// n'avance que d'un pas.
        /// </summary>
        public static Coroutine Lancer(IEnumerator routine)
        {
            if (routine == null || VfxCosmetiques.SurLeServeur) return null;
            // Outside play mode, only the first step runs. A load that needs more steps never
            // finishes, and its callbacks never run.
            if (!Application.isPlaying) { routine.MoveNext(); return null; }
            if (s_coureur == null)
            {
                // The runner is hidden, is not saved and survives scene changes, so loads started
                // in one scene can finish in the next.
                GameObject go = new GameObject("SolvedexRecompensesCoureur") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_coureur = go.AddComponent<CoureurDeRecompenses>();
            }
            return s_coureur.StartCoroutine(routine);
        }

        private static CoureurDeRecompenses s_coureur;
    }

    /// <summary>Le coureur que <see cref="ChargeurDeRecompenses.Lancer"/> installe : une coquille passive.</summary>
    public sealed class CoureurDeRecompenses : MonoBehaviour { }
}
