using System;
using MelonLoader;
using WelteNia;
using RVRepairVan.Base;
using RVRepairVan.Compat;
using RVRepairVan.Config;
using RVRepairVan.Garage;
using RVRepairVan.Net;
using RVRepairVan.Persistence;
using RVRepairVan.Quests;

[assembly: MelonInfo(typeof(RVRepairVan.Core), "RVRepairVan", ModVersion.Current, "WelteNia")]
[assembly: MelonGame]

namespace RVRepairVan;

/// <summary>
/// The mod's start: MelonLoader creates it, applies the mod's Harmony patches and calls it at
/// start, on each scene load and unload and on every frame. Core creates and joins the mod's
/// own parts there.
/// </summary>
[SourceNotice(SourceNotice.Short)]
public sealed class Core : MelonMod
{
    /// <summary>The scene the game is played in; the menu scene has no RV.</summary>
    internal const string MainScene = "Main";

    internal static MelonLogger.Instance Log { get; private set; } = new MelonLogger.Instance("RVRepairVan");

    /// <summary>Goes up at every scene load, so a coroutine of an older scene sees it is stale.</summary>
    internal static int SceneGeneration { get; private set; }

    /// <summary>Whether the scene that is loaded now is the one the game is played in.</summary>
    internal static bool InMainScene { get; private set; }

    private static RepairSave? _save;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Log.Msg($"RVRepairVan {ModVersion.Current} starting.");
        RVRepairVanPreferences.Init();
        // S1API picks up a Saveable when it is made; the one instance lives for the whole session.
        _save ??= new RepairSave();
        NetworkBus.Start();
        RvTuning.Init();
        RvPaint.Init();
        RvGarage.Register();
        Log.Msg(RVRepairVanPreferences.Enabled ? "RVRepairVan ready." : "RVRepairVan is switched off in its preferences.");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        SceneGeneration++;
        InMainScene = sceneName == MainScene;
        Log.Msg($"[Scene] '{sceneName}' loaded (generation {SceneGeneration}).");
        if (!InMainScene) return;
        NetworkBus.Hello();
        MelonCoroutines.Start(ScheduleMaintenance.Watch(SceneGeneration));
        if (RVRepairVanPreferences.QuestMode == "Simple")
            MelonCoroutines.Start(BuildOutQuest.CancelLeftoverCoroutine());
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        InMainScene = false;
        RvMobile.Reset();
        RvNavWalls.Reset();
        RvChassis.Reset();
        RvWheels.Reset();
        RvSteps.Reset();
        RvAway.Reset();
        RvHatch.Reset();
        RvStripes.Reset();
        RvEasterEggs.Reset();
        RvRide.Reset();
        RvRiders.Reset();
        RvBattery.ResetClient();
        ClientPayment.Reset();
        QuestSteps.ResetScene();
        Questline.Reset();
        NetworkBus.Reset();
        Log.Msg($"[Scene] '{sceneName}' unloaded - the RV's scene state is reset.");
    }

    public override void OnUpdate()
    {
        if (!InMainScene || !RVRepairVanPreferences.Enabled) return;
        NetworkBus.Pump();
        RvMobile.Step();
        Questline.Tick();
    }

    public override void OnFixedUpdate()
    {
        if (!InMainScene || !RVRepairVanPreferences.Enabled) return;
        RvCargo.FixedStep();
    }

    public override void OnLateUpdate()
    {
        if (!InMainScene || !RVRepairVanPreferences.Enabled) return;
        RvCargo.LateStep();
        RvRiders.Draw();
    }

    /// <summary>
    /// An exception a caller chose not to let through: written to the log, never thrown on.
    /// </summary>
    internal static void Swallowed(string where, Exception e)
    {
        Log.Warning($"[{where}] {e.GetType().Name}: {e.Message}");
    }
}
