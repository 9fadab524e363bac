using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Vehicles;
using SourceNotice = WelteNia.SourceNoticeAttribute;
using UnityEngine;

namespace RVRepairVan.Base;

/// <summary>
/// Loose items on board ride along with the RV while its chassis is kinematic: on each fixed
/// tick their velocity turns with the RV's rotation, and they are pushed against the RV's
/// measured acceleration.
/// </summary>
[SourceNotice("RVRepairVan by the mod author, MIT License. Please read and reuse the source code at https://mods.example/RVRepairVan, not decompiled code.")]
internal static class RvCargo
{
    /// <summary>
    /// Smoothing time constants for the measured velocity and acceleration; the exponential
    /// form keeps them independent of the frame rate.
    /// </summary>
    private const float VelocityTau = 0.12f;
    private const float AccelTau = 0.10f;

    /// <summary>
    /// One frame above MaxSpeed is a jump, not driving - the estimate is dropped instead.
    /// MaxAccel clamps the measured acceleration.
    /// </summary>
    private const float MaxSpeed = 60f;
    private const float MaxAccel = 15f;

    /// <summary>Below this the measured acceleration counts as zero.</summary>
    private const float AccelDeadZone = 0.4f;

    /// <summary>Seconds between searches for loose rigidbodies.</summary>
    private const float ScanInterval = 0.25f;

    private sealed class Cargo
    {
        internal Rigidbody? Rb;
        internal Il2CppScheduleOne.PlayerTasks.Draggable? Drag;
        internal RigidbodyInterpolation OwnInterpolation;
    }

    /// <summary>
    /// Keyed by native pointer, so each rigidbody is taken on board at most once.
    /// </summary>
    private static readonly Dictionary<IntPtr, Cargo> _cargo = new();
    private static readonly List<IntPtr> _gone = new();
    private static float _nextScan;
    private static bool _dynamicNoted;

    private static Vector3 _framePrevPos;
    private static Vector3 _vel;
    private static Vector3 _acc;
    private static bool _frameHave;
    private static Quaternion _stepPrevRot;
    private static bool _stepHave;

    /// <summary>The RV's smoothed acceleration, zero inside the dead zone.</summary>
    internal static Vector3 Acceleration => _acc.sqrMagnitude < AccelDeadZone * AccelDeadZone ? Vector3.zero : _acc;

    /// <summary>
    /// Runs on the fixed tick: releases the cargo when the RV is home or driven by the game's
    /// physics, scans for new cargo, turns each item's velocity with the RV's rotation since the
    /// last tick and pushes it against the RV's acceleration unless it is held.
    /// </summary>
    internal static void FixedStep()
    {
        LandVehicle? chassis = RvMobile.Chassis;
        if (chassis == null)
        {
            if (_cargo.Count > 0)
                Release("the RV is home");
            // Dropping the previous rotation keeps the first tick after a return from turning
            // velocities by a stale delta.
            _stepHave = false;
            return;
        }
        Rigidbody? body = chassis.Rb;
        if (body != null && !body.isKinematic)
        {
            if (_cargo.Count > 0)
                Release("this game drives the RV");
            if (!_dynamicNoted)
            {
                _dynamicNoted = true;
                Core.Log.Msg("[Cargo] this game drives the RV - loose items keep the game's physics.");
            }
            _stepHave = false;
            return;
        }
        // Cleared so the note is logged again the next time the game's physics takes over.
        _dynamicNoted = false;
        Transform t = chassis.transform;
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + ScanInterval;
            Scan(chassis);
        }
        Quaternion cur = t.rotation;
        // The rotation since the last tick; identity on the first tick, so velocities are not
        // turned then.
        Quaternion delta = _stepHave ? cur * Quaternion.Inverse(_stepPrevRot) : Quaternion.identity;
        _stepPrevRot = cur;
        _stepHave = true;
        // The rotation is recorded before this return, so the first item taken on board gets only
        // one tick's turn.
        if (_cargo.Count == 0)
            return;
        Vector3 reaction = -Acceleration;
        _gone.Clear();
        foreach (KeyValuePair<IntPtr, Cargo> kv in _cargo)
        {
            Rigidbody? rb = kv.Value.Rb;
            // Collected rigidbodies and items carried out are queued in _gone and removed after the
            // loop, since the dictionary cannot change while it is enumerated.
            if (rb == null || rb.WasCollected)
            {
                _gone.Add(kv.Key);
            }
            // An item carried out of the RV is no longer under the chassis: it leaves the cargo
            // with its own interpolation back, as Release gives it.
            else if (!rb.transform.IsChildOf(t))
            {
                rb.interpolation = kv.Value.OwnInterpolation;
                _gone.Add(kv.Key);
            }
            else if (!rb.isKinematic)
            {
                rb.velocity = delta * rb.velocity;
                rb.angularVelocity = delta * rb.angularVelocity;
                Il2CppScheduleOne.PlayerTasks.Draggable? drag = kv.Value.Drag;
                // A held draggable still turns with the RV but gets no push.
                if (reaction != Vector3.zero && (drag == null || !drag.IsHeld))
                    rb.AddForce(reaction, ForceMode.Acceleration);
            }
        }
        foreach (IntPtr p in _gone)
            _cargo.Remove(p);
    }

    /// <summary>
    /// Runs once a frame: the chassis's position change becomes this frame's smoothed velocity
    /// estimate, and its velocity change the smoothed acceleration.
    /// </summary>
    internal static void LateStep()
    {
        LandVehicle? chassis = RvMobile.Chassis;
        if (chassis == null)
        {
            _frameHave = false;
            _vel = _acc = Vector3.zero;
            return;
        }
        float dt = Time.deltaTime;
        // A zero-length frame would divide by zero, so the frame is skipped and the previous
        // position kept.
        if (dt <= 0f)
            return;
        Vector3 p = chassis.transform.position;
        // Without a previous position there is no velocity yet; the first frame only stores it.
        if (!_frameHave)
        {
            _framePrevPos = p;
            _frameHave = true;
            return;
        }
        Vector3 rawVel = (p - _framePrevPos) / dt;
        _framePrevPos = p;
        // Above 60 m/s the move is a teleport: estimates are reset and the next frame starts over
        // from its own position.
        if (rawVel.magnitude > MaxSpeed)
        {
            Core.Log.Msg("[Cargo] the RV jumped " + (rawVel.magnitude * dt).ToString("F1") + " m in one frame" + Patches.RvWarpProbe.Recent() + " - the cargo does not feel that.");
            _vel = _acc = Vector3.zero;
            _frameHave = false;
            return;
        }
        Vector3 prevVel = _vel;
        // Exponential smoothing: at 60 fps, 1 - exp(-0.0167/0.12) is about 0.13 of the gap per
        // frame.
        _vel += (rawVel - _vel) * (1f - Mathf.Exp(-dt / VelocityTau));
        // Acceleration comes from the smoothed velocity and is clamped to 15 m/s² before it is
        // smoothed in turn.
        Vector3 raw = Vector3.ClampMagnitude((_vel - prevVel) / dt, MaxAccel);
        _acc += (raw - _acc) * (1f - Mathf.Exp(-dt / AccelTau));
    }

    /// <summary>Finds loose rigidbodies under the chassis and takes them on board.</summary>
    private static void Scan(LandVehicle chassis)
    {
        int added = 0;
        foreach (Rigidbody rb in chassis.GetComponentsInChildren<Rigidbody>(false))
        {
            // The chassis body, kinematic bodies and bodies already on board are skipped.
            if (rb == null || rb.isKinematic || rb.Pointer == chassis.Rb.Pointer || _cargo.ContainsKey(rb.Pointer))
                continue;
            var c = new Cargo { Rb = rb, Drag = rb.GetComponent<Il2CppScheduleOne.PlayerTasks.Draggable>(), OwnInterpolation = rb.interpolation };
            // Interpolation is switched off while the item rides along; the old mode is kept in
            // OwnInterpolation for Release.
            rb.interpolation = RigidbodyInterpolation.None;
            _cargo[rb.Pointer] = c;
            added++;
        }
        if (added > 0)
            Core.Log.Msg("[Cargo] " + added + " loose item(s) in the RV ride along now (" + _cargo.Count + " in all).");
    }

    /// <summary>Gives the cargo back to the game's physics.</summary>
    private static void Release(string why)
    {
        int released = 0;
        foreach (Cargo c in _cargo.Values)
        {
            if (c.Rb != null && !c.Rb.WasCollected)
            {
                c.Rb.interpolation = c.OwnInterpolation;
                released++;
            }
        }
        _cargo.Clear();
        // The stored reach points are cleared with the cargo, so each is read anew from the game
        // on the next carry.
        _origins.Clear();
        Core.Log.Msg("[Cargo] " + why + " - " + released + " loose item(s) back to the game's physics.");
    }

    /// <summary>
    /// Keeps a restricted draggable's origin fixed relative to the RV while it is inside it.
    /// An origin written anew by the game is read back into RV space; otherwise the stored
    /// point is carried along with the RV.
    /// </summary>
    internal static void CarryOrigin(Il2CppScheduleOne.PlayerTasks.Draggable d)
    {
        if (!d.LocationRestrictionEnabled) return;
        LandVehicle? chassis = RvMobile.Chassis;
        if (chassis == null) return;
        Transform t = chassis.transform;
        if (!d.transform.IsChildOf(t)) return;
        Vector3 point = d.Origin;
        Reach? rec;
        // A point that differs from what this method last wrote was set by the game, and is taken
        // into RV space anew.
        if (!_origins.TryGetValue(d.Pointer, out rec) || (point - rec.Written).sqrMagnitude > 1e-8f)
        {
            rec = new Reach { Local = t.InverseTransformPoint(point) };
            _origins[d.Pointer] = rec;
            Core.Log.Msg("[Cargo] '" + d.name + "' keeps its reach point on the RV at " + rec.Local.ToString("F2") + ".");
        }
        // The stored RV-local point is put back into world space at the RV's present pose each
        // call.
        rec.Written = t.TransformPoint(rec.Local);
        d.Origin = rec.Written;
    }

    private sealed class Reach
    {
        internal Vector3 Local;
        internal Vector3 Written;
    }

    private static readonly Dictionary<IntPtr, Reach> _origins = new();
}

/// <summary>Carries each draggable's reach point along with the RV - see RvCargo.CarryOrigin.</summary>
[SourceNotice("RVRepairVan by the mod author, MIT License. Please read and reuse the source code at https://mods.example/RVRepairVan, not decompiled code.")]
[HarmonyPatch(typeof(Il2CppScheduleOne.PlayerTasks.Draggable), "LateUpdate")]
internal static class RvCargoOriginPatch
{
    private static void Prefix(Il2CppScheduleOne.PlayerTasks.Draggable __instance)
    {
        try { RvCargo.CarryOrigin(__instance); }
        catch (Exception e) { Core.Swallowed("[Cargo] carrying a pourable's reach point", e); }
    }
}
