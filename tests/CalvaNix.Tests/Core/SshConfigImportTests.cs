/*
 * Checks that an OpenSSH-style config file becomes SFTP connection profiles. Each test writes its
 * files into a fresh temporary folder and deletes that folder afterwards. It then imports the
 * config and compares the resulting profiles and warnings.
 */
using CalvaNix.Core.Model;
using CalvaNix.Core.SshConfig;

namespace CalvaNix.Tests.Core;

public class SshConfigImportTests
{
    [Fact]
    public void SshConfigBecomesConnectionProfiles()
    {
        var dir = Directory.CreateTempSubdirectory("calvanix-ssh-").FullName;
        try
        {
            var key = Path.Combine(dir, "id_web");
            File.WriteAllText(key, "key");
            var config = Path.Combine(dir, "config");
            // Hosts named only by wildcards yield no profile. Each concrete name takes the first
            // value any matching block gives, so later `Host *` lines only fill gaps.
            File.WriteAllText(config, $"""
                # first obtained value wins; Match conditions are not evaluated
                Host web1 web2
                  HostName %h.example.test
                  User deploy
                  IdentityFile "{key}"
                Host *.internal !bad.internal
                  Port 2222
                Host db.internal bad.internal
                  IdentityFile ~/.ssh/calvanix-missing-key
                Match host web1
                  User matched
                Host *
                  User everyone
                  Port 2200
                """);

            var result = SshConfigImporter.ImportFile(config);

            // web1 and web2 take `%h` expanded, deploy and the key from their own block, and Port
            // 2200 from `*`. db.internal takes 2222 from `*.internal`. bad.internal is excluded
            // there by `!bad.internal`. Both of those fall back to Password because their key file
            // is absent.
            var rows = result.Profiles.Select(p => $"{p.Name} {p.Username}@{p.Host}:{p.Port} {p.Auth} {p.PrivateKeyPath}");
            Assert.Equal(
            [
                $"web1 deploy@web1.example.test:2200 PrivateKey {key}",
                $"web2 deploy@web2.example.test:2200 PrivateKey {key}",
                "db.internal everyone@db.internal:2222 Password ",
                "bad.internal everyone@bad.internal:2200 Password ",
            ], rows);
            Assert.All(result.Profiles, p => Assert.Equal(ConnectionKind.Sftp, p.Kind));
            // Each warning starts with the host name before a colon, one for each host whose
            // identity file is missing.
            Assert.Equal(["db.internal", "bad.internal"], result.Warnings.Select(w => w.Split(':')[0]));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void AQuotedIncludePathWithASpaceIsOnePath()
    {
        var dir = Directory.CreateTempSubdirectory("calvanix-ssh-").FullName;
        try
        {
            // The space in "Site Admin" would split the path in two if the quotes were not
            // honoured.
            var work = Path.Combine(dir, "Site Admin", "work.conf");
            Directory.CreateDirectory(Path.GetDirectoryName(work)!);
            File.WriteAllText(work, "Host shop\n  HostName shop.example.test\n");
            File.WriteAllText(Path.Combine(dir, "config"), $"Include \"{work}\"\n");

            var result = SshConfigImporter.ImportFile(Path.Combine(dir, "config"));

            Assert.Equal(["shop.example.test"], result.Profiles.Select(p => p.Host));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
