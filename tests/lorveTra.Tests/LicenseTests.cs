using System.Reflection;
using System.Text;
using lorveTra;

namespace lorveTra.Tests;

// Every test that sets the licence state belongs to this one collection, so none runs beside another.
[Collection("Licence")]
public class LicenseTests
{
    /// The state a true first run leaves (LicenseManager.Initialize cannot run here), then moved by the test.
    static void Start(double trialAgeDays, double lastSeenDaysAhead = 0)
    {
        var now = DateTime.UtcNow;
        typeof(LicenseManager).GetField("_state", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null,
            new LicenseState { TrialStartUtc = now.AddDays(-trialAgeDays), LastSeenUtc = now.AddDays(lastSeenDaysAhead) });
    }

    [Fact]
    public void AFreshTrialCanSave()
    {
        Start(0);
        Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
        Assert.Equal(LicenseManager.TrialDays, LicenseManager.TrialDaysLeft);
        LicenseManager.EnsureCanSave();
    }

    [Fact]
    public void ATrialOverSevenDaysOldIsDemoModeAndRefusesToSave()
    {
        Start(7.01);
        Assert.Equal(LicenseStatus.Demo, LicenseManager.Status);
        Assert.Equal(0, LicenseManager.TrialDaysLeft);
        Assert.Throws<LicenseRequiredException>(LicenseManager.EnsureCanSave);
    }

    [Fact]
    public void TurningTheClockBackDoesNotRegrowTheTrial()
    {
        // Started three days ago by the clock as it now reads, but a time five days later was
        // seen before the clock was turned back: eight days have passed.
        Start(3, 5);
        Assert.Equal(LicenseStatus.Demo, LicenseManager.Status);
        Assert.Throws<LicenseRequiredException>(LicenseManager.EnsureCanSave);
    }

    [Fact]
    public void AStoredCopyWhoseJsonWasChangedIsDropped()
    {
        var store = typeof(LicenseStore);
        var encode = store.GetMethod("Encode", BindingFlags.NonPublic | BindingFlags.Static)!;
        var decode = store.GetMethod("Decode", BindingFlags.NonPublic | BindingFlags.Static)!;
        var now = DateTime.UtcNow;
        var raw = (string)encode.Invoke(null, [new LicenseState { TrialStartUtc = now, LastSeenUtc = now }])!;
        Assert.Equal(now, ((LicenseState)decode.Invoke(null, [raw])!).TrialStartUtc);

        var parts = raw.Split('.');
        var json = Convert.FromBase64String(parts[0]);
        json[Encoding.UTF8.GetString(json).IndexOf("TrialStartUtc") + 16]--;   // a digit of the trial start's year
        Assert.Null(decode.Invoke(null, [Convert.ToBase64String(json) + "." + parts[1]]));
    }
}
