/*
 * Supported remote protocols: plain FTP, explicit and implicit FTPS, and SFTP.
 */
namespace NeoFiles.Core.Remote;

public enum RemoteProtocol { Ftp, FtpsExplicit, FtpsImplicit, Sftp }
