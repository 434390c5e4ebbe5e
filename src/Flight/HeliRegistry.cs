/*
 * Decides which vehicles get the helicopter flight model and keeps each vehicle's FlightState.
 * State sits in a weak table keyed by the vehicle object, so it is created on first request and
 * goes away with the vehicle. Classification runs once per entity class id and is cached; each
 * helicopter, until it has a state, also gets the game's tilt and drag settings reset.
 * InvalidateCache makes classification happen again on the next check.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BetterHeliControls.Config;
using UnityEngine;

namespace BetterHeliControls.Flight
{
    public static class HeliRegistry
    {
        private static readonly ConditionalWeakTable<EntityVehicle, FlightState> States =
            new ConditionalWeakTable<EntityVehicle, FlightState>();

        private static readonly Dictionary<int, bool> ClassifyCache = new Dictionary<int, bool>();

        public static FlightState GetState(EntityVehicle veh)
            => States.GetValue(veh, _ => new FlightState());

        /// <summary>
        /// True for a machine that actually flies like a helicopter. The result is classified from the
        /// vehicle's force layout and then remembered per entity class.
        /// </summary>
        public static bool IsHelicopter(EntityVehicle veh)
        {
            if (veh?.forces == null || veh.vehicleRB == null) return false;

            int cls = veh.entityClass;
            // A cache hit returns before logging, so that runs once per class until the cache is
            // cleared; a helicopter that has no state yet is a new vehicle and is neutralised.
            if (ClassifyCache.TryGetValue(cls, out bool known))
            {
                if (known && !States.TryGetValue(veh, out _)) NeutraliseVanillaAssists(veh);
                return known;
            }

            bool result = Classify(veh);
            ClassifyCache[cls] = result;
            Log.Out(EntityClass.list[cls].entityClassName + ": " + (result ? "using helicopter flight model" : "left on vanilla physics"));

            if (result) NeutraliseVanillaAssists(veh);
            return result;
        }

        /// <summary>Zero vanilla's always-on tilt and air-drag assists once a vehicle, at detection, so
        /// only this mod's drag and levelling act on the airframe.</summary>
        private static void NeutraliseVanillaAssists(EntityVehicle veh)
        {
            Vehicle v = veh.vehicle;
            if (v == null) return;
            v.tiltUpForce = 0f;
            v.AirDragAngVelScale = 1f;
            v.AirDragVelScale = 1f;
            Log.Out("  neutralised vanilla tilt/drag assists for " + EntityClass.list[veh.entityClass].entityClassName);
        }

        private static bool Classify(EntityVehicle veh)
        {
            var cfg = ConfigIO.Current;
            string className = EntityClass.list[veh.entityClass].entityClassName;
            // The not-helicopter list is checked first, so a class listed in both is never treated
            // as a helicopter.
            if (cfg.ForceNotHelicopter.Contains(className)) return false;
            if (cfg.ForceHelicopter.Contains(className)) return true;

            // A helicopter is recognised by a push force on a control trigger whose upward component dominates.
            foreach (var force in veh.forces)
            {
                if (force == null) continue;
                if (force.type != EntityVehicle.Force.Type.Push) continue;
                // Only push forces whose trigger value lies between 6 and 13 inclusive are
                // considered.
                if ((int)force.trigger < 6 || (int)force.trigger > 13) continue;
                // Example: a force of (0, 1, 0.2) qualifies, while (0.5, 0.4, 0) does not because
                // its sideways part exceeds its upward part.
                if (force.force.y > 0.05f && Utils.FastAbs(force.force.x) < force.force.y && Utils.FastAbs(force.force.z) < force.force.y)
                    return true;
            }
            return false;
        }

        /// <summary>Call when the player changes a class-force override in settings.</summary>
        public static void InvalidateCache() => ClassifyCache.Clear();
    }
}
