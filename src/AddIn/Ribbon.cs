/*
 * Builds the add-in's Excel ribbon tab, adds a date-picker item to two cell right-click menus, and
 * routes each button click to the matching tool. GetCustomUI returns fixed XML whose callback
 * names (OnLoad, OnAction, GetImage, GetPressed, OnToggle) bind to this class's public methods, so
 * those names and the control ids must stay in step with the dispatch code below. OnAction first
 * checks the license gate unless the id is in FreeIds, then dispatches, mostly through Safe, which
 * turns a tool's exception into an error message. OnLoad keeps the ribbon object so later code can
 * ask Excel to refresh a control, and GetImage loads each control's picture from embedded PNG
 * resources.
 */
using System;
using System.Drawing;
using System.IO;
using ExcelDna.Integration.CustomUI;

namespace TaldaLor.AddIn
{
    /// <summary>
    /// تب TaldaLor در نوار Excel و منوی راست‌کلیک سلول؛ تصویر هر دکمه با id آن
    /// از منابع اسمبلی خوانده می‌شود.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Ribbon : ExcelDna.Integration.CustomUI.ExcelRibbon
    {
        #region رابن

        /// <summary>
        /// دکمه‌هایی که بدون لایسنس هم کار می‌کنند: تقویم، تاریخ امروز و بخش راهنما.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> FreeIds = new System.Collections.Generic.HashSet<string>
        {
            "picker", "ctxPicker", "ctxPicker2",
            "today", "settings", "funcs", "about", "license", "update"
        };

        /// <summary>
        /// گروه‌ها و منوهایی که تصویرشان را از یک دکمهٔ دیگر می‌گیرند.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> GroupIcons =
            new System.Collections.Generic.Dictionary<string, string>
        {
            ["gDate"] = "picker", ["gAcc"] = "recon", ["gHelp"] = "settings", ["gClean"] = "cleanup",
            ["gCells"] = "fmtK", ["gFile"] = "toc", ["workCalMenu"] = "workCal"
        };

        /// <summary>
        /// The ribbonId argument is ignored, so the same markup is returned every time. Each id in
        /// the markup is also a key used elsewhere: OnAction's switch, FreeIds, GroupIcons and the
        /// embedded icon file names. If an id is renamed in the XML but not in those places, the
        /// button does nothing or shows no image, and no error is raised.
        /// </summary>
        public override string GetCustomUI(string ribbonId)
        {
            // Attributes use single quotes, so the markup fits in a verbatim string with no
            // escaping. Groups and menus have getImage but no onAction, so only buttons call
            // OnAction. The hoverIcon toggle uses getPressed and OnToggle instead, so it never
            // passes through the license check. The fmt1 to fmt8 items have no getImage and show
            // text only. ContextMenuCell is the menu for ordinary cells and ContextMenuListRange
            // is the menu for cells inside a table, so the picker item is added to both, just
            // before the built-in Cut command.
            return @"
<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnLoad'>
  <ribbon>
    <tabs>
      <tab id='stTab' label='TaldaLor'>
        <group id='gDate' label='تاریخ شمسی' getImage='GetImage'>
          <button id='picker' label='تقویم شمسی' size='large' getImage='GetImage' onAction='OnAction'
                  screentip='انتخاب تاریخ از تقویم شمسی'
                  supertip='تقویم کنار سلول باز می‌شود؛ تاریخ انتخاب‌شده در سلول‌های انتخاب‌شده نوشته می‌شود. میانبر: Ctrl+Shift+D — یا راست‌کلیک روی سلول.'/>
          <button id='smartDate' label='تبدیل هوشمند تاریخ' size='large' getImage='GetImage' onAction='OnAction'
                  screentip='تبدیل هوشمند تاریخ'
                  supertip='تاریخ‌هایی که به شکل‌های مختلف نوشته شده‌اند (1403/5/2، ۰۳-۰۵-۰۲، 14030502، ۱۲ مرداد ۱۴۰۳، میلادی، تاریخ واقعی…) با پیش‌نمایش به یک قالب یکسان تبدیل می‌شوند.'/>
          <menu id='workCalMenu' label='تقویم کاری' size='large' itemSize='large' getImage='GetImage'
                screentip='روز کاری، تعطیلات و جدول تقویم'
                supertip='روز کاری بین دو تاریخ و سررسید، جدول تقویم روزانه، خلاصهٔ روزهای کاری هر ماه و فهرست تعطیلات رسمی.'>
            <button id='workCal' label='روز کاری بین دو تاریخ و سررسید'
                    description='شمارش روز کاری با کسر تعطیلات رسمی، تاریخ سررسید بعد از n روز کاری و درج فرمول زنده'
                    getImage='GetImage' onAction='OnAction'/>
            <menuSeparator id='calSep'/>
            <button id='calTable' label='جدول تقویم'
                    description='یک سطر برای هر روز: تاریخ، سال/ماه/روز شمسی، فصل، روز هفته، تعطیلی و روز کاری — برای XLOOKUP، Pivot و Power BI'
                    getImage='GetImage' onAction='OnAction'/>
            <button id='calMonthly' label='خلاصهٔ روزهای کاری ماهانه'
                    description='برای هر ماه: کل روزها، تعطیل هفتگی، تعطیل رسمی و روز کاری — مخصوص حقوق و کارکرد'
                    getImage='GetImage' onAction='OnAction'/>
            <button id='calHolidays' label='فهرست تعطیلات'
                    description='تعطیلات رسمی و اختصاصی شرکت با روز هفته و مناسبت'
                    getImage='GetImage' onAction='OnAction'/>
          </menu>
          <toggleButton id='hoverIcon' label='آیکون روی تاریخ‌ها' getImage='GetImage'
                        getPressed='GetPressed' onAction='OnToggle'
                        screentip='آیکون تقویم کنار تاریخ‌های شمسی'
                        supertip='وقتی ماوس روی سلولی با تاریخ شمسی برود، یک آیکون کوچک تقویم کنار آن ظاهر می‌شود؛ با کلیک روی آن تقویم باز می‌شود.'/>
          <button id='today' label='درج تاریخ امروز' getImage='GetImage' onAction='OnAction'
                  screentip='درج تاریخ شمسی امروز'
                  supertip='تاریخ امروز (مثل 1405/09/20) در سلول فعال نوشته می‌شود. میانبر: Ctrl+Shift+J'/>
          <menu id='convMenu' label='تبدیل سریع' getImage='GetImage'>
            <button id='text2date' label='متن شمسی ← تاریخ واقعی' getImage='GetImage' onAction='OnAction'/>
            <button id='date2text' label='تاریخ واقعی ← متن شمسی' getImage='GetImage' onAction='OnAction'/>
            <button id='shamsiFmt' label='نمایش شمسی (فقط قالب سلول)' getImage='GetImage' onAction='OnAction'/>
          </menu>
        </group>

        <group id='gAcc' label='حسابداری و تحلیل' getImage='GetImage'>
          <button id='recon' label='مغایرت‌گیری' size='large' getImage='GetImage' onAction='OnAction'
                  screentip='مغایرت‌گیری دو فهرست'
                  supertip='صورت‌حساب بانک و دفاتر (یا هر دو فهرست) بر اساس مبلغ و تاریخ تطبیق داده می‌شوند؛ موارد ناجور در شیت جدید گزارش و در جدول‌ها رنگ می‌شوند.'/>
          <button id='subset' label='یافتن ترکیب مبالغ' getImage='GetImage' onAction='OnAction'
                  screentip='کدام مبالغ با هم این جمع را می‌سازند؟'
                  supertip='ستون مبالغ را انتخاب کنید و مبلغ هدف را بدهید؛ همهٔ ترکیب‌هایی که جمعشان همان مبلغ است پیدا می‌شوند.'/>
          <button id='loan' label='اقساط وام' getImage='GetImage' onAction='OnAction'
                  screentip='جدول اقساط وام با تاریخ شمسی'
                  supertip='اقساط مساوی بانکی، اصل مساوی، سود ساده یا بدون سود — جدول در شیت جدید یا فرمول زنده =J_LOAN.'/>
          <button id='jalaliPivot' label='خلاصهٔ شمسی' getImage='GetImage' onAction='OnAction'
                  screentip='PivotTable با ماه‌های شمسی'
                  supertip='روی جدول کلیک کنید: گزارش ماهانه/فصلی/سالانه با ماه‌های فروردین تا اسفند و نمودار، در یک شیت جدید ساخته می‌شود.'/>
          <button id='jalaliCols' label='ستون‌های شمسی' getImage='GetImage' onAction='OnAction'
                  screentip='افزودن ستون‌های سال، فصل و ماه شمسی'
                  supertip='برای فیلتر، SUMIFS و PivotTable دستی.'/>
        </group>

        <group id='gCells' label='قالب عدد' getImage='GetImage'>
          <button id='fmtK' label='به هزار' size='large' getImage='GetImage' onAction='OnAction'
                  screentip='نمایش مبالغ به هزار'
                  supertip='1,234,567 ← 1,235 — منفی داخل پرانتز، صفر خط تیره (مثل صورت‌های مالی). مقدار سلول تغییر نمی‌کند. کلیک دوباره = برگشت به هزارگان.'/>
          <button id='fmtM' label='به میلیون' size='large' getImage='GetImage' onAction='OnAction'
                  screentip='نمایش مبالغ به میلیون'
                  supertip='1,234,567,890 ← 1,235 — منفی داخل پرانتز، صفر خط تیره. مقدار سلول تغییر نمی‌کند. کلیک دوباره = برگشت به هزارگان.'/>
          <button id='fmt0' label='هزارگان' getImage='GetImage' onAction='OnAction'
                  screentip='1,234,567'/>
          <menu id='fmtMenu' label='قالب‌های دیگر' getImage='GetImage'
                screentip='قالب‌های عددی دیگر'
                supertip='ریال، تومان، هزار، میلیون، میلیارد، منفی در پرانتز و…؛ مقدار سلول تغییر نمی‌کند.'>
            <button id='fmt1' label='ریال  1,234,567 ریال' onAction='OnAction'/>
            <button id='fmt2' label='تومان  1,234,567 تومان' onAction='OnAction'/>
            <button id='fmt3' label='به هزار با برچسب  1,235 هزار' onAction='OnAction'/>
            <button id='fmt4' label='به میلیون با برچسب  1.2 میلیون' onAction='OnAction'/>
            <button id='fmt5' label='به میلیارد  1.2 میلیارد' onAction='OnAction'/>
            <button id='fmt6' label='منفی داخل پرانتز و قرمز' onAction='OnAction'/>
            <button id='fmt7' label='صفر به‌صورت خط تیره' onAction='OnAction'/>
            <button id='fmt8' label='درصد  12.5%' onAction='OnAction'/>
          </menu>
          <button id='centerSel' label='وسط‌چین بدون ادغام' getImage='GetImage' onAction='OnAction'
                  screentip='Center Across Selection'
                  supertip='مثل ادغام دیده می‌شود ولی مرتب‌سازی، فیلتر و کپی را خراب نمی‌کند.'/>
        </group>

        <group id='gClean' label='داده و فرمول' getImage='GetImage'>
          <button id='cleanup' label='یکسان‌سازی داده' getImage='GetImage' onAction='OnAction'
                  screentip='یکسان‌سازی داده'
                  supertip='ی و ک عربی، ارقام، فاصله‌ها، کاراکترهای نامرئی، اعداد متنی، کد ملی و شماره موبایل — با پیش‌نمایش.'/>
          <button id='yeke' label='اصلاح ی و ک' getImage='GetImage' onAction='OnAction'
                  screentip='تبدیل ی و ک عربی به فارسی'/>
          <button id='text2num' label='متن ← عدد' getImage='GetImage' onAction='OnAction'
                  screentip='تبدیل اعداد متنی به عدد'/>
          <menu id='errMenu' label='محافظ خطا' getImage='GetImage'
                screentip='پیچیدن فرمول‌ها در IFERROR / IFNA'
                supertip='فرمول‌های انتخاب‌شده در IFERROR پیچیده می‌شوند تا به‌جای #N/A و #DIV/0! نتیجهٔ دلخواه نمایش داده شود. فرمول‌های محافظت‌شده دوباره پیچیده نمی‌شوند.'>
            <button id='err0' label='خطا ← خالی   (IFERROR)' onAction='OnAction'/>
            <button id='err1' label='خطا ← صفر   (IFERROR)' onAction='OnAction'/>
            <button id='err2' label='فقط #N/A ← خالی   (IFNA)' onAction='OnAction'/>
            <button id='err3' label='خطا ← متن دلخواه…' onAction='OnAction'/>
          </menu>
          <menu id='refMenu' label='نوع ارجاع' getImage='GetImage'
                screentip='تغییر ارجاع فرمول‌های انتخاب‌شده'
                supertip='مطلق، نسبی، ثابت کردن سطر یا ستون — یا تبدیل فرمول به مقدار.'>
            <button id='ref1' label='مطلق   $A$1' onAction='OnAction'/>
            <button id='ref4' label='نسبی   A1' onAction='OnAction'/>
            <button id='ref2' label='سطر ثابت   A$1' onAction='OnAction'/>
            <button id='ref3' label='ستون ثابت   $A1' onAction='OnAction'/>
            <menuSeparator id='refSep'/>
            <button id='ref0' label='تبدیل فرمول به مقدار' onAction='OnAction'/>
          </menu>
          <menu id='roundMenu' label='گرد کردن' getImage='GetImage'
                screentip='ROUND روی فرمول‌ها و اعداد انتخاب‌شده'>
            <button id='round0' label='عدد صحیح' onAction='OnAction'/>
            <button id='round2' label='دو رقم اعشار' onAction='OnAction'/>
            <button id='roundK' label='به هزار (ریال)' onAction='OnAction'/>
            <button id='roundM' label='به میلیون' onAction='OnAction'/>
            <button id='roundX' label='دلخواه…' onAction='OnAction'/>
          </menu>
          <menu id='mathMenu' label='عملیات ریاضی' getImage='GetImage'
                screentip='عملیات روی فرمول‌ها و اعداد انتخاب‌شده'
                supertip='فرمول‌ها با حفظ فرمول تغییر می‌کنند؛ اعداد ثابت مستقیم محاسبه می‌شوند.'>
            <button id='mRialToman' label='ریال ← تومان   (÷10)' onAction='OnAction'/>
            <button id='mTomanRial' label='تومان ← ریال   (×10)' onAction='OnAction'/>
            <button id='mDiv1000' label='÷ 1000' onAction='OnAction'/>
            <button id='mMul1000' label='× 1000' onAction='OnAction'/>
            <button id='mPct' label='درصد افزایش / کاهش…' onAction='OnAction'/>
            <button id='mCustomMul' label='ضرب در عدد…' onAction='OnAction'/>
          </menu>
          <menu id='exactMenu' label='کپی دقیق' getImage='GetImage'
                screentip='کپی فرمول بدون تغییر ارجاع‌ها'>
            <button id='exactCopy' label='کپی دقیق فرمول‌ها' onAction='OnAction'/>
            <button id='exactPaste' label='چسباندن دقیق در سلول فعال' onAction='OnAction'/>
          </menu>
          <button id='zeroBlank' label='صفر ← خالی' getImage='GetImage' onAction='OnAction'
                  screentip='نمایش خالی به‌جای صفر'
                  supertip='نتیجهٔ صفرِ فرمول‌ها (مثلاً از سلول‌های خالی) خالی نمایش داده می‌شود.'/>
        </group>

        <group id='gFile' label='فایل' getImage='GetImage'>
          <button id='toc' label='فهرست شیت‌ها' getImage='GetImage' onAction='OnAction'
                  screentip='شیت فهرست با لینک به همهٔ شیت‌ها'/>
          <button id='mergeSheets' label='ادغام شیت‌ها' getImage='GetImage' onAction='OnAction'
                  screentip='جمع کردن چند شیت زیر هم'
                  supertip='ستون‌ها بر اساس عنوان جفت می‌شوند؛ ستون نام شیت اضافه می‌شود.'/>
          <menu id='exportMenu' label='خروجی' getImage='GetImage'
                screentip='PDF یا فایل اکسل جدا از شیت‌های انتخاب‌شده'>
            <button id='exp0' label='هر شیت انتخاب‌شده ← یک PDF جدا' onAction='OnAction'/>
            <button id='exp1' label='شیت‌های انتخاب‌شده ← یک PDF' onAction='OnAction'/>
            <button id='exp2' label='هر شیت انتخاب‌شده ← فایل اکسل جدا' onAction='OnAction'/>
          </menu>
          <button id='breakLinks' label='قطع لینک‌های خارجی' getImage='GetImage' onAction='OnAction'/>
          <button id='slim' label='سبک‌سازی فایل' getImage='GetImage' onAction='OnAction'
                  screentip='حذف ردیف و ستون‌های اضافهٔ بعد از داده'/>
          <button id='swap' label='جابه‌جایی دو محدوده' getImage='GetImage' onAction='OnAction'
                  screentip='جابه‌جایی دو سلول یا دو محدوده'
                  supertip='دو محدودهٔ هم‌اندازه را با Ctrl انتخاب کنید.'/>
        </group>

        <group id='gHelp' label='راهنما' getImage='GetImage'>
          <button id='license' label='لایسنس' size='large' getImage='GetImage' onAction='OnAction'
                  screentip='لایسنس TaldaLor'
                  supertip='وضعیت دورهٔ آزمایشی یا لایسنس، فعال‌سازی با کلید، خرید و آزادسازی این رایانه.'/>
          <button id='update' label='به‌روزرسانی' getImage='GetImage' onAction='OnAction'
                  screentip='بررسی نسخهٔ جدید'
                  supertip='نسخهٔ جدید از سایت دانلود و نصب می‌شود؛ بعد از آن اکسل را ببندید و دوباره باز کنید.'/>
          <button id='settings' label='تنظیمات' getImage='GetImage' onAction='OnAction'
                  screentip='تنظیمات TaldaLor'
                  supertip='تعطیل پنجشنبه، تعطیلات اختصاصی شرکت، به‌روزرسانی دادهٔ تعطیلات و رفتار تقویم.'/>
          <button id='funcs' label='راهنمای توابع' getImage='GetImage' onAction='OnAction'
                  screentip='فهرست همه توابع'
                  supertip='یک شیت جدید با فهرست توابع، کاربرد و مثال ساخته می‌شود.'/>
          <button id='about' label='TaldaLor' getImage='GetImage' onAction='OnAction'
                  screentip='درباره افزونه'/>
        </group>
      </tab>
    </tabs>
  </ribbon>
  <contextMenus>
    <contextMenu idMso='ContextMenuCell'>
      <button id='ctxPicker' label='انتخاب تاریخ شمسی…' getImage='GetImage' onAction='OnAction' insertBeforeMso='Cut'/>
      <menuSeparator id='ctxSep' insertBeforeMso='Cut'/>
    </contextMenu>
    <contextMenu idMso='ContextMenuListRange'>
      <button id='ctxPicker2' label='انتخاب تاریخ شمسی…' getImage='GetImage' onAction='OnAction' insertBeforeMso='Cut'/>
      <menuSeparator id='ctxSep2' insertBeforeMso='Cut'/>
    </contextMenu>
  </contextMenus>
</customUI>";
        }

        /// <summary>
        /// The gate runs before any dispatch. Because of &amp;&amp; short-circuiting, ProGate.Allow
        /// is never called for an id in FreeIds. For any other id, a false result drops the click
        /// here and no tool runs.
        /// </summary>
        public void OnAction(IRibbonControl control)
        {
            // دکمه‌های رایگان همیشه کار می‌کنند؛ باقی ابزارها از ProGate اجازه می‌گیرند.
            if (!FreeIds.Contains(control.Id) && !UI.ProGate.Allow())
                return;

            // fmtK and fmtM must be handled before the generic fmt branch. "fmtK".Substring(3) is
            // "K", TryParse fails, and the switch has no fmtK case, so without these two branches
            // the buttons would do nothing.
            if (control.Id == "fmtK")
            {
                // In Excel number formats, a trailing comma divides the displayed value by 1000.
                // With this format, 1,234,567 shows as 1,235, -1,234,567 shows as (1,235), and
                // zero shows as a dash. Only the cell format changes, not the stored value.
                Safe(() => Tools.FormulaTools.SetFormat(Tools.FormulaTools.Thousands));
                return;
            }
            if (control.Id == "fmtM")
            {
                // Two trailing commas divide the display by a million, so 1,234,567,890 shows as
                // 1,235. Negatives and zero are shown the same way as in the thousands format.
                Safe(() => Tools.FormulaTools.SetFormat(Tools.FormulaTools.Millions));
                return;
            }
            // Handles fmt0 to fmt8: the text after "fmt" becomes the index passed to ApplyFormat.
            // For example, "fmt3" gives Substring(3) = "3", which calls ApplyFormat(3). An id such
            // as "fmtMenu" fails TryParse, falls through to the switch and matches no case. The
            // parsed fi is captured by the lambda, so each click uses its own value.
            if (control.Id.StartsWith("fmt") && int.TryParse(control.Id.Substring(3), out int fi))
            {
                Safe(() => Tools.FormulaTools.ApplyFormat(fi));
                return;
            }
            // Any id that no case below matches is ignored, with no message.
            switch (control.Id)
            {
                // The ribbon button calls Show with no argument, while both context-menu items
                // pass true. ctxPicker and ctxPicker2 share one case because the same item is
                // added to two different menus.
                case "picker":
                    UI.DatePickerLauncher.Show();
                    break;
                case "ctxPicker":
                case "ctxPicker2":
                    UI.DatePickerLauncher.Show(true);
                    break;
                case "today":
                    SelectionTools.InsertToday();
                    break;
                case "text2date":
                    SelectionTools.TextToDate();
                    break;
                case "date2text":
                    SelectionTools.DateToText();
                    break;
                case "shamsiFmt":
                    SelectionTools.ApplyShamsiFormat();
                    break;
                case "yeke":
                    SelectionTools.FixYeKe();
                    break;
                case "text2num":
                    SelectionTools.TextToNumber();
                    break;
                case "funcs":
                    SelectionTools.WriteFunctionSheet();
                    break;
                // The digit at the end of err0 to err3 is passed on as WrapError's argument. ref0
                // to ref4 follow the same pattern for References, so the number in each XML id
                // must match the case that handles it.
                case "err0": Safe(() => Tools.FormulaTools.WrapError(0)); break;
                case "err1": Safe(() => Tools.FormulaTools.WrapError(1)); break;
                case "err2": Safe(() => Tools.FormulaTools.WrapError(2)); break;
                case "err3": Safe(() => Tools.FormulaTools.WrapError(3)); break;
                case "ref0": Safe(() => Tools.FormulaTools.References(0)); break;
                case "ref1": Safe(() => Tools.FormulaTools.References(1)); break;
                case "ref2": Safe(() => Tools.FormulaTools.References(2)); break;
                case "ref3": Safe(() => Tools.FormulaTools.References(3)); break;
                case "ref4": Safe(() => Tools.FormulaTools.References(4)); break;
                // Methods that take no argument are passed to Safe as method groups instead of
                // lambdas.
                case "zeroBlank": Safe(Tools.FormulaTools.ZeroToBlank); break;
                // round0 and round2 pass 0 and 2, the thousand and million items pass -3 and -6,
                // and roundX passes int.MinValue, a value no other rounding case uses.
                case "round0": Safe(() => Tools.FormulaTools.Round(0)); break;
                case "round2": Safe(() => Tools.FormulaTools.Round(2)); break;
                case "roundK": Safe(() => Tools.FormulaTools.Round(-3)); break;
                case "roundM": Safe(() => Tools.FormulaTools.Round(-6)); break;
                case "roundX": Safe(() => Tools.FormulaTools.Round(int.MinValue)); break;
                // Arithmetic receives an operator string, a fixed operand and a Persian label.
                // Rial to toman is "/" with 10, and the reverse is "*" with 10, so a value of
                // 1,000 rials becomes 100 and back again.
                case "mRialToman": Safe(() => Tools.FormulaTools.Arithmetic("/", 10, "ریال به تومان")); break;
                case "mTomanRial": Safe(() => Tools.FormulaTools.Arithmetic("*", 10, "تومان به ریال")); break;
                case "mDiv1000": Safe(() => Tools.FormulaTools.Arithmetic("/", 1000, "تقسیم بر ۱۰۰۰")); break;
                case "mMul1000": Safe(() => Tools.FormulaTools.Arithmetic("*", 1000, "ضرب در ۱۰۰۰")); break;
                // Only mPct and mCustomMul pass null as the operand instead of a fixed number. "%"
                // is used only by mPct, while mCustomMul shares "*" with the fixed
                // multiplications.
                case "mPct": Safe(() => Tools.FormulaTools.Arithmetic("%", null, "درصد تغییر")); break;
                case "mCustomMul": Safe(() => Tools.FormulaTools.Arithmetic("*", null, "ضرب در عدد")); break;
                case "exactCopy": Safe(Tools.FormulaTools.ExactCopy); break;
                case "exactPaste": Safe(Tools.FormulaTools.ExactPaste); break;
                case "swap": Safe(Tools.FormulaTools.Swap); break;
                case "centerSel": Safe(Tools.FormulaTools.CenterAcross); break;
                // The workbook tools follow: the three export items differ only in the index given
                // to Export, taken from the digit in exp0 to exp2.
                case "toc": Safe(Tools.FileTools.TableOfContents); break;
                case "mergeSheets": Safe(Tools.FileTools.MergeSheets); break;
                case "exp0": Safe(() => Tools.FileTools.Export(0)); break;
                case "exp1": Safe(() => Tools.FileTools.Export(1)); break;
                case "exp2": Safe(() => Tools.FileTools.Export(2)); break;
                case "breakLinks": Safe(Tools.FileTools.BreakLinks); break;
                case "slim": Safe(Tools.FileTools.Slim); break;
                case "workCal": Safe(Tools.WorkCalendarTool.Run); break;
                // The three calendar-table items share CalendarTables.Run and differ only in the
                // CalendarTableKind value they pass.
                case "calTable": Safe(() => Tools.CalendarTables.Run(Tools.CalendarTableKind.DateTable)); break;
                case "calMonthly": Safe(() => Tools.CalendarTables.Run(Tools.CalendarTableKind.Monthly)); break;
                case "calHolidays": Safe(() => Tools.CalendarTables.Run(Tools.CalendarTableKind.Holidays)); break;
                case "loan": Safe(Tools.LoanTool.Run); break;
                case "settings":
                    // settings is a free id, so this dialog opens without a license. The whole
                    // block runs inside Safe.
                    Safe(() =>
                    {
                        // The using block disposes the dialog once ShowDialog returns, and a new
                        // ExcelIO.Owner is passed as the dialog's owner.
                        using (var dlg = new UI.SettingsDialog())
                            dlg.ShowDialog(new ExcelIO.Owner());
                        // This runs only after the dialog closes, so Excel re-reads the hoverIcon
                        // toggle's pressed state through GetPressed. If the dialog throws, Safe
                        // catches the exception and this refresh is skipped.
                        InvalidateHover();
                    });
                    break;
                case "smartDate":
                    Safe(Tools.SmartDateTool.Run);
                    break;
                case "jalaliPivot":
                    Safe(Tools.JalaliPivotTool.RunPivot);
                    break;
                case "jalaliCols":
                    Safe(Tools.JalaliPivotTool.RunColumnsOnly);
                    break;
                case "cleanup":
                    Safe(Tools.CleanupTool.Run);
                    break;
                case "recon":
                    Safe(Tools.ReconcileTool.Run);
                    break;
                case "subset":
                    Safe(Tools.SubsetSumTool.Run);
                    break;
                case "about":
                    SelectionTools.About();
                    break;
                case "license":
                    // license and update are both in FreeIds, so these two dialogs can be reached
                    // even when ProGate would refuse the paid tools.
                    Safe(UI.LicenseDialog.ShowDialogFor);
                    break;
                case "update":
                    Safe(UI.UpdateDialog.CheckNow);
                    break;
            }
        }

        /// <summary>
        /// Runs the action and catches any exception, so nothing propagates back into Excel's
        /// ribbon callback. Only ex.Message is shown, after a Persian label, through Msg.Error.
        /// </summary>
        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception ex) { UI.Msg.Error("خطا: " + ex.Message); }
        }
        #endregion

        #region وضعیت نمایش و تصاویر

        /// <summary>
        /// Stays null until Excel calls OnLoad, so any code that uses it has to handle null.
        /// </summary>
        private ExcelDna.Integration.CustomUI.IRibbonUI ui;

        /// <summary>بارگذاری نوار؛ IRibbonUI برای به‌روزرسانی وضعیت دکمه‌ها لازم است.</summary>
        public void OnLoad(ExcelDna.Integration.CustomUI.IRibbonUI ribbon)
        {
            // Excel calls this once when it loads the markup, through the onLoad attribute. The
            // stored object is what InvalidateHover later uses to ask for a refresh.
            ui = ribbon;
        }

        private void InvalidateHover()
        {
            // Before OnLoad, the null-conditional makes this a no-op. Any exception from
            // InvalidateControl is swallowed, so a failed refresh never reaches the user.
            try { ui?.InvalidateControl("hoverIcon"); } catch { }
        }

        /// <summary>وضعیت دکمهٔ روشن/خاموش «آیکون روی تاریخ‌ها».</summary>
        public bool GetPressed(ExcelDna.Integration.CustomUI.IRibbonControl control)
        {
            // Only the hoverIcon toggle declares getPressed, so any other id simply returns false.
            // The value is read from HoverIconService.Enabled each time Excel asks, so the ribbon
            // always reflects that flag after an invalidate.
            return control.Id == "hoverIcon" && UI.HoverIconService.Enabled;
        }

        /// <summary>روشن/خاموش کردن آیکون با کلیک روی دکمه.</summary>
        public void OnToggle(ExcelDna.Integration.CustomUI.IRibbonControl control, bool pressed)
        {
            // pressed is the new state Excel reports after the click, and it is written straight
            // to HoverIconService.Enabled. GetPressed then reads the same flag back, so both
            // methods agree without a separate field here.
            if (control.Id == "hoverIcon")
                UI.HoverIconService.Enabled = pressed;
        }

        /// <summary>
        /// تصویر دکمه‌ها و منوها — فایل‌های Icons\*.png از منابع اسمبلی.
        /// </summary>
        public Bitmap GetImage(ExcelDna.Integration.CustomUI.IRibbonControl control)
        {
            // Both context-menu ids start with "ctxPicker", so ctxPicker and ctxPicker2 reuse the
            // picker button's image.
            string id = control.Id.StartsWith("ctxPicker") ? "picker" : control.Id;
            // Groups and menus listed in GroupIcons borrow another control's image; for example,
            // workCalMenu resolves to workCal. Any other id, such as convMenu, looks for a file
            // under its own name.
            if (GroupIcons.TryGetValue(id, out string iconId))
                id = iconId;
            // The resource name is built from the resolved id; for example, hoverIcon becomes
            // TaldaLor.AddIn.Icons.hoverIcon.png. Manifest resource names are case sensitive, so
            // the file name must match the id exactly.
            Stream s = typeof(Ribbon).Assembly
                .GetManifestResourceStream("TaldaLor.AddIn.Icons." + id + ".png");
            // A missing resource returns null and the control is drawn without an image. The
            // stream is not disposed here: a Bitmap made from a stream needs that stream to stay
            // open for as long as the Bitmap exists.
            return s == null ? null : new Bitmap(s);
        }
        #endregion

    }
}
