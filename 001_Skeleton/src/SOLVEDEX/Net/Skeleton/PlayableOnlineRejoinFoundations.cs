using System;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// What the server keeps from the lobby so that a player can come back into the match: the
    /// admission registry, the admission of each human seat, the launch packet and the catalog
    /// fingerprint the hello must carry.
    /// </summary>
    public sealed class PlayableOnlineRejoinFoundations
    {
        private readonly JoinAdmissionAttempt[] admissions;

        public PlayableOnlineRejoinFoundations(
            JoinAdmissionRegistry registry,
            JoinAdmissionAttempt[] admissions,
            PlayableOnlineLaunchPacket packet)
            : this(registry, admissions, packet, null)
        {
        }

        private PlayableOnlineRejoinFoundations(
            JoinAdmissionRegistry registry,
            JoinAdmissionAttempt[] admissions,
            PlayableOnlineLaunchPacket packet,
            byte[] catalogFingerprint)
        {
            if (admissions == null)
            {
                throw new ArgumentNullException(nameof(admissions));
            }
            AdmissionRegistry = registry;
            this.admissions = (JoinAdmissionAttempt[])admissions.Clone();
            Packet = packet ?? throw new ArgumentNullException(nameof(packet));
            CatalogFingerprint = catalogFingerprint;
        }

        public JoinAdmissionRegistry AdmissionRegistry { get; }
        public PlayableOnlineLaunchPacket Packet { get; }
        public byte[] CatalogFingerprint { get; }

        /// <summary>Returns a copy that also carries the lobby's catalog fingerprint.</summary>
        public PlayableOnlineRejoinFoundations AttachCatalogFingerprint(byte[] catalogFingerprint)
        {
            return new PlayableOnlineRejoinFoundations(
                AdmissionRegistry, admissions, Packet, OnlineCastCatalogFingerprint.CopyValidated(catalogFingerprint));
        }

        /// <summary>A copy of the catalog fingerprint, or null when the lobby gave none.</summary>
        public byte[] CopyCatalogFingerprint()
        {
            return CatalogFingerprint != null ? (byte[])CatalogFingerprint.Clone() : null;
        }

        public JoinAdmissionAttempt GetSeatAdmission(int seat)
        {
            return seat >= 0 && seat < admissions.Length ? admissions[seat] : null;
        }

        /// <summary>
        /// A successful rejoin replaces the seat's admission with the new one. True when the
        /// stored admission changed.
        /// </summary>
        public bool ReplaceSeatAdmission(int seat, JoinAdmissionAttempt attempt)
        {
            if (seat < 0 || seat >= admissions.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(seat));
            }
            bool changed = !ReferenceEquals(admissions[seat], attempt);
            admissions[seat] = attempt;
            return changed;
        }

        public override string ToString()
        {
            int admitted = 0;
            for (int seat = 0; seat < admissions.Length; seat++)
            {
                if (admissions[seat] != null)
                {
                    admitted++;
                }
            }
            return "sieges=" + admissions.Length + " admis=" + admitted
                + " registre=" + (AdmissionRegistry != null ? "arme" : "inerte")
                + " empreinte=" + (CatalogFingerprint != null ? "oui" : "non");
        }
    }
}
