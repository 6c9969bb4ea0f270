/*
 * Holds one saved remote connection, serialized as JSON without the plain password, and derives
 * its port and URL scheme from the protocol.
 */
using System.Text.Json.Serialization;

namespace NeoFiles.Core.Remote;

/// <summary>Gespeicherte Verbindung. Das Passwort liegt verschlüsselt.</summary>
public sealed class RemoteConnection {
    public string Name { get; set; } = "";
    public RemoteProtocol Protocol { get; set; } = RemoteProtocol.Sftp;
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string User { get; set; } = "";

    /// <summary>
    /// Excluded from JSON, so only ProtectedPassword is serialized.
    /// </summary>
    [JsonIgnore] public string Password { get; set; } = "";
    public string? ProtectedPassword { get; set; }
    public string InitialPath { get; set; } = "/";
    public bool Passive { get; set; } = true;
    public string? PrivateKeyFile { get; set; }

    /// <summary>
    /// A Port of 0 or less means the protocol default: implicit FTPS 990, SFTP 22, otherwise 21.
    /// </summary>
    public int EffectivePort => Port > 0 ? Port : Protocol switch {
        RemoteProtocol.FtpsImplicit => 990,
        RemoteProtocol.Sftp => 22,
        _ => 21
    };

    /// <summary>
    /// Both FTPS variants share the ftps scheme.
    /// </summary>
    public string Scheme => Protocol switch {
        RemoteProtocol.Sftp => "sftp",
        RemoteProtocol.FtpsExplicit => "ftps",
        RemoteProtocol.FtpsImplicit => "ftps",
        _ => "ftp"
    };

    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Scheme + "://" + Host : Name;
}
