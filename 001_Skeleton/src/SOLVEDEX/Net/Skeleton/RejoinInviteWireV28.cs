using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v28 de l'invitation au retour : type(1), manche(4), époque(4), époque de revanche(4),
    /// masque des bots(1), vainqueur(1, 255 pour aucun), puis un score empaqueté(4) par siège.
    /// </summary>
    public static class RejoinInviteWireV28
    {
        public const byte MessageType = OnlineProtocolV28.RejoinInviteMessage;
        private const int FixedPayloadBytes = 14;

        public static int PayloadBytes(int slotCount)
        {
            return FixedPayloadBytes + 4 * slotCount;
        }

        public static int MessageBytes(int slotCount)
        {
            return 1 + PayloadBytes(slotCount);
        }

        public static string DescribeViolation(ref RejoinInviteV28 invite, int slotCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(slotCount)) return "rejoin_invite_actor_count_invalid";
            if (invite.RoundNumber < 1) return "rejoin_invite_round_invalid";
            if (invite.Epoch == 0u) return "rejoin_invite_epoch_zero";
            if ((invite.BotMask & ~OnlineSessionPolicy.OccupiedMaskForCount(slotCount)) != 0)
                return "rejoin_invite_mask_out_of_roster";
            if (invite.WinnerSlot < -1 || invite.WinnerSlot >= slotCount) return "rejoin_invite_winner_out_of_range";
            if (invite.PackedScores == null || invite.PackedScores.Length < slotCount) return "rejoin_invite_scores_missing";
            return null;
        }

        public static bool TryWrite(ref DataStreamWriter writer, ref RejoinInviteV28 invite, int slotCount)
        {
            if (DescribeViolation(ref invite, slotCount) != null) return false;
            writer.WriteByte(MessageType);
            writer.WriteUInt(unchecked((uint)invite.RoundNumber));
            writer.WriteUInt(invite.Epoch);
            writer.WriteUInt(invite.RematchEpoch);
            writer.WriteByte(invite.BotMask);
            writer.WriteByte(invite.WinnerSlot < 0 ? (byte)255 : (byte)invite.WinnerSlot);
            for (int slot = 0; slot < slotCount; slot++)
            {
                writer.WriteUInt(unchecked((uint)invite.PackedScores[slot]));
            }
            return true;
        }

        /// <summary>
        /// The type byte is already consumed; the payload must be exactly as long as the roster
        /// makes it, and the invite read must pass DescribeViolation.
        /// </summary>
        public static bool TryRead(ref DataStreamReader reader, int slotCount,
            ref RejoinInviteV28 invite, ref string refusal)
        {
            try
            {
                if (!OnlineSessionPolicy.IsSupportedPlayerCount(slotCount))
                { refusal = "rejoin_invite_actor_count_invalid"; return false; }
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes(slotCount)) { refusal = "rejoin_invite_truncated"; return false; }
                if (remaining > PayloadBytes(slotCount)) { refusal = "rejoin_invite_trailing_bytes"; return false; }
                var parsed = new RejoinInviteV28
                {
                    RoundNumber = unchecked((int)reader.ReadUInt()),
                    Epoch = reader.ReadUInt(),
                    RematchEpoch = reader.ReadUInt(),
                    BotMask = reader.ReadByte()
                };
                byte winner = reader.ReadByte();
                parsed.WinnerSlot = winner == 255 ? -1 : winner;
                parsed.PackedScores = new int[slotCount];
                for (int slot = 0; slot < slotCount; slot++)
                {
                    parsed.PackedScores[slot] = unchecked((int)reader.ReadUInt());
                }
                string violation = DescribeViolation(ref parsed, slotCount);
                if (violation != null) { refusal = violation; return false; }
                invite = parsed;
                return true;
            }
            catch (Exception ex)
            {
                refusal = "rejoin_invite_unreadable:" + ex.GetType().Name;
                return false;
            }
        }
    }
}
