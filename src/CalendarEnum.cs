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
}
