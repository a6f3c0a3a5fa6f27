/*
 * Talks to a remote licensing server over HTTP and keeps a local copy of what it answered. Every
 * server call goes through CallAsync, which builds the action URL, sends a GET or a POST and
 * reduces the JSON envelope to a Reply. The public methods turn that Reply into their results and,
 * through Remember or Update, persist the key, the last LicenseInfo and the usage ledger. Current
 * loads that state from disk on first access, and each change rewrites the whole file, all under
 * the single lock Sync. The capacity and ledger queries read only this cached state, so they
 * reflect the server only after CheckAsync or ConsumeAsync has stored an answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace vellefen;

/// <summary>
/// The program's licensing client. It asks the licensing server (<c>{base}?action=...</c>, answers
/// <c>{ok, data, error:{message}}</c>) about the key of this device, and keeps the key, the server's last
/// answer and its usage ledger in license_state.json beside LicenseUserProfile's file, with its two logs.
/// It makes no key and grants nothing the server did not grant. All state is guarded by Sync.
/// </summary>
public static class AppLicensing
{
    /// <summary>
    /// ParseStatus maps the server's status strings onto these names after dropping underscores and
    /// ignoring case, so "trial_active" becomes TrialActive; NoLicense and NetworkError are also
    /// set locally without any server answer.
    /// </summary>
    public enum LicenseStatus { Uninitialized, NoLicense, TrialActive, TrialExpired, Licensed, Expired, Invalid, LicenseInvalid, Tampered, Revoked, NetworkError }

    /// <summary>
    /// Built from a check_license answer and saved in the state file; any date missing from the
    /// answer is DateTimeOffset.MinValue, through Date.
    /// </summary>
    public sealed class LicenseInfo
    {
        public LicenseStatus Status { get; set; }
        public string? Message { get; set; }
        public string? Description { get; set; }
        public string? LicenseKey { get; set; }
        public DateTimeOffset IssuedAtUtc { get; set; }
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public DateTimeOffset CheckedAtUtc { get; set; }
        /// <summary>Remaining units keyed by the feature keys of AssayTypes.</summary>
        public Dictionary<string, int>? UsageRemaining { get; set; }
        /// <summary>Feature flags with plain values; "trial" is a bool.</summary>
        public Dictionary<string, object>? Features { get; set; }
        /// <summary>
        /// True only when the answer's is_unlimited is JSON true; a string "true" or a number
        /// leaves it false.
        /// </summary>
        public bool IsUnlimited { get; set; }
        public string? UserName { get; set; }
        public string? UserEmail { get; set; }
        public string? UserPhone { get; set; }
        public string? CountryCode { get; set; }
    }

    /// <summary>
    /// AlreadyActivated can be true only on success, where it mirrors the server's
    /// already_activated flag.
    /// </summary>
    public sealed record ActivationResult(bool Success, bool AlreadyActivated, string? Message);
    public sealed record TrialResult(bool Success, string? Message, string? LicenseKey);
    /// <summary>One row of the server's usage ledger; UnitType is "position" or "image".</summary>
    public sealed record LedgerEntry(string Feature, string? UnitType, int? Remaining, int? TrialUnits);

    /// <summary>
    /// GetProductsAsync fills this directly from the get_products data with the shared options, so
    /// its JSON names are snake_case, such as is_trial and unit_amount.
    /// </summary>
    public sealed class Product
    {
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool IsTrial { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new();
        public List<Price> Prices { get; set; } = new();
    }

    public sealed class Price
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>In cents.</summary>
        public long UnitAmount { get; set; }
        public string? Recurring { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new();
    }

    /// <summary>
    /// Exactly what license_state.json holds; Update serialises it whole, so any property added
    /// here is also added to the file.
    /// </summary>
    private sealed class State
    {
        public string? LicenseKey { get; set; }
        public LicenseInfo? Info { get; set; }
        public List<LedgerEntry> Ledger { get; set; } = new();
    }

    /// <summary>
    /// Data is default(JsonElement), whose kind is Undefined, when the envelope has no data; Obj
    /// and Str treat that as absent rather than throwing.
    /// </summary>
    private readonly record struct Reply(bool Ok, JsonElement Data, string? Error);

    /// <summary>
    /// One lock covers the cached state, the state file and both logs; it is taken again inside
    /// itself, as when HasAnyCapacityForFeature calls Row, which a C# lock allows.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// One HttpClient is shared by every call; a request slower than 15 seconds throws
    /// TaskCanceledException, which IsUnreachable counts as an unreachable server.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Request bodies and the state file use snake_case names, reading ignores case, and enums are
    /// written as their names, so Status is stored as text such as "Licensed".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
    /// <summary>
    /// Null until Current first reads the file; after that, the one in-memory copy that every
    /// reader and writer shares.
    /// </summary>
    private static State? _state;

    /// <summary>
    /// Evaluated again on each use, so a change to VELLEFEN_API_BASE made during the run reaches
    /// later calls.
    /// </summary>
    private static string ApiBase => ServerBase(ApiConfig.ApiBase);

    /// <summary>The server in the environment variable VELLEFEN_API_BASE when that is set, else <paramref name="own"/>.</summary>
    public static string ServerBase(string own) =>
        Environment.GetEnvironmentVariable("VELLEFEN_API_BASE") is { Length: > 0 } b ? b : own;

    /// <summary>The folder of LicenseUserProfile's license_profile.json.</summary>
    private static string Folder => LicenseUserProfile.ProfileDirectory;
    /// <summary>
    /// Fixed once when the class initialises, while Folder is read anew each time a log is written
    /// or a directory is created.
    /// </summary>
    private static readonly string StatePath = Path.Combine(Folder, "license_state.json");

    /// <summary>Call under Sync. Read from the state file on first use.</summary>
    private static State Current
    {
        get
        {
            // The empty State is made before the read, so a missing, unreadable or null file still
            // leaves a usable state; a failed read is logged, not thrown.
            if (_state == null)
            {
                _state = new State();
                try
                {
                    if (File.Exists(StatePath))
                        _state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath), Json) ?? new State();
                }
                catch (Exception ex) { LogToFile($"[AppLicensing] Could not read {StatePath}: {ex.Message}"); }
                // Object-typed values come back from the file as JsonElements; Plain turns them
                // into bool, int, double or string, matching what a live check stores, for example
                // trial as a bool.
                if (_state.Info?.Features != null)
                    _state.Info.Features = _state.Info.Features.ToDictionary(kv => kv.Key, kv => kv.Value is JsonElement e ? Plain(e) : kv.Value);
                // A file holding "ledger": null would leave Ledger null; this keeps it non-null
                // for every reader below.
                _state.Ledger ??= new();
            }
            return _state;
        }
    }

    /// <summary>
    /// Applies the change and writes the file within one hold of the lock, so concurrent updates
    /// cannot interleave in memory or on disk; a failed write is only logged, leaving memory ahead
    /// of the file.
    /// </summary>
    private static void Update(Action<State> change)
    {
        lock (Sync)
        {
            change(Current);
            try
            {
                Directory.CreateDirectory(Folder);
                // Current has just made sure _state is not null.
                File.WriteAllText(StatePath, JsonSerializer.Serialize(_state, Json));
            }
            catch (Exception ex) { LogToFile($"[AppLicensing] Could not write {StatePath}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Always replaces Info, and replaces the key and ledger only when they are given; passing
    /// ledger: new() clears the stored ledger, as the no-key and refused paths do. It returns the
    /// same info so callers can return it directly.
    /// </summary>
    private static LicenseInfo Remember(LicenseInfo info, string? key = null, List<LedgerEntry>? ledger = null)
    {
        Update(s =>
        {
            if (key != null) s.LicenseKey = key;
            if (ledger != null) s.Ledger = ledger;
            s.Info = info;
        });
        return info;
    }

    // ---- Server calls ----

    /// <summary>Asks the server about the stored key; NoLicense, without a call, when no key is stored.</summary>
    public static Task<LicenseInfo> CheckAsync()
    {
        string? key;
        // Only the read of the key is locked; the server call below runs outside the lock, so the
        // lock is never held across an await.
        lock (Sync) key = Current.LicenseKey;
        // A blank key gives NoLicense straight away and clears the ledger, without any call to the
        // server.
        if (string.IsNullOrWhiteSpace(key))
            return Task.FromResult(Remember(new LicenseInfo { Status = LicenseStatus.NoLicense, Message = "No license key is stored on this device.", CheckedAtUtc = DateTimeOffset.UtcNow }, ledger: new()));
        return CheckAsync(key, GetAppVersion());
    }

    /// <summary>Asks the server about the given key for this device. The key is stored only when the server answers it.</summary>
    public static async Task<LicenseInfo> CheckAsync(string licenseKey, string appVersion)
    {
        try
        {
            // Sends the key together with this device's fingerprint; CallAsync throws only for
            // transport failures, and the filter below turns those into NetworkError.
            var reply = await CallAsync("check_license", new { license_key = licenseKey, device_fingerprint = GetDeviceFingerprint(), app_version = appVersion }).ConfigureAwait(false);
            // A refused or unreadable answer records LicenseInvalid with the server's message and
            // clears the ledger, but does not store licenseKey, so any earlier key stays.
            if (!reply.Ok)
                return Remember(new LicenseInfo { Status = LicenseStatus.LicenseInvalid, Message = reply.Error, CheckedAtUtc = DateTimeOffset.UtcNow }, ledger: new());
            var d = reply.Data;
            var info = new LicenseInfo
            {
                Status = ParseStatus(Str(d, "status")) ?? LicenseStatus.Invalid,
                Message = Str(d, "message"),
                Description = Str(d, "description"),
                LicenseKey = Str(d, "license_key") ?? licenseKey,
                IssuedAtUtc = Date(d, "issued_at"),
                ExpiresAtUtc = Date(d, "expires_at"),
                CheckedAtUtc = DateTimeOffset.UtcNow,
                UsageRemaining = Obj(d, "usage_remaining")?.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32()),
                Features = Obj(d, "features")?.EnumerateObject().ToDictionary(p => p.Name, p => Plain(p.Value)),
                IsUnlimited = Obj(d, "is_unlimited") is { ValueKind: JsonValueKind.True },
                UserName = Str(d, "user_name"),
                UserEmail = Str(d, "user_email"),
                UserPhone = Str(d, "user_phone"),
                CountryCode = Str(d, "country_code"),
            };
            // Only here, after a readable answer, does the passed key become the stored key; an
            // answer without a ledger stores an empty one.
            return Remember(info, licenseKey, Ledger(d) ?? new());
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            // NetworkError replaces the cached info but keeps the stored key and ledger, since
            // Remember gets neither; Grants then fails, so capacity checks return false until a
            // later check succeeds.
            return Remember(new LicenseInfo { Status = LicenseStatus.NetworkError, Message = $"Cannot reach the license server: {ex.Message}", CheckedAtUtc = DateTimeOffset.UtcNow });
        }
    }

    /// <summary>True when the server gives any HTTP answer.</summary>
    public static async Task<bool> IsServerReachableAsync()
    {
        try
        {
            // Any HTTP status, even 404 or 500, counts as reachable; only transport errors,
            // timeouts and a malformed base address give false.
            using var response = await Client.GetAsync(new Uri(Url("ping"))).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (IsUnreachable(ex)) { return false; }
    }

    /// <summary>
    /// Unlike CheckAsync, it takes the fingerprint from the caller and leaves the cached Info
    /// alone.
    /// </summary>
    public static async Task<ActivationResult> ActivateLicenseDetailed(string licenseKey, string deviceFingerprint, string appVersion, string? phoneNumber = null)
    {
        try
        {
            var reply = await CallAsync("activate_license", new { license_key = licenseKey, device_fingerprint = deviceFingerprint, app_version = appVersion, phone_number = phoneNumber }).ConfigureAwait(false);
            if (!reply.Ok)
                return new ActivationResult(false, false, reply.Error);
            // The key is stored on success before any check has confirmed it, so a following
            // parameterless CheckAsync uses it.
            Update(s => s.LicenseKey = licenseKey);
            return new ActivationResult(true, Obj(reply.Data, "already_activated") is { ValueKind: JsonValueKind.True }, Str(reply.Data, "message"));
        }
        catch (Exception ex) when (IsUnreachable(ex)) { return new ActivationResult(false, false, $"Cannot reach the license server: {ex.Message}"); }
    }

    /// <summary>The key of a granted trial comes from the server; the caller activates it.</summary>
    public static async Task<TrialResult> RequestTrialAsync(string phone, string fingerprint, string feature, string name, string email, string countryCode)
    {
        try
        {
            var reply = await CallAsync("request_trial", new { phone_number = phone, device_fingerprint = fingerprint, feature, user_name = name, user_email = email, country_code = countryCode }).ConfigureAwait(false);
            // Nothing is written to the stored state here, whether or not the trial is granted.
            return reply.Ok ? new TrialResult(true, Str(reply.Data, "message"), Str(reply.Data, "license_key")) : new TrialResult(false, reply.Error, null);
        }
        catch (Exception ex) when (IsUnreachable(ex)) { return new TrialResult(false, $"Cannot reach the license server: {ex.Message}", null); }
    }

    /// <summary>Charges positions (amount) and images (trialUnits) on the server; false when refused or unreachable.</summary>
    public static async Task<bool> ConsumeAsync(string featureKey, int amount, int trialUnits)
    {
        string? key;
        // With no stored key, license_key goes to the server as JSON null.
        lock (Sync) key = Current.LicenseKey;
        try
        {
            var reply = await CallAsync("consume_usage", new { license_key = key, device_fingerprint = GetDeviceFingerprint(), feature = featureKey, amount, trial_units = trialUnits }).ConfigureAwait(false);
            if (!reply.Ok)
            {
                LogToFile($"[AppLicensing] Usage of {featureKey} refused: {reply.Error}");
                return false;
            }
            // The stored ledger changes only when the answer carries one; otherwise the old counts
            // stay until the next check.
            if (Ledger(reply.Data) is { } ledger)
                Update(s => s.Ledger = ledger);
            return true;
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            LogToFile($"[AppLicensing] Usage of {featureKey} not charged, server unreachable: {ex.Message}");
            // An unreachable server means the usage was not charged, and the caller gets the same
            // false as for a refusal.
            return false;
        }
    }

    /// <summary>The products on sale; null when the server refuses or can't be reached.</summary>
    public static async Task<List<Product>?> GetProductsAsync()
    {
        try
        {
            var reply = await CallAsync("get_products").ConfigureAwait(false);
            // The data is read with the shared options, so product and price fields use snake_case
            // names.
            return reply.Ok ? reply.Data.Deserialize<List<Product>>(Json) ?? new() : null;
        }
        catch (Exception ex) when (IsUnreachable(ex)) { return null; }
    }

    /// <summary>Creates a checkout session, opens its page in the browser and returns its id, or null.</summary>
    public static async Task<string?> OpenCheckout(string priceId, Dictionary<string, string> metadata)
    {
        try
        {
            // Metadata keys are sent unchanged, because the naming policy renames properties, not
            // dictionary keys.
            var reply = await CallAsync("create_checkout_session", new { price_id = priceId, metadata }).ConfigureAwait(false);
            if (!reply.Ok)
                return null;
            if (Str(reply.Data, "url") is { } url)
            {
                // UseShellExecute passes the URL to the system's default handler; if opening
                // fails, this is logged and the session id is still returned for
                // GetLicenseKeyBySessionAsync.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { LogToFile($"[AppLicensing] Could not open the checkout page {url}: {ex.Message}"); }
            }
            return Str(reply.Data, "session_id");
        }
        catch (Exception ex) when (IsUnreachable(ex)) { return null; }
    }

    /// <summary>The key the server issued for a paid checkout session, or null.</summary>
    public static async Task<string?> GetLicenseKeyBySessionAsync(string sessionId)
    {
        try
        {
            // The session id goes in the query string of this bodiless GET, escaped, so "cs 1"
            // becomes session_id=cs%201.
            var reply = await CallAsync("get_license", query: "&session_id=" + Uri.EscapeDataString(sessionId)).ConfigureAwait(false);
            return reply.Ok ? Str(reply.Data, "license_key") : null;
        }
        catch (Exception ex) when (IsUnreachable(ex)) { return null; }
    }

    // ---- The stored ledger (written only from the server's answers) ----

    public static List<LedgerEntry> GetLicenseLedgerEntries()
    {
        // Returns a copy, so callers can neither change the stored ledger nor see it change under
        // them.
        lock (Sync) return Current.Ledger.ToList();
    }

    /// <summary>
    /// Null for a blank key, for a feature missing from the ledger, or for a row with no remaining
    /// count.
    /// </summary>
    public static int? GetRemainingUsageFromLedger(string? featureKey) => Row(featureKey)?.Remaining;

    /// <summary>The first key, in order, that the ledger has a value for.</summary>
    public static int? GetRemainingUsageFromLedger(IEnumerable<string?> featureKeys) =>
        featureKeys?.Select(k => GetRemainingUsageFromLedger(k)).FirstOrDefault(v => v.HasValue);

    public static int? GetTrialUnitsFromLedgerByFeature(string featureKey) => Row(featureKey)?.TrialUnits;

    /// <summary>True only while the server's last answer grants use and gives this feature units (or is unlimited).</summary>
    public static bool HasAnyCapacityForFeature(string featureKey)
    {
        lock (Sync)
        {
            var info = Current.Info;
            // Only Licensed or TrialActive passes; any other status, or no check at all, gives
            // false whatever counts are stored.
            if (!Grants(info))
                return false;
            var row = Row(featureKey);
            // Any one source is enough: unlimited use, remaining ledger units, ledger trial units,
            // or the check's usage_remaining; for example 0 remaining with 3 trial units gives
            // true.
            return info!.IsUnlimited || row?.Remaining > 0 || row?.TrialUnits > 0
                || (info.UsageRemaining != null && info.UsageRemaining.TryGetValue(featureKey, out var left) && left > 0);
        }
    }

    /// <summary>True only while the server's last answer grants use and the ledger holds trial units.</summary>
    public static bool HasAnyTrialCapacity()
    {
        // Looks at every feature's row, not at one feature.
        lock (Sync) return Grants(Current.Info) && Current.Ledger.Any(e => e.TrialUnits > 0);
    }

    /// <summary>"position" or "image", as the ledger says; "image" when it doesn't.</summary>
    public static string GetUnitTypeForFeature(string? featureKey) => Row(featureKey)?.UnitType ?? "image";

    /// <summary>
    /// Returns the stored object itself, so a change a caller makes to it reaches the cache and the
    /// next saved file.
    /// </summary>
    public static LicenseInfo? GetCachedLicenseInfo()
    {
        lock (Sync) return Current.Info;
    }

    // ---- Device, version, diagnostics ----

    public static string GetDeviceFingerprint() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}")))[..32];

    public static string GetAppVersion() =>
        (Assembly.GetEntryAssembly() ?? typeof(AppLicensing).Assembly).GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>Server address, device, stored state (key masked) and ledger, for the user to export.</summary>
    public static string GetDebugStateDump()
    {
        lock (Sync)
        {
            var s = Current;
            // A key longer than 8 characters shows only its first and last four, so ABCD1234WXYZ
            // prints as ABCD...WXYZ; a shorter key prints whole.
            var key = s.LicenseKey is { Length: > 8 } k ? k[..4] + "..." + k[^4..] : s.LicenseKey;
            var sb = new StringBuilder()
                .AppendLine($"Server: {ApiBase}")
                .AppendLine($"Device: {GetDeviceFingerprint()}")
                .AppendLine($"App version: {GetAppVersion()}")
                .AppendLine($"State file: {StatePath}")
                .AppendLine($"License key: {key ?? "(none)"}")
                .AppendLine($"Status: {s.Info?.Status.ToString() ?? "(not checked)"} at {s.Info?.CheckedAtUtc:O}: {s.Info?.Message}")
                .AppendLine($"Unlimited: {s.Info?.IsUnlimited}, expires: {s.Info?.ExpiresAtUtc:O}")
                .AppendLine("Usage remaining: " + string.Join(", ", s.Info?.UsageRemaining?.Select(kv => $"{kv.Key}={kv.Value}") ?? []))
                .AppendLine("Features: " + string.Join(", ", s.Info?.Features?.Select(kv => $"{kv.Key}={kv.Value}") ?? []))
                .AppendLine("Ledger:");
            foreach (var e in s.Ledger)
                sb.AppendLine($"  {e.Feature}: {e.Remaining} {e.UnitType} remaining, {e.TrialUnits} trial units");
            return sb.ToString();
        }
    }

    public static void LogToFile(string message) => Append("licensing.log", message);

    public static void LogToDebugFile(string message) => Append("licensing_debug.log", message);

    private static void Append(string file, string message)
    {
        // Shares Sync so lines from different threads don't interleave; any failure is swallowed,
        // so writing a log never breaks a licensing call.
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Timestamps use local time with milliseconds, unlike the UTC times in
                // LicenseInfo.
                File.AppendAllText(Path.Combine(Folder, file), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch { }
        }
    }

    // ---- Helpers ----

    private static string Url(string action, string? query = null) => $"{ApiBase}{(ApiBase.Contains('?') ? '&' : '?')}action={action}{query}";

    /// <summary>One request (POST with a JSON body, else GET), read as the envelope. Throws when the server can't be reached.</summary>
    private static async Task<Reply> CallAsync(string action, object? body = null, string? query = null)
    {
        // Url joins with & when the base already has a query and with ? otherwise, so a base
        // ending in ?v=2 gets &action=ping; a malformed base throws UriFormatException here.
        var url = new Uri(Url(action, query));
        // A null body sends a GET; any body, even an empty object, sends a POST whose JSON uses
        // the shared options.
        using var response = body == null
            ? await Client.GetAsync(url).ConfigureAwait(false)
            : await Client.PostAsJsonAsync(url, body, Json).ConfigureAwait(false);
        // The body is read whatever the status, so an error envelope on a 4xx or 5xx answer still
        // yields the server's message.
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var refused = $"The license server refused the request (HTTP {(int)response.StatusCode}).";
        Reply reply;
        try
        {
            // Clone gives a root that does not depend on the parsed document, so Data stays usable
            // after this method returns.
            var root = JsonDocument.Parse(text).RootElement.Clone();
            // Only JSON true counts as success; "ok": 1 or "ok": "true" is treated as a refusal.
            var ok = Obj(root, "ok") is { ValueKind: JsonValueKind.True };
            // A refusal's text comes from error.message, or else the generic text with the status,
            // so a 502 without a message reads "refused the request (HTTP 502)".
            reply = new Reply(ok, Obj(root, "data") ?? default, ok ? null : Str(Obj(root, "error") ?? default, "message") ?? refused);
        }
        catch (JsonException)
        {
            // A body that isn't JSON, such as an HTML error page, becomes a refusal instead of an
            // exception.
            reply = new Reply(false, default, $"The license server gave an unreadable answer (HTTP {(int)response.StatusCode}).");
        }
        // Every call is logged to the debug log with its action, status and any error, but not the
        // request body.
        LogToDebugFile($"[AppLicensing] {action}: HTTP {(int)response.StatusCode}, ok={reply.Ok}{(reply.Error != null ? ", " + reply.Error : "")}");
        return reply;
    }

    /// <summary>
    /// Only transport failures, timeouts and a bad base address count; other exceptions, such as a
    /// failure to deserialise data, reach the caller.
    /// </summary>
    private static bool IsUnreachable(Exception ex) => ex is HttpRequestException or TaskCanceledException or UriFormatException;

    /// <summary>
    /// A null info does not grant use.
    /// </summary>
    private static bool Grants(LicenseInfo? info) => info?.Status is LicenseStatus.Licensed or LicenseStatus.TrialActive;

    /// <summary>
    /// Takes Sync itself, so the public wrappers can call it without holding the lock; if the
    /// ledger repeats a feature, the first match ignoring case wins.
    /// </summary>
    private static LedgerEntry? Row(string? featureKey)
    {
        if (string.IsNullOrWhiteSpace(featureKey))
            return null;
        lock (Sync) return Current.Ledger.FirstOrDefault(e => string.Equals(e.Feature, featureKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null when data has no ledger array, which lets callers tell a ledger that was not sent from
    /// an empty one.
    /// </summary>
    private static List<LedgerEntry>? Ledger(JsonElement data) =>
        Obj(data, "ledger") is { ValueKind: JsonValueKind.Array } rows ? rows.Deserialize<List<LedgerEntry>>(Json) : null;

    /// <summary>
    /// Dropping underscores lets "trial_expired" parse as TrialExpired; IsDefined rejects numeric
    /// strings such as "42", which TryParse would otherwise accept.
    /// </summary>
    private static LicenseStatus? ParseStatus(string? s) =>
        Enum.TryParse<LicenseStatus>(s?.Replace("_", ""), true, out var status) && Enum.IsDefined(status) ? status : null;

    /// <summary>
    /// Null for a missing or null property, or when e is not an object, so lookups can be chained
    /// safely on default or array elements.
    /// </summary>
    private static JsonElement? Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    private static string? Str(JsonElement e, string name) => Obj(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>
    /// A time written without an offset is read as UTC; a missing or unparsable value gives
    /// DateTimeOffset.MinValue.
    /// </summary>
    private static DateTimeOffset Date(JsonElement e, string name) =>
        DateTimeOffset.TryParse(Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : DateTimeOffset.MinValue;

    /// <summary>
    /// Numbers that fit in Int32 become int and others become double, so 5 gives 5 and 2.5 gives
    /// 2.5; arrays, objects and null stay as raw JSON text.
    /// </summary>
    private static object Plain(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number when e.TryGetInt32(out var i) => i,
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.String => e.GetString()!,
        _ => e.GetRawText(),
    };
}
