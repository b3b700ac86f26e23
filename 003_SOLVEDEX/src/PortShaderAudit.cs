/*
 * When the process is started with -shaderaudit, this spawns a persistent runner that photographs
 * every build scene whose name begins with "Level" and then quits the application. Boot scans the
 * arguments after the first scene loads and hands the output folder to the runner. That folder
 * defaults to ShaderAudit under SolvedexRacineDeDonnees.Racine. The runner's coroutine waits for
 * GameScene and hides its root objects and every Canvas. Then, for each level, it loads the level
 * additively, frames a camera on its renderers, captures a PNG named after the level and unloads
 * it before moving on.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Online;

/// <summary>
/// Mode audit de shaders, piloté par le lanceur via -shaderaudit [-shaderauditout chemin].
/// Amorce sans objet de scène (RuntimeInitializeOnLoadMethod).
/// </summary>
public static class PortShaderAudit
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        var lignes = SolvedexArgumentsDuProcessus.Lire();
        bool actif = false;
        string sortie = null;
        for (int i = 0; i < lignes.Length; i++)
        {
            if (string.Equals(lignes[i], "-shaderaudit", System.StringComparison.OrdinalIgnoreCase)) { actif = true; }
            // The output folder is the argument after -shaderauditout. If the flag is the last
            // argument it is ignored, and if the flag is repeated the last value wins.
            if (string.Equals(lignes[i], "-shaderauditout", System.StringComparison.OrdinalIgnoreCase) && i + 1 < lignes.Length) { sortie = lignes[i + 1]; }
        }
        if (!actif) { return; }
        if (string.IsNullOrEmpty(sortie)) { sortie = Path.Combine(SolvedexRacineDeDonnees.Racine, "ShaderAudit"); }
        var go = new GameObject("PortShaderAudit");
        // Keeps the runner alive across non-additive scene loads.
        Object.DontDestroyOnLoad(go);
        var runner = go.AddComponent<PortShaderAuditRunner>();
        runner.outputDir = sortie;
    }
}

public class PortShaderAuditRunner : MonoBehaviour
{
    public string outputDir;

    IEnumerator Start()
    {
        Directory.CreateDirectory(outputDir);
        Debug.Log("[ShaderAudit] démarrage, sortie : " + outputDir);

        // Attendre GameScene (45 s au plus).
        float t0 = 0f;
        // Unscaled time keeps the timeout counting even while timeScale is 0. After 45 s the audit
        // goes on whether or not GameScene has loaded.
        while (!SceneManager.GetSceneByName("GameScene").isLoaded && t0 < 45f)
        {
            t0 += Time.unscaledDeltaTime;
            yield return null;
        }
        // Laisser assembler caméra + système de rendu.
        yield return new WaitForSecondsRealtime(4f);

        var levels = new List<string>();
        for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
        {
            string name = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));
            if (name.StartsWith("Level")) { levels.Add(name); }
        }
        Debug.Log("[ShaderAudit] " + levels.Count + " niveaux à capturer");

        var gameScene = SceneManager.GetSceneByName("GameScene");
        if (gameScene.isLoaded)
        {
            // The game's own objects are hidden so they do not appear in the level captures.
            foreach (var root in gameScene.GetRootGameObjects()) { root.SetActive(false); }
        }
        // UI : on désactive les Canvas (overlays plein écran qui masquaient les captures).
        foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            canvas.gameObject.SetActive(false);
        }
        Time.timeScale = 1f;

        foreach (string level in levels)
        {
            var op = SceneManager.LoadSceneAsync(level, LoadSceneMode.Additive);
            // A null operation, as when the level cannot be loaded, skips the wait, and the
            // capture still happens.
            while (op != null && !op.isDone) { yield return null; }
            yield return new WaitForSecondsRealtime(1.5f);
            EnsureCamera(level);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(outputDir, level + ".png"));
            // This pause lets the end-of-frame screenshot be written before the level is unloaded.
            yield return new WaitForSecondsRealtime(0.5f);
            // Unloading matters for framing. EnsureCamera gathers renderers from every scene named
            // Level*, so a previous level left loaded would widen the bounds.
            var un = SceneManager.UnloadSceneAsync(level);
            while (un != null && !un.isDone) { yield return null; }
            Debug.Log("[ShaderAudit] capturé " + level);
        }
        Debug.Log("[ShaderAudit] terminé (" + levels.Count + " captures)");
        yield return new WaitForSecondsRealtime(1f);
        Application.Quit();
    }

    /// <summary>Caméra + lumière : ciblées sur l'emprise réelle des renderers du niveau.</summary>
    void EnsureCamera(string level)
    {
        var cam = Camera.main;
        if (cam == null)
        {
            var cameras = FindObjectsByType<Camera>(FindObjectsSortMode.None);
            if (cameras.Length > 0) { cam = cameras[0]; }
        }

        // Emprise des renderers du niveau (bornée à 60 m en magnitude pour exclure
        // les très grands objets).
        Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 10f);
        bool any = false;
        foreach (var r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            // Only renderers in Level* scenes count. Because Start unloads each level after its
            // capture, that means the current level.
            if (!r.gameObject.scene.name.StartsWith("Level")) { continue; }
            var b = r.bounds;
            if (b.extents.magnitude > 60f) { continue; }
            if (!any) { bounds = b; any = true; } else { bounds.Encapsulate(b); }
        }

        if (cam == null)
        {
            // A fallback camera is built only when no camera exists at all, and a directional
            // light is added only if the scene has none.
            cam = new GameObject("ShaderAuditCam").AddComponent<Camera>();
            cam.backgroundColor = new Color(0.2f, 0.2f, 0.25f);
            var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            if (lights.Length == 0)
            {
                var l = new GameObject("ShaderAuditLight");
                var light = l.AddComponent<Light>();
                light.type = LightType.Directional;
                l.transform.rotation = Quaternion.Euler(55f, 30f, 0f);
            }
        }

        // Vue inclinée à 68°, reculée selon la plus grande emprise horizontale,
        // centrée sur l'emprise du niveau.
        Vector3 center = any ? bounds.center : Vector3.zero;
        // Example: extents x 8 and z 15 give 15 × 1.9 = 28.5 m back. Extents x 5 and z 4 give 9.5,
        // which is clamped up to 22. With no renderers the distance is 28.
        float extentH = any ? Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) * 1.9f, 22f, 46f) : 28f;
        Vector3 dir = Quaternion.Euler(68f, 0f, 0f) * Vector3.forward;
        cam.transform.position = center - dir * extentH;
        cam.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        cam.farClipPlane = Mathf.Max(cam.farClipPlane, 400f);
    }
}
