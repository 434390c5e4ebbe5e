/*
 * Creates InControl actions on a PlayerActionSet through that type's non-public factory methods,
 * which Harmony's AccessTools looks up by name once and which are then invoked by reflection. The
 * one- and two-axis helpers combine actions already created on the same set, so callers create the
 * single actions first and pass them in.
 */
using System.Reflection;
using HarmonyLib;
using InControl;

namespace BetterHeliControls.Input
{
    /// <summary>Reflection access to PlayerActionSet's non-public action factories.</summary>
    internal static class ActionSetAccess
    {
        /// <summary>
        /// Resolved once at type initialisation; the single-action factory is picked out by its one
        /// string parameter.
        /// </summary>
        private static readonly MethodInfo CreateAction    = AccessTools.Method(typeof(PlayerActionSet), "CreatePlayerAction", new[] { typeof(string) });
        private static readonly MethodInfo CreateTwoAxis   = AccessTools.Method(typeof(PlayerActionSet), "CreateTwoAxisPlayerAction");
        private static readonly MethodInfo CreateOneAxis   = AccessTools.Method(typeof(PlayerActionSet), "CreateOneAxisPlayerAction");

        public static PlayerAction NewAction(PlayerActionSet set, string name)
            => (PlayerAction)CreateAction.Invoke(set, new object[] { name });

        public static PlayerTwoAxisAction NewTwoAxis(PlayerActionSet set,
            PlayerAction negX, PlayerAction posX, PlayerAction negY, PlayerAction posY)
            => (PlayerTwoAxisAction)CreateTwoAxis.Invoke(set, new object[] { negX, posX, negY, posY });

        public static PlayerOneAxisAction NewOneAxis(PlayerActionSet set,
            PlayerAction neg, PlayerAction pos)
            => (PlayerOneAxisAction)CreateOneAxis.Invoke(set, new object[] { neg, pos });
    }
}
