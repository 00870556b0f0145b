/*
 * Finds a worksheet's last filled row or column through late-bound calls, returning zero when
 * nothing is found or any call throws.
 */
using System;

namespace TaldaLor.AddIn.Tools
{
    internal static partial class FileTools
    {
        private static int LastCell(dynamic sh, int by)
        {
            try
            {
                dynamic cells = sh.Cells;
                dynamic last = cells.Find("*", sh.Cells[1, 1], -4123, 2, by, 2);
                // A by of 1 yields the row; any other value yields the column.
                return last == null ? 0 : (by == 1 ? Convert.ToInt32(last.Row) : Convert.ToInt32(last.Column));
            }
            catch { return 0; }
        }
    }
}
