using WelteNia.Localization;
using Il2CppScheduleOne.Money;
using RVRepairVan.Base;
using RVRepairVan.Config;
using RVRepairVan.Garage;
using RVRepairVan.Managers;
using RVRepairVan.Net;
using RVRepairVan.Persistence;
using S1API.Quests;
using S1API.Quests.Constants;
using System;
using System.Collections;
using UnityEngine;

namespace RVRepairVan.Quests;

// === BuildOutQuest ===
// The "Home on Wheels" quest: once the RV is repaired and story mode has ended, it walks
// the player through asking Marco about upgrades, having the engine put in, driving the RV
// onto Marco's lot and having Marco put in a workshop floor there. Once both the engine
// and the floor are in, the quest is completed.
internal static class BuildOutQuest
{
	// Resolved once, with the player's in-game language at the time.
	internal static readonly string Title = L10n.T("Home on Wheels");

	internal const int StepAsk = 0; // ask Marco about upgrades
	internal const int StepEngine = 1; // engine install
	internal const int StepDrive = 2; // drive the RV onto Marco's lot
	internal const int StepFloor = 3; // floor install at the garage
	/// <summary>
	/// Must equal the number of entries added in OnCreated.
	/// </summary>
	internal const int StepCount = 4;

	// Creates, syncs or cancels the quest depending on the current settings and state.
	internal static void Tick(bool storyOver, bool asked)
	{
		var q = QuestManager.GetQuestByName(Title);
		bool engine = RvUpgrades.Owned(RvUpgrade.Engine);
		bool floor = RvUpgrades.Owned(RvUpgrade.WorkshopFloor);
		// Everything done: nothing left to teach.
		if (engine && floor) { if (q != null) Finish(); return; }
		if (!(RVRepairVanPreferences.Enabled && RVRepairVanPreferences.QuestlineEnabled
				&& RVRepairVanPreferences.UpgradesEnabled && RepairStateStore.GetRepaired() && storyOver))
		{
			if (q != null)
			{
				Core.Log.Msg($"[Quest] '{Title}' cancelled - repaired={RepairStateStore.GetRepaired()} storyOver={storyOver} upgrades={RVRepairVanPreferences.UpgradesEnabled}.");
				QuestSteps.Forget(Title);
				q.Cancel();
			}
			return;
		}
		if (q == null)
		{
			// Drops step state kept under this title before a new quest is made with the same
			// title.
			QuestSteps.Forget(Title);
			QuestManager.CreateQuest<BuildOutRVQuest>();
			Core.Log.Msg($"[Quest] '{Title}' started (engine={engine} floor={floor} asked={asked}).");
			return;
		}
		// Owning any upgrade counts as having asked, so a player who bought one without asking
		// still has the Ask step completed.
		Sync(asked || RvUpgrades.Mask != 0, engine, floor);
	}

	private static void Sync(bool asked, bool engine, bool floor)
	{
		// If the steps can't be opened, nothing is set this tick and Sync runs again on the next
		// Tick.
		if (!QuestSteps.TryOpen(Title, StepCount, out var qs)) return;
		// The Drive step completes, and the Floor step opens, only while the engine is in, the
		// floor is not, and the RV is in the garage.
		bool driveReady = engine && !floor && RvGarage.InGarage();
		Vector3 marcoPos = Questline.MarcoPosition();
		qs.Set(StepAsk, asked ? QuestState.Completed : QuestState.Active, null, Questline.MarcoId, marcoPos);
		qs.Set(StepEngine, engine ? QuestState.Completed : asked ? QuestState.Active : QuestState.Inactive,
			L10n.T("Have Marco put the engine in ({0})",
				MoneyManager.FormatAmount(RvUpgrades.Price(RvUpgrade.Engine), false, false)),
			Questline.MarcoId, marcoPos);
		// Once the floor is owned, Drive stays completed even if the RV has left the lot.
		qs.Set(StepDrive, !engine ? QuestState.Inactive : floor || driveReady ? QuestState.Completed : QuestState.Active,
			null, null, RvGarage.LotPoint(marcoPos));
		qs.Set(StepFloor, floor ? QuestState.Completed : driveReady ? QuestState.Active : QuestState.Inactive,
			L10n.T("Have Marco put in the workshop floor there ({0})",
				MoneyManager.FormatAmount(RvUpgrades.Price(RvUpgrade.WorkshopFloor), false, false)),
			Questline.MarcoId, marcoPos);
	}

	private static void Finish()
	{
		QuestSteps.CompleteAll(Title);
		// Only the host (or an offline game) sends Marco's text.
		if (NetworkBus.Online && !NetworkBus.IsServer) return;
		RvRepairJob.TextFromMarco(L10n.T(
			"Floor's in. You can set up shop in there now. Crew room and a loading dock I can do too, just ask."));
	}

	// Cancels a leftover build-out quest once the save has loaded.
	internal static IEnumerator CancelLeftoverCoroutine()
	{
		// Waits up to 15 seconds for the save to load and then goes on either way. The extra 3
		// seconds run after that.
		for (int i = 0; i < 15 && !RepairSave.Loaded; i++) yield return new WaitForSeconds(1f);
		yield return new WaitForSeconds(3f);
		try
		{
			var quest = QuestManager.GetQuestByName(Title);
			if (quest != null) { Core.Log.Msg($"[Quest] '{Title}' cancelled - QuestMode is Simple."); quest.Cancel(); }
		}
		catch (Exception ex) { Core.Log.Warning($"[Quest] cancelling the leftover build-out quest failed: {ex.Message}"); }
	}
}

// === BuildOutRVQuest ===
public class BuildOutRVQuest : Quest
{
	protected override string Title => BuildOutQuest.Title;
	protected override string Description => L10n.T("Marco can do more to the RV.");
	protected override bool AutoBegin => true;
	protected override Sprite? QuestIcon => RepairRVQuest.SharedIcon;

	// Entries are added in StepAsk..StepFloor order, so each step's index is its entry index.
	protected override void OnCreated()
	{
		base.OnCreated();
		try
		{
			// Falls back to the world origin when the RV position is unknown. Sync later passes
			// its own positions.
			Vector3 p = RVManager.TryGetPosition(out var v) ? v : Vector3.zero;
			AddEntry(L10n.T("Ask Marco about the build-outs")).POIPosition = p;
			AddEntry(L10n.T("Have Marco put the engine in")).POIPosition = p;
			AddEntry(L10n.T("Drive the RV onto Marco's lot")).POIPosition = p;
			AddEntry(L10n.T("Have Marco put in the workshop floor there")).POIPosition = p;
		}
		catch (Exception ex) { Core.Log.Warning($"[Quest] build-out OnCreated failed: {ex.Message}"); }
	}
}
