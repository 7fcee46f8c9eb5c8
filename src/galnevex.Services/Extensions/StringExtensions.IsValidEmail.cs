/*
 * Accepts a text only if MailAddress parses it back to exactly the same address, with something
 * before the @ and a dot after it.
 */
using System.Net.Mail;

namespace galnevex.Services.Extensions
{
    public static partial class StringExtensions
    {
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
