// Starts the mod once per test run, as the game does, from a fresh copy of the mod folder, and gives
// each test a new game with the mod's settings, profiles and switches back at their defaults.
using System;
using System.IO;
using BetterHeliControls;
using BetterHeliControls.Config;
using BetterHeliControls.Flight;
using Example;
using InControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterHeliControls.Tests
{
    public static class TestMod
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "bhc-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string StartLog;

        static TestMod()
        {
            foreach (var file in Directory.GetFiles(Game.DefaultModFolder, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(Game.DefaultModFolder, file);
                if (rel != "ModInfo.xml" && rel != "BetterHeliControls.dll" && !rel.StartsWith("Config")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, rel)));
                File.Copy(file, Path.Combine(Folder, rel));
            }
            // The game finds the mod's assembly already loaded: the one these tests call.
            _ = typeof(ModEntry).Assembly;
            StartLog = Capture(() => Game.LoadMods(Folder));
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Folder, true);
        }

        public static string Capture(Action action)
        {
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); } finally { Console.SetOut(old); }
            return writer.ToString();
        }

        /// <summary>A new game; <paramref name="configure"/> edits the default config before it is adopted.</summary>
        public static Game NewGame(Action<HeliConfig> configure = null)
        {
            InputState.Keys.Clear();
            InputState.Pad.Clear();
            InputState.LastInputType = BindingSourceType.None;
            var cfg = new HeliConfig();
            configure?.Invoke(cfg);
            Capture(() =>
            {
                ConfigIO.Adopt(cfg);
                foreach (var f in Directory.GetFiles(ConfigIO.ProfilesDir)) File.Delete(f);
                ProfileStore.Load();
            });
            ProfileStore.ActiveClass = null;
            FlightAssists.Reset();
            HeliRegistry.InvalidateCache();
            return new Game();
        }

        public static string Play(this Game game, params string[] lines)
            => Capture(() => { foreach (var l in lines) game.Run(l); });

        public static FlightState State(this Game game) => HeliRegistry.GetState(game.Vehicle);
    }
}
