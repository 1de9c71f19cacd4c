namespace CalvaNix.Storage.Restore;

/// <summary>What verification found, in the words a customer reads.</summary>
public sealed record LiveRestoreVerification(int Checked, int Verified, string Method,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// Both conditions are required: no listed problems and every checked file verified, so a file
    /// that was skipped without a recorded problem still fails.
    /// </summary>
    public bool AllGood => Problems.Count == 0 && Verified == Checked;
}
