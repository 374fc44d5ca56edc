/*
 * xUnit builds a new instance of this class for each test. The constructor writes a temporary
 * radio description: the radio address, a Sensor device served by a real loopback listener, and a
 * Silent device whose port has nothing listening on it. It then points BLUETOOTH_STANDIN at that
 * file. Dispose stops the listener, deletes the file and clears the variable. Parallel runs are
 * disabled because every test shares that process-wide variable, and some tests clear it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using InTheHand.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace btlib1.Tests
{
    public unsafe class BtLibraryTests : IDisposable
    {
        private const string Sensor = "0011223344AA";
        private const string Silent = "0011223344BB";
        private TcpListener device = new TcpListener(IPAddress.Loopback, 0);
        private string file = Path.GetTempFileName();

        public BtLibraryTests() {
            // Binding to port 0 picks a free port, and stopping the listener frees it again, so
            // connecting there is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            device.Start();
            // The radio address on the first line is the value MacAddrGivesTheRadiosBytes expects
            // byte by byte. "Silent one" keeps its space because device lines are split into at
            // most three parts.
            File.WriteAllLines(file, new[] { "00A0C91E2B3C",
                Sensor + " " + ((IPEndPoint)device.LocalEndpoint).Port + " Sensor",
                Silent + " " + ((IPEndPoint)closed.LocalEndpoint).Port + " Silent one" });
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", file);
        }

        public void Dispose() {
            device.Stop();
            File.Delete(file);
            Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", null);
        }

        /// <summary>
        /// The error goes through a local because the address of an out parameter cannot be taken
        /// without fixing it.
        /// </summary>
        private static BluetoothClient Connect(string address, out int error) {
            int e;
            BluetoothClient btc;
            fixed (char* a = address) btc = BtLibrary.connectBluetoothDevice(a, &e);
            error = e;
            return btc;
        }

        [Fact]
        public void SearchListsTheDevicesInRange() {
            char[] found = new char[100];
            fixed (char* f = found) {
                Assert.Equal(2, BtLibrary.searchBluetoothDevices(f, found.Length, null));
                // Each entry is name, "*|*", address, then "|*|".
                Assert.Equal("Sensor*|*0011223344AA|*|Silent one*|*0011223344BB|*|", new string(f));
                // Clearing the buffer is needed so the next string ends right after what the
                // shorter call writes, not in the previous text.
                Array.Clear(found, 0, found.Length);
                // With room for only six chars, only "Sensor" is written, yet the result is still
                // the device count, 2.
                Assert.Equal(2, BtLibrary.searchBluetoothDevices(f, 6, null));
                Assert.Equal("Sensor", new string(f));
                Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", null);
                // Without a radio description the search is expected to return -1.
                Assert.Equal(-1, BtLibrary.searchBluetoothDevices(f, found.Length, null));
            }
        }

        [Fact]
        public void ConnectReachesOnlyAListeningDevice() {
            int error;
            Assert.NotNull(Connect(Sensor, out error));
            Assert.Equal(0, error);
            Assert.Null(Connect(Silent, out error));
            // 10061 is the Winsock code for a refused connection. 10060 is the timeout the stub
            // client throws for an address that is not in the file.
            Assert.Equal(10061, error);
            Assert.Null(Connect("001122334455", out error));
            Assert.Equal(10060, error);
        }

        [Fact]
        public void SendReachesTheDevice() {
            int error;
            BluetoothClient btc = Connect(Sensor, out error);
            // The listener has already queued the connection, so accepting it here does not block.
            using (Socket remote = device.AcceptSocket()) {
                fixed (char* d = "hello") Assert.Equal(0, BtLibrary.sendDataToDevice(btc, d, 5, &error));
                Assert.Equal(0, error);
                byte[] got = new byte[5];
                Assert.Equal(5, remote.Receive(got));
                Assert.Equal("hello", Encoding.ASCII.GetString(got));
            }
        }

        [Fact]
        public void ReadGivesWhatTheDeviceSent() {
            int error;
            BluetoothClient btc = Connect(Sensor, out error);
            char[] data = new char[16];
            using (Socket remote = device.AcceptSocket())
            fixed (char* d = data) {
                // No data has been sent yet, so this read is expected to return 0 at once instead
                // of blocking.
                Assert.Equal(0, BtLibrary.readDataFromBluetooth(btc, d, data.Length));
                remote.Send(Encoding.ASCII.GetBytes("pong"));
                // Poll waits up to five seconds (the argument is in microseconds) for the four
                // bytes to arrive before reading.
                btc.Client.Poll(5000000, SelectMode.SelectRead);
                Assert.Equal(4, BtLibrary.readDataFromBluetooth(btc, d, data.Length));
                // The array began zeroed and only four chars were written, so the string stops at
                // "pong".
                Assert.Equal("pong", new string(d));
            }
        }

        [Fact]
        public void DisconnectEndsTheConnection() {
            int error;
            BluetoothClient btc = Connect(Sensor, out error);
            using (Socket remote = device.AcceptSocket()) {
                Assert.Equal(1, BtLibrary.bluetoothIsConnected(btc));
                BtLibrary.disconnectBluetoothDevice(btc);
                Assert.Equal(0, BtLibrary.bluetoothIsConnected(btc));
                // With the timeout set, Receive throws instead of hanging if the close never
                // arrives. A result of 0 means the peer closed the connection.
                remote.ReceiveTimeout = 5000;
                Assert.Equal(0, remote.Receive(new byte[1]));
            }
        }

        [Fact]
        public void MacAddrGivesTheRadiosBytes() {
            char[] mac = new char[6];
            fixed (char* m = mac) {
                Assert.Equal(6, BtLibrary.getDeviceMacAddr(m, mac.Length));
                Assert.Equal(new byte[] { 0x00, 0xA0, 0xC9, 0x1E, 0x2B, 0x3C }, Array.ConvertAll(mac, c => (byte)c));
                Environment.SetEnvironmentVariable("BLUETOOTH_STANDIN", null);
                Assert.Equal(-1, BtLibrary.getDeviceMacAddr(m, mac.Length));
            }
        }

        [Fact]
        public void TestShowsAMessageBox() {
            bool opened = false;
            // The background thread waits until a form opens, then closes it on that form's own
            // thread through Invoke and records that it appeared. Being a background thread, it
            // cannot keep the process alive.
            Thread closer = new Thread(() => {
                while (0 == Application.OpenForms.Count) Thread.Sleep(50);
                Form box = Application.OpenForms[0];
                box.Invoke(new Action(() => { opened = true; box.Close(); }));
            });
            closer.IsBackground = true;
            closer.Start();
            // test is expected to block until the box is closed and then return 0.
            Assert.Equal(0, BtLibrary.test(42));
            Assert.True(opened);
        }
    }
}
