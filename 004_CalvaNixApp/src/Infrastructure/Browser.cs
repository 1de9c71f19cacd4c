using System.Diagnostics;
using System.IO;

namespace CalvaNix.App.Infrastructure;

/// <summary>Hands an address to Windows, which opens it in the browser.</summary>
public static class Browser
{
    /// <summary>True only for an absolute web address, so nothing weirder reaches the shell.</summary>
    public static bool CanOpen(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == "mailto");

    public static bool Open(string url)
    {
        // Anything that is not http, https or mailto is refused before reaching the shell.
        if (!CanOpen(url)) return false;
        try
        {
            // UseShellExecute is needed in .NET to open a URL with the default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException) { return false; }
    }
}
