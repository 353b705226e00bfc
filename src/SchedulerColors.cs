using System.Drawing;
using FileHelpers;

namespace System.Windows.Forms.Calendar
{
    /// <summary>
    /// A row of the colours file (SchedulerColors.csv): the Outlook category colour number, its colour as
    /// "#rrggbb", and the name given to a new Outlook category of that colour.
    /// </summary>
    [DelimitedRecord(",")]
    public class SchedulerColors
    {
        public int imageIndex;

        [FieldConverter(typeof(HexColorConverter))]
        public Color imageRgb;

        public string appointmentColor;

        public class HexColorConverter : ConverterBase
        {
            public override object StringToField(string from)
            {
                return CalendarColorTable.FromHex(from);
            }

            public override string FieldToString(object fieldValue)
            {
                return CalendarColorTable.ToHex((Color)fieldValue);
            }
        }
    }
}
