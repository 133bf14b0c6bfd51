/*
 * Holds a UI color set as a map from key to ARGB value. Neon and Dark are built in, and other sets
 * can be passed to the constructor. Apply sets Current, writes one SolidColorBrush per entry of
 * Keys into the application resources, and raises Changed. Views that bind to these resources
 * through resource observables then pick up the new colors, while Brush returns a one-off brush
 * from Current.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace Peldevio.Ui;

/// <summary>
/// Ein Farbsatz der Oberfläche. Jede Farbe steht unter ihrem Schlüssel als ARGB, so dass ein
/// Firmen-Design den Satz umfärben kann; <see cref="Apply"/> legt sie als Pinsel in die
/// Ressourcen der Anwendung, an die sich die Ansichten binden.
/// </summary>
public sealed class Palette
{
    /// <summary>
    /// Apply writes exactly these keys. A palette whose map lacks one of them throws
    /// KeyNotFoundException from the dictionary lookup during Apply.
    /// </summary>
    public static readonly string[] Keys =
    {
        "Bg0", "Bg1", "Bg2", "Bg3", "Text", "TextDim", "TextMute", "Accent", "Accent2", "Accent3",
        "AccentSoft", "AccentFaint", "Line", "LineBright", "Success", "Warning", "Danger", "DangerSoft", "Rise",
    };

    public Palette(IReadOnlyDictionary<string, uint> colors) => Colors = colors;

    /// <summary>Schlüssel → ARGB.</summary>
    public IReadOnlyDictionary<string, uint> Colors { get; }

    /// <summary>
    /// Reads the value as 0xAARRGGBB, so the highest byte is the alpha.
    /// </summary>
    public Color this[string key] => Color.FromUInt32(Colors[key]);

    public Color Bg0 => this["Bg0"];
    public Color Bg1 => this["Bg1"];
    public Color Bg2 => this["Bg2"];
    public Color Text => this["Text"];
    public Color TextDim => this["TextDim"];
    public Color TextMute => this["TextMute"];
    public Color Accent => this["Accent"];
    public Color Accent2 => this["Accent2"];
    public Color Accent3 => this["Accent3"];
    public Color Line => this["Line"];
    public Color Success => this["Success"];
    public Color Warning => this["Warning"];
    public Color Danger => this["Danger"];

    /// <summary>Futuristisch dunkel: Cyan, Violett und Pink als Akzente.</summary>
    public static Palette Neon { get; } = new(new Dictionary<string, uint>
    {
        ["Bg0"] = 0xFF0A0E1A, ["Bg1"] = 0xFF0F1526, ["Bg2"] = 0xFF161E33, ["Bg3"] = 0xFF1F2942,
        ["Text"] = 0xFFE6EDF7, ["TextDim"] = 0xFFA9B4C8, ["TextMute"] = 0xFF6C7890,
        ["Accent"] = 0xFF00E5FF, ["Accent2"] = 0xFF7C4DFF, ["Accent3"] = 0xFFFF2BD6,
        ["AccentSoft"] = 0x4000E5FF, ["AccentFaint"] = 0x1A00E5FF,
        ["Line"] = 0xFF222C44, ["LineBright"] = 0xFF34405E,
        ["Success"] = 0xFF2BFFA3, ["Warning"] = 0xFFFFC24D, ["Danger"] = 0xFFFF4D6D, ["DangerSoft"] = 0x33FF4D6D,
        ["Rise"] = 0x14FFFFFF,
    });

    /// <summary>Schlicht dunkel, mit gedämpftem Blau als Akzent.</summary>
    public static Palette Dark { get; } = new(new Dictionary<string, uint>
    {
        ["Bg0"] = 0xFF1E1E1E, ["Bg1"] = 0xFF252526, ["Bg2"] = 0xFF2D2D30, ["Bg3"] = 0xFF3A3A3D,
        ["Text"] = 0xFFE4E4E4, ["TextDim"] = 0xFFB0B0B0, ["TextMute"] = 0xFF808080,
        ["Accent"] = 0xFF4C9DFF, ["Accent2"] = 0xFFA08CFF, ["Accent3"] = 0xFFE07BB5,
        ["AccentSoft"] = 0x404C9DFF, ["AccentFaint"] = 0x1A4C9DFF,
        ["Line"] = 0xFF3C3C3C, ["LineBright"] = 0xFF555555,
        ["Success"] = 0xFF4EC98B, ["Warning"] = 0xFFE0B050, ["Danger"] = 0xFFF06070, ["DangerSoft"] = 0x33F06070,
        ["Rise"] = 0x12FFFFFF,
    });

    /// <summary>
    /// Neon applies until the first call to Apply.
    /// </summary>
    public static Palette Current { get; private set; } = Neon;

    /// <summary>Nach jedem <see cref="Apply"/>.</summary>
    public static event EventHandler? Changed;

    public static void Apply(Application app, Palette palette)
    {
        Current = palette;
        // Each call puts a new brush under every key, so resource bindings see the replacement and
        // update.
        foreach (var key in Keys) app.Resources[key] = new SolidColorBrush(palette[key]);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Returns a new, unbound brush; it keeps its color after a later Apply.
    /// </summary>
    public static IBrush Brush(string key) => new SolidColorBrush(Current[key]);

    /// <summary>
    /// Keeps R, G and B and replaces only the alpha, so passing 0 makes the color fully
    /// transparent.
    /// </summary>
    public static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);
}
