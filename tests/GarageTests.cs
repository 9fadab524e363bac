/*
 * Covers buying RV upgrades and interior changes through the bodyshop API, and recovery of
 * vehicles by the Marco NPC. Most tests give the player 100000 cash and check each price as a drop
 * in the balance. A successful Pick or HostGrant returns null, while a refusal returns something
 * non-null and charges nothing. The joiner purchase runs both sides in one process, using
 * Game.AsJoiner and Game.Carry to deliver the request and the host's answer.
 */
using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.PlayerScripts;
using MarcosBodyshop.Api;
using RVRepairVan.Api;
using RVRepairVan.Base;
using RVRepairVan.Example;
using RVRepairVan.Garage;
using RVRepairVan.Net;
using RVRepairVan.Persistence;
using Xunit;

namespace RVRepairVan.Tests;

public class GarageTests
{
    private static MoneyManager Cash => MoneyManager.Instance;

    /// <summary>The repaired RV with its engine, out on its chassis and standing in Marco's garage.</summary>
    private static Il2CppScheduleOne.Vehicles.LandVehicle InMarcosGarage()
    {
        // Registering garage "marco" with the RV chassis on its lift is what makes the bodyshop
        // calls below treat the RV as standing there.
        Game.Repaired((int)RvUpgrade.Engine);
        Cash.cashBalance = 100000;
        Assert.True(RvMobile.TakeOut());
        BodyshopApi.Garages["marco"] = new BodyshopGarage { Id = "marco", Vehicle = RvMobile.Chassis, Bay = "lift" };
        return RvMobile.Chassis;
    }

    [Fact]
    public void EngineThenFloorAreBoughtAndEngineBoughtRaisedOnce()
    {
        Game.Repaired();
        Cash.cashBalance = 100000;
        int raised = 0;
        System.Action count = () => raised++;
        // Unhooked in finally, because the event is static and a left-over handler would count in
        // other tests.
        RvRepairVanApi.EngineBought += count;
        try
        {
            var marco = UnityEngine.Object.FindObjectOfType<Marco>();
            marco.SetGreeted();
            // Greeting twice charges the engine price only once.
            marco.SetGreeted();
            Assert.Equal(100000 - RvUpgrades.Price(RvUpgrade.Engine), Cash.cashBalance);
            Assert.True(RvMobile.TakeOut());
            var rv = RvMobile.Chassis;
            BodyshopApi.Garages["marco"] = new BodyshopGarage { Id = "marco", Vehicle = rv, Bay = "lift" };
            // For this garage and chassis, the categories come in order: interior, then workshop.
            Assert.Equal(new[] { RvGarage.InteriorCategory, RvGarage.WorkshopCategory }, BodyshopApi.CategoriesFor("marco", rv).Select(c => c.Id));
            float before = Cash.cashBalance;
            int shown = BodyshopApi.Categories.First(c => c.Id == RvGarage.WorkshopCategory).Entries(rv).First().Price;
            // The charge must equal the price the workshop entry showed, not a separately
            // looked-up price.
            Assert.Null(BodyshopApi.Pick(rv, RvGarage.WorkshopCategory, "floor"));
            Assert.Equal(before - shown, Cash.cashBalance);
            // The upgrades are stored as a bit mask, so both bits must be set.
            Assert.Equal((int)(RvUpgrade.Engine | RvUpgrade.WorkshopFloor), RepairStateStore.GetUpgrades());
            marco.SetGreeted();
            // Neither the repeat greeting nor the floor purchase raises EngineBought again.
            Assert.Equal(1, raised);
        }
        finally { RvRepairVanApi.EngineBought -= count; }
    }

    [Fact]
    public void InteriorPartAndCookGearToggleInTheSaveAndTheRv()
    {
        var rv = InMarcosGarage();
        var kitchen = RVRepairVan.Managers.RVManager.Model.Find("rv/Main/Interior/Kitchen").gameObject;
        // The first pick removes the kitchen: its bit goes into the removed mask, its price is
        // charged and its object is deactivated. The second pick puts it back, clearing the mask
        // without a refund or a new charge.
        Assert.Null(BodyshopApi.Pick(rv, RvGarage.InteriorCategory, "kitchen"));
        Assert.Equal((int)RvPart.Kitchen, RepairStateStore.GetInteriorRemoved());
        Assert.Equal(100000 - RvInterior.Price(RvPart.Kitchen), Cash.cashBalance);
        Assert.False(kitchen.activeSelf);
        Assert.Null(BodyshopApi.Pick(rv, RvGarage.InteriorCategory, "kitchen"));
        Assert.Equal(0, RepairStateStore.GetInteriorRemoved());
        Assert.True(kitchen.activeSelf);
        Assert.False(Game.Logged("furniture is not measured"));
        Assert.Null(BodyshopApi.Pick(rv, RvGarage.InteriorCategory, "cookgear"));
        // Cook gear sets 65536 (1 << 16) in the removed mask. The unchanged balance afterwards
        // shows this toggle costs nothing.
        Assert.Equal(65536, RepairStateStore.GetInteriorRemoved());
        Assert.Equal(100000 - RvInterior.Price(RvPart.Kitchen), Cash.cashBalance);
    }

    [Fact]
    public void JoinerPurchaseIsChargedAndSettledByTheHostsAnswer()
    {
        Game.Repaired();
        try
        {
            Game.AsJoiner();
            Cash.cashBalance = 100;
            // With only 100 cash, the joiner's own check refuses and charges nothing.
            Assert.NotNull(RvUpgrades.HostGrant(RvUpgrade.Engine));
            Assert.Equal(100, Cash.cashBalance);

            Cash.cashBalance = 10000;
            // The shared store already holds the engine, so the host's answer refuses and the
            // joiner is left uncharged after Carry.
            RepairStateStore.SetUpgrades((int)RvUpgrade.Engine);
            Assert.Null(RvUpgrades.HostGrant(RvUpgrade.Engine));
            Game.Carry();
            Assert.Equal(10000, Cash.cashBalance);
            RepairStateStore.SetUpgrades(0);
            // Role reset after Carry, which leaves the process as whichever side got the last
            // message. It also moves the carry mark past messages already handled.
            Game.AsJoiner();
            Assert.Null(RvUpgrades.HostGrant(RvUpgrade.Engine));
            Game.Carry();
            // Charged only when the host's grant arrives, and exactly once.
            Assert.Equal(10000 - RvUpgrades.Price(RvUpgrade.Engine), Cash.cashBalance);
            Assert.True(RvUpgrades.Owned(RvUpgrade.Engine));
        }
        finally { Game.Offline(); }
    }

    [Fact]
    public void MarcoRecoveringTheRvSendsItHomeAndLeavesOtherVehiclesAlone()
    {
        var rv = InMarcosGarage();
        var marco = UnityEngine.Object.FindObjectOfType<Marco>();
        var other = Il2CppScheduleOne.Vehicles.VehicleManager.Instance.SpawnAndReturnVehicle("shitbox", new UnityEngine.Vector3(50, 0, 50), UnityEngine.Quaternion.identity, true);
        Player.Local = new UnityEngine.GameObject("Player").AddComponent<Player>();
        // Recovery is driven by the local player's last driven vehicle. A different vehicle leaves
        // the RV chassis alone.
        Player.Local.LastDrivenVehicle = other;
        marco.RecoverVehicle(other);
        Assert.NotNull(RvMobile.Chassis);
        Player.Local.LastDrivenVehicle = rv;
        marco.RecoverVehicle(rv);
        Assert.Null(RvMobile.Chassis);
        Assert.False(RepairSave.Instance.Away);
        Player.Local = null;
    }
}
