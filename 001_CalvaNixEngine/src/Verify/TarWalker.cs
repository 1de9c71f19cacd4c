using System.Text;

namespace CalvaNix.Engine.Verify;

// Iterates a tar archive block by block.
//
// GNU long-name ('L'), long-link ('K'), pax extended ('x') and pax global ('g') headers carry
// metadata for the next real entry; they are consumed, never reported as entries. The real size,
// name and mtime come from a pax record when present and from the header fields otherwise.
public static class TarWalker
{
    // The tar block size; headers and data padding are both whole blocks.
    private const int BlockSize = 512;

    // Enough to skip the data of any entry without holding it in memory.
    private const int SkipBufferSize = 256 * 1024;

    /// <summary>
    /// Totals for one archive; metadata headers are never counted, so Entries equals RegularFiles
    /// plus Directories plus every other real type.
    /// </summary>
    public sealed record Counts(long Entries, long RegularFiles, long Directories);

    /// <summary>
    /// Reads the stream to its end-of-archive marker; a truncated or corrupt archive throws instead
    /// of returning partial counts.
    /// </summary>
    public static Counts Count(Stream tar)
    {
        var entries = 0L;
        var files = 0L;
        var directories = 0L;
        Walk(tar, (entry, _) =>
        {
            entries++;
            if (entry.IsRegularFile) files++;
            else if (entry.IsDirectory) directories++;
        });
        return new Counts(entries, files, directories);
    }

    // The visitor gets the entry and a reader for its data; whatever it does not read is skipped, so
    // the caller decides how many bytes the counters see.
    public static void Walk(Stream tar, Action<TarEntryInfo, Func<byte[], int>> visit)
    {
        var header = new byte[BlockSize];
        var skipBuffer = new byte[SkipBufferSize];
        string? pendingName = null;
        string? pendingPath = null;
        long? pendingSize = null;
        long? pendingMtime = null;
        long index = 0;
        // Counts consecutive all-zero blocks; any non-zero header resets it to 0.
        var zeroRun = 0;

        while (true)
        {
            var read = ReadFully(tar, header, BlockSize);
            // Zero bytes read at a header boundary: acceptable only for an empty stream or after a
            // zero block, otherwise the marker is missing.
            if (read == 0)
            {
                // An empty stream, or one that ended after at least one zero block, is complete.
                if (zeroRun > 0 || index == 0) return;
                throw new EndOfStreamException($"archive ended after entry {index} without the end-of-archive marker");
            }
            if (read < BlockSize)
                throw new EndOfStreamException($"archive ended inside a header after entry {index}");

            if (header.All(b => b == 0))
            {
                // Two zero blocks in a row mark the end of the archive.
                zeroRun++;
                if (zeroRun < 2) continue;
                return;
            }
            zeroRun = 0;

            // Checked before any field is trusted, so a misaligned read from a wrong size fails
            // here rather than being parsed as an entry.
            if (!ChecksumMatches(header))
                throw new InvalidDataException($"bad header checksum after entry {index}");

            var size = ParseNumber(header, 124, 12);
            var typeflag = (char)header[156];
            // Data rounded up to whole blocks, e.g. size 1000 gives 2 blocks, 1024 bytes on the
            // stream.
            var dataBlocks = (size + BlockSize - 1) / BlockSize;

            switch (typeflag)
            {
                case 'L':                                           // long name for the entry after
                    pendingName = ReadText(tar, size, dataBlocks * BlockSize, skipBuffer);
                    continue;
                case 'K':                                           // long link for the entry after
                    // The long link target is not used, so its data is only skipped.
                    Skip(tar, dataBlocks * BlockSize, skipBuffer, index);
                    continue;
                case 'x':                                           // pax extended header for the next entry
                    ParsePax(ReadText(tar, size, dataBlocks * BlockSize, skipBuffer),
                        ref pendingPath, ref pendingSize, ref pendingMtime);
                    continue;
                case 'g':                                           // global — whole-archive metadata
                    Skip(tar, dataBlocks * BlockSize, skipBuffer, index);
                    continue;
            }

            // Pax path wins over a GNU long name, which wins over the header's own name fields.
            var name = pendingPath ?? pendingName ?? HeaderName(header);
            // A pax size replaces the header size, which may be 0 or truncated for large files.
            var realSize = pendingSize ?? size;
            var mtime = pendingMtime ?? SafeNumber(header, 136, 12);
            var entryBlocks = (realSize + BlockSize - 1) / BlockSize;
            // Pending metadata applies to one entry only; cleared before the visit so it cannot
            // leak to the next entry.
            pendingName = null;
            pendingPath = null;
            pendingSize = null;
            pendingMtime = null;
            index++;

            var remaining = realSize;
            // Each read is capped at the entry's remaining bytes, so the visitor can never read
            // into the padding or the next header.
            visit(new TarEntryInfo(name, typeflag, realSize, mtime), buffer =>
            {
                if (remaining <= 0) return 0;
                var n = (int)Math.Min(buffer.Length, remaining);
                var got = ReadFully(tar, buffer, n);
                if (got < n) throw new EndOfStreamException($"archive ended inside the data of {name}");
                remaining -= got;
                return got;
            });

            // Skip whatever the visitor left unread, plus the padding to the next block.
            Skip(tar, entryBlocks * BlockSize - (realSize - remaining), skipBuffer, index);
        }
    }

    // 'name' then 'prefix' when ustar.
    private static string HeaderName(byte[] header)
    {
        var name = Field(header, 0, 100);
        // The ustar magic is "ustar" followed by NUL; the GNU "ustar  " form fails this test and
        // its prefix bytes are ignored.
        var prefix = header[257] == 'u' && header[258] == 's' && header[259] == 't'
            && header[260] == 'a' && header[261] == 'r' && header[262] == 0
            ? Field(header, 345, 155)
            : "";
        return prefix.Length == 0 ? name : prefix + "/" + name;
    }

    // A NUL-terminated text field, or the whole field when it has no NUL.
    private static string Field(byte[] header, int offset, int length)
    {
        var end = Array.IndexOf(header, (byte)0, offset, length);
        var count = end < 0 ? length : end - offset;
        return Encoding.UTF8.GetString(header, offset, count);
    }

    // POSIX octal with the GNU base-256 extension used when a value outgrows the octal digits:
    // first byte 0x80, then the value big-endian.
    internal static long ParseNumber(byte[] header, int offset, int length)
    {
        // Base-256: the flag byte itself is not part of the value, so a 12-byte field holds 11
        // value bytes.
        if ((header[offset] & 0x80) != 0)
        {
            long value = 0;
            for (var i = 1; i < length; i++) value = (value << 8) | header[offset + i];
            return value;
        }

        long octal = 0;
        var sawDigit = false;
        for (var i = offset; i < offset + length; i++)
        {
            var c = (char)header[i];
            // Leading NULs or spaces are padding; the first one after a digit ends the number.
            if (c == '\0' || c == ' ')
            {
                if (sawDigit) break;
                continue;
            }
            if (c is < '0' or > '7')
                throw new InvalidDataException($"non-octal digit '{c}' in a numeric header field");
            sawDigit = true;
            octal = (octal << 3) | (uint)(c - '0');
        }
        return octal;
    }

    private static bool ChecksumMatches(byte[] header)
    {
        long stored;
        // An unparseable stored checksum is treated as a mismatch, not as a separate error.
        try { stored = ParseNumber(header, 148, 8); }
        catch (InvalidDataException) { return false; }

        // Some writers sum the header bytes as signed; the unsigned sum is tried first, then the
        // signed one.
        long unsigned = 0, signed = 0;
        for (var i = 0; i < BlockSize; i++)
        {
            // The eight checksum bytes count as spaces, e.g. 8 * 0x20 = 256 added however they are
            // stored.
            var b = i >= 148 && i < 156 ? (byte)0x20 : header[i];   // the checksum field counts as spaces
            unsigned += b;
            signed += (sbyte)b;
        }
        return stored == unsigned || stored == signed;
    }

    // A malformed numeric field yields 0 instead of failing the entry.
    private static long SafeNumber(byte[] header, int offset, int length)
    {
        try { return ParseNumber(header, offset, length); }
        catch (InvalidDataException) { return 0; }
    }

    private static void ParsePax(string text, ref string? path, ref long? size, ref long? mtime)
    {
        // Records are "length key=value" lines separated by line feeds.
        foreach (var line in text.Split('\n'))
        {
            var space = line.IndexOf(' ', StringComparison.Ordinal);
            var equals = line.IndexOf('=', StringComparison.Ordinal);
            // A line without a space before '=' is skipped, including the empty piece after the
            // final line feed.
            if (space < 0 || equals < space) continue;
            var key = line[(space + 1)..equals];
            var value = line[(equals + 1)..];
            switch (key)
            {
                case "path":
                    // A later record for the same key overwrites an earlier one.
                    path = value;
                    break;
                case "size":
                    if (long.TryParse(value, out var s)) size = s;
                    break;
                case "mtime":
                    // "1234567890.123456789", possibly negative for a pre-1970 time; the fraction
                    // is dropped.
                    var dot = value.IndexOf('.', StringComparison.Ordinal);
                    if (long.TryParse(dot < 0 ? value : value[..dot], out var m)) mtime = m;
                    break;
            }
        }
    }

    // The data of a metadata entry is the name/path it carries; bounded so a corrupt size cannot
    // ask for a gigabyte array.
    private static string ReadText(Stream tar, long size, long padded, byte[] skipBuffer)
    {
        // The 1 MiB cap also keeps the cast to int below in range.
        if (size > 1024 * 1024) throw new InvalidDataException($"a metadata entry claims {size:N0} bytes");
        var buffer = new byte[size];
        if (ReadFully(tar, buffer, (int)size) < size)
            throw new EndOfStreamException("archive ended inside a metadata entry");
        // Index -1 appears in the error message for a short metadata entry.
        Skip(tar, padded - size, skipBuffer, -1);
        var end = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
    }

    // Seeks when the stream allows it; otherwise reads and discards, tolerating short reads.
    private static void Skip(Stream tar, long bytes, byte[] buffer, long index)
    {
        if (tar.CanSeek)
        {
            // Checked first because setting Position past Length raises no error and truncation
            // would go unnoticed.
            if (tar.Position + bytes > tar.Length)
                throw new EndOfStreamException($"archive ended inside the data of entry {index}");
            tar.Position += bytes;
            return;
        }
        while (bytes > 0)
        {
            var n = tar.Read(buffer, 0, (int)Math.Min(buffer.Length, bytes));
            // A stream read returning 0 means the stream has ended, so a short archive throws
            // instead of looping.
            if (n <= 0) throw new EndOfStreamException($"archive ended inside the data of entry {index}");
            bytes -= n;
        }
    }

    private static int ReadFully(Stream stream, byte[] buffer, int count)
    {
        var total = 0;
        while (total < count)
        {
            var n = stream.Read(buffer, total, count - total);
            // A short read means end of stream; the caller compares the total with what it asked
            // for.
            if (n <= 0) break;
            total += n;
        }
        return total;
    }
}
