/*
 * The game's part, on the stand-ins in stubs/: loads a mod as the game does (ModInfo.xml, its
 * assemblies and each IModApi's InitMod, its localization and XUi files), keeps a world of flat
 * ground with the local player, and runs typed commands: vehicles, keys and pad, frames of the
 * game's loop with a plain physics step, and the options windows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using InControl;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Holds one flat world, its local player and the vehicle spawned last; Run turns each typed
    /// command into calls on these, and Frames advances them through the loop.
    /// </summary>
    public class Game
    {
        public const string Usage = "commands: spawn CLASS heli|car, hold KEY..., release KEY..., press KEY, pad CONTROL VALUE, "
            + "frames N, getout, window, set ROW VALUE, apply, discard, defaults, click ID, close, controls, controller, quit";

        /// <summary>
        /// Reads the ModFolder entry from the assembly's AssemblyMetadata attributes; First throws
        /// InvalidOperationException when the assembly carries no such entry.
        /// </summary>
        public static string DefaultModFolder => typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "ModFolder").Value;

        public readonly World World = new World();
        public readonly EntityPlayerLocal Player = new EntityPlayerLocal();
        public readonly LocalPlayerUI UI;
        public EntityVehicle Vehicle;
        /// <summary>
        /// Keys queued by the press command: each one stays down for exactly one frame, because
        /// Frames releases all of them at the end of the next frame it runs.
        /// </summary>
        private readonly List<Key> _pressed = new List<Key>();

        /// <summary>
        /// UI is assigned here rather than in its declaration because a field initializer can't
        /// refer to the instance field Player.
        /// </summary>
        public Game()
        {
            Player.world = World;
            UI = new LocalPlayerUI(Player);
        }

        /// <summary>
        /// The localization file and the entry in XUi.ModFolders are in place before any InitMod
        /// runs, so a mod's init already sees its texts and XUi files.
        /// </summary>
        public static void LoadMods(string folder)
        {
            // An absolute path keeps both the stored XUi folder and Mod.Path valid whatever the
            // working directory is later.
            folder = Path.GetFullPath(folder);
            var info = XDocument.Load(Path.Combine(folder, "ModInfo.xml")).Root;
            // A missing Name or Version element or value attribute prints as empty, through the ?.
            // chain.
            Console.WriteLine($"Loading mod {info.Element("Name")?.Attribute("value")?.Value} {info.Element("Version")?.Attribute("value")?.Value} from {folder}");
            string localization = Path.Combine(folder, "Config", "Localization.txt");
            if (File.Exists(localization)) Localization.LoadFile(localization);
            XUi.ModFolders.Add(folder);
            // Only DLLs directly in the mod folder are loaded; GetFiles with no search option does
            // not look into subfolders.
            foreach (var dll in Directory.GetFiles(folder, "*.dll"))
            {
                // An assembly already loaded under the same name is used as it is, not loaded twice.
                string name = Path.GetFileNameWithoutExtension(dll);
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll);
                // IsAbstract is also true for interfaces, so IModApi itself is never created;
                // Activator needs a public parameterless constructor on each type it finds.
                foreach (var type in asm.GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
                    ((IModApi)Activator.CreateInstance(type)).InitMod(new Mod { Path = folder });
            }
        }

        /// <summary>
        /// A blank line or one starting with # does nothing. As an example, "spawn heli" has no
        /// third word, so a[2] throws IndexOutOfRangeException, and the catch below prints the
        /// line, the message and Usage.
        /// </summary>
        public void Run(string line)
        {
            // A null separator splits on any white space, and RemoveEmptyEntries drops the empty
            // pieces that runs of spaces would leave.
            var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            try
            {
                switch (a[0])
                {
                    // Only the exact word heli makes a helicopter; any other third word makes a
                    // car.
                    case "spawn": Spawn(a[1], a[2] == "heli"); break;
                    case "hold": foreach (var k in a.Skip(1)) Hold(k); break;
                    // Names parse case-insensitively, and removing a key that isn't held leaves
                    // the set unchanged.
                    case "release": foreach (var k in a.Skip(1)) InputState.Keys.Remove(Enum.Parse<Key>(k, true)); break;
                    case "press": _pressed.Add(Hold(a[1])); break;
                    case "pad":
                        // The value is parsed with the invariant culture, so it must be written as
                        // 0.5, not 0,5; it is stored as typed and clamped to 0..1 only when an
                        // action reads it.
                        InputState.Pad[Enum.Parse<InputControlType>(a[1], true)] = float.Parse(a[2], CultureInfo.InvariantCulture);
                        InputState.LastInputType = BindingSourceType.DeviceBindingSource;
                        break;
                    case "frames": Frames(int.Parse(a[1])); Console.WriteLine(Status()); break;
                    // With no vehicle this throws NullReferenceException, which the catch below
                    // reports.
                    case "getout": Vehicle.DriverRemoved(); Console.WriteLine("You got out."); break;
                    case "window": PrintWindow(); break;
                    case "set": SetRow(a[1], a[2]); break;
                    case "apply": Dialog.Apply(); break;
                    case "discard": Dialog.Discard(); break;
                    case "defaults": Dialog.Defaults(); break;
                    // A missing id or an open window gives NullReferenceException, and an id
                    // naming something other than a button gives InvalidCastException; the catch
                    // below reports both.
                    case "click": ((XUiC_SimpleButton)Top.GetChildById(a[1])).Press(); break;
                    case "close": UI.windowManager.Close(Top.Id); break;
                    case "controls": OptionsScreen(XUiC_OptionsControls.ID); break;
                    case "controller": OptionsScreen(XUiC_OptionsController.ID); break;
                    default: Console.WriteLine(Usage); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException
                || e is NullReferenceException || e is InvalidCastException)
            {
                Console.WriteLine($"'{line}' can't be done here ({e.Message}); {Usage}");
            }
        }

        /// <summary>
        /// Shared by hold and press. It parses case-insensitively, so space finds Key.Space, and an
        /// unknown name throws ArgumentException, which Run reports.
        /// </summary>
        private Key Hold(string name)
        {
            var key = Enum.Parse<Key>(name, true);
            InputState.Keys.Add(key);
            InputState.LastInputType = BindingSourceType.KeyBindingSource;
            return key;
        }

        /// <summary>
        /// Reuses the class id of an existing class with this name or registers a new one, then
        /// places a fresh vehicle with 100 fuel on the ground under the origin.
        /// </summary>
        private void Spawn(string className, bool heli)
        {
            // With no matching class, FirstOrDefault yields a default KeyValuePair whose Key is 0.
            int id = EntityClass.list.FirstOrDefault(c => c.Value.entityClassName == className).Key;
            // The new id is the count plus one: with an empty list the first class gets id 1 and
            // the next new name gets 2.
            if (id == 0) EntityClass.list[id = EntityClass.list.Count + 1] = new EntityClass { entityClassName = className };
            Vehicle = new EntityVehicle
            {
                entityClass = id, world = World, position = new Vector3(0f, World.GetHeightAt(0f, 0f), 0f),
                vehicle = new Vehicle { fuel = 100f }, vehicleRB = new Rigidbody(), PhysicsTransform = new Transform(),
            };
            if (heli)
            {
                // A helicopter gets an upward push on trigger 8 and a rotor motor with an engine;
                // a car gets only a forward push on trigger 0.
                Vehicle.forces.Add(new EntityVehicle.Force { type = EntityVehicle.Force.Type.Push, trigger = 8, force = new Vector3(0f, 1f, 0f) });
                Vehicle.motors.Add(new EntityVehicle.Motor { type = EntityVehicle.Motor.Type.Rotor, rpmMax = 400f, engine = new VehicleEngine() });
            }
            else
            {
                Vehicle.forces.Add(new EntityVehicle.Force { type = EntityVehicle.Force.Type.Push, trigger = 0, force = new Vector3(0f, 0f, 1f) });
            }
            Vehicle.AttachedMainEntity = Player;
            // hasDriver and the 100 fuel are what the stub's MoveByAttachedEntity checks before it
            // marks engines as running.
            Vehicle.hasDriver = true;
            Vehicle.movementInput = new MovementInput();
            Console.WriteLine($"Spawned {className}; you are its driver.");
        }

        /// <summary>The game's loop: the player's actions, the rider's move, one fixed step.</summary>
        public void Frames(int count)
        {
            // At 0.02 s a step, frames 50 advances one second. Each frame runs input, rider,
            // forces, physics, clock and key release in that order.
            for (int i = 0; i < count; i++)
            {
                // Runs first so that every action samples this frame's keys and pad before the
                // vehicle code reads them.
                UI.playerInput.VehicleActions.Update();
                if (Vehicle != null)
                {
                    // The game's motors slow down by themselves; the mod keeps its rotor up.
                    foreach (var m in Vehicle.motors) m.rpm *= 0.98f;
                    // After getout, AttachedMainEntity is null, so the vehicle gets no rider input
                    // and only forces and physics move it.
                    if (Vehicle.AttachedMainEntity == Player) Vehicle.MoveByAttachedEntity(Player);
                    Vehicle.FixedUpdateForces();
                    PhysicsStep(Vehicle);
                }
                Time.time += Time.fixedDeltaTime;
                // Runs after the step, so a pressed key is seen as down, and WasPressed as true,
                // in this frame only.
                foreach (var k in _pressed) InputState.Keys.Remove(k);
                _pressed.Clear();
            }
        }

        /// <summary>Gravity, velocity into position, angular velocity into the axes; the ground stops a fall.</summary>
        private static void PhysicsStep(EntityVehicle v)
        {
            // Gravity changes the velocity before that velocity moves the position. From rest, one
            // 0.02 s step gives vy = -0.1962 and a drop of about 0.0039 m.
            float dt = Time.fixedDeltaTime;
            Rigidbody rb = v.vehicleRB;
            Transform t = v.PhysicsTransform;
            rb.velocity.y -= 9.81f * dt;
            v.position += rb.velocity * dt;
            float ground = v.world.GetHeightAt(v.position.x, v.position.z);
            // Below the ground, the body is put back on it and only downward speed is cancelled;
            // upward speed is kept, so a climb still leaves the ground.
            if (v.position.y < ground)
            {
                v.position.y = ground;
                rb.velocity.y = Math.Max(rb.velocity.y, 0f);
            }
            // Each axis a turns by w × a · dt. With w = (0,1,0) and forward (0,0,1), w × forward =
            // (1,0,0), so forward becomes (0.02,0,1) before normalizing, about 1.15° toward +x.
            Vector3 w = rb.angularVelocity;
            Vector3 forward = t.forward + Vector3.Cross(w, t.forward) * dt, up = t.up + Vector3.Cross(w, t.up) * dt;
            t.forward = forward.normalized;
            // Up loses its part along forward so the axes stay at right angles. Right is up ×
            // forward: with up (0,1,0) and forward (0,0,1) this gives (1,0,0).
            t.up = (up - t.forward * Vector3.Dot(up, t.forward)).normalized;
            t.right = Vector3.Cross(t.up, t.forward);
        }

        public string Status()
        {
            if (Vehicle == null) return "no vehicle";
            Transform t = Vehicle.PhysicsTransform;
            // Pitch is the angle of forward above the horizontal: forward (0,0.5,0.866) gives 30.
            // Bank compares how far right and up tilt, and is 0 for level axes.
            float pitch = Mathf.Atan2(t.forward.y, new Vector2(t.forward.x, t.forward.z).magnitude) * Mathf.Rad2Deg;
            float bank = Mathf.Atan2(-t.right.y, t.up.y) * Mathf.Rad2Deg;
            // The mod's rotor spool and assist state, read from outside as a debugger would.
            dynamic state = ModType("Flight.HeliRegistry").GetMethod("GetState").Invoke(null, new object[] { Vehicle });
            bool assists = (bool)ModType("Flight.FlightAssists").GetProperty("Enabled").GetValue(null);
            // The first motor's rpm, or 0 for a car, which has no motors.
            float rpm = Vehicle.motors.Select(m => m.rpm).FirstOrDefault();
            // Invariant formatting keeps the decimal point whatever the machine's culture.
            return FormattableString.Invariant(
                $"height {Vehicle.position.y - World.GetHeightAt(Vehicle.position.x, Vehicle.position.z):0.00} m  vel {Vehicle.vehicleRB.velocity}  angvel {Vehicle.vehicleRB.angularVelocity}  pitch {pitch:0.0}  bank {bank:0.0}  spool {(float)state.RotorSpool:0.00}  rpm {rpm:0}  assists {(assists ? "on" : "off")}");
        }

        /// <summary>
        /// Assembly.GetType returns null in each assembly without the type; if none has it, First
        /// throws InvalidOperationException, which Run's filter does not catch.
        /// </summary>
        private static Type ModType(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType("BetterHeliControls." + name)).First(t => t != null);

        /// <summary>
        /// The newest open window group, or null when none is open.
        /// </summary>
        private XUiController Top => UI.windowManager.OpenWindows.LastOrDefault();
        private XUiC_OptionsDialogBase Dialog => Top.GetChildByType<XUiC_OptionsDialogBase>();
        /// <summary>
        /// Labels get Text from their text attribute, so the first child of a row without Text is
        /// taken as its combo box.
        /// </summary>
        private static XUiController Combo(XUiController entry) => entry.Children.First(c => c.Text == null);

        /// <summary>
        /// A row prints its id, its label as shown, its combo box's value and its changed and
        /// default flags; other labels print unless they sit inside a row, whose label its own line
        /// already shows.
        /// </summary>
        private void PrintWindow()
        {
            if (Top == null) { Console.WriteLine("No window is open."); return; }
            Console.WriteLine("window " + Top.Id);
            foreach (var c in Top.Descendants())
            {
                if (c is XUiC_OptionEntryCustom e)
                    Console.WriteLine($"  {e.Id} ({e.Children.First(x => x.Text != null).Shown}) = {Combo(e)}"
                        + (e.IsChangedDelegate() ? "  changed" : "") + (e.IsDefaultDelegate() ? "  default" : ""));
                else if (c.Shown != null && !(c.Parent is XUiC_OptionEntryCustom))
                    Console.WriteLine("  " + c.Shown);
            }
        }

        /// <summary>
        /// Sets the combo box's public Value field by reflection, so one path serves double and
        /// bool boxes: "0.5" becomes 0.5 and "true" or "True" becomes true. Text that doesn't
        /// convert throws FormatException, and a child without a Value field gives null here and
        /// NullReferenceException below, both reported by Run.
        /// </summary>
        private void SetRow(string id, string value)
        {
            var combo = Combo(Top.GetChildById(id));
            var field = combo.GetType().GetField("Value");
            field.SetValue(combo, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Closing right after printing keeps the screen from staying on as Top for later window
        /// commands.
        /// </summary>
        private void OptionsScreen(string id)
        {
            UI.windowManager.Open(id, _bModal: true);
            PrintWindow();
            UI.windowManager.Close(id);
        }
    }
}
