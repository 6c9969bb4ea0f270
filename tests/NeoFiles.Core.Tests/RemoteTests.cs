using NeoFiles.Core.IO;
using NeoFiles.Core.Model;
using NeoFiles.Core.Ops;
using NeoFiles.Core.Remote;

namespace NeoFiles.Core.Tests;

/// <summary>
/// xUnit creates one Servers instance for this class and hands it to every test, so the ports and
/// the home path stay fixed for the whole class.
/// </summary>
public class RemoteTests(Servers servers) : IClassFixture<Servers>
{
    /// <summary>
    /// Every protocol other than SFTP uses the FTP port, because the fixture's vsftpd serves plain
    /// FTP and explicit FTPS on the same listener.
    /// </summary>
    private RemoteConnection Conn(RemoteProtocol protocol, string user = Servers.User, string password = Servers.Password) => new()
    {
        Protocol = protocol, Host = "127.0.0.1", User = user, Password = password,
        Port = protocol == RemoteProtocol.Sftp ? servers.SftpPort : servers.FtpPort,
    };

    /// <summary>
    /// Accepts every host key and every certificate; it is used where the test is not about trust
    /// decisions.
    /// </summary>
    private static readonly RemoteTrust TrustAll = new() { HostKey = (_, _, _) => true, Certificate = (_, _, _) => true };

    /// <summary>Upload a tree, list it, download it back, rename a file, delete the tree.</summary>
    private async Task RoundTrip(IFileSource remote, TimeSpan timeTolerance)
    {
        using var t = new TempDir();
        // Cuts the current time down to whole minutes and moves it three hours back, so the
        // expected time has no seconds part; for example 14:37:52 becomes 11:37:00.
        var time = new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute).AddHours(-3);
        // Non-repeating-length content of 300,000 bytes, so a truncated or reordered download
        // fails the byte comparison below.
        var data = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        t.File("up/tree/a.txt", "alpha", time);
        Directory.CreateDirectory(t.Path + "/up/tree/sub");
        File.WriteAllBytes(t.Path + "/up/tree/sub/b.bin", data);
        File.SetLastWriteTime(t.Path + "/up/tree/sub/b.bin", time);
        // A random eight-character suffix keeps each run's folder apart from other folders in the
        // shared home directory.
        var remoteDir = remote.Combine(servers.Home, "test-" + Guid.NewGuid().ToString("N")[..8]);
        await remote.CreateDirectoryAsync(remoteDir, default);

        // The listed entries of the local up folder are tree, tree/a.txt, tree/sub and
        // tree/sub/b.bin, which the result counts as two files and two folders.
        var up = await TransferEngine.CopyAsync(LocalSource.Instance, await LocalSource.Instance.ListAsync(t.Path + "/up", true, true, default),
            remote, remoteDir, false, null, null, null, new OperationControl(), null);
        Assert.Empty(up.Errors);
        Assert.Equal((2, 2), (up.Files, up.Folders));
        var tree = await remote.ListAsync(remote.Combine(remoteDir, "tree"), false, false, default);
        Assert.Equal(["a.txt", "sub"], tree.Select(e => e.Name).Order());
        // Remote listings report folders with size -1.
        Assert.Equal(-1, tree.Single(e => e.Name == "sub").Size);

        var down = t.Dir("down");
        // The listing of remoteDir holds only tree, so the downloaded files land under down/tree.
        var back = await TransferEngine.CopyAsync(remote, await remote.ListAsync(remoteDir, false, false, default),
            LocalSource.Instance, down, false, null, null, null, new OperationControl(), null);
        Assert.Empty(back.Errors);
        Assert.Equal(data, File.ReadAllBytes(down + "/tree/sub/b.bin"));
        Assert.Equal("alpha", File.ReadAllText(down + "/tree/a.txt"));
        // The tolerance comes from the caller: one minute for FTP, one second for SFTP.
        Assert.InRange(File.GetLastWriteTime(down + "/tree/sub/b.bin") - time, -timeTolerance, timeTolerance);

        await remote.RenameAsync(tree.Single(e => e.Name == "a.txt"), "c.txt", default);
        Assert.Contains("c.txt", (await remote.ListAsync(remote.Combine(remoteDir, "tree"), false, false, default)).Select(e => e.Name));

        // DeleteAsync takes entries rather than paths, so the folder's entry is found by listing
        // the home folder and matching on FullPath.
        var folder = (await remote.ListAsync(servers.Home, true, true, default)).Single(e => e.FullPath == remoteDir);
        var deleted = await TransferEngine.DeleteAsync(remote, [folder], null, new OperationControl(), null);
        Assert.Empty(deleted.Errors);
        Assert.DoesNotContain((await remote.ListAsync(servers.Home, true, true, default)), e => e.FullPath == remoteDir);
    }

    [Fact]
    public async Task FtpRoundTripWithPasswordAndAnonymousLogin()
    {
        // Plain FTP passes an empty RemoteTrust because no certificate or host key is checked;
        // this first connection is disposed before the anonymous one opens.
        using (var ftp = await FtpSource.ConnectAsync(Conn(RemoteProtocol.Ftp), new RemoteTrust(), default))
            await RoundTrip(ftp, TimeSpan.FromMinutes(1));

        // An empty user name logs in anonymously; the fixture roots anonymous sessions in a folder
        // whose only file is willkommen.txt.
        using var anonymous = await FtpSource.ConnectAsync(Conn(RemoteProtocol.Ftp, user: ""), new RemoteTrust(), default);
        Assert.Equal(["willkommen.txt"], (await anonymous.ListAsync("/", false, false, default)).Select(e => e.Name));
    }

    [Fact]
    public async Task FtpsSelfSignedCertificateNeedsTheTrustsYes()
    {
        // The rejecting callback records the host and certificate text it was shown; the connect
        // must throw, and the text must contain the certificate subject the fixture generated.
        var asked = "";
        var no = new RemoteTrust { Certificate = (host, text, _) => { asked = host + " " + text; return false; } };
        await Assert.ThrowsAnyAsync<Exception>(() => FtpSource.ConnectAsync(Conn(RemoteProtocol.FtpsExplicit), no, default));
        Assert.Contains("neofiles-test", asked);

        using var ftps = await FtpSource.ConnectAsync(Conn(RemoteProtocol.FtpsExplicit), TrustAll, default);
        Assert.NotNull(await ftps.ListAsync(servers.Home, false, false, default));
    }

    [Fact]
    public async Task SftpRoundTripWithPassword()
    {
        using var sftp = await SftpSource.ConnectAsync(Conn(RemoteProtocol.Sftp), TrustAll, default);
        await RoundTrip(sftp, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task SftpKeyLoginAndHostKeyRules()
    {
        // When a key file is set, the Password field carries the key's passphrase instead of the
        // account password.
        var keyConn = Conn(RemoteProtocol.Sftp, password: Servers.KeyPassphrase);
        keyConn.PrivateKeyFile = servers.KeyFile;
        string? fingerprint = null;
        // Accepts the host key only for the expected address and port, and stores the fingerprint,
        // which must be non-empty after the connect.
        var trust = new RemoteTrust { HostKey = (host, port, fp) => { fingerprint = fp; return host == "127.0.0.1" && port == servers.SftpPort; } };
        using (var sftp = await SftpSource.ConnectAsync(keyConn, trust, default))
            Assert.Contains(await sftp.ListAsync("/home", false, false, default), e => e.Name == Servers.User);
        Assert.False(string.IsNullOrEmpty(fingerprint));

        // A host-key callback that returns false and a RemoteTrust with no callback at all must
        // both make the SFTP connect throw.
        await Assert.ThrowsAnyAsync<Exception>(() => SftpSource.ConnectAsync(Conn(RemoteProtocol.Sftp), new RemoteTrust { HostKey = (_, _, _) => false }, default));
        await Assert.ThrowsAnyAsync<Exception>(() => SftpSource.ConnectAsync(Conn(RemoteProtocol.Sftp), new RemoteTrust(), default));
    }
}
