namespace NeoFiles.Core.Ops;

/// <summary>Momentaufnahme einer laufenden Operation für die Fortschrittsanzeige.</summary>
public sealed record OperationProgress(string Title, long BytesDone, long TotalBytes, int FilesDone, int FilesTotal,
    string CurrentItem)
{
    /// <summary>
    /// 0..1, by bytes when a byte total is known, else by files.
    /// </summary>
    public double Fraction => TotalBytes > 0 ? Math.Clamp((double)BytesDone / TotalBytes, 0, 1)
        : FilesTotal > 0 ? Math.Clamp((double)FilesDone / FilesTotal, 0, 1) : 0;
}

/// <summary>Ergebnis einer Operation: Zähler, Abbruch und die Fehler je Element.</summary>
public sealed class OperationResult
{
    public int Files { get; set; }
    public int Folders { get; set; }
    public long Bytes { get; set; }
    public bool Cancelled { get; set; }
    public List<string> Errors { get; } = [];
}

/// <summary>
/// Sammelt den Fortschritt einer Operation und meldet ihn gedrosselt an einen IProgress.
/// </summary>
public sealed class ProgressTracker(string title, long totalBytes, int totalFiles,
    IProgress<OperationProgress>? progress, OperationControl ctl)
{
    private long _bytes;
    private long _lastReport = long.MinValue;

    public long TotalBytes { get; set; } = totalBytes;
    public int TotalFiles { get; set; } = totalFiles;
    public int FilesDone { get; set; }
    public string Current { get; set; } = "";
    public long BytesDone => Interlocked.Read(ref _bytes);

    /// <summary>Adds one chunk; handed on as an Action&lt;long&gt; callback.</summary>
    public void AddBytes(long count)
    {
        Interlocked.Add(ref _bytes, count);
        Report();
    }

    /// <summary>
    /// Sends a snapshot, at most every 100 ms unless forced. A cancelled run still gets its
    /// forced final report.
    /// </summary>
    public void Report(bool force = false)
    {
        if (progress is null) return;
        var now = Environment.TickCount64;
        if (!force && now - Interlocked.Read(ref _lastReport) < 100) return;
        Interlocked.Exchange(ref _lastReport, now);
        progress.Report(new OperationProgress(title, BytesDone, TotalBytes, FilesDone, TotalFiles, Current));
    }
}
