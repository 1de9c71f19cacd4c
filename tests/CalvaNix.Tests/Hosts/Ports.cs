using System.Net;
using System.Net.Sockets;

namespace CalvaNix.Tests.Hosts;

/// <summary>Free loopback ports, so hosts started side by side never ask for the same one.</summary>
public static class Ports
{
    /// <summary>A port the system just handed out for 127.0.0.1 and that nothing listens on yet.</summary>
    public static int Free()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
