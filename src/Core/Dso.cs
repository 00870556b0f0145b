/*
 * Days sales outstanding by the count-back method, the engine behind J_DSO. Compute nets the sales
 * of each Jalali (or Gregorian) month, returns being negative, and ignores sales after the report
 * date. It then walks back from the report date's month, which counts only its elapsed days: a
 * month whose net sales do not cover the receivable left is taken whole, and the month that does
 * cover it adds its share, length × rest ÷ sales. The cells come straight from the worksheet, so
 * anything that is not a number, text or date (empty, missing, error) counts as blank.
 */
using System;
using System.Collections.Generic;

namespace TaldaLor.Core
{
    /// <summary>دورهٔ وصول مطالبات به روش شمارش معکوس ماهانه.</summary>
    internal static class Dso
    {
        /// <summary>Dates and amounts of different sizes (J_DSO shows #REF!).</summary>
        public sealed class SizeMismatchException : Exception
        {
            public SizeMismatchException() : base("dates and amounts differ in size") { }
        }

        /// <summary>No sale to count from, or too little to cover the receivable (J_DSO shows #N/A).</summary>
        public sealed class NoDataException : Exception
        {
            public NoDataException(string message) : base(message) { }
        }

        /// <summary>
        /// DSO in days, not rounded. A row blank on either side is skipped; text that is not a
        /// date or a number throws. A receivable of zero or less gives 0. When the receivable is
        /// still not covered after the earliest month that has a sale, the history is too short
        /// to measure the DSO, and a count of the months seen would understate it, so that case
        /// is NoDataException (#N/A) as well.
        /// </summary>
        public static double Compute(List<object> dates, List<object> amounts, double receivable,
                                     DateTime asOf, bool jalaliMonths)
        {
            if (dates.Count != amounts.Count) throw new SizeMismatchException();
            asOf = asOf.Date;
            var net = new Dictionary<int, double>();   // month key → net sales
            int first = int.MaxValue;
            for (int i = 0; i < dates.Count; i++)
            {
                object d = Value(dates[i]), a = Value(amounts[i]);
                if (d == null || a == null) continue;
                double amount = ChequeDue.Number(a);
                DateTime g = DateTime.FromOADate(ChequeDue.Serial(d));
                if (g > asOf) continue;
                int k = Key(g, jalaliMonths);
                net.TryGetValue(k, out double sum);
                net[k] = sum + amount;
                first = Math.Min(first, k);
            }
            if (net.Count == 0) throw new NoDataException("no sales on or before the report date");
            if (receivable <= 0) return 0.0;

            int key = Key(asOf, jalaliMonths);
            double length = jalaliMonths ? JalaliCalendar.FromGregorian(asOf).Day : asOf.Day;
            double days = 0, rest = receivable;
            for (; key >= first; key--)
            {
                net.TryGetValue(key, out double sales);
                if (rest <= sales) return days + length * rest / sales;
                rest -= sales;
                days += length;
                length = DaysIn(key - 1, jalaliMonths);
            }
            throw new NoDataException("the sales do not cover the receivable");
        }

        /// <summary>Numbers, dates and non-blank text are values; anything else is blank (null).</summary>
        private static object Value(object o)
        {
            if (o is double || o is DateTime) return o;
            if (o is string s && DateInput.Clean(s).Length > 0) return s;
            return null;
        }

        /// <summary>Months on one scale, year × 12 + month − 1, so the month before is key − 1.</summary>
        private static int Key(DateTime g, bool jalali)
        {
            if (!jalali) return g.Year * 12 + g.Month - 1;
            JDate j = JalaliCalendar.FromGregorian(g);
            return j.Year * 12 + j.Month - 1;
        }

        private static int DaysIn(int key, bool jalali)
        {
            int y = key / 12, m = key % 12 + 1;
            return jalali ? JalaliCalendar.DaysInMonth(y, m) : DateTime.DaysInMonth(y, m);
        }
    }
}
