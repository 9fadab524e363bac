/*
 * Logs each of six game calls that can relocate a land vehicle, plus water-volume entries, without
 * changing what any of them does. Each Harmony prefix hands the vehicle involved to
 * RvWarpProbe.Report. Report ignores vehicles for which IsRv fails, writes where the chassis stood
 * and how fast it went, and remembers the call name with the time. Recent lets later code
 * attribute an observed jump to that call when it came within three seconds.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using UnityEngine;

namespace RVRepairVan.Patches
{
    // Diagnostic only (no behaviour change): every vanilla relocation of the
    // RV chassis is named in the log, together with where and how fast the
    // chassis was.
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static partial class RvWarpProbe
    {
        /// <summary>
        /// Negative infinity makes Recent give the no-call text until the first report, since now
        /// minus negative infinity is never inside the window.
        /// </summary>
        private static float _lastAt = float.NegativeInfinity;
        /// <summary>
        /// Attribution window for Recent, in unscaled seconds so that pausing or time scale do not
        /// stretch it. A report at 10.0 s followed by a call to Recent at 12.5 s gives " after
        /// &lt;name&gt;"; a call at 13.5 s gives the no-call text.
        /// </summary>
        private const float RecentSeconds = 3f;

        // The latest relocation call on the RV, so a warp can be attributed.
        private static string _last;

        /// <summary>
        /// Runs inside game methods through the prefixes, so every failure is caught and logged
        /// here rather than thrown into the game. A vehicle for which IsRv fails is ignored and
        /// leaves _last and _lastAt untouched.
        /// </summary>
        internal static void Report(string what, LandVehicle v, string detail = "")
        {
            try
            {
                if (!IsRv(v)) return;
                // Name and time are stored before the message is built, so a failure while
                // building it still leaves the attribution in place.
                _last = what;
                _lastAt = Time.unscaledTime;
                Core.Log.Warning("[Warp] " + what + " moves the RV chassis from " +
                    v.transform.position.ToString("F1") + " at " + v.Speed_Kmh.ToString("0") + " km/h" +
                    (detail.Length > 0 ? ", " + detail : "") + ".");
            }
            catch (Exception e)
            {
                Core.Log.Error("[Warp] naming the relocation of the RV failed: " + e.Message);
            }
        }

        // The relocation call reported most recently (given only while recent).
        internal static string Recent() =>
            Time.unscaledTime - _lastAt <= RecentSeconds ? " after " + _last : " with no relocation call of the game on the chassis";
    }

    /// <summary>
    /// A prefix runs before the game method, so the logged position and speed are those from before
    /// the move.
    /// </summary>
    [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.TeleportToNavMesh))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class WarpTeleportToNavMesh
    {
        private static void Prefix(LandVehicle __instance) =>
            RvWarpProbe.Report("TeleportToNavMesh (stuck button or water warp)", __instance);
    }

    [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.RecoverVehicle))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class WarpRecoverVehicle
    {
        private static void Prefix(LandVehicle __instance) =>
            RvWarpProbe.Report("RecoverVehicle", __instance);
    }

    [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.SetTransform))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class WarpSetTransform
    {
        /// <summary>
        /// SetTransform's target is known here, so it is logged as the detail; Harmony binds the
        /// parameter by the name pos to the game's argument.
        /// </summary>
        private static void Prefix(LandVehicle __instance, Vector3 pos) =>
            RvWarpProbe.Report("SetTransform (out-of-bounds rule or a mod)", __instance, "to " + pos.ToString("F1"));
    }

    [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.AlignTo))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class WarpAlignTo
    {
        private static void Prefix(LandVehicle __instance) =>
            RvWarpProbe.Report("AlignTo", __instance);
    }

    // The AI stuck rule's two relocation calls.
    [HarmonyPatch(typeof(VehicleTeleporter), nameof(VehicleTeleporter.MoveToGraph))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class WarpMoveToGraph
    {
        /// <summary>
        /// GetComponent looks for the LandVehicle on the teleporter's own object; Report then
        /// decides whether that vehicle is the RV.
        /// </summary>
        private static void Prefix(VehicleTeleporter __instance) =>
            RvWarpProbe.Report("MoveToGraph (AI stuck rule)", __instance.GetComponent<LandVehicle>());
    }

    [HarmonyPatch(typeof(VehicleTeleporter), nameof(VehicleTeleporter.MoveToRoadNetwork))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class WarpMoveToRoadNetwork
    {
        private static void Prefix(VehicleTeleporter __instance) =>
            RvWarpProbe.Report("MoveToRoadNetwork (AI stuck rule)", __instance.GetComponent<LandVehicle>());
    }

    // A water volume entered by the RV. The volume, its root object and the
    // colliding object are named.
    [HarmonyPatch(typeof(WaterCollider), nameof(WaterCollider.OnTriggerEnter))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class WarpWater
    {
        /// <summary>
        /// GetComponentInParent searches the colliding object and its ancestors, so a wheel or body
        /// collider is matched to its vehicle; Report then filters that vehicle for the RV.
        /// </summary>
        private static void Prefix(WaterCollider __instance, Collider other)
        {
            if (other == null) return;
            LandVehicle rv = other.GetComponentInParent<LandVehicle>();
            if (rv == null) return;
            RvWarpProbe.Report("water volume '" + __instance.name + "' (" +
                __instance.transform.root.name + ") entered by '" + other.name + "'", rv);
        }
    }
}
