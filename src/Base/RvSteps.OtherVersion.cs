using System;
using System.Collections;
using System.Collections.Generic;
using WelteNia;
using MelonLoader;
using UnityEngine;

namespace RVRepairVan.Base;

/// <summary>
/// The step at the van's door (<c>rv/Main/Steps</c>): while driving it folds to 20 % of its height, keeping
/// its top in place, and slides under the body by its own width plus a small clearance; both movements
/// ease in and out. It comes back out when the van stops.
/// </summary>
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/RVRepairVan, not decompiled code.")]
internal static class RvSteps
{
    private const string StepsPath = "rv/Main/Steps";
    private const float Duration = 0.6f; // the step's whole trip, one way
    private const float Clearance = 0.05f; // extra slide past the step's own width
    private const float Folded = 0.2f;   // the step's height while driving: 20 %

    private static Vector3 _slideWorldHome; // slide from home under the body, world delta
    private static float _topWorldHome;     // world height of the step's top at home
    private static float _t;                // folded amount: 0 = stopped, 1 = driving
    private static bool _in;
    private static object _loop;

    // the step's renderers that are part of a static batch: scaling their transform does nothing, so
    // they're redrawn at the folded transform instead (see Offset)
    private static readonly List<Renderer> _static = new();

    // the step's transform: folded by scaling and sliding it
    private sealed class Part
    {
        public Transform Transform;
        public Vector3 LocalPos;
        public Vector3 LocalScale;
        public int UpAxis = -1; // model-local axis along world up; -1 = tilted, no fold
        public Vector3 SlideLocal;   // fold slide, in the parent's local space
        public Vector3 KeepTopLocal; // top keep-fixed, in the parent's local space
    }

    private static readonly List<Part> _moving = new();

    // Find the step on a newly built model and measure its fold and slide from its home pose.
    internal static void Capture(Transform model, Quaternion homeRot)
    {
        // A new capture first returns the old step to its home pose and stops its animation, so
        // the new pose is not measured while the step is folded.
        Release();

        var steps = model.Find(StepsPath);
        if (steps == null)
        {
            Core.Log.Warning("[Steps] '" + StepsPath + "' not found - the step stays out while driving.");
            return;
        }

        var inv = Quaternion.Inverse(homeRot);
        var any = false;
        var homeBounds = new Bounds();
        // Only active renderers are counted, so the bounds show what is visible at home.
        foreach (var r in steps.GetComponentsInChildren<Renderer>(false))
        {
            if (!any) { homeBounds = r.bounds; any = true; }
            else homeBounds.Encapsulate(r.bounds);
            if (r.isPartOfStaticBatch) _static.Add(r);
        }
        if (!any)
        {
            Core.Log.Warning("[Steps] the step has no renderers - nothing to fold.");
            return;
        }

        // away from the side the step sits on, by its own width plus the clearance
        var stepCenter = inv * (homeBounds.center - model.position);
        var bodyCenter = inv * (BodyCentre(model) - model.position);
        // +1 or -1 in home-local x: the step slides towards the body's centre, which is away from
        // its own side. If both centres are equal, Sign gives +1.
        var outward = Mathf.Sign(stepCenter.x - bodyCenter.x);
        var width = Mathf.Abs((inv * homeBounds.size).x);
        _slideWorldHome = homeRot * new Vector3(-outward * (width + Clearance), 0f, 0f);
        // This is valid only because home is level; it is the pivot that Offset keeps fixed.
        _topWorldHome = homeBounds.max.y; // home is level: the step's top surface

        var part = new Part
        {
            Transform = steps,
            LocalPos = steps.localPosition,
            LocalScale = steps.localScale,
            UpAxis = UpAxis(steps),
            SlideLocal = steps.parent.InverseTransformVector(_slideWorldHome),
            KeepTopLocal = steps.parent.InverseTransformVector(Vector3.up * (homeBounds.max.y - steps.position.y) * 0.8f),
        };
        if (part.UpAxis < 0) Core.Log.Warning("[Steps] the step is tilted at home - it slides in without folding.");
        _moving.Add(part);
        _t = 0f;
        _in = false;

        Core.Log.Msg("[Steps] step found (" + _static.Count + " redrawn, " + _moving.Count + " moved), folds to " +
            (homeBounds.size.y * Folded).ToString("0.00") + " m and slides " +
            (width + Clearance).ToString("0.00") + " m in while driving.");
    }

    // the body's own centre - the side the steps slide out on; the model origin if the renderer is gone
    private static Vector3 BodyCentre(Transform model)
    {
        var body = model.Find("rv/Main");
        var r = body != null ? body.GetComponent<Renderer>() : null;
        if (r != null) return r.bounds.center;
        Core.Log.Warning("[Steps] no renderer on 'rv/Main' - the step slides towards the model's origin.");
        return model.position;
    }

    // the model-local axis aligned with world up, or -1 if the step is tilted
    private static int UpAxis(Transform t)
    {
        var v = t.InverseTransformDirection(Vector3.up);
        var ax = Mathf.Abs(v.x);
        var ay = Mathf.Abs(v.y);
        var az = Mathf.Abs(v.z);
        // A tolerance of 0.95 allows about 18 degrees of tilt. Past that no axis matches and the
        // step only slides.
        if (ax >= 0.95f) return 0;
        if (ay >= 0.95f) return 1;
        if (az >= 0.95f) return 2;
        return -1;
    }

    internal static void SetIn(bool slideIn)
    {
        if (_static.Count == 0 && _moving.Count == 0) return;
        if (_in == slideIn) return;
        _in = slideIn;
        // Changing direction during a trip reuses the running loop, which moves _t back from where
        // it is.
        if (_loop == null) _loop = MelonCoroutines.Start(Animate());
    }

    // the static-batch redraw's matrix for a renderer: the folded transform for the step's own, identity
    // for any other renderer
    internal static Matrix4x4 Offset(Renderer r)
    {
        if (_t <= 0f || r == null) return Matrix4x4.identity;
        foreach (var s in _static)
        {
            // Renderers are compared by Il2Cpp pointer, because the wrapper objects can differ for
            // the same native renderer.
            if (s == null || s.Pointer != r.Pointer) continue;
            var e = Ease(_t);
            var topPivot = new Vector3(0f, _topWorldHome, 0f);
            // Read right to left: move the top to the origin, scale height down to 20 %, move it
            // back so the top stays, then slide.
            return Matrix4x4.Translate(_slideWorldHome * e)
                * Matrix4x4.Translate(topPivot)
                * Matrix4x4.Scale(new Vector3(1f, Mathf.Lerp(1f, Folded, e), 1f))
                * Matrix4x4.Translate(-topPivot);
        }
        return Matrix4x4.identity;
    }

    private static IEnumerator Animate()
    {
        var failures = 0;
        // Approximately ends the loop at either end. MoveTowards reaches 0 or 1 exactly, so the
        // step does not overshoot.
        while (!Mathf.Approximately(_t, _in ? 1f : 0f))
        {
            // Each frame moves 1/Duration of the trip, so a full fold takes 0.6 s whatever the
            // frame rate.
            _t = Mathf.MoveTowards(_t, _in ? 1f : 0f, Time.deltaTime / Duration);
            try { ApplyMoving(); }
            catch (Exception ex) { if (failures++ == 0) Core.Log.Error("[Steps] moving the step failed: " + ex); }
            yield return null;
        }
        _loop = null;
    }

    private static void ApplyMoving()
    {
        var e = Ease(_t);
        foreach (var p in _moving)
        {
            if (p.Transform == null) continue;
            if (p.UpAxis < 0)
            {
                p.Transform.localPosition = p.LocalPos + p.SlideLocal * e;
                continue;
            }
            var s = p.LocalScale;
            s[p.UpAxis] *= Mathf.Lerp(1f, Folded, e);
            p.Transform.localScale = s;
            p.Transform.localPosition = p.LocalPos + p.SlideLocal * e + p.KeepTopLocal * e;
        }
    }

    /// <summary>
    /// Smoothstep: 0 at 0, 1 at 1 and zero slope at both ends, so 0.5 maps to 0.5.
    /// </summary>
    private static float Ease(float t) => t * t * (3f - 2f * t);

    // back to the home place and size before a new capture; the batched parts never left their transform
    internal static void Release()
    {
        if (_loop != null) { MelonCoroutines.Stop(_loop); _loop = null; }
        foreach (var p in _moving)
        {
            if (p.Transform == null) continue;
            try
            {
                p.Transform.localPosition = p.LocalPos;
                p.Transform.localScale = p.LocalScale;
            }
            catch (Exception ex) { Core.Log.Warning("[Steps] setting the step back failed: " + ex.Message); }
        }
        _static.Clear();
        _moving.Clear();
        _t = 0f;
        _in = false;
    }

    // drop everything without touching the transforms
    internal static void Reset()
    {
        if (_loop != null) { MelonCoroutines.Stop(_loop); _loop = null; }
        _static.Clear();
        _moving.Clear();
        _t = 0f;
        _in = false;
    }
}
