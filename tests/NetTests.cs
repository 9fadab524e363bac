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
    public void OfflineNothingIsSent()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        int before = Broadcasts.Sent.Count;
        Assert.True(RvMobile.TakeOut());
        RvMobile.HostSendHome("test");
        Assert.Equal(before, Broadcasts.Sent.Count);
    }
}
