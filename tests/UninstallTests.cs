/*
 * Tests for uninstalling. They cover shortcuts that point into the launcher, backups of the user's
 * game files, file removal with an intact or damaged game record, and the registry uninstall
 * entry. MadeUpInstall builds a small install whose game record owns one file and requires
 * another, plus a save file the record does not list. Removal and backup are checked against that
 * layout by counting and looking for files.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class UninstallTests
{
    // The steps InstallAsync takes for the Start menu and desktop shortcuts.
    static void InstallShortcut(string link, string exe, string icon)
    {
        // Open also works on a path with no file yet, and Save then creates the shortcut.
        ShellLink shortcut = ShellLink.Open(link);
        shortcut.TargetPath = exe; shortcut.Arguments = ""; shortcut.WindowStyle = 1; shortcut.WorkingDirectory = Path.GetDirectoryName(exe); shortcut.Description = "Platinum Together";
        if (icon != null) shortcut.IconLocation = icon;
        shortcut.Save();
    }

    [Fact]
    public void InstallShortcutsOpenBackAndUninstallRemovesOnlyThoseIntoTheLauncher()
    {
        // The non-ASCII folder name checks that paths survive the trip through a shortcut.
        string folder = Fixtures.Folder(), home = Path.Combine(folder, "José", "PlatinumTogether");
        string target = Path.Combine(home, "Launcher", "Versions", "launcher-1.2.3-0123456789ab"), exe = Path.Combine(target, "PlatinumTogether.exe");
        string programs = Path.Combine(folder, "Programs"), desktop = Path.Combine(folder, "Desktop"), other = Path.Combine(folder, "Other", "Other.exe");
        Directory.CreateDirectory(programs); Directory.CreateDirectory(desktop);
        string startMenu = Path.Combine(programs, "Platinum Together.lnk"), onDesktop = Path.Combine(desktop, "Platinum Together.lnk");
        InstallShortcut(startMenu, other, null);
        // Writing over the same shortcut replaces its earlier target.
        InstallShortcut(startMenu, exe, null);
        InstallShortcut(onDesktop, exe, exe + ",0");
        ShellLink opened = ShellLink.Open(onDesktop);
        Assert.Equal(exe, opened.TargetPath);
        Assert.Equal(target, opened.WorkingDirectory);
        Assert.Equal("", opened.Arguments);
        Assert.Equal(exe + ",0", opened.IconLocation);
        Assert.Equal(1, opened.WindowStyle);
        Assert.Equal(exe, ShellLink.Open(startMenu).TargetPath);
        // Once pointed elsewhere, the desktop shortcut no longer targets the launcher, so
        // uninstall must keep it.
        InstallShortcut(onDesktop, other, null);
        Uninstall.RemoveFiles(home, programs, desktop);
        Assert.False(File.Exists(startMenu));
        Assert.True(File.Exists(onDesktop));
        // A file that isn't a shortcut has no target, so it is not ours to remove.
        File.WriteAllText(startMenu, "not a shortcut");
        Assert.Equal("", ShellLink.Open(startMenu).TargetPath);
        Uninstall.RemoveFiles(home, programs, desktop);
        Assert.True(File.Exists(startMenu));
    }

    static string MadeUpInstall()
    {
        string home = Path.Combine(Fixtures.Folder(), "PlatinumTogether"), game = Path.Combine(home, "Game");
        Directory.CreateDirectory(Path.Combine(home, "Launcher", "Versions", "launcher-1.2.3-0123456789ab"));
        File.WriteAllText(Path.Combine(home, "Launcher", "Versions", "launcher-1.2.3-0123456789ab", "PlatinumTogether.exe"), "launcher");
        Directory.CreateDirectory(game);
        // The record lists Platinum.exe as owned and rom.nds as required. slot1.sav is in neither
        // list.
        File.WriteAllText(Path.Combine(game, ".platinum-together-install.json"), "{\"OwnedFiles\":{\"Platinum.exe\":1},\"RequiredFiles\":{\"rom.nds\":1}}");
        File.WriteAllText(Path.Combine(game, "Platinum.exe"), "game");
        File.WriteAllText(Path.Combine(game, "rom.nds"), "rom");
        File.WriteAllText(Path.Combine(game, "slot1.sav"), "save");
        return home;
    }

    [Fact]
    public void BackupCopiesOnlyTheFilesTheRecordDoesNotOwn()
    {
        string home = MadeUpInstall(), documents = Fixtures.Folder();
        string backup = Uninstall.Backup(home, documents, new DateTime(2026, 6, 1, 12, 30, 0));
        Assert.Equal(Path.Combine(documents, "Platinum Together backup", "2026-06-01 12-30-00"), backup);
        // Neither the owned nor the required file is copied, so the save file is the only one in
        // the backup.
        Assert.Equal(new[] { Path.Combine(backup, "slot1.sav") }, Directory.GetFiles(backup, "*", SearchOption.AllDirectories));
        // A second backup at the same timestamp gets " (2)" added to its name instead of reusing
        // the first folder.
        Assert.Equal(Path.Combine(documents, "Platinum Together backup", "2026-06-01 12-30-00 (2)"), Uninstall.Backup(home, documents, new DateTime(2026, 6, 1, 12, 30, 0)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(".platinum-together-install.json")]
    [InlineData(".platinum-together-transaction-marker.json")]
    public void RemoveFilesTakesTheLauncherAndKeepsAGameItCannotMatchToItsRecord(string damage)
    {
        string home = MadeUpInstall(), game = Path.Combine(home, "Game"), empty = Fixtures.Folder();
        // A deleted record and the presence of a transaction marker are both treated as a game
        // that cannot be matched to its record.
        if (damage == ".platinum-together-install.json") File.Delete(Path.Combine(game, damage));
        else if (damage != null) File.WriteAllText(Path.Combine(game, damage), "{}");
        // Empty Start menu and desktop folders keep shortcuts out of this test.
        UninstallResult result = Uninstall.RemoveFiles(home, empty, empty);
        Assert.False(Directory.Exists(Path.Combine(home, "Launcher")));
        Assert.Empty(result.InUse);
        Assert.Equal(damage != null, result.GameFilesKept);
        Assert.Equal(damage != null ? game : null, result.KeptFolder);
        Assert.Equal(damage != null, File.Exists(Path.Combine(game, "slot1.sav")));
        // When the record is intact, all 5 files MadeUpInstall writes are removed: the launcher
        // exe, the record, Platinum.exe, rom.nds and slot1.sav. When it is damaged, only the
        // launcher exe goes, for a count of 1.
        Assert.Equal(damage == null ? 5 : 1, result.FilesRemoved);
    }

    [Fact]
    public void RemoveFilesLeavesAKeptGameNestedUnderTheDataHome()
    {
        string home = MadeUpInstall(), root = Path.Combine(home, "Sub"), game = Path.Combine(root, "Game"), empty = Fixtures.Folder();
        Directory.CreateDirectory(root); Directory.Move(Path.Combine(home, "Game"), game);
        // Backslashes are doubled so the Windows path stays valid inside the JSON string.
        File.WriteAllText(Path.Combine(home, "game-location.json"), "{\"schema\":1,\"root\":\"" + root.Replace("\\", "\\\\") + "\"}");
        // The marker makes this game one that has to be kept, even though it sits under the data
        // home.
        File.WriteAllText(Path.Combine(game, ".platinum-together-transaction-marker.json"), "{}");
        UninstallResult result = Uninstall.RemoveFiles(home, empty, empty);
        Assert.Equal(game, result.KeptFolder);
        Assert.True(File.Exists(Path.Combine(game, "slot1.sav")));
        Assert.False(Directory.Exists(Path.Combine(home, "Launcher")));
    }

    [Fact]
    public void UninstallEntryNamesTheCopiedSetupAndGoesAway()
    {
        // A random subkey under a test path keeps separate runs from touching each other's
        // entries.
        string key = @"Software\PlatinumTogetherTests\Uninstall\" + Guid.NewGuid().ToString("N"), folder = Fixtures.Folder();
        UninstallEntry.Register(folder, "1.2.3", key);
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(key))
        {
            Assert.Equal("Platinum Together", entry.GetValue("DisplayName"));
            Assert.Equal("1.2.3", entry.GetValue("DisplayVersion"));
            // The command quotes the path of the copied setup and adds --uninstall.
            Assert.Equal("\"" + Path.Combine(folder, "PlatinumTogether-Setup.exe") + "\" --uninstall", entry.GetValue("UninstallString"));
        }
        UninstallEntry.Unregister(key);
        // After Unregister the key no longer opens.
        Assert.Null(Registry.CurrentUser.OpenSubKey(key));
    }
}
