using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CalvaNix.Transport.Cloud;

/// <summary>
/// Whether the sync client behind a folder has uploaded what is in it: Known only where Windows'
/// cloud-files placeholder states can be read; Waiting counts the files not yet in sync.
/// </summary>
public sealed record UploadState(bool Known, int Waiting)
{
    public static UploadState Unknown { get; } = new(false, 0);

    /// <summary>A short phrase for the status bar, naming the sync client.</summary>
    public string Words(string client) => !Known
        ? $"handed to {client}"
        : Waiting == 0 ? $"uploaded by {client}" : $"{Waiting} file(s) waiting for {client} to upload";
}

/// <summary>Reads the placeholder states the Windows Cloud Files API keeps on each file of a sync root.</summary>
public static class CloudFiles
{
    private const uint PlaceholderInSync = 0x8;
    private const uint PlaceholderInvalid = 0xFFFFFFFF;
    private const int FileAttributeTagInfo = 9;

    public static UploadState Inspect(string folder)
    {
        if (!OperatingSystem.IsWindows() || !Directory.Exists(folder))
        {
            return UploadState.Unknown;
        }

        try
        {
            int waiting = 0;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                uint state = StateOf(file);
                if (state == PlaceholderInvalid)
                {
                    return UploadState.Unknown;
                }
                if ((state & PlaceholderInSync) == 0)
                {
                    waiting++;
                }
            }
            return new UploadState(true, waiting);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
        {
            return UploadState.Unknown;
        }
    }

    private static uint StateOf(string path)
    {
        using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (!GetFileInformationByHandleEx(handle, FileAttributeTagInfo, out AttributeTagInfo info, (uint)Marshal.SizeOf<AttributeTagInfo>()))
        {
            return PlaceholderInvalid;
        }
        return CfGetPlaceholderStateFromFileInfo(ref info, FileAttributeTagInfo);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeTagInfo
    {
        public uint FileAttributes;
        public uint ReparseTag;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int infoClass, out AttributeTagInfo info, uint size);

    [DllImport("cldapi.dll")]
    private static extern uint CfGetPlaceholderStateFromFileInfo(ref AttributeTagInfo info, int infoClass);
}
