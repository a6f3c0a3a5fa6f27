/*
 * Decides whether an analyzer manifest for a well may start, and charges license images only for
 * the part of that well's image count not already charged in this session. HandleManifestAsync
 * first honours any abort message held by the shortage tracker. It then checks license eligibility
 * and computes the image delta, and finally consumes that delta through the injected callback and
 * refreshes license state. A per-well dictionary, guarded by one lock, records what has been
 * charged, so resubmitting a well costs only the increase. Every denial is registered with the
 * shortage tracker before the deny response is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace vellefen;

/// <summary>
/// Evaluates analyzer license gates and records images consumed per well.
/// </summary>
internal sealed class AnalyzerLicenseGate
{
    private readonly LicenseShortageTracker _shortageTracker;
    private readonly Func<AssayType, string> _featureResolver;
    private readonly IReadOnlyList<string> _licenseUsagePriority;
    private readonly Func<string, int, Task<bool>> _consumeAsync;
    private readonly Func<Task> _refreshLicenseState;
    private readonly Action<string>? _logMessage;
    private readonly object _licenseConsumptionLock = new();
    /// <summary>
    /// Maps a well id to the total image count already charged for it; it is only written after a
    /// successful consume.
    /// </summary>
    private readonly Dictionary<int, int> _licenseImagesPerWell = new();

    public AnalyzerLicenseGate(
        LicenseShortageTracker shortageTracker,
        Func<AssayType, string> featureResolver,
        IEnumerable<string> licenseUsagePriority,
        Func<string, int, Task<bool>> consumeAsync,
        Func<Task> refreshLicenseState,
        Action<string>? logMessage = null)
    {
        _shortageTracker = shortageTracker ?? throw new ArgumentNullException(nameof(shortageTracker));
        _featureResolver = featureResolver ?? throw new ArgumentNullException(nameof(featureResolver));
        // ToArray takes a snapshot, so later changes to the caller's sequence do not alter the
        // priority order.
        _licenseUsagePriority = (licenseUsagePriority ?? throw new ArgumentNullException(nameof(licenseUsagePriority))).ToArray();
        _consumeAsync = consumeAsync ?? throw new ArgumentNullException(nameof(consumeAsync));
        _refreshLicenseState = refreshLicenseState ?? throw new ArgumentNullException(nameof(refreshLicenseState));
        _logMessage = logMessage;
    }

    public AppLicensing.LicenseInfo? CurrentLicenseInfo { get; set; }

    public AssayType ActiveAssayType { get; set; }

    /// <summary>
    /// Clears the per-session usage cache used to avoid double-charging the same well.
    /// </summary>
    public void ResetTrackedWells()
    {
        lock (_licenseConsumptionLock)
        {
            _licenseImagesPerWell.Clear();
        }
    }

    public async Task<AnalyzerManifestGateResponse> HandleManifestAsync(AnalyzerInputManifest manifest)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        // Once the tracker holds an abort message, every later manifest is denied without
        // evaluation or charging.
        var abortMessage = _shortageTracker.AbortMessage;
        if (!string.IsNullOrWhiteSpace(abortMessage))
        {
            _shortageTracker.RegisterShortage(manifest, abortMessage);
            return AnalyzerManifestGateResponse.Deny(abortMessage);
        }

        var assessment = EvaluateLicenseGate(manifest);
        if (!assessment.CanStart)
        {
            var denialReason = assessment.DenialReason ?? "License is not eligible for this analysis.";
            _shortageTracker.RegisterShortage(manifest, denialReason, assessment.RemainingAllowance);
            return AnalyzerManifestGateResponse.Deny(denialReason);
        }

        // A delta of zero or less means no feature is charged for this assay, or the well is
        // already covered, so nothing is consumed.
        if (assessment.DeltaImages <= 0)
        {
            return AnalyzerManifestGateResponse.Allow();
        }

        // The consume step recomputes the delta under the lock, so a charge made for the same well
        // since evaluation reduces what is consumed here.
        var consumed = await ConsumeLicenseForWellAsync(manifest.WellId, manifest.ImageCount).ConfigureAwait(false);
        if (consumed)
        {
            return AnalyzerManifestGateResponse.Allow();
        }

        var wellLabel = string.IsNullOrWhiteSpace(manifest.WellName) ? $"Well {manifest.WellId}" : manifest.WellName;
        var message = assessment.DeltaImages > 0
            ? $"Insufficient license usage remaining. Additional {assessment.DeltaImages} images are required for {wellLabel}."
            : $"Unable to reserve license usage for {wellLabel}.";

        // When the assessment carried no remaining figure, it is computed from the current license
        // and the priority list.
        var remaining = assessment.RemainingAllowance ?? LicensingGateEvaluator.GetRemainingUsage(CurrentLicenseInfo, _licenseUsagePriority);
        _shortageTracker.RegisterShortage(manifest, message, remaining);
        return AnalyzerManifestGateResponse.Deny(message);
    }

    private LicenseGateAssessment EvaluateLicenseGate(AnalyzerInputManifest manifest)
    {
        // An ineligible license is denied outright and reported with zero remaining allowance.
        if (!LicensingGateEvaluator.IsLicenseEligible(CurrentLicenseInfo))
        {
            return new LicenseGateAssessment(
                CanStart: false,
                DeltaImages: 0,
                DenialReason: "Current license is not eligible for analysis.",
                RemainingAllowance: 0);
        }

        var feature = _featureResolver(ActiveAssayType);
        // A blank feature means this assay type is not metered, so it starts without any charge.
        if (string.IsNullOrWhiteSpace(feature))
        {
            return new LicenseGateAssessment(CanStart: true, DeltaImages: 0);
        }

        int deltaImages;
        lock (_licenseConsumptionLock)
        {
            _licenseImagesPerWell.TryGetValue(manifest.WellId, out var used);
            // For example, a well already charged 10 images with a manifest of 16 gives a delta of
            // 6; a manifest of 8 gives -2, which is allowed free.
            deltaImages = manifest.ImageCount - used;
        }

        if (deltaImages <= 0)
        {
            return new LicenseGateAssessment(CanStart: true, DeltaImages: 0);
        }

        // Only the delta is checked against the remaining allowance, never the full image count.
        var usageDecision = LicensingGateEvaluator.EvaluateUsageRequest(CurrentLicenseInfo, _licenseUsagePriority, deltaImages);
        if (!usageDecision.HasEnough)
        {
            var wellLabel = string.IsNullOrWhiteSpace(manifest.WellName) ? $"Well {manifest.WellId}" : manifest.WellName;
            // When the evaluator gives no warning, a generic one naming the needed count is used
            // instead.
            var warning = usageDecision.Warning ?? $"Need {deltaImages} images but not enough allowance remains.";
            var message = $"{wellLabel}: {warning}";

            return new LicenseGateAssessment(
                CanStart: false,
                DeltaImages: deltaImages,
                DenialReason: message,
                RemainingAllowance: usageDecision.Remaining);
        }

        return new LicenseGateAssessment(
            CanStart: true,
            DeltaImages: deltaImages,
            DenialReason: null,
            RemainingAllowance: usageDecision.Remaining);
    }

    /// <summary>
    /// Returns true when nothing needs charging or the charge succeeded, and false when the
    /// callback refuses or throws.
    /// </summary>
    private async Task<bool> ConsumeLicenseForWellAsync(int wellId, int imageCount)
    {
        if (imageCount <= 0)
        {
            return true;
        }

        var feature = _featureResolver(ActiveAssayType);
        if (string.IsNullOrWhiteSpace(feature))
        {
            return true;
        }

        int deltaImages;
        lock (_licenseConsumptionLock)
        {
            _licenseImagesPerWell.TryGetValue(wellId, out var used);
            deltaImages = imageCount - used;
        }

        if (deltaImages <= 0)
        {
            return true;
        }

        try
        {
            var updated = await _consumeAsync(feature, deltaImages).ConfigureAwait(false);

            // On refusal the dictionary is left unchanged, so a retry for this well is charged the
            // full delta again.
            if (!updated)
            {
                return false;
            }

            lock (_licenseConsumptionLock)
            {
                // It stores the full image count rather than the delta, so the next delta is
                // measured from this total.
                _licenseImagesPerWell[wellId] = imageCount;
            }

            await _refreshLicenseState().ConfigureAwait(false);

            return true;
        }
        catch (Exception ex)
        {
            // Any exception from consuming or refreshing is logged and reported as failure, which
            // the caller turns into a denial.
            _logMessage?.Invoke("Note: Could not update license usage: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// CanStart gates the manifest, and DeltaImages is the number of images that still need
    /// charging.
    /// </summary>
    private readonly record struct LicenseGateAssessment(
        bool CanStart,
        int DeltaImages,
        string? DenialReason = null,
        int? RemainingAllowance = null);
}
