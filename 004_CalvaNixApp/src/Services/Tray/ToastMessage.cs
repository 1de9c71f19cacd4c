namespace CalvaNix.App.Services.Tray;

/// <summary>
/// One balloon worth showing: the title, the body, and the severity that picks the balloon's icon.
/// A record rather than a tuple so the strings keep their names at both ends.
/// </summary>
public sealed record ToastMessage(string Title, string Text, TrayState Kind);
