// Stand-in for Rewired: players read their actions from the controllers they hold, through the maps of those controllers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public class Player
    {
        /// <summary>How long a button is held before it counts as a short press.</summary>
        private const float ShortPressTime = 0.25f;

        internal Player(int id, string name)
        {
            this.id = id;
            this.name = name;
            descriptiveName = name;
            controllers = new ControllerHelper(this);
        }

        public int id { get; }
        public string name { get; }
        public string descriptiveName { get; set; }
        public bool isPlaying { get; set; } = true;
        public ControllerHelper controllers { get; }

        /// <summary>Value of an action: the element of largest magnitude among the enabled maps of the player's controllers.</summary>
        private float ActionValue(int actionId, bool previous)
        {
            float best = 0f;
            foreach (var (controller, element) in Bindings(actionId))
            {
                float raw = previous ? controller.PreviousValue(ElementOf(controller, element)) : controller.Value(ElementOf(controller, element));
                float v;
                if (element.elementType == ControllerElementType.Axis)
                {
                    v = element.invert ? -raw : raw;
                    if (element.axisRange == AxisRange.Positive) v = Mathf.Max(0f, v);
                    else if (element.axisRange == AxisRange.Negative) v = Mathf.Min(0f, v);
                }
                else
                {
                    v = raw != 0f ? (element.axisContribution == Pole.Negative ? -1f : 1f) : 0f;
                }
                if (Mathf.Abs(v) > Mathf.Abs(best)) best = v;
            }
            return best;
        }

        private IEnumerable<(Controller, ActionElementMap)> Bindings(int actionId)
        {
            foreach (Controller controller in controllers.Controllers)
            {
                if (!controller.enabled) continue;
                if (controller is Keyboard keyboard && keyboard.DrivesNoAction) continue;
                foreach (ControllerMap map in controllers.maps.GetMaps(controller.type, controller.id))
                {
                    if (!map.enabled) continue;
                    foreach (ActionElementMap element in map.AllMaps)
                    {
                        if (element.enabled && element.actionId == actionId) yield return (controller, element);
                    }
                }
            }
        }

        /// <summary>The element a binding reads: a keyboard binding reads its key.</summary>
        private static int ElementOf(Controller controller, ActionElementMap element)
        {
            return controller is Keyboard ? (int)element.keyCode : element.elementIdentifierId;
        }

        private static bool Pressed(float value) { return Mathf.Abs(value) >= 0.5f; }

        public float GetAxis(int actionId) { return ActionValue(actionId, false); }
        public float GetAxis(string actionName) { return GetAxis(ReInput.mapping.ActionId(actionName)); }
        public float GetAxisRaw(int actionId) { return GetAxis(actionId); }
        public float GetAxisRaw(string actionName) { return GetAxis(actionName); }
        public float GetAxisPrev(int actionId) { return ActionValue(actionId, true); }
        public Vector2 GetAxis2D(int xAxisActionId, int yAxisActionId) { return new Vector2(GetAxis(xAxisActionId), GetAxis(yAxisActionId)); }
        public Vector2 GetAxis2D(string xAxisActionName, string yAxisActionName) { return new Vector2(GetAxis(xAxisActionName), GetAxis(yAxisActionName)); }

        public bool GetButton(int actionId) { return Pressed(ActionValue(actionId, false)); }
        public bool GetButton(string actionName) { return GetButton(ReInput.mapping.ActionId(actionName)); }
        public bool GetButtonDown(int actionId) { return Pressed(ActionValue(actionId, false)) && !Pressed(ActionValue(actionId, true)); }
        public bool GetButtonDown(string actionName) { return GetButtonDown(ReInput.mapping.ActionId(actionName)); }
        public bool GetButtonUp(int actionId) { return !Pressed(ActionValue(actionId, false)) && Pressed(ActionValue(actionId, true)); }
        public bool GetButtonUp(string actionName) { return GetButtonUp(ReInput.mapping.ActionId(actionName)); }
        public bool GetNegativeButton(int actionId) { return ActionValue(actionId, false) <= -0.5f; }
        public bool GetNegativeButtonDown(int actionId) { return ActionValue(actionId, false) <= -0.5f && ActionValue(actionId, true) > -0.5f; }

        /// <summary>True on the frame a held button reaches the short-press time.</summary>
        public bool GetButtonShortPressDown(int actionId)
        {
            foreach (var (controller, element) in Bindings(actionId))
            {
                if (controller.HeldCrossed(ElementOf(controller, element), ShortPressTime)) return true;
            }
            return false;
        }

        public bool GetButtonShortPressDown(string actionName) { return GetButtonShortPressDown(ReInput.mapping.ActionId(actionName)); }

        public bool GetAnyButton()
        {
            return controllers.Controllers.Any(c => c.enabled && c.GetAnyButton());
        }

        public bool GetAnyButtonDown()
        {
            return controllers.Controllers.Any(c => c.enabled && c.GetAnyButtonDown());
        }

        public void SetVibration(int motorIndex, float motorLevel, float duration = 0f)
        {
            foreach (Joystick j in controllers.Joysticks) j.SetVibration(motorIndex, motorLevel, duration);
        }

        public void SetVibration(int motorIndex, float motorLevel, float duration, bool stopOtherMotors)
        {
            foreach (Joystick j in controllers.Joysticks)
            {
                if (stopOtherMotors) j.StopVibration();
                j.SetVibration(motorIndex, motorLevel, duration);
            }
        }

        public void StopVibration()
        {
            foreach (Joystick j in controllers.Joysticks) j.StopVibration();
        }

        public class ControllerHelper
        {
            private readonly Player player;
            private readonly List<Controller> owned = new List<Controller>();

            internal ControllerHelper(Player player)
            {
                this.player = player;
                maps = new MapHelper();
            }

            public MapHelper maps { get; }
            public bool hasKeyboard { get; set; }
            public bool hasMouse { get; set; }
            public Keyboard Keyboard => hasKeyboard ? ReInput.controllers.Keyboard : null;
            public Mouse Mouse => hasMouse ? ReInput.controllers.Mouse : null;
            public IList<Joystick> Joysticks => owned.OfType<Joystick>().ToList();
            public int joystickCount => owned.Count(c => c is Joystick);
            public int controllerCount => Controllers.Count();

            public IEnumerable<Controller> Controllers
            {
                get
                {
                    if (hasKeyboard) yield return ReInput.controllers.Keyboard;
                    if (hasMouse) yield return ReInput.controllers.Mouse;
                    foreach (Controller c in owned) yield return c;
                }
            }

            /// <summary>Gives the controller to this player with its default maps; with the flag, no other player keeps it.</summary>
            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (controller == null) return;
                if (removeFromOtherPlayers)
                {
                    foreach (Player other in ReInput.players.AllPlayers)
                    {
                        if (other != player) other.controllers.RemoveController(controller);
                    }
                }
                if (controller is Keyboard)
                {
                    hasKeyboard = true;
                    return;
                }
                if (controller is Mouse)
                {
                    hasMouse = true;
                    return;
                }
                if (!owned.Contains(controller))
                {
                    owned.Add(controller);
                    maps.LoadDefaultMaps(controller);
                }
            }

            public void AddController(ControllerType controllerType, int controllerId, bool removeFromOtherPlayers)
            {
                AddController(ReInput.controllers.GetController(controllerType, controllerId), removeFromOtherPlayers);
            }

            public void RemoveController(Controller controller)
            {
                if (controller is Keyboard) hasKeyboard = false;
                else if (controller is Mouse) hasMouse = false;
                else if (controller != null && owned.Remove(controller)) maps.ClearMaps(controller.type, controller.id);
            }

            public void RemoveController(ControllerType controllerType, int controllerId)
            {
                RemoveController(ReInput.controllers.GetController(controllerType, controllerId));
            }

            public void ClearAllControllers()
            {
                foreach (Controller c in owned.ToArray()) RemoveController(c);
                hasKeyboard = false;
                hasMouse = false;
            }

            public bool ContainsController(Controller controller)
            {
                return Controllers.Contains(controller);
            }

            public Controller GetController(ControllerType controllerType, int controllerId)
            {
                return Controllers.FirstOrDefault(c => c.type == controllerType && c.id == controllerId);
            }

            public Controller GetLastActiveController()
            {
                return owned.LastOrDefault();
            }
        }

        public class MapHelper
        {
            private readonly List<ControllerMap> maps = new List<ControllerMap>();

            public IEnumerable<ControllerMap> GetAllMaps() { return maps.ToArray(); }
            public IEnumerable<ControllerMap> GetAllMaps(ControllerType controllerType) { return maps.Where(m => m.controllerType == controllerType).ToArray(); }

            public IEnumerable<ControllerMap> GetMaps(ControllerType controllerType, int controllerId)
            {
                return maps.Where(m => m.controllerType == controllerType && m.controllerId == controllerId).ToArray();
            }

            public ControllerMap GetMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
            {
                return maps.FirstOrDefault(m => m.controllerType == controllerType && m.controllerId == controllerId && m.categoryId == categoryId && m.layoutId == layoutId);
            }

            public void AddMap(ControllerType controllerType, int controllerId, ControllerMap map)
            {
                if (map == null) return;
                RemoveMap(controllerType, controllerId, map.categoryId, map.layoutId);
                map.controllerId = controllerId;
                maps.Add(map);
            }

            public bool RemoveMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
            {
                return maps.RemoveAll(m => m.controllerType == controllerType && m.controllerId == controllerId && m.categoryId == categoryId && m.layoutId == layoutId) > 0;
            }

            public void ClearMaps(ControllerType controllerType, int controllerId)
            {
                maps.RemoveAll(m => m.controllerType == controllerType && m.controllerId == controllerId);
            }

            /// <summary>The first element of the controller's maps that drives the named action.</summary>
            public ActionElementMap GetFirstElementMapWithAction(Controller controller, string actionName, bool skipDisabledMaps)
            {
                return controller == null ? null : ElementMapsWithAction(controller.type, controller.id, actionName, skipDisabledMaps).FirstOrDefault();
            }

            /// <summary>The first element of a map of that controller type that drives the named action.</summary>
            public ActionElementMap GetFirstElementMapWithAction(ControllerType controllerType, string actionName, bool skipDisabledMaps)
            {
                return ElementMapsWithAction(controllerType, null, actionName, skipDisabledMaps).FirstOrDefault();
            }

            /// <summary>The button elements of the maps of that controller type that drive the named action.</summary>
            public IEnumerable<ActionElementMap> ButtonMapsWithAction(ControllerType controllerType, string actionName, bool skipDisabledMaps)
            {
                return ElementMapsWithAction(controllerType, null, actionName, skipDisabledMaps).Where(m => m.elementType == ControllerElementType.Button);
            }

            private IEnumerable<ActionElementMap> ElementMapsWithAction(ControllerType controllerType, int? controllerId, string actionName, bool skipDisabledMaps)
            {
                int actionId = ReInput.mapping.ActionId(actionName);
                return maps.Where(m => m.controllerType == controllerType && (controllerId == null || m.controllerId == controllerId)
                        && (m.enabled || !skipDisabledMaps))
                    .SelectMany(m => m.ElementMapsWithAction(actionId)).ToArray();
            }

            /// <summary>Puts back the default maps: the keyboard's maps as shipped; a joystick gets the gamepad map.</summary>
            public void LoadDefaultMaps(ControllerType controllerType)
            {
                maps.RemoveAll(m => m.controllerType == controllerType);
                if (controllerType == ControllerType.Joystick)
                {
                    foreach (Joystick j in ReInput.controllers.Joysticks) LoadDefaultMaps(j);
                }
                if (controllerType == ControllerType.Keyboard)
                {
                    foreach (int category in ReInput.MappingHelper.KeyboardMapCategories) AddMap(ControllerType.Keyboard, 0, ReInput.mapping.GetKeyboardMapInstance(category, 0));
                }
            }

            internal void LoadDefaultMaps(Controller controller)
            {
                ClearMaps(controller.type, controller.id);
                if (controller is Joystick)
                {
                    AddMap(ControllerType.Joystick, controller.id, ReInput.mapping.DefaultGamepadMap());
                }
            }

            public void SetMapsEnabled(bool state, int categoryId)
            {
                foreach (ControllerMap m in maps) if (m.categoryId == categoryId) m.enabled = state;
            }

            public void SetMapsEnabled(bool state, ControllerType controllerType, int categoryId)
            {
                foreach (ControllerMap m in maps) if (m.controllerType == controllerType && m.categoryId == categoryId) m.enabled = state;
            }

            public void SetAllMapsEnabled(bool state)
            {
                foreach (ControllerMap m in maps) m.enabled = state;
            }
        }
    }
}
