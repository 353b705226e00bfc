using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.Calendar
{
    /// <summary>
    /// The colours of Google's event colour ids "1" to "11".
    /// </summary>
    public class GoogleColor
    {
        private static readonly Dictionary<string, string> eventColors = new Dictionary<string, string>
        {
            { "1", "#a4bdfc" }, { "2", "#7ae7bf" }, { "3", "#dbadff" }, { "4", "#ff887c" },
            { "5", "#fbd75b" }, { "6", "#ffb878" }, { "7", "#46d6db" }, { "8", "#e1e1e1" },
            { "9", "#5484ed" }, { "10", "#51b749" }, { "11", "#dc2127" }
        };

        private Color returnColor;

        /// <summary>
        /// Sets the colour of the colour id; an unknown id gives Color.Empty.
        /// </summary>
        public void SetReturnColor(string colorId)
        {
            returnColor = eventColors.TryGetValue(colorId, out var hex) ? CalendarColorTable.FromHex(hex) : Color.Empty;
        }

        public Color GetReturnColor()
        {
            return returnColor;
        }
    }
}
