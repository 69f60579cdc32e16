/*
 * Schedule tests: a schedule row's checks, day words and times, the slot running now and the
 * next one, ScheduleRules.Decide's order, and when a recording ends and which profile it joins.
 * 14 December 2026 is a Monday.
 */
namespace IaxTest.Tests;

public class ScheduleTests
{
    /// <summary>
    /// The date used falls on a Monday, so these times match the rows' default day.
    /// </summary>
    static DateTime Mon(int h, int m, int s = 0) => new(2026, 12, 14, h, m, s);

    /// <summary>
    /// The defaults make a valid row: Monday at 21:00 for 60 minutes.
    /// </summary>
    static ScheduledRecording Row(string days = "Mon", string start = "21:00", int minutes = 60) =>
        new() { Name = "Net", Node = "2000", Days = days, Start = start, Minutes = minutes };

    [Fact]
    public void ProblemNamesTheFirstFaultOfARow()
    {
        Assert.Null(Row().Problem());
        // A node field of two numbers separated by a space, and a start of "9.5", both pass.
        Assert.Null(new ScheduledRecording { Name = "Net", Node = "2000 1", Start = "9.5" }.Problem());
        // The blank name is reported before the bad node "x", so the checks run name first.
        Assert.Equal("needs a name", new ScheduledRecording { Name = " ", Node = "x" }.Problem());
        Assert.Equal("needs a node number", new ScheduledRecording { Name = "Net", Node = "2000a" }.Problem());
        Assert.Equal("needs a node number", new ScheduledRecording { Name = "Net", Node = " " }.Problem());
        // Rejected: "2130" has no colon and "24:00" is out of range.
        Assert.Equal("start time must be like 07:00 or 21:30", Row(start: "2130").Problem());
        Assert.Equal("start time must be like 07:00 or 21:30", Row(start: "24:00").Problem());
        Assert.Equal("days must be names like Mon,Tue or Weekdays", Row(days: "tue-thu s").Problem());
        // The limits are 5 and 600 minutes inclusive: 4 and 601 both fail.
        Assert.Equal("length must be 5 to 600 minutes", Row(minutes: 4).Problem());
        Assert.Equal("length must be 5 to 600 minutes", Row(minutes: 601).Problem());
    }

    [Theory]
    [InlineData("daily", "Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday")]
    [InlineData("M-F", "Monday,Tuesday,Wednesday,Thursday,Friday")]
    [InlineData("weekend", "Sunday,Saturday")]
    [InlineData("tu;thurs/Sunday", "Sunday,Tuesday,Thursday")]
    [InlineData("s,tue-thu", "")]
    public void DaySetReadsDayWords(string days, string expected)
    {
        // Sorting by DayOfWeek puts Sunday first, as in the expected strings.
        var set = Row(days: days).DaySet().OrderBy(d => d).Select(d => d.ToString());
        Assert.Equal(expected, string.Join(",", set));
    }

    [Fact]
    public void ActiveStartFindsTheSlotAcrossMidnightAndInTheEarlyWindow()
    {
        var late = Row(start: "23:30");
        // 23:30 plus 45 minutes is 00:15 on Tuesday, still inside the 60-minute slot; 00:30 is its
        // end and is excluded.
        Assert.Equal(Mon(23, 30), late.ActiveStart(Mon(23, 30).AddMinutes(45)));   // Tuesday 00:15
        Assert.Null(late.ActiveStart(Mon(23, 30).AddMinutes(60)));                  // the end is not in it
        // The second argument opens a slot early by that many seconds. 23:29 + 60 s reaches 23:30,
        // but 59 s does not.
        Assert.Null(late.ActiveStart(Mon(23, 29), 59));
        Assert.Equal(Mon(23, 30), late.ActiveStart(Mon(23, 29), 60));

        var tuesday = Row(days: "Tue", start: "00:00");
        // A 120 s window at Monday 23:59 reaches Tuesday's 00:00 slot.
        Assert.Equal(Mon(0, 0).AddDays(1), tuesday.ActiveStart(Mon(23, 59), 120));  // tomorrow's slot opens early
        Assert.Null(tuesday.ActiveStart(Mon(23, 59)));

        late.Enabled = false;
        Assert.Null(late.ActiveStart(Mon(23, 45)));
    }

    [Fact]
    public void NextStartIsStrictlyAfterNow()
    {
        var row = Row(days: "Mon,Wed");
        Assert.Equal(Mon(21, 0), row.NextStart(Mon(20, 59)));
        Assert.Equal(Mon(21, 0).AddDays(2), row.NextStart(Mon(21, 0)));
        // A row of zero minutes has no next start.
        Assert.Null(Row(minutes: 0).NextStart(Mon(20, 0)));
    }

    /// <summary>
    /// Iax keeps the default kind and App is an appauth profile; the decision cases tell the two
    /// apart.
    /// </summary>
    static readonly NodeProfile Iax = new() { Name = "iax" }, App = new() { Name = "app", Kind = "appauth" };

    [Theory]
    [InlineData(true, true, true, true, null, null, "skip", ScheduleAction.RecordHere)]      // on target wins over all
    [InlineData(false, true, false, true, null, null, "switch", ScheduleAction.Wait)]        // mid-switch
    [InlineData(false, false, false, false, null, null, "skip", ScheduleAction.SkipNoProfile)]
    [InlineData(false, false, false, false, "iax", null, "skip", ScheduleAction.SkipIaxProfile)]
    [InlineData(false, false, false, false, "app", null, "skip", ScheduleAction.Connect)]
    [InlineData(true, false, false, true, "app", "app", "swtich", ScheduleAction.SkipBusy)]   // a typo never switches
    [InlineData(true, false, false, false, "app", "app", "switch", ScheduleAction.SkipBusy)] // connected through IAX
    [InlineData(true, false, false, true, null, "app", "Switch", ScheduleAction.Switch)]      // the connected node's profile
    [InlineData(true, false, true, true, "iax", "iax", "switch", ScheduleAction.SkipIaxProfile)] // keyed but nothing usable
    [InlineData(true, false, true, true, "app", "iax", "switch", ScheduleAction.Wait)]        // keyed
    public void DecideChecksInOrder(bool connected, bool changing, bool keyed, bool callsAnyNode,
        string? profile, string? connectedProfile, string whenBusy, ScheduleAction expected)
    {
        // Maps the names in the rows to the two profiles, and anything else to null.
        NodeProfile? P(string? name) => name switch { "iax" => Iax, "app" => App, _ => null };
        // onTarget is taken from the expected result, so it is true only in the RecordHere row.
        Assert.Equal(expected, ScheduleRules.Decide(connected, changing, onTarget: expected == ScheduleAction.RecordHere,
            callsAnyNode, keyed, P(profile), P(connectedProfile), whenBusy));
    }

    [Fact]
    public void ShouldEndWaitsForTheSlotQuietOrRunOverAndNeverWhileKeyed()
    {
        var o = new RecordingSettings();         // quiet 120 s, run over 30 min
        DateTime end = Mon(22, 0);
        // End 22:00: at 21:59 the slot is still running.
        Assert.False(o.ShouldEnd(Mon(21, 59), end, Mon(21, 0), keyed: false));
        // Last sound at 22:03: one quiet minute at 22:04 is too few, and two minutes at 22:05
        // reach the 120 s.
        Assert.False(o.ShouldEnd(Mon(22, 4), end, Mon(22, 3), keyed: false));
        Assert.True(o.ShouldEnd(Mon(22, 5), end, Mon(22, 3), keyed: false));
        // 22:30 is 30 minutes past the end, so the run-over limit ends it even with sound just
        // heard.
        Assert.True(o.ShouldEnd(Mon(22, 30), end, Mon(22, 30), keyed: false));
        // Keyed holds the recording open even past the run-over limit.
        Assert.False(o.ShouldEnd(Mon(22, 40), end, Mon(22, 0), keyed: true));
        o.RunOverMinutes = 0;
        Assert.True(o.ShouldEnd(Mon(22, 0), end, Mon(22, 0), keyed: false));
    }

    [Fact]
    public void ProfileForPrefersTheRowThenTheSettingThenTheSelected()
    {
        NodeProfile a = new() { Name = "A" }, b = new() { Name = "B" }, selected = new() { Name = "S" };
        var all = new[] { a, b, selected };
        var o = new RecordingSettings { ScheduleProfile = "A" };
        Assert.Same(b, o.ProfileFor(all, selected, new ScheduledRecording { Profile = "B" }));
        // "b" does not match "B", so the setting's "A" is used.
        Assert.Same(a, o.ProfileFor(all, selected, new ScheduledRecording { Profile = "b" }));   // case matters
        // An unknown setting falls back to the selected profile.
        Assert.Same(selected, new RecordingSettings { ScheduleProfile = "gone" }.ProfileFor(all, selected));
        Assert.Same(selected, new RecordingSettings().ProfileFor(all, selected, new ScheduledRecording()));
    }
}
