/*
 * Windows Forms dialog for entering and activating a license key through the shared LicenseManager
 * instance. The constructor shows the current license state, and clicking Aktiver or pressing
 * Enter runs the activation asynchronously. The message that comes back is shown in the status
 * label. On success it sets DialogResult to OK, which closes the dialog when it was opened with
 * ShowDialog, and sets Aktiveret so the caller can check the outcome.
 */
using IxdeRix.Licensing;

namespace IxdeRix.App;

/// <summary>
/// Licensdialog: indtast licensnoegle og aktiver den.
/// Viser ogsaa en eventuel eksisterende licens.
/// </summary>
public sealed class LicenseDialog : Form
{
    /// <summary>
    /// Upper casing converts typed and pasted text, so the key always reaches ActivateAsync in
    /// upper case.
    /// </summary>
    private readonly TextBox _key = new()
    {
        Width = 320,
        CharacterCasing = CharacterCasing.Upper,
        Font = new Font("Consolas", 10F),
    };
    private readonly Button _aktiver = new() { Text = "Aktiver", Width = 100, Height = 30 };
    /// <summary>
    /// A height of 0 with a fixed maximum width lets the auto-sized label wrap long messages
    /// instead of growing past the dialog.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(380, 0), ForeColor = Color.DimGray };

    public LicenseDialog()
    {
        Text = "Licens  ·  Dorrotro Scale Translate";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(420, 230);

        // If icon extraction fails, the form keeps its default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var tabel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16) };
        tabel.Controls.Add(new Label { Text = "Indtast din licensnoegle for at laase Scale Translate op.", AutoSize = true, Margin = new Padding(0, 0, 0, 10) });
        tabel.Controls.Add(new Label { Text = "Licensnoegle", AutoSize = true, ForeColor = Color.DimGray });
        _key.Margin = new Padding(0, 2, 0, 10);
        tabel.Controls.Add(_key);

        var rk = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 10) };
        rk.Controls.Add(_aktiver);
        tabel.Controls.Add(rk);

        tabel.Controls.Add(_status);
        Controls.Add(tabel);

        // The async lambda is fire-and-forget, so AktiverAsync catches its own exceptions rather
        // than letting them escape the event handler.
        _aktiver.Click += async (_, _) => await AktiverAsync();
        AcceptButton = _aktiver;

        VisNuvaerende();
    }

    private void VisNuvaerende()
    {
        // Viser en eventuel eksisterende licens og dens noegle.
        var status = LicenseManager.Instance.Current;
        if (status.Licensed)
        {
            _status.ForeColor = Color.ForestGreen;
            // For a temporary license the expiry is added only when ExpiresUtc has a value, and it
            // is shown in local time.
            _status.Text = status.IsPermanent
                ? "Denne maskine er licenseret (permanent)."
                : $"Denne maskine er licenseret (midlertidigt" +
                  $"{(status.ExpiresUtc is { } u ? $", til {u.ToLocalTime():d. MMM yyyy}" : "")}). " +
                  $"Laases permanent, naar betalingen er registreret.";
            _key.Text = status.Key;
        }
        else if (LicenseManager.Instance.IsRevoked)
        {
            _status.ForeColor = Color.Firebrick;
            _status.Text = "Licensen er spaerret. Kontakt Dorrotro.";
        }
    }

    private async Task AktiverAsync()
    {
        // Disabling the button blocks a second activation while one is still running; finally
        // turns it back on after success, failure or an exception.
        _aktiver.Enabled = false;
        _status.ForeColor = Color.DimGray;
        _status.Text = "Aktiverer ...";
        try
        {
            var (ok, besked) = await LicenseManager.Instance.ActivateAsync(_key.Text);
            _status.ForeColor = ok ? Color.ForestGreen : Color.Firebrick;
            _status.Text = besked;
            if (ok)
            {
                DialogResult = DialogResult.OK;
                Aktiveret = true;
            }
        }
        catch (Exception ex)
        {
            _status.ForeColor = Color.Firebrick;
            _status.Text = "Fejl: " + ex.Message;
        }
        finally
        {
            _aktiver.Enabled = true;
        }
    }

    /// <summary>
    /// Set to true only after a successful activation.
    /// </summary>
    public bool Aktiveret { get; private set; }
}
