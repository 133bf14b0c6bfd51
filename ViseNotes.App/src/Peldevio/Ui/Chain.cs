using Avalonia;
using Avalonia.Layout;
using Avalonia.LogicalTree;

namespace Peldevio.Ui;

/// <summary>Verkettbare Helfer: jeder gibt das Steuerelement zurück, an dem er aufgerufen wurde.</summary>
public static class Chain
{
    /// <summary>Fügt eine oder mehrere (durch Leerzeichen getrennte) Stilklassen hinzu.</summary>
    public static T WithClasses<T>(this T c, string classes) where T : StyledElement
    {
        foreach (var cls in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) c.Classes.Add(cls);
        return c;
    }

    public static T WithMargin<T>(this T c, Thickness margin) where T : Layoutable
    {
        c.Margin = margin;
        return c;
    }

    public static T WithVerticalAlignment<T>(this T c, VerticalAlignment alignment) where T : Layoutable
    {
        c.VerticalAlignment = alignment;
        return c;
    }

    public static T With<T>(this T c, Action<T> setup)
    {
        setup(c);
        return c;
    }

    public static IEnumerable<T> GetLogicalDescendantsOfType<T>(this ILogical c) => c.GetLogicalDescendants().OfType<T>();
}
