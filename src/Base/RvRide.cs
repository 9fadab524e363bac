// RVRepairVan - RvRide.cs
// Carries the player with the RV while they stand on its floor, and keeps
// station camera views on the RV while it moves.
using System;
using System.Collections.Generic;
using WelteNia;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace RVRepairVan.Base
{
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
    internal static partial class RvRide
    {
        private const float NearMargin = 1f;

        private static IntPtr _chassisPtr;
        private static bool _havePrevious;
        private static Matrix4x4 _prevInv;
        private static float _prevYaw;
        private static bool _onBoard;
        private static bool _ignoring;
        private static int _failures;
        private static bool _cameraPinned;
        private static Vector3 _camFrom;
        private static Vector3 _camTo;
        private static Quaternion _camFromRot;
        private static Quaternion _camToRot;
        private static float _camStart;
        private static float _camLerp;
        private static int _lateFailures;
        private static bool _healedOnce;
        private static int _healFailures;

        internal static bool OnBoard => _onBoard;
        internal static bool Ignoring => _ignoring;
        internal static bool CameraPinned => _cameraPinned;
        /// <summary>
        /// Forgets the tracked chassis, clears the on-board, ignoring and camera-pin flags, and
        /// empties the set of players whose collisions are ignored.
        /// </summary>
        internal static void Reset()
        {
            _chassisPtr = IntPtr.Zero;
            _ignoring = _onBoard = _havePrevious = _cameraPinned = false;
            _ignoringPlayers.Clear();
        }

        // Moves the point by the chassis' motion since the last frame and turns
        // the local player by the chassis' change of yaw.
        private static void Carry(Transform pt, Player local, Matrix4x4 now, float yaw)
        {
            Vector3 a = pt.position;
            // The point is taken into last frame's chassis-local space and back out with this
            // frame's matrix, so it follows the chassis. Example: the chassis moves 2 m forward
            // without turning, so the local point is unchanged and b lands 2 m forward of a.
            Vector3 b = now.MultiplyPoint3x4(_prevInv.MultiplyPoint3x4(a));
            // DeltaAngle wraps the difference: a yaw going from 179 to -179 gives 2 degrees, not
            // -358.
            float dyaw = Mathf.DeltaAngle(_prevYaw, yaw);
            // A squared distance of 1e-8 is 0.1 mm, so smaller moves leave the position untouched.
            if ((b - a).sqrMagnitude > 0.00000001f)
            {
                pt.position = b;
            }
            // Only the heading change is applied, about the player's own up axis; chassis pitch
            // and roll do not tilt the player.
            if (Mathf.Abs(dyaw) > 0.0001f && local != null)
                local.transform.Rotate(0f, dyaw, 0f);
        }

        private static float Yaw(Transform t)
        {
            Vector3 f = t.forward;
            // Heading on the horizontal plane in degrees, 0 along +z and 90 along +x: forward
            // (1,0,0) gives Atan2(1,0) = 90.
            return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }

        // OverrideTransform entry. The parameters are worldspace; the pin keeps
        // the pose chassis-local, so they are converted here once and reused
        // every frame - the RV carries the view along.
        internal static void OnCameraOverride(PlayerCamera pc, Vector3 worldPos,
            Quaternion rot, float lerpTime, bool keepParented)
        {
            // Cleared first so every early return below leaves the camera unpinned.
            _cameraPinned = false;
            LandVehicle chassis = RvMobile.Chassis;
            Player player = Player.Local;
            if (chassis == null || pc == null) return;
            if (keepParented)
            {
                Core.Log.Msg("[Ride] camera override keeps its parent - not pinned to the RV.");
                return;
            }
            if (!_onBoard)
            {
                Core.Log.Msg("[Ride] camera override while not on board - not pinned to the RV.");
                return;
            }
            // A seated player's camera is left to the vehicle seat and not pinned.
            if (player != null && player.CurrentVehicle != null)
            {
                Core.Log.Msg("[Ride] camera override in a seat - not pinned to the RV.");
                return;
            }
            Transform rv = chassis.transform;
            // Both the current camera pose and the target are stored chassis-local, so the blend
            // from one to the other stays fixed relative to the RV while it moves.
            Quaternion inv = Quaternion.Inverse(rv.rotation);
            _camFrom = rv.InverseTransformPoint(pc.transform.position);
            _camFromRot = inv * pc.transform.rotation;
            _camTo = rv.InverseTransformPoint(worldPos);
            _camToRot = inv * rot;
            _camStart = Time.time;
            _camLerp = lerpTime;
            _cameraPinned = true;
            Core.Log.Msg("[Ride] station camera pinned to the RV at chassis-local "
                + _camTo.ToString("F2") + ".");
        }

        /// <summary>
        /// Runs after the game's OverrideTransform; the camera is reparented to the chassis with
        /// its world pose kept, so the chassis-local pose recorded in the prefix applies from then
        /// on.
        /// </summary>
        internal static void AfterCameraOverride(PlayerCamera pc)
        {
            if (!_cameraPinned) return;
            LandVehicle chassis = RvMobile.Chassis;
            if (chassis == null || pc == null)
            {
                _cameraPinned = false;
                Core.Log.Warning("[Ride] station camera: chassis or camera gone before pinning.");
                return;
            }
            pc.transform.SetParent(chassis.transform, true);
        }

        private static void PinCamera(Transform ct)
        {
            PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
            Player player = Player.Local;
            Transform cur = pc != null ? pc.transform.parent : null;
            bool parentedHere = cur != null && cur.Pointer == ct.Pointer;
            // The pin is dropped once the override has ended, the camera hangs on anything but ct,
            // or the player has taken a seat.
            if (pc == null || !pc.transformOverriden || !parentedHere
                || (player != null && player.CurrentVehicle != null))
            {
                _cameraPinned = false;
                ReleaseCamera(ct);
                Core.Log.Msg("[Ride] station camera released.");
                return;
            }
            // Blend progress from 0 to 1 over lerpTime. Example: lerpTime 0.5 with 0.25 s elapsed
            // gives k 0.5, halfway; a zero or negative lerpTime jumps straight to the target.
            float k = _camLerp > 0f
                ? Mathf.Clamp01((Time.time - _camStart) / _camLerp) : 1f;
            // Set as local values under the chassis, so the RV carries the view without further
            // world-space correction.
            pc.transform.localPosition = Vector3.Lerp(_camFrom, _camTo, k);
            pc.transform.localRotation = Quaternion.Lerp(_camFromRot, _camToRot, k);
        }

        // Sets collision ignoring between a and b; returns 1 when a live,
        // enabled collider was changed, else 0.
        private static int Ignore(Collider a, Collider b, bool ignore)
        {
            // Only the first collider is checked; a null, disabled or inactive one is skipped and
            // counted as 0.
            if (a == null || !a.enabled || !a.gameObject.activeInHierarchy) return 0;
            Physics.IgnoreCollision(a, b, ignore);
            return 1;
        }

        /// <summary>
        /// Players whose colliders currently ignore the RV, keyed by native pointer; emptied by
        /// Reset.
        /// </summary>
        private static readonly HashSet<IntPtr> _ignoringPlayers = new HashSet<IntPtr>();
    }

    // Carry each rider before the movement tick of PlayerMovement.Update runs.
    [HarmonyPatch(typeof(PlayerMovement), "Update")]
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
    internal static class RvRidePlayerPatch
    {
        private static void Prefix(PlayerMovement __instance) { RvRide.Step(__instance); }
    }

    // Station camera overrides: the prefix records the pose chassis-local, the
    // postfix hangs the camera on the RV.
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.OverrideTransform))]
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
    internal static class RvRideCameraPatch
    {
        private static void Prefix(PlayerCamera __instance, Vector3 worldPos, Quaternion rot,
            float lerpTime, bool keepParented)
        {
            // Errors are logged and swallowed so the game's own OverrideTransform still runs.
            try { RvRide.OnCameraOverride(__instance, worldPos, rot, lerpTime, keepParented); }
            catch (Exception e) { Core.Log.Error("[Ride] pinning the station camera failed: " + e); }
        }

        private static void Postfix(PlayerCamera __instance)
        {
            // Errors are logged and swallowed; the override stays in effect, just without the RV
            // parent.
            try { RvRide.AfterCameraOverride(__instance); }
            catch (Exception e)
            { Core.Log.Error("[Ride] hanging the station camera on the RV failed - it may shake while the RV moves: " + e); }
        }
    }
}
