using System;
using System.Collections.Generic;
using MelonLoader;
using S1API.Entities;
using S1API.Quests;
using S1API.Quests.Constants;
using UnityEngine;
using VQuest = Il2CppScheduleOne.Quests.Quest;

namespace RVRepairVan.Quests
{
    /// <summary>
    /// One quest, opened by its title.
    ///
    /// A step is found by its place in the list - the third entry is the third step. State changes
    /// go through the game's own quest entries; the mod's entries carry the title and the marker.
    /// </summary>
    internal readonly struct QuestSteps
    {
        private readonly Quest _quest;
        private readonly VQuest _vanilla;
        private readonly string _title;

        private QuestSteps(Quest quest, VQuest vanilla, string title)
        {
            _quest = quest;
            _vanilla = vanilla;
            _title = title;
        }

        /// <summary>
        /// Forgets which marker every step was pointing at.
        /// </summary>
        internal static void ResetScene()
        {
            // The dictionary is static and outlives a scene. Stale entries would make PointMarker
            // skip steps whose new entries were never pointed.
            _markers.Clear();
        }

        /// <summary>
        /// Closes every step of a quest that is not completed yet.
        /// </summary>
        internal static void CompleteAll(string questTitle)
        {
            Quest quest = QuestManager.GetQuestByName(questTitle);
            if (quest == null) return;

            // A quest without steps has nothing to close - it stays open.
            if (quest.QuestEntries == null || quest.QuestEntries.Count == 0) {
                Core.Log.Warning($"[Quest] '{questTitle}' has no steps yet - left open.");
                return;
            }

            int closed = 0;
            foreach (QuestEntry entry in quest.QuestEntries) {
                // Steps that are already completed are skipped and not counted, so closed holds
                // only the steps this call closed. One step that throws does not stop the rest.
                if (entry.State == QuestState.Completed) continue;
                try { entry.Complete(); closed++; }
                catch (System.Exception e) { Core.Swallowed("QuestSteps.CompleteAll", e); }
            }
            Core.Log.Msg($"[Quest] '{questTitle}' completed ({closed} step(s) closed).");
        }

        /// <summary>
        /// Lets a quest's markers go from memory.
        /// </summary>
        internal static void Forget(string questTitle)
        {
            // Keys are gathered first because removing from a Dictionary while walking its Keys
            // throws. The "|" suffix keeps a title like "Van" from matching the keys of "Van 2".
            var doomed = new List<string>();
            foreach (string key in _markers.Keys)
                if (key.StartsWith(questTitle + "|", StringComparison.Ordinal)) doomed.Add(key);
            foreach (string key in doomed) _markers.Remove(key);
        }

        /// <summary>
        /// Opens a quest - or nothing, when the mod quest or the matching game quest does not hold
        /// the expected number of steps yet.
        /// </summary>
        internal static bool TryOpen(string questTitle, int stepCount, out QuestSteps steps)
        {
            steps = default;
            Quest quest = QuestManager.GetQuestByName(questTitle);
            if (quest?.QuestEntries == null) return false;

            // Fewer entries than steps - the quest is not built up far enough yet.
            if (quest.QuestEntries.Count < stepCount) return false;

            // Set indexes both lists with the same index, so both must hold at least stepCount
            // entries. Indexes 0 to stepCount-1 are then valid in both.
            VQuest vanilla = VQuest.GetQuest(questTitle);
            if (vanilla == null || vanilla.Entries == null || vanilla.Entries.Count < stepCount) {
                Core.Log.Warning($"[Quest] '{questTitle}' has no matching game quest with {stepCount} steps.");
                return false;
            }

            steps = new QuestSteps(quest, vanilla, questTitle);
            return true;
        }

        internal QuestState State(int index) => _quest.QuestEntries[index].State;

        /// <summary>
        /// Sets a step's title and state - and points the map marker while the step is Active.
        ///
        /// The marker has two paths, tried in order:
        ///   1. an NPC - the step's marker follows that NPC.
        ///   2. a raw map position - used when there is no NPC or the NPC could not be pointed at.
        /// </summary>
        internal void Set(int index, QuestState want, string? title, string? npcId, Vector3 point)
        {
            QuestEntry entry = _quest.QuestEntries[index];
            if (title != null && entry.Title != title) entry.Title = title;

            if (entry.State != want) {
                Core.Log.Msg($"[Quest] '{_title}' step {index} '{entry.Title}': {entry.State} -> {want}.");
                // The cast keeps the number, so QuestState and the game's EQuestState must share
                // their numbering.
                _vanilla.Entries[index].SetState((Il2CppScheduleOne.Quests.EQuestState)want, false);
            }

            // This runs on every call that wants Active, even when the state did not change. The
            // marker memory stops repeat calls from pointing again.
            if (want == QuestState.Active) PointMarker(entry, index, npcId, point);
        }

        private void PointMarker(QuestEntry entry, int index, string? npcId, Vector3 point)
        {
            string key = $"{_title}|{index}";

            // Path 1: an NPC - set once per step, and again when the NPC changes.
            if (npcId != null) {
                var npcMark = $"npc:{npcId}";
                if (_markers.TryGetValue(key, out string npcMarked) && npcMarked == npcMark) return;

                NPC npc = NPC.Get(npcId);
                // Memory is written only when pointing worked. A failed NPC falls through to the
                // position, and the next call tries the NPC again.
                if (npc != null && entry.SetPOIToNPC(npc)) { _markers[key] = npcMark; return; }
            }

            // Path 2: a raw map position - only while there is a position to point at.
            if (point == Vector3.zero) return;

            // Only x and z are kept, rounded: (10.4, 3, -7.6) gives "pos:10,-8". A point that
            // moves less than the rounding does not re-point the marker.
            var posMark = $"pos:{Mathf.RoundToInt(point.x)},{Mathf.RoundToInt(point.z)}";
            if (_markers.TryGetValue(key, out string posMarked) && posMarked == posMark) return;

            entry.POIPosition = point;
            // With an NPC given, the position is set but not remembered, so the NPC path stays
            // first in line on the next call.
            if (npcId == null) _markers[key] = posMark;
        }

        // Which marker each step is pointing at, keyed by "title|index".
        private static readonly Dictionary<string, string> _markers = new();
    }
}
