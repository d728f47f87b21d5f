/*
 * Holds one network licence seat and turns each licence check into an encrypted token. Check takes
 * the lock, tries CheckIn while no seat is held, then wraps param in random characters when a seat
 * is held. CheckOut, under the same lock, tells the server and drops the seat. Send opens a new
 * TCP connection for each command, writes JSON with the module number and this PC's machine and
 * user names, and reads until the end marker.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace ZENBERA.NLM
{
    /// <summary>
    /// Client of the network licence server. A seat is checked in on the first licence check and
    /// held until CheckOut. One request goes per connection: a JSON command ending in "&lt;EOF&gt;",
    /// answered by {"Status":bool,"Message":"..."} ending the same way.
    /// </summary>
    public class BQPMClient
    {
        private const string EOF = "<EOF>";
        private const int TimeoutMilliseconds = 3000;

        /// <summary>
        /// Serialises Check and CheckOut on one instance, so a check-in and a check-out never
        /// interleave over IsConnected and Status.
        /// </summary>
        private readonly object connectionLock = new object();
        private readonly int moduleNo;
        private readonly string serverNameOrIp;
        private readonly int serverPort;

        public string Status { get; private set; } = "Not working: not connected to the license server.";

        /// <summary>
        /// True while a seat is held on the server.
        /// </summary>
        public bool IsConnected { get; private set; }

        public BQPMClient(int moduleNo, string serverNameOrIp, int serverPort)
        {
            this.moduleNo = moduleNo;
            this.serverNameOrIp = serverNameOrIp;
            this.serverPort = serverPort;
        }

        public string CheckLicense(string param) => Check(param, Encryption.Encrypt);

        public string CheckLicense_V3(string param) => Check(param, Encryption_V3.Encrypt);

        /// <summary>
        /// Gives the seat back. Never throws, and does nothing when no seat is held.
        /// </summary>
        public void CheckOut()
        {
            lock (connectionLock)
            {
                if (!IsConnected) return;
                try
                {
                    // A failed send is swallowed and the seat is dropped anyway, so later checks
                    // return the plain param until a new check-in succeeds.
                    Send(NLM_Commands.CheckOut);
                }
                catch { }
                IsConnected = false;
                Status = "Not working: license checked out.";
            }
        }

        /// <summary>
        /// With a seat, param comes back wrapped in one random character before and three after;
        /// without one, unchanged. Either way encrypted.
        /// </summary>
        private string Check(string param, Func<string, string> encrypt)
        {
            lock (connectionLock)
            {
                // A failed check-in is retried on every later check, and each retry can wait up to
                // the timeouts.
                if (!IsConnected) CheckIn();

                // One random character before and three after, so "abc" becomes seven characters,
                // such as "Xabc7Qz", before encryption.
                var result = IsConnected ? Support.GenerateRandomString(1) + param + Support.GenerateRandomString(3) : param;
                return encrypt(result);
            }
        }

        private void CheckIn()
        {
            // A port of 0 means not set, so no connection is tried and IsConnected stays false.
            if (string.IsNullOrWhiteSpace(serverNameOrIp) || serverPort <= 0)
            {
                Status = "Not working: the license server is not set.";
                return;
            }
            try
            {
                var reply = Send(NLM_Commands.CheckIn);
                IsConnected = reply.Status;
                Status = reply.Status ? "Working" : "Not working: " + reply.Message;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                // Task.Wait wraps connection failures in an AggregateException, so the inner
                // exception carries the readable message.
                Status = "Not working: can not contact the license server. " + (ex.InnerException ?? ex).Message;
            }
        }

        private Reply Send(NLM_Commands command)
        {
            using (var client = new TcpClient())
            {
                // Connecting is bounded by the same three seconds as each socket send and receive.
                if (!client.ConnectAsync(serverNameOrIp, serverPort).Wait(TimeoutMilliseconds))
                    throw new TimeoutException("The license server did not answer.");

                var state = new StateObject { workSocket = client.Client };
                state.workSocket.ReceiveTimeout = TimeoutMilliseconds;
                state.workSocket.SendTimeout = TimeoutMilliseconds;

                var request = JsonConvert.SerializeObject(new
                {
                    Command = (int)command,
                    ModuleNo = moduleNo,
                    PCName = Environment.MachineName,
                    UserName = Environment.UserName,
                });
                state.workSocket.Send(Encoding.UTF8.GetBytes(request + EOF));

                // The Decoder keeps a UTF-8 sequence that is split across two reads, so a
                // multibyte character cut at a buffer boundary still decodes.
                var decoder = Encoding.UTF8.GetDecoder();
                var chars = new char[StateObject.BufferSize];
                int read;
                // Stops once the marker has arrived or the server closes (Receive returns 0). A
                // receive that outlasts ReceiveTimeout throws, and CheckIn catches that.
                while (state.sb.ToString().IndexOf(EOF, StringComparison.Ordinal) < 0
                       && (read = state.workSocket.Receive(state.buffer)) > 0)
                {
                    state.sb.Append(chars, 0, decoder.GetChars(state.buffer, 0, read, chars, 0));
                }

                var answer = state.sb.ToString();
                int end = answer.IndexOf(EOF, StringComparison.Ordinal);
                if (end < 0) throw new IOException("The license server closed the connection without an answer.");
                // Only the text before the first marker is parsed, and anything after it is
                // ignored.
                return JsonConvert.DeserializeObject<Reply>(answer.Substring(0, end));
            }
        }

        private class Reply
        {
            public bool Status { get; set; }
            public string Message { get; set; }
        }
    }
}
