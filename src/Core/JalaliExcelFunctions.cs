/*
 * Implements worksheet date functions on Jalali dates. Each input goes through
 * DateInput.ParseJalali into a JDate and then to a Gregorian DateTime, and the arithmetic is done
 * on Gregorian days. Results are formatted back to Jalali text through Fmt. Week numbers, weekday
 * codes and weekend masks all work on DayOfWeek values (Sunday = 0), so a Saturday-start week is
 * expressed as an offset from those values. Workday counting needs a mask from WeekendMask and a
 * holiday set from Holidays, built first and passed into NetworkDays or WorkDay. The class holds
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TaldaLor.Core
{
    internal static class JalaliExcelFunctions
    {
        // ---- NOW ----
        public static string J_NOW(int mode, DateTime now)
        {
            // The date part follows the requested mode, while the time is always 24-hour HH:mm in
            // the invariant culture, so the separator does not follow the machine's locale.
            return Fmt(now, mode) + " " + now.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private static string Fmt(DateTime g, int mode)
        {
            JDate j = JalaliCalendar.FromGregorian(g);
            // Converts Gregorian to Jalali and passes the parts to FormatSlash; only mode 1 sets
            // its flag, and every other mode value gives the other layout.
            return DateInput.FormatSlash(j.Year, j.Month, j.Day, mode == 1);
        }

        /// <summary>
        /// Shared converter used by every day count below: it parses any accepted Jalali input and
        /// returns the matching Gregorian DateTime.
        /// </summary>
        private static DateTime Gregorian(object jdate) { return DateInput.ParseJalali(jdate, null).ToGregorian(); }

        // ---- DATEVALUE / DAYS ----
        public static double J_DATEVALUE(object jdate) { return Gregorian(jdate).ToOADate(); }
        public static int J_DAYS(object endDate, object startDate)
        {
            // TimeSpan.Days drops any fractional day, and the result is negative when the end
            // comes before the start.
            return (Gregorian(endDate) - Gregorian(startDate)).Days;
        }

        // DATE(y,m,d) worksheet semantics.
        public static DateTime DateSerial(int y, int m, int d)
        {
            // Two-digit years are moved into the Jalali era: 0-49 become 1400-1449 and 50-99
            // become 1350-1399, so 3 gives 1403 and 75 gives 1375.
            if (y >= 0 && y < 100) y += y < 50 ? 1400 : 1300;
            // Months and days may overflow in either direction. Months are added to Farvardin 1
            // and days are added in Gregorian, so (1403, 13, 1) gives Farvardin 1, 1404, and d = 0
            // gives the last day of the previous month.
            return JalaliFunctions.AddMonths(new JDate(y, 1, 1), m - 1).ToGregorian().AddDays(d - 1);
        }

        // ---- DAYS360 ----
        // US (NASD, false) method:
        //   if d1 is month-end then 30 else d1
        //   if d2 is month-end and d1 >= 30 then 30 else d2
        public static int J_DAYS360(object start, object end, bool european)
        {
            JDate s = DateInput.ParseJalali(start, null), e = DateInput.ParseJalali(end, null);
            int d1 = s.Day, d2 = e.Day;
            if (european)
            {
                d1 = Math.Min(d1, 30);
                d2 = Math.Min(d2, 30);
            }
            else
            {
                // Esfand, month 12, takes the place of February here, and its last day depends on
                // the year.
                bool lastOfFeb1 = s.Month == 12 && s.Day == JalaliCalendar.DaysInMonth(s.Year, 12);
                bool lastOfFeb2 = e.Month == 12 && e.Day == JalaliCalendar.DaysInMonth(e.Year, 12);
                if (lastOfFeb1 && lastOfFeb2) d2 = 30;
                // Only months 1-6 have a day 31, so a start on such a day is counted as day 30.
                if (lastOfFeb1 || d1 == 31) d1 = 30;
                if (d2 == 31 && d1 >= 30) d2 = 30;
            }
            // Every month counts as 30 days. For 1403/01/31 to 1403/02/15, d1 becomes 30, giving
            // 1*30 + (15 - 30) = 15.
            return (e.Year - s.Year) * 360 + (e.Month - s.Month) * 30 + (d2 - d1);
        }

        // ---- WEEKNUM ----
        // returnType: 1 Sun start, 2 Mon start, 11-17 Mon..Sun start.
        private static int WeekStart(int type)
        {
            // Types 0 and 16 both start the week on Saturday. An unknown type throws, and that
            // also makes WeekdayExcel and J_WEEKNUM throw.
            switch (type)
            {
                case 0: case 16: return (int)DayOfWeek.Saturday;
                case 1: case 17: return (int)DayOfWeek.Sunday;
                case 2: case 11: return (int)DayOfWeek.Monday;
                case 12: return (int)DayOfWeek.Tuesday;
                case 13: return (int)DayOfWeek.Wednesday;
                case 14: return (int)DayOfWeek.Thursday;
                case 15: return (int)DayOfWeek.Friday;
                default: throw new ArgumentOutOfRangeException("type");
            }
        }

        // Excel WEEKDAY(serial, type): 1=Sun..7=Sat (type 1), 1=Mon..7=Sun (type 2), 0=Mon..6=Sun (type 3),
        // 1..7 starting at an arbitrary day (types 11-17).
        public static int WeekdayExcel(DateTime g, int returnType)
        {
            int dow = (int)g.DayOfWeek; // Sun=0
            if (returnType == 2) return (dow + 6) % 7 + 1; // Mon=1..Sun=7
            if (returnType == 3) return (dow + 6) % 7; // Mon=0..Sun=6
            int start = WeekStart(returnType);
            // Counts days since the chosen start, plus one: with type 16 a Saturday gives 1 and a
            // Friday gives 7.
            return (dow - start + 7) % 7 + 1;
        }

        public static int J_WEEKNUM(object jdate, int returnType)
        {
            JDate j = DateInput.ParseJalali(jdate, null);
            DateTime g = j.ToGregorian();
            DateTime farvardin1 = JalaliCalendar.ToGregorian(j.Year, 1, 1);
            int ws = WeekStart(returnType);
            // Days from the week start back to Farvardin 1, so week boundaries line up with the
            // chosen start. Example: Farvardin 1 on a Wednesday with a Saturday start gives (3 - 6
            // + 7) % 7 = 4, so Farvardin 4, a Saturday, is in week (3 + 4) / 7 + 1 = 2.
            int farvardin1Offset = ((int)farvardin1.DayOfWeek - ws + 7) % 7; // days before ws in this year
            return ((g - farvardin1).Days + farvardin1Offset) / 7 + 1;
        }
        public static int J_ISOWEEKNUM(object jdate)
        {
            JDate j = DateInput.ParseJalali(jdate, null);
            DateTime g = j.ToGregorian();
            DateTime start = IsoWeek1Start(j.Year);
            // A date before its own year's week 1 belongs to the previous year's last week. A date
            // on or after the next year's week 1 belongs to that week. The year bound keeps the
            // lookahead from asking for year 3178.
            if (g < start) start = IsoWeek1Start(j.Year - 1);
            else if (j.Year < JalaliCalendar.MaxYear && g >= IsoWeek1Start(j.Year + 1))
                start = IsoWeek1Start(j.Year + 1);
            return (g - start).Days / 7 + 1;
        }
        private static DateTime IsoWeek1Start(int jy)
        {
            DateTime farvardin1 = JalaliCalendar.ToGregorian(jy, 1, 1);
            int daysSinceSat = ((int)farvardin1.DayOfWeek - (int)DayOfWeek.Saturday + 7) % 7;
            DateTime saturday = farvardin1.AddDays(-daysSinceSat);
            // Week 1 is the Saturday-start week that holds at least four days of the new year. If
            // Farvardin 1 is a Tuesday (3 days past Saturday), that Saturday is kept; if it is a
            // Wednesday (4), week 1 moves to the next Saturday.
            return 7 - daysSinceSat < 4 ? saturday.AddDays(7) : saturday;
        }

        // ---- Workday calendar: weekend mask + holiday set ----
        // Weekend parser (Excel NETWORKDAYS.INTL / WORKDAY.INTL):
        //   number code 1-7 : 1 = Sat+Sun, 2 = Sun+Mon, ..., 7 = Fri+Sat
        //   number code 11-17: 11 = Sun only, 12 = Mon only, ..., 17 = Sat only
        //   7-char string   : index 0 = Monday ... 6 = Sunday, '1' = non-working (so "0000110" = Fri+Sat)
        //   null            : Fri only
        // Returns mask indexed by DayOfWeek (Sun=0..Sat=6).
        public static bool[] WeekendMask(object weekend)
        {
            bool[] mask = new bool[7];
            // With no argument, the weekend is Friday only.
            if (weekend == null) { mask[(int)DayOfWeek.Friday] = true; return mask; }

            string s = weekend as string;
            if (s != null)
            {
                s = DateInput.Clean(s);
                if (s.Length != 7) throw new FormatException("weekend string must have 7 characters");
                for (int i = 0; i < 7; i++)
                {
                    if (s[i] != '0' && s[i] != '1') throw new FormatException("weekend string must be 0/1");
                    // The string starts at Monday but the mask starts at Sunday, so position i
                    // maps to (i + 1) % 7, and the last character lands on Sunday at index 0.
                    mask[(i + 1) % 7] = s[i] == '1'; // i=0 is Monday -> DayOfWeek 1
                }
                // This runs after the character check, so bad characters are reported first. A
                // mask with every day set would leave WorkDay no day to land on.
                if (s == "1111111") throw new FormatException("every day is a weekend");
                return mask;
            }
            // Worksheet numbers arrive as doubles, so the code is converted and any fraction
            // truncated.
            int code = (int)Convert.ToDouble(weekend, CultureInfo.InvariantCulture);
            // Pair codes mark two consecutive days: code 1 sets (1 + 5) % 7 = 6 (Saturday) and 0
            // (Sunday), and code 7 sets 5 (Friday) and 6 (Saturday). Codes 11-17 map to Sunday
            // through Saturday by subtracting 11.
            if (code >= 1 && code <= 7) { mask[(code + 5) % 7] = true; mask[(code + 6) % 7] = true; }
            else if (code >= 11 && code <= 17) mask[code - 11] = true;
            else throw new ArgumentOutOfRangeException("weekend");
            return mask;
        }

        // Holidays: single date or a range/array of dates, in any recognized format. Empty cells are skipped.
        public static HashSet<DateTime> Holidays(object holidays)
        {
            HashSet<DateTime> set = new HashSet<DateTime>();
            if (holidays == null) return set;
            // A worksheet range arrives as a 2-D array whose bounds need not start at zero, so the
            // loops read the bounds.
            object[,] m = holidays as object[,];
            if (m != null)
            {
                for (int r = m.GetLowerBound(0); r <= m.GetUpperBound(0); r++)
                    for (int c = m.GetLowerBound(1); c <= m.GetUpperBound(1); c++)
                    {
                        object o = m[r, c];
                        // Null cells and empty strings are skipped. Any other value that fails to
                        // parse throws out of the whole call.
                        if (o == null || (o as string) != null && ((string)o).Length == 0) continue;
                        set.Add(Gregorian(o));
                    }
                return set;
            }
            object[] arr = holidays as object[];
            if (arr != null)
            {
                foreach (object o in arr)
                {
                    if (o == null || (o as string) != null && ((string)o).Length == 0) continue;
                    set.Add(Gregorian(o));
                }
                return set;
            }
            // Anything that is not an array is taken as a single date. Because the result is a
            // set, duplicate dates collapse.
            set.Add(Gregorian(holidays));
            return set;
        }

        private static bool IsWorkday(DateTime d, bool[] mask, HashSet<DateTime> hol)
        {
            return !mask[(int)d.DayOfWeek] && !hol.Contains(d);
        }

        // Excel: positive if end >= start (count workdays in [start,end] inclusive); negative otherwise.
        public static int NetworkDays(object start, object end, bool[] mask, HashSet<DateTime> hol)
        {
            DateTime s = Gregorian(start), e = Gregorian(end);
            int sign = 1;
            // The endpoints are swapped so the loop always runs forward, and the sign is restored
            // at the end.
            if (e < s) { DateTime t = s; s = e; e = t; sign = -1; }
            int count = 0;
            // Both ends are counted: a Saturday to the following Friday, with a Friday-only mask
            // and no holidays, gives 6.
            for (DateTime d = s; d <= e; d = d.AddDays(1))
                if (IsWorkday(d, mask, hol)) count++;
            return sign * count;
        }

        // Excel WORKDAY: advance n workdays from start (n may be negative). Result is always a single date.
        public static string WorkDay(object start, int days, bool[] mask, HashSet<DateTime> hol, int mode)
        {
            // If no weekday were working, the loop below could never reduce the count.
            bool anyWorking = false;
            foreach (bool b in mask) if (!b) { anyWorking = true; break; }
            if (!anyWorking) throw new ArgumentException("no working days");
            DateTime d = Gregorian(start);
            // The sign picks the direction and the magnitude counts workdays still to pass. With
            // days = 0 the start is returned unchanged, even if it is not a workday.
            int step = Math.Sign(days);
            days = Math.Abs(days);
            while (days > 0)
            {
                // The start date itself is never counted. Each step moves one calendar day, and
                // only workdays reduce the count.
                d = d.AddDays(step);
                if (IsWorkday(d, mask, hol)) days--;
            }
            return Fmt(d, mode);
        }

        // ---- YEARFRAC (day-accurate for all bases) ----
        public static double J_YEARFRAC(object start, object end, int basis)
        {
            JDate ja = DateInput.ParseJalali(start, null), jb = DateInput.ParseJalali(end, null);
            DateTime a = ja.ToGregorian(), b = jb.ToGregorian();
            // The Jalali and Gregorian forms are swapped together, so the fraction is never
            // negative.
            if (b < a) { JDate tj = ja; ja = jb; jb = tj; DateTime tg = a; a = b; b = tg; }
            int days = (b - a).Days;
            switch (basis)
            {
                // The 30/360 bases go through J_DAYS360, which parses the JDate text form again.
                case 0: return J_DAYS360(ja.ToString(), jb.ToString(), false) / 360.0; // US 30/360
                case 4: return J_DAYS360(ja.ToString(), jb.ToString(), true) / 360.0; // European 30E/360
                case 2: return days / 360.0;
                case 3: return days / 365.0;
                case 1:
                {
                    // Actual/actual: within one Jalali year, use that year's length. If the span is at most
                    // 12 Jalali months, use 366 when it contains a leap day (Esfand 30), else 365;
                    // otherwise use the average year length over the span.
                    if (ja.Year == jb.Year) return (double)days / YearLength(ja.Year);
                    // The 12-month limit uses Jalali month addition, so it ends on the same day
                    // one year later, clamped to the month length.
                    DateTime aPlus12 = JalaliFunctions.AddMonths(ja, 12).ToGregorian();
                    if (b <= aPlus12)
                    {
                        bool leapYear = false;
                        // The span counts as leap only if the Esfand 30 of some leap year it
                        // touches falls inside it.
                        for (int y = ja.Year; y <= jb.Year; y++)
                            if (JalaliCalendar.IsLeapYear(y))
                            {
                                DateTime lp = JalaliCalendar.ToGregorian(y, 12, 30);
                                if (lp >= a && lp <= b) leapYear = true;
                            }
                        return days / (leapYear ? 366.0 : 365.0);
                    }
                    double sum = 0;
                    for (int y = ja.Year; y <= jb.Year; y++) sum += YearLength(y);
                    // Divides by the mean length of every Jalali year touched: 1402/01/01 to
                    // 1404/06/01 averages the lengths of 1402, 1403 and 1404.
                    return days / (sum / (jb.Year - ja.Year + 1));
                }
                default: throw new ArgumentOutOfRangeException("basis");
            }
        }
        private static int YearLength(int jy) { return JalaliCalendar.IsLeapYear(jy) ? 366 : 365; }

        // ---- TEXT ----
        // Format codes: yyyy/yy, mmm/mm/m (minutes after h or before s), ddd/dd/d, hh/h, ss/s.
        // Literal text goes in quotes or after a backslash.
        // persianDigits: convert ASCII digits in the result to Eastern Persian digits (U+06F0..U+06F9).
        public static string J_TEXT(object value, string format, bool persianDigits)
        {
            JDate j = DateInput.ParseJalali(value, null);
            // Only a numeric input carries a time of day in its fraction; text dates format with
            // time 00:00:00.
            double serial = value is double ? (double)value : 0;
            double frac = serial - Math.Floor(serial);
            // Rounding to whole seconds can reach 86400 just before midnight, so the value is held
            // at 86399 to keep the hour below 24.
            int secs = (int)Math.Round(frac * 86400.0); if (secs >= 86400) secs = 86399;
            int hh = secs / 3600, mi = (secs / 60) % 60, ss = secs % 60;
            int dow = JalaliCalendar.PersianWeekday(j.ToGregorian()); // 0=Sat..6=Fri
            StringBuilder sb = new StringBuilder();
            format = format ?? "yyyy/mm/dd";
            // Remembers whether the last token was an hour, so that a following m is read as
            // minutes.
            bool prevWasTime = false;
            int i = 0;
            while (i < format.Length)
            {
                char c = format[i];
                if (c == '"')
                {
                    int end = format.IndexOf('"', i + 1);
                    // An unclosed quote takes the rest of the format as literal text.
                    if (end < 0) end = format.Length;
                    sb.Append(format, i + 1, end - i - 1);
                    i = end + 1;
                    continue;
                }
                if (c == '\\' && i + 1 < format.Length) { sb.Append(format[i + 1]); i += 2; continue; }
                char lower = char.ToLowerInvariant(c);
                // Repeated letters form one token regardless of case, and its length picks the
                // variant: "YYYY" and "yyyy" both give four digits.
                int run = 1;
                while (i + run < format.Length && char.ToLowerInvariant(format[i + run]) == lower) run++;
                switch (lower)
                {
                    case 'y':
                        if (run < 3) sb.Append((j.Year % 100).ToString("00"));
                        else sb.Append(j.Year.ToString("0000"));
                        prevWasTime = false;
                        break;
                    case 'm':
                        // A run of one or two m means minutes only right after an hour token or
                        // before a later s. So "hh:mm" and "mm:ss" give minutes, "yyyy/mm/dd"
                        // gives the month, and mmm or longer is always the month name.
                        if (run <= 2 && (prevWasTime || NextIsSeconds(format, i + run)))
                            sb.Append(run == 1 ? mi.ToString() : mi.ToString("00"));
                        else if (run >= 3) sb.Append(JalaliCalendar.MonthNames[j.Month - 1]);
                        else sb.Append(run == 1 ? j.Month.ToString() : j.Month.ToString("00"));
                        prevWasTime = false;
                        break;
                    case 'd':
                        if (run >= 3) sb.Append(JalaliCalendar.WeekdayNames[dow]);
                        else sb.Append(run == 1 ? j.Day.ToString() : j.Day.ToString("00"));
                        prevWasTime = false;
                        break;
                    case 'h':
                        sb.Append(run == 1 ? hh.ToString() : hh.ToString("00"));
                        prevWasTime = true;
                        break;
                    case 's':
                        sb.Append(run == 1 ? ss.ToString() : ss.ToString("00"));
                        prevWasTime = false;
                        break;
                    default:
                        sb.Append(format, i, run);
                        // Spaces and colons keep the hour flag, so "h : m" still reads minutes;
                        // any other literal character clears it.
                        if (!char.IsWhiteSpace(c) && c != ':') prevWasTime = false;
                        break;
                }
                i += run;
            }
            string result = sb.ToString();
            if (!persianDigits) return result;
            StringBuilder persian = new StringBuilder(result.Length);
            // Each ASCII digit moves to the same position in the U+06F0 block, and all other
            // characters pass through unchanged.
            foreach (char ch in result) persian.Append(ch >= '0' && ch <= '9' ? (char)(0x06F0 + (ch - '0')) : ch);
            return persian.ToString();
        }

        /// <summary>
        /// Scans ahead past non-letters. It returns true if the next letter is s, and false at any
        /// other letter or at the end.
        /// </summary>
        private static bool NextIsSeconds(string f, int pos)
        {
            for (int k = pos; k < f.Length; k++)
            {
                char c = char.ToLowerInvariant(f[k]);
                if (c == 's') return true;
                if (char.IsLetter(c)) return false;
            }
            return false;
        }
    }
}
