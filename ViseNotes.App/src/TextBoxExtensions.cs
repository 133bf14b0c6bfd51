/*
 * Hit-tests the caret index in the TextBox's inner TextPresenter and translates the result into
 * TextBox coordinates. It returns a rectangle 2 units wide and one line tall.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.VisualTree;

namespace ViseNotes.App;

internal static class TextBoxExtensions
{
    /// <summary>Position des Cursors relativ zur TextBox.</summary>
    public static Rect TextLayoutCaretRect(this TextBox box)
    {
        var presenter = box.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        // Without a presenter, a fixed 10x20 rectangle at the origin is returned.
        if (presenter == null) return new Rect(0, 0, 10, 20);
        var hit = presenter.TextLayout.HitTestTextPosition(box.CaretIndex);
        var topLeft = presenter.TranslatePoint(hit.TopLeft, box);
        // If translation yields null, the presenter-relative point is used.
        return new Rect(topLeft ?? hit.TopLeft, new Size(2, hit.Height));
    }
}
