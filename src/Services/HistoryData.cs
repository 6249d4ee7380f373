using System.Collections.Generic;
using System.Text.Json;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

/// <summary>
/// The local redaction history: hash-chained events and per-category lifetime totals
/// that survive pruning.
/// </summary>
public sealed class HistoryData
{
    public int SchemaVersion { get; set; }

    public List<HistoryEvent> Events { get; set; } = new();

    /// <summary>Chain anchor: "genesis" until the first event, then the latest event hash.</summary>
    public string AnchorHash { get; set; } = HistoryChain.Genesis;

    /// <summary>
    /// Count of events dropped by pruning, so the full history length is Events.Count plus this
    /// value.
    /// </summary>
    public long PrunedCount { get; set; }

    /// <summary>
    /// Kept apart from Events so that pruning old events does not lower the lifetime per-category
    /// counts.
    /// </summary>
    public Dictionary<string, int> CategoryTotals { get; set; } = new();

    public int TotalBlocked { get; set; }
}
