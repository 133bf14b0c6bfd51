using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ViseNotes.App;
using ViseNotes.App.Services;

[assembly: AvaloniaTestApplication(typeof(ViseNotes.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ViseNotes.Tests;

/// <summary>The program's app in Avalonia's headless platform, with a data folder of the tests' own.</summary>
public static class TestApp
{
    public static readonly string Data = Directory.CreateTempSubdirectory("vn-data-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Data, "cache"));
        Platform.Current = new DesktopPlatform();
        var settings = new AppSettings { Library = Directory.CreateTempSubdirectory("vn-lib-").FullName, CheckUpdatesOnStartup = false };
        settings.Save();
        return ViseNotesApp.Configure(AppBuilder.Configure<ViseNotesApp>())
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>One MainView in a window on a library folder of its own, driven as a user drives it.</summary>
internal sealed class Ui
{
    public string Library { get; }
    public MainView View { get; }
    public Window Window { get; }

    public Ui(Action<string>? seed = null, double width = 1300)
    {
        Library = Directory.CreateTempSubdirectory("vn-lib-").FullName;
        seed?.Invoke(Library);
        ViseNotesApp.Settings.Library = Library;
        View = new MainView();
        Window = new Window { Width = width, Height = 820, Content = View };
        Window.Show();
        Pump();
    }

    public static void Seed(string library, string relativePath, string content)
    {
        var file = Path.Combine(library, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    public void Pump()
    {
        for (int i = 0; i < 4; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Window.UpdateLayout();
        }
    }

    /// <summary>Lets timers and posted work run.</summary>
    public async Task Wait(int ms = 300)
    {
        await Task.Delay(ms);
        Pump();
    }

    public string Read(string relativePath) => File.ReadAllText(Path.Combine(Library, relativePath));

    public IEnumerable<T> All<T>() where T : Visual => Window.GetVisualDescendants().OfType<T>().Where(v => v.IsEffectivelyVisible);

    public bool Shows(string text) => All<TextBlock>().Any(t => t.Text == text || (t.Inlines?.Text == text));

    /// <summary>A button by its accessible name (the tool tip of a tool button) or its text.</summary>
    public Button Button(string name) =>
        All<Button>().LastOrDefault(b => AutomationProperties.GetName(b) == name || b.Content as string == name
            || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == name))
        ?? throw new InvalidOperationException("Keine Schaltfläche „" + name + "“.");

    public void Click(Control c)
    {
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), Window)!.Value;
        Window.MouseDown(p, MouseButton.Left);
        Window.MouseUp(p, MouseButton.Left);
        Pump();
    }

    public void Click(string name) => Click(Button(name));

    /// <summary>Chooses an entry of a button's drop-down menu or of a control's context menu.</summary>
    public void Menu(Control owner, string header)
    {
        var items = (owner as Button)?.Flyout is MenuFlyout f ? f.Items : owner.ContextMenu!.Items;
        items.OfType<MenuItem>().First(m => m.Header as string == header).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Pump();
    }

    /// <summary>Chooses an entry of the context menu of the note card with this title.</summary>
    public void CardMenu(string title, string header) =>
        Menu(Card(title).GetVisualDescendants().OfType<Border>().First(b => b.ContextMenu != null), header);

    public void Type(string text)
    {
        Window.KeyTextInput(text);
        Pump();
    }

    public void Key(PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        Window.KeyPressQwerty(key, modifiers);
        Window.KeyReleaseQwerty(key, modifiers);
        Pump();
    }

    public TextBox Focused => (TextBox)Window.FocusManager!.GetFocusedElement()!;

    /// <summary>The note card in the list with this title.</summary>
    public Control Card(string title) =>
        All<ListBoxItem>().First(i => i.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == title));
}
