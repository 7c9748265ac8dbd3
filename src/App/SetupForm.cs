/*
 * A modal settings dialog that edits a shared AppSettings object in place. The constructor builds
 * the controls, copies the current settings into them and then wires the buttons. Only the Gem
 * button writes the controls back and saves. Annuller closes without writing, though virtual-port
 * changes made meanwhile have already happened on the machine. The identity button probes the
 * scale on the chosen weight port. The two virtual-port buttons call HhdPortManager directly when
 * running as administrator, and otherwise relaunch this executable elevated with a command-line
 * argument.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using IxdeRix.Bridge;

namespace IxdeRix.App;

public sealed class SetupForm : Form
{
    /// <summary>
    /// The settings object passed in by the caller; only GemTilSettings changes it, so cancelling
    /// leaves it as it was.
    /// </summary>
    private readonly AppSettings _s;

    private readonly PortPanel _weightPort = new("Vaegt  (fysisk port)");
    /// <summary>
    /// Holds the port the bridge itself opens; OpretVirtuelPortAsync sets it to the pair's bridge
    /// end, while _broInfo shows the other end that outside software must use.
    /// </summary>
    private readonly PortPanel _clientPort = new("Virtuel port  (klient-software forbinder her)");
    private readonly Button _refresh = new() { Text = "Opdater porte", AutoSize = true, Height = 28 };

    private readonly Button _hent = new() { Text = "Hent identitet fra vaegt", AutoSize = true, Height = 28 };
    private readonly Button _stdVaerdier = new() { Text = "Saet anbefalede portvaerdier", AutoSize = true, Height = 28 };
    private readonly Button _opretBro = new() { Text = "Opret lokal bro (virtuel port)", AutoSize = true, Height = 28 };
    private readonly Button _fjernBro = new() { Text = "Fjern virtuel port", AutoSize = true, Height = 28, Margin = new Padding(8, 3, 0, 3) };
    /// <summary>
    /// Written by FyldFraSettings, OpretVirtuelPortAsync and FjernVirtuelPortAsync; the colour
    /// tells a fresh result (blue) from a neutral one (grey).
    /// </summary>
    private readonly Label _broInfo = new() { Text = "", AutoSize = true, ForeColor = Color.MediumBlue, Margin = new Padding(8, 7, 0, 0) };

    private readonly Label _idStatus = new()
    {
        Text = "",
        AutoSize = true,
        ForeColor = Color.DimGray,
        Margin = new Padding(8, 7, 0, 0),
    };

    private readonly TextBox _fabrikat = new();
    private readonly TextBox _model = new();
    private readonly TextBox _serienr = new();
    private readonly TextBox _version = new();

    private readonly CheckBox _autoConnect = new() { Text = "Find og forbind vaegten automatisk ved start", AutoSize = true };
    private readonly CheckBox _autoStart = new() { Text = "Start oversaettelsen automatisk, naar alt er klar", AutoSize = true };
    private readonly CheckBox _startMin = new() { Text = "Start skjult i proceslinjens statusfelt", AutoSize = true };
    private readonly CheckBox _winStart = new() { Text = "Start automatisk med Windows", AutoSize = true };

    public SetupForm(AppSettings settings)
    {
        _s = settings;

        Text = "Opsaetning  ·  Dorrotro Scale Translate";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(620, 540);
        // If the icon cannot be extracted from the executable, the exception is swallowed and the
        // form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // The layout must exist before FyldFraSettings, because filling writes into the panels and
        // text boxes that BuildLayout places.
        BuildLayout();
        FyldFraSettings();

        _refresh.Click += (_, _) => { _weightPort.RefreshPorts(); _clientPort.RefreshPorts(); };
        _stdVaerdier.Click += (_, _) => AnvendRetningsDefaults();
        // These are async lambdas on events, so the UI thread stays free while a probe or port
        // operation is awaited.
        _hent.Click += async (_, _) => await HentIdentitetAsync();
        _opretBro.Click += async (_, _) => await OpretVirtuelPortAsync();
        _fjernBro.Click += async (_, _) => await FjernVirtuelPortAsync();
    }

    private void BuildLayout()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(12),
        };
        // The dialog has a fixed 620×540 client size, so content taller than that is reached by
        // scrolling rather than by resizing.
        root.AutoScroll = true;

        // ---- Vaelg retning ----
        var retningRow = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = false, AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        retningRow.Controls.Add(new Label { Text = "Retning:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
        // The direction is shown as fixed text from the settings at build time; this dialog offers
        // no way to change it.
        retningRow.Controls.Add(new Label
        {
            Text = RetningsTekst(),
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(0, 8, 16, 0),
        });
        retningRow.Controls.Add(_stdVaerdier);
        retningRow.Controls.Add(_refresh);
        root.Controls.Add(retningRow);

        // ---- Porte side om side ----
        var portRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            Height = 240,
            Margin = new Padding(0, 4, 0, 0),
        };
        portRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        portRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _weightPort.Dock = DockStyle.Fill;
        _clientPort.Dock = DockStyle.Fill;
        _weightPort.Margin = new Padding(0, 0, 6, 0);
        _clientPort.Margin = new Padding(6, 0, 0, 0);
        portRow.Controls.Add(_weightPort);
        portRow.Controls.Add(_clientPort);
        root.Controls.Add(portRow);

        var broRow = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = false, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        broRow.Controls.Add(_opretBro);
        broRow.Controls.Add(_fjernBro);
        broRow.Controls.Add(_broInfo);
        root.Controls.Add(broRow);

        // ---- Identitet ----
        var identitet = new GroupBox { Text = "Identitet", Dock = DockStyle.Top, Height = 118, Margin = new Padding(0, 8, 0, 0) };
        var idInner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(8, 6, 8, 6) };
        idInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        idInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var idRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoSize = true };
        idRow.Controls.Add(_hent);
        idRow.Controls.Add(_idStatus);
        idInner.Controls.Add(idRow);

        var idt = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
        // Four equal 25% columns, one per identity field, filled left to right in the order Add is
        // called below.
        for (var i = 0; i < 4; i++) idt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        void Add(string label, TextBox box)
        {
            var cell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(3) };
            // Each cell stacks an 18-pixel caption row above a 26-pixel text box row.
            cell.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            cell.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            cell.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Color.DimGray });
            box.Dock = DockStyle.Fill;
            cell.Controls.Add(box);
            idt.Controls.Add(cell);
        }
        Add("Fabrikat", _fabrikat);
        Add("Model", _model);
        Add("Serienr.", _serienr);
        Add("Softwareversion", _version);
        idInner.Controls.Add(idt);
        identitet.Controls.Add(idInner);
        root.Controls.Add(identitet);

        // ---- Opstart ----
        var opstart = new GroupBox { Text = "Opstart", Dock = DockStyle.Top, Height = 118, Margin = new Padding(0, 8, 0, 0) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 6, 8, 6) };
        // The chained assignment gives all four check boxes the same 3-pixel top and bottom
        // spacing.
        _autoConnect.Margin = _autoStart.Margin = _startMin.Margin = _winStart.Margin = new Padding(0, 3, 0, 3);
        flow.Controls.Add(_autoConnect);
        flow.Controls.Add(_autoStart);
        flow.Controls.Add(_startMin);
        flow.Controls.Add(_winStart);
        opstart.Controls.Add(flow);
        root.Controls.Add(opstart);

        // ---- Gem / Annuller ----
        var knapper = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Height = 44, Padding = new Padding(0, 8, 0, 0) };
        // With DialogResult set, the Click handler runs first and the modal dialog then ends with
        // OK; Enter reaches the same path through AcceptButton.
        var gem = new Button { Text = "Gem", Width = 90, Height = 30, DialogResult = DialogResult.OK };
        gem.Click += (_, _) => GemTilSettings();
        var annuller = new Button { Text = "Annuller", Width = 90, Height = 30, DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };
        knapper.Controls.Add(gem);
        knapper.Controls.Add(annuller);

        AcceptButton = gem;
        CancelButton = annuller;

        // root is added before knapper, so the bottom-docked button strip takes its 44 pixels
        // first and the fill panel gets the rest.
        Controls.Add(root);
        Controls.Add(knapper);
    }

    // ------------------------------------------------------------------

    private string RetningsTekst() => _s.Retning == BridgeConfig.Retning.SicsTilSbi
        ? "Mettler  →  Sartorius"
        : "Sartorius  →  Mettler";

    /// <summary>
    /// Copies settings into the controls.
    /// </summary>
    private void FyldFraSettings()
    {
        // When no weight port name is stored, the direction's recommended serial values are put
        // into the panels before the stored port settings are loaded.
        if (string.IsNullOrEmpty(_s.WeightPort.PortName))
            AnvendRetningsDefaults();

        _weightPort.LoadFrom(_s.WeightPort);
        _clientPort.LoadFrom(_s.ClientPort);

        _fabrikat.Text = _s.Identity.Manufacturer;
        _model.Text = _s.Identity.Model;
        _serienr.Text = _s.Identity.Serial;
        _version.Text = _s.Identity.SoftwareVersion;

        _autoConnect.Checked = _s.AutoConnect;
        _autoStart.Checked = _s.AutoStartBridge;
        _startMin.Checked = _s.StartMinimized;
        // The check box shows what AutoStart currently reports, not the stored RunAtWindowsStartup
        // flag, so it reflects the real state even if the two differ.
        _winStart.Checked = AutoStart.IsEnabled();

        if (!string.IsNullOrEmpty(_s.ClientPort.PortName))
        {
            // The label shows the end outside software connects to; when ClientEndFor finds no
            // pair for the stored name and returns null, the stored name itself is shown.
            var klientEnde = HhdPortManager.ClientEndFor(_s.ClientPort.PortName) ?? _s.ClientPort.PortName;
            _broInfo.Text = $"Klient-software forbinder til:  {klientEnde}";
        }
    }

    private void GemTilSettings()
    {
        _s.WeightPort = _weightPort.ToSettings();
        _s.ClientPort = _clientPort.ToSettings();
        // A new IdentityConfig replaces the old one, with each field trimmed, so stray spaces
        // typed or probed are not saved.
        _s.Identity = new IdentityConfig
        {
            Manufacturer = _fabrikat.Text.Trim(),
            Model = _model.Text.Trim(),
            Serial = _serienr.Text.Trim(),
            SoftwareVersion = _version.Text.Trim(),
        };
        _s.AutoConnect = _autoConnect.Checked;
        _s.AutoStartBridge = _autoStart.Checked;
        _s.StartMinimized = _startMin.Checked;
        _s.RunAtWindowsStartup = _winStart.Checked;

        // The Windows start-up setting is applied when saving as well as stored, so the flag and
        // the actual state are written together.
        AutoStart.Set(_winStart.Checked);
        _s.Save();
    }

    /// <summary>
    /// Saetter baud/parity/stopbits til de typiske vaerdier for valgt retning.
    /// </summary>
    private void AnvendRetningsDefaults()
    {
        // Every setting is 9600 baud, 8 data bits, one stop bit and no handshake; only parity
        // differs. The Mettler side gets None and the Sartorius side gets Odd. For SicsTilSbi that
        // means weight None and client Odd, and the two are swapped for the other direction.
        if (_s.Retning == BridgeConfig.Retning.SicsTilSbi)
        {
            // Mettler haandholdte vaegte (klassisk MT-SICS, RS-232): ingen paritet, 1 stopbit
            _weightPort.SetDefaults(9600, Parity.None, 8, StopBits.One, Handshake.None);
            _clientPort.SetDefaults(9600, Parity.Odd, 8, StopBits.One, Handshake.None);
        }
        else
        {
            // Sartorius
            _weightPort.SetDefaults(9600, Parity.Odd, 8, StopBits.One, Handshake.None);
            _clientPort.SetDefaults(9600, Parity.None, 8, StopBits.One, Handshake.None);
        }
    }

    /// <summary>Soeger den forbundne vaegt med begge kommando-dialekter.</summary>
    private async Task HentIdentitetAsync()
    {
        var weightSettings = _weightPort.ToSettings();
        // The empty-port check comes before the button is disabled, so this early return needs no
        // re-enabling.
        if (string.IsNullOrWhiteSpace(weightSettings.PortName))
        {
            MessageBox.Show("Vaelg vaegt-porten foerst.");
            return;
        }

        // Disabling the button prevents a second probe from starting on the same port while one is
        // still running; the finally block re-enables it on every path after this point.
        _hent.Enabled = false;
        _idStatus.ForeColor = Color.DimGray;
        _idStatus.Text = "Henter fra vaegten ...";

        try
        {
            // One seven-second budget covers the whole probe, including trying both dialects.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            // The SBI dialect is tried first when the direction is SbiTilSics, since the scale on
            // the weight port is then the Sartorius one; fallback to the other dialect stays
            // allowed.
            var sbiFoerst = _s.Retning == BridgeConfig.Retning.SbiTilSics;
            var result = await IdentityProbe.ReadAsync(weightSettings, sbiFoerst, bothProtocols: true, cts.Token);

            // A null result means no dialect got an answer; the fields keep their current text so
            // nothing typed by hand is lost.
            if (result is null)
            {
                _idStatus.ForeColor = Color.Firebrick;
                _idStatus.Text = "Ingen vaegt svarede paa porten.";
                return;
            }

            _fabrikat.Text = result.Manufacturer;
            _model.Text = result.Model;
            _serienr.Text = result.Serial;
            _version.Text = result.SoftwareVersion;
            _idStatus.ForeColor = Color.ForestGreen;
            _idStatus.Text = $"Hentet fra {result.Manufacturer}.";
        }
        catch (Exception ex)
        {
            _idStatus.ForeColor = Color.Firebrick;
            _idStatus.Text = $"Fejl: {ex.Message}";
        }
        finally
        {
            _hent.Enabled = true;
        }
    }

    /// <summary>
    /// Opretter eller genbruger et HHD virtual port-par og peger klient-porten mod bridge-enden.
    /// </summary>
    private async Task OpretVirtuelPortAsync()
    {
        // This check sits outside the try block, so the button is never disabled when the driver
        // is missing.
        if (!HhdPortManager.IsInstalled)
        {
            MessageBox.Show("Den virtuelle port-driver er ikke installeret paa denne maskine.\n" +
                            "I den faerdige udgave pakkes driveren med i installeren.",
                "Virtuel port");
            return;
        }

        _opretBro.Enabled = false;
        try
        {
            // An existing pair is reused: a new one is created only when the driver lists none at
            // all.
            var par = HhdPortManager.ListPairs().FirstOrDefault();
            if (par is null)
            {
                var (broNr, klientNr) = HhdPortManager.FindFreeNumbers();
                // An administrator process creates the pair directly; otherwise an elevated copy
                // of the program does it and reports back only through its exit code.
                if (HhdPortManager.IsAdmin())
                {
                    par = HhdPortManager.CreatePair(broNr, klientNr);
                }
                else
                {
                    // ElevateSelf blocks for up to 25 seconds while waiting for the child, so it
                    // runs on a worker thread to keep the dialog responsive.
                    var ok = await Task.Run(() => ElevateSelf($"--create-port {broNr} {klientNr}"));
                    if (!ok)
                    {
                        MessageBox.Show("Kunne ikke oprette den virtuelle port.\n" +
                                        "Godkend administrator-vinduet, eller start programmet som administrator.",
                            "Virtuel port");
                        return;
                    }

                    // After an elevated create the new pair is looked up by its bridge end
                    // "COM{broNr}"; if the driver named it differently, the first listed pair is
                    // taken instead.
                    par = HhdPortManager.ListPairs().FirstOrDefault(p => p.BridgeEnd == $"COM{broNr}")
                          ?? HhdPortManager.ListPairs().FirstOrDefault();
                }
            }

            // Reached when CreatePair returned null or the elevated create left no pair to list.
            if (par is null)
            {
                MessageBox.Show("Virtuel port blev ikke fundet efter oprettelse.", "Virtuel port");
                return;
            }

            // The client panel gets the pair's bridge end; the change stays in the dialog until
            // Gem is pressed.
            _clientPort.SetPort(par.BridgeEnd);
            _broInfo.ForeColor = Color.MediumBlue;
            _broInfo.Text = $"Klient-software forbinder til:  {par.ClientEnd}";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kunne ikke klargoere den virtuelle port:\n{ex.Message}", "Virtuel port");
        }
        finally
        {
            _opretBro.Enabled = true;
        }
    }

    private async Task FjernVirtuelPortAsync()
    {
        if (!HhdPortManager.IsInstalled)
        {
            MessageBox.Show("Den virtuelle port-driver er ikke installeret paa denne maskine.", "Virtuel port");
            return;
        }

        // With no pairs there is nothing to confirm, so only the port list is refreshed and the
        // user is told.
        if (HhdPortManager.ListPairs().Count == 0)
        {
            _broInfo.ForeColor = Color.DimGray;
            _broInfo.Text = "Der er ingen virtuelle porte at fjerne.";
            _clientPort.RefreshPorts();
            return;
        }

        // Anything but Yes returns before the button is disabled, so nothing needs restoring.
        if (MessageBox.Show(
                "Fjern den virtuelle port?\n" +
                "Klient-software kan derefter ikke forbinde, foer du opretter en ny.",
                "Virtuel port",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        _fjernBro.Enabled = false;
        try
        {
            bool ok;
            if (HhdPortManager.IsAdmin())
            {
                // A non-negative result from DeleteAllBridges counts as success; a negative one
                // falls into the failure message below.
                ok = HhdPortManager.DeleteAllBridges() >= 0;
            }
            else
            {
                ok = await Task.Run(() => ElevateSelf("--delete-ports"));
            }

            if (!ok)
            {
                MessageBox.Show("Kunne ikke fjerne den virtuelle port.\n" +
                                "Godkend administrator-vinduet, eller start programmet som administrator.",
                    "Virtuel port");
                return;
            }

            // The port list is refreshed so the removed virtual ports drop out of the panel's
            // choices.
            _clientPort.RefreshPorts();
            _broInfo.ForeColor = Color.DimGray;
            _broInfo.Text = "Virtuel port fjernet.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Kunne ikke fjerne den virtuelle port:\n{ex.Message}", "Virtuel port");
        }
        finally
        {
            _fjernBro.Enabled = true;
        }
    }

    /// <summary>
    /// Gensstarter programmet som administrator med et skjult vindue — bruges til de faa
    /// handlinger der kraever adminrettigheder, mens resten kan foregaa ikke-elevated.
    /// </summary>
    private static bool ElevateSelf(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var p = Process.Start(psi);
            // Process.Start may return null when no new process object is available, which counts
            // as failure.
            if (p is null) return false;
            p.WaitForExit(25000);
            // If the child is still running after 25 seconds, HasExited is false and the call
            // reports failure, even though the child may still finish its work later.
            return p.HasExited && p.ExitCode == 0;
        }
        catch
        {
            return false; // brugeren afviste UAC-prompten, eller start fejlede
        }
    }
}
