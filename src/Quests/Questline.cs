using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using S1API.Entities;
using S1API.Quests;
using S1API.Quests.Constants;
using UnityEngine;
using WelteNia;
using WelteNia.Localization;
using RVRepairVan.Api;
using RVRepairVan.Base;
using RVRepairVan.Config;
using RVRepairVan.Garage;
using RVRepairVan.Net;
using RVRepairVan.Persistence;

namespace RVRepairVan.Quests;

/// <summary>
/// The repair questline on the state RepairSave keeps. Greeting Marco with the RV wrecked starts
/// it (Stage 1: Marco takes the job, RepairStartedAt is stamped); once a game day has passed the
/// RV is repaired (Stage 2): Marco texts the player and Repaired is raised. After that, greeting
/// Marco asks him about upgrades, and the build-out quest takes over.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class Questline
{
    internal const int StageNone = 0;
    internal const int StageRepairing = 1;
    internal const int StageDone = 2;

    /// <summary>Game minutes Marco needs for the repair.</summary>
    internal const int RepairMinutes = 1440;

    internal const string MarcoId = "marco_baron";

    private static bool _asked;
    private static float _nextBuildOut;

    private static bool On => RVRepairVanPreferences.Enabled && RVRepairVanPreferences.QuestlineEnabled;

    private static bool Host => !NetworkBus.Online || NetworkBus.IsServer;

    private static int Now()
    {
        var tm = NetworkSingleton<TimeManager>.Instance;
        return tm != null ? tm.GetTotalMinSum() : 0;
    }

    /// <summary>The stage a loaded save goes on from: a repaired RV has its questline done, and a
    /// stage past the end of an unrepaired one starts over.</summary>
    internal static int StageForLoad(bool repaired, int stage)
    {
        if (repaired) return StageDone;
        if (stage < StageNone || stage >= StageDone) return StageNone;
        return stage;
    }

    internal static void OnMarcoGreeted()
    {
        if (!On || !Host || RepairSave.Instance == null) return;
        if (!RepairStateStore.GetRepaired())
        {
            if (RepairStateStore.GetStage() != StageNone) return;
            RepairStateStore.SetStage(StageRepairing);
            RepairStateStore.SetRepairStartedAt(Math.Max(1, Now()));
            EnsureQuest();
            RvRepairJob.TextFromMarco(L10n.T("I'll have my guys tow the wreck in. Give me a day and she'll run again."));
            Core.Log.Msg("[Quest] Marco took the repair job.");
            return;
        }
        // With the RV repaired, a greeting is the player asking Marco about more work.
        if (!RvGarage.AskMoreVisible()) return;
        if (_asked && !RvUpgrades.Owned(RvUpgrade.Engine))
        {
            string? no = RvUpgrades.HostGrant(RvUpgrade.Engine);
            RvRepairJob.TextFromMarco(no ?? L10n.T("Engine's in. Take her for a spin."));
            return;
        }
        _asked = true;
        RvRepairJob.TextFromMarco(RvGarage.AskMoreLine());
    }

    /// <summary>Every frame: the repair's end, then the build-out quest once a second.</summary>
    internal static void Tick()
    {
        if (RepairSave.Instance == null || !RepairSave.Loaded) return;
        if (On && Host && !RepairStateStore.GetRepaired() && RepairStateStore.GetStage() == StageRepairing)
        {
            EnsureQuest();
            int now = Now();
            if (now > 0 && now - RepairStateStore.GetRepairStartedAt() >= RepairMinutes) Finish();
        }
        if (Time.time < _nextBuildOut || RVRepairVanPreferences.QuestMode == "Simple") return;
        _nextBuildOut = Time.time + 1f;
        BuildOutQuest.Tick(RepairStateStore.GetStage() == StageDone, _asked);
    }

    private static void EnsureQuest()
    {
        if (QuestManager.GetQuestByName(RepairRVQuest.QuestTitle) == null) QuestManager.CreateQuest<RepairRVQuest>();
    }

    private static void Finish()
    {
        RepairStateStore.SetRepaired(true);
        RepairStateStore.SetStage(StageDone);
        QuestSteps.CompleteAll(RepairRVQuest.QuestTitle);
        Core.Log.Msg("[Quest] the RV is repaired.");
        RvRepairJob.TextFromMarco(L10n.T("Your RV's fixed. She's parked where you left her."));
        RvRepairVanApi.RaiseRepaired();
    }

    /// <summary>Where Marco stands, or the origin when he is not in the scene.</summary>
    internal static Vector3 MarcoPosition()
    {
        NPC marco = NPC.Get(MarcoId);
        return marco != null && marco.gameObject != null ? marco.gameObject.transform.position : Vector3.zero;
    }

    internal static void Reset() { _asked = false; _nextBuildOut = 0f; }
}

/// <summary>The repair quest the player follows while Marco fixes the RV.</summary>
public class RepairRVQuest : Quest
{
    internal static readonly string QuestTitle = L10n.T("Fix the RV");

    private static Sprite? _icon;

    /// <summary>The quests' icon: a blank placeholder.</summary>
    internal static Sprite SharedIcon => _icon ??= Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));

    protected override string Title => QuestTitle;
    protected override string Description => L10n.T("Marco can fix the wrecked RV.");
    protected override bool AutoBegin => true;
    protected override Sprite? QuestIcon => SharedIcon;

    protected override void OnCreated()
    {
        base.OnCreated();
        Vector3 marco = Questline.MarcoPosition();
        AddEntry(L10n.T("Talk to Marco about the RV")).POIPosition = marco;
        AddEntry(L10n.T("Wait for Marco to fix the RV")).POIPosition = marco;
        QuestEntries[0].Complete();
        QuestEntries[1].Begin();
    }
}
