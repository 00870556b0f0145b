/*
 * The cheque average-due-date (ras) engine behind the J_RAS worksheet functions. Read turns a
 * column of dates and a column of amounts into a Flow: the amount total, the row count and the
 * weighted mean date Σ(amount × serial) ÷ Σamount, kept as an Excel serial and not rounded.
 * Analyze compares an invoice flow with a cheque flow: the credit days given, the amount still
 * unpaid, the agreed target date and the date the remaining cheque must carry so that the mean of
 * all cheques meets the target. RoundDay and Jalali turn a serial into a whole day or Jalali text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TaldaLor.Core
{
    /// <summary>رأس چک: میانگین وزنی سررسید فاکتورها و چک‌ها، و تاریخ چک مانده.</summary>
    internal static class ChequeDue
    {
        /// <summary>
        /// A set of dated amounts. Dates are summed relative to the first one read, so large
        /// amounts times five-digit serials keep their fractional days.
        /// </summary>
        public sealed class Flow
        {
            private double origin;
            private double moment;   // Σ amount × (date − origin)

            public double Total { get; private set; }
            public int Count { get; private set; }
            /// <summary>At least one row and a nonzero amount total; otherwise the mean is 0 ÷ 0.</summary>
            public bool HasValue => Count > 0 && Total != 0;
            public double Ras => origin + moment / Total;

            /// <summary>Σ amount × (date − about); 0 for an empty flow.</summary>
            internal double Moment(double about) => moment + Total * (origin - about);

            internal void Add(double date, double amount)
            {
                if (Count == 0) origin = date;
                moment += amount * (date - origin);
                Total += amount;
                Count++;
            }
        }

        /// <summary>What Analyze finds; null where the inputs do not give a value.</summary>
        public sealed class Report
        {
            public double? InvoiceRas, ChequeRas, CreditDays, Remaining, Target, RemainingDate;
        }

        /// <summary>
        /// Pairs the i-th date with the i-th amount. A row blank on both sides is skipped; a blank
        /// amount beside a date weighs 0 (the row still counts); an amount without a date, lists
        /// of different lengths or a cell that is neither a date nor a number throw.
        /// </summary>
        public static Flow Read(List<object> dates, List<object> amounts)
        {
            if (dates.Count != amounts.Count) throw new ArgumentException("dates and amounts differ in size");
            var f = new Flow();
            for (int i = 0; i < dates.Count; i++)
            {
                if (dates[i] == null && amounts[i] == null) continue;
                if (dates[i] == null) throw new ArgumentException("amount without a date");
                f.Add(Serial(dates[i]), amounts[i] == null ? 0.0 : Number(amounts[i]));
            }
            return f;
        }

        /// <summary>An Excel serial, compact 14050101, Jalali text or a DateTime → whole-day serial.</summary>
        internal static double Serial(object date) =>
            date is DateTime t ? t.Date.ToOADate() : DateInput.ParseJalali(date).ToGregorian().ToOADate();

        /// <summary>A number or numeric text (Persian digits and thousands separators allowed).</summary>
        internal static double Number(object value) =>
            value is double d ? d : double.Parse(PersianNumberWords.ToNumberString(value), CultureInfo.InvariantCulture);

        /// <summary>Nearest whole day; a half day goes up, so 46109.5 gives 46110.</summary>
        public static double RoundDay(double serial) => Math.Floor(serial + 0.5);

        /// <summary>Jalali "yyyy/MM/dd" of the serial rounded to the nearest day.</summary>
        public static string Jalali(double serial)
        {
            return JalaliCalendar.FromGregorian(DateTime.FromOADate(RoundDay(serial))).ToString();
        }

        /// <summary>
        /// Compares invoices with the cheques received. Target is the agreed mean date: the
        /// invoice mean plus the terms in days, or the date the terms give. RemainingDate is the
        /// date D of one cheque for the rest that makes the mean of all cheques equal Target:
        /// D·Remaining + Σcheque a·d = Target·ΣInvoices, i.e. D = Target − Σa·(d − Target) ÷ Remaining.
        /// With no cheques D is Target. It is null when nothing remains or there is no target.
        /// </summary>
        public static Report Analyze(Flow invoices, Flow cheques, object terms)
        {
            var r = new Report();
            if (invoices.HasValue) r.InvoiceRas = invoices.Ras;
            if (cheques.HasValue) r.ChequeRas = cheques.Ras;
            if (r.InvoiceRas != null && r.ChequeRas != null) r.CreditDays = r.ChequeRas - r.InvoiceRas;
            r.Remaining = invoices.Total - cheques.Total;
            r.Target = Target(r.InvoiceRas, terms);
            if (r.Target != null && r.Remaining > 1e-6)
                r.RemainingDate = r.Target - cheques.Moment(r.Target.Value) / r.Remaining;
            return r;
        }

        /// <summary>
        /// The rule that tells a day count from a date: a number (or text that reads as a plain
        /// number) whose size is below 10000 is a day count, anything from 10000 up is a date: an
        /// Excel serial (10000 is 1927-05-18, earlier than any cheque) or a compact Jalali
        /// yyyymmdd such as 14051215. No credit term runs 10000 days (27 years). Other text is a
        /// Jalali date ("1405/12/15"); a DateTime is a date. Days need an invoice mean to count from.
        /// </summary>
        private static double? Target(double? invoiceRas, object terms)
        {
            if (terms == null) return null;
            double days;
            if (terms is double d) days = d;
            else if (!(terms is string s && double.TryParse(DateInput.Clean(s), NumberStyles.Float,
                         CultureInfo.InvariantCulture, out days))) return Serial(terms);
            return Math.Abs(days) < 10000 ? invoiceRas + days : Serial(terms);
        }
    }
}
