/*
 * The snapshot HelicopterFlightModel takes of one airframe each fixed step for HeliForceSolver, and
 * the per-step velocity changes the solver hands back.
 */
using UnityEngine;

namespace BetterHeliControls.Flight
{
    /// <summary>Airframe axes, motion, height and rotor spool for one fixed step of Dt seconds.</summary>
    public struct FlightFrame
    {
        public Vector3 Up, Forward, Right;
        public Vector3 Velocity, AngularVelocity;
        public float Altitude, HeightAboveGround;
        public float Spool, Dt;
    }

    /// <summary>This step's linear and angular velocity changes, applied with VelocityChange.</summary>
    public struct HeliForces
    {
        public Vector3 WorldForce, AngularVelocityDelta;
    }
}
