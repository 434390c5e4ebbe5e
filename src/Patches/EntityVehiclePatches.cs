/*
 * Replaces helicopter handling on EntityVehicle through three Harmony patches that share each
 * vehicle's FlightState from HeliRegistry. After the game moves a vehicle for its rider, a postfix
 * reads the local driver's input into that state and handles the settings and assist hotkeys. The
 * FixedUpdateForces prefix then passes the state to HelicopterFlightModel in place of the vanilla
 * forces, and DriverRemoved resets the state. Vehicles that are not helicopters always fall
 * through to vanilla code.
 */
using BetterHeliControls.Config;
using BetterHeliControls.Flight;
using BetterHeliControls.Input;
using BetterHeliControls.UI;
using HarmonyLib;

namespace BetterHeliControls.Patches
{
    [HarmonyPatch(typeof(EntityVehicle))]
    public static class EntityVehiclePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch("MoveByAttachedEntity")]
        public static void MoveByAttachedEntity_Postfix(EntityVehicle __instance, EntityPlayerLocal _player)
        {
            // Only the main attached entity steers, so a passenger's input never reaches the
            // flight state.
            if (_player != __instance.AttachedMainEntity) return;
            if (!HeliRegistry.IsHelicopter(__instance)) return;

            var ui = LocalPlayerUI.GetUIForPlayer(_player);
            if (ui?.playerInput == null) return;

            // This runs every frame but is idempotent for the same action set, so the actions
            // exist before the reader below needs them.
            HeliActions.EnsureRegistered(ui.playerInput.VehicleActions);
            var state = HeliRegistry.GetState(__instance);

            // This path also runs while the settings window opened by the hotkey is open, so the
            // controls stay neutral until it closes.
            if (ui.windowManager.IsModalWindowOpen())
            {
                // A modal window owns the input - hold stick and collective neutral.
                state.Pitch = state.Roll = state.Yaw = state.Collective = 0f;
            }
            else
            {
                var actions = ui.playerInput.VehicleActions;
                FlightInputReader.Read(state, actions, ConfigIO.Current);

                // Both actions are null-checked because adopting actions by name can leave any of
                // them null.
                if (HeliActions.OpenSettings != null && HeliActions.OpenSettings.WasPressed)
                    HeliSettingsWindow.Toggle(ui);
                if (HeliActions.ToggleAssists != null && HeliActions.ToggleAssists.WasPressed)
                    AnnounceAssistState(_player, FlightAssists.Toggle());
            }
        }

        /// <summary>
        /// Shows the new assist state as a tooltip.
        /// </summary>
        private static void AnnounceAssistState(EntityPlayerLocal player, bool enabled)
        {
            var key = enabled ? "heliAssistsOn" : "heliAssistsOff";
            GameManager.ShowTooltip(player, Localization.Get(key), string.Empty, null, null, true, false, 2.5f);
        }

        [HarmonyPrefix]
        [HarmonyPatch("FixedUpdateForces")]
        public static bool FixedUpdateForces_Prefix(EntityVehicle __instance)
        {
            // Defer to vanilla until the vehicle has its movement input.
            if (__instance.movementInput == null) return true;
            // The vehicle class checks come after the movementInput check, so a vehicle without
            // movement input always gets vanilla handling.
            if (!HeliRegistry.IsHelicopter(__instance)) return true; // vanilla handling for other vehicles
            var state = HeliRegistry.GetState(__instance);
            HelicopterFlightModel.Simulate(__instance, state, ConfigIO.Current);
            // Returning false stops Harmony from running the vanilla FixedUpdateForces for
            // helicopters.
            return false; // skip vanilla force handling for this vehicle
        }

        [HarmonyPostfix]
        [HarmonyPatch("DriverRemoved")]
        public static void DriverRemoved_Postfix(EntityVehicle __instance)
        {
            if (!HeliRegistry.IsHelicopter(__instance)) return;
            // Clearing the state when the driver leaves keeps the last input from carrying over to
            // the next flight.
            HeliRegistry.GetState(__instance).Reset();
        }
    }
}
