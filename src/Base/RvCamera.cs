/*
 * Replaces the camera position the game computes for the RV's chase camera and leaves every other
 * vehicle to the game's own method. A sphere cast from the camera origin toward the wanted
 * position finds the nearest obstacle, skipping the RV's own colliders and thin colliders. The
 * static fields keep a held distance across calls: it moves in at once when an obstacle comes
 * closer, and eases back out only after the view has been clear for a short delay. Any exception
 * hands the call back to the game's method.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using RVRepairVan.Managers;
using SourceNotice = WelteNia.SourceNoticeAttribute;
using UnityEngine;

namespace RVRepairVan.Base;

/// <summary>
/// Replaces the chase camera's obstacle test for the RV: thin obstacles such as poles are
/// ignored, and after an obstacle the camera eases back out.
/// </summary>
[SourceNotice("RVRepairVan by the mod author, MIT License. Please read and reuse the source code at https://mods.example/RVRepairVan, not decompiled code.")]
[HarmonyPatch(typeof(VehicleCamera), "LimitCameraPosition")]
internal static class RvCamera
{
    private const float Radius = 0.3f;
    private const float Margin = 0.45f;
    private const float StickThickness = 0.6f;
    private const float ReleaseDelay = 0.35f;
    private const float ReleaseSpeed = 5f;
    private const float MinDistance = 1f;

    private static readonly int DefaultMask = 1 << LayerMask.NameToLayer("Default");

    private static VehicleCamera? _cam;
    /// <summary>
    /// A negative value means no held distance yet, so the first free distance is taken as it is; a
    /// new camera resets it.
    /// </summary>
    private static float _distance = -1f;
    private static float _clearFor;
    /// <summary>
    /// Keeps the clear timer from adding the same frame's deltaTime twice when the prefix runs more
    /// than once in a frame.
    /// </summary>
    private static int _frame = -1;
    private static bool _announced;
    private static readonly HashSet<string> _sticksSeen = new();

    /// <summary>Runs before the game's LimitCameraPosition. False replaces the result.</summary>
    private static bool Prefix(VehicleCamera __instance, Vector3 targetPosition, ref Vector3 __result)
    {
        try
        {
            LandVehicle? chassis = RvMobile.Chassis;
            if (chassis == null || __instance.vehicle != chassis || __instance.cameraOrigin == null)
                return true;
            if ((object?)_cam != __instance)
            {
                _cam = __instance;
                _distance = -1f;
                _clearFor = 0f;
            }
            if (!_announced)
            {
                _announced = true;
                Core.Log.Msg("[Camera] the RV's chase camera ignores poles and eases back out after an obstacle.");
            }

            Vector3 from = __instance.cameraOrigin.position;
            Vector3 offset = targetPosition - from;
            float full = offset.magnitude;
            // With a near-zero offset there is no usable direction, so the target is returned
            // unchanged.
            if (full < 0.01f)
            {
                __result = targetPosition;
                return false;
            }
            Vector3 dir = offset / full;

            float free = FreeDistance(from, dir, full, chassis);
            if (_distance < 0f)
                _distance = free;
            // After a closer obstacle the camera eases back out at 5 m/s once 0.35 s of clear view
            // have passed, so going from 2 m back to 6 m takes 0.8 s.
            if (free < _distance)
            {
                _distance = free;
                _clearFor = 0f;
            }
            else if (Time.frameCount != _frame)
            {
                _clearFor += Time.deltaTime;
                if (_clearFor >= ReleaseDelay)
                    _distance = Mathf.MoveTowards(_distance, free, ReleaseSpeed * Time.deltaTime);
            }
            _frame = Time.frameCount;

            // The result is capped at the requested offset, so the camera never sits farther out
            // than the target.
            __result = from + dir * Mathf.Min(_distance, full);
            return false;
        }
        catch (Exception e)
        {
            Core.Log.Warning("[Camera] obstacle test failed, the game's own test runs instead: " + e.Message);
            return true;
        }
    }

    /// <summary>Distance the camera may sit from origin along dir.</summary>
    private static float FreeDistance(Vector3 origin, Vector3 dir, float full, LandVehicle chassis)
    {
        // The cast reaches Margin past the target, so an obstacle just behind the target still
        // pulls the camera in.
        RaycastHit[]? hits = Physics.SphereCastAll(origin, Radius, dir, full + Margin,
            DefaultMask, QueryTriggerInteraction.Ignore);
        float nearest = full + Margin;
        for (int i = 0; hits != null && i < hits.Length; i++)
        {
            Collider c = hits[i].collider;
            // Hits at distance zero began inside a collider. Hits at or beyond the nearest one so
            // far cannot bring the camera closer.
            if (c == null || hits[i].distance <= 0f || hits[i].distance >= nearest || IsOwn(c.transform, chassis))
                continue;
            if (IsStick(c))
                NoteStick(c);
            else
                nearest = hits[i].distance;
        }
        // With full 5 and a hit at 3, free is 3 + 0.3 - 0.45 = 2.85. A hit at 0.5 gives 0.35,
        // which the floor raises to 1 m, or to full when full is shorter.
        float free = Mathf.Min(full, nearest + Radius - Margin);
        return Mathf.Max(Mathf.Min(MinDistance, full), free);
    }

    private static bool IsOwn(Transform t, LandVehicle chassis)
    {
        Transform? root = RVManager.Root;
        return t.IsChildOf(chassis.transform) || (root != null && t.IsChildOf(root));
    }

    /// <summary>Thin along at least two axes - a pole, gutter, or rail.</summary>
    private static bool IsStick(Collider c)
    {
        Vector3 s = c.bounds.size;
        // A 0.2 × 4 × 0.2 pole has two thin axes and is ignored. A 3 × 3 × 0.1 wall has one and
        // still blocks.
        int thin = (s.x < StickThickness ? 1 : 0) + (s.y < StickThickness ? 1 : 0) + (s.z < StickThickness ? 1 : 0);
        return thin >= 2;
    }

    private static void NoteStick(Collider c)
    {
        // Keeps at most 40 names; the set ignores duplicates.
        if (_sticksSeen.Count < 40)
            _sticksSeen.Add(c.name);
    }
}
