using System.IO;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using Newtonsoft.Json;
using DevUtil = Il2CppScheduleOne.DevUtilities;
using Loaders = Il2CppScheduleOne.Persistence;

namespace RVRepairVan.Persistence
{
    /// <summary>
    /// Checks this mod's save files before the game loads a save folder.
    ///  - a rv_state.json that does not read is backed up, the values that still read are kept and
    ///    a fresh file is written;
    ///  - an old per-field file that does not read is backed up and deleted - that value starts
    ///    from its default.
    /// The guard runs as a prefix on the load request, so the game reads an already-fixed folder.
    /// </summary>
    [HarmonyPatch(typeof(Loaders.LoadManager), nameof(Loaders.LoadManager.QueueLoadRequest))]
    internal static class RepairSaveGuard
    {
        /// <summary>
        /// This must match the folder the saveable's files are written to. If the folder is
        /// missing, the check returns without looking at anything.
        /// </summary>
        private const string Folder = "RepairSave";
        private const string StateFile = "rv_state.json";

        // The 16 per-field file names (minus ".json"), with the type each one holds.
        private static readonly Dictionary<string, System.Type> OldFiles = new Dictionary<string, System.Type> {
            { "rv_repaired", typeof(bool) }, { "rv_stage", typeof(int) },
            { "rv_samples", typeof(int) }, { "rv_discount", typeof(int) },
            { "rv_upgrades", typeof(int) }, { "rv_repair_started", typeof(int) },
            { "rv_away", typeof(bool) }, { "rv_away_px", typeof(float) },
            { "rv_away_py", typeof(float) }, { "rv_away_pz", typeof(float) },
            { "rv_away_rx", typeof(float) }, { "rv_away_ry", typeof(float) },
            { "rv_away_rz", typeof(float) }, { "rv_away_rw", typeof(float) },
            { "rv_last_driven", typeof(int) }, { "rv_battery_dead", typeof(bool) },
        };

        // Runs ahead of other prefixes, so the folder is fixed before the load goes on.
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            // Declared outside the try so that the catch can name the folder.
            string? repairDir = null;
            try {
                Loaders.LoadManager lm = DevUtil.Singleton<Loaders.LoadManager>.Instance;
                string? folder = lm != null ? lm.LoadedGameFolderPath : null;
                // With no folder path there is nothing on disk to check.
                if (string.IsNullOrEmpty(folder)) return;

                repairDir = Path.Combine(folder, "Modded", "Saveables", Folder);
                if (!Directory.Exists(repairDir)) return;

                CheckState(Path.Combine(repairDir, StateFile));
                // The keys and types must match RepairSave's field names and the types they hold.
                // Otherwise a readable file gets deleted, or a damaged one is never caught.
                foreach (KeyValuePair<string, System.Type> pair in OldFiles)
                    CheckOldFile(Path.Combine(repairDir, pair.Key + ".json"), pair.Value);
            } catch (System.Exception e) {
                // Any failure is logged and swallowed. The prefix returns void, so the game's load
                // always goes on.
                Core.Log.Error("[State] save file check failed in " + (repairDir ?? "(no folder)") + ": " + e);
            }
        }

        /// <summary>Reads rv_state.json; a damaged one is backed up and rewritten with what
        /// could be salvaged.</summary>
        private static void CheckState(string path)
        {
            if (!File.Exists(path)) return;
            string json = File.ReadAllText(path);
            try {
                // A file that holds JSON null deserializes to null and counts as damage, the same
                // as bad JSON.
                if (JsonConvert.DeserializeObject<RepairSave.State>(json) == null)
                    throw new JsonException("the file holds no object");
            } catch (JsonException e) {
                // Only a JsonException lands here; a read or write error goes up to the catch in
                // Prefix. The copy is made before the rewrite so that the damaged bytes survive.
                string broken = Backup(path);
                int kept;
                RepairSave.State salvaged = Salvage(json, out kept);
                // Without Format 2, the next load would see format 0 and replace the salvaged
                // values with old-file values or defaults.
                salvaged.Format = RepairSave.CurrentFormat; // written with the fields it read - the next load reads that
                File.WriteAllText(path, JsonConvert.SerializeObject(salvaged, Formatting.Indented));
                Core.Log.Error("[State] " + StateFile + " is damaged (" + e.Message + "). Kept " + kept
                    + " value(s) from before the damage, the rest starts from defaults." + " The damaged file is saved as "
                    + Path.GetFileName(broken) + ".");
            }
        }

        private static void CheckOldFile(string path, System.Type type)
        {
            if (!File.Exists(path)) return;
            string json = File.ReadAllText(path);
            try {
                // Only whether the text parses as the type matters; the value itself is thrown
                // away.
                JsonConvert.DeserializeObject(json, type);
            } catch (JsonException e) {
                string broken = Backup(path);
                // With the file gone, the field reads as absent and the migration gives it its
                // default.
                File.Delete(path);
                Core.Log.Error("[State] " + Path.GetFileName(path) + " is damaged (" + e.Message + ") "
                    + "- that value starts from its default." + " The damaged file is saved as "
                    + Path.GetFileName(broken) + ".");
            }
        }

        private static string Backup(string path)
        {
            // The name is precise only to the second. A second backup of the same file in the same
            // second replaces the first, since the copy overwrites.
            string bak = Path.Combine(
                Path.GetDirectoryName(path),
                Path.GetFileNameWithoutExtension(path) + ".broken-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
            File.Copy(path, bak, true);
            return bak;
        }

        /// <summary>Raw walk: every name/value pair that still reads as its type comes back -
        /// a value that does not fit stays at its default.</summary>
        private static RepairSave.State Salvage(string json, out int found)
        {
            var state = new RepairSave.State();
            found = 0;
            // Holds the last property name until a value uses it.
            string name = null;
            try {
                using (var r = new JsonTextReader(new StringReader(json))) {
                    while (r.Read()) {
                        if (r.TokenType == JsonToken.PropertyName) { name = (string)r.Value; continue; }
                        // Tokens with no value (object and array starts and ends, and JSON null)
                        // are passed over. After a null, the next property name replaces the held
                        // name, so that field keeps its default.
                        if (name == null || r.Value == null) continue;
                        if (Apply(state, name, r.Value)) found++;
                        // Reset so that a later stray value is not filed under the same name.
                        name = null;
                    }
                }
            } catch (JsonException e) {
                // The reader throws where the text breaks, and every pair read before that point
                // stays. In a file cut off partway, every field written before the cut keeps its
                // value.
                Core.Log.Msg("[State] " + StateFile + ": reading stopped at the damage (" + e.Message + ").");
            }
            return state;
        }

        /// <summary>
        /// The case labels use nameof, so a renamed field still matches the name Json.NET writes
        /// for it. Format has no case: it falls to default and the caller sets it.
        /// </summary>
        private static bool Apply(RepairSave.State s, string name, object v)
        {
            try {
                switch (name) {
                    case nameof(RepairSave.State.Repaired): s.Repaired = System.Convert.ToBoolean(v); return true;
                    // The reader yields integers as Int64 and decimals as Double. So 2.7 for Stage
                    // becomes 3, and a number past the int range throws OverflowException.
                    case nameof(RepairSave.State.Stage): s.Stage = System.Convert.ToInt32(v); return true;
                    case nameof(RepairSave.State.Samples): s.Samples = System.Convert.ToInt32(v); return true;
                    case nameof(RepairSave.State.Discount): s.Discount = System.Convert.ToInt32(v); return true;
                    case nameof(RepairSave.State.Upgrades): s.Upgrades = System.Convert.ToInt32(v); return true;
                    case nameof(RepairSave.State.RepairStartedAt): s.RepairStartedAt = System.Convert.ToInt32(v); return true;
                    case nameof(RepairSave.State.Away): s.Away = System.Convert.ToBoolean(v); return true;
                    case nameof(RepairSave.State.AwayPx): s.AwayPx = System.Convert.ToSingle(v); return true;
                    case nameof(RepairSave.State.AwayPy): s.AwayPy = System.Convert.ToSingle(v); return true;
                    case nameof(RepairSave.State.AwayPz): s.AwayPz = System.Convert.ToSingle(v); return true;
                    case nameof(RepairSave.State.AwayRx): s.AwayRx = System.Convert.ToSingle(v); return true;
                    case nameof(RepairSave.State.AwayRy): s.AwayRy = System.Convert.ToSingle(v); return true;
                    case nameof(RepairSave.State.AwayRz): s.AwayRz = System.Convert.ToSingle(v); return true;
                    case nameof(RepairSave.State.AwayRw): s.AwayRw = System.Convert.ToSingle(v); return true;
                    case nameof(RepairSave.State.LastDriven): s.LastDriven = System.Convert.ToInt32(v); return true;
                    case nameof(RepairSave.State.BatteryDead): s.BatteryDead = System.Convert.ToBoolean(v); return true;
                    case nameof(RepairSave.State.InteriorUnlocked): s.InteriorUnlocked = System.Convert.ToInt32(v); return true;
                    case nameof(RepairSave.State.InteriorRemoved): s.InteriorRemoved = System.Convert.ToInt32(v); return true;
                    case nameof(RepairSave.State.Paint): s.Paint = System.Convert.ToString(v) ?? ""; return true;
                    case nameof(RepairSave.State.Paint2): s.Paint2 = System.Convert.ToString(v) ?? ""; return true;
                    default: return false;
                }
            } catch (System.Exception e) when (e is System.FormatException || e is System.InvalidCastException || e is System.OverflowException) {
                // A value that does not fit keeps its default - never a crash for one value.
                Core.Log.Warning("[State] " + StateFile + ": value of " + name + " ('" + v + "') does not fit - it starts from its default.");
                return false;
            }
        }
    }
}
