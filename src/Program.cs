/*
 * Installs a launcher package for the current user. A signed feed read by LauncherFeed names the
 * package version, size and SHA-256; it is looked for beside setup, then at each online address,
 * then as a saved copy. The zip comes from beside setup, a per-hash cache or a resumable download,
 * and is checked for size and hash before it is extracted into a staging folder under strict path
 * rules. The staging folder is then swapped into a versioned folder, and the Start Menu and
 * desktop shortcuts are pointed at it. Main also offers command-line verify-and-extract modes that
 * return 0 or 2; with no recognised arguments it runs the setup form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
/// <summary>
/// Current is set by InstallAsync once a package is chosen. CurrentSource is set by
/// FindPackageAsync and ReadSavedFeed to the label of whichever feed was accepted.
/// </summary>
static class Setup { internal static LauncherPackage Current; internal static string CurrentSource;
    /// <summary>
    /// Limits for DownloadResumingAsync: a retry that adds less than 256 KiB counts as short, and
    /// the ninth short retry ends the download.
    /// </summary>
    const long UsefulResumeBytes=262144;const int MaximumShortResumes=8;
/// <summary>
/// "--verify feed zip folder" takes the package from a feed file, and "--verify-hash sha256 bytes
/// zip folder" builds one from a 64-hex hash and a positive size. Both return 0 on success and 2 on
/// any bad argument or exception; any other arguments open the form.
/// </summary>
[STAThread] static int Main(string[] args){if(args.Length==1&&args[0]=="--uninstall")return Uninstall.Start();if(args.Length==1&&args[0]==Uninstall.CopyFlag)return Uninstall.RunFromCopy();if(args.Length==4&&args[0]=="--verify"){try{return VerifyAndExtract(LauncherFeed.Read(LauncherFeed.ReadFile(args[1]),LauncherFeed.Key,DateTimeOffset.UtcNow),args[2],args[3]);}catch{return 2;}}if(args.Length==5&&args[0]=="--verify-hash"){long bytes;if(!Regex.IsMatch(args[1],"^[0-9A-Fa-f]{64}$")||!long.TryParse(args[2],out bytes)||bytes<1)return 2;try{return VerifyAndExtract(new LauncherPackage("0.0.0",null,args[1],bytes),args[3],args[4]);}catch{return 2;}}Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SetupForm());return 0;}
    /// <summary>
    /// The same open stream is verified, rewound and extracted, so the bytes that are extracted are
    /// the bytes that were checked.
    /// </summary>
    static int VerifyAndExtract(LauncherPackage package,string zip,string folder){using(var input=File.OpenRead(zip)){Verify(input,package);input.Position=0;Extract(input,folder);}return 0;}
    /// <summary>
    /// The length is compared before hashing, so a wrong-sized file fails without a full read. The
    /// hash is turned into dashless hex and compared without regard to case.
    /// </summary>
    internal static void Verify(Stream stream,LauncherPackage package){using(var sha=SHA256.Create())if(stream.Length!=package.Bytes||!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),package.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The launcher download is damaged. Download it again.");}
    /// <summary>
    /// Tries sources in a fixed order: the feed beside setup, each online address, then the saved
    /// copy. It returns the package with the raw feed bytes so the caller can save them. If nothing
    /// is accepted it throws the most telling failure, with every attempt recorded.
    /// </summary>
    internal static async Task<Tuple<LauncherPackage,byte[]>> FindPackageAsync(string besideSetup,string saved,Func<HttpMessageHandler> handlers,string key,DateTimeOffset now,CancellationToken ct)
    {var attempts=new List<string>();LauncherFeedException forged=null;LauncherFeedException onlineRefused=null;LauncherFeedException localRefused=null;Exception unreachable=null;
        // A valid feed beside setup wins without any network access.
        var beside=ReadSavedFeed(besideSetup,"feed-beside-setup",key,now,attempts,ref forged,ref localRefused);if(beside!=null)return beside;
        // PrepareAsync runs before each fetch, and its Note is added to each recorded attempt.
        for(int i=0;i<LauncherFeed.Addresses.Length;i++){var address=LauncherFeed.Addresses[i];try{await DualStackGuard.PrepareAsync(address);
            // The first online feed that reads correctly is returned, and its label becomes
            // CurrentSource.
            var bytes=await LauncherFeed.FetchAsync(handlers,address,ct);var package=LauncherFeed.Read(bytes,key,now);CurrentSource=LauncherFeed.AddressLabels[i];return Tuple.Create(package,bytes);}
        catch(Exception ex)
            {if(ct.IsCancellationRequested)throw;var refusal=ex as LauncherFeedException;if(refusal!=null){if(refusal.Problem==FeedProblem.Signature&&forged==null)forged=refusal;if(onlineRefused==null)onlineRefused=refusal;attempts.Add(LauncherFeed.AddressLabels[i]+" Refused="+refusal.Problem+DualStackGuard.Note(address));continue;}
                // Network-type failures are noted, and the loop moves on to the next address. Any
                // other exception type propagates at once, as does anything raised after
                // cancellation.
                if(!Blocked(ex)&&!(ex is HttpRequestException)&&!(ex is IOException)&&!(ex is TaskCanceledException)&&!(ex is WebException))throw;if(unreachable==null)unreachable=ex;attempts.Add(LauncherFeed.AddressLabels[i]+" "+SetupFailure.Summary(ex)+DualStackGuard.Note(address));continue;}}
        // The saved copy is the last resort, used only after every online address has failed.
        var savedCopy=ReadSavedFeed(saved,"feed-saved",key,now,attempts,ref forged,ref localRefused);if(savedCopy!=null)return savedCopy;
        // Failures are ranked: a forged signature, then an online refusal, then an unreachable
        // network (wrapped), then a local refusal, and finally a generic unavailable error.
        Exception failure=forged??onlineRefused;if(failure==null&&unreachable!=null)failure=new LauncherFeedUnavailableException(unreachable);if(failure==null)failure=localRefused;if(failure==null)failure=new LauncherFeedUnavailableException(null);
        // The list of attempts travels on the exception's Data for reporting.
        failure.Data[SetupFailure.AttemptsKey]=attempts.ToArray();throw failure;}
    /// <summary>
    /// Returns null when the file is absent, refused or unreadable, so the caller tries its next
    /// source. Only the first signature failure and the first refusal are kept through the ref
    /// parameters.
    /// </summary>
    static Tuple<LauncherPackage,byte[]> ReadSavedFeed(string path,string label,string key,DateTimeOffset now,List<string> attempts,ref LauncherFeedException forged,ref LauncherFeedException refused)
    {try{var bytes=LauncherFeed.ReadFile(path);if(bytes==null)return null;var package=LauncherFeed.Read(bytes,key,now);CurrentSource=label;return Tuple.Create(package,bytes);}
        catch(LauncherFeedException ex){if(ex.Problem==FeedProblem.Signature&&forged==null)forged=ex;if(refused==null)refused=ex;attempts.Add(label+" Refused="+ex.Problem);return null;}
        catch(IOException ex){attempts.Add(label+" "+ex.GetType().Name);return null;}
        catch(UnauthorizedAccessException ex){attempts.Add(label+" "+ex.GetType().Name);return null;}}
    /// <summary>
    /// Writes to a .tmp file and then replaces or moves it into place, so a reader never sees a
    /// half-written feed. Errors are swallowed because saving is optional, and the temp file is
    /// removed either way.
    /// </summary>
    internal static void SaveFeed(byte[] envelope,string saved){var temporary=saved+".tmp";try{CheckParents(saved);File.WriteAllBytes(temporary,envelope);if(File.Exists(saved))File.Replace(temporary,saved,null);else File.Move(temporary,saved);}catch{}finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}}}
    /// <summary>
    /// The website address built from the lowercased hash always comes first. package.Url is added
    /// only when it is present and differs, so the list has one or two entries.
    /// </summary>
    internal static List<Uri> DownloadSources(LauncherPackage package){var sources=new List<Uri>{new Uri(LauncherFeed.WebsitePackages+package.Sha256.ToLowerInvariant()+".zip")};if(package.Url!=null&&package.Url!=sources[0])sources.Add(package.Url);return sources;}
    /// <summary>
    /// Tries each source in turn, starting from an empty archive file, and keeps it only after it
    /// verifies. On total failure it rethrows the first error with its original stack, tagged with
    /// the attempts and with whether every address was blocked.
    /// </summary>
    internal static async Task DownloadArchiveAsync(List<Uri> sources,LauncherPackage package,string archive,Func<HttpMessageHandler> handlers,IProgress<Tuple<int,string>> progress,CancellationToken ct)
    {Exception first=null;var attempts=new List<string>();bool allBlocked=true;var elapsed=Stopwatch.StartNew();
        // Any leftover partial file from an earlier source is deleted, so bytes from two sources
        // are never mixed.
        foreach(var source in sources){try{if(File.Exists(archive))File.Delete(archive);await DualStackGuard.PrepareAsync(source);await DownloadResumingAsync(handlers,source,package,archive,elapsed,progress,ct);
            using(var check=File.OpenRead(archive))Verify(check,package);return;}
        catch(Exception ex){if(ct.IsCancellationRequested||!(Blocked(ex)||ex is HttpRequestException||ex is IOException||ex is InvalidDataException||ex is TaskCanceledException||ex is WebException))throw;
            // A damaged or refused source is logged as "website" or "relay", and its file is
            // removed before the next one is tried.
            if(first==null)first=ex;attempts.Add((source==sources[0]?"website ":"relay ")+SetupFailure.Summary(ex)+DualStackGuard.Note(source));allBlocked&=Blocked(ex);if(File.Exists(archive))File.Delete(archive);}}
        // EveryAddressBlocked is true only when two or more attempts were made and every one was
        // Blocked.
        first.Data[SetupFailure.AttemptsKey]=attempts.ToArray();first.Data[SetupFailure.EveryAddressBlockedKey]=allBlocked&&attempts.Count>1;ExceptionDispatchInfo.Capture(first).Throw();}
    /// <summary>
    /// One HttpClient is reused across retries. After each retryable failure, the next request
    /// resumes from the current file length after a one-second pause.
    /// </summary>
    static async Task DownloadResumingAsync(Func<HttpMessageHandler> handlers,Uri source,LauncherPackage package,string archive,Stopwatch elapsed,IProgress<Tuple<int,string>> progress,CancellationToken ct)
    {long have=0;int shortResumes=0;using(var handler=handlers())using(var client=new HttpClient(handler,false){Timeout=TimeSpan.FromMinutes(15)})while(true){long before=have;try{await DownloadPieceAsync(client,source,package,archive,have,elapsed,progress,ct);return;}
        catch(Exception ex){if(ct.IsCancellationRequested||!(ex is IOException||ex is HttpRequestException||ex is WebException||ex is TaskCanceledException))throw;
            // Example: before=1,000,000 and the file is now 1,100,000, so progressed=100,000 <
            // 262,144 and shortResumes rises. No progress at all rethrows at once. The counter is
            // only bumped on short progress because of short-circuit evaluation.
            have=File.Exists(archive)?new FileInfo(archive).Length:0;long progressed=have-before;if(progressed<=0||(progressed<UsefulResumeBytes&&++shortResumes>MaximumShortResumes))throw;}
        await Task.Delay(1000,ct);}}
    /// <summary>
    /// Streams one GET into the archive, from byte have onward when have&gt;0. It reports progress
    /// as it goes and throws on any size mismatch.
    /// </summary>
    static async Task DownloadPieceAsync(HttpClient client,Uri source,LauncherPackage package,string archive,long have,Stopwatch elapsed,IProgress<Tuple<int,string>> progress,CancellationToken ct)
    {long total=package.Bytes;using(var request=new HttpRequestMessage(HttpMethod.Get,source))
        {if(have>0)request.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(have,null);
    // ResponseHeadersRead lets the body stream in chunks. 401 and 403 are turned into an
    // InvalidOperationException that carries the status code.
    using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct))
        {if(response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden)throw new InvalidOperationException("The download server refused the request (HTTP "+(int)response.StatusCode+"). Open the setup report for support.",new SetupHttpException((int)response.StatusCode));
            // A response with a Location header is refused rather than followed, since the
            // caller's handlers may not redirect.
            if(!response.IsSuccessStatusCode)throw new SetupHttpException((int)response.StatusCode);if(response.Headers.Location!=null)throw new InvalidDataException("The launcher download size changed.");
            // A 206 must match exactly. Example: total 10,000,000 and have 4,000,000 need the
            // range 4,000,000–9,999,999/10,000,000 with length 6,000,000. A full 200 must carry
            // the whole size, and it resets have to 0 to restart the file.
            long? advertised=response.Content.Headers.ContentLength;var range=response.Content.Headers.ContentRange;bool resuming=have>0&&response.StatusCode==HttpStatusCode.PartialContent;if(resuming){if(range==null||range.From!=have||range.To!=total-1||range.Length!=total||(advertised.HasValue&&advertised.Value!=total-have))throw new InvalidDataException("The launcher download size changed.");}else{if(response.StatusCode!=HttpStatusCode.OK||(advertised.HasValue&&advertised.Value!=total))throw new InvalidDataException("The launcher download size changed.");have=0;}
            // OpenOrCreate keeps the bytes already written. SetLength(have) trims anything past
            // the resume point, or empties the file for a fresh 200.
            using(var input=await response.Content.ReadAsStreamAsync())using(var output=new FileStream(archive,FileMode.OpenOrCreate,FileAccess.Write,FileShare.None,65536,true))
            {output.SetLength(have);output.Position=have;var buffer=new byte[65536];long count=have;while(true)
            {int read;using(var idle=CancellationTokenSource.CreateLinkedTokenSource(ct)){idle.CancelAfter(TimeSpan.FromSeconds(30));try{read=await input.ReadAsync(buffer,0,buffer.Length,idle.Token);}catch(OperationCanceledException){if(ct.IsCancellationRequested)throw;throw new IOException("The download stopped responding. Check your connection, then try again.");}}if(read==0)break;
                // Overrunning the advertised size is an InvalidDataException. The resume loop does
                // not retry it, but DownloadArchiveAsync moves on to the next source.
                count+=read;if(count>total)throw new InvalidDataException("The launcher download is too large.");await output.WriteAsync(buffer,0,read,ct);
                // The rate uses all bytes in the file, including resumed ones, over the stopwatch
                // shared across sources. Example: 300 MB left at 2 MB/s is 150 s, so "About 3 min
                // left".
                double rate=count/Math.Max(.1,elapsed.Elapsed.TotalSeconds);double left=(total-count)/Math.Max(1,rate);string eta=elapsed.Elapsed.TotalSeconds<2?"Estimating time…":left<60?"Less than a minute left":"About "+Math.Ceiling(left/60).ToString("0")+" min left";
                // Downloading fills 0–80 of the progress bar; for example, half the bytes reports
                // 40. The text shows a 0–100 percent and MiB figures.
                progress.Report(Tuple.Create((int)(count*80/total),"Downloading launcher · "+(count*100/total)+"%\n"+(count/1048576.0).ToString("0.0")+" / "+(total/1048576.0).ToString("0.0")+" MB · "+(rate/1048576.0).ToString("0.0")+" MB/s\n"+eta));}
                // A stream that ends early throws an IOException so the resume loop picks up from
                // the current length.
                if(count!=total)throw new IOException("The download stopped responding. Check your connection, then try again.");}}}}
    /// <summary>
    /// Walks from the full path up to the drive root and rejects any existing level that is a
    /// reparse point. Levels that do not exist yet are skipped.
    /// </summary>
    static void CheckParents(string path){for(var d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Choose a folder that is not a link.");}
    /// <summary>
    /// The target must not exist yet. The root keeps a trailing separator so that the prefix test
    /// rejects a sibling such as "…\bc" for "…\b".
    /// </summary>
    internal static void Extract(Stream zip,string target){CheckParents(target);if(Directory.Exists(target)||File.Exists(target))throw new IOException("The setup folder already exists.");var root=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        // leaveOpen is true so the caller can reuse the stream afterwards. The path set ignores
        // case, so names that differ only in case count as duplicates.
        using(var archive=new ZipArchive(zip,ZipArchiveMode.Read,true)){long expanded=0;var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(archive.Entries.Count>10000)throw new InvalidDataException("Too many launcher files.");
            // The first pass only validates. It rejects directory entries, backslashes, absolute
            // or over-long paths, colons and duplicate names.
            foreach(var entry in archive.Entries){var raw=entry.FullName;if(raw.EndsWith("/",StringComparison.Ordinal))throw new InvalidDataException("Unexpected directory entry.");if(raw.IndexOf('\\')>=0||raw.StartsWith("/",StringComparison.Ordinal)||raw.Length>220||raw.IndexOf(':')>=0||!paths.Add(raw))throw new InvalidDataException("Unsafe launcher file path.");
                // Each segment is checked separately, including reserved device names tested on
                // the part before the first dot. For example, "nul.txt" and "com1.log" are both
                // rejected.
                foreach(var part in raw.Split('/')){var stem=part.Split('.')[0].ToUpperInvariant();if(part.Length==0||part=="."||part==".."||part.EndsWith(".",StringComparison.Ordinal)||part.EndsWith(" ",StringComparison.Ordinal)||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||stem=="CON"||stem=="PRN"||stem=="AUX"||stem=="NUL"||Regex.IsMatch(stem,"^(COM|LPT)[0-9]$"))throw new InvalidDataException("Unsafe launcher file name.");}
                // Rejects entries whose DOS attributes carry the reparse-point flag, or whose Unix
                // mode in the high 16 bits marks a symbolic link.
                if((entry.ExternalAttributes&1024)!=0||(entry.ExternalAttributes>>16&0xF000)==0xA000)throw new InvalidDataException("Linked launcher file rejected.");
                // The checked sum throws OverflowException instead of wrapping. Declared sizes are
                // capped at 256 MiB per entry and 1 GiB in total, and actual bytes are enforced
                // later.
                if(!Path.GetFullPath(Path.Combine(target,raw)).StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unsafe launcher path.");expanded=checked(expanded+entry.Length);if(entry.Length>256L*1024*1024||expanded>1024L*1024*1024)throw new InvalidDataException("The launcher download expands beyond its limit.");}
            // The launcher executable must sit at the archive root. The drive needs the expanded
            // size plus 64 MiB free.
            if(!paths.Contains("PlatinumTogether.exe"))throw new InvalidDataException("The launcher is missing.");var drive=new DriveInfo(Path.GetPathRoot(root));if(drive.AvailableFreeSpace<expanded+64L*1024*1024)throw new IOException("Free some space on this drive, then try again.");
            // The second pass writes the files. Parent folders are rechecked after creation, in
            // case a link appeared there.
            Directory.CreateDirectory(target);foreach(var entry in archive.Entries){var output=Path.GetFullPath(Path.Combine(target,entry.FullName));Directory.CreateDirectory(Path.GetDirectoryName(output));CheckParents(Path.GetDirectoryName(output));
            // CreateNew never overwrites. The bytes written must equal the declared length
            // exactly, neither more nor less.
            using(var input=entry.Open())using(var file=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var buffer=new byte[65536];long wrote=0;int read;while((read=input.Read(buffer,0,buffer.Length))>0){wrote+=read;if(wrote>entry.Length)throw new InvalidDataException("A launcher file is too large.");file.Write(buffer,0,read);}if(wrote!=entry.Length)throw new InvalidDataException("A launcher file is incomplete.");}
            }}}
    /// <summary>
    /// Polls the named mutex every 250 ms without blocking, so the UI stays responsive, and it
    /// shows the "close the launcher" message only once. An abandoned mutex counts as acquired. On
    /// success the caller owns the mutex and must release it; on failure it is disposed here.
    /// </summary>
    internal static async Task<Mutex> WaitForLauncherAsync(IProgress<Tuple<int,string>> progress,CancellationToken ct,string mutexName)
        {var gate=new Mutex(false,mutexName);try{bool notified=false;while(true){ct.ThrowIfCancellationRequested();bool acquired;try{acquired=gate.WaitOne(0);}catch(AbandonedMutexException){acquired=true;}if(acquired)return gate;if(!notified){progress.Report(Tuple.Create(0,"Close the Platinum Together launcher to continue.\nSetup will wait, then install the update automatically.\nYour game, ROM and saves will stay in place."));notified=true;}await Task.Delay(250,ct);}}catch{gate.Dispose();throw;}}
    /// <summary>
    /// Runs the whole install and returns the path of the installed executable. Steps: lock, wait
    /// for the launcher to close, find the feed, get the archive, verify, extract, cache, save the
    /// feed, swap the folder in, update shortcuts, register uninstall and clean up.
    /// </summary>
    internal static async Task<string> InstallAsync(IProgress<Tuple<int,string>> progress,CancellationToken ct)
    {var home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PlatinumTogether","Launcher");CheckParents(home);Directory.CreateDirectory(home);
        // Holding setup.lock with FileShare.None makes a second setup fail to open it while this
        // one runs.
        using(new FileStream(Path.Combine(home,"setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        using(var launcherGate=await WaitForLauncherAsync(progress,ct,"Local\\PlatinumTogether.Launcher."+Environment.UserName))
    try{Func<HttpMessageHandler> handlers=()=>new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    string savedFeed=Path.Combine(home,"setup-launcher-update.json");
    progress.Report(Tuple.Create(0,"Finding the latest launcher…"));
    // The first argument is the feed file beside the running setup.
    var loaded=await FindPackageAsync(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,LauncherFeed.FileName),savedFeed,handlers,LauncherFeed.Key,DateTimeOffset.UtcNow,ct);var launcher=loaded.Item1;var feed=loaded.Item2;Current=launcher;
        string cached=Path.Combine(home,"package-"+launcher.Sha256+".zip");bool downloaded=false;
            // An undamaged zip beside setup is preferred over the cached copy; null means neither
            // matches the feed.
            string archive=ChooseLocalArchive(launcher,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"PlatinumTogether-launcher.zip"),cached);
        if(archive==null)
        {if(launcher.Url==null){throw new InvalidOperationException("Setup needs an undamaged PlatinumTogether-launcher.zip beside it. Download the preview files again and keep them together. This preview has no public download address yet.");}
            // The .download file is removed on failure here, or in the finally below once the
            // install ends.
            archive=Path.Combine(home,"package-"+launcher.Sha256+".download");downloaded=true;try{await DownloadArchiveAsync(DownloadSources(launcher),launcher,archive,handlers,progress,ct);}
            catch{if(File.Exists(archive))File.Delete(archive);throw;}}
            try{ct.ThrowIfCancellationRequested();
        // Extraction always goes into an empty .partial folder beside the versioned target.
        var target=StableTarget(home,launcher);var partial=target+".partial";RemoveOwnedFolder(partial);
        // Verify runs again on the very handle being extracted. Progress moves from 80 to 85 to
        // mark the switch to extraction.
        using(var package=File.OpenRead(archive)){progress.Report(Tuple.Create(80,"Checking the launcher download…"));Verify(package,launcher);progress.Report(Tuple.Create(85,"Installing launcher files…"));package.Position=0;await Task.Run(()=>Extract(package,partial));
            // The cache is refreshed from the same verified stream, and only when the cached file
            // is missing or damaged.
            CacheVerifiedPackage(package,cached,launcher);}
            // The feed is saved only after extraction succeeded.
            if(feed!=null)SaveFeed(feed,savedFeed);
        var exe=Path.Combine(target,"PlatinumTogether.exe");
        // The running setup is copied into the new folder. Overwrite is false, so an archive file
        // with the same name makes this throw.
        ct.ThrowIfCancellationRequested();File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(partial,"PlatinumTogether-Setup.exe"),false);
        // The old Start Menu shortcut is backed up. If it pointed into a different folder under
        // home, that folder is recorded in the new install.
        var link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Platinum Together.lnk");var startMenuShortcut=ShellLink.Open(link);if(File.Exists(link))BackupShortcut(link,home,"start-menu");if(File.Exists(link)&&File.Exists(startMenuShortcut.TargetPath)){if(startMenuShortcut.TargetPath.StartsWith(home+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&!string.Equals(Path.GetDirectoryName(Path.GetFullPath(startMenuShortcut.TargetPath)),target,StringComparison.OrdinalIgnoreCase))File.WriteAllText(Path.Combine(partial,"setup-previous-launcher.txt"),Path.GetDirectoryName(startMenuShortcut.TargetPath));}
                // SwapIn runs before the shortcut is saved, so the shortcut never points at a
                // folder that is not in place yet.
                ct.ThrowIfCancellationRequested();SwapIn(partial,target);startMenuShortcut.TargetPath=exe;startMenuShortcut.Arguments="";startMenuShortcut.WindowStyle=1;startMenuShortcut.WorkingDirectory=target;startMenuShortcut.Description="Platinum Together";startMenuShortcut.Save();
        // The desktop shortcut is always rewritten, after a backup, and also takes its icon from
        // the executable.
        var desk=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Platinum Together.lnk");var desktopShortcut=ShellLink.Open(desk);if(File.Exists(desk))BackupShortcut(desk,home,"desktop");desktopShortcut.TargetPath=exe;desktopShortcut.Arguments="";desktopShortcut.WindowStyle=1;desktopShortcut.WorkingDirectory=target;desktopShortcut.Description="Platinum Together";desktopShortcut.IconLocation=exe+",0";desktopShortcut.Save();
            // A failed uninstall registration does not fail the install.
            try{UninstallEntry.Register(target,launcher.Version,@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PlatinumTogether");}catch{}
    ClearOldLeftovers(home);
        progress.Report(Tuple.Create(100,"The launcher is installed."));return exe;}
        finally{if(downloaded&&File.Exists(archive))File.Delete(archive);}
    }finally{launcherGate.ReleaseMutex();}}
    /// <summary>
    /// Walks the inner-exception chain. It is true for WebExceptions with connection, name, TLS,
    /// trust or closed-connection statuses.
    /// </summary>
    internal static bool Blocked(Exception error)
    {for(var current=error;current!=null;current=current.InnerException)
        {var web=current as WebException;if(web!=null&&(web.Status==WebExceptionStatus.ConnectFailure||web.Status==WebExceptionStatus.NameResolutionFailure||web.Status==WebExceptionStatus.SecureChannelFailure||web.Status==WebExceptionStatus.TrustFailure||web.Status==WebExceptionStatus.ConnectionClosed||web.Status==WebExceptionStatus.ProxyNameResolutionFailure))return true;
            // A SocketException counts only when it is nested, never when it is the top-level
            // error itself.
            if(current is SocketException&&current!=error)return true;}return false;}
    /// <summary>
    /// One backup per label is kept, and each run overwrites it.
    /// </summary>
    internal static void BackupShortcut(string link,string home,string label){var root=Path.Combine(home,"shortcut-backups");CheckParents(root);Directory.CreateDirectory(root);File.Copy(link,Path.Combine(root,label+".lnk"),true);}
    /// <summary>
    /// The version must be three dotted numbers, so it cannot add path characters. Example: 1.4.0
    /// gives "launcher-1.4.0-" plus the first 12 hash characters in lowercase.
    /// </summary>
    internal static string StableTarget(string home,LauncherPackage launcher){if(!Regex.IsMatch(launcher.Version,@"^\d+\.\d+\.\d+$"))throw new InvalidDataException("The launcher version is not valid.");var versions=Path.Combine(home,"Versions");CheckParents(versions);Directory.CreateDirectory(versions);return Path.Combine(versions,"launcher-"+launcher.Version+"-"+launcher.Sha256.Substring(0,12).ToLowerInvariant());}
    /// <summary>
    /// Deletes a folder recursively only after checking it is not reached through a link. A missing
    /// folder is a no-op.
    /// </summary>
    internal static void RemoveOwnedFolder(string folder){if(File.Exists(folder))throw new IOException("A file is in the way of the launcher folder.");if(!Directory.Exists(folder))return;CheckParents(folder);Directory.Delete(folder,true);}
    /// <summary>
    /// Installs partial as target, keeping the old folder as a backup until the new one is in
    /// place.
    /// </summary>
    internal static void SwapIn(string partial,string target){CheckParents(target);if(File.Exists(target))throw new IOException("A file is in the way of the launcher folder.");
        if(!Directory.Exists(target)){Directory.Move(partial,target);return;}
        // If the old target cannot be moved aside, for example because files are in use, moved
        // stays false.
        var backup=target+".replaced";RemoveOwnedFolder(backup);bool moved=false;try{Directory.Move(target,backup);moved=true;}catch(IOException){}catch(UnauthorizedAccessException){}
        // The fallback copies the new files over the old folder in place and then drops the
        // staging folder.
        if(!moved){CopyOver(partial,target);RemoveOwnedFolder(partial);return;}
        // If the move fails and the target is now empty, the old folder is restored before
        // rethrowing.
        try{Directory.Move(partial,target);}catch{if(!Directory.Exists(target))Directory.Move(backup,target);throw;}
        try{RemoveOwnedFolder(backup);}catch{}}
    /// <summary>
    /// Copies every file from one tree to the other, overwriting existing files. It skips the
    /// running setup executable, which Windows keeps locked while it runs.
    /// </summary>
    static void CopyOver(string from,string to){
        var self=Assembly.GetExecutingAssembly().Location;var selfPath=string.IsNullOrEmpty(self)?null:Path.GetFullPath(self);
        var fromRoot=Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        // Each relative path is found by cutting the separator-terminated source root off the full
        // file path.
        foreach(var file in Directory.GetFiles(from,"*",SearchOption.AllDirectories)){var destination=Path.Combine(to,Path.GetFullPath(file).Substring(fromRoot.Length));if(string.Equals(Path.GetFullPath(destination),selfPath,StringComparison.OrdinalIgnoreCase))continue;CheckParents(Path.GetDirectoryName(destination));Directory.CreateDirectory(Path.GetDirectoryName(destination));File.Copy(file,destination,true);}}
    /// <summary>
    /// Each pair is a folder relative to home and a regex of file names; "..\setup-reports" is a
    /// sibling of the Launcher folder.
    /// </summary>
    static readonly string[][] OldLeftovers=
{
        new[]{"","^[0-9a-f]{32}\\.download$"},
        new[]{"","^package-[0-9A-F]{64}\\.zip\\.[0-9a-f]{32}\\.tmp$"},
        new[]{"","^setup-launcher-update\\.json\\.[0-9a-f]{32}\\.tmp$"},
        new[]{"shortcut-backups","^(start-menu|desktop)-[0-9a-f]{32}\\.lnk$"},
        new[]{"..\\setup-reports","^setup-[0-9a-f]{32}\\.txt$"}};
    /// <summary>
    /// Each pattern has its own try, so one unreadable folder does not stop the others.
    /// </summary>
    internal static void ClearOldLeftovers(string home){foreach(var pattern in OldLeftovers){try{
        var directory=Path.GetFullPath(Path.Combine(home,pattern[0]));if(!Directory.Exists(directory))continue;CheckParents(directory);
        // Only top-level files that match and are not reparse points are deleted, and a failed
        // delete is ignored.
        foreach(var file in Directory.GetFiles(directory)){var name=Path.GetFileName(file);if(Regex.IsMatch(name,pattern[1])&&(File.GetAttributes(file)&FileAttributes.ReparsePoint)==0){try{File.Delete(file);}catch{}}}}catch{}}}
    /// <summary>
    /// Returns the beside-setup zip, then the cached one, whichever first matches the package, or
    /// null.
    /// </summary>
    internal static string ChooseLocalArchive(LauncherPackage package,string adjacent,string cached)
    {if(IsVerifiedArchive(adjacent,package))return adjacent;if(!IsVerifiedArchive(cached,package))return null;return cached;}
    /// <summary>
    /// A damaged file returns false, but a linked file or an I/O error propagates.
    /// </summary>
    static bool IsVerifiedArchive(string path,LauncherPackage package){if(!File.Exists(path))return false;if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Setup can't use a download stored as a file link. Move the preview files to a regular folder.");try{using(var input=File.OpenRead(path))Verify(input,package);return true;}catch(InvalidDataException){return false;}}
    /// <summary>
    /// The stream is checked again before copying. The copy goes through a .tmp file that is
    /// replaced or moved into place and always removed afterwards.
    /// </summary>
    internal static void CacheVerifiedPackage(Stream package,string cached,LauncherPackage launcher)
    {if(IsVerifiedArchive(cached,launcher))return;package.Position=0;Verify(package,launcher);package.Position=0;var temporary=cached+".tmp";try{using(var output=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None))package.CopyTo(output);if(File.Exists(cached))File.Replace(temporary,cached,null);else File.Move(temporary,cached);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
}
