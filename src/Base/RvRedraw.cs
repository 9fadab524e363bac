using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using WelteNia;

namespace RVRepairVan.Base;

/// <summary>
/// The RV's static-batched parts while it is away. A static batch stays where it was built, so
/// each static-batched renderer of the model that RvHatch and RvSavePoint do not draw already is
/// switched off with forceRenderingOff and drawn every frame following the model: its part of the
/// combined mesh, at the home pose moved by RvSteps, RvChassis or RvWheels, then carried from home
/// to where the model is now. At home the batch draws them again.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class RvRedraw
{
    private sealed class Part
    {
        public Renderer Renderer = null!;
        public Mesh Mesh = null!;
        public int FirstSubMesh;
        public Matrix4x4 Root; // batch root space -> world, at home
    }

    private static readonly List<Part> _parts = new();
    private static Matrix4x4 _homeInverse;
    private static object? _loop;

    /// <summary>With the model still at home: takes its batched parts and draws them from now on.</summary>
    internal static void Begin(Transform model)
    {
        End();
        _homeInverse = model.worldToLocalMatrix;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            // The hatch and the save point have switched theirs off and draw them themselves.
            if (!r.isPartOfStaticBatch || r.forceRenderingOff) continue;
            MeshRenderer mr = r.TryCast<MeshRenderer>();
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mr == null || mf == null || mf.sharedMesh == null) continue;
            Transform root = r.staticBatchRootTransform;
            _parts.Add(new Part { Renderer = r, Mesh = mf.sharedMesh, FirstSubMesh = mr.subMeshStartIndex, Root = root != null ? root.localToWorldMatrix : Matrix4x4.identity });
            r.forceRenderingOff = true;
        }
        if (_parts.Count > 0) _loop = MelonCoroutines.Start(Draw(model));
        Core.Log.Msg("[Redraw] " + _parts.Count + " static-batched part(s) of the RV drawn with it while it is away.");
    }

    /// <summary>The RV is home: the drawing stops and the batch shows the parts again.</summary>
    internal static void End()
    {
        if (_loop != null) MelonCoroutines.Stop(_loop);
        _loop = null;
        foreach (Part p in _parts)
            if (p.Renderer != null) p.Renderer.forceRenderingOff = false;
        _parts.Clear();
    }

    private static IEnumerator Draw(Transform model)
    {
        while (model != null)
        {
            Matrix4x4 follow = model.localToWorldMatrix * _homeInverse;
            foreach (Part p in _parts)
            {
                // A part switched off or hidden (the bodyshop's camera, a removed interior part) is not drawn.
                if (p.Renderer == null || !p.Renderer.enabled || !p.Renderer.gameObject.activeInHierarchy) continue;
                Matrix4x4 m = follow * RvSteps.Offset(p.Renderer) * RvChassis.Offset(p.Renderer) * RvWheels.Offset(p.Renderer) * p.Root;
                var materials = p.Renderer.sharedMaterials;
                // Submesh i of the part is at FirstSubMesh + i inside the combined mesh.
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null && p.FirstSubMesh + i < p.Mesh.subMeshCount)
                        Graphics.DrawMesh(p.Mesh, m, materials[i], p.Renderer.gameObject.layer, null, p.FirstSubMesh + i);
            }
            yield return null;
        }
    }
}
