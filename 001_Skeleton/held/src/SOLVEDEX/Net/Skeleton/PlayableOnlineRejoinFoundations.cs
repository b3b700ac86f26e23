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
            Registry = registry;
            this.admissions = (JoinAdmissionAttempt[])admissions.Clone();
            Packet = packet ?? throw new ArgumentNullException(nameof(packet));
            CatalogFingerprint = catalogFingerprint;
        }

        public JoinAdmissionRegistry Registry { get; }
        public PlayableOnlineLaunchPacket Packet { get; }
        public byte[] CatalogFingerprint { get; }

        /// <summary>Returns a copy that also carries the lobby's catalog fingerprint.</summary>
        public PlayableOnlineRejoinFoundations AttachCatalogFingerprint(byte[] catalogFingerprint)
        {
            return new PlayableOnlineRejoinFoundations(
                Registry, admissions, Packet, OnlineCastCatalogFingerprint.CopyValidated(catalogFingerprint));
        }

        public JoinAdmissionAttempt GetSeatAdmission(int seat)
        {
            return seat >= 0 && seat < admissions.Length ? admissions[seat] : null;
        }

        /// <summary>A successful rejoin replaces the seat's admission with the new one.</summary>
        public void ReplaceSeatAdmission(int seat, JoinAdmissionAttempt attempt)
        {
            if (seat < 0 || seat >= admissions.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(seat));
            }
            admissions[seat] = attempt;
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
                + " registre=" + (Registry != null ? "arme" : "inerte")
                + " empreinte=" + (CatalogFingerprint != null ? "oui" : "non");
        }
    }
}
