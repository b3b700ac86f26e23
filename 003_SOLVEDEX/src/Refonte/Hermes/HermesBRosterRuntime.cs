/*
 * When a scene named GameScene loads, rebuilds GameManager.characters so that the catalog's A/B
 * prefab pairs sit where the first CreatureRosterMarker character appears within the span that has
 * lobby grid cells, then grows the grid to fit. The new order is: the entries before that marker,
 * then the pairs, then any accepted non-blind B shells, then the rest of the span minus the
 * catalog's A prefabs, then the entries past the grid. It stands aside when the cast catalog has
 * entries and -hermes-abtest is absent, or when the array is already owned by the cast or holds a
 * HermesBMarker. installedSceneHandle stops a second install on the same scene.
 */
using System.Collections.Generic;
using System.Linq;
using SOLVEDEX;
using SOLVEDEX.Net.Contracts;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Refonte.Hermes
{
    /// <summary>Repère d'une coquille B comparative, afin d'éviter tout doublon au relancement.</summary>
    public sealed class HermesBMarker : MonoBehaviour
    {
        /// <summary>
        /// Slug of the comparative entry; a HermesBMarker on any roster character makes
        /// CastOuRosterDejaInstalle report the roster as already installed.
        /// </summary>
        public string slug;
        public Character bPrefab;
    }

    /// <summary>Coquilles B injectées par la voie non aveugle (-hermes-nonblind).</summary>
    public class HermesBNonBlindCatalog : ScriptableObject
    {
        /// <summary>
        /// Read only on the -hermes-nonblind path; each shell must pass AssertNonBlindIdentity
        /// before it joins the roster.
        /// </summary>
        public List<Character> shells = new List<Character>();
    }

    [CreateAssetMenu(fileName = "HermesBRosterCatalog", menuName = "Refonte/Hermes B Roster Catalog")]
    public sealed class HermesBRosterCatalog : ScriptableObject
    {
        [System.Serializable]
        public sealed class Entry
        {
            /// <summary>
            /// Each entry yields two consecutive roster slots, so n entries give 2n blind
            /// positions.
            /// </summary>
            public string slug;
            public Character aPrefab;
            public Character bRosterPrefab;
            /// <summary>
            /// When true the B prefab takes the first of the pair's two slots; otherwise A comes
            /// first.
            /// </summary>
            public bool bFirst;
        }

        public List<Entry> entries = new List<Entry>();
    }

    /// <summary>
    /// Montage runtime minimal : insère les paires A/B du catalogue dans la portion historique
    /// du GameManager, à partir de la première créature marquée. Les entrées hors de cette
    /// portion restent à leur place.
    /// </summary>
    public static class HermesBRosterRuntime
    {
        private const string CatalogResourcePath = "Refonte/HermesBRosterCatalog";
        /// <summary>
        /// Handle of the last scene this runtime finished with, installed or deliberately skipped;
        /// -1 means none yet.
        /// </summary>
        private static int installedSceneHandle = -1;

        /// <summary>
        /// Removing the handler before adding it keeps a single registration even if this runs more
        /// than once; resetting the handle lets the next GameScene install again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Subscribe()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            installedSceneHandle = -1;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "GameScene")
                Install(scene);
        }

        private static void Install(Scene scene)
        {
            // Early returns below that leave the handle unset (no catalog, missing lobby, no
            // marker, incomplete entry) let a later load of a new scene retry.
            if (installedSceneHandle == (int)scene.handle)
                return;

            // Quand le catalogue du cast est présent, le cast occupe la grille : le roster A/B
            // n'est alors installé que sur demande explicite (-hermes-abtest).
            HermesCastCatalog castRosterCatalog = SolvedexRegistreDeContenu.Resoudre<HermesCastCatalog>(
                SolvedexRegistreDeContenu.AdresseDuCatalogueDeCast,
                HermesCastCatalog.CatalogResourcePath);
            // Marking the scene here records the skip, so later calls on this scene return at once
            // instead of reading the cast catalog again.
            if (castRosterCatalog != null && castRosterCatalog.entries != null
                && castRosterCatalog.entries.Count > 0 && !AbTestRequested())
            {
                installedSceneHandle = (int)scene.handle;
                Debug.Log("[HermesB] Catalogue cast présent : roster A/B non installé"
                    + " (comparaison via -hermes-abtest).");
                return;
            }

            HermesBRosterCatalog catalog = Resources.Load<HermesBRosterCatalog>(CatalogResourcePath);
            if (catalog == null || catalog.entries == null || catalog.entries.Count == 0)
                return;

            GameManager gameManager = FindSceneObject<GameManager>(scene);
            UIMenuLobby lobby = FindSceneObject<UIMenuLobby>(scene);
            // An empty characterGridCells array is rejected because EnsureGridCells clones the
            // last cell as its template.
            if (gameManager == null || lobby == null || gameManager.characters == null
                || lobby.characterGridCells == null || lobby.characterGridCells.Length == 0)
            {
                Debug.LogError("[HermesB] GameManager/lobby introuvable ou incomplet : roster comparatif non installé.");
                return;
            }

            // Stops before touching the array when the cast owns it or a B marker shows a previous
            // install; the log names which of the two cases applied.
            if (CastOuRosterDejaInstalle(gameManager.characters))
            {
                installedSceneHandle = (int)scene.handle;
                Debug.Log("[HermesB] AB_NON_INSTALLE cause="
                    + (HermesCastShells.OwnsArray(gameManager.characters)
                        ? "tableau-possede-par-le-cast" : "marqueur-B-deja-present")
                    + " entrees=" + gameManager.characters.Length
                    + " — pour comparer A/B, lancer avec `-hermes-abtest -solvedex-legacy`"
                    + " (la paire) : `-hermes-abtest` seul ne suffit pas, le cast occupe"
                    + " deja le roster.");
                return;
            }

            // Only the first legacyEnd entries have a grid cell; later entries are appended
            // unchanged. Example: 10 characters and 8 cells give legacyEnd 8.
            int legacyEnd = Mathf.Min(lobby.characterGridCells.Length, gameManager.characters.Length);
            int legacyStart = -1;
            // The first marked character in that span sets legacyStart; everything before it is
            // kept at its index.
            for (int i = 0; i < legacyEnd; i++)
            {
                Character character = gameManager.characters[i];
                if (character != null && character.GetComponent<CreatureRosterMarker>() != null)
                {
                    legacyStart = i;
                    break;
                }
            }
            if (legacyStart < 0)
            {
                Debug.LogError("[HermesB] Début de rangée A introuvable dans GameManager.characters.");
                return;
            }

            // Remembering the A prefabs lets the later pass over the span drop them, so each A
            // appears only once, inside its pair.
            HashSet<Character> originalAPrefabs = new HashSet<Character>();
            List<Character> altRoster = new List<Character>(catalog.entries.Count * 2);
            for (int i = 0; i < catalog.entries.Count; i++)
            {
                HermesBRosterCatalog.Entry entry = catalog.entries[i];
                // A single incomplete entry aborts the whole install before GameManager.characters
                // is changed.
                if (entry == null || entry.aPrefab == null || entry.bRosterPrefab == null)
                {
                    Debug.LogError("[HermesB] Entrée catalogue incomplète à l'index " + i + ".");
                    return;
                }
                originalAPrefabs.Add(entry.aPrefab);
                if (entry.bFirst)
                {
                    altRoster.Add(entry.bRosterPrefab);
                    altRoster.Add(entry.aPrefab);
                }
                else
                {
                    altRoster.Add(entry.aPrefab);
                    altRoster.Add(entry.bRosterPrefab);
                }
            }

            List<Character> installedRoster = new List<Character>();
            // Worked example: legacyStart 2, three catalog entries and a span 2..7 holding three A
            // prefabs give 2 + 6 + 3 = 11 installed entries, plus 2 tail entries for a final array
            // of 13.
            for (int i = 0; i < legacyStart; i++)
                installedRoster.Add(gameManager.characters[i]);
            installedRoster.AddRange(altRoster);
            // Voie expérimentale (-hermes-nonblind) : injecte les coquilles B marquées qui portent
            // les sprites B ; les autres sont refusées, sans aucun repli vers A.
            if (NonBlindRequested())
            {
                HermesBNonBlindCatalog nonBlindCatalog = Resources.Load<HermesBNonBlindCatalog>("Refonte/HermesBNonBlindCatalog");
                int injected = 0;
                if (nonBlindCatalog != null && nonBlindCatalog.shells != null)
                    foreach (Character shell in nonBlindCatalog.shells)
                    {
                        // Rejected shells are logged and left out; nothing from A replaces them.
                        if (AssertNonBlindIdentity(shell))
                        {
                            installedRoster.Add(shell);
                            injected++;
                        }
                    }
                Debug.Log("[HermesB] Voie NON AVEUGLE active : " + injected
                    + " cellule(s) B à portrait B injectée(s) (catalogue aveugle inchangé).");
            }
            // Non-null span entries not in the catalog follow the pairs and the injected shells;
            // null entries in the span are dropped.
            for (int i = legacyStart; i < legacyEnd; i++)
            {
                Character character = gameManager.characters[i];
                if (character != null && !originalAPrefabs.Contains(character))
                    installedRoster.Add(character);
            }
            // Capacity is the installed part plus the tail past legacyEnd.
            List<Character> finalRoster = new List<Character>(installedRoster.Count + gameManager.characters.Length - legacyEnd);
            finalRoster.AddRange(installedRoster);
            for (int i = legacyEnd; i < gameManager.characters.Length; i++)
                finalRoster.Add(gameManager.characters[i]);

            gameManager.characters = finalRoster.ToArray();
            // The grid is sized to installedRoster only; tail entries past legacyEnd still have no
            // cell.
            EnsureGridCells(lobby, installedRoster.Count);
            installedSceneHandle = (int)scene.handle;
            // The preserved count is derived by subtraction, so it also counts any shells injected
            // on the non-blind path.
            Debug.Log("[HermesB] Roster lobby installé : " + legacyStart + " historiques, "
                + altRoster.Count + " positions aveugles, "
                + (installedRoster.Count - legacyStart - altRoster.Count)
                + " coquille(s) A préservée(s), " + lobby.characterGridCells.Length + " cellules.");
        }

        /// <summary>
        /// Null input reports nothing installed.
        /// </summary>
        internal static bool CastOuRosterDejaInstalle(Character[] characters)
        {
            if (characters == null)
                return false;
            if (HermesCastShells.OwnsArray(characters))
                return true;
            return characters.Any(c => c != null && c.GetComponent<HermesBMarker>() != null);
        }

        private static bool AbTestRequested()
        {
            foreach (string argument in SolvedexArgumentsDuProcessus.Lire())
                if (argument == "-hermes-abtest")
                    return true;
            return false;
        }

        private static bool NonBlindRequested()
        {
            foreach (string argument in SolvedexArgumentsDuProcessus.Lire())
                if (argument == "-hermes-nonblind")
                    return true;
            return false;
        }

        // La voie non aveugle n'injecte que des coquilles B marquées portant des sprites B
        // explicites ; toute autre coquille est refusée à l'installation.
        private static bool AssertNonBlindIdentity(Character shell)
        {
            if (shell == null)
            {
                Debug.LogError("[HermesB] NON-AVEUGLE : coquille nulle refusée.");
                return false;
            }
            var marker = shell.GetComponent<HermesBMarker>();
            // The shell must be a HermesCharacter and carry a HermesBMarker.
            if (!(shell is HermesCharacter) || marker == null)
            {
                Debug.LogError("[HermesB] NON-AVEUGLE : " + shell.name
                    + " n'est pas une coquille B marquée — refusée.");
                return false;
            }
            // Each of the three sprites must be non-null and have "_B_" in its name; the first one
            // that fails rejects the shell.
            foreach (var sprite in new[] { shell.lobbySpriteIdle, shell.lobbySpriteHappy, shell.scoresSpriteIdle })
            {
                if (sprite == null || !sprite.name.Contains("_B_"))
                {
                    Debug.LogError("[HermesB] NON-AVEUGLE : " + shell.name
                        + " porte un sprite étranger au bake B ('"
                        + (sprite != null ? sprite.name : "null")
                        + "') — cellule refusée (aucun fallback A).");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only grows the grid; a larger existing grid is left as it is. Clones are numbered from
        /// the current count, so with 8 cells the first clone is named Character Grid Cell 9.
        /// </summary>
        private static void EnsureGridCells(UIMenuLobby lobby, int desiredCount)
        {
            if (lobby.characterGridCells.Length >= desiredCount)
                return;
            var cells = new List<UICharacterGridCell>(lobby.characterGridCells);
            // Install has already ensured the array is non-empty, so the last cell exists; a
            // destroyed or null last cell aborts with an exception.
            var template = cells[cells.Count - 1];
            if (template == null)
                throw new System.InvalidOperationException("La dernière cellule de grille ne peut pas servir de modèle Hermes B.");

            while (cells.Count < desiredCount)
            {
                var clone = Object.Instantiate(template.gameObject, template.transform.parent, false);
                clone.name = "Character Grid Cell " + (cells.Count + 1);
                clone.SetActive(true);
                var cell = clone.GetComponent<UICharacterGridCell>();
                // Instantiate copies the template's state, so selection and player icon data are
                // reset for the new cell to start empty.
                cell.altCharacter = null;
                cell.selectionState = UICharacterGridCell.SelectionState.Deselected;
                cell.lobbyPlayersCurrentlySelecting.Clear();
                cell.activePlayerIcons.Clear();
                cell.playerIconPool.Clear();
                cells.Add(cell);
            }
            lobby.characterGridCells = cells.ToArray();
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets; the scene comparison
        /// keeps only objects in the loaded scene, and the first match is returned.
        /// </summary>
        private static T FindSceneObject<T>(Scene scene) where T : Component
        {
            foreach (T candidate in Resources.FindObjectsOfTypeAll<T>())
            {
                if (candidate != null && candidate.gameObject.scene == scene)
                    return candidate;
            }
            return null;
        }
    }
}
