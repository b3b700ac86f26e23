using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
/// <summary>
/// Voile de boot : un aplat noir en overlay, au-dessus de tout, pendant que la salle se construit,
/// puis levé en fondu et retiré.
/// </summary>
public static class UI2VoileDeBoot
{
    public const string Tag = "UI2_VOILE_DE_BOOT";
    public const string NomDuPorteur = "UI2VoileDeBoot";

    /// <summary>
    /// A high sorting order keeps this overlay canvas above other overlay canvases with lower
    /// orders.
    /// </summary>
    public const int OrdreDeTri = 32_000;

    public static Color NoirDuBoot { get { return Color.black; } }

    private static GameObject porteur;
    private static CanvasGroup groupe;
    private static Image aplat;

    public static GameObject Porteur { get { return porteur; } }

    public static bool EstPose { get { return porteur != null && groupe != null; } }

    /// <summary>
    /// Opacité du voile lui-même, 0 quand il n'est pas posé.
    /// </summary>
    public static float Alpha { get { return groupe != null ? groupe.alpha : 0f; } }

    /// <summary>Couleur de l'aplat : le noir du boot, pleinement opaque.</summary>
    public static Color CouleurDuVoile
    {
        get
        {
            Color couleur = NoirDuBoot;
            // Alpha is forced to 1 so the curtain stays fully opaque even if the base colour
            // changes; fading goes through the CanvasGroup instead.
            couleur.a = 1f;
            return couleur;
        }
    }

    /// <summary>
    /// Durée du fondu de levée, en secondes réelles.
    /// </summary>
    public static float DureeDeLaLevee = DureeDeFonduDeBoot;

    public const float DureeDeFonduDeBoot = 0.4f;

    /// <summary>Courbe de la levée : douce à l'entrée comme à la sortie.</summary>
    public const Ease EaseDeLaLevee = Ease.InOutSine;

    /// <summary>
    /// Lève le voile en fondu sur le temps réel, puis retire son porteur.
    /// </summary>
    public static IEnumerator Lever()
    {
        if (!EstPose) yield break;
        float duree = DureeDeLaLevee;
        float ecoule = 0f;
        while (ecoule < duree)
        {
            PoserLAlpha(AlphaAuTemps(ecoule, duree));
            yield return null;
            // Unscaled time keeps the fade running when the time scale is 0. Time is added after
            // the yield, so the first frame always shows full opacity.
            ecoule += Time.unscaledDeltaTime;
        }
        // Forces exactly 0 at the end, since the loop stops before reaching the full duration.
        PoserLAlpha(0f);
        Debug.Log("[BBBUI2] " + Tag + " etat=leve duree=" + duree.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        Retirer();
    }

    /// <summary>
    /// Alpha du voile selon le temps écoulé : 1 au départ, 0 à la fin de la durée.
    /// </summary>
    public static float AlphaAuTemps(float ecoule, float duree)
    {
        // A zero, negative or NaN duration means the curtain is shown as already lifted.
        if (float.IsNaN(ecoule) || float.IsNaN(duree) || duree <= 0f) return 0f;
        float t = Mathf.Clamp01(ecoule / duree);
        // The eased value is clamped so an ease that overshoots cannot push alpha outside 0 to 1.
        return 1f - Mathf.Clamp01(DOVirtual.EasedValue(0f, 1f, t, EaseDeLaLevee));
    }

    /// <summary>
    /// Le porteur, posé s'il n'y est pas ; s'il y est déjà, son opacité revient à 1.
    /// </summary>
    public static GameObject Poser()
    {
        if (EstPose)
        {
            groupe.alpha = 1f;
            return porteur;
        }

        porteur = new GameObject(NomDuPorteur, typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
        // Kept across scene loads so the curtain survives the scene build it covers; this is
        // skipped outside play mode, where it is not allowed.
        if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(porteur);

        Canvas canvas = porteur.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = OrdreDeTri;

        groupe = porteur.GetComponent<CanvasGroup>();
        groupe.alpha = 1f;
        // The curtain never blocks input, even while it is opaque.
        groupe.blocksRaycasts = false;
        groupe.interactable = false;

        RectTransform racine = porteur.GetComponent<RectTransform>();
        aplat = UI2Build.CreateImage("Aplat", racine, CouleurDuVoile, null);
        UI2Build.Stretch(aplat.rectTransform);
        aplat.raycastTarget = false;

        Debug.Log("[BBBUI2] " + Tag + " etat=pose ordre=" + OrdreDeTri + " couleur=" + CouleurDuVoile);
        return porteur;
    }

    /// <summary>
    /// Opacité posée à la main, bornée entre 0 et 1.
    /// </summary>
    public static void PoserLAlpha(float alpha)
    {
        if (groupe == null) return;
        groupe.alpha = Mathf.Clamp01(alpha);
    }

    /// <summary>
    /// Retire le porteur : détruit en jeu, immédiatement hors jeu.
    /// </summary>
    public static void Retirer()
    {
        if (porteur != null)
        {
            // Destroy is deferred until the end of the frame, so references are cleared at once
            // rather than waiting for the object to go.
            if (Application.isPlaying) UnityEngine.Object.Destroy(porteur);
            else UnityEngine.Object.DestroyImmediate(porteur);
        }
        porteur = null;
        groupe = null;
        aplat = null;
    }

    public static void ResetForTests()
    {
        Retirer();
        // Le réglage de goût garde sa valeur d'usine entre les tests : le banc qui l'épuise n'a
        // pas à surprendre celui qui suit avec une durée volée.
        DureeDeLaLevee = DureeDeFonduDeBoot;
    }
}
}
