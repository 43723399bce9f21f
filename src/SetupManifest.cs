/*
 * Checks a downloaded or local launcher feed and extracts the package to install. Read bounds the
 * outer JSON envelope, decodes its base64 manifest and 64-byte signature, and verifies them with
 * Ed25519 against a 32-byte public key. Only then does it parse the manifest strictly: exact field
 * sets, schema 1, windows-x64, a bounded validity window, three-part versions and HTTPS assets.
 * Each refusal becomes a LauncherFeedException whose Problem selects the message in
 * SetupFailure.Message. FetchAsync and ReadFile supply envelope bytes under the same size cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Launcher package signed by the public feed.</summary>
internal sealed class LauncherPackage
{
    internal readonly string Version;
    internal readonly Uri Url;
    internal readonly string Sha256;
    internal readonly long Bytes;
    /// <summary>
    /// Sha256 is stored upper-cased, so a lower-case hash from the feed reads back as upper case.
    /// </summary>
    internal LauncherPackage(string version, Uri url, string sha256, long bytes) { Version = version; Url = url; Sha256 = sha256.ToUpperInvariant(); Bytes = bytes; }
}

/// <summary>The signed launcher description is absent, damaged or not genuine.</summary>
internal sealed class LauncherFeedException : Exception
{
    internal readonly FeedProblem Problem;
    internal LauncherFeedException(FeedProblem problem, string message) : base(message) { Problem = problem; }
}

/// <summary>No launcher description could be downloaded from any trusted address.</summary>
internal sealed class LauncherFeedUnavailableException : Exception
{
    internal LauncherFeedUnavailableException(Exception cause) : base("The launcher update information could not be downloaded.", cause) { }
}

/// <summary>Strict, signed version 1 launcher release description.</summary>
internal static class LauncherFeed
{
    internal const string RelayRoot = "https://downloads-relay.example/beta-downloads/v1/";
    internal const string WebsitePackages = "https://game-portal.example/beta/files/launchers/";
    /// <summary>
    /// Paired by index with AddressLabels. FileName is a const, so using it here before its
    /// declaration is fine.
    /// </summary>
    internal static readonly Uri[] Addresses = new[]
    {
        new Uri(RelayRoot + FileName),
        new Uri("https://game-portal.example/beta/files/launcher-update.json"),
    };
    internal static readonly string[] AddressLabels = new[] { "feed-relay", "feed-website" };
    internal const string FileName = "launcher-update.json";
    internal const string Key = "Fk2t6BAJwzedRGpGzvZ8b3qxOtSCpelixkvCwxUvRzQ=";
    /// <summary>
    /// The envelope limit bounds every source of feed bytes (Content-Length, the streamed body and
    /// local files); the manifest limit applies after base64 decoding.
    /// </summary>
    internal const int MaximumEnvelopeBytes = 1048576;
    private const int MaximumManifestBytes = 262144;
    private static readonly TimeSpan FutureClockTolerance = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaximumValidity = TimeSpan.FromDays(31);

    internal static LauncherPackage Read(byte[] envelope, string key, DateTimeOffset now)
    {
        try
        {
            if (envelope == null || envelope.Length == 0 || envelope.Length > MaximumEnvelopeBytes) throw Invalid("The launcher update information is too large.");
            Dictionary<string, object> signed = Fields(StrictJson.Parse(envelope), "bytes", "sig");
            // The 524288-character limit is looser than the manifest cap: 262144 bytes encode to
            // 349528 characters, so the byte check below is the binding limit.
            byte[] manifest = Convert.FromBase64String(Text(signed, "bytes", 524288));
            byte[] signature = Convert.FromBase64String(Text(signed, "sig", 128));
            if (manifest.Length == 0 || manifest.Length > MaximumManifestBytes || signature.Length != 64) throw new LauncherFeedException(FeedProblem.Signature, "The launcher update signature is invalid.");
            byte[] publicKey = Convert.FromBase64String(key);
            if (publicKey.Length != 32) throw Invalid("The launcher signing key is invalid.");
            // The signature is checked over the exact decoded bytes before any manifest field is
            // read.
            if (!Ed25519.Verify(publicKey, manifest, signature)) throw new LauncherFeedException(FeedProblem.Signature, "This launcher update could not be verified.");
            return ReadManifest(manifest, now);
        }
        catch (LauncherFeedException) { throw; }
        catch (Exception error)
        {
            // Format, argument, overflow and data errors from decoding or parsing become Invalid
            // feed errors. LauncherFeedExceptions pass through unchanged, and other exception
            // types propagate as they are.
            if (error is FormatException || error is ArgumentException || error is OverflowException || error is InvalidDataException || error is KeyNotFoundException) throw Invalid("The launcher update information is invalid.");
            throw;
        }
    }

    private static LauncherPackage ReadManifest(byte[] bytes, DateTimeOffset now)
    {
        Dictionary<string, object> root = Fields(StrictJson.Parse(bytes), "schema", "platform", "issuedAt", "expiresAt", "launcher");
        if (Integer(root, "schema") != 1 || Text(root, "platform", 32) != "windows-x64") throw Invalid("This launcher update is for a different system.");
        DateTimeOffset issued = Date(root, "issuedAt");
        DateTimeOffset expires = Date(root, "expiresAt");
        // An issue time up to five minutes ahead of now is tolerated, so now plus 4 minutes passes
        // while now plus 6 minutes fails as a Date problem, as does an expiry at or before now.
        if (issued > now + FutureClockTolerance) throw new LauncherFeedException(FeedProblem.Date, "The launcher update information is dated in the future.");
        if (expires <= now) throw new LauncherFeedException(FeedProblem.Date, "The launcher update information has expired.");
        // The window must be positive and at most 31 days; issued at day 0 with expiry at day 32
        // is refused as Invalid, not Date.
        if (expires <= issued || expires - issued > MaximumValidity) throw Invalid("The launcher update validity period is invalid.");
        Dictionary<string, object> launcher = Fields(root["launcher"], "version", "minimumCurrentVersion", "package", "setup");
        string version = VersionText(launcher, "version");
        // minimumCurrentVersion and the setup asset are validated, so a malformed value refuses
        // the whole feed, but only version and package go into the result.
        VersionText(launcher, "minimumCurrentVersion");
        Tuple<Uri, string, long> package = Asset(launcher, "package"); Asset(launcher, "setup");
        return new LauncherPackage(version, package.Item1, package.Item2, package.Item3);
    }

    private static Tuple<Uri, string, long> Asset(Dictionary<string, object> parent, string name)
    {
        Dictionary<string, object> value = Fields(parent[name], "url", "sha256", "bytes");
        Uri url;
        if (!Uri.TryCreate(Text(value, "url", 2048), UriKind.Absolute, out url) || !IsTrustedAddress(url)) throw Invalid("The launcher download address is not trusted.");
        string sha256 = Text(value, "sha256", 64);
        long bytes = Integer(value, "bytes");
        // The hash must be 64 hex digits of either case, and the size between 1 byte and 1 GiB
        // (1073741824).
        if (sha256.Length != 64 || !Regex.IsMatch(sha256, "^[0-9A-Fa-f]{64}$") || bytes < 1 || bytes > 1073741824) throw Invalid("The launcher asset description is invalid.");
        return Tuple.Create(url, sha256, bytes);
    }

    internal static bool IsTrustedAddress(Uri url)
    {
        return url.IsAbsoluteUri && url.Scheme == "https" && url.IsDefaultPort
            && url.UserInfo.Length == 0 && url.Fragment.Length == 0;
    }

    /// <summary>
    /// Downloads one address with a fresh handler from the factory, a 30-second timeout and a
    /// no-cache header. Any status but 200 throws SetupHttpException.
    /// </summary>
    internal static async Task<byte[]> FetchAsync(Func<HttpMessageHandler> handlers, Uri address, CancellationToken ct)
    {
        using (HttpMessageHandler handler = handlers())
        using (HttpClient client = new HttpClient(handler, false) { Timeout = TimeSpan.FromSeconds(30) })
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, address))
        {
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // ResponseHeadersRead returns once headers arrive, so the size and Location checks run
            // before the body is buffered.
            using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new SetupHttpException((int)response.StatusCode);
                long? length = response.Content.Headers.ContentLength;
                if (response.Headers.Location != null || (length.HasValue && length.Value > MaximumEnvelopeBytes)) throw Invalid("The launcher update information is invalid.");
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[16384];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        // Counts bytes as they stream, since Content-Length may be absent. With
                        // 16384-byte reads, 64 full reads reach exactly 1048576 bytes and are
                        // kept; any further byte throws.
                        if (output.Length + read > MaximumEnvelopeBytes) throw Invalid("The launcher update information is too large.");
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }
    }

    internal static byte[] ReadFile(string path)
    {
        FileInfo file = new FileInfo(path);
        // A missing, empty, oversized or reparse-point file returns null rather than throwing.
        if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length == 0 || file.Length > MaximumEnvelopeBytes) return null;
        return File.ReadAllBytes(path);
    }

    private static LauncherFeedException Invalid(string message) { return new LauncherFeedException(FeedProblem.Invalid, message); }
    private static Dictionary<string, object> Fields(object value, params string[] expected)
    {
        Dictionary<string, object> result = value as Dictionary<string, object>;
        // The key count must equal the expected count and each name must be present, so the object
        // holds exactly that set; one extra or missing key fails.
        if (result == null || result.Count != expected.Length) throw Invalid("The launcher update contains unexpected or missing fields.");
        foreach (string name in expected) if (!result.ContainsKey(name)) throw Invalid("The launcher update contains unexpected or missing fields.");
        return result;
    }
    private static string Text(Dictionary<string, object> parent, string name, int maximumLength)
    {
        string value = parent[name] as string;
        if (value == null || value.Length == 0 || value.Length > maximumLength) throw Invalid("The launcher update information is invalid.");
        return value;
    }
    private static long Integer(Dictionary<string, object> parent, string name)
    {
        StrictJson.Number value = parent[name] as StrictJson.Number;
        long result;
        // Only plain JSON integers pass, so "01", "+1", "1.0" and "1e3" are refused; TryParse then
        // refuses values beyond long, such as 9223372036854775808.
        if (value == null || !Regex.IsMatch(value.Text, "^-?(0|[1-9][0-9]*)$") || !long.TryParse(value.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result)) throw Invalid("The launcher update information is invalid.");
        return result;
    }
    private static DateTimeOffset Date(Dictionary<string, object> parent, string name)
    {
        string value = parent[name] as string; DateTimeOffset result;
        // Requires whole seconds and an explicit Z or ±hh:mm offset, with at most seven fraction
        // digits; a time lacking seconds or an offset is refused.
        if (value == null || !Regex.IsMatch(value, "^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\\.[0-9]{1,7})?(Z|[+-][0-9]{2}:[0-9]{2})$") || !DateTimeOffset.TryParseExact(value, new[] { "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) throw Invalid("The launcher update date is invalid.");
        return result;
    }
    private static string VersionText(Dictionary<string, object> parent, string name)
    {
        string value = Text(parent, name, 32); Version version;
        if (value.Trim() != value || !Version.TryParse(value, out version) || version.Build < 0 || version.Revision != -1 || version.ToString(3) != value) throw Invalid("The launcher update version is invalid.");
        return value;
    }
}
