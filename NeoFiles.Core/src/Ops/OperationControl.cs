namespace NeoFiles.Core.Ops;

/// <summary>
/// Pause und Abbruch einer laufenden Operation. Die Operation ruft zwischen ihren Schritten
/// <see cref="WaitIfPaused"/> auf und reicht <see cref="Token"/> an ihre asynchronen Aufrufe weiter.
/// </summary>
public sealed class OperationControl : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    // Set means running; reset means paused.
    private readonly ManualResetEventSlim _running = new(true);

    public CancellationToken Token => _cts.Token;
    public bool IsPaused => !_running.IsSet;

    public void Cancel() => _cts.Cancel();
    public void Pause() => _running.Reset();
    public void Resume() => _running.Set();

    /// <summary>
    /// Blocks while paused. Throws OperationCanceledException once cancelled, also while waiting.
    /// </summary>
    public void WaitIfPaused()
    {
        Token.ThrowIfCancellationRequested();
        _running.Wait(Token);
    }

    public void Dispose()
    {
        _cts.Dispose();
        _running.Dispose();
    }
}
