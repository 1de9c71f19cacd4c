using System.IO.Pipes;

namespace CalvaNix.Engine.Common;

/// <summary>
/// A write-only stream whose bytes arrive, through an anonymous pipe, at a consumer that runs on
/// another thread. The producer writes and is blocked as long as the pipe's buffer is full, so the
/// bytes are never buffered whole. The consumer runs as a task of its own and is the pipe's single
/// reader. Whatever the consumer leaves unread after it returns is drained, so the producer does
/// not block writing into a pipe nobody reads.
/// </summary>
public sealed class PipedWriteStream<TResult> : Stream
{
    /// <summary>
    /// Requested pipe buffer size. Writes return without waiting for the consumer until about this
    /// much is queued unread.
    /// </summary>
    private const int PipeBuffer = 4 * 1024 * 1024;

    private readonly AnonymousPipeServerStream _server;
    private readonly Task<TResult> _consumer;
    private long _written;
    private bool _disposed;

    public PipedWriteStream(Func<Stream, TResult> consume)
    {
        ArgumentNullException.ThrowIfNull(consume);

        // HandleInheritability.None keeps the pipe inside this process. The client end is opened
        // from the same handle below.
        _server = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.None, PipeBuffer);
        var client = new AnonymousPipeClientStream(PipeDirection.In, _server.ClientSafePipeHandle);
        _consumer = System.Threading.Tasks.Task.Run(
            () =>
            {
                using (client)
                {
                    var result = consume(client);

                    // ReSharper disable once EmptyGeneralCatchClause
                    // The consumer returned; any bytes still queued are discarded so the writer
                    // can finish.
                    try
                    {
                        // Reads until the pipe ends, so the task completes only after
                        // CompleteAsync or Dispose closes the server end.
                        client.CopyTo(Null);
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    return result;
                }
            }
        );
    }

    /// <summary>
    /// Throws until the consumer task has completed, which first requires the writer side to be
    /// closed.
    /// </summary>
    public TResult Result => !_consumer.IsCompletedSuccessfully
        ? throw new InvalidOperationException("The consumer has not finished.")
        : _consumer.Result;

    public bool ConsumerFaulted => _consumer.IsFaulted;

    /// <summary>
    /// GetBaseException unwraps the task's AggregateException to the exception the consumer threw.
    /// </summary>
    public Exception? ConsumerError => _consumer.Exception?.GetBaseException();

    public long BytesWritten => Interlocked.Read(ref _written);

    public override bool CanRead => false;

    public override bool CanSeek => false;

    public override bool CanWrite => !_disposed;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => BytesWritten; set => throw new NotSupportedException(); }

    public override void Flush() => _server.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken) => _server.FlushAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count)
    {
        Guard();

        _server.Write(buffer, offset, count);
        // Counted only after the write returns, so a failed write adds nothing. Interlocked
        // because BytesWritten may be read on another thread.
        Interlocked.Add(ref _written, count);
    }

    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        Guard();

        await _server.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
        Interlocked.Add(ref _written, count);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        Guard();

        await _server.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        Interlocked.Add(ref _written, buffer.Length);
    }

    private void Guard()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The consumer's failure is the cause; the broken pipe it provokes in the producer is a symptom.
        if (_consumer.IsFaulted)
        {
            throw new IOException("the consumer failed: " + ConsumerError?.Message, ConsumerError);
        }
    }

    /// <summary>
    /// Signals that nothing further will be written and yields the consumer's result. Dispose
    /// alone is not enough to ask for it.
    /// </summary>
    public async Task<TResult> CompleteAsync()
    {
        // Closing the server end gives the consumer end-of-stream. Repeated calls skip this and
        // only await the consumer.
        if (!_disposed)
        {
            _disposed = true;
            await _server.DisposeAsync().ConfigureAwait(false);
        }

        return await _consumer.ConfigureAwait(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            _disposed = true;
            // Closed before waiting, or the consumer's reads and drain would never see
            // end-of-stream and the wait would never return.
            _server.Dispose();

            // ReSharper disable once EmptyGeneralCatchClause
            try
            {
                _consumer.GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }

        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await CompleteAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
