namespace RVRepairVan.Garage;

using System;
using System.Collections;
using System.Collections.Generic;
using WelteNia.Localization;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MelonLoader;
using RVRepairVan.Base;
using RVRepairVan.Config;
using RVRepairVan.Managers;
using RVRepairVan.Persistence;
using UnityEngine;

/// <summary>
/// The RV's categories in Marco's bodyshop menu: Interior and Workshop. While one of them is shown, the roof and the walls over the
/// furniture are switched off and the body panels spanning it are drawn see-through, so the camera looks inside.
/// </summary>
internal static class RvGarage
{
    /// <summary>
    /// These ids name the categories in the bodyshop and must not change between builds.
    /// </summary>
    internal const string InteriorCategory = "rvrepairvan.interior";
    internal const string WorkshopCategory = "rvrepairvan.workshop";

    /// <summary>Height above the floor that a piece must start above to count as roof.</summary>
    private const float RoofGap = 1.9f;

    private const float WallThickness = 0.5f;

    /// <summary>The length across the RV a thin piece needs to count as a wall.</summary>
    private const float WallLength = 2f;
    private const float InWall = 0.15f;
    private const float AboveFloor = 0.3f;
    private const float OnFloor = 0.15f;

    /// <summary>A shell piece drawn see-through, with what it had before.</summary>
    private sealed class GhostedShell
    {
        internal Renderer Renderer;
        internal Material[] Original;
        internal Material[] Clones;
        internal UnityEngine.Rendering.ShadowCastingMode Shadows;
        internal Mesh Mesh;
        internal int Layer;
    }
    private const float ShellAlpha = .14f;
    private static Shader _lit;
    private static object _drawGhosts;

    /// <summary>The pieces the interior view switches off, put back by <see cref="ShowShell"/>.</summary>
    private static readonly List<Renderer> _hidden = [];
    private static readonly List<GhostedShell> _ghosts = [];

    /// <summary>The share of the furniture's width a piece must span to count as shell.</summary>
    private const float ShellShare = .6f;

    /// <summary>Registers the Interior and Workshop categories and closes the looks category to the RV.</summary>
    internal static void Register()
    {
        try
        {
            BodyshopApi.RegisterCategory(new BodyshopCategory
            {
                Id = InteriorCategory,
                Label = L10n.T("Interior"),
                Icon = "interior",
                Order = 150,
                Garage = "marco",
                AppliesTo = v => IsRv(v),
                Note = v => L10n.T("{0} of {1} fitted", Fitted(), RvInterior.Parts.Length),
                Camera = v => Overview(),
                Entered = v =>
                {
                    HideShell();
                },
                Left = v => {
                    RvInterior.EndPreview();
                    ShowShell();
                },
                Entries = InteriorEntries,
            });

            BodyshopApi.RegisterCategory(new BodyshopCategory
            {
                Id = WorkshopCategory,
                Label = L10n.T("Workshop"),
                Icon = "workshop",
                Order = 160,
                Garage = "marco",
                AppliesTo = v => IsRv(v),
                Camera = v => Overview(),
                Entered = v =>
                {
                    HideShell();
                },
                Left = v => ShowShell(),
                Entries = WorkshopEntries,
            });

            // The stock looks category is closed to the RV.
            BodyshopApi.Gate("looks", v => IsRv(v) ? "Repair the RV first." : null);

            Core.Log.Msg("[Garage] RV categories registered at Marco's bodyshop.");
        }
        catch (Exception e)
        {
            // Registration failing is logged, not thrown, so the rest of the mod loads without a
            // garage menu.
            Core.Log.Error("[Garage] registering the RV at the bodyshop failed - the RV has no garage menu: " + e);
        }
    }

    internal static bool InGarage()
    {
        try
        {
            // Only an RV standing in Marco's garage counts; any failure reads as not in the
            // garage.
            return IsRv(BodyshopApi.VehicleIn("marco", out _));
        }
        catch (Exception e)
        {
            // A failed lookup counts as not in the garage, which leaves the offer in
            // AskMoreVisible shown.
            Core.Swallowed(nameof(RvGarage) + "." + nameof(InGarage), e);
            return false;
        }
    }

    /// <summary>Whether the offer to work on the RV is shown: the mod and its upgrades are on, the RV is repaired and it is not at the bodyshop.</summary>
    internal static bool AskMoreVisible()
    {
        if (!RVRepairVanPreferences.Enabled || !RVRepairVanPreferences.UpgradesEnabled) return false;
        if (!RepairStateStore.GetRepaired()) return false;
        return !InGarage();
    }

    /// <summary>The line for the offer in <see cref="AskMoreVisible"/>, depending on which upgrade is still missing.</summary>
    internal static string AskMoreLine()
    {
        // The lines are checked in order, so the engine line shows while the engine is missing,
        // whatever else is owned.
        if (!RvUpgrades.Owned(RvUpgrade.Engine)) return L10n.T("I can't work on her where she sits. Get the engine in first, then drive her over.");
        if (!RvUpgrades.Owned(RvUpgrade.WorkshopFloor)) return L10n.T("Park her on the lot out front, then tell me to pimp your ride. The workshop floor goes in there.");
        return L10n.T("Paint and furniture on the lot out front, crew room and loading dock right here. Just say the word.");
    }

    /// <summary>The centre of Marco's yard bay, <paramref name="fallback"/> if the garage or its yard bay is not there.</summary>
    internal static Vector3 LotPoint(Vector3 fallback)
    {
        try
        {
            var garage = BodyshopApi.Garage("marco");
	            if (garage?.Bays != null)
                foreach (var bay in garage.Bays)
                    if (bay.Id == "yard") return bay.Center;
        }
        catch (Exception e)
        {
            // With the garage missing or failing, the caller's point is used.
            Core.Swallowed(nameof(RvGarage) + "." + nameof(LotPoint), e);
        }
        return fallback;
    }

    internal static bool IsRv(LandVehicle v)
    {
        var chassisr = RvMobile.Chassis;
        // Il2Cpp wrappers are compared by their native pointer, since two wrapper objects can
        // stand for the same vehicle.
        return v != null && chassisr != null && v.Pointer == chassisr.Pointer;
    }

    private static int Fitted()
    {
        int n = 0;
        foreach (var p in RvInterior.Parts)
            if (!RvInterior.IsRemoved(p)) n++;
        return n;
    }

    /// <summary>One toggle row per piece of furniture, paid once and free to take out or put back after that, plus the cook gear row.</summary>
    private static IEnumerable<BodyshopEntry> InteriorEntries(LandVehicle v)
    {
        foreach (var p in RvInterior.Parts)
        {
            // Each lambda below keeps its own part rather than sharing the loop variable.
            var part = p;
            yield return new BodyshopEntry
            {
                Id = part.ToString().ToLowerInvariant(),
                Label = RvInterior.Label(part),
                Text = RvInterior.IsUnlocked(part)
                    ? L10n.T("Paid for. Taking it out or putting it back is free.")
                    : L10n.T("Pay once, then take it out or put it back for free."),
                Price = RvInterior.Price(part),
                Rule = PriceRule.Base,
                Toggle = true,
                Installed = _ => !RvInterior.IsRemoved(part),
                Unlocked = _ => RvInterior.IsUnlocked(part),
                Blocked = _ => RvBuildGrid.RefitBlocked(part),
                Preview = _ => RvInterior.Preview(part),
                EndPreview = _ => RvInterior.EndPreview(),
                Apply = _ => ApplyPart(part),
                Camera = _ => PartShot(part),
            };
        }

        yield return GearEntry();
    }

    /// <summary>Cook gear, free to take out or hang back.</summary>
    private static BodyshopEntry GearEntry() => new()
    {
        Id = "cookgear",
        Label = L10n.T("Cook Gear"),
        Text = L10n.T("Taking it out or putting it back is free."),
        Price = 0,
        Toggle = true,
        Installed = _ => !RvInterior.GearRemoved,
        Apply = _ => ApplyGear(),
    };

    private static string ApplyGear()
    {
        if (!RepairStateStore.GetRepaired()) return L10n.T("Repair the RV first.");
        // XOR flips that one bit of Removed, so each press toggles; Unlocked is passed through
        // unchanged, so the gear is never marked paid.
        RvInterior.HostSet(RvInterior.Unlocked, RvInterior.Removed ^ RvInterior.GearBit, "cook gear " + (RvInterior.GearRemoved ? "hung back" : "taken out") + " at the bodyshop");
        return null;
    }

    private static string ApplyPart(RvPart p)
    {
        if (!RepairStateStore.GetRepaired()) return L10n.T("Repair the RV first.");
        // The same check the menu shows as Blocked runs again here, so a refit the grid refuses is
        // never applied.
        var blocked = RvBuildGrid.RefitBlocked(p);
        if (blocked != null) return blocked;
        // OR keeps a part paid for good: with Unlocked 0 and a part value of 4 it becomes 4, and
        // stays 4 on later presses.
        var unlocked = RvInterior.Unlocked | (int)p;
        // XOR toggles the part's bit in Removed, so the same entry takes it out and puts it back.
        var removed = RvInterior.Removed ^ (int)p;
        // IsRemoved still reads the state before HostSet, so a part removed until now is the one
        // being put back.
        RvInterior.HostSet(unlocked, removed, p.ToString() + (RvInterior.IsRemoved(p) ? " put back" : " taken out") + " at the bodyshop");
        return null;
    }

    /// <summary>The workshop floor, a paid upgrade.</summary>
    private static IEnumerable<BodyshopEntry> WorkshopEntries(LandVehicle v)
    {
        yield return new BodyshopEntry
        {
            Id = "floor",
            Label = L10n.T("Workshop Floor"),
            Text = L10n.T("Build on every bit of floor the furniture leaves free."),
            Price = RVRepairVanPreferences.PriceWorkshopFloor,
            Installed = _ => RvUpgrades.Owned(RvUpgrade.WorkshopFloor),
            Apply = _ => RvUpgrades.HostGrant(RvUpgrade.WorkshopFloor),
        };
    }

    // ===================================================== interior view =====================================================

    /// <summary>What the interior camera frames: the box around every measured furniture part in the model's space, and the axis across the RV.</summary>
    private static bool Frame(out Transform model, out Bounds all, out Vector3 side)
    {
        model = RVManager.Model;
        all = default;
        side = Vector3.right;
        if (model == null) return false;
        var first = false;
        foreach (var p in RvInterior.Parts)
        {
            if (!RvInterior.Box(p, out var b)) continue;
            // The first box seeds the bounds; encapsulating into the default box would stretch it
            // to the model's origin.
            if (!first) { all = b; first = true; }
            else all.Encapsulate(b);
        }
        // With no measured part there is nothing to frame, and callers fall back to no shot or
        // keep the roof.
        if (!first) return false;
        // The side axis runs across whichever bound is longer.
        side = all.size.x < all.size.z ? Vector3.right : Vector3.forward;
        return true;
    }

    /// <summary>A shot of all the furniture, from above and to the side of its centre.</summary>
    private static MarcosBodyshop.Api.CameraShot? Overview()
    {
        if (!Frame(out var model, out var all, out var side)) return null;

        var look = all.center;
        // In model space, with the furniture centred at (0, 0, 0) and side along x, the camera
        // sits at (3.5, 6.5, 0) and looks at the centre with a 55 degree view.
        var pos = look + Vector3.up * 6.5f + side * 3.5f;
        return new MarcosBodyshop.Api.CameraShot(model.TransformPoint(pos), model.TransformPoint(look), 55f);
    }

    /// <summary>A shot of one piece, from above and to the side of it. A piece that is narrow along the length is seen from its end nearer the middle of
    /// the furniture. Without a box for the piece, the overview.</summary>
    private static MarcosBodyshop.Api.CameraShot? PartShot(RvPart p)
    {
        if (!Frame(out var model, out var all, out var side)) return null;
        if (!RvInterior.Box(p, out var b)) return Overview();

        var look = b.center;
        var pos = look + Vector3.up * 4f + side * 2.5f;
        var across = side == Vector3.right ? Vector3.forward : Vector3.right;
        // A piece under half a unit along the RV's length would be seen edge-on from the side, so
        // the camera moves to its end instead.
        if (Vector3.Dot(b.size, across) < .5f)
        {
            // The sign points from the piece towards the furniture's centre, so the camera stands
            // at the end facing the middle.
            var toSide = Vector3.Dot(all.center - b.center, across) >= 0f ? 1f : -1f;
            pos = look + Vector3.up * 3f + side * 1.5f + across * (toSide * 3f);
        }

        return new MarcosBodyshop.Api.CameraShot(model.TransformPoint(pos), model.TransformPoint(look), 55f);
    }

    /// <summary>
    /// Switches off the roof and the wall pieces at the side of the furniture, and draws the body panels that span it see-through, so the camera
    /// looks inside. Whatever was opened before is given back first.
    /// </summary>
    private static void HideShell()
    {
        // Whatever an earlier entry left hidden or see-through is given back first, so the lists
        // never hold a piece twice and a piece already off is not taken as part of the new pass.
        ShowShell();
        try
        {
            if (!Frame(out var model, out var all, out var side))
            {
                Core.Log.Warning("[Garage] the RV's furniture is not measured - the roof stays.");
                return;
            }

            var floorY = RvInterior.FloorY(model);
            // The line lies 0.2 inside the furniture's far edge on the side axis; pieces beyond it
            // count as the wall on that side.
            var roofLine = Vector3.Dot(all.max, side) - .2f;
            var roofPieces = 0;
            var wallPieces = 0;
            var shellPieces = 0;
            // The furniture's length along the RV, the measure ShellShare is taken of.
            var width = side == Vector3.right ? all.size.z : all.size.x;
            foreach (var r in model.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) continue;
                if (!LocalBox(model, r, out var local)) continue;

                var spanAcross = Vector3.Dot(local.size, side);
                var across = side == Vector3.right ? local.size.z : local.size.x;

                // A piece that starts above the roof gap is the roof.
                var isRoof = local.min.y - floorY > RoofGap;

                var isWall = false;
                // A wall must reach above the floor band, must not be cook gear, and must either
                // be a long thin panel whose centre is past the roof line or lie wholly within
                // InWall of it.
                if (!isRoof
                    && (local.max.y - floorY > AboveFloor || local.min.y - floorY > -OnFloor)
                    && !RvEasterEggs.IsGear(r.transform)
                    && ((spanAcross < .5f && across > WallLength && Vector3.Dot(local.center, side) > roofLine)
                        || Vector3.Dot(local.min, side) > roofLine - InWall))
                    isWall = true;

                // A body panel that spans most of the furniture's width and crosses the roof gap is drawn see-through rather than switched off.
                var spansBody = across > ShellShare * width;
                // A door or body panel spans over 60% of the furniture's length, is more than half
                // a unit deep across and straddles the roof gap height.
                var isDoor = spansBody && spanAcross > .5f && local.max.y - floorY > RoofGap && local.min.y - floorY < RoofGap;

                // Roof and wall tests win over the see-through test, so a piece is never both
                // switched off and ghosted.
                if (isRoof || isWall)
                {
                    r.enabled = false;
                    _hidden.Add(r);
                    if (isRoof) roofPieces++; else wallPieces++;
                }
                else if (isDoor && Ghost(r))
                    shellPieces++;
            }

            // The hatch is hidden with the shell and shown again by ShowShell.
            RvHatch.Hidden = true;
            Core.Log.Msg("[Garage] RV opened up for the camera: " + roofPieces + " roof piece(s), " + wallPieces + " wall piece(s) and the hatch hidden, " + shellPieces + " shell piece(s) see-through.");
        }
        catch (Exception e)
        {
            Core.Log.Error("[Garage] opening the RV for the camera failed: " + e);
            // A failure partway through gives back every piece already switched off or ghosted, so
            // the RV is never left half open.
            ShowShell();
        }
    }

    /// <summary>
    /// Gives back the pieces <see cref="HideShell"/> switched off or made see-through, and the hatch.
    /// </summary>
    internal static void ShowShell()
    {
        RvHatch.Hidden = false;
        var restored = 0;
        foreach (var g in _ghosts)
        {
            try
            {
                if (g.Renderer == null) continue;
                // A piece with a mesh was only switched off and drawn by DrawGhosts, so switching
                // it back on is enough; a batched piece wore the copies and needs its own
                // materials and shadows back.
                if (g.Mesh != null) g.Renderer.enabled = true;
                else
                {
                    g.Renderer.sharedMaterials = g.Original;
                    g.Renderer.shadowCastingMode = g.Shadows;
                    // Batched pieces need the refresh after their materials change, here as in
                    // Ghost.
                    RvMobile.RefreshStatic(g.Renderer);
                }
                restored++;
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Garage] giving a shell piece its own materials back failed: " + e.Message);
            }
            finally
            {
                // The see-through copies are destroyed whether or not the restore worked.
                foreach (var mat in g.Clones)
                    if (mat != null) UnityEngine.Object.Destroy(mat);
            }
        }

        // Once the list is empty, the running DrawGhosts loop ends at its next frame.
        _ghosts.Clear();
	            // With nothing switched off and nothing restored there is nothing to put back.
	            if (_hidden.Count == 0 && restored == 0) return;
	            foreach (var r in _hidden)
	                if (r != null) r.enabled = true;

	            _hidden.Clear();
    }

    /// <summary>
    /// Makes a piece see-through. A piece with a mesh is switched off and drawn by <see cref="DrawGhosts"/> with see-through copies of its materials;
    /// a statically batched piece gets the copies put on it instead.
    /// </summary>
    private static bool Ghost(Renderer r)
    {
        // The shader is looked up once and kept; a missing one is looked up again on each call.
        if (_lit == null) _lit = Shader.Find("Universal Render Pipeline/Lit");
        if (_lit == null)
        {
            Core.Log.Warning("[Garage] no URP Lit shader - the RV's body stays solid in the interior view.");
            return false;
        }

        var g = new GhostedShell { Renderer = r, Original = r.sharedMaterials, Shadows = r.shadowCastingMode, Layer = r.gameObject.layer };
        // A statically batched renderer's MeshFilter does not give its own mesh to draw, so
        // batched pieces get the copies on the renderer instead.
        if (!r.isPartOfStaticBatch)
        {
            var mf = r.GetComponent<MeshFilter>();
            g.Mesh = mf != null ? mf.sharedMesh : null;
            // Without a mesh the piece is left untouched and not listed, so ShowShell has nothing
            // to undo for it.
            if (g.Mesh == null) { Core.Log.Warning("[Garage] shell piece " + r.gameObject.name + " has no mesh to draw - it stays solid."); return false; }
        }

        g.Clones = new Material[g.Original.Length];
        for (var i = 0; i < g.Clones.Length; i++) g.Clones[i] = SeeThrough(g.Original[i]);
        // A piece with a mesh is switched off and drawn below; a batched one wears the copies itself.
        if (g.Mesh != null) r.enabled = false;
	        else
	        {
	            r.sharedMaterials = g.Clones;
	            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
	            RvMobile.RefreshStatic(r);
	        }

        _ghosts.Add(g);
	        // Only one drawing loop runs; a loop already running picks up the new piece from the
	        // list.
	        if (g.Mesh != null && _drawGhosts == null) _drawGhosts = MelonCoroutines.Start(DrawGhosts());
        return true;
    }

    /// <summary>
    /// Draws the see-through copies every frame while there are any, one DrawMesh per submesh. Only one pass runs at a time, and it ends once the
    /// list is empty. A failed draw is logged once.
    /// </summary>
    private static IEnumerator DrawGhosts()
    {
        var failures = 0;
        while (_ghosts.Count > 0)
        {
            foreach (var g in _ghosts)
            {
                if (g.Mesh == null || g.Renderer == null) continue;
                var m = g.Renderer.transform.localToWorldMatrix;
                // The count stops at whichever is smaller, the copies or the submeshes, so neither
                // index runs past its end.
                for (var i = 0; i < g.Clones.Length && i < g.Mesh.subMeshCount; i++)
                {
                    try { Graphics.DrawMesh(g.Mesh, m, g.Clones[i], g.Layer, null, i, null, false, true); }
                    catch (Exception e) { if (failures++ == 0) Core.Log.Error("[Garage] drawing the see-through shell failed: " + e.Message); }
                }
            }
            yield return null;
        }
        // Cleared so the next Ghost starts a fresh loop after this one ended.
        _drawGhosts = null;
    }

    /// <summary>
    /// A new see-through URP Lit material carrying the piece's texture and colour, so nothing else shares it.
    /// </summary>
    private static Material SeeThrough(Material src)
    {
        var m = new Material(_lit) { name = "RVRepairVan_Shell" };
        if (src != null)
        {
            // URP materials keep their texture in _BaseMap, older ones in _MainTex; either ends up
            // in the copy's _BaseMap.
            if (src.HasProperty("_BaseMap") && src.GetTexture("_BaseMap") != null) m.SetTexture("_BaseMap", src.GetTexture("_BaseMap"));
            else if (src.HasProperty("_MainTex") && src.GetTexture("_MainTex") != null) m.SetTexture("_BaseMap", src.GetTexture("_MainTex"));
            var c = src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor") : src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            // The piece's own alpha is scaled, so an opaque panel at 1 ends at 0.14.
            c.a *= ShellAlpha;
            m.SetColor("_BaseColor", c);
        }
        else
            m.SetColor("_BaseColor", new Color(1f, 1f, 1f, ShellAlpha));

        // The colour's alpha only shows once the material is set up as transparent.
        RvInterior.MakeTransparent(m);
        return m;
    }

    // ====================================================================================================================

    /// <summary>The piece's box in the model's own space, from <see cref="RvMobile.ModelBox"/>.</summary>
    private static bool LocalBox(Transform model, Renderer r, out Bounds box)
    {
        return RvMobile.ModelBox(r, model, out box);
    }
}
