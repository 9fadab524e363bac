using System;
using System.Collections;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace RVRepairVan.Compat
{
    /// <summary>
    /// Keeps Schedule Maintenance's Krystal Ship out of the way once the RV is repaired.
    /// While the RV is repaired, the ship and its "Knock" door are switched off; when the
    /// RV is wrecked, both come back on. Soft dependency: the ship and door objects are
    /// found by name, and with Schedule Maintenance not installed this file does nothing.
    /// </summary>
    internal static class ScheduleMaintenance
    {
        private const string ShipName = "SM Krystal Ship (Cap'n Cook)";
        private const string DoorName = "SM RV Door";
        private const float CheckInterval = 2f;

        private static bool? _loaded;
        private static GameObject _ship;
        private static GameObject _door;
        private static bool _hidden;

        internal static bool Loaded
        {
            get
            {
                // The detection runs once per session; the result, true or false, is cached, and a
                // failed listing caches false.
                if (_loaded != null)
                    return (bool)_loaded;
                // Set before the scan so an exception leaves the answer at false instead of
                // retrying on every read.
                _loaded = false;
                try
                {
                    foreach (var mod in MelonTypeBase<MelonMod>.RegisteredMelons)
                    {
                        var asmName = mod.MelonAssembly?.Assembly?.GetName().Name ?? "";
                        var modName = mod.Info?.Name ?? "";
                        // Either the assembly name or the mod's display name is enough to count as
                        // loaded.
                        if (!asmName.Equals("MixingStationMkIII", StringComparison.OrdinalIgnoreCase)
                            && !modName.Equals("Schedule Maintenance", StringComparison.OrdinalIgnoreCase))
                            continue;
                        _loaded = true;
                        Core.Log.Msg("[Compat] Schedule Maintenance " + mod.Info?.Version
                            + " is loaded - its Krystal Ship gives way to a repaired RV.");
                        break;
                    }
                }
                catch (Exception e)
                {
                    Core.Log.Warning("[Compat] could not list the loaded mods: " + e.Message);
                }
                return (bool)_loaded;
            }
        }

        internal static IEnumerator Watch(int generation)
        {
            // Cached objects and state belong to the previous scene, so they are cleared even when
            // the mod is absent.
            _door = null;
            _ship = null;
            _hidden = false;
            if (!Loaded) yield break;
            // A scene change bumps the generation, which ends this loop; the new scene starts its
            // own watcher.
            while (generation == Core.SceneGeneration)
            {
                yield return new WaitForSeconds(CheckInterval);
                // Re-checked after the wait, since the scene may have changed while this coroutine
                // slept.
                if (generation != Core.SceneGeneration) yield break;
                try { Check(); }
                catch (Exception e) { Core.Log.Error("[Compat] Schedule Maintenance check failed: " + e.Message); }
            }
        }

        private static void Check()
        {
            // Each object is looked up until found, so one that spawns late is still picked up on
            // a later check, and is switched at once for the state the other already has.
            if (_ship == null && (_ship = GameObject.Find(ShipName)) != null)
                _ship.SetActive(!_hidden);
            if (_door == null && (_door = GameObject.Find(DoorName)) != null)
                _door.SetActive(!_hidden);
            if (_ship == null && _door == null)
                return;

            // No model counts as not repaired, so the ship stays or comes back on.
            var repaired = Managers.RVManager.Model != null && !Managers.RVManager.IsDestroyed();
            // Only a change of state touches the objects, so a check every 2 seconds does no
            // repeated SetActive calls.
            if (repaired == _hidden)
                return;
            if (_ship != null)
                _ship.SetActive(!repaired);
            if (_door != null)
                _door.SetActive(!repaired);
            _hidden = repaired;
            Core.Log.Msg(repaired
                ? "[Compat] the RV is repaired: Schedule Maintenance's Krystal Ship and its Knock prompt are switched off."
                : "[Compat] the RV is wrecked: Schedule Maintenance's Krystal Ship is back on the spot.");
        }
    }
}
