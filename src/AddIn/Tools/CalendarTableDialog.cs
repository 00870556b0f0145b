/*
 * Shows a dialog that collects the settings for a calendar table: a range of Persian years and
 * whether Thursday is a weekly day off alongside Friday. The caller reads FromYear, ToYear and
 * ThursdayOff after the dialog closes with OK. The year limits come from IranHolidays, with fixed
 * fallbacks. A note appears when the chosen range goes past the last year whose holidays are
 * official.
 */
using System;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    internal sealed class CalendarTableDialog : StDialog
    {
        /// <summary>
        /// Titles and Subs are indexed by (int)kind, so CalendarTableKind values must fall in 0..2.
        /// </summary>
        static readonly string[] Titles ={ "جدول تقویم", "خلاصهٔ روزهای کاری ماهانه", "فهرست تعطیلات" };
        static readonly string[] Subs ={ "برای هر روز یک سطر: تاریخ، سال/ماه/روز شمسی، فصل، روز هفته، تعطیلی و روز کاری — برای XLOOKUP، PivotTable و Power BI", "برای هر ماه: کل روزها، تعطیل هفتگی، تعطیل رسمی و روز کاری — برای حقوق، کارکرد و اضافه‌کار", "تعطیلات رسمی و اختصاصی شرکت با روز هفته و مناسبت" };

        readonly NumericUpDown nFrom;
        readonly NumericUpDown nTo;
        readonly RadioButton wFri;
        readonly RadioButton wThuFri;
        readonly Label note;

        /// <summary>
        /// Min and Max keep the range ordered even when the spinners are reversed; from 1405 to
        /// 1402 gives 1402..1405.
        /// </summary>
        public int FromYear { get { return (int)Math.Min(nFrom.Value, nTo.Value); } }
        public int ToYear { get { return (int)Math.Max(nFrom.Value, nTo.Value); } }
        public bool ThursdayOff { get { return wThuFri.Checked; } }

        public CalendarTableDialog(CalendarTableKind kind)
            : base(Titles[(int)kind], Subs[(int)kind], 520, 300)
        {
            var thisYear = JalaliCalendar.FromGregorian(DateTime.Today).Year;
            // Non-positive FirstYear or LastYear values fall back to 1390..1420.
            var lo = IranHolidays.FirstYear > 0 ? IranHolidays.FirstYear : 1390;
            var hi = IranHolidays.LastYear > 0 ? IranHolidays.LastYear : 1420;
            // The current Persian year is clamped into lo..hi, so both spinners start on a valid
            // value.
            nFrom = Number(Math.Max(lo, Math.Min(hi, thisYear)), lo, hi, 80);
            nTo = Number(Math.Max(lo, Math.Min(hi, thisYear)), lo, hi, 80);
            var g = Stack();
            g.Controls.Add(Row("از سال:", nFrom, Plain(new Label { Text = "تا سال:", AutoSize = true, Margin = new Padding(Px(16), Px(6), Px(4), 0) }), nTo));
            g.Controls.Add(Row("تعطیل هفتگی:", wFri = Radio("فقط جمعه", !PickerSettings.ThursdayOff), wThuFri = Radio("پنجشنبه و جمعه", PickerSettings.ThursdayOff)));
            g.Controls.Add(note = Note("", null));
            g.Controls.Add(Note("نتیجه در یک شیت جدید به‌صورت Table اکسل ساخته می‌شود.", null));
            Body.Controls.Add(g);
            nFrom.ValueChanged += (o, e) => RefreshNote();
            nTo.ValueChanged += (o, e) => RefreshNote();
            AddButton("ساخت", true, (o, e) =>
            {
                // A difference above 9 is rejected, so at most 10 years are allowed, counting both
                // ends; 1400 to 1409 passes and 1400 to 1410 does not. The dialog stays open.
                if (ToYear - FromYear > 9) { Msg.Info("حداکثر ۱۰ سال در یک جدول."); return; }
                DialogResult = DialogResult.OK; Close();
            }, 110);
            AddButton("انصراف", false, (o, e) => { DialogResult = DialogResult.Cancel; Close(); }, 110);
            RefreshNote();
        }

        void RefreshNote()
        {
            // The note depends only on ToYear, so it appears once the upper year passes
            // OfficialUntil.
            note.Text = ToYear > IranHolidays.OfficialUntil ? "تعطیلات قمری بعد از سال " + Draw.Fa(IranHolidays.OfficialUntil) + " پیش‌بینی است و ممکن است یک روز جابه‌جا شود." : "";
        }
    }
}
