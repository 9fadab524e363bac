using System;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using AI = UnityEngine.AI;
using WelteNia;
using RVRepairVan.Managers;

namespace RVRepairVan.Base;

/// <summary>
/// Runs after every land vehicle starts on a client and hands it to RvMobile; an exception is
/// logged here so it cannot break the vehicle's own start.
/// </summary>
[HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.OnStartClient))]
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
internal static class RvMobileSpawnPatch
{
    private static void Postfix(LandVehicle __instance)
    {
        try { RvMobile.OnVehicleStartClient(__instance); }
        catch (Exception e) { Core.Log.Error("[Mobile] hiding a freshly spawned veeper failed: " + e); }
    }
}

[HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.OnLocalPlayerExit))]
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
internal static class RvMobileExitPatch
{
    /// <summary>
    /// A prefix, so RvMobile acts before the game's exit logic moves the player out of the vehicle.
    /// </summary>
    private static void Prefix(LandVehicle __instance)
    {
        try { RvMobile.BeforeLocalExit(__instance); }
        catch (Exception e) { Core.Log.Error("[Mobile] holding the RV still for the exit failed - leaving it may shove it aside: " + e); }
    }
}

/// <summary>
/// Keeps the RV out of the impound when the player is arrested.
/// </summary>
[HarmonyPatch(typeof(ArrestNoticeScreen), nameof(ArrestNoticeScreen.Open))]
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
internal static class RvArrestImpoundPatch
{
    /// <summary>
    /// A prefix, so the RV is handled before the arrest notice opens and the impound step that
    /// follows it.
    /// </summary>
    private static void Prefix(ArrestNoticeScreen __instance)
    {
        try { RvMobile.OnArrestImpound(__instance); }
        catch (Exception e) { Core.Log.Error("[Mobile] keeping the RV out of the impound failed - it may get stuck there: " + e); }
    }
}

/// <summary>
/// The RV's walls as navigation obstacles, so police route around a parked rig instead
/// of cutting across it. One box per hull wall, with the door side split around the
/// doorway so it stays open, carving only while stationary so the rig can still drive.
///
/// The hull is the union of the "Collider_*" colliders under the model, or a measured
/// hull when those give too little. The doorway is the mesh bounds of the door leaf
/// (the PivotDoor on the model), padded a little so the agents clear the wall; when no
/// leaf is found the fallback doorway (x 1.45–2.6 m) is used.
/// </summary>
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
internal static class RvNavWalls
{
    private const string RootName = "RVRepairVan_NavWalls";

    private const float WallThickness = 0.3f;
    // How far each side of the side door's record the obstacle gap reaches, so agents do not
    // scrape the panel's edges while passing through.
    private const float DoorMargin = 0.6f;

    /// <summary>
    /// Wall bottom in the model's "rv/Main" space; these three are not read by the code below,
    /// which uses its own lowZ and highZ.
    /// </summary>
    private const float GroundZ = -2.3f;
    private const float BelowGround = 0.5f;
    private const float AboveGround = 0.7f;

    private static Transform? _root;
    private static Transform? _model;

    /// <summary>
    /// Safe to call repeatedly: it returns at once while the walls already hang under the current
    /// model, and every failure is logged rather than thrown.
    /// </summary>
    internal static void Ensure()
    {
        try {
            var model = RVManager.Model;
            if (model == null) return;
            // A takeover replaces the model, and the walls were parented under the old one.
            if (_root != null && _model != null && _model.Pointer == model.Pointer) return;
            if (RVManager.IsDestroyed()) return;
            var main = model.Find("rv/Main");
            if (main == null) {
                Core.Log.Warning("[NavWalls] 'rv/Main' not found on the RV model - police can walk through the RV's walls.");
                return;
            }

            // A root left from an earlier build under the same "rv/Main" would double every
            // obstacle, so it is removed first.
            var stale = main.Find(RootName);
            if (stale != null) GameObject.Destroy(stale.gameObject);

            var hull = Hull(model, main, out var hullColliders);
            Door(model, main, out var doorMin, out var doorMax);
            var doorOpenMin = doorMin - DoorMargin;
            var doorOpenMax = doorMax + DoorMargin;

            var root = new GameObject(RootName);
            root.transform.SetParent(main, false);
            // Turns the root so its local axes map "rv/Main" x, y, z onto Unity x, z, -y; Wall
            // takes sizes and centres in "rv/Main" space and relies on this rotation.
            root.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);

            const float lowZ = -2.2f;
            const float highZ = 1.2f;
            // Front is at maxX and rear at minX; the plain side wall is at minY and the door side
            // at maxY.
            var minX = hull.min.x; var maxX = hull.max.x;
            var minY = hull.min.y; var maxY = hull.max.y;
            var boxes = 0;
            // Front and rear walls run the full hull width, the side walls the full length;
            // the door side is split around the doorway.
            boxes += Wall(root.transform, "Front", new Vector3(maxX - WallThickness / 2f, 0f, lowZ), new Vector3(WallThickness, hull.size.y, highZ));
            boxes += Wall(root.transform, "Rear", new Vector3(minX + WallThickness / 2f, 0f, lowZ), new Vector3(WallThickness, hull.size.y, highZ));
            boxes += Wall(root.transform, "Side", new Vector3(hull.center.x, minY + WallThickness / 2f, lowZ), new Vector3(hull.size.x, WallThickness, highZ));
            // Each door-side piece is built only when it has positive length, so a doorway
            // reaching past the hull leaves that end open. Example with the fallback hull (x
            // -5.75..4.85) and fallback door (1.45..2.6): the gap is 0.85..3.2, giving 6.6 m of
            // wall behind it and 1.65 m in front.
            if (doorOpenMin > minX)
                boxes += Wall(root.transform, "DoorSideRear", new Vector3((minX + doorOpenMin) / 2f, maxY - WallThickness / 2f, lowZ), new Vector3(doorOpenMin - minX, WallThickness, highZ));
            if (doorOpenMax < maxX)
                boxes += Wall(root.transform, "DoorSideFront", new Vector3((doorOpenMax + maxX) / 2f, maxY - WallThickness / 2f, lowZ), new Vector3(maxX - doorOpenMax, WallThickness, highZ));

            _root = root.transform;
            _model = model;
            Core.Log.Msg($"[NavWalls] {boxes} wall obstacle(s) around the RV, hull x {minX:F2}..{maxX:F2} y {minY:F2}..{maxY:F2} ({hullColliders} hull collider(s)), doorway open x {doorOpenMin:F2}..{doorOpenMax:F2}.");
        } catch (Exception e) {
            Core.Log.Error("[NavWalls] building the wall obstacles failed - police can walk through the RV's walls: " + e);
        }
    }

    /// <summary>
    /// Forgets the built walls so the next Ensure rebuilds them; it does not destroy the objects
    /// themselves.
    /// </summary>
    internal static void Reset() { _root = null; _model = null; }

    private static int Wall(Transform root, string name, Vector3 centreMain, Vector3 sizeMain)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        // Swaps y and z and flips the sign to match the root's rotation, so the centre lands where
        // it was given in "rv/Main" space.
        go.transform.localPosition = new Vector3(centreMain.x, centreMain.z, -centreMain.y);
        var obs = go.AddComponent<AI.NavMeshObstacle>();
        obs.shape = AI.NavMeshObstacleShape.Box;
        obs.center = Vector3.zero;
        // Absolute values keep the box size positive; a negative obstacle size is not meaningful.
        obs.size = new Vector3(Mathf.Abs(sizeMain.x), Mathf.Abs(sizeMain.z), Mathf.Abs(sizeMain.y));
        obs.carving = true;
        // Carving only while stationary lets the nav mesh open up again while the rig drives,
        // instead of re-carving every frame.
        obs.carveOnlyStationary = true;
        return 1;
    }

    // Below these sizes the hull colliders are taken as incomplete and the measured hull is used.
    private const float HullMinFullFrame = 6f;
    private const float HullMinDepth = 2f;

    // Non-trigger colliders named "Collider_*" only.
    private static Bounds Hull(Transform model, Transform main, out int count)
    {
        count = 0;
        var bounds = new Bounds();
        var any = false;
        // Includes inactive children, so colliders that are switched off still shape the hull.
        foreach (var collider in model.GetComponentsInChildren<Collider>(true)) {
            if (collider.isTrigger || !collider.name.StartsWith("Collider_")) continue;
            var box = collider.TryCast<BoxCollider>();
            if (box != null) {
                Encapsulate(ref bounds, ref any, main, collider.transform, new Bounds(box.center, box.size));
                count++;
            } else {
                var mesh = collider.TryCast<MeshCollider>();
                if (mesh != null && mesh.sharedMesh != null)
                    Encapsulate(ref bounds, ref any, main, collider.transform, mesh.sharedMesh.bounds);
                else
                    Encapsulate(ref bounds, ref any, main, null, collider.bounds);
                count++;
            }
        }
        // If nothing matched, or the union is shorter than 6 m or narrower than 2 m, the colliders
        // cover only part of the body. Count is reset to 0 so the log shows that no collider was
        // used.
        var incomplete = !any || bounds.size.x < HullMinFullFrame || bounds.size.y < HullMinDepth;
        if (incomplete) {
            Core.Log.Warning($"[NavWalls] the hull colliders give {bounds.size:F2} from {count} collider(s) - using the measured hull.");
            count = 0;
            return FallbackHull;
        }
        return bounds;
    }

    // Mesh bounds in the leaf's own space, through its transform, so a grouping change
    // underneath still reads.
    private static void Door(Transform model, Transform main, out float min, out float max)
    {
        min = FallbackDoorMinX; max = FallbackDoorMaxX;
        // The door leaf is found by type: the first PivotDoor under the model.
        var door = model.GetComponentInChildren<PivotDoor>(true);
        if (door == null) {
            Core.Log.Warning("[NavWalls] no door leaf on the RV model - the doorway is left open where it was measured.");
            return;
        }
        var any = false;
        var bounds = new Bounds();
        foreach (var renderer in door.GetComponentsInChildren<Renderer>(true)) {
            // Static-batched renderers share a combined mesh, so their MeshFilter mesh does not
            // describe the leaf; the world bounds are used for them instead.
            var mf = renderer.isPartOfStaticBatch ? null : renderer.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
                Encapsulate(ref bounds, ref any, main, renderer.transform, mf.sharedMesh.bounds);
            else
                Encapsulate(ref bounds, ref any, main, null, renderer.bounds);
        }
        if (any) { min = bounds.min.x; max = bounds.max.x; }
        // A width outside 0.5–2 m is taken as a wrong measurement, and the fallback doorway
        // replaces it.
        if (!any || max - min < 0.5f || max - min > 2f) {
            Core.Log.Warning($"[NavWalls] the door leaf measures {max - min:F2} m - the doorway is left open where it was measured.");
            min = FallbackDoorMinX; max = FallbackDoorMaxX;
        }
    }

    private static void Encapsulate(ref Bounds b, ref bool any, Transform main, Transform? space, Bounds box)
    {
        // Bit 0 picks min or max x, bit 1 picks y and bit 2 picks z, so i = 0..7 gives all eight
        // box corners.
        static Vector3 Corner(Bounds b, int i) => new(
            (i & 1) == 0 ? b.min.x : b.max.x,
            (i & 2) == 0 ? b.min.y : b.max.y,
            (i & 4) == 0 ? b.min.z : b.max.z);
        for (var i = 0; i < 8; i++) {
            var local = Corner(box, i);
            // With a null space the box is already in world space; otherwise its corners are local
            // to that transform.
            var world = space != null ? space.TransformPoint(local) : local;
            var p = main.InverseTransformPoint(world);
            // The first point seeds the bounds. A default Bounds sits at the origin, and
            // encapsulating into it would always pull the origin in.
            if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
            else b.Encapsulate(p);
        }
    }

    // The hull used when the colliders do not give one.
    private static readonly Bounds FallbackHull = new(new Vector3(-0.3f, 0f, 0f), new Vector3(10.9f, 3.35f, 3f));
    // Used only when the door leaf cannot be measured.
    private const float FallbackDoorMinX = 1.45f;
    private const float FallbackDoorMaxX = 2.6f;
}
