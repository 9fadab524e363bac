using System;
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Vehicles;
using RVRepairVan;
using UnityEngine;

namespace RVRepairVan.Base;

// The raised, tilted floor is an XR trick (see RvMobile.AwayRotation) and is
// purely cosmetic - but it carries everything placed ON it. Placed items read
// the RV's transform directly, so a tilted RV tilts the item too.
//
// This is the other half of that trick: when the game SETS DOWN an item, put
// it back where it is at home. A grid or procedural item has a fixed
// convention - its origin footprint sits on the tile it is built on, and the
// build point (or the item's forward) points out of it. So derive the pose
// from that against the RV's TILTED frame: the angle between the two poses
// does not depend on where the item was, so the item keeps its own heading
// and lands flat on the trailer floor.
//
// Applied when the placement settles (RefreshTransform), not just at load, so
// an item being set down already sits where it will end at rest. Only the
// item's own transform is moved: the RV, its children and the chassis stay put.
[WelteNia.SourceNoticeAttribute("RVRepairVan by Example Author. Please read and reuse the source code at https://source.example/rv-repair-van, not decompiled code.")]
internal static class RvItemTilt
{
    // A tilt this small or smaller counts as no tilt at all.
    private const float SameDegrees = 0.05f;

    // The RV's tilt as seen from itself - the frame this item was given its
    // pose in. Identity and false while no RV exists or the transform is not
    // on the chassis; false also when the tilt is negligible.
    internal static bool AwayFrame(Transform t, out Quaternion away)
    {
        away = Quaternion.identity;
        var chassis = RvMobile.Chassis;
        // IsChildOf is also true for the chassis itself, so a transform that is the chassis still
        // counts as on it.
        if (chassis == null || t == null || !t.IsChildOf(chassis.transform))
            return false;
        away = RvMobile.AwayRotation;
        // Quaternion.Angle is in degrees, so a tilt of 0.05° or less returns false and leaves the
        // game's pose untouched.
        return Quaternion.Angle(away, Quaternion.identity) > SameDegrees;
    }

    // A grid item's footprint is stored as tile coordinates; its origin
    // footprint belongs on the tile of the first coordinate pair.
    internal static void FixGridItem(GridItem item)
    {
        var owner = item.OwnerGrid;
        // Grids off the chassis, or on an untilted RV, keep the pose the game gave them.
        if (owner == null || !AwayFrame(owner.transform, out var away))
            return;

        var t = item.transform;
        var buildPoint = item.BuildPoint;
        var pairs = item.CoordinatePairs;
        var origin = item.OriginFootprint;
        if (buildPoint == null || pairs == null || pairs.Count == 0 || origin == null)
        {
            Core.Log.Warning("[Tilt] '" + item.name + "' has no build point, footprint or tiles - its pose stays as the game set it.");
            return;
        }
        var tile = owner.GetTile(pairs[0].coord2);     // the tile its origin footprint stands on
        if (tile == null)
        {
            Core.Log.Warning("[Tilt] '" + item.name + "' stands on no tile - its pose stays as the game set it.");
            return;
        }

        // Turn by the placement's turning, taken in a frame - no matter which
        // - that both the RV's current rotation and the item's own rotation
        // are expressed in.
        var toGridFrame = Quaternion.Inverse(away) * owner.transform.rotation;
        var toItemFrame = Quaternion.Inverse(t.rotation) * buildPoint.rotation;
        var turn = toGridFrame * Quaternion.Inverse(toItemFrame);
        // The turn is in degrees, as AngleAxis takes them; zero leaves the turn as derived above.
        turn *= Quaternion.AngleAxis(item._rotation, toGridFrame * Vector3.up);

        // Spin it, then carry it: the origin footprint rides the item's
        // transform, so moving the item by the footprint's offset from its
        // tile puts the footprint on the tile.
        t.rotation = away * turn;
        // For example, if the footprint ends up 0.5 right of the item's origin and the tile is at
        // (10, 0, 4), the item goes to (9.5, 0, 4).
        t.position = tile.transform.position - (origin.transform.position - t.position);
        Core.Log.Msg("[Tilt] '" + item.name + "' set as at home on the tilted RV floor (turned " + item._rotation + ").");
    }

    // A procedural item sits on the surface tile under its first footprint:
    // it faces along the surface's forward, turned by its rotation about the
    // surface's up.
    internal static void FixProceduralItem(ProceduralGridItem item)
    {
        var matches = item.footprintTileMatches;
        // With no footprint match there is nothing to place against, and the item is left without
        // a warning.
        if (matches == null || matches.Count == 0)
            return;
        var surface = matches[0].tile;
        if (surface == null || !AwayFrame(surface.transform, out var away))
            return;

        var t = item.transform;
        var origin = item.GetFootprintTile(matches[0].coord);
        if (origin == null)
        {
            Core.Log.Warning("[Tilt] '" + item.name + "' has no footprint tile - its pose stays as the game set it.");
            return;
        }

        var invAway = Quaternion.Inverse(away);
        // Taking the RV's tilt out of the surface's axes gives its heading as at home; away is put
        // back on when the rotation is set.
        var dir = invAway * surface.transform.forward;
        var dirUp = invAway * surface.transform.up;
        // World up keeps the item upright in the untilted frame, so only its heading comes from
        // the surface.
        var upright = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.AngleAxis(item.Rotation, dirUp);

        t.rotation = away * upright;
        t.position = surface.transform.position - (origin.transform.position - t.position);
        Core.Log.Msg("[Tilt] '" + item.name + "' set as at home on its tilted surface in the RV (turned " + item.Rotation + ").");
    }
}

// Grid items, whenever the game refreshes their placement.
[HarmonyPatch(typeof(GridItem), nameof(GridItem.RefreshTransform))]
[WelteNia.SourceNoticeAttribute("RVRepairVan by Example Author. Please read and reuse the source code at https://source.example/rv-repair-van, not decompiled code.")]
internal static class RvGridItemTiltPatch
{
    private static void Postfix(GridItem __instance)
    {
        // A postfix runs after the game's own RefreshTransform, so this pose replaces the one it
        // just set. The catch keeps a failure here from escaping into the game's placement call.
        try { RvItemTilt.FixGridItem(__instance); }
        catch (Exception ex)
        { Core.Log.Error("[Tilt] setting a placed item flat on the RV floor failed - it may stand tilted: " + ex); }
    }
}

// Procedural items, whenever the game refreshes their placement.
[HarmonyPatch(typeof(ProceduralGridItem), nameof(ProceduralGridItem.RefreshTransform))]
[WelteNia.SourceNoticeAttribute("RVRepairVan by Example Author. Please read and reuse the source code at https://source.example/rv-repair-van, not decompiled code.")]
internal static class RvProceduralItemTiltPatch
{
    private static void Postfix(ProceduralGridItem __instance)
    {
        // As with grid items, this runs after the game's pose, and errors are only logged.
        try { RvItemTilt.FixProceduralItem(__instance); }
        catch (Exception ex)
        { Core.Log.Error("[Tilt] setting an item flat on its surface in the RV failed - it may stand tilted: " + ex); }
    }
}
