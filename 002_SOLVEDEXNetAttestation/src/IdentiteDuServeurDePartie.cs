/*
 * Checks a TLS server certificate supplied as strict Base64 DER. The outer ASN.1 SEQUENCE length
 * must match the data exactly, and the bytes must contain both the host name derived from the
 * match id and two fixed validity-time encodings; all of this is found by byte search, not by
 * certificate parsing. An accepted certificate is kept as PEM text with a lowercase SHA-256 hex
 * fingerprint of its DER. The private key goes through the same framing check only and is
 * re-wrapped as PEM, after which its decoded bytes are cleared.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
  /// <summary>
  /// Identité TLS distincte de la clé d'attestation : une feuille X.509 et sa
  /// clé privée, vérifiées chacune telles que transportées par le lanceur.
  /// Les deux valeurs sont des octets DER transmis en Base64 strict.
  /// </summary>
  public sealed class IdentiteDuServeurDePartie
  {
    public const int MaximumBase64Length = 4096;
    public const string SuffixeDuNom = ".parties.solvedex.invalid";
    /// <summary>
    /// Matches names of the form mth-&lt;32 lowercase hex&gt;.parties.solvedex.invalid, with the
    /// suffix escaped so its dots are literal.
    /// </summary>
    private static readonly Regex NomPattern =
      new Regex("^mth-[0-9a-f]{32}" + System.Text.RegularExpressions.Regex.Escape(SuffixeDuNom) + "$",
        RegexOptions.CultureInvariant);
    // Bornes de validité attendues : UTCTime (23) et GeneralizedTime (24).
    private static readonly byte[] DebutDeValidite = Encodage(23, "000101000000Z");
    private static readonly byte[] FinDeValidite = Encodage(24, "20991231235959Z");

    /// <summary>
    /// The fingerprint is 64 lowercase hex characters computed over the exact DER bytes.
    /// </summary>
    private IdentiteDuServeurDePartie(string nom, byte[] der)
    {
      Nom = nom;
      CertificatPem = Pem("CERTIFICATE", der);
      using (SHA256 sha = SHA256.Create())
      {
        byte[] digest = sha.ComputeHash(der);
        StringBuilder hex = new StringBuilder(64);
        foreach (byte octet in digest)
        {
          hex.Append(octet.ToString("x2", CultureInfo.InvariantCulture));
        }

        EmpreinteSha256 = hex.ToString();
      }
    }

    public string Nom { get; }
    public string CertificatPem { get; }
    public string EmpreinteSha256 { get; }

    /// <summary>
    /// Replaces the "mth_" prefix with "mth-" and appends the suffix. Returns null when the length
    /// is not 36, the prefix is wrong, or the remainder is not 32 lowercase hex characters, which
    /// the regex recheck catches.
    /// </summary>
    public static string NomPourLaPartie(string hostedMatchId)
    {
      if (string.IsNullOrEmpty(hostedMatchId) || hostedMatchId.Length != 4 + 32 ||
          !hostedMatchId.StartsWith("mth_", StringComparison.Ordinal))
      {
        return null;
      }

      string nom = "mth-" + hostedMatchId.Substring(4) + SuffixeDuNom;
      return NomPattern.IsMatch(nom) ? nom : null;
    }

    /// <summary>
    /// Checks run as name, DER framing, name presence, then validity bytes, and each failure sets
    /// its own reason with identite left null.
    /// </summary>
    public static bool TryLire(
      string certificatBase64, string nom, out IdentiteDuServeurDePartie identite, out string raison)
    {
      identite = null;
      if (string.IsNullOrEmpty(nom) || !NomPattern.IsMatch(nom))
      {
        raison = "server-identity-name-invalid";
        return false;
      }

      byte[] der;
      if (!TryDecoderDer(certificatBase64, out der))
      {
        raison = "server-identity-certificate-invalid";
        return false;
      }

      // Le nom de cette partie doit figurer dans le certificat; celui d'une
      // autre partie est refusé.
      if (Chercher(der, Encoding.ASCII.GetBytes(nom)) < 0)
      {
        raison = "server-identity-name-mismatch";
        return false;
      }

      // Le profil impose la fenêtre de validité fixe attendue, sans dépendre
      // de l'horloge locale.
      if (Chercher(der, DebutDeValidite) < 0 || Chercher(der, FinDeValidite) < 0)
      {
        raison = "server-identity-profile-invalid";
        return false;
      }

      identite = new IdentiteDuServeurDePartie(nom, der);
      raison = null;
      return true;
    }

    /// <summary>Formate une PKCS#8 DER comme « BEGIN PRIVATE KEY »; null = invalide.</summary>
    public static string ClePriveePemDepuisBase64(string clePkcs8Base64)
    {
      byte[] der;
      if (!TryDecoderDer(clePkcs8Base64, out der))
      {
        return null;
      }

      try
      {
        return Pem("PRIVATE KEY", der);
      }
      finally
      {
        // The decoded key bytes are zeroed even if formatting throws; the returned PEM string
        // still holds the key.
        Array.Clear(der, 0, der.Length);
      }
    }

    /// <summary>Encode un DER en Base64; null donne null.</summary>
    public static string Base64DuDer(byte[] der)
    {
      return der == null ? null : Convert.ToBase64String(der);
    }

    public override string ToString()
    {
      // Aucune valeur DER dans les messages, jamais.
      return "identite-serveur-de-partie";
    }

    /// <summary>Longueur déclarée puis DER coïncident exactement; pas de Base64 souple.</summary>
    private static bool TryDecoderDer(string base64, out byte[] der)
    {
      der = null;
      if (string.IsNullOrEmpty(base64) || base64.Length > MaximumBase64Length)
      {
        return false;
      }

      byte[] candidate;
      try
      {
        candidate = Convert.FromBase64String(base64);
      }
      catch (FormatException)
      {
        return false;
      }

      // The round-trip comparison rejects whitespace, line breaks and any other non-canonical
      // Base64.
      if (!string.Equals(Convert.ToBase64String(candidate), base64, StringComparison.Ordinal))
      {
        return false;
      }

      // 0x30 is the DER SEQUENCE tag; fewer than 4 bytes cannot hold a header and content.
      if (candidate.Length < 4 || candidate[0] != 0x30)
      {
        return false;
      }

      // Longueur ASN.1 DER exacte : (forme courte) octet < 128; sinon 1 ou 2 octets.
      int contenu;
      int entete;
      byte declaree = candidate[1];
      if (declaree < 128)
      {
        contenu = declaree;
        entete = 2;
      }
      else
      {
        // In long form the low 7 bits give the count of length bytes; only 1 or 2 are allowed, so
        // the content is at most 65535 bytes. For example, 30 82 01 0A declares 266 bytes of
        // content with a 4-byte header, for 270 bytes in total.
        int nombreOctets = declaree & 0x7f;
        if (nombreOctets < 1 || nombreOctets > 2 || candidate.Length < 2 + nombreOctets)
        {
          return false;
        }

        contenu = 0;
        for (int index = 0; index < nombreOctets; index++)
        {
          contenu = (contenu << 8) | candidate[2 + index];
        }

        entete = 2 + nombreOctets;
      }

      // The declared size must equal the actual size, so both trailing data and truncation fail.
      if (entete + contenu != candidate.Length)
      {
        return false;
      }

      der = candidate;
      return true;
    }

    /// <summary>
    /// Splits the Base64 text into 64-character lines, each ending in "\n", between BEGIN and END
    /// lines.
    /// </summary>
    private static string Pem(string etiquette, byte[] der)
    {
      string texte = Convert.ToBase64String(der);
      StringBuilder pem = new StringBuilder(texte.Length + texte.Length / 64 + 64);
      pem.Append("-----BEGIN ").Append(etiquette).Append("-----\n");
      for (int offset = 0; offset < texte.Length; offset += 64)
      {
        pem.Append(texte, offset, Math.Min(64, texte.Length - offset)).Append('\n');
      }

      pem.Append("-----END ").Append(etiquette).Append("-----\n");
      return pem.ToString();
    }

    private static byte[] Encodage(byte tag, string texte)
    {
      byte[] ascii = Encoding.ASCII.GetBytes(texte);
      byte[] triplet = new byte[ascii.Length + 2];
      triplet[0] = tag;
      triplet[1] = (byte)ascii.Length;
      Buffer.BlockCopy(ascii, 0, triplet, 2, ascii.Length);
      return triplet;
    }

    /// <summary>
    /// Naive byte search that returns the first matching offset, or -1 when there is none.
    /// </summary>
    private static int Chercher(byte[] meule, byte[] aiguille)
    {
      for (int start = 0; start + aiguille.Length <= meule.Length; start++)
      {
        int matched = 0;
        while (matched < aiguille.Length && meule[start + matched] == aiguille[matched])
        {
          matched++;
        }

        if (matched == aiguille.Length)
        {
          return start;
        }
      }

      return -1;
    }
  }
}
