// Stand-in for Unity Transport: pipeline handles, stage ids and the three stage types the game builds pipelines from.
using System;

namespace Unity.Networking.Transport
{
    public interface INetworkPipelineStage
    {
    }

    public struct ReliableSequencedPipelineStage : INetworkPipelineStage
    {
    }

    public struct UnreliableSequencedPipelineStage : INetworkPipelineStage
    {
    }

    public struct SimulatorPipelineStage : INetworkPipelineStage
    {
    }

    public struct NetworkPipeline : IEquatable<NetworkPipeline>
    {
        // 0 is the default pipeline (no stage); created pipelines count from 1.
        internal int Id;

        internal NetworkPipeline(int id)
        {
            Id = id;
        }

        public static NetworkPipeline Null => default(NetworkPipeline);

        public bool Equals(NetworkPipeline other) => Id == other.Id;

        public override bool Equals(object obj) => obj is NetworkPipeline other && Equals(other);

        public override int GetHashCode() => Id;

        public static bool operator ==(NetworkPipeline left, NetworkPipeline right) => left.Id == right.Id;

        public static bool operator !=(NetworkPipeline left, NetworkPipeline right) => left.Id != right.Id;

        public override string ToString() => "NetworkPipeline[" + Id + "]";
    }

    public struct NetworkPipelineStageId : IEquatable<NetworkPipelineStageId>
    {
        internal Type StageType;

        public static NetworkPipelineStageId Get<T>() where T : struct, INetworkPipelineStage
        {
            return new NetworkPipelineStageId { StageType = typeof(T) };
        }

        public bool Equals(NetworkPipelineStageId other) => StageType == other.StageType;

        public override bool Equals(object obj) => obj is NetworkPipelineStageId other && Equals(other);

        public override int GetHashCode() => StageType == null ? 0 : StageType.GetHashCode();
    }
}
