/*
 * Splits a full name into first, middle and last parts for the request record.
 */
using galnevex.Services.Extensions;
using System;
using System.Linq;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaApiName
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleNames { get; set; }

        /// <summary>
        /// Splits the trimmed name on single spaces. "Ana Maria Sousa Lima" gives Ana, "Maria
        /// Sousa" and Lima, and a single word sets only FirstName. Blank input leaves all three
        /// properties unchanged.
        /// </summary>
        public void SetNames(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return;
            }
            var items = fullName.SafeTrim().Split(' ');
            if (items.Length > 0)
            {
                FirstName = items[0].SafeTrim();
            }

            if (items.Length > 1)
            {
                LastName = items[items.Length - 1].SafeTrim();
            }

            if (items.Length > 2)
            {
                MiddleNames = String.Join(" ", items.Skip(1).Take(items.Length - 2)).SafeTrim();
            }
        }
    }
}
