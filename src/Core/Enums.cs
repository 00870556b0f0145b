/*
 * The small enums shared by the Core engines and the dialogs that drive them: the loan repayment
 * method (its int values are cast to and from combo-box indexes and J_LOAN's method argument, so
 * the order must match Loan.MethodNames), the output kind of the smart date converter, and the
 * digit form TextCleaner writes.
 */
namespace TaldaLor.Core
{
    internal enum LoanMethod
    {
        Annuity = 0,          // اقساط مساوی (روش بانکی)
        EqualPrincipal = 1,   // اصل مساوی، قسط کاهشی
        Flat = 2,             // سود ساده
        NoInterest = 3        // بدون سود
    }

    internal enum SmartOutput
    {
        JalaliText,
        JalaliDate,
        GregorianDate,
        GregorianText
    }

    internal enum DigitTarget
    {
        Latin,
        Persian,
        Off                   // digits left as they are
    }
}
