/*
 * Per-grade chance rows and fixed-point odds counted in tickets out of 1000. Index order 0 to 4
 * matches ForgeOutcome, and Roll maps a ticket number to an outcome by walking cumulative counts.
 */
using System;
using UnityEngine;

[Serializable]
public struct ForgeChanceRow
{
    public int grade; public float destruction, damage, hold, success, greatSuccess;
    public float[] Values() => new[] { destruction, damage, hold, success, greatSuccess };
}

public readonly struct ForgeChances
{
    public readonly int destruction, damage, hold, success, greatSuccess;
    public ForgeChances(int[] tickets) { destruction = tickets[0]; damage = tickets[1]; hold = tickets[2]; success = tickets[3]; greatSuccess = tickets[4]; }
    /// <summary>
    /// Indexes 0 to 3 map explicitly; any other index, including negatives, returns greatSuccess.
    /// </summary>
    public int this[int i] => i switch { 3 => success, 2 => hold, 1 => damage, 0 => destruction, _ => greatSuccess };
    public int Total => destruction + damage + hold + success + greatSuccess;
    /// <summary>
    /// Tickets per thousand to percent: 125 gives 12.5.
    /// </summary>
    public float Percent(int i) => this[i] / 10f;
    public ForgeOutcome Roll(int ticket)
    {
        // Out-of-range tickets are clamped first. For example, with destruction 50 and damage 100,
        // ticket 120 lands in damage. The throw is reached only when the counts total less than
        // the ticket.
        ticket = Mathf.Clamp(ticket, 0, 999);
        int end = 0;
        for (int i = 0; i < 5; i++) { end += this[i]; if (ticket < end) return (ForgeOutcome)i; }
        throw new InvalidOperationException("Forge probabilities must total 1,000 tickets.");
    }
}
