/*
 * Supplies three preset flight models and pairs each with a file name, the vehicle class names it
 * targets and a note, for writing out as profile files. Each preset sets only handling fields;
 * everything else, such as HoverAssist, VerticalDrag, the ceiling and MinCoordinationSpeed, keeps
 * FlightModelBlock's defaults.
 */
using System.Collections.Generic;
using BetterHeliControls.Flight;

namespace BetterHeliControls.Config
{
    /// <summary>
    /// Preset flight models, each a complete helicopter profile for one or more vehicle classes,
    /// meant to be written one to a file in the Profiles folder.
    /// </summary>
    public static class ExampleProfiles
    {
        /// <summary>
        /// Bundles a preset with the file it is written to and the vehicle classes it applies to.
        /// </summary>
        public struct Example { public string FileName; public List<string> VehicleClasses; public string Notes; public FlightModelBlock Model; }

        // Light scout: fast acceleration, agile.
        public static FlightModelBlock MD500() => new FlightModelBlock
        {
            ClimbRate = 11, ForwardThrust = 8,
            PitchAuthority = 2.2f, RollAuthority = 3.4f, YawAuthority = 2.6f,
            AngularDamping = 1.7f, RotationalInertia = 0.7f, AutoLevel = 1.0f,
            TranslationalDrag = 0.35f, LateralDrag = 1.2f,
            TurnCoordination = 2.4f, MaxTurnRate = 55f, MaxBankAngle = 70f, MaxPitchAngle = 40f,
            SpoolUpSeconds = 2.5f,
            // Light scout: small rotor disc, shallow ground cushion
            TranslationalLiftGain = 0.08f, GroundEffectGain = 0.20f, GroundEffectHeight = 6f,
        };

        // Heavy utility, UH-60 Black Hawk. Very slow, deliberate. Lots of inertia,
        // "coasts" for ages without input.
        public static FlightModelBlock UH60() => new FlightModelBlock
        {
            ClimbRate = 8, ForwardThrust = 7,
            PitchAuthority = 1.3f, RollAuthority = 1.8f, YawAuthority = 1.5f,
            AngularDamping = 1.3f, RotationalInertia = 3.0f, AutoLevel = 1.5f,
            TranslationalDrag = 0.4f, LateralDrag = 1.9f,
            TurnCoordination = 1.8f, MaxTurnRate = 35f, MaxBankAngle = 55f, MaxPitchAngle = 35f,
            SpoolUpSeconds = 5f,
            TranslationalLiftGain = 0.12f, GroundEffectGain = 0.25f, GroundEffectHeight = 9f,
        };

        // The starter aircraft. Light, twitchy, underpowered
        public static FlightModelBlock Gyrocopter() => new FlightModelBlock
        {
            ClimbRate = 6.5f, ForwardThrust = 11f,
            PitchAuthority = 1.8f, RollAuthority = 2.6f, YawAuthority = 2.0f,
            AngularDamping = 1.2f, RotationalInertia = 0.8f, AutoLevel = 1.1f,
            TranslationalDrag = 0.6f, LateralDrag = 1.3f,
            TurnCoordination = 2.0f, MaxTurnRate = 45f, MaxBankAngle = 55f, MaxPitchAngle = 15f,
            SpoolUpSeconds = 3f,
            TranslationalLiftGain = 0.05f, GroundEffectGain = 0.15f, GroundEffectHeight = 6f,
        };

        /// <summary>
        /// Yields lazily and builds a new block on every call, so a caller may change the returned
        /// models without affecting later calls.
        /// </summary>
        public static IEnumerable<Example> All()
        {
            // Low inertia with high damping: 1.7 / 0.7 gives an undriven spin a decay rate of
            // about 2.4 per second, against about 0.43 for the heavy preset, so this one settles
            // over five times faster.
            yield return new Example { FileName = "vehicleMD500.json", VehicleClasses = new List<string> { "vehicleMD500" }, Notes = "MD 500 - light, agile scout. Quick and darty, low inertia.", Model = MD500() };
            // Slowest spool of the three at five seconds to full power, and the deepest ground
            // cushion at 9 m.
            yield return new Example { FileName = "vehicleUH60.json", VehicleClasses = new List<string> { "vehicleUH60" }, Notes = "UH-60 Black Hawk - heavy utility. Slow, deliberate, lots of momentum.", Model = UH60() };
            // One model serves two vehicle classes; its 15° pitch limit is the tightest of the
            // three and its ForwardThrust of 11 the highest.
            yield return new Example { FileName = "vehicleGyrocopter.json", VehicleClasses = new List<string> { "vehicleGyrocopter", "vehicleGyrocopterOldBV" }, Notes = "Gyrocopter - light, twitchy, underpowered. The starter aircraft.", Model = Gyrocopter() };
        }
    }
}
