/*
 * Starts socat to join two pseudo-terminals and waits until its links A and B appear in a fresh
 * temporary folder. Dispose stops socat and deletes the folder.
 */
using System.Diagnostics;

namespace ModbusLink.Tests;

/// <summary>
/// Two virtual serial ports that socat links like a null-modem cable, in a temporary folder.
/// </summary>
public sealed class SocatPair : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("modbuslink-").FullName;
    private readonly Process _socat;

    public string PortA => Path.Combine(_folder, "A");
    public string PortB => Path.Combine(_folder, "B");

    public SocatPair()
    {
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortA} pty,raw,echo=0,link={PortB}")
        {
            RedirectStandardError = true
        })!;
        var deadline = DateTime.Now.AddSeconds(10);
        while (!(File.Exists(PortA) && File.Exists(PortB)))
        {
            // Fails when socat exits early or when 10 s pass, putting socat's stderr in the
            // message.
            if (_socat.HasExited || DateTime.Now > deadline)
                throw new InvalidOperationException("socat did not link the ports: " + _socat.StandardError.ReadToEnd());
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if socat has already exited, and that exception is
        // ignored.
        try { _socat.Kill(); _socat.WaitForExit(); } catch (InvalidOperationException) { }
        _socat.Dispose();
        Directory.Delete(_folder, true);
    }
}
