/*
 * Amounts and bank reconciliation. Amount reads a money value from a cell or a text box (numbers,
 * Latin or Persian digits, "," or "٬" thousands separators, "٫" decimal) and gives null for blank
 * or unreadable input instead of throwing. Match pairs the rows of two tables one to one: a pair
 * needs amounts that agree within the tolerance under the sign rule and, when dates are checked,
 * dates no more than the day tolerance apart. Among the possible pairs the nearest are taken first;
 * what is left over stays in OnlyA / OnlyB in input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TaldaLor.Core
{
    /// <summary>How the signs of the two sides relate: equal, opposite, or not looked at.</summary>
    internal enum SignMode { Same, Opposite, Ignore }

    /// <summary>One data row: Index is the row inside the selection (the header row is 1).</summary>
    internal sealed class RecItem
    {
        public int Index;
        public decimal Amount;
        public DateTime? Date;
        public string Text;
    }

    internal sealed class RecOptions
    {
        public SignMode Sign = SignMode.Same;
        public decimal AmountTolerance;
        public bool UseDate;
        public int DateToleranceDays;
    }

    internal sealed class RecResult
    {
        /// <summary>Pairs in the order of their A item.</summary>
        public List<(RecItem A, RecItem B)> Matched = new List<(RecItem A, RecItem B)>();
        public List<RecItem> OnlyA = new List<RecItem>();
        public List<RecItem> OnlyB = new List<RecItem>();
    }

    internal static class Reconciler
    {
        /// <summary>
        /// مبلغ را از مقدار سلول یا متن می‌خواند؛ خالی یا نامعتبر → null (هرگز استثنا نمی‌دهد).
        /// Excel hands numbers over as double; a boxed int from a cell is a COM error code, and a
        /// bool is not an amount, so both give null.
        /// </summary>
        public static decimal? Amount(object value)
        {
            if (value == null || value is bool || value is int) return null;
            if (value is string s && string.IsNullOrWhiteSpace(s)) return null;
            try
            {
                return decimal.Parse(PersianNumberWords.ToNumberString(value), NumberStyles.Number, CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>
        /// Pairs A and B items one to one. Every allowed pair is ranked (by the day gap then the
        /// amount gap when dates are checked, the other way round otherwise, then input order) and
        /// taken greedily while both of its items are still free.
        /// </summary>
        public static RecResult Match(List<RecItem> a, List<RecItem> b, RecOptions o)
        {
            a = a ?? new List<RecItem>();
            b = b ?? new List<RecItem>();
            o = o ?? new RecOptions();
            decimal tol = Math.Abs(o.AmountTolerance);

            // The sign rule is folded into the keys, so a pair is allowed when |keyA − keyB| ≤ tol.
            decimal KeyA(RecItem x) => o.Sign == SignMode.Ignore ? Math.Abs(x.Amount) : x.Amount;
            decimal KeyB(RecItem x) => o.Sign == SignMode.Same ? x.Amount : o.Sign == SignMode.Opposite ? -x.Amount : Math.Abs(x.Amount);

            // B sorted by key: each A item scans only the B items inside its amount window.
            var bs = Enumerable.Range(0, b.Count).Select(j => (Key: KeyB(b[j]), J: j)).OrderBy(t => t.Key).ToArray();
            var keys = bs.Select(t => t.Key).ToArray();
            var cands = new List<(double Days, decimal Diff, int I, int J)>();
            for (int i = 0; i < a.Count; i++)
            {
                decimal ka = KeyA(a[i]);
                if (o.UseDate && a[i].Date == null) continue;
                int lo = Array.BinarySearch(keys, ka - tol);
                if (lo < 0) lo = ~lo;
                else while (lo > 0 && keys[lo - 1] == ka - tol) lo--;
                for (int p = lo; p < bs.Length && bs[p].Key <= ka + tol; p++)
                {
                    var y = b[bs[p].J];
                    double days = a[i].Date != null && y.Date != null
                        ? Math.Abs((a[i].Date.Value.Date - y.Date.Value.Date).TotalDays) : double.MaxValue;
                    if (o.UseDate && days > o.DateToleranceDays) continue;
                    cands.Add((days, Math.Abs(ka - bs[p].Key), i, bs[p].J));
                }
            }
            cands.Sort((x, y) =>
            {
                int c = o.UseDate ? x.Days.CompareTo(y.Days) : x.Diff.CompareTo(y.Diff);
                if (c == 0) c = o.UseDate ? x.Diff.CompareTo(y.Diff) : x.Days.CompareTo(y.Days);
                if (c == 0) c = x.I.CompareTo(y.I);
                return c != 0 ? c : x.J.CompareTo(y.J);
            });

            var pairOfA = new int[a.Count];
            var usedB = new bool[b.Count];
            for (int i = 0; i < a.Count; i++) pairOfA[i] = -1;
            foreach (var c in cands)
            {
                if (pairOfA[c.I] >= 0 || usedB[c.J]) continue;
                pairOfA[c.I] = c.J;
                usedB[c.J] = true;
            }

            var res = new RecResult();
            for (int i = 0; i < a.Count; i++)
            {
                if (pairOfA[i] >= 0) res.Matched.Add((a[i], b[pairOfA[i]]));
                else res.OnlyA.Add(a[i]);
            }
            for (int j = 0; j < b.Count; j++)
                if (!usedB[j]) res.OnlyB.Add(b[j]);
            return res;
        }
    }
}
