using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Gameplay
{
    public class OnlinePowerupReplicationPolicyTests
    {
        [Fact]
        public void AnActorPowerStateCrossesTheWireAndAnInvalidOneLosesOnlyItsBadParts()
        {
            int powers = (int)(PowerupType.ReverseInputs | PowerupType.Disguise);
            Assert.True(OnlinePowerupReplicationPolicy.TryPackActorMetadata(powers, 200, 3, 77, true, 0.5f, true, false, 0f, false, out uint packed));
            OnlinePowerupReplicationPolicy.UnpackActorMetadata(packed, out byte reverse, out int disguise, out byte seed,
                out float countercharge, out bool rescue, out bool decoy, out float revive);
            Assert.Equal((200, 3, 77, 0.5f, true, false, 0f), ((int)reverse, disguise, (int)seed, countercharge, rescue, decoy, revive));

            // A reverse timer without ReverseInputs and a revive progress on a living actor.
            int sent = OnlinePowerupReplicationPolicy.SanitizeActorMetadataForWire((int)PowerupType.Shield, 9, -1, 0, false, 0f, false, false, 0.5f, false,
                out uint sanitized, out bool hiddenValid, out OnlinePowerupWireDiscardV28 discarded);
            Assert.Equal((int)PowerupType.Shield, sent);
            Assert.Equal(OnlinePowerupWireDiscardV28.ReverseTimer | OnlinePowerupWireDiscardV28.ReviveProgress, discarded);
            OnlinePowerupReplicationPolicy.UnpackActorMetadata(sanitized, out reverse, out disguise, out _, out _, out _, out _, out revive);
            Assert.Equal((0, -1, 0f), ((int)reverse, disguise, revive));
        }
    }
}
