using System;
using Avalonia.Controls;

namespace ViseNotes.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Record equality is by value, so matching picks need all three fields equal.
    /// </summary>
    private sealed record DatePick(DateTime When, bool WithTime, bool Remove);
}
