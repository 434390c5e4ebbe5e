/*
 * Stand-in for InControl: actions take their value from their bindings against the keys and pad
 * controls that the host holds in InputState. WasPressed is true on the frame a binding goes down;
 * an action created during a frame reads the input on its first use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace InControl
{
    public enum Key
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Space, LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt,
        Tab, Return, Escape, Backspace, UpArrow, DownArrow, LeftArrow, RightArrow,
    }

    public enum InputControlType
    {
        None, LeftStickUp, LeftStickDown, LeftStickLeft, LeftStickRight,
        RightStickUp, RightStickDown, RightStickLeft, RightStickRight,
        LeftTrigger, RightTrigger, LeftBumper, RightBumper,
        DPadUp, DPadDown, DPadLeft, DPadRight, Action1, Action2, Action3, Action4,
    }

    public enum BindingSourceType { None, KeyBindingSource, DeviceBindingSource }

    /// <summary>The devices' state, set by the host: keys held down, pad control values in 0..1.</summary>
    public static class InputState
    {
        public static readonly HashSet<Key> Keys = new HashSet<Key>();
        public static readonly Dictionary<InputControlType, float> Pad = new Dictionary<InputControlType, float>();
        public static BindingSourceType LastInputType = BindingSourceType.None;
    }

    public class PlayerAction
    {
        /// <summary>Each a Key or an InputControlType.</summary>
        public readonly List<object> Bindings = new List<object>();
        public object UserData;
        private bool _sampled, _down, _wasDown;
        private float _value;

        internal PlayerAction(string name) { Name = name; }

        public string Name { get; }
        public float Value { get { if (!_sampled) Update(); return _value; } }
        public bool WasPressed { get { if (!_sampled) Update(); return _down && !_wasDown; } }

        public void AddDefaultBinding(Key key) => Bindings.Add(key);
        public void AddDefaultBinding(InputControlType control) => Bindings.Add(control);

        internal void Update()
        {
            _wasDown = _down;
            _value = 0f;
            foreach (var b in Bindings)
            {
                float v = b is Key k
                    ? (InputState.Keys.Contains(k) ? 1f : 0f)
                    : (InputState.Pad.TryGetValue((InputControlType)b, out var p) ? Math.Max(0f, Math.Min(1f, p)) : 0f);
                _value = Math.Max(_value, v);
            }
            _down = _value > 0f;
            _sampled = true;
        }
    }

    public class PlayerOneAxisAction
    {
        private readonly PlayerAction _negative, _positive;
        internal PlayerOneAxisAction(PlayerAction negative, PlayerAction positive) { _negative = negative; _positive = positive; }
        public float Value => _positive.Value - _negative.Value;
    }

    public class PlayerTwoAxisAction
    {
        private readonly PlayerOneAxisAction _x, _y;
        internal PlayerTwoAxisAction(PlayerAction negX, PlayerAction posX, PlayerAction negY, PlayerAction posY)
        {
            _x = new PlayerOneAxisAction(negX, posX);
            _y = new PlayerOneAxisAction(negY, posY);
        }
        public float X => _x.Value;
        public float Y => _y.Value;
    }

    public abstract class PlayerActionSet
    {
        private readonly List<PlayerAction> _actions = new List<PlayerAction>();

        public ReadOnlyCollection<PlayerAction> Actions => _actions.AsReadOnly();
        /// <summary>
        /// Every set reports the one global value the host writes; InControl's own sets track the
        /// binding source of their own actions' last input.
        /// </summary>
        public BindingSourceType LastInputType => InputState.LastInputType;

        /// <summary>Called by the host once at the start of each frame.</summary>
        public void Update() { foreach (var a in _actions) a.Update(); }

        /// <summary>
        /// Duplicate names are accepted here; InControl's set throws when an action with that name
        /// already exists in it.
        /// </summary>
        protected PlayerAction CreatePlayerAction(string name)
        {
            var a = new PlayerAction(name);
            _actions.Add(a);
            return a;
        }

        protected PlayerOneAxisAction CreateOneAxisPlayerAction(PlayerAction negativeAction, PlayerAction positiveAction)
            => new PlayerOneAxisAction(negativeAction, positiveAction);

        protected PlayerTwoAxisAction CreateTwoAxisPlayerAction(PlayerAction negativeXAction, PlayerAction positiveXAction,
            PlayerAction negativeYAction, PlayerAction positiveYAction)
            => new PlayerTwoAxisAction(negativeXAction, positiveXAction, negativeYAction, positiveYAction);
    }
}
