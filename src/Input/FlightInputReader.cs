/*
 * Turns this frame's vehicle actions into smoothed pitch, roll, yaw and collective values on a
 * FlightState. It picks the controller or keyboard settings from the last input type, and the
 * invert flags are shared by both.
 */
using BetterHeliControls.Config;
using BetterHeliControls.Flight;
using InControl;
using UnityEngine;

namespace BetterHeliControls.Input
{
    /// <summary>
    /// Reads keyboard or controller input into the flight state, applying sensitivity,
    /// dead zone, response curve, inversion and smoothing.
    /// </summary>
    public static class FlightInputReader
    {
        public static void Read(FlightState st, PlayerActionsVehicle actions, HeliConfig cfg)
        {
            // Until HeliActions has built its composites, the state is left unchanged.
            if (!HeliActions.Ready || actions == null) return;

            // Input counts as controller input only when the last input came from a device
            // binding, and everything else uses the keyboard settings and actions.
            bool pad = actions.LastInputType == BindingSourceType.DeviceBindingSource;
            var  s   = pad ? cfg.Gamepad : cfg.Keyboard;
            var  inv = cfg.Invert;
            float dt = Time.deltaTime;

            float rawPitch, rawRoll, rawYaw, rawColl;
            if (pad)
            {
                // Pad: rudder from the bumpers or right stick.
                rawRoll  = actions.LeftStick.X;
                rawPitch = actions.LeftStick.Y;
                rawColl  = HeliActions.Collective.Value;
                // Only the exact, case-sensitive string "Bumpers" selects the pedal axis, and any
                // other value takes yaw from the right stick's X axis.
                rawYaw   = cfg.Bindings.PadYawSource == "Bumpers"
                    ? HeliActions.Pedals.Value
                    : actions.Look.X;
                // The stick's Y value grows as it is pushed forward, as Cyclic.Y does with the
                // pitch-down key, and the invert flag is applied inside Shape.
            }
            else
            {
                rawRoll  = HeliActions.Cyclic.X;
                rawPitch = HeliActions.Cyclic.Y;
                rawYaw   = HeliActions.Pedals.Value;
                rawColl  = HeliActions.Collective.Value;
            }

            float pitch = Shape(rawPitch, s.Pitch,      s, inv.Pitch);
            float roll  = Shape(rawRoll,  s.Roll,       s, inv.Roll);
            float yaw   = Shape(rawYaw,   s.Yaw,        s, inv.Yaw);
            float coll  = Shape(rawColl,  s.Collective, s, inv.Collective);

            // All four axes share the active device's SmoothingTime and this frame's deltaTime.
            st.Pitch      = FlightState.Smooth(st.Pitch,      pitch, s.SmoothingTime, dt);
            st.Roll       = FlightState.Smooth(st.Roll,       roll,  s.SmoothingTime, dt);
            st.Yaw        = FlightState.Smooth(st.Yaw,        yaw,   s.SmoothingTime, dt);
            st.Collective = FlightState.Smooth(st.Collective, coll,  s.SmoothingTime, dt);
        }

        /// <summary>
        /// Inversion comes first, then the dead zone, then rescaling, the curve, sensitivity and
        /// the clamp. For example, raw 0.6 with dead zone 0.2, curve 2 and sensitivity 1.5 gives
        /// (0.6-0.2)/0.8 = 0.5, then 0.25, then 0.375.
        /// </summary>
        private static float Shape(float raw, float sensitivity, SensitivityBlock s, bool invert)
        {
            if (invert) raw = -raw;
            float mag = Mathf.Abs(raw);
            // Input exactly at the dead-zone edge also returns 0.
            if (mag <= s.DeadZone) return 0f;
            // A dead zone of 0 or less, or of 1 or more, skips the rescale, and with a dead zone
            // of 1 or more every input up to 1 has already returned 0.
            if (s.DeadZone > 0f && s.DeadZone < 1f)
                mag = (mag - s.DeadZone) / (1f - s.DeadZone); // restart response at 0 after the dead zone
            if (s.ResponseCurve != 1f) mag = Mathf.Pow(mag, s.ResponseCurve);
            // The sign is put back after the magnitude is shaped, and high sensitivity saturates
            // at ±1.
            return Mathf.Clamp(Mathf.Sign(raw) * mag * sensitivity, -1f, 1f);
        }
    }
}
