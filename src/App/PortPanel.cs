/*
 * A Windows Forms group box where the user picks serial-port settings from six drop-down lists,
 * and which converts them to and from SerialPortSettings. The constructor fills fixed choice
 * lists, lays them out as label/control rows and then lists the present COM ports. LoadFrom and
 * SetDefaults select items by value, and ToSettings reads them back, filling in defaults for
 * anything unselected. Baud and data bits are stored as boxed ints, and the other lists as
 * enum-name strings, so a value only matches an item when its type agrees.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using IxdeRix.Serial;

namespace IxdeRix.App
{
    public sealed class PortPanel : GroupBox
    {
        /// <summary>
        /// DropDownList stops free typing, so SelectedItem can only be one of Items or null.
        /// </summary>
        private readonly ComboBox _com = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _baud = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _data = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _parity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _stop = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _handshake = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        public PortPanel(string title)
        {
            Text = title;
            var t = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 6,
                Padding = new Padding(8, 6, 8, 6)
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // These are boxed ints, so SelectedItem = 9600 matches by value, but a string "9600"
            // would not.
            _baud.Items.AddRange(new object[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 });
            _data.Items.AddRange(new object[] { 7, 8 });
            // The strings match the enum member names, so enum ToString when selecting and
            // Enum.TryParse in ToSettings round-trip.
            _parity.Items.AddRange(new object[] { "None", "Odd", "Even", "Mark", "Space" });
            _stop.Items.AddRange(new object[] { "One", "OnePointFive", "Two" });
            _handshake.Items.AddRange(new object[] { "None", "XOnXOff", "RequestToSend", "RequestToSendXOnXOff" });

            Row("COM-port", _com);
            Row("Baud", _baud);
            Row("Databit", _data);
            Row("Paritet", _parity);
            Row("Stopbit", _stop);
            Row("Handshake", _handshake);

            Controls.Add(t);
            RefreshPorts();

            // The table fills its cells in the order they are added, so each call puts the label
            // in column 0 and the control in column 1 of the next row.
            void Row(string label, Control c)
            {
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0) });
                c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                c.Margin = new Padding(0);
                t.Controls.Add(c);
            }
        }

        /// <summary>
        /// Unlike LoadFrom, this applies no fallback when a value is not in a list.
        /// </summary>
        public void SetDefaults(int baud, Parity parity, int dataBits, StopBits stop, Handshake handshake)
        {
            _baud.SelectedItem = baud;
            _data.SelectedItem = dataBits;
            _parity.SelectedItem = parity.ToString();
            _stop.SelectedItem = stop.ToString();
            _handshake.SelectedItem = handshake.ToString();
        }

        public void RefreshPorts()
        {
            // The previous choice is remembered, and it is kept only if that port is still listed;
            // otherwise the first port is selected.
            var selected = _com.SelectedItem as string;
            _com.Items.Clear();
            // Only names starting with "COM" (any case) are kept, sorted by NaturalKey so that
            // COM3 comes before COM10.
            foreach (var p in SerialPort.GetPortNames().Where(p => p.StartsWith("COM", StringComparison.OrdinalIgnoreCase)).OrderBy(NaturalKey))
                _com.Items.Add(p);

            if (selected != null && _com.Items.Contains(selected)) _com.SelectedItem = selected;
            else if (_com.Items.Count > 0) _com.SelectedIndex = 0;
        }

        private static string NaturalKey(string com)
        {
            // "COM10" gives "0010" and "COM3" gives "0003", so they sort numerically. A name
            // without digits parses "" and fails, so it sorts by its own name.
            if (!int.TryParse(new string(com.Where(char.IsDigit).ToArray()), out var n)) return com;
            return n.ToString("D4");
        }

        /// <summary>
        /// Empty selections become "", 9600, 8, None, One and None.
        /// </summary>
        public SerialPortSettings ToSettings() => new()
        {
            PortName = _com.SelectedItem as string ?? "",
            BaudRate = _baud.SelectedItem is int b ? b : 9600,
            DataBits = _data.SelectedItem is int d ? d : 8,
            Parity = Enum.TryParse<Parity>(_parity.SelectedItem as string, out var pa) ? pa : Parity.None,
            StopBits = Enum.TryParse<StopBits>(_stop.SelectedItem as string, out var st) ? st : StopBits.One,
            Handshake = Enum.TryParse<Handshake>(_handshake.SelectedItem as string, out var hs) ? hs : Handshake.None
        };

        public string SelectedPort => _com.SelectedItem as string ?? "";

        public void LoadFrom(SerialPortSettings s)
        {
            // SetPort adds a saved port even if it is absent now, so the configuration keeps it
            // selectable.
            SetPort(s.PortName);
            _baud.SelectedItem = s.BaudRate;
            _data.SelectedItem = s.DataBits;
            _parity.SelectedItem = s.Parity.ToString();
            _stop.SelectedItem = s.StopBits.ToString();
            _handshake.SelectedItem = s.Handshake.ToString();
            // Fallback om item ikke findes i listen (gør formularen "robust" ved gammel config)
            if (_baud.SelectedItem == null) _baud.SelectedItem = 9600;
            if (_data.SelectedItem == null) _data.SelectedItem = 8;
            if (_parity.SelectedItem == null) _parity.SelectedItem = "None";
            if (_stop.SelectedItem == null) _stop.SelectedItem = "One";
            if (_handshake.SelectedItem == null) _handshake.SelectedItem = "None";
        }

        public void SetPort(string com)
        {
            // A null or empty name leaves the current selection unchanged.
            if (string.IsNullOrEmpty(com)) return;
            // A port added here disappears at the next RefreshPorts if the system does not list
            // it.
            if (!_com.Items.Contains(com)) _com.Items.Add(com);
            _com.SelectedItem = com;
        }
    }
}
