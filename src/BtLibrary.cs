/*
 * Wraps the InTheHand Bluetooth library in static functions that take raw char and int pointers,
 * so native callers can find nearby devices, open a serial-port connection, exchange bytes and
 * read the local radio address. A caller connects by address string and then passes the returned
 * BluetoothClient to the send, read, connected-check and disconnect functions. Apart from that
 * client, no state is kept between calls. Failures are reported as negative return values or
 * through an error-code pointer, and a message is written to the console.
 */
using System.Runtime.InteropServices;
using System;

using System.Reflection;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Net.NetworkInformation;

using InTheHand.Net;

using System.Windows.Forms;

namespace btlib1
{
    public class BtLibrary
    {
        /// <summary>
        /// Returns the number of devices found, not the number of characters written, and fills
        /// searchedDevices with one entry per device in the form name*|*address|*|. For example,
        /// two devices give "A*|*addr1|*|B*|*addr2|*|". Returns -1 when no usable radio is present
        /// or attached, -2 when the client cannot be created and -3 when discovery raises a socket
        /// error.
        /// </summary>
        [Obfuscation(Feature = "DllExport",Exclude = true)]
        public static unsafe int searchBluetoothDevices(char* searchedDevices, int maxLength, char* errorString) {
            BluetoothRadio n;
            BluetoothClient btc;
            BluetoothDeviceInfo[] bdi;
            int num_of_founded_devices;
            int string_devices;
            int device_addr_devs;
            String []deviceNames;
            String []deviceAddress;
            String devSnames;
            unsafe {
                try {
                    // Each radio check returns early, so discovery never starts without an
                    // attached primary radio.
                    if (false == BluetoothRadio.IsSupported) return (-1);
                    n = BluetoothRadio.PrimaryRadio;
                    if (null == n) return (-1);
                    if (HardwareStatus.Attached != n.HardwareStatus) {
                        n = null;
                        return (-1);
                    }
                }
                catch (NullReferenceException nre) {
                    Console.Write("Btlib: NullReferenceException: ");
                    Console.WriteLine(nre.Message);
                    return -1;
                }

                try {
                    btc = new BluetoothClient();
                } catch (SocketException se) {
                    Console.Write("Btlib: socket exception: ");
                    Console.WriteLine(se.Message);
                    return (-2);
                }

                try {
                    // Asks for at most 20 devices. If the returned array is empty, nothing is
                    // copied and 0 is returned.
                    bdi = btc.DiscoverDevices(20, false, true, true, true);
                    num_of_founded_devices = 0;
                    string_devices = 0;
                    device_addr_devs = 0;
                    deviceNames = new String [bdi.Length];
                    deviceAddress = new String[bdi.Length];
                    devSnames = "";
                    foreach (BluetoothDeviceInfo d in bdi) {
                        deviceNames[num_of_founded_devices] = d.DeviceName;
                        deviceAddress[num_of_founded_devices] = d.DeviceAddress.ToString();
                        string_devices += d.DeviceName.Length;
                        device_addr_devs += d.DeviceAddress.ToString().Length;
                        num_of_founded_devices++;
                        // Name and address are joined by *|* and each entry is closed by |*|, so a
                        // caller can split the text on these markers.
                        devSnames = devSnames + d.DeviceName + "*|*" + d.DeviceAddress.ToString() + "|*|";
                    }
                    // Pinning lets the string be read through a char pointer. Copying stops at
                    // maxLength characters or at a NUL character, whichever comes first.
                    fixed (char *cp = devSnames) {
                        Console.WriteLine(devSnames.Length);
                        for (int i = 0; i < devSnames.Length && '\0' != cp[i]; i++){
                            if (i >= maxLength) break;
                            searchedDevices[i] = cp[i];
                        }
                    }
                    // Discovery uses its own client, which is closed here before the count is
                    // returned.
                    btc.Close();
                    btc = null;

                    return num_of_founded_devices;
                }
                catch (SocketException se) {
                    Console.Write("Btlib: socket exception: ");
                    Console.WriteLine(se.Message);
                    return (-3);
                }
            }


        }

        /// <summary>
        /// Opens a serial-port connection to the device whose address is given as a NUL-terminated
        /// string and returns the open client. On success *error is 0. Otherwise null is returned
        /// and *error is -1 for radio problems, the socket error code for socket failures, or the
        /// TimedOut socket error value for any other exception.
        /// </summary>
        [Obfuscation(Feature = "DllExport",Exclude = true)]
        public static unsafe BluetoothClient connectBluetoothDevice (char* deviceAddr, int*error) {
            BluetoothRadio n;
            BluetoothClient btc;
            Guid serialPortService;
            string s;
            BluetoothAddress addr;
            unsafe {
                try {
                    if (false == BluetoothRadio.IsSupported) { *error = -1; return (null); }
                    n = BluetoothRadio.PrimaryRadio;
                    if (null == n) { *error = -1; return (null); }
                    if (HardwareStatus.Attached != n.HardwareStatus) {
                        n = null;
                        *error = -1;
                        return null;
                    }
                }
                catch (NullReferenceException nre) {
                    Console.Write("Btlib: NullReferenceException: ");
                    Console.WriteLine(nre.Message);
                    *error = -1; 
                    return null;
                }

                btc = new BluetoothClient();
                if (null == btc) { *error = -1; return (null); }

                // This UUID is the standard Bluetooth Serial Port Profile service class.
                serialPortService = new Guid("00001101-0000-1000-8000-00805F9B34FB");
                // The string constructor reads characters from deviceAddr up to the first NUL.
                s = new string(deviceAddr);
                addr = BluetoothAddress.Parse(s);
                Console.WriteLine(addr.ToString());

                try {
                    btc.Connect(addr, serialPortService);
                }
                catch(SocketException se){
                    Console.Write("Btlib: socket exception: ");
                    Console.WriteLine(se.Message);
                    *error = se.ErrorCode; 
                    // The client is closed on every failed connect, so only a connected client
                    // leaves this method.
                    btc.Close();
                    return (null);
                }
                catch {
                    Console.WriteLine("Btlib: WTF?!");
                    *error = (int)SocketError.TimedOut;
                    btc.Close();
                    return null;
                }
                *error = 0;
                return (btc);
            }
        }

        /// <summary>
        /// Sends the first length characters of data, keeping only the low byte of each, so a char
        /// of 0x0141 is sent as 0x41. Returns 0 with *errorCode 0 on success, or -1 with the socket
        /// error code.
        /// </summary>
        [Obfuscation(Feature = "DllExport",Exclude =true)]
        public static unsafe int sendDataToDevice(BluetoothClient btc, char* data, int length, int* errorCode) {
            byte[] msg = new byte[length];
            for (int i = 0; i < length; i++) msg[i] = (byte)data[i];

            try {
                btc.Client.Send(msg);
            }
            catch (SocketException se) {
                Console.Write("Btlib: socket exception: ");
                Console.WriteLine(se.Message);
                *errorCode = se.ErrorCode;
                return -1;
            }
            *errorCode = 0;

            return 0;
        }

        [Obfuscation(Feature = "DllExport", Exclude = true)]
        public static int bluetoothIsConnected(BluetoothClient btc) { 
            if (btc.Connected) return (1);
            else return (0);
           
        }

        /// <summary>
        /// Disconnects the underlying socket with reuse allowed. Socket errors are written to the
        /// console and not passed back, and the client itself is not closed here.
        /// </summary>
        [Obfuscation(Feature = "DllExport", Exclude = true)]
        public static void disconnectBluetoothDevice (BluetoothClient btc) {
            try {
                btc.Client.Disconnect(true);
            }
            catch (SocketException se) {
                Console.Write("BtLib.dll: socket exception: ");
                System.Console.WriteLine(se.Message);
            }

        }

        /// <summary>
        /// Returns 0 without blocking when no bytes are waiting. Otherwise one receive fills a
        /// buffer of maxBuffer bytes, so the count returned is at most maxBuffer, and each byte is
        /// widened to a char in data.
        /// </summary>
        [Obfuscation(Feature = "DllExport", Exclude = true)]
        public static unsafe int readDataFromBluetooth(BluetoothClient btc, char* data, int maxBuffer) {
            byte[] b = new byte[maxBuffer];
            int r= 0;
            int i = 0;

            if ((i = btc.Client.Available) > 0) {
            r = btc.Client.Receive(b);
                i = r;
                for(i=0;i<r;i++){
                    data[i] = (char)b[i];
                    if (i >= maxBuffer) break;
                }
                b = null;
            return (r);
            }
            b = null;
            return 0;
        }

        /// <summary>
        /// Writes the local radio address as raw bytes, one byte per char rather than hex text, and
        /// returns how many were written. With maxBuff 4, only the first four bytes are copied and
        /// 4 is returned. Returns -1 when no primary radio is available.
        /// </summary>
        [Obfuscation(Feature = "DllExport", Exclude = true)]
        public static unsafe int getDeviceMacAddr(char* mac, int maxBuff) {
            BluetoothRadio n;
            byte[] add;
            int i, pr;
            unsafe {
                try {
                    if (false == BluetoothRadio.IsSupported) return (-1);
                    n = BluetoothRadio.PrimaryRadio;
                    if (null == n) return (-1);
                }
                catch (NullReferenceException nre) {
                    Console.Write("Btlib: NullReferenceException: ");
                    Console.WriteLine(nre.Message);
                    return -1;
                }

                add = n.LocalAddress.ToByteArray();
                i = 0;
                pr = 0;

                for (i = 0; i < add.Length; i++) {
                    if (i >= maxBuff) break;
                    mac[i] = (char)add[i];
                    pr = i + 1;
                }

                return pr;
            }
        }
        /// <summary>
        /// Shows the given number in a message box and returns 0 once it is dismissed.
        /// </summary>
        [Obfuscation(Feature = "DllExport", Exclude = true)]
        public static int test(int t) {
            MessageBox.Show(t.ToString());
            return 0;
        }

    }
}
