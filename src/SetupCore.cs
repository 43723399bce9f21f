/*
 * Turns a failed setup run into a short user message, a compact status summary and a plain-text
 * support report that Save writes to a given folder. Summary, Message and Report each walk the
 * exception and its InnerException chain. They read type names, HResults and HTTP, WebException
 * and socket status codes, and never credentials or file contents. Message returns the first
 * match, so the order of its checks decides which text a user sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

/// <summary>
/// Carries only the numeric status of a non-200 response, which Summary, Message and Report print
/// as "HTTP=" or inside the message text.
/// </summary>
internal sealed class SetupHttpException : HttpRequestException
{
    internal readonly int Status;
    internal SetupHttpException(int status) : base("Setup HTTP response " + status) { Status = status; }
}

/// <summary>Plain-language setup failures and a support report without secrets or file contents.</summary>
internal static class SetupFailure
{
    /// <summary>
    /// Keys into Exception.Data: Report lists a string array stored under the first as numbered
    /// attempts, and Message checks a boolean stored under the second.
    /// </summary>
    internal const string AttemptsKey = "PlatinumTogether.SetupAttempts";
    internal const string EveryAddressBlockedKey = "PlatinumTogether.EveryAddressBlocked";

    /// <summary>Compact numeric diagnostic that cannot contain credentials or file contents.</summary>
    internal static string Summary(Exception error)
    {
        List<string> values = new List<string>();
        // Walks from the outer exception inward, adding one token per recognised level, so a
        // WebException wrapping a SocketException yields "WebStatus=... SocketError=..." in that
        // order.
        for (Exception current = error; current != null; current = current.InnerException)
        {
            SetupHttpException http = current as SetupHttpException; WebException web = current as WebException; SocketException socket = current as SocketException;
            if (http != null) values.Add("HTTP=" + http.Status);
            else if (web != null) values.Add("WebStatus=" + web.Status);
            else if (socket != null) values.Add("SocketError=" + socket.SocketErrorCode);
        }
        // A chain with no recognised status still yields one token, the outer type name, for
        // example "TaskCanceledException".
        if (values.Count == 0) values.Add(error.GetType().Name);
        return string.Join(" ", values.ToArray());
    }

    /// <summary>
    /// Tests the exception in a fixed order: feed refusals, unreachable feed, blocked addresses,
    /// TLS and DNS failures anywhere in the chain, HTTP status, local file errors and cancellation,
    /// then a generic fallback. Earlier checks shadow later ones, so a new case must go above any
    /// broader check that would also match it.
    /// </summary>
    internal static string Message(Exception error)
    {
        LauncherFeedException feed = error as LauncherFeedException;
        if (feed != null && feed.Problem == FeedProblem.Signature) return "Setup couldn't confirm the launcher information is genuine, so it installed nothing. An antivirus or network filter can change downloads. Try again, or try another network such as a phone hotspot.";
        if (feed != null && feed.Problem == FeedProblem.Date) return "Setup couldn't check the launcher information, so it installed nothing. Make sure your PC's date and time are right, then try again. If they are, wait a little and try again.";
        if (feed != null) return "Setup couldn't read the launcher information, so it installed nothing. Try again, or get the latest Setup from game-portal.example/beta/download.";
        if (error is LauncherFeedUnavailableException)
        {
            // When the feed was unreachable because of a TLS failure, the inner exception's own
            // message is reused. The prefix test ties this to the exact secure-connection wording
            // further down, so changing that text breaks this branch.
            if (error.InnerException != null && Message(error.InnerException).StartsWith("Setup couldn't make a secure connection", StringComparison.Ordinal)) return Message(error.InnerException);
            return "Setup couldn't reach the Platinum Together download server, so it installed nothing. An antivirus, VPN or DNS filter can block it. Try again, or try another network such as a phone hotspot.";
        }
        // The flag is read as a nullable bool, so a missing key or a non-bool value counts as
        // false.
        if (error.Data[EveryAddressBlockedKey] as bool? == true) return "Your network blocked both Platinum Together download servers. Try another network, such as a phone hotspot.\nOr download launcher.zip and launcher-update.json from https://downloads-relay.example/beta-downloads/v1/, rename launcher.zip to PlatinumTogether-launcher.zip and put both next to Setup.";
        if (Setup.Blocked(error)) return "Your network blocked game-portal.example. An antivirus, VPN or ad-blocking DNS filter can do this. Allow the site or try another network, such as a phone hotspot, then try again.";
        if (error is InvalidDataException) return "The download was damaged or blocked. An antivirus or network filter can do this. Try again, or try another network such as a phone hotspot.";
        // Searches the whole chain, so a TLS or name-resolution failure wrapped in an
        // HttpRequestException gets its specific message rather than the generic connection one
        // below.
        for (Exception current = error; current != null; current = current.InnerException)
        {
            WebException web = current as WebException;
            if (current is AuthenticationException || (web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)))
                return "Setup couldn't make a secure connection. Check your PC's date and time and any HTTPS filtering.\nOpen the setup report for support.";
            SocketException socket = current as SocketException;
            if ((web != null && (web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ProxyNameResolutionFailure)) || (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData))) return "Setup couldn't find the download server. Check your connection and DNS filter settings, then try again.";
        }
        // Only the outer exception's status is used: 404 and 410 mean the download is gone, 429
        // and any 5xx are temporary, 3xx is an unexpected redirect, and anything else, such as
        // 403, is a refusal shown with its code.
        SetupHttpException http = error as SetupHttpException;
        if (http != null)
        {
            if (http.Status == 404 || http.Status == 410) return "This setup's download is no longer available. Get the latest Setup from game-portal.example/beta/download.";
            if (http.Status >= 500 || http.Status == 429) return "The download service is temporarily unavailable (HTTP " + http.Status + "). Wait a few minutes, then try again.";
            if (http.Status >= 300 && http.Status < 400) return "The download was redirected unexpectedly. Get the latest Setup from game-portal.example/beta/download.";
            return "The download server refused the request (HTTP " + http.Status + "). Open the setup report for support.";
        }
        if (error is HttpRequestException || error is WebException) return "The download connection failed. Try again, or open the setup report for support. Your existing files have not been removed.";
        if (error is UnauthorizedAccessException) return "Windows denied permission to install a file. Check Windows Security's Protection history and folder permissions. Open the setup report for support.";
        if (error is InvalidDataException) return "The launcher download is damaged or doesn't match this Setup. Download the latest Setup and try again.";
        IOException io = error as IOException;
        if (io != null)
        {
            // The low 16 bits of a Win32-derived HResult are the Win32 error code; for example
            // 0x80070070 & 0xffff is 112, which is reported as a full drive.
            int win32 = io.HResult & 0xffff;
            if (win32 == 112 || win32 == 39) return "The install drive ran out of space. Free some space, then try again.";
            if (win32 == 32 || win32 == 33) return "Another program is using a file Setup needs. Close other copies of Setup and the launcher, then try again.";
            return io.Message;
        }
        if (error is OperationCanceledException) return "The download timed out or was cancelled. Check your connection, then try again.";
        // Text thrown with this exception type reaches the user unchanged, so it must already be
        // written for users.
        if (error is InvalidOperationException) return error.Message;
        return "Setup couldn't finish. Open the setup report and send it to Platinum Together support.";
    }
    /// <summary>
    /// Lists the setup and package identity, the progress value passed in, one Exception line per
    /// chain level with its HResult as eight hex digits plus any status codes, and each recorded
    /// attempt numbered from 1. Missing package or source values print as "none".
    /// </summary>
    internal static string Report(Exception error, int progress)
    {
        StringBuilder report = new StringBuilder();
        report.AppendLine("Platinum Together setup report");
        report.AppendLine("UTC=" + DateTime.UtcNow.ToString("O"));
        report.AppendLine("SetupVersion=" + typeof(Setup).Assembly.GetName().Version);
        LauncherPackage package = Setup.Current;
        report.AppendLine("Feed=" + (Setup.CurrentSource ?? "none"));
        report.AppendLine("LauncherVersion=" + (package == null ? "none" : package.Version));
        report.AppendLine("PackageSHA256=" + (package == null ? "none" : package.Sha256));
        report.AppendLine("PackageBytes=" + (package == null ? "none" : package.Bytes.ToString()));
        LauncherFeedException feed = error as LauncherFeedException;
        if (feed != null) report.AppendLine("FeedRefused=" + feed.Problem);
        report.AppendLine("Progress=" + progress);
        for (Exception current = error; current != null; current = current.InnerException)
        {
            report.AppendLine("Exception=" + current.GetType().FullName + " HResult=0x" + current.HResult.ToString("X8"));
            SetupHttpException http = current as SetupHttpException;
            if (http != null) report.AppendLine("HTTP=" + http.Status);
            WebException web = current as WebException;
            if (web != null) report.AppendLine("WebStatus=" + web.Status);
            SocketException socket = current as SocketException;
            if (socket != null) report.AppendLine("SocketError=" + socket.SocketErrorCode);
        }
        // Attempts are read only from the outer exception's Data; an absent key or a value of
        // another type adds no lines.
        string[] attempts = error.Data[AttemptsKey] as string[];
        if (attempts != null) for (int index = 0; index < attempts.Length; index++) report.AppendLine("Attempt" + (index + 1) + "=" + attempts[index]);
        return report.ToString();
    }

    /// <summary>
    /// Returns the written file's path, or null when the folder or any existing ancestor is a
    /// reparse point such as a junction or symbolic link, or when any step throws. SetupForm treats
    /// null as "report not saved".
    /// </summary>
    internal static string Save(Exception error, int progress, string folder)
    {
        try
        {
            for (DirectoryInfo ancestor = new DirectoryInfo(Path.GetFullPath(folder)); ancestor != null; ancestor = ancestor.Parent)
                if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0) return null;
            // FileMode.Create replaces a report left by an earlier failure, so the folder keeps
            // only the latest one.
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "setup-report.txt");
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream)) writer.Write(Report(error, progress));
            return path;
        }
        catch { return null; }
    }
}
