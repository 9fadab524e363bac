/*
 * Checks that Host.Start logs readiness and installs Harmony patches on Marco.SetGreeted and
 * LoadManager.QueueLoadRequest, and that a fresh scene load raises Core.SceneGeneration by one and
 * sets InMainScene.
 */
using HarmonyLib;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Persistence;
using RVRepairVan.Example;
using Xunit;

namespace RVRepairVan.Tests;

public class StartTests
{
    [Fact]
    public void LoaderStartsCoreAndSceneLoadSetsItGoing()
    {
        Host.Start();
        Assert.True(Game.Logged("RVRepairVan ready."));
        Assert.NotNull(Harmony.GetPatchInfo(typeof(Marco).GetMethod(nameof(Marco.SetGreeted))));
        Assert.NotNull(Harmony.GetPatchInfo(typeof(LoadManager).GetMethod(nameof(LoadManager.QueueLoadRequest))));
        // The count is read before the load so the test can check it rises by exactly one.
        int before = Core.SceneGeneration;
        Game.Fresh();
        Assert.Equal(before + 1, Core.SceneGeneration);
        Assert.True(Core.InMainScene);
    }
}
