using System;
using System.Collections.Generic;
using System.Reflection;

using WelteNia;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using RVRepairVan;
using Il2CppScheduleOne.Vehicles;

using UnityEngine;

namespace RVRepairVan.Base
{
    /// <summary>
    /// Riding the RV. A rider standing on the van is carried in the chassis's
    /// frame, so they move and turn with it while it drives, and the station
    /// camera can be hung on the van while they are aboard.
    /// <see cref="OnBoard"/> tells whether the player is riding.
    /// </summary>
    [SourceNotice("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://source.example/rvrepairvan, not decompiled code.")]
    internal static partial class RvRide
    {
        /// <summary>
        /// The camera pins only when the rider is on board and not seated, so a van that has gone
        /// or has no rider always lets the camera go.
        /// </summary>
        const float NearMargin = 1f;

        /// <summary>
        /// Zero means no van is bound. PinCamera then expects the camera to have no parent and
        /// writes its world pose itself.
        /// </summary>
        static IntPtr _chassisPtr;

        static bool _havePrevious;
        static Matrix4x4 _prevInv;
        static float _prevYaw;
        static bool _onBoard;
        static bool _ignoring;
        static int _failures;

        internal static bool OnBoard => _onBoard;
        /// <summary>The player's controller is being kept clear of the van.</summary>
        internal static bool Ignoring => _ignoring;

        static bool _cameraPinned;
        static Vector3 _camFrom, _camTo;
        static Quaternion _camFromRot, _camToRot;
        static float _camStart, _camLerp;
        /// <summary>The camera is hung on the RV and follows it.</summary>
        internal static bool CameraPinned => _cameraPinned;

        static int _lateFailures;
        static bool _healedOnce;
        static int _healFailures;

        /// <summary>The van left; nothing rebinds until boarding finds one again.</summary>
        internal static void Reset()
        {
            _chassisPtr = IntPtr.Zero;
            _cameraPinned = false;
            // Every state flag goes off together, so nothing carries the rider, pins the camera or
            // ignores collisions until boarding binds a van again.
            bool off = false; _ignoring = off; _onBoard = off; _havePrevious = off;
            _ignoringPlayers.Clear();
        }

        /// <summary>Put a rider where they were in the chassis's frame, now, and let
        /// them turn with it.</summary>
        static void Carry(Transform pt, Player local, Matrix4x4 now, float yaw)
        {
            Vector3 before = pt.position;
            // This takes the rider into the chassis frame of the last step, then back out through
            // the frame of this step. If the van moved 2 m forward, a rider standing at local (0,
            // 1, 3) is moved the same 2 m.
            Vector3 target = now.MultiplyPoint3x4(_prevInv.MultiplyPoint3x4(before));
            // DeltaAngle wraps the step across ±180. A yaw going from 359 to 1 turns the rider +2
            // degrees, not -358.
            float dYaw = Mathf.DeltaAngle(_prevYaw, yaw);

            // 1e-8 squared is 0.1 mm. A parked van causes no position writes.
            if ((target - before).sqrMagnitude > 1e-8f)
            {
                pt.position = target;
            }
            if (Mathf.Abs(dYaw) > 0.0001f && local != null)
            {
                local.transform.Rotate(0f, dYaw, 0f, Space.World);
            }
        }

        static float Yaw(Transform t)
        {
            Vector3 f = t.forward;
            // Heading about world Y in degrees, in -180..180. Facing +Z gives 0 and facing +X
            // gives 90.
            return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }

        // ----- the van's own camera override ---------------------------------

        /// <summary>
        /// A camera override while riding: both the pose the camera starts from
        /// and the pose it is sent to are kept in the chassis's frame, so the
        /// lerp can be walked on a moving van and, once it ends, the camera
        /// tracks the van exactly.
        /// </summary>
        internal static void OnCameraOverride(PlayerCamera pc, Vector3 worldPos, Quaternion rot,
            float lerpTime, bool keepParented)
        {
            // This is cleared before any early return, so AfterCameraOverride hangs the camera
            // only when this call reached the end.
            _cameraPinned = false;

            LandVehicle c = RvMobile.Chassis;
            Player local = Player.Local;
            if (c == null || pc == null)
            {
                return;
            }
            // The override asks to keep the camera's parent: leave it alone.
            if (keepParented)
            {
                Core.Log.Msg("[Ride] camera override keeps its parent - not pinned to the RV.");
                return;
            }
            // Only a rider. A person in a seat is carried by the vehicle already.
            if (!_onBoard)
            {
                Core.Log.Msg("[Ride] camera override while not on board - not pinned to the RV.");
                return;
            }
            if (local != null && local.CurrentVehicle != null)
            {
                Core.Log.Msg("[Ride] camera override in a seat - not pinned to the RV.");
                return;
            }

            Transform cb = c.transform;
            // Both ends of the lerp are kept relative to the chassis, so they move with the van
            // while the lerp runs.
            Quaternion inv = Quaternion.Inverse(cb.rotation);

            _camFrom = cb.InverseTransformPoint(pc.transform.position);
            _camFromRot = inv * pc.transform.rotation;
            _camTo = cb.InverseTransformPoint(worldPos);
            _camToRot = inv * rot;
            _camStart = Time.time;
            _camLerp = lerpTime;
            _cameraPinned = true;
            Core.Log.Msg("[Ride] station camera pinned to the RV at chassis-local " +
                _camTo.ToString("F2") + ".");
        }

        /// <summary>
        /// And hung on the van once the camera has taken the override, keeping
        /// its world pose.
        /// </summary>
        internal static void AfterCameraOverride(PlayerCamera pc)
        {
            if (!_cameraPinned)
            {
                return;
            }
            LandVehicle c = RvMobile.Chassis;
            if (c == null || pc == null)
            {
                _cameraPinned = false;
                Core.Log.Warning("[Ride] station camera: chassis or camera gone before pinning.");
                return;
            }
            // worldPositionStays true keeps the pose the game just set. From here on the camera's
            // local pose is relative to the chassis.
            pc.transform.SetParent(c.transform, true);
        }

        /// <summary>
        /// Every frame from then on: ride the van. A lerp still running is
        /// walked, because the pose it commanded has to land where asked;
        /// after that the frame is nailed to the chassis and the pitch and
        /// roll of a moving van come through as the geometry they are.
        /// Releases when the override does, or when the player takes a seat.
        /// </summary>
        static void PinCamera(Transform ct)
        {
            PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
            Player local = Player.Local;
            var parent = pc != null ? pc.transform.parent : null;
            // SetParent(parent, worldPositionStays) keeps the local pose when
            // the flag is off; SetPositionAndRotation below writes world space.
            bool parentBypass = _chassisPtr == IntPtr.Zero;
            // In the bound case the parent must be the chassis itself, compared by native pointer.
            // Any other parent means something else took the camera.
            bool parentOk = parentBypass
                ? parent == null
                : parent != null && parent.Pointer == ct.Pointer;
            // When the override ends, the camera is taken by another parent, or the player sits
            // down, the pin is released.
            if (pc == null || !pc.transformOverriden || !parentOk
                || (local != null && local.CurrentVehicle != null))
            {
                _cameraPinned = false;
                ReleaseCamera(ct);
                Core.Log.Msg("[Ride] station camera released.");
                return;
            }

            // A lerp time of zero or less jumps to the end pose. With 0.5 s of lerp and 0.25 s
            // elapsed, t is 0.5.
            float t = _camLerp > 0f ? Mathf.Clamp01((Time.time - _camStart) / _camLerp) : 1f;
            if (parentBypass)
            {
                // With no parent, the chassis-local ends are turned into world space every frame.
                pc.transform.SetPositionAndRotation(
                    ct.TransformPoint(Vector3.Lerp(_camFrom, _camTo, t)),
                    ct.rotation * Quaternion.Lerp(_camFromRot, _camToRot, t));
            }
            else
            {
                // Parented to the chassis, the local pose alone makes the camera follow the van.
                pc.transform.localPosition = Vector3.Lerp(_camFrom, _camTo, t);
                pc.transform.localRotation = Quaternion.Lerp(_camFromRot, _camToRot, t);
            }
        }
        // ----- collision wiring -----------------------------------------------

        /// <summary>Ignore or restore one pair; a pair the scene has destroyed
        /// since is left alone.</summary>
        static int Ignore(Collider a, Collider b, bool ignore)
        {
            // Returns 1 when the pair was changed and 0 when it was skipped, so callers can count
            // the pairs touched.
            if (a == null || !a.enabled || !a.gameObject.activeInHierarchy)
            {
                return 0;
            }
            Physics.IgnoreCollision(a, b, ignore);
            return 1;
        }

        /// <summary>
        /// The players we have ignored the van for.
        /// </summary>
        static readonly HashSet<IntPtr> _ignoringPlayers = new HashSet<IntPtr>();
    }

    /// <summary>
    /// Carries whoever stands on the RV: <see cref="RvRide.Step"/> runs before
    /// the player's movement update.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.PlayerScripts.PlayerMovement), nameof(Il2CppScheduleOne.PlayerScripts.PlayerMovement.Update))]
    [SourceNotice("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://source.example/rvrepairvan, not decompiled code.")]
    internal static class RvRidePlayerPatch
    {
        /// <summary>
        /// This runs as a prefix, so the carry happens before the movement update reads the
        /// position.
        /// </summary>
        static void Prefix(PlayerMovement __instance) => RvRide.Step(__instance);
    }

    /// <summary>
    /// Where the station camera is put: both ends of its lerp are taken in the
    /// van's frame, and the camera is hung on the van, so it follows the van
    /// while a rider is aboard.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.PlayerScripts.PlayerCamera), nameof(Il2CppScheduleOne.PlayerScripts.PlayerCamera.OverrideTransform))]
    [SourceNotice("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://source.example/rvrepairvan, not decompiled code.")]
    internal static class RvRideCameraPatch
    {
        static void Prefix(PlayerCamera __instance, Vector3 worldPos, Quaternion rot,
            float lerpTime, bool keepParented)
        {
            // The catch keeps an error here from escaping into the game's OverrideTransform.
            try
            {
                RvRide.OnCameraOverride(__instance, worldPos, rot, lerpTime, keepParented);
            }
            catch (Exception e)
            {
                Core.Log.Error("[Ride] pinning the station camera failed: " + e);
            }
        }

        /// <summary>
        /// Once the camera has taken the pose the van is the parent, so what
        /// it does afterwards is what the van does.
        /// </summary>
        static void Postfix(PlayerCamera __instance)
        {
            // The postfix runs after the game has placed the camera, so hanging it keeps the pose
            // the game set.
            try
            {
                RvRide.AfterCameraOverride(__instance);
            }
            catch (Exception e)
            {
                Core.Log.Error("[Ride] hanging the station camera on the RV failed - " +
                    "it may shake while the RV moves: " + e);
            }
        }
    }
}
