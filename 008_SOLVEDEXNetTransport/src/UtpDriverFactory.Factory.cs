/*
 * Builds Unity Transport drivers together with their five pipelines and hands each finished driver
 * to a UtpDriverOwner. Every public entry point fills a private UtpTarget with a profile, a
 * transport kind and optional DTLS material, runs it through UtpDriverPlan.Execute, and then takes
 * the committed owner out of the target. Between plan steps the target holds the native settings
 * and a candidate driver as shared state. Commit moves the driver into the owner, and Rollback
 * releases whatever the target still holds when any step throws. The multi-driver server path
 * builds each driver through the single-driver path and disposes any owner it has not yet passed
 * on.
 */
using System;
using SOLVEDEX.Net.Contracts;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using UnityEngine;

namespace SOLVEDEX.Net.Transport
{
    public static class UtpDriverFactory
    {
        /// <summary>
        /// Compatibility path for clients and tests. The server uses the
        /// canonical profile through this same construction method.
        /// </summary>
        public static UtpDriverOwner Create()
        {
            // Forwards the platform's default client transport to the canonical-profile overload;
            // no other work happens here.
            return Create(TransportSelection.PlatformClientDefault);
        }

        /// <summary>
        /// Builds a driver for the immutable transport selected up front, so a
        /// failure releases the native settings and any created driver through
        /// the staged rollback.
        /// </summary>
        public static UtpDriverOwner Create(TransportKind transportKind)
        {
            // A new target is made for each call and never reused, because Rollback and
            // TakeCommittedOwner each allow only one successful use per target.
            UtpTarget target = new UtpTarget(
                UtpDriverProfile.Canonical,
                transportKind);
            UtpDriverPlan.Execute(target);
            // Execute either commits or rolls back and rethrows, so reaching this line means an
            // owner exists. Taking it clears the target's reference, which leaves the caller as
            // the only holder.
            return target.TakeCommittedOwner();
        }

        /// <summary>
        /// Builds a DTLS driver with the canonical profile. A build that
        /// cannot apply the secure material fails the whole driver through the
        /// staged rollback.
        /// </summary>
        public static UtpDriverOwner Create(
            TransportKind transportKind,
            UtpSecuriteDeTransport securite)
        {
            // A null value would reach Configure as "no security" and skip the secure parameters,
            // so it is rejected before any target is built.
            if (securite == null)
            {
                throw new ArgumentNullException(nameof(securite));
            }

            // DTLS is only offered on the native UDP transport. Selecting DTLS
            // for the WebSocket transport is therefore rejected explicitly
            // rather than silently building a driver that would not serve
            // secured.
            if (transportKind != TransportKind.Udp)
            {
                throw new NotSupportedException(
                    "Le DTLS n'existe que sur le transport UDP natif.");
            }

            UtpTarget target = new UtpTarget(
                UtpDriverProfile.Canonical,
                transportKind,
                securite);
            UtpDriverPlan.Execute(target);
            return target.TakeCommittedOwner();
        }

        /// <summary>
        /// Builds a UDP listening driver with the server profile. Unlike Create, it also requires
        /// server-role material, so client material holding only a pinned authority cannot be used
        /// to listen.
        /// </summary>
        public static UtpDriverOwner CreateServer(UtpSecuriteDeTransport securite)
        {
            if (securite == null)
            {
                throw new ArgumentNullException(nameof(securite));
            }

            if (!securite.EstServeur)
            {
                throw new ArgumentException(
                    "Un pilote d'ecoute exige une securite de serveur.",
                    nameof(securite));
            }

            // This is the only entry point here that uses the Serveur profile instead of
            // Canonical, so its timeouts and capacities come from that profile.
            UtpTarget target = new UtpTarget(
                UtpDriverProfile.Serveur,
                TransportKind.Udp,
                securite);
            UtpDriverPlan.Execute(target);
            return target.TakeCommittedOwner();
        }

        /// <summary>
        /// Builds one or two drivers from the server transport plan and
        /// returns a single owner that multiplexes them. A failure disposes
        /// whichever driver the owner had not yet taken.
        /// </summary>
        public static UtpDriverOwner CreateServer(bool enableWebSocketListener)
        {
            // The plan decides whether one or two transports are needed and which kind each
            // ordinal uses. Ordinal 0 is always built; ordinal 1 is built only when HasSecondary
            // is true.
            TransportMultiplexerPlan plan =
                TransportSelection.SelectServer(enableWebSocketListener);

            // Both locals start null, so the finally block disposes only owners that were actually
            // built and not yet handed on.
            UtpDriverOwner primary = null;
            UtpDriverOwner secondary = null;
            try
            {
                primary = Create(plan.GetDriverKind(0));
                if (!plan.HasSecondary)
                {
                    // Moving the owner into a separate local and nulling primary keeps the finally
                    // block from disposing the driver being returned.
                    UtpDriverOwner single = primary;
                    primary = null;
                    return single;
                }

                // If building the second driver throws, secondary stays null and the finally block
                // disposes the primary that was already built.
                secondary = Create(plan.GetDriverKind(1));
                // After AttachSecondary returns, both locals are nulled because the combined owner
                // is returned in their place. If AttachSecondary itself throws, both locals are
                // still set and both are disposed below.
                UtpDriverOwner multiplexer = UtpDriverOwner.AttachSecondary(primary, secondary);
                primary = null;
                secondary = null;
                return multiplexer;
            }
            finally
            {
                // The secondary is disposed before the primary. On every successful return both
                // locals are null, so nothing happens here.
                secondary?.Dispose();
                primary?.Dispose();
            }
        }

        /// <summary>
        /// Carries out the plan steps against real Unity Transport objects. _settings stays live
        /// while _settingsAllocated is true, and _driver stays live until Commit moves it into the
        /// owner. The five pipeline handles are handed to that same owner.
        /// </summary>
        private sealed class UtpTarget : IUtpDriverPlanTarget
        {
            private readonly UtpDriverProfile _profile;
            private readonly TransportKind _transportKind;
            /// <summary>
            /// Valid only while _settingsAllocated is true; DisposeSettings clears both together.
            /// </summary>
            private NetworkSettings _settings;
            private bool _settingsAllocated;
            private NetworkDriver _driver;
            private NetworkPipeline _controlReliable;
            private NetworkPipeline _commandStream;
            private NetworkPipeline _snapshotStream;
            private NetworkPipeline _eventStream;
            private NetworkPipeline _timeStream;
            private UtpDriverOwner _committedOwner;
            /// <summary>
            /// Makes a second Rollback on the same target throw instead of releasing resources
            /// again.
            /// </summary>
            private bool _rollbackInvoked;
            /// <summary>
            /// Read once in Configure and reused by CreatePipeline, so every pipeline of one driver
            /// agrees on whether the simulator stage is present.
            /// </summary>
            private UtpSimulatorConfiguration _simulatorConfiguration;
            // Null for every caller that does not use DTLS.
            private readonly UtpSecuriteDeTransport _securite;

            internal UtpTarget(
                UtpDriverProfile profile,
                TransportKind transportKind)
                : this(profile, transportKind, null)
            {
            }

            /// <summary>
            /// With a null securite, Configure applies no secure parameters and the driver is built
            /// unsecured.
            /// </summary>
            internal UtpTarget(
                UtpDriverProfile profile,
                TransportKind transportKind,
                UtpSecuriteDeTransport securite)
            {
                _profile = profile;
                _transportKind = transportKind;
                _securite = securite;
            }

            public void Configure()
            {
                // Validation runs before any native allocation, so an invalid profile leaves
                // nothing to release.
                _profile.Validate();
                _simulatorConfiguration = UtpSimulatorConfiguration.ReadEnvironment();
                // The flag is set right after allocation. If any later call in Configure throws,
                // Rollback can then still find the settings and dispose them.
                _settings = new NetworkSettings(Allocator.Persistent);
                _settingsAllocated = true;

                // The eleven profile values are passed by position, so their order must match the
                // parameter order of WithNetworkConfigParameters.
                _settings.WithNetworkConfigParameters(
                    _profile.ConnectTimeoutMs,
                    _profile.MaxConnectAttempts,
                    _profile.DisconnectTimeoutMs,
                    _profile.HeartbeatTimeoutMs,
                    _profile.ReconnectionTimeoutMs,
                    _profile.MaxFrameTimeMs,
                    _profile.FixedFrameTimeMs,
                    _profile.ReceiveQueueCapacity,
                    _profile.SendQueueCapacity,
                    _profile.MaxMessageSize,
                    _profile.PerformPathMtuDiscovery);

                // Named arguments tie each reliable-stage value to its parameter explicitly.
                _settings.WithReliableStageParameters(
                    windowSize: _profile.ReliableWindowSize,
                    minimumResendTime: _profile.ReliableMinimumResendTimeMs,
                    maximumResendTime: _profile.ReliableMaximumResendTimeMs);
                // Only a caller that holds real material reaches here non-null.
                _securite?.Appliquer(ref _settings);

                if (_simulatorConfiguration.Enabled)
                {
                    // Delay sent packets only, bounded by the simulator's
                    // 100-packet queue.
                    _settings.WithSimulatorStageParameters(
                        UtpSimulatorConfiguration.MaxPacketCount,
                        _profile.MaxMessageSize,
                        ApplyMode.SentPacketsOnly,
                        _simulatorConfiguration.OneWayLatencyMs,
                        _simulatorConfiguration.JitterMs,
                        0,
                        _simulatorConfiguration.LossPercent,
                        0,
                        0,
                        0,
                        0u);
                    // Logs the effective envelope. The expected round trip is twice the one-way
                    // latency, so 40 ms one way logs expectedRttMs=80.
                    Debug.Log(
                        "[SOLVEDEXNet] NET_SIMULATOR_ENABLED oneWayMs="
                        + _simulatorConfiguration.OneWayLatencyMs
                        + " expectedRttMs="
                        + _simulatorConfiguration.ExpectedRoundTripMs
                        + " jitterMs=" + _simulatorConfiguration.JitterMs
                        + " lossPct=" + _simulatorConfiguration.LossPercent
                        + " mode=SentPacketsOnly maxPacketCount="
                        + UtpSimulatorConfiguration.MaxPacketCount);
                }
            }

            public void CreateDriver()
            {
                // Enforces call order, because a driver can only be built from settings that
                // Configure allocated. A second call also fails here, since the finally below has
                // already released the settings.
                if (!_settingsAllocated)
                {
                    throw new InvalidOperationException(
                        "Settings must be configured before driver creation.");
                }

                try
                {
                    // UDP uses the overload without an interface argument, while WebSocket passes
                    // an explicit WebSocketNetworkInterface. Any other enum value throws, and the
                    // finally still disposes the settings.
                    switch (_transportKind)
                    {
                        case TransportKind.Udp:
                            _driver = NetworkDriver.Create(_settings);
                            break;
                        case TransportKind.WebSocket:
                            _driver = NetworkDriver.Create(default(WebSocketNetworkInterface), _settings);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(
                                nameof(_transportKind),
                                _transportKind,
                                "Unknown transport kind.");
                    }

                    // An uncreated driver is rejected here. Rollback's DisposeCandidateDriver then
                    // skips it, because it only disposes drivers whose IsCreated is true.
                    if (!_driver.IsCreated)
                    {
                        throw new InvalidOperationException(
                            "UTP returned an uncreated driver.");
                    }
                }
                finally
                {
                    // The settings are needed only to create the driver, so they are released on
                    // both success and failure. A later Rollback then finds _settingsAllocated
                    // false and skips them.
                    DisposeSettings();
                }
            }

            public void CreatePipeline(
                UtpPipelineId id,
                UtpPipelineStageKind stageKind)
            {
                // Requires CreateDriver to have succeeded; within the plan, this also means the
                // settings are already released.
                if (!_driver.IsCreated)
                {
                    throw new InvalidOperationException(
                        "A created driver is required before pipeline creation.");
                }

                // Each id checks the requested stage kind against the kind it hard-codes, so a
                // catalog entry that pairs an id with another kind fails instead of building the
                // wrong pipeline. When the simulator is enabled, SimulatorPipelineStage is passed
                // after the sequencing stage.
                switch (id)
                {
                    case UtpPipelineId.ControlReliable:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.ReliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _controlReliable = _driver.CreatePipeline(
                                typeof(ReliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _controlReliable = _driver.CreatePipeline(
                                typeof(ReliableSequencedPipelineStage));
                        }
                        break;
                    case UtpPipelineId.CommandStream:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.UnreliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _commandStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _commandStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage));
                        }
                        break;
                    case UtpPipelineId.SnapshotStream:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.UnreliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _snapshotStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _snapshotStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage));
                        }
                        break;
                    case UtpPipelineId.EventStream:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.UnreliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _eventStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _eventStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage));
                        }
                        break;
                    case UtpPipelineId.TimeStream:
                        RequireStageKind(
                            id,
                            stageKind,
                            UtpPipelineStageKind.UnreliableSequenced);
                        if (_simulatorConfiguration.Enabled)
                        {
                            _timeStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage),
                                typeof(SimulatorPipelineStage));
                        }
                        else
                        {
                            _timeStream = _driver.CreatePipeline(
                                typeof(UnreliableSequencedPipelineStage));
                        }
                        break;
                    default:
                        // Invalid (0) and any undefined value reach this branch.
                        throw new ArgumentOutOfRangeException(
                            nameof(id),
                            id,
                            "Unknown pipeline id.");
                }
            }

            public void Commit()
            {
                // Commit can succeed only once for each target.
                if (_committedOwner != null)
                {
                    throw new InvalidOperationException(
                        "Driver ownership was already committed.");
                }

                // Handles are checked before capacities. The capacity check asks the driver for
                // each pipeline's header size, so all five pipelines must already exist.
                ValidatePipelineHandles();
                ValidatePayloadCapacity(_controlReliable, UtpPipelineId.ControlReliable);
                ValidatePayloadCapacity(_commandStream, UtpPipelineId.CommandStream);
                ValidatePayloadCapacity(_snapshotStream, UtpPipelineId.SnapshotStream);
                ValidatePayloadCapacity(_eventStream, UtpPipelineId.EventStream);
                ValidatePayloadCapacity(_timeStream, UtpPipelineId.TimeStream);

                // If constructing the owner throws, _driver is still set and Rollback disposes it.
                UtpDriverOwner owner = new UtpDriverOwner(
                    _driver,
                    _profile,
                    _transportKind,
                    _controlReliable,
                    _commandStream,
                    _snapshotStream,
                    _eventStream,
                    _timeStream);
                // Clearing the field hands the driver to the owner. A later Rollback then sees an
                // uncreated default value and leaves the owner's driver alone.
                _driver = default(NetworkDriver);
                _committedOwner = owner;
            }

            public void Rollback()
            {
                if (_rollbackInvoked)
                {
                    throw new InvalidOperationException(
                        "Rollback was already invoked.");
                }

                _rollbackInvoked = true;
                // Settings are released first, and the finally makes sure the driver is disposed
                // even if disposing the settings throws.
                try
                {
                    DisposeSettings();
                }
                finally
                {
                    DisposeCandidateDriver();
                }
            }

            /// <summary>
            /// Hands out the owner once and clears the field, so a second call throws.
            /// </summary>
            internal UtpDriverOwner TakeCommittedOwner()
            {
                if (_committedOwner == null)
                {
                    throw new InvalidOperationException(
                        "Driver ownership was not committed.");
                }

                UtpDriverOwner owner = _committedOwner;
                _committedOwner = null;
                return owner;
            }

            private static void RequireStageKind(
                UtpPipelineId id,
                UtpPipelineStageKind actual,
                UtpPipelineStageKind expected)
            {
                if (actual != expected)
                {
                    throw new InvalidOperationException(
                        "Pipeline " + id + " expected " + expected + " but received "
                        + actual + ".");
                }
            }

            private void ValidatePipelineHandles()
            {
                // Copies the five handles into one array so a single loop can check them in
                // catalog order.
                NetworkPipeline[] pipelines = new[]
                {
                    _controlReliable,
                    _commandStream,
                    _snapshotStream,
                    _eventStream,
                    _timeStream
                };

                for (int i = 0; i < pipelines.Length; i++)
                {
                    // A Null handle means a field was never assigned, or UTP gave no valid
                    // pipeline.
                    if (pipelines[i] == NetworkPipeline.Null)
                    {
                        throw new InvalidOperationException(
                            "UTP returned a null pipeline handle.");
                    }

                    // Each handle is compared with every earlier one, which is at most ten
                    // comparisons for five handles. Any equal pair would mean two streams share
                    // one pipeline.
                    for (int j = 0; j < i; j++)
                    {
                        if (pipelines[i] == pipelines[j])
                        {
                            throw new InvalidOperationException(
                                "UTP returned duplicate pipeline handles.");
                        }
                    }
                }
            }

            private void ValidatePayloadCapacity(
                NetworkPipeline pipeline,
                UtpPipelineId id)
            {
                // Capacity is the message size left after this pipeline's header. For example,
                // with MaxMessageSize 1400 and a 40-byte header, capacity is 1360; it must be at
                // least ApplicationPayloadCeiling, or Commit throws and the plan rolls back.
                int headerSize = _driver.MaxHeaderSize(pipeline);
                int capacity = _profile.MaxMessageSize - headerSize;
                if (capacity < _profile.ApplicationPayloadCeiling)
                {
                    throw new InvalidOperationException(
                        "Pipeline " + id + " capacity " + capacity
                        + " is below SOLVEDEX ceiling "
                        + _profile.ApplicationPayloadCeiling + ".");
                }
            }

            private void DisposeSettings()
            {
                if (!_settingsAllocated)
                {
                    return;
                }

                // The flag and the field are cleared before Dispose runs, so a throwing Dispose is
                // never followed by a second disposal from a later call.
                _settingsAllocated = false;
                NetworkSettings settings = _settings;
                _settings = default(NetworkSettings);
                settings.Dispose();
            }

            private void DisposeCandidateDriver()
            {
                // Skips drivers that were never created and drivers already handed to an owner.
                if (!_driver.IsCreated)
                {
                    return;
                }

                NetworkDriver driver = _driver;
                _driver = default(NetworkDriver);
                driver.Dispose();
            }
        }
    }
}
