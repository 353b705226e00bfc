/*
 * Checks PushPull's Google paths end to end. Each test goes through PushPull, then reads or alters
 * the same calendar directly through its own CalendarService, which plays a person using Google's
 * pages. Every service shares one calendar store for the run, and the signed-in tests all write
 * the same sign-in folder, so events from other tests remain. That is why each test picks out its
 * own events by id instead of counting. NotSignedIn drives the failure paths, which are expected
 * as an "*ERROR: Authorization timed out." entry or an exception with that message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms.Calendar;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Xunit;

public class GoogleJobsTests
{
    // Google's own pages, where a person changes the calendar by hand.
    private static readonly CalendarService google = new CalendarService(new BaseClientService.Initializer());
    private static readonly DateTime tomorrow = DateTime.Today.AddDays(1);

    // A user who signed in before: the stored token stands in for Google's sign-in page.
    private static PushPullArgs SignedIn()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pushpull-tests-signin");
        new FileDataStore(folder).StoreAsync("user", new TokenResponse { AccessToken = "test", RefreshToken = "test" }).Wait();
        return new PushPullArgs { product = 1, loggedInUser = folder, googleCalendarId = "primary", nameOrder = (int)SchedulerDB.NameOrder.FL };
    }

    // A scheduler with no Google sign-in store: the sign-in fails at once.
    private static PushPullArgs NotSignedIn()
    {
        return new PushPullArgs { product = 1, googleCalendarId = "primary" };
    }

    private static CalendarItem Item(string firstName, DateTime start, Color color = default(Color), string group = null)
    {
        return new CalendarItem(null)
        {
            firstName = firstName, lastName = "Lee", companyName = "Lee Tax", street = "1 Main St", comment = "Bring receipts",
            StartDate = start, EndDate = start.AddHours(1), appointmentColor = color, groupGUID = group
        };
    }

    // Pushes the item and keeps on it what the scheduler keeps of the result.
    private static CalendarItem Pushed(CalendarItem item, PushPullArgs args = null)
    {
        // Assert.Single demands one result for one item; an *ERROR result would pass too, so the
        // callers' lookups by event id catch a failed push.
        var pushed = Assert.Single(new PushPull(args ?? SignedIn(), item).SendAppt2Google());
        item.EventId = pushed.eventId;
        item.EventApp = pushed.eventApp;
        item.googlecolorid = pushed.googlecolorid;
        return item;
    }

    private static Event Stored(string eventId)
    {
        return google.Events.List("primary").Execute().Items.SingleOrDefault(e => e.Id == eventId);
    }

    private static void EditInGoogle(string eventId, Action<Event> edit)
    {
        // Stored hands back a copy, so the edit reaches the calendar only through the Update that
        // follows.
        var e = Stored(eventId);
        edit(e);
        google.Events.Update(e, "primary", eventId).Execute();
    }

    [Fact]
    public void PushStoresTheItemAsAnEventWithTheNearestColour()
    {
        // Event colour 11 is (0xdc, 0x21, 0x27), as the palette test shows; (220, 30, 40) is 3 off
        // in green and 1 in blue, and the test expects that id.
        var item = Pushed(Item("Ann", tomorrow.AddHours(9), Color.FromArgb(220, 30, 40)));

        Assert.Equal("1", item.EventApp);
        var e = Stored(item.EventId);
        // Summary joins first name, last name and company in FL order: "Ann", "Lee", "Lee Tax"
        // give "Ann Lee Lee Tax".
        Assert.Equal(new[] { "Ann Lee Lee Tax", "1 Main St", "Bring receipts", "11" }, new[] { e.Summary, e.Location, e.Description, e.ColorId });
        Assert.Equal(item.StartDate, e.Start.DateTime);
        Assert.Equal(item.EndDate, e.End.DateTime);
    }

    [Fact]
    public void PushWithoutOwnColourTakesTheGroupColourOrNone()
    {
        var args = SignedIn();
        args.groupApptColor = Color.FromArgb(80, 180, 70);

        // Only the item with a groupGUID is expected to take the group colour, as id 10; the one
        // with neither colour nor group gets no ColorId.
        Assert.Equal("10", Stored(Pushed(Item("Grp", tomorrow.AddHours(10), group: "g1"), args).EventId).ColorId);
        Assert.Null(Stored(Pushed(Item("Plain", tomorrow.AddHours(10)), args).EventId).ColorId);
    }

    [Fact]
    public void PullGivesTheEventsFromTodayOn()
    {
        var day = DateTime.Today.AddDays(2);
        // Written straight into the calendar, two days ahead so it falls inside the pull, which
        // starts today.
        var timed = google.Events.Insert(new Event
        {
            Summary = "Timed", Location = "2 Elm St", Description = "Call first", ColorId = "5",
            Start = new EventDateTime { DateTime = day.AddHours(8) }, End = new EventDateTime { DateTime = day.AddHours(9) }
        }, "primary").Execute();
        // All-day ends are exclusive: Date day+2 covers day and day+1, so the pull is expected to
        // end it at 23:59:59 of day+1.
        var allDay = google.Events.Insert(new Event
        {
            Summary = "All day",
            Start = new EventDateTime { Date = day.ToString("yyyy-MM-dd") }, End = new EventDateTime { Date = day.AddDays(2).ToString("yyyy-MM-dd") }
        }, "primary").Execute();
        var past = Pushed(Item("Past", DateTime.Today.AddDays(-3)));

        var pulled = new PushPull(SignedIn(), new CalendarItem(null)).GetGoogleAppts();

        var t = pulled.Single(p => p.eventId == timed.Id);
        Assert.Equal(new[] { "Timed", "2 Elm St", "Call first", "5", "1" }, new[] { t.title, t.location, t.description, t.googlecolorid, t.eventApp });
        // ToArgb compares the colour value alone, leaving out the name and known-colour state that
        // Color equality also weighs.
        Assert.Equal(Color.FromArgb(0xfb, 0xd7, 0x5b).ToArgb(), t.apptcolor.ToArgb());
        Assert.Equal(day.AddHours(9), t.enddate);
        var a = pulled.Single(p => p.eventId == allDay.Id);
        Assert.Equal(day, a.startdate);
        Assert.Equal(day.AddDays(2).AddSeconds(-1), a.enddate);
        Assert.DoesNotContain(pulled, p => p.eventId == past.EventId);
    }

    [Fact]
    public void PullAskingWhichCalendarUsesThePreferredOneWithoutTheDialog()
    {
        var args = SignedIn();
        // ASKWHICH asks for a choice; with PreferredGoogleCalendar set, the test expects that
        // calendar to be taken and written back to googleCalendarId.
        args.googleCalendarId = "ASKWHICH";
        var pp = new PushPull(args, new CalendarItem(null)) { PreferredGoogleCalendar = "primary" };

        var pulled = pp.GetGoogleAppts();

        Assert.Equal("primary", pp.googleCalendarId);
        Assert.DoesNotContain(pulled, p => p.title != null && p.title.StartsWith("*ERROR"));
    }

    [Fact]
    public void UpdateReplacesTheEventAndFailsForAnUnknownOne()
    {
        var item = Pushed(Item("Upd", tomorrow.AddHours(13)));
        item.street = "9 New Rd";
        item.StartDate = item.StartDate.AddHours(1);

        Assert.True(new PushPull(SignedIn(), item).UpdateGoogleAppt(item));
        Assert.Equal("9 New Rd", Stored(item.EventId).Location);
        Assert.Equal(item.StartDate, Stored(item.EventId).Start.DateTime);

        // The calendar answers an unknown id with a 404; UpdateGoogleAppt is expected to return
        // false rather than throw.
        item.EventId = "no-such-event";
        Assert.False(new PushPull(SignedIn(), item).UpdateGoogleAppt(item));
    }

    [Fact]
    public void DeleteRemovesTheEvent()
    {
        var item = Pushed(Item("Del", tomorrow.AddHours(14)));

        new PushPull(SignedIn()).DeleteGoogleAppt(item.EventId);

        Assert.Null(Stored(item.EventId));
        // Without a sign-in the delete fails with the cause, not a null reference.
        Assert.Equal("Authorization timed out.", Assert.Throws<InvalidOperationException>(() => new PushPull(NotSignedIn()).DeleteGoogleAppt(item.EventId)).Message);
    }

    [Fact]
    public void ChangedGivesOnlyTheItemsEditedInGoogle()
    {
        // Kept has its own colour, so a colour id that round-trips must not count as a change;
        // only the Location edit should.
        var kept = Pushed(Item("Kept", tomorrow.AddHours(15), Color.FromArgb(220, 30, 40)));
        var edited = Pushed(Item("Edited", tomorrow.AddHours(16)));
        EditInGoogle(edited.EventId, e => e.Location = "5 Moved Ave");

        var changed = Assert.Single(new PushPull(SignedIn()).IsApptChangedInGoogle(new List<CalendarItem> { kept, edited }));

        Assert.Equal(new[] { edited.EventId, "Edited", "5 Moved Ave" }, new[] { changed.eventId, changed.firstName, changed.location });
        // Without a sign-in this check returns one *ERROR entry instead of throwing as
        // DeleteGoogleAppt does.
        Assert.Equal("*ERROR: Authorization timed out.", Assert.Single(new PushPull(NotSignedIn()).IsApptChangedInGoogle(new List<CalendarItem> { kept, edited })).title);
    }

    [Fact]
    public void AnAllDayChangeTakenIntoTheItemIsNotReportedAgain()
    {
        var item = Pushed(Item("AllDay", tomorrow.AddHours(9)));
        EditInGoogle(item.EventId, e =>
        {
            // Turns the timed event into an all-day one for tomorrow only; End is the next day
            // because all-day ends are exclusive.
            e.Start = new EventDateTime { Date = tomorrow.ToString("yyyy-MM-dd") };
            e.End = new EventDateTime { Date = tomorrow.AddDays(1).ToString("yyyy-MM-dd") };
        });

        var changed = Assert.Single(new PushPull(SignedIn()).IsApptChangedInGoogle(new List<CalendarItem> { item }));
        // Taking the reported times gives an end of tomorrow 23:59:59, and with those the item
        // must match the event again.
        item.StartDate = changed.startdate;
        item.EndDate = changed.enddate;

        Assert.Equal(tomorrow.AddDays(1).AddSeconds(-1), item.EndDate);
        Assert.Empty(new PushPull(SignedIn()).IsApptChangedInGoogle(new List<CalendarItem> { item }));
    }

    [Fact]
    public void DeletedGivesTheItemsWhoseEventIsGoneOlderOnesIncluded()
    {
        // Both lie days before today, outside the pull's range, yet the deletion check must still
        // find the missing one.
        var old = Pushed(Item("Old", DateTime.Today.AddDays(-10)));
        var gone = Pushed(Item("Gone", DateTime.Today.AddDays(-5)));
        gone.recordNumber = 42;
        google.Events.Delete("primary", gone.EventId).Execute();

        var deleted = Assert.Single(new PushPull(SignedIn()).IsApptDeletedInGoogle(new List<CalendarItem> { old, gone }));

        Assert.True(deleted.deleted);
        // The result carries the item's recordNumber, 42 here, which links it back to the item it
        // came from.
        Assert.Equal(42, deleted.recordNumber);
        var failed = Assert.Single(new PushPull(NotSignedIn()).IsApptDeletedInGoogle(new List<CalendarItem> { old, gone }));
        Assert.Equal("*ERROR: Authorization timed out.", failed.title);
        Assert.False(failed.deleted);
    }

    [Fact]
    public void PaletteColoursByIdAndEmptyForAnUnknownId()
    {
        var pp = new PushPull(SignedIn());

        // Calendar and event colours are separate palettes: id 1 is read from Calendar, id 11 from
        // Event__, and an id in neither gives Color.Empty.
        Assert.Equal(Color.FromArgb(0xac, 0x72, 0x5e).ToArgb(), pp.FindGoogleCalendarColor(google.Colors, "1").ToArgb());
        Assert.Equal(Color.FromArgb(0xdc, 0x21, 0x27).ToArgb(), pp.FindGoogleEventColor(google.Colors, "11").ToArgb());
        Assert.True(pp.FindGoogleCalendarColor(google.Colors, "99").IsEmpty);
        Assert.True(pp.FindGoogleEventColor(google.Colors, "99").IsEmpty);
    }
}
