using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using RVRepairVan.Config;
using RVRepairVan.Net;
using RVRepairVan.Persistence;
using UnityEngine;
using WelteNia.Localization;

namespace RVRepairVan.Base
{
    /// <summary>
    /// An RV that has stood for three game days without an engine start has a chance of
    /// a flat battery when the key is turned again. A battery in hand at the wheel swaps it.
    /// Host-side state; a joiner just shows what the host says.
    /// </summary>
    internal static class RvBattery
    {
        /// <summary>
        /// 3 days × 1440 minutes = 4320 game minutes.
        /// </summary>
        private const int StandMinutes = 4320;   // 3 game days without an engine start
        private const float Chance = 0.25f;
        private const string BatteryId = "battery";   // the game item's id

        private static bool ClientMode
        {
            get { return NetworkBus.Online && !NetworkBus.IsServer; }
        }

        internal static bool Dead
        {
            // A joiner reads the last value the host sent; the host reads its saved state.
            get { return ClientMode ? _clientDead : RepairStateStore.GetBatteryDead(); }
        }

        private static bool _clientDead;

        // ---------- lifecycle ----------

        /// <summary>Fresh save / map leave: a joiner forgets the host's state.</summary>
        internal static void ResetClient() { _clientDead = false; }

        // ---------- host roll ----------

        private static int Now()
        {
            var tm = NetworkSingleton<TimeManager>.Instance;
            // No time manager gives 0, which callers treat as "no clock".
            return tm != null ? tm.GetTotalMinSum() : 0;
        }

        /// <summary>Host: remember now as the last time the RV was driven.</summary>
        internal static void HostStamp()
        {
            if (ClientMode) return;
            int now = Now();
            // A zero or negative time is never stored, since 0 means "no record".
            if (now > 0) RepairStateStore.SetLastDriven(now);
        }

        /// <summary>Host only, on an engine start: roll the breakdown. True refuses the
        /// start. Without a game clock there's no roll; the first start on record starts the clock.</summary>
        internal static bool HostBlocksStart()
        {
            if (ClientMode) return false;
            if (!RVRepairVanPreferences.BatteryBreakdowns)
            {
                // Turning breakdowns off clears a battery left flat, so the RV is never stuck with
                // the setting off.
                if (RepairStateStore.GetBatteryDead())
                {
                    SetDead(false);
                    Core.Log.Msg("[Battery] breakdowns are off - the flat battery is cleared.");
                }
                return false;
            }
            // A flat battery refuses every start without a new roll, until a swap.
            if (RepairStateStore.GetBatteryDead())
            {
                Core.Log.Msg("[Battery] start refused - the battery is still flat.");
                return true;
            }
            int now = Now();
            int last = RepairStateStore.GetLastDriven();
            if (now <= 0) { Core.Log.Warning("[Battery] no game clock - no breakdown roll."); return false; }
            // A stamp later than now, as after a clock reset, is treated like no record and
            // restarts the count.
            if (last <= 0 || last > now)
            {
                RepairStateStore.SetLastDriven(now);
                Core.Log.Msg("[Battery] first start on record - the clock starts now.");
                return false;
            }
            int idle = now - last;
            // Under three days there is no roll and the stamp stays, so the idle time keeps
            // growing.
            if (idle < StandMinutes) return false;
            float roll = UnityEngine.Random.value;
            // Chance 0.25: a roll of 0.25 or higher starts and restamps; below it the battery goes
            // flat.
            if (roll >= Chance)
            {
                RepairStateStore.SetLastDriven(now);
                Core.Log.Msg("[Battery] stood " + (idle / 1440f).ToString("0.0") + " days, roll " + roll.ToString("0.00") + " - it starts.");
                return false;
            }
            SetDead(true);
            Core.Log.Msg("[Battery] stood " + (idle / 1440f).ToString("0.0") + " days, roll " + roll.ToString("0.00") + " - the battery is flat.");
            return true;
        }

        internal static void TellLocalPlayer()
        {
            RvRepairJob.TextFromMarco(L10n.T("Left the keys in again? Battery's dead, bring a new one to the wheel."));
        }

        // ---------- swap ----------

        /// <summary>Wheel interact: with a battery in hand the swap is free. True handled.</summary>
        internal static bool TrySwap()
        {
            ItemSlot slot;
            if (!HoldsBattery(out slot))
            {
                Core.Log.Msg("[Battery] wheel used with a flat battery and no battery in hand.");
                return false;
            }
            // The item is taken before the state changes; on a client the host is trusted to
            // accept the swap.
            RemoveOne(slot);
            if (ClientMode)
            {
                // Cleared locally at once so the wheel works without waiting for the host's reply.
                _clientDead = false;
                NetworkBus.SendToHost(RvOp.BatterySwap, 0, 0, 0);
                Core.Log.Msg("[Battery] battery swapped - told the host.");
            }
            else
            {
                SetDead(false);
                Core.Log.Msg("[Battery] battery swapped.");
            }
            return true;
        }

        /// <summary>Host: a client swapped. Idempotent.</summary>
        internal static void HostOnSwap()
        {
            if (!RepairStateStore.GetBatteryDead())
            {
                Core.Log.Msg("[Battery] client swap - the battery was not flat.");
                // Resending the current state corrects a client that believed the battery was
                // flat.
                Broadcast();   // resynchronises a client that lost its sync
                return;
            }
            SetDead(false);
            Core.Log.Msg("[Battery] a client swapped the battery.");
        }

        // ---------- sync ----------

        /// <summary>Client: the host's state lands. A 0→1 edge while the local player has a
        /// start pending cancels it.</summary>
        internal static void ApplySync(int dead)
        {
            bool was = _clientDead;
            _clientDead = dead != 0;
            // Only a rising edge cancels, so repeated syncs of "flat" do not cancel later starts.
            if (_clientDead && !was && RvMobile.CancelPendingEnter())
            {
                Core.Log.Msg("[Battery] the host says the battery is flat - the start failed.");
                TellLocalPlayer();
            }
        }

        /// <summary>Host: a joiner asked for the snapshot.</summary>
        internal static void HostSnapshot()
        {
            if (!ClientMode) Broadcast();
        }

        private static void SetDead(bool dead)
        {
            RepairStateStore.SetBatteryDead(dead);
            // Restamping on repair means a new battery also needs three idle days before it can
            // fail.
            if (!dead) HostStamp();   // a fresh battery is a fresh reference point
            Broadcast();
        }

        private static void Broadcast()
        {
            // Offline or on a client there is nobody to send to.
            if (!NetworkBus.Online || !NetworkBus.IsServer) return;
            NetworkBus.BroadcastToAll(RvOp.BatterySync, RepairStateStore.GetBatteryDead() ? 1 : 0, 0, 0);
        }

        // ---------- item ----------

        /// <summary>Is the game's battery the equipped hand item? Out to the hand slot.</summary>
        internal static bool HoldsBattery(out ItemSlot slot)
        {
            slot = null;
            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null) return false;
                var s = inv.equippedSlot;
                var inst = s != null ? s.ItemInstance : null;
                // Compared without case against the game's item id; an empty hand or other item
                // fails.
                if (inst == null || !string.Equals(inst.ID, BatteryId, StringComparison.OrdinalIgnoreCase))
                    return false;
                slot = s;
                return true;
            }
            catch (Exception e) { Core.Swallowed("RvBattery.HoldsBattery", e); return false; }
        }

        /// <summary>One less from the hand.</summary>
        private static void RemoveOne(ItemSlot slot)
        {
            var inst = slot.ItemInstance;
            // A stack loses one; a single item empties the slot.
            if (inst != null && inst.Quantity > 1)
                slot.ChangeQuantity(-1);
            else
                slot.ClearStoredInstance();
        }
    }
}
