// The rules of the flight job, through HeliForceSolver.Solve: one fixed step of 0.02 s at full spool
// on a level airframe unless a case turns it.
using BetterHeliControls.Config;
using BetterHeliControls.Flight;
using UnityEngine;
using Xunit;

namespace BetterHeliControls.Tests
{
    /// <summary>
    /// Each case calls Solve once. WorldForce comes out as a per-step velocity change, so a pure
    /// hover is G × Dt, and AngularVelocityDelta is torque × Dt / inertia.
    /// </summary>
    public class SolverTests
    {
        private const float Dt = 0.02f, G = HeliForceSolver.Gravity;

        /// <summary>
        /// Translational lift and ground effect are switched off, so lift depends only on hover
        /// assist, collective, bank and altitude.
        /// </summary>
        private static FlightModelBlock Plain() => new FlightModelBlock { TranslationalLiftGain = 0f, GroundEffectGain = 0f };

        /// <summary>
        /// At 50 m altitude and 100 m above ground, the level frame is out of ground effect and
        /// below the ceiling.
        /// </summary>
        private static FlightFrame Level() => new FlightFrame
        {
            Up = Vector3.up, Forward = new Vector3(0f, 0f, 1f), Right = new Vector3(1f, 0f, 0f),
            Altitude = 50f, HeightAboveGround = 100f, Spool = 1f, Dt = Dt,
        };

        private static float Sin(float deg) => (float)System.Math.Sin(deg * Mathf.Deg2Rad);
        private static float Cos(float deg) => (float)System.Math.Cos(deg * Mathf.Deg2Rad);

        /// <summary>Banked right by <paramref name="deg"/> degrees.</summary>
        private static FlightFrame Banked(float deg)
        {
            // Rolling about the forward axis tips Up toward +x and Right downward by the same
            // angle.
            float s = Sin(deg), c = Cos(deg);
            var f = Level();
            f.Up = new Vector3(s, c, 0f);
            f.Right = new Vector3(c, -s, 0f);
            return f;
        }

        /// <summary>Nose down by <paramref name="deg"/> degrees.</summary>
        private static FlightFrame NoseDown(float deg)
        {
            // The nose dips below the horizon and Up leans forward by the same angle.
            float s = Sin(deg), c = Cos(deg);
            var f = Level();
            f.Forward = new Vector3(0f, -s, c);
            f.Up = new Vector3(0f, c, s);
            return f;
        }

        private static HeliForces Solve(FlightModelBlock m, FlightFrame f, FlightState st = null)
            => HeliForceSolver.Solve(st ?? new FlightState(), m, f);

        [Fact]
        public void SpoolGate_NoForcesAtOrBelowOnePercent()
        {
            var f = Level();
            // At exactly one percent spool, even full inputs and a moving airframe give no force
            // and no rotation.
            f.Spool = 0.01f;
            f.Velocity = new Vector3(5f, 1f, 5f);
            var r = Solve(Plain(), f, new FlightState { Pitch = 1f, Collective = 1f });
            Assert.Equal(Vector3.zero, r.WorldForce);
            Assert.Equal(Vector3.zero, r.AngularVelocityDelta);
        }

        [Fact]
        public void Lift_HoverAssistBankCompensationCollectiveAndCeiling()
        {
            Assert.Equal(G * Dt, Solve(Plain(), Level()).WorldForce.y, 5);

            var banked = Banked(60f);
            // At a 60° bank the Up vector's vertical share is cos 60° = 0.5. Scaling by 1 / 0.5
            // restores G × Dt, and with compensation off only half remains.
            Assert.Equal(G * Dt, Solve(Plain(), banked).WorldForce.y, 4);         // 1/cos(60°) keeps the vertical share
            var none = Plain();
            none.BankCompensation = 0f;
            Assert.Equal(G * 0.5f * Dt, Solve(none, banked).WorldForce.y, 4);

            var m = Plain();
            m.HoverAssist = 0.8f;
            // Up collective adds the ClimbRate of 9 plus the 0.2 share that hover assist leaves
            // out. Down collective takes 9 from the 0.8 share alone.
            Assert.Equal((G * 0.8f + 9f + G * 0.2f) * Dt, Solve(m, Level(), new FlightState { Collective = 1f }).WorldForce.y, 4);
            Assert.Equal((G * 0.8f - 9f) * Dt, Solve(m, Level(), new FlightState { Collective = -1f }).WorldForce.y, 4);

            var high = Level();
            high.Altitude = 280f;
            // Lift is halved at 280 m and gone by 320 m.
            Assert.Equal(G * 0.5f * Dt, Solve(Plain(), high).WorldForce.y, 4);
            high.Altitude = 320f;
            Assert.Equal(0f, Solve(Plain(), high).WorldForce.y, 5);
        }

        [Fact]
        public void Efficiency_TranslationalLiftAndGroundEffect()
        {
            var m = new FlightModelBlock { GroundEffectGain = 0f, TranslationalDrag = 0f, LateralDrag = 0f };
            var f = Level();
            f.Velocity = new Vector3(0f, 0f, 8.5f);
            // At 8.5 m/s the gain is halfway to its full 0.07, giving 1.035; at 20 m/s it is
            // capped at 1.07. Drag is off so only lift shows.
            Assert.Equal(G * 1.035f * Dt, Solve(m, f).WorldForce.y, 4);          // halfway up the 5..12 m/s ramp
            f.Velocity = new Vector3(0f, 0f, 20f);
            Assert.Equal(G * 1.07f * Dt, Solve(m, f).WorldForce.y, 4);

            m = new FlightModelBlock { TranslationalLiftGain = 0f };
            f = Level();
            f.HeightAboveGround = 3.5f;
            // Ground effect gives 1.18 at the ground and half that gain, 1.09, at 3.5 m. A
            // GroundEffectHeight of 0 turns it off.
            Assert.Equal(G * 1.09f * Dt, Solve(m, f).WorldForce.y, 4);
            f.HeightAboveGround = 0f;
            Assert.Equal(G * 1.18f * Dt, Solve(m, f).WorldForce.y, 4);
            m.GroundEffectHeight = 0f;
            Assert.Equal(G * Dt, Solve(m, f).WorldForce.y, 4);
        }

        [Fact]
        public void DragSplitsAlongNoseAndSideAndThrustPushesAlongTheFlattenedNose()
        {
            var m = Plain();
            m.HoverAssist = 0f;
            var f = Level();
            f.Velocity = new Vector3(5f, 2f, 20f);
            var w = Solve(m, f).WorldForce;
            // Drag per m/s per step is 1.4 sideways, 1.2 vertically and 0.45 along the nose.
            // HoverAssist 0 leaves y as drag alone.
            Assert.Equal(-5f * 1.4f * Dt, w.x, 4);
            Assert.Equal(-2f * 1.2f * Dt, w.y, 4);
            Assert.Equal(-20f * 0.45f * Dt, w.z, 4);

            f = NoseDown(30f);
            // A zero Up removes lift. The remaining 6 × Dt along z shows thrust follows the nose
            // flattened to horizontal, unaffected by the 30° dip.
            f.Up = Vector3.zero;                                                   // no lift, thrust alone
            Assert.Equal(6f * Dt, Solve(m, f, new FlightState { Pitch = 1f }).WorldForce.z, 4);
            Assert.Equal(-6f * Dt, Solve(m, f, new FlightState { Pitch = -1f }).WorldForce.z, 4);
        }

        [Fact]
        public void Torque_ControlAutoLevelLimitsAndTurnCoordination()
        {
            var m = new FlightModelBlock();
            // Multiplying a torque by k gives the angular velocity change for one step.
            float k = Dt / m.RotationalInertia;
            Assert.Equal(1.6f * k, Solve(m, Level(), new FlightState { Pitch = 1f }).AngularVelocityDelta.x, 4);
            Assert.Equal(-2.4f * k, Solve(m, Level(), new FlightState { Roll = 1f }).AngularVelocityDelta.z, 4);
            Assert.Equal(1.8f * k, Solve(m, Level(), new FlightState { Yaw = 1f }).AngularVelocityDelta.y, 4);

            // A 30° bank with no input is pulled back by sin 30° × 1.2 = 0.6.
            Assert.Equal(0.5f * 1.2f * k, Solve(m, Banked(30f)).AngularVelocityDelta.z, 4);   // back toward level
            // Past the bank limit at 70°, the auto-level torque gains a further 10 × 1.8 push
            // toward level.
            Assert.Equal((Sin(70f) * 1.2f + 10f * 1.8f) * k, Solve(m, Banked(70f)).AngularVelocityDelta.z, 3);
            var steep = NoseDown(50f);
            // Nose down at 50°, the limit term of 10 × 1.8 overrides full pitch input and turns
            // the nose back up.
            Assert.Equal((1.6f - 10f * 1.8f) * k, Solve(m, steep, new FlightState { Pitch = 1f }).AngularVelocityDelta.x, 3);

            m.AutoLevel = 0f;
            var turn = Banked(30f);
            turn.Velocity = new Vector3(0f, 0f, 20f);
            // A coordinated turn wants a yaw rate of g·tan(bank)/speed, applied here with a gain
            // of 2 + 1.5.
            float desired = G * Sin(30f) / Cos(30f) / 20f;
            Assert.Equal(desired * (2f + 1.5f) * k, Solve(m, turn).AngularVelocityDelta.y, 4);
            // Full yaw input takes over completely: 1.8 × cos 30°, with no turn assist added.
            Assert.Equal(1.8f * Cos(30f) * k, Solve(m, turn, new FlightState { Yaw = 1f }).AngularVelocityDelta.y, 4);  // full yaw: no assist
            turn.Velocity = new Vector3(0f, 0f, 3f);
            // At 3 m/s the turn assist adds no yaw.
            Assert.Equal(0f, Solve(m, turn).AngularVelocityDelta.y, 5);                                     // too slow
        }
    }
}
