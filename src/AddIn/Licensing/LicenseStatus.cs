/*
 * The four states LicenseManager.Evaluate can decide: a running trial, an active licence, an
 * expired trial (also any missing or rejected token), and a licence that needs an online check.
 */
namespace TaldaLor.AddIn.Licensing
{
    enum LicenseStatus { Trial, Licensed, TrialExpired, CheckInRequired }
}
