using System;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.Net.Attestation
{
  /// <summary>
  /// Nom affiché d'un siège, tel que le serveur l'accepte depuis le claim
  /// « name » du billet : NFC, sans blanc aux extrémités, sans caractère de
  /// contrôle. La longueur, elle, est bornée par le billet signé.
  /// </summary>
  public static class SeatDisplayName
  {
    public const string DispositionAcceptee = "accepted";
    public const string DispositionNormalisee = "normalized";
    public const string DispositionRefusee = "refused";

    /// <summary>
    /// Le claim arrive encore échappé JSON (le motif du billet ne laisse passer
    /// ni guillemet nu ni contrôle brut). Null quand rien d'affichable ne reste.
    /// </summary>
    public static string DepuisLeClaim(string claim, out string disposition)
    {
      string brut = Desechapper(claim);
      string nom = Normaliser(brut);
      if (nom == null)
      {
        disposition = DispositionRefusee;
        return null;
      }

      disposition = string.Equals(nom, brut, StringComparison.Ordinal)
        ? DispositionAcceptee
        : DispositionNormalisee;
      return nom;
    }

    /// <summary>Forme canonique d'un nom; null s'il est vide, contient un contrôle ou un substitut isolé.</summary>
    public static string Normaliser(string nom)
    {
      if (nom == null)
      {
        return null;
      }

      string texte;
      try
      {
        texte = nom.Normalize(NormalizationForm.FormC);
      }
      catch (ArgumentException)
      {
        // Un substitut isolé rend la chaîne invalide en Unicode.
        return null;
      }

      int debut = 0;
      int fin = texte.Length;
      while (debut < fin && EstUnBlanc(texte[debut])) debut++;
      while (fin > debut && EstUnBlanc(texte[fin - 1])) fin--;

      for (int index = debut; index < fin; index++)
      {
        if (char.IsControl(texte[index]))
        {
          return null;
        }
      }

      if (fin <= debut)
      {
        return null;
      }

      return debut == 0 && fin == nom.Length && string.Equals(texte, nom, StringComparison.Ordinal)
        ? nom
        : texte.Substring(debut, fin - debut);
    }

    public static bool EstNormalise(string nom)
    {
      return nom != null && string.Equals(Normaliser(nom), nom, StringComparison.Ordinal);
    }

    /// <summary>
    /// Le nom qu'un profil simulé aurait reçu signé : la même normalisation que
    /// celle appliquée au claim d'un vrai billet.
    /// </summary>
    public static string NomSigneDUnFauxProfil(string nomDuRoster)
    {
      return Normaliser(nomDuRoster);
    }

    private static bool EstUnBlanc(char caractere)
    {
      // U+001C..U+001F comptent comme blancs, comme côté billet.
      return char.IsWhiteSpace(caractere) || (caractere >= '\u001c' && caractere <= '\u001f');
    }

    /// <summary>Décode les échappements JSON; null si l'un d'eux est invalide.</summary>
    private static string Desechapper(string claim)
    {
      if (claim == null || claim.IndexOf('\\') < 0)
      {
        return claim;
      }

      StringBuilder texte = new StringBuilder(claim.Length);
      for (int index = 0; index < claim.Length; index++)
      {
        char caractere = claim[index];
        if (caractere != '\\')
        {
          texte.Append(caractere);
          continue;
        }

        if (++index >= claim.Length)
        {
          return null;
        }

        switch (claim[index])
        {
          case '"': texte.Append('"'); break;
          case '\\': texte.Append('\\'); break;
          case '/': texte.Append('/'); break;
          case 'b': texte.Append('\b'); break;
          case 'f': texte.Append('\f'); break;
          case 'n': texte.Append('\n'); break;
          case 'r': texte.Append('\r'); break;
          case 't': texte.Append('\t'); break;
          case 'u':
            int point;
            if (index + 4 >= claim.Length ||
                !int.TryParse(claim.Substring(index + 1, 4), NumberStyles.AllowHexSpecifier,
                  CultureInfo.InvariantCulture, out point))
            {
              return null;
            }

            texte.Append((char)point);
            index += 4;
            break;
          default:
            return null;
        }
      }

      return texte.ToString();
    }
  }
}
