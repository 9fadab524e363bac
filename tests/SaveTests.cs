/*
 * Checks that repair state survives a save and a load through one JSON state file, that older
 * per-field files are read and then removed on save, and that unreadable files are copied to
 * broken-* backups before loading. Each test prepares a save through the Game helpers, uses
 * RepairStateStore to set or read values, then calls Host.Save or Host.LoadMain or inspects the
 * save folder on disk.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RVRepairVan.Example;
using RVRepairVan.Persistence;
using Xunit;

namespace RVRepairVan.Tests;

public class SaveTests
{
    /// <summary>
    /// The save's directory comes from the state file path, so file listings include every file
    /// stored next to it.
    /// </summary>
    private static string Folder(string save) => Path.GetDirectoryName(Game.StateFile(save));

    [Fact]
    public void FreshSaveWritesFormat2AndStoreValuesSurviveSaveAndLoad()
    {
        string save = Game.Fresh();
        RepairStateStore.SetBatteryDead(true);
        RepairStateStore.SetLastDriven(777);
        Host.Save();
        JObject file = JObject.Parse(File.ReadAllText(Game.StateFile(save)));
        Assert.Equal(2, (int)file["Format"]);
        Assert.True((bool)file["BatteryDead"]);
        // Repaired was never set in this test, but it is still written as false, so fields that
        // keep their default values are saved too.
        Assert.False((bool)file["Repaired"]);

        // A second fresh game resets the store, so the true value read after the load can only
        // come from the saved file.
        Game.Fresh();
        Assert.False(RepairStateStore.GetBatteryDead());
        Host.LoadMain(save);
        Assert.True(RepairStateStore.GetBatteryDead());
        Assert.Equal(777, RepairStateStore.GetLastDriven());
    }

    [Fact]
    public void OldPerFieldFilesMigrateAndGoOnTheNextSave()
    {
        string save = Game.Load(("rv_repaired", "true"), ("rv_stage", "2"), ("rv_last_driven", "55"));
        Assert.True(RepairStateStore.GetRepaired());
        Assert.Equal(2, RepairStateStore.GetStage());
        Assert.Equal(55, RepairStateStore.GetLastDriven());
        Host.Save();
        // After the save, only rv_state.json is left; the three rv_ files given to Game.Load are
        // gone.
        Assert.Equal(new[] { "rv_state.json" }, Directory.GetFiles(Folder(save)).Select(Path.GetFileName));
        Assert.True((bool)JObject.Parse(File.ReadAllText(Game.StateFile(save)))["Repaired"]);
    }

    [Fact]
    public void DamagedStateFileIsBackedUpAndSalvagedBeforeTheLoad()
    {
        // The JSON is cut off in the middle of a key, but the fields before the cut are still
        // expected to load.
        string save = Game.Load(("rv_state", "{\"Format\":2,\"Repaired\":true,\"Stage\":2,\"Tuning\":{\"Steer\":\"1.4\"},\"LastDriven\":90,\"Batt"));
        Assert.True(RepairStateStore.GetRepaired());
        Assert.Equal(90, RepairStateStore.GetLastDriven());
        Assert.Equal("1.4", RepairStateStore.GetTuning()["Steer"]);
        // Exactly one backup matching the broken-* pattern is expected next to the damaged file.
        Assert.Single(Directory.GetFiles(Folder(save), "rv_state.broken-*.json"));
    }

    [Fact]
    public void DamagedOldFileIsBackedUpAndRemovedBeforeTheLoad()
    {
        string save = Game.Load(("rv_stage", "{oops"), ("rv_repaired", "false"));
        // The damaged stage file gives the default 0 instead of failing the load.
        Assert.Equal(0, RepairStateStore.GetStage());
        Assert.False(File.Exists(Path.Combine(Folder(save), "rv_stage.json")));
        Assert.Single(Directory.GetFiles(Folder(save), "rv_stage.broken-*.json"));
    }
}
