/*
 * The settings dialog: Thursday as a day off (PickerSettings.ThursdayOff), the hover icon
 * (HoverIconService.Enabled), the company's own holidays (IranHolidays' per-user list: add a date
 * with a name, remove the selected one), the automatic update check (Updater.AutoCheck), and the
 * hover icon's diagnostics with its manual test. Each change is stored as it is made.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TaldaLor.AddIn.Licensing;
using TaldaLor.Core;

namespace TaldaLor.AddIn.UI
{
    internal sealed class SettingsDialog : StDialog
    {
        readonly DataGridView holidays;
        readonly Label diagnostics;

        public SettingsDialog() : base("تنظیمات", "تعطیلی پنجشنبه، تعطیلات اختصاصی شرکت و رفتار تقویم", 500, 590)
        {
            var s = Stack();

            var cal = Sized(Group("تقویم"), 100);
            var cs = Stack();
            var thursday = Check("پنجشنبه‌ها تعطیل است، در تقویم کاری و جدول‌های تقویم", PickerSettings.ThursdayOff);
            thursday.CheckedChanged += delegate { PickerSettings.ThursdayOff = thursday.Checked; };
            var hover = Check("آیکون تقویم روی سلول‌های تاریخ شمسی", HoverIconService.Enabled);
            hover.CheckedChanged += delegate { HoverIconService.Enabled = hover.Checked; };
            var auto = Check("بررسی خودکار نسخهٔ تازه هنگام باز شدن اکسل", Updater.AutoCheck);
            auto.CheckedChanged += delegate { Updater.AutoCheck = auto.Checked; };
            cs.Controls.Add(thursday); cs.Controls.Add(hover); cs.Controls.Add(auto);
            cal.Controls.Add(cs);
            s.Controls.Add(cal);

            var company = Sized(Group("تعطیلات اختصاصی شرکت"), 230);
            var hs = Stack();
            var day = new DateField(null, DpiScale);
            var name = Box("", 150);
            var add = Plain(new Button { Text = "افزودن", Width = Px(70), Height = Px(28), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false });
            add.Click += delegate
            {
                if (!day.Value.HasValue) { Msg.Error("تاریخ را درست وارد کنید (مثلاً ۱۴۰۵/۰۱/۱۴)."); return; }
                IranHolidays.AddCompanyHoliday(day.Value.Value, name.Text);
                day.Value = null; name.Text = "";
                FillHolidays();
            };
            hs.Controls.Add(Row("تاریخ:", day, name, add));
            holidays = Grid();
            holidays.Dock = DockStyle.None;
            holidays.Size = new Size(Px(420), Px(110));
            holidays.Columns.Add("date", "تاریخ");
            holidays.Columns.Add("name", "نام");
            holidays.Columns[0].FillWeight = 35;
            hs.Controls.Add(holidays);
            var remove = Plain(new Button { Text = "حذف روز انتخاب‌شده", AutoSize = true, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false });
            remove.Click += delegate
            {
                if (holidays.CurrentRow == null || !(holidays.CurrentRow.Tag is DateTime d)) return;
                IranHolidays.RemoveCompanyHoliday(d);
                FillHolidays();
            };
            hs.Controls.Add(Row(null, remove));
            company.Controls.Add(hs);
            s.Controls.Add(company);

            var diag = Sized(Group("عیب‌یابی آیکون تاریخ"), 110);
            var ds = Stack();
            diagnostics = Note(HoverIconService.Diagnostics);
            var test = Plain(new Button { Text = "تست روی سلول فعال", AutoSize = true, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false });
            test.Click += delegate { Msg.Info(HoverIconService.TestOnActiveCell()); diagnostics.Text = HoverIconService.Diagnostics; };
            ds.Controls.Add(diagnostics);
            ds.Controls.Add(Row(null, test));
            diag.Controls.Add(ds);
            s.Controls.Add(diag);

            Body.Controls.Add(s);
            AddButton("بستن", true, delegate { Close(); });
            FillHolidays();
        }

        T Sized<T>(T c, int height) where T : Control
        {
            c.Dock = DockStyle.None;
            c.Size = new Size(Px(450), Px(height));
            return c;
        }

        void FillHolidays()
        {
            holidays.Rows.Clear();
            foreach (var h in IranHolidays.CompanyHolidays())
            {
                var j = JalaliCalendar.FromGregorian(h.Date);
                int i = holidays.Rows.Add(Draw.Fa(j.ToString()), h.Name);
                holidays.Rows[i].Tag = h.Date;
            }
        }
    }
}
