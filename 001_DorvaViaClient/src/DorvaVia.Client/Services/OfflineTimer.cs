using DorvaVia.Client.Compat;
using System.Windows.Threading;

namespace DorvaVia.Client.Services;

/// <summary>
/// What the timer of one company's support login is at: which guest it is working on, since
/// when, and what has been said over it so far. Expressed in UTC so a clock adjustment while
/// the program was closed does not change what was worked.
/// </summary>
public sealed class OfflineTimerState
{
    /// <summary>The guest's id, or the empty string when the work is not for a guest.</summary>
    public string GuestId { get; set; } = "";

    /// <summary>The guest's name at the time.</summary>
    public string GuestName { get; set; } = "";

    /// <summary>When the work began; persisted, so a closed program resumes against a moving clock and not a frozen one.</summary>
    public DateTime StartedUtc { get; set; }

    /// <summary>What will be logged with the time. Editable while it runs.</summary>
    public string Note { get; set; } = "";
}

/// <summary>
/// One per company's support login on the general computer. The timer lives in the settings
/// file like the rest of it, keyed by the login, so it survives the program closing and other
/// logins using the same computer cannot see or stop one another's work. The clock only reads
/// the clock: it never gives time a guest was not given.
/// </summary>
public sealed class OfflineTimer
{
    private readonly AppSettings _settings;
    private readonly string _key;
    private readonly Action _save;
    /// <summary>
    /// The interval only paces redrawing; Elapsed is read from the clock, so a late or missed tick
    /// loses no time.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    public OfflineTimer(AppSettings settings, string login, Action save)
    {
        _settings = settings;
        // The same login typed with different case or surrounding spaces finds the same timer.
        _key = login.Trim().ToLowerInvariant();
        _save = save;
        // The tick carries no time; listeners read Elapsed.
        _tick.Tick += (_, _) => Ticked?.Invoke();
        // A timer saved by an earlier run ticks again as soon as this login's timer is built.
        if (IsRunning) _tick.Start();
    }

    /// <summary>What is running for this login, or null, as the settings hold it.</summary>
    public OfflineTimerState? State => _settings.OfflineTimers.GetValueOrDefault(_key);

    public bool IsRunning => State is not null;        // the window asks this; the file is the truth
    public event Action? Changed;   // the strip appears or leaves
    public event Action? Ticked;      // the clock moved: one second at a time, only while the program is open

    /// <summary>Time worked since it started. Negative clock jumps are ignored rather than reported as negative work.</summary>
    public TimeSpan Elapsed => State is { } timer ? TimeSpan.FromTicks(Math.Max(0, (DateTime.UtcNow - timer.StartedUtc).Ticks)) : TimeSpan.Zero;

    /// <summary>What will be logged: the whole minutes worked, rounded the way people round them when they say "about twenty", and at least one.</summary>
    public int Minutes => (int)MathCompat.Clamp(Math.Round(Elapsed.TotalMinutes, MidpointRounding.AwayFromZero), 1, 720);

    /// <summary>Twelve hours is the largest reading the offline record keeps; a timer nobody stopped should say so instead of quietly logging the cap.</summary>
    public bool RanTooLong => Elapsed.TotalMinutes > 720;

    /// <summary>Starts the clock now for the given guest, if any, and saves it.</summary>
    public void Start(string guestId, string guestName, string note)
    {
        // Any timer already running for this login is replaced without being logged.
        _settings.OfflineTimers[_key] = new OfflineTimerState
        {
            GuestId = guestId, GuestName = guestName, StartedUtc = DateTime.UtcNow, Note = note
        };
        // Saved before the window hears of it, so a crash afterwards still leaves the timer in the
        // file.
        _save();
        _tick.Start();
        Changed?.Invoke();
    }

    /// <summary>Throws the timer away without logging it: nothing entered.</summary>
    public void Clear()
    {
        // When nothing was running, nothing is saved and no Changed is raised.
        if (!_settings.OfflineTimers.Remove(_key)) return;
        _save();
        _tick.Stop();
        Changed?.Invoke();
    }

    /// <summary>Stops the ticking; the saved timer keeps running, since work did not stop because a window was closed.</summary>
    public void Suspend() => _tick.Stop();

    /// <summary>What was said over it to this point, when there is one to be logged with. Written through the same copy the clock runs from, so closing or resuming the program keeps it like any other detail of the timer.</summary>
    public void ChangeNote(string note)
    {
        // With no timer running the note is dropped, not kept for the next one.
        if (State is not { } t) return;
        // State is the object held in the settings dictionary, so this change is what _save
        // writes.
        t.Note = note;
        _save();
    }
}
