/*
 * Stand-in for the Excel-DNA packages (ExcelDna.Integration, ExcelDna.IntelliSense): only the members
 * the add-in calls. The host program stubs/ExcelHost plays Excel's part through them;
 * ExcelReference.SetValue and XlCall.Excel act on the in-memory Excel stand-in in Model/.
 */
using System;
using System.Collections.Generic;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public bool IsThreadSafe { get; set; }
        public bool IsVolatile { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelCommandAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ShortCut { get; set; }
    }

    public enum ExcelError
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42,
    }

    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();
        private ExcelMissing() { }
    }

    public sealed class ExcelEmpty
    {
        public static readonly ExcelEmpty Value = new ExcelEmpty();
        private ExcelEmpty() { }
    }

    public delegate void ExcelAction();

    /// <summary>Macros queued from any thread; the host runs them in order when it is idle.</summary>
    public static class ExcelAsyncUtil
    {
        private static readonly Queue<ExcelAction> queue = new Queue<ExcelAction>();

        public static void QueueAsMacro(ExcelAction action)
        {
            lock (queue) queue.Enqueue(action);
        }

        /// <summary>Takes the next queued macro, or null; called by the host.</summary>
        public static ExcelAction Dequeue()
        {
            lock (queue) return queue.Count == 0 ? null : queue.Dequeue();
        }
    }

    public static class ExcelDnaUtil
    {
        /// <summary>Excel's Application object; the host sets it to the in-memory model.</summary>
        public static object Application { get; set; }
        public static string XllPath { get; set; }
    }

    /// <summary>A block of cells (0-based) on the sheet that SheetId names.</summary>
    public class ExcelReference
    {
        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, IntPtr sheetId)
        {
            RowFirst = rowFirst; RowLast = rowLast; ColumnFirst = columnFirst; ColumnLast = columnLast; SheetId = sheetId;
        }

        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public IntPtr SheetId { get; }

        /// <summary>Writes a value (a scalar into every cell, or an array from the top-left) into the sheet SheetId names.</summary>
        public bool SetValue(object value)
        {
            var sheet = ExcelStandIn.Worksheet.FromId(SheetId) ?? throw new InvalidOperationException("ExcelReference: no sheet with id " + SheetId);
            for (int r = RowFirst; r <= RowLast; r++)
                for (int c = ColumnFirst; c <= ColumnLast; c++)
                {
                    object v = value;
                    if (value is Array a && a.Rank == 2)
                    {
                        int i = r - RowFirst, j = c - ColumnFirst;
                        v = i < a.GetLength(0) && j < a.GetLength(1) ? a.GetValue(a.GetLowerBound(0) + i, a.GetLowerBound(1) + j) : ExcelError.ExcelErrorNA;
                    }
                    sheet.SetValue(r + 1, c + 1, v);
                }
            return true;
        }
    }

    public static class XlCall
    {
        public const int xlfActiveCell = 94;
        public const int xlfSelection = 95;
        public const int xlfVolatile = 372;

        /// <summary>xlfActiveCell: the active cell; xlfSelection: the selection's first area (both on the active sheet); xlfVolatile: true.</summary>
        public static object Excel(int function, params object[] arguments)
        {
            var app = ExcelDnaUtil.Application as ExcelStandIn.Application;
            var sheet = app?.ActiveSheet;
            switch (function)
            {
                case xlfVolatile:
                    return true;
                case xlfActiveCell when sheet != null:
                    var cell = app.ActiveCell;
                    return new ExcelReference(cell.Row - 1, cell.Row - 1, cell.Column - 1, cell.Column - 1, sheet.Id);
                case xlfSelection when sheet != null:
                    var area = app.Selection.Areas[1];
                    return new ExcelReference(area.Row - 1, area.Row + area.Rows.Count - 2, area.Column - 1, area.Column + area.Columns.Count - 2, sheet.Id);
            }
            throw new InvalidOperationException("XlCall.Excel(" + function + ") failed");
        }
    }
}

namespace ExcelDna.Integration.CustomUI
{
    public interface IRibbonControl
    {
        string Id { get; }
    }

    public interface IRibbonUI
    {
        void InvalidateControl(string controlId);
    }

    public abstract class ExcelRibbon
    {
        public virtual string GetCustomUI(string ribbonId) => null;
    }
}

namespace ExcelDna.IntelliSense
{
    /// <summary>Excel-DNA's IntelliSense server shows argument tips inside Excel; the host has no formula bar, so there is nothing to install.</summary>
    public static class IntelliSenseServer
    {
        public static void Install() { }
        public static void Uninstall() { }
    }
}
