/*
 * Checks that another mod's ship and RV door objects give way to the repaired RV only when a mod
 * registered under the name Schedule Maintenance is loaded. They must come back when the repair is
 * undone.
 */
using System.Reflection;
using MelonLoader;
using RVRepairVan.Compat;
using RVRepairVan.Example;
using RVRepairVan.Persistence;
using UnityEngine;
using Xunit;

[assembly: MelonInfo(typeof(RVRepairVan.Tests.OtherMod), "Schedule Maintenance", "1.0", "someone")]

namespace RVRepairVan.Tests;

/// <summary>Another mod the loader has loaded, named as Schedule Maintenance is.</summary>
public sealed class OtherMod : MelonMod { }

public class CompatTests
{
    private static (GameObject ship, GameObject door) LoadWithShip(bool otherModLoaded)
    {
        // Earlier OtherMod instances are removed so each load starts with the other mod absent
        // unless one is created.
        MelonMod.RegisteredMelons.RemoveAll(m => m is OtherMod);
        if (otherModLoaded) new OtherMod();
        // Setting the static _loaded field to null through reflection makes ScheduleMaintenance
        // judge the loaded mods again for this run.
        typeof(ScheduleMaintenance).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Game.Repaired();
        var ship = new GameObject("SM Krystal Ship (Cap'n Cook)");
        var door = new GameObject("SM RV Door");
        // The objects are created after the repair, and the frames give the compat code time to
        // find them.
        Host.Frames(150);
        return (ship, door);
    }

    [Fact]
    public void ShipAndDoorGiveWayToTheRepairedRvOnlyWithTheOtherModLoaded()
    {
        try
        {
            var (ship, door) = LoadWithShip(false);
            Assert.True(ship.activeSelf && door.activeSelf);
            (ship, door) = LoadWithShip(true);
            Assert.False(ship.activeSelf || door.activeSelf);
            // Undoing the repair must reactivate both objects within the following frames.
            RepairStateStore.SetRepaired(false);
            Host.Frames(150);
            Assert.True(ship.activeSelf && door.activeSelf);
        }
        finally { MelonMod.RegisteredMelons.RemoveAll(m => m is OtherMod); }
    }
}
