/*
 * Holds the process-wide on/off switch for stability assists and picks the model the solver uses
 * each tick: the class's base model when assists are on, its manual-mode variant when off. The
 * switch is seeded from StartWithAssistsOff on first read, and Reset makes the next read seed it
 * again, which discards any toggle.
 */
using BetterHeliControls.Config;

namespace BetterHeliControls.Flight
{
    public static class FlightAssists
    {
        private static bool _enabled = true;
        private static bool _initialised;

        /// <summary>When false, manual-mode overrides are applied on top of the
        /// active profile block before the solver sees it.</summary>
        public static bool Enabled
        {
            get
            {
                if (!_initialised) { _enabled = !ConfigIO.Current.ManualMode.StartWithAssistsOff; _initialised = true; }
                return _enabled;
            }
        }

        public static bool Toggle()
        {
            // Reading Enabled rather than _enabled makes the first toggle start from the
            // configured state.
            _enabled = !Enabled;
            Log.Out("Stability assists " + (_enabled ? "ENGAGED" : "OFF (manual)"));
            return _enabled;
        }

        public static void Reset() => _initialised = false;

        /// <summary>The model the solver should use this tick.</summary>
        public static FlightModelBlock ModelFor(string className)
        {
            var baseModel = ProfileStore.BaseModel(className);
            return Enabled ? baseModel : ConfigIO.Current.ManualVariant(className, baseModel);
        }
    }
}
