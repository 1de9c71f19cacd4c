using CalvaNix.Core.Model;

namespace CalvaNix.Core.Licensing;

/// <summary>
/// The numbers the tiers run on, kept together so they are named in one place and
/// not scattered through the code that reads them.
/// </summary>
public static class LicenseLimits
{
    /// <summary>The sites the Free tier allows.</summary>
    public const int FreeSites = 2;

    /// <summary>The sites the Pro tier allows.</summary>
    public const int ProSites = 25;

    /// <summary>The other machines every tier but Agency allows.</summary>
    public const int ProMachines = 1;

    /// <summary>The other machines the Agency tier allows.</summary>
    public const int AgencyMachines = 3;

    /// <summary>The number of sites <paramref name="tier"/> allows; <c>null</c> is unlimited.</summary>
    public static int? SitesFor(LicenseTier tier) => tier switch
    {
        LicenseTier.Free => FreeSites,
        LicenseTier.Pro => ProSites,
        _ => null,
    };

    /// <summary>The number of <i>other</i> machines <paramref name="tier"/> allows: 3 for Agency, 1 otherwise.</summary>
    public static int MachinesFor(LicenseTier tier) => tier switch
    {
        LicenseTier.Agency => AgencyMachines,
        _ => ProMachines,
    };

    /// <summary>
    /// Whether <paramref name="count"/> sites sits inside <paramref name="limit"/>.
    /// </summary>
    public static bool Allows(int? limit, int count) => limit is null || count <= limit;

    /// <summary>What the tier's limit counts: the enabled sites and the servers together.</summary>
    public static int Count(IEnumerable<Site> sites, IEnumerable<Server> servers)
    {
        ArgumentNullException.ThrowIfNull(sites);
        ArgumentNullException.ThrowIfNull(servers);
        // Disabled sites are not counted, but every server is. Two enabled sites, one disabled
        // site and one server count as 3, over Free's 2.
        return sites.Count(s => s.Enabled) + servers.Count();
    }
}
