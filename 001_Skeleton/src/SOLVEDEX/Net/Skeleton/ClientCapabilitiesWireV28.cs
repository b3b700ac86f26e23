using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v28 des capacités du client : type(1) puis un masque u32. Le bit 0 demande l'état
    /// exact de soi (la prédiction), le bit 1 l'écho local du trajet.
    /// </summary>
    public static class ClientCapabilitiesWireV28
    {
        public const byte MessageType = OnlineProtocolV28.ClientCapabilitiesMessage;
        public const int PayloadBytes = 4;
        public const int MessageBytes = 5;
        public const uint ExactSelf = 1u;
        public const uint LocalPathEcho = 2u;
        public const uint KnownMask = ExactSelf | LocalPathEcho;

        public static uint Resolve(bool predictionEnabled, bool localPathEchoEnabled)
        {
            return (predictionEnabled ? ExactSelf : 0u) | (localPathEchoEnabled ? LocalPathEcho : 0u);
        }

        public static void Write(ref DataStreamWriter writer, uint capabilities)
        {
            writer.WriteByte(MessageType);
            writer.WriteUInt(capabilities);
        }

        /// <summary>
        /// The type byte is already consumed; exactly four bytes must remain, and no bit outside
        /// KnownMask may be set.
        /// </summary>
        public static bool TryRead(ref DataStreamReader reader, out uint capabilities, out string refusal)
        {
            capabilities = 0u;
            refusal = null;
            try
            {
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes) { refusal = "client_capabilities_truncated"; return false; }
                if (remaining > PayloadBytes) { refusal = "client_capabilities_trailing_bytes"; return false; }
                uint raw = reader.ReadUInt();
                if ((raw & ~KnownMask) != 0u) { refusal = "client_capabilities_reserved_bits"; return false; }
                capabilities = raw;
                return true;
            }
            catch (Exception ex)
            {
                capabilities = 0u;
                refusal = "client_capabilities_unreadable:" + ex.GetType().Name;
                return false;
            }
        }
    }
}
