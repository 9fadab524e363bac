/*
 * Checks the mod's save data on disk just before the game queues a save load, and repairs what it
 * can. The Harmony prefix finds the RepairSave folder under the loaded save, checks the merged
 * state file, then checks each older single-value file in turn. A state file that fails to decode
 * is copied aside, rebuilt from whatever values a token-by-token read still recovers, and
 * rewritten. A damaged single-value file is copied aside and deleted. The only shared state is
 * read-only: the folder and file names and the table of old files with the type each should decode
 * as.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static RVRepairVan.Persistence.RepairSave;

namespace RVRepairVan.Persistence
{
    // Fires just before the game reads a save and checks the mod's data files.
    // A damaged state file keeps the values that still decode and is written
    // fresh; a damaged old single-value file is removed. Either way the damaged
    // bytes are kept as a backup copy next to it.
    [HarmonyPatch(typeof(LoadManager), nameof(LoadManager.QueueLoadRequest))]
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class RepairSaveGuard
    {
        private const string Folder = "RepairSave";
        private const string StateFile = "rv_state.json";

        // The values and the file each was stored under before the merge.
        private static readonly Dictionary<string, Type> OldFiles = new Dictionary<string, Type>
        {
            { "rv_repaired", typeof(bool) },     { "rv_stage", typeof(int) },
            { "rv_samples", typeof(int) },       { "rv_discount", typeof(int) },
            { "rv_upgrades", typeof(int) },      { "rv_repair_started", typeof(int) },
            { "rv_away", typeof(bool) },         { "rv_away_px", typeof(float) },
            { "rv_away_py", typeof(float) },     { "rv_away_pz", typeof(float) },
            { "rv_away_rx", typeof(float) },     { "rv_away_ry", typeof(float) },
            { "rv_away_rz", typeof(float) },     { "rv_away_rw", typeof(float) },
            { "rv_last_driven", typeof(int) },   { "rv_battery_dead", typeof(bool) },
        };

        // Higher than every ordinary prefix of the game: Harmony only knows the
        // game's own priorities. Equal priorities would fall back to plugin load
        // order, which is not what "first thing on the load" means.
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            BeginLoad();
            // Declared outside the try so the error log can name the folder when a later step
            // throws.
            string folder = null;
            try
            {
                LoadManager load = LoadManager.Instance;
                string root = load != null ? load.LoadedGameFolderPath : null;
                // Without a loaded-save path there is nowhere to look, so the check is skipped.
                if (string.IsNullOrEmpty(root)) return;
                folder = Path.Combine(root, "Modded", "Saveables", Folder);
                // A save that never stored mod data has no folder, and that is not treated as
                // damage.
                if (!Directory.Exists(folder)) return;
                // The state file is checked before the old files; an exception in any step jumps
                // to the catch below, so the remaining files go unchecked for this load.
                CheckState(Path.Combine(folder, StateFile));
                foreach (KeyValuePair<string, Type> old in OldFiles)
                    CheckOldFile(Path.Combine(folder, old.Key + ".json"), old.Value);
            }
            catch (Exception e)
            {
                // No throw inside a game method, and a failed check is no reason
                // to fail the load either.
                Core.Log.Error("[State] save file check failed in " + (folder ?? "(no folder)") + ": " + e);
            }
        }

        /// <summary>
        /// A file that decodes to a State object is left untouched. Text that decodes to null, such
        /// as the literal null, is raised as a JsonException so it takes the same
        /// backup-and-salvage path as broken JSON.
        /// </summary>
        private static void CheckState(string path)
        {
            if (!File.Exists(path)) return;
            // Read outside the try: an I/O error here is not a JsonException, so it goes up to
            // Prefix's catch and the file stays as it is.
            string json = File.ReadAllText(path);
            try
            {
                if (JsonConvert.DeserializeObject<State>(json) != null) return;
                throw new JsonException("the file holds no object");
            }
            catch (JsonException e)
            {
                // The backup is taken before the rewrite below, otherwise the damaged bytes would
                // be lost.
                string broken = Backup(path);
                State salvaged = Salvage(json, out int found);
                // Salvage never sets Format, so it is set here before the file is rewritten.
                salvaged.Format = CurrentFormat;
                File.WriteAllText(path, JsonConvert.SerializeObject(salvaged, Formatting.Indented));
                Core.Log.Error($"[State] {StateFile} is damaged ({e.Message}). Kept {found} value(s) from before the damage, " +
                    $"the rest starts from defaults. The damaged file is saved as {Path.GetFileName(broken)}.");
            }
        }

        /// <summary>
        /// Only whether the text decodes matters; the decoded value is discarded. A file that
        /// throws a JsonException is backed up and then deleted.
        /// </summary>
        private static void CheckOldFile(string path, Type type)
        {
            if (!File.Exists(path)) return;
            string json = File.ReadAllText(path);
            try
            {
                JsonConvert.DeserializeObject(json, type);
            }
            catch (JsonException e)
            {
                string broken = Backup(path);
                File.Delete(path);
                Core.Log.Error($"[State] {Path.GetFileName(path)} is damaged ({e.Message}) - that value starts from its default. " +
                    $"The damaged file is saved as {Path.GetFileName(broken)}.");
            }
        }

        /// <summary>
        /// Copies the file into the same folder as name.broken-stamp.json, where stamp is local
        /// time as yyyyMMdd-HHmmss; for example, rv_stage.json becomes rv_stage.broken-stamp.json.
        /// Two backups of one file within the same second share a name, and the later one replaces
        /// the earlier through overwrite.
        /// </summary>
        private static string Backup(string path)
        {
            string broken = Path.Combine(Path.GetDirectoryName(path),
                Path.GetFileNameWithoutExtension(path) + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
            File.Copy(path, broken, overwrite: true);
            return broken;
        }

        // Walks the token stream and keeps every property that still decodes.
        // No reflection over a file the game wrote: the value names are plain
        // constants, and the types are what State declares.
        private static State Salvage(string json, out int found)
        {
            // Starts from State's defaults; each recovered value replaces one default.
            State state = new State();
            found = 0;
            // The most recent property name that is still waiting for its value.
            string property = null;
            try
            {
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonToken.PropertyName) { property = (string)reader.Value; continue; }
                        // An object that is a property's value (the Tuning map) is read whole as
                        // one value. Other tokens that carry no value are skipped without clearing
                        // the pending name. These are array starts and ends, object ends and JSON
                        // null. A value seen before any name is skipped too.
                        object value = property != null && reader.TokenType == JsonToken.StartObject ? JObject.Load(reader) : reader.Value;
                        if (property == null || value == null) continue;
                        // Only values that Apply accepts are counted. For example,
                        // {"Stage":3,"Foo":1,"Samples":"x"} gives found = 1, because Foo is
                        // unknown and "x" does not convert to an int.
                        if (Apply(state, property, value)) found++;
                        // A name is used for one value only, whether or not Apply took it.
                        property = null;
                    }
            }
            catch (JsonException e)
            {
                // The file ended inside the damage - what was read before is kept.
                Core.Log.Msg($"[State] {StateFile}: reading stopped at the damage ({e.Message}).");
            }
            return state;
        }

        /// <summary>
        /// Maps a property name to its State field through Convert, so a value of another JSON type
        /// still counts when it converts. Stage given as "4" or 4.0 becomes 4, 4.6 rounds to 5, and
        /// Repaired given as 1 becomes true. An unknown name returns false and changes nothing.
        /// </summary>
        private static bool Apply(State s, string name, object v)
        {
            try
            {
                switch (name)
                {
                    case "Repaired": s.Repaired = Convert.ToBoolean(v); return true;
                    case "Stage": s.Stage = Convert.ToInt32(v); return true;
                    case "Samples": s.Samples = Convert.ToInt32(v); return true;
                    case "Discount": s.Discount = Convert.ToInt32(v); return true;
                    case "Upgrades": s.Upgrades = Convert.ToInt32(v); return true;
                    case "RepairStartedAt": s.RepairStartedAt = Convert.ToInt32(v); return true;
                    case "Away": s.Away = Convert.ToBoolean(v); return true;
                    case "AwayPx": s.AwayPx = Convert.ToSingle(v); return true;
                    case "AwayPy": s.AwayPy = Convert.ToSingle(v); return true;
                    case "AwayPz": s.AwayPz = Convert.ToSingle(v); return true;
                    case "AwayRx": s.AwayRx = Convert.ToSingle(v); return true;
                    case "AwayRy": s.AwayRy = Convert.ToSingle(v); return true;
                    case "AwayRz": s.AwayRz = Convert.ToSingle(v); return true;
                    case "AwayRw": s.AwayRw = Convert.ToSingle(v); return true;
                    case "LastDriven": s.LastDriven = Convert.ToInt32(v); return true;
                    case "BatteryDead": s.BatteryDead = Convert.ToBoolean(v); return true;
                    case "InteriorUnlocked": s.InteriorUnlocked = Convert.ToInt32(v); return true;
                    case "InteriorRemoved": s.InteriorRemoved = Convert.ToInt32(v); return true;
                    // A non-string value is kept as its text, so a number 7 becomes "7".
                    case "Paint": s.Paint = Convert.ToString(v) ?? ""; return true;
                    case "Paint2": s.Paint2 = Convert.ToString(v) ?? ""; return true;
                    case "Tuning": s.Tuning = ((JObject)v).ToObject<Dictionary<string, string>>(); return true;
                    default: return false;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                // A value too large for its field, such as Stage 3000000000, throws
                // OverflowException and lands here; the field keeps its default and the value is
                // not counted.
                Core.Log.Warning($"[State] {StateFile}: value of {name} ('{v}') does not fit - it starts from its default.");
                return false;
            }
        }
    }
}
