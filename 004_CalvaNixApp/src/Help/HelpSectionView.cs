using System.Collections.Generic;

namespace CalvaNix.App.Help;

/// <summary>One section group: a title and its topic tiles, in the order the caller supplies.</summary>
public sealed record HelpSectionView(string Title, IReadOnlyList<HelpTopic> Topics);
