/*
 * The four states a license can be reported in, from trial not started to activated.
 */
namespace EvdeLia.Models;

public enum LicenseStatusKind
{
    TrialNotStarted,
    TrialActive,
    TrialExpired,
    Activated
}
