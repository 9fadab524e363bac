/*
 * A Harmony postfix on Marco.SetGreeted that calls Questline.OnMarcoGreeted after the game method
 * returns, without looking at the method's arguments or result.
 */
using HarmonyLib;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using RVRepairVan.Quests;

namespace RVRepairVan.Patches
{
    // Every greeting of Marco is passed on to the questline.
    [HarmonyPatch(typeof(Marco), nameof(Marco.SetGreeted))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class MarcoGreetingPatch
    {
        private static void Postfix()
        {
            Questline.OnMarcoGreeted();
        }
    }
}
