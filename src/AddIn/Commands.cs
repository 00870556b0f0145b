/*
 * Defines two keyboard commands: Ctrl+Shift+D opens the Jalali date picker, and Ctrl+Shift+J
 * writes today's date into the active cell as text from ClassicFunctions.TodayLongText.
 */
using System;
using System.Drawing;
using ExcelDna.Integration;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn
{
    /// <summary>
    /// فرمان‌های منو و میانبر.
    /// </summary>
    public static class Commands
    {
        [ExcelCommand(Name = "TaldaLor.DatePicker", Description = "تقویم شمسی", ShortCut = "^+D")]
        public static void ShowDatePicker()
        {
            DatePickerLauncher.Show(false, default(Point?));
        }

        [ExcelCommand(
            Name = "InsertJalaliDate",
            Description = "درج تاریخ شمسی امروز در سلول فعال", ShortCut = "^+J")]
        public static void InsertJalaliDate()
        {
            try
            {
                // Reads a reference to the selected cell and writes the text there; any failure in
                // reading or writing is ignored, and the command then does nothing.
                var cell = (ExcelReference)XlCall.Excel(XlCall.xlfActiveCell);
                cell.SetValue(ClassicFunctions.TodayLongText(DateTime.Today));
            }
            catch { }
        }
    }
}
