using System;
using Avalonia.Controls;

namespace ViseNotes.App;

public sealed partial class MainView : UserControl
{
}
