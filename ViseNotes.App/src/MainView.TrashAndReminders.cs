/*
 * Handles trashed notes and reminder banners in the main view. Picking a trashed note opens a
 * chooser that leads to restoring it, a read-only preview, or a confirmed permanent delete. Store
 * changes go through the shared _store inside Try, whose result decides whether a success toast
 * appears. Outside callers can list notes or open one by id, waiting until the view has started.
 * Reminders appear as a banner placed in _root just below the Dialogs layer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.App.Views;
using ViseNotes.Core.Markdown;
using ViseNotes.Core.Model;

namespace ViseNotes.App
{
    /// <summary>
    /// Die App: Seitenleiste (Notizbücher · Favoriten · Tags · Schriftstücke),
    /// Notizliste, Bearbeiter und Papierkorb.
    /// </summary>
    public sealed partial class MainView : UserControl
    {
        async Task TrashActionsAsync(Note n)
        {
            // r is the index of the chosen entry; any value other than 0, 1 or 2 matches no branch
            // below, so nothing happens.
            int r = await Dialogs.ChooseAsync(n.DisplayTitle,
                new List<(MaterialIconKind, string, string)>
                {
                    (MaterialIconKind.Restore,        "Wiederherstellen", "Zurück ins Notizbuch"),
                    (MaterialIconKind.EyeOutline,     "Ansehen",          null),
                    (MaterialIconKind.DeleteForever,  "Endgültig löschen","Kann nicht rückgängig gemacht werden"),
                });
            // Clears the list selection while _selectingInList is raised, so code that checks the
            // flag can tell this change apart from a user click; it is lowered again straight
            // away.
            _selectingInList = true; _list.SelectedItem = null; _selectingInList = false;
            if (r == 0) RestoreNote(n);
            else if (r == 1) await Dialogs.ShowAsync(n.DisplayTitle, Preview(n), new[] { "Schließen" }, width: 720);
            else if (r == 2) await DeleteForeverAsync(n);
        }
        /// <summary>
        /// Encrypted notes show only a lock placeholder instead of their body, and image references
        /// are resolved relative to the note through _store.
        /// </summary>
        Control Preview(Note n) => new MarkdownView(false)
        {
            BaseSize = 14,
            ResolveImage = u => _store.ResolveLocal(n, u),
            Source = n.Encrypted ? "🔒 Verschlüsselt" : n.Body
        };
        void RestoreNote(Note n)
        {
            // The toast appears only when Try reports success.
            if (Try("Wiederherstellen", () => _store.Restore(n)))
                Dialogs.Toast($"„{n.DisplayTitle}“ ist wieder da.");
        }
        async Task DeleteForeverAsync(Note n)
        {
            // Declining the confirmation returns without touching the store.
            if (!await Dialogs.ConfirmAsync("Endgültig löschen",
                    $"„{n.DisplayTitle}“ endgültig löschen? Das lässt sich nicht rückgängig machen.", "Löschen", "Abbrechen")) return;
            Try("Löschen", () => _store.DeleteForever(n));
        }

        async Task EmptyTrashAsync()
        {
            int n = _store.Trash.Count;
            // An empty trash returns before any dialog is shown.
            if (n == 0) return;
            // Singular and plural in the prompt: 1 gives "1 Notiz", 3 gives "3 Notizen".
            if (!await Dialogs.ConfirmAsync("Papierkorb leeren",
                    $"{n} Notiz{(n == 1 ? "" : "en")} endgültig löschen?", "Leeren", "Abbrechen")) return;
            Try("Leeren", () => _store.EmptyTrash());
        }

        /// <summary>
        /// Before start-up this returns an empty sequence instead of reading the store.
        /// </summary>
        public IEnumerable<Note> AllNotes() => _started ? _store.Notes : Array.Empty<Note>();
        public async Task OpenNoteByIdAsync(string id)
        {
            while (!_started) await Task.Delay(100);
            _store.Refresh();
            if (_store.Find(id) is { } n) OpenNote(n);
        }

        public void ShowReminderBanner(ReminderInfo r)
        {
            var banner = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10),
                Margin = new Thickness(16, 16, 16, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                MaxWidth = 420,
                BoxShadow = BoxShadows.Parse("0 10 30 0 #A0000000")
            };
            // Background and border follow the "Bg2" and "Warning" resources, so they update when
            // those resources change.
            banner.Bind(Border.BackgroundProperty, banner.GetResourceObservable("Bg2"));
            banner.Bind(Border.BorderBrushProperty, banner.GetResourceObservable("Warning"));
            // The columns hold the icon, the text that takes the remaining width, and the buttons.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            var ic = UiKit.Icon(MaterialIconKind.BellAlert, 24);
            ic.Bind(TemplatedControl.ForegroundProperty, ic.GetResourceObservable("Warning"));
            ic.Margin = new Thickness(0, 0, 12, 0);
            grid.Children.Add(ic);
            var txt = new StackPanel { Spacing = 2 };
            txt.Children.Add(new TextBlock { Text = r.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            txt.Children.Add(new TextBlock { Text = r.Text, FontSize = 12, Classes = { "dim" }, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
            Grid.SetColumn(txt, 1);
            grid.Children.Add(txt);
            var btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            btns.Children.Add(UiKit.Tool(MaterialIconKind.OpenInNew, "Öffnen", () =>
            {
                // The banner is removed first; if the note no longer exists, clicking only closes
                // it.
                _root.Children.Remove(banner);
                if (_store.Find(r.NoteId) is { } n) OpenNote(n);
            }));
            btns.Children.Add(UiKit.Tool(MaterialIconKind.Close, "Schließen", () => _root.Children.Remove(banner)));
            Grid.SetColumn(btns, 2);
            grid.Children.Add(btns);
            banner.Child = grid;
            Grid.SetRowSpan(banner, 2);
            // Inserting at the Dialogs index places the banner before Dialogs among _root's
            // children, so dialogs draw above it.
            _root.Children.Insert(_root.Children.IndexOf(Dialogs), banner);

            var close = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            // The timer stops itself on its first tick; if a button already removed the banner,
            // this removal finds nothing.
            close.Tick += (_, _) => { close.Stop(); _root.Children.Remove(banner); };
            close.Start();
        }

        void RebuildSidebar()
        {
            // The sidebar is rebuilt only when it already has content.
            if (_sidebar.Child != null) _sidebar.Child = BuildSidebarContent();
        }
    }
}
