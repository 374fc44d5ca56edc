// Stand-in for 32feet.NET 3.x and for a Bluetooth radio with the devices in its range.
// The file named by BLUETOOTH_STANDIN holds the radio's address on its first line, then
// "ADDRESS PORT NAME" a device, whose serial port service listens on 127.0.0.1:PORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private byte[] bytes;

        public static BluetoothAddress Parse(string s) {
            string hex = s.Replace(":", "");
            if (hex.Length != 12) throw new FormatException("Not a Bluetooth address: " + s);
            BluetoothAddress a = new BluetoothAddress();
            a.bytes = new byte[6];
            for (int i = 0; i < 6; i++) a.bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return a;
        }

        public byte[] ToByteArray() {
            return (byte[])bytes.Clone();
        }

        public override string ToString() {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public enum HardwareStatus { Unknown, Attached }

    public class BluetoothRadio
    {
        public static bool IsSupported { get { return null != PrimaryRadio; } }

        public static BluetoothRadio PrimaryRadio {
            get {
                string[] lines = Lines();
                if (null == lines) return null;
                return new BluetoothRadio { LocalAddress = BluetoothAddress.Parse(lines[0]) };
            }
        }

        /// <summary>
        /// Always reports Attached here, whereas the 32feet.NET radio reports the state of the real
        /// hardware.
        /// </summary>
        public HardwareStatus HardwareStatus { get { return HardwareStatus.Attached; } }

        public BluetoothAddress LocalAddress { get; private set; }

        internal static string[] Lines() {
            string file = Environment.GetEnvironmentVariable("BLUETOOTH_STANDIN");
            if (null == file || !File.Exists(file)) return null;
            return File.ReadAllLines(file).Where(l => "" != l.Trim()).ToArray();
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public string DeviceName { get; internal set; }
        public BluetoothAddress DeviceAddress { get; internal set; }
        internal int Port;
    }

    public class BluetoothClient
    {
        public Socket Client { get; private set; }

        public bool Connected { get { return Client.Connected; } }

        public BluetoothClient() {
            Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <summary>
        /// The authenticated, remembered, unknown and discoverableOnly flags are ignored here,
        /// unlike the 32feet.NET client, which filters what it returns by them.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly) {
            return Devices().Take(maxDevices).ToArray();
        }

        public void Connect(BluetoothAddress address, Guid service) {
            BluetoothDeviceInfo d = Devices().FirstOrDefault(x => x.DeviceAddress.ToString() == address.ToString());
            if (null == d) throw new SocketException((int)SocketError.TimedOut);
            Client.Connect(IPAddress.Loopback, d.Port);
        }

        public void Close() {
            Client.Close();
        }

        private static IEnumerable<BluetoothDeviceInfo> Devices() {
            string[] lines = BluetoothRadio.Lines();
            if (null == lines) return new BluetoothDeviceInfo[0];
            return lines.Skip(1).Select(l => l.Trim().Split(new[] { ' ' }, 3)).Select(p => new BluetoothDeviceInfo {
                DeviceAddress = BluetoothAddress.Parse(p[0]), Port = int.Parse(p[1]), DeviceName = p[2] });
        }
    }
}
