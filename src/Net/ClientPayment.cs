/*
 * Keeps a joiner's outgoing payments in a ticket table so each can be undone when the host
 * answers. Charge withdraws the cash through S1API's synced balance change and stores the amount
 * under a fresh ticket. Settle looks a ticket up, removes it, and refunds on a refusal. Reset
 * drops every open ticket on a scene change. Pending is the only state the three share, and Settle
 * acts only on tickets that Charge issued.
 */
using System;
using System.Collections.Generic;
using S1API.Money;
using Il2CppScheduleOne.Money;
using MelonLoader;

namespace RVRepairVan.Net
{
    // A joiner's payment: the cash is withdrawn from the joiner's synced
    // balance right away and a ticket is kept. The host's reply names the
    // ticket again - a refusal gives the cash back to the joiner, so the
    // withdrawn amount lives in exactly one place at any time.
    [WelteNia.SourceNoticeAttribute("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://code.example/rvrepairvan, not decompiled code.")]
    internal static class ClientPayment
    {
        /// <summary>
        /// Maps each ticket to the amount withdrawn for it.
        /// </summary>
        private static readonly Dictionary<int, int> Pending = new Dictionary<int, int>();
        private static readonly Random Rng = new Random();

        // 0 = the host was not addressed (nothing to refund). A free piece is
        // still a charge of 0 with a ticket, so the host can name it back.
        internal static int Charge(int amount, string what)
        {
            if (amount < 0) amount = 0;
            // A cash balance of 50 against an amount of 80 is refused before anything is
            // withdrawn, and the 0 returned means no ticket exists.
            if (S1API.Money.Money.GetCashBalance() < amount)
            {
                Core.Log.Msg("[Pay] " + what + " refused - short of " + MoneyManager.FormatAmount(amount, false, false) + ".");
                return 0;
            }
            int ticket;
            // Tickets run from 1 to int.MaxValue - 1, so none equals the refusal value 0; the loop
            // redraws until it finds a ticket that is not already pending.
            do { ticket = Rng.Next(1, int.MaxValue); } while (Pending.ContainsKey(ticket));
            if (amount > 0) S1API.Money.Money.ChangeCashBalance(-amount, true, true); // synced: the host sees the joiner spend it
            Pending[ticket] = amount;
            Core.Log.Msg("[Pay] " + what + ": paid " + MoneyManager.FormatAmount(amount, false, false) + " (ticket " + ticket + ").");
            return ticket;
        }

        // The host's answer: refund the cash on a refusal, confirm otherwise.
        internal static void Settle(int ticket, bool refund)
        {
            // An unknown ticket, such as a second answer for the same ticket or an answer after
            // Reset, does nothing, so no refund is paid twice.
            if (!Pending.TryGetValue(ticket, out int amount)) return;
            Pending.Remove(ticket);
            if (refund)
            {
                if (amount > 0) S1API.Money.Money.ChangeCashBalance(amount, true, true);
                Core.Log.Warning("[Pay] host refused ticket " + ticket + " - refunded " + MoneyManager.FormatAmount(amount, false, false) + ".");
            }
            else Core.Log.Msg("[Pay] host confirmed ticket " + ticket + ".");
        }

        // A new scene: no answer will come for the old tickets, so they are
        // logged and dropped.
        internal static void Reset()
        {
            if (Pending.Count > 0)
                Core.Log.Warning("[Pay] " + Pending.Count + " payment(s) never answered by the host before the scene changed.");
            Pending.Clear();
        }
    }
}
