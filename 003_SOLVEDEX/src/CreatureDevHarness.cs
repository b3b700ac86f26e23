/*
 * Spawns a grid of procedurally built creatures when F8 is pressed and logs how long each build
 * takes. SpawnGrid first destroys the previous batch through ClearGrid, then rolls one genome per
 * index from baseSeed plus that index, places each creature on a square grid and logs its body
 * hash and a summary. The spawned list is the state both methods share.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

// CreatureDevHarness — point d'entrée de dev procédural des créatures.
//
// Usage : ajouter ce MonoBehaviour sur un GameObject vide, appuyer F8 pour
// spawn une grille de créatures procédurales (3x3 par défaut).

public class CreatureDevHarness : MonoBehaviour
{
    public int gridCount = 9;
    public float spacing = 2.5f;
    public ulong baseSeed = 1000UL;
    public int chassisCount = 3;
    public int archetypeCount = 8;

    List<GameObject> spawned = new List<GameObject>();

    void Update()
    {
        var kb = Keyboard.current;
        if (kb != null && kb[Key.F8].wasPressedThisFrame) SpawnGrid(gridCount);
    }

    public void SpawnGrid(int count)
    {
        ClearGrid();
        if (count <= 0) return;
        // The column count is the ceiling of the square root: 9 gives 3, and 10 gives 4, which
        // leaves the last row partial.
        int side = Mathf.CeilToInt(Mathf.Sqrt(count));
        var sw = new System.Diagnostics.Stopwatch();
        double totalMs = 0;
        for (int i = 0; i < count; i++)
        {
            var g = CreatureGenome.Roll(baseSeed + (ulong)i, chassisCount, archetypeCount);
            // Rows stack along Y, not Z; index 5 with side 3 sits at (2·spacing, 1·spacing).
            var p = new Vector3((i % side) * spacing, (i / side) * spacing, 0f);
            sw.Restart();
            var go = CreatureFactory.CreateCreature(g, p, transform, out var bhash);
            sw.Stop();
            double ms = sw.Elapsed.TotalMilliseconds;
            totalMs += ms;
            // A failed build still adds to totalMs but is not kept, so the summary can report
            // fewer than count.
            if (go == null)
            {
                Debug.LogError($"[CreatureDev] #{i} ÉCHEC — {g}");
                continue;
            }
            spawned.Add(go);
            Debug.Log($"[CreatureDev] #{i} hashBody={bhash:X16} gen={ms:F1} ms — {g}");
        }
        Debug.Log($"[CreatureDev] Grille : {spawned.Count}/{count} créatures en {totalMs:F0} ms (seeds {baseSeed:X}..{baseSeed + (ulong)(count - 1):X})");
    }

    public void ClearGrid()
    {
        // The null check skips entries already destroyed elsewhere.
        for (int i = 0; i < spawned.Count; i++)
            if (spawned[i] != null) Destroy(spawned[i]);
        spawned.Clear();
    }
}
