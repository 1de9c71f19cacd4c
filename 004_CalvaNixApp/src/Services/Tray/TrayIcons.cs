using System.Drawing;
using System.IO;
using System.Windows;

namespace CalvaNix.App.Services.Tray;

/// <summary>
/// Where the tray icon lives and which one a given state uses. Five states, one icon each; Running
/// cycles through RunningFrames frames, running-00.ico to running-11.ico.
/// </summary>
public static class TrayIcons
{
    /// <summary>
    /// Must equal the number of running-NN.ico resources. FileFor wraps any frame into 0..11, so -1
    /// loads running-11 and 12 loads running-00.
    /// </summary>
    public const int RunningFrames = 12;

    /// <summary>80 ms a frame, just under a second per full cycle.</summary>
    public static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(80);

    /// <summary>How many frames a state has. Only Running cycles; every other state is still.</summary>
    public static int FrameCount(TrayState state) => state == TrayState.Running ? RunningFrames : 1;

    /// <summary>The pack resource for a state and frame (frame is ignored for anything but Running).</summary>
    public static string FileFor(TrayState state, int frame = 0) => state switch
    {
        TrayState.Running => $"tray/running-{((frame % RunningFrames) + RunningFrames) % RunningFrames:00}.ico",
        TrayState.Warning => "tray/warning.ico",
        TrayState.Error => "tray/error.ico",
        TrayState.Paused => "tray/paused.ico",
        _ => "tray/idle.ico",
    };

    /// <summary>
    /// The System.Drawing.Icon for a state/frame at the system's small icon size, read from the app's resources.
    /// </summary>
    public static Icon Load(TrayState state, int frame = 0)
    {
        var file = FileFor(state, frame);
        // A missing resource is reported as a FileNotFoundException naming the file, rather than
        // as a null stream.
        using var resource = (System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/" + file, UriKind.Absolute))
            ?? throw new FileNotFoundException(file + " is not in the app's resources")).Stream;
        // The size comes from the system (16 by 16 at 100% scaling), and the Icon constructor
        // picks the image in the .ico closest to it.
        var small = System.Windows.Forms.SystemInformation.SmallIconSize;
        return new Icon(resource, small.Width, small.Height);
    }

    /// <summary>
    /// The colour a state is drawn around.
    /// </summary>
    public static Color TintColor(TrayState state) => state switch
    {
        TrayState.Running => Color.FromArgb(47, 111, 208),   // #2f6fd0
        TrayState.Warning => Color.FromArgb(212, 137, 26),  // #d4891a
        TrayState.Error => Color.FromArgb(201, 49, 40),     // #c93128
        TrayState.Paused => Color.FromArgb(105, 115, 128),  // #697380
        _ => Color.FromArgb(36, 87, 168),                   // #2457a8
    };
}
