using Il2CppFishNet;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using RVRepairVan.Base;
using RVRepairVan.Net;
using RVRepairVan.Persistence;
using UnityEngine;
using Xunit;

namespace RVRepairVan.Tests;

public class NetTests
{
    [Fact]
    public void JoinerGetsTheFlatBatteryAndItsSwapIsDoneOnTheHost()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        RepairStateStore.SetBatteryDead(true);
        try
        {
            Game.AsJoiner();
            NetworkBus.Hello();
            Game.Carry();
            Assert.False(InstanceFinder.IsServer);
            Assert.True(RvBattery.Dead);

            var inventory = new GameObject("Inventory").AddComponent<PlayerInventory>();
            PlayerInventory.Instance = inventory;
            inventory.equippedSlot = new ItemSlot { ItemInstance = new ItemInstance { ID = "battery" } };
            RvMobile.RequestDrive();
            Game.Carry();
            Assert.False(RepairStateStore.GetBatteryDead());
            Assert.False(RvBattery.Dead);
        }
        finally { Game.Offline(); }
    }

    [Fact]
    public void JoinerRecoveryAsksTheHostToSendTheRvHome()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        Player.Local = new GameObject("Player").AddComponent<Player>();
        Player.Local.LastDrivenVehicle = RvMobile.Chassis;
        try
        {
            Game.AsJoiner();
            Object.FindObjectOfType<Il2CppScheduleOne.NPCs.CharacterClasses.Marco>().RecoverVehicle(RvMobile.Chassis);
            Assert.NotNull(RvMobile.Chassis);
            Game.Carry();
            Assert.Null(RvMobile.Chassis);
        }
        finally { Game.Offline(); Player.Local = null; }
    }

    [Fact]
    public void OfflineNothingIsSent()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        int before = Broadcasts.Sent.Count;
        Assert.True(RvMobile.TakeOut());
        RvMobile.HostSendHome("test");
        Assert.Equal(before, Broadcasts.Sent.Count);
    }
}
