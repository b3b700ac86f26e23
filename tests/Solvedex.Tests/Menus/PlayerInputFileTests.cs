using System;
using Rewired;
using Xunit;

namespace Solvedex.Tests.Menus
{
    public class PlayerInputFileTests
    {
        /// <summary>The presses of a SOLVEDEX_PLAYER_INPUT file, and the lines it refuses with their number.</summary>
        [Theory]
        [InlineData("# a gamepad\n1.5 UISubmit  # Play\n\n300f Move Horizontal = -1 for 0.4\n", null)]
        [InlineData("1 UISubmit\n2 Jump\n", "line 2: unknown action 'Jump'")]
        [InlineData("1 UISubmit\nsoon Dash\n", "line 2: expected")]
        [InlineData("1 key Escape\n2 key Jump\n", "line 2: unknown key 'Jump'")]
        [InlineData("1 type solvedex\n", "line 1: expected 'type \"<text>\"'")]
        public void TheFileGivesOnePressALineOrNamesTheLineItRefuses(string text, string error)
        {
            if (error != null)
            {
                FormatException refused = Assert.Throws<FormatException>(() => PlayerInputFile.Parse(text));
                Assert.StartsWith(error, refused.Message);
                return;
            }
            PlayerInputFile file = PlayerInputFile.Parse(text);
            Assert.Equal(2, file.Presses.Count);
            Assert.Equal((1.5f, -1, "UISubmit", 1f, 0.1f), (file.Presses[0].Seconds, file.Presses[0].Frame, file.Presses[0].Action, file.Presses[0].Value, file.Presses[0].Hold));
            Assert.Equal((-1f, 300, "Move Horizontal", -1f, 0.4f), (file.Presses[1].Seconds, file.Presses[1].Frame, file.Presses[1].Action, file.Presses[1].Value, file.Presses[1].Hold));
        }
    }
}
