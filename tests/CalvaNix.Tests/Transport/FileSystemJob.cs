/*
 * One scripted pass over any IFileSystem, run by the transport tests. It makes a uniquely named
 * folder under root, then uploads, lists, stats, downloads with progress and renames. Permissions
 * are set where supported, and finally the whole tree is deleted and checked gone. Later steps
 * rely on earlier ones: a.txt holds "hello!" (6 bytes), becomes c.txt, then replaces d.txt.
 */
using System.Text;
using CalvaNix.Transport;
using CalvaNix.Transport.Abstractions;

namespace CalvaNix.Tests.Transport;

/// <summary>The browse-and-change job the file panes run, the same on every file system.</summary>
internal static class FileSystemJob
{
    public static async Task RunAsync(IFileSystem fs, string root)
    {
        // Eight hex characters of a GUID keep parallel or repeated runs apart.
        var dir = root.TrimEnd('/') + "/job-" + Guid.NewGuid().ToString("N")[..8];
        await fs.CreateDirectoryAsync(dir);
        await fs.CreateDirectoryAsync(dir + "/sub");
        await UploadAsync(fs, dir + "/a.txt", "hello", overwrite: false);
        // Uploading without overwrite onto an existing name throws RemoteEntryExistsException. The
        // next upload replaces it with "hello!".
        await Assert.ThrowsAsync<RemoteEntryExistsException>(() => UploadAsync(fs, dir + "/a.txt", "x", overwrite: false));
        await UploadAsync(fs, dir + "/a.txt", "hello!", overwrite: true);
        await UploadAsync(fs, dir + "/sub/b.txt", "b", overwrite: false);

        var listed = await fs.ListAsync(dir);
        // Sorted, so the check does not depend on the server's listing order.
        Assert.Equal(["a.txt File", "sub Directory"], listed.Select(e => $"{e.Name} {e.Kind}").Order());
        var a = await fs.StatAsync(dir + "/a.txt");
        Assert.Equal((EntryKind.File, 6L), (a!.Kind, a.Size));
        Assert.Null(await fs.StatAsync(dir + "/none"));
        // Stat answers null for a missing path, but List throws.
        await Assert.ThrowsAsync<RemotePathNotFoundException>(() => fs.ListAsync(dir + "/none"));

        long reported = 0;
        using var copy = new MemoryStream();
        // The last progress count must equal the full 6 bytes downloaded.
        await fs.DownloadAsync(dir + "/a.txt", copy, new InlineProgress<long>(n => reported = n));
        Assert.Equal(("hello!", 6L), (Encoding.UTF8.GetString(copy.ToArray()), reported));

        await fs.RenameAsync(dir + "/a.txt", dir + "/c.txt", overwrite: false);
        await UploadAsync(fs, dir + "/d.txt", "d", overwrite: false);
        // Renaming onto an existing file without overwrite throws. With overwrite, d.txt takes
        // c.txt's 6 bytes in place of its own 1.
        await Assert.ThrowsAsync<RemoteEntryExistsException>(() => fs.RenameAsync(dir + "/c.txt", dir + "/d.txt", overwrite: false));
        await fs.RenameAsync(dir + "/c.txt", dir + "/d.txt", overwrite: true);
        Assert.False(await fs.ExistsAsync(dir + "/c.txt"));
        Assert.Equal(6, (await fs.StatAsync(dir + "/d.txt"))!.Size);

        if (fs.SupportsPermissions)
        {
            // 416 decimal is 0640 octal (6×64 + 4×8).
            await fs.SetPermissionsAsync(dir + "/d.txt", 416); // 0640
            Assert.Equal("640", (await fs.StatAsync(dir + "/d.txt"))!.ModeOctal);
        }
        else
        {
            // File systems without permission support must refuse with NotSupportedException
            // rather than silently doing nothing.
            await Assert.ThrowsAsync<NotSupportedException>(() => fs.SetPermissionsAsync(dir + "/d.txt", 416));
        }

        // d.txt, sub/b.txt, sub and the folder itself.
        Assert.Equal(4, await FileSystemOperations.DeleteRecursiveAsync(fs, (await fs.StatAsync(dir))!, null, default));
        // The count of 4 covers d.txt, sub/b.txt, sub and the folder itself.
        Assert.False(await fs.ExistsAsync(dir));
    }

    private static async Task UploadAsync(IFileSystem fs, string path, string text, bool overwrite)
    {
        using var source = new MemoryStream(Encoding.UTF8.GetBytes(text));
        await fs.UploadAsync(source, path, overwrite, null);
    }
}
