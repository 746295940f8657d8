using System;

namespace SOLRINEX.VeldaTro
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// For example, 8 min rounded to 15 gives 8 + 7 = 15, then 15 - 0 = 15.
        /// </summary>
        public static TimeSpan RoundToNearestMinutes(this TimeSpan input, int minutes)
        {
            var totalMinutes = (int)(input + TimeSpan.FromMinutes(minutes / 2 /* ignore the unlikely case you're using 1, and round down */)).TotalMinutes;
            return TimeSpan.FromMinutes(totalMinutes - totalMinutes % minutes);
        }
    }
}
