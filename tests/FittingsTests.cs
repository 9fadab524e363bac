using RVRepairVan.Base;
using RVRepairVan.Example;
using RVRepairVan.Managers;
using RVRepairVan.Persistence;
using UnityEngine;
using Xunit;

namespace RVRepairVan.Tests;

public class FittingsTests
{
    private static Color Body => RVManager.Model.Find("rv/Main").GetComponent<MeshRenderer>().sharedMaterials[0].color;

    [Fact]
    public void PaintShowsOnTheShellAndComesBackAfterALoad()
    {
        string save = Game.Repaired();
        RvPaint.HostSet("FF0000,classic", "test");
        Assert.Equal(new Color(1f, 0f, 0f, 1f), Body);
        Host.Save();
        Host.LoadMain(save);
        Host.Frames(2);
        Assert.Equal("FF0000,classic", RepairStateStore.GetPaint());
        Assert.Equal(new Color(1f, 0f, 0f, 1f), Body);
    }

    [Fact]
    public void SaveIntercomInsideTheRvSavesTheGame()
    {
        string save = Game.Repaired();
        var intercom = RVManager.Model.Find("rv/Main").GetComponentInChildren<Il2CppScheduleOne.Persistence.SavePoint>(true);
        Assert.NotNull(intercom);
        RepairStateStore.SetLastDriven(4242);
        intercom.Save();
        Assert.Contains("4242", System.IO.File.ReadAllText(Game.StateFile(save)));
    }

    [Fact]
    public void PropsArePlacedInTheRepairedRvAfterASceneLoad()
    {
        Game.Fresh();
        Assert.Null(RVManager.Model.Find("rv/Main/RVRepairVan_EasterEggs"));
        Game.Repaired();
        Transform props = RVManager.Model.Find("rv/Main/RVRepairVan_EasterEggs");
        Assert.NotNull(props);
        Assert.True(props.childCount > 0);
    }
}
