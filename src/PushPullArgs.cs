using System.Drawing;
using System.IO;

namespace System.Windows.Forms.Calendar
{
    /// <summary>
    /// What the scheduler hands to PushPull.
    /// </summary>
    public class PushPullArgs
    {
        public int direction;
        /// <summary>
        /// 1 = Google, 2 = Outlook.
        /// </summary>
        public int product;
        public string userName;
        public string password;
        /// <summary>
        /// The folder of the Google sign-in store.
        /// </summary>
        public string loggedInUser;
        /// <summary>
        /// A calendar id, or ASKWHICH or empty to let the user choose.
        /// </summary>
        public string googleCalendarId;
        public FileInfo colorsFile;
        /// <summary>
        /// An int of SchedulerDB.NameOrder.
        /// </summary>
        public int nameOrder;
        public Color groupApptColor;
    }
}
