/*
 * Collects a loan's inputs in a dialog, turns them into a LoanTool.Input through the Params
 * property, and keeps a one-line summary current by rerunning Loan.Schedule whenever an input
 * changes. The constructor and every change handler call Preview, which reads Params. The confirm
 * button closes with OK only when Params is not null, so a caller reading Params after OK gets a
 * value built from the same checks.
 */
using TaldaLor.AddIn.UI;
using TaldaLor.Core;
using System;
using System.Linq;
using System.Windows.Forms;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>Dialog for the amortisation schedule.</summary>
    internal sealed class LoanDialog : StDialog
    {
        /// <summary>
        /// Indexed by cbRound.SelectedIndex, so its order must match the four items added to
        /// cbRound; the 0m at index 0 stands for the no-rounding choice.
        /// </summary>
        private static readonly decimal[] Rounds = { 0m, 1000m, 10000m, 100000m };

        private readonly TextBox tAmount;
        private readonly TextBox tRate;
        private readonly NumericUpDown nMonths;
        private readonly DateField first;
        private readonly ComboBox cbMethod;
        private readonly ComboBox cbRound;
        private readonly RadioButton oSheet, oLive;
        private readonly Label lSummary;

        public LoanDialog() : base("اقساط وام", "جدول بازپرداخت با تاریخ‌های شمسی — هر قسط دقیقاً در همان روز ماه", 560, 470)
        {
            var today = JalaliCalendar.FromGregorian(DateTime.Today);
            var g = Stack();
            tAmount = Box("", 200);
            tAmount.Font = UI.UiFonts.Fa(11F, true);
            tRate = Box("23", 70);
            nMonths = Number(36, 1, 600, 70);
            // The default first due date is one Jalali month after today, converted to Gregorian
            // because DateField is built from a DateTime.
            first = new DateField(JalaliFunctions.AddMonths(today, 1).ToGregorian(), DpiScale);
            cbMethod = Combo(240);
            cbMethod.Items.AddRange(Loan.MethodNames);
            cbMethod.SelectedIndex = 0;
            cbRound = Combo(140);
            cbRound.Items.AddRange(new object[] { "بدون گرد کردن", "۱٬۰۰۰", "۱۰٬۰۰۰", "۱۰۰٬۰۰۰" });
            cbRound.SelectedIndex = 0;
            g.Controls.Add(Row("مبلغ اصل وام:", tAmount));
            g.Controls.Add(Row("نرخ سود سالانه (٪):", tRate, Plain(new Label { Text = "تعداد اقساط (ماه):", AutoSize = true, Margin = new Padding(Px(16), Px(6), Px(4), 0) }), nMonths));
            g.Controls.Add(Row("تاریخ اولین قسط:", first));
            g.Controls.Add(Row("روش محاسبه:", cbMethod));
            g.Controls.Add(Row("گرد کردن قسط به:", cbRound));
            g.Controls.Add(Row("خروجی:", oSheet = Radio("جدول در شیت جدید", true), oLive = Radio("فرمول زنده =J_LOAN در سلول فعال", false)));
            g.Controls.Add(lSummary = Plain(new Label
            {
                AutoSize = true, Font = UI.UiFonts.Fa(10F, true), ForeColor = UI.Palette.Primary,
                Margin = new Padding(Px(2), Px(10), Px(2), Px(2))
            }));
            g.Controls.Add(Note("فرمول زنده با تغییر مبلغ، نرخ یا تاریخ خودش به‌روز می‌شود (اکسل ۳۶۵ / ۲۰۲۱ به بعد)."));
            Body.Controls.Add(g);

            // The output radio buttons are not wired to Preview because the output choice does not
            // change the summary.
            foreach (var c in new Control[] { tAmount, tRate }) c.TextChanged += (_, _) => Preview();
            nMonths.ValueChanged += (_, _) => Preview();
            cbMethod.SelectedIndexChanged += (_, _) => Preview();
            cbRound.SelectedIndexChanged += (_, _) => Preview();
            first.DateChanged += (_, _) => Preview();
            AddButton("ساخت جدول اقساط", true, (_, _) =>
            {
                // Params recomputes and validates everything from the controls; null means some
                // input is invalid, so the dialog stays open.
                if (Params is null) { Msg.Info("مبلغ، نرخ و تاریخ را درست وارد کنید."); return; }
                DialogResult = DialogResult.OK;
                Close();
            }, 150);
            AddButton("انصراف", false, (_, _) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }, 110);
            // This initial call fills the summary before any edit; with the amount box still empty
            // it shows the prompt.
            Preview();
        }

        public LoanTool.Input Params
        {
            get
            {
                var amount = Reconciler.Amount(tAmount.Text);
                // A blank rate is read as "0", so an empty box gives an interest-free loan rather
                // than invalid input.
                var rate = Reconciler.Amount(string.IsNullOrWhiteSpace(tRate.Text) ? "0" : tRate.Text);
                var firstDate = first.Value;
                // The amount must be positive, the rate non-negative and a date chosen; any
                // failure yields null. Method is cast straight from the combo index, so
                // Loan.MethodNames must list its names in LoanMethod's order.
                if (amount is null || amount <= 0 || rate is null || rate < 0 || firstDate is null) return null;
                return new LoanTool.Input
                {
                    Amount = amount.Value,
                    Rate = rate.Value,
                    Months = (int)nMonths.Value,
                    First = JalaliCalendar.FromGregorian(firstDate.Value),
                    Method = (LoanMethod)cbMethod.SelectedIndex,
                    RoundTo = Rounds[cbRound.SelectedIndex],
                    Live = oLive.Checked,
                };
            }
        }

        private void Preview()
        {
            var p = Params;
            if (p is null) { lSummary.Text = "مبلغ وام را وارد کنید."; lSummary.ForeColor = UI.Palette.Muted; return; }
            // Any exception from Schedule or the formatting is caught, so a bad combination shows
            // a warning in the Friday colour instead of failing inside a change handler.
            try
            {
                var r = Loan.Schedule(p.Amount, p.Rate, p.Months, p.First, p.Method, p.RoundTo);
                // Under equal-principal the payment differs from month to month, so the first and
                // last are shown; otherwise the first row's payment stands for every instalment.
                var per = p.Method == LoanMethod.EqualPrincipal
                    ? $"قسط اول {r.Rows[0].Payment:#,##0} ← آخر {r.Rows.Last().Payment:#,##0}"
                    : $"قسط ماهانه {r.Rows[0].Payment:#,##0}";
                lSummary.Text = per + $"   ·   جمع سود {r.TotalInterest:#,##0}   ·   جمع پرداختی {r.TotalPayment:#,##0}   ·   آخرین قسط {r.Rows.Last().Date}";
                lSummary.ForeColor = UI.Palette.Primary;
            }
            catch { lSummary.Text = "ورودی‌ها را بررسی کنید."; lSummary.ForeColor = UI.Palette.Friday; }
        }
    }
}
