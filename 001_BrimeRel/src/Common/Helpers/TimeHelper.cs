using System;
using System.Globalization;

namespace BrimeRel.Services
{
    /// <summary>The day of the share counter, kept in the Preferences as text ("shareDate").</summary>
    public class TimeHelper
    {
        private const string ShareFormat = "yyyy-MM-dd";

        /// <summary>What CompareDate answers when the second date is after the first.</summary>
        public const int Timeafter = 1;

        public string GetCurrentDateTimeShareFormat()
        {
            return DateTime.Now.ToString(ShareFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>Timeafter when date2 is after date1, 0 when they are the same day, -1 when it is before.</summary>
        public static int CompareDate(string date1, string date2)
        {
            DateTime first = DateTime.ParseExact(date1, ShareFormat, CultureInfo.InvariantCulture);
            DateTime second = DateTime.ParseExact(date2, ShareFormat, CultureInfo.InvariantCulture);
            return DateTime.Compare(second, first);
        }
    }
}
