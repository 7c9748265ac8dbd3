/*
 * Holds the settings one bridge run reads: the translation direction, serial settings for the
 * scale side and the client side, and the identity strings reported to clients.
 */
using IxdeRix.Serial;

namespace IxdeRix.Bridge;

public sealed class IdentityConfig
{
    public string Manufacturer { get; set; } = "";
    public string Model        { get; set; } = "";
    public string Serial       { get; set; } = "";
    public string SoftwareVersion { get; set; } = "";
}

public sealed class BridgeConfig
{
    public enum Retning { SbiTilSics, SicsTilSbi, Medlyt }
    public Retning              Direction    { get; set; } = Retning.SbiTilSics;
    public SerialPortSettings   WeightPort   { get; set; } = new();
    public SerialPortSettings   ClientPort   { get; set; } = new();
    public IdentityConfig       Identity     { get; set; } = new();
}
