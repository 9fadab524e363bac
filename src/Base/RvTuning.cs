/*
 * Keeps the van's chassis tuning in the van's save and puts it back on the chassis. Init
 * subscribes OnTuningChanged to the chassis API once. After that, each change on the van's chassis
 * updates the dictionary that RepairStateStore.GetTuning returns, as long as it happens on the
 * host and outside a restore. OnAttach walks a snapshot of that dictionary and sets each differing
 * key back on the chassis, with _restoring raised so that changes reported meanwhile are not
 * stored again. Paint keys are skipped in both directions.
 */
using System;
using System.Collections.Generic;
using RVRepairVan.Garage;
using RVRepairVan.Net;
using RVRepairVan.Persistence;

namespace RVRepairVan.Base
{
    // The van keeps its chassis's bodyshop parts: whatever changes on the RV's chassis goes into the RV's save,
    // and goes back on the chassis in OnAttach. The paint keys are left to their own store.
    internal static class RvTuning
    {
        private static bool _hooked;
        /// <summary>
        /// This flag is true only while OnAttach sets saved keys, and OnTuningChanged returns early
        /// while it is set.
        /// </summary>
        private static bool _restoring;

        /// <summary>
        /// It matches paint and paint2 in any letter case.
        /// </summary>
        private static bool IsPaintKey(string key)
            => string.Equals(key, "paint", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "paint2", StringComparison.OrdinalIgnoreCase);

        // the host writes the save in a session - a client has no RV save file
        private static bool IsHost
            => !NetworkBus.Online || NetworkBus.IsServer;

        internal static void Init()
        {
            // This guard prevents a second subscription, which would handle every change twice.
            if (_hooked) return;
            _hooked = true;
            Chassis.Api.ChassisApi.TuningChanged += OnTuningChanged;
            Core.Log.Msg("[Tuning] listening for bodyshop parts on the RV's chassis.");
        }

        // puts the saved parts back on the chassis
        internal static void OnAttach(Il2CppScheduleOne.Vehicles.LandVehicle chassis)
        {
            if (!IsHost) return; // a client has no RV save file
            try
            {
                var saved = RepairStateStore.GetTuning();
                if (saved == null)
                {
                    Core.Log.Warning("[Tuning] no RV save loaded - the chassis stays stock.");
                    return;
                }
                if (saved.Count == 0)
                {
                    Core.Log.Msg("[Tuning] no bodyshop parts saved for the RV - the chassis stays stock.");
                    return;
                }
                var set = 0;
                var same = 0;
                var refused = 0;
                _restoring = true; // these changes are put back, not new ones - nothing written back to the save
                try
                {
                    // The loop iterates a snapshot, so a change to the saved dictionary during the
                    // loop cannot break the enumeration.
                    foreach (var kv in new List<KeyValuePair<string, string>>(saved))
                    {
                        if (IsPaintKey(kv.Key)) continue; // the paint is not restored here
                        // The comparison is ordinal: a key that already holds the exact value is
                        // counted and not set again.
                        if (string.Equals(Chassis.Api.ChassisApi.GetTuning(chassis, kv.Key), kv.Value, StringComparison.Ordinal))
                        {
                            same++;
                            continue;
                        }
                        if (Chassis.Api.ChassisApi.SetTuning(chassis, kv.Key, kv.Value)) set++;
                        else
                        {
                            refused++;
                            Core.Log.Warning($"[Tuning] the RV's {kv.Key} = '{kv.Value}' did not go on its chassis - it stays in the save.");
                        }
                    }
                }
                finally { _restoring = false; }
                Core.Log.Msg($"[Tuning] the RV's bodyshop tuning put on its chassis: {set} key(s) set, {same} already there, {refused} refused ({Describe(saved)}).");
            }
            catch (Exception e) { Core.Log.Error($"[Tuning] putting the RV's tuning on its chassis failed - it drives stock this trip: {e}"); }
        }

        private static void OnTuningChanged(Il2CppScheduleOne.Vehicles.LandVehicle v, string key)
        {
            try
            {
                // Changes on any other vehicle, changes on a client, and changes raised during
                // OnAttach's own restore are all ignored.
                if (_restoring || !IsHost || !RvGarage.IsRv(v)) return;
                if (IsPaintKey(key)) return; // the paint answers to its own store
                var saved = RepairStateStore.GetTuning();
                if (saved == null)
                {
                    Core.Log.Warning($"[Tuning] {key} changed on the RV's chassis, but no RV save is loaded - not stored.");
                    return;
                }
                // The saved dictionary is edited in place here, and no separate save call follows.
                if (key == "*") // a whole retune - what is on the chassis now stands
                {
                    // The dictionary is cleared and rebuilt from the chassis, so keys no longer on
                    // it drop out; empty values count as stock and are not stored.
                    saved.Clear();
                    foreach (var kv in Chassis.Api.ChassisApi.Tuning(v))
                    {
                        if (IsPaintKey(kv.Key) || string.IsNullOrEmpty(kv.Value)) continue;
                        saved[kv.Key] = kv.Value;
                    }
                    Core.Log.Msg($"[Tuning] the RV's chassis was retuned as a whole - stored {saved.Count} key(s) ({Describe(saved)}).");
                    return;
                }
                var value = Chassis.Api.ChassisApi.GetTuning(v, key);
                if (string.IsNullOrEmpty(value)) // back to stock - out of the save too
                {
                    if (saved.Remove(key)) Core.Log.Msg($"[Tuning] the RV's {key} is back to stock - removed from the save.");
                    return;
                }
                if (saved.TryGetValue(key, out var prev) && prev == value) return; // nothing changed
                saved[key] = value;
                Core.Log.Msg($"[Tuning] the RV's {key} = '{value}' stored with the RV.");
            }
            catch (Exception e) { Core.Log.Error($"[Tuning] storing the RV's {key} failed - it is lost after the trip home: {e}"); }
        }

        private static string Describe(Dictionary<string, string> tuning)
        {
            var parts = new List<string>();
            foreach (var kv in tuning) parts.Add($"{kv.Key}={kv.Value}");
            // For example, a dictionary holding a = 1 and b = 2 gives "a=1, b=2" in the
            // dictionary's order, and an empty one gives "stock".
            return parts.Count == 0 ? "stock" : string.Join(", ", parts);
        }
    }
}
