using System.Text;
using IxdeRix.Serial;

namespace IxdeRix.Tests;

/// <summary>
/// Plays a scale on a line's Sim end: keeps all it receives, answers each command (an SBI
/// ESC sequence or a CRLF line) through Answer, and repeats Stream every 100 ms while it is set.
/// </summary>
internal sealed class FakeDevice : IDisposable
{
    private readonly SerialChannel _sim;
    private readonly Func<FakeDevice, string, string?> _answer;
    private readonly CancellationTokenSource _cts = new();
    private readonly StringBuilder _received = new();
    private readonly Task _loop;

    public volatile string? Stream;

    public FakeDevice(SerialChannel sim, Func<FakeDevice, string, string?> answer)
    {
        _sim = sim;
        _answer = answer;
        _loop = Task.Run(Loop);
    }

    public string Received { get { lock (_received) return _received.ToString(); } }

    private async Task Loop()
    {
        var pending = "";
        long lastStream = 0;
        while (!_cts.IsCancellationRequested)
        {
            var text = Encoding.ASCII.GetString(_sim.TakeAllBytes());
            lock (_received) _received.Append(text);
            pending += text;
            while (NextCommand(ref pending) is { } cmd)
                if (_answer(this, cmd) is { } reply) _sim.SendText(reply);
            if (Stream is { } s && Environment.TickCount64 - lastStream >= 100)
            {
                _sim.SendText(s);
                lastStream = Environment.TickCount64;
            }
            await Task.Delay(20);
        }
    }

    private static string? NextCommand(ref string pending)
    {
        if (pending.StartsWith('\u001b'))
        {
            int len = pending.Length > 1 && pending[1] == 'P' ? 2 : 4;
            if (pending.Length < len) return null;
            var esc = pending[..len];
            pending = pending[len..];
            return esc;
        }
        int nl = pending.IndexOf("\r\n", StringComparison.Ordinal);
        if (nl < 0) return null;
        var line = pending[..nl];
        pending = pending[(nl + 2)..];
        return line;
    }

    public void Dispose()
    {
        _cts.Cancel();
        _loop.Wait(5000);
    }
}
