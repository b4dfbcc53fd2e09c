/*
 * Parks a creature by marking its world object and pinning it to a patrol point near the spawn,
 * then keeps parked objects out of the scene. SpawnAreaPoint picks the spot, and Park writes the
 * token, the flags and the patrol settings. While the mod is on, the CreateObjects prefix removes
 * parked objects from the lists the scene creates objects from. While it is off, that prefix
 * returns early, so the objects get instantiated, and the postfix clears their parked flag so they
 * stay released. The IsAreaReady replacement ignores parked objects, because they never get an
 * instance while the mod is on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Calvezo.TamePickup
{
    static class Parking
    {
        public const string ParkedKey = "calvezo.tamepickup.parked";
        public const string ParkedByKey = "calvezo.tamepickup.parkedBy";
        /// <summary>
        /// The same string as CarriedData's token key, so the item and the world object keep the
        /// token under one name.
        /// </summary>
        public const string TokenKey = "calvezo.tamepickup.token";
        public const string ReplacesKey = "calvezo.tamepickup.replaces";

        /// <summary>
        /// The hashes are computed once. ParkedByKey is written by name and has no hash here.
        /// </summary>
        public static readonly int ParkedHash = ParkedKey.GetStableHashCode();
        public static readonly int TokenHash = TokenKey.GetStableHashCode();
        public static readonly int ReplacesHash = ReplacesKey.GetStableHashCode();

        /// <summary>
        /// One cached delegate serves every RemoveAll call.
        /// </summary>
        static readonly Predicate<ZDO> IsParkedPredicate = IsParked;
        /// <summary>
        /// A shared buffer for AreaReadyPatch, cleared before use and on every exit.
        /// </summary>
        static readonly List<ZDO> AreaObjects = new List<ZDO>();

        public static bool IsParked(ZDO zdo)
        {
            return zdo != null && zdo.GetBool(ParkedHash);
        }

        // The game's own sequence: profile spawn beats world spawn beats zero.
        public static Vector3 SpawnAreaPoint(Vector3 offsetXZ)
        {
            var center = Vector3.zero;
            try
            {
                var profile = Game.instance != null
                    ? Game.instance.GetPlayerProfile()
                    : null;
                if (profile != null && profile.HaveCustomSpawnPoint())
                    center = profile.GetCustomSpawnPoint();
                else if (Game.instance != null &&
                         ZoneSystem.instance != null &&
                         ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out var icon))
                    center = icon;
                else
                    TamePickupPlugin.Log.LogWarning("Spawn location not found; parking at the world origin.");
            }
            catch (Exception ex)
            {
                TamePickupPlugin.Log.LogWarning($"Failed to resolve the spawn location, parking at the world origin: {ex.Message}");
                center = Vector3.zero;
            }

            // Only x and z of the offset are used. Example: center (100, 30, -50) and offset (3,
            // 9, -4) give (103, 30, -54) before the height step.
            var point = new Vector3(center.x + offsetXZ.x, center.y, center.z + offsetXZ.z);

            try
            {
                if (ZoneSystem.instance != null)
                {
                    // The height comes from the solid-surface lookup first and from plain ground
                    // height otherwise. If the zone system is missing or throws, the center's
                    // height stays.
                    point.y = ZoneSystem.instance.GetSolidHeight(point, out var height, 1000)
                        ? height
                        : ZoneSystem.instance.GetGroundHeight(point);
                }
            }
            catch (Exception ex)
            {
                TamePickupPlugin.Log.LogWarning($"Failed to get ground height for the parking spot: {ex.Message}");
            }

            return point;
        }

        public static void Park(ZDO zdo, Vector3 parkPos, long playerId, long token)
        {
            // ParkedBy is stored under its key name, while the other values use hashes.
            zdo.Set(TokenHash, token);
            zdo.Set(ParkedHash, true);
            zdo.Set(ParkedByKey, playerId);
            // Patrol pins the creature to the parking spot.
            zdo.Set(ZDOVars.s_follow, "");
            zdo.Set(ZDOVars.s_patrol, true);
            zdo.Set(ZDOVars.s_patrolPoint, parkPos);
            // Moves the object itself to the parking spot, not only the patrol point.
            zdo.SetPosition(parkPos);
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObjects",
            new[] { typeof(List<ZDO>), typeof(List<ZDO>) })]
        static class HideParkedPatch
        {
            static bool _failureLogged;

            static void Prefix(
                List<ZDO> currentNearObjects,
                List<ZDO> currentDistantObjects)
            {
                try
                {
                    // Runs before the enabled check, so pending deletes are checked even while the
                    // mod is off.
                    Placement.CheckPendingDeletesForRollback();
                    if (!TamePickupPlugin.Enabled.Value)
                        return;
                    // Before the filter: a waiting delete still sits in these
                    // lists, and removing the marker first would strand it.
                    Placement.ResolvePendingDeletes(currentNearObjects, currentDistantObjects);
                    // Hide all parked creatures regardless of ownership, so a
                    // handoff failure can never resurrect one.
                    currentNearObjects.RemoveAll(IsParkedPredicate);
                    // If an exception happens midway, it is logged once and the lists stay as far
                    // as they were filtered.
                    currentDistantObjects.RemoveAll(IsParkedPredicate);
                }
                catch (Exception ex)
                {
                    if (!_failureLogged)
                    {
                        _failureLogged = true;
                        TamePickupPlugin.Log.LogError($"Hiding parked creatures failed (logged once): {ex}");
                    }
                }
            }
        }

        // Recovery while off: a parked creature created while the mod is
        // disabled stays released, not parked.
        [HarmonyPatch(typeof(ZNetScene), "CreateObjects",
            new[] { typeof(List<ZDO>), typeof(List<ZDO>) })]
        static class RecoverWhileDisabledPatch
        {
            static bool _failureLogged;

            static void Postfix(
                ZNetScene __instance,
                List<ZDO> currentNearObjects,
                List<ZDO> currentDistantObjects)
            {
                // Runs only while the mod is off. Because the prefix returned early, parked
                // objects were created in this pass and can be found here.
                if (TamePickupPlugin.Enabled.Value)
                    return;
                try
                {
                    Unpark(__instance, currentNearObjects);
                    Unpark(__instance, currentDistantObjects);
                }
                catch (Exception ex)
                {
                    if (!_failureLogged)
                    {
                        _failureLogged = true;
                        TamePickupPlugin.Log.LogError($"Un-parking recovered creatures failed (logged once): {ex}");
                    }
                }
            }

            static void Unpark(ZNetScene scene, List<ZDO> zdos)
            {
                foreach (var zdo in zdos)
                {
                    try
                    {
                        // Skips objects that aren't created yet, are owned by another peer, aren't
                        // parked or have no instance, so only the owner changes the flags.
                        if (!zdo.Created ||
                            !zdo.IsOwner() ||
                            !IsParked(zdo) ||
                            scene.FindInstance(zdo) == null)
                            continue;

                        // With the flag cleared, the hide prefix won't remove this object even
                        // after the mod is turned on again.
                        zdo.Set(ParkedHash, false);
                        zdo.Set(ParkedByKey, 0L);
                        var prefab = scene.GetPrefab(zdo.GetPrefab());
                        TamePickupPlugin.Log.LogInfo(
                            $"Recovered parked {(prefab != null ? prefab.name : "creature")} {zdo.m_uid} at the spawn while disabled; it stays released.");
                    }
                    catch (Exception ex)
                    {
                        // This shares the once-only flag with Postfix, so the whole patch logs at
                        // most one error.
                        if (!_failureLogged)
                        {
                            _failureLogged = true;
                            TamePickupPlugin.Log.LogError($"Un-parking a recovered creature failed (logged once): {ex}");
                        }
                    }
                }
            }
        }

        // Parked creatures are never instantiated, so they don't count against
        // the area being ready.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady), typeof(Vector3))]
        static class AreaReadyPatch
        {
            static bool _failureLogged;

            /// <summary>
            /// Replaces the game's check while the mod is on. Returning true when the mod is off,
            /// or after an exception, runs the original instead.
            /// </summary>
            static bool Prefix(ZNetScene __instance, Vector3 point, ref bool __result)
            {
                try
                {
                    if (!TamePickupPlugin.Enabled.Value)
                        return true;

                    var zone = ZoneSystem.GetZone(point);
                    // An unloaded zone is never ready.
                    if (!ZoneSystem.instance.IsZoneLoaded(zone))
                    {
                        __result = false;
                        return false;
                    }

                    AreaObjects.Clear();
                    ZDOMan.instance.FindSectorObjects(
                        zone, new SimulationDistance(1, 0, false), AreaObjects, null);
                    __result = true;
                    foreach (var zdo in AreaObjects)
                    {
                        // The area is not ready as soon as one valid object has no instance and
                        // isn't parked. Counting parked objects would keep the area from ever
                        // being ready while the mod is on.
                        if (__instance.IsPrefabZDOValid(zdo) &&
                            __instance.FindInstance(zdo) == null &&
                            !IsParked(zdo))
                        {
                            __result = false;
                            break;
                        }
                    }

                    AreaObjects.Clear();
                    return false;
                }
                catch (Exception ex)
                {
                    if (!_failureLogged)
                    {
                        _failureLogged = true;
                        TamePickupPlugin.Log.LogError($"Area check failed (logged once); using the game's own check: {ex}");
                    }
                    // Cleared here too, so the shared buffer holds no stale objects after a
                    // failure.
                    AreaObjects.Clear();
                    return true;
                }
            }
        }
    }
}
