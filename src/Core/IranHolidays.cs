/*
 * Iran's official holidays, and the company's own days off. The official ones come from the
 * embedded IranHolidays.txt: the fixed solar holidays of every year, the lunar holidays as
 * announced for FirstYear..OfficialUntil, and for the later years up to LastYear the lunar
 * holidays computed from the Umm al-Qura calendar (Predicted). Company holidays are kept per user
 * under HKCU\Software\TaldaLor\CompanyHolidays (value name = Jalali date, value = name), beside
 * the other settings, and are merged into every query as Custom. There is one Holiday per day:
 * occasions falling on the same day are joined into one name. Fridays are never implied; callers
 * add their weekend mask. NetworkDays and WorkDay are JalaliExcelFunctions' with these days added
 * to the holiday set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace TaldaLor.Core
{
    internal sealed class Holiday
    {
        public DateTime Date { get; }
        public string Name { get; }
        // A lunar holiday computed, not announced (a day that also has a certain occasion is not).
        public bool Predicted { get; }
        // Only the company's own day off (a day that is also an official holiday is not).
        public bool Custom { get; }

        public Holiday(DateTime date, string name, bool predicted, bool custom)
        { Date = date.Date; Name = name; Predicted = predicted; Custom = custom; }
    }

    internal static class IranHolidays
    {
        // Predicted lunar holidays go this far (the calendar dialogs' own upper bound).
        public const int LastYear = 1420;

        const string CompanyKey = "Software\\TaldaLor\\CompanyHolidays";
        const string Separator = "، ";

        public static int FirstYear { get { return Official.First; } }
        public static int OfficialUntil { get { return Official.Until; } }
        public static bool Covers(int jalaliYear) { return jalaliYear >= FirstYear && jalaliYear <= LastYear; }

        /// <summary>The holiday on this day (official or company), or null.</summary>
        public static Holiday Get(DateTime day)
        {
            day = day.Date;
            Official.Days.TryGetValue(day, out Holiday o);
            Company.TryGetValue(day, out Holiday c);
            if (o == null || c == null) return o ?? c;
            return new Holiday(day, o.Name + Separator + c.Name, o.Predicted, false);
        }

        public static bool IsHoliday(DateTime day) { return Get(day) != null; }

        /// <summary>Every holiday from..to inclusive, sorted by date.</summary>
        public static List<Holiday> Between(DateTime from, DateTime to)
        {
            from = from.Date; to = to.Date;
            return Official.Days.Keys.Concat(Company.Keys).Where(d => d >= from && d <= to)
                .Distinct().OrderBy(d => d).Select(Get).ToList();
        }

        /// <summary>JalaliExcelFunctions.NetworkDays with the official and company holidays also off.</summary>
        public static int NetworkDays(DateTime start, DateTime end, bool[] mask, HashSet<DateTime> extra)
        {
            return JalaliExcelFunctions.NetworkDays(start, end, mask, Off(extra));
        }

        /// <summary>JalaliExcelFunctions.WorkDay with the official and company holidays also off.</summary>
        public static DateTime WorkDay(DateTime start, int days, bool[] mask, HashSet<DateTime> extra)
        {
            return DateInput.ParseJalali(JalaliExcelFunctions.WorkDay(start, days, mask, Off(extra), 1)).ToGregorian();
        }

        static HashSet<DateTime> Off(HashSet<DateTime> extra)
        {
            var set = new HashSet<DateTime>(Official.Days.Keys);
            set.UnionWith(Company.Keys);
            if (extra != null) set.UnionWith(extra);
            return set;
        }

        // ---- company holidays (edited by the settings dialog) ----

        /// <summary>The company holidays, sorted by date (Custom = true).</summary>
        public static List<Holiday> CompanyHolidays() { return Company.Values.OrderBy(h => h.Date).ToList(); }

        /// <summary>Adds (or renames) the company holiday of this day. A failed write is ignored, as
        /// with the other settings; CompanyHolidays shows what was stored.</summary>
        public static void AddCompanyHoliday(DateTime day, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) name = "تعطیل اختصاصی شرکت";
            try { using (var k = Registry.CurrentUser.CreateSubKey(CompanyKey)) k.SetValue(Key(day), name.Trim()); }
            catch { }
            company = null;
        }

        public static void RemoveCompanyHoliday(DateTime day)
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(CompanyKey, true)) k?.DeleteValue(Key(day), false); }
            catch { }
            company = null;
        }

        static string Key(DateTime day) { return JalaliCalendar.FromGregorian(day).ToString(); }

        static volatile Dictionary<DateTime, Holiday> company;

        // Read once and again after each change; unreadable entries are skipped.
        static Dictionary<DateTime, Holiday> Company
        {
            get
            {
                var c = company;
                if (c != null) return c;
                c = new Dictionary<DateTime, Holiday>();
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(CompanyKey))
                        if (k != null)
                            foreach (var v in k.GetValueNames())
                                try
                                {
                                    var d = DateInput.ParseJalali(v).ToGregorian();
                                    c[d] = new Holiday(d, k.GetValue(v) as string ?? "", false, true);
                                }
                                catch { }
                }
                catch { }
                return company = c;
            }
        }

        // ---- official holidays (built once from the embedded data) ----

        sealed class Data
        {
            public int First, Until;
            public Dictionary<DateTime, Holiday> Days;
        }

        static readonly Lazy<Data> official = new Lazy<Data>(Load);
        static Data Official { get { return official.Value; } }

        static Data Load()
        {
            var fixedDays = new List<(int m, int d, string name)>();
            var lunar = new List<(int m, int d, string name)>();
            var dated = new List<(DateTime date, int year, string name)>();
            using (var s = typeof(IranHolidays).Assembly.GetManifestResourceStream("TaldaLor.Core.IranHolidays.txt"))
            using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    int tab = line.IndexOf('\t');
                    string when = line.Substring(0, tab).Trim(), name = line.Substring(tab + 1).Trim();
                    bool hijri = when.StartsWith("H ");
                    var p = (hijri ? when.Substring(2) : when).Split('/').Select(int.Parse).ToArray();
                    if (p.Length == 3) dated.Add((JalaliCalendar.ToGregorian(p[0], p[1], p[2]), p[0], name));
                    else if (hijri) lunar.Add((p[0], p[1], name));
                    else fixedDays.Add((p[0], p[1], name));
                }
            }
            var data = new Data { First = dated.Min(x => x.year), Until = dated.Max(x => x.year) };

            // Occasions of one day, in the order added: solar, then lunar.
            var byDay = new SortedDictionary<DateTime, List<(string name, bool predicted)>>();
            void Add(DateTime d, string name, bool predicted)
            {
                if (!byDay.TryGetValue(d, out var list)) byDay[d] = list = new List<(string, bool)>();
                list.Add((name, predicted));
            }

            for (int y = data.First; y <= LastYear; y++)
                foreach (var f in fixedDays) Add(JalaliCalendar.ToGregorian(y, f.m, f.d), f.name, false);
            foreach (var x in dated) Add(x.date, x.name, false);

            var uq = new UmAlQuraCalendar();
            for (DateTime d = JalaliCalendar.ToGregorian(data.Until + 1, 1, 1), end = JalaliCalendar.ToGregorian(LastYear + 1, 1, 1); d < end; d = d.AddDays(1))
            {
                int hm = uq.GetMonth(d), hd = uq.GetDayOfMonth(d), last = uq.GetDaysInMonth(uq.GetYear(d), hm);
                foreach (var h in lunar)
                    if (h.m == hm && Math.Min(h.d, last) == hd) Add(d, h.name, true);
            }

            data.Days = byDay.ToDictionary(kv => kv.Key,
                kv => new Holiday(kv.Key, string.Join(Separator, kv.Value.Select(v => v.name)), kv.Value.All(v => v.predicted), false));
            return data;
        }
    }
}
