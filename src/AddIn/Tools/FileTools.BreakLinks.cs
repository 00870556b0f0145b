/*
 * Reads the Excel links of the workbook returned by Book(), shows up to fifteen of them for
 * confirmation, then breaks each one and reports how many succeeded.
 */
using System;
using System.Linq;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Tools
{
    internal static partial class FileTools
    {
        /// <summary>قطع لینک‌های خارجی فایل فعلی.</summary>
        public static void BreakLinks()
        {
            dynamic book = Book();
            if (book == null) return;
            // Type 1 requests Excel workbook links only; a result that is not an array becomes
            // null through the cast and counts as having no links.
            var sources = book.LinkSources(1) as Array;
            if (sources == null || sources.Length == 0)
            {
                Msg.Info("این فایل لینک خارجی ندارد.");
                return;
            }
            var list = sources.Cast<object>().Select(Convert.ToString).ToList();
            // With 20 links, the dialog lists the first 15 followed by an ellipsis; declining
            // returns before anything changes.
            if (!Confirm(string.Format("{0} لینک خارجی پیدا شد:\n\n", list.Count)
                         + string.Join("\n", list.Take(15))
                         + (list.Count > 15 ? "\n…" : "")
                         + "\n\nفرمول‌هایی که به این فایل‌ها اشاره دارند به مقدار فعلی تبدیل می‌شوند. ادامه می‌دهید؟"))
                return;
            int n = 0;
            foreach (string s in list)
            {
                // A link that fails is skipped so the others still break; n counts only successes
                // and can be below list.Count.
                try { book.BreakLink(s, 1); n++; } catch { /* یک لینک ممکن است قابل قطع نباشد */ }
            }
            Msg.Info(string.Format("{0} لینک قطع شد.", n));
        }
    }
}
