/*
 * Holds one row of the unattended recording schedule. Problem validates the row, and both time
 * queries return null for a disabled or invalid row. ActiveStart and NextStart combine DaySet and
 * TryStart on the local date to find the slot that is running now or the next one. RunKey gives
 * each run a key built from the name and the start minute. Copy is a memberwise clone, and since
 * every member is a value or a string, editing the copy leaves the original unchanged.
 */
namespace IaxTest;

// Recording Manager: join a node and record a net unattended. Weekly nets are
// the whole point, so the start is a day list plus a wall time in the
// computer's own local clock rather than a cron string.
public sealed class ScheduledRecording
{
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "";
    public string Node { get; set; } = "";          // AllStar node number
    public string Days { get; set; } = "Mon";       // "Mon,Wed,Fri" or "Weekdays" etc
    public string Start { get; set; } = "21:00";    // local, HH:mm
    public int Minutes { get; set; } = 60;
    public bool Podcast { get; set; } = true;
    public string Profile { get; set; } = "";       // node label to join; empty = the one selected

    public static readonly string[] DayNames =
        { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    public bool TryStart(out TimeSpan start)
    {
        start = default;
        // Either ':' or '.' separates hours and minutes, so "21.30" and "9:5" (09:05) are
        // accepted, while "2130" fails because it has only one part.
        var p = Start.Trim().Split(':', '.');
        if (p.Length != 2 || !int.TryParse(p[0], out var h) || !int.TryParse(p[1], out var m)) return false;
        if (h is < 0 or > 23 || m is < 0 or > 59) return false;
        start = new TimeSpan(h, m, 0);
        return true;
    }

    public HashSet<DayOfWeek> DaySet()
    {
        var set = new HashSet<DayOfWeek>();
        // Tokens may be separated by commas, spaces, semicolons or slashes, so "Mon Wed" gives
        // Monday and Wednesday.
        foreach (var raw in Days.Split(new[] { ',', ' ', ';', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Other tokens match by a prefix of at least two letters against the short or full day
            // name, and the first hit wins. So "tu" gives Tuesday, "thurs" gives Thursday, and "s"
            // is ignored as too short. Unknown tokens, such as "tue-thu", are skipped silently.
            var t = raw.Trim().ToLowerInvariant();
            if (t is "daily" or "every" or "all") for (int i = 0; i < 7; i++) set.Add((DayOfWeek)i);
            else if (t is "weekdays" or "weekday" or "m-f" or "mon-fri")
                for (int i = 1; i <= 5; i++) set.Add((DayOfWeek)i);
            else if (t is "weekends" or "weekend") { set.Add(DayOfWeek.Saturday); set.Add(DayOfWeek.Sunday); }
            else for (int i = 0; i < 7; i++)
                    if (t.Length >= 2 && (DayNames[i].ToLowerInvariant().StartsWith(t) ||
                                          ((DayOfWeek)i).ToString().ToLowerInvariant().StartsWith(t)))
                    { set.Add((DayOfWeek)i); break; }
        }
        return set;
    }

    // Null when the row can run; otherwise why it cannot.
    public string? Problem()
    {
        if (Name.Trim().Length == 0) return "needs a name";
        // The node needs at least one digit and nothing but digits and spaces. "2000 1" passes,
        // and NodeDigits gives "20001"; "2000a" fails.
        if (!Node.Any(char.IsDigit) || Node.Any(c => !char.IsDigit(c) && c != ' '))
            return "needs a node number";
        if (!TryStart(out _)) return "start time must be like 07:00 or 21:30";
        if (DaySet().Count == 0) return "days must be names like Mon,Tue or Weekdays";
        if (Minutes is < 5 or > 600) return "length must be 5 to 600 minutes";
        return null;
    }

    public string NodeDigits => new(Node.Where(char.IsDigit).ToArray());

    // The start time that is currently in progress, or null. earlySeconds lets
    // the recorder begin connecting before the official time.
    public DateTime? ActiveStart(DateTime now, int earlySeconds = 0)
    {
        if (!Enabled || Problem() is not null || !TryStart(out var t)) return null;
        var days = DaySet();
        // A net that straddles midnight still counts after the date rolls over.
        for (int back = 1; back >= -1; back--)
        {
            // back = 1, 0 and -1 check yesterday, today and tomorrow. For example, a Monday 23:30
            // slot of 60 minutes is found at Tuesday 00:15 through yesterday. Tomorrow lets an
            // early window open before midnight.
            var day = now.Date.AddDays(-back);
            if (!days.Contains(day.DayOfWeek)) continue;
            var start = day + t;
            // The window runs from start minus earlySeconds up to, but not including, start plus
            // Minutes. So 21:00 for 60 minutes with 60 s early covers 20:59:00 to just before
            // 22:00.
            if (now >= start.AddSeconds(-earlySeconds) && now < start.AddMinutes(Minutes))
                return start;
        }
        return null;
    }

    // Next start time after this moment, looking up to two weeks ahead.
    public DateTime? NextStart(DateTime now)
    {
        if (!Enabled || Problem() is not null || !TryStart(out var t)) return null;
        var days = DaySet();
        // Today is included. A start exactly equal to now is not "after" it, so the next matching
        // day is returned instead.
        for (int i = 0; i <= 14; i++)
        {
            var day = now.Date.AddDays(i);
            if (!days.Contains(day.DayOfWeek)) continue;
            var start = day + t;
            if (start > now) return start;
        }
        return null;
    }

    // One key per scheduled run so the same time is not started twice in the
    // same minute if the poll lands on it twice.
    public string RunKey(DateTime start) => $"{Name.Trim().ToLowerInvariant()}|{start:yyyy-MM-dd HH:mm}";

    public ScheduledRecording Copy() => (ScheduledRecording)MemberwiseClone();
}
