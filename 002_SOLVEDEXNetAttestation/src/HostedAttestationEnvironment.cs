/*
 * Reads six launcher environment variables into a snapshot that is Inert when none is set, Armed
 * when all four attestation values are valid and the TLS pair is either absent or fully valid, and
 * Invalid with a reason code in every other case. Load takes a reader function;
 * CaptureCurrentProcess binds it to the process environment, and InitializeCurrentProcess
 * publishes the result under a lock as Current, which starts out Inert. An Armed snapshot holds
 * the secret as UTF-8 bytes, the join RSA public keys by key id, and optionally the server
 * certificate identity and private key PEM. The accessors refuse to hand these out unless the
 * snapshot is Armed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
  /// <summary>État de l'armement serveur issu des variables d'environnement.</summary>
  public enum HostedAttestationArmamentState
  {
    /// <summary>
    /// Neither an attestation variable nor a transport variable is set; this is also the value of
    /// Current before initialization.
    /// </summary>
    Inert,
    Armed,
    /// <summary>
    /// Partial or malformed configuration; FailureReason holds the code.
    /// </summary>
    Invalid
  }

  /// <summary>
  /// Lit le contrat borné du lanceur. Les valeurs lues ne sont jamais
  /// journalisées et une configuration partielle définit un état invalide.
  /// </summary>
  public sealed class HostedAttestationEnvironment
  {
    public const string HostedMatchIdName = "SOLVEDEX_HOSTED_MATCH_ID";
    public const string OnlineUrlName = "SOLVEDEX_ONLINE_URL";
    public const string AttestationSecretName = "SOLVEDEX_MATCH_ATTESTATION_SECRET";
    public const string JoinPublicKeysName = "SOLVEDEX_JOIN_PUBKEYS";
    public const string TlsCertificateName = "SOLVEDEX_MATCH_TLS_CERT";
    public const string TlsKeyName = "SOLVEDEX_MATCH_TLS_KEY";

    /// <summary>Empreinte SHA-256 de la clé de test refusée.</summary>
    public const string RefusedTestJoinKeySpkiSha256 =
      "c156dffbc0d04e71d800f35403fd4c1f8ff596b8d0bce625f46d4a97ae6bb24b";

    private const int MaximumEnvironmentValueLength = 4096;
    private static readonly Regex MatchIdPattern = new Regex("^mth_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A key id starts with a letter or digit, followed by up to 63 letters, digits, dots,
    /// underscores or hyphens, so it can never contain the ':' or ';' separators.
    /// </summary>
    private static readonly Regex KeyIdPattern = new Regex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly object CurrentGate = new object();
    private static HostedAttestationEnvironment current = CreateInert();
    private readonly Dictionary<string, RSAParameters> joinKeys;
    private readonly byte[] secretUtf8;
    private readonly string serverKeyPem;

    private HostedAttestationEnvironment(
      HostedAttestationArmamentState state,
      string failureReason,
      string hostedMatchId,
      Uri onlineEndpoint,
      byte[] secretUtf8,
      Dictionary<string, RSAParameters> joinKeys,
      IdentiteDuServeurDePartie serverIdentity = null,
      string serverKeyPem = null)
    {
      State = state;
      ServerIdentity = serverIdentity;
      this.serverKeyPem = serverKeyPem;
      FailureReason = failureReason;
      HostedMatchId = hostedMatchId;
      OnlineEndpoint = onlineEndpoint;
      this.secretUtf8 = secretUtf8;
      // Inert and Invalid snapshots get an empty ordinal dictionary, so TryGetJoinKey never
      // dereferences null.
      this.joinKeys = joinKeys ??
        new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
    }

    public HostedAttestationArmamentState State { get; }
    public bool IsArmed => State == HostedAttestationArmamentState.Armed;
    public string FailureReason { get; }
    public string HostedMatchId { get; }
    public Uri OnlineEndpoint { get; }
    public IdentiteDuServeurDePartie ServerIdentity { get; }

    /// <summary>Vrai uniquement si les deux composantes de sa propre identité TLS sont présentes.</summary>
    public bool HasServerTransportIdentity
    {
      get { return IsArmed && ServerIdentity != null && serverKeyPem != null; }
    }

    /// <summary>
    /// Donne la clé privée PEM destinée au pilote TLS.
    /// </summary>
    public string ServerKeyPemForDriverOnly()
    {
      if (!HasServerTransportIdentity)
      {
        throw new InvalidOperationException("server-transport-identity-absent");
      }

      return serverKeyPem;
    }

    /// <summary>Instantané courant de l'armement.</summary>
    public static HostedAttestationEnvironment Current
    {
      get
      {
        // The lock serializes reads with the reference swap in InitializeCurrentProcess, so a
        // reader gets either the old snapshot or the new one.
        lock (CurrentGate)
        {
          return current;
        }
      }
    }

    public static HostedAttestationEnvironment CaptureCurrentProcess()
    {
      return Load(System.Environment.GetEnvironmentVariable);
    }

    /// <summary>
    /// Capture l'environnement du processus et le publie comme instantané courant.
    /// </summary>
    public static HostedAttestationEnvironment InitializeCurrentProcess()
    {
      // The environment is read and validated outside the lock; only the publication is
      // serialized.
      HostedAttestationEnvironment captured = CaptureCurrentProcess();
      lock (CurrentGate)
      {
        current = captured;
        return current;
      }
    }

    public static HostedAttestationEnvironment Load(Func<string, string> readEnvironment)
    {
      if (readEnvironment == null)
      {
        throw new ArgumentNullException("readEnvironment");
      }

      try
      {
        string matchId = readEnvironment(HostedMatchIdName);
        string onlineUrl = readEnvironment(OnlineUrlName);
        string secret = readEnvironment(AttestationSecretName);
        string joinKeysValue = readEnvironment(JoinPublicKeysName);
        string tlsCertificate = readEnvironment(TlsCertificateName);
        string tlsKey = readEnvironment(TlsKeyName);

        // Empty strings count as absent. The check order decides the reason: only TLS values gives
        // hosted-environment-partial; four attestation values plus one TLS value gives
        // transport-identity-partial; three attestation values give hosted-environment-partial.
        int attestationPresent = CountPresent(matchId, onlineUrl, secret, joinKeysValue);
        int transportPresent = CountPresent(tlsCertificate, tlsKey);
        if (attestationPresent == 0)
        {
          return transportPresent == 0
            ? CreateInert()
            : CreateInvalid("hosted-environment-partial");
        }

        if (transportPresent == 1)
        {
          return CreateInvalid("transport-identity-partial");
        }

        if (attestationPresent != 4)
        {
          return CreateInvalid("hosted-environment-partial");
        }

        if (!IsBounded(matchId) || !MatchIdPattern.IsMatch(matchId))
        {
          return CreateInvalid("hosted-match-id-invalid");
        }

        Uri endpoint;
        if (!IsBounded(onlineUrl) || onlineUrl != onlineUrl.Trim() ||
            !Uri.TryCreate(onlineUrl, UriKind.Absolute, out endpoint) ||
            (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
              (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                !endpoint.IsLoopback)) ||
            string.IsNullOrEmpty(endpoint.Host) || !string.IsNullOrEmpty(endpoint.Query) ||
            !string.IsNullOrEmpty(endpoint.Fragment))
        {
          return CreateInvalid("online-url-invalid");
        }

        // The secret needs at least 32 UTF-16 chars and no NUL character.
        if (!IsBounded(secret) || secret.Length < 32 || secret.IndexOf('\0') >= 0)
        {
          return CreateInvalid("attestation-secret-invalid");
        }

        Dictionary<string, RSAParameters> keys;
        bool refusedTestKey;
        if (!TryParseJoinKeys(joinKeysValue, out keys, out refusedTestKey))
        {
          return CreateInvalid("join-public-keys-invalid");
        }

        // This is reached only after the whole key list has parsed, so a malformed list containing
        // the test key reports join-public-keys-invalid instead.
        if (refusedTestKey)
        {
          return CreateInvalid("join-public-key-test-refused");
        }

        IdentiteDuServeurDePartie identity = null;
        string serverKeyPem = null;
        if (transportPresent == 2)
        {
          string reason;
          // The certificate must carry the host name derived from this match id. The ?? fallback
          // turns a failed derivation into TryLire's name-invalid reason.
          if (!IdentiteDuServeurDePartie.TryLire(tlsCertificate,
            IdentiteDuServeurDePartie.NomPourLaPartie(matchId) ?? string.Empty, out identity, out reason))
          {
            return CreateInvalid("transport-" + reason);
          }

          serverKeyPem = IdentiteDuServeurDePartie.ClePriveePemDepuisBase64(tlsKey);
          if (serverKeyPem == null)
          {
            return CreateInvalid("transport-identity-key-invalid");
          }
        }

        // The strict encoder throws on an unpaired surrogate; the catch below turns that into
        // hosted-environment-unreadable.
        UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
        return new HostedAttestationEnvironment(
          HostedAttestationArmamentState.Armed,
          null,
          matchId,
          endpoint,
          strictUtf8.GetBytes(secret),
          keys,
          identity,
          serverKeyPem);
      }
      catch (Exception)
      {
        // Les variables contrôlées par le lanceur ne sont jamais écrites au journal.
        return CreateInvalid("hosted-environment-unreadable");
      }
    }

    /// <summary>
    /// Returns false whenever the snapshot is not Armed, so an Invalid snapshot yields no keys. Key
    /// ids are matched ordinally and are case-sensitive.
    /// </summary>
    public bool TryGetJoinKey(string keyId, out RSAParameters parameters)
    {
      parameters = default(RSAParameters);
      if (!IsArmed || string.IsNullOrEmpty(keyId))
      {
        return false;
      }

      return joinKeys.TryGetValue(keyId, out parameters);
    }

    /// <summary>Copie du secret UTF-8 que l'appelant efface après usage.</summary>
    public byte[] CopyAttestationSecretUtf8()
    {
      if (!IsArmed || secretUtf8 == null)
      {
        throw new InvalidOperationException("attestation-not-armed");
      }

      // Returns a clone, so clearing the caller's copy leaves the stored secret intact.
      return (byte[])secretUtf8.Clone();
    }

    /// <summary>
    /// Expects one or two entries "keyId:base64Spki" joined by ';', with no surrounding whitespace
    /// and exactly one colon per entry. A repeated key id fails. On failure the partly filled
    /// dictionary is still returned through out, but Load discards it.
    /// </summary>
    private static bool TryParseJoinKeys(
      string raw,
      out Dictionary<string, RSAParameters> keys,
      out bool containsRefusedTestKey)
    {
      keys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal);
      containsRefusedTestKey = false;
      if (!IsBounded(raw) || raw != raw.Trim())
      {
        return false;
      }

      string[] entries = raw.Split(';');
      if (entries.Length < 1 || entries.Length > 2)
      {
        return false;
      }

      for (int index = 0; index < entries.Length; index += 1)
      {
        string entry = entries[index];
        int separator = entry.IndexOf(':');
        if (separator <= 0 || separator != entry.LastIndexOf(':'))
        {
          return false;
        }

        string keyId = entry.Substring(0, separator);
        string spkiBase64 = entry.Substring(separator + 1);
        if (!KeyIdPattern.IsMatch(keyId) || spkiBase64.Length == 0 || keys.ContainsKey(keyId))
        {
          return false;
        }

        byte[] spki;
        try
        {
          spki = Convert.FromBase64String(spkiBase64);
        }
        catch (FormatException)
        {
          return false;
        }

        RSAParameters decoded;
        // Re-encoding must reproduce the input exactly, which rejects whitespace, missing padding
        // and any other non-canonical Base64. The RSA key decode must also succeed.
        if (Convert.ToBase64String(spki) != spkiBase64 ||
            !RsaSubjectPublicKeyInfo.TryDecodeCanonical(spki, out decoded))
        {
          return false;
        }

        // The test key is only flagged here, so parsing continues and Load reports the dedicated
        // refusal code.
        if (IsRefusedTestJoinKey(spki))
        {
          containsRefusedTestKey = true;
        }

        keys.Add(keyId, decoded);
      }

      return true;
    }

    /// <summary>
    /// Hashes the canonical SPKI bytes with SHA-256 and compares the lowercase hex digest ordinally
    /// with the refused fingerprint.
    /// </summary>
    private static bool IsRefusedTestJoinKey(byte[] canonicalSpki)
    {
      byte[] digest;
      using (SHA256 sha256 = SHA256.Create())
      {
        digest = sha256.ComputeHash(canonicalSpki);
      }

      StringBuilder text = new StringBuilder(digest.Length * 2);
      for (int index = 0; index < digest.Length; index += 1)
      {
        text.Append(digest[index].ToString("x2", CultureInfo.InvariantCulture));
      }

      return string.Equals(
        text.ToString(),
        RefusedTestJoinKeySpkiSha256,
        StringComparison.Ordinal);
    }

    private static bool IsBounded(string value)
    {
      return !string.IsNullOrEmpty(value) && value.Length <= MaximumEnvironmentValueLength;
    }

    /// <summary>
    /// Counts the values that are neither null nor empty.
    /// </summary>
    private static int CountPresent(params string[] values)
    {
      int count = 0;
      for (int index = 0; index < values.Length; index += 1)
      {
        if (!string.IsNullOrEmpty(values[index]))
        {
          count += 1;
        }
      }

      return count;
    }

    private static HostedAttestationEnvironment CreateInert()
    {
      return new HostedAttestationEnvironment(
        HostedAttestationArmamentState.Inert,
        null,
        null,
        null,
        null,
        null,
        null,
        null);
    }

    private static HostedAttestationEnvironment CreateInvalid(string reason)
    {
      return new HostedAttestationEnvironment(
        HostedAttestationArmamentState.Invalid,
        reason,
        null,
        null,
        null,
        null,
        null,
        null);
    }
  }
}
