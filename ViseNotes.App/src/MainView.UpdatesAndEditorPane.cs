/*
 * Holds the parts of the main view that check for and install updates, and that build the note
 * editor pane. CheckUpdatesAsync asks UpdateService for an offer, lets the user choose through
 * dialogs, and then either opens the store or downloads the file and passes it to the platform
 * installer. EnsureEditor wires timers, editor events and preview callbacks once.
 * RebuildEditorChrome then rebuilds the visible layout around the same long-lived controls for the
 * current note, mode and layout. ShowEmptyEditor and CloseEditorPage save first and then leave the
 * note.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Material.Icons;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.App.Views;
using ViseNotes.Core.Markdown;
using ViseNotes.Core.Model;
using ViseNotes.Core.Updates;

namespace ViseNotes.App;

/// <summary>
/// Die gesamte Oberfläche von ViseNotes: Notizenliste, Editor, Vorschau, Suche, Einstellungen.
/// </summary>
public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Runs both the automatic and the manual check. Only a manual check reports "up to date",
    /// ignores a skipped version, and leaves out the "Überspringen" button.
    /// </summary>
    async Task CheckUpdatesAsync(bool manual)
    {
        // Guard against overlapping checks. The finally block at the end clears it on every exit
        // path, exceptions included.
        if (_updateRunning) return;
        _updateRunning = true;
        try
        {
            UpdateOffer offer;
            try
            {
                offer = await UpdateService.CheckAsync(manual);
            }
            catch (Exception ex)
            {
                // A failed check always shows an error, even for an automatic check.
                await ShowError(
                    "Die Update-Prüfung ist fehlgeschlagen. Besteht eine Internetverbindung?\n\n" +
                    $"Details: {ex.Message}");
                return;
            }

            if (offer is null)
            {
                if (manual) await Dialogs.MessageAsync("Updates",
                    $"ViseNotes ist auf dem neuesten Stand (Version {UpdateService.DisplayVersion}).",
                    DialogKind.Info);
                return;
            }

            // A skipped update is remembered by version plus commit. A new commit with the same
            // version number is therefore offered again.
            var key = $"{offer.Version}-{offer.Commit}";
            if (!manual && _settings.SkippedUpdate == key) return;

            // Bytes become megabytes with one decimal, e.g. 5242880 becomes " (5.0 MB)". A size of
            // zero or less shows nothing.
            var size = offer.Size > 0 ? $" ({offer.Size / 1024.0 / 1024.0:0.0} MB)" : "";
            var applyLabel = Platform.Current.UpdatesViaStore ? "In Vise Yard öffnen" : "Jetzt installieren";
            var buttons = manual
                ? new[] { applyLabel, "Später" }
                : new[] { applyLabel, "Später", "Überspringen" };
            var answer = await Dialogs.MessageAsync(
                "Neue Version verfügbar",
                $"ViseNotes {offer.Label} ist verfügbar{size}.\nInstalliert ist {UpdateService.DisplayVersion}.",
                DialogKind.Info,
                buttons);

            // The answer is the button index: 0 applies, 1 is "Später", 2 is "Überspringen". Index
            // 2 exists only in the automatic button set.
            if (answer == 2)
            {
                _settings.SkippedUpdate = key;
                _settings.Save();
                return;
            }
            // Any answer other than apply, such as "Später", ends the check without storing
            // anything.
            if (answer != 0) return;

            if (Platform.Current.UpdatesViaStore)
            {
                Platform.Current.OpenStore();
                return;
            }

            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 8, 0, 0) };
            var label = new TextBlock { Text = "Lade herunter …", Classes = { "dim" } };
            var content = new StackPanel { Spacing = 4 };
            content.Children.Add(label);
            content.Children.Add(bar);

            // The download can be cancelled from the dialog. When the dialog task finishes for any
            // reason, the continuation on the UI context cancels the token.
            var cts = new CancellationTokenSource();
            var dialog = Dialogs.ShowAsync("Update", content, new[] { "Abbrechen" }, -1, 0, null, null, 520);
            _ = dialog.ContinueWith(_ => cts.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());

            string file;
            try
            {
                // Progress<double> reports on the context where it was created, so the bar and
                // label are updated from the UI thread. The value 0.42 shows as "42 %".
                var progress = new Progress<double>(v =>
                {
                    bar.Value = v;
                    label.Text = $"Lade herunter … {v * 100:0} %";
                });
                file = await UpdateService.DownloadAsync(offer, progress, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // This cancellation comes from closing the dialog, which is already gone, so
                // nothing is closed here.
                return; // der Nutzer hat abgebrochen
            }
            catch (Exception ex)
            {
                // Closes the still open progress dialog before the error message is shown on top.
                Dialogs.CancelTop();
                await ShowError($"Das Update konnte nicht geladen werden.\n\nDetails: {ex.Message}");
                return;
            }
            // After a successful download, the dialog is closed only if the user has not closed it
            // already. CancelTop would otherwise act on whatever dialog is on top.
            if (!dialog.IsCompleted) Dialogs.CancelTop();

            // Pending edits are written before the file is handed to the platform installer.
            SaveNow();

            string error;
            // A null result means the installer started. Any text, including a caught exception
            // turned into a message, is shown to the user.
            try { error = await Platform.Current.InstallUpdateAsync(file); }
            catch (Exception ex) { error = $"Die Installation konnte nicht gestartet werden.\n\nDetails: {ex.Message}"; }

            if (error is not null)
                await Dialogs.MessageAsync("Update", error, DialogKind.Info);
        }
        finally { _updateRunning = false; }
    }

    /// <summary>
    /// One-time wiring of the editor controls, guarded by _editorBuilt. Calling it again does
    /// nothing, so handlers are never attached twice.
    /// </summary>
    void EnsureEditor()
    {
        if (_editorBuilt) return;
        _editorBuilt = true;

        // Each timer stops itself in its tick, so it fires once per Start. This works as a
        // debounce for saving, preview rendering and caret sync.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveNow(); };
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); UpdatePreview(); };
        _syncTimer.Tick += (_, _) => { _syncTimer.Stop(); SyncPreviewToCaret(); };

        _editor.TextChanged += (_, _) => OnEditorChanged();
        _editor.PropertyChanged += (_, e) =>
        {
            // Caret movement only matters in split mode. Restarting the timer delays the preview
            // sync until the caret has rested.
            if (e.Property == TextBox.CaretIndexProperty && _mode == EditMode.Split)
            {
                _syncTimer.Stop();
                _syncTimer.Start();
            }
        };
        // Tunnel routing lets OnEditorKeyDown see key presses before the TextBox handles them
        // itself.
        _editor.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);

        _titleBox.TextChanged += (_, _) =>
        {
            // Ignores title changes while a note is loading, when no note is open, or when the text
            // is still the note's title (the event arrives after OpenNote filled it in).
            if (_loading || _current is null || _titleBox.Text == _current.Title) return;
            MarkDirty();
            TitleChanged?.Invoke(this, _titleBox.Text ?? "");
        };
        _titleBox.KeyDown += (_, e) =>
        {
            // Enter or Down in the title jumps to the start of the note text.
            if (e.Key is Key.Enter or Key.Down)
            {
                _editor.Focus();
                _editor.CaretIndex = 0;
                e.Handled = true;
            }
        };

        // The selection colour follows the "AccentSoft" resource, so it changes with the theme.
        _editor.Bind(TextBox.SelectionBrushProperty, _editor.GetResourceObservable("AccentSoft"));

        ApplyEditorFont();

        // Image paths are resolved relative to the open note. With no note open, no image is
        // resolved.
        _preview.ResolveImage = u => _current is null ? null : _store.ResolveLocal(_current, u);
        _preview.ToggleTask = line => ToggleTaskInCurrent(line);
        _preview.OpenLink = url => Platform.Current.OpenUrl(url);
        _preview.OpenWikiLink = title => OpenWikiAsync(title);
        _preview.OpenTag = tag => SelectTag(tag);
        // Wiki links count as existing when the store finds a note with that exact title.
        _preview.WikiExists = title => _store.FindByTitle(title) is not null;

        _wikiPopup.PlacementTarget = _editor;
    }

    void ApplyEditorFont()
    {
        _editor.FontSize = _settings.EditorFontSize;
        _editor.FontFamily = _settings.EditorMonospace
            ? MarkdownView.Mono
            : Avalonia.Media.FontFamily.Default;
        // The line height is 1.55 times the font size, rounded: 14 gives 21.7, which becomes 22.
        _editor.LineHeight = Math.Round(_settings.EditorFontSize * 1.55);
        _preview.BaseSize = _settings.EditorFontSize;
    }

    /// <summary>
    /// Rebuilds the whole editor pane for the current note, mode and layout. The same editor,
    /// preview and bar controls are reused in new containers each time.
    /// </summary>
    void RebuildEditorChrome()
    {
        EnsureEditor();
        _editorPane.Children.Clear();

        // Each reused control goes through DetachPane before it is placed into the newly built
        // tree. An Avalonia control can have only one parent.
        foreach (Control c in new Control[] { _topBar, _titleBox, _metaRow, _status, _content, _lockLayer, _editor, _preview, _backlinks, _editorScroll, _previewScroll })
            DetachPane(c);

        if (_current is null)
        {
            _editorPane.Children.Add(EmptyEditor());
            return;
        }

        var narrow = _layout == Layout.Narrow;
        // This changes _mode itself, so a narrow layout leaves the view in edit mode.
        if (narrow && _mode == EditMode.Split) _mode = EditMode.Edit; // auf dem Handy immer nur ein Fenster

        var root = new DockPanel();

        BuildTopBar();
        var topBorder = new Border
        {
            Child = _topBar,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(narrow ? 4 : 12, 6)
        };
        topBorder.Bind(Border.BorderBrushProperty, topBorder.GetResourceObservable("Line"));
        topBorder.Bind(Border.BackgroundProperty, topBorder.GetResourceObservable(narrow ? "Bg1" : "Bg0"));
        DockPanel.SetDock(topBorder, Dock.Top);
        root.Children.Add(topBorder);

        var toolbar = BuildToolbar();
        // Read mode shows no toolbar. On narrow layouts it docks at the bottom with its border on
        // the top edge; otherwise it docks at the top with the border below.
        if (_mode != EditMode.Read && toolbar is not null)
        {
            var toolbarBorder = new Border
            {
                Child = toolbar,
                BorderThickness = narrow ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 1),
                Padding = new Thickness(narrow ? 2 : 10, 2)
            };
            toolbarBorder.Bind(Border.BorderBrushProperty, toolbarBorder.GetResourceObservable("Line"));
            toolbarBorder.Bind(Border.BackgroundProperty, toolbarBorder.GetResourceObservable("Bg1"));
            DockPanel.SetDock(toolbarBorder, narrow ? Dock.Bottom : Dock.Top);
            root.Children.Add(toolbarBorder);
        }

        var hPad = narrow ? 16.0 : 36;
        var titleArea = new StackPanel { Spacing = 8, Margin = new Thickness(hPad, narrow ? 14 : 22, hPad, 6) };
        titleArea.Children.Add(_titleBox);
        BuildMetaRow();
        titleArea.Children.Add(_metaRow);

        // Notes in the trash keep an editable body here, but their title is read-only.
        _titleBox.IsReadOnly = _store.IsInTrash(_current);

        _content.Children.Clear();
        _content.ColumnDefinitions.Clear();
        DetachPane(_editor);
        DetachPane(_preview);
        DetachPane(_backlinks);

        var writeColumn = new StackPanel { Margin = new Thickness(hPad, 4, hPad, 0) };
        writeColumn.Children.Add(_editor);
        _editorScroll.Content = writeColumn;

        var readColumn = new StackPanel { Margin = new Thickness(hPad, 8, hPad, 0), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        readColumn.Children.Add(_preview);
        readColumn.Children.Add(_backlinks);
        _previewScroll.Content = readColumn;

        DetachPane(_editorScroll);
        DetachPane(_previewScroll);

        if (_mode == EditMode.Split)
        {
            // Two equal columns with a 1-pixel divider column between them.
            _content.ColumnDefinitions = new ColumnDefinitions("*,1,*");
            _content.Children.Add(_editorScroll);
            var divider = new Border();
            divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("Line"));
            Grid.SetColumn(divider, 1);
            _content.Children.Add(divider);
            Grid.SetColumn(_previewScroll, 2);
            _content.Children.Add(_previewScroll);
            readColumn.Margin = new Thickness(28, 8, 28, 0);
        }
        else
        {
            Grid.SetColumn(_editorScroll, 0);
            Grid.SetColumn(_previewScroll, 0);
            // In edit or read mode only one scroller is shown. The other stays detached until the
            // next rebuild.
            _content.Children.Add(_mode == EditMode.Edit ? _editorScroll : _previewScroll);
            writeColumn.MaxWidth = 900;
            writeColumn.HorizontalAlignment = HorizontalAlignment.Left;
        }

        var center = new DockPanel();
        DockPanel.SetDock(titleArea, Dock.Top);
        center.Children.Add(titleArea);

        var status = new Border { Child = _status, Padding = new Thickness(hPad, 4, hPad, 6) };
        DockPanel.SetDock(status, Dock.Bottom);
        // The status line is hidden on narrow layouts. It is added before _content because a
        // DockPanel's last child fills the remaining space.
        if (!narrow) center.Children.Add(status);

        center.Children.Add(_content);
        root.Children.Add(center);

        _editorPane.Children.Add(root);
        BuildLockLayer();
        // The lock layer is added after the content, so it lies above it in the pane.
        _editorPane.Children.Add(_lockLayer);

        UpdatePreview();
        UpdateStatus();
    }

    /// <summary>
    /// Placeholder shown when no note is open. The logo is optional, and the shortcut hint appears
    /// only outside mobile.
    /// </summary>
    Control EmptyEditor()
    {
        var col = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420, Margin = new Thickness(24) };
        var logo = Logo();
        if (logo is not null) col.Children.Add(new Image { Source = logo, Width = 84, Height = 84, Opacity = 0.9 });
        col.Children.Add(new TextBlock { Text = "Keine Notiz geöffnet", Classes = { "h1" }, HorizontalAlignment = HorizontalAlignment.Center });
        col.Children.Add(new TextBlock { Text = "Wähle links eine Notiz oder lege eine neue an. Alles wird automatisch gespeichert.", Classes = { "dim" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(UiKit.Primary("Neue Notiz", () => NewNoteAsync("", "", null)));
        row.Children.Add(UiKit.Ghost("Tagesnotiz", OpenDailyNote));
        row.Children.Add(UiKit.Ghost("Vorlage …", () => NewFromTemplateAsync()));
        col.Children.Add(row);
        if (!_mobile)
            col.Children.Add(new TextBlock { Text = "Strg+N neu · Strg+F suchen · Strg+T Tagesnotiz · F1 alle Tastenkürzel", Classes = { "mute" }, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
        return col;
    }

    /// <summary>
    /// Saves before dropping the note, so edits are not lost. The title resets to the app name.
    /// </summary>
    void ShowEmptyEditor()
    {
        SaveNow();
        _current = null;
        _plain = null;
        RebuildEditorChrome();
        TitleChanged?.Invoke(this, "ViseNotes");
        // On narrow layouts, an editor page with no note is left for the list.
        if (_layout == Layout.Narrow && _page == Page.Editor) ShowPage(Page.List);
    }

    void CloseEditorPage()
    {
        SaveNow();
        // A note counts as an abandoned new note only when both its title and its editor text are
        // blank after trimming. Encrypted notes are never removed here.
        if (_current is not null && _current.Title.Trim().Length == 0)
        {
            // Neu angelegte, noch leere Notizen nicht liegen lassen
            if ((_editor.Text ?? "").Trim().Length == 0 && !_current.Encrypted)
            {
                var empty = _current;
                // _current is cleared before deleting, so no later code works with the removed
                // note. A failed delete is ignored, and the list page still opens.
                _current = null;
                try { _store.DeleteForever(empty); } catch { }
            }
        }
        ShowPage(Page.List);
        RefreshList();
    }
}
