using System;
using System.Text;
using SOLVEDEX.Net.Attestation;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Admission of one connection before it takes a seat. After its type byte the ClientHello
    /// carries the protocol byte, the 8-byte catalog fingerprint, then the lengths of the join ticket and of the
    /// client's public key (both 0 for an anonymous hello) followed by their bytes. An unarmed
    /// server admits anonymous hellos at once; an armed one answers a ticket with a 32-byte
    /// challenge and admits on a valid ClientProof.
    /// </summary>
    public static class JoinAdmissionHandshake
    {
        public const byte ClientHelloMessage = 1;
        public const byte VersionRejectedMessage = 3;
        public const byte ServerChallengeMessage = 16;
        public const byte ClientProofMessage = 17;
        public const byte AdmissionRejectedMessage = 18;
        public const byte CatalogRejectedMessage = 19;
        /// <summary>Protocol byte, fingerprint and the two lengths, after the type byte.</summary>
        public const int ClientHelloHeaderLength = 13;
        public const int MaximumTicketLength = 4096;
        public const int MaximumPublicKeyLength = 1024;
        public const int MaximumProofLength = 1024;

        public static void Process<TConnection>(
            ref TConnection connection,
            JoinAdmissionRegistry registry,
            byte protocolVersion,
            byte[] catalogFingerprint,
            byte messageType,
            ref DataStreamReader reader)
            where TConnection : IJoinAdmissionConnection
        {
            if (messageType == ClientHelloMessage)
            {
                ProcessHello(ref connection, registry, protocolVersion, catalogFingerprint, ref reader);
                return;
            }
            if (messageType == ClientProofMessage)
            {
                ProcessProof(ref connection, registry, ref reader);
                return;
            }
            // Nothing but the handshake is read from a connection without a seat.
            connection.RequestRelease("message-before-admission");
        }

        private static void ProcessHello<TConnection>(
            ref TConnection connection,
            JoinAdmissionRegistry registry,
            byte protocolVersion,
            byte[] catalogFingerprint,
            ref DataStreamReader reader)
            where TConnection : IJoinAdmissionConnection
        {
            // The type byte may or may not be part of the reader (a queued hello keeps only its
            // payload), so lengths are measured from the read position.
            if (reader.Length - reader.GetBytesRead() < ClientHelloHeaderLength)
            {
                Reject(ref connection, JoinAdmissionReason.MalformedHello);
                return;
            }
            byte received = reader.ReadByte();
            if (received != protocolVersion)
            {
                UnityEngine.Debug.LogWarning(
                    "[SOLVEDEXNet] " + connection.LogTag + "_VERSION_REJECTED side=server expected="
                    + protocolVersion + " received=" + received + " action=refused");
                Answer(ref connection, connection.SendVersionRejected(protocolVersion, received),
                    VersionRejectedMessage);
                return;
            }
            byte[] fingerprint = new byte[OnlineCastCatalogFingerprint.Length];
            for (int i = 0; i < fingerprint.Length; i++)
            {
                fingerprint[i] = reader.ReadByte();
            }
            if (!OnlineCastCatalogFingerprint.Matches(fingerprint, catalogFingerprint))
            {
                UnityEngine.Debug.LogWarning(
                    "[SOLVEDEXNet] " + connection.LogTag + "_CATALOG_REJECTED side=server action=refused");
                Answer(ref connection, connection.SendCatalogRejected(), CatalogRejectedMessage);
                return;
            }
            int ticketLength = reader.ReadUShort();
            int keyLength = reader.ReadUShort();
            if (ticketLength > MaximumTicketLength || keyLength > MaximumPublicKeyLength
                || reader.Length - reader.GetBytesRead() != ticketLength + keyLength)
            {
                Reject(ref connection, JoinAdmissionReason.MessageLengthInvalid);
                return;
            }
            if (registry == null)
            {
                if (ticketLength != 0 || keyLength != 0)
                {
                    Reject(ref connection, JoinAdmissionReason.TicketUnexpectedForInertServer);
                    return;
                }
                connection.Admit();
                return;
            }
            if (ticketLength == 0 || keyLength == 0)
            {
                Reject(ref connection, JoinAdmissionReason.TicketRequired);
                return;
            }
            byte[] ticketBytes = new byte[ticketLength];
            for (int i = 0; i < ticketLength; i++)
            {
                ticketBytes[i] = reader.ReadByte();
            }
            byte[] clientKey = new byte[keyLength];
            for (int i = 0; i < keyLength; i++)
            {
                clientKey[i] = reader.ReadByte();
            }
            string ticket = Encoding.ASCII.GetString(ticketBytes);
            JoinAdmissionReason reason;
            JoinAdmissionAttempt attempt = connection.Attempt;
            if (attempt != null && attempt.IsInProgress)
            {
                // A resent hello for the open attempt gets the same challenge again.
                if (!attempt.MatchesHello(ticket, clientKey))
                {
                    registry.Release(attempt);
                    Reject(ref connection, JoinAdmissionReason.AdmissionStateInvalid);
                    return;
                }
                if (!registry.TryAcceptHelloReplay(attempt, out reason))
                {
                    Reject(ref connection, reason);
                    return;
                }
                SendChallenge(ref connection, attempt);
                return;
            }
            if (!registry.TryBegin(ticket, clientKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out attempt, out reason))
            {
                Reject(ref connection, reason);
                return;
            }
            connection.Attempt = attempt;
            SendChallenge(ref connection, attempt);
        }

        private static void ProcessProof<TConnection>(
            ref TConnection connection,
            JoinAdmissionRegistry registry,
            ref DataStreamReader reader)
            where TConnection : IJoinAdmissionConnection
        {
            JoinAdmissionAttempt attempt = connection.Attempt;
            if (registry == null || attempt == null)
            {
                Reject(ref connection, JoinAdmissionReason.AdmissionStateInvalid);
                return;
            }
            int proofLength = reader.Length - reader.GetBytesRead();
            if (proofLength <= 0 || proofLength > MaximumProofLength)
            {
                registry.Release(attempt);
                Reject(ref connection, JoinAdmissionReason.ProofLengthInvalid);
                return;
            }
            byte[] proof = new byte[proofLength];
            for (int i = 0; i < proofLength; i++)
            {
                proof[i] = reader.ReadByte();
            }
            JoinAdmissionReason reason;
            if (!registry.TryComplete(attempt, proof, out reason))
            {
                Reject(ref connection, reason);
                return;
            }
            connection.Admit();
        }

        private static void SendChallenge<TConnection>(ref TConnection connection, JoinAdmissionAttempt attempt)
            where TConnection : IJoinAdmissionConnection
        {
            JoinAdmissionSendResult result = connection.SendServerChallenge(attempt.CopyNonce());
            if (result == JoinAdmissionSendResult.PeerUnreachable)
            {
                connection.ReleaseUnreachable(ServerChallengeMessage);
                return;
            }
            if (result == JoinAdmissionSendResult.Sent)
            {
                connection.FlushSend();
            }
        }

        /// <summary>
        /// Sends AdmissionRejected with the reason and lets the connection linger so the refusal
        /// is delivered before it closes.
        /// </summary>
        public static void Reject<TConnection>(ref TConnection connection, JoinAdmissionReason reason)
            where TConnection : IJoinAdmissionConnection
        {
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] " + connection.LogTag + "_ADMISSION_REJECTED reason="
                + JoinAdmissionReasonCode.Describe(reason));
            Answer(ref connection, connection.SendAdmissionRejected(reason), AdmissionRejectedMessage);
        }

        /// <summary>
        /// An open attempt past its deadline is released and refused. Returns true in that case.
        /// </summary>
        public static bool ExpireIfNeeded<TConnection>(ref TConnection connection, JoinAdmissionRegistry registry)
            where TConnection : IJoinAdmissionConnection
        {
            if (registry == null || connection.Attempt == null || !registry.TryExpire(connection.Attempt))
            {
                return false;
            }
            Reject(ref connection, JoinAdmissionReason.AdmissionExpired);
            return true;
        }

        public static bool TryWriteServerChallenge(ref DataStreamWriter writer, byte[] nonce)
        {
            if (nonce == null || nonce.Length != JoinAdmissionRegistry.NonceLength)
            {
                return false;
            }
            writer.WriteByte(ServerChallengeMessage);
            for (int i = 0; i < nonce.Length; i++)
            {
                writer.WriteByte(nonce[i]);
            }
            return !writer.HasFailedWrites;
        }

        public static void WriteAdmissionRejected(ref DataStreamWriter writer, JoinAdmissionReason reason)
        {
            writer.WriteByte(AdmissionRejectedMessage);
            writer.WriteByte((byte)reason);
        }

        private static void Answer<TConnection>(ref TConnection connection, JoinAdmissionSendResult result, byte message)
            where TConnection : IJoinAdmissionConnection
        {
            if (result == JoinAdmissionSendResult.PeerUnreachable)
            {
                connection.ReleaseUnreachable(message);
                return;
            }
            if (result == JoinAdmissionSendResult.Sent)
            {
                connection.FlushSend();
            }
            connection.BeginRejectionLinger();
        }
    }
}
