using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Table du roster : scripts de créature chargés depuis
/// Resources/Refonte/Scripts et attribués en round-robin aux personnages.
/// Activée par -creatures ou en combat dev.
/// </summary>
public static class CreatureRoster
{
    const string ScriptsFolder = "Refonte/Scripts";

    static readonly List<CreatureScript> scripts = new List<CreatureScript>();
    static bool loadTried;

    public static bool Enabled { get; private set; }

    /// <summary>
    /// Runs once on first access; the argument check is case-insensitive.
    /// </summary>
    static CreatureRoster()
    {
        foreach (string arg in SOLVEDEX.Net.Contracts.SolvedexArgumentsDuProcessus.Lire())
            if (arg.ToLowerInvariant() == "-creatures") { Enabled = true; break; }
        // Combat dev : toujours activé.
        if (NetMode.DevCombat) Enabled = true;
    }

    static void EnsureLoaded()
    {
        if (loadTried) return;
        // Set before loading so a failure is never retried; a later call with zero scripts just
        // returns null.
        loadTried = true;

        TextAsset[] files = Resources.LoadAll<TextAsset>(ScriptsFolder);
        // Sorted by asset name with ordinal comparison so the round-robin order is the same
        // everywhere, whatever order LoadAll returns.
        System.Array.Sort(files, (a, b) => string.CompareOrdinal(a.name, b.name));
        for (int i = 0; i < files.Length; i++)
        {
            try
            {
                CreatureScript s = JsonUtility.FromJson<CreatureScript>(files[i].text);
                if (s != null) scripts.Add(s);
            }
            catch (Exception e)
            {
                Debug.LogError($"[CreatureRoster] Script illisible : {files[i].name} — {e.Message}");
            }
        }
        Debug.Log($"[CreatureRoster] {scripts.Count.ToString()} scripts de créature chargés (Resources/{ScriptsFolder})");
    }

    /// <summary>Script du n-ième personnage du roster (round-robin sur les scripts chargés).</summary>
    public static CreatureScript ScriptFor(int index)
    {
        EnsureLoaded();
        if (scripts.Count == 0) return null;
        // C# % keeps the sign, so negative indices are wrapped: index -1 with 3 scripts gives 2.
        int n = index % scripts.Count;
        if (n < 0) n += scripts.Count;
        return scripts[n];
    }

    /// <summary>Seed visuel déterministe du n-ième personnage.</summary>
    public static ulong SeedFor(int index)
        => (ulong)(index + 1) * 0x9E3779B97F4A7C15UL;
}
