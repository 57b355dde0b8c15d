/*
 * Immutable records for a download manifest, its client and launcher packages, and install
 * progress reports.
 */
using System.Collections.Generic;

namespace LorneTo.Core;

public sealed record InstallProgress(string Status, int Percent);

public sealed record ClientPackage(string Url, string Sha256, long Bytes, string ExecutableSha256);

public sealed record LauncherPackage(string Url, string Sha256, long Bytes, string? Version = null);

/// <summary>
/// Equality compares Clients by reference, so separate dictionaries with equal contents make
/// manifests unequal.
/// </summary>
public sealed record DownloadManifest(
    int SchemaVersion,
    Dictionary<string, ClientPackage> Clients,
    LauncherPackage? Launcher = null);
