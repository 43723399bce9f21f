using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

/// <summary>The per-user entry in Windows' list of installed programs.</summary>
internal static class UninstallEntry
{
    /// <summary>
    /// The uninstall command runs the copy of setup that install puts into the launcher folder.
    /// </summary>
    internal static void Register(string folder, string version, string keyPath)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
        {
            key.SetValue("DisplayName", "Platinum Together");
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "Platinum Together");
            key.SetValue("InstallLocation", folder);
            key.SetValue("DisplayIcon", Path.Combine(folder, "PlatinumTogether.exe") + ",0");
            key.SetValue("UninstallString", "\"" + Path.Combine(folder, "PlatinumTogether-Setup.exe") + "\" --uninstall");
        }
    }

    internal static void Unregister(string keyPath)
    {
        Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
    }
}

/// <summary>What an uninstall removed, kept and could not remove.</summary>
internal sealed class UninstallResult
{
    internal bool GameFilesKept;
    internal string KeptFolder;
    internal readonly List<string> InUse = new List<string>();
    internal int FilesRemoved;
}
