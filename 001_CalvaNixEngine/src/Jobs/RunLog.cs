using System.Globalization;
using System.IO;
using System.Text;

namespace CalvaNix.Engine.Jobs;

/// <summary>
///     A connection run's plain-text log, one timestamped line per entry. Appends
///     only and never throws — a locked file simply drops the entry, which must
///     not affect the backup.
/// </summary>
public sealed class RunLog : IDisposable
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _path;
    private readonly object _gate = new();

    public RunLog(string path)
    {
        _path = path;
    }

    public void Write(string message)
    {
        // Local time with an invariant format keeps lines identical across cultures; the date
        // lives in the folder name.
        var line = $"{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}  {message}\n";

        lock (_gate)
        {
            try
            {
                // The file is opened per entry and shared for read and write, so the log can be
                // read or tailed while a run is going.
                using var stream = new FileStream(_path, FileMode.Append,
                    FileAccess.Write, FileShare.ReadWrite);

                stream.Write(Utf8.GetBytes(line));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Nothing is held open between writes, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
