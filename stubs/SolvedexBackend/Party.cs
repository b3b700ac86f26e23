// Stand-in for the game's backend: parties of full accounts (invitations between friends, leader, members) and their realtime nudges.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvedexBackend
{
    public sealed class Party
    {
        public string Id, Leader;
        public readonly List<string> Members = new List<string>();
        public readonly Dictionary<string, DateTime> JoinedAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        public DateTime CreatedAt = DateTime.UtcNow;
        public long Version = 1;
        public string ChatRoom => "party_" + Id;
    }

    public sealed class PartyInvitation
    {
        public string Id, PartyId, From, To, Status = "pending";
        public DateTime CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddMinutes(5);
        public DateTime? ResolvedAt;
    }

    public sealed partial class Backend
    {
        public const int PartyMaxSize = 3;
        public readonly Dictionary<string, Party> Parties = new Dictionary<string, Party>(StringComparer.Ordinal);
        public readonly List<PartyInvitation> PartyInvitations = new List<PartyInvitation>();

        public Party PartyOf(string accountId) => Parties.Values.FirstOrDefault(p => p.Members.Contains(accountId));

        [Routes]
        private void PartyRoutes()
        {
            CapabilityFlags["party"] = true;

            On("GET", "/me/party", Access.Full, call => Reply.Ok(new { party = PartyBody(PartyOf(call.Account.Id)) }));
            On("DELETE", "/me/party", Access.Full, call =>
            {
                Party p = PartyOf(call.Account.Id);
                if (p == null) return Reply.Error(404, "party_not_found");
                Leave(p, call.Account.Id);
                return Reply.NoContent();
            });
            On("GET", "/me/party/invitations", Access.Full, call =>
            {
                PartyInvitations.RemoveAll(i => i.ExpiresAt < DateTime.UtcNow.AddHours(-1));
                foreach (PartyInvitation i in PartyInvitations) if (i.Status == "pending" && i.ExpiresAt <= DateTime.UtcNow) i.Status = "expired";
                return Reply.Ok(new
                {
                    received = PartyInvitations.Where(i => i.To == call.Account.Id && i.Status == "pending").Select(i => new
                    {
                        invitation_id = i.Id, party_id = i.PartyId, from = Member(AccountById(i.From), null), party_size = Parties.TryGetValue(i.PartyId, out Party p) ? p.Members.Count : 0,
                        expires_at = Iso(i.ExpiresAt),
                    }),
                    sent = PartyInvitations.Where(i => i.From == call.Account.Id).Select(Sent),
                    server_time = Iso(DateTime.UtcNow),
                });
            });
            On("POST", "/me/party/invitations", Access.Full, call =>
            {
                Account me = call.Account, to = AccountById(call.Str("solvedex_id"));
                if (to == null) return Reply.Error(404, "account_not_found");
                if (to == me) return Reply.Error(422, "party_invite_self");
                if (!me.Friends.ContainsKey(to.Id)) return Reply.Error(403, "party_invite_not_friend");
                if (to.Type != "full") return Reply.Error(409, "recipient_unavailable");
                Party p = PartyOf(me.Id);
                if (p == null)
                {
                    p = new Party { Id = "pty_" + Hex(32), Leader = me.Id };
                    p.Members.Add(me.Id);
                    p.JoinedAt[me.Id] = DateTime.UtcNow;
                    Parties[p.Id] = p;
                }
                if (p.Members.Contains(to.Id)) return Reply.Error(409, "party_member_already");
                if (p.Members.Count >= PartyMaxSize) return Reply.Error(409, "party_full");
                if (PartyInvitations.Any(i => i.PartyId == p.Id && i.To == to.Id && i.Status == "pending" && i.ExpiresAt > DateTime.UtcNow))
                    return Reply.Error(409, "party_invite_pending");
                var invitation = new PartyInvitation { Id = "pinv_" + Hex(32), PartyId = p.Id, From = me.Id, To = to.Id };
                PartyInvitations.Add(invitation);
                Nudge(to.Id, "party", "invitation_received");
                return Reply.With(201, Sent(invitation));
            });
            On("POST", "/me/party/invitations/{id}/accept", Access.Full, call =>
            {
                PartyInvitation i = PendingInvitation(call);
                if (i == null) return Reply.Error(404, "party_invitation_not_found");
                if (!Parties.TryGetValue(i.PartyId, out Party p)) { i.Status = "unavailable"; return Reply.Error(410, "party_not_found"); }
                if (p.Members.Count >= PartyMaxSize) return Reply.Error(409, "party_full");
                Party old = PartyOf(call.Account.Id);
                if (old != null) Leave(old, call.Account.Id);
                i.Status = "accepted";
                i.ResolvedAt = DateTime.UtcNow;
                p.Members.Add(call.Account.Id);
                p.JoinedAt[call.Account.Id] = DateTime.UtcNow;
                Changed(p, call.Account.Id);
                Nudge(i.From, "party", "invitation_updated");
                return Reply.Ok(new { party = PartyBody(p) });
            });
            On("POST", "/me/party/invitations/{id}/dismiss", Access.Full, call =>
            {
                PartyInvitation i = PendingInvitation(call);
                if (i == null) return Reply.Error(404, "party_invitation_not_found");
                i.Status = "declined";
                i.ResolvedAt = DateTime.UtcNow;
                Nudge(i.From, "party", "invitation_updated");
                return Reply.NoContent();
            });
            On("POST", "/me/party/leader", Access.Full, call =>
            {
                Party p = PartyOf(call.Account.Id);
                if (p == null) return Reply.Error(404, "party_not_found");
                if (p.Leader != call.Account.Id) return Reply.Error(403, "party_leader_required");
                string next = call.Str("solvedex_id");
                if (!p.Members.Contains(next)) return Reply.Error(404, "party_member_not_found");
                p.Leader = next;
                Changed(p, call.Account.Id);
                return Reply.Ok(new { party = PartyBody(p) });
            });
            On("DELETE", "/me/party/members/{id}", Access.Full, call =>
            {
                Party p = PartyOf(call.Account.Id);
                if (p == null) return Reply.Error(404, "party_not_found");
                if (p.Leader != call.Account.Id) return Reply.Error(403, "party_leader_required");
                if (!p.Members.Contains(call.P("id")) || call.P("id") == call.Account.Id) return Reply.Error(404, "party_member_not_found");
                Leave(p, call.P("id"));
                Nudge(call.P("id"), "party", "changed");
                return Reply.NoContent();
            });
        }

        private PartyInvitation PendingInvitation(Call call) =>
            PartyInvitations.FirstOrDefault(i => i.Id == call.P("id") && i.To == call.Account.Id && i.Status == "pending" && i.ExpiresAt > DateTime.UtcNow);

        /// <summary>The account leaves; the party ends with its last member, and the leader passes on.</summary>
        private void Leave(Party p, string accountId)
        {
            p.Members.Remove(accountId);
            p.JoinedAt.Remove(accountId);
            if (p.Members.Count <= 1)
            {
                Parties.Remove(p.Id);
                foreach (string m in p.Members) Nudge(m, "party", "changed");
                return;
            }
            if (p.Leader == accountId) p.Leader = p.Members[0];
            Changed(p, accountId);
        }

        private void Changed(Party p, string byAccount)
        {
            p.Version++;
            foreach (string m in p.Members) if (m != byAccount) Nudge(m, "party", "changed");
        }

        private object PartyBody(Party p) => p == null ? null : new
        {
            party_id = p.Id, leader = p.Leader, created_at = Iso(p.CreatedAt), chat_room = p.ChatRoom, max_size = PartyMaxSize, version = p.Version,
            members = p.Members.Select(id => Member(AccountById(id), p)),
        };

        private object Member(Account a, Party p) => a == null ? null : new
        {
            solvedex_id = a.Id, display_name = a.DisplayName, handle = a.Handle, is_leader = p != null && p.Leader == a.Id,
            joined_at = p != null && p.JoinedAt.TryGetValue(a.Id, out DateTime at) ? Iso(at) : null, selected_creature = a.SelectedCreature,
            presence = new { online = Online(a), state = Online(a) ? a.PresenceState : "offline", detail = Online(a) ? a.PresenceDetail : "" },
        };

        private object Sent(PartyInvitation i) => new
        {
            invitation_id = i.Id, party_id = i.PartyId, to = Member(AccountById(i.To), null), created_at = Iso(i.CreatedAt), expires_at = Iso(i.ExpiresAt),
            resolved_at = i.ResolvedAt == null ? null : Iso(i.ResolvedAt.Value), status = i.Status,
        };
    }
}
