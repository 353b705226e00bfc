/*
 * Provides a Mid string extension that returns a substring clipped to the text's end.
 */
namespace System.Windows.Forms.Calendar
{
    public static class Extensions
    {
        public static string Mid(this string text, int startIndex, int length)
        {
            int l = text.Length;
            // For example, length 5 from index 3 of "hello" clips to 2, giving "lo".
            if (startIndex + length > l)
                length = l - startIndex;

            if (length > 0)
                return text.Substring(startIndex, length);

            return string.Empty;
        }
    }
}
