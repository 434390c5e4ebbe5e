// The rules that the jobs rest on: input shaping, classification, key and pad bindings, the assist
// switch, the profile store and the settings window's buttons.
using System.IO;
using BetterHeliControls.Config;
using BetterHeliControls.Flight;
using BetterHeliControls.Input;
using BetterHeliControls.UI;
using InControl;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace BetterHeliControls.Tests
{
    /// <summary>
    /// These cases call the mod's entry points directly, such as FlightInputReader.Read,
    /// HeliRegistry.IsHelicopter, FlightAssists and ProfileStore, instead of only playing frames.
    /// The window cases still go through Play.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Returns a fresh action set with the helicopter actions registered on it; Capture takes
        /// the registration log.
        /// </summary>
        private static PlayerActionsVehicle RegisteredSet()
        {
            var set = new PlayerActionsVehicle();
            TestMod.Capture(() => HeliActions.EnsureRegistered(set));
            return set;
        }

        /// <summary>
        /// Update runs first so the actions take the current InputState before the reader samples
        /// them. Passing the same st again carries the smoothing from one call to the next.
        /// </summary>
        private static FlightState Read(PlayerActionsVehicle set, HeliConfig cfg, FlightState st = null)
        {
            st = st ?? new FlightState();
            set.Update();
            FlightInputReader.Read(st, set, cfg);
            return st;
        }

        [Fact]
        public void Input_PadShapingByDeadZoneCurveSensitivityClampAndInvert()
        {
            TestMod.NewGame();
            var set = RegisteredSet();
            // SmoothingTime 0 makes the shaped pad value come straight through, so each Read shows
            // the shaping alone.
            var cfg = new HeliConfig { Gamepad = { DeadZone = 0.2f, ResponseCurve = 2f, Pitch = 1.5f, Roll = 3f, SmoothingTime = 0f } };
            // Marking the device source as the last one used selects the pad path of the reader.
            InputState.LastInputType = BindingSourceType.DeviceBindingSource;

            InputState.Pad[InputControlType.LeftStickUp] = 0.6f;
            Assert.Equal(0.375f, Read(set, cfg).Pitch, 4);          // (0.6-0.2)/0.8 = 0.5, squared, x1.5
            cfg.Invert.Pitch = true;
            // Inversion flips the sign after shaping, giving -0.375.
            Assert.Equal(-0.375f, Read(set, cfg).Pitch, 4);
            InputState.Pad[InputControlType.LeftStickUp] = 0.2f;
            // At exactly the dead-zone edge, (0.2 − 0.2) / 0.8 gives 0 before the curve is
            // applied.
            Assert.Equal(0f, Read(set, cfg).Pitch);                 // at the dead-zone edge
            InputState.Pad[InputControlType.LeftStickRight] = 1f;
            // Full right stick gives (1 − 0.2) / 0.8 = 1, squared is 1, and × 3 roll sensitivity
            // is 3, which the clamp cuts to 1.
            Assert.Equal(1f, Read(set, cfg).Roll);                  // x3 clamped
        }

        [Fact]
        public void Input_KeyboardSmoothingRampsTowardTheTarget()
        {
            TestMod.NewGame();
            var set = RegisteredSet();
            // Each Read is one 0.02 s step toward the target of 1. The values 0.111 then 0.222
            // show a constant-rate ramp; an exponential ease would give less than double on the
            // second step.
            InputState.Keys.Add(Key.W);
            InputState.LastInputType = BindingSourceType.KeyBindingSource;
            var st = Read(set, ConfigIO.Current);
            Assert.Equal(0.02f / 0.18f, st.Pitch, 4);
            Assert.Equal(2 * 0.02f / 0.18f, Read(set, ConfigIO.Current, st).Pitch, 4);
        }

        [Fact]
        public void Input_NeutralWhileAModalWindowIsOpenAndAPassengersIgnored()
        {
            var game = TestMod.NewGame();
            // F8 opens the settings window before W is held, so 10 frames of W leave pitch at 0
            // while the window is open.
            game.Play("spawn vehicleMD500 heli", "frames 5", "press F8", "hold W", "frames 10");
            Assert.Equal(0f, game.State().Pitch);
            game.Play("close", "frames 10");
            Assert.True(game.State().Pitch > 0f);

            // 20 frames after releasing W, the smoothed pitch is back at 0. With S held, any
            // nonzero reading could only come from S.
            game.Play("release W", "frames 20", "hold S");
            var passenger = new EntityPlayerLocal();
            new LocalPlayerUI(passenger);
            // The vehicle is moved by a new local player that is not the driver, and the held S
            // must not reach Pitch.
            game.Vehicle.MoveByAttachedEntity(passenger);
            Assert.Equal(0f, game.State().Pitch);
        }

        /// <summary>
        /// Builds a vehicle of a new class with a single Push force. An id of 1000 plus the list
        /// size gives each call its own class entry, because every call adds one.
        /// </summary>
        private static EntityVehicle Vehicle(string cls, int trigger, float x, float y, float z)
        {
            int id = 1000 + EntityClass.list.Count;
            EntityClass.list[id] = new EntityClass { entityClassName = cls };
            var v = new EntityVehicle { entityClass = id, vehicleRB = new Rigidbody(), vehicle = new Vehicle() };
            v.forces.Add(new EntityVehicle.Force { type = EntityVehicle.Force.Type.Push, trigger = trigger, force = new Vector3(x, y, z) });
            return v;
        }

        [Fact]
        public void Classification_ForceListsTriggerRangeUpwardDominanceAndPerClassCache()
        {
            TestMod.NewGame(c =>
            {
                c.ForceHelicopter.AddRange(new[] { "clsInBoth", "clsForcedCar" });
                c.ForceNotHelicopter.Add("clsInBoth");
            });
            // Capture keeps each classification's log out of the asserts; the local function
            // returns only the verdict.
            bool Heli(EntityVehicle v) { bool r = false; TestMod.Capture(() => r = HeliRegistry.IsHelicopter(v)); return r; }

            // A class in both lists is not a helicopter, even with an upward push at a qualifying
            // trigger.
            Assert.False(Heli(Vehicle("clsInBoth", 8, 0f, 1f, 0f)));
            // Being on the force list makes a helicopter even of a forward-only push at trigger 0.
            Assert.True(Heli(Vehicle("clsForcedCar", 0, 0f, 0f, 1f)));
            // Triggers 6 through 13 qualify and 5 and 14 do not. A 0.2 forward share does not
            // spoil a mainly upward push.
            Assert.False(Heli(Vehicle("clsTrigger5", 5, 0f, 1f, 0f)));
            var trigger6 = Vehicle("clsTrigger6", 6, 0f, 1f, 0f);
            Assert.True(Heli(trigger6));
            Assert.True(Heli(Vehicle("clsTrigger13", 13, 0f, 1f, 0.2f)));
            Assert.False(Heli(Vehicle("clsTrigger14", 14, 0f, 1f, 0f)));
            // Here 0.4 up against 0.5 sideways is not upward-dominant, so the vehicle stays a car.
            Assert.False(Heli(Vehicle("clsSideways", 8, 0.5f, 0.4f, 0f)));

            var again = Vehicle("clsCarShaped", 0, 0f, 0f, 1f);
            // The car-shaped vehicle borrows trigger6's class. It is still reported as a
            // helicopter with no new detection log, while its own tiltUpForce is still zeroed.
            again.entityClass = trigger6.entityClass;                     // decided once per class
            Assert.DoesNotContain("using helicopter", TestMod.Capture(() => Assert.True(HeliRegistry.IsHelicopter(again))));
            Assert.Equal(0f, again.vehicle.tiltUpForce);
        }

        [Fact]
        public void Bindings_UnknownNamesWarnAndFallBackAndNamesIgnoreCase()
        {
            TestMod.NewGame(c =>
            {
                c.Bindings.PitchDown = "NotAKey";
                // A lowercase "j" resolves to Key.J, so key names are matched regardless of case.
                c.Bindings.RollLeft = "j";
                c.Bindings.PadCollectiveUp = "NotAPadControl";
            });
            string log = TestMod.Capture(() => HeliActions.EnsureRegistered(new PlayerActionsVehicle()));
            // Unknown names log a warning naming the action and fall back to that action's default
            // binding.
            Assert.Contains("Unknown key 'NotAKey' for HeliPitchDown; using W.", log);
            Assert.Contains("Unknown controller input 'NotAPadControl' for HeliCollectiveUp; using RightTrigger.", log);
            Assert.Equal(new object[] { Key.W }, HeliActions.PitchDown.Bindings);
            Assert.Equal(new object[] { Key.J }, HeliActions.RollLeft.Bindings);
            // CollectiveUp holds both its key and its pad control, so a bad pad name replaces only
            // the pad half and leaves Space in place.
            Assert.Equal(new object[] { Key.Space, InputControlType.RightTrigger }, HeliActions.CollectiveUp.Bindings);
        }

        [Fact]
        public void Assists_SeededFromTheConfigToggledAndReseededOnReset()
        {
            // StartWithAssistsOff seeds the switch, so Enabled is false as soon as the game
            // starts.
            TestMod.NewGame(c => c.ManualMode.StartWithAssistsOff = true);
            Assert.False(FlightAssists.Enabled);
            var manual = FlightAssists.ModelFor("vehicleMD500");
            // The manual model's lift falls short of hover by 0.8 × 1.2. With a vertical drag of
            // 1.2 per m/s, that shortfall balances at a 0.8 m/s sink, the rate JobTests expects.
            Assert.Equal(1f - 0.8f * 1.2f / HeliForceSolver.Gravity, manual.HoverAssist, 4);
            Assert.Equal(0f, manual.AutoLevel);
            // Only the assist values change; the profile's ClimbRate of 11 is kept.
            Assert.Equal(11f, manual.ClimbRate);

            TestMod.Capture(() => FlightAssists.Toggle());
            // With assists back on, ModelFor hands back the profile's own base model object.
            Assert.Same(ProfileStore.BaseModel("vehicleMD500"), FlightAssists.ModelFor("vehicleMD500"));
            // Reset reseeds the switch from the config, so it is off again.
            FlightAssists.Reset();
            Assert.False(FlightAssists.Enabled);
        }

        [Fact]
        public void ProfileStore_ExamplesOnFirstLoadOnlyListedClassesBrokenFilesAndSaveReadBack()
        {
            TestMod.NewGame();
            string dir = ConfigIO.ProfilesDir;
            // Examples are written only on first load, so a deleted example stays deleted when
            // Load runs again.
            File.Delete(Path.Combine(dir, "vehicleUH60.json"));
            File.WriteAllText(Path.Combine(dir, "broken.json"), "{");
            string log = TestMod.Capture(ProfileStore.Load);
            Assert.False(File.Exists(Path.Combine(dir, "vehicleUH60.json")));
            Assert.Contains("Skipped profile broken.json", log);
            // Classes without a profile, and a null class, get the config's FlightModel object
            // itself.
            Assert.Same(ConfigIO.Current.FlightModel, ProfileStore.BaseModel("vehicleUH60"));
            Assert.Same(ConfigIO.Current.FlightModel, ProfileStore.BaseModel(null));
            // vehicleGyrocopterOldBV gets a ClimbRate of 6.5 from the store rather than the
            // config's model.
            Assert.Equal(6.5f, ProfileStore.BaseModel("vehicleGyrocopterOldBV").ClimbRate);

            // A saved profile reloads with its value intact, and its label pairs the class with
            // its file name.
            TestMod.Capture(() => ProfileStore.Save("vehicleNew", new FlightModelBlock { ClimbRate = 3f }));
            TestMod.Capture(ProfileStore.Load);
            Assert.Equal(3f, ProfileStore.BaseModel("vehicleNew").ClimbRate);
            Assert.Equal("vehicleNew (vehicleNew.json)", ProfileStore.Label("vehicleNew"));
        }

        [Fact]
        public void Window_DiscardRestoresDefaultsStoresAndControlsButtonSwitchesScreens()
        {
            var game = TestMod.NewGame();
            // Discard restores the applied values: ClimbRate goes back to 11, and keyboard pitch
            // goes back to 1, marked as the default.
            game.Play("spawn vehicleMD500 heli", "frames 5", "press F8", "frames 1", "set OptionClimbRate 3", "set OptionKbPitch 2", "discard");
            string shown = game.Play("window");
            Assert.Contains("OptionClimbRate (Climb rate (m/s2)) = 11", shown);
            Assert.Contains("OptionKbPitch (Keyboard pitch sensitivity) = 1  default", shown);

            // Defaults followed by apply reset the keyboard pitch to 1 and write the config
            // default ClimbRate of 9 into the MD500 profile, replacing 11.
            game.Play("set OptionKbPitch 2", "apply", "defaults", "apply");
            Assert.Equal(1f, ConfigIO.Current.Keyboard.Pitch);
            var profile = JObject.Parse(File.ReadAllText(Path.Combine(ConfigIO.ProfilesDir, "vehicleMD500.json")));
            Assert.Equal(9, (double)profile["FlightModel"]["ClimbRate"]);

            // The controls button closes the settings window and opens the game's controls
            // options.
            game.Play("click btnOpenControls");
            Assert.False(game.UI.windowManager.IsWindowOpen(HeliSettingsWindow.WindowGroupName));
            Assert.True(game.UI.windowManager.IsWindowOpen(XUiC_OptionsControls.ID));
        }

        [Fact]
        public void Window_WithNoActiveClassSavesTheConfigsFlightModel()
        {
            var game = TestMod.NewGame();
            // F8 comes before any frame has run on the new vehicle, so no class is active and the
            // window edits the config's model.
            game.Play("spawn vehicleMD500 heli", "press F8", "frames 1");
            Assert.Contains("Profile: Default (fly a helicopter to tune it specifically)", game.Play("window"));
            game.Play("set OptionClimbRate 5", "apply");
            Assert.Equal(5f, ConfigIO.Current.FlightModel.ClimbRate);
            // Apply then writes only the config's FlightModel, and the MD500 profile keeps its 11.
            Assert.Equal(11f, ProfileStore.BaseModel("vehicleMD500").ClimbRate);
        }
    }
}
