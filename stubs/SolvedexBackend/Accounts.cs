// Stand-in for the game's backend: sign-in (guest, register, login), token refresh and rotation, logout, password, and the account itself (/me).
using System;
using System.Linq;

namespace SolvedexBackend
{
    public sealed partial class Account
    {
        public string SelectedCreature = "";
        public string OnboardingDecision;
        public DateTime? OnboardingAt;
        public string DeletionRequestId;
        public DateTime DisplayNameChangedAt = DateTime.UtcNow;
    }

    public sealed partial class Backend
    {
        private const int DeletionGraceDays = 14;

        [Routes]
        private void AccountRoutes()
        {
            foreach (string flag in new[] { "auth", "display_name_change" }) CapabilityFlags[flag] = true;

            On("POST", "/auth/guest", Access.Public, call =>
            {
                string token = call.Str("device_token");
                Account account;
                if (string.IsNullOrEmpty(token))
                {
                    account = NewAccount("guest");
                    token = NewDeviceToken(account);
                }
                else if ((account = AccountFromDeviceToken(token)) == null) return Reply.Error(401, "invalid_device_token");
                return Session(account, new { account_id = account.Id, account_type = account.Type, device_token = token });
            });

            On("POST", "/auth/register", Access.Public, call =>
            {
                string identifier = (call.Str("identifier") ?? "").Trim(), password = call.Str("password");
                if (identifier.Length < 3 || string.IsNullOrEmpty(password) || password.Length < 8) return Reply.Error(422, "invalid_credentials_format");
                if (AccountByIdentifier(identifier) != null) return Reply.Error(409, "identifier_taken");
                Account account = NewAccount("full");
                account.Identifier = identifier;
                account.PasswordHash = HashPassword(password);
                string name = (call.Str("display_name") ?? "").Trim();
                if (NameRefusal(name) == null) { account.DisplayName = name; account.Tag = FreeTag(name, account); }
                var (access, refresh) = IssueTokens(account);
                return Reply.With(201, new { access_token = access, refresh_token = refresh, account_id = account.Id, account_type = account.Type });
            });

            On("POST", "/auth/login", Access.Public, call =>
            {
                string identifier = (call.Str("identifier") ?? "").Trim();
                Account account = AccountByIdentifier(identifier);
                if (account == null || !CheckPassword(call.Str("password"), account.PasswordHash)) return Reply.Error(401, "invalid_credentials");
                return Session(account, new { account_id = account.Id, account_type = account.Type });
            });

            On("POST", "/auth/refresh", Access.Public, call =>
            {
                Account account = SpendRefreshToken(call.Str("refresh_token"));
                if (account == null) return Reply.Error(401, "auth_session_invalid");
                var (access, refresh) = IssueTokens(account);
                return Reply.Ok(new { access_token = access, refresh_token = refresh, deletion_request_cancelled = false });
            });

            On("POST", "/auth/logout", Access.Account, call =>
            {
                RevokeAllTokens(call.Account.Id);
                CloseStreams(call.Account.Id);
                SetOffline(call.Account);
                return Reply.NoContent();
            });

            On("POST", "/auth/password", Access.Account, call =>
            {
                Account a = call.Account;
                string next = call.Str("new_password");
                if (a.PasswordHash != null && !CheckPassword(call.Str("password"), a.PasswordHash)) return Reply.Error(401, "reauthentication_required");
                if (a.PasswordHash == null && a.Identifier == null) return Reply.Error(409, "no_identifier");
                if (string.IsNullOrEmpty(next) || next.Length < 8) return Reply.Error(422, "password_too_short");
                a.PasswordHash = HashPassword(next);
                return Reply.Ok(new { account_id = a.Id, password_set = true });
            });

            // A mail service and outside sign-in providers are not served (off in /capabilities).
            foreach (string path in new[] { "/auth/email", "/auth/email-verification/request", "/auth/email-verification/confirm",
                         "/auth/password-reset/request", "/auth/password-reset/confirm", "/auth/email-login/request", "/auth/email-login/confirm",
                         "/auth/link/email/request", "/auth/link/email/confirm" })
                On("POST", path, Access.Public, call => Reply.Error(503, "email_service_disabled"));
            foreach (string step in new[] { "start", "status", "complete", "link/complete", "unlink" })
                On("POST", "/auth/social/" + step, Access.Public, call => Reply.Error(503, "social_login_disabled"));

            On("GET", "/me", Access.Account, call => Reply.Ok(Me(call.Account)));

            On("PATCH", "/me/display_name", Access.Account, call =>
            {
                string name = (call.Str("display_name") ?? "").Trim();
                string refusal = NameRefusal(name);
                if (refusal != null) return Reply.Error(422, refusal);
                if (AccountByHandle(name + "#" + call.Account.Tag) is Account holder && holder != call.Account) call.Account.Tag = FreeTag(name, call.Account);
                call.Account.DisplayName = name;
                call.Account.DisplayNameChangedAt = DateTime.UtcNow;
                NudgeFriends(call.Account, "friends", "profile_changed");
                return Reply.Ok(new { solvedex_id = call.Account.Id, display_name = name, changed_at = Iso(call.Account.DisplayNameChangedAt) });
            });

            On("PUT", "/me/selected-creature", Access.Account, call =>
            {
                string creature = (call.Str("selected_creature") ?? "").Trim();
                if (creature.Length == 0 || creature.Length > 64) return Reply.Error(422, "selected_creature_invalid");
                call.Account.SelectedCreature = creature;
                return Reply.Ok(new { selected_creature = creature, changed_at = Iso(DateTime.UtcNow) });
            });

            On("POST", "/me/onboarding/character-creation/acknowledge", Access.Account, call =>
            {
                string decision = call.Str("decision");
                if (string.IsNullOrEmpty(decision)) return Reply.Error(422, "decision_required");
                call.Account.OnboardingDecision = decision;
                call.Account.OnboardingAt = DateTime.UtcNow;
                return Reply.Ok(new { account_id = call.Account.Id, decision, character_creation_onboarding_pending = false, acknowledged_at = Iso(call.Account.OnboardingAt.Value) });
            });

            On("POST", "/me/deletion", Access.Account, call =>
            {
                Account a = call.Account;
                string confirm = (call.Str("confirm") ?? "").Trim();
                if (confirm != a.DisplayName && confirm != a.Handle) return Reply.Error(422, "deletion_confirmation_mismatch");
                if (a.Type == "full" ? !CheckPassword(call.Str("password"), a.PasswordHash) : a.DeviceToken == null || call.Str("device_token") != a.DeviceToken)
                    return Reply.Error(401, a.Type == "full" ? "reauthentication_required" : "guest_device_token_invalid");
                if (a.DeletionRequestedAt != null) return Reply.Error(409, "deletion_already_pending");
                a.DeletionRequestId = "adr_" + Hex(32);
                a.DeletionRequestedAt = DateTime.UtcNow;
                a.DeletionDue = a.DeletionRequestedAt.Value.AddDays(DeletionGraceDays);
                RevokeAllTokens(a.Id);
                CloseStreams(a.Id);
                return Reply.With(202, DeletionBody(a, false, 1));
            });

            On("GET", "/me/deletion", Access.Account, call =>
                call.Account.DeletionRequestedAt == null ? Reply.Error(404, "deletion_request_not_found") : Reply.Ok(DeletionBody(call.Account, false, 0)));
        }

        /// <summary>A session for the account; signing in again withdraws a pending deletion request.</summary>
        private Reply Session(Account account, object extra)
        {
            bool cancelled = account.DeletionRequestedAt != null;
            if (cancelled) { account.DeletionRequestedAt = null; account.DeletionRequestId = null; }
            var (access, refresh) = IssueTokens(account);
            var body = Newtonsoft.Json.Linq.JObject.FromObject(extra);
            body["access_token"] = access;
            body["refresh_token"] = refresh;
            body["deletion_request_cancelled"] = cancelled;
            return Reply.Ok(body);
        }

        private static object DeletionBody(Account a, bool replay, int revoked) => new
        {
            request_id = a.DeletionRequestId, state = "pending", requested_at = Iso(a.DeletionRequestedAt.Value), due_at = Iso(a.DeletionDue),
            requested_by = a.Type == "full" ? "password" : "device_token",
            days_remaining = Math.Max(0, (int)Math.Ceiling((a.DeletionDue - DateTime.UtcNow).TotalDays)),
            unclaimed_rewards = new { items = 0, premium = 0 }, sessions_revoked = revoked, idempotent_replay = replay, receipt_email_queued = false,
        };

        private object Me(Account a) => new
        {
            solvedex_id = a.Id, display_name = a.DisplayName, account_type = a.Type, selected_creature = a.SelectedCreature,
            handle = a.Handle, tag = a.Tag, sanction = (object)null,
        };

        /// <summary>3 to 20 letters, digits, spaces, '_', '-' or '.'.</summary>
        private static string NameRefusal(string name)
        {
            if (name.Length < 3) return "display_name_too_short";
            if (name.Length > 20) return "display_name_too_long";
            foreach (char c in name)
                if (!char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '-' && c != '.') return "display_name_invalid_characters";
            return null;
        }
    }
}
