/*
 * Keeps the per-helicopter profiles from the Profiles folder, each mapped by the vehicle classes it
 * lists. Load writes the example profiles first when the folder holds none yet. BaseModel gives a
 * class its profile's FlightModel, or the config's for a class no profile lists, and Save writes a
 * class's profile, creating a file named after the class when it has none.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BetterHeliControls.Config
{
    public static class ProfileStore
    {
        /// <summary>Class name of the helicopter simulated last; null until one flies.</summary>
        public static string ActiveClass;

        private static readonly Dictionary<string, HeliProfile> ByClass = new Dictionary<string, HeliProfile>();
        private static readonly Dictionary<HeliProfile, string> Files = new Dictionary<HeliProfile, string>();

        public static void Load()
        {
            ByClass.Clear();
            Files.Clear();
            string dir = ConfigIO.ProfilesDir;
            if (Directory.GetFiles(dir, "*.json").Length == 0)
            {
                foreach (var ex in ExampleProfiles.All())
                    Write(Path.Combine(dir, ex.FileName), new HeliProfile { VehicleClasses = ex.VehicleClasses, Notes = ex.Notes, FlightModel = ex.Model });
            }

            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    Add(ConfigIO.Deserialize<HeliProfile>(File.ReadAllText(file)), file);
                }
                catch (Exception e)
                {
                    Log.Error($"Skipped profile {Path.GetFileName(file)}: {e.Message}");
                }
            }
            Log.Out($"Loaded {Files.Count} profile(s) from {dir}");
        }

        public static FlightModelBlock BaseModel(string className)
            => className != null && ByClass.TryGetValue(className, out var p) ? p.FlightModel : ConfigIO.Current.FlightModel;

        public static void Save(string className, FlightModelBlock model)
        {
            if (!ByClass.TryGetValue(className, out var p))
            {
                p = new HeliProfile { VehicleClasses = new List<string> { className } };
                Add(p, Path.Combine(ConfigIO.ProfilesDir, className + ".json"));
            }
            p.FlightModel = model;
            Write(Files[p], p);
        }

        public static string Label(string className)
            => className + " (" + (ByClass.TryGetValue(className, out var p) ? Path.GetFileName(Files[p]) : "new " + className + ".json") + ")";

        private static void Add(HeliProfile profile, string file)
        {
            Files[profile] = file;
            foreach (var c in profile.VehicleClasses) ByClass[c] = profile;
        }

        private static void Write(string file, HeliProfile profile)
        {
            File.WriteAllText(file, ConfigIO.Serialize(profile));
            Log.Out("Saved profile " + file);
        }
    }
}
