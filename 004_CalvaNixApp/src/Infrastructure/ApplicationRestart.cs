using System.Runtime.InteropServices;

namespace CalvaNix.App.Infrastructure;

/// <summary>
/// Asks Windows to start the app again, with the given arguments, when an installer or an
/// update closes it through the Restart Manager.
/// </summary>
public static class ApplicationRestart
{
    /// <summary>Registers <paramref name="arguments"/> as the command line of the restart; a refusal changes nothing.</summary>
    public static void Register(string arguments) => _ = RegisterApplicationRestart(arguments, 0);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string commandLine, int flags);
}
