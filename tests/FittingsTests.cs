/*
 * Checks the fittings of the repaired RV: shell paint, a save intercom inside, placed props, a
 * roof hatch and a stripes layer. Each test loads a save with Game.Repaired or Game.Fresh and
 * reads results off RVManager.Model's children. Persistence is checked either with Host.Save
 * followed by Host.LoadMain of the same folder, or by reading the rv_state file directly.
 */
using RVRepairVan.Base;
using RVRepairVan.Example;
using RVRepairVan.Managers;
using RVRepairVan.Persistence;
using UnityEngine;
using Xunit;

namespace RVRepairVan.Tests;

public class FittingsTests
{
    [Fact]
    public void PaintShowsOnTheShellAndComesBackAfterALoad()
    {
        string save = Game.Repaired();
        // The paint value is a hex colour followed by a style name. FF0000 shows on the shell's
        // first material as (1, 0, 0, 1).
        RvPaint.HostSet("FF0000,classic", "test");
        Assert.Equal(new Color(1f, 0f, 0f, 1f), Game.Body);
        Host.Save();
        Host.LoadMain(save);
        Host.Frames(2);
        // After the reload, the stored paint string comes back unchanged and is applied again to
        // the shell.
        Assert.Equal("FF0000,classic", RepairStateStore.GetPaint());
        Assert.Equal(new Color(1f, 0f, 0f, 1f), Game.Body);
    }

    [Fact]
    public void SaveIntercomInsideTheRvSavesTheGame()
    {
        string save = Game.Repaired();
        // Found with inactive children included.
        var intercom = RVManager.Model.Find("rv/Main").GetComponentInChildren<Il2CppScheduleOne.Persistence.SavePoint>(true);
        Assert.NotNull(intercom);
        // A recognisable value put into the store first, so finding it in the file proves the
        // intercom wrote the state.
        RepairStateStore.SetLastDriven(4242);
        intercom.Save();
        Assert.Contains("4242", System.IO.File.ReadAllText(Game.StateFile(save)));
    }

    [Fact]
    public void PropsArePlacedInTheRepairedRvAfterASceneLoadAndGoneAfterTheReset()
    {
        // A fresh save has no props. Loading a fresh save again after the repaired one must remove
        // them.
        Game.Fresh();
        Assert.Null(RVManager.Model.Find("rv/Main/RVRepairVan_EasterEggs"));
        Game.Repaired();
        Transform props = RVManager.Model.Find("rv/Main/RVRepairVan_EasterEggs");
        Assert.NotNull(props);
        Assert.True(props.childCount > 0);
        Game.Fresh();
        Assert.Null(RVManager.Model.Find("rv/Main/RVRepairVan_EasterEggs"));
    }

    [Fact]
    public void HatchSwingsShutAndOpenOnUseAndShutsWhenDrivingStarts()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        Transform lid = RVManager.Model.Find("rv/Main/RoofPanel/Hatch");
        Quaternion propped = lid.localRotation;
        Assert.True(lid.GetComponent<MeshRenderer>().forceRenderingOff);

        // The first use closes the hatch. After 40 frames of swing it lies 35° from its propped
        // pose, flat with its forward along the shell's.
        Game.UseHatch();
        Host.Frames(40);
        Assert.False(RvHatch.IsOpen);
        Assert.Equal(35f, Quaternion.Angle(propped, lid.localRotation), 1);
        Assert.Equal(0f, Vector3.Angle(RVManager.Model.Find("rv/Main").forward, lid.forward), 1); // flat, face up
        // A second use swings it back to the propped pose.
        Game.UseHatch();
        Host.Frames(40);
        Assert.Equal(0f, Quaternion.Angle(propped, lid.localRotation), 1);

        Assert.True(RvMobile.TakeOut());
        RvMobile.Chassis.LocalPlayerIsDriver = true;
        Host.Frames(1);
        // Taking the wheel closes the hatch, and leaving the driver's seat opens it again.
        Assert.False(RvHatch.IsOpen);
        RvMobile.Chassis.OnLocalPlayerExit();
        Host.Frames(1);
        Assert.True(RvHatch.IsOpen);
    }

    [Fact]
    public void StripesMaskIsMadeFromTheShellTextureAndTakesTheBodyshopTrim()
    {
        Game.Repaired((int)RvUpgrade.Engine);
        var layer = RVManager.Model.Find("rv/Main/" + RvStripes.MaterialName).GetComponent<MeshRenderer>();
        var mask = (Texture2D)layer.sharedMaterials[0].GetTexture("_BaseMap");
        // The mask is read as 16 pixels to a row, so index 8 × 16 + 3 is row 8, column 3. That
        // pixel is opaque, while the same column in row 15 and the first pixel are clear.
        var pixels = mask.GetPixels32();
        Assert.Equal(0, pixels[0].a);
        Assert.Equal(255, pixels[8 * 16 + 3].a);
        Assert.Equal(0, pixels[15 * 16 + 3].a);
        Assert.True(RvMobile.TakeOut());
        // The bodyshop's "paint2" tuning recolours the stripes material and is stored as the
        // second paint.
        Chassis.Api.ChassisApi.SetTuning(RvMobile.Chassis, "paint2", "00FF00,classic"); // the bodyshop's trim
        Assert.Equal(new Color(0f, 1f, 0f, 1f), layer.sharedMaterials[0].color);
        Assert.Equal("00FF00,classic", RepairStateStore.GetPaint2());
    }
}
