using System.IO;
using CalvaNix.Core.Model;

namespace CalvaNix.Core.SshConfig;

/// <summary>
/// The connections-profile importer. Concrete hosts become SFTP <see cref="ConnectionProfile"/>s.
///
/// Authentication is resolved up front: the importer attaches a key file to the profile whenever the
/// config names one that exists on this PC. Otherwise the profile falls back to password authentication,
/// and when the config did name key files that are all missing, a notice on the result says so.
/// </summary>
public static class SshConfigImporter
{
    public static SshImportResult ImportFile(string path, Func<string, bool>? fileExists = null)
        => Import(SshConfigParser.ParseFile(path), fileExists);

    public static SshImportResult Import(SshConfig config, Func<string, bool>? fileExists = null)
    {
        // Injectable so tests can decide which key files exist without touching disk.
        fileExists ??= File.Exists;
        var profiles = new List<ConnectionProfile>();
        var notices = new List<string>();
        foreach (var host in config.ConcreteHosts)
        {
            var entry = config.Resolve(host);
            // The first IdentityFile that exists is THE resolvable one (keeping the profile key-capable
            // if one path is stale); when NONE exist the host falls back to password and gets a notice.
            var keyPath = entry.IdentityFiles.FirstOrDefault(fileExists);
            var auth = keyPath is not null ? AuthMethod.PrivateKey : AuthMethod.Password;
            // A host with no IdentityFile at all also gets password auth, but without a notice,
            // since nothing was missing.
            if (keyPath is null && entry.IdentityFiles.Count > 0)
            {
                notices.Add($"{host}: none of its IdentityFile paths exist on this PC; imported with password authentication.");
            }
            profiles.Add(new ConnectionProfile
            {
                Name = host,
                Kind = ConnectionKind.Sftp,
                Host = entry.HostName,
                Port = entry.Port,
                Username = entry.User ?? config.LocalUser,
                Auth = auth,
                PrivateKeyPath = keyPath,
                SshConfigAlias = host,
            });
        }
        return new SshImportResult(profiles, notices);
    }
}
