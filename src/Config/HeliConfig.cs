/*
 * Defines the JSON settings tree: per-device input sensitivity, inversion flags, key and pad
 * bindings, the default flight model, manual-mode overrides and class lists that force helicopter
 * detection on or off. FlightModelBlock carries every tuning value HeliForceSolver reads, and
 * HeliProfile wraps one for a set of vehicle classes. ManualVariant builds a copy of a base model
 * with the manual overrides applied on the first request per class, and caches it until
 * InvalidateModelCache is called.
 */
using System.Collections.Generic;
using BetterHeliControls.Flight;
using Newtonsoft.Json;
using UnityEngine;

namespace BetterHeliControls.Config
{
    /// <summary>
    /// Root of the mod's JSON settings file.
    /// </summary>
    public class HeliConfig
    {
        /// <summary>
        /// A file without this field keeps the initialiser's 1; only an explicit value below 1 is
        /// raised to 1 on load.
        /// </summary>
        public int ConfigVersion = 1;

        public bool DebugLogging = false;

        public SensitivityBlock Keyboard = SensitivityBlock.KeyboardDefaults();
        public SensitivityBlock Gamepad = SensitivityBlock.GamepadDefaults();
        public InvertBlock Invert = new InvertBlock();

        /// <summary>The active flight model; class-specific profiles override it (see ProfileStore).</summary>
        public FlightModelBlock FlightModel = new FlightModelBlock();

        /// <summary>
        /// Overrides applied to the flight model while stability assists are off.
        /// </summary>
        public ManualModeBlock ManualMode = new ManualModeBlock();

        public BindingBlock Bindings = new BindingBlock();

        // Classes explicitly forced on/off, overriding the force-layout detection.
        public List<string> ForceHelicopter = new List<string>();
        public List<string> ForceNotHelicopter = new List<string>();

        /// <summary>Cache here, use <see cref="ManualVariant"/>. Skip serializing this.</summary>
        [JsonIgnore] private readonly Dictionary<string, FlightModelBlock> _manualCache = new Dictionary<string, FlightModelBlock>();

        /// <summary>Returns the Manual Variant for a specific class.</summary>
        /// <param name="key">The entityClass.entityClassName</param>
        /// <param name="baseBlock">The Manual settings are applied onto a copy of this; it is left unchanged.</param>
        public FlightModelBlock ManualVariant(string key, FlightModelBlock baseBlock)
        {
            // A null class name shares the entry for the empty key. Cached entries stay until
            // InvalidateModelCache, so later changes to the base model or manual settings show
            // only after that call.
            key = key ?? "";
            FlightModelBlock modified;
            if (!_manualCache.TryGetValue(key, out modified))
            {
                modified = ManualMode.ApplyTo(baseBlock);
                _manualCache[key] = modified;
            }
            return modified;
        }

        public void InvalidateModelCache() => _manualCache.Clear();
    }

    /// <summary>A global flat multiply applied on top of everything else — one per axis. 1.0 = unchanged.</summary>
    public class SensitivityBlock
    {
        public float Pitch = 1f;
        public float Roll = 1f;
        public float Yaw = 1f;
        public float Collective = 1f;

        /// <summary>Symmetric inner deadzone ignored around center.</summary>
        public float DeadZone = 0.15f;

        /// <summary>Exponent applied after deadzone remap. 1 = linear, &gt;1 = finer near center.</summary>
        public float ResponseCurve = 1f;

        /// <summary>Seconds to ramp from current to target. 0 = instantaneous (what a thumbstick wants;
        /// keys want a little).</summary>
        public float SmoothingTime = 0.18f;

        // No deadzone and a linear response, since keys give binary +-1 anyway; a little smoothing.
        public static SensitivityBlock KeyboardDefaults() => new SensitivityBlock { DeadZone = 0f, ResponseCurve = 1f, SmoothingTime = 0.18f };

        // A dead zone for stick drift and a curve for fine control near center.
        public static SensitivityBlock GamepadDefaults() => new SensitivityBlock { DeadZone = 0.15f, ResponseCurve = 1.6f, SmoothingTime = 0f };
    }

    /// <summary>Only read while the stability-assist toggle has assists OFF — see
    /// FlightAssists. With assists back on the block is untouched.</summary>
    public class ManualModeBlock
    {
        /// <summary>
        /// Read when FlightAssists.Enabled is first evaluated, and again after its Reset.
        /// </summary>
        public bool StartWithAssistsOff;
        /// <summary>
        /// Steady hands-off sink speed in m/s for manual mode; the solver never reads it, it only
        /// sets HoverAssist through VerticalDrag in ApplyTo.
        /// </summary>
        public float HoverSinkRate = 0.8f;

        /// <summary>
        /// These three default to 0, so unless they are set, manual mode has no tilt compensation,
        /// no auto-level and no bank limit; AutoLevel 0 also turns off the pitch limit, since the
        /// solver scales it by AutoLevel.
        /// </summary>
        public float BankCompensation;
        public float AutoLevel;
        public float MaxBankAngle;

        public FlightModelBlock ApplyTo(FlightModelBlock baseModel)
        {
            // Round-tripping through JSON yields a separate object, so the base block is never
            // modified.
            var clone = JsonConvert.DeserializeObject<FlightModelBlock>(
                JsonConvert.SerializeObject(baseModel)) ?? new FlightModelBlock();

            // Chosen so the uncancelled share of gravity equals vertical drag at HoverSinkRate.
            // Example: 0.8 m/s with VerticalDrag 1.2 gives HoverAssist 1 − 0.098 = 0.902, and (1 −
            // 0.902) × 9.81 / 1.2 ≈ 0.8 m/s. VerticalDrag 0 gives full hover, and large sink rates
            // clamp at 0.
            clone.HoverAssist = Mathf.Clamp01(1f - HoverSinkRate * baseModel.VerticalDrag / HeliForceSolver.Gravity);

            clone.BankCompensation = BankCompensation;
            clone.AutoLevel = AutoLevel;
            clone.MaxBankAngle = MaxBankAngle;
            return clone;
        }
    }

    public class InvertBlock
    {
        public bool Pitch;
        public bool Roll;
        public bool Yaw;
        public bool Collective;
    }

    /// <summary>
    /// Flight-model tuning knobs read by HeliForceSolver. Angles are in degrees.
    /// </summary>
    public class FlightModelBlock
    {
        // ---------------------------------------------------------------
        //  Lift
        // ---------------------------------------------------------------

        /// <summary>Extra vertical acceleration (m/s^2) at full collective, on top of the hover
        /// assist. Gravity is hardcoded to 9.81 in the solver.</summary>
        public float ClimbRate = 9f;

        /// <summary>Acceleration (m/s^2) at full FORWARD pitch, along the airframe's own flattened
        /// nose direction. Negative pitch (nose up) decelerates, so full nose-up input also works
        /// as an air brake.</summary>
        public float ForwardThrust = 6f;

        /// <summary>Fraction of gravity the rotor cancels at zero collective; 1 = hover hands-off.
        /// The remainder is added to the climb rate for positive collective only, so descent always
        /// has to be commanded.</summary>
        public float HoverAssist = 1f;

        /// <summary>0..1 blend toward full 1/cos(tilt) lift compensation while banked or pitched.</summary>
        public float BankCompensation = 1f;

        // ---------------------------------------------------------------
        //  Angular dynamics
        //
        //  Model: every fixed step,
        //      angularAccel = ( ControlTorque(input)          // stick torque
        //                     + AutoLevel                      // restoring torque toward level
        //                     + TurnCoordination
        //                     − AngularDamping * angularVelocity ) / RotationalInertia
        //
        //  Inertia and angular damping are independent: inertia decides how fast a given damping
        //  converges.
        // ---------------------------------------------------------------
        public float PitchAuthority = 1.6f;  // torque at full pitch input
        /// <summary>
        /// Like PitchAuthority, torque at full input, scaled by spool and divided by
        /// RotationalInertia.
        /// </summary>
        public float RollAuthority = 2.4f;
        public float YawAuthority = 1.8f;

        // Higher = settles faster after release at the cost of feeling more "locked down".
        public float AngularDamping = 1.5f;

        /// <summary>
        /// Floored at 0.05 by the solver; larger values slow both stick response and the settling
        /// that damping gives.
        /// </summary>
        public float RotationalInertia = 1.3f;

        // Gain of the restoring torque toward level and of the pitch/bank envelope limits.
        public float AutoLevel = 1.2f;

        /// <summary>
        /// Per-second decay rates for horizontal speed along the flattened nose (this one) and
        /// sideways (LateralDrag): 0.45 leaves about 64% of forward speed after one second without
        /// thrust.
        /// </summary>
        public float TranslationalDrag = 0.45f;
        public float LateralDrag = 1.4f;

        /// <summary>Gain of the yaw that follows the bank into a coordinated turn. 0 = off.</summary>
        public float TurnCoordination = 2f;

        /// <summary>Cap, in degrees per second, on the coordinated turn rate.</summary>
        public float MaxTurnRate = 45f;

        // Horizontal speed (m/s) below which turn coordination is off.
        public float MinCoordinationSpeed = 4f;

        /// <summary>
        /// Upward acceleration bled per (m/s vertical): gives vertical velocity an exponential
        /// settle toward zero instead of coasting forever on leftover momentum.
        /// </summary>
        public float VerticalDrag = 1.2f;

        /// <summary>Bank angle past which a restoring torque pushes back. 0 = no limit.</summary>
        public float MaxBankAngle = 60f;

        /// <summary>Pitch angle past which a restoring torque pushes back. 0 = no limit.</summary>
        public float MaxPitchAngle = 40f;

        /// <summary>Seconds to spool from cold to full power. Spool-down uses the same value.</summary>
        public float SpoolUpSeconds = 3.5f;

        /// <summary>Altitude above which rotor thrust begins to fall off, giving a natural soft ceiling.</summary>
        public float CeilingStart = 255f;

        /// <summary>
        /// Fraction of thrust lost per metre above CeilingStart; 0.02 removes all lift 50 m above
        /// it.
        /// </summary>
        public float CeilingFalloff = 0.02f;

        // ---------------------------------------------------------------
        //  Regime corrections. These are multiplied into total rotor thrust as a single
        //  efficiency factor.
        // ---------------------------------------------------------------

        /// <summary>Extra thrust (0.07 = +7%) at and above TranslationalLiftFullSpeed.</summary>
        public float TranslationalLiftGain = 0.07f;

        /// <summary>Horizontal speed (m/s) at which translational lift starts to build.</summary>
        public float TranslationalLiftStartSpeed = 5f;

        /// <summary>
        /// Speed at which the full gain applies, reached along a smoothstep; at or below the start
        /// speed the ramp becomes a step at this speed.
        /// </summary>
        public float TranslationalLiftFullSpeed = 12f;

        /// <summary>Extra thrust (0.18 = +18%) when skimming the ground, fading to nothing by
        /// GroundEffectHeight.</summary>
        public float GroundEffectGain = 0.18f;

        /// <summary>
        /// Height in metres at which ground effect fades to nothing; zero or less disables it.
        /// </summary>
        public float GroundEffectHeight = 7f;
    }

    /// <summary>
    /// User-remappable Unity key names for keyboard control, plus gamepad trigger and axis choices.
    /// </summary>
    public class BindingBlock
    {
        /// <summary>
        /// Order sets each property's position in the written file.
        /// </summary>
        [JsonProperty(Order = 1)]
        public string PitchDown = "W";

        [JsonProperty(Order = 2)]
        public string PitchUp = "S";

        [JsonProperty(Order = 3)]
        public string RollLeft = "A";

        [JsonProperty(Order = 4)]
        public string RollRight = "D";

        [JsonProperty(Order = 5)]
        public string YawLeft = "Q";

        [JsonProperty(Order = 6)]
        public string YawRight = "E";

        [JsonProperty(Order = 7)]
        public string CollectiveUp = "Space";

        [JsonProperty(Order = 8)]
        public string CollectiveDown = "LeftControl";

        [JsonProperty(Order = 9)]
        public string ToggleAssists = "H";
        
        [JsonProperty(Order = 10)]
        public string PadCollectiveUp = "RightTrigger";

        [JsonProperty(Order = 10)]
        public string PadCollectiveDown = "LeftTrigger";

        [JsonProperty(Order = 11)]
        public string PadYawSource = "RightStickX";
    }

    /// <summary>
    /// Settings file for one or more aircraft classes, kept in the mod's Profiles folder.
    /// </summary>
    public class HeliProfile
    {
        /// <summary>
        /// Class names this profile's FlightModel applies to; one profile may list several.
        /// </summary>
        public List<string> VehicleClasses = new List<string>();
        public string Notes = "";
        public FlightModelBlock FlightModel = new FlightModelBlock();
    }
}
