/*
 * Finds which of a list of amounts add up to a target (within a tolerance). Find tries one item,
 * then two, and so on, so the shortest combinations come first; for each size it walks the amounts
 * from the largest down and cuts every branch whose smallest or largest reachable sum misses the
 * target. Each combination is a sorted array of indices into the input list, and no index set is
 * reported twice. The search stops at the result cap, the time limit or the cancellation token and
 * then says it is not complete. It runs on a bare worker thread, so it never throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TaldaLor.Core
{
    internal sealed class SubsetSumResult
    {
        /// <summary>Each entry: indices into the searched list, ascending.</summary>
        public List<int[]> Combinations = new List<int[]>();
        /// <summary>False when the search stopped early (time, cancellation, or more results than the cap).</summary>
        public bool Complete;
    }

    internal static class SubsetSum
    {
        /// <summary>
        /// Every combination of distinct items whose sum lies within ±tolerance of target, fewest
        /// items first. maxResults ≤ 0 and maxItems ≤ 0 mean no cap; a limit ≤ 0 means no time limit.
        /// </summary>
        public static SubsetSumResult Find(List<decimal> values, decimal target, decimal tolerance, int maxResults,
            int maxItems, TimeSpan limit, CancellationToken token)
        {
            var res = new SubsetSumResult();
            try
            {
                new Search(values ?? new List<decimal>(), target, Math.Abs(tolerance), maxResults, maxItems, limit, token, res).Run();
            }
            catch (Exception)
            {
                // Out of memory or a stack that is still too small: keep what was found.
                res.Complete = false;
            }
            return res;
        }

        private sealed class Search
        {
            private sealed class Stop : Exception { }

            readonly decimal[] v;       // amounts, largest first
            readonly int[] orig;        // orig[k] = index in the caller's list of v[k]
            readonly decimal[] prefix;  // prefix[k] = v[0] + … + v[k-1]
            readonly decimal lo, hi;
            readonly int maxResults, maxItems;
            readonly TimeSpan limit;
            readonly CancellationToken token;
            readonly SubsetSumResult res;
            readonly Stopwatch clock = Stopwatch.StartNew();
            readonly int[] pick;
            long steps;

            public Search(List<decimal> values, decimal target, decimal tol, int maxResults, int maxItems,
                TimeSpan limit, CancellationToken token, SubsetSumResult res)
            {
                orig = Enumerable.Range(0, values.Count).OrderByDescending(i => values[i]).ThenBy(i => i).ToArray();
                v = orig.Select(i => values[i]).ToArray();
                prefix = new decimal[v.Length + 1];
                for (int k = 0; k < v.Length; k++) prefix[k + 1] = prefix[k] + v[k];
                lo = target - tol; hi = target + tol;
                this.maxResults = maxResults > 0 ? maxResults : int.MaxValue;
                this.maxItems = maxItems > 0 ? Math.Min(maxItems, v.Length) : v.Length;
                this.limit = limit;
                this.token = token;
                this.res = res;
                pick = new int[v.Length];
            }

            public void Run()
            {
                try
                {
                    for (int size = 1; size <= maxItems; size++) Walk(0, size, 0m, 0);
                    res.Complete = true;
                }
                catch (Stop) { res.Complete = false; }
            }

            // The r largest of v[from..] are v[from..from+r-1]; the r smallest are the last r.
            decimal Max(int from, int r) => prefix[from + r] - prefix[from];
            decimal Min(int r) => prefix[v.Length] - prefix[v.Length - r];

            /// <summary>Chooses r more items from v[from..] onto sum; depth items are already in pick.</summary>
            void Walk(int from, int r, decimal sum, int depth)
            {
                if ((++steps & 0x3FF) == 0 &&
                    (token.IsCancellationRequested || (limit > TimeSpan.Zero && clock.Elapsed > limit)))
                    throw new Stop();
                if (r == 0)
                {
                    if (sum < lo || sum > hi) return;
                    // One more hit than the cap means there are more than the cap: stop incomplete.
                    if (res.Combinations.Count >= maxResults) throw new Stop();
                    var combo = new int[depth];
                    for (int k = 0; k < depth; k++) combo[k] = orig[pick[k]];
                    Array.Sort(combo);
                    res.Combinations.Add(combo);
                    return;
                }
                int last = v.Length - r;   // the first of the r items can be no later than this
                // Both bounds fall as k grows: skip the k whose smallest reachable sum is still
                // above hi (binary search), stop at the first whose largest is below lo.
                decimal tail = r > 1 ? Min(r - 1) : 0m;
                int a = from, b = last + 1;
                while (a < b)
                {
                    int m = (a + b) / 2;
                    if (sum + v[m] + tail > hi) a = m + 1; else b = m;
                }
                for (int k = a; k <= last; k++)
                {
                    if (sum + Max(k, r) < lo) break;
                    pick[depth] = k;
                    Walk(k + 1, r - 1, sum + v[k], depth + 1);
                }
            }
        }
    }
}
