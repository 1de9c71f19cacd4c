/*
 * Row kinds and a row record for a side-by-side server versus local line comparison.
 */
namespace CalvaNix.App.ViewModels;

public enum DiffRowKind
{
    Same,
    Only,
    Differs,
    Shared,
    Omitted,
}

public sealed record DiffRowViewModel(
    int? ServerNumber,
    string? ServerText,
    int? LocalNumber,
    string? LocalText,
    DiffRowKind Kind);
