// Stand-in for the standalone licence HTTP API, which can't be had here. It listens on
// 127.0.0.1 and refuses every request: it grants, extends and logs out no licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace LicenseServers
{
    public class LicenseApiStandIn : IDisposable
    {
        public const string Reason = "Refused: no license is granted by this server.";

        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The address to put into the client's ApiBaseAddress setting.
        /// </summary>
        public string BaseAddress { get; }

        /// <summary>
        /// The body of every validate request received, in order.
        /// </summary>
        public List<string> ValidateRequests { get; } = new List<string>();

        /// <summary>
        /// The TimeStamp of the last refusal sent.
        /// </summary>
        public DateTime LastTimeStamp { get; private set; }

        public LicenseApiStandIn()
        {
            BaseAddress = $"http://127.0.0.1:{FreePort()}/api/v3/sal/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch
            {
                return; // stopped
            }

            var path = context.Request.Url.AbsolutePath;
            var response = context.Response;
            string body = "";
            if (path.EndsWith("/validate"))
            {
                lock (ValidateRequests)
                {
                    ValidateRequests.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                    LastTimeStamp = DateTime.UtcNow;
                }
                var refusal = JsonConvert.SerializeObject(new
                {
                    Status = false,
                    Message = Reason,
                    TimeStamp = LastTimeStamp,
                    EndDate = (DateTime?)null,
                    ChildModules = (List<int>)null,
                });
                body = "\"" + Encryption_V3.Encrypt(refusal) + "\"";
            }
            else if (path.EndsWith("/logout"))
            {
                response.StatusCode = 400;
                body = Reason;
            }
            else if (context.Request.HttpMethod != "HEAD")
            {
                response.StatusCode = 404;
            }

            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
