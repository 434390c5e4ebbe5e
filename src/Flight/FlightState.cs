/*
 * Holds one vehicle's control inputs, raw and smoothed, plus its rotor spool; Smooth moves a value
 * toward its target at a fixed rate, so a change of 1 takes smoothingTime seconds.
 */
using UnityEngine;

namespace BetterHeliControls.Flight
{
    /// <summary>Mutable per-vehicle state owned by one helicopter flight model.</summary>
    public class FlightState
    {
        /// <summary>Smoothed control values in [-1, 1] (pitch/roll/yaw) and [0, 1] (collective).</summary>
        public float Pitch, Roll, Yaw, Collective;

        /// <summary>0 = stopped, 1 = at speed. Ramps toward target in the simulation step.</summary>
        public float RotorSpool;

        // Raw (unsmoothed) inputs.
        internal float PitchRaw, RollRaw, YawRaw, CollectiveRaw;

        /// <summary>
        /// Leaves RotorSpool untouched, so spool carries on from where it was.
        /// </summary>
        public void Reset()
        {
            Pitch = Roll = Yaw = Collective = 0f;
            PitchRaw = RollRaw = YawRaw = CollectiveRaw = 0f;
        }

        internal static float Smooth(float current, float target, float smoothingTime, float dt)
        {
            // Zero or negative smoothing snaps to the target; otherwise, with 0.18 s and a 0.02 s
            // step, a value moves 0.111 per step, so a full -1 to 1 sweep takes 18 steps.
            if (smoothingTime <= 0f) return target;
            return Mathf.MoveTowards(current, target, dt / smoothingTime);
        }
    }
}
