using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Carries a boxer's data across the company-name change: PlayerPrefs, plus the files in the
/// old persistent data folder.
///
/// Runs at subsystem registration, before scene load, writes a marker file per target, and
/// is then two File.Exists checks on every later launch. Failures are swallowed: the game
/// must still start.
/// </summary>
public static class LegacyDataMigration
{
    /// <summary>
    /// The same ElteDor/Eltedor pair is also spelled out in CopyPrefs' oldKey and in the early
    /// return in Run, so all three must change together.
    /// </summary>
    const string OldCompany = "ElteDor";
    const string OldProduct = "Eltedor";
    const string MarkerFile = ".migrated-from-eltedor";
    const string NewRegistryPrefix = @"Software\";
    /// <summary>
    /// Win32 registry access masks, passed as samDesired: read-only for the source key, full access
    /// for the destination.
    /// </summary>
    const int KeyRead = 0x20019;
    const int KeyAllAccess = 0xF003F;

    /// <summary>
    /// The unchecked int cast sign-extends on a 64-bit IntPtr, which is the form Windows uses for
    /// the predefined HKEY_CURRENT_USER handle.
    /// </summary>
    static readonly IntPtr HkeyCurrentUser = new IntPtr(unchecked((int)0x80000001));

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Run()
    {
        // A future build that ships under the old name would otherwise try to migrate
        // from itself into itself.
        if (Application.companyName == OldCompany && Application.productName == OldProduct)
            return;

        string newDir = Application.persistentDataPath;

        // The marker records the first completed run. PlayerPrefs alone is not a complete
        // migration signal: the Unity editor and the Windows player store it at different
        // registry paths, so a boxer's first player run can create PlayerPrefs while still
        // needing the old data-path files.
        string fileMarker = Path.Combine(newDir, MarkerFile);
        string prefsMarker = Path.Combine(
            newDir,
            MarkerFile + (Application.isEditor ? ".editor-prefs" : ".player-prefs"));

        // Both targets are per-boxer, so the marker is consulted on every launch. Once
        // both have been handled, the game-start path does only this.
        if (File.Exists(fileMarker) && File.Exists(prefsMarker))
            return;

        try
        {
            Directory.CreateDirectory(newDir);

            int moved = 0;
            // The file marker is written even when nothing was there to move, so the old folder is
            // scanned at most once. It is not written if MoveFiles throws, and the move is then
            // retried next launch.
            if (!File.Exists(fileMarker))
            {
                moved = MoveFiles(newDir);
                File.WriteAllText(fileMarker, DateTime.UtcNow.ToString("o"));
            }

            bool copiedPrefs = false;
            // If CopyPrefs throws, this marker is not written and only the prefs copy is retried.
            // The file marker above may already be in place, so files are not moved twice.
            if (!File.Exists(prefsMarker))
            {
                copiedPrefs = CopyPrefs();
                File.WriteAllText(prefsMarker, DateTime.UtcNow.ToString("o"));
            }

            if (moved > 0 || copiedPrefs)
            {
                Debug.Log($"[Migration] Carried over {moved} item(s) from {OldCompany}/{OldProduct}" +
                          $"; PlayerPrefs {(copiedPrefs ? "copied" : "none")}.");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Migration] {e}");
        }
    }

    static int MoveFiles(string newDir)
    {
        // The old identity's data folder sits under the same root as the new one,
        // two levels up from the active persistent data path.
        string root = Path.GetDirectoryName(Path.GetDirectoryName(newDir));   // .../AppData/LocalLow
        string oldDir = Path.Combine(Path.Combine(root, OldCompany), OldProduct);
        if (!Directory.Exists(oldDir)) return 0;

        Directory.CreateDirectory(newDir);

        int moved = 0;
        // Only top-level entries are listed, and a subdirectory moves whole with its contents.
        foreach (string source in Directory.GetFileSystemEntries(oldDir))
        {
            string name = Path.GetFileName(source);

            // PlayerLog itself is locked by whichever process holds it open.
            if (name.StartsWith("Player", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string target = Path.Combine(newDir, name);
            // An entry whose name already exists in the new folder stays behind in the old one.
            if (File.Exists(target) || Directory.Exists(target)) continue;   // never overwrite

            try
            {
                if (Directory.Exists(source))
                    Directory.Move(source, target);
                else
                    File.Move(source, target);
                moved++;
            }
            catch (IOException e)
            {
                Debug.LogWarning($"[Migration] {name}: {e.Message}");
            }
        }
        return moved;
    }

    static bool CopyPrefs()
    {
        // Unity maps PlayerPrefs to a registry PATH derived from the identity. So
        // HKCU\Software\ElteDor\Eltedor is still where the old client wrote, and
        // the new one reads HKCU\Software\<new company>\<new product>.
        //
        // The player keeps its data across the rename rather than starting afresh.
        string oldKey = @"Software\ElteDor\Eltedor";
        string newKey = NewRegistryPrefix + Application.companyName + @"\" + Application.productName;

        // A missing or unreadable old key returns false, and Run still writes the prefs marker, so
        // it is not tried again.
        if (RegOpenKeyEx(HkeyCurrentUser, oldKey, 0, KeyRead, out IntPtr src) != 0)
            return false;
        try
        {
            // The destination key is created even when the source key is empty.
            if (RegCreateKeyEx(HkeyCurrentUser, newKey, 0, null, 0, KeyAllAccess,
                               IntPtr.Zero, out IntPtr dest, out _) != 0)
            {
                throw new IOException($"could not create HKCU\\{newKey}");
            }
            try
            {
                // A null subKey copies every value and subkey of src into dest.
                int code = RegCopyTree(src, null, dest);
                if (code != 0) throw new IOException($"RegCopyTree failed ({code})");
            }
            finally { RegCloseKey(dest); }
        }
        finally { RegCloseKey(src); }

        return true;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegCreateKeyEx(IntPtr hKey, string subKey, int reserved, string cls, int options,
                                     int samDesired, IntPtr securityAttributes, out IntPtr result, out int disposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegCopyTree(IntPtr src, string subKey, IntPtr dest);

    [DllImport("advapi32.dll")]
    static extern int RegCloseKey(IntPtr hKey);
}
