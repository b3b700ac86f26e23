// Stand-in for the game's backend: friends and friend requests (by handle or id), blocks, presence and lobby invitations between accounts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvedexBackend
{
    public sealed class FriendRequest
    {
        public string Id, From, To;
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime ExpiresAt => CreatedAt.AddDays(30);
    }

    public sealed class LobbyInvitation
    {
        public string Id, From, To, Code;
        public DateTime ExpiresAt = DateTime.UtcNow.AddMinutes(10);
    }

    public sealed partial class Account
    {
        /// <summary>Friends by account id, with when the friendship began.</summary>
        public readonly Dictionary<string, DateTime> Friends = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        public readonly Dictionary<string, DateTime> Blocks = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        public string PresenceState, PresenceDetail, PresenceId;
        public bool PresenceJoinable;
        public DateTime PresenceSeen;
    }

    public sealed partial class Backend
    {
        private const int HeartbeatSeconds = 30;
        public readonly List<FriendRequest> FriendRequests = new List<FriendRequest>();
        public readonly List<LobbyInvitation> LobbyInvitations = new List<LobbyInvitation>();

        [Routes]
        private void SocialRoutes()
        {
            foreach (string flag in new[] { "social_friends", "player_blocks", "presence", "social_invitations", "realtime" })
                CapabilityFlags[flag] = true;

            On("GET", "/me/capabilities", Access.Account, call => Reply.Ok(new
            {
                social_friends = new { allowed = true, reason = "", until = (string)null },
                dm = new { allowed = true, reason = "", until = (string)null },
                party = new { allowed = call.Account.Type == "full", reason = call.Account.Type == "full" ? "" : "account_required", until = (string)null },
                // Creation is not served here (no generation): the workshop shows it closed.
                capabilities = new { player_creation_v1 = new { enabled = false, reason_code = "feature_disabled" } },
            }));

            On("GET", "/me/friends", Access.Account, call =>
            {
                var friends = call.Account.Friends.OrderBy(f => f.Value).Select(f => (Other: AccountById(f.Key), Since: f.Value)).Where(f => f.Other != null).ToList();
                return Page(call, friends.Select(f => (object)new
                {
                    solvedex_id = f.Other.Id, display_name = f.Other.DisplayName, handle = f.Other.Handle, since = Iso(f.Since),
                    dm_room = DmRoom(call.Account.Id, f.Other.Id), presence = Presence(f.Other),
                }).ToList(), extra: new { poll_after_seconds = HeartbeatSeconds });
            });
            On("GET", "/me/friends/requests/incoming", Access.Account, call => Requests(call, r => r.To == call.Account.Id, r => r.From));
            On("GET", "/me/friends/requests/outgoing", Access.Account, call => Requests(call, r => r.From == call.Account.Id, r => r.To));
            On("PUT", "/me/friends/requests/by-handle/{handle}", Access.Account, call =>
            {
                Account target = AccountByHandle(call.P("handle"));
                return target == null ? Reply.Error(404, "account_not_found") : AskFriend(call.Account, target);
            });
            On("PUT", "/me/friends/requests/{id}", Access.Account, call =>
            {
                Account target = AccountById(call.P("id"));
                return target == null ? Reply.Error(404, "account_not_found") : AskFriend(call.Account, target);
            });
            On("POST", "/me/friends/requests/{id}/accept", Access.Account, call =>
            {
                FriendRequest r = FriendRequests.FirstOrDefault(x => x.Id == call.P("id") && x.To == call.Account.Id);
                return r == null ? Reply.Error(404, "friend_request_not_found") : AcceptRequest(r, call.Account);
            });
            On("POST", "/me/friends/requests/{id}/decline", Access.Account, call =>
            {
                FriendRequest r = FriendRequests.FirstOrDefault(x => x.Id == call.P("id") && x.To == call.Account.Id);
                if (r == null) return Reply.Error(404, "friend_request_not_found");
                FriendRequests.Remove(r);
                Nudge(r.From, "friends", "request_declined");
                return Reply.Ok(new { request_id = r.Id, status = "declined" });
            });
            On("DELETE", "/me/friends/requests/{id}", Access.Account, call =>
            {
                FriendRequest r = FriendRequests.FirstOrDefault(x => x.Id == call.P("id") && x.From == call.Account.Id);
                if (r == null) return Reply.Error(404, "friend_request_not_found");
                FriendRequests.Remove(r);
                Nudge(r.To, "friends", "request_cancelled");
                return Reply.NoContent();
            });
            On("DELETE", "/me/friends/{id}", Access.Account, call =>
            {
                Account other = AccountById(call.P("id"));
                if (other == null || !call.Account.Friends.Remove(other.Id)) return Reply.Error(404, "account_not_found");
                other.Friends.Remove(call.Account.Id);
                Nudge(other.Id, "friends", "removed");
                return Reply.NoContent();
            });

            On("GET", "/me/blocks", Access.Account, call => Reply.Ok(new
            {
                items = call.Account.Blocks.Select(b => (Other: AccountById(b.Key), At: b.Value)).Where(b => b.Other != null)
                    .Select(b => new { solvedex_id = b.Other.Id, display_name = b.Other.DisplayName, blocked_at = Iso(b.At) }),
            }));
            On("PUT", "/me/blocks/{id}", Access.Account, call =>
            {
                Account other = AccountById(call.P("id"));
                if (other == null) return Reply.Error(404, "account_not_found");
                if (other == call.Account) return Reply.Error(422, "block_self");
                if (!call.Account.Blocks.ContainsKey(other.Id)) call.Account.Blocks[other.Id] = DateTime.UtcNow;
                // A block ends the friendship and the requests between the two.
                bool wereFriends = call.Account.Friends.Remove(other.Id) | other.Friends.Remove(call.Account.Id);
                FriendRequests.RemoveAll(r => (r.From == other.Id && r.To == call.Account.Id) || (r.From == call.Account.Id && r.To == other.Id));
                if (wereFriends) Nudge(other.Id, "friends", "removed");
                return Reply.Ok(new { solvedex_id = other.Id, blocked = true, blocked_at = Iso(call.Account.Blocks[other.Id]) });
            });
            On("DELETE", "/me/blocks/{id}", Access.Account, call =>
                call.Account.Blocks.Remove(call.P("id")) ? Reply.NoContent() : Reply.Error(404, "account_not_found"));

            On("PUT", "/me/presence", Access.Account, call =>
            {
                Account a = call.Account;
                string state = call.Str("state");
                if (string.IsNullOrEmpty(state)) return Reply.Error(422, "presence_state_invalid");
                bool wasOnline = Online(a);
                a.PresenceState = state;
                a.PresenceDetail = call.Str("detail") ?? "";
                a.PresenceJoinable = call.Bool("joinable") ?? false;
                a.PresenceSeen = DateTime.UtcNow;
                a.PresenceId ??= "prs_" + Hex(32);
                if (!wasOnline) NudgeFriends(a, "friends", "presence");
                return Reply.Ok(new { presence_id = a.PresenceId, state = a.PresenceState, heartbeat_interval_seconds = HeartbeatSeconds, invitations = Invitations(a) });
            });
            On("DELETE", "/me/presence", Access.Account, call => { SetOffline(call.Account); return Reply.NoContent(); });

            On("GET", "/me/invitations", Access.Account, call => Reply.Ok(new { invitations = Invitations(call.Account), server_time = Iso(DateTime.UtcNow) }));
            On("POST", "/me/friends/{id}/invitations", Access.Account, call =>
            {
                Account other = AccountById(call.P("id"));
                if (other == null || !call.Account.Friends.ContainsKey(other.Id)) return Reply.Error(404, "account_not_found");
                string code = (call.Str("code") ?? "").Trim().ToUpperInvariant();
                if (code.Length < 4 || code.Length > 12) return Reply.Error(422, "invitation_lobby_invalid");
                LobbyInvitations.RemoveAll(i => i.From == call.Account.Id && i.To == other.Id);
                var invitation = new LobbyInvitation { Id = "inv_" + Hex(32), From = call.Account.Id, To = other.Id, Code = code };
                LobbyInvitations.Add(invitation);
                Nudge(other.Id, "invitations", "received");
                return Reply.With(201, new { invitation_id = invitation.Id, status = "sent", expires_at = Iso(invitation.ExpiresAt) });
            });
            On("POST", "/me/invitations/{id}/dismiss", Access.Account, call =>
                LobbyInvitations.RemoveAll(i => i.Id == call.P("id") && i.To == call.Account.Id) > 0 ? Reply.NoContent() : Reply.Error(404, "invitation_not_found"));
        }

        /// <summary>A friend request from one account to another; a request already made the other way is accepted instead.</summary>
        private Reply AskFriend(Account from, Account to)
        {
            if (from == to) return Reply.Error(422, "friend_request_self");
            if (from.Friends.ContainsKey(to.Id)) return Reply.Ok(new { request_id = (string)null, status = "already_friends" });
            if (to.Blocks.ContainsKey(from.Id) || from.Blocks.ContainsKey(to.Id)) return Reply.Error(404, "account_not_found");
            FriendRequest back = FriendRequests.FirstOrDefault(r => r.From == to.Id && r.To == from.Id);
            if (back != null) return AcceptRequest(back, from);
            FriendRequest existing = FriendRequests.FirstOrDefault(r => r.From == from.Id && r.To == to.Id);
            if (existing != null) return Reply.Ok(new { request_id = existing.Id, status = "pending" });
            var request = new FriendRequest { Id = "frq_" + Hex(32), From = from.Id, To = to.Id };
            FriendRequests.Add(request);
            Nudge(to.Id, "friends", "request_received");
            return Reply.With(201, new { request_id = request.Id, status = "pending" });
        }

        /// <summary>The request's receiver accepts it: both are friends, and its sender is told.</summary>
        private Reply AcceptRequest(FriendRequest r, Account me)
        {
            FriendRequests.Remove(r);
            Befriend(AccountById(r.From), me);
            Nudge(r.From, "friends", "request_accepted");
            return Reply.Ok(new { request_id = r.Id, status = "accepted" });
        }

        private static void Befriend(Account a, Account b)
        {
            DateTime now = DateTime.UtcNow;
            a.Friends[b.Id] = now;
            b.Friends[a.Id] = now;
        }

        private Reply Requests(Call call, Func<FriendRequest, bool> mine, Func<FriendRequest, string> otherOf)
        {
            var items = FriendRequests.Where(mine).Select(r => (Request: r, Other: AccountById(otherOf(r)))).Where(x => x.Other != null)
                .Select(x => (object)new
                {
                    request_id = x.Request.Id, solvedex_id = x.Other.Id, display_name = x.Other.DisplayName, handle = x.Other.Handle,
                    created_at = Iso(x.Request.CreatedAt), expires_at = Iso(x.Request.ExpiresAt),
                }).ToList();
            return Page(call, items);
        }

        /// <summary>A page of a list (limit and cursor = offset), as the list routes serve them.</summary>
        private static Reply Page(Call call, List<object> all, object extra = null)
        {
            int limit = Math.Clamp(call.QInt("limit", 50), 1, 200), offset = Math.Max(0, call.QInt("cursor", 0));
            var body = Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                items = all.Skip(offset).Take(limit), next_cursor = offset + limit < all.Count ? (offset + limit).ToString() : null,
                total = all.Count, page_size = limit,
            });
            if (extra != null) body.Merge(Newtonsoft.Json.Linq.JObject.FromObject(extra));
            return Reply.Ok(body);
        }

        private bool Online(Account a) => a.PresenceState != null && DateTime.UtcNow - a.PresenceSeen < TimeSpan.FromSeconds(HeartbeatSeconds * 3);

        private object Presence(Account a) => Online(a)
            ? new { online = true, state = a.PresenceState, detail = a.PresenceDetail, joinable = a.PresenceJoinable }
            : new { online = false, state = "offline", detail = "", joinable = false };

        /// <summary>Marks the account offline (logout, presence withdrawn) and tells its friends.</summary>
        public void SetOffline(Account a)
        {
            if (!Online(a)) return;
            a.PresenceState = null;
            NudgeFriends(a, "friends", "presence");
        }

        public void NudgeFriends(Account a, string topic, string reason)
        {
            foreach (string friend in a.Friends.Keys) Nudge(friend, topic, reason);
        }

        private object[] Invitations(Account a)
        {
            LobbyInvitations.RemoveAll(i => i.ExpiresAt <= DateTime.UtcNow);
            return LobbyInvitations.Where(i => i.To == a.Id).Select(i => (Invitation: i, From: AccountById(i.From))).Where(x => x.From != null)
                .Select(x => (object)new
                {
                    invitation_id = x.Invitation.Id, code = x.Invitation.Code, expires_at = Iso(x.Invitation.ExpiresAt),
                    from = new { solvedex_id = x.From.Id, display_name = x.From.DisplayName, handle = x.From.Handle },
                }).ToArray();
        }

        public static string DmRoom(string a, string b) => "dm_" + (string.CompareOrdinal(a, b) < 0 ? a + "_" + b : b + "_" + a);
    }
}
