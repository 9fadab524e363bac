using MelonLoader;
using S1API.Internal.Abstraction;
using S1API.Saveables;
using UnityEngine;

namespace RVRepairVan.Persistence
{
    /// <summary>
    /// RV-Repair state - Format 2.
    ///
    /// One saveable file - rv_state.json - holds every value. Older saves wrote one file per
    /// field; OnLoaded reads those once and clears them, so the next save only writes rv_state.json.
    /// </summary>
    public class RepairSave : Saveable
    {
        /// <summary>The format load, create and the guard write.</summary>
        internal const int CurrentFormat = 2;

        public RepairSave() { Instance = this; }

        internal static RepairSave? Instance { get; private set; }

        internal static bool Loaded { get; private set; }

        public override SaveableLoadOrder LoadOrder => SaveableLoadOrder.BeforeBaseGame;

        /// <summary>Every value, in one file.</summary>
        [SaveableField("rv_state")]
        private State _state = new State();

        /// <summary>
        /// The written-down form of every value.
        /// </summary>
        internal sealed class State
        {
            /// <summary>
            /// A state without this field reads as 0, and OnLoaded takes 0 as an old per-field
            /// save.
            /// </summary>
            public int Format;
            public bool Repaired;
            public int Stage;
            public int Samples;
            public int Discount;
            public int Upgrades;
            public int RepairStartedAt;
            public bool Away;
            public float AwayPx;
            public float AwayPy;
            public float AwayPz;
            public float AwayRx;
            public float AwayRy;
            public float AwayRz;
            /// <summary>
            /// A default of 1 makes the unset rotation (0,0,0,1), the identity, and not an all-zero
            /// quaternion.
            /// </summary>
            public float AwayRw = 1f;
            public int LastDriven;
            public bool BatteryDead;
            public int InteriorUnlocked;
            public int InteriorRemoved;
            public int PackageErrand;
            public string Paint = "";
            public string Paint2 = "";
            /// <summary>The chassis tuning kept with the RV, key by key (RvTuning).</summary>
            public System.Collections.Generic.Dictionary<string, string> Tuning = new();
        }

        // ---- the facade -------------------------------------------------------------------
        // Every value as a get and a set on the saveable; the values live in _state.

        internal bool Repaired { get { return _state.Repaired; } set { _state.Repaired = value; } }
        internal int Stage { get { return _state.Stage; } set { _state.Stage = value; } }
        internal int Samples { get { return _state.Samples; } set { _state.Samples = value; } }
        internal int Discount { get { return _state.Discount; } set { _state.Discount = value; } }
        internal int Upgrades { get { return _state.Upgrades; } set { _state.Upgrades = value; } }
        internal int RepairStartedAt { get { return _state.RepairStartedAt; } set { _state.RepairStartedAt = value; } }
        internal int LastDriven { get { return _state.LastDriven; } set { _state.LastDriven = value; } }
        internal bool BatteryDead { get { return _state.BatteryDead; } set { _state.BatteryDead = value; } }
        internal int InteriorUnlocked { get { return _state.InteriorUnlocked; } set { _state.InteriorUnlocked = value; } }
        internal int InteriorRemoved { get { return _state.InteriorRemoved; } set { _state.InteriorRemoved = value; } }
        /// <summary>
        /// Null from the file or from a caller turns into an empty string, so readers never get
        /// null here.
        /// </summary>
        internal string Paint { get { return _state.Paint ?? ""; } set { _state.Paint = value ?? ""; } }
        internal string Paint2 { get { return _state.Paint2 ?? ""; } set { _state.Paint2 = value ?? ""; } }
        internal System.Collections.Generic.Dictionary<string, string> Tuning => _state.Tuning ??= new();
        internal int PackageErrand { get { return _state.PackageErrand; } set { _state.PackageErrand = value; } }

        /// <summary>The away pose: where the van was left and the heading it had.</summary>
        internal bool Away { get { return _state.Away; } }
        /// <summary>
        /// This is only meaningful while Away is true. After ClearAway it is the origin, with the
        /// identity rotation.
        /// </summary>
        internal Vector3 AwayPos { get { return new Vector3(_state.AwayPx, _state.AwayPy, _state.AwayPz); } }
        internal Quaternion AwayRot { get { return new Quaternion(_state.AwayRx, _state.AwayRy, _state.AwayRz, _state.AwayRw); } }

        internal void SetAway(Vector3 pos, Quaternion rot)
        {
            _state.Away = true;
            _state.AwayPx = pos.x; _state.AwayPy = pos.y; _state.AwayPz = pos.z;
            _state.AwayRx = rot.x; _state.AwayRy = rot.y; _state.AwayRz = rot.z; _state.AwayRw = rot.w;
        }

        internal void ClearAway()
        {
            _state.Away = false;
            _state.AwayPx = _state.AwayPy = _state.AwayPz = 0;
            _state.AwayRx = _state.AwayRy = _state.AwayRz = 0;
            // Setting w to 1 restores the identity rotation, the same as a new State.
            _state.AwayRw = 1;
        }

        /// <summary>
        /// Called before a save loads: nothing of a previously loaded save may carry over.
        /// </summary>
        internal static void BeginLoad()
        {
            // Cleared first, so an OnCreated for a new game builds fresh defaults and does not
            // keep the last save's values.
            Loaded = false;
            if (Instance != null) {
                // Without this, a save that has no rv_state.json would show the previous save's
                // values.
                Instance._state = new State();
                Instance.ClearOldFields();
            }
        }

        /// <summary>
        /// Runs after the save data is read: migrates old per-field values or drops them, and
        /// brings the state to the current format.
        /// </summary>
        protected override void OnLoaded()
        {
            Instance = this;
            // Set here so that an OnCreated firing after the load keeps these values.
            Loaded = true;

            // A file that holds JSON null reads as a null _state.
            if (_state == null) {
                Core.Log.Warning("[State] rv_state.json held null - starting from defaults.");
                _state = new State();
            }

            // The format is read before it is raised below, so each migration sees the format the
            // file was written in.
            int format = _state.Format;
            // A state file with no Format also reads as 0. Its values are then replaced by the old
            // files' values or by defaults.
            if (format == 0) MigrateOldFields();
            else if (ClearOldFields() > 0)
                Core.Log.Warning("[State] old per-field files lie beside rv_state.json - rv_state.json wins, the old files go on the next save.");

            // Saves of format 0 and 1 pass through this once. It runs after the per-field
            // migration, so it sees the migrated values, and the raise below keeps it from running
            // again.
            if (format < 2) RVRepairVan.Base.RvInterior.MigrateGut(_state);

            _state.Format = CurrentFormat;

            _state.Stage = Quests.Questline.StageForLoad(_state.Repaired, _state.Stage);

            Core.Log.Msg($"[State] loaded: " +
                $"repaired={_state.Repaired} stage={_state.Stage} samples={_state.Samples} " +
                $"discount={_state.Discount} " +
                $"upgrades={_state.Upgrades} away={_state.Away} lastDriven={_state.LastDriven} batteryDead={_state.BatteryDead} interior={_state.InteriorUnlocked}/{_state.InteriorRemoved} paint='{_state.Paint}' paint2='{_state.Paint2}'");
        }

        /// <summary>Format 0 - one file per value. Old files carry their value once; the next
        /// save writes rv_state.json instead.</summary>
        private void MigrateOldFields()
        {
            _state.Repaired = _oldRepaired.GetValueOrDefault();
            _state.Stage = _oldStage.GetValueOrDefault();
            _state.Samples = _oldSamples.GetValueOrDefault();
            _state.Discount = _oldDiscount.GetValueOrDefault();
            _state.Upgrades = _oldUpgrades.GetValueOrDefault();
            _state.RepairStartedAt = _oldRepairStarted.GetValueOrDefault();
            _state.Away = _oldAway.GetValueOrDefault();
            _state.AwayPx = _oldAwayPx.GetValueOrDefault();
            _state.AwayPy = _oldAwayPy.GetValueOrDefault();
            _state.AwayPz = _oldAwayPz.GetValueOrDefault();
            _state.AwayRx = _oldAwayRx.GetValueOrDefault();
            _state.AwayRy = _oldAwayRy.GetValueOrDefault();
            _state.AwayRz = _oldAwayRz.GetValueOrDefault();
            // A missing w gives 1, the identity rotation, and not a zero quaternion.
            _state.AwayRw = _oldAwayRw.GetValueOrDefault(1f);
            _state.LastDriven = _oldLastDriven.GetValueOrDefault();
            _state.BatteryDead = _oldBatteryDead.GetValueOrDefault();
            // The count is taken after the copy, because clearing first would lose the values.
            int olds = ClearOldFields();
            if (olds > 0) Core.Log.Msg($"[State] read {olds} old per-field file(s) - the next save writes rv_state.json and removes them.");
            else Core.Log.Msg("[State] save folder exists but holds no RV state - defaults applied.");
        }

        /// <summary>Empties the old per-field values; the count tells how many held one.</summary>
        private int ClearOldFields()
        {
            int n = 0;
            if (_oldRepaired != null) { _oldRepaired = null; n++; }
            if (_oldStage != null) { _oldStage = null; n++; }
            if (_oldSamples != null) { _oldSamples = null; n++; }
            if (_oldDiscount != null) { _oldDiscount = null; n++; }
            if (_oldUpgrades != null) { _oldUpgrades = null; n++; }
            if (_oldRepairStarted != null) { _oldRepairStarted = null; n++; }
            if (_oldAway != null) { _oldAway = null; n++; }
            if (_oldAwayPx != null) { _oldAwayPx = null; n++; }
            if (_oldAwayPy != null) { _oldAwayPy = null; n++; }
            if (_oldAwayPz != null) { _oldAwayPz = null; n++; }
            if (_oldAwayRx != null) { _oldAwayRx = null; n++; }
            if (_oldAwayRy != null) { _oldAwayRy = null; n++; }
            if (_oldAwayRz != null) { _oldAwayRz = null; n++; }
            if (_oldAwayRw != null) { _oldAwayRw = null; n++; }
            if (_oldLastDriven != null) { _oldLastDriven = null; n++; }
            if (_oldBatteryDead != null) { _oldBatteryDead = null; n++; }
            return n;
        }

        protected override void OnCreated()
        {
            Instance = this;

            // Fired after a load already ran - the loaded values stay.
            if (Loaded) {
                Core.Log.Msg("[State] OnCreated fired after OnLoaded - keeping what was loaded.");
                return;
            }

            // The current format is set at once, so the first load of this save does not take it for an old
            // per-field save.
            _state = new State { Format = CurrentFormat };
            ClearOldFields(); // a fresh save: no old per-field value may migrate
            // This marks the state as in use, so a later OnCreated keeps it.
            Loaded = true;
            Core.Log.Msg("[State] created (fresh save) - defaults applied.");
        }

        protected override void OnSaved()
        {
            Core.Log.Msg($"[State] saved rv_state.json: repaired={_state.Repaired} stage={_state.Stage} samples={_state.Samples} discount={_state.Discount} upgrades={_state.Upgrades} interior={_state.InteriorUnlocked}/{_state.InteriorRemoved}");
        }

        // The values the old per-field files held - read once when an old save loads.
        [SaveableField("rv_repaired")] private bool? _oldRepaired;
        /// <summary>
        /// The fields are nullable so that null means "no file", apart from a stored false or 0.
        /// ClearOldFields counts only the non-null ones. The names must match OldFiles in
        /// RepairSaveGuard.
        /// </summary>
        [SaveableField("rv_stage")] private int? _oldStage;
        [SaveableField("rv_samples")] private int? _oldSamples;
        [SaveableField("rv_discount")] private int? _oldDiscount;
        [SaveableField("rv_upgrades")] private int? _oldUpgrades;
        [SaveableField("rv_repair_started")] private int? _oldRepairStarted;
        [SaveableField("rv_away")] private bool? _oldAway;
        [SaveableField("rv_away_px")] private float? _oldAwayPx;
        [SaveableField("rv_away_py")] private float? _oldAwayPy;
        [SaveableField("rv_away_pz")] private float? _oldAwayPz;
        [SaveableField("rv_away_rx")] private float? _oldAwayRx;
        [SaveableField("rv_away_ry")] private float? _oldAwayRy;
        [SaveableField("rv_away_rz")] private float? _oldAwayRz;
        [SaveableField("rv_away_rw")] private float? _oldAwayRw;
        [SaveableField("rv_last_driven")] private int? _oldLastDriven;
        [SaveableField("rv_battery_dead")] private bool? _oldBatteryDead;

    }
}
