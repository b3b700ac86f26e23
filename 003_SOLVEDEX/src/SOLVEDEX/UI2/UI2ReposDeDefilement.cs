using UnityEngine;
using UnityEngine.UI;
namespace SOLVEDEX.UI2
{
  /// <summary>
  /// Repos du défilement des écrans longs après reflow.
  ///
  /// Le repos est différé d'une frame après un signal du jeu, pas par un délai ;
  /// faute de signal, il part au bout d'un nombre d'images de repli. Le temps
  /// écoulé n'est jamais lu.
  /// </summary>
  public static class UI2ReposDeDefilement
  {
    /// <summary>Images que le repli doit passer immobile avant d'être pris pour stable.</summary>
    public const int FramesStablesRequises = 3;
    /// <summary>
    /// Images pendant lesquelles le repli attend un repos observable.
    /// </summary>
    public const int FramesDeRepliSansTransition = 90;
    /// <summary>
    /// L'événement de repos n'agit que lorsque l'écran résolu est connu et que
    /// c'est l'écran dont il répond.
    /// </summary>
    public static bool SignalMeConcerne(bool ecranResoluConnu, bool memeEcran)
    {
      return ecranResoluConnu && memeEcran;
    }
    /// <summary>
    /// Décide du prochain pas du repli. Un signal observé retarde le repos jusqu'à
    /// ce qu'une frame ait été rendue depuis sa réception ; faute de signal, le repos
    /// part au bout de <paramref name="repli"/> images. Ce sont des comptes d'images,
    /// jamais le temps écoulé.
    /// </summary>
    public static bool DoitReposer(
      bool arme,
      bool signalRecu,
      int framesDepuisSignal,
      int framesDepuisArmement,
      int repli)
    {
      if (!arme)
      {
        return false;
      }
      if (signalRecu)
      {
        // At least one frame must be rendered after the signal, so a signal received on this frame
        // does not settle yet.
        return framesDepuisSignal >= 1;
      }
      // With repli 90, settling happens on the 90th frame after arming when no signal ever
      // arrives.
      return framesDepuisArmement >= repli;
    }
    /// <summary>
    /// Quantifie une position au pixel.
    /// </summary>
    public static Vector2 Quantifier(Vector2 position)
    {
      // Rounds each axis to the nearest whole pixel; Mathf.Round sends .5 to the even value, so
      // 2.5 becomes 2.
      return new Vector2(Mathf.Round(position.x), Mathf.Round(position.y));
    }
  }
}
