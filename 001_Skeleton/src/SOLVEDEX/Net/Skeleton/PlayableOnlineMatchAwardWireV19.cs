using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v19 des récompenses de fin de match (90) : événement de fin de match(4), acteurs(1),
    /// puis MaxAwardsPerActor identifiants d'une octet par acteur. Dans le bloc d'un acteur, un 0
    /// clôt la liste et tout ce qui le suit vaut 0.
    /// </summary>
    public static class PlayableOnlineMatchAwardWireV19
    {
        public const byte MessageType = 90;
        public const int MaxAwardsPerActor = 3;

        public static int PayloadBytes(int actorCount)
        {
            return 5 + actorCount * MaxAwardsPerActor;
        }

        public static int PacketBytes(int actorCount)
        {
            return 1 + PayloadBytes(actorCount);
        }

        public static bool IsValid(in PlayableOnlineMatchAwardFrameV19 frame)
        {
            if (frame.MatchEventId == 0u || !OnlineSessionPolicy.IsSupportedPlayerCount(frame.ActorCount))
                return false;
            byte[] ids = frame.AwardIds;
            if (ids == null || ids.Length != frame.ActorCount * MaxAwardsPerActor) return false;
            for (int actor = 0; actor < frame.ActorCount; actor++)
            {
                bool ended = false;
                for (int i = 0; i < MaxAwardsPerActor; i++)
                {
                    byte id = ids[actor * MaxAwardsPerActor + i];
                    if (id == PlayableOnlineMatchAwardCatalogV19.EmptyId) { ended = true; continue; }
                    if (ended || id < PlayableOnlineMatchAwardCatalogV19.FirstAwardId ||
                        id > PlayableOnlineMatchAwardCatalogV19.LastAwardId)
                        return false;
                }
            }
            return true;
        }

        /// <summary>A frame over a copy of the ids, so the caller's array can change afterwards.</summary>
        public static bool TryCreate(uint matchEventId, int actorCount, byte[] awardIds,
            out PlayableOnlineMatchAwardFrameV19 frame)
        {
            frame = default(PlayableOnlineMatchAwardFrameV19);
            if (awardIds == null || actorCount < 0 || actorCount > byte.MaxValue) return false;
            var candidate = new PlayableOnlineMatchAwardFrameV19
            {
                MatchEventId = matchEventId,
                ActorCount = (byte)actorCount,
                AwardIds = (byte[])awardIds.Clone()
            };
            if (!IsValid(in candidate)) return false;
            frame = candidate;
            return true;
        }

        public static void Write(ref DataStreamWriter writer, ref PlayableOnlineMatchAwardFrameV19 frame)
        {
            writer.WriteByte(MessageType);
            writer.WriteUInt(frame.MatchEventId);
            writer.WriteByte(frame.ActorCount);
            for (int i = 0; i < frame.AwardIds.Length; i++)
            {
                writer.WriteByte(frame.AwardIds[i]);
            }
        }

        /// <summary>
        /// The type byte is already consumed; the payload must be exactly as long as the roster
        /// makes it, name that roster's actor count, and pass IsValid.
        /// </summary>
        public static bool TryReadPayload(ref DataStreamReader reader, int actorCount,
            ref PlayableOnlineMatchAwardFrameV19 frame)
        {
            try
            {
                if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) ||
                    reader.Length - reader.GetBytesRead() != PayloadBytes(actorCount))
                    return false;
                var parsed = new PlayableOnlineMatchAwardFrameV19
                {
                    MatchEventId = reader.ReadUInt(),
                    ActorCount = reader.ReadByte(),
                    AwardIds = new byte[actorCount * MaxAwardsPerActor]
                };
                if (parsed.ActorCount != actorCount) return false;
                for (int i = 0; i < parsed.AwardIds.Length; i++)
                {
                    parsed.AwardIds[i] = reader.ReadByte();
                }
                if (!IsValid(in parsed)) return false;
                frame = parsed;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
