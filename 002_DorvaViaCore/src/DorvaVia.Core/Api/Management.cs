using System;
using System.Collections.Generic;

namespace DorvaVia.Core.Api;

/// <summary>A management-report request — the traffic-page panel's filters.
/// Every dimension is optional; <c>From</c>/<c>To</c> are local-calendar-
/// day bounds like the session report's window.</summary>
public sealed record ManagementReportRequest
{
    /// <summary>
    /// Neither bound is required, so an initializer that omits one leaves it at DateTime.MinValue
    /// rather than failing to compile.
    /// </summary>
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    /// <summary>
    /// Null on any of these ids, or on RatingMin, means the property was never set. It is distinct
    /// from 0, which remains a real value.
    /// </summary>
    public int? SupportId { get; init; }
    public int? GuestId { get; init; }
    public int? CompanyId { get; init; }
    public int? RatingMin { get; init; }
}

/// <summary>Per-calendar-day session activity (TRAFFIC
/// TREND) — LOCAL days (server-side), dense over
/// every day in [from, to] inclusive like <c>HourBucket</c>.</summary>
public sealed record DayBucket
{
    /// <summary>
    /// DateOnly carries no time or offset, so the local day the server chose arrives as-is and must
    /// not be shifted by the client's zone.
    /// </summary>
    public required DateOnly Date { get; init; }
    public required int Sessions { get; init; }
    /// <summary>
    /// Minutes is a double because session lengths are fractional and are not rounded to whole
    /// minutes.
    /// </summary>
    public required double Minutes { get; init; }
}

/// <summary>Per-support aggregates.</summary>
public sealed record ManagementSupportRow
{
    public required int SupportId { get; init; }
    public required string SupportHandle { get; init; }
    /// <summary>
    /// The required modifier forces an explicit assignment, yet null remains a legal value.
    /// Omitting the property does not compile, but setting it to null does.
    /// </summary>
    public required string? SupportDisplay { get; init; }
    public required int SessionCount { get; init; }
    public required double TotalMinutes { get; init; }
    public required double AverageSessionMinutes { get; init; }
    public required double ChatsPerSession { get; init; }
    public required int ShortSessions { get; init; }
    /// <summary>
    /// RatingAverage is null, not 0, when no session was rated. That keeps it apart from a real
    /// average, with RatingCount giving the number of ratings behind it.
    /// </summary>
    public required double? RatingAverage { get; init; }
    public required int RatingCount { get; init; }
    /// <summary>Rated sessions' own Rated stamps; null when none of them is
    /// attributed (the server falls back to valuation <c>updated_at</c>).</summary>
    public required DateTime? RatedLast { get; init; }
    /// <summary>The person's own company ("WORK WITH").</summary>
    public string? Company { get; init; }
}

/// <summary>Per-guest-device aggregates.</summary>
public sealed record GuestUsageRow
{
    /// <summary><c>support_clients.id</c> — null for an older
    /// server (fresh servers resolve every session's client).
    /// The hover popover's strict key (<c>TrafficPageViewModel.PopoverArgsFor</c>)
    /// and hover fallback candidate (<c>PopoverEquals</c>).</summary>
    public int? ClientId { get; init; }
    /// <summary><c>git_clients.id</c> — the
    /// git-linked identity tier. null until migrated away from the
    /// <c>g:</c>-prefixed <c>GuestDeviceId</c>; grouping key and popover
    /// Git-detail lookup key before the <c>ClientId</c> fallback existed.</summary>
    public int? GitClientId { get; init; }
    /// <summary>
    /// Both strings are required and non-nullable. An initializer must supply them even when
    /// ClientId and GitClientId are null.
    /// </summary>
    public required string GuestDeviceId { get; init; }
    public required string GuestDisplay { get; init; }
    /// <summary>Which <c>support_clients</c> ROW values matched — see
    /// <c>GuestUsageRow.ClientMatchKind</c>. Default <c>"device_name"</c> so an
    /// older server's row (no field) deserializes unchanged for its strict,
    /// never-ghost consumers — the PDF older targets and the
    /// traffic page's fresh-only ghost-marking gate. Never the causal ROW KEY;
    /// every in-tree list-row build site writes the field explicitly.</summary>
    public string ClientMatchKind { get; init; } = "device_name";
    public required int SessionCount { get; init; }
    public required double TotalMinutes { get; init; }
    /// <summary>DISTINCT calendar days (LOCAL, server-side) with ≥1 ended session
    /// attributed to this ROW: IP tier merges spans across
    /// <c>support_clients</c> regardless of device name, so this dedups days
    /// ACROSS those rows (each merged row has its own days).
    /// A <c>git</c>-tier ROW's <c>ClientId</c> is null (never a cross-key —
    /// its <c>support_clients</c> rows can span multiple devices); its
    /// <c>GitClientId</c> must resolve to exactly one <c>git_clients</c> row
    /// (read-path assert).</summary>
    public required int DaysUsed { get; init; }
    /// <summary>Total ended session minutes ∩ local hours [08,17) — overlap-pro-
    /// rated, DST-corrected. Also spans merged in from
    /// every other <c>support_clients</c> ROW resolving to the same ego.v13
    /// anchor; 0 when the merge pool is empty (the
    /// archived-only-history quirk).</summary>
    public required double BusinessHoursMinutes { get; init; }
    /// <summary>Local calendar days with ≥1 business-hours session — 0 when every
    /// matching session's supporter has a null timezone.</summary>
    public required int BusinessDaysUsed { get; init; }
    /// <summary>Supporters with ≥1 business-hours session for this ROW — 1 for a
    /// device-name ROW.</summary>
    public required int BusinessSupporters { get; init; }
    /// <summary>Ended minutes whose supporter's timezone resolved (UI: "actual
    /// hours"); <c>UncomputableMinutes</c> is its remainder (SELECT-miss or null
    /// timezone). The identity assertion: Computable + Uncomputable = Total.</summary>
    public required double ComputableMinutes { get; init; }
    /// <summary>
    /// Example: with TotalMinutes 90 and ComputableMinutes 60, this field must be 30. A sum that
    /// misses Total means the row breaks the identity above.
    /// </summary>
    public required double UncomputableMinutes { get; init; }
    /// <summary>Distinct supporters who supported this ROW (display mode + → Support,
    /// across every <c>support_clients</c> ROW this ROW merges).</summary>
    public required List<ManagementSupportRow> Supports { get; init; }
    public required DateTime LastUsed { get; init; }
    /// <summary>This infrastructure ROW's
    /// device name(s) — server-built, sorted <c>first_seen</c> ASC, capped at
    /// 5 distinct values + an <c>OtherNames</c> count of the rest — non-empty
    /// ONLY on an <c>ip</c>- or <c>git</c>-tier ROW that merged ≥2 names; a
    /// <c>client_labels</c> name layers on top verbatim (never
    /// papered over).</summary>
    public List<string> DeviceNames { get; init; } = new();
    /// <summary>
    /// Record equality compares DeviceNames, AllNames and Supports by list reference, not by
    /// contents, so two rows built from identical data are never equal. The init accessor stops
    /// reassigning these lists but not adding to them.
    /// </summary>
    public int OtherNames { get; init; }
    /// <summary>The full list of device
    /// names (<c>ClientMatchKind</c> = <c>"device_name"</c>), a single
    /// <c>hardware</c>-tier ROW's merged serials (<c>"hardware"</c>), or this
    /// <c>git</c>-tier ROW's merged <c>origin_urls</c> (<c>"git"</c>) — for the
    /// traffic page's device/serial/remote hover popover, uncapped (the row
    /// shows only the 5-name subset above). Additive-default empty.</summary>
    public List<string> AllNames { get; init; } = new();
    /// <summary>This ROW's unique name-or-value count
    /// (<c>AllNames.Count</c> — device_name/git-remote count; hardware-serial
    /// count; 1 for a singleton ROW).</summary>
    public int SerialCount { get; init; }
}

/// <summary>Per-reason ended-session counts.</summary>
public sealed record EndReasonCount
{
    public required string Reason { get; init; }  // 'client' | 'owner'
    public required int Count { get; init; }
}

/// <summary>Per-company ended-session counts (the
/// COMPANY dimension). Ungrouped only: per-guest device stats don't split by a
/// guest's single company.</summary>
public sealed record ManagementCompanyRow
{
    public required int CompanyId { get; init; }
    public required string CompanyName { get; init; }
    public required int SessionCount { get; init; }
    public required double TotalMinutes { get; init; }
}

/// <summary>Per-hour-of-day session activity (BUSIEST HOURS) —
/// LOCAL hour (server-side, support-owner offset), ALL 24 hours of [from, to]
/// present even at count=0. NOTE: <c>Hours</c> serializes as a JSON ARRAY ([0..23]
/// positionally), NOT an object keyed "0".."23" as the design
/// doc text suggested.</summary>
public sealed record HourBucket
{
    /// <summary>
    /// The array is positional and dense, so a bucket's Hour repeats its own index from 0 to 23.
    /// </summary>
    public required int Hour { get; init; }
    public required int Count { get; init; }
}

/// <summary>Per-weekday session activity (WEEKLY PATTERN) —
/// LOCAL <c>DayOfWeek</c> (Sunday=0..Saturday=6, matching C#'s own enum), ALL 7
/// days of [from, to]'s actual days present even at count=0: a true 0 never
/// arrives as a missing key. NOTE: like <c>ManagementReport.Hours</c>, a designed
/// object shape is transported as a JSON ARRAY.</summary>
public sealed record WeekdayBucket
{
    /// <summary>
    /// The 0..6 numbering lines up with System.DayOfWeek, so a plain cast to that enum gives the
    /// weekday with no lookup.
    /// </summary>
    public required int DayOfWeek { get; init; }
    public required int Count { get; init; }
}

/// <summary>Per-outcome-category resolved/referred/total counts + its OWN chip
/// (the OUTCOME CATEGORIES breakdown + hourly chart
/// categories-mode). Only in-window USED categories are present; the server/SQL
/// already computed them, so the client renders directly (no client re-derivation).</summary>
public sealed record OutcomeCategoryCount
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public required short Ord { get; init; }
    public required string ChipColorHex { get; init; }
    public required string ChipSoftHex { get; init; }
    public required int Resolved { get; init; }
    /// <summary>
    /// Example: 4 resolved, 3 referred and 2 incomplete give a Total of 9, not 7. Summing the tiles
    /// therefore never reproduces Total on its own.
    /// </summary>
    public required int Referred { get; init; }
    /// <summary>Explicit ENDED sessions tagged with THIS category — resolved +
    /// referred + incomplete, NOT resolved + referred.</summary>
    public required int Total { get; init; }
    /// <summary>DELETED bucket: true ONLY on the synthetic
    /// bucket for a deleted category id. Additive-default false (older JSON
    /// rows shape-unchanged but a real 0 never arrives as a missing key).</summary>
    public bool IsDeletedFallback { get; init; }
    /// <summary>Explicit ENDED sessions in this category with &lt;5 min of
    /// SESSION TIMER — the SHORT informational colouring: OVERLAPS Resolved/
    /// Referred/Total (which break down by OUTCOME, not minutes), so never
    /// rendered as a 4th outcome tile or reconciled against them.
    /// Mirrors TrafficInsights.ShortSessions' &lt;5-min threshold.
    /// Additive-default 0.</summary>
    public int Short { get; init; }
    /// <summary>INCOMPLETE count (MANAGEMENT panel) —
    /// explicit ENDED, empty-string outcome whiteboard id, per LEFT JOIN
    /// category.id bucket: a user explicitly ended the session without
    /// tagging an outcome (V2's nudge is dismissed/expired/force-ended on a
    /// tagged category — this is the UNTAGGED case). Category order/chips
    /// (what this endpoint already groups by) are unchanged by this field.
    /// Additive-default 0 so an older row deserializes unchanged.</summary>
    public int Incomplete { get; init; }
}
