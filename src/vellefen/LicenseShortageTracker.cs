/*
 * Records wells refused for lack of licensed image allowance, keyed by well id, and turns them
 * into a one-line warning. RegisterShortage adds or replaces a well's manifest and keeps a running
 * total of requested images, along with the first remaining-allowance value and the first message
 * it is given. The properties and BuildWarningMessage read that state under the same lock. Reset
 * clears everything, including the warning-shown flag, so the tracker starts empty again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace vellefen;

/// <summary>
/// Collects wells refused for lack of licensed image allowance. All state is guarded by _sync.
/// </summary>
internal sealed class LicenseShortageTracker
{
    private readonly object _sync = new();
    /// <summary>
    /// Holds the same keys as _blockedManifests; both are updated together in RegisterShortage and
    /// cleared in Reset, so BlockedWellCount matches the number of manifests held.
    /// </summary>
    private readonly HashSet<int> _blockedWellIds = new();
    private readonly Dictionary<int, AnalyzerInputManifest> _blockedManifests = new();
    /// <summary>
    /// Sum of ImageCount over the manifests currently held. For example, registering well 3 with 10
    /// images and then again with 7 leaves 7, not 17.
    /// </summary>
    private int _blockedImagesRequested;
    /// <summary>
    /// Null means no caller has supplied a remaining allowance since the last Reset;
    /// BuildWarningMessage then uses the "could not be determined" wording.
    /// </summary>
    private int? _remainingSnapshot;
    private string? _abortMessage;
    /// <summary>
    /// Changed only through WarningAlreadyShown and Reset; building a message neither reads nor
    /// sets it.
    /// </summary>
    private bool _warningShown;

    public void Reset()
    {
        lock (_sync)
        {
            _blockedWellIds.Clear();
            _blockedManifests.Clear();
            _blockedImagesRequested = 0;
            _remainingSnapshot = null;
            _abortMessage = null;
            _warningShown = false;
        }
    }

    /// <summary>
    /// friendlyMessage and remainingAllowance are optional. A blank message or a null allowance
    /// leaves the stored value unchanged. A null manifest throws before the lock is taken, so no
    /// state changes.
    /// </summary>
    public void RegisterShortage(AnalyzerInputManifest manifest, string? friendlyMessage, int? remainingAllowance = null)
    {
        if (manifest == null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        lock (_sync)
        {
            // When a well is registered again, its old image count is taken off first so each well
            // counts only once.
            if (_blockedManifests.TryGetValue(manifest.WellId, out var existing))
            {
                _blockedImagesRequested -= existing.ImageCount;
            }

            _blockedWellIds.Add(manifest.WellId);
            _blockedManifests[manifest.WellId] = manifest;
            _blockedImagesRequested += manifest.ImageCount;

            // The first known remaining allowance is kept; later values are ignored until Reset.
            if (!_remainingSnapshot.HasValue && remainingAllowance.HasValue)
            {
                _remainingSnapshot = remainingAllowance;
            }

            // The first non-blank message wins.
            if (string.IsNullOrWhiteSpace(_abortMessage) && !string.IsNullOrWhiteSpace(friendlyMessage))
            {
                _abortMessage = friendlyMessage;
            }
        }
    }

    public string? AbortMessage
    {
        get
        {
            lock (_sync)
            {
                return _abortMessage;
            }
        }
    }

    public bool WarningAlreadyShown
    {
        get
        {
            lock (_sync)
            {
                return _warningShown;
            }
        }
        set
        {
            lock (_sync)
            {
                _warningShown = value;
            }
        }
    }

    public int BlockedWellCount
    {
        get
        {
            lock (_sync)
            {
                return _blockedWellIds.Count;
            }
        }
    }

    /// <summary>
    /// Reads under the lock through BlockedWellCount, but as a separate snapshot; a later read of
    /// BlockedImageCount may already include newer registrations.
    /// </summary>
    public bool HasShortages => BlockedWellCount > 0;

    public int BlockedImageCount
    {
        get
        {
            lock (_sync)
            {
                return _blockedImagesRequested;
            }
        }
    }

    public string GetBlockedWellNames()
    {
        lock (_sync)
        {
            if (_blockedManifests.Count == 0)
            {
                return string.Empty;
            }

            // A blank WellName falls back to "Well <id>". Names are sorted case-insensitively.
            var names = _blockedManifests.Values
                .Select(m => string.IsNullOrWhiteSpace(m.WellName) ? $"Well {m.WellId}" : m.WellName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            // For example, wells named "c2" and "A1" plus well 5 with a blank name give "A1, c2,
            // Well 5".
            return string.Join(", ", names);
        }
    }

    /// <summary>
    /// Returns null when nothing is blocked. Otherwise it picks one of four wordings, depending on
    /// whether a remaining allowance was recorded and whether one or several wells are blocked.
    /// </summary>
    public string? BuildWarningMessage()
    {
        lock (_sync)
        {
            if (_blockedWellIds.Count == 0)
            {
                return null;
            }

            // GetBlockedWellNames locks _sync again; this works because C# lock is reentrant on
            // the same thread.
            var wellNames = GetBlockedWellNames();
            var requested = _blockedImagesRequested;
            if (_remainingSnapshot.HasValue)
            {
                // Only the allowance is formatted with InvariantCulture; the requested count and
                // the well count are interpolated using the current culture. Example: 2 wells, 30
                // images and a snapshot of 12 give "Blocked 2 wells (A1, B1) requiring 30 images,
                // but only 12 remain."
                var remaining = _remainingSnapshot.Value.ToString(CultureInfo.InvariantCulture);
                if (_blockedWellIds.Count == 1)
                {
                    return $"{wellNames} requires {requested} images but only {remaining} remain on this license.";
                }

                return $"Blocked {_blockedWellIds.Count} wells ({wellNames}) requiring {requested} images, but only {remaining} remain.";
            }

            if (_blockedWellIds.Count == 1)
            {
                return $"{wellNames} requires {requested} images, but the remaining licensed allowance for this device could not be determined. Please check your license status.";
            }

            return $"Blocked {_blockedWellIds.Count} wells ({wellNames}) requiring {requested} images, but the remaining licensed allowance for this device could not be determined.";
        }
    }
}
