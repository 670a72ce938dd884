/*
 * Wraps an SSH.NET client as a device connection with an interactive shell. The constructor only
 * configures the client. Connect opens the session on a background task, then creates the shell
 * stream and reports the state through OnConnection. Shell output is forwarded as text through
 * OnDataReceived, and SendData writes to the shell. Errors are reported in message boxes rather
 * than thrown.
 */
using Renci.SshNet;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Threading.Tasks;
using Renci.SshNet.Common;
using System.Linq;

namespace NVXTool
{
    internal class SshConnection : IDisposable, IDeviceConnection
    {
        /// <summary>
        /// Returns false once Dispose has cleared the client.
        /// </summary>
        public bool IsConnected { get { if(myClient == null) return false; else return myClient.IsConnected; } }

        private SshClient myClient;

        private ShellStream myShellStream;

        private delegate void SshCommandCallback(SshConnection client, SshCommand Command);

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event EventHandler<ConnectEventArgs> OnConnection = delegate { };

        public event EventHandler<DataEventArgs> OnDataReceived = delegate { };

        public SshConnection(string Host, int Port, string Username, string Password)
        {
            myClient = new SshClient(Host, Port, Username, Password);
            // Sends a keep-alive message every 5 seconds.
            myClient.KeepAliveInterval = new TimeSpan(0, 0, 5);
            myClient.HostKeyReceived += myClient_HostKeyReceived;
            myClient.ErrorOccurred += myClient_ErrorOccurred;
        }

        /// <summary>
        /// Dispose suppresses finalization, so this runs only for connections that were never
        /// disposed.
        /// </summary>
        ~SshConnection()
        {
            Dispose();
        }

        private void myClient_ErrorOccurred(object sender, ExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "SSH Error Occurred");
        }

        private void myClient_HostKeyReceived(object sender, HostKeyEventArgs e)
        {
            // NvxDevice.IsHostKeyTrusted decides trust for this host; a false result makes the
            // connection attempt fail.
            e.CanTrust = NvxDevice.IsHostKeyTrusted(myClient.ConnectionInfo.Host, e);
        }

        /// <summary>
        /// As an async void method it cannot be awaited, so callers learn the outcome only through
        /// OnConnection.
        /// </summary>
        public async void Connect()
        {
            // The blocking connect runs on the thread pool. Its exceptions are caught inside, so
            // the awaited task still completes normally.
            Task T = new Task(() =>
            {
                try
                {
                    myClient.Connect();
                }
                catch (SocketException)
                {
                    MessageBox.Show("Unable to connect to this device via SSH.  Please verify address and/or use CTP connection type.", "SSH Connection Error"); 
                }
                catch (SshAuthenticationException e)
                {
                    MessageBox.Show(e.Message, "SSH Authentication Error");
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.StackTrace, e.Message);
                    MessageBox.Show(e.GetType().ToString());

                    OnConnection(this, new ConnectEventArgs(myClient.IsConnected));
                }
            });
                
            T.Start();
            await T;

            if (T.IsCompleted)
            {
                if (myClient.IsConnected)
                {
                    // Opens a "dumb" terminal of 160 columns by 24 rows (800x600 pixels) with a
                    // 1024-byte buffer, only after a successful connect.
                    myShellStream = myClient.CreateShellStream("dumb", 160, 24, 800, 600, 1024);
                    myShellStream.DataReceived += new EventHandler<ShellDataEventArgs>(myShellStream_DataReceived);
                }

                // Raised in both outcomes, carrying the current connection state.
                OnConnection(this, new ConnectEventArgs(myClient.IsConnected));
            }
        }

        void myShellStream_DataReceived(object sender, ShellDataEventArgs e)
        {
            // Each byte becomes one char of the same value, so 0x41 gives 'A', and multi-byte
            // sequences are not combined.
            char[] chars = e.Data.Select(b => (char)b).ToArray();
            string s = new string(chars);
            OnDataReceived(this, new DataEventArgs(s));
        }

        public void Disconnect()
        {
            try
            {
                myClient.Disconnect();
                OnConnection(this, new ConnectEventArgs(myClient.IsConnected));
            }
            catch (Exception e)
            {
                MessageBox.Show(e.StackTrace, e.Message);
            }
        }

        public void SendData(string Data)
        {
            if (myClient.IsConnected)
            {
                // Text already ending in CRLF is sent as is, while other text gets a line
                // terminator from WriteLine; for example, "ls" goes through WriteLine. Nothing is
                // sent when not connected.
                if (Data.EndsWith("\r\n"))
                {
                    myShellStream.Write(Data);
                }
                else
                {
                    myShellStream.WriteLine(Data);
                }
            }
        }

        public void Dispose()
        {
            if (myClient != null)
            {
                // Disconnect raises OnConnection before the resources are released.
                if (myClient.IsConnected) Disconnect();

                try
                {
                    // The shell stream exists only after a successful connect, hence the null
                    // check, and it is disposed before its client.
                    myShellStream?.Dispose();
                    myClient.Dispose();
                }
                catch (Exception e) { MessageBox.Show(e.Message); }
                // A disposed connection is not disposed again, by a later call or the finalizer.
                myClient = null;
                GC.SuppressFinalize(this);
            }
        }
    }
}
