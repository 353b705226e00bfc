/*
 * Tests for PushPull's sync helpers, run against a live Outlook Application. Each test creates its
 * own Outlook session categories and a fixed appointment built by OutlookItem, then checks
 * IsEqual, ConvertOutlookColor or FindOutlookEventColor against it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms.Calendar;
using Microsoft.Office.Interop.Outlook;
using Xunit;

public class OutlookJobsTests
{
    /// <summary>
    /// The colour-to-category expectations further down depend on the SchedulerColors.csv copied
    /// beside the test binaries.
    /// </summary>
    private static readonly PushPullArgs args = new PushPullArgs { colorsFile = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SchedulerColors.csv")) };
    /// <summary>
    /// Tomorrow at 09:00, fixed when the class loads, so every item in a run shares the same start
    /// and end.
    /// </summary>
    private static readonly DateTime start = DateTime.Today.AddDays(1).AddHours(9);
    private static readonly Color red = Color.FromArgb(0xe7, 0xa1, 0xa2);

    private static AppointmentItem OutlookItem(Application outlook)
    {
        var o = (AppointmentItem)outlook.CreateItem(OlItemType.olAppointmentItem);
        // The subject is the first name, last name and company joined with spaces, so an unedited
        // item matches the CalendarItem built in Changed.
        o.Subject = "Ann Lee Lee Tax";
        o.Location = "1 Main St";
        o.Body = "Bring receipts";
        o.Start = start;
        o.End = start.AddHours(1);
        o.Categories = "Red";
        return o;
    }

    // Whether IsEqual reports the appointment changed against its Outlook item after the edit.
    private static bool Changed(string apptType, bool imported, Action<AppointmentItem> edit = null, string company = "Lee Tax")
    {
        var outlook = new Application();
        outlook.Session.Categories.Add("Red", 1);
        outlook.Session.Categories.Add("Orange", 2);
        // Each field mirrors a property set in OutlookItem, so only the edit passed in can make
        // the two differ.
        var item = new CalendarItem(null)
        {
            EventApp = "2", apptType = apptType, imported = imported, firstName = "Ann", lastName = "Lee", companyName = "Lee Tax",
            street = "1 Main St", comment = "Bring receipts", StartDate = start, EndDate = start.AddHours(1), appointmentColor = red
        };
        var o = OutlookItem(outlook);
        edit?.Invoke(o);
        // The company argument is used only here, so a test can change the subject line without
        // changing the CalendarItem.
        var subject = new PushPull.SubjectLine { Fname = "Ann", Lname = "Lee", Cname = company, OSubject = o.Subject };
        return new PushPull(args, item).IsEqual(subject, item, o);
    }

    [Fact]
    public void IsEqualReportsOnlyAnOutlookItemThatDiffers()
    {
        // Each field edit runs for both a "C" appointment type and a null one.
        foreach (var apptType in new[] { "C", null })
        {
            Assert.False(Changed(apptType, false));
            Assert.True(Changed(apptType, false, o => o.Subject = "Bo Park"));
            Assert.True(Changed(apptType, false, o => o.Location = "9 New Rd"));
            Assert.True(Changed(apptType, false, o => o.Body = "Call first"));
            Assert.True(Changed(apptType, false, o => o.Start = o.Start.AddHours(-1)));
            Assert.True(Changed(apptType, false, o => o.End = o.End.AddHours(1)));
            Assert.True(Changed(apptType, false, o => o.Categories = "Orange"));
        }
        // An imported appointment is compared on the item's company property, not on the built names.
        Assert.False(Changed(null, true, o => o.Subject = "Lee Tax"));
        // The Outlook item is unedited, yet a company of "Park & Co" is expected to count as a
        // change.
        Assert.True(Changed(null, true, company: "Park & Co"));
    }

    [Fact]
    public void ConvertOutlookColorGivesTheCategoryOfTheFileColour()
    {
        var outlook = new Application();
        outlook.Session.Categories.Add("Tax clients", 5);
        outlook.Session.Categories.Add("Groups", 23);
        var o = OutlookItem(outlook);
        var pp = new PushPull(args, new CalendarItem(null));

        Assert.Equal("Red", pp.ConvertOutlookColor(o, red, Color.Empty, null));
        // The repeated call, together with the count of three below, expects the "Red" lookup to
        // add one category only once.
        Assert.Equal("Red", pp.ConvertOutlookColor(o, red, Color.Empty, null));
        Assert.Equal("Tax clients", pp.ConvertOutlookColor(o, Color.FromArgb(0x78, 0xd1, 0x68), Color.Empty, null));
        // With no appointment colour, the second colour and the "g1" argument are expected to
        // resolve to "Groups".
        Assert.Equal("Groups", pp.ConvertOutlookColor(o, Color.Empty, Color.FromArgb(40, 90, 160), "g1"));
        // A colour with no match is expected to give an empty string rather than a new category.
        Assert.Equal("", pp.ConvertOutlookColor(o, Color.FromArgb(1, 2, 3), Color.Empty, null));
        Assert.Equal(3, outlook.Session.Categories.Cast<Category>().Count());
    }

    [Fact]
    public void FindOutlookEventColorGivesTheFirstCategorysNumber()
    {
        var outlook = new Application();
        outlook.Session.Categories.Add("Red", 1);
        outlook.Session.Categories.Add("Tax clients", 5);
        var o = OutlookItem(outlook);
        var pp = new PushPull(args, new CalendarItem(null));

        o.Categories = "Tax clients, Red";
        // With two categories listed, the colour number of the first one, "Tax clients", is
        // expected.
        Assert.Equal(5, pp.FindOutlookEventColor(o));
        o.Categories = null;
        // With no categories, -1 is expected.
        Assert.Equal(-1, pp.FindOutlookEventColor(o));
    }
}
