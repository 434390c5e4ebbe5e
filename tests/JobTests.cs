// One test a job of the mod, each run as a player runs it: the game's part in example/ calls the
// patched game methods, and the mod does the rest.
using System.IO;
using System.Linq;
using BetterHeliControls.Config;
using BetterHeliControls.Flight;
using BetterHeliControls.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BetterHeliControls.Tests
{
    /// <summary>
    /// Each test except the first starts from TestMod.NewGame and drives the game through Play
    /// commands such as spawn, hold, press and frames. It then checks the returned log text, the
    /// vehicle's physics state or the files left in the mod folder. The first test only reads what
    /// mod start recorded.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void ModStart_RecordsFolderWritesDefaultsAndExamplesAndAppliesEveryPatchClass()
        {
            // These checks read what TestMod captured when the mod started, so they expect mod
            // start to have run once already, with no config in the folder at that time.
            Assert.Equal(TestMod.Folder, ModEntry.ModFolder);
            Assert.Contains("Patches applied (3 classes).", TestMod.StartLog);
            Assert.Contains("No config found; writing defaults.", TestMod.StartLog);
            Assert.True(File.Exists(Path.Combine(TestMod.Folder, ConfigIO.FileName)));
            // The log line carries the full joined path, so the check also fixes that each of the
            // three example profiles lands in a Profiles subfolder of the mod folder.
            foreach (var example in new[] { "vehicleMD500.json", "vehicleUH60.json", "vehicleGyrocopter.json" })
                Assert.Contains("Saved profile " + Path.Combine(TestMod.Folder, "Profiles", example), TestMod.StartLog);
        }

        [Fact]
        public void SettingsFile_ReadsEditsRaisesOldVersionsBacksUpBrokenFilesAndWritesMissingOnes()
        {
            // NewGame gives a fresh folder state, so the config file at ConfigPath can be
            // overwritten freely here.
            TestMod.NewGame();
            string path = ConfigIO.ConfigPath;
            // An old version 0 file with an unknown field and a partial FlightModel must still
            // load: ConfigVersion is raised to 1 and the given ClimbRate of 14 survives.
            File.WriteAllText(path, "{ \"ConfigVersion\": 0, \"NoSuchField\": 3, \"FlightModel\": { \"ClimbRate\": 14 } }");
            var cfg = ConfigIO.Load();
            Assert.Equal(1, cfg.ConfigVersion);
            Assert.Equal(14f, cfg.FlightModel.ClimbRate);

            // Unparseable text is kept byte for byte in a .corrupt file beside the config. Load
            // then returns the defaults, whose ClimbRate is 9, and Current points at that same
            // object.
            File.WriteAllText(path, "{ broken");
            TestMod.Capture(() => cfg = ConfigIO.Load());
            Assert.Equal("{ broken", File.ReadAllText(path + ".corrupt"));
            Assert.Equal(9f, cfg.FlightModel.ClimbRate);
            Assert.Same(cfg, ConfigIO.Current);

            // With the file gone, Load writes the defaults back to disk. No .tmp file may remain
            // once it returns.
            File.Delete(path);
            TestMod.Capture(() => ConfigIO.Load());
            Assert.Equal(9f, ConfigIO.Deserialize<HeliConfig>(File.ReadAllText(path)).FlightModel.ClimbRate);
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void Profiles_AListedClassFliesItsProfileAndAnyOtherTheConfigsModel()
        {
            var game = TestMod.NewGame();
            game.Play("spawn vehicleMD500 heli", "frames 50");
            // The rotor spools linearly, one 0.02 s step per frame: 50 frames × 0.02 s / 2.5 s =
            // 0.4 of full spool for the MD500 profile.
            Assert.Equal(50 * 0.02f / 2.5f, game.State().RotorSpool, 3);   // MD500 spools up in 2.5 s
            game.Play("spawn vehicleNoProfile heli", "frames 50");
            // The new vehicle ramps from zero at the config model's 3.5 s, so after 50 frames the
            // spool is 1.0 / 3.5 ≈ 0.286.
            Assert.Equal(50 * 0.02f / 3.5f, game.State().RotorSpool, 3);   // the config's model in 3.5 s
        }

        [Fact]
        public void Detection_AnUpwardPushMakesAHelicopterAndACarStaysVanilla()
        {
            var game = TestMod.NewGame();
            string log = game.Play("spawn vehicleDetectHeli heli", "frames 300");
            Assert.Contains("vehicleDetectHeli: using helicopter flight model", log);
            Assert.Contains("neutralised vanilla tilt/drag assists for vehicleDetectHeli", log);
            // The vanilla tilt assist is zeroed on the detected helicopter, and 300 frames of the
            // helicopter model lift it above 0.5 m.
            Assert.Equal(0f, game.Vehicle.vehicle.tiltUpForce);
            Assert.True(game.Vehicle.position.y > 0.5f);
            // A second vehicle of a class that is already classified must still end up with
            // tiltUpForce 0 after one frame.
            game.Play("spawn vehicleDetectHeli heli", "frames 1");          // a second one of the class
            Assert.Equal(0f, game.Vehicle.vehicle.tiltUpForce);

            log = game.Play("spawn vehicleDetectCar car", "frames 200");
            Assert.Contains("vehicleDetectCar: left on vanilla physics", log);
            // The car keeps its vanilla tiltUpForce of 1 and never leaves the ground.
            Assert.Equal(1f, game.Vehicle.vehicle.tiltUpForce);
            Assert.Equal(0f, game.Vehicle.position.y);
        }

        [Fact]
        public void Flight_SpoolsUpHoversClimbsDescendsAndFliesForwardNoseDown()
        {
            var game = TestMod.NewGame();
            game.Play("spawn vehicleMD500 heli", "frames 30");
            // Motor rpm follows spool as 400 × RotorSpool. After 30 frames that is 400 × 0.24 =
            // 96.
            Assert.Equal(400f * game.State().RotorSpool, game.Vehicle.motors[0].rpm, 1);
            game.Play("frames 600");
            // After 12 s of hands-off flight the craft must settle between 3 and 6 m, with a
            // vertical speed within ±0.3 m/s.
            Assert.InRange(game.Vehicle.position.y, 3f, 6f);             // held up by ground effect below 6 m
            Assert.InRange(game.Vehicle.vehicleRB.velocity.y, -0.3f, 0.3f);

            game.Play("hold Space", "frames 50");
            Assert.True(game.Vehicle.vehicleRB.velocity.y > 3f);
            game.Play("release Space", "hold LeftControl", "frames 50");
            Assert.True(game.Vehicle.vehicleRB.velocity.y < -3f);
            game.Play("release LeftControl", "hold W", "frames 50");
            // A forward.y below -0.3 means the nose is more than about 17.5° down. After releasing
            // W, 200 frames must bring it back to within about 3° of level.
            Assert.True(game.Vehicle.PhysicsTransform.forward.y < -0.3f);
            Assert.True(game.Vehicle.vehicleRB.velocity.z > 3f);
            game.Play("release W", "frames 200");
            Assert.InRange(game.Vehicle.PhysicsTransform.forward.y, -0.05f, 0.05f);
        }

        [Fact]
        public void PilotInput_ConfiguredKeysAndPadSticksSteer()
        {
            var game = TestMod.NewGame(c => c.Bindings.PitchDown = "I");
            game.Play("spawn vehicleMD500 heli", "hold I", "frames 9");
            // Keyboard input ramps linearly. 9 frames × 0.02 s = 0.18 s is exactly the smoothing
            // time, so pitch reaches 1 on the ninth frame.
            Assert.Equal(1f, game.State().Pitch, 3);     // 0.18 s of keyboard smoothing
            game.Play("release I", "pad LeftStickRight 1", "frames 1");
            // One frame after switching to the pad, pitch is already 0 rather than easing down
            // over 9 frames, and roll is already full.
            Assert.Equal(0f, game.State().Pitch);        // the pad has no smoothing
            Assert.Equal(1f, game.State().Roll);
            game.Play("pad LeftStickUp 1", "frames 1");
            Assert.Equal(1f, game.State().Pitch);        // stick forward dips the nose, as the key does
        }

        [Fact]
        public void Assists_HotkeyTogglesManualFlightWithALocalizedTooltip()
        {
            var game = TestMod.NewGame();
            game.Play("spawn vehicleMD500 heli", "hold Space", "frames 300", "release Space", "frames 100");
            string log = game.Play("press H", "frames 200");
            Assert.Contains("TOOLTIP Helicopter stability assists off: manual flight", log);
            Assert.Contains("assists off", log);
            // With assists off and no input, the craft sinks at a steady 0.8 m/s. The 300 frames
            // of climb first put it well off the ground.
            Assert.Equal(-0.8f, game.Vehicle.vehicleRB.velocity.y, 1);   // HoverSinkRate, hands off
            Assert.Contains("TOOLTIP Helicopter stability assists on", game.Play("press H", "frames 1"));
            // Enabled is a single static switch, so it reads true again after the second press.
            Assert.True(FlightAssists.Enabled);
        }

        [Fact]
        public void SettingsWindow_HotkeyOpensItAndApplySavesConfigAndProfile()
        {
            var game = TestMod.NewGame();
            // The five frames before F8 let the spawned vehicle's class become the active one, so
            // the window shows the MD500 profile.
            game.Play("spawn vehicleMD500 heli", "frames 5", "press F8", "frames 1");
            Assert.True(game.UI.windowManager.IsWindowOpen(HeliSettingsWindow.WindowGroupName));
            string shown = game.Play("window");
            Assert.Contains("Profile: vehicleMD500 (vehicleMD500.json)", shown);
            Assert.Contains("Config: " + ConfigIO.ConfigPath, shown);
            // The window shows the MD500 profile's ClimbRate of 11, not the config's default of 9.
            Assert.Contains("OptionClimbRate (Climb rate (m/s2)) = 11", shown);

            // One apply splits the edits: keyboard and invert settings go into the config file,
            // and the flight-model ClimbRate goes into the vehicleMD500 profile. ModelFor returns
            // the new value at once.
            game.Play("set OptionClimbRate 14", "set OptionKbPitch 1.5", "set OptionInvPitch true", "apply");
            var config = JObject.Parse(File.ReadAllText(ConfigIO.ConfigPath));
            Assert.Equal(1.5, (double)config["Keyboard"]["Pitch"]);
            Assert.True((bool)config["Invert"]["Pitch"]);
            var profile = JObject.Parse(File.ReadAllText(Path.Combine(ConfigIO.ProfilesDir, "vehicleMD500.json")));
            Assert.Equal(14, (double)profile["FlightModel"]["ClimbRate"]);
            Assert.Equal(14f, FlightAssists.ModelFor("vehicleMD500").ClimbRate);
        }

        [Fact]
        public void ControlsScreens_ListTheFlightActionsBeforeAnyFlight()
        {
            // No vehicle is spawned in this test, so both listings must be available before any
            // flight.
            var game = TestMod.NewGame(c => c.Bindings.PadYawSource = "Bumpers");
            string controls = game.Play("controls");
            Assert.Contains("Helicopter Pitch Down (nose down): W", controls);
            Assert.Contains("Helicopter Flight Settings: F8", controls);
            string controller = game.Play("controller");
            Assert.Contains("Helicopter Collective Up (climb): RightTrigger", controller);
            Assert.Contains("Helicopter Yaw Left: LeftBumper", controller);
            Assert.Contains("Helicopter Stability Assists On/Off: DPadRight", controller);
            // The controller listing shows no Pitch Down entry at all; pad pitch comes from the
            // left stick, as PilotInput shows.
            Assert.DoesNotContain("Pitch Down", controller);
        }

        [Fact]
        public void DriverLeaves_InputsZeroedAndRotorSpoolsDown()
        {
            var game = TestMod.NewGame();
            // The 150 frames (3 s) are more than the 2.5 s spool-up, so the rotor is at full spool
            // when the driver gets out.
            game.Play("spawn vehicleMD500 heli", "hold W Space", "frames 150", "getout");
            var state = game.State();
            Assert.Equal(0f, state.Pitch);
            Assert.Equal(0f, state.Collective);
            game.Play("frames 50");
            // The spool falls from 1 at the same rate: 1 − 50 × 0.02 / 2.5 = 0.6. The state object
            // is re-read because State() returned the live one.
            Assert.Equal(1f - 50 * 0.02f / 2.5f, state.RotorSpool, 3);
        }

        [Fact]
        public void DebugTelemetry_OneLineASecondOfGameTime()
        {
            var game = TestMod.NewGame(c => c.DebugLogging = true);
            // Time.time is shared static state and is moved ahead 10 s before spawning. Then 150
            // frames of 0.02 s span 3 s of game time, which must give exactly three telemetry
            // lines.
            UnityEngine.Time.time += 10f;
            string log = game.Play("spawn vehicleMD500 heli", "frames 150");
            Assert.Equal(3, log.Split('\n').Count(l => l.Contains("actionsReady True")));
        }
    }
}
