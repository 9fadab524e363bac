using Il2CppScheduleOne.UI;
using RVRepairVan.Api;
using RVRepairVan.Base;
using RVRepairVan.Example;
using RVRepairVan.Managers;
using RVRepairVan.Persistence;
using UnityEngine;
using Xunit;

namespace RVRepairVan.Tests;

public class DriveTests
{
    [Fact]
    public void RvGoesOutFollowsItsChassisAndIsSentHome()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Vector3 home = RVManager.Model.position;
        Assert.True(RvMobile.TakeOut());
        var chassis = RvMobile.Chassis;
        chassis.transform.position += new Vector3(30f, 0f, 5f);
        Host.Frames(3);
        Assert.Equal(home + new Vector3(30f, 0f, 5f), RVManager.Model.position);
        Assert.Equal(chassis.transform.position, RepairSave.Instance.AwayPos);
        Assert.True(RvRepairVanApi.SendHome("test"));
        Assert.Null(RvMobile.Chassis);
        Assert.False(RepairSave.Instance.Away);
        Assert.Equal(home, RVManager.Model.position);
    }

    [Fact]
    public void AwayPoseSurvivesSaveAndLoad()
    {
        string save = Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        RvMobile.Chassis.transform.SetPositionAndRotation(new Vector3(100f, 0f, -40f), Quaternion.Euler(0f, 90f, 0f));
        Host.Frames(2);
        Host.Save();
        Host.LoadMain(save);
        Host.Frames(2);
        Assert.NotNull(RvMobile.Chassis);
        Assert.Equal(new Vector3(100f, 0f, -40f), RvMobile.Chassis.transform.position);
        Assert.Equal(90f, RvMobile.Chassis.transform.rotation.eulerAngles.y, 2);
    }

    [Fact]
    public void RvStaysWithoutRepairOrEngineAndAnArrestSendsItHome()
    {
        Game.Fresh();
        Assert.False(RvMobile.TakeOut());
        Game.Repaired();
        Assert.False(RvMobile.TakeOut());
        Game.Repaired((int)RvUpgrade.Engine);
        Assert.True(RvMobile.TakeOut());
        new GameObject("Arrest").AddComponent<ArrestNoticeScreen>().Open();
        Assert.Null(RvMobile.Chassis);
    }
}
