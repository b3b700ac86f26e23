using FMOD.Studio;
using FMODShim;
using FMODUnity;
using Xunit;

namespace Solvedex.Tests.Audio
{
    public sealed class FmodShimTests
    {
        [Fact]
        public void UnSnapshotJoueSArreteEtSeLibereQuandUnEvenementInconnuResteMuet()
        {
            EventInstance snapshot = RuntimeManager.CreateInstance("snapshot:/MusicVolume");
            Assert.True(snapshot.isValid());
            Assert.Equal(FMOD.RESULT.OK, snapshot.start());
            Assert.Equal(FMOD.RESULT.OK, snapshot.setParameterByName("musicBusVolume", 5f));
            snapshot.getPlaybackState(out PLAYBACK_STATE etat);
            Assert.Equal(PLAYBACK_STATE.PLAYING, etat);

            snapshot.stop(STOP_MODE.IMMEDIATE);
            snapshot.getPlaybackState(out etat);
            Assert.Equal(PLAYBACK_STATE.STOPPED, etat);
            Assert.Equal(FMOD.RESULT.OK, snapshot.release());
            Assert.False(snapshot.isValid());

            EventInstance inconnu = RuntimeManager.CreateInstance("event:/sfx/aucun-evenement-de-ce-nom");
            Assert.False(inconnu.isValid());
            Assert.Equal(FMOD.RESULT.ERR_INVALID_HANDLE, inconnu.start());
            RuntimeManager.PlayOneShot("event:/sfx/aucun-evenement-de-ce-nom");

            Assert.True(RuntimeManager.GetBus("bus:/SFX/Diegetic").isValid());
            Assert.False(RuntimeManager.GetBus("bus:/Inexistant").isValid());
            Assert.Equal(FMOD.RESULT.OK, RuntimeManager.GetBus("bus:/Music").stopAllEvents(STOP_MODE.ALLOWFADEOUT));
        }

        [Theory]
        [InlineData("event:/music/theme", "Music")]
        [InlineData("music/theme", "Music")]
        [InlineData("event:/Atmos/vent", "SFX/Atmos")]
        [InlineData("event:/ui/clic", "SFX/UI")]
        [InlineData("event:/sfx/ui/clic", "SFX/Diegetic")]
        [InlineData(null, "SFX/Diegetic")]
        public void UnEvenementSansBusVaAuBusDeSaFamille(string evenement, string bus)
        {
            Assert.Equal(bus, new ShimBusTree().DefaultBusForEvent(evenement).Path);
        }

        [Fact]
        public void LeVolumeEntenduEstLeProduitDesBusParents()
        {
            var arbre = new ShimBusTree();
            arbre.Master.Volume = 0.8f;
            arbre.Sfx.Volume = 0.5f;
            ShimBus timescale = arbre.Resolve("bus:/sfx/diegetic/timescale/", false);

            Assert.Equal(0.4f, timescale.EffectiveVolume(), 5);
            Assert.True(timescale.IsSelfOrDescendantOf(arbre.Sfx));
            Assert.False(arbre.Music.IsSelfOrDescendantOf(arbre.Sfx));
            Assert.Null(arbre.Resolve("bus:/SFX/Nouveau", false));
            Assert.Same(arbre.Resolve("SFX/Nouveau", true), arbre.Resolve("bus:/sfx/nouveau", false));
        }

        [Theory]
        [InlineData(5f, 0.25f)]
        [InlineData(10f, 1f)]
        [InlineData(20f, 1f)]
        [InlineData(-3f, 0f)]
        public void UnVolumeDeZeroADixDevientUnGainAuCarre(float parametre, float gain)
        {
            Assert.Equal(gain, FmodShimCore.VolumeParameterToLinearGain(parametre), 5);
        }
    }
}
