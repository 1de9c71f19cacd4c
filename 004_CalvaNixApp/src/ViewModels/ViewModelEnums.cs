using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// The status the tree colors each connection node by.
/// </summary>
public enum NodeStatus
{
    /// <summary>No test has been made.</summary>
    Never,

    /// <summary>The test passed.</summary>
    Ok,

    /// <summary>The test passed with a warning.</summary>
    Warn,

    /// <summary>A test has failed.</summary>
    Error,
}

/// <summary>
/// How one connection's session stands.
/// </summary>
public enum SessionState
{
    /// <summary>Not connected.</summary>
    Disconnected,

    /// <summary>A connection is being made.</summary>
    Connecting,

    /// <summary>The session is connected.</summary>
    Connected,

    /// <summary>A connection has been tried and did not come up.</summary>
    Failed,
}

/// <summary>
/// Settings' page list, in the order the window shows them.
/// </summary>
public enum SettingsSection
{
    /// <summary>
    /// The window shows the pages in this order, so reordering members moves the pages; the names
    /// match HelpSection's first six.
    /// </summary>
    General,
    Backups,
    SecondCopy,
    Nightly,
    Background,
    Advanced,
}
