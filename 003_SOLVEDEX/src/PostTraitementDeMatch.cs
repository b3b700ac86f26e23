using System;
using UnityEngine;
using Device = UnityEngine.Device.Application;

/// <summary>
/// Switches camera screen effects when a match starts or ends. Dedicated servers skip it.
/// </summary>
public static class PostTraitementDeMatch
{
    public static void EntrerEnMatch() => Poser(false);
    public static void SortirDuMatch() => Poser(true);

    static void Poser(bool menu)
    {
        if (NetMode.IsServer) return;
        Poser(
            Camera3D.InstanceExists && Camera3D.Instance.isActiveAndEnabled
                ? Camera3D.Instance
                : UnityEngine.Object.FindFirstObjectByType<Camera3D>(),
            menu, Device.isMobilePlatform);
    }

    // La plateforme est injectée pour borner le chemin sous test sans changer
    // l'appareil sur lequel la suite de bureau s'exécute.
    public static void Poser(Camera3D camera, bool menu) => Poser(camera, menu, Device.isMobilePlatform);

    public static void Poser(Camera3D camera, bool menu, bool telephone)
    {
        if (camera == null) return;
        camera.SetMenuPostProcessing(menu);
        // On mobile, bloom is turned off on entering a match; leaving a match does not turn it
        // back on here.
        if (!menu && telephone) UrpScreenFxRuntime.SetEffectsBloomEnabled(false);
    }
}
