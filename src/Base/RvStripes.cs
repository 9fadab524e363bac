/*
 * Builds and caches a second copy of the van's shell that draws only its stripes. Ensure first
 * finds the shell and reuses any layer child already there. Otherwise it reads the shell's base
 * texture through Read, turns it into an alpha mask in Mask, and wraps the mask in a copy of the
 * shell material through Layer. It then parents a new renderer that shares the shell's mesh. Masks
 * are cached per source texture. A shell whose build failed is not retried until another shell is
 * attempted, a build succeeds, or Reset runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace RVRepairVan.Base
{
    // The second paint's stripes. Over the shell (rv/Main) a second layer is drawn with the shell's own mesh and
    // material, whose texture is replaced by a mask of the stripes: white, with alpha 1 on a stripe and 0 elsewhere,
    // alpha-clipped at 50%. Everything that is not stripe is cut away, so the shell shows through there.
    //
    // The mask is read off the shell's texture: a pixel is stripe where its green exceeds both red and blue by at
    // least Threshold. The mask is cleaned by an erode/dilate pass, then stored with its own box-filtered mips.
    internal static class RvStripes
    {
        internal const string MaterialName = "RVRepairVan_Stripes";

        // the layer is its own GameObject parented to the shell, found by name
        private const string LayerName = "RVRepairVan_Stripes";

        private const int MaxSize = 2048;

        // how far green has to exceed red and blue for a pixel to count as stripe
        internal static int Threshold = 8;

        // built masks, by source texture
        private static readonly Dictionary<nint, Texture2D> _masks = new Dictionary<nint, Texture2D>();

        /// <summary>
        /// This holds the shell whose last build attempt did not succeed; a successful build and
        /// Reset both clear it.
        /// </summary>
        private static nint _failedFor;

        internal static void Reset() { _masks.Clear(); _failedFor = IntPtr.Zero; }

        // the shell's second layer: built once per model (found by name and returned after that), null when it
        // cannot be built - and that is logged
        internal static Renderer Ensure(Transform model)
        {
            try
            {
                var body = model != null ? model.Find("rv/Main") : null;
                if (body == null) return null;
                // A layer left by an earlier call is found under the shell by name and returned as
                // it is.
                var existing = body.Find(LayerName);
                if (existing != null)
                {
                    var r = existing.GetComponent<Renderer>();
                    if (r != null) return r;
                }
                // The pointer is set before building, so any early return or exception below
                // leaves it set. Later calls for the same shell then return null without logging
                // again.
                if (_failedFor == body.Pointer) return null;
                _failedFor = body.Pointer;

                var shell = body.GetComponent<MeshRenderer>();
                var filter = body.GetComponent<MeshFilter>();
                if (shell == null || filter == null || filter.sharedMesh == null)
                {
                    Core.Log.Warning("[Stripes] the shell has no mesh - the second paint has no stripes to colour.");
                    return null;
                }
                if (shell.isPartOfStaticBatch)
                {
                    Core.Log.Warning("[Stripes] the shell is static-batched - its mesh cannot be copied, no stripe layer.");
                    return null;
                }
                var mats = shell.sharedMaterials;
                var src = mats.Length > 0 ? mats[0] : null;
                // Only the first material's _BaseMap is read, so a shell with several materials
                // gets stripes from its first one alone.
                var tex = src != null && src.HasProperty("_BaseMap") ? src.GetTexture("_BaseMap") : null;
                if (tex == null)
                {
                    Core.Log.Warning("[Stripes] the shell's material has no texture - no stripe layer.");
                    return null;
                }
                var mask = Mask(tex);
                if (mask == null) return null;

                var go = new GameObject(LayerName) { layer = body.gameObject.layer };
                go.transform.SetParent(body, false); // same parent: the same pivot, scale and draw as the shell's

                var f = go.AddComponent<MeshFilter>();
                // The mesh is shared rather than copied, so the layer covers exactly the shell's
                // triangles and UVs.
                f.sharedMesh = filter.sharedMesh;
                var stripes = go.AddComponent<MeshRenderer>();
                // The layer gets a single material, so Unity draws only the mesh's first submesh
                // with it.
                stripes.sharedMaterials = new Il2CppReferenceArray<Material>(new[] { Layer(src, mask) });
                stripes.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // the shell casts it already
                _failedFor = IntPtr.Zero;
                Core.Log.Msg($"[Stripes] stripe layer built on the shell ({mask.width}x{mask.height} mask).");
                return stripes;
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Stripes] building the stripe layer failed - the second paint shows nowhere: {e}");
                return null;
            }
        }

        private static Material Layer(Material src, Texture2D mask)
        {
            // Copying the shell's material keeps its shader and other settings; only the texture,
            // colour and clipping are changed below.
            var m = new Material(src) { name = MaterialName };
            // This helper sets a texture only on properties the shader has.
            void Tex(string p, Texture t, Action<Material, string, Texture> set)
            {
                if (m.HasProperty(p)) set(m, p, t);
            }
            m.SetTexture("_BaseMap", mask);
            Tex("_MainTex", mask, (x, p, t) => x.SetTexture(p, t)); // same slot under the other name, where there is one

            // white, alpha 0: nothing is drawn, and the shell's own stripes show, until the bodyshop's
            // trim colour (alpha 1) comes; then the mask's alpha decides what is drawn
            var white = new Color(1f, 1f, 1f, 0f);
            m.color = white;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", white);

            // alpha clip at 50%, drawn after the opaque geometry
            m.SetFloat("_AlphaClip", 1f);
            m.SetFloat("_Cutoff", 0.5f);
            // _AlphaClip and the _ALPHATEST_ON keyword switch clipping on in the shader, and the
            // tag marks the material as cutout for replacement passes.
            m.EnableKeyword("_ALPHATEST_ON");
            m.SetOverrideTag("RenderType", "TransparentCutout");

            // 2450 is Unity's AlphaTest queue, which comes after the opaque geometry at 2000.
            m.renderQueue = 2450;
            return m;
        }

        // the stripe mask of a texture, cached per texture: white, alpha 255 on stripe pixels, 0 elsewhere
        private static Texture2D Mask(Texture tex)
        {
            // The null check also catches a cached mask that Unity has since destroyed, in which
            // case the mask is rebuilt.
            if (_masks.TryGetValue(tex.Pointer, out var hit) && hit != null) return hit;

            // Each side is capped at 2048. Read blits the whole texture into that size, so a
            // larger texture is scaled down rather than cropped.
            var w = Math.Min(tex.width, MaxSize);
            var h = Math.Min(tex.height, MaxSize);
            var rgba = Read(tex, w, h);
            if (rgba == null) return null;

            var px = new bool[w * h];
            for (var i = 0; i < px.Length; i++)
            {
                // The bytes come four per pixel, in R, G, B, A order.
                var r = rgba[i * 4];
                var g = rgba[i * 4 + 1];
                var b = rgba[i * 4 + 2];
                // For example, r 100, g 120, b 90 gives 120 - 100 = 20, which is at least 8, so
                // the pixel is stripe; a grey pixel gives 0 and is not.
                if (g - Math.Max(r, b) >= Threshold) px[i] = true;
            }
            // Eroding and then dilating removes specks and lines thinner than three pixels.
            px = Grow(Grow(px, w, h, false), w, h, true);
            // Dilating and then eroding fills holes and gaps one or two pixels wide inside the
            // stripes.
            px = Grow(Grow(px, w, h, true), w, h, false);

            var level0 = new byte[rgba.Length];
            var count = 0;
            for (var i = 0; i < px.Length; i++)
            {
                level0[i * 4] = level0[i * 4 + 1] = level0[i * 4 + 2] = 255;
                // Colour is white on every pixel and only alpha varies, so the mip averages below
                // change only the alpha.
                level0[i * 4 + 3] = px[i] ? (byte)255 : (byte)0;
                if (px[i]) count++;
            }

            // the mip levels are built here from the mask itself
            var tx = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = LayerName + "_Mask", wrapMode = tex.wrapMode, filterMode = FilterMode.Bilinear };
            // The raw data must hold every mip level back to back, as many as the texture's own
            // mipmapCount, and WithMips packs exactly that.
            tx.LoadRawTextureData(new Il2CppStructArray<byte>(WithMips(level0, w, h, tx.mipmapCount)));
            // Passing false for updateMipmaps keeps the hand-built levels; the second argument
            // drops the CPU copy after upload.
            tx.Apply(false, true);
            _masks[tex.Pointer] = tx;
            Core.Log.Msg($"[Stripes] mask of '{tex.name}': {100f * count / (rgba.Length / 4):F1}% of the texture is stripe (threshold {Threshold}).");
            return tx;
        }

        // a dilate (grow) or erode by one pixel over the 3x3 neighbourhood
        private static bool[] Grow(bool[] src, int w, int h, bool grow)
        {
            var dst = new bool[src.Length];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var hit = !grow; // erode: one background pixel takes the stripe out
                    // The dy loop stops once hit has flipped, because the break only leaves the dx
                    // loop.
                    for (var dy = -1; dy <= 1 && hit != grow; dy++)
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            // Neighbours beyond the edge are clamped to the border pixel, so the
                            // border acts as if it repeated outward.
                            var nx = Math.Min(w - 1, Math.Max(0, x + dx));
                            var ny = Math.Min(h - 1, Math.Max(0, y + dy));
                            // When dilating, one stripe neighbour makes the pixel stripe; when
                            // eroding, one background neighbour clears it.
                            if (src[ny * w + nx] == grow) { hit = grow; break; }
                        }
                    dst[y * w + x] = hit;
                }
            return dst;
        }

        // level 0 followed by each mip level, every one the 2x2 average of the one above
        private static byte[] WithMips(byte[] level0, int w, int h, int levels)
        {
            var all = new List<byte[]> { level0 };
            var total = level0.Length;
            var cur = level0;
            var cw = w;
            var ch = h;
            for (var level = 1; level < levels; level++)
            {
                // Each side halves but never drops below 1, for example 2048, 1024 and so on down
                // to 1. A side that is already 1 stays 1 while the other side keeps halving.
                var nw = Math.Max(1, cw / 2);
                var nh = Math.Max(1, ch / 2);
                var next = new byte[nw * nh * 4];
                for (var y = 0; y < nh; y++)
                    for (var x = 0; x < nw; x++)
                    {
                        // Indices clamp at the last row and column, so a side of one pixel
                        // averages the same texel twice.
                        var x0 = Math.Min(cw - 1, x * 2);
                        var x1 = Math.Min(cw - 1, x * 2 + 1);
                        var y0 = Math.Min(ch - 1, y * 2);
                        var y1 = Math.Min(ch - 1, y * 2 + 1);
                        for (var c = 0; c < 4; c++)
                            next[(y * nw + x) * 4 + c] =
                                (byte)((cur[(y0 * cw + x0) * 4 + c] + cur[(y0 * cw + x1) * 4 + c]
                                    + cur[(y1 * cw + x0) * 4 + c] + cur[(y1 * cw + x1) * 4 + c] + 2) / 4);
                    }
                all.Add(next);
                total += next.Length;
                cur = next;
                cw = nw;
                ch = nh;
            }
            var packed = new byte[total];
            var at = 0;
            foreach (var l in all)
            {
                // The levels are packed in order, largest first.
                Buffer.BlockCopy(l, 0, packed, at, l.Length);
                at += l.Length;
            }
            return packed;
        }

        internal static byte[] Read(Texture tex, int w, int h)
        {
            // This is a temporary sRGB render target of the requested size, and Blit scales the
            // source onto it.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var old = RenderTexture.active;
            Texture2D read = null;
            try
            {
                Graphics.Blit(tex, rt);
                // ReadPixels reads from the active render texture, so rt is made active here; the
                // previous one is put back in finally.
                RenderTexture.active = rt;
                read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                read.Apply();

                var px = read.GetPixels32(); // one interop call for the whole texture
                var rgba = new byte[px.Length * 4];
                // The Il2Cpp array's elements start after its header of four pointer-sized fields.
                // Each Color32 is four bytes, R, G, B, A, and all of them are copied straight into
                // the managed array.
                Marshal.Copy(px.Pointer + 4 * IntPtr.Size, rgba, 0, rgba.Length);
                return rgba;
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Stripes] reading '{tex.name}' failed - no stripe mask: {e.Message}");
                return null;
            }
            finally
            {
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);
                // The readback texture is destroyed on every path, so only the byte copy survives.
                if (read != null) UnityEngine.Object.Destroy(read);
            }
        }
    }
}
