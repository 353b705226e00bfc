using System.Windows.Forms;
namespace System.Windows.Forms.Calendar
{
	internal class CalendarEnum
	{
		public CalendarEnum()
		{
		}
	}
	public enum Recurrence
	{
		OneTime,
		Daily,
		Weekly,
		Monthly,
		/// <summary>
		/// Yearly precedes Quarterly, so numeric order doesn't follow frequency.
		/// </summary>
		Yearly,
		Quarterly,
		SemiAnnually
	}
	/// <summary>
	/// Where an appointment was sent; CalendarItem.EventApp holds the number as text.
	/// </summary>
	public enum Source
	{
		Google = 1,
		Outlook = 2
	}
}
