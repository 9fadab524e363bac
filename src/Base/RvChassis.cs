using System;
using System.Collections.Generic;
using Chassis.Api;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using SourceNotice = WelteNia.SourceNoticeAttribute;
using UnityEngine;

namespace RVRepairVan.Base;

/// <summary>
/// Registers the RV's seats and steering wheel as a chassis profile with the Chassis API.
/// Where that fails, the RV keeps vanilla seats.
/// </summary>
[SourceNotice("RVRepairVan by the mod author, MIT License. Please read and reuse the source code at https://mods.example/RVRepairVan, not decompiled code.")]
internal static class RvChassis
{
    /// <summary>Chassis code the RV's profile is registered under.</summary>
    internal const string Code = "rvrepairvan_rv";

    /// <summary>Frame label of the profile.</summary>
    private const string Frame = "RV";

    /// <summary>Name of the steering pivot object.</summary>
    internal const string PivotName = "RVRepairVan_SteeringPivot";

    /// <summary>Height of a seat's sit point above the lowest point of its chair - the cushion top.</summary>
    private const float SeatAboveBase = 0.51f;

    /// <summary>Metres toward the dash from the cushion centre.</summary>
    private const float CushionForward = -0.02f;

    /// <summary>Hip height above the cushion, passed to the seat fit.</summary>
    private const float HipHeight = 0.08f;

    /// <summary>Metres from the cushion to the heels and knees, forward and up or down.</summary>
    private const float FootAhead = 0.44f;
    private const float FootBelow = 0.20f;
    private const float KneeAhead = 0.53f;
    private const float KneeAbove = 0.34f;

    /// <summary>Sideways offset of the feet.</summary>
    private const float FootSide = 0.15f;

    /// <summary>Lap lift for a passenger's hands.</summary>
    private const float LapLift = 0.16f;

    /// <summary>Eye lift above the fitted eye point.</summary>
    private const float EyeLift = 0.145f;

    /// <summary>Eye shift forward along the seat's heading.</summary>
    private const float EyeForward = 0.05f;

    /// <summary>Pivot offset from the wheel's bounds centre along the column axis.</summary>
    private const float RimAbove = 0.12f;

    /// <summary>Pivot offset across the column, toward the model's left.</summary>
    private const float RimAhead = 0.03f;

    /// <summary>Rim radius the driver's hands grip.</summary>
    private const float RimRadius = 0.255f;

    /// <summary>Grip angle of the driver's hands on the rim, in degrees.</summary>
    private const float GripAngle = -30f;

    private static Transform? _pivot;
    private static Transform? _model;
    private static Quaternion _rest = Quaternion.identity;
    private static Vector3 _column = Vector3.forward;
    private static readonly HashSet<IntPtr> _wheelRenderers = new();

    /// <summary>
    /// Home pose of the pivot in world space with its rest rotation and scale - recorded once
    /// the model is prepared, so the wheel's offset is measured against the same numbers.
    /// </summary>
    private static Matrix4x4 _homePivot;
    private static Matrix4x4 _homePivotInverse;

    private static bool _chairs;
    private static Vector3 _driverSeat;
    private static Vector3 _passengerSeat;
    private static Transform? _driverChair;
    private static Transform? _passengerChair;

    /// <summary>Prepares the steering wheel and measures the cab chairs once the RV model has been instantiated.</summary>
    internal static void Prepare(Transform model)
    {
        _model = model;
        PrepareSteering(model);
        MeasureChairs(model);
        CaptureHome();
    }

    /// <summary>
    /// Builds one pivot near the steering wheel's centre and hangs the wheel on it keeping its
    /// place, or reuses a pivot already on the model, then records the wheel's static-batched
    /// renderers. A wheel that cannot be found leaves the RV as it was.
    /// </summary>
    private static void PrepareSteering(Transform model)
    {
        _pivot = null;
        _wheelRenderers.Clear();
        if (model == null)
        {
            Core.Log.Warning("[Chassis] no RV model - the steering wheel stays still.");
            return;
        }
        try
        {
            // A pivot left on the model by an earlier preparation is reused, so the wheel is never
            // hung on a second pivot.
            Transform? existing = Find(model, PivotName);
            Transform pivot;
            if (existing == null)
            {
                Transform? wheel = FindWheel(model);
                if (wheel == null)
                {
                    Core.Log.Warning("[Chassis] no steering wheel in the cab - the driver's hands rest on the lap.");
                    return;
                }
                Renderer? wr = wheel.GetComponentInChildren<Renderer>(true);
                if (wr == null)
                {
                    Core.Log.Warning("[Chassis] steering wheel '" + wheel.name + "' has no renderer - it stays still.");
                    return;
                }
                Bounds b = wr.bounds;
                Vector3 axis = Column(wr.transform, b.size);
                pivot = new GameObject(PivotName).transform;
                // The pivot is a sibling of the wheel, so it moves with the cab as the wheel did.
                pivot.SetParent(wheel.parent, false);
                // The across direction is the model's left, flattened onto the plane square to the
                // column.
                Vector3 across = Vector3.ProjectOnPlane(-model.right, axis).normalized;
                pivot.position = b.center + axis * RimAbove + across * RimAhead;
                pivot.rotation = model.rotation;
                // The wheel keeps its world pose under the pivot, so turning the pivot turns the
                // wheel about the pivot.
                wheel.SetParent(pivot, true);
                // The column is kept in pivot space, the space the steering axis is given in.
                _column = pivot.InverseTransformDirection(axis);
                Core.Log.Msg("[Chassis] steering wheel '" + wheel.name + "' hung on a pivot at model-local "
                    + model.InverseTransformPoint(pivot.position).ToString("F2")
                    + ", column " + _column.ToString("F2") + " (wheel bounds " + b.size.ToString("F2") + " m).");
            }
            else
            {
                Renderer? er = existing.GetComponentInChildren<Renderer>(true);
                if (er != null)
                    _column = existing.InverseTransformDirection(Column(er.transform, er.bounds.size)).normalized;
                Core.Log.Msg("[Chassis] steering pivot already on the model - reusing it, column " + _column.ToString("F2") + ".");
                pivot = existing;
            }
            _pivot = pivot;
            // The rest rotation is the pivot's local rotation at home; turning is measured against
            // it.
            _rest = Quaternion.Inverse(pivot.parent.rotation) * model.rotation;
            int batched = 0;
            foreach (Renderer r in pivot.GetComponentsInChildren<Renderer>(true))
            {
                // Static-batched renderers cannot be moved through their transforms; they are
                // turned by the renderer hook instead.
                if (r.isPartOfStaticBatch)
                {
                    _wheelRenderers.Add(r.Pointer);
                    batched++;
                }
            }
            Core.Log.Msg("[Chassis] steering wheel: " + batched + " static-batched renderer(s) turned in the redraw.");
        }
        catch (Exception e)
        {
            Core.Log.Error("[Chassis] preparing the steering wheel failed - it stays still: " + e);
            _pivot = null;
        }
    }

    /// <summary>
    /// World-space shaft axis from a wheel renderer: of the renderer's own axes, the one lying
    /// closest to the axis of its flattest extent.
    /// </summary>
    private static Vector3 Column(Transform t, Vector3 size)
    {
        // The flattest extent of the bounds: for a wheel 0.4 x 0.05 x 0.4 that is y.
        Vector3 flat = size.x <= size.y && size.x <= size.z ? Vector3.right
            : size.y <= size.z ? Vector3.up : Vector3.forward;
        Vector3[] cand = { t.right, t.up, t.forward };
        // Ties keep the renderer's forward axis.
        Vector3 best = cand[2];
        foreach (Vector3 c in cand)
            if (Mathf.Abs(Vector3.Dot(c, flat)) > Mathf.Abs(Vector3.Dot(best, flat))) best = c;
        return best.normalized;
    }

    /// <summary>The wheel in the imported RV - an object named SteeringWheel first, else the first naming Steering; the mod's own objects are skipped.</summary>
    private static Transform? FindWheel(Transform model)
    {
        Transform? loose = null;
        foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
        {
            // The mod's own objects, such as the pivot, are never taken for the wheel.
            if (t.name.StartsWith("RVRepairVan_", StringComparison.Ordinal)) continue;
            if (t.name == "SteeringWheel") return t;
            if (loose == null && t.name.IndexOf("Steering", StringComparison.OrdinalIgnoreCase) >= 0) loose = t;
        }
        return loose;
    }

    /// <summary>Records the pivot's home pose for the renderer hook.</summary>
    private static void CaptureHome()
    {
        if (_pivot == null) return;
        // Built from the parent's matrix and the rest rotation, so the home pose stays fixed
        // whatever turn the pivot holds.
        _homePivot = _pivot.parent.localToWorldMatrix
            * Matrix4x4.TRS(_pivot.localPosition, _rest, _pivot.localScale);
        _homePivotInverse = _homePivot.inverse;
    }

    /// <summary>
    /// The integration's renderer hook: the rotation the steering pivot has turned the wheel's
    /// static-batched renderers by, or identity for every other renderer.
    /// </summary>
    internal static Matrix4x4 Offset(Renderer r)
    {
        if (_pivot == null || _wheelRenderers.Count == 0 || r == null || !_wheelRenderers.Contains(r.Pointer))
            return Matrix4x4.identity;
        Quaternion turn = Quaternion.Inverse(_rest) * _pivot.localRotation;
        // The turn is applied about the home pivot: into pivot space, rotated, and back to world
        // space.
        return _homePivot * Matrix4x4.Rotate(turn) * _homePivotInverse;
    }

    /// <summary>
    /// Reads the two cab chairs from the imported model. The chair nearest the steering pivot
    /// is the driver's. Each seat point is the cushion, taken from the chair's bounds.
    /// </summary>
    private static void MeasureChairs(Transform model)
    {
        _chairs = false;
        if (model == null) return;
        Transform? interior = model.Find("rv/Main/Interior");
        Transform? chairA = interior != null ? interior.Find("Chair") : null;
        Transform? chairB = interior != null ? interior.Find("Chair (1)") : null;
        if (chairA == null || chairB == null)
        {
            Core.Log.Warning("[Chassis] cab chairs not found under rv/Main/Interior - the RV keeps vanilla seats.");
            return;
        }
        // Without a pivot, the driver's chair is the one nearer a fixed model-local dash point.
        Vector3 near = _pivot != null ? _pivot.position : model.TransformPoint(new Vector3(-4.74f, 1.92f, -0.84f));
        Bounds bA = ChairBounds(chairA);
        Bounds bB = ChairBounds(chairB);
        // On equal distance Chair is the driver's.
        bool aNearer = Vector3.Distance(bA.center, near) <= Vector3.Distance(bB.center, near);
        _driverChair = aNearer ? chairA : chairB;
        _passengerChair = aNearer ? chairB : chairA;
        // Seats are stored model-local, so they stay right when the RV moves before Attach.
        _driverSeat = model.InverseTransformPoint(Cushion(aNearer ? bA : bB));
        _passengerSeat = model.InverseTransformPoint(Cushion(aNearer ? bB : bA));
        _chairs = true;
        Core.Log.Msg("[Chassis] cab chairs: driver '" + (aNearer ? chairA : chairB).name
            + "' seat point at model-local " + _driverSeat.ToString("F2")
            + ", passenger at " + _passengerSeat.ToString("F2") + ".");
    }

    /// <summary>The cushion of a chair from its own box - centred on the box's x and z, 0.51 m above its lowest bottom.</summary>
    private static Vector3 Cushion(Bounds chair)
    {
        return new Vector3(chair.center.x, chair.min.y + SeatAboveBase, chair.center.z);
    }

    /// <summary>Registers the profile for the vehicle and assigns it.</summary>
    internal static void Attach(LandVehicle chassis, Transform model)
    {
        if (chassis == null || model == null)
        {
            Core.Log.Warning("[Chassis] attach: no chassis or no model - the RV keeps vanilla seats.");
            return;
        }
        try
        {
            if (!_chairs)
            {
                Core.Log.Warning("[Chassis] the cab chairs were not measured - the RV keeps vanilla seats.");
                return;
            }
            // The horn sits ahead of the steering pivot, or of a fixed dash point without one.
            Vector3 dash = _pivot != null ? _pivot.position : model.TransformPoint(new Vector3(-4.74f, 1.92f, -0.84f));
            Transform interior = chassis.transform;
            var profile = new ChassisProfile
            {
                Code = Code,
                Frame = Frame,
                Steering = _pivot != null ? new SteeringProfile
                {
                    Path = PivotName,
                    Axis = _column,
                    Ratio = 8f,
                    Max = 300f,
                } : null,
                Lamps = new LampProfile(),
                Horn = new HornProfile
                {
                    Position = interior.InverseTransformPoint(dash + interior.forward * 1.2f),
                    Volume = 0.9f,
                },
                AutoLights = true,
            };
            bool seenDriver = false;
            Il2CppReferenceArray<VehicleSeat>? seats = chassis.Seats;
            for (int i = 0; seats != null && i < seats.Length; i++)
            {
                if (seats[i] == null) continue;
                bool driver = seats[i].isDriverSeat;
                // Only one passenger seat is fitted; any further non-driver seat keeps vanilla
                // behaviour.
                if (!driver && seenDriver)
                {
                    Core.Log.Msg("[Chassis] chassis seat " + i + " has no chair in the cab - it stays a vanilla seat.");
                    continue;
                }
                if (!driver) seenDriver = true;
                // Both the driver's and the passenger's seat are shifted 0.02 m back from the
                // cushion centre.
                Vector3 seatClosest = model.TransformPoint(driver ? _driverSeat : _passengerSeat) + interior.forward * CushionForward;
                // Only the driver's seat gets the pivot, so only the driver's hands reach for the
                // wheel.
                SeatProfile fit = ChassisApi.FitSeat(chassis, i, seatClosest, model, driver ? _pivot : null, HipHeight);
                // Eyes rise 0.145 m and move 0.05 m along the seat's yaw.
                fit.Eyes += Vector3.up * EyeLift + Quaternion.Euler(0f, fit.Yaw, 0f) * Vector3.forward * EyeForward;
                if (fit.Feet != null)
                {
                    Vector3 side = interior.right * FootSide;
                    // Feet sit 0.44 m ahead and 0.20 m below the seat point, knees 0.53 m ahead
                    // and 0.34 m above, all 0.15 m to the chassis right.
                    fit.Feet.Position = model.InverseTransformPoint(
                        seatClosest + interior.forward * FootAhead - interior.up * FootBelow + side);
                    fit.Feet.Knee = model.InverseTransformPoint(
                        seatClosest + interior.forward * KneeAhead + interior.up * KneeAbove + side);
                }
                else
                {
                    Core.Log.Warning("[Chassis] seat " + i + " was fitted without feet - its legs follow the sit animation.");
                }
                if (!driver && fit.Hands != null)
                {
                    // The lift is turned into model space, the space the hand points are given in.
                    Vector3 lift = model.InverseTransformDirection(interior.up) * LapLift;
                    fit.Hands.GripStart += lift;
                    fit.Hands.Elbow += lift;
                }
                if (driver && _pivot != null)
                {
                    fit.Hands.RimRadius = RimRadius;
                    fit.Hands.RimOffset = 0f;
                    fit.Hands.GripAngle = GripAngle;
                    Core.Log.Msg("[Chassis] driver's hands close around the rim: radius " + RimRadius.ToString("F3")
                        + " m, grip angle " + GripAngle.ToString("F0") + " deg.");
                }
                profile.Seats.Add(fit);
            }
            // False means a profile from a JSON file already holds the code and is kept; the RV is
            // assigned the code either way.
            bool added = ChassisApi.Register(profile);
            ChassisApi.Assign(chassis, Code);
            Core.Log.Msg("[Chassis] RV profile " + (added ? "registered" : "overridden by a JSON file") + ": "
                + profile.Seats.Count + " seat(s), steering " + (profile.Steering != null ? "on" : "off") + ".");
        }
        catch (Exception e)
        {
            Core.Log.Error("[Chassis] registering the RV profile failed - the RV keeps vanilla seats: " + e);
        }
    }

    internal static void Detach(LandVehicle chassis)
    {
        if (chassis == null) return;
        try { ChassisApi.Unassign(chassis); }
        catch (Exception e) { Core.Log.Warning("[Chassis] unassigning the RV profile failed: " + e.Message); }
    }

    /// <summary>
    /// Stored home matrices, seats and column are left as they are; Prepare replaces them before
    /// they are read again.
    /// </summary>
    internal static void Reset()
    {
        _pivot = null;
        _model = null;
        _chairs = false;
        _passengerChair = null;
        _driverChair = null;
        _wheelRenderers.Clear();
    }

    /// <summary>World bounds of a chair over all its renderers.</summary>
    private static Bounds ChairBounds(Transform chair)
    {
        bool started = false;
        // With no renderer the box is a point at the chair's origin, so the cushion lands 0.51 m
        // above it.
        Bounds b = new Bounds(chair.position, Vector3.zero);
        foreach (Renderer r in chair.GetComponentsInChildren<Renderer>(true))
        {
            if (!started) { b = r.bounds; started = true; }
            else b.Encapsulate(r.bounds);
        }
        if (!started) Core.Log.Warning("[Chassis] chair '" + chair.name + "' has no renderer - its seat is fitted at its origin.");
        return b;
    }

    private static Transform? Find(Transform root, string name)
    {
        foreach (Transform c in root.GetComponentsInChildren<Transform>(true))
            if (c.name == name) return c;
        return null;
    }
}
