/*
 * Runs a serial bridge between a scale port and a client port. It either translates between
 * Sartorius SBI and Mettler SICS or, in listen-in mode, forwards bytes unchanged. StartAsync opens
 * both channels and starts background loops on the thread pool. A weight loop polls the scale and
 * stores each parsed reading in _latest, and a client loop answers client commands from that
 * cached reading. The loops share only the volatile fields _latest and _streaming, plus direct
 * writes to the weight channel for zero and tare. Stop cancels the loops, disposes both channels
 * and clears the shared state, so Log and WeightUpdated can fire from loop threads.
 */
using System.Text;
using IxdeRix.Protocol;
using IxdeRix.Serial;

namespace IxdeRix.Bridge;

/// <summary>
/// Selve broen. Vaelger oversaettelsesretning ud fra indstillingerne:
///   Sartorius  ->  Mettler SICS   (Sartorius-vaegt laest af Mettler-klient)
///   Mettler    ->  Sartorius SBI  (Mettler-vaegt laest af Sartorius-klient)
/// Med Sladder taendt logges den raa trafik begge veje via Log.
/// </summary>
public sealed class BridgeEngine : IDisposable
{
    private readonly BridgeConfig _cfg;
    /// <summary>
    /// Created in StartAsync and set to null in Stop, so the zero and tare helpers and the loops
    /// read them into locals before use.
    /// </summary>
    private SerialChannel? _weight;
    private SerialChannel? _client;
    /// <summary>
    /// Linked to the caller's token, so either Stop or the outer token ends every loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Kept so Stop can wait for the loops before disposing the channels they use; listen-in mode
    /// starts no client loop.
    /// </summary>
    private Task? _weightLoop, _clientLoop;
    /// <summary>
    /// Newest reading, written by the weight loop and read by the client loop; null until the first
    /// reading arrives and again after Stop.
    /// </summary>
    private volatile WeightReading? _latest;
    /// <summary>
    /// Set by the SICS repeat commands and cleared by the immediate, stable, cancel and reset
    /// commands; while set, ServeSicsLoop pushes _latest about every 200 ms.
    /// </summary>
    private volatile bool _streaming;
    /// <summary>
    /// Applied to every parsed SBI reading before it is stored; the Mettler weight path does not
    /// use it.
    /// </summary>
    private readonly StabilityTracker _stab = new();

    public event Action<string>? Log;
    public event Action<WeightReading>? WeightUpdated;
    public event Action<bool>? RunningChanged;

    public bool Running { get; private set; }

    /// <summary>
    /// SLADDER-tilstand: logger al raa trafik. Standard er slukket; taendes kun
    /// midlertidigt, hvis der skal soeges fejl.
    /// </summary>
    public bool Sladder { get; set; }

    /// <summary>Raa trafik-logning, KUN naar Sladder er tændt.</summary>
    private void Raw(string dir, string s)
    {
        // The text is built only when Sladder is on, so with logging off each raw line costs just
        // this check.
        if (Sladder) L("[" + dir + "] " + Vis(s));
    }

    public BridgeEngine(BridgeConfig cfg) => _cfg = cfg;

    private void L(string s) => Log?.Invoke(s);

    /// <summary>
    /// Replaces CR and LF with visible markers, so a reply ending in CR LF shows as
    /// &lt;CR&gt;&lt;LF&gt; instead of splitting the log line.
    /// </summary>
    private static string Vis(string s) =>
        s.Replace("\r", "<CR>").Replace("\n", "<LF>");

    // ------------------------------------------------------------------
    // Start / stop
    // ------------------------------------------------------------------

    public async Task StartAsync(CancellationToken outerCt = default)
    {
        // Stops any earlier run first, so a second StartAsync cancels the old loops and releases
        // the old ports before opening new ones.
        Stop();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        var ct = _cts.Token;

        _weight = new SerialChannel(_cfg.WeightPort);
        _client = new SerialChannel(_cfg.ClientPort);

        L($"Aabner vaegt-port {_cfg.WeightPort} ...");
        // If an open throws, the exception reaches the caller before Running is set, and the
        // channel opened so far is released by the next Stop or Dispose.
        await _weight.OpenAsync(ct);
        L($"Aabner klient-port {_cfg.ClientPort} ...");
        await _client.OpenAsync(ct);

        // Running becomes true only after both ports are open, and Stop raises
        // RunningChanged(false) only when this point was reached.
        Running = true;
        RunningChanged?.Invoke(true);
        L($"Bro koerer: {RetningsTekst()}. Venter paa klient.");

        // Listen-in uses one loop that shuttles both directions; the translating modes need
        // separate weight and client loops that share _latest.
        if (_cfg.Direction == BridgeConfig.Retning.Medlyt)
        {
            _weightLoop = Task.Run(() => MonitorLoop(ct));
        }
        else
        {
            _weightLoop = Task.Run(() => WeightLoop(ct));
            _clientLoop = Task.Run(() => ClientLoop(ct));
        }
    }

    public void Stop()
    {
        // The token source is detached before cancelling, so a later Stop, including the one
        // inside StartAsync, finds nothing to cancel or dispose twice.
        var cts = _cts;
        _cts = null;
        try { cts?.Cancel(); } catch { }
        // Waits up to 1.5 seconds per loop so channels are not disposed under a loop still using
        // them; exceptions from the finished tasks are swallowed.
        try { _weightLoop?.Wait(1500); } catch { }
        try { _clientLoop?.Wait(1500); } catch { }
        try { cts?.Dispose(); } catch { }

        // Once the channels are set to null, ForwardZeroToWeight and ForwardTareToWeight return
        // without sending.
        _weight?.Dispose(); _weight = null;
        _client?.Dispose(); _client = null;
        // Clearing these keeps a later run from answering with a reading or a repeat mode left
        // over from this one.
        _latest = null;
        _streaming = false;

        // Lets Stop run when nothing was started, from Dispose or StartAsync, without a stray
        // event or log line.
        if (Running)
        {
            Running = false;
            RunningChanged?.Invoke(false);
            L("Bro stoppet.");
        }
    }

    // ------------------------------------------------------------------
    // Medlyt.
    //
    // Sender alt uaendret videre begge veje mellem klient og vaegt og logger
    // de raa bytes med baade ASCII og hex, uden nogen oversaettelse.
    // ------------------------------------------------------------------

    private async Task MonitorLoop(CancellationToken ct)
    {
        // Local copies keep this loop on the channels it started with even after Stop sets the
        // fields to null.
        var weight = _weight!;
        var client = _client!;
        L("Medlyt aktiv. Peg klient-softwaren paa den virtuelle port og koer en aflaesning.");

        while (!ct.IsCancellationRequested)
        {
            // Each pass drains whatever bytes have arrived and forwards them as one chunk; a
            // failed send is logged, the bytes are still logged, and the loop goes on.
            var fraKlient = client.TakeAllBytes();
            if (fraKlient.Length > 0)
            {
                try { weight.Send(fraKlient); } catch (Exception ex) { L("Kunne ikke sende til vaegt: " + ex.Message); }
                LogBytes("Klient -> Vaegt", fraKlient);
            }
            var fraVaegt = weight.TakeAllBytes();
            if (fraVaegt.Length > 0)
            {
                try { client.Send(fraVaegt); } catch (Exception ex) { L("Kunne ikke sende til klient: " + ex.Message); }
                LogBytes("Vaegt -> Klient", fraVaegt);
            }
            // Cancelling during this delay ends the loop with OperationCanceledException, which
            // the try around Stop's wait swallows.
            await Task.Delay(25, ct);
        }
    }

    private void LogBytes(string retning, byte[] data)
    {
        var tekst = new StringBuilder(data.Length);
        // Bytes 32 to 126 show as themselves and all others as a dot; for example bytes 0x53 0x0D
        // show as "S." beside the hex "53 0D".
        foreach (var b in data) tekst.Append(b is >= 32 and < 127 ? (char)b : '.');
        var hex = string.Join(' ', data.Select(b => b.ToString("X2")));
        L($"{retning} [{data.Length}]  {tekst}   |  {hex}");
    }

    private string RetningsTekst() => RetningsTekst(_cfg.Direction);

    /// <summary>
    /// Any value other than the two translating directions, Medlyt included, gets the listen-in
    /// label.
    /// </summary>
    public static string RetningsTekst(BridgeConfig.Retning retning) => retning switch
    {
        BridgeConfig.Retning.SbiTilSics => "Sartorius SBI  ->  Mettler SICS",
        BridgeConfig.Retning.SicsTilSbi => "Mettler SICS  ->  Sartorius SBI",
        _ => "Medlyt (log alt, ingen oversaettelse)"
    };

    // ==================================================================
    // Vaegt-siden
    // ==================================================================

    private async Task WeightLoop(CancellationToken ct)
    {
        // Cancellation ends the loop quietly; any other exception is logged and the weight loop
        // stops, while the client loop keeps answering from the last stored reading.
        try
        {
            // The scale speaks the source protocol of the chosen direction: SBI when translating
            // to SICS, SICS otherwise.
            if (_cfg.Direction == BridgeConfig.Retning.SbiTilSics)
                await ReadSartoriusLoop(ct);
            else
                await ReadMettlerLoop(ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { L("Vaegt-loekke fejl: " + ex.Message); }
    }

    private async Task ReadSartoriusLoop(CancellationToken ct)
    {
        var w = _weight!;
        // Spoerg til at starte med, og derefter kun naar der ikke er kommet data
        // et stykke tid.
        w.Send(SbiCodec.CmdPrint);
        // The poll clock starts at the first print command, so the first re-poll comes no sooner
        // than 450 ms later.
        long sidstePoll = Environment.TickCount64;
        // Starting at 0 makes the time since data exceed 700 ms until a reading arrives, so only
        // the 450 ms poll gap limits early polling.
        long sidsteData = 0;
        // Starting as stable means a scale already stable on its first reading triggers no
        // unsolicited send; only a later change from unstable to stable does.
        bool varStabil = true;

        while (!ct.IsCancellationRequested)
        {
            foreach (var raw in w.TakeCompleteLines())
            {
                Raw("vaegt->bro", raw);
                // Lines with no weight line, or that fail to parse, are skipped without touching
                // sidsteData, so they do not hold off polling.
                var line = SbiCodec.FindWeightLine(raw);
                if (line == null) continue;
                var parsed = SbiCodec.ParseLine(line);
                if (parsed == null) continue;
                _latest = _stab.Apply(parsed);
                sidsteData = Environment.TickCount64;
                WeightUpdated?.Invoke(_latest);

                // Naar vaegten gaar fra ustabil til stabil, sendes et stabilt
                // svar til klienten.
                if (_latest.Stable && !varStabil)
                {
                    // Read into a local because Stop on another thread can set _client to null.
                    var cl = _client;
                    if (cl != null) SendToClient(cl, SicsCodec.FormatWeight(_latest, allowDynamic: false));
                }
                varStabil = _latest.Stable;
            }

            var nu = Environment.TickCount64;
            // Polls only when the scale has been silent for more than 700 ms and the last poll is
            // over 450 ms old; with data at 1000 and a poll at 1300, a pass at 1740 waits (440 ms)
            // and one at 1760 sends.
            if (nu - sidsteData > 700 && nu - sidstePoll > 450)
            {
                w.Send(SbiCodec.CmdPrint);
                sidstePoll = nu;
            }
            await Task.Delay(50, ct);
        }
    }

    private async Task ReadMettlerLoop(CancellationToken ct)
    {
        var w = _weight!;
        // After this single SIR the loop only reads, and asks again only after 2 seconds pass
        // without a parsed reading.
        w.SendLine("SIR");
        long sidsteData = Environment.TickCount64;

        while (!ct.IsCancellationRequested)
        {
            foreach (var raw in w.TakeCompleteLines())
            {
                Raw("vaegt->bro", raw);
                if (SicsCodec.ParseWeight(raw) is { } reading)
                {
                    // Unlike the SBI path, SICS readings are stored as parsed, without the
                    // stability tracker.
                    _latest = reading;
                    sidsteData = Environment.TickCount64;
                    WeightUpdated?.Invoke(reading);
                }
            }
            // Clears stale input, resends SIR and resets sidsteData, so a silent scale is asked
            // again at most every 2 seconds.
            if (Environment.TickCount64 - sidsteData > 2000)
            {
                w.Clear();
                w.SendLine("SIR");
                sidsteData = Environment.TickCount64;
            }
            await Task.Delay(50, ct);
        }
    }

    // ==================================================================
    // Klient-siden
    // ==================================================================

    private async Task ClientLoop(CancellationToken ct)
    {
        try
        {
            // The client is served in the target protocol: SICS when the scale speaks SBI, SBI
            // otherwise.
            if (_cfg.Direction == BridgeConfig.Retning.SbiTilSics)
                await ServeSicsLoop(ct);   // Sartorius-vaegt -> Mettler-klient
            else
                await ServeSbiLoop(ct);    // Mettler-vaegt -> Sartorius-klient
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { L("Klient-loekke fejl: " + ex.Message); }
    }

    // ---------------- Mettler-klient ----------------

    private async Task ServeSicsLoop(CancellationToken ct)
    {
        var cl = _client!;
        long sidsteStream = 0;

        while (!ct.IsCancellationRequested)
        {
            foreach (var raw in cl.TakeCompleteLines())
            {
                // Blank lines are skipped so the default branch does not answer them with a syntax
                // error.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                Raw("Calibry->bro", raw);
                var cmd = SicsCodec.Parse(raw);
                // Each command is awaited in turn, so a stable-weight request (up to 8 seconds)
                // delays both later commands and repeat streaming.
                await HandleSicsCommand(cl, cmd, ct);
            }

            // sidsteStream starts at 0, so streaming sends at once; after a send at 5000 ms the
            // next comes on the first pass past 5200 ms.
            if (_streaming && Environment.TickCount64 - sidsteStream > 200)
            {
                var r = _latest;
                // With no reading yet nothing is sent, but the timer still restarts.
                if (r != null) SendToClient(cl, SicsCodec.FormatWeight(r, allowDynamic: true), ekko: false);
                sidsteStream = Environment.TickCount64;
            }
            await Task.Delay(20, ct);
        }
    }

    private async Task HandleSicsCommand(SerialChannel cl, SicsCodec.ParsedCommand cmd, CancellationToken ct)
    {
        switch (cmd.Kind)
        {
            case SicsCodec.Kind.Identify:
                // I0 returns the command list, and I14 an answer built from its parameter and the
                // configured serial; every other number is answered through IdentityFor.
                if (cmd.IdNumber == 0)
                    SendToClient(cl, SicsCodec.FormatCommandList());
                else if (cmd.IdNumber == 14)
                    SendToClient(cl, SicsCodec.FormatI14(ParseI14Param(cmd.Raw), _cfg.Identity.Serial));
                else
                    SendToClient(cl, SicsCodec.FormatId(cmd.IdNumber, IdentityFor(cmd.IdNumber)));
                break;

            case SicsCodec.Kind.SendImmediate:
                // Each single-reading request ends repeat streaming, so streaming does not resume
                // after the answer.
                _streaming = false;
                // Answers at once with the cached reading even if it is unstable; with no reading
                // yet the client gets the busy reply.
                SendToClient(cl, _latest is { } r0 ? SicsCodec.FormatWeight(r0, allowDynamic: true) : SicsCodec.Busy());
                break;
            case SicsCodec.Kind.SendStable:
                _streaming = false;
                // If no stable reading comes within 8 seconds, the last reading is still formatted
                // with allowDynamic false; busy is sent only when there is no reading at all.
                var stabil = await WaitForStable(ct, timeoutMs: 8000);
                SendToClient(cl, stabil is { } r1 ? SicsCodec.FormatWeight(r1, allowDynamic: false) : SicsCodec.Busy());
                break;
            case SicsCodec.Kind.SendRepeat:
                _streaming = true;
                break;
            // Handled the same as SendRepeat; the stream loop formats with allowDynamic true
            // either way.
            case SicsCodec.Kind.SendRepeatStable:
                _streaming = true;
                break;
            case SicsCodec.Kind.Cancel:
                _streaming = false;
                break;

            case SicsCodec.Kind.Zero:
            case SicsCodec.Kind.ZeroImmediate:
                // Forwarded to the scale and acknowledged at once, without waiting for any reply
                // from the scale.
                ForwardZeroToWeight();
                SendToClient(cl, SicsCodec.ZeroAck());
                break;

            case SicsCodec.Kind.Tare:
            case SicsCodec.Kind.TareImmediate:
                ForwardTareToWeight();
                // The acknowledgement carries a tare of 0 in the last reading's unit, or "g" when
                // there is none.
                SendToClient(cl, SicsCodec.TareAck(0m, _latest?.Unit ?? "g"));
                break;
            case SicsCodec.Kind.ClearTare:
                // SBI has no clear-tare command to forward, so TAC is answered as not executable.
                SendToClient(cl, "TAC I\r\n");
                break;

            case SicsCodec.Kind.Reset:
                _streaming = false;
                // Reset stops streaming and answers with the configured serial in an I4 reply.
                SendToClient(cl, SicsCodec.FormatId(4, _cfg.Identity.Serial));
                break;

            // Any other command kind gets the syntax error reply.
            default:
                SendToClient(cl, SicsCodec.SyntaxError());
                break;
        }
    }

    /// <summary>
    /// Vaelger hvilken identitets-streng der svarer paa en given I-kommando.
    /// </summary>
    private string IdentityFor(int n) => n switch
    {
        2  => _cfg.Identity.Model,    // Model name
        4  => _cfg.Identity.Serial,   // Serial number
        3  => _cfg.Identity.SoftwareVersion, // Software version
        11 => _cfg.Identity.Model,    // Weighing device name
        _  => string.IsNullOrEmpty(_cfg.Identity.Model) ? _cfg.Identity.Manufacturer : _cfg.Identity.Model,
    };

    // ---------------- Sartorius-klient ----------------

    private async Task ServeSbiLoop(CancellationToken ct)
    {
        var cl = _client!;
        while (!ct.IsCancellationRequested)
        {
            // Reads raw bytes rather than lines and matches the whole chunk as one command; a
            // chunk that matches nothing is only logged.
            var incoming = cl.TakeAllBytes();
            if (incoming.Length > 0)
            {
                Raw("klient->bro", Encoding.ASCII.GetString(incoming));
                var cmd = SbiCodec.MatchCommand(incoming);
                switch (cmd)
                {
                    case SbiCodec.Command.Print:
                        // Answered only once a reading exists; before that the client gets no
                        // reply.
                        if (_latest is { } r) SendToClient(cl, SbiCodec.FormatWeightLine(r));
                        break;
                    case SbiCodec.Command.Model:
                        // These label-and-value lines have the form IdentityProbe accepts from a
                        // real SBI scale.
                        SendToClient(cl, "Model   " + _cfg.Identity.Model + "\r\n");
                        break;
                    case SbiCodec.Command.Serial:
                        SendToClient(cl, "SerNo.  " + _cfg.Identity.Serial + "\r\n");
                        break;
                    case SbiCodec.Command.Tare:
                        // Forwarded to the scale with no reply to the client.
                        ForwardTareToWeight();
                        break;
                }
            }
            await Task.Delay(20, ct);
        }
    }

    // ==================================================================
    // Hjaelpere
    // ==================================================================

    private static int ParseI14Param(string raw)
    {
        // "I14 42 ..." -> 42
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Takes the second space-separated token, so "I14 2" gives 2; a missing or non-numeric
        // token falls back to 4.
        return parts.Length >= 2 && int.TryParse(parts[1], out var p) ? p : 4;
    }

    private async Task<WeightReading?> WaitForStable(CancellationToken ct, int timeoutMs)
    {
        // The deadline uses the millisecond tick counter, so wall-clock changes do not stretch or
        // cut the timeout.
        var slut = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < slut)
        {
            ct.ThrowIfCancellationRequested();
            var r = _latest;
            // Polls the cached reading every 40 ms; only the weight loop updates it, so this ends
            // early only while that loop runs.
            if (r is { Stable: true }) return r;
            await Task.Delay(40, ct);
        }
        // After the timeout the latest reading is returned even if unstable, or null if none has
        // arrived.
        return _latest; // bedste vi har
    }

    private void ForwardZeroToWeight()
    {
        // A local copy means a concurrent Stop cannot set it to null between the check and the
        // send; after Stop the command is dropped.
        var w = _weight;
        if (w == null) return;
        // Sent in the scale's own protocol: the SBI zero command for a Sartorius scale, a "Z" line
        // otherwise.
        if (_cfg.Direction == BridgeConfig.Retning.SbiTilSics)
            w.Send(SbiCodec.CmdZero);
        else
            w.SendLine("Z");
    }

    private void ForwardTareToWeight()
    {
        var w = _weight;
        if (w == null) return;
        // Same choice as for zero: the SBI tare command, or a "T" line for a Mettler scale.
        if (_cfg.Direction == BridgeConfig.Retning.SbiTilSics)
            w.Send(SbiCodec.CmdTare);
        else
            w.SendLine("T");
    }

    /// <summary>
    /// Logs before sending, so with Sladder on a reply shows in the log even if SendText throws.
    /// </summary>
    private void SendToClient(SerialChannel c, string s, bool ekko = true) { Raw("bro->Calibry", s); c.SendText(s); }

    /// <summary>
    /// Dispose only calls Stop, which copes with being called when nothing is running.
    /// </summary>
    public void Dispose() => Stop();
}
