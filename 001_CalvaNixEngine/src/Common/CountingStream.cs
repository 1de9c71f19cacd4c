namespace CalvaNix.Engine.Common;

/// <summary>
/// A write-only pass-through that counts what reaches the inner stream and reports the running
/// total, so a remote command's output can be measured while it streams into a file or a pipe.
/// The inner stream stays open when this one is disposed: its owner closes it.
/// </summary>
public sealed class CountingStream(Stream inner, IProgress<long>? progress) : Stream
{
    private long _written;

    /// <summary>Bytes handed to the inner stream so far; read from other threads.</summary>
    public long BytesWritten => Interlocked.Read(ref _written);

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => inner.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => BytesWritten; set => throw new NotSupportedException(); }

    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        inner.Write(buffer);
        Count(buffer.Length);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        Count(buffer.Length);
    }

    // Counted after the write returns, so a failed write adds nothing.
    private void Count(int bytes) => progress?.Report(Interlocked.Add(ref _written, bytes));
}
