/*
 * Immutable positional records describe a client error report: each ClientErrorReport embeds one
 * ClientSystemInfo snapshot, and ClientErrorBatch groups reports in a list.
 */
namespace DorvaVia.Core.Api;

using System;
using System.Collections.Generic;

/// <summary>
/// MediaFoundation is nullable, so it has a third, unset state besides true and false.
/// </summary>
public sealed record ClientSystemInfo(
    string DeviceId,
    string OsName,
    string OsVersion,
    int OsBuild,
    bool Is64BitOs,
    string ProcessArchitecture,
    string Runtime,
    string Culture,
    long MemoryMb,
    int Processors,
    string Cpu,
    string Gpu,
    string Screens,
    bool Elevated,
    bool ServiceAgent,
    bool RemoteSession,
    bool? MediaFoundation,
    bool SoftwareRendering);

public sealed record ClientErrorReport(
    string Id,
    DateTime OccurredUtc,
    string Kind,
    string Where,
    string ExceptionType,
    string Message,
    string Stack,
    string AppVersion,
    string Username,
    string Role,
    int Count,
    ClientSystemInfo System);

/// <summary>
/// The record is immutable, but its List is not; record equality compares the list by reference.
/// </summary>
public sealed record ClientErrorBatch(List<ClientErrorReport> Reports);
