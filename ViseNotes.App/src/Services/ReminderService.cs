/*
 * Gathers reminders from notes that carry a reminder time and from unfinished tasks with a timed
 * due date. The earliest 64 are passed to the platform scheduler, with bursts of Reschedule calls
 * collapsed into one run 2 s after the last. On desktop a 20 s timer also checks the span since
 * the previous check, then shows a notification and an in-app banner for each reminder that has
 * come due. Start must be called to begin timing and the first scheduling.
 */
using ViseNotes.App.Views;
using ViseNotes.Core.Markdown;
using ViseNotes.Core.Model;
using ViseNotes.Core.Tasks;

namespace ViseNotes.App.Services;

public sealed class ReminderService
{
    private readonly MainView _view;
    private readonly Avalonia.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly Avalonia.Threading.DispatcherTimer _debounce = new() { Interval = TimeSpan.FromSeconds(2) };

    private DateTime _lastCheck = DateTime.Now;
    private readonly HashSet<string> _fired = [];

    public ReminderService(MainView view)
    {
        _view = view;
        _timer.Tick += (_, _) => Check();
        _debounce.Tick += (_, _) => { _debounce.Stop(); Platform.Current.ScheduleReminders(Upcoming(DateTime.Now)); };
    }

    /// <summary>Alle anstehenden, noch nicht abgelaufenen Erinnerungen aller Notizen.</summary>
    public List<ReminderInfo> Upcoming(DateTime from)
    {
        var list = new List<ReminderInfo>();
        foreach (var note in _view.AllNotes())
        {
            // Reminders up to one minute before `from` still count. The key includes the time's
            // ticks, so moving a reminder gives it a new key that can fire again. Encrypted notes
            // get a generic text instead of a body preview.
            if (note.Reminder is { } when && when > from.AddMinutes(-1))
                list.Add(new("n:" + note.Id + ":" + when.Ticks, note.Id, note.DisplayTitle,
                    note.Encrypted ? "Erinnerung" : Md.PlainText(note.Body, 120), when));
            // Einzeltermin in Aufgaben (mit Uhrzeit) — nur zukünftige
            foreach (var t in TaskScanner.Scan(note))
                if (!t.Done && t.HasTime && t.Due is { } due && due > from.AddMinutes(-1))
                    list.Add(new("t:" + note.Id + ":" + t.Line + ":" + due.Ticks, note.Id,
                        TaskScanner.CleanText(t.Text), "Aufgabe in „" + note.DisplayTitle + "“", due));
        }
        // Sorted by time, so the cap keeps the 64 soonest.
        return list.OrderBy(r => r.When).Take(64).ToList();
    }

    public void Start()
    {
        _lastCheck = DateTime.Now;
        // Mobile relies only on the scheduled platform alarms, so no polling timer runs there.
        if (!Platform.Current.IsMobile) _timer.Start();       // Wecker übernimmt das Handy
        Reschedule();
    }

    /// <summary>Bündelt viele Änderungen kurz hintereinander zu einer einzigen Neuplanung der
    /// Terminliste.</summary>
    public void Reschedule() { _debounce.Stop(); _debounce.Start(); }

    private void Check()
    {
        // The window is (last check − 1 s, now]. The fired set's Add returns false for keys
        // already seen, so overlapping windows never fire the same reminder twice. Example: a
        // check at 10:00:20 after one at 10:00:00 covers 09:59:59 through 10:00:20.
        var now = DateTime.Now;
        // kleiner Überhang, damit zu Sekundenbruchteilen liegende Erinnerungen noch gefeuert werden
        var due = Upcoming(_lastCheck.AddSeconds(-1))
                  .Where(r => r.When > _lastCheck.AddSeconds(-1) && r.When <= now && _fired.Add(r.Key))
                  .ToList();
        // The next check starts from here, so each span is examined once apart from the 1 s
        // overlap.
        _lastCheck = now;
        foreach (var r in due)
        {
            Platform.Current.Notify("🔔 " + r.Title, r.Text);
            _view.ShowReminderBanner(r);
        }
    }
}
