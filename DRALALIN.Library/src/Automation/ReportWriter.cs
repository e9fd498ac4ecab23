/*
 * Records for report output: options naming a directory and formats, and one artifact with its
 * format, path and length.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace DRALALIN.Automation;

/// <summary>
/// IncludeRaw is true unless the caller sets it.
/// </summary>
public sealed record ReportWriteOptions(
    string OutputDirectory,
    IReadOnlyList<string> Formats,
    bool IncludeRaw = true);

public sealed record ReportArtifact(
    string Id,
    string Format,
    string Path,
    long Length);
