/*
 * Data types for a company link: CompanyState is a mutable record of the company's plan, settings,
 * override, sync and error bookkeeping, while ReportRow, PolicyResponse and CompanyResult carry
 * data into and out of sync operations. Default server and sync-interval values come from
 * CompanyLink constants, so changing those constants affects new states and PolicyResponse objects
 * built without an explicit interval.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BravoVel.Desktop.Services
{
    public sealed class CompanyState
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Plan { get; set; }
        public string Status { get; set; }
        public string EndsAt { get; set; }
        public JsonObject Settings { get; set; }
        public long? SettingsUpdatedAt { get; set; }
        public CompanyOverride Override { get; set; }
        public DateTime? LastSync { get; set; }
        public string LastError { get; set; }
        public DateTime? UnlockedUntil { get; set; }
        public long? OverrideBaseline { get; set; }
        public DateTime? LastReportAt { get; set; }
        public long? LinkChangedAt { get; set; }
        // machine id + accumulated AI use
        public string MachineId { get; set; } = "";
        /// <summary>
        /// Server and SyncHours start from CompanyLink defaults, so a freshly constructed state
        /// holds usable values before any sync fills them in.
        /// </summary>
        public string Server { get; set; } = CompanyLink.DefaultServer;
        public int SyncHours { get; set; } = CompanyLink.DefaultSyncHours;
        /// <summary>
        /// Starts as null until something assigns it, so readers must check for null before
        /// indexing by key.
        /// </summary>
        public Dictionary<string, AiUseCount> AiUsage { get; set; }
    }

    /// <summary>Accumulated AI use.</summary>
    public sealed class AiUseCount
    {
        public int V { get; set; }
        public int P { get; set; }
        public int F { get; set; }
    }

    /// <summary>A report row, in the shape the server expects.</summary>
    public sealed record ReportRow(
        [property: JsonPropertyName("day")] string Day,
        [property: JsonPropertyName("site")] string Site,
        [property: JsonPropertyName("detector")] string Detector,
        [property: JsonPropertyName("category")] string Category,
        [property: JsonPropertyName("severity")] string Severity,
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("count")] int Count);

    /// <summary>The result of a policy sync.</summary>
    public sealed record PolicyResponse(
        bool Ok,
        string Error,
        string Name = null,
        string Plan = null,
        string Status = null,
        string EndsAt = null,
        JsonObject Settings = null,
        long? SettingsUpdatedAt = null,
        CompanyOverride Override = null,
        int SyncHours = CompanyLink.DefaultSyncHours);

    /// <summary>Success or failure, with an error code.</summary>
    public sealed record CompanyResult(bool Ok, string Error = null)
    {
        /// <summary>
        /// One shared instance; because records compare by value, a separately built new(true)
        /// still equals it.
        /// </summary>
        public static readonly CompanyResult Success = new(true);

        /// <summary>
        /// Fail sets Ok to false with the given code; Message then maps that code through
        /// CompanyLink.ErrorText, while a successful result yields an empty message.
        /// </summary>
        public static CompanyResult Fail(string error) => new(false, error);

        /// <summary>A readable description of the error.</summary>
        public string Message => Ok ? "" : CompanyLink.ErrorText(Error);
    }
}
