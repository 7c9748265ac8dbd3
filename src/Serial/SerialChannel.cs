using System.IO.Ports;
using System.Text;

namespace IxdeRix.Serial;

/// <summary>
/// Indstillingerne for en COM-port, som de vælges i programmet.
/// </summary>
public sealed class SerialPortSettings
{
    public string PortName  { get; set; } = "";
    public int BaudRate     { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.None;
    public int DataBits     { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Handshake Handshake { get; set; } = Handshake.None;

    public override string ToString()
    {
        // Parity maps to its usual short letter; any value not listed (Space) falls through to
        // 'S'.
        char p = Parity == Parity.None ? 'N'
              : Parity == Parity.Even  ? 'E'
              : Parity == Parity.Odd   ? 'O'
              : Parity == Parity.Mark  ? 'M' : 'S';
        string s = StopBits == StopBits.Two ? "2"
                 : StopBits == StopBits.OnePointFive ? "1.5" : "1";
        // For example, "COM3 • 9600 8N1" for the defaults on COM3.
        return $"{PortName} • {BaudRate} {DataBits}{p}{s}";
    }

    /// <summary>
    /// A field-by-field copy, so editing the copy leaves the original unchanged.
    /// </summary>
    public SerialPortSettings Clone() => new SerialPortSettings
    {
        PortName = PortName, BaudRate = BaudRate, Parity = Parity,
        DataBits = DataBits, StopBits = StopBits, Handshake = Handshake
    };
}

/// <summary>
/// En enkelt åben COM-port med en tilhørende byte-buffer.
/// </summary>
public sealed class SerialChannel : IDisposable
{
    private readonly SerialPortSettings _settings;
    private SerialPort? _port;
    private readonly List<byte> _buffer = new();
    private readonly object _lock = new();

    public SerialChannel(SerialPortSettings settings) => _settings = settings;

    public string PortName => _settings.PortName;
    public bool IsOpen => _port?.IsOpen == true;

    /// <summary>Åbner porten forsigtigt: kort forsøg, evt. en genåbning,
    /// og en timeout, hvis et driver-kald hænger.</summary>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        var port = new SerialPort(_settings.PortName, _settings.BaudRate,
                                  _settings.Parity, _settings.DataBits, _settings.StopBits)
        {
            DtrEnable     = true,
            RtsEnable     = true,
            Handshake     = _settings.Handshake,
            ReadTimeout   = 1000,
            WriteTimeout  = 1000,
            Encoding      = Encoding.ASCII
        };
        // Attached before Open so no early data event is missed.
        port.DataReceived += OnData;
        _port = port;

        // Two open attempts in total, each bounded to 2000 ms, 200 ms apart; after the second
        // failure an IOException is thrown.
        for (int forsoeg = 0; ; )
        {
            // Open runs on a worker task so a hanging driver call cannot block beyond the 2000 ms
            // wait.
            var openTask = Task.Run(() =>
            {
                try { port.Open(); }
                catch { }
            });
            // The port itself says whether it opened, so an earlier attempt that outran its wait
            // and opened the port meanwhile counts too.
            await Task.WhenAny(openTask, Task.Delay(2000, ct));
            if (port.IsOpen)
                return;
            if (++forsoeg >= 2)
                throw new IOException("Kunne ikke aabne " + _settings.PortName);
            await Task.Delay(200, ct);
        }
    }

    public event Action? DataArrived;

    private void OnData(object? sender, SerialDataReceivedEventArgs e)
    {
        var port = _port;
        // Events can still arrive during or after Dispose; a closed or cleared port ends the
        // handler quietly.
        if (port is null || !port.IsOpen) return;
        try
        {
            // Read and append under one lock: readers take and clear the buffer from other
            // threads, and handlers may run side by side, so a read outside it could append out
            // of order.
            lock (_lock)
            {
                int n = port.BytesToRead;
                if (n <= 0) return;
                var tmp = new byte[n];
                int read = port.Read(tmp, 0, n);
                if (read <= 0) return;
                for (int i = 0; i < read; i++) _buffer.Add(tmp[i]);
            }
            // Raised outside the lock so handlers can call back into Take or Snapshot without
            // deadlock.
            DataArrived?.Invoke();
        }
        catch { /* ignorer */ }
    }

    public void Clear() { lock (_lock) _buffer.Clear(); }

    public byte[] Snapshot() { lock (_lock) return _buffer.ToArray(); }
    public string SnapshotText() => Encoding.ASCII.GetString(Snapshot());

    public byte[] TakeAllBytes()
    {
        // Copy and clear in one lock, so no byte arriving in between is lost or returned twice.
        lock (_lock) { var r = _buffer.ToArray(); _buffer.Clear(); return r; }
    }

    /// <summary>Tager de linjer, der er komplette (slutter på CR/LF) og fjerner dem i bufferen.</summary>
    public List<string> TakeCompleteLines()
    {
        lock (_lock)
        {
            var text = Encoding.ASCII.GetString(_buffer.ToArray());
            // Cuts at the last CR or LF; a trailing partial line stays in the buffer for the next
            // call.
            int last = Math.Max(text.LastIndexOf('\n'), text.LastIndexOf('\r'));
            if (last < 0) return new List<string>();
            var chunk = text[..(last + 1)];
            // ASCII decoding maps one byte to one char, so the chunk length equals the bytes
            // consumed.
            int used = Math.Min(chunk.Length, _buffer.Count);
            _buffer.RemoveRange(0, used);
            // Empty entries are dropped, so blank lines and split CRLF pairs give no empty
            // strings.
            return chunk.Split(new[] { "\r\n", "\n", "\r" },
                              StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    public void Send(byte[] data) => _port?.Write(data, 0, data.Length);
    public void SendText(string s) => Send(Encoding.ASCII.GetBytes(s));
    public void SendLine(string cmd) => Send(Encoding.ASCII.GetBytes(cmd + "\r\n"));

    /// <summary>Venter til bufferen indeholder det forløb, der matcher.</summary>
    public async Task<string> WaitForTextAsync(Func<string, bool> ok, int timeoutMs,
                                               CancellationToken ct)
    {
        long start = Environment.TickCount64;
        // Polls every 40 ms; on timeout the current buffer text is returned rather than an
        // exception.
        while (Environment.TickCount64 - start < timeoutMs)
        {
            ct.ThrowIfCancellationRequested();
            var t = SnapshotText();
            if (t.Length > 0 && ok(t)) return t;
            await Task.Delay(40, ct);
        }
        return SnapshotText();
    }

    public void Dispose()
    {
        var p = _port;
        // Cleared first so a late OnData sees null and returns.
        _port = null;
        if (p is null) return;
        try { p.DataReceived -= OnData; } catch { }
        try { if (p.IsOpen) p.Close(); } catch { }
        try { p.Dispose(); } catch { }
    }
}
