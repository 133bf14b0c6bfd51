/*
 * Bundles the fourteen brushes used to render markdown into one record, taken either from the live
 * theme palette via Screen or from the fixed Print set. Screen reads the palette when called, so
 * it must be called again after a theme change to pick up new colors; Print is built once and
 * shared.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Peldevio.Ui;

namespace ViseNotes.App.Views;

/// <summary>The flavor colors used when rendering markdown — screen theme or high-contrast print.</summary>
public sealed record MdColors(
    IBrush Text, IBrush Dim, IBrush Mute, IBrush Accent, IBrush Accent2, IBrush Accent3, IBrush Line, IBrush CodeBg,
    IBrush QuoteBg, IBrush HighlightBg, IBrush Success, IBrush Warning, IBrush Danger, IBrush TableHead)
{
    /// <summary>
    /// Creates new brush instances on every call, so separate results never share brush objects.
    /// </summary>
    public static MdColors Screen()
    {
        // Reads the palette once so that every brush comes from the same theme.
        var p = Palette.Current;
        // Arguments follow the record's positional order. QuoteBg is Accent2 at alpha 28 of 255,
        // and HighlightBg is a fixed color at alpha 85 that ignores the palette.
        return new MdColors(
            new SolidColorBrush(p.Text), new SolidColorBrush(p.TextDim), new SolidColorBrush(p.TextMute),
            new SolidColorBrush(p.Accent), new SolidColorBrush(p.Accent2), new SolidColorBrush(p.Accent3),
            new SolidColorBrush(p.Line), new SolidColorBrush(p.Bg0), new SolidColorBrush(Palette.WithAlpha(p.Accent2, 28)),
            new SolidColorBrush(Color.FromArgb(85, 255, 216, 61)), new SolidColorBrush(p.Success), new SolidColorBrush(p.Warning),
            new SolidColorBrush(p.Danger), new SolidColorBrush(p.Bg2));
    }

    /// <summary>
    /// Created once at type initialization and shared by every caller. CodeBg and TableHead get the
    /// same color value.
    /// </summary>
    public static MdColors Print { get; } = new(
        new SolidColorBrush(Color.Parse("#1B2333")), new SolidColorBrush(Color.Parse("#4A5670")),
        new SolidColorBrush(Color.Parse("#7A859A")), new SolidColorBrush(Color.Parse("#0B7A8C")),
        new SolidColorBrush(Color.Parse("#6A3FE0")), new SolidColorBrush(Color.Parse("#C2188F")),
        new SolidColorBrush(Color.Parse("#CFD7E3")), new SolidColorBrush(Color.Parse("#EEF2F7")),
        new SolidColorBrush(Color.Parse("#F3F0FF")), new SolidColorBrush(Color.Parse("#FFF3A6")),
        new SolidColorBrush(Color.Parse("#14833F")), new SolidColorBrush(Color.Parse("#B7791F")),
        new SolidColorBrush(Color.Parse("#C53030")), new SolidColorBrush(Color.Parse("#EEF2F7")));
}
