/*
 * Validates a custom-match seat appearance request, serializes its signed fields to fixed-order
 * compact JSON in strict UTF-8, computes an HMAC-SHA256 over those bytes, and wraps the fields and
 * signature into a request body. Valider is the single gate: SerializeCanonical turns its refusal
 * code into an ArgumentException, while TryCreateBody returns the code. The signed bytes and the
 * body share the same seat-array writer, so seats are written identically in both. The body,
 * however, omits domain and puts requested_at before seats, so a receiver must rebuild the
 * canonical bytes rather than hash the body. Timestamps in both come from
 * MatchResultCanonicalizer.FormatOccurredAt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
  /// <summary>Un siège; les sièges sont validés en ordre numérique strictement croissant.</summary>
  public struct CustomSeatAppearanceSeat
  {
    /// <summary>
    /// Valider accepts a seat number only in 0..5 and only if it is strictly greater than the seat
    /// before it in the list.
    /// </summary>
    public int Seat;
    public string AccountId;
    public string CreatureId;

    public CustomSeatAppearanceSeat(int seat, string accountId, string creatureId)
    {
      Seat = seat;
      AccountId = accountId;
      CreatureId = creatureId;
    }
  }

  /// <summary>
  /// Construit le corps signé HMAC-SHA256 v2. La signature porte domain,
  /// match_id, launch, seats et requested_at.
  /// </summary>
  public static class CustomSeatAppearanceRequestCanonicalizer
  {
    public const string Domain = "solvedex.custom-seat-appearance.v1";
    public const string AttestationVersion = "hmac-sha256-v2";
    public const string RoutePath = "/server/custom-match-appearances";
    public const int MaximumLaunch = 10000;
    public const int MaximumSeats = 6;
    public const int MaximumCreatureIdBytes = 256;
    public const int MaximumBodyBytes = 4096;

    /// <summary>
    /// The encoder writes no byte-order mark, and because throwOnInvalidBytes is true, GetBytes
    /// throws on an unpaired surrogate instead of substituting a replacement character.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    private static readonly Regex MatchIdPattern = new Regex("^mth_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    private static readonly Regex AccountIdPattern = new Regex("^solvedex_[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null when the request is acceptable, otherwise the code of the first failed check,
    /// in this order: match id, launch, seat count, then each seat in list order. For example,
    /// seats 0, 2, 1 fail at the third entry with seats-order-invalid because 1 &lt;= 2, and an
    /// empty list gives seats-count-invalid.
    /// </summary>
    public static string Valider(string matchId, int launch, IList<CustomSeatAppearanceSeat> seats)
    {
      if (matchId == null || !MatchIdPattern.IsMatch(matchId))
      {
        return "custom-seat-appearance-match-id-invalid";
      }

      if (launch < 1 || launch > MaximumLaunch)
      {
        return "custom-seat-appearance-launch-invalid";
      }

      if (seats == null || seats.Count < 1 || seats.Count > MaximumSeats)
      {
        return "custom-seat-appearance-seats-count-invalid";
      }

      // An ordinal set makes a second seat with the same account id fail with account-duplicate.
      HashSet<string> comptes = new HashSet<string>(StringComparer.Ordinal);
      // Starting at -1 lets seat 0 pass the first strictly-increasing check.
      int previous = -1;
      for (int index = 0; index < seats.Count; index += 1)
      {
        CustomSeatAppearanceSeat item = seats[index];
        if (item.Seat < 0 || item.Seat >= MaximumSeats || item.Seat <= previous)
        {
          return "custom-seat-appearance-seats-order-invalid";
        }

        previous = item.Seat;
        if (item.AccountId == null || !AccountIdPattern.IsMatch(item.AccountId))
        {
          return "custom-seat-appearance-account-invalid";
        }

        if (!comptes.Add(item.AccountId))
        {
          return "custom-seat-appearance-account-duplicate";
        }

        if (!IsCreatureIdValid(item.CreatureId))
        {
          return "custom-seat-appearance-creature-invalid";
        }
      }

      return null;
    }

    public static bool IsAccountIdValid(string accountId)
    {
      return accountId != null && AccountIdPattern.IsMatch(accountId);
    }

    public static bool IsCreatureIdValid(string creatureId)
    {
      // Length counts UTF-16 chars, but the loop below admits only printable ASCII, so for any
      // accepted id this equals its UTF-8 byte count.
      if (string.IsNullOrEmpty(creatureId) || creatureId.Length > MaximumCreatureIdBytes)
      {
        return false;
      }

      for (int index = 0; index < creatureId.Length; index += 1)
      {
        char value = creatureId[index];
        // Only 0x20..0x7E is allowed, which excludes control characters and all non-ASCII text;
        // this is why EcrireEchappe only needs to escape quote and backslash.
        if (value < 32 || value > 126)
        {
          return false;
        }
      }

      // Un identifiant déjà qualifié (préfixe chr_) est refusé.
      return !creatureId.StartsWith("chr_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Field order is domain, match_id, launch, seats, requested_at, with no whitespace. Any change
    /// to order, spacing or escaping changes every signature computed from these bytes. Throws
    /// ArgumentException carrying the Valider code when the input is refused.
    /// </summary>
    public static byte[] SerializeCanonical(
      string matchId,
      int launch,
      IList<CustomSeatAppearanceSeat> seats,
      DateTimeOffset requestedAt)
    {
      string refus = Valider(matchId, launch, seats);
      if (refus != null)
      {
        throw new ArgumentException(refus);
      }

      StringBuilder json = new StringBuilder(160 + seats.Count * 96);
      // Match id and account ids are appended unescaped because their regexes admit only lowercase
      // hex and fixed prefixes.
      json.Append("{\"domain\":\"").Append(Domain).Append("\",\"match_id\":\"").Append(matchId);
      json.Append("\",\"launch\":")
        .Append(launch.ToString(CultureInfo.InvariantCulture));
      json.Append(",\"seats\":");
      EcrireLesSieges(json, seats);
      json.Append(",\"requested_at\":\"")
        .Append(MatchResultCanonicalizer.FormatOccurredAt(requestedAt))
        .Append("\"}");
      return StrictUtf8.GetBytes(json.ToString());
    }

    private static void EcrireLesSieges(
      StringBuilder json,
      IList<CustomSeatAppearanceSeat> seats)
    {
      json.Append('[');
      for (int index = 0; index < seats.Count; index += 1)
      {
        CustomSeatAppearanceSeat item = seats[index];
        if (index > 0)
        {
          json.Append(',');
        }

        json.Append("{\"seat\":")
          .Append(item.Seat.ToString(CultureInfo.InvariantCulture));
        json.Append(",\"account_id\":\"").Append(item.AccountId);
        json.Append("\",\"creature_id\":\"");
        EcrireEchappe(json, item.CreatureId);
        json.Append("\"}");
      }

      json.Append(']');
    }

    /// <summary>
    /// Prefixes each quote and backslash with a backslash, so a"b becomes a\"b. Other characters
    /// are copied as they are.
    /// </summary>
    private static void EcrireEchappe(StringBuilder json, string valeur)
    {
      for (int index = 0; index < valeur.Length; index += 1)
      {
        char c = valeur[index];
        if (c == '"' || c == '\\')
        {
          json.Append('\\');
        }

        json.Append(c);
      }
    }

    /// <summary>
    /// Throws on an empty secret or on a Valider refusal; otherwise returns the 32-byte MAC as 64
    /// lowercase hex characters.
    /// </summary>
    public static string Sign(
      byte[] secretUtf8,
      string matchId,
      int launch,
      IList<CustomSeatAppearanceSeat> seats,
      DateTimeOffset requestedAt)
    {
      if (secretUtf8 == null || secretUtf8.Length == 0)
      {
        throw new ArgumentException("attestation-secret-empty", "secretUtf8");
      }

      byte[] canonical = SerializeCanonical(matchId, launch, seats, requestedAt);
      byte[] mac;
      using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
      {
        mac = hmac.ComputeHash(canonical);
      }

      string result = LowercaseHex(mac);
      // Zeroes the raw MAC buffer after conversion; the returned hex string still carries the
      // value.
      Array.Clear(mac, 0, mac.Length);
      return result;
    }

    /// <summary>
    /// Catches every exception inside the try, so a failure comes back as false with body null. An
    /// empty secret, for example, yields request-invalid:ArgumentException.
    /// </summary>
    public static bool TryCreateBody(
      byte[] secretUtf8,
      string matchId,
      int launch,
      IList<CustomSeatAppearanceSeat> seats,
      DateTimeOffset requestedAt,
      out byte[] body,
      out string refus)
    {
      body = null;
      refus = null;
      try
      {
        // Running validation here first returns the specific refusal code instead of the generic
        // wrapped exception name that Sign's throw would produce.
        refus = Valider(matchId, launch, seats);
        if (refus != null)
        {
          return false;
        }

        string signature = Sign(secretUtf8, matchId, launch, seats, requestedAt);
        StringBuilder json = new StringBuilder(
          MaximumCreatureIdBytes + seats.Count * 96);
        // Body field order is match_id, launch, requested_at, seats, attestation, which differs
        // from the signed canonical order.
        json.Append("{\"match_id\":\"").Append(matchId);
        json.Append("\",\"launch\":")
          .Append(launch.ToString(CultureInfo.InvariantCulture));
        json.Append(",\"requested_at\":\"")
          .Append(MatchResultCanonicalizer.FormatOccurredAt(requestedAt));
        json.Append("\",\"seats\":");
        EcrireLesSieges(json, seats);
        json.Append(",\"attestation\":{\"version\":\"")
          .Append(AttestationVersion)
          .Append("\",\"signature\":\"").Append(signature).Append("\"}}");

        byte[] encoded = StrictUtf8.GetBytes(json.ToString());
        // The limit applies to the final encoded bytes, after escaping and the signature have been
        // added.
        if (encoded.Length > MaximumBodyBytes)
        {
          refus = "custom-seat-appearance-body-too-large";
          return false;
        }

        body = encoded;
        return true;
      }
      catch (Exception exception)
      {
        body = null;
        refus = "custom-seat-appearance-request-invalid:" + exception.GetType().Name;
        return false;
      }
    }

    /// <summary>
    /// Writes the high nibble and then the low nibble of each byte; for example, 0x3F becomes "3f".
    /// </summary>
    private static string LowercaseHex(byte[] bytes)
    {
      char[] digits = new char[bytes.Length * 2];
      for (int index = 0; index < bytes.Length; index += 1)
      {
        digits[index * 2] = "0123456789abcdef"[bytes[index] >> 4];
        digits[index * 2 + 1] = "0123456789abcdef"[bytes[index] & 15];
      }

      return new string(digits);
    }
  }
}
