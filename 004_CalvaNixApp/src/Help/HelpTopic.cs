namespace CalvaNix.App.Help;

/// <summary>One explained setting: its key, its section and what to say about it.</summary>
public sealed record HelpTopic(
    string Key,
    HelpSection Section,
    string Title,
    string Plain,
    string? Why = null,
    string? Recommended = null,
    string? Advanced = null);
