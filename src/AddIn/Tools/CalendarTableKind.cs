/*
 * Which calendar table CalendarTables builds: one row per day, working days per month, or the list
 * of holidays. CalendarTableDialog indexes its titles by the value, so they stay 0, 1 and 2.
 */
namespace TaldaLor.AddIn.Tools
{
    internal enum CalendarTableKind { DateTable = 0, Monthly = 1, Holidays = 2 }
}
