using CalvaNix.Core.Model;

namespace CalvaNix.Engine.Dump;

/// <param name="Rung">Which mechanism produced the bytes.</param>
/// <param name="Tool">The tool that produced the dump.</param>
/// <param name="Bytes">What arrived on the local side.</param>
/// <param name="ExpectedCount">Null when no count is known.</param>
public sealed record DumpResult(DumpRung Rung, string Tool, long Bytes, int? ExpectedCount, IReadOnlyList<string> Warnings);
