/*
 * Builds test inputs and runs the built setup. It provides a signing key made once per run, unique
 * temporary folders, in-memory zips, and manifests and signed envelopes in the feed's shape. A
 * LoopbackServer's answer function maps each raw request head to the exact bytes sent back. The
 * server records each head so tests can count and inspect requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

/// <summary>A test's own signing key, folders, zips, a loopback HTTP server and the built exe.</summary>
static class Fixtures
{
    /// <summary>
    /// Static, so every test in a run shares one key and PublicKey matches it; each run makes a new
    /// key.
    /// </summary>
    internal static readonly Ed25519PrivateKeyParameters Key = new Ed25519PrivateKeyParameters(new SecureRandom());
    internal static readonly string PublicKey = Convert.ToBase64String(Key.GeneratePublicKey().GetEncoded());
    /// <summary>
    /// A fixed instant that the test feeds and checks are built around, apart from the real clock.
    /// </summary>
    internal static readonly DateTimeOffset Now = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    internal static string Folder()
    {
        // A new GUID-based name on each call; these folders are not removed.
        string folder = Path.Combine(Path.GetTempPath(), "pt-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static byte[] Zip(params string[] names)
    {
        using (MemoryStream buffer = new MemoryStream())
        {
            // The archive leaves buffer open and is disposed before ToArray, since ZipArchive
            // writes its central directory on dispose.
            using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (string name in names)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("contents of " + name + new string('x', 3000));
            return buffer.ToArray();
        }
    }

    internal static string Sha256(byte[] data)
    {
        // Upper-case hex with the dashes removed.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    internal static string Manifest(byte[] package) { return Manifest(package, Now.AddDays(-1)); }

    internal static string Manifest(byte[] package, DateTimeOffset issued)
    {
        // The same asset serves as both package and setup, with its digest in lower case.
        string asset = "{\"url\":\"https://relay.example/launcher.zip\",\"sha256\":\"" + Sha256(package).ToLowerInvariant() + "\",\"bytes\":" + package.Length + "}";
        // Times are written in invariant culture with a literal Z, and expiry is five days after
        // issue.
        return "{\"schema\":1,\"platform\":\"windows-x64\",\"issuedAt\":\"" + issued.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\",\"expiresAt\":\"" + issued.AddDays(5).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\",\"launcher\":{\"version\":\"1.2.3\",\"minimumCurrentVersion\":\"1.0.0\",\"package\":" + asset + ",\"setup\":" + asset + "}}";
    }

    internal static string Envelope(string manifest, Ed25519PrivateKeyParameters key = null)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(manifest);
        Ed25519Signer signer = new Ed25519Signer();
        signer.Init(true, key ?? Key);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // The signature covers the exact UTF-8 bytes carried in Base64, so a reader can check them
        // before parsing the manifest.
        return "{\"bytes\":\"" + Convert.ToBase64String(bytes) + "\",\"sig\":\"" + Convert.ToBase64String(signer.GenerateSignature()) + "\"}";
    }

    /// <summary>Starts the built PlatinumTogether-Setup.exe, under Mono where the tests run on it.</summary>
    internal static int Run(params string[] args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlatinumTogether-Setup.exe");
        // Each argument is wrapped in double quotes.
        string quoted = "\"" + string.Join("\" \"", args) + "\"";
        // Under Mono, the exe path is passed to the mono command as its first argument.
        bool mono = Type.GetType("Mono.Runtime") != null;
        using (Process process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + quoted : quoted) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}

/// <summary>
/// A raw HTTP/1.1 server on 127.0.0.1: each request gets the bytes that the answer gives for it,
/// then the connection is closed.
/// </summary>
sealed class LoopbackServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Address reads back.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly Func<string, byte[]> answer;
    internal readonly List<string> Requests = new List<string>();

    internal LoopbackServer(Func<string, byte[]> answer)
    {
        this.answer = answer;
        listener.Start();
        Task.Run(Serve);
    }

    internal Uri Address(string name) { return new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + name); }

    /// <summary>
    /// Only the first send bytes of body go out, so a reply can declare a longer Content-Length
    /// than it delivers and look like a dropped connection.
    /// </summary>
    internal static byte[] Response(string status, string headers, byte[] body, int send)
    {
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Connection: close\r\n\r\n");
        byte[] all = new byte[head.Length + send];
        Buffer.BlockCopy(head, 0, all, 0, head.Length);
        Buffer.BlockCopy(body, 0, all, head.Length, send);
        return all;
    }

    async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            // Stop makes the pending accept throw, which ends the loop.
            try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StringBuilder request = new StringBuilder();
                // Reads one byte at a time up to the blank line; request bodies are not read.
                while (!request.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0) break;
                    request.Append((char)b);
                }
                // Locked because Serve runs on a pool thread while tests read Requests.
                lock (Requests) Requests.Add(request.ToString());
                byte[] response = answer(request.ToString());
                stream.Write(response, 0, response.Length);
            }
        }
    }

    public void Dispose() { listener.Stop(); }
}
