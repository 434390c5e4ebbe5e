/*
 * Prefix patches on the keyboard and controller options screens both call Register, which adds the
 * flight actions to the local player's vehicle action set before the screen builds its entries.
 */
using BetterHeliControls.Input;
using BetterHeliControls.UI;
using HarmonyLib;

namespace BetterHeliControls.Patches
{
    /// <summary>
    /// Registers the flight actions on the vehicle action set before the Controls options
    /// screen builds its entries, so they are present even before the first flight.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_OptionsControls), "createControlsEntries")]
    public static class OptionsControlsPatch
    {
        [HarmonyPrefix]
        public static void Prefix(XUiC_OptionsControls __instance)
        {
            Register(__instance);
        }

        internal static void Register(XUiController controller)
        {
            // If any link in the chain is null, the result is null and no actions are registered.
            var set = controller?.xui?.playerUI?.playerInput;
            // The call is idempotent, so opening the screens many times does not add the actions
            // again.
            if (set != null) HeliActions.EnsureRegistered(set.VehicleActions);
        }
    }

    /// <summary>
    /// Same registration for the controller options screen.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_OptionsController), "createControlsEntries")]
    public static class OptionsControllerPatch
    {
        [HarmonyPrefix]
        public static void Prefix(XUiC_OptionsController __instance)
        {
            // Shares the same helper, so both screens see the same registered actions.
            OptionsControlsPatch.Register(__instance);
        }
    }
}
