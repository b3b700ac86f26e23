/*
 * Keeps a static per-slot table of cast characters. Each slot starts as a placeholder stub and is
 * swapped for a loaded prefab's Character the first time it is requested; if loading fails,
 * another slot's prefab is used instead. Publish installs the catalog and array and snapshots the
 * stubs. Resolve loads through the content registry. Release, the eviction notice and the sweep
 * put the stub back once the prefab's pool has no live instances. All state is shared, so Publish
 * must run before any resolve, and every counter restarts with each Publish or Reset.
 */
namespace Refonte.Hermes
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using SOLVEDEX.Net.Attestation;
    using SOLVEDEX.Net.Skeleton;
    using UnityEngine;

    public static partial class HermesCastShells
    {
        public const string ShellResolvedTag = "CAST_SHELL_RESOLVED";
        public const string ShellMissingTag = "CAST_SHELL_MISSING";
        public const string ShellReleasedTag = "CAST_SHELL_RELEASED";
        public const string ShellHeldTag = "CAST_SHELL_HELD";
        public const string ReleaseSweepTag = "CAST_RELEASE_SWEEP";
        /// <summary>
        /// Source for AddressAt and SlugAt: slot i of the shell array is described by entries[i] of
        /// this catalog.
        /// </summary>
        static HermesCastCatalog publishedCatalog;
        /// <summary>
        /// The caller's own array, kept by reference rather than copied, so every swap is visible
        /// to whoever passed it to Publish. OwnsArray tests identity against it.
        /// </summary>
        static Character[] publishedShells;
        // Par entrée du cast : la coquille non résolue publiée à l'origine,
        // restaurée quand la coquille résolue est libérée.
        static Character[] publishedStubs;
        /// <summary>
        /// Parallel to publishedShells: true means the slot holds a loaded shell that is counted in
        /// resolvedCount and can be released.
        /// </summary>
        static bool[] resolvedFlags;
        static int resolvedCount;
        /// <summary>
        /// Incremented only when a slot has a non-empty address, whether or not the registry then
        /// finds a prefab.
        /// </summary>
        static int loadAttemptCount;
        /// <summary>
        /// When true, resolved shells are not registered with UI2CreatureCatalog and the sweep
        /// releases nothing. NotifierEviction still releases.
        /// </summary>
        public static bool RegimeSansBorneDeResidence;
        /// <summary>
        /// Counts successful releases since the last Publish or Reset; it is not reduced when a
        /// slot resolves again.
        /// </summary>
        static int releasedCount;
        public static int ResolvedCount { get { return resolvedCount; } }
        public static int LoadAttemptCount { get { return loadAttemptCount; } }
        #region Diagnostics

        public static int PublishedCount
        {
            get { return publishedShells == null ? 0 : publishedShells.Length; }
        }

        #endregion

        /// <summary>
        /// After this, Resolve returns null and ResolveAll returns 0 until Publish is called again.
        /// </summary>
        public static void Reset()
        {
            publishedCatalog = null;
            publishedShells = null;
            publishedStubs = null;
            resolvedFlags = null;
            resolvedCount = 0;
            loadAttemptCount = 0;
            releasedCount = 0;
        }

        /// <summary>
        /// Every slot starts unresolved, whatever the array holds. The clone keeps the original
        /// stubs so Release can restore them after the live array has been overwritten. Passing
        /// null unpublishes everything.
        /// </summary>
        public static void Publish(HermesCastCatalog catalog, Character[] shells)
        {
            publishedCatalog = catalog;
            publishedShells = shells;
            publishedStubs = shells == null ? null : (Character[])shells.Clone();
            resolvedFlags = shells == null ? null : new bool[shells.Length];
            resolvedCount = 0;
            loadAttemptCount = 0;
            releasedCount = 0;
        }

        /// <summary>
        /// Reference identity only: a different array with the same contents does not count.
        /// </summary>
        public static bool OwnsArray(Character[] candidate)
        {
            return candidate != null && publishedShells == candidate;
        }

        public static bool IsStub(Character candidate)
        {
            return candidate is HermesCastStub;
        }

        public static Character Resolve(int index)
        {
            return ResolveCore(index, true);
        }

        /// <summary>
        /// allowFallback is false when a slot is resolved on behalf of another slot's fallback, so
        /// that failed candidate does not start its own fallback search. Example: slot 3 fails to
        /// load and default slot 5 loads. Slot 3 then holds slot 5's prefab, slot 5 is resolved
        /// too, and resolvedCount rises by 2.
        /// </summary>
        static Character ResolveCore(int index, bool allowFallback)
        {
            if (publishedShells == null || index < 0 || index >= publishedShells.Length)
            {
                return null;
            }
            // Slots that are already resolved return at once, with no load, timing or log.
            if (resolvedFlags[index])
            {
                return publishedShells[index];
            }
            var stopwatch = Stopwatch.StartNew();
            var shell = Load(index);
            if (shell == null)
            {
                if (!allowFallback)
                {
                    return null;
                }
                shell = ResolveDefault(index);
                if (shell == null)
                {
                    // With no fallback, the stub stays and the flag stays false, so the next call
                    // for this slot tries the load again.
                    return publishedShells[index];
                }
            }
            // The pool is created on the shell's gameObject before the slot is published; IsInUse
            // and Release query and destroy that same pool.
            shell.CreatePool(0);
            // The swap, the flag and the count change together; Release reverses all three.
            publishedShells[index] = shell;
            resolvedFlags[index] = true;
            resolvedCount += 1;
            if (!RegimeSansBorneDeResidence)
            {
                // The key is the asked slot's address even when the shell is a fallback from
                // another slot, and NotifierEviction matches on that same key.
                SOLVEDEX.UI2.UI2CreatureCatalog.Retenir(AddressAt(index), shell);
            }
            UnityEngine.Debug.Log("[HermesCast] "
                + ShellResolvedTag
                + " index=" + index
                + " slug=" + SlugAt(index)
                + " shell=" + shell.name
                + " ms=" + stopwatch.Elapsed.TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture)
                + " resolus=" + resolvedCount + "/" + publishedShells.Length);
            return shell;
        }

        /// <summary>
        /// Non-stub characters pass through untouched. A stub resolves through its own catalogIndex
        /// and is returned unchanged if that yields null, for example before Publish.
        /// </summary>
        public static Character ResolveShell(Character candidate)
        {
            if (candidate == null)
            {
                return null;
            }
            HermesCastStub stub = candidate as HermesCastStub;
            if (stub == null)
            {
                return candidate;
            }
            Character shell = Resolve(stub.catalogIndex);
            return shell != null ? shell : candidate;
        }

        public static int ReleasedCount { get { return releasedCount; } }

        /// Pool encore référencé par des instances vivantes → ressource occupée.
        static bool IsInUse(int index)
        {
            Character shell = publishedShells[index];
            return shell != null && ObjectPool.CountSpawned(shell.gameObject) > 0;
        }

        /// Idempotent ; refus gardé si occupée.
        static bool Release(int index, string raison)
        {
            if (publishedShells == null || publishedStubs == null || resolvedFlags == null
                || index < 0 || index >= publishedShells.Length || !resolvedFlags[index])
            {
                return false;
            }
            Character shell = publishedShells[index];
            if (IsInUse(index))
            {
                UnityEngine.Debug.Log("[HermesCast] " + ShellHeldTag
                    + " index=" + index
                    + " slug=" + SlugAt(index)
                    + " raison=" + raison
                    + " instancesVivantes=" + ObjectPool.CountSpawned(shell.gameObject));
                return false;
            }
            // The stub comes from the Publish-time snapshot, because the live array now holds the
            // shell.
            Character stub = publishedStubs[index];
            if (stub == null)
            {
                UnityEngine.Debug.LogWarning("[HermesCast] " + ShellHeldTag
                    + " index=" + index
                    + " slug=" + SlugAt(index)
                    + " raison=stub-absent");
                return false;
            }
            if (!ObjectPool.DestroyPool(shell.gameObject))
            {
                UnityEngine.Debug.LogWarning("[HermesCast] " + ShellHeldTag
                    + " index=" + index
                    + " slug=" + SlugAt(index)
                    + " raison=pool-refuse-le-retrait instancesVivantes="
                    + ObjectPool.CountSpawned(shell.gameObject));
                return false;
            }
            publishedShells[index] = stub;
            resolvedFlags[index] = false;
            resolvedCount -= 1;
            releasedCount += 1;
            // Drops the residence entry under the same address key that Resolve registered.
            SOLVEDEX.UI2.UI2CreatureCatalog.RetirerDeLaResidence(AddressAt(index));
            UnityEngine.Debug.Log("[HermesCast] " + ShellReleasedTag
                + " index=" + index
                + " slug=" + SlugAt(index)
                + " raison=" + raison
                + " resolus=" + resolvedCount + "/" + publishedShells.Length);
            return true;
        }

        /// <summary>
        /// Scans in slot order and releases only the first resolved slot whose address matches
        /// ordinally. If that release is refused because the shell is in use, the notice is simply
        /// dropped and later matching slots are not tried.
        /// </summary>
        public static void NotifierEviction(string address)
        {
            if (string.IsNullOrEmpty(address) || publishedShells == null || resolvedFlags == null)
            {
                return;
            }
            for (int index = 0; index < publishedShells.Length; index++)
            {
                if (resolvedFlags[index]
                    && string.Equals(AddressAt(index), address,
                        StringComparison.Ordinal))
                {
                    Release(index, "eviction-lru");
                    return;
                }
            }
        }

        /// <summary>
        /// Tries every resolved slot and returns how many were released; held slots are only
        /// counted in the log. In the unbounded-residence mode, or before Publish, it returns 0
        /// without logging.
        /// </summary>
        public static int LibererLesCoquillesInutiles(string raison)
        {
            if (RegimeSansBorneDeResidence)
            {
                return 0;
            }
            if (publishedShells == null || resolvedFlags == null)
            {
                return 0;
            }
            int released = 0;
            int held = 0;
            for (int index = 0; index < publishedShells.Length; index++)
            {
                if (!resolvedFlags[index])
                {
                    continue;
                }
                if (Release(index, raison))
                {
                    released++;
                }
                else
                {
                    held++;
                }
            }
            UnityEngine.Debug.Log("[HermesCast] " + ReleaseSweepTag
                + " raison=" + raison
                + " rendues=" + released
                + " gardees=" + held
                + " resolus=" + resolvedCount + "/" + publishedShells.Length);
            // Called after every sweep that reaches this point, even when nothing was released.
            SOLVEDEX.UI2.UI2CreatureCatalog.DechargerCeQuiAEteEvince();
            return released;
        }

        /// <summary>
        /// A slot can serve as a fallback only if it has an address and its slug is not reported
        /// withdrawn by SolvedexContenuRetire.
        /// </summary>
        static bool EstEligible(int index)
        {
            if (string.IsNullOrEmpty(AddressAt(index)))
            {
                return false;
            }
            return !SOLVEDEX.Online.SolvedexContenuRetire.CreatureRetiree(SlugAt(index));
        }

        /// <summary>
        /// The return is the total number of resolved slots. It can include slots resolved earlier,
        /// or resolved as fallbacks during this loop, not just the slots resolved by this call.
        /// </summary>
        public static int ResolveAll()
        {
            if (publishedShells == null)
            {
                return 0;
            }
            for (int index = 0; index < publishedShells.Length; index += 1)
            {
                Resolve(index);
            }
            return resolvedCount;
        }

        /// <summary>
        /// True when a candidate is the prefab the catalogue names at that slot.
        /// </summary>
        public static bool DescribesEntry(HermesCastCatalog catalog, int index, Character candidate)
        {
            // An entry without a prefab path matches nothing, not even a stub carrying its index
            // and slug.
            if (catalog == null || catalog.entries == null || candidate == null
                || index < 0 || index >= catalog.entries.Count)
            {
                return false;
            }
            HermesCastCatalog.Entry entry = catalog.entries[index];
            if (entry == null || string.IsNullOrEmpty(entry.rosterPrefabResourcePath))
            {
                return false;
            }
            // A stub matches by index and ordinal slug alone, with no load. Any other character is
            // compared by identity with the Character component on the prefab the registry returns
            // for the entry.
            HermesCastStub stub = candidate as HermesCastStub;
            if (stub != null)
            {
                return stub.catalogIndex == index
                    && string.Equals(stub.slug, entry.slug, StringComparison.Ordinal);
            }
            GameObject prefab = SOLVEDEX.SolvedexRegistreDeContenu.Resoudre<GameObject>(
                SOLVEDEX.SolvedexRegistreDeContenu.AdresseDeCoquille(entry.slug),
                entry.rosterPrefabResourcePath);
            return prefab != null && prefab.GetComponent<Character>() == candidate;
        }

        /// <summary>
        /// Tries the slot chosen by DefaultIndex first, then the first eligible slot in catalog
        /// order, skipping the asked slot and the default slot. Example: asked slot 2, default slot
        /// 0 fails, slot 1 is eligible and loads; the result is slot 1's shell with source
        /// FirstEligible. Any slot used this way becomes resolved itself. One warning is logged
        /// whether or not a fallback was found.
        /// </summary>
        static Character ResolveDefault(int askedIndex)
        {
            OnlineCastDefaultSource source;
            int defaultIndex = DefaultIndex(out source);
            int chosenIndex = -1;
            Character chosen = null;
            if (defaultIndex >= 0 && defaultIndex != askedIndex)
            {
                // If the default slot is already resolved, its current shell is returned without a
                // new load.
                chosen = ResolveCore(defaultIndex, false);
                chosenIndex = chosen != null ? defaultIndex : -1;
            }
            // The loop condition stops at the first candidate that loads.
            for (int index = 0; chosen == null && index < publishedShells.Length; index++)
            {
                if (index != askedIndex && index != defaultIndex && EstEligible(index))
                {
                    chosen = ResolveCore(index, false);
                    if (chosen != null)
                    {
                        chosenIndex = index;
                        source = OnlineCastDefaultSource.FirstEligible;
                    }
                }
            }
            // With no fallback, chosenIndex stays -1, so slugRepli logs as "null".
            UnityEngine.Debug.LogWarning("[HermesCast] " + ShellMissingTag
                + " index=" + askedIndex
                + " slug=" + SlugAt(askedIndex)
                + " adresse=" + AddressAt(askedIndex)
                + " repli=" + (chosen == null ? "AUCUN" : "DEFAUT")
                + " source=" + source
                + " indexRepli=" + chosenIndex
                + " slugRepli=" + SlugAt(chosenIndex)
                + " shellRepli=" + (chosen == null ? "null" : chosen.name));
            return chosen;
        }

        /// <summary>
        /// Returns the prefab asset's Character component, not an instance, or null for an empty
        /// address or a missing prefab.
        /// </summary>
        public static Character LoadShellFromAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            GameObject prefab = SOLVEDEX.SolvedexRegistreDeContenu.Resoudre<GameObject>(
                SOLVEDEX.SolvedexRegistreDeContenu.AdresseDeCoquilleDepuisLeChemin(address), address);
            if (prefab == null)
            {
                return null;
            }
            return prefab.GetComponent<Character>();
        }

        /// <summary>
        /// An empty address returns before the attempt counter is touched.
        /// </summary>
        static Character Load(int index)
        {
            string address = AddressAt(index);
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            loadAttemptCount += 1;
            return LoadShellFromAddress(address);
        }

        #region Diagnostics

        /// <summary>
        /// Returns the entry's prefab path, or an empty string for any missing catalog, entry, path
        /// or out-of-range index. An empty address means the slot is neither loadable nor eligible
        /// as a fallback.
        /// </summary>
        static string AddressAt(int index)
        {
            if (publishedCatalog == null || publishedCatalog.entries == null ||
                index < 0 || index >= publishedCatalog.entries.Count)
            {
                return string.Empty;
            }
            HermesCastCatalog.Entry entry = publishedCatalog.entries[index];
            return entry != null && entry.rosterPrefabResourcePath != null
                ? entry.rosterPrefabResourcePath : string.Empty;
        }

        /// <summary>
        /// Returns the literal text "null" rather than a null reference, so log lines stay readable
        /// for index -1.
        /// </summary>
        static string SlugAt(int index)
        {
            if (publishedCatalog == null || publishedCatalog.entries == null ||
                index < 0 || index >= publishedCatalog.entries.Count)
            {
                return "null";
            }
            HermesCastCatalog.Entry entry = publishedCatalog.entries[index];
            return entry != null && entry.slug != null ? entry.slug : "null";
        }

        /// <summary>
        /// Builds the timing line but does not log it; the caller decides where it goes.
        /// </summary>
        public static string StateLine(string step, double milliseconds)
        {
            return "[HermesCast] CAST_TIMING step=" + step
                + " ms=" + milliseconds.ToString("F1", CultureInfo.InvariantCulture)
                + " coquillesResolues=" + resolvedCount
                + " entrees=" + PublishedCount;
        }

        #endregion
    }

    /// <summary>
    /// Placeholder published in unresolved slots. It still derives from Character, so it can be
    /// instantiated, which is what OnEnable reports.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HermesCastStub : Character
    {
        public string slug;
        /// <summary>
        /// Slot index used by ResolveShell. The default of -1 makes Resolve return null, so
        /// ResolveShell hands the stub back.
        /// </summary>
        public int catalogIndex = -1;
        public const string StubActivatedTag = "CAST_STUB_ACTIVE";

        /// <summary>
        /// Empty on purpose, so the base Reset never runs on a stub.
        /// </summary>
        public override void Reset()
        {
        }

        /// <summary>
        /// Logs an error but still runs the base OnEnable, so activation is reported, not blocked.
        /// </summary>
        protected override void OnEnable()
        {
            UnityEngine.Debug.LogError("[HermesCast] " + StubActivatedTag
                + " slug=" + (slug ?? "null")
                + " index=" + catalogIndex
                + " — une coquille NON RÉSOLUE a été instanciée puis activée : ce"
                + " personnage serait INVISIBLE. Le chemin appelant doit passer par"
                + " HermesCastShells.Resolve avant d'instancier.");
            base.OnEnable();
        }
    }

    /// <summary>
    /// Each frame, adds to the in-memory unlocked list any pending type not already there. The
    /// lobby is refreshed only on frames that actually added something. Because this runs every
    /// frame, a pending type removed from the list later is added back on the next frame.
    /// </summary>
    public class HermesCastUnlocker : MonoBehaviour
    {
        public List<CharacterType> pendingTypes;

        void Update()
        {
            if (!Singleton<SettingsManager>.InstanceExists || pendingTypes == null)
            {
                return;
            }
            UnlockedItems unlockedItems = Singleton<SettingsManager>.Instance.UnlockedItems;
            if (unlockedItems == null || unlockedItems.unlockedCharacters == null)
            {
                return;
            }
            int addedCount = 0;
            for (int index = 0; index < pendingTypes.Count; index++)
            {
                // The Contains check keeps the list free of duplicates, including when
                // pendingTypes itself repeats a type.
                if (!unlockedItems.unlockedCharacters.Contains(pendingTypes[index]))
                {
                    unlockedItems.unlockedCharacters.Add(pendingTypes[index]);
                    addedCount++;
                }
            }
            if (addedCount > 0)
            {
                UnityEngine.Debug.Log("[HermesCastUnlocker] " + addedCount
                    + " personnage(s) du cast (re)déverrouillé(s) en mémoire (save.data intact).");
                RefreshLobbyCells();
            }
        }

        /// <summary>
        /// Only moves cells toward Unlocked, never back to locked. A cell changes only if it is not
        /// already Unlocked and GameManager reports its character as unlocked.
        /// </summary>
        static void RefreshLobbyCells()
        {
            if (!Singleton<GameManager>.InstanceExists)
            {
                return;
            }
            GameManager gameManager = Singleton<GameManager>.Instance;
            // FindObjectsOfTypeAll also returns assets and inactive objects; the scene validity
            // check keeps only lobbies that live in a loaded scene.
            foreach (UIMenuLobby lobby in Resources.FindObjectsOfTypeAll<UIMenuLobby>())
            {
                if (lobby == null || !lobby.gameObject.scene.IsValid() || lobby.characterGridCells == null)
                {
                    continue;
                }
                for (int cellIndex = 0; cellIndex < lobby.characterGridCells.Length; cellIndex++)
                {
                    UICharacterGridCell cell = lobby.characterGridCells[cellIndex];
                    if (cell == null || cell.currentCharacter == null
                        || cell.lockState == UICharacterGridCell.LockState.Unlocked
                        || !gameManager.IsCharacterUnlocked(cell.currentCharacter.characterType))
                    {
                        continue;
                    }
                    cell.lockState = UICharacterGridCell.LockState.Unlocked;
                    cell.CheckLockedState();
                    UnityEngine.Debug.Log("[HermesCastUnlocker] Cellule lobby rafraîchie (déverrouillée) : "
                        + cell.currentCharacter.name);
                }
            }
        }
    }

    /// <summary>
    /// Caches each colorable renderer's original shared materials and restores them before every
    /// recolor. Burnt state swaps in a different first material; slime, danger and team colour are
    /// applied through property blocks. Each state change ends with a fresh tint pass so the states
    /// combine.
    /// </summary>
    public class HermesCharacter : CharacterPlayer
    {
        static readonly int TeamTintId = Shader.PropertyToID("_TeamTint");
        static readonly int SnowThresholdId = Shader.PropertyToID("_SnowThr");
        static readonly int BodyColorId = Shader.PropertyToID("_Color");
        static readonly Color DangerBodyColor = new Color(1f, 0.14f, 0.12f);
        static readonly Color SlimeBodyColor = new Color(0.42f, 0.72f, 1.1f);
        // Original asset materials, cached so they can be restored before
        // burnt or tinted states are reapplied.
        readonly Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Receives facial expressions when the character has no native faceplate.
        /// </summary>
        public CreatureFaceController generatedFaceController;
        MaterialPropertyBlock hermesPropertyBlock;
        MaterialPropertyBlock slimePropertyBlock;

        /// <summary>
        /// Caching at Awake records materials before any state change; later cache calls only add
        /// renderers not seen yet.
        /// </summary>
        void Awake()
        {
            CacheOriginalMaterials();
        }

        /// <summary>
        /// Caching runs before the base call so renderers are recorded as they were before it. The
        /// restore afterwards puts the cached materials back before tinting.
        /// </summary>
        public override void InitCharacter(CharacterMode mode)
        {
            CacheOriginalMaterials();
            base.InitCharacter(mode);
            RestoreOriginalMaterials();
            ApplyTeamTint();
        }

        #region M1b Impressions
        /// <summary>
        /// While burnt, the team tint is skipped and only the burnt material is applied.
        /// </summary>
        public override void UpdateColors()
        {
            CacheOriginalMaterials();
            base.UpdateColors();
            if (_isBurnt)
            {
                ApplyBurntMaterials();
                return;
            }
            RestoreOriginalMaterials();
            ApplyTeamTint();
        }

        /// <summary>
        /// Turning burnt off restores the cached materials and re-tints, undoing the slot-0 swap
        /// made by ApplyBurntMaterials.
        /// </summary>
        public override bool IsBurnt
        {
            get { return base.IsBurnt; }
            set
            {
                CacheOriginalMaterials();
                base.IsBurnt = value;
                if (value)
                {
                    ApplyBurntMaterials();
                }
                else
                {
                    RestoreOriginalMaterials();
                    ApplyTeamTint();
                }
            }
        }

        /// <summary>
        /// Bypasses the base setter: it writes _isSlimed itself after setting the shader value.
        /// Setting the same value again does nothing.
        /// </summary>
        public override bool IsSlimed
        {
            get { return base.IsSlimed; }
            set
            {
                if (_isSlimed == value)
                {
                    return;
                }
                CacheOriginalMaterials();
                if (slimePropertyBlock == null)
                {
                    slimePropertyBlock = new MaterialPropertyBlock();
                }
                foreach (KeyValuePair<Renderer, Material[]> pair in originalMaterials)
                {
                    Renderer renderer = pair.Key;
                    if (renderer == null || !SupportsProperty(pair.Value, SnowThresholdId))
                    {
                        continue;
                    }
                    // The renderer's current block is read back, so the tint values already stored
                    // there survive this write.
                    slimePropertyBlock.Clear();
                    renderer.GetPropertyBlock(slimePropertyBlock);
                    // _SnowThr is 0.425 while slimed and 0 otherwise, and only on renderers whose
                    // cached materials declare that property.
                    slimePropertyBlock.SetFloat(SnowThresholdId, value ? 0.425f : 0f);
                    renderer.SetPropertyBlock(slimePropertyBlock);
                }
                _isSlimed = value;
                // The re-tint picks up the slime body colour now that _isSlimed has changed.
                ApplyTeamTint();
            }
        }

        public override float DangerEffect
        {
            get { return base.DangerEffect; }
            set
            {
                base.DangerEffect = value;
                ApplyTeamTint();
            }
        }

        public override void SetFaceSheetOffset(FacialExpression expression)
        {
            if (faceplate == null)
            {
                // Le visage dessiné vit chez le contrôleur générique ; le
                // faceplate natif est nul.
                OnGeneratedFaceExpression(expression);
                return;
            }
            base.SetFaceSheetOffset(expression);
        }

        /// <summary>
        /// Does nothing when no generated controller is assigned.
        /// </summary>
        protected virtual void OnGeneratedFaceExpression(FacialExpression expression)
        {
            if (generatedFaceController != null)
            {
                generatedFaceController.SetExpression(expression);
            }
        }

        #endregion

        /// <summary>
        /// Only renderers not already cached are added, so the first materials seen stay the
        /// originals even after burnt swaps. A null material array is stored as an empty array.
        /// </summary>
        void CacheOriginalMaterials()
        {
            if (colorableBits == null)
            {
                return;
            }
            for (int rendererIndex = 0; rendererIndex < colorableBits.Length; rendererIndex++)
            {
                UnityEngine.Renderer renderer = colorableBits[rendererIndex];
                if (renderer == null || originalMaterials.ContainsKey(renderer))
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                originalMaterials.Add(renderer, materials != null
                    ? (Material[])materials.Clone() : new Material[0]);
            }
        }

        /// <summary>
        /// Each restore assigns a fresh clone, so the renderer never holds the cached array itself.
        /// </summary>
        void RestoreOriginalMaterials()
        {
            foreach (KeyValuePair<Renderer, Material[]> pair in originalMaterials)
            {
                if (pair.Key != null)
                {
                    pair.Key.sharedMaterials = (Material[])pair.Value.Clone();
                }
            }
        }

        /// <summary>
        /// Only slot 0 is replaced; the other slots keep their current materials. A renderer with
        /// no materials gets a one-slot array. If no burnt material is set, nothing changes.
        /// </summary>
        void ApplyBurntMaterials()
        {
            if (bodyMatBurnt == null)
            {
                return;
            }
            foreach (KeyValuePair<Renderer, Material[]> pair in originalMaterials)
            {
                Renderer renderer = pair.Key;
                if (renderer == null)
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    materials = new Material[1];
                }
                materials[0] = bodyMatBurnt;
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Body colour example: slimed with no danger gives Lerp(white, (0.42, 0.72, 1.1), 0.75) =
        /// (0.565, 0.79, 1.075). Danger then lerps toward red with weight 0.8 × clamp01(danger), so
        /// danger 0.5 gives weight 0.4. Danger at or below 0.001 is ignored.
        /// </summary>
        void ApplyTeamTint()
        {
            Color tint = Color;
            Color bodyColor = Color.white;
            if (_isSlimed)
            {
                bodyColor = Color.Lerp(bodyColor, SlimeBodyColor, 0.75f);
            }
            if (_dangerEffect > 0.001f)
            {
                bodyColor = Color.Lerp(bodyColor, DangerBodyColor, 0.8f * Mathf.Clamp01(_dangerEffect));
            }
            foreach (KeyValuePair<Renderer, Material[]> pair in originalMaterials)
            {
                Renderer renderer = pair.Key;
                if (renderer == null || !SupportsTeamTint(pair.Value))
                {
                    continue;
                }
                if (hermesPropertyBlock == null)
                {
                    hermesPropertyBlock = new MaterialPropertyBlock();
                }
                renderer.GetPropertyBlock(hermesPropertyBlock);
                // The alpha channel carries an on/off flag: 1 only when an actor exists and its
                // team is above 0.
                float enabled = actor != null && actor.team > 0 ? 1f : 0f;
                hermesPropertyBlock.SetColor(TeamTintId, new Color(tint.r, tint.g, tint.b, enabled));
                hermesPropertyBlock.SetColor(BodyColorId, bodyColor);
                renderer.SetPropertyBlock(hermesPropertyBlock);
            }
            // The x-ray occluded colour is set even when no renderer supports the tint property.
            UrpXRaySubjects.SetOccludedColor(gameObject, tint);
        }

        static bool SupportsTeamTint(Material[] materials)
        {
            return SupportsProperty(materials, TeamTintId);
        }

        /// <summary>
        /// True if any non-null material in the array declares the property; null arrays and null
        /// slots never match.
        /// </summary>
        static bool SupportsProperty(Material[] materials, int propertyId)
        {
            if (materials == null)
            {
                return false;
            }
            for (int index = 0; index < materials.Length; index++)
            {
                if (materials[index] != null && materials[index].HasProperty(propertyId))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
