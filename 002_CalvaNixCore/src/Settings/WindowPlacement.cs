namespace CalvaNix.Core.Settings;

/// <summary>
/// The app window's geometry as it was when CalvaNix last closed.
/// </summary>
/// <param name="Left">Restore-bounds left.</param>
/// <param name="Top">Restore-bounds top.</param>
/// <param name="Width">Restore-bounds width.</param>
/// <param name="Height">Restore-bounds height.</param>
/// <param name="Maximized">The window was maximized at close.</param>
public sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);
