/*
 * Event data holding a start date and end date, both fixed by the constructor.
 */
using System;
using System.Collections.Generic;

namespace System.Windows.Forms.Calendar
{
    public class MonthItemsRequestedEventArgs : EventArgs
    {
        public readonly DateTime StartDate;
        public readonly DateTime EndDate;
        /// <summary>
        /// The constructor leaves this null, and it is writable, so whoever handles the event can
        /// assign it.
        /// </summary>
        public IList<CalendarItem> Items;

        public MonthItemsRequestedEventArgs(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }
    }
}
