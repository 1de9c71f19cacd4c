/*
 * Runs one remote command over an SSH.NET SshClient and streams data in both directions. The
 * command is started asynchronously. One worker copies the caller's input into the command's input
 * stream and then closes it, and another copies the command's output into standardOutput. Once all
 * three tasks finish, the output is flushed and the exit status, error text and exit signal are
 * returned as an ExecResult. SSH.NET failures are mapped to transport exceptions.
 */
using System.Net.Sockets;
using CalvaNix.Core.Model;
using CalvaNix.Transport.Abstractions;
using CalvaNix.Transport.Sessions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace CalvaNix.Transport.Sftp;

/// <summary>
/// Run a command over an <b>SSH</b> session. One command at a time per session; the session
/// layer owns pooling.
/// </summary>
public sealed class SshExec : IRemoteExec
{
    /// <summary>
    /// Buffer size for both copy loops: 131072 bytes.
    /// </summary>
    private const int CopyBufferSize = 128 * 1024;

    private readonly SshClient _client;
    private readonly ConnectionLease _lease;
    private readonly ConnectionProfile _profile;
    private readonly ILogger _logger;

    internal SshExec(
        SshClient client,
        ConnectionLease lease,
        ConnectionProfile profile,
        ILogger logger)
    {
        _client = client;
        _lease = lease;
        _profile = profile;
        _logger = logger;
    }

    public bool IsConnected => _client.IsConnected;

    /// <summary>
    /// Rejects a null, empty or whitespace command and a null output stream before touching the
    /// session. Only a truncated form of the command reaches the debug log. The token passed to
    /// Task.Run only affects whether a pump starts; the synchronous output CopyTo does not observe
    /// it.
    /// </summary>
    public async Task<ExecResult> RunAsync(
        string command,
        Stream? standardInput,
        Stream standardOutput,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        ArgumentNullException.ThrowIfNull(standardOutput);

        _logger.LogDebug("exec on {Host}: {Command}", _profile.Host, Truncate(command));

        try
        {
            using var cmd = _client.CreateCommand(command);

            // Start the command before creating its input stream.
            var asynchronous = cmd.ExecuteAsync(cancellationToken);

            Stream? input = null;
            try
            {
                // Opening the stream fails with InvalidOperationException if the command has
                // already ended. This is only logged when there is no input to send, but it
                // becomes a TransportException when the caller supplied input.
                input = cmd.CreateInputStream();
            }
            catch (InvalidOperationException exception) when (standardInput is null)
            {
                _logger.LogTrace(
                    exception,
                    "Command finished before its input stream was created; nothing to send");
            }
            catch (InvalidOperationException exception)
            {
                throw new TransportException(
                    "The command ended before its input could be sent: " + exception.Message,
                    exception);
            }

            // With no input stream there is nothing to do. With one, the stream is disposed even
            // when standardInput is null, so the command sees end of input at once.
            var inputPump = Task.Run(async () =>
            {
                if (input is null)
                {
                    return;
                }

                // Closing the input stream signals end of input to the command.
                await using (input.ConfigureAwait(false))
                {
                    if (standardInput is not null)
                    {
                        await standardInput
                            .CopyToAsync(input, CopyBufferSize, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }, cancellationToken);

            // The output stream is read synchronously, so drain it on a worker.
            var outputPump = Task.Run(
                () => cmd.OutputStream.CopyTo(standardOutput, CopyBufferSize),
                cancellationToken);

            // Waits for the command and both pumps. If any of them faults, awaiting WhenAll
            // rethrows the first exception, and the catch clauses below map it.
            await Task.WhenAll(asynchronous, inputPump, outputPump).ConfigureAwait(false);
            await standardOutput.FlushAsync(cancellationToken).ConfigureAwait(false);

            // Error output is not streamed; it is read from cmd.Error after the command has ended.
            return new ExecResult(cmd.ExitStatus, cmd.Error, cmd.ExitSignal);
        }
        catch (SshConnectionException exception)
        {
            throw new TransientTransportException(
                "Connection to " + _profile.Host + " was lost during the command: " + exception.Message,
                exception);
        }
        catch (SshOperationTimeoutException exception)
        {
            throw new TransientTransportException(
                "Command on " + _profile.Host + " timed out.", exception);
        }
        catch (SocketException exception)
        {
            throw new TransientTransportException(
                "Network error talking to " + _profile.Host + ": " + exception.Message, exception);
        }
        catch (SshException exception)
        {
            throw new TransportException(exception.Message, exception);
        }
    }

    /// <summary>
    /// The lease is disposed in finally, even if closing the client throws an SshException, which
    /// is logged at debug level and swallowed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            _client.Dispose();
        }
        catch (SshException exception)
        {
            _logger.LogDebug(exception, "Ignoring error while closing SSH session to {Endpoint}", _profile.Endpoint);
        }
        finally
        {
            _lease.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Keeps log lines bounded: text of 120 characters or fewer passes unchanged, while a
    /// 200-character command becomes its first 117 characters plus "...", 120 in all.
    /// </summary>
    private static string Truncate(string text) =>
        text.Length <= 120 ? text : text[..117] + "...";
}
