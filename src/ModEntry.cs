/*
 * Starts the mod by recording its folder, loading the config and the per-model profiles, and then
 * applying every Harmony patch class in this assembly one class at a time. Config and profiles are
 * loaded before any patch is applied, so patched code that reads ConfigIO.Current or ProfileStore
 * finds them ready. Log puts the mod's prefix on every message before passing it to the game's
 * log.
 */
using System.Reflection;
using HarmonyLib;

namespace BetterHeliControls
{
    /// <summary>
    /// Modding entry point; the game calls InitMod once on startup.
    /// </summary>
    public class ModEntry : IModApi
    {
        public const string ModId = "BetterHeliControls";
        public static string ModFolder { get; private set; }

        public void InitMod(Mod modInstance)
        {
            // Uses the process's current directory when there is no Mod instance or it has no
            // Path.
            ModFolder = modInstance?.Path ?? System.IO.Directory.GetCurrentDirectory();
            Log.Out("Initialising...");

            var cfg = Config.ConfigIO.Current; // loads the config
            Log.Out($"Config v{cfg.ConfigVersion} ready ({Config.ConfigIO.ConfigPath})");

            Config.ProfileStore.Load(); // per-model tuning

            ApplyPatches();
        }

        private static void ApplyPatches()
        {
            var harmony = new Harmony(ModId);

            // Patch each class individually so one failing class does not leave
            // the others unapplied.
            int ok = 0, failed = 0;
            // Every type in the assembly is scanned, so a new patch class is picked up as long as
            // it carries the attribute itself.
            foreach (var t in Assembly.GetExecutingAssembly().GetTypes())
            {
                // The attribute is read with inherit set to false, so only types that declare
                // HarmonyPatch directly are processed.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                    continue;
                try
                {
                    // The processor patches every annotated method of this one class, and a throw
                    // is caught here so the remaining classes are still attempted.
                    harmony.CreateClassProcessor(t).Patch();
                    ok++;
                }
                catch (System.Exception e)
                {
                    failed++;
                    Log.Error($"Patch class {t.Name} failed: {e.Message}");
                }
            }

            // A clean run logs the count of patched classes, and any failure turns the summary
            // into a warning with both counts.
            if (failed == 0)
                Log.Out($"Patches applied ({ok} classes).");
            else
                Log.Warn($"Patches applied with problems: {ok} ok, {failed} failed.");
        }
    }

    internal static class Log
    {
        private const string Prefix = "[BetterHeliControls] ";
        public static void Out(string msg)   => global::Log.Out(Prefix + msg);
        public static void Warn(string msg)  => global::Log.Warning(Prefix + msg);
        public static void Error(string msg) => global::Log.Error(Prefix + msg);
    }
}
