/*
 * Capture reads the RV model's tyre renderers and stores their bounds and poses relative to the
 * model's home pose. PlaceAxles then groups the tyres by side and end over the chassis' wheel
 * colliders and moves and resizes those colliders. KeepPull and KeepBalance then adjust the
 * gearing, torque and centre of mass to match. A coroutine calls Step once per frame to build a
 * chassis-space Motion for every tyre: movable tyres get their transforms set, while
 * static-batched ones only store Motion for Offset to hand out. All state is static and shared, so
 * one RV is handled at a time; Capture begins by calling Release, and Release or Reset ends it.
 */
using System.Collections;
using System.Collections.Generic;
using WelteNia;
using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne.Vehicles;

namespace RVRepairVan.Base;

/// <summary>
/// The repaired RV drives on the chassis' wheel colliders, drawn with the RV's own tyres.
/// <para>
/// Each chassis wheel is moved under the RV tyres over it and sized to them. While the local
/// player drives, the tyres follow the wheel's world pose; otherwise they roll by the distance
/// the chassis travelled and turn with the steering.
/// </para>
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class RvWheels
{
    /// <summary>
    /// Tyres found on the model and the axles placed under them; empty lists mean no capture is
    /// active, which also ends Loop and makes Offset return identity.
    /// </summary>
    private static readonly List<Tyre> _tyres = new();
    private static readonly List<Axle> _axles = new();

    /// <summary>
    /// The model's pose at home; captured positions are stored relative to it, and that frame is
    /// treated as the chassis' own space.
    /// </summary>
    private static Vector3 _homePos;
    private static Quaternion _homeRot = Quaternion.identity;
    /// <summary>
    /// Set by Capture even when no tyres are found; Step does nothing while it is null.
    /// </summary>
    private static LandVehicle? _chassis;
    /// <summary>
    /// Coroutine token from MelonCoroutines.Start, kept so Release and Reset can stop it.
    /// </summary>
    private static object? _loop;
    /// <summary>
    /// Chassis position at the previous Step; while _hasLast is false the next Step measures no
    /// travel.
    /// </summary>
    private static Vector3 _last;
    private static bool _hasLast;

    /// <summary>Torque factor at a standstill, fading to 1 between the two speeds below (km/h).</summary>
    private const float LowGear = 1.6f;
    private const float LowGearUntil = 10f;
    private const float LowGearFadeTo = 30f;

    /// <summary>
    /// One tyre renderer; every position and rotation in it except LocalPos and LocalRot is in the
    /// home frame, that is chassis space.
    /// </summary>
    private sealed class Tyre
    {
        public Renderer? Renderer;
        /// <summary>
        /// Static-batched renderers cannot be moved through their transform, so they are never
        /// moved here and their Motion is only read through Offset.
        /// </summary>
        public bool Static;
        public Vector3 Centre;
        /// <summary>
        /// Half the bounds' height, taken as the tyre radius.
        /// </summary>
        public float Radius;
        public Vector3 RestPos;
        public Quaternion RestRot;
        public Vector3 LocalPos;
        public Quaternion LocalRot;
        public Axle? Axle;
        /// <summary>
        /// Maps the tyre from its rest pose to its pose this frame, in chassis space; identity
        /// until the first Step.
        /// </summary>
        public Matrix4x4 Motion = Matrix4x4.identity;
    }

    /// <summary>One wheel of the chassis and the spot its RV tyres share.</summary>
    private sealed class Axle
    {
        public WheelCollider? Wheel;
        public Vector3 Rest;   // the RV tyres stand here, in chassis space
        public Vector3 Centre; // the wheel collider's centre when it was placed
        /// <summary>
        /// Largest radius of the tyres over this wheel, in chassis units; Step divides the distance
        /// travelled by it to get the roll.
        /// </summary>
        public float Radius;
        public float Roll;     // degrees of spin about its own axle
    }

    /// <summary>The mean position of the front and of the rear wheels along the chassis.</summary>
    private sealed class AxleSpan
    {
        private float _front;
        private float _rear;
        private int _fronts;
        private int _rears;

        internal void Add(bool front, float z)
        {
            if (front)
            {
                _front += z;
                _fronts++;
                return;
            }

            _rear += z;
            _rears++;
        }

        /// <summary>
        /// Front and Rear divide by their counts, so they are only read when this is true.
        /// </summary>
        internal bool Complete => _fronts > 0 && _rears > 0;

        internal float Front => _front / _fronts;

        internal float Rear => _rear / _rears;
    }

    /// <summary>Takes the RV model's tyres and puts the chassis' wheels under them.</summary>
    internal static void Capture(Transform model, LandVehicle chassis, Vector3 homePos, Quaternion homeRot)
    {
        // Puts back the tyres of any earlier capture before the new state replaces them.
        Release();
        _chassis = chassis;
        _homePos = homePos;
        _homeRot = homeRot;
        // The first Step after a capture then rolls nothing, so the chassis' jump to a new spot
        // does not spin the tyres.
        _hasLast = false;

        // A world point p is stored as toHome * (p - homePos), its position relative to the
        // model's home pose.
        Quaternion toHome = Quaternion.Inverse(homeRot);
        Transform? root = model.Find("rv");
        if (root is null)
        {
            root = model;
        }

        int redrawn = 0;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(false))
        {
            string name = renderer.name;
            // Takes renderers whose name begins with Wheel in any letter case, but not
            // WheelBracket.
            if (!name.StartsWith("Wheel", System.StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("WheelBracket", System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Bounds bounds = renderer.bounds;
            // A renderer under 0.1 m tall would give a near-zero radius, and Step divides by the
            // radius.
            if (bounds.extents.y < 0.05f)
            {
                Core.Log.Warning("[Wheels] '" + name + "' has no size - it does not turn.");
                continue;
            }

            Transform transform = renderer.transform;
            var tyre = new Tyre
            {
                Renderer = renderer,
                Static = renderer.isPartOfStaticBatch,
                Centre = toHome * (bounds.center - homePos),
                Radius = bounds.extents.y,
                RestPos = toHome * (transform.position - homePos),
                RestRot = toHome * transform.rotation,
                LocalPos = transform.localPosition,
                LocalRot = transform.localRotation
            };
            if (tyre.Static)
            {
                redrawn++;
            }

            _tyres.Add(tyre);
        }

        // Without tyres no axle is placed and no loop starts, though _chassis stays set.
        if (_tyres.Count == 0)
        {
            Core.Log.Warning("[Wheels] no RV tyres found - the chassis keeps its own wheels.");
            return;
        }

        int wheels = PlaceAxles(chassis);
        _loop = MelonCoroutines.Start(Loop());
        Core.Log.Msg("[Wheels] " + _tyres.Count + " RV tyre(s) on " + wheels + " chassis wheel(s) (" + redrawn
                     + " redrawn, radius " + _tyres[0].Radius.ToString("0.00") + " m).");
    }

    /// <summary>Moves and sizes each chassis wheel to the RV tyres over it; returns how many were placed.</summary>
    private static int PlaceAxles(LandVehicle chassis)
    {
        Transform body = chassis.transform;
        var wheels = new List<WheelCollider>();
        foreach (WheelCollider wheel in chassis.GetComponentsInChildren<WheelCollider>(true))
        {
            wheels.Add(wheel);
        }

        if (wheels.Count == 0)
        {
            Core.Log.Warning("[Wheels] the chassis has no wheel colliders.");
            return 0;
        }

        // The mean z of the wheels and of the tyres splits each set into front and rear; e.g.
        // wheels at z 1.5, 1.5, -1.5 and -1.5 give 0, and any z above it counts as front.
        float wheelMiddle = 0f;
        foreach (WheelCollider wheel in wheels)
        {
            wheelMiddle += body.InverseTransformPoint(wheel.transform.position).z;
        }

        wheelMiddle /= wheels.Count;

        float tyreMiddle = 0f;
        foreach (Tyre tyre in _tyres)
        {
            tyreMiddle += tyre.Centre.z;
        }

        tyreMiddle /= _tyres.Count;

        int placed = 0;
        float growth = 0f;
        var before = new AxleSpan();
        var after = new AxleSpan();
        foreach (WheelCollider wheel in wheels)
        {
            Vector3 local = body.InverseTransformPoint(wheel.transform.position);
            // Each wheel claims the tyres on its side (sign of x) and at its end; with more than
            // one wheel in a quadrant, a tyre keeps the last wheel that claimed it.
            bool left = local.x < 0f;
            bool front = local.z > wheelMiddle;
            before.Add(front, local.z);

            Vector3 sum = Vector3.zero;
            float radius = 0f;
            var over = new List<Tyre>();
            foreach (Tyre tyre in _tyres)
            {
                if ((tyre.Centre.x < 0f) == left && (tyre.Centre.z > tyreMiddle) == front)
                {
                    sum += tyre.Centre;
                    radius = Mathf.Max(radius, tyre.Radius);
                    over.Add(tyre);
                }
            }

            if (over.Count == 0)
            {
                Core.Log.Warning("[Wheels] no RV tyre over the chassis wheel '" + wheel.name + "' - it stays where it is.");
                continue;
            }

            // The wheel goes under the mean centre of its tyres and is sized to the largest of
            // them.
            Vector3 centre = sum / over.Count;
            float scale = Scale(wheel, body);
            // sag is the spring's resting compression in chassis units, and ground is where the
            // old wheel meets the road; e.g. a centre at y 0.5, sag 0.1 and old radius 0.35 give
            // 0.05.
            float sag = wheel.suspensionDistance * wheel.suspensionSpring.targetPosition * scale;
            float ground = body.InverseTransformPoint(wheel.transform.TransformPoint(wheel.center)).y - sag - wheel.radius * scale;
            // The new tyre rests on that same ground, e.g. radius 0.5 puts rest at y 0.55.
            var rest = new Vector3(centre.x, ground + radius, centre.z);
            Vector3 offset = body.InverseTransformVector(wheel.transform.TransformVector(wheel.center));
            // The collider's centre lands sag above rest, at 0.65 in the example, so the spring's
            // sag brings it down to rest.
            wheel.transform.position = body.TransformPoint(rest - offset + Vector3.up * sag);
            after.Add(front, body.InverseTransformPoint(wheel.transform.position).z);

            float oldRadius = wheel.radius;
            // The radius is set in the wheel's own space, hence the division by scale; growth sums
            // new over old radius, e.g. 0.5 over 0.35 adds 1.43.
            wheel.radius = radius / scale;
            if (oldRadius > 0.001f)
            {
                growth += wheel.radius / oldRadius;
            }

            var axle = new Axle { Wheel = wheel, Rest = rest, Centre = wheel.center, Radius = radius };
            _axles.Add(axle);
            foreach (Tyre tyre in over)
            {
                tyre.Axle = axle;
            }

            placed++;
        }

        // The mean growth of the placed wheels drives KeepPull; with no wheel placed it is 1,
        // which changes nothing.
        KeepPull(chassis, placed > 0 ? growth / placed : 1f);
        KeepBalance(chassis, before, after);
        return placed;
    }

    /// <summary>Keeps the centre of mass at the same share of the way between the axles after they moved.</summary>
    private static void KeepBalance(LandVehicle chassis, AxleSpan before, AxleSpan after)
    {
        Rigidbody rb = chassis.Rb;
        if (rb == null)
        {
            Core.Log.Error("[Wheels] the chassis has no rigidbody - its weight stays over the rear axle and the front tyres may spin.");
            return;
        }

        // Needs a front and a rear wheel both before and after, and an axle span of at least 0.1,
        // since the share divides by that span.
        if (!before.Complete || !after.Complete || before.Front - before.Rear < 0.1f)
        {
            Core.Log.Warning("[Wheels] no front and rear axle to measure - the centre of mass stays where the chassis has it.");
            return;
        }

        Transform body = chassis.transform;
        Transform marker = chassis.centerOfMass;
        // Reads the centre of mass from the chassis' marker transform when it has one, else from
        // the rigidbody, in chassis space.
        Vector3 was = marker != null ? body.InverseTransformPoint(marker.position) : rb.centerOfMass;
        // share is the centre's fraction of the way from the rear to the front axle; e.g. axles at
        // -1.5/1.5 and z 0 give 0.5, and with the axles moved to -2/2.5 the new z is 0.25, while x
        // and y stay.
        float share = (was.z - before.Rear) / (before.Front - before.Rear);
        var now = new Vector3(was.x, was.y, after.Rear + share * (after.Front - after.Rear));
        if (marker != null)
        {
            // The marker is moved as well, so it and the rigidbody hold the same centre.
            marker.position = body.TransformPoint(now);
        }

        rb.centerOfMass = now;
        Core.Log.Msg("[Wheels] centre of mass " + was.ToString("F2") + " -> " + now.ToString("F2") + ", "
                     + (share * 100f).ToString("0") + "% of the way from the rear axle as on the chassis (axles "
                     + before.Rear.ToString("0.00") + "/" + before.Front.ToString("0.00") + " -> "
                     + after.Rear.ToString("0.00") + "/" + after.Front.ToString("0.00") + ")"
                     + (marker == null ? ", the chassis has no marker" : "") + ".");
    }

    /// <summary>Raises the gearing by how much the tyres grew and adds a low gear to the torque curve.</summary>
    private static void KeepPull(LandVehicle chassis, float grown)
    {
        // Growth of 0.1% or less leaves the gearing and torque unchanged.
        if (grown <= 1.001f)
        {
            Core.Log.Msg("[Wheels] tyres no larger than the chassis' wheels; gearing " + chassis.diffGearing.ToString("0.00") + " and torque stay.");
            return;
        }

        float gearing = chassis.diffGearing;
        // Gearing scales by the same factor the tyres grew, e.g. 1.43 turns 3.00 into 4.29.
        chassis.diffGearing = gearing * grown;
        Core.Log.Msg("[Wheels] tyres " + grown.ToString("0.00") + "x the chassis' own; gearing " + gearing.ToString("0.00")
                     + " -> " + chassis.diffGearing.ToString("0.00") + " keeps the veeper's pull.");

        AnimationCurve torque = chassis.motorTorque;
        if (torque is null)
        {
            Core.Log.Error("[Wheels] the chassis has no torque curve - the RV gets no low gear and may stall on steep ramps.");
            return;
        }

        // The new curve samples the old one at seven speeds only, each value times a factor of 1.6
        // up to 10 km/h, falling linearly to 1 at 30 km/h and staying 1 after, e.g. 1.3 at 20
        // km/h; the old curve's shape between those keys is not kept.
        var lowGear = new AnimationCurve();
        foreach (float speed in new[] { 0f, LowGearUntil, 20f, LowGearFadeTo, 50f, 100f, 200f })
        {
            float factor = Mathf.Lerp(LowGear, 1f, Mathf.InverseLerp(LowGearUntil, LowGearFadeTo, speed));
            lowGear.AddKey(speed, torque.Evaluate(speed) * factor);
        }

        chassis.motorTorque = lowGear;
        Core.Log.Msg("[Wheels] low gear: " + torque.Evaluate(0f).ToString("0") + " -> " + lowGear.Evaluate(0f).ToString("0")
                     + " Nm at a standstill, " + lowGear.Evaluate(LowGearFadeTo).ToString("0") + " Nm from "
                     + LowGearFadeTo.ToString("0") + " km/h.");
    }

    /// <summary>How large one unit of the wheel's space is in chassis space.</summary>
    internal static float Scale(WheelCollider w, Transform chassis)
    {
        // Takes the wheel's up vector to world space and back into chassis space, so a wheel frame
        // scaled 2 against the chassis gives 2; a near-zero result falls back to 1 so callers can
        // divide by it.
        float scale = chassis.InverseTransformVector(w.transform.TransformVector(Vector3.up)).magnitude;
        return scale > 0.001f ? scale : 1f;
    }

    /// <summary>Stops the loop and puts the tyres back where they stood on the model.</summary>
    internal static void Release()
    {
        if (_loop != null)
        {
            MelonCoroutines.Stop(_loop);
            _loop = null;
        }

        foreach (Tyre tyre in _tyres)
        {
            // Static tyres were never moved and destroyed renderers compare equal to null, so both
            // are skipped; a failure on one tyre is logged and the rest are still put back.
            if (tyre.Static || tyre.Renderer == null)
            {
                continue;
            }

            try
            {
                tyre.Renderer.transform.localPosition = tyre.LocalPos;
                tyre.Renderer.transform.localRotation = tyre.LocalRot;
            }
            catch (System.Exception e)
            {
                Core.Log.Warning("[Wheels] setting a tyre back failed: " + e.Message);
            }
        }

        // With the lists empty, Offset returns identity for every renderer.
        _tyres.Clear();
        _axles.Clear();
        _chassis = null;
    }

    /// <summary>Forgets everything without touching the tyres.</summary>
    internal static void Reset()
    {
        if (_loop != null)
        {
            MelonCoroutines.Stop(_loop);
            _loop = null;
        }

        // Unlike Release, this leaves the tyre transforms wherever Step last put them.
        _tyres.Clear();
        _axles.Clear();
        _chassis = null;
    }

    /// <summary>
    /// The redraw's matrix for a static tyre: its Motion, taken from the chassis' space into the
    /// world at home; identity for every other renderer.
    /// </summary>
    internal static Matrix4x4 Offset(Renderer r)
    {
        foreach (Tyre tyre in _tyres)
        {
            // Compares the two renderers' Pointer values, not the references, in a linear search
            // over the tyres on each call.
            if (tyre.Static && tyre.Renderer != null && r != null && tyre.Renderer.Pointer == r.Pointer)
            {
                // Motion is in the home frame, so conjugating it with the home pose gives the same
                // movement in world space, where static-batched vertices lie.
                Matrix4x4 home = Matrix4x4.TRS(_homePos, _homeRot, Vector3.one);
                return home * tyre.Motion * home.inverse;
            }
        }

        return Matrix4x4.identity;
    }

    private static IEnumerator Loop()
    {
        // Only the first failure is logged; later ones are counted silently and the loop keeps
        // running each frame.
        int failures = 0;
        // The loop ends by itself once the tyre list is empty and then clears _loop.
        while (_tyres.Count > 0)
        {
            try
            {
                Step(Time.deltaTime);
            }
            catch (System.Exception e)
            {
                if (failures++ == 0)
                {
                    Core.Log.Error("[Wheels] moving the tyres failed: " + e);
                }
            }

            yield return null;
        }

        _loop = null;
    }

    private static void Step(float dt)
    {
        // Nothing moves without a chassis or on a frame with no time, such as while paused.
        if (_chassis == null || dt <= 0f)
        {
            return;
        }

        Transform body = _chassis.transform;
        Vector3 position = body.position;
        float travelled = 0f;
        if (_hasLast)
        {
            Vector3 moved = position - _last;
            // travelled is the signed distance along the chassis' forward axis, negative when
            // reversing; a jump of 10 m or more in one frame counts as none, so a teleport does
            // not spin the tyres.
            if (moved.sqrMagnitude < 100f)
            {
                travelled = Vector3.Dot(moved, body.forward);
            }
        }

        _last = position;
        _hasLast = true;

        bool driving = _chassis.LocalPlayerIsDriver;
        Quaternion toLocal = Quaternion.Inverse(body.rotation);
        foreach (Axle axle in _axles)
        {
            if (axle.Wheel == null)
            {
                continue;
            }

            Matrix4x4 motion;
            // While the local player drives and the wheel is enabled, the collider's own pose is
            // copied, with its suspension, spin and steering.
            if (driving && axle.Wheel.enabled)
            {
                axle.Wheel.GetWorldPose(out Vector3 wheelPos, out Quaternion wheelRot);
                Vector3 shift = body.InverseTransformPoint(wheelPos) - axle.Rest;
                // The matrix turns about Rest by the wheel's rotation relative to the chassis,
                // then shifts by how far the wheel's pose stands from Rest.
                motion = Matrix4x4.Translate(axle.Rest + shift) * Matrix4x4.Rotate(toLocal * wheelRot) * Matrix4x4.Translate(-axle.Rest);
            }
            else
            {
                // Otherwise the roll grows by distance over radius in degrees, kept within 0 to
                // 360; e.g. 0.5 m at radius 0.5 adds about 57.3, and steering turns about the up
                // axis after the roll about x.
                axle.Roll = Mathf.Repeat(axle.Roll + travelled / axle.Radius * Mathf.Rad2Deg, 360f);
                Quaternion turn = Quaternion.AngleAxis(axle.Wheel.steerAngle, Vector3.up) * Quaternion.AngleAxis(axle.Roll, Vector3.right);
                // Any change of the collider's center since placement moves the tyres the same
                // way; it is zero while the center is unchanged.
                Vector3 travel = body.InverseTransformVector(axle.Wheel.transform.TransformVector(axle.Wheel.center - axle.Centre));
                motion = Matrix4x4.Translate(axle.Rest + travel) * Matrix4x4.Rotate(turn) * Matrix4x4.Translate(-axle.Rest);
            }

            foreach (Tyre tyre in _tyres)
            {
                if (tyre.Axle != axle)
                {
                    continue;
                }

                Vector3 offset = tyre.Centre - axle.Rest;
                // Wrapping the axle's motion in the offset to the tyre's centre makes each tyre
                // turn about its own centre while taking the axle's shift, so tyres on one wheel
                // do not swing around a shared point.
                tyre.Motion = Matrix4x4.Translate(offset) * motion * Matrix4x4.Translate(-offset);
                // Static tyres keep only Motion, which Offset reads.
                if (tyre.Static || tyre.Renderer == null)
                {
                    continue;
                }

                // Applies Motion to the home-frame rest pose, then places the result in the world
                // through the chassis' current transform.
                Vector3 tyrePos = tyre.Motion.MultiplyPoint3x4(tyre.RestPos);
                Quaternion tyreRot = tyre.Motion.rotation * tyre.RestRot;
                tyre.Renderer.transform.SetPositionAndRotation(body.TransformPoint(tyrePos), body.rotation * tyreRot);
            }
        }
    }
}
