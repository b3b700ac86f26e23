/*
 * Admits joining clients in two steps and owns the ephemeral RSA key a client uses to answer.
 * TryBegin validates a compact ticket through JoinTicketValidator, reserves its ticket id and
 * issues a random nonce with a five-second monotonic deadline. TryComplete then checks an RSA
 * signature over that nonce, moves the ticket id from the reserved set to the used set and claims
 * the account. The three id sets are state shared by all attempts of one registry, and Release is
 * what frees a pending reservation or a claimed account. JoinEphemeralKey keeps a lease count so
 * one RSA key can be shared and is disposed only when the last lease ends.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SOLVEDEX.Net.Attestation
{
    public static class JoinAdmissionReasonCode
    {
        /// <summary>
        /// Maps each listed reason to a stable kebab-case code; None and any value not listed fall
        /// to the default and give "none".
        /// </summary>
        public static string Describe(JoinAdmissionReason reason)
        {
            switch (reason)
            {
                case JoinAdmissionReason.TicketRequired: return "ticket-required";
                case JoinAdmissionReason.TicketFormatInvalid: return "ticket-format-invalid";
                case JoinAdmissionReason.TicketHeaderInvalid: return "ticket-header-invalid";
                case JoinAdmissionReason.TicketKeyUnknown: return "ticket-key-unknown";
                case JoinAdmissionReason.TicketSignatureInvalid: return "ticket-signature-invalid";
                case JoinAdmissionReason.TicketPayloadInvalid: return "ticket-payload-invalid";
                case JoinAdmissionReason.TicketMatchMismatch: return "ticket-match-mismatch";
                case JoinAdmissionReason.TicketExpired: return "ticket-expired";
                case JoinAdmissionReason.TicketReplay: return "ticket-replay";
                case JoinAdmissionReason.AccountDuplicate: return "account-duplicate";
                case JoinAdmissionReason.ClientPublicKeyInvalid: return "client-public-key-invalid";
                case JoinAdmissionReason.ConfirmationMismatch: return "confirmation-mismatch";
                case JoinAdmissionReason.ProofLengthInvalid: return "proof-length-invalid";
                case JoinAdmissionReason.ProofInvalid: return "proof-invalid";
                case JoinAdmissionReason.MessageLengthInvalid: return "message-length-invalid";
                case JoinAdmissionReason.AdmissionStateInvalid: return "admission-state-invalid";
                case JoinAdmissionReason.AdmissionInternalFailure: return "admission-internal-failure";
                case JoinAdmissionReason.TicketUnexpectedForInertServer: return "ticket-unexpected-server-inert";
                case JoinAdmissionReason.AdmissionExpired: return "admission-expired";
                case JoinAdmissionReason.HelloReplayLimitExceeded: return "hello-replay-limit-exceeded";
                case JoinAdmissionReason.RejoinMatchOver: return "rejoin-match-over";
                case JoinAdmissionReason.RejoinNotParticipant: return "rejoin-not-participant";
                case JoinAdmissionReason.RejoinSeatBusy: return "rejoin-seat-busy";
                case JoinAdmissionReason.RejoinCapacity: return "rejoin-capacity";
                case JoinAdmissionReason.RejoinSeatLeft: return "rejoin-seat-left";
                case JoinAdmissionReason.LobbyFull: return "lobby-full";
                case JoinAdmissionReason.ServerBusy: return "server-busy";
                case JoinAdmissionReason.MalformedHello: return "malformed-hello";
                default: return "none";
            }
        }
    }

    /// <summary>
    /// Holds one admission in progress: the validated claims, a private copy of the client's public
    /// key, the nonce to be signed and the monotonic deadline, plus flags the registry flips as the
    /// attempt moves on.
    /// </summary>
    public sealed class JoinAdmissionAttempt
    {
        internal JoinAdmissionAttempt(JoinTicketClaims claims, string compactTicket, byte[] clientSpki,
            byte[] nonce, double deadlineSeconds)
        {
            Claims = claims;
            CompactTicket = compactTicket;
            ClientSpki = clientSpki;
            Nonce = nonce;
            DeadlineSeconds = deadlineSeconds;
        }

        internal JoinTicketClaims Claims { get; }
        internal string CompactTicket { get; }
        internal byte[] ClientSpki { get; }
        internal byte[] Nonce { get; }
        internal double DeadlineSeconds { get; }
        /// <summary>
        /// Set by TryComplete before the proof is checked, so a second proof for the same attempt
        /// is refused even if the first one failed.
        /// </summary>
        internal bool ProofConsumed { get; set; }
        /// <summary>
        /// Set once by Release; after that every registry call on the attempt refuses it or does
        /// nothing.
        /// </summary>
        internal bool Released { get; set; }
        /// <summary>
        /// True only while this attempt holds its account in the registry's active set, so Release
        /// knows to remove it.
        /// </summary>
        internal bool AccountClaimed { get; set; }
        /// <summary>
        /// Counts accepted hello replays; TryAcceptHelloReplay refuses once it reaches
        /// MaximumHelloReplays.
        /// </summary>
        internal int HelloReplayCount { get; set; }

        public string AccountId { get { return Claims.AccountId; } }
        public string TicketId { get { return Claims.TicketId; } }
        public string DisplayName { get { return Claims.DisplayName; } }
        public string DisplayNameDisposition { get { return Claims.DisplayNameDisposition; } }
        /// <summary>
        /// An attempt that has had a proof submitted is no longer in progress, even when that proof
        /// was accepted.
        /// </summary>
        public bool IsInProgress { get { return !Released && !ProofConsumed; } }

        /// <summary>
        /// Returns a copy so callers cannot change the nonce the proof will be checked against.
        /// </summary>
        public byte[] CopyNonce() { return (byte[])Nonce.Clone(); }

        /// <summary>
        /// Tells whether a repeated hello carries the same ticket text and the same client key
        /// bytes as the hello that began this attempt.
        /// </summary>
        public bool MatchesHello(string compactTicket, byte[] clientSpki)
        {
            if (!string.Equals(CompactTicket, compactTicket, StringComparison.Ordinal) ||
                clientSpki == null || clientSpki.Length != ClientSpki.Length)
            {
                return false;
            }
            // ORs together the XOR of every byte pair instead of returning at the first
            // difference, so the loop runs the full length whatever the input; any differing byte
            // leaves a nonzero bit.
            int difference = 0;
            for (int byteIndex = 0; byteIndex < ClientSpki.Length; byteIndex++)
            {
                difference |= ClientSpki[byteIndex] ^ clientSpki[byteIndex];
            }
            return difference == 0;
        }
    }

    /// <summary>
    /// Tracks admissions for the one hosted match of an armed environment. Ticket ids are reserved
    /// while an attempt is pending and moved to used once it completes, so a ticket is admitted at
    /// most once, and an account in activeAccounts blocks a second admission of the same account.
    /// The sets are plain HashSets with no locking.
    /// </summary>
    public sealed class JoinAdmissionRegistry
    {
        public const int NonceLength = 32;
        /// <summary>
        /// Seconds from TryBegin until the attempt expires, measured on the injected monotonic
        /// clock rather than on wall time.
        /// </summary>
        public const double AdmissionLifetimeSeconds = 5.0;
        public const int HandshakeTimeoutMilliseconds = 3000;
        public const int HelloReplayIntervalMilliseconds = 250;
        /// <summary>
        /// With replays 250 ms apart, 12 replays span 12 × 250 = 3000 ms, the same as
        /// HandshakeTimeoutMilliseconds.
        /// </summary>
        public const int MaximumHelloReplays = 12;

        private readonly HostedAttestationEnvironment environment;
        /// <summary>
        /// Clock in seconds used for deadlines; a caller can supply another clock through the
        /// second constructor.
        /// </summary>
        private readonly Func<double> monotonicSeconds;
        /// <summary>
        /// Ticket ids of attempts that have begun but are not yet completed or released.
        /// </summary>
        private readonly HashSet<string> reservedTicketIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ticket ids of completed admissions; nothing here removes them, so a completed ticket
        /// stays refused as a replay for the registry's lifetime.
        /// </summary>
        private readonly HashSet<string> usedTicketIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Account ids currently admitted; removed only by Release of an attempt that claimed the
        /// account.
        /// </summary>
        private readonly HashSet<string> activeAccounts = new HashSet<string>(StringComparer.Ordinal);

        public JoinAdmissionRegistry(HostedAttestationEnvironment environment)
            : this(environment, DefaultMonotonicSeconds)
        {
        }

        public JoinAdmissionRegistry(HostedAttestationEnvironment environment, Func<double> monotonicSeconds)
        {
            // Refuses an environment that is null or not armed, so ticket validation later always
            // runs against an armed environment.
            if (environment == null || !environment.IsArmed)
            {
                throw new ArgumentException("join-admission-not-armed", "environment");
            }
            this.environment = environment;
            this.monotonicSeconds = monotonicSeconds ?? throw new ArgumentNullException("monotonicSeconds");
        }

        public string HostedMatchId { get { return environment.HostedMatchId; } }

        /// <summary>
        /// Starts an admission. nowUnixSeconds is wall-clock time used only for the ticket expiry
        /// check, while the attempt deadline comes from the monotonic clock.
        /// </summary>
        public bool TryBegin(string compactTicket, byte[] clientPublicKeySpki, long nowUnixSeconds,
            out JoinAdmissionAttempt attempt, out JoinAdmissionReason reason)
        {
            attempt = null;
            try
            {
                JoinTicketClaims claims;
                if (!JoinTicketValidator.TryValidate(environment, compactTicket, clientPublicKeySpki,
                        nowUnixSeconds, out claims, out reason))
                {
                    return false;
                }
                // A ticket id that is already pending or already used is a replay, even when the
                // same client sends the same ticket again.
                if (usedTicketIds.Contains(claims.TicketId) || reservedTicketIds.Contains(claims.TicketId))
                {
                    reason = JoinAdmissionReason.TicketReplay;
                    return false;
                }

                // A fresh random nonce for each attempt, which the client must sign in
                // TryComplete; its 32 bytes match what BuildProofInput requires.
                byte[] nonce = new byte[NonceLength];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(nonce);
                }
                // Example: if the clock reads 100.0, the deadline is 105.0 and IsExpired becomes
                // true from 105.0 on.
                double deadlineSeconds = monotonicSeconds() + AdmissionLifetimeSeconds;
                // Reserved before the attempt is returned, so a second TryBegin with the same
                // ticket is refused while this one is pending.
                reservedTicketIds.Add(claims.TicketId);
                // The key bytes are cloned so later changes to the caller's array cannot alter
                // what MatchesHello and the proof check use.
                attempt = new JoinAdmissionAttempt(
                    claims,
                    compactTicket,
                    (byte[])clientPublicKeySpki.Clone(),
                    nonce,
                    deadlineSeconds);
                reason = JoinAdmissionReason.None;
                return true;
            }
            catch (Exception)
            {
                // Any exception from validation, the random source or the copy is reported as an
                // internal failure, and no attempt is returned.
                attempt = null;
                reason = JoinAdmissionReason.AdmissionInternalFailure;
                return false;
            }
        }

        /// <summary>
        /// Finishes an admission with the client's signature over the proof input. Every failure
        /// after the state check releases the attempt, so a pending attempt gets one proof only and
        /// its reservation is freed when that proof fails.
        /// </summary>
        public bool TryComplete(JoinAdmissionAttempt attempt, byte[] proofSignature,
            out JoinAdmissionReason reason)
        {
            if (attempt == null || attempt.Released || attempt.ProofConsumed)
            {
                reason = JoinAdmissionReason.AdmissionStateInvalid;
                return false;
            }
            if (IsExpired(attempt))
            {
                Release(attempt);
                reason = JoinAdmissionReason.AdmissionExpired;
                return false;
            }
            // Marked before verification, so a failed check still leaves the attempt consumed and
            // later proofs for it are refused.
            attempt.ProofConsumed = true;
            if (!JoinTicketValidator.TryVerifyProof(attempt.ClientSpki, attempt.Claims.MatchId,
                    attempt.AccountId, attempt.Nonce, proofSignature, out reason))
            {
                Release(attempt);
                return false;
            }
            // An account already admitted through another attempt blocks this one; the release
            // takes the ticket id out of the reserved set without marking it used.
            if (activeAccounts.Contains(attempt.AccountId))
            {
                Release(attempt);
                reason = JoinAdmissionReason.AccountDuplicate;
                return false;
            }
            // Moves the ticket id from reserved to used; if either step fails, the sets no longer
            // agree with the attempt, and this is reported as a state error.
            if (!reservedTicketIds.Remove(attempt.TicketId) || !usedTicketIds.Add(attempt.TicketId))
            {
                Release(attempt);
                reason = JoinAdmissionReason.AdmissionStateInvalid;
                return false;
            }
            activeAccounts.Add(attempt.AccountId);
            // Lets Release free the account later.
            attempt.AccountClaimed = true;
            reason = JoinAdmissionReason.None;
            return true;
        }


        /// <summary>
        /// Accepts a repeated hello for a pending attempt. Example: with a count of 11 the call
        /// succeeds and sets the count to 12; the next call finds 12, releases the attempt and
        /// reports the replay limit.
        /// </summary>
        public bool TryAcceptHelloReplay(JoinAdmissionAttempt attempt, out JoinAdmissionReason reason)
        {
            if (attempt == null || attempt.Released || attempt.ProofConsumed)
            {
                reason = JoinAdmissionReason.AdmissionStateInvalid;
                return false;
            }
            if (IsExpired(attempt))
            {
                Release(attempt);
                reason = JoinAdmissionReason.AdmissionExpired;
                return false;
            }
            if (attempt.HelloReplayCount >= MaximumHelloReplays)
            {
                Release(attempt);
                reason = JoinAdmissionReason.HelloReplayLimitExceeded;
                return false;
            }

            attempt.HelloReplayCount++;
            reason = JoinAdmissionReason.None;
            return true;
        }

        /// <summary>
        /// Releases a pending attempt whose deadline has passed and returns true; a completed,
        /// released or still-live attempt is left as it is, and the call returns false.
        /// </summary>
        public bool TryExpire(JoinAdmissionAttempt attempt)
        {
            if (attempt == null || attempt.Released || attempt.ProofConsumed || !IsExpired(attempt))
            {
                return false;
            }
            Release(attempt);
            return true;
        }

        /// <summary>
        /// Repeated calls are harmless because a second call finds Released set and returns. After
        /// completion it frees only the account, because the ticket id is already in the used set
        /// and stays there.
        /// </summary>
        public void Release(JoinAdmissionAttempt attempt)
        {
            if (attempt == null || attempt.Released)
            {
                return;
            }
            attempt.Released = true;
            reservedTicketIds.Remove(attempt.TicketId);
            if (attempt.AccountClaimed)
            {
                activeAccounts.Remove(attempt.AccountId);
                attempt.AccountClaimed = false;
            }
        }

        /// <summary>
        /// A clock that throws counts as expired, so callers release the attempt instead of keeping
        /// it pending.
        /// </summary>
        private bool IsExpired(JoinAdmissionAttempt attempt)
        {
            try
            {
                return monotonicSeconds() >= attempt.DeadlineSeconds;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to seconds; the value only has meaning as a difference between
        /// two readings.
        /// </summary>
        private static double DefaultMonotonicSeconds()
        {
            return System.Diagnostics.Stopwatch.GetTimestamp() /
                (double)System.Diagnostics.Stopwatch.Frequency;
        }
    }

    /// <summary>
    /// Wraps a non-persisted 2048-bit RSA key that signs join challenges and can be shared through
    /// a lease count.
    /// </summary>
    public sealed class JoinEphemeralKey : IDisposable
    {
        private RSACryptoServiceProvider rsa;
        private readonly byte[] publicKeySpki;
        private readonly object lifetimeGate = new object();
        /// <summary>
        /// Starts at 1 for the creator's lease; each Retain adds one, each Dispose removes one, and
        /// the RSA object is freed when the count reaches 0.
        /// </summary>
        private int leaseCount = 1;

        private JoinEphemeralKey(RSACryptoServiceProvider rsa, byte[] publicKeySpki)
        {
            this.rsa = rsa;
            this.publicKeySpki = publicKeySpki;
        }

        public string PublicKeyBase64 { get { return Convert.ToBase64String(publicKeySpki); } }

        public byte[] ExportPublicKeySpki() { return (byte[])publicKeySpki.Clone(); }

        /// <summary>
        /// Returns the same instance with one more lease, so every Retain must be paired with its
        /// own Dispose. It throws once the key has been freed, and the checked addition throws on
        /// overflow instead of wrapping.
        /// </summary>
        public JoinEphemeralKey Retain()
        {
            lock (lifetimeGate)
            {
                if (rsa == null || leaseCount <= 0)
                {
                    throw new ObjectDisposedException("JoinEphemeralKey");
                }
                leaseCount = checked(leaseCount + 1);
                return this;
            }
        }

        public static JoinEphemeralKey Create()
        {
            // Setting PersistKeyInCsp to false keeps the key out of the provider's key store.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            try
            {
                // Rejects a provider that did not honour the requested size, since the validator
                // accepts only 2048-bit keys.
                if (rsa.KeySize != 2048)
                {
                    throw new CryptographicException("join-key-size-invalid");
                }
                // Only the public parameters are exported to build the SPKI encoding.
                RSAParameters parameters = rsa.ExportParameters(false);
                byte[] publicKeySpki = RsaSubjectPublicKeyInfo.Encode(parameters);
                return new JoinEphemeralKey(rsa, publicKeySpki);
            }
            catch
            {
                // Frees the provider if any later step throws, because no wrapper owns it yet.
                rsa.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Signs the same proof input that TryVerifyProof rebuilds, using SHA-256 and PKCS #1 v1.5
        /// padding, so a 2048-bit key yields the 256-byte signature the verifier requires.
        /// </summary>
        public byte[] SignChallenge(string matchId, string accountId, byte[] nonce)
        {
            byte[] proofInput = JoinTicketValidator.BuildProofInput(matchId, accountId, nonce);
            try
            {
                // Signing under the lock keeps a concurrent final Dispose from freeing the
                // provider in the middle of a signature.
                lock (lifetimeGate)
                {
                    if (rsa == null || leaseCount <= 0)
                    {
                        throw new ObjectDisposedException("JoinEphemeralKey");
                    }
                    return rsa.SignData(proofInput, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            finally
            {
                // The input buffer is cleared on every exit, including when signing throws.
                Array.Clear(proofInput, 0, proofInput.Length);
            }
        }

        /// <summary>
        /// Drops one lease; calls made after the count has reached zero return quietly.
        /// </summary>
        public void Dispose()
        {
            RSACryptoServiceProvider disposableRsa = null;
            lock (lifetimeGate)
            {
                if (rsa == null || leaseCount <= 0)
                {
                    return;
                }
                leaseCount--;
                if (leaseCount == 0)
                {
                    disposableRsa = rsa;
                    rsa = null;
                }
            }
            // The provider is disposed outside the lock, so other callers waiting on the gate are
            // not held up during disposal.
            disposableRsa?.Dispose();
        }
    }
}
