using CalvaNix.Core.Logging;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Tests.Core;

public class RedactingLogTests
{
    [Fact]
    public void SecretsInALoggedLineNeverReachTheLogFileTheBundleCollects()
    {
        var dir = Directory.CreateTempSubdirectory("calvanix-log-").FullName;
        try
        {
            using (var provider = new RedactingFileLoggerProvider(dir))
            {
                var logger = provider.CreateLogger("Engine");
                logger.LogDebug("mysqldump -p{Password} shop for /srv/my-project via {Url}", "S3cret", "sftp://deploy:hunter2@127.0.0.1/");
                logger.LogError(new InvalidOperationException("restic said RESTIC_PASSWORD=pa55"), "key BOB1-{Key} refused", string.Join("-", Enumerable.Repeat("ABCDEFGH", 16)));
                logger.LogWarning("login refused: password={Password}", "Wick&Oil-2291");
            }

            var text = File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "bugout-*.log")));
            Assert.DoesNotContain("S3cret", text);
            Assert.DoesNotContain("hunter2", text);
            Assert.DoesNotContain("pa55", text);
            Assert.DoesNotContain("ABCDEFGH", text);
            Assert.DoesNotContain("Oil-2291", text);
            Assert.Contains("[Debug] Engine: mysqldump -p[redacted] shop for /srv/my-project via sftp://deploy", text);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
