/*
 * Static factories that build common Avalonia controls in code. They cover icons, icon-plus-label
 * content, tool and toggle buttons, text buttons, separators, text blocks, list rows and a
 * horizontal scroller. Button factories tag their result with a style class ("tool", "primary",
 * "ghost", "row"), so how it looks depends on the styles for those classes. They also wire Click
 * to a parameterless Action passed in by the caller. IconLabel is shared by Tool and Toggle, so a
 * missing label in either gives a bare icon.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Peldevio.Ui;

/// <summary>Kleine Baukasten-Helfer, damit die Ansichten lesbar bleiben.</summary>
public static class UiKit
{
    public static MaterialIcon Icon(MaterialIconKind kind, double size = 18)
        => new() { Kind = kind, Width = size, Height = size };

    /// <summary>Icon + Beschriftung. Senkrecht fuer die schmalen seitlichen Leisten.</summary>
    public static Control IconLabel(MaterialIconKind kind, string label, double size = 18, bool vertical = false)
    {
        // A null or empty label returns just the icon, with no StackPanel around it.
        if (string.IsNullOrEmpty(label)) return Icon(kind, size);
        // Vertical layout is for narrow side bars: tighter spacing (2 against 7) and, below, a
        // smaller 11pt label that is centred under the icon.
        var p = new StackPanel { Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal, Spacing = vertical ? 2 : 7, HorizontalAlignment = HorizontalAlignment.Center };
        p.Children.Add(Icon(kind, size));
        var t = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = vertical ? 11 : 13 };
        if (vertical) t.HorizontalAlignment = HorizontalAlignment.Center;
        p.Children.Add(t);
        return p;
    }

    public static Button Tool(MaterialIconKind kind, string tip, Action onClick, string? label = null, bool vertical = false)
    {
        // The null-forgiving label is safe to pass because IconLabel checks IsNullOrEmpty.
        // Vertical tools get a 20px icon, horizontal ones 18px.
        var b = new Button { Content = IconLabel(kind, label!, vertical ? 20 : 18, vertical) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        // The tooltip text doubles as the accessibility name, so screen readers announce the same
        // wording.
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static ToggleButton Toggle(MaterialIconKind kind, string tip, Action onClick, string? label = null)
    {
        // Toggles always use the horizontal layout with the default 18px icon.
        var b = new ToggleButton { Content = IconLabel(kind, label!) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Textschaltflaeche (z.B. B/I/U in der Formatleiste).</summary>
    public static Button TextTool(string text, string tip, Action onClick, double fontSize = 13, FontWeight? weight = null)
    {
        var b = new Button { Content = new TextBlock { Text = text, FontSize = fontSize, FontWeight = weight ?? FontWeight.Normal } };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Control VSep()
    {
        var b = new Border { Width = 1, Height = 24, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
        // The background is bound to the "Line" resource rather than read once, so the separator
        // follows later changes to that resource.
        b.Bind(Border.BackgroundProperty, b.GetResourceObservable("Line"));
        return b;
    }

    public static TextBlock Text(string text, string? cls = null, double? size = null, TextWrapping wrap = TextWrapping.NoWrap)
    {
        var t = new TextBlock { Text = text, TextWrapping = wrap, VerticalAlignment = VerticalAlignment.Center };
        // cls is a space-separated list of classes. For example, "mute  title" adds two classes,
        // and the extra space makes no empty entry.
        if (cls != null) foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) t.Classes.Add(c);
        // Without a size, the font size comes from the style classes or inherited defaults.
        if (size.HasValue) t.FontSize = size.Value;
        return t;
    }

    public static Button Primary(string text, Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("primary");
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button Ghost(string text, Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("ghost");
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Listenzeile: Icon + Titel + Untertitel, ganze Zeile klickbar.</summary>
    public static Button Row(MaterialIconKind kind, string title, string subtitle, Action onClick)
    {
        // The Auto column fits the icon, and the star column gives the text all remaining width so
        // trimming can take effect.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var icon = Icon(kind, 20);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(icon);
        var sp = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = title, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
        // Without a subtitle only the title is stacked, and it is centred vertically on its own.
        if (!string.IsNullOrEmpty(subtitle))
        {
            var sub = new TextBlock { Text = subtitle, FontSize = 11.5 };
            sub.Classes.Add("mute");
            // The subtitle is trimmed at path segments rather than cut at the end.
            sub.TextTrimming = TextTrimming.PathSegmentEllipsis;
            sp.Children.Add(sub);
        }
        Grid.SetColumn(sp, 1);
        g.Children.Add(sp);
        var b = new Button { Content = g };
        b.Classes.Add("row");
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>ScrollViewer, der vertikales Rad in horizontales Scrollen umsetzt (Ribbon).</summary>
    public static ScrollViewer HScroll(Control content)
    {
        var sv = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        sv.PointerWheelChanged += (_, e) =>
        {
            // If the wheel already reports horizontal movement, the default handling is left to
            // scroll.
            if (e.Delta.X != 0) return; // horizontales Rad lief schon
            // Each wheel notch moves 60px. For example, Delta.Y = 1 (wheel up) turns X = 100 into
            // 40, and X = 30 is clamped to 0. The vertical offset is always held at 0.
            sv.Offset = new Vector(Math.Max(0, sv.Offset.X - e.Delta.Y * 60), 0);
            // Marking the event handled stops it from reaching parent scrollers.
            e.Handled = true;
        };
        return sv;
    }
}
