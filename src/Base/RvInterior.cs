using System;
using System.Collections.Generic;
using WelteNia;
using WelteNia.Localization;
using RVRepairVan.Managers;
using RVRepairVan.Net;
using RVRepairVan.Persistence;
using UnityEngine;

namespace RVRepairVan.Base;

/// <summary>
/// The RV's interior parts, each an object under "rv/Main/Interior" named as its RvPart. A part
/// is paid for once (Unlocked) and then taken out or put back for free (Removed); bit 65536 of
/// Removed is the cook gear. The host keeps both in the save and syncs them to joiners.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class RvInterior
{
    private const string InteriorPath = "rv/Main/Interior";
    internal const int GearBit = 65536;

    internal static readonly RvPart[] Parts =
    {
        RvPart.Bed, RvPart.Kitchen, RvPart.UpperCabinets, RvPart.LowerCabinets,
        RvPart.BedroomWall, RvPart.CabWall, RvPart.BedsideTable, RvPart.Decor,
    };

    private static int _clientUnlocked;
    private static int _clientRemoved;
    private static RvPart _preview;

    private static bool ClientMode => NetworkBus.Online && !NetworkBus.IsServer;

    internal static int Unlocked => ClientMode ? _clientUnlocked : RepairStateStore.GetInteriorUnlocked();
    internal static int Removed => ClientMode ? _clientRemoved : RepairStateStore.GetInteriorRemoved();
    internal static bool GearRemoved => (Removed & GearBit) != 0;
    internal static bool IsUnlocked(RvPart p) => (Unlocked & (int)p) != 0;
    internal static bool IsRemoved(RvPart p) => (Removed & (int)p) != 0;

    internal static string Label(RvPart p) => p switch
    {
        RvPart.Bed => L10n.T("Bed"),
        RvPart.Kitchen => L10n.T("Kitchen"),
        RvPart.UpperCabinets => L10n.T("Upper Cabinets"),
        RvPart.LowerCabinets => L10n.T("Lower Cabinets"),
        RvPart.BedroomWall => L10n.T("Bedroom Wall"),
        RvPart.CabWall => L10n.T("Cab Wall"),
        RvPart.BedsideTable => L10n.T("Bedside Table"),
        RvPart.Decor => L10n.T("Decor"),
        _ => p.ToString(),
    };

    internal static int Price(RvPart p) => p switch
    {
        RvPart.Bed => 400,
        RvPart.Kitchen => 800,
        RvPart.UpperCabinets or RvPart.LowerCabinets => 300,
        RvPart.BedroomWall or RvPart.CabWall => 200,
        RvPart.BedsideTable => 100,
        RvPart.Decor => 150,
        _ => 0,
    };

    /// <summary>
    /// Sets both masks: parts newly unlocked are paid for here; on a joiner the payment goes
    /// with the request to the host.
    /// </summary>
    internal static void HostSet(int unlocked, int removed, string why)
    {
        int price = 0;
        foreach (RvPart p in Parts)
            if ((unlocked & (int)p) != 0 && !IsUnlocked(p)) price += Price(p);
        if (ClientMode)
        {
            int ticket = ClientPayment.Charge(price, why);
            if (ticket != 0) NetworkBus.SendToHost(RvOp.InteriorRequest, unlocked, removed, ticket);
            return;
        }
        if (S1API.Money.Money.GetCashBalance() < price)
        {
            Core.Log.Msg("[Interior] " + why + " refused - not enough cash.");
            return;
        }
        if (price > 0) S1API.Money.Money.ChangeCashBalance(-price, true, true);
        Apply(unlocked, removed, why);
    }

    /// <summary>A joiner's paid change; its payment is confirmed, it was taken on the joiner's side.</summary>
    internal static void HostOnRequest(int unlocked, int removed, int ticket)
    {
        bool ok = RepairStateStore.GetRepaired();
        if (ok) Apply(unlocked, removed, "a joiner's change");
        NetworkBus.BroadcastToAll(RvOp.PayAnswer, ticket, ok ? 0 : 1);
    }

    private static void Apply(int unlocked, int removed, string why)
    {
        RepairStateStore.SetInterior(unlocked, removed);
        Core.Log.Msg($"[Interior] {why} - unlocked {unlocked}, removed {removed}.");
        Show();
        NetworkBus.BroadcastToAll(RvOp.InteriorSync, unlocked, removed);
    }

    internal static void ApplySync(int unlocked, int removed)
    {
        _clientUnlocked = unlocked;
        _clientRemoved = removed;
        Show();
    }

    /// <summary>Each part is shown unless it is removed; a previewed part shows either way.</summary>
    internal static void Show()
    {
        foreach (RvPart p in Parts)
        {
            Transform? t = Find(p);
            if (t != null) t.gameObject.SetActive(!IsRemoved(p) || p == _preview);
        }
    }

    internal static void Preview(RvPart p) { _preview = p; Show(); }

    internal static void EndPreview()
    {
        if (_preview == RvPart.None) return;
        _preview = RvPart.None;
        Show();
    }

    private static Transform? Find(RvPart p)
    {
        Transform? model = RVManager.Model;
        Transform? interior = model != null ? model.Find(InteriorPath) : null;
        return interior != null ? interior.Find(p.ToString()) : null;
    }

    /// <summary>The box around a part's renderers, in the model's own space.</summary>
    internal static bool Box(RvPart p, out Bounds box)
    {
        box = default;
        Transform? model = RVManager.Model;
        Transform? t = Find(p);
        if (model == null || t == null) return false;
        bool any = false;
        foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
        {
            if (!RvMobile.ModelBox(r, model, out Bounds b)) continue;
            if (!any) { box = b; any = true; } else box.Encapsulate(b);
        }
        return any;
    }

    /// <summary>The floor's height in the model's space: the lowest bottom of the parts, 0 without one.</summary>
    internal static float FloorY(Transform model)
    {
        float floor = float.MaxValue;
        foreach (RvPart p in Parts)
            if (Box(p, out Bounds b)) floor = Mathf.Min(floor, b.min.y);
        return floor == float.MaxValue ? 0f : floor;
    }

    /// <summary>Whether a world point lies in a part that is fitted now.</summary>
    internal static bool InFittedPart(Vector3 world, float margin)
    {
        Transform? model = RVManager.Model;
        if (model == null) return false;
        Vector3 local = model.InverseTransformPoint(world);
        foreach (RvPart p in Parts)
        {
            if (IsRemoved(p) || !Box(p, out Bounds b)) continue;
            b.Expand(margin * 2f);
            if (b.Contains(local)) return true;
        }
        return false;
    }

    /// <summary>Makes a URP Lit material draw transparent with alpha blending.</summary>
    internal static void MakeTransparent(Material m)
    {
        m.SetFloat("_Surface", 1f);
        m.SetFloat("_Blend", 0f);
        m.SetFloat("_ZWrite", 0f);
        m.SetOverrideTag("RenderType", "Transparent");
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.renderQueue = 3000;
    }

    /// <summary>
    /// Saves before format 2 kept a gutted interior as the GutInterior upgrade: every part counts
    /// as paid for and taken out, and the old bit is dropped.
    /// </summary>
    internal static void MigrateGut(RepairSave.State s)
    {
        if ((s.Upgrades & (int)RvUpgrade.GutInterior) == 0) return;
        int all = 0;
        foreach (RvPart p in Parts) all |= (int)p;
        s.InteriorUnlocked |= all;
        s.InteriorRemoved |= all;
        s.Upgrades &= ~(int)RvUpgrade.GutInterior;
        Core.Log.Msg("[Interior] an old gutted interior is now every part paid for and taken out.");
    }

    internal static void ResetClient() { _clientUnlocked = _clientRemoved = 0; _preview = RvPart.None; }
}

/// <summary>What keeps a part from going back in: items built where it stands.</summary>
[SourceNotice(SourceNotice.Short)]
internal static class RvBuildGrid
{
    /// <summary>The reason a removed part can't go back, or null when it can.</summary>
    internal static string? RefitBlocked(RvPart p)
    {
        if (!RvInterior.IsRemoved(p)) return null;
        Transform? model = RVManager.Model;
        if (model == null || !RvInterior.Box(p, out Bounds box)) return null;
        foreach (var item in model.GetComponentsInChildren<Il2CppScheduleOne.EntityFramework.GridItem>(false))
            if (box.Contains(model.InverseTransformPoint(item.transform.position)))
                return L10n.T("Clear the floor where the {0} goes first.", RvInterior.Label(p));
        return null;
    }
}

/// <summary>The RV's own loading dock, there once the LoadingDock upgrade is bought.</summary>
[SourceNotice(SourceNotice.Short)]
internal static class RvDeliveryDock
{
    internal static Il2CppScheduleOne.Delivery.LoadingDock? OurDock(Il2CppScheduleOne.Property.Property prop)
    {
        if (prop == null || !RvUpgrades.Owned(RvUpgrade.LoadingDock)) return null;
        return prop.GetComponentInChildren<Il2CppScheduleOne.Delivery.LoadingDock>(true);
    }
}
