using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class BotPersonaTests
    {
        static BotSeatProfile Persona(int react, int err, int emote, bool persona = true)
        {
            return new BotSeatProfile(persona, BotSeatBrain.Scripted, BotSeatLevel.Easy, BotSeatStyle.Balanced,
                react, 1000, err, emote, 1234u, null);
        }

        [Theory]
        [InlineData(1000, true, 1.0f)]
        [InlineData(300, true, 0.5f)]    // clamped up to the 0.5 floor
        [InlineData(2600, true, 2.0f)]   // clamped down to the 2.0 ceiling
        [InlineData(1500, true, 1.5f)]
        [InlineData(1500, false, 1.0f)]  // a plain bot seat reads the identity
        public void ReactionDialReadsItsClampedFactor(int react, bool persona, float expected)
        {
            BotSeatProfile profile = Persona(react, 1000, 1000, persona);
            Assert.Equal(expected, BotPersonaDials.React(in profile));
        }

        [Fact]
        public void AnUndefinedProfileReadsTheIdentity()
        {
            BotSeatProfile none = default(BotSeatProfile);
            Assert.Equal(1.0f, BotPersonaDials.Err(in none));
            Assert.Equal(1.0f, BotPersonaDials.Emote(in none));
        }

        static List<float> Mistakes(BotCredibleErrors errors, int count)
        {
            var seen = new List<float>();
            for (int i = 0; i < count; i++)
            {
                seen.Add(errors.LateReactionFactor());
                seen.Add(errors.HesitationSeconds());
                seen.Add(errors.WrongTargetSeconds());
                seen.Add(errors.MissedThrowDegrees());
            }
            return seen;
        }

        [Fact]
        public void CredibleErrorsRepeatPerSeedAndVanishAtZero()
        {
            var first = new BotCredibleErrors(BotSeatLevel.Easy, 3.0f, 77u);
            var again = new BotCredibleErrors(BotSeatLevel.Easy, 3.0f, 77u);
            Assert.Equal(Mistakes(first, 500), Mistakes(again, 500));
            Assert.True(first.Hesitations > 0 && first.MissedThrows > 0);

            var never = new BotCredibleErrors(BotSeatLevel.Easy, 0.0f, 77u);
            Mistakes(never, 500);
            Assert.Equal(0, never.LateReactions + never.Hesitations + never.WrongTargets + never.MissedThrows);
        }

        [Theory]
        [InlineData(0.14f, 3.0f, 0.42f)]
        [InlineData(0.14f, 5.0f, 0.5f)]   // capped at half
        [InlineData(0.10f, -1.0f, 0.0f)]
        public void ErrorRatesScaleAndCap(float nominal, float factor, float expected)
        {
            Assert.Equal(expected, BotCredibleErrors.Rate(nominal, factor), 5);
        }

        static (int played, int decided, List<int> slots) PlayKills(float factor, uint seed)
        {
            var script = new BotEmoteScript(factor, seed);
            var slots = new List<int>();
            uint tick = 0;
            var idle = new BotEmoteObservation { Playing = true, Alive = true, OpponentStanding = true, OpponentNear = true };
            script.Observe(tick, idle);
            int kills = 0;
            for (int round = 0; round < 200; round++)
            {
                tick += 600;
                kills++;
                script.Observe(tick, new BotEmoteObservation { Playing = true, Alive = true, KillsThisRound = kills, OpponentStanding = true, OpponentNear = true });
                for (int step = 1; step <= 200; step++)
                {
                    if (script.TryTakeDue(tick + (uint)step, true, 0b0000_0110, out int slot))
                    {
                        slots.Add(slot);
                        break;
                    }
                }
            }
            return (script.Played, script.Decided, slots);
        }

        [Fact]
        public void EmotesFollowTheSeedAndLandOnOccupiedSlots()
        {
            var first = PlayKills(3.0f, 99u);
            var again = PlayKills(3.0f, 99u);
            Assert.Equal(first.slots, again.slots);
            Assert.True(first.played > 0);
            Assert.All(first.slots, slot => Assert.Contains(slot, new[] { 1, 2 }));

            var silent = PlayKills(0.0f, 99u);
            Assert.Equal(0, silent.decided);
        }
    }
}
