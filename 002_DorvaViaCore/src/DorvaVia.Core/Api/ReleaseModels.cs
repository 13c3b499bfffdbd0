/*
 * Immutable records that carry release data: requests to create or partly update a release, a
 * release-note view with an acknowledgement flag, and a client's report of a version change.
 */
using System;

namespace DorvaVia.Core.Api;

public sealed record CreateReleaseRequest(
    string Version,
    string Notes,
    bool ShowNotes,
    bool Mandatory,
    string? BlockMessage = null
);

/// <summary>
/// Every member is nullable and defaults to null, so a caller can send any subset of fields.
/// </summary>
public sealed record UpdateReleaseRequest(
    string? Notes = null,
    bool? ShowNotes = null,
    bool? Mandatory = null,
    string? BlockMessage = null
);

public sealed record ReleaseNoteDto(
    int Id,
    string Version,
    DateTime CreatedUtc,
    string Notes,
    bool Mandatory,
    bool ShowNotes,
    bool Acknowledged
);

public sealed record ClientUpdatedRequest(string FromVersion, string ToVersion);
