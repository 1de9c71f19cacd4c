/*
 * Mirrors the transfer engine's items into an ObservableCollection for binding and keeps the
 * summary line and the header count current. Every engine event handler and item State change goes
 * through OnUiThread. That runs the work at once when there is no application or the caller is
 * already on the dispatcher thread, and otherwise posts it with BeginInvoke. The view model
 * subscribes to PropertyChanged on each item it adds and unsubscribes before clearing. The
 * commands ignore null items and otherwise forward to the engine.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CalvaNix.Transport.Transfers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalvaNix.App.ViewModels;

/// <summary>
/// Feeds the expandable transfer queue: rows as the engine assigns them, plus the header
/// summary. Finished rows stay until cleared.
/// </summary>
public sealed partial class TransferQueueViewModel : ObservableObject
{
    private readonly TransferEngine _engine;

    [ObservableProperty]
    private string _summary = "No transfers";

    [ObservableProperty]
    private string _header = "Transfer queue";

    public TransferQueueViewModel(TransferEngine engine)
    {
        _engine = engine;

        // Items starts empty, and the constructor does not copy items already in the engine. Only
        // items added later appear until ItemsCleared rebuilds the list from _engine.Items.
        _engine.ItemAdded += (_, item) => OnUiThread(() =>
        {
            Items.Add(item);
            item.PropertyChanged += OnItemPropertyChanged;
            UpdateSummary();
        });
        _engine.ItemFinished += (_, _) => OnUiThread(UpdateSummary);
        // Instead of removing rows one by one, the list is rebuilt from the engine's current
        // items. Handlers are detached from the old rows first, so a row that survives the clear
        // does not end up with two subscriptions.
        _engine.ItemsCleared += (_, _) => OnUiThread(() =>
        {
            foreach (var item in Items) item.PropertyChanged -= OnItemPropertyChanged;
            Items.Clear();
            foreach (var item in _engine.Items)
            {
                Items.Add(item);
                item.PropertyChanged += OnItemPropertyChanged;
            }

            UpdateSummary();
        });
    }

    /// <summary>Transfer rows, newest last.</summary>
    public ObservableCollection<TransferItem> Items { get; } = new();

    /// <summary>Whether there is anything to clear, so the button can disable.</summary>
    public bool HasItems => Items.Count > 0;

    [RelayCommand]
    private void Cancel(TransferItem? item)
    {
        if (item is not null) _engine.Cancel(item);
    }

    [RelayCommand]
    private void CancelAll() => _engine.CancelAll();

    [RelayCommand]
    private void Retry(TransferItem? item)
    {
        if (item is not null) _engine.Retry(item);
    }

    [RelayCommand]
    private void ClearFinished() => _engine.ClearFinished();

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State changes matter here, since the summary counts rows by state.
        if (e.PropertyName == nameof(TransferItem.State))
        {
            OnUiThread(UpdateSummary);
        }
    }

    private void UpdateSummary()
    {
        // Example: with 2 running, 1 queued and 3 done, the summary reads "2 running · 1 queued ·
        // 3 done" and the header "Transfer queue (3)". Rows in any other state are not counted, so
        // a non-empty list with none of these four states shows "Idle".
        var running = Items.Count(i => i.State == TransferState.Running);
        var waiting = Items.Count(i => i.State == TransferState.Queued);
        var failed = Items.Count(i => i.State == TransferState.Failed);
        var done = Items.Count(i => i.State == TransferState.Done);

        var parts = new List<string>();
        if (running > 0) parts.Add($"{running} running");
        if (waiting > 0) parts.Add($"{waiting} queued");
        if (done > 0) parts.Add($"{done} done");
        if (failed > 0) parts.Add($"{failed} failed");
        Summary = parts.Count == 0 ? (Items.Count == 0 ? "No transfers" : "Idle") : string.Join(" · ", parts);

        var active = running + waiting;
        Header = active > 0 ? $"Transfer queue ({active})" : "Transfer queue";
        // HasItems is computed and has no setter, so it is raised by hand here. Each add and each
        // clear ends in UpdateSummary.
        OnPropertyChanged(nameof(HasItems));
    }

    private static void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
