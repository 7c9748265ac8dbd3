// Stand-in for the hhdvspkit COM library of HHD Virtual Serial Port Tools, a Windows driver that
// can't be had here. It makes no device: it only keeps the list of "ports" and their links in one
// small text file (one "port bridgePort" line each), so every process of the program sees the same
// pairs. Only the members the program calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace hhdvspkit;

public enum SerialPortType { SPT_UserPort }

public interface IBridgePortDevice
{
    uint port { get; }
    uint bridgePort { get; set; }
    bool isLocal { get; }
    void deleteDevice();
}

public class SerialPortLibraryClass
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "hhdvspkit", "ports.txt");

    public void installLicenseInMemory(byte[] license) { }

    /// <summary>All ports of the type as <see cref="IBridgePortDevice"/> objects, or null when there are none.</summary>
    public object? getPorts(SerialPortType type)
    {
        var ports = Read();
        return ports.Count == 0 ? null : ports.Select(kv => (object)new BridgePortDevice(kv.Key, kv.Value)).ToArray();
    }

    public IBridgePortDevice createBridgePort(int port, object? options)
    {
        var ports = Read();
        if (port <= 0 || ports.ContainsKey((uint)port))
            throw new InvalidOperationException($"COM{port} findes allerede eller er ugyldig.");
        ports[(uint)port] = 0;
        Write(ports);
        return new BridgePortDevice((uint)port, 0);
    }

    private static Dictionary<uint, uint> Read()
    {
        var ports = new Dictionary<uint, uint>();
        if (!File.Exists(FilePath)) return ports;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            var parts = line.Split(' ');
            if (parts.Length == 2 && uint.TryParse(parts[0], out var p) && uint.TryParse(parts[1], out var b))
                ports[p] = b;
        }
        return ports;
    }

    private static void Write(Dictionary<uint, uint> ports)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllLines(FilePath, ports.Select(kv => $"{kv.Key} {kv.Value}"));
    }

    private sealed class BridgePortDevice : IBridgePortDevice
    {
        private uint _bridgePort;

        public BridgePortDevice(uint port, uint bridgePort)
        {
            this.port = port;
            _bridgePort = bridgePort;
        }

        public uint port { get; }
        public bool isLocal => true;

        public uint bridgePort
        {
            get => _bridgePort;
            set
            {
                var ports = Read();
                if (!ports.ContainsKey(port)) throw new InvalidOperationException($"COM{port} findes ikke.");
                ports[port] = value;
                Write(ports);
                _bridgePort = value;
            }
        }

        public void deleteDevice()
        {
            var ports = Read();
            if (!ports.Remove(port)) throw new InvalidOperationException($"COM{port} findes ikke.");
            Write(ports);
        }
    }
}
