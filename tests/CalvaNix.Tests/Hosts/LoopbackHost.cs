namespace CalvaNix.Tests.Hosts;

/// <summary>
/// What every server fixture shares: its own temp folder and free 127.0.0.1 port, the server
/// process, and their removal on dispose, so hosts run side by side and leave nothing behind.
/// </summary>
public abstract class LoopbackHost : IAsyncLifetime
{
    protected LoopbackHost() => Folder = ServerProcess.TempFolder(GetType().Name.ToLowerInvariant());

    public string Host => "127.0.0.1";
    public int Port { get; } = Ports.Free();
    /// <summary>The fixture's temp folder (configuration, keys, data); deleted on dispose.</summary>
    public string Folder { get; }
    protected ServerProcess? Server { get; set; }

    public abstract Task InitializeAsync();

    public virtual async Task DisposeAsync()
    {
        if (Server is not null) await Server.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }
}
