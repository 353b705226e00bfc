namespace System.Windows.Forms.Calendar
{
    /// <summary>
    /// The calendar control that CalendarItems belong to.
    /// </summary>
    public class Calendar : Control
    {
    }
}
