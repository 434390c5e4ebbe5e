/*
 * Drives one helicopter through one fixed physics step. It resolves the flight model for the
 * vehicle's class, advances rotor spool and raises rotor motor rpm to match, snapshots the
 * rigidbody and airframe into a FlightFrame, and hands that to HeliForceSolver. The returned
 * linear and angular changes are applied with VelocityChange, so the solver's values are already
 * per-step deltas and are not scaled by mass. Debug output is throttled to once a second.
 */
using BetterHeliControls.Config;
using UnityEngine;

namespace BetterHeliControls.Flight
{
    public static class HelicopterFlightModel
    {
        private static float _nextDebugLog;

        /// <summary>Runs once per fixed step after vanilla vehicle physics. Gathers state, asks the
        /// solver for this tick's forces, applies them. No policy lives here — see HeliForceSolver.</summary>
        public static void Simulate(EntityVehicle veh, FlightState st, HeliConfig cfg)
        {
            Rigidbody rb = veh.vehicleRB;
            Transform t = veh.PhysicsTransform;
            if (rb == null || t == null) return;

            string className = EntityClass.list[veh.entityClass].entityClassName;
            // Set before the model lookup; the same class name is also the key for the
            // manual-variant cache.
            ProfileStore.ActiveClass = className;
            var m = FlightAssists.ModelFor(className);

            // Spool is advanced before the frame is built, so the solver sees this step's value.
            UpdateRotorSpool(veh, st, m, Time.fixedDeltaTime);

            var frame = new FlightFrame
            {
                Up = t.up,
                Forward = t.forward,
                Right = t.right,
                Velocity = rb.velocity,
                AngularVelocity = rb.angularVelocity,
                Altitude = veh.position.y,
                HeightAboveGround = HeightAboveGround(veh),
                Spool = st.RotorSpool,
                Dt = Time.fixedDeltaTime,
            };

            HeliForces f = HeliForceSolver.Solve(st, m, frame);
            // Zero results skip the calls entirely, which is what happens every step while spool
            // is at or below 0.01.
            if (f.WorldForce != Vector3.zero) rb.AddForce(f.WorldForce, ForceMode.VelocityChange);
            if (f.AngularVelocityDelta != Vector3.zero) rb.AddTorque(f.AngularVelocityDelta, ForceMode.VelocityChange);

            if (cfg.DebugLogging) DebugTick(st, rb, frame);
        }

        private static float HeightAboveGround(EntityVehicle veh)
        {
            World world = veh.world;
            // Without a world the height is reported as 1000 m, far above any ground-effect height
            // in the shipped profiles, so ground effect then adds nothing.
            if (world == null) return 1000f;
            Vector3 p = veh.position;
            float groundY = world.GetHeightAt(p.x, p.z);
            return p.y - groundY;
        }

        private static void DebugTick(FlightState st, Rigidbody rb, FlightFrame frame)
        {
            // Gated on Time.time, so at most one line per second whatever the physics rate.
            if (Time.time < _nextDebugLog) return;
            _nextDebugLog = Time.time + 1f;
            Log.Out(string.Format("spool {0:0.00}  ", st.RotorSpool)
                + string.Format("pitch {0:+0.00;-0.00; 0.00}  roll {1:+0.00;-0.00; 0.00}  ", st.Pitch, st.Roll)
                + string.Format("yaw {0:+0.00;-0.00; 0.00}  coll {1:+0.00;-0.00; 0.00}  ", st.Yaw, st.Collective)
                + string.Format("vy {0:+0.0;-0.0; 0.0}  alt {1:0}  ", rb.velocity.y, frame.Altitude)
                + string.Format("agl {0:0}  ", frame.HeightAboveGround)
                + "assists " + (FlightAssists.Enabled ? "on" : "OFF") + "  "
                + string.Format("actionsReady {0}", Input.HeliActions.Ready));
        }

        // ---------------------------------------------------------------
        //  Rotor spool
        //
        //  With a driver aboard and the engine running, spool ramps up over SpoolUpSeconds;
        //  otherwise it ramps back down at the same rate.
        // ---------------------------------------------------------------

        private static void UpdateRotorSpool(EntityVehicle veh, FlightState st, FlightModelBlock m, float dt)
        {
            bool running = veh.hasDriver && EngineRunning(veh);

            // Example: SpoolUpSeconds 3.5 with a 0.02 s step gives 0.0057 per step, about 175
            // steps from 0 to 1; zero or negative SpoolUpSeconds makes the change instant.
            float rate = m.SpoolUpSeconds > 0f ? dt / m.SpoolUpSeconds : 1f;
            st.RotorSpool = Mathf.MoveTowards(st.RotorSpool, running ? 1f : 0f, rate);

            // Keep each rotor motor's rpm at least at the spooled fraction of its maximum.
            if (veh.motors == null) return;
            foreach (var motor in veh.motors)
            {
                if (motor == null || motor.type != EntityVehicle.Motor.Type.Rotor) continue;
                // Only ever raises rpm, so a higher rpm already on the motor is kept.
                motor.rpm = Mathf.Max(motor.rpm, motor.rpmMax * st.RotorSpool);
            }
        }

        private static bool EngineRunning(EntityVehicle veh)
        {
            // The first motor with an engine decides; without one, fall back to having fuel.
            if (veh.motors != null)
                foreach (var motor in veh.motors)
                    if (motor?.engine != null) return motor.engine.isRunning;
            return veh.vehicle != null && veh.vehicle.GetFuelLevel() > 0f;
        }
    }
}
