using WelteNia;
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Money;
using S1API.Money;

namespace RVRepairVan.Net;

/// <summary>
/// The client's half of a paid request: the cash is taken up front and a
/// ticket is handed out; when the host answers, the ticket is either kept
/// or refunded in full (see <see cref="Settle"/>).
/// </summary>
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://code.example/RVRepairVan, not decompiled code.")]
internal static class ClientPayment
{
    // ticket -> how much: every charge waiting for the host's word.
    private static readonly Dictionary<int, int> Pending = new Dictionary<int, int>();

    // One shared generator, so tickets drawn in quick succession differ.
    private static readonly Random Rng = new Random();

    /// <summary>
    /// Take the money now; returns the ticket to hand over, or 0 when the
    /// player is short (so the caller can simply decline to offer).
    /// </summary>
    internal static int Charge(int amount, string what)
    {
        // A negative amount would add cash, so it is clamped; a zero charge still gets a ticket.
        if (amount < 0)
        {
            amount = 0;
        }
        if (Money.GetCashBalance() < amount)
        {
            Core.Log.Msg(
                "[Pay] " + what + " refused - short of "
                + MoneyManager.FormatAmount(amount, false, false) + ".");
            return 0;
        }

        // A random ticket that is not already pending.
        int ticket;
        do
        {
            // The range is 1 to int.MaxValue - 1, so a ticket is never 0, the "refused" result.
            ticket = Rng.Next(1, int.MaxValue);
        }
        while (Pending.ContainsKey(ticket));

        // Zero amounts skip the balance call but are still recorded, so Settle can find them.
        if (amount > 0)
        {
            Money.ChangeCashBalance(-amount, true, true);
        }
        Pending[ticket] = amount;
        Core.Log.Msg(
            "[Pay] " + what + ": paid " + MoneyManager.FormatAmount(amount, false, false)
            + " (ticket " + ticket + ").");
        return ticket;
    }

    /// <summary>The host's answer to a ticket: simply ours, or refunded.</summary>
    internal static void Settle(int ticket, bool refund)
    {
        // Unknown tickets, including ones dropped by Reset, are ignored.
        if (!Pending.TryGetValue(ticket, out int amount))
        {
            return;
        }
        // Removed before refunding, so a repeated answer for the same ticket cannot refund twice.
        Pending.Remove(ticket);

        if (refund)
        {
            if (amount > 0)
            {
                Money.ChangeCashBalance(amount, true, true);
            }
            Core.Log.Warning(
                "[Pay] host refused ticket " + ticket + " - refunded "
                + MoneyManager.FormatAmount(amount, false, false) + ".");
        }
        else
        {
            Core.Log.Msg("[Pay] host confirmed ticket " + ticket + ".");
        }
    }

    /// <summary>The scene changed: forget open tickets.</summary>
    internal static void Reset()
    {
        if (Pending.Count > 0)
        {
            Core.Log.Warning(
                "[Pay] " + Pending.Count
                + " payment(s) never answered by the host before the scene changed.");
        }
        // Open tickets are dropped without a refund, so their cash stays spent.
        Pending.Clear();
    }
}
