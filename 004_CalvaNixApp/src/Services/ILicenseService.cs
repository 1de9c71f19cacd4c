using CalvaNix.Core.Licensing;
using CalvaNix.Core.Model;

namespace CalvaNix.App.Services;

/// <summary>The licence, and what it covers.</summary>
public interface ILicenseService
{
    /// <summary>The state of the licence.</summary>
    LicenseState State { get; }

    /// <summary>The key as entered; null when there is none.</summary>
    string? KeyText { get; }

    /// <summary>Raised when the key changes.</summary>
    event EventHandler? Changed;

    /// <summary>Takes the entered key and returns what checking it found.</summary>
    LicenseCheck Enter(string? keyText);

    /// <summary>Removes the key.</summary>
    void Remove();

    /// <summary>The count the licence covers.</summary>
    int Count();

    /// <summary>The allowance for <paramref name="connectionId"/>.</summary>
    int? Allowance(Guid? connectionId);

    /// <summary>The sites of <paramref name="connectionId"/> the licence covers.</summary>
    IReadOnlySet<Guid> CoveredSites(Guid connectionId);

    /// <summary>Reduces <paramref name="site"/> to what the licence covers, with a line saying what was changed.</summary>
    Site Admit(Site site, out string? line);
}
