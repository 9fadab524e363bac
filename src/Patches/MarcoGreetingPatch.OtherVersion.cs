using WelteNia;
using HarmonyLib;
using Il2CppScheduleOne.NPCs.CharacterClasses;

namespace RVRepairVan.Patches;

/// <summary>
/// Tells the questline when Marco has greeted the player.
/// </summary>
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://code.example/RVRepairVan, not decompiled code.")]
[HarmonyPatch(typeof(Marco), nameof(Marco.SetGreeted))]
internal static class MarcoGreetingPatch
{
    /// <summary>
    /// Runs after every SetGreeted call, not only the first, so OnMarcoGreeted may be reached
    /// repeatedly.
    /// </summary>
    private static void Postfix()
    {
        Quests.Questline.OnMarcoGreeted();
    }
}
