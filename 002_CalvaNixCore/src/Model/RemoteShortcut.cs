namespace CalvaNix.Core.Model;

/// <summary>A named folder on a connection, offered as a jump in the remote pane.</summary>
public sealed record RemoteShortcut(string Name, string Path, ShortcutSource Source = ShortcutSource.Manual);
