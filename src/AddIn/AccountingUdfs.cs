/*
 * Exposes the accounting worksheet functions. Each public function first checks
 * LicenseManager.IsPro and returns a text message when it is false, then flattens its range
 * arguments with Cells or Plain. J_DSO passes the flattened columns, the parsed receivable and the
 * report date to Dso.Compute, and maps that method's exceptions to Excel errors. The J_RAS
 * functions build ChequeDue.Flow values through Flow. They then either average one flow, subtract
 * two flows, or run ChequeDue.Analyze for the remaining-cheque date and the spilled report. Out,
 * DateOrDash and NumberOrDash turn the engine's serial numbers into the values shown in cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ExcelDna.Integration;
using TaldaLor.AddIn.Licensing;
using TaldaLor.Core;

namespace TaldaLor.AddIn
{
    /// <summary>
    /// توابع حسابداری TaldaLor.
    ///
    /// ۱) دورهٔ وصول مطالبات (DSO)
    /// ۲) رأس چک — روز اعتبار، تاریخ چک باقی‌مانده و گزارش کامل
    /// </summary>
    public static class AccountingUdfs
    {
        /// <summary>
        /// The two category names group the functions in Excel's function wizard: J_DSO under the
        /// first, and the four J_RAS functions under the second.
        /// </summary>
        private const string CatAcc = "TaldaLor - حسابداری";
        private const string CatRas = "TaldaLor - رأس چک";

        // -- راهنمای ورودی‌ها --
        private const string DatesHelp =
            "تاریخ‌ها (ستون/محدوده؛ تاریخ واقعی یا متن شمسی مثل 1405/09/20)";
        /// <summary>
        /// The blank case described here is the one Flow implements by giving every non-empty date
        /// a weight of 1.0.
        /// </summary>
        private const string AmountsHelp =
            "مبالغ هم‌اندازهٔ تاریخ‌ها — خالی = میانگین سادهٔ تاریخ‌ها";
        /// <summary>
        /// These are the three modes Out switches on; any value other than 1 or 2 falls through to
        /// Jalali text.
        /// </summary>
        private const string ResultHelp =
            "0 یا خالی = تاریخ شمسی (متن)، 1 = تاریخ واقعی اکسل، 2 = عدد دقیق اعشاری";
        /// <summary>
        /// J_RAS_CHEQUE and J_RAS_REPORT share this text, and both pass the terms value, number or
        /// date, unchanged to ChequeDue.Analyze.
        /// </summary>
        private const string TermsHelp =
            "مهلت توافقی: تعداد روز بعد از رأس فاکتورها (مثل 90) یا یک تاریخ رأس توافقی (مثل 1405/12/15)";

        /// <summary>
        /// Flattens a range row by row into one list, and wraps a single scalar cell as a one-item
        /// list. A 2×3 range is read as (0,0),(0,1),(0,2),(1,0),… so the i-th date pairs with the
        /// i-th amount only when both ranges have the same shape.
        /// </summary>
        private static List<object> Cells(object range)
        {
            var list = new List<object>();
            if (range is object[,] grid)
                for (int r = 0; r < grid.GetLength(0); r++)
                    for (int c = 0; c < grid.GetLength(1); c++)
                        list.Add(grid[r, c]);
            else
                list.Add(range);
            return list;
        }

        // ===== DSO =====
        [ExcelFunction(
            Name = "J_DSO", Category = CatAcc,
            Description =
            "دورهٔ وصول مطالبات (DSO) به روز، به روش شمارش معکوس ماهانه: از " +
            "جدیدترین ماه شمسی، فروش ماه‌ها کسر می‌شود تا ماندهٔ مطالبات پوشش " +
            "داده شود. برگشت از فروش (منفی) در ماه خودش خالص می‌شود و ماه جاری " +
            "فقط روزهای گذشته را حساب می‌کند.")]
        public static object J_DSO(
            [ExcelArgument(Name = "dates",
                Description = "ستون تاریخ فروش (تاریخ واقعی یا متن شمسی)، مثل Sales[Posting Date] — لازم نیست مرتب باشد")] object dates,
            [ExcelArgument(Name = "amounts",
                Description = "ستون مبلغ خالص فروش (برگشتی‌ها منفی)، هم‌اندازهٔ ستون تاریخ")] object amounts,
            [ExcelArgument(Name = "receivable",
                Description = "ماندهٔ حساب‌های دریافتنی در تاریخ گزارش")] object receivable,
            [ExcelArgument(Name = "as_of_date",
                Description = "تاریخ گزارش (شمسی یا واقعی) — خالی = امروز")] object asOf,
            [ExcelArgument(Name = "calendar",
                Description = "خالی یا 0 = ماه‌های شمسی، 1 = ماه‌های میلادی")] object calendar)
        {
            // An unlicensed call returns text rather than an error code, so the cell shows the
            // message.
            if (!LicenseManager.IsPro)
                return "نیاز به لایسنس TaldaLor";
            try
            {
                DateTime asOfDate;
                // A blank as_of_date means today, and the function marks itself volatile so Excel
                // recalculates it; if that registration call fails, the failure is ignored and the
                // date is still today.
                if (Util.Val(asOf) == null)
                {
                    // زنده تا روز عوض شود
                    try { XlCall.Excel(XlCall.xlfVolatile, true); } catch { }
                    asOfDate = DateTime.Today;
                }
                else
                {
                    // An error value passed as the date is returned unchanged; any other value
                    // goes through DateInput.ParseJalali and is converted to a Gregorian DateTime.
                    if (asOf is ExcelError asOfError) return asOfError;
                    asOfDate = DateInput.ParseJalali(Util.Val(asOf)).ToGregorian();
                }

                object rCell = Util.Val(receivable);
                if (rCell is ExcelError receivableError) return receivableError;
                // A blank receivable counts as zero and a number is used directly. Anything else
                // is cleaned with DateInput.Clean and parsed with the invariant culture, so text
                // that cannot be parsed ends in the general catch as #VALUE!.
                double rec = rCell == null ? 0.0
                    : (rCell is double d ? d : double.Parse(
                        DateInput.Clean(Util.Str(rCell)),
                        CultureInfo.InvariantCulture));

                // Only calendar = 1 selects Gregorian months; blank, 0 or any other number keeps
                // Jalali months.
                bool jalali = Util.Int(calendar, 0) != 1;
                // A size mismatch from Dso.Compute becomes #REF!, no data becomes #N/A, and any
                // other failure becomes #VALUE!.
                return Dso.Compute(
                    Cells(dates), Cells(amounts), rec, asOfDate, jalali);
            }
            catch (Dso.SizeMismatchException) { return ExcelError.ExcelErrorRef; }
            catch (Dso.NoDataException) { return ExcelError.ExcelErrorNA; }
            catch { return ExcelError.ExcelErrorValue; }
        }

        // ===== بسته‌بندی برای موتور =====
        /// <summary>سلول‌های محدوده را به مقدار ساده تبدیل می‌کند؛ سلول خطادار
        /// استثنا می‌دهد.</summary>
        private static List<object> Plain(object range)
        {
            // One error cell anywhere in the range throws, so the whole function fails instead of
            // skipping that row; every other cell is reduced with Util.Val.
            var list = Cells(range);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is ExcelError) throw new ArgumentException("error cell");
                list[i] = Util.Val(list[i]);
            }
            return list;
        }

        private static ChequeDue.Flow Flow(object dates, object amounts,
                                           bool optional = false)
        {
            // With optional set, a blank date argument returns an empty Flow without reading the
            // amounts. This lets the cheque side of J_RAS_CHEQUE and J_RAS_REPORT be left out.
            if (optional && Util.Val(dates) == null) return new ChequeDue.Flow();
            var ds = Plain(dates);
            List<object> amt;
            // When amounts are blank, each non-empty date gets weight 1.0 and empty cells stay
            // null, so Σ(amount×date)÷Σamount becomes a plain mean: dates 10 and 20 give (10+20)÷2
            // = 15.
            if (Util.Val(amounts) == null)
            {
                amt = new List<object>();
                foreach (object d in ds)
                    amt.Add(d == null ? null : (object)1.0);
            }
            else
                amt = Plain(amounts);
            return ChequeDue.Read(ds, amt);
        }

        /// <summary>خروجی بر اساس result: 0 = متن شمسی، 1 = تاریخ اکسل (روز کامل)، 2 = عدد دقیق.</summary>
        private static object Out(double serial, object result)
        {
            // Util.Int falls back to 0, so a blank result gives Jalali text. Mode 1 gives a
            // whole-day date through RoundDay, and mode 2 gives the raw serial, so 45000.6 stays
            // 45000.6.
            switch (Util.Int(result, 0))
            {
                case 1: return ChequeDue.RoundDay(serial);
                case 2: return serial;
                default: return ChequeDue.Jalali(serial);
            }
        }

        // ===== J_RAS =====
        [ExcelFunction(Name = "J_RAS", Category = CatRas, IsThreadSafe = true,
            Description =
            "رأس چک (میانگین وزنی سررسید): Σ(مبلغ×تاریخ)÷Σمبلغ. برای چند چک یا چند فاکتور؛ بدون مبالغ = میانگین سادهٔ تاریخ‌ها.")]
        public static object J_RAS(
            [ExcelArgument(Name = "dates", Description = DatesHelp)] object dates,
            [ExcelArgument(Name = "amounts", Description = AmountsHelp)] object amounts,
            [ExcelArgument(Name = "result", Description = ResultHelp)] object result)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            return Util.Safe(() =>
            {
                var f = Flow(dates, amounts);
                // A Flow without a value gives #DIV/0!, the same error a zero weight sum in the
                // weighted mean would give.
                if (!f.HasValue) return ExcelError.ExcelErrorDiv0;
                return Out(f.Ras, result);
            });
        }

        // ===== J_RAS_DAYS =====
        [ExcelFunction(Name = "J_RAS_DAYS", Category = CatRas, IsThreadSafe = true,
            Description =
            "چند روز اعتبار داده شده؟ = رأس چک‌ها − رأس فاکتورها (هر دو می‌توانند چند ردیف با تاریخ‌های مختلف باشند). عدد اعشاری دقیق است؛ برای روز کامل ROUND کنید.")]
        public static object J_RAS_DAYS(
            [ExcelArgument(Name = "invoice_dates", Description = "تاریخ فاکتورها (یا یک تاریخ)")] object invDates,
            [ExcelArgument(Name = "invoice_amounts", Description = "مبلغ فاکتورها — خالی = وزن برابر")] object invAmounts,
            [ExcelArgument(Name = "cheque_dates", Description = "تاریخ سررسید چک‌ها")] object chqDates,
            [ExcelArgument(Name = "cheque_amounts", Description = "مبلغ چک‌ها — خالی = وزن برابر")] object chqAmounts)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            return Util.Safe(() =>
            {
                var invoices = Flow(invDates, invAmounts);
                var cheques = Flow(chqDates, chqAmounts);
                if (!invoices.HasValue || !cheques.HasValue) return ExcelError.ExcelErrorDiv0;
                // The result is cheque RAS minus invoice RAS, unrounded. Invoices averaging serial
                // 45000 and cheques averaging 45045.5 give 45.5, and a negative result means the
                // cheques fall before the invoices.
                return cheques.Ras - invoices.Ras;
            });
        }

        // ===== J_RAS_CHEQUE =====
        [ExcelFunction(Name = "J_RAS_CHEQUE", Category = CatRas, IsThreadSafe = true,
            Description =
            "تاریخ چک باقی‌مانده: مشتری چند چک داده؛ چک مانده (جمع فاکتورها − جمع چک‌ها) چه تاریخی باشد تا رأس همهٔ چک‌ها برابر رأس فاکتورها + مهلت توافقی شود؟ بدون چک قبلی = رأس فاکتورها + مهلت.")]
        public static object J_RAS_CHEQUE(
            [ExcelArgument(Name = "invoice_dates", Description = "تاریخ فاکتورها")] object invDates,
            [ExcelArgument(Name = "invoice_amounts", Description = "مبلغ فاکتورها")] object invAmounts,
            [ExcelArgument(Name = "cheque_dates", Description = "تاریخ چک‌های دریافت‌شده (می‌تواند خالی باشد)")] object chqDates,
            [ExcelArgument(Name = "cheque_amounts", Description = "مبلغ چک‌های دریافت‌شده")] object chqAmounts,
            [ExcelArgument(Name = "terms", Description = TermsHelp)] object terms,
            [ExcelArgument(Name = "result", Description = ResultHelp)] object result)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            return Util.Safe(() =>
            {
                // Unlike J_RAS, invoice amounts are required here, because the remaining amount is
                // total invoices minus total cheques; blank amounts throw inside Util.Safe.
                if (Util.Val(invAmounts) == null) throw new ArgumentException();
                var invoices = Flow(invDates, invAmounts);
                var cheques = Flow(chqDates, chqAmounts, optional: true);
                // Blank terms are passed to Analyze as 0.0 days.
                object termsValue = Util.Val(terms) ?? 0.0;
                var rep = ChequeDue.Analyze(invoices, cheques, termsValue);
                // Analyze runs before the HasValue check. With no invoice value the result is
                // #DIV/0!, and with no RemainingDate (the fully paid case) it is #N/A.
                if (!invoices.HasValue) return ExcelError.ExcelErrorDiv0;
                if (rep.RemainingDate == null) return ExcelError.ExcelErrorNA; // پرداخت کامل
                return Out(rep.RemainingDate.Value, result);
            });
        }

        // ===== J_RAS_REPORT =====
        [ExcelFunction(Name = "J_RAS_REPORT", Category = CatRas, IsThreadSafe = true,
            Description =
            "گزارش کامل رأس‌گیری (Spill): جمع و رأس فاکتورها، جمع و رأس چک‌ها، روز اعتبار داده‌شده، مانده، رأس توافقی و تاریخ چک مانده.")]
        public static object J_RAS_REPORT(
            [ExcelArgument(Name = "invoice_dates", Description = "تاریخ فاکتورها")] object invDates,
            [ExcelArgument(Name = "invoice_amounts", Description = "مبلغ فاکتورها")] object invAmounts,
            [ExcelArgument(Name = "cheque_dates", Description = "تاریخ چک‌ها (اختیاری)")] object chqDates,
            [ExcelArgument(Name = "cheque_amounts", Description = "مبلغ چک‌ها")] object chqAmounts,
            [ExcelArgument(Name = "terms", Description = TermsHelp + " (اختیاری)")] object terms)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            return Util.Safe(() =>
            {
                if (Util.Val(invAmounts) == null) throw new ArgumentException();
                var invoices = Flow(invDates, invAmounts);
                var cheques = Flow(chqDates, chqAmounts, optional: true);
                // Unlike J_RAS_CHEQUE, blank terms stay null here, and the rows for the target and
                // the remaining date are then left out.
                object termsValue = Util.Val(terms);
                var rep = ChequeDue.Analyze(invoices, cheques, termsValue);

                // Rows are collected as label/value pairs under a header row and then copied into
                // a two-column array for Excel to spill. Because the terms rows are optional, the
                // height of the spill varies.
                var rows = new List<object[]>();
                rows.Add(new object[] { "شرح", "مقدار" });
                rows.Add(new object[] { "جمع فاکتورها", invoices.Total });
                // Counts are cast to double because Excel stores cell numbers as double.
                rows.Add(new object[] { "تعداد فاکتور", (double)invoices.Count });
                rows.Add(new object[] { "رأس فاکتورها", DateOrDash(rep.InvoiceRas) });
                rows.Add(new object[] { "جمع چک‌ها", cheques.Total });
                rows.Add(new object[] { "تعداد چک", (double)cheques.Count });
                rows.Add(new object[] { "رأس چک‌ها", DateOrDash(rep.ChequeRas) });
                rows.Add(new object[] { "روز اعتبار داده‌شده (رأس چک − رأس فاکتور)",
                    rep.CreditDays == null ? (object)"—" : Math.Round(rep.CreditDays.Value, 1) });
                rows.Add(new object[] { "مانده بدون چک", NumberOrDash(rep.Remaining) });
                if (Util.Val(terms) != null)
                {
                    rows.Add(new object[] { "رأس توافقی", DateOrDash(rep.Target) });
                    rows.Add(new object[] { "تاریخ چک مانده",
                        (rep.Remaining ?? 0) > 1e-6 ? DateOrDash(rep.RemainingDate) : (object)"تسویه شده" });
                    // The gap between cheque RAS and the agreed target is shown only when both
                    // exist and the balance is settled; for example, cheque RAS 45092 against
                    // target 45090 shows 2.
                    if (rep.Target != null && rep.ChequeRas != null &&
                        (rep.Remaining ?? 0) <= 1e-6)
                        rows.Add(new object[] { "اختلاف رأس چک‌ها با توافق (روز)",
                            Math.Round(rep.ChequeRas.Value - rep.Target.Value, 1) });
                }
                // Copies the rows into a rectangular object[,] because Excel-DNA returns a 2-D
                // array as a range, not a list of rows.
                var grid = new object[rows.Count, 2];
                for (int i = 0; i < rows.Count; i++)
                {
                    grid[i, 0] = rows[i][0];
                    grid[i, 1] = rows[i][1];
                }
                return grid;
            });
        }

        /// <summary>
        /// A missing date or number shows as a dash instead of an empty cell, and dates appear as
        /// Jalali text, as in result mode 0.
        /// </summary>
        internal static object DateOrDash(double? v) =>
            v == null ? "—" : ChequeDue.Jalali(v.Value);
        internal static object NumberOrDash(double? v) =>
            v == null ? (object)"—" : v.Value;
    }
}
