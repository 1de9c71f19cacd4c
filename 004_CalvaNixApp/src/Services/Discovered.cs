using CalvaNix.App.ViewModels;
using CalvaNix.Core.Model;
using CalvaNix.Engine.Discovery;
using CalvaNix.Transport.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace CalvaNix.App.Services;

/// <summary>
/// The outcome of a discovery run: either the sites found on the host or,
/// when the host is a server, the server result.
/// </summary>
public sealed record Discovered(ConnectionProfile Profile, DiscoveryViewModel ViewModel,
    SiteDiscoveryResult? Sites, ServerDiscoveryResult? Server)
{
    /// <summary>
    /// Server is the test; a result may carry Sites, Server or neither, and only Server marks it as
    /// a server.
    /// </summary>
    public bool IsServer => Server is not null;

    /// <summary>
    /// Sites takes precedence. With both null, Server! throws, so one of the two must always be
    /// set.
    /// </summary>
    public string Headline => Sites?.Headline ?? "This is a server. " + Server!.Headline + ".";
}
