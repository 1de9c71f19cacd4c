/*
 * Tracks the state, byte progress and speed of a single queued transfer for display. The transfer
 * thread calls Report with the running byte total; it keeps a three-second window of timestamped
 * samples under _gate to compute speed, and it sends progress notifications no more than once
 * every 150 ms. SetState changes the state under the same lock, resets or zeroes the speed as
 * needed, and then notifies every derived property. Reset replaces the cancellation source, zeroes
 * the counters and goes back through SetState to Queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CalvaNix.Core;
using CalvaNix.Core.Model;

namespace CalvaNix.Transport.Transfers;

/// <summary>
/// One queued file or directory transfer.
/// </summary>
public sealed class TransferItem : NotifyingObject
{
    private readonly object _gate = new();
    /// <summary>
    /// The oldest sample is at the head, and Report keeps at least one sample in the queue.
    /// </summary>
    private readonly Queue<(long Ticks, long Bytes)> _samples = new();
    private long _transferred;
    private double _bytesPerSecond;
    private long _lastNotifyTicks;
    private TransferState _state = TransferState.Queued;
    private string? _error;

    /// <summary>Minimum time between two progress notifications.</summary>
    private static readonly TimeSpan NotifyInterval = TimeSpan.FromMilliseconds(150);

    /// <summary>Width of the sliding window the transfer speed is measured over.</summary>
    private static readonly TimeSpan SpeedWindow = TimeSpan.FromSeconds(3);

    internal TransferItem(
        TransferBatch batch,
        TransferItemKind kind,
        string sourcePath,
        string targetPath,
        long size)
    {
        Batch = batch;
        Kind = kind;
        SourcePath = sourcePath;
        TargetPath = targetPath;
        Size = size;
        // Directory names end in the separator of the target side: '/' for uploads and '\' for
        // downloads. Files get no suffix.
        var separator = kind == TransferItemKind.Directory
            ? (batch.Direction == TransferDirection.Upload ? '/' : '\\')
            : (char?)null;
        // For example, uploading the directory "/srv/docs/" trims it to "/srv/docs", takes "docs"
        // and gives "docs/". The file "C:\in\a.txt" gives "a.txt".
        Name = kind == TransferItemKind.Directory
            ? targetPath.TrimEnd('/', '\\').Split('/', '\\')[^1] + separator
            : targetPath.Split('/', '\\')[^1];
    }

    public Guid Id { get; } = Guid.NewGuid();
    public TransferBatch Batch { get; }
    public TransferDirection Direction => Batch.Direction;
    public ConnectionProfile Profile => Batch.Profile;
    public TransferItemKind Kind { get; }
    public string SourcePath { get; }
    public string TargetPath { get; }
    public string Name { get; }
    public long Size { get; }
    internal CancellationTokenSource Cancellation { get; private set; } = new();

    /// <summary>How many times this item has been attempted.</summary>
    public int Attempts { get; internal set; }

    public DateTimeOffset? StartedAt { get; private set; }

    /// <summary>
    /// Report writes this on the transfer thread while other threads read it.
    /// </summary>
    public long Transferred => Volatile.Read(ref _transferred);
    /// <summary>
    /// Clamped to 1. A zero-size item shows 1 only once it is Done. For example, 250 of 1000 bytes
    /// gives 0.25.
    /// </summary>
    public double Progress => Size > 0 ? Math.Min(1.0, (double)Transferred / Size) : State == TransferState.Done ? 1.0 : 0.0;
    public double BytesPerSecond => _bytesPerSecond;
    public TransferState State => _state;
    public string? Error => _error;

    public string StatusText => Error is null ? State.ToString() : State + ": " + Error;
    public bool IsFinished => State is TransferState.Done or TransferState.Failed or TransferState.Cancelled or TransferState.Interrupted or TransferState.Skipped;
    public bool IsActive => State is TransferState.Queued or TransferState.Running;
    public bool CanRetry => State is TransferState.Failed or TransferState.Cancelled;

    /// <summary>Progress- and speed-reporting hot path: called by the transfer thread per block.</summary>
    internal void Report(long bytes)
    {
        // bytes is the cumulative total, not a block size, because speed subtracts the oldest
        // sample's total.
        Volatile.Write(ref _transferred, bytes);
        var now = Stopwatch.GetTimestamp();

        // Speed over a sliding window rather than the last two samples, so the readout stays steady.
        lock (_gate)
        {
            _samples.Enqueue((now, bytes));
            // Stops at one sample so that Peek below never runs on an empty queue.
            while (_samples.Count > 1 && Stopwatch.GetElapsedTime(_samples.Peek().Ticks, now) > SpeedWindow)
                _samples.Dequeue();
            var (oldTicks, oldBytes) = _samples.Peek();
            var seconds = Stopwatch.GetElapsedTime(oldTicks, now).TotalSeconds;
            // For example, oldest (t, 1,000,000) and now (t+2s, 7,000,000) gives 3,000,000 B/s.
            // Spans of 0.2 s or less, including the first sample, keep the previous value.
            _bytesPerSecond = seconds > .2 ? (bytes - oldBytes) / seconds : _bytesPerSecond;
            if (Stopwatch.GetElapsedTime(_lastNotifyTicks, now) < NotifyInterval)
                return; // notifying the UI on every block is enough to starve the transfer
            _lastNotifyTicks = now;
        }

        // Runs outside the lock so that change handlers never execute while holding _gate.
        NotifyProgress();
    }

    internal void SetState(TransferState state, string? error = null)
    {
        lock (_gate)
        {
            _state = state;
            _error = error;
            if (state == TransferState.Running)
            {
                // Each start clears the samples, so a new attempt's speed is not mixed with the
                // last attempt's.
                StartedAt = DateTimeOffset.UtcNow;
                _samples.Clear();
                _bytesPerSecond = 0;
            }
            else if (state == TransferState.Done)
            {
                // Forces the progress to 100% even if the last Report was short.
                _transferred = Size;
                _bytesPerSecond = 0;
            }
            else if (state != TransferState.Queued)
            {
                // Any other finished or stopped state shows no speed. Queued leaves it as it is.
                _bytesPerSecond = 0;
            }
        }
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsFinished));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(StartedAt));
        NotifyProgress();
    }

    /// <summary>Put back to waiting so an aborted transfer can be run again from scratch.</summary>
    internal void Reset()
    {
        lock (_gate)
        {
            // Tokens taken before Reset belong to the disposed source, so a new run must read
            // Cancellation again.
            Cancellation.Dispose();
            Cancellation = new CancellationTokenSource();
            _transferred = 0;
            Attempts = 0;
        }
        // Passes no error, so this also clears the previous Error text.
        SetState(TransferState.Queued);
    }

    private void NotifyProgress()
    {
        OnPropertyChanged(nameof(Transferred));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(BytesPerSecond));
    }
}
