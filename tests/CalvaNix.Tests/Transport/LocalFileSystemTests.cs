/*
 * Runs the shared file-system job on LocalFileSystem inside a throwaway temp folder, and checks
 * that an empty path lists an entry whose FullPath is "/".
 */
using CalvaNix.Transport.Local;

namespace CalvaNix.Tests.Transport;

public sealed class LocalFileSystemTests
{
    [Fact]
    public async Task Browses_and_changes_a_temp_folder()
    {
        var root = Directory.CreateTempSubdirectory("calvanix-local-");
        try
        {
            await FileSystemJob.RunAsync(new LocalFileSystem(), root.FullName);
        }
        finally
        {
            // Recursive delete clears whatever the job left behind, even when it failed.
            root.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task Empty_path_lists_the_drive_roots()
    {
        Assert.Contains(await new LocalFileSystem().ListAsync("", default), e => e.FullPath == "/");
    }
}
