// Stand-in for Rewired: players, actions, maps and controllers with no device connected; virtual joysticks created by the game feed their player's actions through their map.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard,
        Mouse,
        Joystick,
        Custom,
    }

    public enum Pole
    {
        Positive,
        Negative,
    }

    public enum AxisRange
    {
        Full,
        Positive,
        Negative,
    }

    public enum ControllerElementType
    {
        Axis,
        Button,
        CompoundElement,
    }

    public enum InputActionType
    {
        Axis,
        Button,
    }

    [Flags]
    public enum ModifierKeyFlags
    {
        None = 0,
        Control = 1,
        Alt = 2,
        Shift = 4,
        Command = 8,
    }

    public class InputAction
    {
        public int id { get; internal set; }
        public string name { get; internal set; }
        public string descriptiveName { get; internal set; }
        public InputActionType type { get; internal set; }
        public int categoryId { get; internal set; }
    }

    /// <summary>One binding: an element of a controller that drives an action.</summary>
    public class ActionElementMap
    {
        public int id { get; internal set; }
        public int actionId { get; set; }
        public int elementIdentifierId { get; set; }
        public string elementIdentifierName { get; set; }
        public ControllerElementType elementType { get; set; }
        public Pole axisContribution { get; set; }
        public AxisRange axisRange { get; set; }
        public bool invert { get; set; }
        public KeyCode keyCode { get; set; }
        public ModifierKeyFlags modifierKeyFlags { get; set; }
        public bool enabled { get; set; } = true;
        public ControllerMap controllerMap { get; internal set; }
        public string actionDescriptiveName => ReInput.mapping.GetAction(actionId)?.descriptiveName ?? string.Empty;
    }

    public struct ElementAssignment
    {
        public int elementIdentifierId;
        public int actionId;
        public Pole axisContribution;
        public AxisRange axisRange;
        public KeyCode keyboardKey;
        public ModifierKeyFlags modifierKeyFlags;
        public bool invert;
        public int elementMapId;

        public ElementAssignment(KeyCode keyboardKey, ModifierKeyFlags modifierKeyFlags, int actionId, Pole axisContribution)
        {
            this = default(ElementAssignment);
            this.keyboardKey = keyboardKey;
            this.modifierKeyFlags = modifierKeyFlags;
            this.actionId = actionId;
            this.axisContribution = axisContribution;
        }
    }

    public class ControllerMap
    {
        private static int nextId;
        private readonly List<ActionElementMap> maps = new List<ActionElementMap>();

        public ControllerMap(ControllerType controllerType, int categoryId, int layoutId)
        {
            id = ++nextId;
            this.controllerType = controllerType;
            this.categoryId = categoryId;
            this.layoutId = layoutId;
        }

        public int id { get; }
        public int categoryId { get; }
        public int layoutId { get; }
        public ControllerType controllerType { get; }
        public int controllerId { get; internal set; }
        public bool enabled { get; set; } = true;
        public string name => "Map" + categoryId;

        public IList<ActionElementMap> AllMaps => maps;
        public IEnumerable<ActionElementMap> ButtonMaps => maps.FindAll(m => m.elementType == ControllerElementType.Button);
        public IEnumerable<ActionElementMap> AxisMaps => maps.FindAll(m => m.elementType == ControllerElementType.Axis);
        public int elementMapCount => maps.Count;

        public IEnumerable<ActionElementMap> ElementMapsWithAction(int actionId)
        {
            return maps.FindAll(m => m.actionId == actionId);
        }

        public ActionElementMap GetElementMap(int elementMapId)
        {
            return maps.Find(m => m.id == elementMapId);
        }

        public ActionElementMap GetFirstElementMapWithAction(int actionId)
        {
            return maps.Find(m => m.actionId == actionId);
        }

        public bool ContainsAction(int actionId)
        {
            return maps.Exists(m => m.actionId == actionId);
        }

        public bool ReplaceOrCreateElementMap(ElementAssignment assignment)
        {
            ActionElementMap map = assignment.elementMapId != 0 ? GetElementMap(assignment.elementMapId) : null;
            if (map == null)
            {
                map = new ActionElementMap { id = maps.Count + 1, controllerMap = this };
                maps.Add(map);
            }
            map.actionId = assignment.actionId;
            map.elementIdentifierId = assignment.elementIdentifierId;
            map.axisContribution = assignment.axisContribution;
            map.axisRange = assignment.axisRange;
            map.invert = assignment.invert;
            map.keyCode = assignment.keyboardKey;
            map.modifierKeyFlags = assignment.modifierKeyFlags;
            map.elementType = controllerType == ControllerType.Keyboard ? ControllerElementType.Button : map.elementType;
            return true;
        }

        public bool DeleteElementMap(int elementMapId)
        {
            return maps.RemoveAll(m => m.id == elementMapId) > 0;
        }

        public void DeleteElementMapsWithAction(int actionId)
        {
            maps.RemoveAll(m => m.actionId == actionId);
        }

        public void ClearElementMaps()
        {
            maps.Clear();
        }

        internal void Add(ActionElementMap map)
        {
            map.id = maps.Count + 1;
            map.controllerMap = this;
            maps.Add(map);
        }
    }

    public class ControllerStatusChangedEventArgs : EventArgs
    {
        public ControllerStatusChangedEventArgs(string name, int controllerId, ControllerType controllerType)
        {
            this.name = name;
            this.controllerId = controllerId;
            this.controllerType = controllerType;
        }

        public string name { get; }
        public int controllerId { get; }
        public ControllerType controllerType { get; }
        public Controller controller => ReInput.controllers.GetController(controllerType, controllerId);
    }
}
