using System.Drawing;

namespace System.Windows.Forms.Calendar
{
    public class CalendarColorTable
    {
        /// <summary>
        /// The colour of an HTML hex text such as "#a4bdfc".
        /// </summary>
        public static Color FromHex(string hex)
        {
            return ColorTranslator.FromHtml(hex);
        }

        /// <summary>
        /// The lower-case "#rrggbb" text of a colour, the form of Google's Background values.
        /// </summary>
        public static string ToHex(Color color)
        {
            return string.Format("#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
        }
    }
}
