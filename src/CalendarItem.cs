/*
 * Holds one appointment of the scheduler. Names, address, comment and colour sit in public fields,
 * and start and end are properties. A push leaves the Google event id, app and colour id on the
 * item.
 */
using System.Drawing;

namespace System.Windows.Forms.Calendar
{
    /// <summary>
    /// An appointment on a Calendar.
    /// </summary>
    public class CalendarItem
    {
        public string firstName;
        public string lastName;
        public string companyName;
        public string comment;
        public string street;
        public string apptType;
        public string googlecolorid;
        public string groupGUID;
        public Color appointmentColor;
        public bool exported;
        public bool imported;
        public bool deleted;
        public int recordNumber;

        public CalendarItem(Calendar calendar)
        {
            Calendar = calendar;
        }

        public Calendar Calendar { get; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string EventApp { get; set; }
        public string EventId { get; set; }

        /// <summary>
        /// The names as one line in first-last order, as PushPull.AllNames builds them.
        /// </summary>
        public string AllNames
        {
            // A PushPull built without arguments does the joining, so no nameOrder from any
            // PushPullArgs reaches it.
            get { return new PushPull().AllNames(firstName, lastName, companyName); }
        }
    }
}
