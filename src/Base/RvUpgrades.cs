using WelteNia;
using WelteNia.Localization;
using RVRepairVan.Api;
using RVRepairVan.Config;
using RVRepairVan.Net;
using RVRepairVan.Persistence;

namespace RVRepairVan.Base;

/// <summary>
/// The RV's upgrades, one bit each in the save's Upgrades. The host (or an offline game) takes
/// the price and sets the bit; a joiner pays through ClientPayment and asks the host, who
/// grants it and answers the payment. Joiners keep the host's mask as it was last synced.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class RvUpgrades
{
    private static int _clientMask;

    private static bool ClientMode => NetworkBus.Online && !NetworkBus.IsServer;

    internal static int Mask => ClientMode ? _clientMask : RepairStateStore.GetUpgrades();

    internal static bool Owned(RvUpgrade u) => (Mask & (int)u) != 0;

    internal static int Price(RvUpgrade u) => u switch
    {
        RvUpgrade.Engine => RVRepairVanPreferences.PriceEngine,
        RvUpgrade.WorkshopFloor => RVRepairVanPreferences.PriceWorkshopFloor,
        _ => 0,
    };

    /// <summary>Why the upgrade can't be had now, or null when it can.</summary>
    private static string? Refusal(RvUpgrade u)
    {
        if (!RVRepairVanPreferences.Enabled || !RVRepairVanPreferences.UpgradesEnabled) return L10n.T("Marco does no upgrades right now.");
        if (!RepairStateStore.GetRepaired()) return L10n.T("Repair the RV first.");
        if (Owned(u)) return L10n.T("That's in already.");
        return null;
    }

    /// <summary>
    /// Buys an upgrade: null once it is bought (or, on a joiner, paid and sent to the host), else
    /// the reason it is not.
    /// </summary>
    internal static string? HostGrant(RvUpgrade u)
    {
        string? no = Refusal(u);
        if (no != null) return no;
        int price = Price(u);
        if (ClientMode)
        {
            int ticket = ClientPayment.Charge(price, u.ToString());
            if (ticket == 0) return L10n.T("Not enough cash.");
            NetworkBus.SendToHost(RvOp.UpgradeRequest, (int)u, ticket);
            return null;
        }
        if (S1API.Money.Money.GetCashBalance() < price) return L10n.T("Not enough cash.");
        if (price > 0) S1API.Money.Money.ChangeCashBalance(-price, true, true);
        Grant(u, "bought");
        return null;
    }

    /// <summary>A joiner's paid request: granted when it still can be, the payment answered either way.</summary>
    internal static void HostOnRequest(int upgrade, int ticket)
    {
        var u = (RvUpgrade)upgrade;
        string? no = Refusal(u);
        if (no == null) Grant(u, "bought by a joiner");
        else Core.Log.Msg($"[Upgrades] a joiner's {u} refused: {no}");
        NetworkBus.BroadcastToAll(RvOp.PayAnswer, ticket, no == null ? 0 : 1);
    }

    private static void Grant(RvUpgrade u, string why)
    {
        int was = RepairStateStore.GetUpgrades();
        int now = was | (int)u;
        RepairStateStore.SetUpgrades(now);
        Core.Log.Msg($"[Upgrades] {u} {why} - upgrades {was} -> {now}.");
        RvRepairVanApi.RaiseUpgradesChanged(was, now);
        Broadcast();
    }

    internal static void Broadcast() => NetworkBus.BroadcastToAll(RvOp.UpgradesSync, RepairStateStore.GetUpgrades());

    internal static void ApplySync(int mask)
    {
        int was = _clientMask;
        _clientMask = mask;
        RvRepairVanApi.RaiseUpgradesChanged(was, mask);
    }

    internal static void ResetClient() { _clientMask = 0; }
}
