using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Uninstall
{
    static string ImagePath(Process process)
    {
        IntPtr handle = IntPtr.Zero;
        try
        {
            // 0x1000 asks only to query limited information, which is enough to read the image
            // path of a process running under another account or at a higher level.
            handle = OpenProcess(0x00001000, false, (uint) process.Id);
            if (handle == IntPtr.Zero)
                return null;
            // 32768 characters covers the longest extended-length path Windows allows. On success,
            // size comes back as the number of characters written, without the terminator.
            StringBuilder name = new StringBuilder(32768);
            uint size = (uint) name.Capacity;
            return QueryFullProcessImageNameW(handle, 0, name, ref size)
                ? name.ToString(0, (int) size) : null;
        }
        catch { return null; }
        finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags,
        StringBuilder name, ref uint size);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    internal const string CopyFlag = "--uninstall-from-copy";
    const string RecordName = ".platinum-together-install.json";
    const string MarkerName = ".platinum-together-transaction-marker.json";
    const string LocationName = "game-location.json";

    internal static string DataHome()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PlatinumTogether");
    }

    internal static int Start()
    {
        return Run(true);
    }

    internal static int RunFromCopy()
    {
        return Run(false);
    }

    // Windows won't overwrite a running .exe in place but it will rename one.
    internal static void StepAside(string self, string temp)
    {
        try
        {
            Environment.CurrentDirectory = temp;
            string old = Path.Combine(temp, "PlatinumTogether-Setup-removed.old");
            if (File.Exists(old))
                File.Delete(old);
            File.Move(self, old);
        }
        catch
        {
        }
    }

    static int Run(bool inPlace)
    {
        Application.EnableVisualStyles();
        string home = DataHome();
        string busy = Busy(ReadGameRoot(home));
        if (busy != null)
        {
            MessageBox.Show(busy, "Platinum Together", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }

        DialogResult choice = MessageBox.Show(
            "Platinum Together will be removed from this PC, and your saves with it.\n\n" +
            "Do you want a backup of your saves first?\n\n" +
            "YES: put a backup in your Documents folder, then remove.\n" +
            "NO: remove without a backup.\n" +
            "CANCEL: keep everything.",
            "Platinum Together", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);
        // Cancel, or closing the dialog, leaves everything as it was.
        if (choice != DialogResult.Yes && choice != DialogResult.No)
            return 1;

        string backup = null;
        if (choice == DialogResult.Yes)
        {
            // The promise has to be kept before anything is deleted: a removal followed by a
            // failed save is a removal with no way back.
            try
            {
                backup = Backup(home, Environment.GetFolderPath(Environment.SpecialFolder.Personal), DateTime.Now);
            }
            catch
            {
                MessageBox.Show("The backup couldn't be made, so nothing was removed. " +
                    "Check there's space on your PC and try again.", "Platinum Together",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        // A copy that was started with CopyFlag runs from somewhere else and has no need to move
        // itself.
        if (inPlace)
            StepAside(Assembly.GetExecutingAssembly().Location, Path.GetTempPath());

        UninstallResult removed;
        try
        {
            removed = RemoveFiles(
                home,
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            // The uninstall entry is removed only after the files, so if a removal throws, the
            // entry is still there to run it again.
            UninstallEntry.Unregister(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PlatinumTogether");
        }
        catch
        {
            MessageBox.Show("Platinum Together couldn't be removed. Restart your PC and try again.",
                "Platinum Together", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        string message = "Platinum Together is removed.";
        if (choice == DialogResult.Yes)
        {
            // With Yes chosen but no backup made, "no saves" is said only when the game was really
            // removed. When the game was kept, its folder is shown instead.
            if (backup != null || !removed.GameFilesKept)
                message += backup != null
                    ? "\n\nYour backup is here:\n" + backup
                    : "\n\nThere were no saves to back up.";
        }
        if (removed.GameFilesKept && removed.KeptFolder != null)
            message += "\n\nThe game folder was left as it was:\n" + removed.KeptFolder;
        // Anything that stayed in use was recorded in InUse, so the data home is offered as the
        // place to clean up after a restart.
        if (removed.InUse.Count > 0)
            message += "\n\nA few files were in use and stayed. Restart your PC, then delete this folder if you like:\n" + home;
        MessageBox.Show(message, "Platinum Together", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    // Gated on our own mutex and on the game's exact path, not on its display name alone.
    internal static string Busy(string gameRoot)
    {
        Mutex launcher;
        // The name includes the user name, so a launcher that another user is running doesn't
        // block this one.
        if (Mutex.TryOpenExisting(@"Local\PlatinumTogether.Launcher." + Environment.UserName, out launcher))
        {
            launcher.Dispose();
            return "Close the Platinum Together launcher first, then press Uninstall again.";
        }
        // Only processes whose image lies inside the game root count. Another program that happens
        // to be named "Platinum" doesn't block the uninstall.
        foreach (Process process in Process.GetProcessesByName("Platinum"))
        using (process)
        {
            string image = ImagePath(process);
            // An unreadable path or an unknown game folder counts as running.
            if (image == null || gameRoot == null || Inside(Path.GetFullPath(image), gameRoot))
                return "Close Platinum Together first, then press Uninstall again.";
        }
        return null;
    }

    // game-location.json sits beside the install record, under the data home itself. It's
    // bounded and refuses anything the launcher wouldn't have written: a UNC path, a colon
    // past the drive, and any drive root.
    internal static string ReadGameRoot(string home)
    {
        string file = Path.Combine(home, LocationName);
        if (!File.Exists(file))
            return Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            // 8 << 10 is 8192 bytes, far more than a one-field location file needs.
            if (new FileInfo(file).Length > 8 << 10)
                return null;
            var json = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file))
                as Dictionary<string, object>;
            object schema, value;
            // The serializer hands back a whole number like 1 as an int, so a schema written as
            // 1.0 or "1" is refused.
            if (json == null || !json.TryGetValue("schema", out schema) || !(schema is int) ||
                (int) schema != 1 || !json.TryGetValue("root", out value) || !(value is string))
                return null;
            string root = (string) value;
            // ":" is refused in the tail too, as it would name an alternate data stream.
            if (!Path.IsPathRooted(root) || root.StartsWith(@"\\") || root.IndexOf(':', 2) >= 0)
                return null;
            string full = Path.GetFullPath(root);
            // A drive root is refused so that it can never become the folder the removal works
            // under.
            return string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)
                ? null : full.TrimEnd(Path.DirectorySeparatorChar);
        }
        catch { return null; }
    }

    // Our record names every file we put down. Null when it can't be read.
    internal static HashSet<string> ReadProgramFiles(string game)
    {
        string file = Path.Combine(game, RecordName);
        try
        {
            // While the marker is there, the folder is mid-change and its record can't be trusted.
            if (File.Exists(Path.Combine(game, MarkerName)) || !File.Exists(file) ||
                new FileInfo(file).Length > 16 << 20)
                return null;
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var json = js.DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
            object value;
            if (json == null || !json.TryGetValue("OwnedFiles", out value) || !(value is IDictionary))
                return null;
            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys are stored with forward slashes and rewritten with backslashes so they match
            // the relative paths Collect builds. A non-string key throws, and the whole record is
            // then treated as unreadable.
            foreach (object key in ((IDictionary) value).Keys)
                owned.Add(((string) key).Replace('/', '\\'));
            if (json.TryGetValue("RequiredFiles", out value) && value is IDictionary)
                foreach (object key in ((IDictionary) value).Keys)
                    owned.Add(((string) key).Replace('/', '\\'));
            // The record is always counted as owned, so it is never backed up as a save.
            owned.Add(RecordName);
            return owned;
        }
        catch { return null; }
    }

    // Copies every file in Game that the record doesn't own into a dated folder under Documents.
    internal static string Backup(string home, string documents, DateTime now)
    {
        string gameRoot = ReadGameRoot(home);
        if (gameRoot == null)
            return null;
        string game = Path.Combine(gameRoot, "Game");
        if (!Directory.Exists(game) || HasLink(game))
            return null;
        HashSet<string> program = ReadProgramFiles(game);
        if (program == null)
            return null;
        List<string> files = new List<string>();
        Collect(game, game, program, files);
        if (files.Count == 0)
            return null;
        string folder = Path.Combine(documents, "Platinum Together backup",
            now.ToString("yyyy-MM-dd HH-mm-ss"));
        // Two runs in the same second get " (2)", " (3)" and so on instead of writing into an
        // existing backup.
        for (int attempt = 2; Directory.Exists(folder); attempt++)
            folder = Path.Combine(documents, "Platinum Together backup", now.ToString("yyyy-MM-dd HH-mm-ss") +
                " (" + attempt + ")");
        foreach (string relative in files)
        {
            string target = Path.Combine(folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // overwrite is false, so a clash with an existing file throws rather than replacing
            // it. The caller then stops before removing anything.
            File.Copy(Path.Combine(game, relative), target, false);
            // Confirmed readable and the right length before anything is removed.
            if (new FileInfo(target).Length != new FileInfo(Path.Combine(game, relative)).Length)
                throw new IOException("A backup copy is incomplete.");
        }
        return folder;
    }

    // Files the record owns are skipped. Links are never backed up: a reparse point stands
    // in for a file or a folder somewhere else entirely.
    static void Collect(string top, string folder, HashSet<string> program, List<string> files)
    {
        foreach (string file in Directory.GetFiles(folder))
        {
            // top has no trailing separator, so the + 1 skips the one that joins it to the rest.
            // For example, "C:\X\Game\a\b.sav" gives "a\b.sav".
            string relative = file.Substring(top.Length + 1);
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0 &&
                !program.Contains(relative) &&
                // Our own, whatever the record happens to say about it.
                !string.Equals(relative, MarkerName, StringComparison.OrdinalIgnoreCase))
                files.Add(relative);
        }
        foreach (string directory in Directory.GetDirectories(folder))
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                Collect(top, directory, program, files);
    }

    internal static UninstallResult RemoveFiles(string home, string programs, string desktop)
    {
        UninstallResult result = new UninstallResult();
        // Trimmed so that the case-insensitive comparisons with gameRoot, which ReadGameRoot also
        // trims, line up.
        home = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar);
        string launcher = Path.Combine(home, "Launcher");

        foreach (string shortcut in new[] {
            Path.Combine(programs, "Platinum Together.lnk"), Path.Combine(desktop, "Platinum Together.lnk") })
        {
            try
            {
                // Only a shortcut that points into this install is ours to take.
                if (File.Exists(shortcut) && Inside(ShellLink.Open(shortcut).TargetPath, launcher))
                    Remove(shortcut, result);
            }
            catch { result.InUse.Add(shortcut); }
        }

        // Reached under a link, the data folder is somewhere the install doesn't own.
        if (HasLink(home))
        {
            // Nothing under home is touched; only shortcuts may have been removed by this point.
            result.GameFilesKept = true;
            return result;
        }

        string gameRoot = ReadGameRoot(home);
        string game = gameRoot == null ? null : Path.Combine(gameRoot, "Game");
        // The || on the next line is written as |, so HasLink is not called when gameRoot is null.
        // Either way, half has already been worked out.
        bool half = gameRoot != null && HalfDone(gameRoot, game);

        // A game folder that can't be matched against our record, sits under a link, or is
        // mid-transaction is kept.
        if ((gameRoot == null || HasLink(gameRoot)) | half ||
            (Directory.Exists(game) && (HasLink(game) || ReadProgramFiles(game) == null)))
        {
            result.GameFilesKept = true;
            if (game != null && Directory.Exists(game))
                result.KeptFolder = game;
            // A broken transaction is still somebody's game, so show them where it is.
            else if (half)
                result.KeptFolder = gameRoot;
        }
        else
        {
            RemoveTree(game, result);
            // Downloads, Preloads and Updates\Game belong to the install and sit beside Game, so
            // they go with it. Updates itself is removed only if nothing else is left in it.
            foreach (string sibling in Caches)
                RemoveTree(Path.Combine(gameRoot, sibling), result);
            RemoveIfEmpty(Path.Combine(gameRoot, "Updates"));
            // When the game lives under the data home, home is handled by the loop below, not
            // here.
            if (!string.Equals(gameRoot, home, StringComparison.OrdinalIgnoreCase))
                RemoveIfEmpty(gameRoot);
        }

        if (Directory.Exists(home))
        {
            // moved is true when the game lives anywhere but the data home itself. In that case any
            // Game folders left directly under home are not this install's current game and are left
            // alone.
            bool moved = gameRoot != null &&
                !string.Equals(gameRoot, home, StringComparison.OrdinalIgnoreCase);
            foreach (string entry in Directory.GetFileSystemEntries(home))
            {
                string name = Path.GetFileName(entry);
                // Game and its siblings under the data home stay when the game lives elsewhere
                // or was kept.
                if ((string.Equals(name, "Game", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("Game.", StringComparison.OrdinalIgnoreCase)) &&
                    (moved || result.GameFilesKept))
                    continue;
                // A kept game nested deeper under home keeps the folder that leads to it.
                if (result.GameFilesKept && gameRoot != null && Inside(gameRoot, entry))
                    continue;
                // The location file is kept alongside a kept game, so the game can still be found
                // afterwards.
                if (string.Equals(name, LocationName, StringComparison.OrdinalIgnoreCase) &&
                    result.GameFilesKept)
                    continue;
                if (Directory.Exists(entry)) RemoveTree(entry, result); else Remove(entry, result);
            }
            RemoveIfEmpty(home);
        }
        return result;
    }

    static readonly string[] Caches = { "Downloads", "Preloads", @"Updates\Game" };

    // A pending transaction file, or a backup, staging or failed folder with Game missing,
    // means the game is in an unfinished state.
    static bool HalfDone(string gameRoot, string game)
    {
        if (File.Exists(Path.Combine(gameRoot, "Game.platinum-together-transaction.json")))
            return true;
        // Leftover Game.backup, Game.staging or Game.failed folders mean something only when Game
        // is gone. Beside a present Game they are not treated as a half-done transaction.
        if (Directory.Exists(game))
            return false;
        foreach (string sibling in new[] { "Game.backup", "Game.staging", "Game.failed" })
            if (Directory.Exists(Path.Combine(gameRoot, sibling)))
                return true;
        return false;
    }

    /// <summary>
    /// Missing files are skipped silently. Any failure to delete is recorded as in use, never
    /// thrown.
    /// </summary>
    static void Remove(string file, UninstallResult result)
    {
        try
        {
            if (!File.Exists(file))
                return;
            // A read-only bit shouldn't be able to keep a file from being removed.
            FileAttributes attributes = File.GetAttributes(file);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            File.Delete(file);
            result.FilesRemoved++;
        }
        catch { result.InUse.Add(file); }
    }

    // A folder link is unlinked rather than followed, so its target is left alone.
    static void RemoveTree(string folder, UninstallResult result)
    {
        if (!Directory.Exists(folder))
            return;
        try
        {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            {
                // A non-recursive delete removes just the link, never the target's contents.
                Directory.Delete(folder, false);
                return;
            }
            foreach (string file in Directory.GetFiles(folder))
                // A link to a file is deleted directly and not counted.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    try { File.Delete(file); }
                    catch { result.InUse.Add(file); }
                else Remove(file, result);
            foreach (string child in Directory.GetDirectories(folder))
                RemoveTree(child, result);
            // If anything below stayed in use, this delete throws and the folder is reported as in
            // use along with it.
            Directory.Delete(folder, false);
        }
        catch { result.InUse.Add(folder); }
    }

    /// <summary>
    /// Failures are ignored, because leaving an empty folder behind is harmless.
    /// </summary>
    static void RemoveIfEmpty(string folder)
    {
        try
        {
            if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                Directory.Delete(folder, false);
        }
        catch { }
    }

    static bool HasLink(string path)
    {
        // Walks every ancestor up to the drive root, so a junction anywhere above the path counts
        // as a link.
        for (DirectoryInfo info = new DirectoryInfo(path); info != null; info = info.Parent)
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return true;
        return false;
    }

    internal static bool Inside(string path, string parent)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        // The separator is added before the prefix test, so "C:\Game" does not match "C:\Games".
        parent = parent.TrimEnd(Path.DirectorySeparatorChar);
        return path.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

internal enum FeedProblem
{
    Invalid = 0,
    Date = 1,
    Signature = 2,
}
