/*
 * Offers the account's Google calendars as a list of their Summary texts, in the order given, with
 * the first preselected. OK or Enter records the selected entry's Id and sets DialogResult.OK.
 * Cancel or Escape sets DialogResult.Cancel and leaves returnValue as it was, which is null unless
 * OK ran.
 */
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Calendar.v3.Data;

namespace System.Windows.Forms.Calendar
{
    /// <summary>
    /// Lets the user choose one of the account's Google calendars. OK sets returnValue to the chosen
    /// calendar's Id.
    /// </summary>
    public class ExternalCalendarSelect : Form
    {
        public string returnValue;

        private readonly IList<CalendarListEntry> calendars;
        private readonly ListBox calendarList = new ListBox { Dock = DockStyle.Fill };

        public ExternalCalendarSelect(IList<CalendarListEntry> calendarItems)
        {
            calendars = calendarItems;
            Text = "Choose a Google calendar";
            StartPosition = FormStartPosition.CenterParent;
            calendarList.Items.AddRange(calendars.Select(c => (object)c.Summary).ToArray());
            if (calendarList.Items.Count > 0)
                calendarList.SelectedIndex = 0;

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // Row i of the list box is calendars[i], so the selection maps back to an Id; with no
            // calendars nothing is selected and returnValue becomes null.
            ok.Click += (sender, e) => returnValue = calendarList.SelectedIndex < 0 ? null : calendars[calendarList.SelectedIndex].Id;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.Add(calendarList);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
