// Stand-in for EasyButtons: the attribute that puts a method on an inspector button (no inspector here), and its examples namespace.
using System;

namespace EasyButtons
{
    public enum ButtonMode
    {
        AlwaysEnabled,
        EnabledInPlayMode,
        DisabledInPlayMode,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ButtonAttribute : Attribute
    {
        public ButtonAttribute() { }

        public ButtonAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public ButtonMode Mode { get; set; }
    }
}

namespace EasyButtons.Examples
{
    public class ButtonsExample : UnityEngine.MonoBehaviour
    {
        [Button]
        public void SayMyName()
        {
            UnityEngine.Debug.Log(name);
        }
    }
}
