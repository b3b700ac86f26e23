using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using TMPro;
using UnityEngine;
namespace SOLVEDEX.UI2
{
  /// <summary>
  /// Reconstruit les libellés TMP actifs d'un écran quand son état final est posé
  /// par <see cref="UI2Transitions"/>, ou sous un sous-arbre reflowé hors de cet
  /// événement.
  /// </summary>
  public static class UI2ReposDeTexte
  {
    public const string Tag = "UI2_REPOS_TEXTE";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly List<TMP_Text> Tampon = new List<TMP_Text>(64);
    static readonly Stopwatch Chrono = new Stopwatch();
    /// <summary>Libellés reconstruits depuis le dernier <see cref="ResetForTests"/>.</summary>
    public static int LibellesReposes { get; private set; }
    public static int ReposesDeclenchees { get; private set; }
    /// <summary>Reposes ignorées car déjà faites sur la même image.</summary>
    public static int ReposesDedoublonnees { get; private set; }
    static int derniereFrameExterieure = -1;
    public static bool JournalArme { get; set; }
    /// <summary>
    /// NaN until the first timed pass with the journal armed.
    /// </summary>
    public static double DerniereDureeMs { get; private set; } = double.NaN;
    public static string Journal { get; private set; }
    static readonly List<string> lignes = new List<string>(32);
    public static List<string> Journaux { get { return lignes; } }
    /// <summary>
    /// Guards against subscribing twice, which would rebuild every screen twice.
    /// </summary>
    static bool installe;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void Installer()
    {
      if (installe)
      {
        return;
      }
      installe = true;
      UI2Transitions.EtatFinalPose += QuandLEtatFinalEstPose;
    }
    public static void ResetForTests()
    {
      // Unsubscribes so the next Installer call can subscribe again without doubling the handler.
      UI2Transitions.EtatFinalPose -= QuandLEtatFinalEstPose;
      installe = false;
      LibellesReposes = 0;
      ReposesDeclenchees = 0;
      ReposesDedoublonnees = 0;
      derniereFrameExterieure = -1;
      DerniereDureeMs = double.NaN;
      Journal = string.Empty;
      lignes.Clear();
      JournalArme = false;
    }
    static void QuandLEtatFinalEstPose(UI2MenuBase ecran)
    {
      if (ecran == null)
      {
        return;
      }
      // Un Wrapper absent se rabat sur le menu même.
      Reposer(ecran.Wrapper != null ? ecran.Wrapper : ecran.transform, "ecran:" + ecran.ScreenName);
    }
    /// <summary>
    /// Une seule pose par image Unity pour les reflows extérieurs : un second
    /// appel sur la même image est compté et ignoré.
    /// </summary>
    public static int ReposerLeSousArbreExterieur(Transform racine, string origine)
    {
      if (racine == null)
      {
        return 0;
      }
      // Keyed on the frame number only, so a different root on the same frame is also skipped.
      if (derniereFrameExterieure == Time.frameCount)
      {
        ReposesDedoublonnees++;
        return 0;
      }
      derniereFrameExterieure = Time.frameCount;
      return Reposer(racine, origine);
    }
    /// <summary>
    /// Reconstruit chaque libellé actif sous <paramref name="racine"/>. Retourne le
    /// nombre de libellés reconstruits.
    ///
    /// Les exceptions ne traversent pas : l'erreur est journalisée avec le nom du
    /// libellé et le repos continue.
    /// </summary>
    public static int Reposer(Transform racine, string origine)
    {
      if (racine == null)
      {
        return 0;
      }
      // L'horloge ne court que lorsque le journal est armé.
      if (JournalArme)
      {
        Chrono.Reset();
        Chrono.Start();
      }
      Tampon.Clear();
      // false skips inactive objects; Tampon is reused to avoid allocating on each pass.
      racine.GetComponentsInChildren<TMP_Text>(false, Tampon);
      int repos = 0;
      float uv0wAvant = float.NaN;
      float uv0wApres = float.NaN;
      float lossyScaleY = float.NaN;
      for (int index = 0; index < Tampon.Count; index++)
      {
        TMP_Text texte = Tampon[index];
        // Disabled components are skipped and not counted.
        if (texte == null || !texte.isActiveAndEnabled)
        {
          continue;
        }
        try
        {
          // uv0.w du premier caractère visible, avant et après la reconstruction,
          // relevé pour le journal sur le premier libellé.
          if (JournalArme && repos == 0)
          {
            uv0wAvant = PremierUv0W(texte);
            lossyScaleY = texte.transform.lossyScale.y;
          }
          // Without a forced rebuild, labels would keep the mesh built before the final state was
          // set.
          texte.ForceMeshUpdate(false, false);
          if (JournalArme && repos == 0)
          {
            uv0wApres = PremierUv0W(texte);
          }
          repos++;
        }
        catch (Exception exception)
        {
          UnityEngine.Debug.LogError("[BBBUI2] UI2_REPOS_TEXTE_ECHEC origine=" + origine +
            " libelle=" + (texte != null ? texte.name : "(null)") +
            " type=" + exception.GetType().Name +
            " message=" + exception.Message +
            " consequence=les-autres-libelles-sont-quand-meme-reposes");
        }
      }
      // Cleared so the shared buffer holds no references after the pass.
      Tampon.Clear();
      ReposesDeclenchees++;
      LibellesReposes += repos;
      if (JournalArme)
      {
        Chrono.Stop();
        DerniereDureeMs = Chrono.Elapsed.TotalMilliseconds;
        Journal = "origine=" + origine + " libelles=" + repos.ToString(Inv) +
          " ms=" + DerniereDureeMs.ToString("F3", Inv) +
          " frame=" + Time.frameCount.ToString(Inv) +
          " lossyScaleY=" + lossyScaleY.ToString("R", Inv) +
          " uv0w avant=" + uv0wAvant.ToString("R", Inv) +
          " apres=" + uv0wApres.ToString("R", Inv);
        lignes.Add(Journal);
      }
      return repos;
    }
    static float PremierUv0W(TMP_Text t)
    {
      TMP_TextInfo ti = t != null ? t.textInfo : null;
      if (ti == null || ti.characterInfo == null)
      {
        return float.NaN;
      }
      // Bounded by both count and array length, since the array can be larger than the characters
      // in use.
      for (int i = 0; i < ti.characterCount && i < ti.characterInfo.Length; i++)
      {
        if (ti.characterInfo[i].isVisible)
        {
          return ti.characterInfo[i].vertex_BL.uv.w;
        }
      }
      return float.NaN;
    }
  }
}
