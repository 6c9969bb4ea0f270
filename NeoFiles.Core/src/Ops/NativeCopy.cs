using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NeoFiles.Core.Ops;

/// <summary>
/// Kopie über die Kopierfunktion des Betriebssystems (CopyFileEx) mit Fortschritt, Pause und
/// Abbruch. Nur unter Windows verfügbar; sonst nimmt der Aufrufer File.Copy.
/// </summary>
public static class NativeCopy
{
    public static bool Available => OperatingSystem.IsWindows();

    private const int ProgressContinue = 0, ProgressCancel = 1;
    private const int ErrorRequestAborted = 1235;

    private delegate int CopyProgressRoutine(long totalSize, long transferred, long streamSize, long streamTransferred,
        uint streamNumber, uint reason, IntPtr sourceFile, IntPtr destinationFile, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CopyFileEx(string existingFileName, string newFileName, CopyProgressRoutine? progressRoutine,
        IntPtr data, IntPtr cancel, uint copyFlags);

    /// <summary>
    /// Copies from to to (overwriting), handing each byte increment to progress. length is the
    /// source size the caller already knows; the callback reports totals, so only the difference
    /// is passed on.
    /// </summary>
    public static void Copy(string from, string to, long length, OperationControl ctl, Action<long> progress)
    {
        long reported = 0;
        CopyProgressRoutine callback = (total, transferred, _, _, _, _, _, _, _) =>
        {
            try { ctl.WaitIfPaused(); }
            catch (OperationCanceledException) { return ProgressCancel; }
            if (transferred > reported) { progress(transferred - reported); reported = transferred; }
            return ProgressContinue;
        };
        if (!CopyFileEx(from, to, callback, IntPtr.Zero, IntPtr.Zero, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorRequestAborted) throw new OperationCanceledException(ctl.Token);
            throw new IOException(new Win32Exception(error).Message);
        }
        // Pays out what the callback did not report, e.g. for an empty file.
        if (length > reported) progress(length - reported);
        GC.KeepAlive(callback);
    }
}
