using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalvaNix.App.Help;

/// <summary>
/// The app's built-in explanations, in one place the user can scroll.
/// </summary>
public partial class HelpWindow : Window
{
    private readonly string? _key;

    /// <param name="key">A topic key to open scrolled to and highlighted, or none.</param>
    public HelpWindow(string? key = null)
    {
        _key = key;
        InitializeComponent();
        // An empty filter matches every topic, so the window opens with every non-empty section.
        Sections.ItemsSource = Build(string.Empty);
        // The topic borders exist only after the item templates are applied. Queuing ScrollToKey
        // at Loaded priority after the Loaded event lets that happen first; calling it directly
        // here would find no border.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded, new Action(ScrollToKey));
    }

    /// <summary>Opens the window over <paramref name="owner"/> and returns when closed.</summary>
    public static void Open(string? key, Window owner)
    {
        // ShowDialog blocks until the window closes; Owner keeps it centred over and above the
        // caller.
        new HelpWindow(key) { Owner = owner }.ShowDialog();
    }

    /// <summary>The explanations shown for <paramref name="filter"/>; empty for all, grouped in section order.</summary>
    public static IReadOnlyList<HelpSectionView> Build(string filter)
    {
        // A filter of only whitespace trims to empty and shows everything.
        var needle = filter.Trim();
        var sections = new List<HelpSectionView>();
        foreach (var section in SettingsHelp.Sections)
        {
            var topics = SettingsHelp.In(section)
                .Where(topic => needle.Length == 0 || Matches(topic, needle))
                .ToList();
            // Sections with no matching topic are left out rather than shown as a bare heading.
            if (topics.Count > 0)
                sections.Add(new HelpSectionView(SettingsHelp.TitleOf(section), topics));
        }
        return sections;
    }

    private static bool Matches(HelpTopic topic, string needle)
        => Has(topic.Title, needle) || Has(topic.Plain, needle) || Has(topic.Why, needle)
           || Has(topic.Recommended, needle) || Has(topic.Advanced, needle);

    /// <summary>
    /// The optional texts may be null, and null never matches. Matching ignores case by the current
    /// culture.
    /// </summary>
    private static bool Has(string? text, string needle)
        => text != null && text.Contains(needle, StringComparison.CurrentCultureIgnoreCase);

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        var sections = Build(Filter.Text);
        Sections.ItemsSource = sections;
        // "Nothing matches." shows only when every section was filtered out.
        NothingFound.Visibility = sections.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ScrollToKey()
    {
        // With no key there is nothing to highlight. A key with no border, such as an unknown one,
        // is ignored silently.
        if (_key == null) return;
        var border = FindTopicBorder(Sections, _key);
        if (border == null) return;
        // If the resource is missing, the fallback is transparent, so the highlight may not show.
        // A later filter change rebuilds the borders without the highlight.
        border.Background = (Brush?)TryFindResource("Brush.BannerInfoBackground") ?? Brushes.Transparent;
        border.BringIntoView();
    }

    private static Border? FindTopicBorder(DependencyObject root, string key)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Each border's Tag is bound to its topic Key. The search is depth-first and returns
            // the first match; keys are unique, so there is at most one.
            if (child is Border { Tag: string tag } border && tag == key)
                return border;
            var found = FindTopicBorder(child, key);
            if (found != null) return found;
        }
        return null;
    }
}

/// <summary>One contiguous section of help, in its grouping for the window.</summary>
public sealed record HelpSectionView(string Title, IReadOnlyList<HelpTopic> Topics);
