/*
 * Holds the mod's switches and prices as MelonLoader preference entries: Init creates them once,
 * and each static property reads its entry's value on every call. Before Init runs every field is
 * null, so each property falls back to the same default its entry is created with, so PriceEngine
 * gives 5000 either way.
 */
using MelonLoader;
using WelteNia;

namespace RVRepairVan.Config;

/// <summary>
/// The mod's MelonLoader preferences: one category, read from the user's preferences file at
/// start. Every value is read live, so an edit that MelonLoader reloads takes effect at once.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class RVRepairVanPreferences
{
    private static MelonPreferences_Category? _category;
    private static MelonPreferences_Entry<bool>? _enabled;
    private static MelonPreferences_Entry<bool>? _questline;
    private static MelonPreferences_Entry<string>? _questMode;
    private static MelonPreferences_Entry<bool>? _upgrades;
    private static MelonPreferences_Entry<bool>? _battery;
    private static MelonPreferences_Entry<int>? _priceEngine;
    private static MelonPreferences_Entry<int>? _priceFloor;

    /// <summary>
    /// Must run before the entries matter, and Core calls it first in OnInitializeMelon.
    /// CreateEntry keeps a value already stored in the file, so these defaults apply only when none
    /// is stored.
    /// </summary>
    internal static void Init()
    {
        _category = MelonPreferences.CreateCategory("RVRepairVan", "RV Repair Van");
        _enabled = _category.CreateEntry("Enabled", true, "Enabled", "Switches the whole mod on or off.");
        _questline = _category.CreateEntry("QuestlineEnabled", true, "Questline", "Marco's repair questline and the build-out quest.");
        // Only the exact string "Simple" changes behaviour in the mod's checks; any other value, a
        // typo included, acts as Full.
        _questMode = _category.CreateEntry("QuestMode", "Full", "Quest mode", "Full: the build-out quest guides the upgrades. Simple: no build-out quest.");
        _upgrades = _category.CreateEntry("UpgradesEnabled", true, "Upgrades", "Engine, workshop floor and interior at Marco's.");
        _battery = _category.CreateEntry("BatteryBreakdowns", true, "Battery breakdowns", "The battery may go flat after the RV stands for days.");
        _priceEngine = _category.CreateEntry("PriceEngine", 5000, "Engine price");
        _priceFloor = _category.CreateEntry("PriceWorkshopFloor", 2500, "Workshop floor price");
        // Writes the category back, so newly created entries appear in the preferences file with
        // their defaults.
        _category.SaveToFile(false);
        Core.Log.Msg($"[Prefs] enabled={Enabled} questline={QuestlineEnabled} mode={QuestMode} upgrades={UpgradesEnabled} battery={BatteryBreakdowns}.");
    }

    internal static bool Enabled => _enabled?.Value ?? true;
    internal static bool QuestlineEnabled => _questline?.Value ?? true;
    internal static string QuestMode => _questMode?.Value ?? "Full";
    internal static bool UpgradesEnabled => _upgrades?.Value ?? true;
    internal static bool BatteryBreakdowns => _battery?.Value ?? true;
    internal static int PriceEngine => _priceEngine?.Value ?? 5000;
    internal static int PriceWorkshopFloor => _priceFloor?.Value ?? 2500;
}
