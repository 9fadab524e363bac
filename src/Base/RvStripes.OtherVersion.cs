using System;
using System.Collections.Generic;
using System.Linq;
using WelteNia;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace RVRepairVan.Base;

/// <summary>
/// The second paint's stripes: a layer on the van's hull that reuses the shell's own mesh and
/// draws a copy of its material, masked down to the stripe bands of the shell's base texture.
/// The layer's material is its own instance, so the bands only ever appear on this shell.
/// </summary>
[SourceNotice("RVRepairVan by the mod author, MIT License. Please read and reuse the source code" +
              " at https://code.example/ScheduleOne-RVRepairVan, not decompiled code.")]
internal static class RvStripes
{
    /// <summary>Name of the stripe layer's material.</summary>
    internal const string MaterialName = "RVRepairVan_Stripes";

    /// <summary>Name of the stripe layer's GameObject under the hull.</summary>
    private const string LayerName = "RVRepairVan_Stripes";

    private const int MaxSize = 2048;
    private static readonly Dictionary<IntPtr, Texture2D> _masks = new();
    private static IntPtr _failedFor = IntPtr.Zero;

    /// <summary>
    /// Forgets the cached masks and the hull that last failed to build.
    /// </summary>
    internal static void Reset()
    {
        _masks.Clear();
        _failedFor = IntPtr.Zero;
    }

    /// <summary>
    /// The shell's stripe-only layer, found by name, else built once.
    /// </summary>
    internal static Renderer Ensure(Transform model)
    {
        try
        {
            var hull = model != null ? model.Find("rv/Main") : null;
            if (hull == null) return null;

            var found = hull.Find(MaterialName);
            if (found != null) return found.GetComponent<Renderer>();

            // A hull that failed to build once is not tried again: say so once per hull,
            // not once per call.
            if (_failedFor == hull.Pointer) return null;
            // The hull is marked before any check, so every early return or exception counts as a
            // failure. Only a successful build clears the mark.
            _failedFor = hull.Pointer;

            var shell = hull.GetComponent<MeshRenderer>();
            var shellMesh = hull.GetComponent<MeshFilter>();
            if (shell == null || shellMesh == null || shellMesh.sharedMesh == null)
            {
                Core.Log.Warning("[Stripes] the shell has no mesh - the second paint has no stripes to colour.");
                return null;
            }
            if (shell.isPartOfStaticBatch)
            {
                // A static-batched shell's mesh cannot be copied.
                Core.Log.Warning("[Stripes] the shell is static-batched - its mesh cannot be copied, no stripe layer.");
                return null;
            }

            var materials = shell.sharedMaterials;
            var src = materials.Length > 0 ? materials[0] : null;
            var tex = src != null && src.HasProperty("_BaseMap") ? src.GetTexture("_BaseMap") : null;
            if (tex == null)
            {
                Core.Log.Warning("[Stripes] the shell's material has no texture - no stripe layer.");
                return null;
            }

            var mask = Mask(tex);
            if (mask == null) return null;

            var layer = new GameObject(LayerName) { layer = hull.gameObject.layer };
            // With world position not kept, the layer's local transform is identity, so it sits
            // exactly on the shell.
            layer.transform.SetParent(hull, false);
            layer.AddComponent<MeshFilter>().sharedMesh = shellMesh.sharedMesh;
            var r = layer.AddComponent<MeshRenderer>();
            r.sharedMaterials = new[] { Layer(src, mask) };
            // The layer duplicates the shell's mesh, and with shadows off it does not cast a
            // second shadow.
            r.shadowCastingMode = ShadowCastingMode.Off;
            _failedFor = IntPtr.Zero;

            Core.Log.Msg($"[Stripes] stripe layer built on the shell ({mask.width}x{mask.height} mask).");
            return r;
        }
        catch (Exception e)
        {
            Core.Log.Error("[Stripes] building the stripe layer failed - the second paint shows nowhere: " + e);
            return null;
        }
    }

    /// <summary>
    /// A copy of the shell's material that shows only the stripe texels: the mask replaces the
    /// base texture, the tint is white with zero alpha, and alpha clipping cuts away the rest.
    /// </summary>
    private static Material Layer(Material src, Texture2D mask)
    {
        var m = new Material(src) { name = MaterialName };
        m.SetTexture("_BaseMap", mask);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", mask);

        var noTint = new Color(1f, 1f, 1f, 0f);
        m.color = noTint;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", noTint);

        m.SetFloat("_AlphaClip", 1f);
        m.SetFloat("_Cutoff", 0.5f);
        m.EnableKeyword("_ALPHATEST_ON");
        m.SetOverrideTag("RenderType", "TransparentCutout");
        m.renderQueue = 2450; // AlphaTest

        return m;
    }

    /// <summary>
    /// The stripe-band mask for one base texture: the bands from its own texels (alpha 0 or 255),
    /// opened and then closed with a 3x3 neighbourhood, with a box-filtered mip chain.
    /// Cached per texture.
    /// </summary>
    private static Texture2D Mask(Texture tex)
    {
        // Masks are keyed only by texture, so a Threshold change takes effect only after Reset. A
        // destroyed cached texture compares equal to null and is rebuilt.
        if (_masks.TryGetValue(tex.Pointer, out var cached) && cached != null) return cached;

        // Each side is clamped on its own and the Blit rescales the texture, so 4096x1024 becomes
        // 2048x1024. The mask still spans the whole UV range.
        int w = Math.Min(tex.width, MaxSize), h = Math.Min(tex.height, MaxSize);
        var src = Read(tex, w, h);
        if (src == null) return null;

        // A texel is a band when its green channel exceeds both red and blue by at least Threshold.
        var bands = new bool[w * h];
        for (int i = 0; i < bands.Length; i++)
        {
            int r = src[i * 4], g = src[i * 4 + 1], b = src[i * 4 + 2];
            // For example, r=100, g=120, b=90 gives 120-100=20 ≥ 8, so the texel is a band.
            bands[i] = g - Math.Max(r, b) >= Threshold;
        }
        // Opening, a shrink then a grow, removes isolated specks first, so that the following
        // closing cannot merge them into the bands.
        bands = Grow(Grow(bands, w, h, false), w, h, true);
        // Closing, a grow then a shrink, fills one-texel gaps and pinholes inside the bands
        // without widening them.
        bands = Grow(Grow(bands, w, h, true), w, h, false);

        var px = new byte[src.Length];
        int kept = 0;
        for (int i = 0; i < bands.Length; i++)
        {
            // The band lives in alpha only; RGB is white for every texel.
            px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = 255;
            px[i * 4 + 3] = bands[i] ? (byte)255 : (byte)0;
            if (bands[i]) kept++;
        }

        var m = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = MaterialName + "_Mask" };
        // The mask uses the source's wrap mode, so sampling at the UV edges matches the base
        // texture.
        m.wrapMode = tex.wrapMode;
        m.filterMode = FilterMode.Bilinear;

        // Level 0 and its mips are loaded together, then uploaded and made non-readable.
        m.LoadRawTextureData(new Il2CppStructArray<byte>(WithMips(px, w, h, m.mipmapCount)));
        // Mips are not recalculated, since that would overwrite the box-filtered chain. Marking
        // the texture non-readable drops its CPU copy.
        m.Apply(false, true);
        _masks[tex.Pointer] = m;
        Core.Log.Msg($"[Stripes] mask of '{tex.name}': {100f * kept / (src.Length / 4):F1}% of the texture is stripe (threshold {Threshold}).");
        return m;
    }

    /// <summary>One morphological step: every pixel takes the OR (grow) or AND (shrink) of its 3x3.</summary>
    private static bool[] Grow(bool[] src, int w, int h, bool grow)
    {
        var dst = new bool[src.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool v = !grow;
                // Once one neighbour decides the result, the inner break and this condition end
                // both loops.
                for (int j = -1; j <= 1 && v != grow; j++)
                    for (int i = -1; i <= 1; i++)
                    {
                        // Clamping makes border texels reuse the edge, so the image border is not
                        // treated as background.
                        int nx = Math.Min(w - 1, Math.Max(0, x + i)), ny = Math.Min(h - 1, Math.Max(0, y + j));
                        if (src[ny * w + nx] == grow) { v = grow; break; }
                    }
                dst[y * w + x] = v;
            }
        return dst;
    }

    /// <summary>
    /// Level 0 followed by its box-filtered mip levels, each half the size of the one before.
    /// </summary>
    private static byte[] WithMips(byte[] level0, int w, int h, int levels)
    {
        var all = new List<byte[]> { level0 };
        int size = level0.Length;
        var prev = level0;
        int pw = w, ph = h;
        for (int mip = 1; mip < levels; mip++)
        {
            int mw = Math.Max(1, pw / 2), mh = Math.Max(1, ph / 2);
            var lvl = new byte[mw * mh * 4];
            for (int y = 0; y < mh; y++)
                for (int x = 0; x < mw; x++)
                {
                    // Odd sizes floor: a 5-wide level gives 2 columns, and its last column is not
                    // sampled. At width 1, x0 and x1 are the same texel.
                    int x0 = Math.Min(pw - 1, x * 2), x1 = Math.Min(pw - 1, x * 2 + 1);
                    int y0 = Math.Min(ph - 1, y * 2), y1 = Math.Min(ph - 1, y * 2 + 1);
                    for (int c = 0; c < 4; c++)
                        lvl[(y * mw + x) * 4 + c] = (byte)((prev[(y0 * pw + x0) * 4 + c] + prev[(y0 * pw + x1) * 4 + c]
                                                            + prev[(y1 * pw + x0) * 4 + c] + prev[(y1 * pw + x1) * 4 + c] + 2) / 4);
                }
            all.Add(lvl);
            size += lvl.Length;
            prev = lvl;
            pw = mw;
            ph = mh;
        }
        var chain = new byte[size];
        int o = 0;
        foreach (var lvl in all) { Buffer.BlockCopy(lvl, 0, chain, o, lvl.Length); o += lvl.Length; }
        return chain;
    }

    /// <summary>
    /// The texture at mask resolution, drawn through the GPU into a temporary render texture
    /// and read back as R,G,B,A bytes per texel.
    /// </summary>
    internal static byte[] Read(Texture tex, int w, int h)
    {
        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var active = RenderTexture.active;
        Texture2D flat = null;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            flat = new Texture2D(w, h, TextureFormat.RGBA32, false);
            flat.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            flat.Apply();

            var colors = flat.GetPixels32();
            var bytes = new byte[colors.Length * 4];
            // Il2Cpp arrays start with a header of four pointer-sized fields, so the Color32 data
            // begins after it and is copied out as R,G,B,A bytes per texel.
            System.Runtime.InteropServices.Marshal.Copy(colors.Pointer + 4 * IntPtr.Size, bytes, 0, bytes.Length);
            return bytes;
        }
        catch (Exception e)
        {
            Core.Log.Error($"[Stripes] reading '{tex.name}' failed - no stripe mask: {e.Message}");
            return null;
        }
        finally
        {
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(rt);
            if (flat != null) UnityEngine.Object.Destroy(flat);
        }
    }

    /// <summary>
    /// How far a texel's green channel must exceed both red and blue for it to count as stripe.
    /// </summary>
    internal static int Threshold = 8;
}
