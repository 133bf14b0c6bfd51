/*
 * Shows dialogs and short notices in a grid layer that sits over the app. ShowAsync builds a layer
 * of scrim and card, pushes an Open entry onto _open, inserts the layer just below the notice
 * panel, and returns a task that Close completes with a button index. A button press goes through
 * Press, which runs the optional validator. A scrim click, Escape (caught in the tunnel phase on
 * the top level) and CancelTop close the topmost dialog with its cancel index and skip the
 * validator. MessageAsync, ConfirmAsync, ChooseAsync and InputAsync build their content and await
 * ShowAsync. Toasts fade in, wait, fade out and are removed by dispatcher timers.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Peldevio.Ui;

/// <summary>
/// Die Ebene über dem Fenster, in der alle Dialoge und Hinweise der App erscheinen. Dialoge
/// stapeln sich; Escape oder ein Klick daneben schließt den obersten mit seinem Abbruch-Index.
/// </summary>
public sealed class DialogHost : Grid
{
    /// <summary>
    /// Everything needed to finish one dialog: its layer, the task source for its result, the
    /// validator, and the primary and cancel indices.
    /// </summary>
    private sealed record Open(Control Layer, TaskCompletionSource<int> Done, Func<int, bool>? Validate, int Primary, int Cancel);

    /// <summary>
    /// Kept in opening order; the last entry is the topmost dialog, which Escape, CancelTop and
    /// AcceptTop act on.
    /// </summary>
    private readonly List<Open> _open = new();
    /// <summary>
    /// Not hit-testable, so clicks pass through notices. It is added first and stays the last
    /// child, because dialog layers are inserted before it.
    /// </summary>
    private readonly StackPanel _toasts = new()
    {
        Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(16, 0, 16, 28), IsHitTestVisible = false,
    };

    /// <summary>Die zuletzt angelegte, lebende Ebene.</summary>
    public static DialogHost? Instance { get; private set; }

    /// <summary>
    /// Instance always points to the most recently constructed host. The key handler runs in the
    /// tunnel phase, so Escape reaches it before the focused control, such as a text box, can use
    /// it.
    /// </summary>
    public DialogHost()
    {
        Instance = this;
        Children.Add(_toasts);
        AttachedToVisualTree += (_, _) =>
            TopLevel.GetTopLevel(this)?.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    public bool HasOpenDialog => _open.Count > 0;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The key is marked handled only when a dialog was actually closed; otherwise Escape goes
        // on to its usual target.
        if (e.Key == Key.Escape && CancelTop()) e.Handled = true;
    }

    /// <summary>Zeigt einen Dialog und liefert den Index der gedrückten Schaltfläche.
    /// <paramref name="selfScrolling"/>: der Inhalt rollt selbst und wird nicht in eine
    /// Rollfläche gelegt.</summary>
    public Task<int> ShowAsync(string title, Control content, IReadOnlyList<string> buttons, int primary = 0, int cancel = -1,
        Func<int, bool>? validate = null, MaterialIconKind? icon = null, double width = 460, bool selfScrolling = false)
    {
        var layer = new Grid();
        var dialog = new Open(layer, new TaskCompletionSource<int>(), validate, primary, cancel);
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
        // A scrim click closes with the cancel index and skips the validator. With the default
        // cancel of -1, the awaited result is -1.
        scrim.PointerPressed += (_, e) => { e.Handled = true; Close(dialog, cancel); };
        layer.Children.Add(scrim);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 14) };
        if (icon is { } kind)
            head.Children.Add(UiKit.Icon(kind, 22).With(i => i.Bind(MaterialIcon.ForegroundProperty, i.GetResourceObservable("Accent"))));
        head.Children.Add(UiKit.Text(title, "h2", wrap: TextWrapping.Wrap));
        DockPanel.SetDock(head, Dock.Top);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        // Only the button at primary gets the primary style; a primary of -1, as ChooseAsync
        // passes, styles every button as a ghost button.
        for (int i = 0; i < buttons.Count; i++)
        {
            // A separate copy per iteration, so each button's lambda reports its own index and not
            // the final value of i.
            int index = i;
            row.Children.Add(i == primary ? UiKit.Primary(buttons[i], () => Press(dialog, index)) : UiKit.Ghost(buttons[i], () => Press(dialog, index)));
        }
        DockPanel.SetDock(row, Dock.Bottom);

        var dock = new DockPanel { Children = { head, row } };
        // Unless selfScrolling is set, the content is wrapped in a vertical-only scroll viewer, so
        // tall content scrolls inside the card.
        dock.Children.Add(selfScrolling ? content : new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        var card = new Border
        {
            Child = dock, MaxWidth = width, Margin = new Thickness(16), Padding = new Thickness(22, 18),
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 16 40 0 #A0000000"),
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Bg1"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("LineBright"));
        layer.Children.Add(card);

        // Registered before the layer is shown, so Escape or CancelTop can close it straight away.
        _open.Add(dialog);
        // Unter den Hinweisen, die immer oben bleiben.
        Children.Insert(Children.Count - 1, layer);
        // Die Tastatur gehört dem Dialog, nicht mehr dem Editor dahinter.
        Dispatcher.UIThread.Post(() =>
        {
            // Posted at Background priority so the content is in the visual tree by then. Focus
            // goes to the first enabled, visible text box, or else to the first button.
            var box = content.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.IsEffectivelyEnabled && t.IsVisible);
            (box ?? (IInputElement?)row.Children.OfType<Button>().FirstOrDefault())?.Focus();
        }, DispatcherPriority.Background);
        return dialog.Done.Task;
    }

    private void Press(Open dialog, int index)
    {
        // A validator that returns false keeps the dialog open, and the task is not completed.
        if (dialog.Validate is { } v && !v(index)) return;
        Close(dialog, index);
    }

    private void Close(Open dialog, int result)
    {
        // If the dialog is no longer in _open it was already closed, so a scrim click that races a
        // button press cannot set the result twice.
        if (!_open.Remove(dialog)) return;
        Children.Remove(dialog.Layer);
        dialog.Done.TrySetResult(result);
    }

    public async Task<int> MessageAsync(string title, string text, DialogKind kind = DialogKind.Info, IReadOnlyList<string>? buttons = null)
    {
        var icon = kind switch
        {
            DialogKind.Question => MaterialIconKind.HelpCircleOutline,
            DialogKind.Warning => MaterialIconKind.AlertOutline,
            DialogKind.Error => MaterialIconKind.AlertCircleOutline,
            _ => MaterialIconKind.InformationOutline,
        };
        var body = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // Without buttons a single OK is shown. Because cancel is -1, Escape or a scrim click
        // returns -1.
        return await ShowAsync(title, body, buttons ?? new[] { "OK" }, 0, -1, null, icon);
    }

    /// <summary>
    /// Returns true only for the first button; Escape or the scrim report the cancel index 1, which
    /// gives false.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string text, string yes = "OK", string no = "Abbrechen")
        => await ShowAsync(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, new[] { yes, no }, 0, 1,
            null, MaterialIconKind.HelpCircleOutline) == 0;

    /// <summary>Auswahl aus einer Liste; -1, wenn abgebrochen.</summary>
    public async Task<int> ChooseAsync(string title, IReadOnlyList<(MaterialIconKind Icon, string Text, string? Subtitle)> items)
    {
        // The result comes from chosen and not from ShowAsync. A row click stores its index and
        // closes through CancelTop. The Cancel button and Escape leave chosen at -1.
        int chosen = -1;
        var list = new StackPanel { Spacing = 2 };
        for (int i = 0; i < items.Count; i++)
        {
            int index = i;
            list.Children.Add(UiKit.Row(items[i].Icon, items[i].Text, items[i].Subtitle ?? "", () => { chosen = index; CancelTop(); }));
        }
        // With primary -1, AcceptTop would press index Math.Max(0, -1) = 0, which is the Cancel
        // button.
        await ShowAsync(title, list, new[] { "Abbrechen" }, -1, 0, null, null, 420);
        return chosen;
    }

    /// <summary>Texteingabe; null, wenn abgebrochen. Die Meldung des Prüfers steht unter dem Feld.</summary>
    public async Task<string?> InputAsync(string title, string label, string initial = "", Func<string, string?>? validate = null,
        bool multiline = false, string commit = "OK", string? watermark = null)
    {
        var box = new TextBox { Text = initial, Watermark = watermark, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 120 : 0 };
        var error = new TextBlock { IsVisible = false, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));
        // Only a single-line box treats Enter as commit, through AcceptTop, so the validator still
        // runs; a multiline box keeps Enter for new lines.
        if (!multiline) box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; AcceptTop(); } };
        var body = new StackPanel { Spacing = 8, Children = { UiKit.Text(label, "dim"), box, error } };
        // The validator is consulted only for the commit button at index 0. A non-null message is
        // shown under the box and keeps the dialog open.
        var result = await ShowAsync(title, body, new[] { commit, "Abbrechen" }, 0, 1, i =>
        {
            if (i != 0) return true;
            var problem = validate?.Invoke(box.Text ?? "");
            error.Text = problem ?? "";
            error.IsVisible = problem != null;
            return problem == null;
        });
        // Any result other than commit, including a cancel from Escape or the scrim, gives null.
        return result == 0 ? box.Text ?? "" : null;
    }

    /// <summary>Ein kurzer Hinweis unten, der nach <paramref name="seconds"/> verblasst.</summary>
    public void Toast(string text, double seconds = 2.4)
    {
        // Starts transparent, so the opacity transition can fade it in.
        var toast = new Border
        {
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
            Padding = new Thickness(16, 10), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Opacity = 0, HorizontalAlignment = HorizontalAlignment.Center,
            Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(250) } },
        };
        toast.Bind(Border.BackgroundProperty, toast.GetResourceObservable("Bg2"));
        toast.Bind(Border.BorderBrushProperty, toast.GetResourceObservable("LineBright"));
        _toasts.Children.Add(toast);
        // Posted so the toast has been added to the tree before its opacity changes, which makes
        // the 250 ms fade run.
        Dispatcher.UIThread.Post(() => toast.Opacity = 1, DispatcherPriority.Background);
        // After seconds, the toast fades out and is removed 300 ms later, just after the 250 ms
        // fade has ended.
        DispatcherTimer.RunOnce(() =>
        {
            toast.Opacity = 0;
            DispatcherTimer.RunOnce(() => _toasts.Children.Remove(toast), TimeSpan.FromMilliseconds(300));
        }, TimeSpan.FromSeconds(seconds));
    }

    /// <summary>Schließt den obersten Dialog mit seinem Abbruch-Index; false, wenn keiner offen war.</summary>
    public bool CancelTop()
    {
        // The topmost dialog closes with its own cancel index and skips its validator.
        if (_open.Count == 0) return false;
        Close(_open[^1], _open[^1].Cancel);
        return true;
    }

    /// <summary>Drückt die Hauptschaltfläche des obersten Dialogs (mit Prüfung).</summary>
    public void AcceptTop()
    {
        if (_open.Count == 0) return;
        // A negative primary index is raised to 0 before pressing, and Press still runs the
        // validator.
        Press(_open[^1], Math.Max(0, _open[^1].Primary));
    }
}
