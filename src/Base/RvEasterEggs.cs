/*
 * Builds decorative props inside the RV model, plus one pizza on a roof in the world. The props
 * are made from primitive cubes, procedural quad and disc meshes, generated textures, and
 * materials cloned from an RV material. Ensure is the entry point: it finds "rv/Main" under
 * RVManager.Model and builds the props root once. On every call it then re-syncs the cook gear's
 * visibility and makes sure the pizza exists. Meshes and materials are cached in static fields,
 * and Reset drops the material cache and the disc mesh. The suit in the gear group is re-posed by
 * rebuilding its bones from the mesh's bind poses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelteNia.Localization;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using RVRepairVan.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.Interaction;

namespace RVRepairVan.Base;

[WelteNia.SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://code.example/WelteNia-Mods/ScheduleOne-RVRepairVan, not decompiled code.")]
internal static class RvEasterEggs
{
    /// <summary>
    /// Name of the single root group under rv/Main; Ensure uses its presence to decide whether to
    /// build, and IsGear stops its upward search there.
    /// </summary>
    private const string RootName = "RVRepairVan_EasterEggs";
    private const string PizzaName = "RVRepairVan_RoofPizza";

    /// <summary>
    /// A Spot's Pos is in rv/Main local space; Out becomes the group's local +Z (the side faces
    /// look out of) and Up its local +Y, via Quaternion.LookRotation in Place.
    /// </summary>
    private static readonly Spot Book =
        new("Book", new Vector3(5.2f, 0.750f, 0.00f), new Vector3(0, 0, 1), new Vector3(0.34f, 0.94f, 0));

    private static readonly Spot Number =
        new("HouseNumber", new Vector3(1.2f, 1.665f, 0.12f), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    private static readonly Spot Holes =
        new("BulletHoles", new Vector3(1.05f, 1.665f, -0.40f), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    private static readonly Spot Gear = new("CookGear", new Vector3(-2.00f, 1.563f, 0.850f), new Vector3(0, -1, 0),
        new Vector3(0, 0, 1));
    /// <summary>
    /// Tuning values, static but not readonly. _meshEuler turns accessory meshes under their
    /// holder. _armDrop and _armSkew are degrees of arm lowering. _armShare is the fraction of mesh
    /// depth a bone must sit off-centre to count as an arm.
    /// </summary>
    private static Vector3 _meshEuler = new(-90, 0, 0);
    private static float _armDrop = 84, _armShare = 0.08f;
    /// <summary>
    /// _suitFlat scales the suit's thin axis (1 or more disables flattening) and _suitSize is the
    /// length its longest bound is scaled to. _suitDrop is subtracted from _suitLift for the suit's
    /// hang height, so the current -0.015 puts it 1.5 cm above the peg and builds no wire hook.
    /// </summary>
    private static float _suitFlat = 0.30f, _suitSize = 1.35f;
    private static float _suitDrop = -0.015f, _suitLift = 0.15f, _suitTilt = 3f, _legPull = 0.7f;
    private static float _armSkew = 5f, _suitRoll = 2f;

    /// <summary>
    /// World-space pizza spot; only x and z matter because EnsurePizza casts down onto whatever
    /// lies below, and a zero vector turns the pizza off.
    /// </summary>
    private static Vector3 _pizzaAt = new Vector3(65.5f, 0f, -126.8f);
    private static float _pizzaYaw = 35f;

    /// <summary>
    /// Materials keyed by the Paint key; the first call for a key fixes its colour and texture, and
    /// later calls with that key get the cached material back whatever colour they pass.
    /// </summary>
    private static readonly Dictionary<string, Material> _mats = new();
    /// <summary>
    /// Glyph bitmaps of 7 rows by 5 columns, where '1' is a lit cell; row 0 is drawn at the top of
    /// the texture.
    /// </summary>
    private static readonly string[] Glyph3 =
    {
        "01110",
        "10001",
        "00001",
        "00110",
        "00001",
        "10001",
        "01110"
    };

    private static readonly string[] Glyph0 =
    {
        "01110",
        "10001",
        "10011",
        "10101",
        "11001",
        "10001",
        "01110"
    };

    private static readonly string[] Glyph8 =
    {
        "01110",
        "10001",
        "10001",
        "01110",
        "10001",
        "10001",
        "01110"
    };

    /// <summary>
    /// Shared procedural meshes, created lazily by Disc and Quad and reused by every Face.
    /// </summary>
    private static Mesh _disc, _quad;

    /// <summary>
    /// Clears the material cache and the disc mesh so the next build recreates them; _quad stays
    /// cached.
    /// </summary>
    internal static void Reset()
    {
        _mats.Clear();
        _disc = null;
    }

    internal static void Ensure()
    {
        try
        {
            // No model yet means nothing to attach to; the method just returns and can be called
            // again later.
            var model = RVManager.Model;
            if (model == null) return;
            var parent = model.Find("rv/Main");
            if (parent == null)
            {
                Core.Log.Warning("[Eggs] 'rv/Main' not found under the RV model - no props.");
                return;
            }

            // The root's existence makes building idempotent: props are built only when no root is
            // found, and otherwise the method goes straight to the per-call sync.
            var root = parent.Find(RootName);
            if (root == null)
            {
                // Every prop material is a clone of this one, so without it no group is built at
                // all.
                var template = Template(parent);
                if (template == null)
                {
                    Core.Log.Warning("[Eggs] no RV material to copy - no props.");
                    return;
                }

                var host = new GameObject(RootName) { layer = parent.gameObject.layer };
                host.transform.SetParent(parent, false);
                root = host.transform;
                // Book, number and holes always report success; only the gear group can return
                // false, when neither accessory loads.
                int built = 0;
                if (BuildBook(root, template)) built++;
                if (BuildNumber(root, template)) built++;
                if (BuildHoles(root, template)) built++;
                if (BuildGear(root, template)) built++;
                Core.Log.Msg($"[Eggs] {built} of 4 prop group(s) placed in the RV.");
            }

            // These run on every call, so the gear's visibility follows RvInterior state, and a
            // missing pizza is rebuilt even when the root already existed.
            SyncGear(root);
            EnsurePizza(parent);
        }
        catch (Exception exc)
        {
            // Any exception is only logged. A root created before the failure stays in place, so
            // later calls find it and skip the build.
            Core.Log.Error("[Eggs] placing the props failed: " + exc);
        }
    }


    /// <summary>
    /// Walks up the parent chain and returns true when it meets the gear group before the props
    /// root; reaching the root, or running out of parents (null), gives false.
    /// </summary>
    internal static bool IsGear(Transform t)
    {
        while (t != null)
        {
            if (t.name == Gear.Name) return true;
            if (t.name == RootName) return false;
            t = t.parent;
        }

        return false;
    }

    /// <summary>
    /// The gear is hidden when RvInterior reports it removed or when its world position lies within
    /// 0.15 of a fitted part. SetActive is only called when the state actually changes.
    /// </summary>
    private static void SyncGear(Transform root)
    {
        var gear = root.Find(Gear.Name);
        if (gear == null) return;
        bool show = !RvInterior.GearRemoved &&
                    !RvInterior.InFittedPart(gear.position, 0.15f);
        if (gear.gameObject.activeSelf != show) gear.gameObject.SetActive(show);
    }

    /// <summary>
    /// Creates an empty child named after the spot, on the root's layer, posed by Place; every prop
    /// of a group is built inside it.
    /// </summary>
    private static Transform Group(Transform root, Spot spot)
    {
        var go = new GameObject(spot.Name) { layer = root.gameObject.layer };
        go.transform.SetParent(root, false);
        Place(go.transform, spot);
        return go.transform;
    }

    private static void Place(Transform t, Spot spot)
    {
        t.localPosition = spot.Pos;
        t.localRotation = Quaternion.LookRotation(spot.Out, spot.Up);
    }

    /// <summary>
    /// Parts are stacked along the group's +Z (the spot's Out): back at 0.002, pages at 0.009,
    /// cover at 0.016, each 4 mm thick apart from the pages. Always returns true.
    /// </summary>
    private static bool BuildBook(Transform root, Material template)
    {
        var group = Group(root, Book);
        // Runs before any box exists, so the drop onto the dashboard only moves the empty group.
        OntoDash(root.parent, group);
        var cloth = Paint(template, "cover", new Color(0.16f, 0.36f, 0.22f));
        Box(group, "Cover", new Vector3(0f, 0f, 0.016f), new Vector3(0.155f, 0.215f, 0.004f), cloth);
        Box(group, "Back", new Vector3(0f, 0f, 0.002f), new Vector3(0.155f, 0.215f, 0.004f),
            Paint(template, "cover_dark", new Color(0.09f, 0.20f, 0.13f)));
        Box(group, "Spine", new Vector3(-0.0755f, 0f, 0.009f), new Vector3(0.004f, 0.215f, 0.018f),
            Paint(template, "cover_dark", new Color(0.09f, 0.20f, 0.13f)));
        Box(group, "Pages", new Vector3(0.002f, 0f, 0.009f), new Vector3(0.147f, 0.207f, 0.011f),
            Paint(template, "pages", new Color(0.93f, 0.89f, 0.78f)));
        Box(group, "Band", new Vector3(0f, 0.06f, 0.0182f), new Vector3(0.155f, 0.012f, 0.0005f),
            Paint(template, "gold", new Color(0.78f, 0.62f, 0.25f)));
        // A trigger box on the interaction layer carries an InteractableObject in Label state, so
        // looking at the book within 2.5 m shows the localized message.
        var hover = new GameObject("Hover") { layer = RvMobile.InteractionLayer() };
        hover.transform.SetParent(group, false);
        hover.transform.localPosition = new Vector3(0f, 0f, 0.010f);
        var trigger = hover.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(0.20f, 0.26f, 0.06f);
        var io = hover.AddComponent<InteractableObject>();
        io.SetMessage(L10n.T("Leaves of Grass. Signed 'W.W.'"));
        io.SetInteractableState(InteractableObject.EInteractableState.Label);
        io.MaxInteractionRange = 2.5f;
        return true;
    }

    /// <summary>
    /// Casts 2.5 m along rv/Main's local -Z from 1.2 m above the stored spot and takes the nearest
    /// acceptable hit. Hits are skipped when they belong to the book, when the collider name
    /// contains Chair or Window, or when they lie outside local z -0.4 to 0.2. From the start at z
    /// 1.2, that accepts only hits 1.0 to 1.6 m along the ray.
    /// </summary>
    private static void OntoDash(Transform main, Transform book)
    {
        var origin = main.TransformPoint(Book.Pos + new Vector3(0, 0, 1.2f));
        var dir = main.TransformDirection(Vector3.back);
        foreach (var hit in Physics.RaycastAll(origin, dir, 2.5f, ~0, QueryTriggerInteraction.Ignore)
                     .OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(book)) continue;
            if (hit.collider.name.IndexOf("Chair", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (hit.collider.name.IndexOf("Window", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            float z = main.InverseTransformPoint(hit.point).z;
            if (z > 0.2f || z < -0.4f) continue;
            // Keeps the group's other coordinates from the hit and lifts it 2 mm along local +Z so
            // the back box does not sink into the surface.
            book.position = hit.point + main.TransformDirection(Vector3.forward) * 0.002f;
            return;
        }

        Core.Log.Warning("[Eggs] nothing under the book's spot on the dashboard - it keeps the stored height.");
    }

    /// <summary>
    /// The plate box spans z 0 to 0.006, and the digit quad sits at 0.0062 just in front of it,
    /// slightly smaller than the plate.
    /// </summary>
    private static bool BuildNumber(Transform root, Material template)
    {
        var group = Group(root, Number);
        Box(group, "Plate", new Vector3(0f, 0f, 0.003f), new Vector3(0.24f, 0.11f, 0.006f),
            Paint(template, "plate", new Color(0.08f, 0.08f, 0.09f)));
        var mat = Paint(template, "308", Color.white, NumberTexture());
        Face(group, "Digits", new Vector3(0f, 0f, 0.0062f), new Vector2(0.225f, 0.098f), Quad(), mat);
        return true;
    }

    private static bool BuildHoles(Transform root, Material template)
    {
        var group = Group(root, Holes);
        var rim = Paint(template, "rim", new Color(0.42f, 0.42f, 0.42f));
        var hole = Paint(template, "hole", new Color(0.02f, 0.02f, 0.02f));
        // Hole centres in the group's XY plane; each gets a 50 mm grey rim disc with a 30 mm dark
        // disc 0.6 mm in front of it, so the hole draws over the rim.
        var spots = new[]
        {
            new Vector2(-0.080f, 0.060f), new Vector2(0.090f, -0.030f), new Vector2(0.015f, -0.165f),
            new Vector2(0.165f, 0.135f)
        };
        for (int i = 0; i < spots.Length; i++)
        {
            Face(group, "Rim" + i, new Vector3(spots[i].x, spots[i].y, 0.001f), new Vector2(0.050f, 0.050f), Disc(),
                rim);
            Face(group, "Hole" + i, new Vector3(spots[i].x, spots[i].y, 0.0016f), new Vector2(0.030f, 0.030f), Disc(),
                hole);
        }

        var smileyMat = Paint(template, "smiley", Color.white, SmileyTexture());
        // The stickers sit at z 0.0024, in front of both rim and hole, centred on the second and
        // third hole spots. The stripe quad is then turned -12 degrees about its own Z.
        Face(group, "Sticker0", new Vector3(0.090f, -0.030f, 0.0024f), new Vector2(0.11f, 0.11f), Disc(), smileyMat);
        var stripeMat = Paint(template, "stripe", Color.white, StripeTexture());
        var sticker = Face(group, "Sticker1", new Vector3(0.015f, -0.165f, 0.0024f), new Vector2(0.13f, 0.070f), Quad(),
            stripeMat);
        sticker.localRotation *= Quaternion.Euler(0, 0, -12f);
        return true;
    }

    private static bool BuildGear(Transform root, Material template)
    {
        // Peg A sits at _suitLift above the group origin and peg B 0.7 m across and 0.25 m down.
        // Each peg is a 5 cm rod standing out of a thin plate.
        var group = Group(root, Gear);
        // Two wall pegs.
        var steel = Paint(template, "steel", new Color(0.55f, 0.56f, 0.58f));
        Box(group, "HookPlateA", new Vector3(0.000f, _suitLift, 0.004f), new Vector3(0.12f, 0.05f, 0.008f), steel);
        Box(group, "PegA", new Vector3(0.000f, _suitLift, 0.030f), new Vector3(0.012f, 0.012f, 0.05f), steel);
        Box(group, "HookPlateB", new Vector3(0.700f, -0.25f, 0.004f), new Vector3(0.12f, 0.05f, 0.008f), steel);
        Box(group, "PegB", new Vector3(0.700f, -0.25f, 0.030f), new Vector3(0.012f, 0.012f, 0.05f), steel);

        int copies = 0;
        if (Hang(group, "HazmatSuit", "avatar/accessories/waist/hazmatsuit/HazmatSuit",
                new Vector3(0f, _suitLift - _suitDrop, 0.080f), _suitSize, lowerArms: true)) copies++;
        else Core.Log.Warning("[Eggs] no suit, so no wire hook either.");
        // The hook is only built when the suit hangs more than 5 mm below its peg. It is centred
        // halfway down that gap and is 1 cm longer than the drop.
        if (_suitDrop > 0.005f)
            Box(group, "WireHook", new Vector3(0.000f, _suitLift - 0.5f * _suitDrop, 0.050f),
                new Vector3(0.006f, _suitDrop + 0.010f, 0.006f), steel);
        if (Hang(group, "Respirator", "avatar/accessories/head/respirator/Respirator",
                new Vector3(0.700f, -0.26f, 0.070f), 0.24f, lowerArms: false)) copies++;
        Core.Log.Msg($"[Eggs] cook gear: {copies} of 2 accessories hung.");
        // The group counts as placed when at least one of the two accessories was hung.
        return copies > 0;
    }

    /// <summary>
    /// Loads a prefab from Resources and hangs a static copy of one of its skinned meshes. The mesh
    /// is scaled uniformly so its longest bound equals size: for the respirator, a 0.3 m longest
    /// side gives scale 0.24 / 0.3 = 0.8. It returns false only when the prefab or a usable mesh is
    /// missing.
    /// </summary>
    private static bool Hang(Transform parent, string name, string resource, Vector3 peg, float size, bool lowerArms)
    {
        var asset = Resources.Load(resource);
        var prefab = asset != null ? asset.TryCast<GameObject>() : null;
        if (prefab == null)
        {
            Core.Log.Warning($"[Eggs] '{resource}' not in Resources - no {name} on the hook.");
            return false;
        }

        SkinnedMeshRenderer pick = null;
        // LOD0 before LOD1/LOD2.
        foreach (var r in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (r.sharedMesh == null) continue;
            // The first renderer with a mesh is kept as a fallback, and a LOD0 renderer replaces
            // it and ends the search.
            if (pick == null || r.name.EndsWith("LOD0")) pick = r;
            if (r.name.EndsWith("LOD0")) break;
        }

        if (pick == null)
        {
            Core.Log.Warning($"[Eggs] '{resource}' has no skinned mesh - no {name} on the hook.");
            return false;
        }

        var mesh = pick.sharedMesh;
        var bounds = mesh.bounds;
        var longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        float scale = longest > 0.0001f ? size / longest : 1f;
        // The holder carries the peg position and scale; the mesh child underneath carries the
        // rotation and the offset, so both can be adjusted separately.
        var holder = new GameObject(name);
        holder.layer = parent.gameObject.layer;
        holder.transform.SetParent(parent, false);
        holder.transform.localPosition = peg;
        holder.transform.localRotation = Quaternion.identity;
        holder.transform.localScale = Vector3.one * scale;
        var go = new GameObject(name + "_Mesh") { layer = parent.gameObject.layer };
        go.transform.SetParent(holder.transform, false);
        var turn = Quaternion.Euler(_meshEuler);
        go.transform.localRotation = turn;
        // Highest mesh point in rotated local space, taken from the eight bounds corners.
        float yMax = float.MinValue;
        var center = turn * bounds.center;
        // The three low bits of i pick the sign per axis; for example, i = 5 (binary 101) gives
        // the corner at +x, -y, +z of the extents.
        for (int i = 0; i < 8; i++)
        {
            var local = bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            yMax = Mathf.Max(yMax, (turn * local).y);
        }
        // Moves the rotated mesh so its highest point sits at the holder origin and its centre
        // lies on the holder's x and z, making it hang down from the peg.
        go.transform.localPosition = -new Vector3(center.x, yMax, center.z);
        if (lowerArms)
        {
            Flatten(holder.transform, go.transform, bounds, turn, peg.z);
            // Pushes the suit out from the wall by size·sin(tilt) so the tilted bottom clears it.
            // With 1.35 and 3 degrees, that is about 0.07 m.
            if (Mathf.Abs(_suitTilt) > 0.01f)
            {
                var pl = holder.transform.localPosition;
                holder.transform.localPosition = new Vector3(pl.x, pl.y, pl.z + size * Mathf.Sin(_suitTilt * Mathf.Deg2Rad));
            }

            holder.transform.localRotation = Quaternion.Euler(_suitTilt, 0f, _suitRoll);
        }

        // The static MeshFilter copy is used for non-suit accessories and whenever PoseArms gives
        // up, so the suit still shows in its T-pose.
        if (!lowerArms || !PoseArms(go, pick))
        {
            var plain = go.AddComponent<MeshFilter>();
            plain.sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = pick.sharedMaterials;
        }

        Core.Log.Msg(
            $"[Eggs] {name} from '{pick.name}': mesh {mesh.name} size {mesh.bounds.size}, scale {scale:0.###}.");
        return true;
    }

    /// <summary>
    /// Squashes mesh y when x is the wider of x and y, otherwise mesh x. With the default
    /// _meshEuler of (-90, 0, 0), mesh y becomes holder -z, so flattening reduces the suit's depth.
    /// The mesh is then re-centred on z, and the holder is moved to half that depth plus 2 cm, or
    /// to the peg depth if that is smaller. This leaves the suit's back about 2 cm from the group
    /// plane.
    /// </summary>
    private static void Flatten(Transform holder, Transform go, Bounds b, Quaternion turn, float pegZ)
    {
        if (_suitFlat >= 0.999f) return;
        var flat = b.size.x >= b.size.y ? new Vector3(1f, _suitFlat, 1f) : new Vector3(_suitFlat, 1f, 1f);
        go.localScale = flat;
        var d = turn * Vector3.Scale(b.center, flat);
        var lp = go.localPosition;
        go.localPosition = new Vector3(lp.x, lp.y, -d.z);
        var half = Mathf.Abs((turn * Vector3.Scale(b.extents, flat)).z) * holder.localScale.z;
        var hp = holder.localPosition;
        holder.localPosition = new Vector3(hp.x, hp.y, Mathf.Min(pegZ, half + .02f));
        Core.Log.Msg(
            $"[Eggs] suit flattened to {_suitFlat:0.00}, {2 * half:0.000} m deep.");
    }

    /// <summary>
    /// Inverted bind poses give each bone's rest transform in mesh space, and column 3 of that
    /// matrix is the bone's head position. Arm bones lie farther than share from the centre along
    /// the wider of mesh x and y, and above 60% of the height (mesh z). They go to side 1 when on
    /// the positive side and side 2 otherwise.
    /// </summary>
    private static bool PoseArms(GameObject go, SkinnedMeshRenderer pick)
    {
        var mesh = pick.sharedMesh;
        var poses = mesh.bindposes;
        int n = poses.Length;
        if (n == 0)
        {
            Core.Log.Warning(
                $"[Eggs] '{mesh.name}' has no bind poses - the suit keeps its T-pose.");
            return false;
        }
        var b = mesh.bounds;
        var side = b.size.x >= b.size.y ? Vector3.right : Vector3.up;
        var fwd = Vector3.forward;
        var center = Vector3.Dot(b.center, side);
        float share = _armShare * b.size.z, tip = Mathf.Lerp(b.min.z, b.max.z, 0.6f);
        var rest = new Matrix4x4[n];
        var limb = new int[n];
        var shoulder = new Vector3[3];
        var shoulderGap = new float[] { 0, float.MaxValue, float.MaxValue };
        string log = "";
        for (int i = 0; i < n; i++)
        {
            rest[i] = poses[i].inverse;
            var head = (Vector3)rest[i].GetColumn(3);
            float offset = Vector3.Dot(head, side) - center;
            if (Mathf.Abs(offset) < share || head.z < tip) continue;
            limb[i] = offset > 0 ? 1 : 2;
            log += $" {i}:" + (offset / b.size.z).ToString("0.00");
            // For each side, the arm bone nearest the centre line becomes that side's shoulder
            // pivot.
            if (Mathf.Abs(offset) < shoulderGap[limb[i]])
            {
                shoulderGap[limb[i]] = Mathf.Abs(offset);
                shoulder[limb[i]] = head;
            }
        }

        if (shoulderGap[1] == float.MaxValue || shoulderGap[2] == float.MaxValue)
        {
            Core.Log.Warning(
                $"[Eggs] no arm bones on both sides of '{mesh.name}' ({n} bones, arms:{log}) - the suit keeps its T-pose.");
            return false;
        }

        // Pose indices: 0 unchanged, 1 and 2 for the arms, 3 and 4 for the legs; limb[i] selects
        // one for each bone.
        var pose = new Matrix4x4[5]; // 0 for bones that keep their pose
        pose[0] = Matrix4x4.identity;
        for (int s = 1; s <= 2; s++)
        {
            // Turns the outward direction towards outward·cos(drop) - forward·sin(drop), about the
            // shoulder. At 84 degrees that is about 0.10 outward and 1.0 along -z, so the arm
            // hangs almost straight down. Side 2 gets the extra _armSkew, giving 89 degrees.
            float drop = (_armDrop + (s == 2 ? _armSkew : 0f)) * Mathf.Deg2Rad;
            var outward = s == 1 ? side : -side;
            var rotation = Quaternion.FromToRotation(outward,
                (outward * Mathf.Cos(drop) - fwd * Mathf.Sin(drop)).normalized);
            pose[s] = Matrix4x4.Translate(shoulder[s]) * Matrix4x4.Rotate(rotation) * Matrix4x4.Translate(-shoulder[s]);
        }

        float waist = b.min.z + .5f * b.size.z, slack = .02f * b.size.z;
        var top = new Vector3[5];
        var bottom = new Vector3[5];
        var found = new bool[5];
        int legBones = 0;
        // Leg bones are non-arm bones in the lower half of the mesh and more than 2% of its height
        // from the centre line. The highest and lowest head on each side mark the leg's top and
        // foot.
        for (int i = 0; i < n; i++)
        {
            if (limb[i] != 0) continue;
            var head = (Vector3)rest[i].GetColumn(3);
            float offset = Vector3.Dot(head, side) - center;
            if (head.z > waist || Mathf.Abs(offset) < slack) continue;
            int leg = offset > 0 ? 3 : 4;
            limb[i] = leg;
            legBones++;
            if (!found[leg])
            {
                top[leg] = head;
                bottom[leg] = head;
                found[leg] = true;
            }

            if (head.z > top[leg].z) top[leg] = head;
            if (head.z < bottom[leg].z) bottom[leg] = head;
        }

        for (int s = 3; s <= 4; s++)
        {
            pose[s] = Matrix4x4.identity;
            // A leg shorter than 1 cm, or one not found, keeps the identity pose.
            if (!found[s] || top[s].z - bottom[s].z < .01f) continue;
            var trouser = bottom[s] - top[s];
            float offset = Vector3.Dot(bottom[s], side) - center;
            // Moves the foot toward the centre by _legPull of its side offset, and rotates the leg
            // about its top to point there. For example, a foot 0.2 off-centre with pull 0.7 ends
            // up 0.06 off-centre.
            var swing = trouser - side * (offset * _legPull);
            var swivel = Quaternion.FromToRotation(trouser, swing);
            pose[s] = Matrix4x4.Translate(top[s]) * Matrix4x4.Rotate(swivel) * Matrix4x4.Translate(-top[s]);
        }

        if (!found[3] || !found[4])
            Core.Log.Warning(
                $"[Eggs] no leg bones on both sides of '{mesh.name}' - the legs keep their stance.");

        // Each bone gets a transform under the mesh object, equal to its limb pose times its rest
        // matrix. Because rest is the inverse of the bind pose, skinning reduces every vertex to
        // its limb's pose, and bones with pose 0 leave their vertices in place.
        var bones = new Transform[n];
        for (int i = 0; i < n; i++)
        {
            var posed = pose[limb[i]] * rest[i];
            var bone = new GameObject("Bone" + i).transform;
            bone.SetParent(go.transform, false);
            bone.localPosition = (Vector3)posed.GetColumn(3);
            bone.localRotation = posed.rotation;
            bone.localScale = posed.lossyScale;
            bones[i] = bone;
        }

        var skin = go.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = pick.sharedMesh;
        skin.bones = bones;
        skin.rootBone = go.transform;
        skin.sharedMaterials = pick.sharedMaterials;
        skin.updateWhenOffscreen = true;
        Core.Log.Msg(
            $"[Eggs] suit arms lowered {_armDrop:0}/{_armDrop + _armSkew:0} degrees, legs pulled in {_legPull:0.00}: {n} bones, {legBones} " +
            $"leg bones, arm bones{log}.");
        return true;
    }

    private static void EnsurePizza(Transform main)
    {
        // A zero spot disables the pizza, and an existing object with the pizza's name stops a
        // second one from being made.
        if (_pizzaAt == Vector3.zero) return;
        if (GameObject.Find(PizzaName) != null) return;
        var template = Template(main);
        if (template == null)
        {
            Core.Log.Warning("[Eggs] no material for the pizza.");
            return;
        }

        var at = _pizzaAt;
        string site = "nothing";
        var normal = Vector3.up;
        // Casts 60 m down from 30 m above the stored spot, ignoring triggers. The first solid hit
        // supplies the surface point and its normal.
        if (Physics.Raycast(new Vector3(at.x, at.y + 30, at.z), Vector3.down, out var hit, 60f, ~0,
                QueryTriggerInteraction.Ignore))
        {
            at = hit.point;
            normal = hit.normal;
            site = $"'{hit.collider.name}'";
        }
        else
        {
            Core.Log.Warning($"[Eggs] no roof under the pizza spot {_pizzaAt} - it floats at the stored height.");
        }

        var go = new GameObject(PizzaName);
        go.transform.position = at + normal * 0.010f;
        // Aligns up with the surface normal, applies the yaw, then turns -90 degrees about X. This
        // makes each Face's +Z normal point up, so the layer offsets at z 0.001, 0.008 and 0.016
        // become heights above the roof.
        go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0, _pizzaYaw, 0) *
                                Quaternion.Euler(-90, 0, 0);
        var crust = Paint(template, "crust", new Color(0.62f, 0.40f, 0.18f));
        Face(go.transform, "Crust", new Vector3(0, 0, 0.008f), new Vector2(0.46f, 0.46f), Disc(), crust);
        Face(go.transform, "Top", new Vector3(0, 0, 0.016f), new Vector2(0.44f, 0.44f), Disc(),
            Paint(template, "pizza", Color.white, PizzaTexture()));
        // Resetting this disc's rotation leaves its normal on -Z, which faces down after the group
        // rotation, so the underside is drawn too.
        Face(go.transform, "Under", new Vector3(0, 0, 0.001f), new Vector2(0.46f, 0.46f), Disc(), crust).localRotation =
            Quaternion.identity;
        Core.Log.Msg($"[Eggs] pizza placed on {site} at {go.transform.position}, roof normal {normal.ToString("F2")}.");
    }

    /// <summary>
    /// Prefers the renderer on rv/Main's "Interior" child and otherwise the first MeshRenderer
    /// below rv/Main, inactive ones included. Returns null when neither exists.
    /// </summary>
    private static Material Template(Transform main)
    {
        var interior = main.Find("Interior");
        var renderer = interior != null ? interior.GetComponent<Renderer>() : null;
        if (renderer == null) renderer = main.GetComponentInChildren<MeshRenderer>(true);
        return renderer != null ? renderer.sharedMaterial : null;
    }

    /// <summary>
    /// Clones the template, then clears its texture maps under both the _BaseMap and _MainTex
    /// naming schemes and disables normal mapping, so only the given colour and optional texture
    /// show. Each property is set only if the shader has it.
    /// </summary>
    private static Material Paint(Material template, string key, Color colour, Texture2D tex = null)
    {
        if (_mats.TryGetValue(key, out var cached) && cached != null) return cached;
        var m = new Material(template) { name = "RVRepairVan_Egg_" + key };
        foreach (var map in new[]
                     { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap" })
            if (m.HasProperty(map)) m.SetTexture(map, null);
        m.DisableKeyword("_NORMALMAP");
        if (tex != null)
        {
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        }

        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", colour);
        if (m.HasProperty("_Color")) m.SetColor("_Color", colour);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.25f);
        _mats[key] = m;
        return m;
    }

    private static Transform Box(Transform parent, string name, Vector3 pos, Vector3 size, Material mat)
    {
        // The Unity cube primitive is 1 m on a side, so localScale is the box's size in metres.
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.layer = parent.gameObject.layer;
        UnityEngine.Object.Destroy(go.GetComponent<Collider>()); // props never collide with anything
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = size;
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return go.transform;
    }

    private static Transform Face(Transform parent, string name, Vector3 pos, Vector2 size, Mesh mesh, Material mat)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        // The 180-degree turn about Y flips the mesh's -Z-facing front to +Z, so faces look out
        // along the group's Out direction. The mesh is 1 unit wide, so the scale equals the size.
        go.transform.localRotation = Quaternion.Euler(0, 180, 0);
        go.transform.localScale = new Vector3(size.x, size.y, 1f);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go.transform;
    }

    /// <summary>
    /// A unit square centred on the origin with UVs 0 to 1. The winding and normals make its front
    /// face -Z.
    /// </summary>
    private static Mesh Quad()
    {
        if (_quad != null) return _quad;
        var m = new Mesh { name = "RVRepairVan_EggQuad" };
        m.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f)
        };
        m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        m.RecalculateBounds();
        return _quad = m;
    }

    /// <summary>
    /// A 32-segment triangle fan around a centre vertex, with radius 0.5 so that the scale is the
    /// diameter. Its UVs map the circle onto the unit square, and the winding matches Quad.
    /// </summary>
    private static Mesh Disc()
    {
        if (_disc != null) return _disc;
        const int seg = 32;
        var verts = new Vector3[seg + 1];
        var uv = new Vector2[seg + 1];
        var normals = new Vector3[seg + 1];
        var tris = new int[seg * 3];
        verts[0] = Vector3.zero;
        uv[0] = new Vector2(0.5f, 0.5f);
        normals[0] = Vector3.back;
        for (int i = 0; i < seg; i++)
        {
            float a = i * Mathf.PI * 2f / seg;
            verts[i + 1] = new Vector3(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f, 0f);
            uv[i + 1] = new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f);
            normals[i + 1] = Vector3.back;
            tris[i * 3] = 0;
            tris[i * 3 + 1] = 1 + (i + 1) % seg;
            tris[i * 3 + 2] = 1 + i;
        }

        var m = new Mesh { name = "RVRepairVan_EggDisc" };
        m.vertices = verts;
        m.uv = uv;
        m.normals = normals;
        m.triangles = tris;
        m.RecalculateBounds();
        return _disc = m;
    }

    private static Texture2D NewTex(int w, int h, string name)
    {
        // RGBA32 with mipmaps; Clamp stops edge pixels from wrapping onto the opposite side when
        // filtered.
        return new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "RVRepairVan_Egg_" + name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear};
    }

    /// <summary>
    /// Fills the plate colour, then draws a 6 px gold frame and the three glyphs. Each glyph is 6
    /// cells wide including a gap column, which gives 17 cells in all and x0 = (256 - 204) / 2 =
    /// 26; y0 is (112 - 84) / 2 = 14. Each lit cell is painted 10 x 10 with a 1 px margin. Rows are
    /// flipped because texture row 0 is the bottom.
    /// </summary>
    private static Texture2D NumberTexture()
    {
        var t = NewTex(256, 112, "308");
        var px = new Color32[256 * 112];
        var black = new Color32(22, 22, 25, 255);
        var gold = new Color32(201, 160, 72, 255);
        for (int i = 0; i < px.Length; i++) px[i] = black;
        for (int y = 0; y < 112; y++)
            for (int x = 0; x < 256; x++)
                if (x < 6 || y < 6 || x >= 250 || y >= 106)
                    px[y * 256 + x] = gold;
        var glyphs = new[] { Glyph3, Glyph0, Glyph8 };
        int s = 12; // one glyph cell is 5x7 at 12 px: 204 px for the set
        int x0 = (256 - 17 * s) / 2;
        int y0 = (112 - 7 * s) / 2;
        for (int gi = 0; gi < 3; gi++)
        for (int cy = 0; cy < 7; cy++)
        for (int cx = 0; cx < 5; cx++)
        {
            if (glyphs[gi][cy][cx] != '1') continue;
            int gx = x0 + gi * 6 * s + cx * s, gy = y0 + (6 - cy) * s;
            for (int py = 1; py < s - 1; py++)
            for (int dx = 1; dx < s - 1; dx++)
            {
                int xx = gx + dx, yy = gy + py;
                if (xx >= 0 && yy >= 0 && xx < 256 && yy < 112) px[yy * 256 + xx] = gold;
            }
        }

        t.SetPixels32(px);
        t.Apply(true);
        return t;
    }

    /// <summary>
    /// Coordinates run from -1 to 1 at pixel centres. The eyes are circles of radius about 0.11 at
    /// (±0.32, 0.28), and the mouth is a ring band from 0.50 to 0.62 in the lower part. Everything
    /// beyond radius 0.9 is dark, which the disc's UVs crop to a thin outline.
    /// </summary>
    private static Texture2D SmileyTexture()
    {
        const int n = 128;
        var t = NewTex(n, n, "smiley");
        var px = new Color32[n * n];
        var yellow = new Color32(250, 210, 40, 255);
        var dark = new Color32(30, 25, 20, 255);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float fx = (x + .5f) / n * 2 - 1, fy = (y + .5f) / n * 2 - 1;
                float r = Mathf.Sqrt(fx * fx + fy * fy);
                bool eyes = Sq(fx + .32f, fy - .28f) < .012f || Sq(fx - .32f, fy - .28f) < .012f;
                bool mouth = r > .50f && r < .62f && fy < -.10f;
                bool ring = r > .90f;
                px[y * n + x] = (eyes || mouth || ring) ? dark : yellow;
            }

        t.SetPixels32(px);
        t.Apply(true);
        return t;
    }

    /// <summary>
    /// Red at the top and bottom with a light band over rows 21 to 43.
    /// </summary>
    private static Texture2D StripeTexture()
    {
        const int w = 128, h = 64;
        var t = NewTex(w, h, "stripe");
        var px = new Color32[w * h];
        var red = new Color32(196, 38, 40, 255);
        var wrap = new Color32(240, 236, 228, 255);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                px[y * w + x] = y > 20 && y < 44 ? wrap : red;
        t.SetPixels32(px);
        t.Apply(true);
        return t;
    }

    /// <summary>
    /// Crust colour beyond radius 0.86, with cheese inside it. Perlin noise above 0.66 adds
    /// irregular red patches, and eight fixed spots of radius about 0.11 within 0.82 are drawn in
    /// the darker shade.
    /// </summary>
    private static Texture2D PizzaTexture()
    {
        const int n = 256;
        var t = NewTex(n, n, "pizza");
        var px = new Color32[n * n];

        var crust = new Color32(196, 132, 62, 255);
        var cheese = new Color32(246, 206, 96, 255);
        var pepperoni = new Color32(186, 56, 30, 255);
        var pepperoniShade = new Color32(150, 30, 26, 255);
        Vector2[] spots =
        {
            new(.35f, .20f), new(-.30f, .40f), new(-.45f, -.20f), new(.10f, -.50f), new(.50f, -.25f), new(0f, .05f),
            new(-.05f, .62f), new(.58f, .42f)
        };
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float fx = (x + .5f) / n * 2 - 1, fy = (y + .5f) / n * 2 - 1;
                float r = Mathf.Sqrt(fx * fx + fy * fy);
                Color32 p = r > .86f ? crust : cheese;
                if (r <= .86f && Mathf.PerlinNoise(fx * 6 + 3, fy * 6 + 7) > .66f) p = pepperoni;
                if (r <= .82f)
                    foreach (var s in spots)
                        if (Sq(fx - s.x, fy - s.y) < .012f)
                        {
                            p = pepperoniShade;
                            break;
                        }

                px[y * n + x] = p;
            }

        t.SetPixels32(px);
        t.Apply(true);
        return t;
    }

    /// <summary>
    /// Squared length of (a, b); callers compare it with squared radii, such as 0.012 for about
    /// 0.11.
    /// </summary>
    private static float Sq(float a, float b) => a * a + b * b;

    /// <summary>
    /// Placement record for a prop group. Name is also the group's GameObject name, and IsGear and
    /// SyncGear find the gear group by it.
    /// </summary>
    private sealed class Spot
    {
        public string Name;
        public Vector3 Pos;
        public Vector3 Out;
        public Vector3 Up;

        public Spot(string name, Vector3 pos, Vector3 @out, Vector3 up)
        {
            Name = name;
            Pos = pos;
            Out = @out;
            Up = up;
        }
    }
}
