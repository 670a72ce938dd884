/*
 * Discovers devices over UDP: it broadcasts, or unicasts to one address, a fixed request from a
 * socket bound to each active IPv4 adapter, then parses replies with a regex into DiscoveredDevice
 * objects. Each socket runs its own receive loop and hands every datagram to a callback that
 * records one device per IP address and raises OnDeviceDiscovered. Discover opens the sockets on
 * first use and arms a one-shot timer, and StopDiscover, run by that timer or by callers, closes
 * them, which ends the loops. SocketMutex guards the socket set and IsDiscovering, and ListMutex
 * guards the device list. The Write methods export a device list as an address book, a MAC/serial
 * CSV or an aligned text table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


namespace NVXTool
{
    /// <summary>
    /// Carries the device parsed from one regex match to OnDeviceDiscovered handlers.
    /// </summary>
    public class DiscoveredDeviceEventArgs : EventArgs
    {
        public DiscoveredDevice Device;
        public DiscoveredDeviceEventArgs(DiscoveredDevice Device) { this.Device = Device; }
    }

    /// <summary>
    /// Static, so all callers share one set of sockets, one device list and one auto-stop timer.
    /// </summary>
    public static class AutoDiscovery
    {
        /*****************************************************************************************/
        #region Public members

        public static event EventHandler<DiscoveredDeviceEventArgs> OnDeviceDiscovered;

        public static bool IsDisposed { get { return _IsDisposed; } private set { _IsDisposed = value; } }
        /// <summary>
        /// True from the first Discover until StopDiscover runs; it decides whether Discover must
        /// create sockets.
        /// </summary>
        public static bool IsDiscovering { get { return _IsDiscovering; } private set { _IsDiscovering = value; } }
        /// <summary>
        /// Counts IPv4 addresses, not interfaces: an up adapter with two IPv4 addresses counts
        /// twice. It re-enumerates the adapters on every read.
        /// </summary>
        public static int NumberOfAdapters { get { return GetEndpoints().Count; } }

        #endregion

        /*****************************************************************************************/
        #region Private members

        static Regex DiscoveryRegex;
        static IPEndPoint BroadcastEP;
        static List<Byte> AutoDiscoverPacket;
        static Byte[] AutoDiscoverPacketArray;
        static List<UdpClient> UdpClients;
        static Dictionary<UdpClient, String> UdpClientBuffer;
        static System.Threading.Timer AutoStop;
        /// <summary>
        /// Held while IsDiscovering is checked and sockets are created, and while StopDiscover
        /// closes them, so the two cannot interleave.
        /// </summary>
        static Mutex SocketMutex;
        /// <summary>
        /// Held around every read and write of InternalList, which the parse tasks and DiscoverIp
        /// touch from thread-pool threads.
        /// </summary>
        static Mutex ListMutex;
        /// <summary>
        /// Holds at most one device per IP address, the first reply parsed; StopDiscover does not
        /// clear it.
        /// </summary>
        static List<DiscoveredDevice> InternalList = new List<DiscoveredDevice>();
        static ConcurrentQueue<UdpReceiveResult> ReceivedPackets;
        /// <summary>
        /// Counts datagrams received since the last StopDiscover.
        /// </summary>
        static Int32 PacketsFound;
        static Boolean _IsDisposed;
        static Boolean _IsDiscovering;

        #endregion
        /*****************************************************************************************/
        #region Internal classes

        private class ResponsePacket
        {
            public IPEndPoint Endpoint { get; set; }
            public String PacketData { get; set; }
            public ResponsePacket(IPEndPoint Endpoint, String PacketData) {
                this.Endpoint = Endpoint;
                this.PacketData = PacketData;
            }
        }

        #endregion
        /*****************************************************************************************/
        #region Constructors

        static AutoDiscovery()
        {
            // Singleline lets '.' match any byte, so the four single-character groups skip four
            // arbitrary bytes. Then come a hostname of word characters and hyphens, one or more
            // NUL bytes, a printable description ending in ']', and an optional '@' followed by
            // the devid text.
            DiscoveryRegex = new Regex(@"\x15\x00\x00\x00\x01(?:[\x84|\x8A])(.)(.)(.)(.)(?<hostname>[\w-]*)\x00+(?<description>[\x20-\x7E]*\])(\s*\@(?<devid>[\x20-\x7E]*))?",RegexOptions.Compiled | RegexOptions.Singleline);
            BroadcastEP = new IPEndPoint(IPAddress.Broadcast, 41794);
            AutoDiscoverPacket = new List<Byte>();
            UdpClients = new List<UdpClient>();
            UdpClientBuffer = new Dictionary<UdpClient, string>();
            SocketMutex = new Mutex();
            ListMutex = new Mutex();
            ReceivedPackets = new ConcurrentQueue<UdpReceiveResult>();
            PacketsFound = 0;
            _IsDisposed = false;
            _IsDiscovering = false;

            // The request is these 10 fixed bytes, then the machine name in ASCII, then zeros up
            // to 266 bytes. A name of "PC1" gives 13 bytes plus 253 zeros, and a name already at
            // 266 bytes or more gets no padding.
            AutoDiscoverPacket.AddRange(new Byte[] { 0x14, 0x00, 0x00, 0x00, 0x01, 0x04, 0x00, 0x03, 0x00, 0x00 });
            AutoDiscoverPacket.AddRange(Encoding.ASCII.GetBytes(Environment.MachineName));
            while (AutoDiscoverPacket.Count < 266) { AutoDiscoverPacket.Add(0x00); }
            AutoDiscoverPacketArray = AutoDiscoverPacket.ToArray();
        }

        /// <summary>
        /// Collects every IPv4 unicast address of each interface that is up and not loopback; an
        /// empty result means CreateSockets opens no sockets.
        /// </summary>
        static List<IPAddress> GetEndpoints()
        {
            List<IPAddress> EPs = new List<IPAddress>();
            foreach (NetworkInterface NI in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (NI.NetworkInterfaceType == NetworkInterfaceType.Loopback) { continue; }
                if (NI.OperationalStatus != OperationalStatus.Up) { continue; }
                foreach (UnicastIPAddressInformation UII in NI.GetIPProperties().UnicastAddresses)
                {
                    
                    if (UII == null) { continue; }
                    if (UII.Address?.AddressFamily == AddressFamily.InterNetwork)
                    {
                        EPs.Add(UII.Address);
                    }
                }
            }
            return EPs;
        }

        #endregion
        /*****************************************************************************************/
        #region Functions

        static void CreateSockets()
        {
            foreach (IPAddress EP in GetEndpoints())
            {
                UdpClient U = new UdpClient();
                // ExclusiveAddressUse and ReuseAddress are set before Bind, so several sockets or
                // programs can bind to port 41794 together.
                U.Client.ReceiveBufferSize = 10000000;
                U.ExclusiveAddressUse = false;
                U.EnableBroadcast = true;
                U.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                try
                {
                    // Binding to the adapter's own address on this port makes it the source of the
                    // request and the place where replies arrive.
                    U.Client.Bind(new IPEndPoint(EP, 41794));
                }
                catch (SocketException)
                {
                    // Another program holds the port on this adapter exclusively; discovery goes
                    // on through the other adapters.
                    U.Close();
                    continue;
                }

                // The receive loop starts at once, so replies to the first send are not missed.
                AutoDiscovery.ReceiveDataAsync(U, AutoDiscovery.ReceiveDataCallback);

                UdpClients.Add(U);
                // A new UdpClient is never already a key, so this only gives the client an empty
                // entry; StopDiscover clears the dictionary along with the client list.
                if (UdpClientBuffer.ContainsKey(U))
                {
                    UdpClientBuffer[U] = String.Empty;
                }
                else
                {
                    UdpClientBuffer.Add(U, String.Empty);
                }
            }
        }

        public static void Discover()
        {
            if (AutoDiscovery.IsDisposed) { throw new ObjectDisposedException("AutoDiscovery"); }

            // WaitOne returns true once the mutex is held, and it is released only then, on this
            // same thread, as a Mutex requires.
            Boolean S1 = AutoDiscovery.SocketMutex.WaitOne();
            // Only the first call in a session creates sockets; later calls just send the request
            // again.
            if (AutoDiscovery.IsDiscovering == false)
            {
                AutoDiscovery.IsDiscovering = true;
                AutoDiscovery.CreateSockets();
            }
            if (S1) { AutoDiscovery.SocketMutex.ReleaseMutex(); }

            // The first call arms a one-shot timer for 10 s (period -1 means no repeat); each
            // later call pushes the stop back to 10 s from now, so repeated Discover calls keep
            // the session alive.
            if (AutoDiscovery.AutoStop == null)
            {
                AutoDiscovery.AutoStop = new Timer(StopDiscover, null, 10000, -1);
            }
            else
            {
                AutoDiscovery.AutoStop.Change(10000, -1);
            }

            // A copy, as StopDiscover may clear the list meanwhile; a closed client fails its send.
            foreach (UdpClient Client in UdpClients.ToList())
            {
                try
                {
                    // Goes to the limited broadcast address on port 41794 once from each bound
                    // socket, so each adapter's network sees the request.
                    Client.Send(AutoDiscovery.AutoDiscoverPacketArray, AutoDiscovery.AutoDiscoverPacketArray.Length, AutoDiscovery.BroadcastEP);
                }
                catch (Exception) { /* Ignored because some interfaces (e.g. loopback) won't allow broadcast packets to be sent */}
            }
        }

        /// <summary>
        /// Same as Discover() except the request goes only to Ip on port 41794, still sent once
        /// from every adapter's socket.
        /// </summary>
        public static void Discover(IPAddress Ip)
        {
            if (AutoDiscovery.IsDisposed) { throw new ObjectDisposedException("AutoDiscovery"); }

            Boolean S1 = AutoDiscovery.SocketMutex.WaitOne();
            if (AutoDiscovery.IsDiscovering == false)
            {
                AutoDiscovery.IsDiscovering = true;
                AutoDiscovery.CreateSockets();
            }
            if (S1) { AutoDiscovery.SocketMutex.ReleaseMutex(); }

            if (AutoDiscovery.AutoStop == null)
            {
                AutoDiscovery.AutoStop = new Timer(StopDiscover, null, 10000, -1);
            }
            else
            {
                AutoDiscovery.AutoStop.Change(10000, -1);
            }

            // A copy, as StopDiscover may clear the list meanwhile; a closed client fails its send.
            foreach (UdpClient Client in UdpClients.ToList())
            {
                try
                {
                    Client.Send(AutoDiscovery.AutoDiscoverPacketArray, AutoDiscovery.AutoDiscoverPacketArray.Length, new IPEndPoint(Ip, 41794));
                }
                catch (Exception) { /* Ignored because some interfaces (e.g. loopback) won't allow broadcast packets to be sent */}
            }
        }

        /// <summary>
        /// Runs on the thread pool and resolves to the device at Ip, or to null if none answered in
        /// time.
        /// </summary>
        public static Task<DiscoveredDevice> DiscoverIp(IPAddress Ip)
        {
            return Task.Run(() =>
            {
                Int32 Delay = 0;
                DiscoveredDevice Device = null;

                AutoDiscovery.ListMutex.WaitOne();
                // The old entry is removed first because the parse callback only adds a device
                // whose IP is absent, so a fresh reply could not replace stale data otherwise.
                foreach (DiscoveredDevice DxD in AutoDiscovery.InternalList.Where(a => a.IpAddress.Equals(Ip)).ToList())
                {   //  Delete the existing entry if there is one
                    AutoDiscovery.InternalList.Remove(DxD);
                }
                AutoDiscovery.ListMutex.ReleaseMutex();
                
                AutoDiscovery.Discover(Ip);

                // Polls the list up to 30 times with 100 ms sleeps, so it gives up after about 3
                // s; the sockets stay open until the 10 s auto-stop or a StopDiscover.
                while (Delay < 30)
                {
                    Delay++;

                    AutoDiscovery.ListMutex.WaitOne();
                    Device = AutoDiscovery.InternalList.FirstOrDefault(d => d.IpAddress.Equals(Ip));
                    AutoDiscovery.ListMutex.ReleaseMutex();

                    if (Device != null) { break; }
                    Thread.Sleep(100);
                }

                return Device;
            });
        }

        public static void StopDiscover()
        {
            StopDiscover(null);
        }

        /// <summary>
        /// Also serves as the timer callback, hence the unused object parameter.
        /// </summary>
        static void StopDiscover(Object O)
        {
            // Disarms the timer, so a stop requested by a caller is not repeated later by the
            // timer.
            AutoDiscovery.AutoStop?.Change(-1, -1);

            Boolean S1 = AutoDiscovery.SocketMutex.WaitOne();
            AutoDiscovery.IsDiscovering = false;

            AutoDiscovery.PacketsFound = 0;
            AutoDiscovery.ReceivedPackets = new ConcurrentQueue<UdpReceiveResult>();
            try
            {
                foreach (UdpClient UDP in UdpClients)
                {
                    // Closing a client ends its receive loop, which leaves through the
                    // ObjectDisposedException or NullReferenceException catch without a message.
                    UDP.Close();
                }
                UdpClients.Clear();
                UdpClientBuffer.Clear();
            }
            catch { } // Just catch any exceptions and carry on
            finally
            {
                AutoDiscovery.IsDiscovering = false;
                if (S1) { AutoDiscovery.SocketMutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Each client gets its own loop on the thread pool, and the callback runs on that loop's
        /// thread for each datagram. A SocketException skips that datagram and keeps the loop
        /// running.
        /// </summary>
        private static void ReceiveDataAsync(UdpClient Client, Action<UdpClient, UdpReceiveResult> Callback)
        {
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        try
                        {
                            UdpReceiveResult Result = await Client.ReceiveAsync();
                            AutoDiscovery.PacketsFound++;
                            Callback(Client, Result);
                        }
                        catch (SocketException) { }
                    }
                }
                catch (ObjectDisposedException) { }
                catch (NullReferenceException) { }
                catch (Exception Ex)
                {
                    // Any other exception ends this client's loop and is shown to the user; no
                    // further replies are read from that socket.
                    ShowReceiveError(Ex);
                }
            });
        }

        /// <summary>
        /// Kept out of the receive loop, so the loop itself needs no WPF to run.
        /// </summary>
        private static void ShowReceiveError(Exception Ex)
        {
            // Invoke marshals to the WPF UI thread, and ShowDialog blocks this receive task until
            // the dialog is closed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorViewer Viewer = new ErrorViewer(new Error(Ex, "Error in ReceiveDataAsync"));
                Viewer.ShowDialog();
            });
        }

        private static void ReceiveDataCallback(UdpClient Client, UdpReceiveResult Result)
        {
            String DataStr = new String(Result.Buffer.Select(b => (Char)b).ToArray());

            AutoDiscovery.ResponsePacket P = new AutoDiscovery.ResponsePacket(Result.RemoteEndPoint, DataStr);

            // Parsing runs in its own task, so the receive loop can go back to waiting for the
            // next datagram at once.
            Task.Run(() => {
                // One datagram may hold several matches, and each becomes its own device.
                foreach (Match M in AutoDiscovery.DiscoveryRegex.Matches(P.PacketData))
                {
                    DiscoveredDevice NewDevice = new DiscoveredDevice(P.Endpoint, M.Groups["hostname"].Value, M.Groups["description"].Value, M.Groups["devid"].Value);

                    AutoDiscovery.ListMutex.WaitOne();
                    if (AutoDiscovery.InternalList.Where(x => x.IpAddress.Equals(NewDevice.IpAddress)).FirstOrDefault() == null)
                    {
                        AutoDiscovery.InternalList.Add(NewDevice);
                    }
                    AutoDiscovery.ListMutex.ReleaseMutex();

                    // The event fires for every match, even when a device with that IP is already
                    // listed; handlers get the newly parsed object, not the listed one.
                    if (OnDeviceDiscovered != null)
                    {
                        OnDeviceDiscovered(null, new DiscoveredDeviceEventArgs(NewDevice));
                    }
                    
                }
            });
        }

        public static void WriteAddressBook(String Filename, List<DiscoveredDevice> DiscoveredDevices)
        {
            StringBuilder AddressBook = new StringBuilder();
            AddressBook.Append("[Crestron_Toolbox_Address_Book]\r\n\r\n");
            AddressBook.Append("[Entries]\r\n");
            AddressBook.Append("This.xadr file was created using Toolbox v2.41 or later.=:slot 01\r\n");
            AddressBook.Append("It is not compatible with this version of Toolbox.=:slot 02\r\n");
            AddressBook.Append("Please open a.adr Address Book to continue.=:slot 03\r\n\r\n");
            AddressBook.Append("[AddressBookInfo]\r\n");
            AddressBook.Append("Schema = 2.0\r\n");
            AddressBook.Append("Version = 1.0\r\n");
            AddressBook.Append("DefaultEntry = \r\n\r\n");
            AddressBook.Append("[ComSpecs]\r\n");
            foreach(DiscoveredDevice DD in DiscoveredDevices)
            {
                AddressBook.Append(String.Format("{0}=auto {1}\r\n", DD.Hostname, DD.IpAddress));
            }
            AddressBook.Append("\r\n[Notes]\r\n");
            foreach(DiscoveredDevice DD in DiscoveredDevices)
            {
                AddressBook.Append(String.Format("{0}=#{1} - {2} (SN:{3})\r\n",DD.Hostname, DD.TSID, DD.ModelName, DD.SerialNumber));
            }
            // A failed write is swallowed, so callers get no sign that the file was not written.
            try { System.IO.File.WriteAllText(Filename, AddressBook.ToString()); } catch { }
        }
    
        /// <summary>
        /// Writes a CSV with a header row; devices lacking a MAC or a real serial are left out, and
        /// the file is written even with no rows.
        /// </summary>
        public static void WriteXioCloudData(String Filename, List<DiscoveredDevice> DiscoveredDevices)
        {
            StringBuilder XioCloudData = new StringBuilder();
            XioCloudData.Append("MAC Address,Serial Number\r\n");
            foreach (DiscoveredDevice DD in DiscoveredDevices)
            {
                // The literal "Unknown" counts as no serial, the same as null or blank.
                if ((DD.MacAddress != null) && (!String.IsNullOrWhiteSpace(DD.SerialNumber)) && (DD.SerialNumber != "Unknown"))
                {
                    XioCloudData.Append(String.Format("{0},{1}\r\n", DD.MacAddress.ToStringFormatted("."), DD.SerialNumber));
                }
            }
            try { System.IO.File.WriteAllText(Filename, XioCloudData.ToString()); } catch { }
        }

        /// <summary>
        /// Builds a left-aligned table whose columns are as wide as their longest value plus 2,
        /// separated by a comma and two spaces.
        /// </summary>
        public static void WriteDeviceSummaryData(String Filename, List<DiscoveredDevice> DiscoveredDevices)
        {
            StringBuilder SummaryData = new StringBuilder();
            Int32 HostnameWidth = 0, IpWidth = 0, ModelWidth = 0, FirmwareWidth = 0, TsidWidth = 0, SnWidth = 0, MacWidth = 0;
            String FormatString;

            foreach(DiscoveredDevice DD in DiscoveredDevices)
            {
                // Header captions are not measured, and alignment only sets a minimum width, so a
                // caption longer than its column's values widens that cell in the header row
                // alone.
                HostnameWidth = Math.Max(HostnameWidth, DD.Hostname.Length);
                IpWidth = Math.Max(IpWidth, DD.IpAddress.ToString().Length);
                ModelWidth = Math.Max(ModelWidth, DD.ModelName.Length);
                FirmwareWidth = Math.Max(FirmwareWidth, DD.Firmware.Length);
                TsidWidth = Math.Max(TsidWidth, DD.TSID.Length);
                SnWidth = Math.Max(SnWidth, DD.SerialNumber.Length);
                String MacStr = DD.MacAddress?.ToStringFormatted(".") ?? String.Empty;
                MacWidth = Math.Max(MacWidth, MacStr.Length);
            }
            HostnameWidth += 2;
            IpWidth += 2;
            ModelWidth += 2;
            FirmwareWidth += 2;
            TsidWidth += 2;
            SnWidth += 2;
            MacWidth += 2;

            // The doubled braces survive the first Format as single braces, so a longest hostname
            // of 10 characters yields "{0,-12}", where the negative width pads on the right.
            FormatString = String.Format("{{0,-{0}}},  {{1,-{1}}},  {{2,-{2}}},  {{3,-{3}}},  {{4,-{4}}},  {{5,-{5}}},  {{6,-{6}}}\r\n", HostnameWidth, IpWidth, MacWidth, ModelWidth, FirmwareWidth, TsidWidth, SnWidth);
            SummaryData.Append(String.Format(FormatString, "Hostname", "IP Address", "MAC Address", "Model Name", "Firmware", "TSID", "Serial Number"));
            SummaryData.Append("\r\n");

            foreach (DiscoveredDevice DD in DiscoveredDevices)
            {
                // A missing MAC prints as an empty cell, matching the width computed above.
                SummaryData.Append(String.Format(FormatString, DD.Hostname, DD.IpAddress, DD.MacAddress?.ToStringFormatted(".") ?? String.Empty, DD.ModelName, DD.Firmware, DD.TSID, DD.SerialNumber));
            }

            try { System.IO.File.WriteAllText(Filename, SummaryData.ToString()); } catch { }
        }

        public static void ShowDebugBuffers()
        {
        }

        #endregion
    }
}
