using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.Vehicles;
using Chassis.Api;
using RVRepairVan.Managers;
using RVRepairVan.Net;
using RVRepairVan.Garage;
using RVRepairVan.Persistence;
using WelteNia;

namespace RVRepairVan.Base;

/// <summary>
/// Body and trim paint for the RV. The paint is the RV's own saved data and rides the
/// chassis tuning under "paint" and "paint2", so the bodyshop can change it; the host
/// stores what the bodyshop sets and sends it to the guests, and the paint is put on
/// the model's materials.
/// </summary>
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ScheduleOne-RVRepairVan, not decompiled code.")]
internal static class RvPaint
{
    private static bool _hooked;
    /// <summary>
    /// Set while this class writes tuning itself, so the TuningChanged event it fires is not taken
    /// as a bodyshop change.
    /// </summary>
    private static bool _storing;
    // There is allowed to be NO saved paint (the bodyshop's Stock) - so "was it ever
    // shown" cannot be read off the saved value, or stock would keep the last paint on
    // the model instead of going back to it.
    private static bool _paintedOnce, _painted2Once;
    /// <summary>
    /// Never null: a missing value reads as "", which means stock.
    /// </summary>
    internal static string Saved => RepairStateStore.GetPaint() ?? "";

    /// <summary>The trim paint, saved beside the body paint.</summary>
    internal static string Saved2 => RepairStateStore.GetPaint2() ?? "";

    private static string KeyOf(bool trim) => trim ? "paint2" : "paint";
    private static string Stored(bool trim) => trim ? Saved2 : Saved;

    /// <summary>Listen for paint arriving on the van.</summary>
    internal static void Init()
    {
        // Subscribes only once, so repeated Init calls cannot double every tuning event.
        if (_hooked) return;
        _hooked = true;
        ChassisApi.TuningChanged += OnTuningChanged;
        Core.Log.Msg("[Paint] listening for paint on the RV's chassis.");
    }

    /// <summary>
    /// The material slots on the model that take the RV's paint, body or trim.
    /// RvStripes.Ensure runs first so the trim material is in place.
    /// </summary>
    internal static List<PaintTarget> Targets()
    {
        var list = new List<PaintTarget>();
        // The set is rebuilt on every call, so IsTarget reflects the latest Targets scan.
        _targetPtrs.Clear();
        var model = RVManager.Model;
        if (model == null) return list;
        RvStripes.Ensure(model);
        foreach (var r in model.GetComponentsInChildren<Renderer>(true)) {
            if (r == null) continue;
            // Per slot, not per renderer: one renderer can carry body, trim and other materials.
            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            if (Role(r, i, mats[i], out var trim)) {
                list.Add(new PaintTarget(r, i, trim));
                _targetPtrs.Add(r.Pointer);
            }
        }
        return list;
    }

    /// <summary>One paint's materials: the body, or the trim.</summary>
    private static List<PaintTarget> Of(List<PaintTarget> all, bool trim) => all.FindAll(t => t.Secondary == trim);

    /// <summary>
    /// The role each renderer slot had, keyed by instance id and slot, so a slot that
    /// now carries the bodyshop's Chassis_Paint keeps being body or trim.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<long, bool> _trimSlot = new();

    private static readonly HashSet<IntPtr> _targetPtrs = new();

    // The RV's body materials.
    private static readonly HashSet<string> BodyMaterials = new(StringComparer.OrdinalIgnoreCase) {
        "rv_Main mat", "rv_Door mat", "rv_StorageHatch mat",
    };

    private static readonly HashSet<string> TrimMaterials = new(StringComparer.OrdinalIgnoreCase) {
        "RVRepairVan_Stripes",
    };

    /// <summary>Whether a material slot takes paint, and whether it is the trim.</summary>
    private static bool Role(Renderer r, int index, Material? m, out bool trim)
    {
        trim = false;
        if (m == null) return false;
        // The instance id is shifted 8 bits and the slot index is XORed in, so indexes 0–255 stay
        // distinct for one renderer.
        var slot = ((long)r.GetInstanceID() << 8) ^ index;
        var name = Clean(m.name);
        // After the bodyshop has swapped in its own material, the slot's name no longer tells its
        // role, so the role remembered from an earlier scan is used. A slot that was never seen
        // before the swap is not painted.
        if (name == "Chassis_Paint") return _trimSlot.TryGetValue(slot, out trim);
        if (BodyMaterials.Contains(name)) { _trimSlot[slot] = false; return true; }
        if (TrimMaterials.Contains(name)) { _trimSlot[slot] = trim = true; return true; }
        return false;
    }

    /// <summary>"rv_Main mat (Instance)" -> "rv_Main mat" - Renderer.material names the instance.</summary>
    private static string Clean(string? name)
    {
        if (name == null) return "";
        var i = name.IndexOf(" (Instance)", StringComparison.Ordinal);
        return i < 0 ? name : name[..i];
    }

    /// <summary>True when a renderer carries one of the RV's paint slots.</summary>
    internal static bool IsTarget(Renderer? r) => r != null && _targetPtrs.Contains(r.Pointer);

    /// <summary>Hand the chassis the RV's paint slots and, on the host, the saved paint.</summary>
    internal static void OnAttach(LandVehicle chassis)
    {
        try {
            var targets = Targets();
            if (targets.Count == 0) {
                Core.Log.Warning("[Paint] the RV shows no body material - the bodyshop paints nothing on it.");
                return;
            }
            ChassisApi.SetPaintTargets(chassis, targets);
            // A guest never stores paint - it gets the host's.
            if (NetworkBus.Online && !NetworkBus.IsServer) return;
            // Written only where the chassis differs from the saved paint.
            foreach (bool trim in new[] { false, true }) {
                var value = Stored(trim);
                if (value != (ChassisApi.GetTuning(chassis, KeyOf(trim)) ?? "")) {
                    _storing = true;
                    // Stock is written as null so the chassis clears the option instead of holding
                    // an empty string.
                    try { ChassisApi.SetTuning(chassis, KeyOf(trim), value.Length == 0 ? null! : value); }
                    finally { _storing = false; }
                    Core.Log.Msg($"[Paint] the RV's {KeyOf(trim)} '{(value.Length == 0 ? "stock" : value)}' put on its chassis.");
                }
            }
        } catch (Exception e) { Core.Log.Error("[Paint] giving the chassis the RV's body failed - the bodyshop paint misses the RV: " + e); }
    }

    /// <summary>
    /// A tuning option changed on a vehicle. When it is the RV's paint, the host stores
    /// whatever the chassis now holds.
    /// </summary>
    private static void OnTuningChanged(LandVehicle v, string key)
    {
        try {
            if (_storing || !RvGarage.IsRv(v)) return;
            // "*" is treated as every option changing at once, so both paints are rechecked.
            if (key != "paint" && key != "paint2" && key != "*") return;
            if (NetworkBus.Online && !NetworkBus.IsServer) return;
            foreach (bool trim in new[] { false, true }) {
                var actual = ChassisApi.GetTuning(v, KeyOf(trim)) ?? "";
                // Each layer is stored only where it differs, so an unchanged paint is not stored
                // or broadcast again.
                if (actual != Stored(trim)) HostSet(actual, "bodyshop", trim);
            }
        } catch (Exception e) { Core.Log.Error("[Paint] storing the RV's paint failed - it is lost after the trip home: " + e); }
    }

    /// <summary>Host side: store the value, send it to the guests, put it on the chassis, then show it.</summary>
    internal static void HostSet(string? value, string why, bool trim = false)
    {
        value = value ?? "";
        if (trim) RepairStateStore.SetPaint2(value); else RepairStateStore.SetPaint(value);
        // Both paints are sent, not just the one that changed.
        if (NetworkBus.Online && NetworkBus.IsServer) Broadcast();
        Core.Log.Msg($"[Paint] RV {(trim ? "trim" : "paint")} {(value.Length == 0 ? "back to stock" : value)} ({why}).");
        var chassis = RvMobile.Chassis;
        if (chassis != null) {
            // Only when the chassis does not hold the value already.
            if ((ChassisApi.GetTuning(chassis, KeyOf(trim)) ?? "") != value) {
                _storing = true;
                try { ChassisApi.SetTuning(chassis, KeyOf(trim), value.Length == 0 ? null! : value); }
                finally { _storing = false; }
            }
        }
        Show();
    }

    /// <summary>"" (stock), "5C7A52" (ours) and "5C7A52,matte" (theirs) - one shape everywhere.</summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Equals("stock", StringComparison.OrdinalIgnoreCase)) return "";
        var p = value.Split(',');
        // A value without a finish gets the first finish, "classic". Example: "5c7a52" becomes
        // "5C7A52,classic".
        return p[0].ToUpperInvariant() + "," + (p.Length > 1 ? p[1].ToLowerInvariant() : Finishes[0]);
    }

    /// <summary>Send both paints to the guests, each as three ints: the colour, the finish's
    /// index and whether it is the trim. -1 is stock.</summary>
    internal static void Broadcast()
    {
        // The trim rides in the same broadcast.
        foreach (bool trim in new[] { false, true }) {
            Encode(Stored(trim), out var rgb, out var finish);
            // Both layers go to all players, each as (colour, finish index, 0 for body or 1 for
            // trim).
            NetworkBus.BroadcastToAll(RvOp.PaintSync, rgb, finish, trim ? 1 : 0);
        }
    }

    internal static void ApplySync(int rgb, int finish, bool trim)
    {
        // The host set it itself.
        if (NetworkBus.IsServer) return;
        var v = Decode(rgb, finish);
        if (trim) RepairStateStore.SetPaint2(v); else RepairStateStore.SetPaint(v);
        Show();
    }

    /// <summary>
    /// Put the saved paint on the repaired van's body and trim slots.
    /// </summary>
    internal static void Show()
    {
        try {
            if (RVManager.Model == null) return;
            // Paint shows only on a repaired van, but it stays saved until then.
            if (!RepairStateStore.GetRepaired()) return;
            var all = Targets();
            if (all.Count == 0) {
                Core.Log.Warning($"[Paint] the RV shows no body material - paint '{Saved}' not shown.");
                return;
            }
            ShowLayer(Of(all, false), Saved, ref _paintedOnce, "paint");
            ShowLayer(Of(all, true), Saved2, ref _painted2Once, "trim");
            // Done once, after both layers are on.
            foreach (var t in all) RvMobile.RefreshStatic(t.Renderer);
        } catch (Exception e) { Core.Log.Error("[Paint] painting the RV failed: " + e); }
    }

    private static void ShowLayer(List<PaintTarget> targets, string value, ref bool paintedOnce, string what)
    {
        // Stock skips painting until this layer has shown a colour once; after that, stock is
        // painted too, so the model goes back from the last colour.
        if (value.Length == 0 && !paintedOnce) return;
        if (targets.Count == 0) {
            Core.Log.Warning($"[Paint] the RV shows no {what} material - '{value}' not shown.");
            return;
        }
        if (!ChassisApi.PaintRenderers(targets, value))
            Core.Log.Warning($"[Paint] the {what} '{value}' did not go on the RV.");
        paintedOnce = value.Length > 0 || paintedOnce;
    }

    private static void Encode(string value, out int rgb, out int finish)
    {
        rgb = -1; finish = 0;
        if (string.IsNullOrEmpty(value)) return;
        var p = value.Split(',');
        // Only six hex digits are accepted, which keeps the colour between 0 and 0xFFFFFF, so -1
        // stays free to mean stock.
        if (p[0].Length != 6 || !int.TryParse(p[0], System.Globalization.NumberStyles.HexNumber, null, out rgb)) {
            rgb = -1;
            Core.Log.Warning($"[Paint] '{value}' is no paint - sent as stock.");
            return;
        }
        // An unknown finish name gives index -1, and Math.Max turns it into 0, "classic".
        if (p.Length > 1) finish = Math.Max(0, Array.FindIndex(Finishes, f => string.Equals(f, p[1], StringComparison.OrdinalIgnoreCase)));
    }

    private static string Decode(int rgb, int finish)
    {
        if (rgb < 0) return "";
        // An index out of range falls back to the first finish instead of throwing.
        var f = finish >= 0 && finish < Finishes.Length ? Finishes[finish] : Finishes[0];
        // X6 pads with zeros, so 0x00FF00 decodes as "00FF00", not "FF00".
        return rgb.ToString("X6") + "," + f;
    }

    /// <summary>Every material on the RV and what got the paint - the reference list for the
    /// material set above. Log only, no behaviour.</summary>
    internal static void DebugDump()
    {
        var model = RVManager.Model;
        if (model == null) { Core.Log.Warning("[Paint] dump: no RV model."); return; }
        var names = new Dictionary<string, int>();
        foreach (var r in model.GetComponentsInChildren<Renderer>(true)) {
            if (r == null) continue;
            var mats = r.sharedMaterials;
            var list = new List<string>();
            foreach (var m in mats) {
                var n = m == null ? "-" : Clean(m.name);
                list.Add(n);
                names[n] = (names.TryGetValue(n, out var c) ? c : 0) + 1;
            }
            var b = r.bounds;
            Core.Log.Msg($"[Paint] {Path(model, r.transform)} static={r.isPartOfStaticBatch} on={r.enabled && r.gameObject.activeInHierarchy} size={b.size:F1} mats=[{string.Join(", ", list)}]");
        }
        foreach (var kv in names)
            Core.Log.Msg($"[Paint] material {kv.Key} x{kv.Value}{(BodyMaterials.Contains(kv.Key) ? " (body)" : TrimMaterials.Contains(kv.Key) ? " (trim)" : "")}");
        var all = Targets();
        Core.Log.Msg($"[Paint] saved '{Saved}', trim '{Saved2}', {Of(all, false).Count} body and {Of(all, true).Count} trim slot(s).");
    }

    private static string Path(Transform root, Transform t)
    {
        var p = t.name;
        // The path is built up to the model, not including it; a transform outside the model
        // produces a path all the way to the scene root.
        while (t.parent != null && t.parent != root) { t = t.parent; p = t.name + "/" + p; }
        return p;
    }
    // Finish names; a paint's finish is sent as its index in this list.
    private static readonly string[] Finishes = { "classic", "metallic", "matte", "metal", "chrome" };
}
