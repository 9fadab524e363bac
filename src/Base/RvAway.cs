using System;
using System.Collections.Generic;
using RVRepairVan.Managers;
using RVRepairVan.Net;
using UnityEngine;
using WelteNia.Localization;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using RVRepairVan.Persistence;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;
using Property = Il2CppScheduleOne.Property.Property;

namespace RVRepairVan.Base
{
    /// <summary>
    /// Everything the base does while the RV is away: the RV property's content culling
    /// goes off, and on the host the RV's delivery dock is held so no delivery docks there,
    /// and the crew stops working and waits at a row of points in front of the property
    /// until the RV is back.</summary>
    internal static class RvAway
    {
        // a row of waiting points in front of the property, one slot per crew member
        private static readonly Vector3 WaitRowStart = new Vector3(1.2f, 0f, 4.8f);
        private static readonly Vector3 WaitRowStep = new Vector3(1.1f, 0f, 0f);
        private static readonly System.Collections.Generic.List<GameObject> _waitPoints = new();

        // the dock held during the trip - kept so leaving changes exactly what arriving did
        private static LoadingDock _heldDock;

        // ---------- begin / end ----------

        /// <summary>The RV leaves on a job.</summary>
        internal static void Begin(Property prop, Il2CppScheduleOne.Vehicles.LandVehicle chassis)
        {
            try
            {
                // Culling is local to every machine, so it is switched on clients too, before the
                // host-only part.
                SetCulling(prop, false);
                // the dock is a world object - on a client that's the host's doing, nothing to hold here
                if (!NetworkBus.IsServer && NetworkBus.Online)
                    return;
                HoldDock(prop, chassis);
                SendCrewOutside(prop);
            }
            catch (Exception e) { Core.Log.Error("[Away] begin failed: " + e); }
        }

        internal static void End(Property prop)
        {
            try
            {
                SetCulling(prop, true);
                if (!NetworkBus.IsServer && NetworkBus.Online)
                    return;
                ReleaseDock();
                CallCrewBack(prop);
            }
            catch (Exception e) { Core.Log.Error("[Away] end failed: " + e); }
        }

        // ---------- content culling ----------

        // The property's distance cull would hide the RV's contents while it's away:
        // off for the trip, back on once the RV is back.
        private static void SetCulling(Property prop, bool enabled)
        {
            if (prop == null) return;
            prop.ContentCullingEnabled = enabled;
            // when it's switched off while something is culled, restore it now too
            if (!enabled) prop.SetContentCulled(false);
            Core.Log.Msg("[Away] content culling " + (enabled ? "back on" : "off while the RV is away") + ".");
        }

        // ---------- dock ----------

        private static void HoldDock(Property prop, Il2CppScheduleOne.Vehicles.LandVehicle chassis)
        {
            var dock = RvDeliveryDock.OurDock(prop);
            if (dock == null)
            {
                Core.Log.Msg("[Away] no loading dock on the RV - nothing to hold.");
                return;
            }
            // A delivery vehicle already parked keeps the dock; KeepDockHeld takes it once it
            // leaves.
            if (dock.StaticOccupant != null && dock.StaticOccupant != chassis)
            {
                Core.Log.Msg("[Away] a delivery is unloading at the RV dock - it can finish, new ones wait from the next one.");
                return;
            }
            dock.SetStaticOccupant(chassis);
            // Only a dock this class claimed is recorded, so ReleaseDock never clears an occupant
            // it did not set.
            _heldDock = dock;
            Core.Log.Msg("[Away] RV dock held - deliveries wait until the RV is back.");
        }

        private static void ReleaseDock()
        {
            if (_heldDock == null) return;
            try
            {
                _heldDock.SetStaticOccupant(null);
                Core.Log.Msg("[Away] RV dock free again.");
            }
            catch (Exception e) { Core.Log.Warning("[Away] releasing the dock failed: " + e.Message); }
            // Cleared even when the release throws, so a later trip can hold the dock afresh.
            _heldDock = null;
        }

        /// <summary>While away: if the dock wasn't held yet and has freed up, hold it now.</summary>
        internal static void KeepDockHeld(Property prop, Il2CppScheduleOne.Vehicles.LandVehicle chassis)
        {
            // Already held, or no chassis to park there, means nothing to do; called repeatedly
            // while away.
            if (_heldDock != null || chassis == null) return;
            var dock = RvDeliveryDock.OurDock(prop);
            if (dock != null && dock.StaticOccupant == null)
                HoldDock(prop, chassis);
        }

        // ---------- crew ----------

        /// <summary>The RV property's crew stops working and waits at its points in front of
        /// the property until the RV returns. Host only.</summary>
        private static void SendCrewOutside(Property prop)
        {
            if (prop == null || prop.Employees == null || prop.Employees.Count == 0)
                return;
            var root = prop.transform;
            int sent = 0;
            for (int i = 0; i < prop.Employees.Count; i++)
            {
                var emp = prop.Employees[i];
                if (emp == null) continue;
                // Slot i follows the position in the employee list, so a null entry leaves its
                // point unused.
                var point = WaitPoint(root, i);
                try
                {
                    // Work is stopped before the idle point changes so no running behaviour keeps
                    // steering the employee.
                    StopWork(emp);
                    emp.WaitOutside.IdlePoint = point;
                    emp.SetWaitOutside(true);
                    // Warped rather than walked, so the crew is outside at once.
                    emp.Movement.Warp(point.position);
                    // the reason shown when the crew member is asked why they aren't working
                    emp.SubmitNoWorkReason(L10n.T("The RV is away."), L10n.T("Drive it back to its spot."), 10);
                    sent++;
                }
                catch (Exception e)
                {
                    Core.Log.Warning("[Away] crew member " + i + " could not be parked: " + e.Message);
                }
            }
            Core.Log.Msg("[Away] " + sent + " crew member(s) wait beside the RV's spot.");
        }

        /// <summary>The RV's back at its spot - each crew member gets its own idle point
        /// again and goes back to work. Host only.</summary>
        private static void CallCrewBack(Property prop)
        {
            if (prop == null || prop.Employees == null) return;
            int returned = 0;
            for (int i = 0; i < prop.Employees.Count; i++)
            {
                var emp = prop.Employees[i];
                if (emp == null) continue;
                try
                {
                    int slot = emp.EmployeeIndex;
                    var idle = prop.EmployeeIdlePoints;
                    // An employee index outside the property's idle points leaves the wait point
                    // as idle point.
                    if (idle != null && slot >= 0 && slot < idle.Length)
                        emp.WaitOutside.IdlePoint = idle[slot];
                    emp.SetWaitOutside(false);
                    returned++;
                }
                catch (Exception e)
                {
                    Core.Log.Warning("[Away] crew member " + i + " could not be called back: " + e.Message);
                }
            }
            Core.Log.Msg("[Away] " + returned + " crew member(s) back to work.");
        }

        /// <summary>One waiting point per crew member, a row in front of the property -
        /// created under the property, reused afterwards.</summary>
        private static Transform WaitPoint(Transform root, int i)
        {
            // The list is padded with nulls so index i exists; points are then created lazily per
            // slot.
            while (_waitPoints.Count <= i)
                _waitPoints.Add(null);
            var go = _waitPoints[i];
            // A destroyed GameObject compares equal to null in Unity, so a point lost with the
            // scene is recreated.
            if (go == null)
            {
                go = new GameObject("RVRepairVan_WaitPoint_" + i);
                go.transform.SetParent(root, false);
                _waitPoints[i] = go;
            }
            // Point i sits at WaitRowStart plus i steps: i = 3 gives local (4.5, 0, 4.8).
            go.transform.localPosition = WaitRowStart + WaitRowStep * i;
            go.transform.localRotation = Quaternion.identity;
            return go.transform;
        }

        /// <summary>Turn off every enabled work behaviour of the employee.
        /// Returns how many it switched off.</summary>
        internal static int StopWork(Employee emp)
        {
            int stopped = 0;
            foreach (var b in WorkBehaviours(emp))
            {
                if (b == null) continue;
                if (b.Enabled)
                {
                    // Every null entry is skipped; only enabled behaviours are disabled and
                    // counted.
                    b.Disable_Networked(null);
                    stopped++;
                }
            }
            return stopped;
        }

        // The work behaviours of every role: moving items, the botanist's work set, the
        // chemist's stations, the packager's packaging and brick press, the cleaner's trash cycle.
        private static System.Collections.Generic.IEnumerable<Behaviour> WorkBehaviours(Employee emp)
        {
            yield return emp.MoveItemBehaviour;
            var botanist = emp.TryCast<Botanist>();
            if (botanist != null && botanist._workBehaviours != null)
            {
                var en = botanist._workBehaviours.GetEnumerator();
                while (en.MoveNext())
                    yield return en.Current;
            }
            var chem = emp.TryCast<Chemist>();
            if (chem != null)
            {
                yield return chem.StartChemistryStationBehaviour;
                yield return chem.StartLabOvenBehaviour;
                yield return chem.FinishLabOvenBehaviour;
                yield return chem.StartCauldronBehaviour;
                yield return chem.StartMixingStationBehaviour;
            }
            var pack = emp.TryCast<Packager>();
            if (pack != null)
            {
                yield return pack.PackagingBehaviour;
                yield return pack.BrickPressBehaviour;
            }
            var clean = emp.TryCast<Cleaner>();
            if (clean != null)
            {
                yield return clean.PickUpTrashBehaviour;
                yield return clean.EmptyTrashGrabberBehaviour;
                yield return clean.BagTrashCanBehaviour;
                yield return clean.DisposeTrashBagBehaviour;
            }
        }

        internal static void Reset()
        {
            // The points belonged to the old scene; only references are dropped here.
            _waitPoints.Clear();
            _heldDock = null;
        }
    }

    // The RV property's Property.SetContentCulled: while the RV is away the contents
    // must not be culled.
    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.Property), nameof(Il2CppScheduleOne.Property.Property.SetContentCulled))]
    internal static class Rv_PropertySetContentCulled_Patch
    {
        private static int _refused;
        private static bool Prefix(Il2CppScheduleOne.Property.Property __instance, bool culled)
        {
            try
            {
                // Un-culling always passes, and so does any other property or any call while the
                // RV is home.
                if (!culled || !RvMobile.Away || RVRepairVan.Managers.RVManager.Root == null
                    || __instance.transform != RVRepairVan.Managers.RVManager.Root)
                    return true;
                // Logged only on the first refusal, since the cull is retried often.
                if (_refused++ == 0)
                    Core.Log.Msg("[Away] the RV's contents stay shown while it is away (distance cull refused).");
                return false;
            }
            catch (Exception e)
            {
                // On error the original method runs, so a failing check never blocks culling.
                Core.Swallowed("Rv_PropertySetContentCulled_Patch", e);
                return true;
            }
        }
    }

    // After each Employee.OnTick while the RV is away: the RV property's crew gets its
    // work behaviours switched off again and keeps waiting outside.
    [HarmonyPatch(typeof(Il2CppScheduleOne.Employees.Employee), nameof(Il2CppScheduleOne.Employees.Employee.OnTick))]
    internal static class Rv_EmployeeOnTick_Patch
    {
        private static void Postfix(Il2CppScheduleOne.Employees.Employee __instance)
        {
            try
            {
                if (!RvMobile.Away) return;
                // Clients do not run the crew; the host's state reaches them.
                if (!NetworkBus.IsServer && NetworkBus.Online) return;    // the host simulates
                var ap = __instance.AssignedProperty;
                if (ap == null || RVRepairVan.Managers.RVManager.Root == null
                    || ap.transform != RVRepairVan.Managers.RVManager.Root) return;   // another property
                RvAway.StopWork(__instance);
                // Re-applied every tick because the game's own tick can turn work behaviours back
                // on.
                if (!__instance.WaitOutside.Enabled) __instance.SetWaitOutside(true);
            }
            catch (Exception e) { Core.Swallowed("Rv_EmployeeOnTick_Patch", e); }
        }
    }
}
