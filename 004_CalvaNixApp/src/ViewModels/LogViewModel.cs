using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.ViewModels;

/// <summary>One line of the log, as the Log tab shows it.</summary>
public sealed record LogEntryViewModel(
    DateTimeOffset Time,
    LogLevel Level,
    string Category,
    string Message
)
{
    public string TimeText => Infrastructure.Formatting.Clock(Time);

    public string LevelText =>
        Level switch
        {
            LogLevel.Warning => "WARN",
            LogLevel.Error => "ERROR",
            LogLevel.Critical => "FATAL",
            _ => "info",
        };

    public bool IsProblem => Level >= LogLevel.Warning;
}

/// <summary>
/// The log tab: the logger writes here, the view binds it.
/// </summary>
/// <remarks>
/// Log lines arrive on whatever thread logged, not the UI thread, so every append hops back.
/// The buffer is capped because file transfers log in bulk and an unbounded one is a slow
/// memory leak over a weeks-long session.
/// </remarks>
public sealed partial class LogViewModel : ObservableObject
{
    private const int MaxEntries = 2000;

    public ObservableCollection<LogEntryViewModel> Entries { get; } = new();

    public void Append(LogLevel level, string category, string message)
    {
        LogEntryViewModel entry = new(DateTimeOffset.Now, level, category, message);

        System.Windows.Threading.Dispatcher? dispatcher =
            System.Windows.Application.Current?.Dispatcher;

        // No application (tests, shutdown) or already on the UI thread: append directly, since the
        // collection raises change events bound views must see on their own thread.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Add(entry);
            return;
        }

        // Background priority keeps bulk logging from starving input and rendering; lines still
        // arrive in posting order.
        dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => Add(entry));
    }

    [RelayCommand]
    private void Clear() => Entries.Clear();

    private void Add(LogEntryViewModel entry)
    {
        Entries.Add(entry);

        // A loop rather than one removal keeps the cap at 2000 even if it was somehow exceeded;
        // oldest lines go first.
        while (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(0);
        }
    }
}
