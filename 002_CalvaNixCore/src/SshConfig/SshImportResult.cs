namespace CalvaNix.Core.SshConfig;

/// <summary>Connection profiles that came out of one OpenSSH client configuration file, and the warnings raised while reading it.</summary>
public sealed record SshImportResult(IReadOnlyList<Model.ConnectionProfile> Profiles, IReadOnlyList<string> Warnings);
