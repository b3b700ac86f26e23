using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v15 du chargement de niveau (82) : époque(4), manche(4), carte(1), graine(4).
    /// </summary>
    public static class PlayableOnlineLevelTransitionWireV15
    {
        public const byte MessageType = 82;
        public const int PayloadBytes = 13;
        public const int MessageBytes = 1 + PayloadBytes;

        public static void Write(ref DataStreamWriter writer, in PlayableOnlineLevelTransitionFrameV15 frame)
        {
            writer.WriteByte(MessageType);
            writer.WriteUInt(frame.Epoch);
            writer.WriteUInt(unchecked((uint)frame.RoundNumber));
            writer.WriteByte(frame.MapId);
            writer.WriteUInt(frame.RoundSeed);
        }

        /// <summary>
        /// The type byte is already consumed; exactly the payload must remain. The values are
        /// not judged here: the caller checks the epoch and round against its own state.
        /// </summary>
        public static bool TryReadPayload(ref DataStreamReader reader, ref PlayableOnlineLevelTransitionFrameV15 frame)
        {
            try
            {
                if (reader.Length - reader.GetBytesRead() != PayloadBytes) return false;
                frame.Epoch = reader.ReadUInt();
                frame.RoundNumber = unchecked((int)reader.ReadUInt());
                frame.MapId = reader.ReadByte();
                frame.RoundSeed = reader.ReadUInt();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
