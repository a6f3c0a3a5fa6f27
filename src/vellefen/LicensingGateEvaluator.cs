/*
 * Decides whether a license lets the user select an assay and whether a request for a given number
 * of images fits within the remaining usage. CanSelectAssay checks the status alone;
 * IsLicenseEligible adds a usage check on top of it. EvaluateUsageRequest weighs trial signals,
 * the unlimited flag and a remaining count from GetRemainingUsage, which asks the AppLicensing
 * ledger before the license's own usage map. The class holds no state, so every call reads the
 * LicenseInfo it is given and AppLicensing afresh.
 */
using System.Collections.Generic;
using System.Linq;

namespace vellefen
{
    /// <summary>
    /// Remaining is null when no count applies (trial, unlimited or no usage data), and Warning is
    /// set only when HasEnough is false.
    /// </summary>
    internal readonly record struct LicenseUsageDecision(bool HasEnough, int? Remaining, string? Warning);

    internal static class LicensingGateEvaluator
    {
        internal static bool CanSelectAssay(AppLicensing.LicenseInfo? info)
        {
            if (info == null)
            {
                return false;
            }

            return info.Status is AppLicensing.LicenseStatus.Licensed
                or AppLicensing.LicenseStatus.TrialActive;
        }

        internal static bool IsLicenseEligible(AppLicensing.LicenseInfo? info)
        {
            if (info == null)
            {
                return false;
            }

            if (!CanSelectAssay(info))
            {
                return false;
            }

            // A Licensed or TrialActive license with no usage map still passes here, because
            // HasAnyUsage counts a missing map as usable.
            return info.IsUnlimited || HasAnyUsage(info);
        }

        internal static int? GetRemainingUsage(
            AppLicensing.LicenseInfo? info,
            IEnumerable<string?> priorityKeys)
        {
            if (info == null || info.IsUnlimited)
            {
                return null;
            }

            // A ledger answer wins over the map in info, which is read only when the ledger gives
            // null.
            var ledgerRemaining = AppLicensing.GetRemainingUsageFromLedger(priorityKeys);
            if (ledgerRemaining.HasValue)
            {
                return ledgerRemaining;
            }

            if (info.UsageRemaining == null || info.UsageRemaining.Count == 0)
            {
                return null;
            }

            if (priorityKeys != null)
            {
                // The first key found in the map wins, so the order of priorityKeys sets which
                // count is used.
                foreach (var key in priorityKeys)
                {
                    if (info.UsageRemaining.TryGetValue(key!, out var remaining))
                    {
                        return remaining;
                    }
                }
            }

            // With no matching key, the first value the map enumerates is used; an empty map was
            // already caught above.
            return info.UsageRemaining.Values.FirstOrDefault();
        }

        internal static LicenseUsageDecision EvaluateUsageRequest(
            AppLicensing.LicenseInfo? info,
            IEnumerable<string?> priorityKeys,
            int requestedImages)
        {
            if (info == null)
            {
                return new LicenseUsageDecision(
                    HasEnough: false,
                    Remaining: 0,
                    Warning: "No license information available.");
            }

            // The "trial" feature counts only when stored as a bool true value.
            var trialFeature = info.Features != null &&
                info.Features.TryGetValue("trial", out var trialValue) &&
                trialValue is bool trialFlag &&
                trialFlag;
            var hasTrialCapacity = AppLicensing.HasAnyTrialCapacity();
            // Any trial signal allows the request before the unlimited flag or counts are checked,
            // so the request size is ignored.
            if (info.Status == AppLicensing.LicenseStatus.TrialActive || trialFeature || hasTrialCapacity)
            {
                return new LicenseUsageDecision(HasEnough: true, Remaining: null, Warning: null);
            }

            if (info.IsUnlimited)
            {
                return new LicenseUsageDecision(HasEnough: true, Remaining: null, Warning: null);
            }

            var remaining = GetRemainingUsage(info, priorityKeys);
            // With no known count, the request is allowed.
            if (!remaining.HasValue)
            {
                return new LicenseUsageDecision(HasEnough: true, Remaining: null, Warning: null);
            }

            // Zero or negative requests always pass but still report the remaining count.
            if (requestedImages <= 0)
            {
                return new LicenseUsageDecision(HasEnough: true, Remaining: remaining, Warning: null);
            }

            // With 5 remaining, a request of 5 passes, while a request of 6 yields "Need 6 images
            // but only 5 remaining."
            if (requestedImages <= remaining.Value)
            {
                return new LicenseUsageDecision(HasEnough: true, Remaining: remaining, Warning: null);
            }

            var warning =
                $"Need {requestedImages} images but only {remaining.Value} remaining.";
            return new LicenseUsageDecision(HasEnough: false, Remaining: remaining, Warning: warning);
        }

        private static bool HasAnyUsage(AppLicensing.LicenseInfo info)
        {
            if (info.UsageRemaining == null || info.UsageRemaining.Count == 0)
            {
                // A missing or empty map counts as usage being available; otherwise one positive
                // value is enough, so {a:0, b:3} gives true and {a:0} gives false.
                return true;
            }

            return info.UsageRemaining.Values.Any(v => v > 0);
        }
    }
}
