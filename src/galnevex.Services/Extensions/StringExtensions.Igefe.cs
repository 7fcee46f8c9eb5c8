using System.Net.Mail;

namespace galnevex.Services.Extensions
{
    public static partial class StringExtensions
    {
        /// <summary>The text trimmed; "" for null.</summary>
        public static string SafeTrim(this string text)
        {
            return text == null ? "" : text.Trim();
        }

        public static bool IsValidEmail(this string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                return new MailAddress(email).Address == email && email.IndexOf('@') > 0 && email.Substring(email.IndexOf('@')).Contains(".");
            }
            catch (System.FormatException)
            {
                return false;
            }
        }
    }
}
