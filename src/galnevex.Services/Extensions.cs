namespace galnevex.Services.Extensions
{
    public static partial class StringExtensions
    {
        /// <summary>Trim that takes null (gives null).</summary>
        public static string SafeTrim(this string value)
        {
            return value == null ? null : value.Trim();
        }
    }
}
