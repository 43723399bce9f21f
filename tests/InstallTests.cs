/*
 * Tests for the setup side of the launcher install. They cover hash-checked extraction, failure
 * advice and saved reports, the choice of a local archive, the version-folder swap, and clearing
 * old leftovers. Each test works in its own folder from Fixtures. Each test asserts only on
 * results it can see: exit codes, returned paths, and files or folders that exist afterwards.
 */
using System;
using System.IO;
using System.Net.Http;
using Xunit;

public class InstallTests
{
    [Fact]
    public void VerifyHashCommandExtractsAMatchingZipAndRefusesOtherBytes()
    {
        string folder = Fixtures.Folder(), zip = Path.Combine(folder, "launcher.zip");
        byte[] bytes = Fixtures.Zip("PlatinumTogether.exe");
        File.WriteAllBytes(zip, bytes);
        // The arguments go in this order: expected SHA-256, expected byte length, archive path,
        // destination folder. An exit code of 0 means the archive matched and was extracted.
        Assert.Equal(0, Fixtures.Run("--verify-hash", Fixtures.Sha256(bytes), bytes.Length.ToString(), zip, Path.Combine(folder, "good")));
        Assert.True(File.Exists(Path.Combine(folder, "good", "PlatinumTogether.exe")));
        // The length still matches, but the hash belongs to a different archive. Setup must exit
        // with 2 and must not create the destination folder.
        Assert.Equal(2, Fixtures.Run("--verify-hash", Fixtures.Sha256(Fixtures.Zip("Other.exe")), bytes.Length.ToString(), zip, Path.Combine(folder, "bad")));
        Assert.False(Directory.Exists(Path.Combine(folder, "bad")));
    }

    [Theory]
    [InlineData(0, "Setup couldn't confirm the launcher information is genuine")]
    [InlineData(1, "Setup couldn't reach the Platinum Together download server")]
    [InlineData(2, "Your network blocked both Platinum Together download servers")]
    [InlineData(3, "This setup's download is no longer available")]
    [InlineData(4, "The download service is temporarily unavailable (HTTP 503)")]
    [InlineData(5, "The install drive ran out of space")]
    public void FailureMessageFollowsTheOrderOfItsChecks(int which, string advice)
    {
        // Only the data key marks this plain HttpRequestException as the every-address-blocked
        // case.
        Exception blocked = new HttpRequestException("blocked");
        blocked.Data[SetupFailure.EveryAddressBlockedKey] = true;
        // Each entry triggers exactly one kind of failure. The list runs feed signature,
        // unreachable feed, blocked addresses, HTTP 404, HTTP 503, and an IOException whose
        // HResult the test expects to map to the out-of-space advice.
        Exception[] errors = {
            new LauncherFeedException(FeedProblem.Signature, "forged"),
            new LauncherFeedUnavailableException(new HttpRequestException("no route")),
            blocked,
            new SetupHttpException(404),
            new SetupHttpException(503),
            new IOException("full", unchecked((int)0x80070070)),
        };
        // Only the start of the message is checked, so the text after the advice can change
        // freely.
        Assert.StartsWith(advice, SetupFailure.Message(errors[which]));
    }

    [Fact]
    public void FailureReportIsSavedWithTheAttemptsAndNoMessagesButNotUnderALink()
    {
        // The outer message holds a user path, and the report must leave it out. The inner 503 is
        // a status code the report may keep.
        Exception error = new InvalidOperationException("C:\\Users\\secret\\path", new SetupHttpException(503));
        error.Data[SetupFailure.AttemptsKey] = new[] { "website HTTP=503", "relay SocketError=HostNotFound" };
        string folder = Fixtures.Folder();
        string path = SetupFailure.Save(error, 80, Path.Combine(folder, "setup-reports"));
        // The report always goes to setup-report.txt in the folder that is passed in.
        Assert.Equal(Path.Combine(folder, "setup-reports", "setup-report.txt"), path);
        string report = File.ReadAllText(path);
        Assert.Contains("Progress=80", report);
        Assert.Contains("HTTP=503", report);
        // Attempts are numbered from one, so the second list entry is written as Attempt2.
        Assert.Contains("Attempt2=relay SocketError=HostNotFound", report);
        Assert.DoesNotContain("secret", report);
        Directory.CreateDirectory(Path.Combine(folder, "real"));
        Assert.True(Link(Path.Combine(folder, "real"), Path.Combine(folder, "link")));
        // Save returns null when the report folder would sit under a symbolic link. The next
        // assert checks that nothing was created in the link's target.
        Assert.Null(SetupFailure.Save(error, 80, Path.Combine(folder, "link", "setup-reports")));
        Assert.False(Directory.Exists(Path.Combine(folder, "real", "setup-reports")));
    }

    static bool Link(string target, string link)
    {
        // The link is made by running ln -s directly, without a shell. The test needs ln on the
        // PATH.
        using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode == 0;
        }
    }

    [Fact]
    public void ChooseLocalArchiveTakesAnUndamagedZipBesideSetupThenTheCache()
    {
        string folder = Fixtures.Folder(), beside = Path.Combine(folder, "PlatinumTogether-launcher.zip"), cached = Path.Combine(folder, "package.zip");
        byte[] zip = Fixtures.Zip("PlatinumTogether.exe");
        // The package states the hash and length that a local archive must match.
        LauncherPackage package = new LauncherPackage("1.2.3", null, Fixtures.Sha256(zip), zip.Length);
        File.WriteAllBytes(cached, zip);
        File.WriteAllBytes(beside, zip);
        // When both copies are intact, the archive beside setup wins.
        Assert.Equal(beside, Setup.ChooseLocalArchive(package, beside, cached));
        // Flipping one bit keeps the length the same, so only the hash check can reject this copy.
        zip[100] ^= 1;
        File.WriteAllBytes(beside, zip);
        Assert.Equal(cached, Setup.ChooseLocalArchive(package, beside, cached));
        File.WriteAllBytes(cached, zip);
        // With both copies damaged, there is no local archive to use.
        Assert.Null(Setup.ChooseLocalArchive(package, beside, cached));
    }

    [Fact]
    public void SwapInReplacesAVersionFolderAndKeepsTheOldOneWhenTheMoveFails()
    {
        string folder = Fixtures.Folder(), target = Path.Combine(folder, "launcher-1.2.3"), partial = target + ".partial";
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "version.txt"), "old");
        Directory.CreateDirectory(partial);
        File.WriteAllText(Path.Combine(partial, "version.txt"), "new");
        Setup.SwapIn(partial, target);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "version.txt")));
        Assert.False(Directory.Exists(partial));
        // After a successful swap, neither the partial folder nor a .replaced folder remains.
        Assert.False(Directory.Exists(target + ".replaced"));
        // With the new folder gone, moving it in fails and the old folder is moved back.
        Assert.ThrowsAny<IOException>(() => Setup.SwapIn(partial, target));
        // The folder already in place keeps its contents after the failed swap.
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "version.txt")));
    }

    [Fact]
    public void ClearOldLeftoversDeletesOnlyNamesThatMatchItsPatterns()
    {
        // The Guid in N format gives 32 lowercase hex digits, which the leftover patterns expect.
        string data = Fixtures.Folder(), home = Path.Combine(data, "Launcher"), hex = Guid.NewGuid().ToString("N");
        string[] leftovers = {
            Path.Combine(home, hex + ".download"),
            Path.Combine(home, "setup-launcher-update.json." + hex + ".tmp"),
            Path.Combine(home, "shortcut-backups", "desktop-" + hex + ".lnk"),
            Path.Combine(data, "setup-reports", "setup-" + hex + ".txt"),
        };
        string[] kept = {
            Path.Combine(home, "setup-launcher-update.json"),
            Path.Combine(home, hex.ToUpperInvariant() + ".download"),
            Path.Combine(home, "shortcut-backups", "desktop.lnk"),
            Path.Combine(data, "setup-reports", "setup-report.txt"),
        };
        foreach (string file in leftovers) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, ""); }
        // Each kept file's folder was already created by the loop above, which is why this loop
        // creates no folders.
        foreach (string file in kept) File.WriteAllText(file, "");
        // Only the launcher folder is passed in, yet the setup-reports folder beside it is cleaned
        // too.
        Setup.ClearOldLeftovers(home);
        foreach (string file in leftovers) Assert.False(File.Exists(file), file);
        foreach (string file in kept) Assert.True(File.Exists(file), file);
    }
}
