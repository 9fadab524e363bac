/*
 * Covers the repair questline and the build-out quest that follows it. The repair test greets the
 * Marco NPC, lets frames run and checks the stage, the repaired flag, the Repaired event, the
 * message and the saved file. The build-out tests read each step's state through S1API's quest
 * manager and the game quest's final state. The last test checks how the loaded stage is set from
 * the repaired flag in the rv_state file.
 */
using System.Linq;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using RVRepairVan.Api;
using RVRepairVan.Base;
using RVRepairVan.Example;
using RVRepairVan.Persistence;
using RVRepairVan.Quests;
using S1API.Quests;
using S1API.Quests.Constants;
using Xunit;
using GameQuest = Il2CppScheduleOne.Quests.Quest;

namespace RVRepairVan.Tests;

public class QuestTests
{
    private static Marco Marco => UnityEngine.Object.FindObjectOfType<Marco>();

    /// <summary>
    /// The states of a quest's entries, in order, looked up by title.
    /// </summary>
    private static QuestState[] Steps(string title) =>
        QuestManager.GetQuestByName(title).QuestEntries.Select(e => e.State).ToArray();

    [Fact]
    public void GreetingMarcoRunsTheRepairToTheEnd()
    {
        string save = Game.Fresh();
        int raised = 0;
        System.Action count = () => raised++;
        RvRepairVanApi.Repaired += count;
        try
        {
            Marco.SetGreeted();
            // A second greeting must not start a second quest.
            Marco.SetGreeted();
            Assert.Single(GameQuest.Quests, q => q.Title == RepairRVQuest.QuestTitle);
            Assert.Equal(Questline.StageRepairing, RepairStateStore.GetStage());
            // The first run of frames is not enough to finish the repair, and the second run
            // finishes it.
            Host.Frames(100, 10);
            Assert.False(RepairStateStore.GetRepaired());
            Host.Frames(60, 10);
            Assert.True(RepairStateStore.GetRepaired());
            Host.Frames(60, 10);
            // Frames after the repair show the Repaired event was raised only once.
            Assert.Equal(1, raised);
            Assert.Contains(Marco.MSGConversation, m => m.Contains("fixed"));
            Assert.Equal(Il2CppScheduleOne.Quests.EQuestState.Completed, GameQuest.GetQuest(RepairRVQuest.QuestTitle).State);
            Host.Save();
            // The saved JSON is indented, hence the space after the colon.
            Assert.Contains("\"Repaired\": true", System.IO.File.ReadAllText(Game.StateFile(save)));
        }
        finally { RvRepairVanApi.Repaired -= count; }
    }

    [Fact]
    public void HomeOnWheelsFollowsTheUpgradesAndEnds()
    {
        Game.Repaired();
        Host.Frames(60);
        Assert.Equal(new[] { QuestState.Active, QuestState.Inactive, QuestState.Inactive, QuestState.Inactive }, Steps(BuildOutQuest.Title));
        UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Money.MoneyManager>().cashBalance = 100000;
        Assert.Null(RvUpgrades.HostGrant(RvUpgrade.Engine));
        Host.Frames(60);
        // Buying the engine completes the first two steps and activates the third.
        Assert.Equal(new[] { QuestState.Completed, QuestState.Completed, QuestState.Active, QuestState.Inactive }, Steps(BuildOutQuest.Title));
        Assert.Null(RvUpgrades.HostGrant(RvUpgrade.WorkshopFloor));
        Host.Frames(60);
        // After the floor is bought, the quest is gone from S1API's manager, but the game's quest
        // is Completed.
        Assert.Null(QuestManager.GetQuestByName(BuildOutQuest.Title));
        Assert.Equal(Il2CppScheduleOne.Quests.EQuestState.Completed, GameQuest.GetQuest(BuildOutQuest.Title).State);
    }

    [Fact]
    public void HomeOnWheelsIsCancelledWithTheQuestlineOff()
    {
        Game.Repaired();
        Host.Frames(60);
        Assert.NotNull(QuestManager.GetQuestByName(BuildOutQuest.Title));
        // Sets the private static preference field directly. It is set back to true in finally so
        // later tests keep the questline.
        Game.Pref("_questline", false);
        try
        {
            Host.Frames(60);
            Assert.Equal(Il2CppScheduleOne.Quests.EQuestState.Cancelled, GameQuest.GetQuest(BuildOutQuest.Title).State);
        }
        finally { Game.Pref("_questline", true); }
    }

    [Fact]
    public void LoadedStageFollowsTheRepairedFlag()
    {
        // Stage 2 with Repaired false loads as StageNone, a repaired save loads as StageDone, and
        // Stage 1 with a start time loads as StageRepairing.
        Game.Load(("rv_state", "{\"Format\":2,\"Repaired\":false,\"Stage\":2}"));
        Assert.Equal(Questline.StageNone, RepairStateStore.GetStage());
        Game.Repaired();
        Assert.Equal(Questline.StageDone, RepairStateStore.GetStage());
        Game.Load(("rv_state", "{\"Format\":2,\"Repaired\":false,\"Stage\":1,\"RepairStartedAt\":5}"));
        Assert.Equal(Questline.StageRepairing, RepairStateStore.GetStage());
    }
}
