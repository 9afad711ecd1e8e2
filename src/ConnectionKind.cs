/*
 * Names the connection kinds, each with an explicit value; no member takes 13, so Linux is 14.
 */
namespace GaldeLio.Core;

public enum ConnectionKind
{
    Ssh = 0,
    Sftp = 1,
    Ftp = 2,
    Telnet = 3,
    Rdp = 4,
    Vnc = 5,
    CloudCli = 6,
    CloudShell = 7,
    Web = 8,
    IpScan = 9,
    Kubernetes = 10,
    KubeShell = 11,
    Agent = 12,
    Linux = 14,
}
