/*
 * Runs real FTP/FTPS and SFTP server processes for the remote tests and stops them again. The
 * constructor writes every key, certificate and configuration file into Dir, starts vsftpd and
 * then sshd as child processes, and blocks until both ports accept connections. Tests read User,
 * the ports, Home and KeyFile from it. Dispose kills the process trees and removes Dir.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NeoFiles.Core.Tests;

/// <summary>
/// vsftpd (FTP and explicit FTPS with a self-signed certificate) and sshd (SFTP) on free
/// loopback ports, each with its own configuration in a temporary folder; the user and its
/// password are made by test.sh.
/// </summary>
public sealed class Servers : IDisposable
{
    /// <summary>
    /// KeyPassphrase protects the client key generated below; a key login sends it in place of the
    /// account password.
    /// </summary>
    public const string User = "neofiles", Password = "neofiles-test", KeyPassphrase = "schluessel";
    public string Dir { get; } = Directory.CreateTempSubdirectory("neofiles-servers-").FullName;
    /// <summary>
    /// Each port is chosen once per fixture instance and used both in the server configurations and
    /// by every test connection.
    /// </summary>
    public int FtpPort { get; } = FreePort();
    public int SftpPort { get; } = FreePort();
    public string KeyFile => Path.Combine(Dir, "user_key");
    public string Home => "/home/" + User;
    private readonly List<Process> _servers = [];

    public Servers()
    {
        // 0b111_101_101 gives the owner full access and gives group and others read and execute,
        // so other accounts can traverse and read the folder.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Dir, (UnixFileMode)0b111_101_101);
        // anon becomes the root of anonymous FTP sessions and holds only willkommen.txt; empty is
        // passed to vsftpd as secure_chroot_dir.
        var anon = Directory.CreateDirectory(Path.Combine(Dir, "anon")).FullName;
        File.WriteAllText(Path.Combine(anon, "willkommen.txt"), "anonym");
        var empty = Directory.CreateDirectory(Path.Combine(Dir, "empty")).FullName;

        using var rsa = RSA.Create(2048);
        // The subject CN=neofiles-test is the text the FTPS trust test looks for in the
        // certificate description.
        var request = new CertificateRequest("CN=neofiles-test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity window starts a day back and ends two days ahead of now.
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(2));
        File.WriteAllText(Path.Combine(Dir, "cert.pem"), cert.ExportCertificatePem());
        File.WriteAllText(Path.Combine(Dir, "key.pem"), rsa.ExportRSAPrivateKeyPem());
        // background=NO keeps vsftpd in the foreground, so the started process is the server that
        // Dispose kills. SSL is enabled but not forced for local users, so plain FTP and explicit
        // FTPS both work on one port.
        File.WriteAllText(Path.Combine(Dir, "vsftpd.conf"), $"""
            listen=YES
            listen_ipv6=NO
            listen_address=127.0.0.1
            listen_port={FtpPort}
            background=NO
            anonymous_enable=YES
            anon_root={anon}
            no_anon_password=YES
            local_enable=YES
            write_enable=YES
            local_umask=022
            pasv_address=127.0.0.1
            pam_service_name=vsftpd
            secure_chroot_dir={empty}
            seccomp_sandbox=NO
            isolate=NO
            isolate_network=NO
            ssl_enable=YES
            allow_anon_ssl=NO
            force_local_logins_ssl=NO
            force_local_data_ssl=NO
            require_ssl_reuse=NO
            ssl_ciphers=HIGH
            rsa_cert_file={Dir}/cert.pem
            rsa_private_key_file={Dir}/key.pem

            """);
        Start("/usr/sbin/vsftpd", Path.Combine(Dir, "vsftpd.conf"));

        // The host key has an empty passphrase so that sshd can load it unattended; the client key
        // is protected with KeyPassphrase.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(Dir, "host_key"));
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", KeyPassphrase, "-f", KeyFile);
        // The client's public key becomes the only authorized key, and StrictModes no lets sshd
        // use files in this temporary folder.
        File.Copy(KeyFile + ".pub", Path.Combine(Dir, "authorized_keys"));
        // sshd needs this privilege separation directory to exist before it starts.
        Directory.CreateDirectory("/run/sshd");
        File.WriteAllText(Path.Combine(Dir, "sshd_config"), $"""
            Port {SftpPort}
            ListenAddress 127.0.0.1
            HostKey {Dir}/host_key
            PidFile {Dir}/sshd.pid
            AuthorizedKeysFile {Dir}/authorized_keys
            StrictModes no
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            PubkeyAuthentication yes
            UsePAM no
            Subsystem sftp internal-sftp

            """);
        // -D keeps sshd in the foreground and -e sends its log to standard error, which Start
        // drains.
        Start("/usr/sbin/sshd", "-D", "-e", "-f", Path.Combine(Dir, "sshd_config"));
        // Both servers are started before either wait, so their startups overlap.
        WaitForPort(FtpPort);
        WaitForPort(SftpPort);
    }

    /// <summary>
    /// Binding port 0 makes the OS choose a free loopback port; the listener is stopped at once so
    /// that a server can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static ProcessStartInfo Info(string file, string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    private void Start(string file, params string[] args)
    {
        var p = Process.Start(Info(file, args))!;
        // The redirected output is read asynchronously and thrown away, so a full pipe cannot
        // block the server.
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        _servers.Add(p);
    }

    /// <summary>
    /// Runs a tool to completion and throws with its error output on a non-zero exit code.
    /// </summary>
    private static void Run(string file, params string[] args)
    {
        using var p = Process.Start(Info(file, args))!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file}: {p.StandardError.ReadToEnd()}");
    }

    /// <summary>
    /// Makes up to 100 attempts 100 ms apart, about ten seconds in all, before giving up.
    /// </summary>
    private static void WaitForPort(int port)
    {
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var c = new TcpClient();
                c.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException($"Server auf Port {port} startet nicht.");
    }

    public void Dispose()
    {
        foreach (var p in _servers)
        {
            // Kill(true) ends the whole process tree; an InvalidOperationException is ignored so
            // the remaining servers are still stopped and disposed.
            try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        // If the folder can't be deleted (IOException), it is left behind instead of failing the
        // run.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
