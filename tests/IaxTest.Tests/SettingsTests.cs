/*
 * Settings tests: settings.json written and read back under the test home, a broken file, the
 * upgrade of files from before MicTestDone, the masked export and the secret storage off Windows.
 */
namespace IaxTest.Tests;

/// <summary>
/// These tests all read and write the one settings.json at AppSettings.FilePath, so they join the
/// collection that runs alone.
/// </summary>
[Collection("Shared state")]
public class SettingsTests
{
    [Fact]
    public void SaveThenLoadKeepsNaNPositionMutedVolumeAndSecrets()
    {
        // This guard keeps Save from touching the real home: the path must lie under the temporary
        // root that TestHome set up before any test ran.
        Assert.StartsWith(TestHome.Root, AppSettings.FilePath);
        // WindowLeft keeps its default, which reads back as NaN. Negative infinity stands for a
        // muted volume. Plain JSON numbers can hold neither, so both values test the round trip.
        var s = new AppSettings { WindowTop = 12.5, VolumeDb = double.NegativeInfinity };
        var p = new NodeProfile { Name = "Home", Secret = "pw" };
        s.Profiles.Add(p);
        s.Save();

        // Load goes to the same FilePath that Save wrote, so it reads back this test's file and
        // not a copy.
        var back = AppSettings.Load();
        Assert.True(double.IsNaN(back.WindowLeft));
        Assert.Equal(12.5, back.WindowTop);
        Assert.Equal(double.NegativeInfinity, back.VolumeDb);
        Assert.Equal("pw", Assert.Single(back.Profiles).Secret);
        Assert.False(back.MicTestDone);          // the file has the key: no upgrade
        Assert.False(File.Exists(AppSettings.FilePath + ".tmp"));
    }

    [Fact]
    public void MissingFileGivesDefaultsAndBrokenFileGivesDefaultsWithABadCopy()
    {
        File.Delete(AppSettings.FilePath);
        // The old .bad copy is removed first, so the assertion at the end sees only the copy made
        // by this test.
        File.Delete(AppSettings.FilePath + ".bad");
        Assert.Empty(AppSettings.Load().Profiles);
        Assert.False(File.Exists(AppSettings.FilePath));

        Directory.CreateDirectory(AppSettings.Dir);
        // The file stops after the first member. Load falls back to defaults, so Volume is 1.0 and
        // not 0.5, and it keeps the broken text unchanged beside the file.
        File.WriteAllText(AppSettings.FilePath, "{ \"Volume\": 0.5, ");
        var s = AppSettings.Load();
        Assert.Equal(1.0, s.Volume);
        Assert.Equal("{ \"Volume\": 0.5, ", File.ReadAllText(AppSettings.FilePath + ".bad"));
    }

    [Fact]
    public void FileFromBeforeTheMicTestCountsItAsDone()
    {
        // Each file sits in its own folder from NewDir, so LoadFrom never touches the shared
        // settings.json.
        string dir = TestHome.NewDir(), old = Path.Combine(dir, "old.json"), now = Path.Combine(dir, "now.json");
        File.WriteAllText(old, "{ \"Volume\": 0.5 }");
        File.WriteAllText(now, "{ \"Volume\": 0.5, \"MicTestDone\": false }");
        Assert.True(AppSettings.LoadFrom(old)!.MicTestDone);
        Assert.False(AppSettings.LoadFrom(now)!.MicTestDone);
        // Unlike Load, which gives defaults, LoadFrom gives null for a missing path.
        Assert.Null(AppSettings.LoadFrom(Path.Combine(dir, "missing.json")));
    }

    [Fact]
    public void SafeJsonMasksSecretsAndLeavesTheSettingsAlone()
    {
        var s = new AppSettings();
        s.Profiles.Add(new NodeProfile { Secret = "pw" });

        string json = s.ToSafeJson();

        // In the export each protected secret is replaced by a marker saying whether it is set.
        Assert.Contains("\"SecretProtected\": \"(set)\"", json);
        Assert.Contains("\"AmiSecretProtected\": \"(empty)\"", json);
        Assert.DoesNotContain(s.Profiles[0].SecretProtected, json);
        Assert.Equal("pw", s.Profiles[0].Secret);
        // The marker text does not decode back into a secret.
        Assert.Equal("", Dpapi.Unprotect("(set)"));
    }

    [Fact]
    public void OffWindowsSecretsAreBase64AndWindowsOnesReadAsEmpty()
    {
        // The test assumes it runs off Windows and fails at this line on Windows.
        Assert.False(OperatingSystem.IsWindows());
        string stored = Dpapi.Protect("pässword");
        Assert.StartsWith("b64:", stored);
        Assert.Equal("pässword", Dpapi.Unprotect(stored));
        Assert.Equal("", Dpapi.Protect(""));
        // A value with the dpapi: prefix, or b64: followed by text that isn't base64, reads as
        // empty instead of throwing.
        Assert.Equal("", Dpapi.Unprotect("dpapi:AQID"));
        Assert.Equal("", Dpapi.Unprotect("b64:not base64!"));
    }
}
