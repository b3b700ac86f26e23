// Stand-in for the game's backend: chat rooms (private between friends, party, lobby) with their messages, read marks and reports; lobby presence and roster.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvedexBackend
{
    public sealed class ChatMessage
    {
        public long Seq;
        public string Id, Room, Author, Body;
        public DateTime SentAt = DateTime.UtcNow;
    }

    public sealed partial class Account
    {
        /// <summary>Last message sequence read, per room.</summary>
        public readonly Dictionary<string, long> ReadMarks = new Dictionary<string, long>(StringComparer.Ordinal);
        public string LobbyCode;
        public DateTime LobbySeen;
    }

    public sealed partial class Backend
    {
        private const int LobbyTtlSeconds = 60;
        public readonly List<ChatMessage> ChatMessages = new List<ChatMessage>();
        public readonly List<(string MessageId, string Reporter, string Reason, DateTime At)> ChatReports = new List<(string, string, string, DateTime)>();
        private long chatSeq;

        [Routes]
        private void ChatRoutes()
        {
            foreach (string flag in new[] { "chat", "dm", "chat_lobby" }) CapabilityFlags[flag] = true;

            On("GET", "/chat/rooms/{room}/messages", Access.Account, call =>
            {
                string room = call.P("room");
                if (MemberRoom(call, room) is not List<string> members) return Reply.Error(404, "chat_room_not_found");
                int limit = Math.Clamp(call.QInt("limit", 50), 1, 100);
                long before = long.TryParse(call.Q("cursor"), out long c) ? c : long.MaxValue;
                List<ChatMessage> older = ChatMessages.Where(m => m.Room == room && m.Seq < before).ToList();
                List<ChatMessage> page = older.Skip(Math.Max(0, older.Count - limit)).ToList();
                bool more = older.Count > page.Count;
                return Reply.Ok(new
                {
                    room, can_write = true, poll_after_seconds = 5, has_more = more, next_cursor = more ? page[0].Seq.ToString() : null,
                    messages = page.Select(m => (Message: m, Author: AccountById(m.Author))).Select(x => new
                    {
                        message_id = x.Message.Id, author_id = x.Message.Author, author_name = x.Author?.DisplayName ?? "", author_handle = x.Author?.Handle ?? "",
                        author_anonymized = x.Author == null, body = x.Message.Body, sent_at = Iso(x.Message.SentAt), cursor = x.Message.Seq.ToString(),
                    }),
                });
            });
            On("POST", "/chat/rooms/{room}/messages", Access.Account, call =>
            {
                string room = call.P("room"), body = (call.Str("body") ?? "").Trim();
                if (MemberRoom(call, room) is not List<string> members) return Reply.Error(404, "chat_room_not_found");
                if (body.Length == 0 || body.Length > 500) return Reply.Error(422, "chat_body_invalid");
                if (room.StartsWith("dm_", StringComparison.Ordinal) && members.Any(m => AccountById(m)?.Blocks.ContainsKey(call.Account.Id) == true))
                    return Reply.Error(403, "recipient_unavailable");
                var message = new ChatMessage { Seq = ++chatSeq, Id = "msg_" + Hex(32), Room = room, Author = call.Account.Id, Body = body };
                ChatMessages.Add(message);
                call.Account.ReadMarks[room] = message.Seq;
                foreach (string m in members) if (m != call.Account.Id) Nudge(m, "chat", "message", room);
                return Reply.With(201, new { status = "accepted", message_id = message.Id, sent_at = Iso(message.SentAt) });
            });
            On("POST", "/chat/rooms/{room}/read", Access.Account, call =>
            {
                string room = call.P("room");
                if (MemberRoom(call, room) is not List<string> members) return Reply.Error(404, "chat_room_not_found");
                long seq = long.TryParse(call.Str("cursor"), out long c) ? c
                    : ChatMessages.FirstOrDefault(m => m.Id == call.Str("cursor"))?.Seq ?? ChatMessages.Where(m => m.Room == room).Select(m => m.Seq).DefaultIfEmpty(0).Max();
                if (!call.Account.ReadMarks.TryGetValue(room, out long was) || seq > was) call.Account.ReadMarks[room] = seq;
                return Reply.Ok(new { acknowledged = true });
            });
            On("GET", "/chat/conversations", Access.Account, call =>
            {
                Account me = call.Account;
                var items = me.Friends.Keys.Select(AccountById).Where(f => f != null).Select(f => (Peer: f, Room: DmRoom(me.Id, f.Id)))
                    .Select(x => (x.Peer, x.Room, Last: ChatMessages.LastOrDefault(m => m.Room == x.Room))).Where(x => x.Last != null)
                    .OrderByDescending(x => x.Last.Seq)
                    .Select(x => (object)new
                    {
                        room = x.Room, peer = new { solvedex_id = x.Peer.Id, display_name = x.Peer.DisplayName, handle = x.Peer.Handle },
                        last_message_preview = x.Last.Body.Length > 80 ? x.Last.Body.Substring(0, 80) : x.Last.Body,
                        unread = x.Last.Author != me.Id && (!me.ReadMarks.TryGetValue(x.Room, out long r) || r < x.Last.Seq), last_message_at = Iso(x.Last.SentAt),
                    }).ToList();
                return Page(call, items);
            });
            On("POST", "/chat/messages/{id}/reports", Access.Account, call =>
            {
                ChatMessage m = ChatMessages.FirstOrDefault(x => x.Id == call.P("id"));
                if (m == null || MemberRoom(call, m.Room) == null) return Reply.Error(404, "chat_message_not_found");
                ChatReports.Add((m.Id, call.Account.Id, call.Str("reason_code") ?? "", DateTime.UtcNow));
                return Reply.With(202, new { status = "received", report_id = "rep_" + Hex(32) });
            });

            On("POST", "/contexts/presence", Access.Account, call =>
            {
                string code = (call.Str("code") ?? "").Trim().ToUpperInvariant();
                if (code.Length < 4 || code.Length > 12) return Reply.Error(422, "lobby_code_invalid");
                call.Account.LobbyCode = code;
                call.Account.LobbySeen = DateTime.UtcNow;
                return Reply.Ok(new { ttl_seconds = LobbyTtlSeconds, chat_room = LobbyRoom(code), code });
            });
            On("POST", "/contexts/presence/leave", Access.Account, call => { call.Account.LobbyCode = null; return Reply.NoContent(); });
            On("GET", "/contexts/roster", Access.Account, call =>
            {
                string code = InLobby(call.Account) ? call.Account.LobbyCode : null;
                if (code == null) return Reply.Error(404, "context_not_found");
                return Reply.Ok(new
                {
                    code, members = LobbyMembers(code)
                        .Select(a => new { solvedex_id = a.Id, display_name = a.DisplayName, handle = a.Handle, is_me = a == call.Account }),
                });
            });
            On("GET", "/profiles/{id}/characters", Access.Account, call =>
            {
                Account a = AccountById(call.P("id"));
                if (a == null) return Reply.Error(404, "profile_not_found");
                return Reply.Ok(new { solvedex_id = a.Id, display_name = a.DisplayName, loadout_sharing = "off", characters = new object[0] });
            });
        }

        private bool InLobby(Account a) => a.LobbyCode != null && DateTime.UtcNow - a.LobbySeen < TimeSpan.FromSeconds(LobbyTtlSeconds);

        private static string LobbyRoom(string code) => "lobby_" + code;

        /// <summary>Who may read and write a room: the two friends of a private room, a party's members, the accounts present in a lobby.</summary>
        /// <summary>The room's members, when the caller is one of them.</summary>
        private List<string> MemberRoom(Call call, string room) => RoomMembers(room) is List<string> m && m.Contains(call.Account.Id) ? m : null;

        private IEnumerable<Account> LobbyMembers(string code) => Accounts.Values.Where(a => InLobby(a) && a.LobbyCode == code);

        private List<string> RoomMembers(string room)
        {
            if (room == null) return null;
            if (room.StartsWith("dm_", StringComparison.Ordinal))
            {
                string[] ids = room.Substring(3).Split('_').Where(s => s.Length > 0).ToArray();
                if (ids.Length != 4) return null;
                string a = ids[0] + "_" + ids[1], b = ids[2] + "_" + ids[3];
                Account x = AccountById(a), y = AccountById(b);
                return x != null && y != null && x.Friends.ContainsKey(y.Id) ? new List<string> { a, b } : null;
            }
            if (room.StartsWith("party_", StringComparison.Ordinal))
                return Parties.TryGetValue(room.Substring(6), out Party p) ? new List<string>(p.Members) : null;
            if (room.StartsWith("lobby_", StringComparison.Ordinal))
            {
                string code = room.Substring(6);
                return LobbyMembers(code).Select(a => a.Id).ToList();
            }
            return null;
        }
    }
}
