/*
 * Folds and slides the van's doorstep in while driving and back out when stopped. Capture, given
 * the model and its rest rotation, finds the step, sizes it from its renderers' world bounds, and
 * records two things: the static-batched renderers, which are redrawn through Offset, and the step
 * transform itself, whose captured pose the animation works from. SetIn flips the target and
 * starts a single coroutine that moves the shared progress _t toward 0 or 1. ApplyMoving rescales
 * and shifts the transform each frame, while Offset reads the same _t at draw time. Release undoes
 * the transform changes and forgets the step; Reset only forgets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace RVRepairVan.Base
{
    // The RV's doorstep slides in while the van drives and comes back out afterwards.
    //
    // Renderers under the step that are part of a static batch cannot be moved on the scene. They are kept in a
    // list and drawn at a matrix from Offset(): the slide times a fold about the step's top plane.
    // The step's own transform is moved directly: it is scaled along its up axis and slid, with the top edge kept
    // in place. A tilted step only slides.
    internal static class RvSteps
    {
        private const string StepsPath = "rv/Main/Steps";
        /// <summary>
        /// A full trip from out to in takes 0.6 s, because Animate advances _t by
        /// deltaTime/Duration each frame.
        /// </summary>
        private const float Duration = 0.6f; // s, both ways
        private const float Clearance = 0.05f; // m the slide goes past the step's own depth
        /// <summary>
        /// This is the scale factor along up at full fold: a 0.5 m tall step ends up 0.1 m tall.
        /// </summary>
        private const float Folded = 0.2f; // the thickness it keeps once it is in

        // the redrawn set (static-batched renderers - matrix from Offset) and the moving set (moved on the scene)
        private static readonly List<Renderer> _static = new List<Renderer>();
        private static readonly List<Part> _moving = new List<Part>();

        // the slide at the model's rest, in world space
        private static Vector3 _slideWorldHome;
        private static float _topWorldHome; // the step's top plane at rest, in world up (y) metres

        /// <summary>
        /// This progress is shared by ApplyMoving and Offset, and both ease it with smoothstep
        /// before using it.
        /// </summary>
        private static float _t; // 0 out .. 1 in
        /// <summary>
        /// This is the target direction. Animate re-reads it every frame, so flipping it mid-slide
        /// reverses the step from wherever _t is.
        /// </summary>
        private static bool _in;
        /// <summary>
        /// Handle of the running Animate coroutine, null when idle; SetIn uses it to keep at most
        /// one loop alive.
        /// </summary>
        private static object _loop;

        internal static void Capture(Transform model, Quaternion homeRot)
        {
            // Any earlier capture is restored and cleared first, so calling Capture twice does not
            // stack parts or renderers.
            Release();
            var root = model.Find(StepsPath);
            if (root == null)
            {
                Core.Log.Warning($"[Steps] '{StepsPath}' not found - the step stays out while driving.");
                return;
            }

            // The inverse rest rotation turns world offsets into the model's own axes, so the side
            // test and depth below hold whichever way the van faces.
            var homeInv = Quaternion.Inverse(homeRot);
            var box = default(Bounds);
            var any = false;

            // every renderer sizes the step; the static-batched ones are redrawn at the Offset matrix
            foreach (var r in root.GetComponentsInChildren<Renderer>(false))
            {
                // The bounds are the union of all active renderers' world bounds; the false
                // argument leaves inactive children out.
                if (!any) { box = r.bounds; any = true; }
                else box.Encapsulate(r.bounds);
                // A static-batched renderer's vertices sit in a combined mesh, so moving its
                // transform would not move it; such renderers go to the redrawn set instead.
                if (r.isPartOfStaticBatch) _static.Add(r);
            }

            if (!any)
            {
                Core.Log.Warning("[Steps] the step has no renderers - nothing to fold.");
                return;
            }

            // the model's local space, straight off its world bounds
            var center = homeInv * (box.center - model.position);
            var body = homeInv * (BodyCentre(model) - model.position);
            // Mathf.Sign gives +1 for zero, so a step centred exactly on the body is treated as
            // being on the +x side.
            var outward = Mathf.Sign(center.x - body.x); // the side of the body the step sits on (+1 or -1)
            // The world box size is rotated into model axes and its absolute x taken. For example,
            // a step 0.3 m deep gives a slide of 0.35 m once Clearance is added.
            var depth = Mathf.Abs((homeInv * box.size).x); // its depth away from the shell, at home
            // The slide points from the step toward the body (-outward) and is kept in world space
            // as it was at rest.
            _slideWorldHome = homeRot * new Vector3(-outward * (depth + Clearance), 0, 0);
            _topWorldHome = box.max.y;

            // moving - fold + slide
            {
                // SlideLocal turns the world slide into the parent's space, so adding it to
                // localPosition moves along the captured world direction. KeepTopLocal is a
                // world-up offset in the same space, and ApplyMoving scales it by the eased
                // progress.
                var p = new Part
                {
                    Transform = root,
                    LocalPos = root.localPosition, LocalScale = root.localScale, UpAxis = UpAxis(root),
                    SlideLocal = root.parent.InverseTransformVector(_slideWorldHome),
                    // shifts the step up as it folds, so its top edge stays where it was
                    KeepTopLocal = root.parent.InverseTransformVector(Vector3.up * (box.max.y - root.position.y) * 0.8f)
                };
                if (p.UpAxis < 0)
                    Core.Log.Warning("[Steps] the step is tilted at home - it slides in without folding.");
                _moving.Add(p);
            }

            // Starts homed
            _t = 0f;
            _in = false;
            Core.Log.Msg($"[Steps] step found ({_static.Count} redrawn, {_moving.Count} moved), folds to {(box.size.y * Folded):0.00} m and slides {(depth + Clearance):0.00} m in while driving.");
        }

        // the shell's centre - what the slide is measured against (no renderer: the model's origin)
        private static Vector3 BodyCentre(Transform model)
        {
            var body = model.Find("rv/Main");
            var r = body != null ? body.GetComponent<Renderer>() : null;
            if (r != null) return r.bounds.center;
            Core.Log.Warning("[Steps] no renderer on 'rv/Main' - the step slides towards the model's origin.");
            return model.position;
        }

        // the local axis that points along world up (0..2), or -1 when it is tilted (no single axis >= 95%)
        private static int UpAxis(Transform t)
        {
            // This is world up in the step's own axes, where a component near ±1 marks the
            // vertical axis. A 10° roll gives about 0.985 on y, so the result is axis 1; at 20° it
            // is about 0.94, and with no other axis reaching 0.95 the result is -1.
            var up = t.InverseTransformDirection(Vector3.up);
            var x = Mathf.Abs(up.x);
            var y = Mathf.Abs(up.y);
            var z = Mathf.Abs(up.z);
            if (x >= 0.95f) return 0;
            if (y >= 0.95f) return 1;
            if (z >= 0.95f) return 2;
            return -1;
        }

        internal static void SetIn(bool slideIn)
        {
            // When nothing was captured, SetIn does nothing.
            if (_static.Count == 0 && _moving.Count == 0) return;
            // A repeated call with the same target returns here and leaves a running loop alone.
            if (_in == slideIn) return;
            _in = slideIn;
            // A new loop starts only when none is running; a running loop picks up the new _in on
            // its next frame.
            if (_loop == null) _loop = MelonCoroutines.Start(Animate());
        }

        // the matrix a redrawn renderer is drawn at: identity when the step is out or the renderer is not one of them
        internal static Matrix4x4 Offset(Renderer r)
        {
            // At _t 0 the step is at rest, so every renderer is drawn unchanged without searching
            // the list.
            if (_t <= 0f || r == null) return Matrix4x4.identity;
            foreach (var s in _static)
            {
                // Renderers are matched by their native pointer rather than by wrapper object
                // identity.
                if (s != null && s.Pointer == r.Pointer)
                {
                    var k = Ease(_t);
                    // the pivot: the step's top plane at rest
                    var pivot = new Vector3(0f, _topWorldHome, 0f);
                    // Read the product right to left: move the top plane to y 0, scale y, move it
                    // back, then slide. At k 0.5 the scale is 0.6, so a point 1 m under the top
                    // ends 0.6 m under it, and the step has slid half way.
                    return Matrix4x4.Translate(_slideWorldHome * k) * Matrix4x4.Translate(pivot)
                         * Matrix4x4.Scale(new Vector3(1f, Mathf.Lerp(1f, Folded, k), 1f))
                         * Matrix4x4.Translate(-pivot);
                }
            }
            return Matrix4x4.identity;
        }

        private static IEnumerator Animate()
        {
            var failures = 0;
            while (true)
            {
                var target = _in ? 1f : 0f;
                // The loop stops once _t reaches the target, which MoveTowards lands on exactly.
                // _loop is then cleared so that SetIn can start a new loop.
                if (Mathf.Approximately(_t, target)) break;
                // Each frame moves _t by deltaTime/0.6, so going from 0 to 1 takes 0.6 s whatever
                // the frame rate.
                _t = Mathf.MoveTowards(_t, target, Time.deltaTime / Duration);
                try { ApplyMoving(); }
                catch (Exception e)
                {
                    // Only the first failure is logged. The loop keeps running, so the redrawn
                    // renderers still follow _t.
                    if (failures++ == 0) Core.Log.Error($"[Steps] moving the step failed: {e}");
                }
                yield return null;
            }
            _loop = null;
        }

        // the moved parts only - the fold plus the slide; the redrawn ones take their matrix at draw time instead.
        // Folded only along its own up axis, with the top edge kept in place (KeepTopLocal).
        private static void ApplyMoving()
        {
            var k = Ease(_t);
            foreach (var p in _moving)
            {
                if (p.Transform == null) continue;
                if (p.UpAxis < 0)
                {
                    p.Transform.localPosition = p.LocalPos + p.SlideLocal * k;
                    continue;
                }
                // The scale starts from the captured LocalScale each frame rather than the current
                // one, so the fold never compounds.
                var s = p.LocalScale;
                // For example, at k 1 on axis 1 with a captured y scale of 1, the scale becomes
                // 0.2.
                s[p.UpAxis] *= Mathf.Lerp(1f, Folded, k);
                p.Transform.localScale = s;
                p.Transform.localPosition = p.LocalPos + p.SlideLocal * k + p.KeepTopLocal * k;
            }
        }

        /// <summary>
        /// Smoothstep maps 0 and 1 to themselves and 0.25 to 0.15625, so the motion starts and ends
        /// slowly.
        /// </summary>
        private static float Ease(float t) => t * t * (3f - 2f * t); // smoothstep

        // puts the moved parts back to the pose they were captured in and forgets the step
        internal static void Release()
        {
            // The loop is stopped first so it cannot write the pose again after it has been
            // restored.
            if (_loop != null) { MelonCoroutines.Stop(_loop); _loop = null; }
            foreach (var p in _moving)
            {
                if (p.Transform == null) continue;
                try
                {
                    // This puts the part back to its captured pose; a destroyed transform has
                    // already been skipped by the null check above.
                    p.Transform.localPosition = p.LocalPos;
                    p.Transform.localScale = p.LocalScale;
                }
                catch (Exception e) { Core.Log.Warning($"[Steps] setting the step back failed: {e.Message}"); }
            }
            _static.Clear();
            _moving.Clear();
            _t = 0f;
            _in = false;
        }

        // stops the loop and forgets everything without touching the model
        internal static void Reset()
        {
            if (_loop != null) { MelonCoroutines.Stop(_loop); _loop = null; }
            _static.Clear();
            _moving.Clear();
            _t = 0f;
            _in = false;
        }

        private sealed class Part
        {
            public Transform Transform;
            public Vector3 LocalPos, LocalScale, SlideLocal, KeepTopLocal;
            public int UpAxis = -1; // -1: slide only, no fold (tilted step); 0..2: fold that local axis
        }
    }
}
