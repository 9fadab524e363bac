// RVRepairVan - RvPour.cs
// The travel-station pour, fixed for pouring inside the RV.
//
// The RV floor is tilted against the world, so a pour module reads its angle
// against world up and not against the RV's own floor. Two fragments keep the
// station correct: one turns the reading by that tilt for the length of
// UpdatePouring (so a vessel poured straight in the RV fills as it would on the
// ground), the other hands the stream's splash to the vessel under the spout
// instead of to the RV body the particles struck.
using System;
using System.Collections.Generic;
using WelteNia;
using HarmonyLib;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace RVRepairVan.Base
{
    // The shift is the game's own reading with the RV's tilt taken out:
    //   game angle        = up (world) vs pour-point forward
    //   true angle        = up (RV floor) vs pour-point forward
    // The prior angle is returned to the patch and restored in its postfix.
    // Stand-down: no RV frame, or a module with no pour point.
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
    internal static class RvPour
    {
        /// <summary>
        /// Static flag shared by every module, so the missing-pour-point warning is logged only for
        /// the first module found without one.
        /// </summary>
        private static bool _noPourPointNoted;
        /// <summary>
        /// Shared by all three patched steps below, so only the first exception from any of them is
        /// logged and later ones stay silent.
        /// </summary>
        private static bool _failedNoted;

        // A stream hit on the RV body is credited to a vessel whose collider lies
        // under the spout: within StreamMargin sideways, and from StreamMargin above
        // its top down to StreamReach below the spout.
        private const float StreamReach = 1.5f;
        /// <summary>
        /// Example: with a vessel collider spanning x 0 to 0.3, a spout at x 0.35 still counts as
        /// over it (0.05 outside, within 0.08), while one at x 0.4 does not.
        /// </summary>
        private const float StreamMargin = 0.08f;
        /// <summary>
        /// Set after the first stream hit that finds no vessel, so that case is logged once.
        /// </summary>
        private static bool _missNoted;

        // The RV's vessels, gathered once per frame.
        private static List<Fillable> _fillables;

        // Turn the module's angle reading by the RV's own tilt; returns the angle
        // it replaced (NaN when nothing was shifted) for the caller to restore.
        internal static float Shift(PourableModule m)
        {
            // NaN is the sentinel that tells Restore to leave the angle alone.
            if (m == null) return float.NaN;
            // When no frame is reported for this module, the game's reading stands; otherwise the
            // returned rotation turns world up into the reference up used below.
            if (!RvItemTilt.AwayFrame(m.transform, out Quaternion away)) return float.NaN;
            Transform p = m.PourPoint;
            if (p == null)
            {
                if (!_noPourPointNoted)
                {
                    _noPourPointNoted = true;
                    Core.Log.Warning("[Pour] '" + m.name + "' has no pour point - it pours as the game measures it.");
                }
                return float.NaN;
            }
            // Adding (world angle minus reference angle) to the threshold makes a test of the
            // world angle against the new threshold agree with the reference angle against the old
            // one. Example: world 70, reference 60, threshold 65 gives a shift of 10 and a
            // threshold of 75, and 70 < 75 just as 60 < 65.
            Vector3 axis = p.forward;
            Vector3 floorUp = away * Vector3.up;
            float shift = Vector3.Angle(Vector3.up, axis) - Vector3.Angle(floorUp, axis);
            // Kept so the postfix can put the exact prior value back once UpdatePouring returns.
            float original = m.AngleFromUpToPour;
            m.AngleFromUpToPour = original + shift;
            // Keyed by native pointer, so each module instance is logged once however many frames
            // it pours.
            if (_noted.Add(m.Pointer))
                Core.Log.Msg("[Pour] '" + m.name + "' pours as at home on the tilted RV floor (floor tilt "
                    + Vector3.Angle(floorUp, Vector3.up).ToString("F1") + " deg, pour angle "
                    + original.ToString("F1") + " deg against the RV).");
            return original;
        }

        internal static void Restore(PourableModule m, float original)
        {
            // A NaN state means Shift changed nothing, so the stored angle is left as it is.
            if (m != null && !float.IsNaN(original)) m.AngleFromUpToPour = original;
        }

        internal static void Failed(string what, Exception e)
        {
            // Only the first failure is logged.
            if (_failedNoted) return;
            _failedNoted = true;
            Core.Log.Error("[Pour] " + what + " failed - a pour in the tilted RV may not start: " + e);
        }

        // A stream that struck a rigidbody collider of the RV body (not a vessel)
        // is handed to the vessel under the spout; null leaves the hit to the game.
        internal static GameObject ResolveHit(Component detector, GameObject other)
        {
            // Returning null makes the prefix let the game handle the collision normally.
            if (detector == null || other == null) return null;
            LandVehicle chassis = RvMobile.Chassis;
            // The hit is left to the game when it is outside the chassis hierarchy, when the
            // struck object has no Rigidbody of its own, or when it already belongs to a vessel.
            if (chassis == null || !other.transform.IsChildOf(chassis.transform)
                || other.GetComponent<Rigidbody>() == null || other.GetComponentInParent<Fillable>() != null)
                return null;
            // No vessel under the spout means the hit falls back to the game, which credits
            // nothing.
            Fillable v = FillableUnder(detector.transform, chassis.transform);
            if (v == null)
            {
                if (!_missNoted)
                {
                    _missNoted = true;
                    Core.Log.Msg("[Pour] a stream hit the RV at '" + other.name + "' with no vessel under the spout - nothing fills, as at home.");
                }
                return null;
            }
            // Logged once per vessel instance.
            if (_hitNoted.Add(v.Pointer))
                Core.Log.Msg("[Pour] a stream hit the RV's body '" + other.name + "' - credited to '"
                    + v.name + "' under the spout, as at home.");
            // The prefix passes this object to the detector's onCollision in place of the RV body.
            return v.gameObject;
        }

        // The vessel under this spout: the nearest active vessel below it, never
        // one inside the spout's own station item or one that holds the spout.
        private static Fillable FillableUnder(Transform spout, Transform rv)
        {
            // Rebuilt only when the frame number changes, so several stream hits in one frame
            // share one hierarchy search; the -1 start forces the first build.
            if (Time.frameCount != _fillablesFrame || _fillables == null)
            {
                _fillables = new List<Fillable>(rv.GetComponentsInChildren<Fillable>());
                _fillablesFrame = Time.frameCount;
            }
            // The spout's own station item (or, lacking one, its module) is the root whose vessels
            // are excluded, so a spout never fills its own container.
            PourableModule mine = spout.GetComponentInParent<PourableModule>();
            Transform root = mine != null
                ? (mine.GetComponentInParent<StationItem>()?.transform ?? mine.transform)
                : null;
            Vector3 s = spout.position;
            Fillable best = null;
            float bestDy = float.MaxValue;
            foreach (Fillable f in _fillables)
            {
                if (f == null || !f.isActiveAndEnabled) continue;
                if (root != null && f.transform.IsChildOf(root)) continue;
                // Skips a vessel that has the spout in its own hierarchy, i.e. the vessel doing
                // the pouring.
                if (spout.IsChildOf(f.transform)) continue;
                // Every enabled collider of a vessel is tested, and the vessel is kept through
                // whichever collider gives the smallest drop.
                foreach (Collider col in f.GetComponentsInChildren<Collider>())
                {
                    if (col == null || !col.enabled) continue;
                    Bounds bd = col.bounds;
                    if (s.x < bd.min.x - StreamMargin || s.x > bd.max.x + StreamMargin) continue;
                    if (s.z < bd.min.z - StreamMargin || s.z > bd.max.z + StreamMargin) continue;
                    // dy is the drop from spout to collider top. Example: spout at y 1.0 over a
                    // top at 0.6 gives 0.4, which is kept; a spout 0.05 below the top (-0.05) is
                    // still kept, but -0.1 or a drop of 1.6 is rejected.
                    float dy = s.y - bd.max.y;
                    if (dy < -StreamMargin || dy > StreamReach) continue;
                    // The smallest drop wins, so the nearest vessel below the spout is chosen over
                    // ones further down.
                    if (dy < bestDy) { bestDy = dy; best = f; }
                }
            }
            return best;
        }

        private static readonly HashSet<IntPtr> _noted = new HashSet<IntPtr>();
        private static readonly HashSet<IntPtr> _hitNoted = new HashSet<IntPtr>();
        private static int _fillablesFrame = -1;
    }

    // A stream hitting the RV body fills the vessel under the spout instead.
    [HarmonyPatch(typeof(ParticleCollisionDetector), "OnParticleCollision")]
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
    internal static class RvPourHitPatch
    {
        private static bool Prefix(ParticleCollisionDetector __instance, GameObject other)
        {
            GameObject vessel;
            try { vessel = RvPour.ResolveHit(__instance, other); }
            catch (Exception e)
            {
                RvPour.Failed("finding the vessel under a stream in the RV", e);
                // Returning true runs the original OnParticleCollision, so a failure leaves the
                // game's behaviour intact.
                return true;
            }
            if (vessel == null) return true;
            // The detector's listeners get the vessel instead of the body, and returning false
            // skips the original so the body hit is not reported as well.
            if (__instance.onCollision != null) __instance.onCollision.Invoke(vessel);
            return false;
        }
    }

    // The pour angle is measured against the RV floor for the length of UpdatePouring.
    [HarmonyPatch(typeof(PourableModule), "UpdatePouring")]
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
    internal static class RvPourPatch
    {
        private static void Prefix(PourableModule __instance, out float __state)
        {
            // Starts as NaN so that, if Shift throws, the postfix restores nothing.
            __state = float.NaN;
            try { __state = RvPour.Shift(__instance); }
            catch (Exception e) { RvPour.Failed("measuring a pour against the RV floor", e); }
        }

        /// <summary>
        /// Restoring after every UpdatePouring keeps the shift from compounding: without it the
        /// next frame's Shift would read an already shifted angle as the original.
        /// </summary>
        private static void Postfix(PourableModule __instance, float __state)
        {
            try { RvPour.Restore(__instance, __state); }
            catch (Exception e) { RvPour.Failed("putting back a pour angle", e); }
        }
    }
}
