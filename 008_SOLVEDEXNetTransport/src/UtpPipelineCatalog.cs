/*
 * Fixes which five transport streams a driver gets, and the stage kind each uses, in a set order
 * from ordinal 0 to 4. GetByOrdinal holds the single mapping, and Get resolves an id through the
 * same ordinals, so both lookups always agree.
 */
using System;

namespace SOLVEDEX.Net.Transport
{
    /// <summary>
    /// Identifies every transport stream before UTP allocates native pipeline
    /// handles.
    /// </summary>
    public enum UtpPipelineId
    {
        /// <summary>
        /// Zero is reserved so that a default-initialized id is never a real stream; catalog
        /// lookups throw for it.
        /// </summary>
        Invalid = 0,
        ControlReliable = 1,
        CommandStream = 2,
        SnapshotStream = 3,
        EventStream = 4,
        TimeStream = 5
    }

    public enum UtpPipelineStageKind
    {
        /// <summary>
        /// Zero marks an unset kind, and no catalog descriptor uses it.
        /// </summary>
        Invalid = 0,
        ReliableSequenced = 1,
        UnreliableSequenced = 2
    }

    public readonly struct UtpPipelineDescriptor
    {
        public UtpPipelineId Id { get; }

        public UtpPipelineStageKind StageKind { get; }

        /// <summary>
        /// The constructor is internal, so outside this assembly descriptors can be obtained only
        /// from the catalog.
        /// </summary>
        internal UtpPipelineDescriptor(
            UtpPipelineId id,
            UtpPipelineStageKind stageKind)
        {
            Id = id;
            StageKind = stageKind;
        }
    }

    /// <summary>
    /// Deterministically orders every transport stream exactly once. Driver
    /// creation reads this catalog in ordinal order.
    /// </summary>
    public static class UtpPipelineCatalog
    {
        /// <summary>
        /// Must equal the number of cases in GetByOrdinal. The plan loops over ordinals 0 to Count
        /// - 1, and any ordinal past the last case throws.
        /// </summary>
        public const int Count = 5;

        public static UtpPipelineDescriptor GetByOrdinal(int ordinal)
        {
            switch (ordinal)
            {
                // Only the control stream is reliable; the other four are unreliable but
                // sequenced.
                case 0:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.ControlReliable,
                        UtpPipelineStageKind.ReliableSequenced);
                case 1:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.CommandStream,
                        UtpPipelineStageKind.UnreliableSequenced);
                case 2:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.SnapshotStream,
                        UtpPipelineStageKind.UnreliableSequenced);
                case 3:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.EventStream,
                        UtpPipelineStageKind.UnreliableSequenced);
                case 4:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.TimeStream,
                        UtpPipelineStageKind.UnreliableSequenced);
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(ordinal),
                        ordinal,
                        "Unknown pipeline ordinal.");
            }
        }

        /// <summary>
        /// Each id maps to the ordinal that builds its own descriptor, so Get(id).Id equals id for
        /// every valid id.
        /// </summary>
        public static UtpPipelineDescriptor Get(UtpPipelineId id)
        {
            switch (id)
            {
                case UtpPipelineId.ControlReliable:
                    return GetByOrdinal(0);
                case UtpPipelineId.CommandStream:
                    return GetByOrdinal(1);
                case UtpPipelineId.SnapshotStream:
                    return GetByOrdinal(2);
                case UtpPipelineId.EventStream:
                    return GetByOrdinal(3);
                case UtpPipelineId.TimeStream:
                    return GetByOrdinal(4);
                // Invalid and undefined values throw, matching GetByOrdinal's out-of-range
                // behavior.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(id),
                        id,
                        "Unknown pipeline id.");
            }
        }
    }
}
