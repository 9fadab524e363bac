// Stand-in for S1API, the modding API the mod builds on: saveables written as JSON files under the
// loaded save, quests kept on the game's quest stand-in, NPC lookup and text messages, and the
// player's cash balance.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.Persistence;
using Newtonsoft.Json;
using S1API.Entities;
using S1API.Quests.Constants;
using S1API.Saveables;
using UnityEngine;
using GameQuest = Il2CppScheduleOne.Quests.Quest;
using GameEntry = Il2CppScheduleOne.Quests.QuestEntry;

namespace S1API.Saveables
{
    /// <summary>Marks a field that is kept in the save as &lt;name&gt;.json.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SaveableFieldAttribute : Attribute
    {
        public string SaveName { get; }
        public SaveableFieldAttribute(string saveName) { SaveName = saveName; }
    }

    public enum SaveableLoadOrder { BeforeBaseGame, AfterBaseGame }
}

namespace S1API.Internal.Abstraction
{
    /// <summary>
    /// A class whose [SaveableField] fields live in &lt;save&gt;/Modded/Saveables/&lt;class name&gt;/.
    /// Every instance joins when made; the game's load and save run them all.
    /// </summary>
    public abstract class Saveable
    {
        private static readonly List<Saveable> All = new List<Saveable>();

        static Saveable()
        {
            LoadManager.Loading += LoadAll;
            SaveManager.Saving += SaveAll;
        }

        protected Saveable() { All.Add(this); }

        public virtual SaveableLoadOrder LoadOrder => SaveableLoadOrder.AfterBaseGame;

        protected virtual void OnLoaded() { }
        protected virtual void OnCreated() { }
        protected virtual void OnSaved() { }

        private string Folder(string root) => Path.Combine(root, "Modded", "Saveables", GetType().Name);

        private IEnumerable<(FieldInfo field, string name)> Fields()
        {
            for (Type t = GetType(); t != null && t != typeof(Saveable); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetCustomAttribute<SaveableFieldAttribute>() is SaveableFieldAttribute a) yield return (f, a.SaveName);
        }

        /// <summary>A folder that does not exist or is empty is a new game: OnCreated; else the fields are read and OnLoaded runs.</summary>
        private static void LoadAll(string root)
        {
            bool fresh = string.IsNullOrEmpty(root) || !Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any();
            foreach (Saveable s in All.OrderBy(s => s.LoadOrder).ToList())
            {
                if (fresh) { s.OnCreated(); continue; }
                foreach (var (field, name) in s.Fields())
                {
                    string path = Path.Combine(s.Folder(root), name + ".json");
                    if (!File.Exists(path)) continue;
                    try { field.SetValue(s, JsonConvert.DeserializeObject(File.ReadAllText(path), field.FieldType)); }
                    catch (JsonException e) { Console.Error.WriteLine($"[S1API] {path} does not read: {e.Message}"); }
                }
                s.OnLoaded();
            }
        }

        /// <summary>Each field to its file; a null field removes its file.</summary>
        private static void SaveAll()
        {
            string root = LoadManager.Instance?.LoadedGameFolderPath;
            if (string.IsNullOrEmpty(root)) return;
            foreach (Saveable s in All)
            {
                string folder = s.Folder(root);
                Directory.CreateDirectory(folder);
                foreach (var (field, name) in s.Fields())
                {
                    string path = Path.Combine(folder, name + ".json");
                    object value = field.GetValue(s);
                    if (value == null) File.Delete(path);
                    else File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
                }
                s.OnSaved();
            }
        }
    }
}

namespace S1API.Quests.Constants
{
    /// <summary>Same numbers as the game's EQuestState.</summary>
    public enum QuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }
}

namespace S1API.Quests
{
    /// <summary>A mod's quest, kept on a game quest of the same title.</summary>
    public abstract class Quest
    {
        internal GameQuest S1Quest;
        public readonly List<QuestEntry> QuestEntries = new List<QuestEntry>();

        protected abstract string Title { get; }
        protected abstract string Description { get; }
        protected virtual bool AutoBegin => true;
        protected virtual Sprite QuestIcon => null;
        protected virtual void OnCreated() { }

        internal void Create()
        {
            S1Quest = GameQuest.Create(Title, Description, QuestIcon);
            OnCreated();
            if (AutoBegin) S1Quest.Begin();
        }

        protected QuestEntry AddEntry(string title, Vector3? poiPosition = null)
        {
            var entry = new QuestEntry(S1Quest.AddEntry(title));
            if (poiPosition.HasValue) entry.POIPosition = poiPosition.Value;
            QuestEntries.Add(entry);
            return entry;
        }

        public void Cancel() => S1Quest.Cancel();
        public QuestState State => (QuestState)S1Quest.State;
    }

    public class QuestEntry
    {
        private readonly GameEntry _entry;
        internal QuestEntry(GameEntry entry) { _entry = entry; }
        public string Title { get => _entry.Title; set => _entry.Title = value; }
        public QuestState State => (QuestState)_entry.State;
        public Vector3 POIPosition { get => _entry.PoILocation; set { _entry.PoILocation = value; _entry.PoINPC = null; } }
        public void Begin() => _entry.SetState(Il2CppScheduleOne.Quests.EQuestState.Active);
        public void Complete() => _entry.SetState(Il2CppScheduleOne.Quests.EQuestState.Completed);
        public bool SetPOIToNPC(NPC npc)
        {
            if (npc?.gameObject == null) return false;
            _entry.PoINPC = npc.S1NPC;
            return true;
        }
    }

    public static class QuestManager
    {
        private static readonly List<Quest> Quests = new List<Quest>();

        public static T CreateQuest<T>() where T : Quest, new()
        {
            var quest = new T();
            quest.Create();
            Quests.Add(quest);
            return quest;
        }

        /// <summary>The open quest of this title: a completed or cancelled one, or one of another save, is gone.</summary>
        public static Quest GetQuestByName(string name)
        {
            Quests.RemoveAll(q => !Il2CppScheduleOne.Quests.Quest.Quests.Contains(q.S1Quest)
                                  || q.S1Quest.State == Il2CppScheduleOne.Quests.EQuestState.Completed
                                  || q.S1Quest.State == Il2CppScheduleOne.Quests.EQuestState.Cancelled);
            return Quests.LastOrDefault(q => q.S1Quest.Title == name);
        }
    }
}

namespace S1API.Entities
{
    public class NPC
    {
        internal readonly Il2CppScheduleOne.NPCs.NPC S1NPC;
        private NPC(Il2CppScheduleOne.NPCs.NPC npc) { S1NPC = npc; }

        public static NPC Get(string id)
        {
            var npc = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.NPCs.NPC>().FirstOrDefault(n => n.ID == id);
            return npc == null ? null : new NPC(npc);
        }

        public GameObject gameObject => S1NPC == null ? null : S1NPC.gameObject;
        public string ID => S1NPC.ID;
        public void SendTextMessage(string text) => S1NPC.MSGConversation.Add(text);
    }
}

namespace S1API.Money
{
    public static class Money
    {
        public static float GetCashBalance() => Il2CppScheduleOne.Money.MoneyManager.Instance?.cashBalance ?? 0f;
        /// <summary>
        /// This stub ignores visualizeChange and playCashSound: only cashBalance changes, with no
        /// display or sound.
        /// </summary>
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false)
        {
            var m = Il2CppScheduleOne.Money.MoneyManager.Instance;
            if (m != null) m.cashBalance += amount;
        }
    }
}
