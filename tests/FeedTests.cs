/*
 * Tests that LauncherFeed.Read and the built setup's --verify command accept only a strictly
 * formed, correctly signed manifest that is within its dates and rules. Each refusal names the
 * problem found: Signature, Date or Invalid.
 */
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

public class FeedTests
{
    [Fact]
    public void VerifyCommandRefusesAFeedSignedByAnotherKey()
    {
        string folder = Fixtures.Folder();
        byte[] zip = Fixtures.Zip("PlatinumTogether.exe");
        File.WriteAllBytes(Path.Combine(folder, "launcher.zip"), zip);
        // The feed is issued a day before the real clock, so its dates pass and only the key is
        // wrong. Fixtures.Key is made fresh on each run.
        File.WriteAllText(Path.Combine(folder, "feed.json"), Fixtures.Envelope(Fixtures.Manifest(zip, DateTimeOffset.UtcNow.AddDays(-1))));
        // Exit code 2 and no output folder: the refused feed stops setup before anything is
        // extracted.
        Assert.Equal(2, Fixtures.Run("--verify", Path.Combine(folder, "feed.json"), Path.Combine(folder, "launcher.zip"), Path.Combine(folder, "out")));
        Assert.False(Directory.Exists(Path.Combine(folder, "out")));
    }

    [Fact]
    public void ReadAcceptsAFeedSignedByTheGivenKey()
    {
        byte[] zip = Fixtures.Zip("PlatinumTogether.exe");
        LauncherPackage package = LauncherFeed.Read(Encoding.UTF8.GetBytes(Fixtures.Envelope(Fixtures.Manifest(zip))), Fixtures.PublicKey, Fixtures.Now);
        Assert.Equal("1.2.3", package.Version);
        // The manifest holds lower-case hex, and Read gives the upper-case form.
        Assert.Equal(Fixtures.Sha256(zip), package.Sha256);
        Assert.Equal(zip.Length, package.Bytes);
        Assert.Equal(new Uri("https://relay.example/launcher.zip"), package.Url);
    }

    [Theory]
    [InlineData("\"schema\":1", "\"schema\":1", true, "Signature")]
    [InlineData("\"expiresAt\":\"2026-06-05T00:00:00Z\"", "\"expiresAt\":\"2026-05-31T12:00:00Z\"", false, "Date")]
    [InlineData("\"issuedAt\":\"2026-05-31T00:00:00Z\"", "\"issuedAt\":\"2026-06-01T00:06:00Z\"", false, "Date")]
    [InlineData("\"schema\":1", "\"schema\":1,\"channel\":\"beta\"", false, "Invalid")]
    [InlineData("\"platform\":\"windows-x64\",", "", false, "Invalid")]
    [InlineData("\"schema\":1", "\"schema\":1,\"schema\":1", false, "Invalid")]
    [InlineData("\"schema\":1", "\"schema\":1.0", false, "Invalid")]
    [InlineData("\"schema\":1", "\"schema\":01", false, "Invalid")]
    [InlineData("\"expiresAt\":\"2026-06-05T00:00:00Z\"", "\"expiresAt\":\"2026-07-05T00:00:00Z\"", false, "Invalid")]
    public void ReadRefusesAManifestThatBreaksItsRules(string find, string replace, bool otherKey, string problem)
    {
        // Each case edits the fixture manifest, whose expiry is five days after an issue a day
        // before Now. An expiry moved before Now, or an issue moved after Now, gives Date. An
        // extra or missing property, a repeated name, 1.0 or 01 for schema, or an expiry a month
        // out gives Invalid.
        string manifest = Fixtures.Manifest(Fixtures.Zip("PlatinumTogether.exe")).Replace(find, replace);
        // A fresh key gives an otherwise valid manifest a signature that the given public key
        // refuses.
        string envelope = Fixtures.Envelope(manifest, otherKey ? new Ed25519PrivateKeyParameters(new SecureRandom()) : null);
        Assert.Equal(problem, Assert.Throws<LauncherFeedException>(() => LauncherFeed.Read(Encoding.UTF8.GetBytes(envelope), Fixtures.PublicKey, Fixtures.Now)).Problem.ToString());
    }

    // The envelope is parsed before its signature is checked, so its grammar is the first line.
    [Theory]
    [InlineData("}", ",}")]
    [InlineData("}", "} x")]
    [InlineData("}", "}/* */")]
    [InlineData("\"sig\"", "'sig'")]
    [InlineData("\"sig\"", "\"s\tig\"")]
    [InlineData("\"sig\"", "\"s\u00e9ig\"")]
    public void ReadRefusesAnEnvelopeThatIsNotStrictJson(string find, string replace)
    {
        string envelope = Fixtures.Envelope(Fixtures.Manifest(Fixtures.Zip("PlatinumTogether.exe")));
        // The closing brace edited is the envelope's last one; the other edits hit the first "sig"
        // name.
        int at = find == "}" ? envelope.LastIndexOf(find) : envelope.IndexOf(find);
        byte[] bytes = Encoding.UTF8.GetBytes(envelope.Substring(0, at) + replace + envelope.Substring(at + find.Length));
        // Latin-1 in place of UTF-8 for the accented case.
        if (replace.Contains("\u00e9")) bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(Encoding.UTF8.GetString(bytes));
        Assert.Equal(FeedProblem.Invalid, Assert.Throws<LauncherFeedException>(() => LauncherFeed.Read(bytes, Fixtures.PublicKey, Fixtures.Now)).Problem);
    }
}
