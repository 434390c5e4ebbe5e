/*
 * Computes one helicopter's per-step velocity change (lift plus drag plus forward thrust) and
 * angular-velocity change from a frame snapshot, the model block and the smoothed inputs. Every
 * term is an acceleration multiplied by Dt at the end, so tuning values read as m/s² or per-second
 * rates. Rotor spool scales lift, thrust and every torque source, while drag and angular damping
 * act at full strength at any spool above 0.01.
 */
using BetterHeliControls.Config;
using UnityEngine;

namespace BetterHeliControls.Flight
{
    /// <summary>
    /// Turns the current flight state into the velocity changes applied this fixed step. Inputs are
    /// plain values, the output is a single struct. No policy lives here.
    /// </summary>
    public static class HeliForceSolver
    {
        public const float Gravity = 9.81f;
        private const float EnvelopeStiffness = 1.5f;

        public static HeliForces Solve(FlightState st, FlightModelBlock m, FlightFrame f)
        {
            HeliForces result = default;
            if (f.Spool <= 0.01f) return result;

            result.WorldForce = Lift(st, m, f) + Drag(m, f) + ForwardThrust(st, m, f);
            result.AngularVelocityDelta = AngularUpdate(st, m, f);
            return result;
        }

        // ---------------------------------------------------------------
        //  Lift — acts along the airframe's own up rather than world up,
        //  so tilting the airframe turns part of the lift into horizontal
        //  thrust.
        // ---------------------------------------------------------------

        private static Vector3 Lift(FlightState st, FlightModelBlock m, FlightFrame f)
        {
            float upDot = Vector3.Dot(f.Up, Vector3.up);
            // Tilted past about 87°, including inverted, the rotor gives no lift at all.
            if (upDot <= 0.05f) return Vector3.zero;

            // Blend from no tilt compensation toward 1/cos(tilt), capped where upDot reaches 0.4.
            float compensation = Mathf.Lerp(1f, 1f / Mathf.Max(upDot, 0.4f), m.BankCompensation);

            float hoverLift = Gravity * m.HoverAssist * compensation;
            float uncancelledGravity = Gravity * (1f - m.HoverAssist);

            // Only the hover assist is tilt-compensated. Example with HoverAssist 0.8 and
            // ClimbRate 9: full up collective adds 9 + 1.962 = 10.962 m/s² and full down gives -9,
            // so the uncancelled share of gravity is added back only when climbing.
            float collectiveForce = st.Collective >= 0f ? st.Collective * (m.ClimbRate + uncancelledGravity) : st.Collective * m.ClimbRate;

            float amount = (hoverLift + collectiveForce) * f.Spool * RotorEfficiency(m, f);

            float ceilSpan = f.Altitude - m.CeilingStart;
            // Thrust falls linearly above CeilingStart; with the defaults 255 and 0.02 it is
            // halved at 280 m and gone from 305 m.
            if (ceilSpan > 0f) amount *= Mathf.Max(0f, 1f - ceilSpan * m.CeilingFalloff);

            return f.Up * (amount * f.Dt);
        }

        // ---------------------------------------------------------------
        //  Translational lift and ground effect
        //
        //  Both are multiplied into total rotor thrust as one efficiency factor, so the pilot still
        //  needs collective to hold altitude against gravity.
        // ---------------------------------------------------------------

        private static float RotorEfficiency(FlightModelBlock m, FlightFrame f)
        {
            float efficiency = 1f;

            if (m.TranslationalLiftGain > 0f)
            {
                Vector3 horiz = new Vector3(f.Velocity.x, 0f, f.Velocity.z);
                // Example with the defaults 5 and 12 m/s: at 8.5 m/s the ramp is 0.5, so a 0.07
                // gain adds 0.035.
                float ramp = SmoothRamp(horiz.magnitude, m.TranslationalLiftStartSpeed, m.TranslationalLiftFullSpeed);
                efficiency += m.TranslationalLiftGain * ramp;
            }

            if (m.GroundEffectGain > 0f && m.GroundEffectHeight > 0f)
            {
                // At or below zero height the full gain applies, at or above GroundEffectHeight
                // none; at 3.5 m with height 7 and gain 0.18 it adds 0.09.
                float ramp = 1f - Mathf.Clamp01(f.HeightAboveGround / m.GroundEffectHeight);
                efficiency += m.GroundEffectGain * ramp;
            }

            return efficiency;
        }

        private static float SmoothRamp(float x, float lo, float hi)
        {
            // Equal or inverted bounds turn the ramp into a step at hi instead of dividing by
            // zero.
            if (hi <= lo) return x >= hi ? 1f : 0f;
            float t = Mathf.Clamp01((x - lo) / (hi - lo));
            return t * t * (3f - 2f * t);
        }

        // ---------------------------------------------------------------
        //  Forward thrust — acts along the airframe's flattened forward.
        // ---------------------------------------------------------------

        private static Vector3 ForwardThrust(FlightState st, FlightModelBlock m, FlightFrame f)
        {
            // With ForwardThrust 6, full input and a 0.02 s step this adds 0.12 m/s per step;
            // negative pitch gives the same push backward.
            if (m.ForwardThrust <= 0f || st.Pitch == 0f) return Vector3.zero;

            Vector3 groundFwd = Flatten(f.Forward);
            if (groundFwd == Vector3.zero) return Vector3.zero;

            // Pitch forward = nose dips = positive pitch input = push forward along the airframe.
            return groundFwd * (st.Pitch * m.ForwardThrust * f.Spool * f.Dt);
        }

        // ---------------------------------------------------------------
        //  Drag — translational drag is world-horizontal and separate from
        //  the rotational damping below, so "what direction you're pointed"
        //  and "what direction you're moving" are two different questions.
        // ---------------------------------------------------------------

        private static Vector3 Drag(FlightModelBlock m, FlightFrame f)
        {
            Vector3 v = f.Velocity;
            Vector3 horizontalVel = new Vector3(v.x, 0f, v.z);

            Vector3 fwd = Flatten(f.Forward);
            Vector3 right = Flatten(f.Right);

            Vector3 drag;
            // With the nose or side axis vertical there is no heading to split along, so
            // TranslationalDrag is applied to all horizontal motion.
            if (fwd == Vector3.zero || right == Vector3.zero)
            {
                drag = -horizontalVel * m.TranslationalDrag;
            }
            else
            {
                float fwdVel = Vector3.Dot(horizontalVel, fwd);
                float rightVel = Vector3.Dot(horizontalVel, right);
                // Example: 20 m/s along the nose with TranslationalDrag 0.45 decelerates at 9
                // m/s², while 5 m/s sideways with LateralDrag 1.4 decelerates at 7 m/s².
                drag = -(fwd * (fwdVel * m.TranslationalDrag) + right * (rightVel * m.LateralDrag));
            }

            drag.y = -v.y * m.VerticalDrag;
            return drag * f.Dt;
        }

        // ---------------------------------------------------------------
        //  Angular — the attitude layer. Control torque, auto-level and
        //  turn coordination are summed, angular damping opposes the
        //  current spin, and the result is divided by rotational inertia.
        // ---------------------------------------------------------------

        private static Vector3 AngularUpdate(FlightState st, FlightModelBlock m, FlightFrame f)
        {
            Vector3 commanded = ControlTorque(st, m, f) + AutoLevel(st, m, f) + TurnCoordination(st, m, f);

            // The floor keeps a zero or negative setting from dividing by zero or flipping the
            // sign.
            float inertia = Mathf.Max(m.RotationalInertia, 0.05f);
            // Example with no command, damping 1.5 and inertia 1.3: spin decays at about 1.15 per
            // second, leaving roughly a third after one second.
            Vector3 angAccel = (commanded - m.AngularDamping * f.AngularVelocity) / inertia;
            return angAccel * f.Dt;
        }

        // Stick input as torque about the airframe's own axes, scaled by rotor spool.
        private static Vector3 ControlTorque(FlightState st, FlightModelBlock m, FlightFrame f)
        {
            // Positive pitch dips the nose, and the sign flip on roll makes positive roll input
            // lower the right side, matching the positive bank that AutoLevel and TurnCoordination
            // measure.
            Vector3 torque = f.Right * (st.Pitch * m.PitchAuthority)
                + f.Up * (st.Yaw * m.YawAuthority)
                + f.Forward * (-st.Roll * m.RollAuthority);
            return torque * f.Spool;
        }

        // Yaws the airframe into the turn that its bank angle implies while moving.
        private static Vector3 TurnCoordination(FlightState st, FlightModelBlock m, FlightFrame f)
        {
            if (m.TurnCoordination <= 0f) return Vector3.zero;

            float upDot = Vector3.Dot(f.Up, Vector3.up);
            if (upDot <= 0.1f) return Vector3.zero;

            Vector3 horizontalVel = new Vector3(f.Velocity.x, 0f, f.Velocity.z);
            float speed = horizontalVel.magnitude;
            if (speed < m.MinCoordinationSpeed) return Vector3.zero; // nothing to coordinate at a standstill

            // Sine of the bank angle, positive when banked right.
            float sinBank = -Vector3.Dot(f.Right, Vector3.up);

            // Level-flight turn rate for this bank angle, capped at MaxTurnRate.
            float tanBank = sinBank / upDot;
            float maxRateRad = m.MaxTurnRate * Mathf.Deg2Rad;
            // For a pure bank the ratio is exactly tan(bank). Example: a 30° bank at 20 m/s gives
            // 9.81 × 0.577 / 20 ≈ 0.28 rad/s, about 16°/s, under the 45°/s cap, yawing toward the
            // lowered side.
            float desired = Mathf.Clamp(Gravity * tanBank / speed, -maxRateRad, maxRateRad);

            // Measured yaw rate about world up.
            float measured = Vector3.Dot(f.AngularVelocity, Vector3.up);

            // Fades out as yaw input grows, and scales with rotor spool.
            float authority = (1f - Mathf.Clamp01(Mathf.Abs(st.Yaw))) * f.Spool;
            // Example: yaw input 0.5 halves this assist, and full yaw input switches it off.
            if (authority <= 0f) return Vector3.zero;

            // The desired × AngularDamping term cancels the damping AngularUpdate applies at that
            // rate, so once measured equals desired these two terms leave no net yaw acceleration.
            float torque = (desired - measured) * m.TurnCoordination + desired * m.AngularDamping;
            return Vector3.up * (torque * authority);
        }

        // Restoring torque toward level, weakened by pitch/roll input, plus pitch and bank envelope limits.
        private static Vector3 AutoLevel(FlightState st, FlightModelBlock m, FlightFrame f)
        {
            // An AutoLevel of zero also disables both envelope limits, since their gain scales
            // with it.
            if (m.AutoLevel <= 0f) return Vector3.zero;
            float inputMag = Mathf.Clamp01(Mathf.Abs(st.Pitch) + Mathf.Abs(st.Roll));
            // Cross(up, world up) has length sin(tilt) and rotates the airframe back toward level;
            // pitch and roll inputs that add up to 1 or more, such as 0.5 each, remove it
            // entirely.
            Vector3 correctionTorque = Vector3.Cross(f.Up, Vector3.up) * ((1f - inputMag) * m.AutoLevel * f.Spool);

            // Envelope-limit torque gain per degree past the limit.
            float envelopeGain = EnvelopeStiffness * m.AutoLevel * f.Spool;

            // Pitch limit, about the airframe's SIDE axis. Linear override past ±MaxPitchAngle.
            if (m.MaxPitchAngle > 0f)
            {
                // Positive when the nose is below the horizon. Example: 50° nose-down against a
                // 40° limit, with the default gain of 1.8 (1.5 × 1.2 at full spool), gives a
                // nose-up torque of 18.
                float nose = Mathf.Atan2(-f.Forward.y, new Vector2(f.Forward.x, f.Forward.z).magnitude) * Mathf.Rad2Deg;
                float over = Mathf.Abs(nose) - m.MaxPitchAngle;
                if (over > 0f) correctionTorque += f.Right * (-Mathf.Sign(nose) * over * envelopeGain);
            }

            // Bank limit, about the FORWARD axis. 
            if (m.MaxBankAngle > 0f)
            {
                // Positive when banked right; stick input does not weaken the limit torques, so
                // they still push back at full deflection.
                float bank = Mathf.Atan2(-f.Right.y, f.Up.y) * Mathf.Rad2Deg;
                float over = Mathf.Abs(bank) - m.MaxBankAngle;
                if (over > 0f) correctionTorque += f.Forward * (Mathf.Sign(bank) * over * envelopeGain);
            }

            return correctionTorque;
        }

        private static Vector3 Flatten(Vector3 axis)
        {
            Vector3 flat = new Vector3(axis.x, 0f, axis.z);
            // Near-vertical axes return zero, which each caller treats as having no horizontal
            // direction.
            return flat.sqrMagnitude < 1e-6f ? Vector3.zero : flat.normalized;
        }
    }
}
