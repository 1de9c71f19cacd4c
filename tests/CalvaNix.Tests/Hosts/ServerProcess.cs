using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace CalvaNix.Tests.Hosts;

/// <summary>
/// A server process a fixture started: ready once its port takes connections, killed with its
/// children on dispose. Its output is kept so a failed start can say why. Also runs the one-shot
/// commands fixtures set their servers up with.
/// </summary>
public sealed class ServerProcess : IAsyncDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    private readonly Process _process;
    private readonly int _stopSignal;
    private readonly StringBuilder _log = new();

    private ServerProcess(Process process, int stopSignal) => (_process, _stopSignal) = (process, stopSignal);

    /// <summary>What the server wrote to stdout and stderr so far.</summary>
    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>
    /// Starts <paramref name="fileName"/> (as <paramref name="user"/> when given) and waits until
    /// 127.0.0.1:<paramref name="port"/> accepts a connection. <paramref name="stopSignal"/> is
    /// sent first on dispose for servers that must shut down cleanly (PostgreSQL: SIGINT).
    /// </summary>
    public static async Task<ServerProcess> StartAsync(int port, string fileName, IEnumerable<string> args,
        string? user = null, int stopSignal = 0)
    {
        var info = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true, RedirectStandardError = true, UserName = user };
        var server = new ServerProcess(Process.Start(info)!, stopSignal);
        server._process.OutputDataReceived += (_, e) => server.Append(e.Data);
        server._process.ErrorDataReceived += (_, e) => server.Append(e.Data);
        server._process.BeginOutputReadLine();
        server._process.BeginErrorReadLine();
        var deadline = DateTime.UtcNow + StartTimeout;
        while (true)
        {
            if (server._process.HasExited)
            {
                await server._process.WaitForExitAsync();
                throw new InvalidOperationException($"{fileName} exited with {server._process.ExitCode}:\n{server.Log}");
            }
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", port).WaitAsync(TimeSpan.FromSeconds(2));
                return server;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
            catch (Exception ex)
            {
                await server.DisposeAsync();
                throw new TimeoutException($"{fileName} did not listen on 127.0.0.1:{port}:\n{server.Log}", ex);
            }
        }
    }

    /// <summary>Runs a set-up command to its end and returns its stdout; a non-zero exit throws with stderr.</summary>
    public static async Task<string> RunAsync(string fileName, IEnumerable<string> args, string? stdin = null, string? user = null)
    {
        var info = new ProcessStartInfo(fileName, args)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UserName = user,
        };
        using var process = Process.Start(info)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(stdin ?? "");
        process.StandardInput.Close();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{fileName} {string.Join(' ', args)} exited with {process.ExitCode}:\n{await stderr}{await stdout}");
        return await stdout;
    }

    /// <summary>A new folder under the temp path, open to all (0755) so servers that drop root can reach it.</summary>
    public static string TempFolder(string name)
    {
        var folder = Directory.CreateTempSubdirectory($"calvanix-{name}-");
        folder.UnixFileMode = (UnixFileMode)0b111_101_101;
        return folder.FullName;
    }

    public async ValueTask DisposeAsync()
    {
        if (_stopSignal != 0 && !_process.HasExited && Kill(_process.Id, _stopSignal) == 0)
        {
            try { await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20)); }
            catch (TimeoutException) { }
        }
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }

    private void Append(string? line)
    {
        if (line is not null) lock (_log) _log.AppendLine(line);
    }

    [DllImport("libc", EntryPoint = "kill")]
    private static extern int Kill(int pid, int signal);
}
