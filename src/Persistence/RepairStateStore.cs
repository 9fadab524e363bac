using System.Collections.Generic;
using WelteNia;

namespace RVRepairVan.Persistence;

/// <summary>
/// The plain door to the saved state for the rest of the mod: every value lives in
/// RepairSave's State, so what is set here is written to rv_state.json on the next save.
/// With no save loaded the getters give the defaults and the setters do nothing.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class RepairStateStore
{
    private static RepairSave? Save => RepairSave.Instance;

    internal static bool GetRepaired() => Save?.Repaired ?? false;
    internal static void SetRepaired(bool v) { if (Save != null) Save.Repaired = v; }
    internal static int GetStage() => Save?.Stage ?? 0;
    internal static void SetStage(int v) { if (Save != null) Save.Stage = v; }
    internal static int GetRepairStartedAt() => Save?.RepairStartedAt ?? 0;
    internal static void SetRepairStartedAt(int v) { if (Save != null) Save.RepairStartedAt = v; }
    internal static int GetUpgrades() => Save?.Upgrades ?? 0;
    internal static void SetUpgrades(int v) { if (Save != null) Save.Upgrades = v; }
    internal static int GetInteriorUnlocked() => Save?.InteriorUnlocked ?? 0;
    internal static int GetInteriorRemoved() => Save?.InteriorRemoved ?? 0;
    internal static void SetInterior(int unlocked, int removed)
    {
        if (Save == null) return;
        Save.InteriorUnlocked = unlocked;
        Save.InteriorRemoved = removed;
    }
    internal static bool GetBatteryDead() => Save?.BatteryDead ?? false;
    internal static void SetBatteryDead(bool v) { if (Save != null) Save.BatteryDead = v; }
    internal static int GetLastDriven() => Save?.LastDriven ?? 0;
    internal static void SetLastDriven(int v) { if (Save != null) Save.LastDriven = v; }

    internal static string GetPaint() => Save?.Paint ?? "";
    internal static void SetPaint(string value) { if (Save != null) Save.Paint = value; }
    internal static string GetPaint2() => Save?.Paint2 ?? "";
    internal static void SetPaint2(string value) { if (Save != null) Save.Paint2 = value; }

    /// <summary>The chassis tuning kept with the RV; null while no save is loaded.</summary>
    internal static Dictionary<string, string>? GetTuning() => Save?.Tuning;
}
