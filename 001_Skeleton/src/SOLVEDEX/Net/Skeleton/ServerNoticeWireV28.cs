/*
 * Writes and reads the two-byte server notice message: type byte 98 followed by one code byte in
 * 1..5. TryWrite emits both bytes. TryRead and TryDecode only see the payload after the type byte
 * has been consumed, and they accept exactly one byte. Failures come back as short refusal strings
 * rather than exceptions. Label turns a code into log text.
 */
using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Symétrie wire des CONTRAT v28 : seul le code est ajouté après type(1).
    /// </summary>
    public static class ServerNoticeWireV28
    {
        public const byte MessageType = 98;
        public const int PayloadBytes = 1;
        public const int MessageBytes = 2;

        public static bool IsKnown(byte code)
        {
            // The range 1..5 matches the five codes that Label names; 0 (Unknown) and values of 6
            // and above are rejected.
            return code >= 1 && code <= 5;
        }

        public static bool TryWrite(ref DataStreamWriter writer, ServerNoticeCode code)
        {
            // Returns before writing, so an unknown code leaves the writer untouched.
            if (!IsKnown((byte)code)) return false;
            writer.WriteByte(MessageType);
            writer.WriteByte((byte)code);
            return true;
        }

        public static bool TryRead(ref DataStreamReader reader, out ServerNoticeCode code, out string refusal)
        {
            code = ServerNoticeCode.Unknown;
            refusal = null;
            try
            {
                // Counts from the current read position, so the caller must already have read the
                // type byte: a 2-byte message leaves 1 here.
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes) { refusal = "server_notice_truncated"; return false; }
                if (remaining > PayloadBytes) { refusal = "server_notice_trailing_bytes"; return false; }
                byte raw = reader.ReadByte();
                if (!IsKnown(raw)) { refusal = "server_notice_code_unknown"; return false; }
                code = (ServerNoticeCode)raw;
                return true;
            }
            catch (Exception ex)
            {
                // Any reader exception becomes a refusal that carries the exception type name, and
                // code is reset to Unknown.
                code = ServerNoticeCode.Unknown;
                refusal = "server_notice_unreadable:" + ex.GetType().Name;
                return false;
            }
        }

        public static bool TryDecode(byte[] data, int start, int length,
            out ServerNoticeCode code, out string refusal)
        {
            code = ServerNoticeCode.Unknown;
            refusal = null;
            // Rejects a slice that falls outside the array before any byte is indexed.
            if (data == null || start < 0 || length < 0 || start + length > data.Length)
            { refusal = "server_notice_truncated:buffer"; return false; }
            if (length < PayloadBytes) { refusal = "server_notice_truncated"; return false; }
            if (length > PayloadBytes) { refusal = "server_notice_trailing_bytes"; return false; }
            // Only data[start] is inspected, since the length checks above have already pinned the
            // slice to one byte.
            if (!IsKnown(data[start])) { refusal = "server_notice_code_unknown"; return false; }
            code = (ServerNoticeCode)data[start];
            return true;
        }

        public static string Label(ServerNoticeCode code)
        {
            switch (code)
            {
                case ServerNoticeCode.VictoryOffered: return "offre-de-victoire";
                case ServerNoticeCode.VictoryOfferWithdrawn: return "offre-retiree";
                case ServerNoticeCode.ReturnDeferred: return "retour-reporte";
                case ServerNoticeCode.WaitingClosed: return "attente-close";
                case ServerNoticeCode.AbsencePronounced: return "absence-prononcee";
                default: return "inconnu";
            }
        }
    }
}
