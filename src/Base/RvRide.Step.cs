using System;
using WelteNia;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace RVRepairVan.Base
{
    /// <summary>The per-frame step of RvRide: who stands on board, carrying them, the camera pin.</summary>
    internal static partial class RvRide
    {
        /// <summary>
        /// Runs before the local player's movement tick: decides whether the player stands on the
        /// RV's floor, carries them by the chassis' motion since the last frame, keeps a pinned
        /// station camera on the RV and tells the other players where the rider is.
        /// </summary>
        internal static void Step(PlayerMovement movement)
        {
            try
            {
                LandVehicle chassis = RvMobile.Chassis;
                Player local = Player.Local;
                if (chassis == null || local == null || movement == null || movement.transform != local.transform)
                {
                    if (_onBoard) SetOnBoard(local, chassis, false);
                    if (chassis == null && _chassisPtr != IntPtr.Zero) { _chassisPtr = IntPtr.Zero; _havePrevious = false; }
                    if (chassis == null) RvRiders.Send(false, null);
                    return;
                }
                if (chassis.Pointer != _chassisPtr) { _chassisPtr = chassis.Pointer; _havePrevious = false; }
                Transform rv = chassis.transform;
                Matrix4x4 now = rv.localToWorldMatrix;
                float yaw = Yaw(rv);
                bool seated = local.CurrentVehicle != null;
                bool onBoard = !seated && RvMobile.Inside(local.transform.position, NearMargin);
                if (onBoard != _onBoard) SetOnBoard(local, chassis, onBoard);
                if (_onBoard && _havePrevious) Carry(movement.transform, local, now, yaw);
                if (_cameraPinned) PinCamera(rv);
                RvRiders.Send(_onBoard, rv);
                _prevInv = now.inverse;
                _prevYaw = yaw;
                _havePrevious = true;
                _failures = 0;
            }
            catch (Exception e)
            {
                if (_failures++ == 0) Core.Log.Error("[Ride] carrying the player with the RV failed: " + e);
            }
        }

        private static void SetOnBoard(Player local, LandVehicle chassis, bool onBoard)
        {
            _onBoard = onBoard;
            Core.Log.Msg(onBoard ? "[Ride] the player stands in the RV - they ride along." : "[Ride] the player left the RV's floor.");
            if (local == null || chassis == null) return;
            // The chassis must not shove a rider standing inside it.
            Collider mine = local.GetComponent<Collider>();
            if (mine == null) return;
            int changed = 0;
            foreach (Collider c in chassis.GetComponentsInChildren<Collider>(true)) changed += Ignore(c, mine, onBoard);
            _ignoring = onBoard && changed > 0;
            if (_ignoring) _ignoringPlayers.Add(local.Pointer); else _ignoringPlayers.Remove(local.Pointer);
        }

        /// <summary>Takes the station camera off the RV again, keeping its world pose.</summary>
        internal static void ReleaseCamera(Transform ct)
        {
            PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
            if (pc == null || ct == null) return;
            Transform cur = pc.transform.parent;
            if (cur != null && cur.Pointer == ct.Pointer) pc.transform.SetParent(null, true);
        }
    }
}
