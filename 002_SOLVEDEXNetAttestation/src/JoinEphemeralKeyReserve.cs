using System;
using System.Threading.Tasks;

namespace SOLVEDEX.Net.Attestation
{
  /// <summary>
  /// Réserve d'une clef de jonction : la génération RSA-2048 coûte, elle est
  /// donc préparée hors du fil principal quand l'appelant le permet, puis
  /// remise une seule fois. Sans clef prête, Prendre en génère une sur place.
  /// </summary>
  public static class JoinEphemeralKeyReserve
  {
    private static readonly object Verrou = new object();
    private static JoinEphemeralKey prete;
    private static bool enPreparation;

    /// <summary>Vrai tant qu'une génération d'arrière-plan n'est pas terminée.</summary>
    public static bool EnPreparation
    {
      get
      {
        lock (Verrou)
        {
          return enPreparation;
        }
      }
    }

    /// <summary>Vrai si une clef préparée attend d'être prise.</summary>
    public static bool Prete
    {
      get
      {
        lock (Verrou)
        {
          return prete != null;
        }
      }
    }

    /// <summary>
    /// Lance une génération d'arrière-plan, sauf si une clef est déjà prête ou
    /// en préparation. Un échec laisse simplement la réserve vide.
    /// </summary>
    public static void Preparer()
    {
      lock (Verrou)
      {
        if (enPreparation || prete != null)
        {
          return;
        }

        enPreparation = true;
      }

      Task.Run(() =>
      {
        JoinEphemeralKey clef = null;
        try
        {
          clef = JoinEphemeralKey.Create();
        }
        catch (Exception)
        {
          // Prendre générera la clef sur place.
        }
        finally
        {
          lock (Verrou)
          {
            prete = clef;
            enPreparation = false;
          }
        }
      });
    }

    /// <summary>
    /// Remet la clef préparée (l'appelant en devient le seul bail) ou, à défaut,
    /// en génère une sur place; l'exception de génération remonte à l'appelant.
    /// </summary>
    public static JoinEphemeralKey Prendre()
    {
      lock (Verrou)
      {
        if (prete != null)
        {
          JoinEphemeralKey clef = prete;
          prete = null;
          return clef;
        }
      }

      return JoinEphemeralKey.Create();
    }

    /// <summary>
    /// Pour une reprise qui a besoin d'une clef neuve : vrai tant qu'il vaut
    /// mieux attendre. La première demande lance la préparation et le note dans
    /// demandeLancee; une fois celle-ci finie, prête ou non, on n'attend plus.
    /// </summary>
    public static bool ClefDeRetourEnAttente(ref bool demandeLancee)
    {
      lock (Verrou)
      {
        if (prete != null)
        {
          return false;
        }

        if (enPreparation)
        {
          return true;
        }

        if (demandeLancee)
        {
          return false;
        }
      }

      demandeLancee = true;
      Preparer();
      return true;
    }
  }
}
