namespace galnevex.Services.Extensions
{
    public static partial class StringExtensions
    {
        /// <summary>The text as an int; 0 when it is not a number.</summary>
        public static int ToInt(this string value)
        {
            int ret;
            // Null, blank, overflowing or non-numeric text all give 0, the same as "0" itself.
            return int.TryParse((value ?? "").Trim(), out ret) ? ret : 0;
        }
    }
}
