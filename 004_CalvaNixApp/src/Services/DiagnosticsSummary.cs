/*
 * Declares a positional record that describes a diagnostics zip by its path, file count, byte
 * total and included entries.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalvaNix.Core.Model;
using CalvaNix.Core.Settings;
using CalvaNix.Engine.Jobs;
using CalvaNix.Storage.Repo;

namespace CalvaNix.App.Services;

public sealed record DiagnosticsSummary(string ZipPath, int Files, long Bytes, IReadOnlyList<string> Included);
