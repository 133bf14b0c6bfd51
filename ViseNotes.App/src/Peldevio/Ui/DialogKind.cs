/*
 * Defines the four dialog kinds as an enum: info, question, warning and error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using ViseNotes.App;

namespace Peldevio.Ui
{
    public enum DialogKind { Info, Question, Warning, Error }
}
