using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v28 de l'intention du client : type(1) puis le code(1).
    /// </summary>
    public static class ClientIntentWireV28
    {
        public const byte MessageType = OnlineProtocolV28.ClientIntentMessage;
        public const int PayloadBytes = 1;
        public const int MessageBytes = 2;

        public static bool IsKnown(byte code)
        {
            return code >= (byte)ClientIntentCode.Background && code <= (byte)ClientIntentCode.ClaimVictory;
        }

        /// <summary>
        /// Unknown codes write nothing, so a refused call leaves the writer untouched.
        /// </summary>
        public static bool TryWrite(ref DataStreamWriter writer, ClientIntentCode code)
        {
            if (!IsKnown((byte)code)) return false;
            writer.WriteByte(MessageType);
            writer.WriteByte((byte)code);
            return true;
        }

        /// <summary>
        /// The type byte is already consumed; exactly one byte must remain.
        /// </summary>
        public static bool TryRead(ref DataStreamReader reader, out ClientIntentCode code, out string refusal)
        {
            code = default(ClientIntentCode);
            refusal = null;
            try
            {
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes) { refusal = "client_intent_truncated"; return false; }
                if (remaining > PayloadBytes) { refusal = "client_intent_trailing_bytes"; return false; }
                byte raw = reader.ReadByte();
                if (!IsKnown(raw)) { refusal = "client_intent_code_unknown"; return false; }
                code = (ClientIntentCode)raw;
                return true;
            }
            catch (Exception ex)
            {
                code = default(ClientIntentCode);
                refusal = "client_intent_unreadable:" + ex.GetType().Name;
                return false;
            }
        }

        public static string Label(ClientIntentCode code)
        {
            switch (code)
            {
                case ClientIntentCode.Background: return "fenetre-cachee";
                case ClientIntentCode.Foreground: return "fenetre-visible";
                case ClientIntentCode.Quit: return "quitter";
                case ClientIntentCode.ClaimVictory: return "victoire-reclamee";
                default: return "inconnu";
            }
        }
    }
}
