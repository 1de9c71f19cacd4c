namespace CalvaNix.Core.Licensing;

/// <summary>The result of checking a key offline: the license when it is genuine, otherwise the problem to show.</summary>
public sealed record LicenseCheck(License? License, KeyProblem Problem)
{
    /// <summary>Whether the key was genuine.</summary>
    public bool Ok => License is not null;

    /// <summary>
    /// A refusal never carries a license, so Ok is false for every problem.
    /// </summary>
    public static LicenseCheck Refused(KeyProblem problem) => new(License: null, problem);
}
