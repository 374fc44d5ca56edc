/*
 * Runs the BtLibrary calls once against whatever radio is present. It prints the local radio
 * address, then searches for devices in range. It connects to each device found, sends one line,
 * reads the reply and disconnects. Finally it calls test with the device count. The search result
 * is a list of "name*|*address" entries, each ending in "|*|".
 */
using System;
using System.Threading;
using InTheHand.Net.Sockets;

namespace btlib1.Example
{
    public unsafe class Program
    {
        public static void Main() {
            char[] mac = new char[6];
            // Each of the six chars holds one byte of the radio address, which is why they are
            // cast to bytes for printing.
            fixed (char* m = mac) BtLibrary.getDeviceMacAddr(m, mac.Length);
            Console.WriteLine("local radio: " + BitConverter.ToString(Array.ConvertAll(mac, c => (byte)c)));

            char[] found = new char[1024];
            int count;
            string list;
            fixed (char* f = found) {
                count = BtLibrary.searchBluetoothDevices(f, found.Length, null);
                // The buffer starts zeroed, so the string ends at the first NUL after the written
                // list.
                list = new string(f);
            }
            Console.WriteLine("devices found: " + count);
            foreach (string device in list.Split(new[] { "|*|" }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] nameAndAddress = device.Split(new[] { "*|*" }, StringSplitOptions.None);
                Console.WriteLine(nameAndAddress[0] + " at " + nameAndAddress[1]);
                Talk(nameAndAddress[1]);
            }
            BtLibrary.test(count);
        }

        private static void Talk(string address) {
            int error;
            BluetoothClient btc;
            fixed (char* a = address) btc = BtLibrary.connectBluetoothDevice(a, &error);
            if (null == btc) {
                Console.WriteLine("connect failed, error " + error);
                return;
            }
            string line = "hello from BtLib\n";
            fixed (char* l = line) BtLibrary.sendDataToDevice(btc, l, line.Length, &error);
            // The pause gives the device time to answer, because the tests expect a read with
            // nothing pending to return 0 rather than wait.
            Thread.Sleep(500);
            char[] reply = new char[256];
            int read;
            fixed (char* r = reply) read = BtLibrary.readDataFromBluetooth(btc, r, reply.Length);
            Console.Write("read " + read + ": " + new string(reply, 0, read));
            Console.WriteLine("connected: " + BtLibrary.bluetoothIsConnected(btc));
            BtLibrary.disconnectBluetoothDevice(btc);
            // After a disconnect the tests expect this to report 0.
            Console.WriteLine("connected: " + BtLibrary.bluetoothIsConnected(btc));
        }
    }
}
