/*
 * Collects loan terms from a dialog and either writes a J_LOAN array formula into the active cell
 * or builds a new sheet holding the computed schedule. The live path writes the formula
 * immediately and returns. The table path hands the dialog's Input to Build through
 * ExcelAsyncUtil.QueueAsMacro. Build then computes the schedule with Loan.Schedule and writes a
 * four-row summary block at A1:F4. It also writes a header plus one row per installment from row 6
 * and turns that block into a styled table with a totals row.
 */
using System;
using System.Linq;
using ExcelDna.Integration;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    internal static class LoanTool
    {
        public static void Run()
        {
            using (var dlg = new LoanDialog())
            {
                // Anything other than OK leaves the workbook untouched.
                if (dlg.ShowDialog(new ExcelIO.Owner()) != System.Windows.Forms.DialogResult.OK) return;
                var p = dlg.Params;
                if (p.Live)
                {
                    try
                    {
                        dynamic app = ExcelIO.App;
                        dynamic anchor = app.ActiveCell;
                        // Numbers are formatted with the invariant culture so the decimal
                        // separator stays a period whatever the user's locale. The first date is
                        // passed as a quoted string and the method as its integer value. A
                        // rounding argument is appended only when RoundTo is above zero.
                        var formula =
                            "=J_LOAN(" + p.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + "," + p.Rate.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + "," + p.Months + ",\"" + p.First + "\"," + (int)p.Method
                            + (p.RoundTo > 0 ? "," + p.RoundTo.ToString(System.Globalization.CultureInfo.InvariantCulture) : "") + ")";
                        // Formula2 stores a dynamic-array formula; if setting it throws, the catch
                        // below shows an error instead.
                        anchor.Formula2 = formula;
                    }
                    catch
                    {
                        Msg.Error("درج فرمول آرایه‌ای انجام نشد (نسخهٔ اکسل شما آرایهٔ پویا ندارد). گزینهٔ «جدول در شیت جدید» را انتخاب کنید.");
                    }
                    return;
                }
                // Writing the sheet is deferred to Excel-DNA's macro queue, so Build runs when
                // Excel can accept macro calls; any exception is reported as an error message.
                ExcelAsyncUtil.QueueAsMacro(delegate
                {
                    try { Build(p); }
                    catch (Exception e) { Msg.Error("خطا: " + e.Message); }
                });
            }
        }

        /// <summary>
        /// Carries the dialog's choices; Live selects the formula path over the new-sheet table.
        /// </summary>
        internal sealed class Input
        {
            public decimal Amount, Rate, RoundTo;
            public int Months;
            public JDate First;
            public LoanMethod Method;
            public bool Live;
        }

        private static void Build(Input p)
        {
            // The summary reads Rows[0] and Rows.Last(), so a schedule with no rows throws here
            // and Run's handler reports it.
            LoanResult r = Loan.Schedule(p.Amount, p.Rate, p.Months, p.First, p.Method, p.RoundTo);

            dynamic app = ExcelIO.App;
            // Screen updating is switched off during the many range writes and restored in the
            // finally block even on failure.
            app.ScreenUpdating = false;
            try
            {
                dynamic ws = ExcelIO.NewSheet("اقساط وام");
                object[,] head = new object[,]
                {
                    { "جدول اقساط وام", null, null, null, null, null },
                    { "مبلغ وام", (double)p.Amount, "نرخ سود سالانه", (double)p.Rate / 100d, "تعداد اقساط", (double)p.Months },
                    { "روش", Loan.MethodNames[(int)p.Method], "اولین قسط", p.First.ToString(), "قسط اول", (double)r.Rows[0].Payment },
                    { "جمع سود", (double)r.TotalInterest, "جمع پرداختی", (double)r.TotalPayment, "آخرین قسط", r.Rows.Last().Date.ToString() }
                };
                ExcelIO.WriteBlock(1, 1, head);

                int first = 6;
                // One extra row holds the headers: with 12 installments this is 13 rows written to
                // A6:F18.
                object[,] data = new object[r.Rows.Count + 1, 6];
                string[] hs = { "قسط", "تاریخ", "مبلغ قسط", "اصل", "سود", "مانده" };
                for (int c = 0; c < 6; c++) data[0, c] = hs[c];
                for (int i = 0; i < r.Rows.Count; i++)
                {
                    LoanRow row = r.Rows[i];
                    data[i + 1, 0] = (double)row.No;
                    data[i + 1, 1] = row.Date.ToString();
                    data[i + 1, 2] = (double)row.Payment;
                    data[i + 1, 3] = (double)row.Principal;
                    data[i + 1, 4] = (double)row.Interest;
                    data[i + 1, 5] = (double)row.Balance;
                }
                ExcelIO.WriteBlock(first, 1, data);
                dynamic titleCell = ws.Range("A1");
                titleCell.Font.Size = 15;
                titleCell.Font.Bold = true;
                titleCell.Font.Color = 7884319;
                ws.Range("A2:F4").Interior.Color = 16447477;
                foreach (string col in new[] { "A", "C", "E" })
                {
                    dynamic lb = ws.Range(col + "2:" + col + "4");
                    lb.Font.Color = 8421504;
                }
                foreach (string col in new[] { "B", "D", "F" })
                {
                    dynamic vb = ws.Range(col + "2:" + col + "4");
                    vb.Font.Bold = true;
                }
                ws.Range("B2").NumberFormat = "#,##0";
                ws.Range("D2").NumberFormat = "0.##%";
                ws.Range("F3").NumberFormat = "#,##0";
                ws.Range("B4").NumberFormat = "#,##0";
                ws.Range("D4").NumberFormat = "#,##0";
                dynamic last = ws.Cells[first + r.Rows.Count, 6];
                dynamic tableRange = ws.Range(ws.Cells[first, 1], last);
                try
                {
                    // Adds a table over the written range with its first row as headers. A failure
                    // here is swallowed, leaving plain formatted cells.
                    dynamic lo = ws.ListObjects.Add(1, tableRange, Type.Missing, 1);
                    lo.TableStyle = "TableStyleMedium2";
                    lo.ShowTotals = true;
                    try
                    {
                        // Sums the payment, principal and interest columns in the totals row; the
                        // balance and number columns get no total.
                        lo.ListColumns[3].TotalsCalculation = 1;
                        lo.ListColumns[4].TotalsCalculation = 1;
                        lo.ListColumns[5].TotalsCalculation = 1;
                    }
                    catch { }
                    try { lo.ListColumns[6].TotalsCalculation = 0; lo.ListColumns[1].TotalsCalculation = 0; } catch { }
                }
                catch { }

                // Ends one row past the data so the totals row is formatted as well: for 12
                // installments this is C7:F19.
                dynamic amounts = ws.Range(ws.Cells[first + 1, 3], ws.Cells[first + r.Rows.Count + 1, 6]);
                amounts.NumberFormat = "#,##0";
                ws.Columns("A:F").AutoFit();
                ws.Range("A1").Select();
            }
            finally { app.ScreenUpdating = true; }
        }
    }
}
