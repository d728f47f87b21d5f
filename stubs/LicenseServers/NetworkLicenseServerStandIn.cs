// Stand-in for the network licence server, which can't be had here. It listens on 127.0.0.1 and
// answers every command with a refusal: no seat is ever checked in.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenseServers
{
    public class NetworkLicenseServerStandIn : IDisposable
    {
        public const string Reason = "No license available";

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public int Port { get; }

        /// <summary>
        /// Every request received, without its "&lt;EOF&gt;".
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        public NetworkLicenseServerStandIn()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.BeginAcceptTcpClient(OnAccept, null);
        }

        private void OnAccept(IAsyncResult result)
        {
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(result);
                listener.BeginAcceptTcpClient(OnAccept, null);
            }
            catch
            {
                return; // stopped
            }

            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[256];
                var text = new StringBuilder();
                int read;
                while (text.ToString().IndexOf("<EOF>", StringComparison.Ordinal) < 0 && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                }
                lock (Requests)
                {
                    Requests.Add(text.ToString().Replace("<EOF>", ""));
                }
                var answer = Encoding.UTF8.GetBytes("{\"Status\":false,\"Message\":\"" + Reason + "\"}<EOF>");
                stream.Write(answer, 0, answer.Length);
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
