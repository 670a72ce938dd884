using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NVXTool
{
    /// <summary>
    /// The device's push channel: every text message it sends is a device report, handed to the
    /// device's parser like an HTTP reply. Failures close the channel quietly; HTTP keeps working.
    /// </summary>
    public class NvxWebSocket
    {
        private readonly NvxDevice Device;
        private ClientWebSocket Socket;
        private CancellationTokenSource Cancel;

        public NvxWebSocket(NvxDevice Device)
        {
            this.Device = Device;
        }

        public void Connect(object State)
        {
            Disconnect();
            Socket = new ClientWebSocket();
            Socket.Options.Cookies = Device.Handler.CookieContainer;
            Cancel = new CancellationTokenSource();
            Task.Run(() => Receive(Socket, Cancel.Token));
        }

        public void Disconnect()
        {
            Cancel?.Cancel();
            Socket?.Abort();
            Socket = null;
        }

        private async Task Receive(ClientWebSocket Socket, CancellationToken Token)
        {
            try
            {
                // The path /websocket is assumed, because the code does not give it.
                await Socket.ConnectAsync(new Uri(String.Format("wss://{0}/websocket", Device.IpAddress)), Token);
                byte[] Buffer = new byte[65536];
                StringBuilder Message = new StringBuilder();
                while (Socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult Result = await Socket.ReceiveAsync(new ArraySegment<byte>(Buffer), Token);
                    if (Result.MessageType == WebSocketMessageType.Close) break;
                    Message.Append(Encoding.UTF8.GetString(Buffer, 0, Result.Count));
                    if (Result.EndOfMessage)
                    {
                        Device.ParseHttpResponse(Message.ToString());
                        Message.Clear();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
