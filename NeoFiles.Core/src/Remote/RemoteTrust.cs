namespace NeoFiles.Core.Remote;

/// <summary>
/// Fragt bei unbekannten Servern nach, statt sie stillschweigend anzunehmen.
/// </summary>
public sealed class RemoteTrust {
    public Func<string, int, string, bool>? HostKey { get; init; }
    /// <summary>
    /// Takes host, certificate text and policy errors. Returns true to accept.
    /// </summary>
    public Func<string, string, string, bool>? Certificate { get; init; }
}
