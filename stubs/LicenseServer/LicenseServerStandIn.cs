// Stand-in of the product's licence server: an HTTP proxy on 127.0.0.1 that JalriMex.APIService reaches through
// its proxy setting file ("proxySettings.cfg" holding "127.0.0.1:<port>"). It answers every request with a refusal.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    /// <summary>
    /// Answers, as the licence server would refuse:
    /// - the list look-ups (GET .../licenses/?serial=..., .../evaluationcodes/?code=...) with an
    ///   empty list: no such licence or code;
    /// - the licence check-in with 403 Forbidden and a refusal object;
    /// - everything else (the connection check, the activation and evaluation code requests and
    ///   verifications) with 200 and {"status": false, "verified": false, "expired": true,
    ///   "message": ...}.
    /// The code sends its requests to a proxy, so the request line holds the whole URL
    /// (http://licensing.example/api/...); a plain path is answered the same way.
    /// </summary>
    public class LicenseServerStandIn
    {
        public const string RefusalMessage = "The licence was refused by the licence server.";

        private TcpListener m_listener;
        private Thread m_acceptThread;
        private volatile bool m_running;

        /// <summary>
        /// The port listened on (the one chosen by the system when Start was given 0).
        /// </summary>
        public int Port { get; private set; }

        public void Start(int port)
        {
            if (m_running)
            {
                throw new InvalidOperationException("The licence server stand-in is already running.");
            }
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            m_running = true;
            m_acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "LicenseServerStandIn" };
            m_acceptThread.Start();
        }

        public void Stop()
        {
            if (!m_running)
            {
                return;
            }
            m_running = false;
            m_listener.Stop();
            m_acceptThread.Join(5000);
            m_acceptThread = null;
            m_listener = null;
        }

        private void AcceptLoop()
        {
            while (m_running)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    client.ReceiveTimeout = 10000;
                    string method;
                    string target;
                    if (!ReadRequest(stream, out method, out target))
                    {
                        return;
                    }
                    int status;
                    string body;
                    Answer(method, target, out status, out body);
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    string head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Forbidden") + "\r\n" +
                                  "Content-Type: application/json; charset=utf-8\r\n" +
                                  "Content-Length: " + content.Length + "\r\n" +
                                  "Connection: close\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(content, 0, content.Length);
                    stream.Flush();
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // The refusal for one request.
        private static void Answer(string method, string target, out int status, out string body)
        {
            string path = target;
            Uri uri;
            if (Uri.TryCreate(target, UriKind.Absolute, out uri))
            {
                path = uri.PathAndQuery;
            }
            string refusal = "{\"status\":false,\"verified\":false,\"expired\":true,\"message\":\"" + RefusalMessage + "\"}";

            if (method == "CONNECT" || path.IndexOf("/licenses/check-in", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                status = 403;
                body = refusal;
            }
            else if (method == "GET" &&
                     (path.IndexOf("/licenses/?", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      path.IndexOf("/evaluationcodes/?", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                status = 200;
                body = "[]";
            }
            else
            {
                status = 200;
                body = refusal;
            }
        }

        // Reads the request line and headers, then the body the Content-Length announces.
        private static bool ReadRequest(Stream stream, out string method, out string target)
        {
            method = null;
            target = null;
            var header = new StringBuilder();
            int previous = -1;
            int b;
            int lineLength = 0;
            while ((b = stream.ReadByte()) >= 0)
            {
                char c = (char)b;
                header.Append(c);
                if (c == '\n')
                {
                    if (lineLength == 0 || (lineLength == 1 && previous == '\r'))
                    {
                        break;
                    }
                    lineLength = 0;
                }
                else
                {
                    lineLength++;
                }
                previous = b;
                if (header.Length > 65536)
                {
                    return false;
                }
            }
            string[] lines = header.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2)
            {
                return false;
            }
            method = requestLine[0].ToUpperInvariant();
            target = requestLine[1];

            int contentLength = 0;
            bool expectContinue = false;
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(value, out contentLength);
                }
                else if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    expectContinue = true;
                }
            }
            if (expectContinue && contentLength > 0)
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
                stream.Flush();
            }
            var buffer = new byte[4096];
            // Only a body announced by Content-Length is read and dropped; a body sent with
            // Transfer-Encoding: chunked is not decoded here, as a full HTTP server would decode
            // it, and the answer goes out anyway.
            while (contentLength > 0)
            {
                int read = stream.Read(buffer, 0, Math.Min(buffer.Length, contentLength));
                if (read <= 0)
                {
                    break;
                }
                contentLength -= read;
            }
            return true;
        }
    }
}
