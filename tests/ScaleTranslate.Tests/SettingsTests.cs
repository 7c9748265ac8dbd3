/*
 * Round-trips AppSettings through its JSON file and checks FileLog's daily file; both live under
 * the settings directory, which the test setup sends to a temporary folder.
 */
using System.IO.Ports;
using IxdeRix.App;
using IxdeRix.Bridge;

namespace IxdeRix.Tests;

/// <summary>Jobs 8 and 9: the direction and the setup are kept in settings.json.</summary>
public class SettingsTests
{
    [Fact]
    public void Save_then_Load_round_trips_with_enums_as_names_and_a_corrupt_file_gives_defaults()
    {
        var s = new AppSettings { Retning = BridgeConfig.Retning.Medlyt, AutoConnect = false, StartMinimized = true };
        s.WeightPort.PortName = "COM3";
        s.WeightPort.Parity = Parity.Odd;
        s.Identity.Serial = "0012345";
        s.Save();

        // Enums must be stored as their names, so the raw text is searched for the quoted names
        // and not for numbers.
        var json = File.ReadAllText(AppSettings.FilePath);
        Assert.Contains("\"Medlyt\"", json);
        Assert.Contains("\"Odd\"", json);

        var back = AppSettings.Load();
        Assert.Equal(BridgeConfig.Retning.Medlyt, back.Retning);
        Assert.False(back.AutoConnect);
        Assert.True(back.StartMinimized);
        Assert.Equal("COM3", back.WeightPort.PortName);
        Assert.Equal(Parity.Odd, back.WeightPort.Parity);
        Assert.Equal("0012345", back.Identity.Serial);

        // An enum name the type lacks makes the whole file unreadable, so Load is expected to
        // return fresh defaults and not keep the valid fields.
        File.WriteAllText(AppSettings.FilePath, json.Replace("\"Medlyt\"", "\"MettlerTilSics\""));
        var fallback = AppSettings.Load();
        Assert.Equal(BridgeConfig.Retning.SicsTilSbi, fallback.Retning);
        Assert.True(fallback.AutoConnect);
        Assert.Equal("", fallback.WeightPort.PortName);
    }

    [Fact]
    public void FileLog_appends_each_line_to_the_daily_file()
    {
        FileLog.Write("linje et");
        FileLog.Write("linje to");
        var lines = File.ReadAllLines(Path.Combine(AppSettings.Dir, "logs", $"{DateTime.Now:yyyy-MM-dd}.log"));
        // Indexes from the end, since other writes may already have put lines in the day's file.
        Assert.EndsWith("  linje et", lines[^2]);
        Assert.EndsWith("  linje to", lines[^1]);
    }
}
