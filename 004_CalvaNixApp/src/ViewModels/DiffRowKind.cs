namespace CalvaNix.App.ViewModels;

/// <summary>How a difference row compares the two sides.</summary>
public enum DiffRowKind
{
    Unchanged,
    Changed,
    /// <summary>
    /// Only one side has this line; the name says which side.
    /// </summary>
    OnlyServer,
    OnlyLocal,
}
