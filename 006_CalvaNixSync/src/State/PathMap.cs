using CalvaNix.Core.Model;

namespace CalvaNix.Sync.State;

/// <summary>
/// One profile's two roots and the translation of a watch-relative path (always <c>/</c>-separated)
/// into the local file and the server file it stands for.
/// </summary>
public sealed class PathMap(SyncProfile profile)
{
    public string LocalRoot { get; } = profile.LocalFolder;
    public string RemoteRoot { get; } = profile.RemotePath;

    public string ToLocal(string relativePath) =>
        Path.Combine(LocalRoot, Normalize(relativePath).Replace('/', Path.DirectorySeparatorChar));

    public string ToRemote(string relativePath) => profile.RemotePathFor(Normalize(relativePath));

    /// <summary>The one form paths are keyed by: <c>/</c> separators, no leading or trailing slash.</summary>
    public static string Normalize(string relativePath) => relativePath.Replace('\\', '/').Trim('/');

    /// <summary>
    /// Whether a normalised path can be sent as it is: no empty, <c>.</c> or <c>..</c> segment that
    /// would land it elsewhere on the server, and no control character (a newline breaks FTP commands).
    /// </summary>
    public static bool IsServerSafe(string relativePath) =>
        relativePath.Split('/').All(s => s.Length > 0 && s != "." && s != ".." && !s.Any(char.IsControl));
}
