// Stand-in for Rewired: controller templates and hardware map records; the virtual joystick has no template.
using System;
using System.Collections.Generic;

namespace Rewired
{
    public interface IControllerTemplateElement
    {
        int id { get; }
        string name { get; }
    }

    public struct ControllerTemplateElementTarget
    {
        public IControllerTemplateElement element { get; internal set; }
    }

    public interface IControllerTemplate
    {
        Guid typeGuid { get; }
        string name { get; }
        int GetElementTargets(ActionElementMap actionElementMap, IList<ControllerTemplateElementTarget> results);
    }
}

namespace Rewired.Data.Mapping
{
    public class HardwareJoystickMap : UnityEngine.ScriptableObject
    {
        public Guid Guid { get; set; }
        public string ControllerName { get; set; }
    }

    public class HardwareJoystickTemplateMap : UnityEngine.ScriptableObject
    {
        public Guid Guid { get; set; }
        public string ControllerName { get; set; }
    }
}
