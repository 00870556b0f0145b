/*
 * Applies bulk edits to the selected Excel cells through late-bound COM calls. Most tools pass a
 * per-cell lambda to ForSelection, which collects formula cells (and numeric constants when
 * asked), pauses screen updating, switches calculation to manual, runs the lambda on each cell and
 * reports how many cells changed and how many were kept. Formula text is read and written through
 * GetF and SetF, which try Formula2 first and fall back to Formula. ExactCopy stores formula text
 * with zero-based offsets in a static list that ExactPaste later writes relative to the active
 * cell, so the two must run in that order. Swap, CenterAcross and the number format tools act on
 * the selection directly.
 */
using System;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>ابزار فرمول: تغییر سلول‌های انتخاب‌شده</summary>
    internal static class FormulaTools
    {
        /// <summary>
        /// A trailing comma in a format code divides the shown value by a thousand, so 1234567
        /// shows as 1,235. Negatives show in parentheses and zero shows as a dash.
        /// </summary>
        public const string Thousands = "#,##0,;(#,##0,);\"-\"";
        /// <summary>
        /// Two trailing commas divide by a million, so 1234567 shows as 1 and -2500000 as (3).
        /// </summary>
        public const string Millions = "#,##0,,;(#,##0,,);\"-\"";

        // ---------------------------------------------------------------- ابزار پایه: خواندن/بازنویسی فرمول

        private static dynamic App { get { return ExcelIO.App; } }

        /// <summary>فرمول سلول (Formula2 و اگر نبود Formula)</summary>
        private static string GetF(dynamic cell)
        {
            // Formula2 is missing in Excel versions without dynamic arrays, and reading it there
            // throws, so the older Formula property is read instead.
            try { return (string)cell.Formula2; }
            catch { return (string)cell.Formula; }
        }

        /// <summary>نوشتن فرمول روی سلول (Formula2 و اگر خطا داد Formula)</summary>
        private static void SetF(dynamic cell, string f)
        {
            try { cell.Formula2 = f; }
            catch { cell.Formula = f; }
        }

        /// <summary>اجرای یک تغییر روی فرمول‌های انتخاب‌شده (و عددهای ثابت برای بعضی کارها)</summary>
        private static void ForSelection(string what, bool constantsToo, Func<dynamic, bool, bool> perCell /*cell, isF*/)
        {
            dynamic sel;
            // Reading Address throws when the selection is not a range, such as a chart or shape,
            // so that case only shows the select-cells message.
            try { sel = App.Selection; string a = sel.Address; }
            catch { UI.Msg.Info("اول سلول‌ها را انتخاب کنید."); return; }

            var cells = new System.Collections.Generic.List<Tuple<dynamic, bool>>(); // cell, isFormula
            bool singleCell = false;
            // CountLarge avoids the overflow that Count can hit on whole-sheet selections. If it
            // still fails, the multi-cell path below is taken.
            try { singleCell = Convert.ToInt64(sel.Cells.CountLarge) == 1; }
            catch { }
            // SpecialCells on a one-cell selection searches the whole sheet's used range in Excel,
            // so a single cell is checked directly instead.
            if (singleCell)
            {
                dynamic cell = sel.Cells[1, 1];
                bool hf = false;
                try
                {
                    dynamic hasFormula = cell.HasFormula; if (hasFormula is bool) hf = (bool)hasFormula;
                    if (hf)
                        cells.Add(Tuple.Create((object)cell, true));
                    else if (constantsToo)
                        try { if (cell.Value2 is double) cells.Add(Tuple.Create((object)cell, false)); } catch { }
                }
                catch { }
            }
            else
            {
                // SpecialCells throws when no cell matches, so each search has its own try and
                // simply adds nothing. Formula cells and numeric constants never overlap, so no
                // cell is listed twice.
                try { foreach (dynamic c in (System.Collections.IEnumerable)sel.SpecialCells(-4123 /*فرمول‌ها*/).Cells) cells.Add(Tuple.Create((object)c, true)); } catch { }
                if (constantsToo)
                {
                    try { foreach (dynamic c in (System.Collections.IEnumerable)sel.SpecialCells(2 /*ثابت‌ها*/, 1 /*عدد*/).Cells) cells.Add(Tuple.Create((object)c, false)); }
                    catch { }
                }
            }

            if (cells.Count == 0) { UI.Msg.Info(constantsToo ? "در محدودهٔ انتخاب‌شده فرمول یا عددی نیست." : "در محدودهٔ انتخاب‌شده فرمولی نیست."); return; }
            // Selections of more than 20,000 cells need the user's OK before any cell is touched.
            if (cells.Count > 20000 && !Confirm(string.Format("{0:N0} سلول تغییر می‌کند و ممکن است کمی طول بکشد. ادامه می‌دهید؟", cells.Count))) return;

            int changed = 0, kept = 0;
            dynamic oldCalc = null;
            App.ScreenUpdating = false;
            // If reading Calculation fails, oldCalc stays null and the calculation mode is not
            // restored in the finally block.
            try { oldCalc = App.Calculation; App.Calculation = -4135; } // دستی شود
            catch { }
            try
            {
                foreach (var it in cells)
                {
                    // An exception from the lambda counts the cell as kept, so one cell that
                    // cannot be rewritten does not stop the others.
                    try { if (perCell(it.Item1, it.Item2)) changed++; else kept++; }
                    catch { kept++; }
                }
            }
            finally
            {
                try { if (oldCalc != null) App.Calculation = oldCalc; } catch { }
                App.ScreenUpdating = true;
            }
            UI.Msg.Info(what + ": " + changed.ToString("N0") + " سلول تغییر کرد." +
                        (kept > 0 ? "\n" + kept.ToString("N0") + " سلول تغییری لازم نداشت یا قابل تغییر نبود." : "") +
                        "\n(این کار با Undo برنمی‌گردد.)");
        }

        private static bool Confirm(string text)
        {
            return System.Windows.Forms.MessageBox.Show(text, "TaldaLor",
                System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Question,
                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.RightAlign | System.Windows.Forms.MessageBoxOptions.RtlReading) ==
                System.Windows.Forms.DialogResult.OK;
        }

        /// <summary>
        /// Strips one leading '=', so "=A1+B1" becomes "A1+B1", ready to be wrapped inside another
        /// function.
        /// </summary>
        private static string Body(string f) { return f.StartsWith("=") ? f.Substring(1) : f; }
        private static double? Ask(string prompt, string title, string def)
        {
            object v = App.InputBox(prompt, title, def, Type.Missing, Type.Missing, Type.Missing, Type.Missing, 1); // 1 = عدد
            // InputBox returns the bool false when the user cancels, and that becomes null here.
            if (v is bool) return null;
            return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------- ۱) محافظ خطا

        /// <summary>kind: 1=IFERROR با صفر، 2=IFNA با خالی، 3=IFERROR با مقدار دلخواه</summary>
        public static void WrapError(int kind)
        {
            // For kind 1 the fallback is 0, and for kinds 2 and 3 it is an empty string until kind
            // 3 replaces it.
            string fallback = kind == 1 ? "0" : "\"\"";
            if (kind == 3)
            {
                // مقدار دلخواه
                object v = App.InputBox("به‌جای خطا چه نمایش داده شود؟ (متن یا عدد)", "محافظ خطا", "ناموجود", Type.Missing, Type.Missing, Type.Missing, Type.Missing, 2);
                if (v is bool) return;
                string sv = Convert.ToString(v);
                double d;
                // A number parsed with the invariant culture is kept as a literal. Anything else
                // becomes a quoted string with inner quotes doubled, so ab"c turns into "ab""c"
                // and "1,5" is quoted because thousands separators are not allowed.
                fallback = double.TryParse(sv, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? sv : "\"" + sv.Replace("\"", "\"\"") + "\"";
            }
            string fn = kind == 2 ? "IFNA" : "IFERROR";

            ForSelection("محافظ خطا", false, (cell, isF) =>
            {
                string cellF = (string)GetF(cell);
                string up = cellF.ToUpperInvariant();
                // Formulas whose outer call is already IFERROR or IFNA are skipped, whichever kind
                // is chosen. Running the tool twice therefore does not nest guards, although a
                // guard deeper inside a formula is not detected.
                if (up.StartsWith("=IFERROR(") || up.StartsWith("=IFNA(")) return false;
                // With kind 1, "=A1/B1" becomes "=IFERROR(A1/B1,0)".
                SetF(cell, "=" + fn + "(" + Body(cellF) + "," + fallback + ")");
                return true;
            });
        }

        // ---------------------------------------------------------------- ۲) تبدیل فرمول به مقدار / تغییر نوع ارجاع

        /// <summary>0 = تبدیل به مقدار ثابت، 1 تا 4 = نوع ارجاع (1 = A1 ← $A$1)</summary>
        public static void References(int type)
        {
            if (type == 0)
            {
                ForSelection("تبدیل فرمول به مقدار", false, (cell, isF) =>
                {
                    // Writing the computed Value2 back over the cell replaces its formula with the
                    // current result. An error comes as its Int32 code, so its text (#DIV/0!) is
                    // written instead, which Excel enters as that error.
                    object v = cell.Value2;
                    cell.Value2 = v is int ? cell.Text : v;
                    return true;
                });
            }
            else
            {
                ForSelection("تغییر نوع ارجاع", false, (cell, isF) =>
                {
                    string f = (string)GetF(cell);
                    string nf = App.ConvertFormula(f, 1 /*A1*/, 1 /*A1*/, type /*1 مطلق، 2 سطر ثابت، 3 ستون ثابت، 4 نسبی*/) as string;
                    // A null or unchanged result counts the cell as kept, which happens when a
                    // formula already has the requested reference style.
                    if (nf == null || nf == f) return false;
                    SetF(cell, nf);
                    return true;
                });
            }
        }
        // ---------------------------------------------------------------- نمایش: خالی به‌جای صفر

        /// <summary>صفر ← خالی؛ فرمولی که قبلاً این تغییر را گرفته دوباره تغییر نمی‌کند.</summary>
        public static void ZeroToBlank()
        {
            bool let = false;
            // Version text such as "16.0" is parsed with the invariant culture. Any parse failure
            // leaves let false, so only the IF form is used.
            try { let = Convert.ToDouble(App.Version, System.Globalization.CultureInfo.InvariantCulture) >= 16; } catch { }

            ForSelection("نمایش خالی به‌جای صفر", false, (cell, isF) =>
            {
                string f0 = (string)GetF(cell);
                string b = Body(f0);
                // Both generated shapes contain one of these markers, so a formula this tool
                // already rewrote is left alone.
                if (f0.Contains("IF(_st=0,\"\"") || f0.Contains("=0,\"\",")) return false;
                if (let)
                {
                    // "=A1-B1" becomes "=LET(_st,A1-B1,IF(_st=0,"",_st))", which evaluates the
                    // body once. This is written to Formula2 directly, and if the write fails the
                    // IF form below is used.
                    try { cell.Formula2 = "=LET(_st," + b + ",IF(_st=0,\"\",_st))"; return true; }
                    catch { /* فالبک */ }
                }
                // Without LET the body appears twice, for example "=IF((A1-B1)=0,"",A1-B1)".
                SetF(cell, "=IF((" + b + ")=0,\"\"," + b + ")");
                return true;
            });
        }

        // ---------------------------------------------------------------- ۳) گرد کردن

        /// <summary>مقدارهای انتخاب‌شده به digits رقم اعشار. عدد منفی مثل -3 یعنی گرد به هزار. در فرمول: ROUND(x,n)</summary>
        public static void Round(int digits)
        {
            // int.MinValue means no digit count was supplied, so the user is asked for one. The
            // entered number is truncated by the cast, so 2.7 becomes 2.
            if (digits == int.MinValue)
            {
                double? d = Ask("تعداد رقم اعشار (منفی = گرد کردن به ده، صد، هزار…؛ مثلاً ‎-3 = هزار)", "گرد کردن", "0");
                if (d == null) return;
                digits = (int)d.Value;
            }

            ForSelection("گرد کردن", true, (cell, isF) =>
            {
                if (isF)
                {
                    string f = (string)GetF(cell);
                    // Formulas that already start with ROUND are kept as they are. Others become,
                    // for example, "=ROUND(A1*B1,-3)".
                    if (f.ToUpperInvariant().StartsWith("=ROUND(")) return false;
                    SetF(cell, string.Format("=ROUND({0},{1})", Body(f), digits));
                }
                else
                {
                    double x = Convert.ToDouble(cell.Value2);
                    // Math.Round accepts at most 15 decimals, hence the cap. For negative digits
                    // the value is scaled down, rounded and scaled back: with -3, 1234567 becomes
                    // 1234.567, then 1235, then 1235000. Midpoints round away from zero, which
                    // matches Excel's ROUND.
                    double r = digits >= 0 ? Math.Round(x, Math.Min(15, digits), MidpointRounding.AwayFromZero)
                                           : (Math.Round(x / Math.Pow(10, -digits), MidpointRounding.AwayFromZero)) * Math.Pow(10, -digits);
                    // A constant that rounding leaves unchanged counts as kept and is not
                    // rewritten.
                    if (r == x) return false;
                    cell.Value2 = r;
                }
                return true;
            });
        }

        // ---------------------------------------------------------------- ۴) چند عمل سریع

        /// <summary>op: + | - | * | / | % (درصد افزایش با عدد مثبت یا کاهش با عدد منفی). فرمول‌ها حفظ می‌شوند.</summary>
        public static void Arithmetic(string op, double? value, string label)
        {
            if (value == null)
            {
                value = Ask(op == "%" ? "درصد تغییر (مثلاً 15 برای ۱۵٪ افزایش، ‎-10 برای ۱۰٪ کاهش)" : "عدد", label, op == "%" ? "10" : "1");
                if (value == null) return;
            }
            double x = value.Value;
            // The invariant culture keeps a decimal point in the formula text whatever the system
            // locale is.
            string xs = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Division by zero is refused before any cell changes, because a constant would become
            // infinity and a formula would give #DIV/0!.
            if (op == "/" && x == 0) { UI.Msg.Info("تقسیم بر صفر ممکن نیست."); return; }

            ForSelection(label, true, (cell, isF) =>
            {
                if (isF)
                {
                    string f = (string)GetF(cell);
                    string b = Body(f);
                    // The body is parenthesised so the operator applies to the whole formula. With
                    // op "+" and 5, "=A1*2" becomes "=(A1*2)+5"; with "%" and 15 it becomes
                    // "=(A1*2)*(1+15%)". No check prevents a second run from wrapping the formula
                    // again.
                    string nf =
                        op == "%" ? "=(" + b + ")*(1+" + xs + "%)" :
                        "=(" + b + ")" + op + xs;
                    SetF(cell, nf);
                }
                else
                {
                    double v = Convert.ToDouble(cell.Value2);
                    // Constants follow the same rules as formulas: 200 with "%" and -10 becomes
                    // 200*(1-0.1)=180.
                    cell.Value2 =
                        op == "/" ? v / x :
                        op == "*" ? v * x :
                        op == "+" ? v + x :
                        op == "-" ? v - x : v * (1 + x / 100);
                }
                // Every cell counts as changed, even when the operation leaves its value the same.
                return true;
            });
        }

        // ---------------------------------------------------------------- ۵) کپی/چسباندن دقیق فرمول

        /// <summary>کپی فرمول‌ها دقیقاً همان‌طور که هستند (سلول‌های خالی کپی نمی‌شوند).</summary>
        public static void ExactCopy()
        {
            dynamic sel;
            try { sel = App.Selection; string a = sel.Address; } catch { UI.Msg.Info("اول سلول‌ها را انتخاب کنید."); return; }
            // Only the first area of the selection is copied.
            var area = sel.Areas[1]; int rows = area.Rows.Count, cols = area.Columns.Count;
            // The long product avoids int overflow before the 100,000-cell limit is checked.
            if ((long)rows * cols > 100000L) { UI.Msg.Info("محدوده خیلی بزرگ است."); return; }
            clip = new System.Collections.Generic.List<Tuple<int, int, string>>();
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= cols; c++)
                {
                    dynamic cell = area.Cells[r, c];
                    // For a constant, the formula text is the entry itself, so constants are
                    // copied too.
                    string s = (string)GetF(cell);
                    // Offsets are zero-based from the area's top-left cell. Empty cells are not
                    // stored, so pasting leaves the matching destination cells as they were.
                    if (!string.IsNullOrEmpty(s)) clip.Add(Tuple.Create(r - 1, c - 1, s));
                }
            UI.Msg.Info(string.Format("{0:N0} سلول کپی شد (فرمول‌ها دقیقاً همان‌طور که هستند).\nروی سلول مقصد بروید و «چسباندن دقیق» را بزنید.", clip.Count));
        }

        /// <summary>فرمول‌هایی که با «کپی دقیق» کپی شده‌اند از سلول فعال به بعد نوشته می‌شوند.</summary>
        public static void ExactPaste()
        {
            if (clip == null || clip.Count == 0) { UI.Msg.Info("اول «کپی دقیق» را بزنید."); return; }
            dynamic active = App.ActiveCell;
            App.ScreenUpdating = false;
            // The stored text is written unchanged, so "=B2" still refers to B2 wherever it lands.
            // Cells at offsets past the sheet edge make Offset throw and end the paste.
            try { foreach (var it in clip) SetF(active.Offset(it.Item1, it.Item2), it.Item3); }
            finally
            {
                App.ScreenUpdating = true;
            }
        }

        /// <summary>
        /// The list lives for the add-in session and is replaced by each ExactCopy.
        /// </summary>
        private static System.Collections.Generic.List<Tuple<int, int, string>> clip;

        // ---------------------------------------------------------------- ۶) تعویض دو محدوده (جابه‌جاشدن‌های هم‌اندازه)

        public static void Swap()
        {
            dynamic sel = App.Selection;
            int areas = 0; try { areas = (int)sel.Areas.Count; } catch { }
            if (areas != 2) { UI.Msg.Info("دو سلول یا دو محدودهٔ هم‌اندازه را با نگه داشتن Ctrl انتخاب کنید."); return; }

            dynamic a = sel.Areas[1], b = sel.Areas[2];
            if ((int)a.Rows.Count != (int)b.Rows.Count || (int)a.Columns.Count != (int)b.Columns.Count)
            {
                UI.Msg.Info("دو محدوده باید هم‌اندازه باشند.");
                return;
            }

            // For a multi-cell area, Formula returns a 2-D array holding formulas and constant
            // text. Swapping these arrays keeps each formula's references unchanged.
            object fa = a.Formula;
            object fb = b.Formula;
            object na = a.NumberFormat;
            object nb = b.NumberFormat;
            a.Formula = fb; b.Formula = fa;
            // NumberFormat is a string only when every cell in the area shares one format. Number
            // formats are swapped only when both areas are uniform; otherwise each cell keeps its
            // old format.
            try { if (na is string && nb is string) { a.NumberFormat = (string)nb; b.NumberFormat = (string)na; } } catch { }
        }

        // ---------------------------------------------------------------- ۷) وسط هم‌راستا در محدوده (بدون ادغام دستی)

        public static void CenterAcross()
        {
            try
            {
                dynamic sel = App.Selection;
                object m;
                // MergeCells is true only when the whole range is merged and is not a bool when
                // merging is mixed. Mixed ranges are therefore not unmerged, and a failed read
                // counts as not merged.
                try { m = sel.MergeCells; } catch { m = false; }
                if (m is bool && (bool)m) { sel.UnMerge(); }
                sel.HorizontalAlignment = 7; // هم‌راستا وسط
            }
            catch { UI.Msg.Info("اول محدوده را انتخاب کنید."); }
        }
        // ---------------------------------------------------------------- ۸) فرمت‌های عددی سریع

        /// <summary>قالب عددی سریع: جداکنندهٔ هزارگان، تومان، هزار/میلیون/میلیارد، منفی قرمز، درصد.</summary>
        public static void ApplyFormat(int i)
        {
            // Item2 of each NumberFormats entry is the format code. Item1 is the label shown to
            // the user.
            SetFormat(NumberFormats[i].Item2);
        }

        /// <summary>اعمال قالب؛ اگر سلول‌ها همین قالب را داشته باشند به #,##0 برمی‌گردد.</summary>
        public static void SetFormat(string fmt)
        {
            try
            {
                dynamic sel = App.Selection;
                object cur = null;
                try { cur = sel.NumberFormat; } catch { }
                // اگر کل سلول‌ها همین قالب را دارند، پیش‌فرض کن
                sel.NumberFormat = (cur is string && (string)cur == fmt) ? "#,##0" : fmt;
            }
            catch { UI.Msg.Info("اول سلول‌ها را انتخاب کنید."); }
        }

        /// <summary>
        /// Sections separated by ';' are for positive, negative and zero values, and each trailing
        /// comma divides by a thousand. For example, 1234567 shown with "#,##0.0,," and a label
        /// gives 1.2 million.
        /// </summary>
        public static readonly (string, string)[] NumberFormats = new (string, string)[]
        {
            ("هزارگان  1,234,567", "#,##0"),
            ("ریال  1,234,567 ریال", "#,##0 \"ریال\""),
            ("تومان  1,234,567 تومان", "#,##0 \"تومان\""),
            ("به هزار با برچسب  1,235 هزار", "#,##0,\" هزار\""),
            ("به میلیون با برچسب  1.2 میلیون", "#,##0.0,,\" میلیون\""),
            ("به میلیارد  1.2 میلیارد", "#,##0.0,,,\" میلیارد\""),
            ("منفی داخل پرانتز و قرمز", "#,##0;[Red](#,##0);0"),
            ("صفر به\u200Cصورت خط تیره", "#,##0;-#,##0;\"-\""),
            ("درصد  12.5%", "0.0%")
        };
    }
}
