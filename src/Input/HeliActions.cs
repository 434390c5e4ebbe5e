/*
 * Keeps the flight actions in shared static fields for one vehicle action set, along with three
 * composite axes that FlightInputReader reads. EnsureRegistered prepares a set only once. If an
 * action with the probe name exists, it looks up the others by name; otherwise it creates them
 * with localisation and group data and adds default keyboard and controller bindings from the
 * config. In both cases the composites are rebuilt from the current fields, and Ready becomes true
 * once Cyclic exists.
 */
using System.Linq;
using BetterHeliControls.Config;
using InControl;

namespace BetterHeliControls.Input
{
    /// <summary>
    /// Flight actions on the vanilla vehicle action set. If the set already holds them
    /// they are adopted by name; otherwise they are created with default bindings.
    /// The composite axes are rebuilt in both cases.
    /// </summary>
    public static class HeliActions
    {
        /// <summary>
        /// These fields are overwritten whenever a different action set is prepared, so they always
        /// refer to the most recently prepared set.
        /// </summary>
        public static PlayerAction PitchDown, PitchUp, RollLeft, RollRight;
        public static PlayerAction YawLeft, YawRight, CollectiveUp, CollectiveDown;
        public static PlayerAction OpenSettings, ToggleAssists;

        public static PlayerTwoAxisAction Cyclic;     // keyboard: WASD
        public static PlayerOneAxisAction Pedals;     // keyboard: Q/E
        public static PlayerOneAxisAction Collective; // keyboard: Space/LeftControl + pad triggers

        /// <summary>
        /// Compared by reference, so a new action set object is prepared again even if it holds the
        /// same actions.
        /// </summary>
        private static PlayerActionsVehicle _registeredSet; // set already prepared

        /// <summary>
        /// Only Cyclic is checked, so the other fields can still be null when this is true.
        /// </summary>
        public static bool Ready => Cyclic != null;

        /// <summary>
        /// Idempotent: returns at once when <paramref name="set"/> is the one already
        /// prepared; otherwise adopts existing actions or creates them.
        /// </summary>
        public static void EnsureRegistered(PlayerActionsVehicle set)
        {
            if (set == null || _registeredSet == set) return;
            // Only the probe action's presence decides the path, so a set holding it but missing
            // others is adopted with those fields left null.
            if (set.Actions.Any(a => a.Name == ProbeActionName))
            {
                Adopt(set);
                _registeredSet = set;
                Log.Out("Adopted existing flight actions on the vehicle action set.");
            }
            else
            {
                Create(set);
                ApplyKeyboardBindings();
                ApplyControllerBindings(set);
                _registeredSet = set;
                Log.Out("Flight actions registered on the vehicle action set.");
            }
        }

        private static void Adopt(PlayerActionsVehicle set)
        {
            // FirstOrDefault gives null for any name not found, and the later binding and hotkey
            // code checks for that.
            PitchDown       = set.Actions.FirstOrDefault(c => c.Name == ProbeActionName);
            PitchUp         = set.Actions.FirstOrDefault(c => c.Name == "HeliPitchUp");
            RollLeft        = set.Actions.FirstOrDefault(c => c.Name == "HeliRollLeft");
            RollRight       = set.Actions.FirstOrDefault(c => c.Name == "HeliRollRight");
            YawLeft         = set.Actions.FirstOrDefault(c => c.Name == "HeliYawLeft");
            YawRight        = set.Actions.FirstOrDefault(c => c.Name == "HeliYawRight");
            CollectiveUp    = set.Actions.FirstOrDefault(c => c.Name == "HeliCollectiveUp");
            CollectiveDown  = set.Actions.FirstOrDefault(c => c.Name == "HeliCollectiveDown");
            OpenSettings    = set.Actions.FirstOrDefault(c => c.Name == "HeliOpenSettings");
            ToggleAssists   = set.Actions.FirstOrDefault(c => c.Name == "HeliToggleAssists");
            BuildComposites(set);
        }

        private static void Create(PlayerActionsVehicle set)
        {
            // These names must match the names Adopt looks up, so a set that already holds these
            // actions is adopted rather than given a second copy.
            PitchDown      = New(set, ProbeActionName, "inpActHeliPitchDown");
            PitchUp        = New(set, "HeliPitchUp",      "inpActHeliPitchUp");
            RollLeft       = New(set, "HeliRollLeft",     "inpActHeliRollLeft");
            RollRight      = New(set, "HeliRollRight",    "inpActHeliRollRight");
            YawLeft        = New(set, "HeliYawLeft",      "inpActHeliYawLeft");
            YawRight       = New(set, "HeliYawRight",     "inpActHeliYawRight");
            CollectiveUp   = New(set, "HeliCollectiveUp", "inpActHeliCollectiveUp");
            CollectiveDown = New(set, "HeliCollectiveDown","inpActHeliCollectiveDown");
            OpenSettings   = New(set, "HeliOpenSettings", "inpActHeliOpenSettings");
            ToggleAssists  = New(set, "HeliToggleAssists", "inpActHeliToggleAssists");
            BuildComposites(set);
        }

        private static void BuildComposites(PlayerActionsVehicle set)
        {
            // Roll actions are passed for the X pair and pitch actions for the Y pair, which
            // FlightInputReader reads as Cyclic.X and Cyclic.Y.
            Cyclic        = ActionSetAccess.NewTwoAxis(set, RollLeft, RollRight, PitchUp, PitchDown);
            Pedals        = ActionSetAccess.NewOneAxis(set, YawLeft, YawRight);
            Collective    = ActionSetAccess.NewOneAxis(set, CollectiveDown, CollectiveUp);
        }

        private static PlayerAction New(PlayerActionsVehicle set, string name, string locKey)
        {
            var a = ActionSetAccess.NewAction(set, name);
            a.UserData = new PlayerActionData.ActionUserData(
                locKey, null,
                PlayerActionData.GroupVehicle,
                PlayerActionData.EAppliesToInputType.KbmAndController,
                true, false, false, true);
            return a;
        }

        /// <summary>
        /// Keyboard defaults come from <see cref="ConfigIO.Current"/>, with built-in fallbacks.
        /// </summary>
        private static void ApplyKeyboardBindings()
        {
            var b = ConfigIO.Current.Bindings;
            BindKey(PitchDown,      b.PitchDown,      Key.W);
            BindKey(PitchUp,        b.PitchUp,        Key.S);
            BindKey(RollLeft,       b.RollLeft,       Key.A);
            BindKey(RollRight,      b.RollRight,      Key.D);
            BindKey(YawLeft,        b.YawLeft,        Key.Q);
            BindKey(YawRight,       b.YawRight,       Key.E);
            BindKey(CollectiveUp,   b.CollectiveUp,   Key.Space);
            BindKey(CollectiveDown, b.CollectiveDown, Key.LeftControl);
            // The settings hotkey has no config entry and always defaults to F8.
            BindKey(OpenSettings,   null,             Key.F8);
            BindKey(ToggleAssists,  b.ToggleAssists,  Key.H);
        }

        /// <summary>
        /// Collective up/down on the triggers, optional yaw on the bumpers, and the assist
        /// toggle on the D-pad.
        /// </summary>
        private static void ApplyControllerBindings(PlayerActionsVehicle set)
        {
            var b = ConfigIO.Current.Bindings;
            BindPad(CollectiveUp,   b.PadCollectiveUp,   InputControlType.RightTrigger);
            BindPad(CollectiveDown, b.PadCollectiveDown, InputControlType.LeftTrigger);
            // This is the same exact-string check FlightInputReader uses, so bumper bindings exist
            // only when yaw is read from the pedals.
            if (b.PadYawSource == "Bumpers")
            {
                BindPad(YawLeft,  null, InputControlType.LeftBumper);
                BindPad(YawRight, null, InputControlType.RightBumper);
            }
            // The assist toggle is always bound to D-pad right by default.
            BindPad(ToggleAssists, null, InputControlType.DPadRight);

            // Make the controller-bound actions rebindable in the controller options.
            foreach (var a in new[] { CollectiveUp, CollectiveDown, YawLeft, YawRight, ToggleAssists })
                if (a != null && !set.ControllerRebindableActions.Contains(a))
                    set.ControllerRebindableActions.Add(a);
        }

        private static void BindKey(PlayerAction action, string configured, Key fallback)
        {
            if (action == null) return;
            Key key = fallback;
            // A null or empty setting uses the fallback without a warning. A name that cannot be
            // parsed logs a warning and uses the fallback, and parsing ignores case, so "space"
            // yields Key.Space.
            if (!string.IsNullOrEmpty(configured) &&
                !System.Enum.TryParse(configured, ignoreCase: true, out key))
            {
                Log.Warn($"Unknown key '{configured}' for {action.Name}; using {fallback}.");
                // TryParse overwrites key with the enum default when it fails, so the fallback has
                // to be assigned again here.
                key = fallback;
            }
            // The key is added as a default binding, which sits alongside any bindings the action
            // already has.
            action.AddDefaultBinding(key);
        }

        private static void BindPad(PlayerAction action, string configured, InputControlType fallback)
        {
            if (action == null) return;
            InputControlType type = fallback;
            if (!string.IsNullOrEmpty(configured) &&
                !System.Enum.TryParse(configured, ignoreCase: true, out type))
            {
                Log.Warn($"Unknown controller input '{configured}' for {action.Name}; using {fallback}.");
                // As with keys, a failed parse has already overwritten type, so the fallback is
                // assigned again.
                type = fallback;
            }
            action.AddDefaultBinding(type);
        }

        /// <summary>
        /// Its presence on an action set is taken as a sign that the full group of flight actions
        /// has already been created there.
        /// </summary>
        private const string ProbeActionName = "HeliPitchDown";
    }
}
