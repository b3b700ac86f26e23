using System.Collections.Generic;
using System.Diagnostics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SOLVEDEX.UI2
{
  /// <summary>
  /// Rend les lettres que les polices du jeu n'ont pas à la place d'un carré
  /// vide. À la première lettre manquante signalée par TMP, des polices prises
  /// dans les noms de familles du système sont greffées en dernier recours à la
  /// chaîne de repli de TMP : les polices du jeu gardent donc la main chaque fois
  /// qu'elles connaissent le caractère. Les textes déjà posés sans leur lettre
  /// sont redessinés avant le rendu suivant.
  /// </summary>
  public static class UI2ReplisDePolicesSysteme
  {
    /// <summary>
    /// Familles installées, dans l'ordre de consultation.
    /// </summary>
    public static readonly string[] Familles =
    {
      "Segoe UI",
      "Microsoft YaHei",
      "Yu Gothic",
      "Malgun Gothic",
      "Nirmala UI",
      "Leelawadee UI",
      "Roboto",
      "Noto Sans CJK JP",
      "Noto Sans CJK SC",
      "Noto Sans CJK KR",
      "Noto Sans Thai",
      "Noto Sans Devanagari",
      "PingFang SC",
      "Hiragino Sans",
      "Apple SD Gothic Neo",
      "Helvetica Neue",
    };
    public const string Tag = "UI2_POLICES_SYSTEME";
    /// <summary>
    /// Set before the fonts are built, so an install that finds no TMP settings is not retried on
    /// the next missing letter.
    /// </summary>
    static bool installes;
    // L'abonnement `Application.quitting` qui retire les polices est posé au
    // démarrage du jeu et non à la première installation.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Armer()
    {
      // Removing before adding keeps exactly one subscription if this runs more than once.
      TMP_Text.OnMissingCharacter -= SurLettreManquante;
      TMP_Text.OnMissingCharacter += SurLettreManquante;
      Application.quitting -= Retirer;
      Application.quitting += Retirer;
    }
    static readonly List<TMP_FontAsset> ajoutes = new List<TMP_FontAsset>();
    static readonly HashSet<TMP_Text> aRedessiner = new HashSet<TMP_Text>();
    static bool redessinArme;
    /// <summary>Polices de repli installées à ce jour.</summary>
    public static bool Installes { get { return installes; } }
    /// <summary>Polices greffées à la chaîne de repli de TMP.</summary>
    public static int PolicesAjoutees { get { return ajoutes.Count; } }
    static void SurLettreManquante(int unicode, int indice, string texte, TMP_FontAsset police, TMP_Text composant)
    {
      // Only the first missing letter installs; afterwards TMP resolves letters through the
      // grafted fallbacks itself.
      if (installes)
      {
        return;
      }
      Installer();
      if (composant != null)
      {
        // The label that reported the gap was already laid out without its letter, so it is queued
        // to be redrawn.
        aRedessiner.Add(composant);
        if (!redessinArme)
        {
          redessinArme = true;
          Application.onBeforeRender += Redessiner;
        }
      }
    }
    /// <summary>
    /// Greffe les polices de repli du système à la chaîne de repli de TMP : à la
    /// première lettre manquante rencontrée. Idempotent.
    /// </summary>
    public static void Installer()
    {
      if (installes)
      {
        return;
      }
      installes = true;
      List<TMP_FontAsset> fallback = TMP_Settings.fallbackFontAssets;
      if (fallback == null)
      {
        UnityEngine.Debug.LogWarning("[BBBUI2] UI2_POLICES_SYSTEME installees=0 cause=reglages-tmp-absents");
        return;
      }
      Stopwatch chrono = Stopwatch.StartNew();
      for (int i = 0; i < Familles.Length; i++)
      {
        TMP_FontAsset police = null;
        try
        {
          // Bold is tried first, then Regular; a family that is not installed or throws is
          // skipped.
          police = TMP_FontAsset.CreateFontAsset(Familles[i], "Bold", 90) ??
                   TMP_FontAsset.CreateFontAsset(Familles[i], "Regular", 90);
        }
        catch (System.Exception)
        {
          police = null;
        }
        if (police == null)
        {
          continue;
        }
        BornerLesMetriques(police);
        police.name = "Repli systeme " + Familles[i];
        // DontSave keeps these runtime assets from being written with a scene or asset.
        police.hideFlags = HideFlags.DontSave;
        // Appended at the end so the game's own fallbacks are still consulted first.
        fallback.Add(police);
        ajoutes.Add(police);
      }
      UnityEngine.Debug.Log("[BBBUI2] " + Tag + " installees=" + ajoutes.Count +
        " ms=" + chrono.ElapsedMilliseconds + " consequence=lettres-hors-polices-du-jeu-dessinees");
    }
    /// <summary>
    /// Borne les lignes d'ascendante et de descendante d'un repli à
    /// <see cref="AscendanteMax"/> et <see cref="DescendanteMax"/> de sa taille de
    /// point ; la hauteur de ligne ne dépasse pas l'écart qui en résulte.
    /// </summary>
    public static void BornerLesMetriques(TMP_FontAsset police)
    {
      if (police == null)
      {
        return;
      }
      UnityEngine.TextCore.FaceInfo face = police.faceInfo;
      float difForme = face.pointSize;
      if (difForme <= 0f)
      {
        return;
      }
      // With pointSize 90, the ascent is capped at 85.5 and the descent at -27, so line height is
      // at most 112.5.
      face.ascentLine = Mathf.Min(face.ascentLine, difForme * AscendanteMax);
      face.descentLine = Mathf.Max(face.descentLine, -difForme * DescendanteMax);
      face.lineHeight = Mathf.Min(face.lineHeight, face.ascentLine - face.descentLine);
      police.faceInfo = face;
    }
    public const float AscendanteMax = 0.95f;
    public const float DescendanteMax = 0.30f;
    /// <summary>
    /// Redessine, avant le rendu, les textes déjà posés quand l'installation des
    /// polices a eu lieu sans leurs lettres.
    /// </summary>
    static void Redessiner()
    {
      // Unsubscribes first so the redraw runs once per armed batch.
      Application.onBeforeRender -= Redessiner;
      redessinArme = false;
      foreach (TMP_Text texte in aRedessiner)
      {
        if (texte != null)
        {
          texte.SetAllDirty();
        }
      }
      aRedessiner.Clear();
    }
    /// <summary>
    /// Retire les polices greffées des réglages de TMP et les détruit : appelé
    /// quand l'application quitte.
    /// </summary>
    public static void Retirer()
    {
      List<TMP_FontAsset> fallback = TMP_Settings.fallbackFontAssets;
      for (int i = 0; i < ajoutes.Count; i++)
      {
        if (fallback != null)
        {
          fallback.Remove(ajoutes[i]);
        }
        if (ajoutes[i] != null)
        {
          // Object.Destroy is used here, so this cleanup relies on running while the application
          // is still playing.
          Object.Destroy(ajoutes[i]);
        }
      }
      ajoutes.Clear();
      aRedessiner.Clear();
      // Reset so the fonts can be grafted again within the same process.
      installes = false;
    }
  }
}
