/*
 * Provides Jalali month arithmetic, date-part worksheet functions and a loan schedule builder.
 * AddMonths is the core: the month, year, end- and start-of-month functions, DATEDIF and the loan
 * row dates all step through it, with the day clamped to the target month. Inputs are parsed by
 * DateInput.ParseJalali and outputs formatted by the private Fmt, so a parse failure surfaces as
 * an exception. Loan.Schedule fills a LoanResult row by row, carrying the balance forward and
 * letting the final row absorb rounding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TaldaLor.Core
{
    // Worksheet functions for the Jalali calendar.
    internal static class JalaliFunctions
    {
        private static string Fmt(JDate j, int mode)
        {
            return DateInput.FormatSlash(j.Year, j.Month, j.Day, mode == 1);
        }

        public static JDate AddMonths(JDate j, int months)
        {
            int y, m;
            // Months are counted on one linear scale (year * 12 + zero-based month), so adding and
            // splitting back handles any carry between years.
            int total = j.Year * 12 + (j.Month - 1) + months;
            y = Math.DivRem(total, 12, out m);
            // DivRem truncates toward zero, so a negative total leaves a negative remainder; this
            // step moves it into 0-11 and borrows a year.
            if (m < 0) { m += 12; y--; }
            int month = m + 1;
            // The day is clamped: 1403/06/31 plus one month gives 1403/07/30, because month 7 has
            // 30 days.
            int day = Math.Min(j.Day, JalaliCalendar.DaysInMonth(y, month));
            return new JDate(y, month, day);
        }

        public static string J_ADDMONTH(object jdate, int months, int mode)
        {
            return Fmt(AddMonths(DateInput.ParseJalali(jdate, null), months), mode);
        }

        public static string J_ADDYEAR(object jdate, int years, int mode)
        {
            // Years go through month addition, so a day missing from the target year's month is
            // clamped to that month's last day.
            return Fmt(AddMonths(DateInput.ParseJalali(jdate, null), years * 12), mode);
        }

        public static string J_EOMONTH(object jdate, int months, int mode)
        {
            JDate j = AddMonths(DateInput.ParseJalali(jdate, null), months);
            // The day is replaced by the month length after the shift, so the clamp inside
            // AddMonths has no effect here.
            return Fmt(new JDate(j.Year, j.Month, JalaliCalendar.DaysInMonth(j.Year, j.Month)), mode);
        }

        public static string J_BOMONTH(object jdate, int months, int mode)
        {
            JDate j = AddMonths(DateInput.ParseJalali(jdate, null), months);
            return Fmt(new JDate(j.Year, j.Month, 1), mode);
        }

        public static int J_YEAR(object jdate) { return DateInput.ParseJalali(jdate, null).Year; }
        public static int J_MONTH(object jdate) { return DateInput.ParseJalali(jdate, null).Month; }
        public static int J_DAY(object jdate) { return DateInput.ParseJalali(jdate, null).Day; }
        public static int J_QUARTER(object jdate) { return (DateInput.ParseJalali(jdate, null).Month - 1) / 3 + 1; }
        public static string J_MONTHNAME(object jdateOrMonth)
        {
            // A whole number from 1 to 12 is taken as a month number; every other value, including
            // other numbers, is parsed as a date.
            if (jdateOrMonth is double)
            {
                double d = (double)jdateOrMonth;
                if (d >= 1 && d <= 12 && d == Math.Floor(d)) return JalaliCalendar.MonthNames[(int)d - 1];
            }
            return JalaliCalendar.MonthNames[DateInput.ParseJalali(jdateOrMonth, null).Month - 1];
        }

        public static string J_DATE(int y, int m, int d, int mode)
        {
            // Goes through DateSerial, so overflowing months and days roll over and two-digit
            // years are expanded.
            return Fmt(JalaliCalendar.FromGregorian(JalaliExcelFunctions.DateSerial(y, m, d)), mode);
        }
        public static double J_TODATE(object jdate)
        {
            return DateInput.ParseJalali(jdate, null).ToGregorian().ToOADate();
        }

        public static bool J_ISLEAP(object yearOrDate)
        {
            if (yearOrDate is double)
            {
                double d = (double)yearOrDate;
                // Whole numbers from 1 to 3177 are taken as years; any other input is parsed as a
                // date and its year is tested.
                if (d >= JalaliCalendar.MinYear && d <= JalaliCalendar.MaxYear && d == Math.Floor(d))
                    return JalaliCalendar.IsLeapYear((int)d);
            }
            return JalaliCalendar.IsLeapYear(DateInput.ParseJalali(yearOrDate, null).Year);
        }

        public static int J_DAYSINMONTH(object jdate)
        {
            JDate j = DateInput.ParseJalali(jdate, null);
            return JalaliCalendar.DaysInMonth(j.Year, j.Month);
        }

        public static bool J_ISVALID(object jdate)
        {
            // Any exception thrown during parsing counts as invalid.
            try { DateInput.ParseJalali(jdate, null); return true; } catch { return false; }
        }

        // DATEDIF counted in whole Jalali months
        public static object J_DATEDIF(object start, object end, string unit)
        {
            JDate s = DateInput.ParseJalali(start, null), e = DateInput.ParseJalali(end, null);
            DateTime gs = s.ToGregorian(), ge = e.ToGregorian();
            if (ge < gs) throw new ArgumentException("end < start");
            int wholeMonths = (e.Year - s.Year) * 12 + (e.Month - s.Month);
            // Starts from the calendar month difference and drops one if adding it to the start
            // overshoots the end. For 1402/05/20 to 1402/07/10, the difference is 2, but
            // 1402/07/20 is past the end, so there is 1 whole month and 21 days remain from
            // 1402/06/20.
            if (AddMonths(s, wholeMonths).ToGregorian() > ge) wholeMonths--;
            int remDays = (ge - AddMonths(s, wholeMonths).ToGregorian()).Days;
            switch ((unit ?? "D").Trim().ToUpperInvariant())
            {
                case "Y": return wholeMonths / 12;
                case "M": return wholeMonths;
                case "D": return (ge - gs).Days;
                case "YM": return wholeMonths % 12;
                case "MD": return remDays;
                // Days since the last whole-year anniversary of the start.
                case "YD": return (ge - AddMonths(s, (wholeMonths / 12) * 12).ToGregorian()).Days;
                case "YMD":
                {
                    List<string> parts = new List<string>();
                    if (wholeMonths / 12 > 0) parts.Add((wholeMonths / 12).ToString(CultureInfo.InvariantCulture) + " سال");
                    if (wholeMonths % 12 > 0) parts.Add((wholeMonths % 12).ToString(CultureInfo.InvariantCulture) + " ماه");
                    // Zero parts are left out, but the day part is kept when nothing else is, so
                    // equal dates still give 0 with the day word.
                    if (remDays > 0 || parts.Count == 0) parts.Add(remDays.ToString(CultureInfo.InvariantCulture) + " روز");
                    return string.Join(" و ", parts);
                }
                default: throw new ArgumentException("unit");
            }
        }

    }

    // Loan amortization schedule
    internal sealed class LoanRow
    {
        /// <summary>
        /// No is the 1-based instalment number; Balance is what remains after this row's principal.
        /// </summary>
        public int No;
        public JDate Date;
        public decimal Payment;
        public decimal Principal;
        public decimal Interest;
        public decimal Balance;
    }

    internal sealed class LoanResult
    {
        public List<LoanRow> Rows = new List<LoanRow>();
        /// <summary>
        /// Totals are summed from the rows on every read, so they always match the current row
        /// list.
        /// </summary>
        public decimal TotalPayment { get { return Rows.Sum(r => r.Payment); } }
        public decimal TotalInterest { get { return Rows.Sum(r => r.Interest); } }
    }

    internal static class Loan
    {
        public static LoanResult Schedule(decimal amount, decimal annualRatePercent, int months,
            JDate firstDate, LoanMethod method, decimal roundTo = 0m)
        {
            // A non-positive amount, a term outside 1-1200 months or a negative rate is rejected
            // before anything is computed.
            if (amount <= 0) throw new ArgumentException("amount");
            if (months < 1 || months > 1200) throw new ArgumentException("months");
            if (annualRatePercent < 0) throw new ArgumentException("rate");
            LoanResult res = new LoanResult();
            // Converts the annual percent to a monthly fraction: 18 becomes 0.015.
            decimal monthlyRate = annualRatePercent / 1200m;
            decimal balance = amount;
            decimal fixedPayment = 0, flatInterest = 0;
            switch (method)
            {
                case LoanMethod.Annuity:
                    // Annuity payment P*r / (1 - (1 + r)^-n), computed in double because decimal
                    // has no power function. With a zero rate it is a plain even split of the
                    // amount.
                    fixedPayment = monthlyRate == 0
                        ? amount / months
                        : (decimal)((double)amount * (double)monthlyRate / (1 - Math.Pow(1 + (double)monthlyRate, -months)));
                    break;
                case LoanMethod.Flat:
                    // Total simple interest over the whole term: 100,000,000 at 18% for 12 months
                    // gives 18,000,000.
                    flatInterest = amount * annualRatePercent / 100m * months / 12m;
                    break;
            }

            // Rounds half away from zero to a multiple of roundTo, or to whole units when roundTo
            // is not positive; 1,234,567 with roundTo 1000 gives 1,235,000.
            decimal Round(decimal x) { return roundTo > 0 ? Math.Round(x / roundTo, MidpointRounding.AwayFromZero) * roundTo : Math.Round(x, 0, MidpointRounding.AwayFromZero); }

            for (int i = 1; i <= months; i++)
            {
                bool last = (i == months);
                decimal interest, principal;
                switch (method)
                {
                    case LoanMethod.Annuity:
                        // Interest is charged on the balance left after the previous row, rounded
                        // to whole units.
                        interest = Math.Round(balance * monthlyRate, 0, MidpointRounding.AwayFromZero);
                        // Last month: the remaining balance is paid in full.
                        principal = last ? balance : Round(fixedPayment) - interest;
                        break;
                    case LoanMethod.Flat:
                        // The last row takes the rounded total minus the interest already booked,
                        // so the rows add up to the rounded total.
                        interest = last
                            ? Math.Round(flatInterest, 0) - res.Rows.Sum(x => x.Interest)
                            : Math.Round(flatInterest / months, 0);
                        principal = last ? balance : Round(amount / months);
                        break;
                    default:
                        // Any other method charges no interest and splits the principal evenly.
                        interest = 0;
                        principal = last ? balance : Round(amount / months);
                        break;
                    case LoanMethod.EqualPrincipal:
                        interest = Math.Round(balance * monthlyRate, 0, MidpointRounding.AwayFromZero);
                        principal = last ? balance : Round(amount / months);
                        break;
                }
                // Caps the principal so the balance never goes below zero.
                if (principal > balance) principal = balance;
                balance -= principal;
                // Each date is counted from firstDate, not from the previous row, so a start on
                // day 31 returns to day 31 in every 31-day month.
                res.Rows.Add(new LoanRow
                {
                    No = i,
                    Date = JalaliFunctions.AddMonths(firstDate, i - 1),
                    Interest = interest,
                    Principal = principal,
                    Payment = principal + interest,
                    Balance = balance
                });
            }
            return res;
        }

        public static readonly string[] MethodNames = new[]
        {
            "اقساط مساوی (روش بانکی)", "اصل مساوی، قسط کاهشی", "سود ساده (Flat)", "بدون سود"
        };
    }
}
