using System.Drawing;
using System.Windows.Forms;

namespace CalvaNix.App.Services.Tray;

/// <summary>
/// Paints the tray context menu to match the app's dark palette. WinForms otherwise draws it in system colours, which on a
/// machine running Windows' light theme gives the app its only light surface.
///
/// The palette mirrors App.xaml's Theme.* resources rather than referencing them: this is a WinForms ProfessionalColorTable, it
/// cannot read WPF resources.
/// </summary>
public sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    public static readonly Color Background = Color.FromArgb(38, 40, 44);        // Theme.Surface
    public static readonly Color Border = Color.FromArgb(58, 61, 66);            // Theme.Border
    public static readonly Color Text = Color.FromArgb(230, 232, 235);           // Theme.TextPrimary
    public static readonly Color TextDisabled = Color.FromArgb(107, 112, 121);   // Theme.TextDisabled
    public static readonly Color Selection = Color.FromArgb(58, 74, 92);         // the button hover colour (Theme.ButtonHover)

    /// <summary>
    /// Turns off the professional renderer's rounded corners so the menu matches the plain
    /// rectangle drawn in OnRenderToolStripBorder.
    /// </summary>
    public DarkMenuRenderer() : base(new DarkColorTable()) => RoundedEdges = false;

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // The colour is set on the event args before the base call because the base draws with
        // e.TextColor.
        e.TextColor = e.Item.Enabled ? Text : TextDisabled;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // Item can be null here. Only an explicitly disabled item gets the dimmed arrow.
        e.ArrowColor = e.Item?.Enabled == false ? TextDisabled : Text;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Border);
        var r = e.AffectedBounds;
        // Base is not called, so this one-pixel rectangle is the whole border. The -1 keeps the
        // right and bottom edges inside the bounds: a 200-pixel-wide strip is drawn from x 0 to
        // 199.
        e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
    }

    private sealed class DarkColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Background;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Selection;
        public override Color MenuItemSelected => Selection;
        public override Color MenuItemSelectedGradientBegin => Selection;
        public override Color MenuItemSelectedGradientEnd => Selection;
        public override Color MenuItemPressedGradientBegin => Selection;
        public override Color MenuItemPressedGradientEnd => Selection;
        public override Color ImageMarginGradientBegin => Background;
        public override Color ImageMarginGradientMiddle => Background;
        public override Color ImageMarginGradientEnd => Background;
        public override Color SeparatorDark => Border;
        /// <summary>
        /// Setting the light half to the background leaves each separator as a single
        /// Border-coloured line.
        /// </summary>
        public override Color SeparatorLight => Background;
    }
}
