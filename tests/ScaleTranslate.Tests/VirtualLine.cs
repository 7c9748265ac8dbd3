using System.Diagnostics;
using IxdeRix.Serial;

namespace IxdeRix.Tests;

/// <summary>
/// A socat pseudo-terminal pair standing in for a serial cable: the program opens Port (DIR/COMn),
/// the test plays the scale or the client software on Sim (DIR/SIMn).
/// </summary>
internal sealed class VirtualLine : IDisposable
{
    private static readonly string Dir = Directory.CreateTempSubdirectory("ptys-").FullName;
    private static int _count;
    private readonly Process _socat;

    public SerialPortSettings Port { get; }
    public SerialChannel Sim { get; }

    private VirtualLine(Process socat, string port, string sim)
    {
        _socat = socat;
        Port = new SerialPortSettings { PortName = port };
        Sim = new SerialChannel(new SerialPortSettings { PortName = sim });
    }

    public static async Task<VirtualLine> OpenAsync()
    {
        int n = Interlocked.Increment(ref _count);
        string port = Path.Combine(Dir, $"COM{n}"), sim = Path.Combine(Dir, $"SIM{n}");
        var socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={sim}");
        var line = new VirtualLine(socat, port, sim);
        try
        {
            await Until(() => File.Exists(port) && File.Exists(sim), "socat made no ptys");
            await line.Sim.OpenAsync();
            return line;
        }
        catch
        {
            line.Dispose();
            throw;
        }
    }

    /// <summary>Waits for a condition with a generous timeout; the shared machines are slow.</summary>
    public static async Task Until(Func<bool> ok, string what, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!ok())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException(what);
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        Sim.Dispose();
        try { _socat.Kill(); _socat.WaitForExit(5000); } catch { }
        _socat.Dispose();
    }
}
