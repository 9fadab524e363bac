/*
 * Registers two RV menus in Marco's garage through the bodyshop API and supplies their callbacks.
 * Interior entries flip part bits through RvInterior's host message, the workshop entry grants an
 * upgrade, and the camera callbacks frame shots from the box around all measured interior parts.
 * Entering either menu runs HideShell, which measures each enabled renderer under the RV model
 * against the floor and that box, switches off roof and wall pieces and ghosts thick shell pieces;
 * leaving runs ShowShell, which undoes both. The hidden and ghosted lists are the state shared
 * between those two, and ghosts outside a static batch are redrawn each frame by a coroutine that
 * stops once the list empties. A Harmony prefix on Marco's recovery hands the RV to RvRecovery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using WelteNia;
using WelteNia.Localization;
using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MarcosBodyshop.Api;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using RVRepairVan.Base;
using RVRepairVan.Config;
using RVRepairVan.Managers;
using RVRepairVan.Persistence;

namespace RVRepairVan.Garage
{
    /// The two garage menus Marco's bodyshop offers for the RV: the interior parts and
    /// the workshop floor. While one of them is open, the RV's shell is opened up so the
    /// camera can see the furniture.
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://code.example/RVRepairVan, not decompiled code.")]
    internal static class RvGarage
    {
        /// <summary>
        /// Category ids handed to the bodyshop API; both menus sit under the garage id "marco" and
        /// apply only to a vehicle IsRv accepts.
        /// </summary>
        internal const string InteriorCategory = "rvrepairvan.interior";
        internal const string WorkshopCategory = "rvrepairvan.workshop";

        /// <summary>
        /// Any exception from the API is caught and logged here and not rethrown, so a failure
        /// leaves the RV without garage menus.
        /// </summary>
        internal static void Register()
        {
            try
            {
                // Leaving the interior menu ends any open part preview first, then restores the
                // shell that Entered took apart.
                BodyshopApi.RegisterCategory(new BodyshopCategory
                {
                    Id = InteriorCategory,
                    Label = L10n.T("Interior"),
                    Icon = "interior",
                    Order = 150,
                    Garage = "marco",
                    AppliesTo = IsRv,
                    // The tab shows how many of the interior parts are fitted.
                    Note = _ => L10n.T("{0} of {1} fitted", Fitted(), RvInterior.Parts.Length),
                    Camera = _ => Overview(),
                    // Looking inside means the shell has to come off.
                    Entered = _ => HideShell(),
                    Left = _ => { RvInterior.EndPreview(); ShowShell(); },
                    Entries = InteriorEntries
                });
                // The workshop menu shares the overview camera and the opened-up shell, but has no
                // note and no previews.
                BodyshopApi.RegisterCategory(new BodyshopCategory
                {
                    Id = WorkshopCategory,
                    Label = L10n.T("Workshop"),
                    Icon = "workshop",
                    Order = 160,
                    Garage = "marco",
                    AppliesTo = IsRv,
                    Camera = _ => Overview(),
                    Entered = _ => HideShell(),
                    Left = _ => ShowShell(),
                    Entries = WorkshopEntries
                });
                BodyshopApi.Gate("looks", v => IsRv(v) ? "" : null);
                Core.Log.Msg("[Garage] RV categories registered at Marco's bodyshop.");
            }
            catch (Exception err)
            {
                Core.Log.Error("[Garage] registering the RV at the bodyshop failed - the RV has no garage menu: " + err);
            }
        }

        /// The vehicle the garage is working on is our truck.
        internal static bool IsRv(LandVehicle v)
        {
            // Native Il2Cpp pointers are compared rather than managed references, since two
            // wrapper objects can stand for the same game vehicle; a null chassis or null vehicle
            // never matches.
            LandVehicle rv = RvMobile.Chassis;
            return v != null && rv != null && v.Pointer == rv.Pointer;
        }

        /// Whether the vehicle standing in Marco's garage is the RV.
        internal static bool InGarage()
        {
            // Any exception from the bodyshop lookup counts as the RV not being in the garage.
            try { return IsRv(BodyshopApi.VehicleIn("marco", out _)); }
            catch (Exception e) { Core.Swallowed("RvGarage.InGarage", e); return false; }
        }

        /// Marco offers more work on the repaired RV only while she is not already in his garage.
        internal static bool AskMoreVisible()
        {
            // The settings and the repair state are checked before the garage lookup; any failing
            // check hides the offer.
            if (!RVRepairVanPreferences.Enabled || !RVRepairVanPreferences.UpgradesEnabled)
                return false;
            if (!RepairStateStore.GetRepaired())
                return false;
            return !InGarage();
        }

        /// <summary>
        /// Picks Marco's line by progress: no engine yet, engine but no workshop floor, or both
        /// owned.
        /// </summary>
        internal static string AskMoreLine()
        {
            if (!RvUpgrades.Owned(RvUpgrade.Engine))
                return L10n.T("I can't work on her where she sits. Get the engine in first, then drive her over.");
            if (!RvUpgrades.Owned(RvUpgrade.WorkshopFloor))
                return L10n.T("Park her on the lot out front, then tell me to pimp your ride. The workshop floor goes in there.");
            return L10n.T("Paint and furniture on the lot out front, crew room and loading dock right here. Just say the word.");
        }

        /// The centre of Marco's yard bay, falling back to the given point when the
        /// bay cannot be found.
        internal static Vector3 LotPoint(Vector3 fallback)
        {
            try
            {
                // A missing garage, bay list or "yard" bay, or any exception, gives back the
                // fallback unchanged.
                BodyshopGarage garage = BodyshopApi.Garage("marco");
                if (garage?.Bays != null)
                    foreach (BodyshopBay bay in garage.Bays)
                        if (bay.Id == "yard") return bay.Center;
            }
            catch (Exception e) { Core.Swallowed("RvGarage.LotPoint", e); }
            return fallback;
        }

        /// How many of the interior parts the RV has in - the score the tab shows.
        private static int Fitted()
        {
            // Counts parts not marked removed; with five parts and two removed the tab reads 3 of
            // 5 fitted.
            int n = 0;
            foreach (RvPart p in RvInterior.Parts)
                if (!RvInterior.IsRemoved(p)) n++;
            return n;
        }

        private static IEnumerable<BodyshopEntry> InteriorEntries(LandVehicle v)
        {
            foreach (RvPart p in RvInterior.Parts)
            {
                // Id is the lowercased enum name; Blocked and ApplyPart both ask
                // RvBuildGrid.RefitBlocked, and ApplyPart hands back its non-null text as the
                // result.
                yield return new BodyshopEntry
                {
                    Id = p.ToString().ToLowerInvariant(),
                    Label = RvInterior.Label(p),
                    Text = RvInterior.IsUnlocked(p)
                        ? L10n.T("Paid for. Taking it out or putting it back is free.")
                        : L10n.T("Pay once, then take it out or put it back for free."),
                    Price = RvInterior.Price(p),
                    // Fitting costs the piece's price once; taking it out and putting it
                    // back again never costs anything.
                    Rule = PriceRule.Base,
                    Toggle = true,
                    Installed = _ => !RvInterior.IsRemoved(p),
                    Unlocked = _ => RvInterior.IsUnlocked(p),
                    Blocked = _ => RvBuildGrid.RefitBlocked(p),
                    // Look first - its own spot gets framed while the lid is open.
                    Preview = _ => RvInterior.Preview(p),
                    EndPreview = _ => RvInterior.EndPreview(),
                    Apply = _ => ApplyPart(p),
                    Camera = _ => PartShot(p)
                };
            }
            // The cook gear entry always comes after every part entry.
            yield return GearEntry();
        }

        /// <summary>
        /// A free toggle with no unlock step, so it has no Unlocked, Blocked or preview callbacks.
        /// </summary>
        private static BodyshopEntry GearEntry() => new BodyshopEntry
        {
            Id = "cookgear",
            Label = L10n.T("Cook Gear"),
            Text = L10n.T("Taking it out or putting it back is free."),
            Price = 0,
            Toggle = true,
            Installed = _ => !RvInterior.GearRemoved,
            Apply = _ => ApplyGear()
        };

        /// <summary>
        /// Returns null once the change is sent, or a message when the RV is not repaired, like
        /// ApplyPart.
        /// </summary>
        private static string ApplyGear()
        {
            // Unlocked is passed on unchanged and a fixed bit of Removed is flipped by XOR; the
            // log text reads GearRemoved before the call, so it names the change about to happen.
            if (!RepairStateStore.GetRepaired()) return L10n.T("Repair the RV first.");
            // The flag rides the same host message the furniture does; only the bit differs.
            RvInterior.HostSet(RvInterior.Unlocked,
                RvInterior.Removed ^ RvInterior.GearBit,
                "cook gear " + (RvInterior.GearRemoved ? "hung back" : "taken out") + " at the bodyshop");
            return null;
        }

        private static string ApplyPart(RvPart p)
        {
            if (!RepairStateStore.GetRepaired()) return L10n.T("Repair the RV first.");
            // A refit the build grid blocks returns its reason and sends nothing.
            string refit = RvBuildGrid.RefitBlocked(p);
            if (refit != null) return refit;
            // Unlocked stays once unlocked (already on if this was the unlocking press);
            // Removed is just toggled - removing is free, putting it back never costs again.
            int unlocked = RvInterior.Unlocked | (int)p;
            int removed = RvInterior.Removed ^ (int)p;
            // The message is built before HostSet runs, so IsRemoved still reports the old state:
            // a removed part logs put back.
            RvInterior.HostSet(unlocked, removed,
                p + (RvInterior.IsRemoved(p) ? " put back" : " taken out") + " at the bodyshop");
            return null;
        }

        private static IEnumerable<BodyshopEntry> WorkshopEntries(LandVehicle v)
        {
            // A single entry without Toggle; Installed turns true once the floor upgrade is owned.
            yield return new BodyshopEntry
            {
                Id = "floor",
                Label = L10n.T("Workshop Floor"),
                Text = L10n.T("Build on every bit of floor the furniture leaves free."),
                Price = RVRepairVanPreferences.PriceWorkshopFloor,
                Installed = _ => RvUpgrades.Owned(RvUpgrade.WorkshopFloor),
                Apply = _ => RvUpgrades.HostGrant(RvUpgrade.WorkshopFloor)
            };
        }

        // The RV's model, the box around all interior parts in the model's own space, and
        // the side the camera steps out to (along the box's shorter horizontal axis).
        private static bool Frame(out Transform model, out Bounds all, out Vector3 side)
        {
            // Merges the boxes of every part RvInterior can measure; with no model or no measured
            // part it returns false and callers give no shot.
            model = RVManager.Model;
            all = default;
            side = Vector3.right;
            if (model == null) return false;
            bool any = false;
            foreach (RvPart p in RvInterior.Parts)
                if (RvInterior.Box(p, out Bounds b)) { if (!any) { all = b; any = true; } else all.Encapsulate(b); }
            if (!any) return false;
            // With a box 2 wide on x and 6 long on z, side is x, so the camera steps out across
            // the RV's narrow axis.
            side = all.size.x < all.size.z ? Vector3.right : Vector3.forward;
            return true;
        }

        /// The wide look the garage hands the camera while the menu is open.
        private static CameraShot? Overview()
        {
            // Eye and aim are built in model space and converted to world space, so the shot
            // follows the RV wherever it stands; the eye sits 6.5 up and 3.5 out from the
            // furniture's centre.
            if (!Frame(out Transform model, out Bounds all, out Vector3 side)) return null;
            Vector3 aim = all.center;
            Vector3 eye = aim + Vector3.up * 6.5f + side * 3.5f;
            return new CameraShot(model.TransformPoint(eye), model.TransformPoint(aim), 55f);
        }

        /// The close-up of one part; without a box of its own the overview is used.
        private static CameraShot? PartShot(RvPart p)
        {
            if (!Frame(out Transform model, out Bounds all, out Vector3 side)) return null;
            // A part without its own box falls back to the wide shot.
            if (!RvInterior.Box(p, out Bounds mine)) return Overview();
            Vector3 aim = mine.center;
            Vector3 eye = aim + Vector3.up * 4f + side * 2.5f;
            // across is the other horizontal axis, the long one Frame did not pick.
            Vector3 across = side == Vector3.right ? Vector3.forward : Vector3.right;
            // A part that is thin across the RV is looked at from the end of the RV
            // toward the furniture's middle.
            if (Vector3.Dot(mine.size, across) < 0.5f)
            {
                // step points toward the furniture's centre: a part centred at 2.5 along across
                // with the furniture centred at 0 gives step -1, putting the eye at -0.5, 3 units
                // in from the part.
                float step = Vector3.Dot(all.center - mine.center, across) >= 0f ? 1f : -1f;
                eye = aim + Vector3.up * 3f + side * 1.5f + across * (step * 3f);
            }
            return new CameraShot(model.TransformPoint(eye), model.TransformPoint(aim), 55f);
        }

        // ------- see-through look -------
        //
        // Per shell renderer, one of three, all measured in the model's own space:
        //
        //    off        everything that starts above the roof line, and the wall pieces on
        //               the camera's side of the furniture.
        //    alpha      wide, thick pieces that reach through the roof line from below get
        //               a faded copy of their own materials.
        //    as is      everything else.
        private const float RoofGap = 1.9f;      // floor + this = the roof line
        private const float WallThickness = .5f; // wall panels are thinner than this
        private const float WallLength = 2f;     // ... and longer than this
        private const float InWall = .15f;       // pieces starting deeper below the floor than this only count when they reach up
        private const float AboveFloor = .3f;    // a piece reaching higher than this above the floor counts
        private const float OnFloor = .15f;      // how far inside the furniture's edge a wall piece may start
        private const float ShellAlpha = .14f;   // how much of the body's own colour survives a copy
        private const float ShellShare = .6f;    // shell pieces spanning more than this share of the furniture get a copy

        /// <summary>
        /// _hidden holds the renderers HideShell switched off and _ghosts the see-through pieces;
        /// only ShowShell empties them.
        /// </summary>
        private static readonly List<Renderer> _hidden = new List<Renderer>();
        private static readonly List<GhostedShell> _ghosts = new List<GhostedShell>();
        /// <summary>
        /// _lit caches the URP Lit shader after its first lookup; _drawGhosts holds the running
        /// draw coroutine and is null while none runs.
        /// </summary>
        private static Shader _lit;
        private static object _drawGhosts;

        /// One shell renderer with its original look, paired with the see-through
        /// clones we draw the same piece with, so it can be given back untouched.
        private sealed class GhostedShell
        {
            internal Renderer Renderer;
            /// <summary>
            /// ShowShell puts Original and Shadows back on a statically batched piece and destroys
            /// every clone in Clones.
            /// </summary>
            internal Material[] Original;
            internal Material[] Clones;
            internal ShadowCastingMode Shadows;
            // Set for pieces outside a static batch: the renderer is switched off and
            // its mesh drawn with the see-through materials each frame.
            internal Mesh Mesh;
            /// <summary>
            /// Read once when ghosting and passed to every DrawMesh call for this piece.
            /// </summary>
            internal int Layer;
        }

        private static void HideShell()
        {
            ShowShell();   // never stack a second set of copies over the first
            try
            {
                // Without a model or measured furniture nothing is hidden and the hatch is left as
                // it is.
                if (!Frame(out Transform model, out Bounds all, out Vector3 side))
                {
                    Core.Log.Warning("[Garage] the RV's furniture is not measured - the roof stays.");
                    return;
                }
                // The floor's surface and the furniture's far edge toward the camera - both
                // in the model's own space, the one everything else is measured in.
                float floor = RvInterior.FloorY(model);
                // edge lies 0.2 inside the furniture's far face along side; both wall tests
                // compare against it.
                float edge = Vector3.Dot(all.max, side) - .2f;
                int hidden = 0, cut = 0, copies = 0;
                // Only active renderers are collected and disabled ones are skipped, so pieces
                // already off are neither hidden nor later switched on by ShowShell.
                var shell = model.GetComponentsInChildren<Renderer>(false);
                // floorSpan is the furniture's length along the long axis, the measure ShellShare
                // is taken of.
                float floorSpan = side == Vector3.right ? all.size.z : all.size.x;
                foreach (Renderer r in shell)
                {
                    if (r == null || !r.enabled || !LocalBox(model, r, out Bounds b)) continue;
                    // With the floor at 0, a piece from 2.1 to 2.4 has bottom 2.1 above RoofGap
                    // and is hidden as roof; one from 0.2 to 2.3 that is 5 long against a 6 long
                    // floor (over 3.6) and 1 thick reaches through the roof line and is ghosted.
                    float top = b.max.y - floor;                      // its highest spot
                    float bottom = b.min.y - floor;                   // its lowest spot
                    // thickness runs along the camera's side axis and span along the other
                    // horizontal axis.
                    float thickness = Vector3.Dot(b.size, side);
                    float span = side == Vector3.right ? b.size.z : b.size.x;
                    // Roof: everything that starts above the roof line.
                    bool high = bottom > RoofGap;
                    // Wall: a thin, long panel past the furniture's edge, or anything that
                    // starts there. Cook gear always stays.
                    bool wall = !high && (top > AboveFloor || bottom > -InWall)
                        && !RvEasterEggs.IsGear(r.transform)
                        && ((thickness < WallThickness && span > WallLength && Vector3.Dot(b.center, side) > edge)
                            || Vector3.Dot(b.min, side) > edge - OnFloor);
                    // Shell: a wide, thick piece reaching through the roof line from below.
                    bool deep = !high && !wall && bottom < RoofGap && top > RoofGap
                        && span > ShellShare * floorSpan && thickness > WallThickness;
                    // A ghost that fails leaves the piece solid and uncounted; it is not hidden
                    // instead.
                    if (deep)
                    {
                        if (Ghost(r)) copies++;      // body's own colours, faded
                    }
                    else if (high || wall)
                    {
                        // Switched-off renderers are listed so ShowShell turns exactly these back
                        // on.
                        r.enabled = false;
                        _hidden.Add(r);
                        if (high) hidden++; else cut++;
                    }
                }
                // The hatch is hidden only once the loop finishes without an exception.
                RvHatch.Hidden = true;
                Core.Log.Msg("[Garage] RV opened up for the camera: " + hidden + " roof piece(s), " + cut
                    + " wall piece(s) and the hatch hidden, " + copies + " shell piece(s) see-through.");
            }
            catch (Exception e)
            {
                Core.Log.Error("[Garage] opening the RV for the camera failed: " + e);
                // A failure part way through restores whatever was already hidden or ghosted.
                ShowShell();
            }
        }

        // Gives every hidden or see-through shell piece its own look back, and the hatch too.
        // The pieces are never destroyed, only switched off.
        internal static void ShowShell()
        {
            // The hatch flag is cleared first, even when nothing else was changed.
            RvHatch.Hidden = false;
            int ghosts = 0;
            foreach (GhostedShell s in _ghosts)
            {
                try
                {
                    if (s.Renderer == null) continue;
                    // Mesh-drawn pieces only need their renderer back on; their own materials were
                    // never replaced.
                    if (s.Mesh != null) s.Renderer.enabled = true;
                    else
                    {
                        s.Renderer.sharedMaterials = s.Original;
                        s.Renderer.shadowCastingMode = s.Shadows;
                        RvMobile.RefreshStatic(s.Renderer);
                    }
                    ghosts++;
                }
                catch (Exception e) { Core.Log.Warning("[Garage] giving a shell piece its own materials back failed: " + e.Message); }
                finally
                {
                    // Clones are destroyed in finally, so they go even when restoring the renderer
                    // throws.
                    foreach (Material m in s.Clones)
                        if (m != null) UnityEngine.Object.Destroy(m);
                }
            }
            // Emptying the list ends DrawGhosts at its next check.
            _ghosts.Clear();
            if (_hidden.Count == 0 && ghosts == 0) return;
            foreach (Renderer r in _hidden)
                if (r != null) r.enabled = true;
            _hidden.Clear();
        }

        /// Turns one renderer see-through: a faded clone of each of its materials is made;
        /// with a mesh of its own the renderer is switched off and the mesh drawn with the
        /// clones each frame, a statically batched piece wears the clones itself.
        private static bool Ghost(Renderer r)
        {
            // Looked up once; while it is missing every ghost attempt fails and the piece stays
            // solid.
            if (_lit == null) _lit = Shader.Find("Universal Render Pipeline/Lit");
            if (_lit == null)
            {
                Core.Log.Warning("[Garage] no URP Lit shader - the RV's body stays solid in the interior view.");
                return false;
            }
            // Materials, shadow mode and layer are recorded before anything on the renderer
            // changes.
            var s = new GhostedShell
            {
                Renderer = r,
                Original = r.sharedMaterials,
                Shadows = r.shadowCastingMode,
                Layer = r.gameObject.layer
            };
            // Pieces outside a static batch are drawn by the ghost pass from their own mesh.
            if (!r.isPartOfStaticBatch)
            {
                // A non-batched piece needs a shared mesh from its MeshFilter; without one nothing
                // is changed and false is returned.
                MeshFilter mf = r.GetComponent<MeshFilter>();
                s.Mesh = mf != null ? mf.sharedMesh : null;
                if (s.Mesh == null)
                {
                    Core.Log.Warning("[Garage] shell piece " + r.gameObject.name + " has no mesh to draw - it stays solid.");
                    return false;
                }
            }
            // One clone per material slot, index for index, so sub-mesh i is drawn with the clone
            // of slot i.
            s.Clones = new Material[s.Original.Length];
            for (int i = 0; i < s.Clones.Length; i++) s.Clones[i] = SeeThrough(s.Original[i]);
            if (s.Mesh != null) r.enabled = false;
            else
            {   // a statically batched piece takes the see-through materials in its own
                // slots, without shadows; ShowShell gives its materials and shadows back
                r.sharedMaterials = s.Clones;
                r.shadowCastingMode = ShadowCastingMode.Off;
                RvMobile.RefreshStatic(r);
            }
            _ghosts.Add(s);
            // Started only for a mesh-drawn ghost while none runs; later ghosts join the same loop
            // through _ghosts.
            if (s.Mesh != null && _drawGhosts == null)
                _drawGhosts = MelonCoroutines.Start(DrawGhosts());
            return true;
        }

        /// Draws every ghosted mesh once per frame with its see-through materials in the
        /// renderer's own pose, for as long as there are ghosted pieces.
        private static IEnumerator DrawGhosts()
        {
            // Only the first draw failure is logged, so a broken mesh cannot fill the log every
            // frame.
            int failures = 0;
            while (_ghosts.Count > 0)
            {
                foreach (GhostedShell s in _ghosts)
                {
                    if (s.Mesh == null || s.Renderer == null) continue;
                    // The matrix is read each frame, so the clone follows the renderer if the RV
                    // moves while the menu is open.
                    Matrix4x4 world = s.Renderer.transform.localToWorldMatrix;
                    // Draws as many sub-meshes as there are both clones and sub-meshes: three
                    // materials on a two-part mesh draw two.
                    for (int sub = 0; sub < s.Clones.Length && sub < s.Mesh.subMeshCount; sub++)
                    {
                        try
                        {
                            // No camera is given, so every camera draws it; it casts no shadow but
                            // still receives shadows.
                            Graphics.DrawMesh(s.Mesh, world, s.Clones[sub], s.Layer,
                                null, sub, null, false, true);
                        }
                        catch (Exception e)
                        {
                            if (failures++ == 0)
                                Core.Log.Error("[Garage] drawing the see-through shell failed: " + e.Message);
                        }
                    }
                }
                // DrawMesh only draws for the current frame, so the loop waits one frame and
                // repeats.
                yield return null;
            }
            // Reset so the next Ghost call starts a fresh coroutine.
            _drawGhosts = null;
        }

        /// A transparent URP Lit material made out of the original one, copying its
        /// albedo map and tint (at most 14% visible of the original). URP reads _BaseMap
        /// as the albedo map; a legacy _MainTex is copied into it.
        private static Material SeeThrough(Material src)
        {
            var m = new Material(_lit) { name = "RVRepairVan_Shell" };
            // A null slot gets plain white at ShellAlpha; otherwise _BaseMap wins over _MainTex,
            // and with neither the clone has no texture.
            if (src != null)
            {
                if (src.HasProperty("_BaseMap") && src.GetTexture("_BaseMap") != null)
                    m.SetTexture("_BaseMap", src.GetTexture("_BaseMap"));
                else if (src.HasProperty("_MainTex") && src.GetTexture("_MainTex") != null)
                    m.SetTexture("_BaseMap", src.GetTexture("_MainTex"));       // legacy material
                Color c = src.HasProperty("_BaseColor") ? src.GetColor("_BaseColor")
                    : src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
                // Only alpha is scaled: an opaque colour with alpha 1 ends at 0.14 and keeps its
                // hue.
                c.a *= ShellAlpha;
                m.SetColor("_BaseColor", c);
            }
            else m.SetColor("_BaseColor", new Color(1f, 1f, 1f, ShellAlpha));
            RvInterior.MakeTransparent(m);
            return m;
        }

        /// A renderer's bounds in the model's own space (distances from the floor are
        /// measured against these).
        private static bool LocalBox(Transform model, Renderer r, out Bounds box)
        {
            return RvMobile.ModelBox(r, model, out box);
        }
    }

    /// When Marco recovers the vehicle last driven and it is the RV, the RV is parked in
    /// his yard (or sent home) instead of the game's own recovery.
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://code.example/RVRepairVan, not decompiled code.")]
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.CharacterClasses.Marco), "RecoverVehicle")]
    internal static class RvRecoveryPatch
    {
        /// <summary>
        /// Returning false skips the game's RecoverVehicle; any vehicle that is not the RV, or a
        /// Recover that reports false, lets the game's own recovery run.
        /// </summary>
        private static bool Prefix()
        {
            try
            {
                // With no local player the vehicle is null and IsRv rejects it.
                Il2CppScheduleOne.Vehicles.LandVehicle v = Player.Local != null ? Player.Local.LastDrivenVehicle : null;
                if (!RvGarage.IsRv(v)) return true;     // Marco's own cars keep his own crew
                return !RvRecovery.Recover(v);
            }
            catch (Exception e)
            {
                Core.Log.Error("[Garage] Marco's recovery of the RV failed - the game's own runs and may wedge it: " + e);
                return true;
            }
        }
    }
}
