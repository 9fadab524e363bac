/*
 * Tests the RV's battery over simulated time. The RV is left standing four days at a time until a
 * start fails. Holding a battery then swaps it in, and with the battery preference off no start
 * ever fails.
 */
using Il2CppScheduleOne.GameTime;
using RVRepairVan.Api;
using RVRepairVan.Base;
using RVRepairVan.Persistence;
using Xunit;

namespace RVRepairVan.Tests;

public class BatteryTests
{
    /// <summary>Lets the RV stand four days and tries a start, until one fails or the tries run out.</summary>
    private static bool StandsUntilFlat(int tries)
    {
        for (int i = 0; i < tries; i++)
        {
            TimeManager.Instance.TotalMinutes += 4 * 1440;
            if (!RvMobile.TakeOut()) return true;
            // Sending it home after a successful start makes the next try another start after a
            // fresh four-day stand.
            RvRepairVanApi.SendHome("test");
        }
        return false;
    }

    [Fact]
    public void RvStandingTooLongGetsAFlatBatteryUntilOneIsSwappedIn()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        TimeManager.Instance.TotalMinutes = 100;
        Assert.True(StandsUntilFlat(200));
        Assert.True(RepairStateStore.GetBatteryDead());
        Assert.False(RvMobile.TakeOut());

        var inventory = Game.HoldBattery();
        // The asserts show that this first request, with a battery held, only swaps it in: the
        // flag clears and the equipped slot empties. The chassis is checked only after the second
        // request.
        RvMobile.RequestDrive();
        Assert.False(RepairStateStore.GetBatteryDead());
        Assert.Null(inventory.equippedSlot.ItemInstance);
        RvMobile.RequestDrive();
        Assert.NotNull(RvMobile.Chassis);
    }

    [Fact]
    public void WithBreakdownsOffTheBatteryNeverGoesFlat()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        TimeManager.Instance.TotalMinutes = 100;
        Game.Pref("_battery", false);
        try { Assert.False(StandsUntilFlat(60)); }
        finally { Game.Pref("_battery", true); }
    }
}
