public sealed class PlayableOnlineSnapshotEmissionStateV28 {}
public sealed class PlayableOnlineElapsedCadenceScheduler {}
public static class PlayableOnlineTransitionLivenessPolicy {}
public static class OnlineSeatPresencePolicy {}
public sealed class PlayableOnlinePeerRateController {}
public sealed class PlayableOnlinePeerTelemetry {}
public struct PlayableOnlineNetworkSummaryContext {}
public static class PlayableOnlineEventProtocolV11 {}
