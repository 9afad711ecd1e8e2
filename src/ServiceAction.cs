/*
 * Names service actions with fixed values: None is zero, protocols one to nine.
 */
namespace GaldeLio.Core;

public enum ServiceAction
{
    None = 0,
    Ssh = 1,
    Sftp = 2,
    Telnet = 3,
    Ftp = 4,
    Rdp = 5,
    Vnc = 6,
    Http = 7,
    Https = 8,
    Smb = 9,
}
