/*
 * Tests for the licensing client and for the rules that gate analysis on a licence. A module
 * initializer moves the profile folder to a temporary one. Each server-backed test starts a local
 * test server that refuses activations, checks, trials and usage, and never marks a checkout paid,
 * so the client's handling of refusals and of an unreachable server is checked end to end. The
 * gate evaluator and shortage tracker are tested on values built in memory. Classes that touch the
 * static AppLicensing share one collection, so they never run in parallel.
 */
using System.Runtime.CompilerServices;
using ApiServer;
using Xunit;
using static vellefen.AppLicensing;

namespace vellefen.Tests;

internal static class LicensingFolder
{
    /// <summary>
    /// AppLicensing keeps its files beside LicenseUserProfile's, under SpecialFolder.ApplicationData, which on
    /// Linux is $XDG_CONFIG_HOME. Pointing that at a new temporary folder before any test runs keeps every test
    /// off the real user profile (Windows takes that folder from the shell, not from the environment).
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolder()
    {
        // Eight hex characters of a new GUID give each run its own folder, created up front so the
        // first write finds it.
        var path = Path.Combine(Path.GetTempPath(), "vellefen-tests", "config-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        // A module initializer runs before any test code, so the variable is set before
        // ApplicationData is first read.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", path);
    }
}

/// <summary>AppLicensing is static, so every class that reaches it runs in this one collection, one test at a time.</summary>
[CollectionDefinition("AppLicensing")]
public class AppLicensingCollection { }

/// <summary>Starts the stand-in licensing server on 127.0.0.1 for each test and points AppLicensing at it.</summary>
public abstract class StandInServerTest : IDisposable
{
    /// <summary>
    /// A key the test server does not know; tests use it for a refused activation and a refused
    /// check.
    /// </summary>
    protected const string MadeUpKey = "TEST-0000-MADE-UP-KEY";
    protected readonly StandInApiServer Server = new();

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh server, and the base
    /// address is set before the test body runs.
    /// </summary>
    protected StandInServerTest() => Environment.SetEnvironmentVariable("VELLEFEN_API_BASE", Server.BaseAddress);

    public void Dispose()
    {
        // The network-error test stops the server itself, so Stop is called a second time here for
        // that test.
        Server.Stop();
        // Clearing the variable keeps this server's address from reaching tests that run later.
        Environment.SetEnvironmentVariable("VELLEFEN_API_BASE", null);
    }
}

[Collection("AppLicensing")]
public class LicensingClientTests : StandInServerTest
{
    [Fact]
    public async Task CheckAsync_WithNoStoredKey_IsNoLicense_AndNotEligible()
    {
        // The temporary profile starts with no stored key, so the check reports NoLicense.
        var info = await CheckAsync();

        Assert.Equal(LicenseStatus.NoLicense, info.Status);
        Assert.False(LicensingGateEvaluator.IsLicenseEligible(info));
    }

    [Fact]
    public async Task ActivatingAMadeUpKey_IsRefusedWithTheServersMessage_AndLeavesTheProgramNotEligible()
    {
        var result = await ActivateLicenseDetailed(MadeUpKey, GetDeviceFingerprint(), GetAppVersion());

        Assert.False(result.Success);
        Assert.StartsWith("Activation refused", result.Message);
        // Checking again afterwards shows the refused key was not stored.
        var info = await CheckAsync();
        Assert.Equal(LicenseStatus.NoLicense, info.Status);
        Assert.False(LicensingGateEvaluator.IsLicenseEligible(info));
    }

    [Fact]
    public async Task CheckingAMadeUpKey_IsRefusedAsInvalid_AndStoresNoKey()
    {
        var info = await CheckAsync(MadeUpKey, GetAppVersion());

        Assert.Equal(LicenseStatus.LicenseInvalid, info.Status);
        Assert.StartsWith("License check refused", info.Message);
        // A key passed explicitly is checked without being kept: the later keyless check still
        // finds none.
        Assert.Equal(LicenseStatus.NoLicense, (await CheckAsync()).Status);
    }

    [Fact]
    public async Task ConsumeAsync_IsRefused()
    {
        // The server refuses usage, so consuming reports false.
        Assert.False(await ConsumeAsync(AssayTypes.AngiogenesisTubeFormation, 1, 10));
    }

    [Fact]
    public async Task TheTrialJob_SmsVerificationAndTrialRequest_AreRefusedByTheServer_AndGiveNoKey()
    {
        var log = Path.Combine(LicenseUserProfile.ProfileDirectory, "licensing.log");
        // The log's length before the calls, so only the lines these calls add are searched; 0 if
        // the log does not exist yet.
        var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        Assert.False(await Twillio.SendVerificationCodeAsync("+15550100"));
        Assert.False(Twillio.VerifyCode("+15550100", "123456"));
        var lines = File.ReadAllText(log)[logged..];
        Assert.Contains("Error sending verification code: Verification refused", lines);
        Assert.Contains("Error verifying code: Verification refused", lines);

        // The server refuses this trial request and returns no key.
        var result = await RequestTrialAsync("+15550100", GetDeviceFingerprint(), AssayTypes.CellMigration, "Test User", "test@example.org", "1");

        Assert.False(result.Success);
        Assert.Null(result.LicenseKey);
        Assert.StartsWith("Trial refused", result.Message);
    }

    [Fact]
    public async Task GetProductsAsync_IsEmpty()
    {
        var products = await GetProductsAsync();

        Assert.NotNull(products);
        Assert.Empty(products);
    }

    [Fact]
    public async Task ACheckoutSession_StaysUnpaid_AndNeverYieldsAKey()
    {
        // The session opens, but the server never marks it paid, so looking up a key for it gives
        // null.
        var sessionId = await OpenCheckout("price_test", new Dictionary<string, string> { ["device_fingerprint"] = GetDeviceFingerprint() });

        Assert.False(string.IsNullOrWhiteSpace(sessionId));
        Assert.Null(await GetLicenseKeyBySessionAsync(sessionId!));
    }

    [Fact]
    public async Task WithTheServerStopped_TheStatusIsNetworkError()
    {
        // Stopping first means both the reachability probe and the check meet a closed server.
        Server.Stop();

        Assert.False(await IsServerReachableAsync());
        Assert.Equal(LicenseStatus.NetworkError, (await CheckAsync(MadeUpKey, GetAppVersion())).Status);
    }
}

[Collection("AppLicensing")]
public class AnalyzerLicenseGateTests : StandInServerTest
{
    /// <summary>
    /// Builds a manifest with the given id and name and that many image file names.
    /// </summary>
    private static AnalyzerInputManifest Well(int id, string name, int images) =>
        new(id, name, Enumerable.Range(0, images).Select(i => $"{name}_t{i}.png").ToList());

    [Fact]
    public async Task HandleManifestAsync_DeniesEveryWellWhenTheLicenceIsNotEligible_AndTheWarningNamesThem()
    {
        var tracker = new LicenseShortageTracker();
        var charged = 0;
        // Every well maps to the angiogenesis feature; the consume delegate counts its calls so
        // the test can show the gate never charges, and the last delegate does nothing.
        var gate = new AnalyzerLicenseGate(tracker, _ => AssayTypes.AngiogenesisTubeFormation, AssayTypes.All,
            (feature, images) => { charged++; return ConsumeAsync(feature, 0, images); }, () => Task.CompletedTask)
        {
            // The licence comes from a real check against the server, which reports NoLicense, so
            // it is not eligible.
            CurrentLicenseInfo = await CheckAsync(),
            ActiveAssayType = AssayType.AngiogenesisTubeFormation,
        };

        // B2 is sent before A1, so the warning's name order is checked as sorted rather than as
        // arrival order.
        var first = await gate.HandleManifestAsync(Well(2, "B2", 3));
        var second = await gate.HandleManifestAsync(Well(1, "A1", 2));

        Assert.False(first.Approved);
        Assert.Equal("Current license is not eligible for analysis.", first.Reason);
        Assert.False(second.Approved);
        Assert.Equal(0, charged);
        // 2 wells, 3 + 2 = 5 images; the gate registers an allowance of 0, so the message shows 0
        // remaining.
        Assert.Equal("Blocked 2 wells (A1, B2) requiring 5 images, but only 0 remain.", tracker.BuildWarningMessage());
    }
}

/// <summary>
/// The rules of LicensingGateEvaluator on licence values made in memory. Nothing here reaches the server or
/// AppLicensing's stored state with them, so they grant nothing; the stored ledger stays empty, as the
/// stand-in never grants.
/// </summary>
[Collection("AppLicensing")]
public class LicensingGateEvaluatorTests
{
    /// <summary>
    /// Order matters: WoundHealing is looked up before AngiogenesisTubeFormation.
    /// </summary>
    private static readonly string?[] Priority = [AssayTypes.WoundHealing, AssayTypes.AngiogenesisTubeFormation];

    /// <summary>
    /// Builds a licence with the given status and per-feature counts; a feature repeated in usage
    /// would make ToDictionary throw.
    /// </summary>
    private static LicenseInfo Counted(LicenseStatus status, params (string Feature, int Left)[] usage) =>
        new() { Status = status, UsageRemaining = usage.ToDictionary(u => u.Feature, u => u.Left) };

    [Fact]
    public void CanSelectAssay_OnlyForLicensedAndTrialActive()
    {
        // Null info cannot select. Looping over every enum value means any status other than
        // Licensed or TrialActive must give false.
        Assert.False(LicensingGateEvaluator.CanSelectAssay(null));
        foreach (var status in Enum.GetValues<LicenseStatus>())
            Assert.Equal(status is LicenseStatus.Licensed or LicenseStatus.TrialActive, LicensingGateEvaluator.CanSelectAssay(new LicenseInfo { Status = status }));
    }

    [Fact]
    public void IsLicenseEligible_NotForAStatusThatCannotSelect_EvenWhenUnlimited()
    {
        // Status is judged before the unlimited flag: Expired stays ineligible even with no limit.
        Assert.False(LicensingGateEvaluator.IsLicenseEligible(new LicenseInfo { Status = LicenseStatus.Expired, IsUnlimited = true }));
    }

    [Fact]
    public void IsLicenseEligible_UnlimitedNeedsNoUsageLeft()
    {
        // With 0 left on its only feature, a counted licence would be ineligible; the unlimited
        // flag overrides that.
        var info = Counted(LicenseStatus.Licensed, (AssayTypes.AngiogenesisTubeFormation, 0));
        info.IsUnlimited = true;

        Assert.True(LicensingGateEvaluator.IsLicenseEligible(info));
    }

    [Fact]
    public void IsLicenseEligible_ACountedLicenceWhileAnyFeatureHasUsageLeft()
    {
        // One feature with 3 left is enough; with every count at 0 the licence is not eligible.
        Assert.True(LicensingGateEvaluator.IsLicenseEligible(Counted(LicenseStatus.Licensed, (AssayTypes.WoundHealing, 0), (AssayTypes.CellMigration, 3))));
        Assert.False(LicensingGateEvaluator.IsLicenseEligible(Counted(LicenseStatus.Licensed, (AssayTypes.WoundHealing, 0), (AssayTypes.CellMigration, 0))));
    }

    [Fact]
    public void IsLicenseEligible_AMissingUsageMapCountsAsUsageLeft()
    {
        // No usage map at all is read as usage left, not as zero remaining.
        Assert.True(LicensingGateEvaluator.IsLicenseEligible(new LicenseInfo { Status = LicenseStatus.TrialActive }));
    }

    [Fact]
    public void GetRemainingUsage_TakesTheFirstPriorityKeyTheLicenceHas()
    {
        var info = Counted(LicenseStatus.Licensed, (AssayTypes.AngiogenesisTubeFormation, 7), (AssayTypes.WoundHealing, 4));

        // WoundHealing comes first in Priority, so its 4 wins over Angiogenesis's 7, even though
        // that entry was added first.
        Assert.Equal(4, LicensingGateEvaluator.GetRemainingUsage(info, Priority));
    }

    [Fact]
    public void GetRemainingUsage_FallsBackToTheFirstValueWhenNoPriorityKeyMatches()
    {
        // CellMigration is not in Priority, so the map's first value, 9, is used.
        Assert.Equal(9, LicensingGateEvaluator.GetRemainingUsage(Counted(LicenseStatus.Licensed, (AssayTypes.CellMigration, 9)), Priority));
    }

    [Fact]
    public void GetRemainingUsage_HasNoCountForAnUnlimitedLicence()
    {
        // An unlimited licence gives null rather than a number.
        Assert.Null(LicensingGateEvaluator.GetRemainingUsage(new LicenseInfo { Status = LicenseStatus.Licensed, IsUnlimited = true }, Priority));
    }

    [Fact]
    public void EvaluateUsageRequest_RefusesWithoutLicenceInformation()
    {
        // Null info is refused with 0 remaining and a message.
        Assert.Equal(new LicenseUsageDecision(false, 0, "No license information available."), LicensingGateEvaluator.EvaluateUsageRequest(null, Priority, 1));
    }

    [Fact]
    public void EvaluateUsageRequest_ATrialStatusAllowsTheRunWithoutACount()
    {
        // Trial status allows 50 images though only 1 is counted, and the decision carries no
        // count.
        var decision = LicensingGateEvaluator.EvaluateUsageRequest(Counted(LicenseStatus.TrialActive, (AssayTypes.WoundHealing, 1)), Priority, 50);

        Assert.Equal(new LicenseUsageDecision(true, null, null), decision);
    }

    [Fact]
    public void EvaluateUsageRequest_ATrueTrialFlagAllowsTheRunWithoutACount()
    {
        var info = Counted(LicenseStatus.Licensed, (AssayTypes.WoundHealing, 1));
        // A true trial flag in Features allows the run even under Licensed status.
        info.Features = new() { ["trial"] = true };

        Assert.Equal(new LicenseUsageDecision(true, null, null), LicensingGateEvaluator.EvaluateUsageRequest(info, Priority, 50));
    }

    [Fact]
    public void EvaluateUsageRequest_ATrialFlagThatIsNotABoolIsNotATrial()
    {
        var info = Counted(LicenseStatus.Licensed, (AssayTypes.WoundHealing, 1));
        // The string "true" is not taken as the flag, so the count of 1 applies and 50 images are
        // refused.
        info.Features = new() { ["trial"] = "true" };

        Assert.False(LicensingGateEvaluator.EvaluateUsageRequest(info, Priority, 50).HasEnough);
    }

    [Fact]
    public void EvaluateUsageRequest_UnlimitedAllowsTheRunWithoutACount()
    {
        var info = Counted(LicenseStatus.Licensed, (AssayTypes.WoundHealing, 1));
        info.IsUnlimited = true;

        // Unlimited skips the count of 1 and allows 50 images.
        Assert.Equal(new LicenseUsageDecision(true, null, null), LicensingGateEvaluator.EvaluateUsageRequest(info, Priority, 50));
    }

    [Fact]
    public void EvaluateUsageRequest_AllowsTheRunWhenNoCountIsKnown()
    {
        // An empty usage map gives no known count, and the run is allowed.
        Assert.Equal(new LicenseUsageDecision(true, null, null), LicensingGateEvaluator.EvaluateUsageRequest(Counted(LicenseStatus.Licensed), Priority, 50));
    }

    [Fact]
    public void EvaluateUsageRequest_AnEmptyRequestPassesAndReportsTheCount()
    {
        var decision = LicensingGateEvaluator.EvaluateUsageRequest(Counted(LicenseStatus.Licensed, (AssayTypes.WoundHealing, 0)), Priority, 0);

        // A request for 0 images passes even with 0 left, and the decision still carries the count
        // 0.
        Assert.Equal(new LicenseUsageDecision(true, 0, null), decision);
    }

    [Fact]
    public void EvaluateUsageRequest_MayUseEveryRemainingImage()
    {
        var decision = LicensingGateEvaluator.EvaluateUsageRequest(Counted(LicenseStatus.Licensed, (AssayTypes.WoundHealing, 3)), Priority, 3);

        // Asking for exactly the remaining count is enough: 3 of 3 passes.
        Assert.Equal(new LicenseUsageDecision(true, 3, null), decision);
    }

    [Fact]
    public void EvaluateUsageRequest_RefusesMoreImagesThanRemain()
    {
        var decision = LicensingGateEvaluator.EvaluateUsageRequest(Counted(LicenseStatus.Licensed, (AssayTypes.WoundHealing, 3)), Priority, 5);

        // 5 requested with 3 left is refused, and the reason states both numbers.
        Assert.Equal(new LicenseUsageDecision(false, 3, "Need 5 images but only 3 remaining."), decision);
    }
}

public class LicenseShortageTrackerTests
{
    /// <summary>
    /// File names use the id here; only the number of files matters to the messages.
    /// </summary>
    private static AnalyzerInputManifest Well(int id, string name, int images) =>
        new(id, name, Enumerable.Range(0, images).Select(i => $"{id}_t{i}.png").ToList());

    /// <summary>
    /// xUnit makes a new class instance for each test, so every test starts with an empty tracker.
    /// </summary>
    private readonly LicenseShortageTracker _tracker = new();

    [Fact]
    public void BuildWarningMessage_IsNullWithoutShortages()
    {
        // With no shortages registered, there is no warning at all.
        Assert.Null(_tracker.BuildWarningMessage());
    }

    [Fact]
    public void BuildWarningMessage_OneWellWithAKnownAllowance()
    {
        _tracker.RegisterShortage(Well(1, "A1", 4), "short", 2);

        // One well with a known allowance gets the single-well message, naming the well, its 4
        // images and the 2 left.
        Assert.Equal("A1 requires 4 images but only 2 remain on this license.", _tracker.BuildWarningMessage());
    }

    [Fact]
    public void BuildWarningMessage_OneWellWithAnUnknownAllowance()
    {
        _tracker.RegisterShortage(Well(1, "A1", 4), "short");

        // Without an allowance, the message says it could not be determined and asks the user to
        // check the licence.
        Assert.Equal("A1 requires 4 images, but the remaining licensed allowance for this device could not be determined. Please check your license status.", _tracker.BuildWarningMessage());
    }

    [Fact]
    public void BuildWarningMessage_SeveralWellsWithAnUnknownAllowance_SortedAndBlankNamesAsWellIds()
    {
        // Names sort without regard to case, since ordinal order would put Well 7 before b2. The
        // blank name shows as Well 7, taken from its id; the total is 3 + 1 + 2 = 6 images.
        _tracker.RegisterShortage(Well(2, "b2", 3), "short");
        _tracker.RegisterShortage(Well(7, " ", 1), "short");
        _tracker.RegisterShortage(Well(1, "A1", 2), "short");

        Assert.Equal("Blocked 3 wells (A1, b2, Well 7) requiring 6 images, but the remaining licensed allowance for this device could not be determined.", _tracker.BuildWarningMessage());
    }

    [Fact]
    public void RegisterShortage_AWellRegisteredAgainCountsOnceWithItsLatestImages()
    {
        // The same well id is registered twice; the second replaces the first, so the message
        // shows one well with 5 images, not 7 images.
        _tracker.RegisterShortage(Well(1, "A1", 2), "short", 1);
        _tracker.RegisterShortage(Well(1, "A1", 5), "short", 1);

        Assert.Equal("A1 requires 5 images but only 1 remain on this license.", _tracker.BuildWarningMessage());
    }

    [Fact]
    public void RegisterShortage_KeepsTheFirstMessageAndTheFirstKnownAllowance()
    {
        // A blank reason is not kept as the abort message, so the next reason becomes it; B2's
        // allowance of 4 is kept over C3's 9, and three wells use the plural message ending with
        // that 4.
        _tracker.RegisterShortage(Well(1, "A1", 2), " ");
        _tracker.RegisterShortage(Well(2, "B2", 2), "first reason", 4);
        _tracker.RegisterShortage(Well(3, "C3", 2), "second reason", 9);

        Assert.Equal("first reason", _tracker.AbortMessage);
        Assert.EndsWith("but only 4 remain.", _tracker.BuildWarningMessage());
    }
}
