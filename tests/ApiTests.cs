/*
 * Checks the mod's public API in the simulated game. The Repaired event must reach a later handler
 * even when an earlier one throws. The engine and home flags must follow the repair state and
 * taking the RV out. A warp is logged for the RV's chassis but not for another vehicle, and the
 * next frame's cargo line names the call that moved it.
 */
using System.Linq;
using MelonLoader;
using RVRepairVan.Api;
using RVRepairVan.Base;
using RVRepairVan.Example;
using UnityEngine;
using Xunit;

namespace RVRepairVan.Tests;

public class ApiTests
{
    [Fact]
    public void ApiFollowsRepairEngineAndDriveAndRepairedSurvivesAThrowingHandler()
    {
        Game.Fresh();
        Assert.False(RvRepairVanApi.IsRepaired);
        int ran = 0;
        // The throwing handler is subscribed first, so a count of 1 for the second handler shows
        // that handlers after a failing one still run.
        System.Action bad = () => throw new System.InvalidOperationException("boom");
        System.Action good = () => ran++;
        RvRepairVanApi.Repaired += bad;
        RvRepairVanApi.Repaired += good;
        try
        {
            Object.FindObjectOfType<Il2CppScheduleOne.NPCs.CharacterClasses.Marco>().SetGreeted();
            Host.Frames(200, 10);
            Assert.True(RvRepairVanApi.IsRepaired);
            Assert.Equal(1, ran);
        }
        finally { RvRepairVanApi.Repaired -= bad; RvRepairVanApi.Repaired -= good; }
        Assert.False(RvRepairVanApi.HasEngine);
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvRepairVanApi.HasEngine);
        Assert.True(RvRepairVanApi.IsHome);
        Assert.True(RvMobile.TakeOut());
        Assert.False(RvRepairVanApi.IsHome);
    }

    [Fact]
    public void WarpOfTheRvIsReportedAndOfAnotherVehicleNotAndNamedInTheJump()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        Host.Frames(2);
        var other = Il2CppScheduleOne.Vehicles.VehicleManager.Instance.SpawnAndReturnVehicle("shitbox", Vector3.zero, Quaternion.identity, true);
        // Only log lines written after this count are searched, so warp lines from taking the RV
        // out or spawning the other car do not count.
        int before = MelonLogger.Lines.Count;
        other.SetTransform(new Vector3(5, 0, 5), Quaternion.identity);
        Assert.DoesNotContain(MelonLogger.Lines.Skip(before), l => l.Contains("[Warp]"));
        RvMobile.Chassis.SetTransform(new Vector3(9, 0, 9), Quaternion.identity);
        Assert.Contains(MelonLogger.Lines.Skip(before), l => l.Contains("[Warp] SetTransform"));
        Host.Frames(1);
        Assert.Contains(MelonLogger.Lines.Skip(before), l => l.Contains("[Cargo] the RV jumped") && l.Contains("after SetTransform"));
    }
}
