using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace CalvaNix.App.Services;

/// <summary>Keeps one running instance per installation and forwards later launches to it.</summary>
public sealed class SingleInstance : IDisposable
{
    private const string ExitPrefix = "exit ";

    private readonly Mutex? _mutex;
    private readonly CancellationTokenSource _stop = new();
    private Task? _server;
    private bool _disposed;
    private SingleInstance(string name, Mutex? mutex, bool isOwner)
    {
        Name = name;
        _mutex = mutex;
        IsOwner = isOwner;
    }

    /// <summary>Gets name.</summary>
    public string Name { get; }

    /// <summary>Gets whether owner.</summary>
    public bool IsOwner { get; }

    /// <summary>Computes name for.</summary>
    public static string NameFor(string dataRoot)
    {
        // The identity joins the user name with the data folder, normalised so trailing separators
        // and letter case do not yield a second name for the same folder.
        string identity = Environment.UserName + "|" + Path.GetFullPath(dataRoot).TrimEnd('\\', '/').ToLowerInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        // Keeps the first 16 hex digits, 64 bits of the hash, so the name stays short and fixed in
        // length whatever the path length.
        string tag = Convert.ToHexString(hash)[..16].ToLowerInvariant();
        return "CalvaNix-" + tag;
    }

    /// <summary>
    /// The full kernel mutex name, shared between launch paths. <paramref name="name"/> is a
    /// per-installation token (see <see cref="NameFor"/>); applied verbatim it would name one global
    /// kernel object for every user on the machine. Scoping with a hash of the user's SID keeps
    /// accounts apart.
    /// </summary>
    public static string MutexNameFor(string name) => "Global\\" + name + "-" + UserTag();

    private static string UserTag()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // Falls back to the user name when the token has no user SID, so a tag is still
            // produced.
            string sid = identity.User?.Value ?? Environment.UserName;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid)))[..8].ToLowerInvariant();
        }
        catch (System.Security.SecurityException)
        {
            // Every account then shares this tag, so launches from different users are no longer
            // kept apart.
            return "user";
        }
    }

    /// <summary>
    /// Returns a holder that is the owner, or a holder that forwards to the existing owner.
    /// A per-user global mutex serialises the launch paths: two launchers starting together must
    /// not each conclude "no one is running" and each behave as the owner.
    /// </summary>
    public static SingleInstance Acquire(string name)
    {
        Mutex mutex;
        bool created;
        try
        {
            mutex = new Mutex(true, MutexNameFor(name), out created);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Threading.WaitHandleCannotBeOpenedException)
        {
            // A global namespace that cannot be used still serialises launches for this installation.
            mutex = new Mutex(true, "Local\\" + name, out created);
        }

        bool owned = created;
        if (!created)
        {
            // Already existed, so it may have been abandoned by a crashed instance.
            try
            {
                // A zero timeout only tests the mutex; a live owner keeps it, so this launcher
                // becomes a forwarder without blocking.
                owned = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The wait that throws still grants ownership to this thread, so a crashed owner's
                // lock is taken over.
                owned = true;
            }
        }

        if (!owned)
        {
            // A forwarder holds no handle, which leaves the owner's lifetime as the only thing
            // keeping the name alive.
            mutex.Dispose();
            return new SingleInstance(name, null, false);
        }

        return new SingleInstance(name, mutex, true);
    }

    /// <summary>Serves.</summary>
    public void Serve(Func<InstanceRequest, Task<int>> handler)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsOwner)
        {
            throw new InvalidOperationException("Only the owning instance serves the pipe.");
        }

        // Repeated calls reuse the first server loop, so only one listener runs per holder.
        _server ??= Task.Run(() => ServeAsync(handler, _stop.Token));
    }

    /// <summary>
    /// Forwards a request to an already-running owner. Returns its exit code, or null when no
    /// owner picked the message up (caller should behave as the owner).
    /// </summary>
    public static async Task<int?> ForwardAsync(string name, InstanceRequest request, TimeSpan connectTimeout, CancellationToken cancellationToken)
    {
        try
        {
            await using NamedPipeClientStream client = new(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            // A timeout or a missing owner surfaces as TimeoutException or IOException, both
            // mapped to null below so the caller runs itself.
            await client.ConnectAsync((int)connectTimeout.TotalMilliseconds, cancellationToken).ConfigureAwait(false);
            // Without a byte order mark the first bytes the owner reads are the request itself;
            // AutoFlush sends the line before the read below waits.
            StreamWriter writer = new(client, new UTF8Encoding(false)) { AutoFlush = true };
            await writer.WriteAsync(request.ToLine() + "\n").ConfigureAwait(false);

            using StreamReader reader = new(client, Encoding.UTF8);
            string? reply = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // Any reply that is missing, lacks the prefix or has no integer after it counts as no
            // answer, so the caller falls back to running itself.
            if (reply != null && reply.StartsWith(ExitPrefix, StringComparison.Ordinal)
                && int.TryParse(reply.AsSpan(ExitPrefix.Length), out int code))
            {
                return code;
            }

            return null;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async Task ServeAsync(Func<InstanceRequest, Task<int>> handler, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A fresh server instance each pass lets a new client connect while earlier ones are
            // still being handled.
            NamedPipeServerStream server = CreateServer();
            try
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                server.Dispose();
                break;
            }
            catch (IOException)
            {
                // A stale client; keep listening rather than dying quietly.
                server.Dispose();
                // The pause keeps a repeating failure from spinning the loop; cancellation during
                // it ends the loop with an exception.
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Handled without awaiting, so a slow handler never blocks the next connection.
            _ = Task.Run(() => HandleAsync(server, handler, cancellationToken), cancellationToken);
        }
    }

    private NamedPipeServerStream CreateServer()
    {
        // Current-user only: a request is the user's own action, never another account's.
        if (OperatingSystem.IsWindows())
        {
            PipeSecurity security = new();
            SecurityIdentifier? user = WindowsIdentity.GetCurrent().User;
            if (user != null)
            {
                security.AddAccessRule(new PipeAccessRule(user,
                    PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance
                    | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                    | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                    | PipeAccessRights.ReadPermissions, AccessControlType.Allow));

                // Both buffer sizes are 0, leaving the choice to the system.
                return NamedPipeServerStreamAcl.Create(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            }
        }

        return new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private static async Task HandleAsync(NamedPipeServerStream server, Func<InstanceRequest, Task<int>> handler, CancellationToken cancellationToken)
    {
        await using (server)
        {
            try
            {
                using StreamReader reader = new(server, Encoding.UTF8, false, 1024, leaveOpen: true);
                string? line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                // An empty or blank line gets no reply, and the client then reads end of stream
                // and returns null.
                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                int code = await handler(InstanceRequest.Parse(line)).ConfigureAwait(false);
                // leaveOpen keeps the pipe usable for the drain below; the outer await using
                // closes it once.
                StreamWriter writer = new(server, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };

                await writer.WriteAsync(ExitPrefix + code + "\n").ConfigureAwait(false);

                // Without the drain the owner can close the pipe before the waiting client has
                // read the reply.
                server.WaitForPipeDrain();
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client hung up.
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling ends the wait for a connection and the handlers that share this token.
        _stop.Cancel();
        if (_mutex != null)
        {
            try
            {
                // Releasing throws when called on a thread other than the one that acquired the
                // mutex, caught below.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not the owner on this thread; just let the handle close.
            }

            _mutex.Dispose();
        }

        _stop.Dispose();
    }
}
