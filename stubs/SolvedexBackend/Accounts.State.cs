// Stand-in for the game's backend: the accounts and their tokens, kept in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace SolvedexBackend
{
    /// <summary>One account. Other files add their own fields in their own piece of this partial class.</summary>
    public sealed partial class Account
    {
        /// <summary>"solvedex_" + 27 hex digits (36 chars), as the client checks it.</summary>
        public string Id;
        /// <summary>Subject of the join tickets of this account ("solvedex_" + 32 hex, 41 chars): set by the play routes when first needed.</summary>
        public string TicketSubject;
        public string Type = "guest";
        public string DeviceToken;
        public string Identifier;
        public string PasswordHash;
        public string DisplayName;
        /// <summary>Four digits; with the display name it makes the handle others find the account by.</summary>
        public string Tag;
        public string Handle => DisplayName + "#" + Tag;
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime? DeletionRequestedAt;
        public DateTime DeletionDue;
    }

    public sealed partial class Backend
    {
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.Ordinal);
        private readonly Dictionary<string, (string Account, DateTime Expires)> accessTokens = new Dictionary<string, (string, DateTime)>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> deviceTokens = new Dictionary<string, string>(StringComparer.Ordinal);

        public static string Hex(int digits)
        {
            byte[] bytes = RandomNumberGenerator.GetBytes((digits + 1) / 2);
            return Convert.ToHexString(bytes).ToLowerInvariant().Substring(0, digits);
        }

        public static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

        /// <summary>Lifetime of an access token (option --access-token-seconds, 900 by default); the client refreshes on the 401.</summary>
        private TimeSpan AccessTokenLifetime => TimeSpan.FromSeconds(IntOption("access-token-seconds", 900));

        public Account AccountFromAccessToken(string token) =>
            token != null && accessTokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow && Accounts.TryGetValue(t.Account, out Account a) ? a : null;

        public Account AccountById(string id) => id != null && Accounts.TryGetValue(id, out Account a) ? a : null;
        public Account AccountByIdentifier(string identifier) =>
            Accounts.Values.FirstOrDefault(a => string.Equals(a.Identifier, identifier, StringComparison.OrdinalIgnoreCase));

        /// <summary>A new account's soft currency (option --starting-soft, 0 by default); premium starts at 0, it is bought with real money.</summary>
        private int StartingSoft => IntOption("starting-soft", 0, min: 0);

        public Account NewAccount(string type)
        {
            var account = new Account { Id = "solvedex_" + Hex(27), Type = type, Soft = StartingSoft };
            account.DisplayName = "Player" + RandomNumberGenerator.GetInt32(10000).ToString("D4");
            account.Tag = FreeTag(account.DisplayName, null);
            Accounts[account.Id] = account;
            return account;
        }

        /// <summary>The lowest tag no other account holds with this display name (0001 for the first).</summary>
        public string FreeTag(string name, Account self)
        {
            for (int n = 1; ; n++)
            {
                string tag = n.ToString("D4");
                if (AccountByHandle(name + "#" + tag) is Account holder && holder != self) continue;
                return tag;
            }
        }

        public Account AccountByHandle(string handle)
        {
            if (string.IsNullOrEmpty(handle)) return null;
            foreach (Account a in Accounts.Values)
                if (string.Equals(a.Handle, handle.Trim(), StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        public string NewDeviceToken(Account account)
        {
            string token = "dev_" + Hex(40);
            account.DeviceToken = token;
            deviceTokens[token] = account.Id;
            return token;
        }

        public Account AccountFromDeviceToken(string token) =>
            token != null && deviceTokens.TryGetValue(token, out string id) ? AccountById(id) : null;

        /// <summary>A new access/refresh pair for the account.</summary>
        public (string Access, string Refresh) IssueTokens(Account account)
        {
            string access = "acc_" + Hex(40), refresh = "ref_" + Hex(40);
            accessTokens[access] = (account.Id, DateTime.UtcNow + AccessTokenLifetime);
            refreshTokens[refresh] = account.Id;
            return (access, refresh);
        }

        /// <summary>Rotation: the refresh token is spent, the account's earlier access tokens stop, a new pair is issued.</summary>
        public Account SpendRefreshToken(string refresh)
        {
            if (refresh == null || !refreshTokens.TryGetValue(refresh, out string id)) return null;
            refreshTokens.Remove(refresh);
            RevokeAccessTokens(id);
            return AccountById(id);
        }

        public void RevokeAccessTokens(string accountId)
        {
            foreach (string t in new List<string>(accessTokens.Keys)) if (accessTokens[t].Account == accountId) accessTokens.Remove(t);
        }

        public void RevokeAllTokens(string accountId)
        {
            RevokeAccessTokens(accountId);
            foreach (string t in new List<string>(refreshTokens.Keys)) if (refreshTokens[t] == accountId) refreshTokens.Remove(t);
        }

        public static string HashPassword(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public static bool CheckPassword(string password, string stored)
        {
            if (password == null || stored == null) return false;
            string[] parts = stored.Split(':');
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 10000, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
        }
    }
}
