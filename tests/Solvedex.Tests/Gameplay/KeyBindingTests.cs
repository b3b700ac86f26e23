using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Gameplay
{
    public class KeyBindingTests
    {
        private static KeyBindings Keyboard(KeyCode up, KeyCode left, KeyCode down, KeyCode right, KeyCode dash, KeyCode swipe, KeyCode throwDisc, KeyCode back)
            => new KeyBindings
            {
                useCustomBindings = true,
                MoveUp = up, MoveLeft = left, MoveDown = down, MoveRight = right,
                Dash = dash, Swipe = swipe, Throw = throwDisc, Back = back,
                UISubmit = dash, UICancel = back, UITabRight = swipe, UIRestore = throwDisc,
            };

        [Fact]
        public void AKeyTakenByAnotherCommandIsSwappedOnBothKeyboardsWithItsUiKey()
        {
            KeyBindings one = Keyboard(KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space, KeyCode.J, KeyCode.K, KeyCode.Escape);
            KeyBindings two = Keyboard(KeyCode.UpArrow, KeyCode.LeftArrow, KeyCode.DownArrow, KeyCode.RightArrow, KeyCode.RightShift, KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Backspace);

            Assert.True(KeyBindingEdit.BindNewKey(one, one, two, KeyBindingEdit.ActionDash, 0, KeyCode.K));
            Assert.Equal((KeyCode.K, KeyCode.Space, KeyCode.K, KeyCode.Space), (one.Dash, one.Throw, one.UISubmit, one.UIRestore));

            Assert.True(KeyBindingEdit.BindNewKey(one, one, two, KeyBindingEdit.ActionMoveVertical, 1, KeyCode.UpArrow));
            Assert.Equal((KeyCode.UpArrow, KeyCode.W), (one.MoveUp, two.MoveUp));
            Assert.True(KeyBindingEdit.CommandesValides(one, two));

            Assert.False(KeyBindingEdit.BindNewKey(one, one, two, "Jump", 0, KeyCode.Q));
            Assert.False(KeyBindingEdit.BindNewKey(new KeyBindings(), one, two, KeyBindingEdit.ActionDash, 0, KeyCode.Q));
        }
    }
}
