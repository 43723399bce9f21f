/*
 * Tests setup's download path against a LoopbackServer that can cut a body short or send chosen
 * headers. The tests cover finding a signed feed beside setup, resuming a cut download with a
 * Range request, and refusing wrong sizes and ranges. They also cover reporting every failed
 * address, ordering the download sources, and refusing unsafe zip entries. Each test works in its
 * own fresh temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class DownloadTests
{
    /// <summary>
    /// Each call gives a new handler with redirects and cookies off, so every request reaches the
    /// server's answer function as sent.
    /// </summary>
    static readonly Func<HttpMessageHandler> Handlers = () => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
    /// <summary>
    /// A Progress with no handler attached, so reports go nowhere.
    /// </summary>
    static readonly Progress<Tuple<int, string>> Quiet = new Progress<Tuple<int, string>>();

    [Fact]
    public async Task InstallFindsTheFeedBesideSetupThenResumesTheDownloadAndExtracts()
    {
        string folder = Fixtures.Folder();
        byte[] zip = Fixtures.Zip("PlatinumTogether.exe", "data/readme.txt");
        File.WriteAllText(Path.Combine(folder, "launcher-update.json"), Fixtures.Envelope(Fixtures.Manifest(zip)));
        Tuple<LauncherPackage, byte[]> found = await Setup.FindPackageAsync(Path.Combine(folder, "launcher-update.json"), Path.Combine(folder, "saved.json"), Handlers, Fixtures.PublicKey, Fixtures.Now, CancellationToken.None);
        Assert.Equal("feed-beside-setup", Setup.CurrentSource);
        LauncherPackage package = found.Item1;
        // Neither local zip exists in the fresh folder, so no local archive is chosen and the
        // download has to run.
        Assert.Null(Setup.ChooseLocalArchive(package, Path.Combine(folder, "PlatinumTogether-launcher.zip"), Path.Combine(folder, "cached.zip")));
        int half = zip.Length / 2;
        // A request without "Range: bytes=half-" gets a 200 that declares the full length but
        // sends only the first half before closing. The resumed request gets a 206 with the rest.
        // For a 5000-byte zip, half is 2500 and the second answer covers bytes 2500-4999/5000.
        using (LoopbackServer server = new LoopbackServer(request => request.Contains("Range: bytes=" + half + "-")
            ? LoopbackServer.Response("206 Partial Content", "Content-Length: " + (zip.Length - half) + "\r\nContent-Range: bytes " + half + "-" + (zip.Length - 1) + "/" + zip.Length + "\r\n", Tail(zip, half), zip.Length - half)
            : LoopbackServer.Response("200 OK", "Content-Length: " + zip.Length + "\r\n", zip, half)))
        {
            string archive = Path.Combine(folder, "package.download");
            await Setup.DownloadArchiveAsync(new List<Uri> { server.Address("launcher.zip") }, package, archive, Handlers, Quiet, CancellationToken.None);
            // One cut request plus one resumed request.
            Assert.Equal(2, server.Requests.Count);
            // Verify reads from the stream first, so the stream is rewound before Extract reads
            // it.
            using (FileStream input = File.OpenRead(archive)) { Setup.Verify(input, package); input.Position = 0; Setup.Extract(input, Path.Combine(folder, "out")); }
        }
        Assert.True(File.Exists(Path.Combine(folder, "out", "data", "readme.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "out", "PlatinumTogether.exe")));
    }

    static byte[] Tail(byte[] data, int from)
    {
        byte[] tail = new byte[data.Length - from];
        Buffer.BlockCopy(data, from, tail, 0, tail.Length);
        return tail;
    }

    [Fact]
    public async Task DownloadRefusesAWrongSizeOrRangeAndRethrowsTheFirstErrorWithEveryAttempt()
    {
        string folder = Fixtures.Folder(), archive = Path.Combine(folder, "package.download");
        byte[] zip = Fixtures.Zip("PlatinumTogether.exe");
        LauncherPackage package = new LauncherPackage("1.2.3", null, Fixtures.Sha256(zip), zip.Length);
        int half = zip.Length / 2;
        // wrong-size declares one byte more than the package holds. wrong-range cuts its first
        // answer at half, then answers the Range request with a Content-Range that starts one byte
        // late.
        using (LoopbackServer server = new LoopbackServer(request =>
            request.StartsWith("GET /wrong-size") ? LoopbackServer.Response("200 OK", "Content-Length: " + (zip.Length + 1) + "\r\n", zip, zip.Length)
            : request.StartsWith("GET /wrong-range") && request.Contains("Range:") ? LoopbackServer.Response("206 Partial Content", "Content-Range: bytes " + (half + 1) + "-" + (zip.Length - 1) + "/" + zip.Length + "\r\n", Tail(zip, half + 1), zip.Length - half - 1)
            : request.StartsWith("GET /wrong-range") ? LoopbackServer.Response("200 OK", "Content-Length: " + zip.Length + "\r\n", zip, half)
            : LoopbackServer.Response(request.StartsWith("GET /gone") ? "404 Not Found" : "503 Service Unavailable", "Content-Length: 0\r\n", zip, 0)))
        {
            foreach (string name in new[] { "wrong-size", "wrong-range" })
                await Assert.ThrowsAsync<InvalidDataException>(() => Setup.DownloadArchiveAsync(new List<Uri> { server.Address(name) }, package, archive, Handlers, Quiet, CancellationToken.None));
            // Neither refused download leaves the partial file behind.
            Assert.False(File.Exists(archive));
            // Both addresses fail. The error carries the first status and lists each attempt in
            // order.
            SetupHttpException error = await Assert.ThrowsAsync<SetupHttpException>(() => Setup.DownloadArchiveAsync(new List<Uri> { server.Address("gone"), server.Address("busy") }, package, archive, Handlers, Quiet, CancellationToken.None));
            Assert.Equal(404, error.Status);
            Assert.Equal(new[] { "website HTTP=404", "relay HTTP=503" }, (string[])error.Data[SetupFailure.AttemptsKey]);
            Assert.Equal(false, error.Data[SetupFailure.EveryAddressBlockedKey]);
        }
    }

    [Fact]
    public void DownloadSourcesPutTheWebsiteLauncherFolderFirst()
    {
        LauncherPackage package = new LauncherPackage("1.2.3", new Uri("https://relay.example/launcher.zip"), new string('A', 64), 10);
        // The upper-case digest is lowered for the website file name, and the feed's own URL comes
        // second.
        Assert.Equal(new[] { new Uri(LauncherFeed.WebsitePackages + new string('a', 64) + ".zip"), package.Url }, Setup.DownloadSources(package));
    }

    [Theory]
    [InlineData("../escape.txt")]
    [InlineData("data/CON.txt")]
    [InlineData("data/trailing.")]
    [InlineData("data\\back.txt")]
    [InlineData(null)]
    public void ExtractRefusesAnUnsafeEntryOrAZipWithoutTheLauncher(string name)
    {
        string target = Path.Combine(Fixtures.Folder(), "out");
        // With null, the zip holds only Launcher.exe and lacks the exe that the other cases
        // include.
        byte[] zip = name == null ? Fixtures.Zip("Launcher.exe") : Fixtures.Zip("PlatinumTogether.exe", name);
        using (MemoryStream input = new MemoryStream(zip)) Assert.Throws<InvalidDataException>(() => Setup.Extract(input, target));
        // A refused zip leaves no output folder at all.
        Assert.False(Directory.Exists(target));
    }
}
