/*
 * Builds a new worksheet holding one of three generated tables for an inclusive range of Jalali
 * years. Run shows a dialog, copies its choices and queues Build to run inside Excel's macro
 * context. Build picks a generator (DateTable, Monthly or HolidayList) that returns a header row
 * plus data rows as a 2D array. It then writes the array, date-formats some columns and wraps the
 * block in a styled, uniquely named table. All three generators share one weekend mask, indexed by
 * DayOfWeek, so Thursday-off affects every table the same way.
 */
using System;
using System.Collections.Generic;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    internal static class CalendarTables
    {
        /// <summary>
        /// Four season names, indexed by (month - 1) / 3, so months 1–3 map to 0 and month 7 maps
        /// to 2.
        /// </summary>
        static readonly string[] Seasons = { "بهار", "تابستان", "پاییز", "زمستان" };

        public static void Run(CalendarTableKind kind)
        {
            using (var dlg = new CalendarTableDialog(kind))
            {
                // Returns without building anything unless the dialog closes with OK.
                if (dlg.ShowDialog(new ExcelIO.Owner()) != System.Windows.Forms.DialogResult.OK)
                    return;
                // The values are copied out before queueing because the dialog is disposed when
                // this using block ends, before the queued work runs.
                int y1 = dlg.FromYear, y2 = dlg.ToYear;
                bool thu = dlg.ThursdayOff;

                // Build touches the Excel object model, so it is queued as a macro rather than
                // called directly from the dialog handler. Any exception it throws becomes an
                // error message instead of escaping into Excel.
                ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try { Build(kind, y1, y2, thu); }
                    catch (Exception ex) { Msg.Error("خطا: " + ex.Message); }
                });
            }
        }

        /// <summary>
        /// Converts a Gregorian date to Jalali and formats it as a slash-separated string.
        /// </summary>
        static string JalaliText(DateTime d)
        {
            var j = JalaliCalendar.FromGregorian(d);
            return DateInput.FormatSlash(j.Year, j.Month, j.Day, true);
        }

        /// <summary>
        /// Start and End give the Gregorian dates of the first and last day of a Jalali year. End
        /// asks DaysInMonth for month 12, so the year's varying final month length is followed.
        /// </summary>
        static DateTime Start(int y) { return JalaliCalendar.ToGregorian(y, 1, 1); }
        static DateTime End(int y)
        {
            return JalaliCalendar.ToGregorian(y, 12, JalaliCalendar.DaysInMonth(y, 12));
        }

        internal static void Build(CalendarTableKind kind, int y1, int y2, bool thursdayOff)
        {
            // The mask is indexed by (int)DayOfWeek everywhere below. An extra argument is passed
            // only when Thursday is off, and null otherwise.
            bool[] mask = JalaliExcelFunctions.WeekendMask(thursdayOff ? (object)6.0 : null);

            string title;
            object[,] data;
            int[] dateCols, numCols;
            string tableName;

            // A single year gives a title such as "1403", and a range gives "1402-1404".
            string yearText = y1 == y2 ? y1.ToString() : y1 + "-" + y2;
            switch (kind)
            {
                case CalendarTableKind.DateTable:
                    data = DateTable(y1, y2, mask);
                    title = "جدول تقویم " + yearText;
                    tableName = "JalaliCalendar";
                    // These column numbers are 1-based Excel columns that get a date format; each
                    // points at an OADate column. Columns 4 and 5 of the monthly table are its
                    // from and to dates.
                    dateCols = new[] { 1 };
                    numCols = null;
                    break;
                case CalendarTableKind.Monthly:
                    data = Monthly(y1, y2, mask);
                    title = "روز کاری " + yearText;
                    tableName = "WorkDays";
                    dateCols = new[] { 4, 5 };
                    // The totals row applies only to the monthly columns for total days, weekend
                    // days, holidays and work days.
                    numCols = new[] { 6, 7, 8, 9 };
                    break;
                default:
                    data = HolidayList(y1, y2, mask);
                    title = "تعطیلات " + yearText;
                    tableName = "Holidays";
                    dateCols = new[] { 1 };
                    numCols = null;
                    break;
            }

            dynamic app = ExcelIO.App;
            app.ScreenUpdating = false;
            object oldCalc = null;
            // Saves the current calculation mode before changing it, so the finally block can
            // restore it. If reading the mode fails, oldCalc stays null and no restore is tried.
            try { oldCalc = app.Calculation; app.Calculation = -4135; } catch { }
            try { app.EnableEvents = false; } catch { }
            try
            {
                dynamic ws = ExcelIO.NewSheet(title);

                int rows = data.GetLength(0), cols = data.GetLength(1);
                ExcelIO.WriteBlock(1, 1, data);
                dynamic tableRange = ws.Range(ws.Cells[1, 1], ws.Cells[rows, cols]);

                foreach (int c in dateCols)
                    ws.Range(ws.Cells[2, c], ws.Cells[Math.Max(2, rows), c]).NumberFormat = "yyyy-mm-dd";

                dynamic lo = ws.ListObjects.Add(1, tableRange, Type.Missing, 1);
                // Naming or styling failures are ignored, so the table still exists with Excel's
                // default name or style.
                try { lo.Name = UniqueTableName(app, tableName); }
                catch { }
                try { lo.TableStyle = "TableStyleMedium2"; } catch { }

                // The totals row is added only for the monthly table and only when there is at
                // least one data row. A label is then written into its first cell.
                if (numCols != null && rows > 1)
                {
                    lo.ShowTotals = true;
                    foreach (int c in numCols) lo.ListColumns[c].TotalsCalculation = 1;
                    lo.TotalsRowRange.Cells[1, 1].Value2 = "جمع";
                }

                tableRange.EntireColumn.AutoFit();
                try { ws.Activate(); app.ActiveWindow.SplitRow = 1; app.ActiveWindow.SplitColumn = 0; app.ActiveWindow.FreezePanes = true; }
                catch { }

                ws.Cells[1, 1].Select();
            }
            finally
            {
                // Events, calculation mode and screen updating are restored even if building the
                // sheet throws.
                try { app.EnableEvents = true; } catch { }
                try { if (oldCalc != null) app.Calculation = oldCalc; } catch { }
                app.ScreenUpdating = true;
            }
        }

        static string UniqueTableName(dynamic app, string baseName)
        {
            // Collects every table name in the active workbook, ignoring case. If enumeration
            // fails partway through, the names gathered so far are still used.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (object ws in (System.Collections.IEnumerable)app.ActiveWorkbook.Worksheets)
                    foreach (object lo in (System.Collections.IEnumerable)((dynamic)ws).ListObjects)
                        existing.Add((string)((dynamic)lo).Name);
            }
            catch { }
            if (!existing.Contains(baseName)) return baseName;
            // Appends the first free number starting at 2, for example WorkDays, then WorkDays2,
            // then WorkDays3.
            for (int k = 2; ; k++) if (!existing.Contains(baseName + k)) return baseName + k;
        }

        /// <summary>ستون‌ها:
        /// تاریخ | شمسی | سال | شماره ماه | نام ماه | روز | فصل | سال-ماه | روز هفته | نام روز | هفته سال
        /// | تعطیلی رسمی | نام مناسبت | تعطیلی هفتگی | روز کاری | روز کاری ماه</summary>
        internal static object[,] DateTable(int y1, int y2, bool[] mask)
        {
            string[] headers =
            {
                "تاریخ", "تاریخ شمسی", "سال", "ماه", "نام ماه", "روز", "فصل",
                "سال-ماه", "روز هفته", "نام روز", "هفته سال",
                "تعطیل رسمی", "مناسبت", "تعطیل هفتگی", "روز کاری", "روز کاری ماه"
            };

            DateTime start = Start(y1);
            // The +1 makes the count inclusive of both end dates. Row 0 of the array is the
            // header, so the array has totalDays + 1 rows.
            int totalDays = (End(y2) - start).Days + 1;
            var data = new object[totalDays + 1, headers.Length];
            for (int c = 0; c < headers.Length; c++) data[0, c] = headers[c];

            int workOfMonth = 0, prevMonth = -1, weekOfYear = 1, prevYear = -1;

            for (int i = 0; i < totalDays; i++)
            {
                DateTime d = start.AddDays(i);
                JDate j = JalaliCalendar.FromGregorian(d);
                int wd = JalaliCalendar.PersianWeekday(d);

                // Week numbering restarts at 1 on each new Jalali year. It then advances on every
                // day whose Persian weekday is 0, so week 1 may be shorter than seven days.
                if (j.Year != prevYear) { prevYear = j.Year; weekOfYear = 1; }
                else if (wd == 0) weekOfYear++;

                // The per-month working-day counter resets whenever the Jalali month changes.
                if (j.Month != prevMonth) { prevMonth = j.Month; workOfMonth = 0; }

                Holiday h = IranHolidays.Get(d);
                bool weekend = mask[(int)d.DayOfWeek];
                // A day is a working day only if it is neither a holiday nor a masked weekend day.
                // The weekend flag in column 13 is recorded independently of whether the day is
                // also a holiday.
                bool isWork = h == null && !weekend;
                if (isWork) workOfMonth++;

                int row = i + 1;
                // Numbers are stored as doubles and dates as OADate values, so Excel receives
                // numeric cells.
                data[row, 0] = d.ToOADate();
                data[row, 1] = DateInput.FormatSlash(j.Year, j.Month, j.Day, true);
                data[row, 2] = (double)j.Year;
                data[row, 3] = (double)j.Month;
                data[row, 4] = JalaliCalendar.MonthNames[j.Month - 1];
                data[row, 5] = (double)j.Day;
                data[row, 6] = Seasons[(j.Month - 1) / 3];
                data[row, 7] = j.Year + "-" + j.Month.ToString("00");
                // Stores the weekday shifted to 1–7.
                data[row, 8] = (double)(wd + 1);
                data[row, 9] = JalaliCalendar.WeekdayNames[wd];
                data[row, 10] = (double)weekOfYear;
                data[row, 11] = h != null ? 1.0 : 0.0;
                data[row, 12] = h == null ? "" : h.Name + (h.Predicted ? " (پیش\u200Cبینی)" : "");
                data[row, 13] = weekend ? 1.0 : 0.0;
                data[row, 14] = isWork ? 1.0 : 0.0;
                // Gives the running ordinal of working days within the month, so the third working
                // day of a month shows 3. Non-working days are left blank.
                data[row, 15] = isWork ? (object)(double)workOfMonth : "";
            }
            return data;
        }

        /// <summary>ستون‌ها:
        /// سال | شماره ماه | نام ماه | از تاریخ | تا تاریخ | کل روزها | تعطیل هفتگی | تعطیل رسمی | روز کاری | از شمسی | تا شمسی</summary>
        internal static object[,] Monthly(int y1, int y2, bool[] mask)
        {
            string[] headers =
            {
                "سال", "ماه", "نام ماه", "از تاریخ", "تا تاریخ", "کل روزها",
                "تعطیل هفتگی", "تعطیل رسمی", "روز کاری", "از شمسی", "تا شمسی"
            };

            // Always produces exactly 12 rows per year, for example 36 data rows for a three-year
            // range.
            int count = (y2 - y1 + 1) * 12;
            var data = new object[count + 1, headers.Length];
            for (int c = 0; c < headers.Length; c++) data[0, c] = headers[c];

            int row = 1;
            for (int year = y1; year <= y2; year++)
            {
                for (int m = 1; m <= 12; m++)
                {
                    DateTime first = JalaliCalendar.ToGregorian(year, m, 1);
                    int days = JalaliCalendar.DaysInMonth(year, m);

                    int hol = 0, wk = 0, work = 0;
                    for (int i = 0; i < days; i++)
                    {
                        DateTime d = first.AddDays(i);
                        // Holidays are checked first, so a holiday falling on a weekend counts
                        // only as a holiday. This keeps hol + wk + work equal to days.
                        if (IranHolidays.IsHoliday(d)) hol++;
                        else if (mask[(int)d.DayOfWeek]) wk++;
                        else work++;
                    }

                    DateTime last = first.AddDays(days - 1);

                    data[row, 0] = (double)year;
                    data[row, 1] = (double)m;
                    data[row, 2] = JalaliCalendar.MonthNames[m - 1];
                    data[row, 3] = first.ToOADate();
                    data[row, 4] = last.ToOADate();
                    data[row, 5] = (double)days;
                    data[row, 6] = (double)wk;
                    data[row, 7] = (double)hol;
                    data[row, 8] = (double)work;
                    data[row, 9] = JalaliText(first);
                    data[row, 10] = JalaliText(last);
                    row++;
                }
            }
            return data;
        }

        /// <summary>ستون‌ها: تاریخ | تاریخ شمسی | روز هفته | مناسبت | نوع | مصادف با تعطیل هفتگی</summary>
        internal static object[,] HolidayList(int y1, int y2, bool[] mask)
        {
            string[] headers = { "تاریخ", "تاریخ شمسی", "روز هفته", "مناسبت", "نوع", "مصادف با تعطیل هفتگی" };
            // One row per holiday returned for the span from the first day of y1 to the last day
            // of y2.
            var all = IranHolidays.Between(Start(y1), End(y2));
            var data = new object[all.Count + 1, headers.Length];
            for (int c = 0; c < headers.Length; c++) data[0, c] = headers[c];

            for (int i = 0; i < all.Count; i++)
            {
                Holiday h = all[i];
                data[i + 1, 0] = h.Date.ToOADate();
                data[i + 1, 1] = JalaliText(h.Date);
                data[i + 1, 2] = JalaliCalendar.WeekdayNames[JalaliCalendar.PersianWeekday(h.Date)];
                data[i + 1, 3] = h.Name;
                // A custom holiday is labelled as such even if it is also predicted. Otherwise the
                // predicted flag chooses between the two official labels.
                data[i + 1, 4] = h.Custom ? "اختصاصی شرکت" : h.Predicted ? "رسمی (پیش\u200Cبینی)" : "رسمی";
                // Marks holidays that fall on a day the weekend mask already treats as off.
                data[i + 1, 5] = mask[(int)h.Date.DayOfWeek] ? "بله" : "";
            }
            return data;
        }
    }
}
