using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TalvaTor.Backend.Tests;

/// <summary>
/// A dovecot IMAP server on 127.0.0.1 and a free port, started through stubs/imap/setup-dovecot.sh
/// (needs the dovecot-imapd package) and stopped on dispose.
/// </summary>
public sealed class ImapServer : IDisposable
{
    public const string User = "talvator", Password = "talvator";
    public int Port { get; }
    private readonly string _dir = Directory.CreateTempSubdirectory("talvator-imap-").FullName;

    public ImapServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/imap/setup-dovecot.sh"))) root = Path.GetDirectoryName(root)!;
        Run("bash", $"\"{Path.Combine(root, "stubs/imap/setup-dovecot.sh")}\" {Port} \"{_dir}\" {User} {Password}");
    }

    public void Dispose() => Run("dovecot", $"-c \"{_dir}/dovecot.conf\" stop");

    private static void Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {args}: {err}");
    }
}
