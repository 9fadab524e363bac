using System.Collections;
using System.Collections.Generic;
using WelteNia;
using RVRepairVan.Managers;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;

namespace RVRepairVan.Base;

[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/RVRepairVan, not decompiled code.")]
internal static class RvSavePoint
{
    private const string Name = "RVRepairVan_SavePoint";

    // where the intercom goes, in the space of 'rv/Main', and the direction it faces
    private static Vector3 _local = new(0.98f, 1.563f, 0.12f);
    private static Vector3 _facing = new(0f, -1f, 0f);

    private static object _draw;
    // the clone's static-batched parts: their meshes belong to the source's batch, so they are redrawn
    // at the clone every frame, one submesh per material
    private static readonly List<Part> _parts = new();

    private sealed class Part
    {
        public Transform Clone;
        public Mesh Mesh;
        public Material[] Materials;
        public int FirstSubMesh;
        public int Layer;
        public Matrix4x4 Bake; // batch root space -> the part's own local space
    }

    internal static void Ensure()
    {
        try
        {
            var model = RVManager.Model;
            if (model == null) return;
            var parent = model.Find("rv/Main");
            if (parent == null)
            {
                Core.Log.Warning("[SavePoint] 'rv/Main' not found under the RV model - the RV has no save intercom.");
                return;
            }
            // One clone per model: a second apply finds it by name and stops here.
            if (parent.Find(Name) != null) return;

            // copy a vanilla intercom, never our own clone
            var template = FindTemplate();
            if (template == null)
            {
                Core.Log.Warning("[SavePoint] no vanilla save intercom in the scene - the RV has none; retrying on the next apply.");
                return; // retried on the next apply
            }

            // The clone is made under 'rv/Main' with worldPositionStays false, so its local pose
            // comes from Place and not from the source's world pose.
            var clone = Object.Instantiate(template.gameObject, parent, false);
            clone.name = Name;
            clone.SetActive(true);

            // keep the source's world size under the new parent
            float scale = template.transform.lossyScale.x / Mathf.Max(0.0001f, parent.lossyScale.x);
            clone.transform.localScale = Vector3.one * scale;
            Place(clone.transform);

            var drawn = TakeModel(template.transform, clone.transform);
            Core.Log.Msg("[SavePoint] save intercom placed in the RV (copied from '" + Path(template.transform) + "', scale " + scale.ToString("0.###") + ", " + drawn + " batched part(s) redrawn).");
        }
        catch (System.Exception ex) { Core.Log.Error("[SavePoint] placing the save intercom failed: " + ex); }
    }

    private static void Place(Transform t)
    {
        var up = Vector3.forward;
        t.localPosition = _local;
        // The intercom's up is the parent's forward axis, and it faces along _facing; the cross
        // product supplies the look direction that satisfies both.
        t.localRotation = Quaternion.LookRotation(Vector3.Cross(-_facing, up), up);
    }

    // an active intercom first, else the first inactive one; our own clone is skipped
    private static SavePoint FindTemplate()
    {
        SavePoint fallback = null;
        foreach (var other in Object.FindObjectsOfType<SavePoint>(true))
        {
            // Skipping by name stops a later apply from copying a clone that may already have
            // hidden or redrawn parts.
            if (other == null || other.gameObject.name == Name) continue;
            if (other.gameObject.activeInHierarchy) return other;
            if (fallback == null) fallback = other;
        }
        return fallback;
    }

    // Hide the clone's static-batched renderers and redraw the source's meshes at the clone instead;
    // returns the number of redrawn parts.
    private static int TakeModel(Transform source, Transform clone)
    {
        // Only the newest clone is redrawn; the parts of any earlier clone are dropped here.
        _parts.Clear();
        foreach (var r in source.GetComponentsInChildren<Renderer>(true))
        {
            var copy = clone.Find(RelativePath(source, r.transform));
            var cr = copy != null ? copy.GetComponent<Renderer>() : null;
            if (cr == null)
            {
                Core.Log.Warning("[SavePoint] no clone of renderer '" + r.name + "' - that part stays invisible.");
                continue;
            }
            if (!r.isPartOfStaticBatch)
            {
                cr.enabled = true; // not batched: the clone draws it itself
                cr.forceRenderingOff = false;
                continue;
            }
            // A batched renderer on the clone would draw nothing useful, because its mesh is the
            // source's combined batch, so it is hidden and redrawn by Draw.
            cr.forceRenderingOff = true;
            // Parts whose name has "_LOD" but does not end in "_LOD0" stay hidden and are never
            // redrawn, so one copy of each LOD set is drawn.
            if (r.name.Contains("_LOD") && !r.name.EndsWith("_LOD0")) continue;
            // batched: redraw the source mesh, only LOD0 of an LOD set
            var mr = r.TryCast<MeshRenderer>();
            var mf = r.GetComponent<MeshFilter>();
            var sm = mf != null ? mf.sharedMesh : null;
            if (mr == null || sm == null)
            {
                Core.Log.Warning("[SavePoint] batched part '" + r.name + "' has no mesh - it stays invisible.");
                continue;
            }
            var batch = r.staticBatchRootTransform;
            var mats = r.sharedMaterials;
            _parts.Add(new Part
            {
                Clone = copy,
                Mesh = sm,
                Materials = new Material[mats.Length],
                FirstSubMesh = mr.subMeshStartIndex, // combined-mesh submeshes belong to their batch's root
                Layer = copy.gameObject.layer,
                Bake = r.transform.worldToLocalMatrix * (batch != null ? batch.localToWorldMatrix : Matrix4x4.identity),
            });
            // Materials are copied into a managed array so the loop in Draw does not read the
            // Il2Cpp array every frame.
            for (var i = 0; i < mats.Length; i++) _parts[_parts.Count - 1].Materials[i] = mats[i];
        }
        var lod = clone.GetComponentInChildren<LODGroup>(true);
        if (lod != null && _parts.Count > 0) lod.enabled = false; // only LOD0 is redrawn; keep the group from switching
        // Only one draw loop runs; starting a new one stops the old one, which would otherwise
        // keep drawing the parts it had.
        if (_draw != null) MelonCoroutines.Stop(_draw);
        _draw = _parts.Count > 0 ? MelonCoroutines.Start(Draw()) : null;
        return _parts.Count;
    }

    private static IEnumerator Draw()
    {
        var failures = 0;
        // The loop checks only the first part's clone. Every part belongs to one clone, so when
        // that clone is destroyed the loop ends and the state is cleared.
        while (_parts.Count > 0 && _parts[0].Clone != null) // parts of a destroyed clone vanish with it
        {
            foreach (var p in _parts)
            {
                if (p.Clone == null || !p.Clone.gameObject.activeInHierarchy) continue;
                var m = p.Clone.localToWorldMatrix * p.Bake;
                for (var i = 0; i < p.Materials.Length; i++)
                {
                    // Submesh i of the part is at FirstSubMesh + i inside the combined mesh;
                    // indices past subMeshCount are skipped.
                    var sub = p.FirstSubMesh + i;
                    if (p.Materials[i] == null || sub >= p.Mesh.subMeshCount) continue;
                    try { Graphics.DrawMesh(p.Mesh, m, p.Materials[i], p.Layer, null, sub); }
                    catch (System.Exception ex) { if (failures++ == 0) Core.Log.Error("[SavePoint] drawing the intercom failed: " + ex.Message); }
                }
            }
            yield return null;
        }
        _parts.Clear();
        _draw = null;
    }

    private static string RelativePath(Transform root, Transform t)
    {
        // An empty path is returned for the root itself, and Transform.Find with "" then finds the
        // clone root.
        if (t == root) return "";
        var path = t.name;
        for (var p = t.parent; p != null && p != root; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    private static string Path(Transform t)
    {
        var path = t.name;
        for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }
}
