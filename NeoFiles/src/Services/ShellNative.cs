/*
 * Wraps two Windows shell jobs: moving paths to the recycle bin and creating links. Recycling
 * marshals a Unicode struct to SHFileOperation on a pool thread. Link creation uses a different
 * mechanism for each kind: COM automation for shortcuts, the .NET symlink API, kernel32 for hard
 * links, or a hidden cmd.exe running mklink for junctions. Failures are raised as IOException, or
 * as InvalidOperationException when the shortcut COM class is missing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using NeoFiles.Dialogs;

namespace NeoFiles.Services;

/// <summary>Windows shell functions: recycle bin and links.</summary>
public static class ShellNative
{
    private const uint FO_DELETE = 3;
    /// <summary>
    /// Recycle combines these so the shell allows undo and shows no confirmation, progress or error
    /// dialog.
    /// </summary>
    private const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040, FOF_NOERRORUI = 0x0400;

    /// <summary>
    /// Sequential Unicode layout makes field order and string marshalling match the native struct,
    /// so the fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

    /// <summary>
    /// Moves the paths to the recycle bin (undo possible), off the UI thread. The caller has
    /// already asked; the shell asks nothing more.
    /// </summary>
    public static Task RecycleAsync(IReadOnlyList<string> paths, IntPtr hwnd) => Task.Run(() =>
    {
        // An empty list returns before the shell is called.
        if (paths.Count == 0) return;
        var op = new SHFILEOPSTRUCT
        {
            hwnd = hwnd,
            wFunc = FO_DELETE,
            // The list is separated and ended by NUL characters, the end doubled.
            pFrom = string.Join('\0', paths) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        var rc = SHFileOperation(ref op);
        // A non-zero code is ignored when the shell reports the operation as aborted, so only real
        // failures throw.
        if (rc != 0 && !op.fAnyOperationsAborted)
            throw new IOException($"Papierkorb: Fehler 0x{rc:X}");
    });

    /// <summary>Creates a link of the given kind at linkPath that points to target.</summary>
    public static void CreateLink(LinkKind kind, string target, string linkPath)
    {
        switch (kind)
        {
            case LinkKind.Shortcut:
            {
                var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell ist nicht verfügbar.");
                // The dynamic COM objects are released explicitly, and the shell object is
                // released in finally even when creating or saving the shortcut throws.
                dynamic shell = Activator.CreateInstance(type)!;
                try
                {
                    dynamic link = shell.CreateShortcut(linkPath);
                    link.TargetPath = target;
                    // The working directory is the target's folder; it falls back to empty when
                    // the target has no parent, as with a drive root.
                    link.WorkingDirectory = Path.GetDirectoryName(target) ?? "";
                    link.Save();
                    Marshal.FinalReleaseComObject(link);
                }
                finally { Marshal.FinalReleaseComObject(shell); }
                break;
            }
            case LinkKind.Symbolic:
                // The kind of symlink follows whether the target is an existing directory right
                // now, so a missing target always gets a file link.
                if (Directory.Exists(target)) Directory.CreateSymbolicLink(linkPath, target);
                else File.CreateSymbolicLink(linkPath, target);
                break;
            case LinkKind.Hard:
                // The native argument order is new link first and existing file second; the last
                // Win32 error becomes the exception message.
                if (!CreateHardLink(linkPath, target, IntPtr.Zero))
                    throw new IOException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                break;
            case LinkKind.Junction:
            {
                var psi = new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
                // Each argument is added separately, so the runtime quotes paths that contain
                // spaces.
                foreach (var a in new[] { "/c", "mklink", "/J", linkPath, target }) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi)!;
                // Standard error is read to the end before WaitForExit, so a full pipe cannot
                // stall the child process.
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // The trimmed mklink error text becomes the message; when that text is empty, a
                // fixed message is used instead.
                if (p.ExitCode != 0) throw new IOException(err.Trim().Length > 0 ? err.Trim() : "mklink /J fehlgeschlagen.");
                break;
            }
        }
    }
}
