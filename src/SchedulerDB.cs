namespace System.Windows.Forms.Calendar
{
    public class SchedulerDB
    {
        /// <summary>
        /// FL is "First Last", LF is "Last, First".
        /// </summary>
        public enum NameOrder
        {
            FL,
            LF
        }
    }
}
