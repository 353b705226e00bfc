// What a scheduler writes to push its appointments to Google Calendar, pull the calendar back and check it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms.Calendar;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

/// <summary>
/// Pushes two appointments for tomorrow to the primary calendar, pulls that calendar back and
/// prints it, then counts pushed items changed or deleted in Google.
/// </summary>
static class Program
{
    static void Main()
    {
        // A user who signed in to Google before: the stored token stands in for Google's sign-in page.
        var signIn = Path.Combine(Path.GetTempPath(), "pushpull-example-signin");
        // Wait finishes writing the token before any push; loggedInUser below names this same
        // folder.
        new FileDataStore(signIn).StoreAsync("user", new TokenResponse { AccessToken = "example", RefreshToken = "example" }).Wait();

        var args = new PushPullArgs
        {
            product = (int)Source.Google,
            loggedInUser = signIn,
            googleCalendarId = "primary",
            nameOrder = (int)SchedulerDB.NameOrder.FL
        };
        var tomorrow = DateTime.Today.AddDays(1);
        var items = new List<CalendarItem>
        {
            new CalendarItem(null) { firstName = "Ann", lastName = "Lee", companyName = "Lee Tax", street = "1 Main St",
                comment = "Bring receipts", StartDate = tomorrow.AddHours(9), EndDate = tomorrow.AddHours(10),
                appointmentColor = Color.FromArgb(220, 33, 39) },
            new CalendarItem(null) { firstName = "Bo", lastName = "Park", companyName = "Park & Co", street = "2 Elm St",
                comment = "Year-end review", StartDate = tomorrow.AddHours(11), EndDate = tomorrow.AddHours(12) }
        };

        foreach (var item in items)
        {
            // Only the first result is read; a failure is expected as a result whose title starts
            // with *ERROR, not as an exception.
            var pushed = new PushPull(args, item).SendAppt2Google()[0];
            if (pushed.title.StartsWith("*ERROR"))
            {
                Console.WriteLine(pushed.title);
                return;
            }
            // The checks at the end get only these items, so each must carry the event id, app and
            // colour id of its push.
            item.EventId = pushed.eventId;
            item.EventApp = pushed.eventApp;
            item.googlecolorid = pushed.googlecolorid;
            Console.WriteLine("Pushed {0} as event {1}", item.AllNames, pushed.eventId);
        }

        // An empty apptcolor prints as none, not as the #000000 that ToHex would give for its zero
        // channels.
        foreach (var pulled in new PushPull(args, items[0]).GetGoogleAppts())
            Console.WriteLine(pulled.title.StartsWith("*ERROR") ? pulled.title
                : string.Format("Pulled {0}: {1:g} to {2:g}, colour {3}", pulled.title, pulled.startdate, pulled.enddate,
                    pulled.apptcolor.IsEmpty ? "none" : CalendarColorTable.ToHex(pulled.apptcolor)));

        // On failure each check returns a single *ERROR entry, as the tests show, so a count of 1
        // may be an error rather than an edit.
        Console.WriteLine("Changed in Google: {0}", new PushPull(args).IsApptChangedInGoogle(items).Count);
        Console.WriteLine("Deleted in Google: {0}", new PushPull(args).IsApptDeletedInGoogle(items).Count);
    }
}
